// Stand-in for the game's own types in the CMS.* namespaces: plain state holders.
using UnhollowerBaseLib;
using UnityEngine;
namespace CMS.UI { public enum WindowID { None } }
namespace CMS.UI.Logic
{
    public enum ShopType { Parts, Body, Interior, Tire, LicensePlate, Tuning, BodyTuning, Rim, GearboxTuning, Electronics, BodyWorkshop, Accessories }
    public enum ShopOptionType { Size, Width, Profile, ET }
    public enum ShopItemType { Part, Tire, Rim }
}
namespace CMS.UI.Logic.CarInfo { public class CarInfoPart : Il2CppSystem.Object { } }
namespace CMS.Containers
{
    public class ShopListItemDataEx : Il2CppSystem.Object
    {
        public bool Tire, Rim, LicensePlate;
        public string LicensePlateName = "";
        public float Size, Width, Profile;
        public int ET;
        public void Reset() { Tire = Rim = LicensePlate = false; LicensePlateName = ""; Size = Width = Profile = 0; ET = 0; }
    }
    public class ChoosePartDownItem : Il2CppSystem.Object { public BaseItem BaseItem; public bool IsLocked; }
}
namespace CMS.UI.Controls { public class Slider : MonoBehaviour { public float minValue, maxValue, Value; } }
namespace CMS.UI.Logic.Shop
{
    public class ShopItem : MonoBehaviour { public string ID = ""; }
    public class ShopOption : Il2CppSystem.Object
    {
        public CMS.UI.Logic.ShopOptionType type;
        public short minAmount, maxAmount, currentAmount;
        public float stepValue = 1;
        public bool isEnabled = true;
    }
    public class PartsPageManager : MonoBehaviour
    {
        public Il2CppReferenceArray<ShopItem> shopItems = new Il2CppReferenceArray<ShopItem>(0);
        public void DrawPage() { }
    }
}
namespace CMS.UI.Helpers
{
    public static class ItemHelper
    {
        public static void FillShopItem(PartProperty property, CMS.UI.Logic.Shop.ShopItem item) { item.ID = property.ID; }
    }
    public static class CarInfoPartsHelper
    {
        public static Il2CppSystem.Collections.Generic.List<CMS.UI.Logic.CarInfo.CarInfoPart> GetExaminedCarParts(CarLoader carLoader) => new Il2CppSystem.Collections.Generic.List<CMS.UI.Logic.CarInfo.CarInfoPart>();
        public static Il2CppSystem.Collections.Generic.List<CMS.UI.Logic.CarInfo.CarInfoPart> GetNotExaminedCarParts(CarLoader carLoader) => new Il2CppSystem.Collections.Generic.List<CMS.UI.Logic.CarInfo.CarInfoPart>();
    }
}
namespace CMS.UI.Windows.Base { public class Window : MonoBehaviour { public bool IsActive; } }
namespace CMS.UI.Windows
{
    using CMS.Containers;
    using CMS.UI.Logic;
    using CMS.UI.Logic.Shop;

    public class ShopBuyWindow : Base.Window
    {
        public string itemID = "";
        public ShopType shopType;
        public ShopItemType type;
        public int currentAmount = 1, currentSize, currentWidth, currentProfile, currentET;
        public float currentPrice, currentDiscount;
        public Il2CppSystem.Collections.Generic.List<ShopOption> shopOptions = new Il2CppSystem.Collections.Generic.List<ShopOption>();

