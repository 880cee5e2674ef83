// Stand-in for the game's own types in the global namespace (names D-O): items, inventory, money and the managers that hold them.
using UnityEngine;
using Il2CppSystem.IO;
using L = Il2CppSystem.Collections.Generic;

public class Item : BaseItem
{
    public float Condition = 1f, ConditionToShow = 1f, Dent, WashFactor, LiveryStrength;
    public int Quality, RepairAmount;
    public bool IsExamined, IsPainted, IsTinted, OutsideRustEnabled;
    public string NormalID, Livery;
    public PaintType PaintType;
    public PaintData PaintData;
    public CustomColor Color, TintColor;
    public WheelData WheelData;
    public LPData LPData;
    public Il2CppSystem.Object tuningData;
    public Item() { UID = GlobalData.NewUID(); }
    public Item(string id) : this() { ID = id; }
    public Item(Item item) : this()
    {
        ID = item.ID; UID = item.UID; NormalID = item.NormalID; Condition = item.Condition; ConditionToShow = item.ConditionToShow; Dent = item.Dent;
        WashFactor = item.WashFactor; LiveryStrength = item.LiveryStrength; Livery = item.Livery; Quality = item.Quality; RepairAmount = item.RepairAmount;
        IsExamined = item.IsExamined; IsPainted = item.IsPainted; IsTinted = item.IsTinted; OutsideRustEnabled = item.OutsideRustEnabled;
        PaintType = item.PaintType; PaintData = item.PaintData; Color = item.Color; TintColor = item.TintColor; WheelData = item.WheelData; LPData = item.LPData; tuningData = item.tuningData;
    }
    public float GetCondition() => Condition;
    public string GetLocalizedName() => Object.FindObjectOfType<GameInventory>()?.GetItemLocalizeName(ID) ?? ID;
    public bool IsTuning(out TuningPart tuningPart) { tuningPart = tuningData as TuningPart; return tuningPart != null; }
    public void MakeNewUID() => UID = GlobalData.NewUID();
    public void Serialize(BinaryWriter writer, int saveVersion)
    {
        writer.Write(ID ?? ""); writer.Write(UID); writer.Write(NormalID ?? ""); writer.Write(Condition); writer.Write(ConditionToShow);
        writer.Write(Dent); writer.Write(WashFactor); writer.Write(Quality); writer.Write(RepairAmount); writer.Write(IsExamined);
        writer.Write(IsPainted); writer.Write((int)PaintType); writer.Write(IsTinted); writer.Write(OutsideRustEnabled);
        writer.Write(Livery ?? ""); writer.Write(LiveryStrength); writer.Write(LPData != null);
        if (LPData != null) { writer.Write(LPData.Name ?? ""); writer.Write(LPData.Custom ?? ""); }
        writer.Write(WheelData.Size); writer.Write(WheelData.Width); writer.Write(WheelData.Profile); writer.Write(WheelData.ET); writer.Write(WheelData.IsBalanced);
        Farbe(writer, Color); Farbe(writer, TintColor);
    }
    private static void Farbe(BinaryWriter w, CustomColor c)
    {
        w.Write(c != null);
        if (c != null) { w.Write(c.color.r); w.Write(c.color.g); w.Write(c.color.b); w.Write(c.color.a); }
    }
    private static CustomColor Farbe(BinaryReader r) => r.ReadBoolean() ? new CustomColor { color = new UnityEngine.Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()) } : null;
    public void Deserialize(BinaryReader reader, int saveVersion)
    {
        ID = reader.ReadString(); UID = reader.ReadInt64(); NormalID = reader.ReadString(); Condition = reader.ReadSingle(); ConditionToShow = reader.ReadSingle();
        Dent = reader.ReadSingle(); WashFactor = reader.ReadSingle(); Quality = reader.ReadInt32(); RepairAmount = reader.ReadInt32(); IsExamined = reader.ReadBoolean();
        IsPainted = reader.ReadBoolean(); PaintType = (PaintType)reader.ReadInt32(); IsTinted = reader.ReadBoolean(); OutsideRustEnabled = reader.ReadBoolean();
        Livery = reader.ReadString(); LiveryStrength = reader.ReadSingle();
        LPData = reader.ReadBoolean() ? new LPData { Name = reader.ReadString(), Custom = reader.ReadString() } : null;
        WheelData = new WheelData { Size = reader.ReadInt32(), Width = reader.ReadInt32(), Profile = reader.ReadInt32(), ET = reader.ReadInt32(), IsBalanced = reader.ReadBoolean() };
        Color = Farbe(reader); TintColor = Farbe(reader);
    }
}
public class GroupItem : BaseItem
{
    public L.List<Item> ItemList = new L.List<Item>();
    public bool IsNormalGroup;
    public int Size;
    public GroupItem() { UID = GlobalData.NewUID(); }
    public GroupItem(string id) : this() { ID = id; }
    public float GetCondition() { float s = 0f; int n = 0; foreach (var i in ItemList) if (i != null) { s += i.Condition; n++; } return n == 0 ? 0f : s / n; }
    public string GetLocalizedName() => Object.FindObjectOfType<GameInventory>()?.GetItemLocalizeName(ID) ?? ID;
    public void MakeNewUID() => UID = GlobalData.NewUID();
    public void Serialize(BinaryWriter writer, int saveVersion)
    {
        writer.Write(ID ?? ""); writer.Write(UID); writer.Write(IsNormalGroup); writer.Write(Size); writer.Write(ItemList.Count);
        foreach (var i in ItemList) i.Serialize(writer, saveVersion);
    }
    public void Deserialize(BinaryReader reader, int saveVersion)
    {
        ID = reader.ReadString(); UID = reader.ReadInt64(); IsNormalGroup = reader.ReadBoolean(); Size = reader.ReadInt32();
        ItemList = new L.List<Item>();
        for (int n = reader.ReadInt32(); n > 0; n--) { var i = new Item(); i.Deserialize(reader, saveVersion); ItemList.Add(i); }
    }
}
public class LPData : Il2CppSystem.Object { public string Name, Custom; }
public class Inventory : MonoBehaviour
{
    public L.List<Item> Items = new L.List<Item>();
    public L.List<GroupItem> Groups = new L.List<GroupItem>();
    public void Add(Item item, bool showPopup) => Items.Add(item);
    public void AddGroup(GroupItem group) => Groups.Add(group);
    public void Delete(Item item)
    {
        int i = Items.IndexOf(item);
        if (i < 0 && item != null) i = Items.FindIndex(x => x != null && x.UID == item.UID);
        if (i >= 0) Items.RemoveAt(i);
    }
    public void DeleteGroup(long uid) => Groups.RemoveAll(g => g != null && g.UID == uid);
    public L.List<Item> GetItems() => Items;
    public L.List<GroupItem> GetGroups() => Groups;
    public Item GetItem(long uid) => Items.Find(i => i != null && i.UID == uid);
    public GroupItem GetGroup(long uid) => Groups.Find(g => g != null && g.UID == uid);
    private static bool IstRad(GroupItem g) => g.ItemList.Exists(i => i != null && i.WheelData.Size > 0);
    public L.List<BaseItem> GetWheels() { var l = new L.List<BaseItem>(); foreach (var g in Groups) if (g != null && !g.IsNormalGroup && IstRad(g)) l.Add(g); return l; }
    public L.List<BaseItem> GetAbsorbers() { var l = new L.List<BaseItem>(); foreach (var g in Groups) if (g != null && !g.IsNormalGroup && !IstRad(g)) l.Add(g); return l; }
    public L.List<CMS.Containers.ChoosePartDownItem> GetItemsForRepairTable(bool bodyParts)
    {
        var gi = Object.FindObjectOfType<GameInventory>();
        var l = new L.List<CMS.Containers.ChoosePartDownItem>();
        foreach (var i in Items) if (i != null && i.Condition < 1f && (gi?.IsBody(i.ID) ?? false) == bodyParts) l.Add(new CMS.Containers.ChoosePartDownItem { BaseItem = i });
        return l;
    }
    public L.List<CMS.Containers.ChoosePartDownItem> GetItemsForScrapUpgrade()
    {
        var l = new L.List<CMS.Containers.ChoosePartDownItem>();
        foreach (var i in Items) if (i != null) l.Add(new CMS.Containers.ChoosePartDownItem { BaseItem = i });
        return l;
    }
}
public class GameInventory : MonoBehaviour
{
    public L.Dictionary<string, PartProperty> PartPropertyList { get; set; } = new L.Dictionary<string, PartProperty>();
    public System.Collections.Generic.Dictionary<int, L.List<PartProperty>> ShopItems = new System.Collections.Generic.Dictionary<int, L.List<PartProperty>>();
    public System.Collections.Generic.Dictionary<string, string> TuningOf = new System.Collections.Generic.Dictionary<string, string>();
    public L.List<LicensePlate> LicensePlates = new L.List<LicensePlate>();
    public System.Collections.Generic.Dictionary<string, Sprite> Thumbs = new System.Collections.Generic.Dictionary<string, Sprite>();
    public Localization localization = new Localization();
    public PartProperty GetItemPropertyCached(string id) => id != null && PartPropertyList.TryGetValue(id, out var p) ? p : null;
    public L.List<PartProperty> GetItems(CMS.UI.Logic.ShopType shopType) => ShopItems.TryGetValue((int)shopType, out var l) ? l : new L.List<PartProperty>();
    public string GetItemLocalizeName(string id) => GetItemPropertyCached(id)?.LocalizedName ?? localization.GetLocalizedValue(id);
    public string GetBodyLocalizedName(string id) => IsBody(id) ? GetItemLocalizeName(id) : localization.GetLocalizedValue(id);
    public string GetLocalizedName(string id) => localization.GetLocalizedValue(id);
    public bool IsBody(string id) => GetItemPropertyCached(id)?.IsBody ?? false;
    public bool CanPaint(string id) => GetItemPropertyCached(id)?.CanPaint ?? false;
    public bool IsTuning(string id, string tunedId, bool checkGroup) => tunedId != null && TuningOf.TryGetValue(tunedId, out var n) && n == id;
    public bool IsLicensePlate(string name) => LicensePlates.Exists(p => p != null && p.name == name);
    public L.List<LicensePlate> GetAllLicensePlates() => LicensePlates;
    public Sprite GetThumb(string id, bool body) => id != null && Thumbs.TryGetValue(id, out var s) ? s : null;
    public Sprite GetCarThumb(string carId) => GetThumb(carId, false);
}
public class Localization : Il2CppSystem.Object
{
    public System.Collections.Generic.Dictionary<string, string> Values = new System.Collections.Generic.Dictionary<string, string>();
    public string GetLocalizedValue(string key) => key != null && Values.TryGetValue(key, out var v) ? v : key;
}
public class LicensePlate : Il2CppSystem.Object { public string name; public Texture2D texture; public Color color; }
// Il2Cpp interop shows the game's fields as properties; the mod reads them so.
public class LicensePlatesData : Il2CppSystem.Object
{
    public string FactoryLicensePlateNumber { get; set; }
    public string LicensePlateNumberFront { get; set; }
    public string LicensePlateNumberRear { get; set; }
    public string LicensePlateFrontTex { get; set; }
    public string LicensePlateRearTex { get; set; }
}
public static class GlobalData
{
    public static int PlayerMoney, PlayerScraps, PlayerLevel, PlayerExp, CostPaintCar, CostTintWindow, UnlockedParkingLevels;
    public static int ParkingPlacesPerLevel = 10;
    public static byte CurrentSaveVersion;
    private static long letzteUID = System.DateTime.UtcNow.Ticks;
    public static long NewUID() => System.Threading.Interlocked.Increment(ref letzteUID);
    public static void AddPlayerMoney(int money) => PlayerMoney += money;
    public static void AddPlayerScraps(int scraps) => PlayerScraps += scraps;
    public static int GetScrapFromItem(Item item, ScrapType scrapType) => item == null ? 0 : (int)scrapType + 1;
    public static int GetCostForScrapUpgrade(int quality, int value) => Mathf.CeilToInt(quality * value / 100f);
    public static int GetMaxParkingPlacesAmount() => UnlockedParkingLevels * ParkingPlacesPerLevel;
}
public static class Helper
{
    private static int Grundpreis(string id) => Object.FindObjectOfType<GameInventory>()?.GetItemPropertyCached(id)?.Price ?? 0;
    public static int GetPrice(Item item, float factor) => item == null ? 0 : (int)(Grundpreis(item.ID) * item.Condition * factor);
    public static int GetPrice(string id, float condition, int quality) => (int)(Grundpreis(id) * condition);
    public static bool BodyPartIsTuning(string id) => id != null && id.StartsWith("t_");
    public static bool IsWindow(string name) => name != null && name.ToLowerInvariant().Contains("window");
}
public class FluidData : Il2CppSystem.Object
{
    public float Level, Condition;
    public CarFluid CarFluid;
    public void SetLevel(float level) => Level = level;
    public void SetCondition(float condition) => Condition = condition;
}
public class FluidsData : Il2CppSystem.Object
{
    public FluidData Oil = new FluidData();
    public L.List<FluidData> Brake = new L.List<FluidData>(), EngineCoolant = new L.List<FluidData>(), PowerSteering = new L.List<FluidData>(), WindscreenWash = new L.List<FluidData>();
    private L.List<FluidData> Liste(CarFluidType type) => type == CarFluidType.Brake ? Brake : type == CarFluidType.EngineCoolant ? EngineCoolant : type == CarFluidType.PowerSteering ? PowerSteering : WindscreenWash;
    public float GetAvgLevel(CarFluidType type, bool withCondition)
    {
        float s = 0f; int n = 0;
        foreach (var f in Liste(type)) if (f != null) { s += withCondition ? f.Level * f.Condition : f.Level; n++; }
        return n == 0 ? 0f : s / n;
    }
    public void SetLevelAndConditionOnAll(float level, float condition, CarFluidType type) { foreach (var f in Liste(type)) if (f != null) { f.Level = level; f.Condition = condition; } }
}
public enum MaxFluidsLevel { Empty, Normal, Full }
public enum DifficultyLevel { Easy, Normal, High }
public class DLC : Il2CppSystem.Object { public int Index; public string Name, ProductId; public bool Owned; }
public struct HeadlampAlignment
{
    public float horizontal, vertical;
    public float Horizontal => horizontal;
    public float Vertical => vertical;
    public bool IsCorrect() => Mathf.Abs(horizontal) < 0.01f && Mathf.Abs(vertical) < 0.01f;
}
public class InteriorParams : Il2CppSystem.Object { public string SeatLeft, SeatRight, Wheel, Bench, Bench_front; }
