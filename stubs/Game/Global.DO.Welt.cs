// Stand-in for the game's workshop objects and saved car data (global namespace, names D-O): plain state holders.
using UnityEngine;
using UnhollowerBaseLib;
using Il2CppSystem.IO;
using L = Il2CppSystem.Collections.Generic;

public class NewCarData : Il2CppSystem.Object
{
    public string carToLoad, engineSwap;
    public int configVersion;
    public bool customerCar;
    public CarInfoData CarInfoData = new CarInfoData();
    public LicensePlatesData LicensePlatesData = new LicensePlatesData();
    public L.List<PartData> PartData = new L.List<PartData>();
    public L.List<BodyPartData> BodyPartsData = new L.List<BodyPartData>();
    public L.List<RoadTripData> RoadTripData;
    public NewCarData Clone()
    {
        var c = new NewCarData { carToLoad = carToLoad, engineSwap = engineSwap, configVersion = configVersion, customerCar = customerCar };
        c.CarInfoData = new CarInfoData { Mileage = CarInfoData?.Mileage ?? 0, CarFrom = CarInfoData?.CarFrom ?? 0, BuyPrice = CarInfoData?.BuyPrice ?? 0 };
        var lp = LicensePlatesData ?? new LicensePlatesData();
        c.LicensePlatesData = new LicensePlatesData { FactoryLicensePlateNumber = lp.FactoryLicensePlateNumber, LicensePlateNumberFront = lp.LicensePlateNumberFront,
            LicensePlateNumberRear = lp.LicensePlateNumberRear, LicensePlateFrontTex = lp.LicensePlateFrontTex, LicensePlateRearTex = lp.LicensePlateRearTex };
        foreach (var p in PartData) c.PartData.Add(p == null ? null : new PartData { Path = p.Path, Condition = p.Condition, Unmounted = p.Unmounted });
        foreach (var b in BodyPartsData) c.BodyPartsData.Add(b == null ? null : new BodyPartData { Id = b.Id, Condition = b.Condition, Unmounted = b.Unmounted });
        return c;
    }
    private static void Text(BinaryWriter w, string s) { w.Write(s != null); if (s != null) w.Write(s); }
    private static string Text(BinaryReader r) => r.ReadBoolean() ? r.ReadString() : null;
    public void Serialize(BinaryWriter writer, int saveVersion)
    {
        Text(writer, carToLoad); Text(writer, engineSwap); writer.Write(configVersion); writer.Write(customerCar);
        var i = CarInfoData ?? new CarInfoData();
        writer.Write(i.Mileage); writer.Write((int)i.CarFrom); writer.Write(i.BuyPrice);
        var lp = LicensePlatesData ?? new LicensePlatesData();
        Text(writer, lp.FactoryLicensePlateNumber); Text(writer, lp.LicensePlateNumberFront); Text(writer, lp.LicensePlateNumberRear);
        Text(writer, lp.LicensePlateFrontTex); Text(writer, lp.LicensePlateRearTex);
        writer.Write(PartData.Count);
        foreach (var p in PartData) { var q = p ?? new PartData(); Text(writer, q.Path); writer.Write(q.Condition); writer.Write(q.Unmounted); }
        writer.Write(BodyPartsData.Count);
        foreach (var b in BodyPartsData) { var q = b ?? new BodyPartData(); Text(writer, q.Id); writer.Write(q.Condition); writer.Write(q.Unmounted); }
    }
    public void Deserialize(BinaryReader reader, int saveVersion)
    {
        carToLoad = Text(reader); engineSwap = Text(reader); configVersion = reader.ReadInt32(); customerCar = reader.ReadBoolean();
        CarInfoData = new CarInfoData { Mileage = reader.ReadInt32(), CarFrom = (CarFrom)reader.ReadInt32(), BuyPrice = reader.ReadInt32() };
        LicensePlatesData = new LicensePlatesData { FactoryLicensePlateNumber = Text(reader), LicensePlateNumberFront = Text(reader), LicensePlateNumberRear = Text(reader),
            LicensePlateFrontTex = Text(reader), LicensePlateRearTex = Text(reader) };
        PartData = new L.List<PartData>();
        for (int n = reader.ReadInt32(); n > 0; n--) PartData.Add(new PartData { Path = Text(reader), Condition = reader.ReadSingle(), Unmounted = reader.ReadBoolean() });
        BodyPartsData = new L.List<BodyPartData>();
        for (int n = reader.ReadInt32(); n > 0; n--) BodyPartsData.Add(new BodyPartData { Id = Text(reader), Condition = reader.ReadSingle(), Unmounted = reader.ReadBoolean() });
    }
}
public class NewHash : Il2CppSystem.Object
{
    public Il2CppSystem.Collections.Hashtable Table = new Il2CppSystem.Collections.Hashtable();
    public Il2CppSystem.Collections.Hashtable GetHashTable() => Table;
}
public class NewListInventoryItemWrapper : Il2CppSystem.Object { public L.List<Item> myList = new L.List<Item>(); }
public class NewListInventoryGroupItemWrapper : Il2CppSystem.Object { public L.List<GroupItem> myList = new L.List<GroupItem>(); }
public class NewWarehouseData : Il2CppSystem.Object
{
    public L.List<NewListInventoryItemWrapper> warehouseList = new L.List<NewListInventoryItemWrapper>();
    public L.List<NewListInventoryGroupItemWrapper> warehouseGroupList = new L.List<NewListInventoryGroupItemWrapper>();
}
public class GameDataManager : Il2CppSystem.Object
{
    public NewCarData DummyCarData = new NewCarData();
    public L.List<NewCarData> CarsInGarage = new L.List<NewCarData>();
    public SavedGameData SavedGameData;
    public NewCarData LoadCarInGarage(int place) => place >= 0 && place < CarsInGarage.Count ? CarsInGarage[place] : null;
    public void SaveCarInParking(NewCarData car, int place)
    {
        var park = Object.FindObjectOfType<ProfileManager>()?.GetSelectedProfileData(false)?.carsOnParking;
        if (park != null && place >= 0 && place < park.Length) park[place] = car;
    }
}
public class GameManager : MonoBehaviour { public GameDataManager GameDataManager = new GameDataManager(); public UpgradeSystem UpgradeSystem; }
public class GarageLoader : MonoBehaviour
{
    public int SaveCount;
    public static GarageLoader instance => Object.FindObjectOfType<GarageLoader>();
    public bool Save(bool showMessage)
    {
        SaveCount++;
        string ordner = System.IO.Path.Combine(Application.persistentDataPath, "Save");
        System.IO.Directory.CreateDirectory(ordner);
        int profil = Object.FindObjectOfType<ProfileManager>()?.GetSelectedProfile() ?? 0;
        System.IO.File.WriteAllText(System.IO.Path.Combine(ordner, "profile" + profil + ".cms21b"), GlobalData.PlayerMoney.ToString());
        Object.FindObjectOfType<GameManager>()?.UpgradeSystem?.Save();
        Werkstattplatz.Merken();
        return true;
    }
    // Loading the workshop reads the bought skills back from the profile.
    public void Load() { Object.FindObjectOfType<GameManager>()?.UpgradeSystem?.Load(); }
}
public class GameScript : MonoBehaviour
{
    public BaseItem SelectedToMount;
    public CarLoader LastCarLoader, IOMouseOverCarLoader;
    public int ExamineType;
    public static GameScript Get() => Object.FindObjectOfType<GameScript>();
    public CarLoader GetLastCarLoader() => LastCarLoader;
    public void SetLastCarLoader(CarLoader carLoader) => LastCarLoader = carLoader;
    public CarLoader GetIOMouseOverCarLoader2() => IOMouseOverCarLoader;
    public int GetCurrentExamineType() => ExamineType;
    public void ExamineMode(int examineType) => ExamineType = examineType;
    // Paid, the bought car goes into the car park.
    public void BuyCar(CarLoader carLoader)
    {
        if (carLoader == null || string.IsNullOrEmpty(carLoader.carToLoad) || GlobalData.PlayerMoney < carLoader.GetCarPrice()) return;
        GlobalData.AddPlayerMoney(-carLoader.GetCarPrice());
        var parken = Object.FindObjectOfType<NotificationCenter>()?.MoveCarToParking(carLoader);
        while (parken != null && parken.MoveNext()) { }
    }
}
public class NotificationCenter : MonoBehaviour
{
    private static Inventory Inventar() => Object.FindObjectOfType<Inventory>();
    public void SellItem(Item item)
    {
        if (item == null) return;
        Inventar()?.Delete(item);
        GlobalData.AddPlayerMoney(Helper.GetPrice(item, 1f));
    }
    public void SellItem(GroupItem groupItem)
    {
        if (groupItem == null) return;
        Inventar()?.DeleteGroup(groupItem.UID);
        int summe = 0;
        foreach (var i in groupItem.ItemList) summe += Helper.GetPrice(i, 1f);
        GlobalData.AddPlayerMoney(summe);
    }
    public void InsertEngineToCar(GroupItem groupItem) => ActionInsertEngineToCar(groupItem);
    public void ActionInsertEngineToCar(GroupItem groupItem)
    {
        var car = GameScript.Get()?.GetLastCarLoader();
        if (groupItem == null || car == null) return;
        Inventar()?.DeleteGroup(groupItem.UID);
        car.SwapEngine(groupItem.ID);
    }
    public void TakeOffEngineFromStand()
    {
        var stand = Object.FindObjectOfType<EngineStandLogic>();
        if (stand?.GroupOnEngineStand == null) return;
        Inventar()?.AddGroup(stand.GroupOnEngineStand);
        stand.ClearEngineStand();
    }
    public void ActionHangOn(GroupItem groupItem) { var stand = Object.FindObjectOfType<EngineStandLogic>(); if (stand != null && stand.EngineStandIsEmpty()) stand.SetGroupOnEngineStand(groupItem); }
    public void ChangeCarPos(CarLoader carLoader, int placeNo) { if (carLoader != null) carLoader.placeNo = placeNo; }
    public void MoveCarToGarage(NewHash hash) { }
    public System.Collections.IEnumerator MoveCarToParking(CarLoader carLoader)
    {
        var park = Object.FindObjectOfType<ProfileManager>()?.GetSelectedProfileData(false)?.carsOnParking;
        int frei = -1;
        for (int i = 0; park != null && i < park.Length && i < GlobalData.GetMaxParkingPlacesAmount() && frei < 0; i++)
            if (park[i] == null || string.IsNullOrEmpty(park[i].carToLoad)) frei = i;
        if (carLoader != null && !string.IsNullOrEmpty(carLoader.carToLoad) && frei >= 0)
        {
            // The parked car keeps its parts and body parts as they are; its workshop place is empty.
            park[frei] = Werkstattplatz.Daten(carLoader);
            carLoader.carToLoad = null;
            Werkstattplatz.Merken();
        }
        return new object[0].GetEnumerator();
    }
}
public class EngineStandLogic : MonoBehaviour
{
    public GroupItem GroupOnEngineStand;
    public GameObject engineGameObject;
    public GameObject GetEngineStand() => gameObject;
    public bool EngineStandIsEmpty() => GroupOnEngineStand == null;
    public void SetGroupOnEngineStand(GroupItem groupItem) => GroupOnEngineStand = groupItem;
    public void SetEngineOnEngineStand(GroupItem groupItem) => SetGroupOnEngineStand(groupItem);
    public void ClearEngineStand() { GroupOnEngineStand = null; engineGameObject = null; }
}
public class MountObject : MonoBehaviour
{
    public bool unmounted, IsStuck, alive = true, canBeUnmount = true, canAction = true, renderersShown = true;
    public float mountState = 1f, Condition = 1f;
    public Il2CppReferenceArray<Renderer> renderers;
    public void Action() { unmounted = !unmounted; mountState = unmounted ? 0f : 1f; }
    public bool ActionFinish() { mountState = unmounted ? 0f : 1f; return !unmounted; }
    public void ShowRenderers(bool show) => renderersShown = show;
    public void SetAlive(bool isAlive) => alive = isAlive;
    public void SetCanAction(bool can) => canAction = can;
    public void SetCanBeUnmount(bool can) => canBeUnmount = can;
    public void SetFullMountPosition() => mountState = 1f;
    public void SetFullUnmountPosition() => mountState = 0f;
    public void SetPosition(float state) => mountState = state;
    public void PrepareToMount() { unmounted = true; mountState = 0f; }
    public float CalcUnmountPos() => unmounted ? 0f : mountState;
    public void UpdateCondition(float condition) => Condition = condition;
    public void PlayStuckAnimation() => IsStuck = true;
}
public class Junk : MonoBehaviour { public L.List<BaseItem> ItemsInTrash = new L.List<BaseItem>(); }
public class JunkyardGenerator : MonoBehaviour
{
    public Il2CppReferenceArray<Transform> CarSpawnPositions;
    public bool GenerateNewJunkyard;
    public float CarsPercentage, FluidsLevel, FluidsCondition, percMissingPanels, percRandomPartsColor;
    public Vector2 percRangeUnmountIO, rangeBodyPartsCondition, rangePartsCondition, rangeColorPartsCondition, rangeJunkCondition, rangeNegotationMod;
    public void Generate()
    {
        GenerateNewJunkyard = false;
        var bundle = Object.FindObjectOfType<CarBundleLoader>();
        if (bundle != null) bundle.schrottplatzAufbau = true;
        var autos = bundle?.GetCarsForScene(SceneType.Scrapyard);
        if (bundle != null) bundle.schrottplatzAufbau = false;
        for (int i = 0; autos != null && i < autos.Count; i++)
        {
            var auto = new GameObject(autos[i].CarID).AddComponent<CarLoader>();
            auto.carToLoad = autos[i].CarID;
            auto.ConfigVersion = autos[i].ConfigVersion;
            // Each junkyard car has its factory plate and its asking price.
            auto.LicensePlatesData = new LicensePlatesData { FactoryLicensePlateNumber = "SY " + auto.GetInstanceID() };
            auto.carPrice = auto.CarInfoData.BuyPrice = 1200;
            auto.transform.SetParent(transform);
            CreateCar(auto);
        }
    }
    public void CreateCar(CarLoader carLoader) { }
}
public class DynoManager : MonoBehaviour
{
    public CarLoader CarLoader;
    public bool canRunDyno, canCloseDyno, DynoMeasured, startDynoChart, haveJob;
    public int gear;
    public float rpmMax, limiterRpm, measuredDragIndexBackup;
    public static DynoManager Get() => Object.FindObjectOfType<DynoManager>();
    public void PrepareDyno() { canRunDyno = CarLoader != null; DynoMeasured = false; }
    public void SetCarInDyno(CarLoader carLoader) { CarLoader = carLoader; PrepareDyno(); }
    public void RunDyno() => StartDyno();
    public void StartDyno() { if (canRunDyno) startDynoChart = true; }
    public void FinalThrottle() { DynoMeasured = startDynoChart; canCloseDyno = true; }
    public void EndDyno() { startDynoChart = false; canCloseDyno = true; }
    public void CloseDyno() { CarLoader = null; canRunDyno = false; canCloseDyno = false; }
}
public class GearboxTab : MonoBehaviour
{
    public bool isActive, hasGearbox;
    public string currentPart;
    public int gearsAmount;
    public float gearsFinalRatio;
    public Il2CppStructArray<float> gears;
    public CMS.UI.Logic.Tune.GearboxSlider gearsFinalRatioSlider;
    public Il2CppReferenceArray<CMS.UI.Logic.Tune.GearboxSlider> gearsSliders;
}
public class FreeTrackManager : MonoBehaviour { public float topSpeed, lastTopSpeed; }
public class FPSInputController : MonoBehaviour { public float speedAdd; public void UpdateSpeed() { } }
public class FPSCamera : MonoBehaviour { }
public class InteractiveObject : MonoBehaviour { public string id; public void ExamineRandomPart() { } }
public class InteriorDetailingToolkitLogic : MonoBehaviour { public bool working; public void StartAnim() => working = true; public void FinishAnim() => working = false; }
public class ExamineTool : MonoBehaviour { public bool inUse; public void Use() => inUse = true; public void Hide() => inUse = false; public void ShowSummary() { } }
public class ObdScanner : MonoBehaviour { public bool inUse; public void Use() => inUse = true; public void Hide() => inUse = false; }
public class LeanTester : MonoBehaviour { public void Start() { } }
public class GenericButtonOutline : MonoBehaviour { }