        public void PrepareForItem(ShopItem item, ShopType shopType)
        {
            itemID = item?.ID ?? "";
            this.shopType = shopType;
            type = shopType == ShopType.Tire ? ShopItemType.Tire : shopType == ShopType.Rim ? ShopItemType.Rim : ShopItemType.Part;
            currentAmount = 1;
            shopOptions = new Il2CppSystem.Collections.Generic.List<ShopOption>();
            if (type != ShopItemType.Part)
                foreach (var (art, von, bis, schritt) in new[] { (ShopOptionType.Size, 12, 25, 1), (ShopOptionType.Width, 155, 355, 10), (ShopOptionType.Profile, 25, 80, 5), (ShopOptionType.ET, 0, 50, 5) })
                {
                    shopOptions.Add(new ShopOption { type = art, minAmount = (short)von, maxAmount = (short)bis, currentAmount = (short)von, stepValue = schritt, isEnabled = art == ShopOptionType.Size || (art == ShopOptionType.ET) == (type == ShopItemType.Rim) });
                    OptionValueChanged(art, von);
                }
            UpdatePrice();
        }
        public void OptionValueChanged(ShopOptionType option, int value)
        {
            if (option == ShopOptionType.Size) currentSize = value;
            else if (option == ShopOptionType.Width) currentWidth = value;
            else if (option == ShopOptionType.Profile) currentProfile = value;
            else currentET = value;
            foreach (var o in shopOptions) if (o != null && o.type == option) o.currentAmount = (short)value;
        }
        public void UpdatePrice()
        {
            var teil = Object.FindObjectOfType<GameInventory>()?.GetItemPropertyCached(itemID);
            currentPrice = (teil == null ? 0f : teil.Price) * currentAmount * (1f - currentDiscount);
        }
        public void BuyAction() => BuyItem();
        public void BuyItem()
        {
            var inventar = Object.FindObjectOfType<Inventory>();
            if (inventar == null || string.IsNullOrEmpty(itemID)) return;
            int preis = Mathf.RoundToInt(currentPrice);
            if (GlobalData.PlayerMoney < preis) return;
            for (int i = 0; i < currentAmount; i++)
            {
                var it = new Item(itemID);
                it.MakeNewUID();
                it.Condition = 1f;
                if (type != ShopItemType.Part)
                {
                    var w = it.WheelData;
                    w.Size = currentSize; w.Width = currentWidth; w.Profile = currentProfile; w.ET = currentET;
                    it.WheelData = w;
                }
                inventar.Add(it, false);
            }
            GlobalData.AddPlayerMoney(-preis);
        }
    }

    public class ShopListWindow : Base.Window
    {
        public Il2CppSystem.Collections.Generic.List<ShopListItemData> items;
        public int filledItemsCount => items?.Count ?? 0;

        private static ProfileData Profil() => Object.FindObjectOfType<ProfileManager>()?.GetSelectedProfileData(false);
        public void Load()
        {
            items = new Il2CppSystem.Collections.Generic.List<ShopListItemData>();
            var gespeichert = Profil()?.ShopListItemsData;
            for (int i = 0; gespeichert != null && i < gespeichert.Length; i++) if (gespeichert[i] != null) items.Add(gespeichert[i]);
        }
        public void Save()
        {
            var profil = Profil();
            if (profil != null && items != null) profil.ShopListItemsData = new Il2CppReferenceArray<ShopListItemData>(items.ToArray());
        }
        public void AddToShopList(string id, string name, ShopListItemDataEx data)
        {
            if (items == null) Load();
            var zeile = items.Find(z => z.ID == id);
            if (zeile != null) { zeile.Amount++; return; }
            items.Add(new ShopListItemData { ID = id, Amount = 1, AdditionalData = data });
        }
        public void RemoveFromShopList(string id, ShopListItemDataEx data, bool alle)
        {
            if (items == null) Load();
            var zeile = items.Find(z => z.ID == id);
            if (zeile == null) return;
            if (alle || --zeile.Amount <= 0) items.Remove(zeile);
        }
    }

    public class RepairPartWindow : Base.Window
    {
        public RepairType currentRepairType;
        public RepairPart.PartInfo currentItemInfo;
        public float useCondition;

        public void FillItemData(Item item)
        {
            var info = new RepairPart.PartInfo();
            info.CurrentCondition = item.Condition;
            info.SuccessCondition = CalculateSuccessCondition(0, item.Condition, out _);
            info.FailCondition = CalculateFailCondition(item.Condition);
            info.DentCurrentCondition = item.Dent;
            info.DentSuccessCondition = CalculateSuccessCondition(0, item.Dent, out _);
            info.DentFailCondition = CalculateFailCondition(item.Dent);
            info.RepairCost = CalculateRepairPrice(item);
            currentItemInfo = info;
        }
        public void FillItemDataWithAnimation(Item item) => FillItemData(item);
        public int CalculateRepairPrice(Item item)
        {
            var teil = Object.FindObjectOfType<GameInventory>()?.GetItemPropertyCached(item.ID);
            return teil == null ? 0 : Mathf.RoundToInt(teil.Price * (1f - item.Condition));
        }
        public float CalculateSuccessCondition(int wurf, float zustand, out bool sofort) { sofort = false; return 1f; }
        public float CalculateFailCondition(float zustand) => zustand;
        public void StartMiniGame() { }
        public void StopMiniGame() { }
        public void RepairItem() { }
        public void BreakItem() { }
        public void JustTakeMyMoney() { }
        public void UpdateItemCondition() { }
        public void SetInstantRepairActive(bool an) { }
    }

    public class TuneWindow : Base.Window
    {
        public CMS.UI.Logic.Tune.CarbTuning carbTuning;
        public CMS.UI.Logic.Tune.EcuTuning ecuTuning;
        public GearboxTab gearboxTab;
        public CarLoader carLoader;
        public string carName = "";
        public int currentTab;
    }

    public class WheelsAlignmentWindow : Base.Window
    {
        public CarLoader carLoader;
        public void Show() { IsActive = true; }
        public void Hide() { IsActive = false; }
        public void PrepareCarLoader(CarLoader carLoader) { this.carLoader = carLoader; }
        public void OnMeasureClick() { }
        public void ActivateMeasure() { }
        // The measured correction set on all four wheels: the car runs straight.
        public void ApplyCurrentMeasure() { if (carLoader != null) carLoader.WheelsAlignment = new WheelsAlignment(); }
        public void UpdateCarWheelAlignment() { }
        public void ApplyValueAction() { }
        public void SelectWheelAction() { }
        public void OnItemSelect() { }
    }

    public class LampAlignmentWindow : Base.Window
    {
        public CarLoader carLoader;
        public void Show() { IsActive = true; }
        public void Hide() { IsActive = false; }
        public void PrepareCarLoader(CarLoader carLoader) { this.carLoader = carLoader; }
        public bool CanStartAlignment() => carLoader != null;
        public bool rechts;
        public void OnLampChange() { ChangeLamp(); }
        public void ChangeLamp() { rechts = !rechts; }
        public void AlignmentCheck() { }
        // Each arrow click moves the chosen lamp one step.
        private void Stellen(float h, float v)
        {
            if (carLoader == null) return;
            var l = rechts ? carLoader.HeadlampRightAlignment : carLoader.HeadlampLeftAlignment;
            l.horizontal += h; l.vertical += v;
            if (rechts) carLoader.HeadlampRightAlignment = l; else carLoader.HeadlampLeftAlignment = l;
        }
        public void OnUpArrowClick() { Stellen(0f, 0.01f); }
        public void OnDownArrowClick() { Stellen(0f, -0.01f); }
        public void OnLeftArrowClick() { Stellen(-0.01f, 0f); }
        public void OnRightArrowClick() { Stellen(0.01f, 0f); }
    }

    public class WheelBalanceWindow : Base.Window
    {
        public void StartMiniGame() { }
        public void StopMiniGame() { }
        public bool IsSuccess() => false;
        public void ProcessGameResult() { }
        public void ResetGame() { }
    }

    public class ExamineReportWindow : Base.Window
    {
        public void Show() { IsActive = true; }
        public void PrepareFirstPage() { }
        public void GetExaminedParts() { }
    }

    public class PartInspectorWindow : Base.Window
    {
        public void Show() { IsActive = true; }
        public void Prepare() { }
    }

    public class DynoWindow : Base.Window
    {
        public CarLoader carLoader;
        public void ConnectCarLoader(CarLoader carLoader) { this.carLoader = carLoader; }
        public void UpdateData() { }
        public void ShowData() { }
        public void DrawChart() { }
    }

    public class PathTestWindow : Base.Window
    {
        public void Show() { IsActive = true; }
        public void Reset() { }
    }

    public class TintingWindow : Base.Window
    {
        public WindowTintManager tintManager;
        public int GetTintedWindowsCount()
        {
            var teile = tintManager?.carLoader?.GetCarParts();
            int n = 0;
            for (int i = 0; teile != null && i < teile.Count; i++) if (teile[i] != null && teile[i].IsTinted) n++;
            return n;
        }
        public int GetTintCost() => GetTintedWindowsCount() * GlobalData.CostTintWindow;
    }

    public class ItemsExchangeWindow : Base.Window { public Junk junk; }
    public class WarehouseWindow : Base.Window { }
    public class WarehouseChangeWindow : Base.Window { }

    public class ParkingManagementWindow : Base.Window
    {
        public string currentSelectedSourceCar = "";
        public int currentSelectedSourceSaveIndex, currentSelectedSourceIndex, currentSelectedSourceParkingLevel;
        public void MoveCarFromParking() { Object.FindObjectOfType<ParkingManager>()?.MoveCarToGarage(currentSelectedSourceIndex); }
    }
}
namespace CMS.UI.Logic.Scrap
{
    public class ScrapUpgrade : MonoBehaviour
    {
        public Item currentItem;
        public int newQuality, newValue, upgradeCost;
        public float newTuning;
        public UnityEngine.UI.Text currentValue, upgradedValue, currentTuning, upgradedTuning, cost;

        public void CalculateUpgrade()
        {
            if (currentItem == null) return;
            var teil = Object.FindObjectOfType<GameInventory>()?.GetItemPropertyCached(currentItem.ID);
            newQuality = currentItem.Quality + 1;
            newValue = teil == null ? 0 : Mathf.RoundToInt(teil.Price);
            upgradeCost = GlobalData.GetCostForScrapUpgrade(newQuality, newValue);
        }
        public void UpgradeItem()
        {
            if (currentItem == null || GlobalData.PlayerScraps < upgradeCost) return;
            GlobalData.AddPlayerScraps(-upgradeCost);
            currentItem.Quality = newQuality;
        }
        public void UpgradeAction() => UpgradeItem();
        public void UpgradeFromOutside() => UpgradeItem();
    }
}
namespace CMS.UI.Logic.Tabs.CarInfo
{
    public class CarSummaryTab : MonoBehaviour
    {
        public CarLoader currentCarLoader;
        public UnityEngine.UI.Text partsValue, bodyValue, tuningValue, restorationBonusValue, sellValue;
        public int sellPrice, restorationBonus, carValuee, baseCarPrice, price;
        public float globalCondition;

        public void SetupForSell(CarLoader carLoader)
        {
            currentCarLoader = carLoader;
            baseCarPrice = carLoader.GetCarPrice();
            carValuee = carLoader.CalcCarValue();
            globalCondition = carLoader.CalcGlobalCondition();
            price = carValuee;
            sellPrice = carValuee + restorationBonus;
            if (sellValue != null) sellValue.text = sellPrice.ToString();
            if (restorationBonusValue != null) restorationBonusValue.text = restorationBonus.ToString();
        }
    }
}
namespace CMS.UI.Logic.Tune
{
    public class GearboxSlider : MonoBehaviour
    {
        public CMS.UI.Controls.Slider Slider;
        // The tuning window's gearbox tab and the car take the value set.
        public void SetValue(float wert, bool melden) { if (Slider == null) return; Slider.Value = Mathf.Clamp(wert, Slider.minValue, Slider.maxValue); Strecken.Gesetzt(this); }
    }
    // A click raises (or lowers) its bar by one step and moves every other active bar of the tab
    // one step the other way, all wrapping around between min and max.
    public class TuningBar : MonoBehaviour
    {
        public float Value;
        public bool IsActive = true;
        public int minValue, maxValue;
        public int GetMinValue() => minValue;
        public int GetMaxValue() => maxValue;
        public void IncrementValue() => Klick(1);
        public void DecrementValue() => Klick(-1);
        private TuningBar[] Reiter()
        {
            foreach (var o in Resources.FindObjectsOfTypeAll(UnhollowerRuntimeLib.Il2CppType.Of<MonoBehaviour>()))
            {
                var balken = o is EcuTuning e ? e.tuningBars : o is CarbTuning c ? c.tuningBars : null;
                if (balken != null && System.Array.IndexOf((TuningBar[])balken, this) >= 0) return balken;
            }
            return new[] { this };
        }
        private void Klick(int schritt)
        {
            int m = maxValue - minValue + 1;
            if (m <= 0) return;
            foreach (var b in Reiter())
                if (b != null && b.IsActive)
                    b.Value = (((int)b.Value - minValue + (b == this ? schritt : -schritt)) % m + m) % m + minValue;
        }
    }
    public class EcuTuning : MonoBehaviour
    {
        public bool isActive, hasECU;
        public Il2CppReferenceArray<TuningBar> tuningBars = new Il2CppReferenceArray<TuningBar>(0);
        public float currentTune, barValue;
        public int currentStage, activeBars;
    }
    public class CarbTuning : MonoBehaviour
    {
        public bool isActive, hasCarb;
        public Il2CppReferenceArray<TuningBar> tuningBars = new Il2CppReferenceArray<TuningBar>(0);
        public float currentTune;
        public int carbCount, selectedCarb;
        public Il2CppStructArray<float> tuningValues = new Il2CppStructArray<float>(0);
    }
}
namespace CMS.UI.Logic.Upgrades
{
    public class GarageAndToolsTab : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<UpgradeObjectsData> upgradeObjectsData = new Il2CppSystem.Collections.Generic.List<UpgradeObjectsData>();
    }
}
namespace CMS.UI.Logic.Map
{
    public class SideCarsPanel : MonoBehaviour
    {
        public bool HaveWheelAlignmentIssue(CarLoader carLoader) => carLoader?.WheelsAlignment != null && !carLoader.WheelsAlignment.IsCorrect();
    }
}
namespace CMS.UI.Logic.Map.Info
{
    public class CarInfoPanel : MonoBehaviour
    {
        public bool HaveWheelAlignmentIssue(CarLoader carLoader) => carLoader?.WheelsAlignment != null && !carLoader.WheelsAlignment.IsCorrect();
    }
}
namespace CMS.UI.Logic.Auction
{
    public class AuctionBidding : MonoBehaviour
    {
        public bool isActive, startedAuction, lastBidByPlayer, auctionFinished;
        public int state, carValue, currentBid, AIMaxBid, bidAmount;
        public float auctionTimer;
    }
}
namespace CMS.Managers
{
    public enum PaintshopType { Car, Part }
    public class PaintshopManager : MonoBehaviour
    {
        public PaintshopType PaintshopType;
        public CarPart bodyPart;
        public CarLoader carLoader;
        public string itemPropertyID = "";
        public PaintType paintType;
        public PaintType GetPaintType() => paintType;
        public bool TryGetMoneyForPaint()
        {
            if (GlobalData.PlayerMoney < GlobalData.CostPaintCar) return false;
            GlobalData.AddPlayerMoney(-GlobalData.CostPaintCar);
            return true;
        }
        public Color color;
        // Paid, the car's body parts take the chosen colour and paint.
        public void SubmitColor()
        {
            if (carLoader == null || !TryGetMoneyForPaint()) return;
            carLoader.color = color;
            foreach (var p in carLoader.GetCarParts()) if (p != null) { carLoader.SetCarColor(p, color); carLoader.SetCarPaintType(p, paintType); }
        }
    }
    public static class CarPlaceManager
    {
        private static Il2CppReferenceArray<CarLoader> Lader() => CarLoaderPlaces.Get()?.carLoaders;
        public static bool GetPlaceIsOccupied(int index)
        {
            var l = Lader();
            return l != null && index >= 0 && index < l.Length && l[index] != null && !string.IsNullOrEmpty(l[index].carToLoad);
        }
        public static int GetFreeCarLoaderIndex()
        {
            var l = Lader();
            for (int i = 0; l != null && i < l.Length; i++) if (!GetPlaceIsOccupied(i)) return i;
            return -1;
        }
        public static int GetFreeCarLoaderIndexWithReservation() => GetFreeCarLoaderIndex();
        public static int GetAmountOfFreePlacesInGarage()
        {
            var l = Lader();
            int frei = 0;
            for (int i = 0; l != null && i < l.Length; i++) if (!GetPlaceIsOccupied(i)) frei++;
            return frei;
        }
    }
    public static class ParkingCarPlaceManager
    {
        private static Il2CppReferenceArray<NewCarData> Plaetze() => Object.FindObjectOfType<ProfileManager>()?.GetSelectedProfileData(false)?.carsOnParking;
        private static bool Belegt(NewCarData d) => d != null && !string.IsNullOrEmpty(d.carToLoad);
        public static int GetParkingStoredCarsAmount()
        {
            var p = Plaetze();
            int n = 0;
            for (int i = 0; p != null && i < p.Length; i++) if (Belegt(p[i])) n++;
            return n;
        }
        public static int GetParkingFreePlaceIndex()
        {
            var p = Plaetze();
            int max = GlobalData.GetMaxParkingPlacesAmount();
            for (int i = 0; p != null && i < p.Length && i < max; i++) if (!Belegt(p[i])) return i;
            return -1;
        }
        public static bool ParkingIsFull() => GetParkingFreePlaceIndex() < 0;
    }
}
namespace CMS.Platforms
{
    public class DLCSystem : Il2CppSystem.Object { public Il2CppReferenceArray<DLC> DLCs = new Il2CppReferenceArray<DLC>(0); }
    public class PlatformManager : MonoBehaviour
    {
        public DLCSystem dlcSystem = new DLCSystem();
        public DLCSystem GetDLCSystem() => dlcSystem;
        public bool IsDLCInstalled(int index)
        {
            foreach (var d in dlcSystem.DLCs) if (d != null && (int)d.Index == index) return d.Owned;
            return false;
        }
    }
}
namespace CMS.Helpers
{
    public static class AuctionHelper
    {
        public static void GetBidAmount() { }
        public static void GenerateSalvageCar() { }
        public static void GenerateAuctionCar() { }
    }
}
namespace CMS.SceneLoaders
{
    public class AuctionManager : MonoBehaviour
    {
        public void Generate() { }
        public void OpenSalvageAuctions() { }
        public void OpenNormalAuctions() { }
        public void ReturnToCarsSelect() { }
        public void LoadNormalCar(int index) { }
        public void LoadSalvageCar(int index) { }
        public void LoadAdditionalCars() { }
    }
    public class SalonManager : MonoBehaviour
    {
        public void Generate() { }
        public void LoadCars() { }
        public void LoadCar(int index) { }
    }
}
