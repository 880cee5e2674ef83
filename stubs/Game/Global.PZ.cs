// Stand-in for the game's own types in the global namespace (names P-Z): plain state holders.
using System.Collections;
using UnhollowerBaseLib;
using UnityEngine;
using L = Il2CppSystem.Collections.Generic;

public class PartProperty : Il2CppSystem.Object
{
    public string ID, LocalizedName, ShopGroup, CarID;
    public int Price, PartGroup, RepairGroup;
    public bool IsBody, CanPaint, HaveDLC = true;
    public Il2CppStructArray<int> DLC;
}
public class PartData : Il2CppSystem.Object { public string Path, TunedID; public float Condition; public bool Unmounted; }
public class PaintData : Il2CppSystem.Object { }
public enum PaintType { NoPaint, AllSurface, Custom }
public class ParkingManager : MonoBehaviour
{
    // The car of this car-park place goes onto the workshop place that the game finds free.
    public void MoveCarToGarage(int index)
    {
        var park = FindObjectOfType<ProfileManager>()?.GetSelectedProfileData(false)?.carsOnParking;
        var orte = CarLoaderPlaces.Get();
        if (park == null || orte == null || index < 0 || index >= park.Length || string.IsNullOrEmpty(park[index]?.carToLoad)) return;
        var ziel = orte.GetFreePlace();
        if (ziel == null || Werkstattplatz.Aufstellen(park[index], (int)orte.TransformToCarPlace(ziel)) == null) return;
        park[index] = new NewCarData();
    }
}
public class PathTestManager : MonoBehaviour
{
    public CarLoader carLoader;
    public bool inProgress, firstDone, secondDone, thirdDone, fourthDone, testIsComplete, isShaking;
    public int numberOfTest;
    public bool InProgress => inProgress;
    public static PathTestManager Get() => FindObjectOfType<PathTestManager>();
    public void Prepare() { inProgress = firstDone = secondDone = thirdDone = fourthDone = testIsComplete = isShaking = false; numberOfTest = 0; }
    public void ConnectCarLoader(CarLoader carLoader) { this.carLoader = carLoader; }
    public void DoTests()
    {
        if (carLoader == null) return;
        firstDone = secondDone = thirdDone = fourthDone = testIsComplete = true;
        numberOfTest = 4;
        inProgress = false;
    }
    public bool GetResultFrontBrakes() => firstDone;
    public bool GetResultFrontSusp() => secondDone;
    public bool GetResultRearBrakes() => thirdDone;
    public bool GetResultRearSusp() => fourthDone;
    public void AbortBrakeTest() { inProgress = false; }
    public void EndAllTests() { inProgress = false; isShaking = false; }
}
public class UpgradeForPointsData : Il2CppSystem.Object
{
    public int points;
    public Il2CppStringArray id;
    public L.List<Il2CppStructArray<bool>> unlocked;
}
public class ProfileData : Il2CppSystem.Object
{
    public string name;
    public int level;
    public DifficultyLevel Difficulty;
    public Il2CppReferenceArray<NewCarData> carsOnParking;
    public Il2CppReferenceArray<ShopListItemData> ShopListItemsData;
    public NewWarehouseData warehouseData;
    public UpgradeForPointsData upgradeForPointsData;
}
public class ProfileManager : MonoBehaviour
{
    public int selectedProfile;
    public L.List<ProfileData> profiles = new L.List<ProfileData>();
    private ProfileData Profil(int i) => i >= 0 && i < profiles.Count ? profiles[i] : null;
    public int GetSelectedProfile() => selectedProfile;
    public ProfileData GetSelectedProfileData(bool reload) => Profil(selectedProfile);
    public string GetSelectedProfileName() => Profil(selectedProfile)?.name;
    public int GetProfileLevel(int profile) => Profil(profile)?.level ?? 0;
}
public class RaceTrackManager : MonoBehaviour
{
    public L.List<Transform> checkPointsList = new L.List<Transform>();
    public bool isLoadingRace;
    public int laps, numberOfCheckpoints;
    public long lastBestTime;
    public System.Diagnostics.Stopwatch timer = new System.Diagnostics.Stopwatch();
}
public class RepairPart : Il2CppSystem.Object
{
    public struct PartInfo
    {
        public float CurrentCondition, SuccessCondition, FailCondition, DentCurrentCondition, DentSuccessCondition, DentFailCondition;
        public int RepairCost;
        public bool InstantRepair;
    }
}
public enum RepairType { Body }
public class RoadTripClass : Object { public string roadTripTypesName = ""; }
public class RoadTripData : Il2CppSystem.Object { public int ID; public RoadTripClass Class; }
public class SavedGameData : Il2CppSystem.Object
{
    public L.List<NewCarData> savedCarData = new L.List<NewCarData>(), customerCarData = new L.List<NewCarData>();
    private static NewCarData Eintrag(L.List<NewCarData> l, int nr) => nr >= 0 && nr < l.Count ? l[nr] : null;
    public NewCarData GetCarDataByNr(int savedCarDataNr, int customerCarDataNr) => savedCarDataNr >= 0 ? Eintrag(savedCarData, savedCarDataNr) : Eintrag(customerCarData, customerCarDataNr);
    public NewCarData LoadCustomerCarData(int savedCarDataNr, SavedGameData data) => Eintrag(customerCarData, savedCarDataNr);
}
public enum SceneType { Scrapyard }
public enum ScrapType { Erfolgs, Bonus, Gross }
public class ShopListItemData : Il2CppSystem.Object { public string ID; public int Amount; public CMS.Containers.ShopListItemDataEx AdditionalData; }
public enum SpecialEditionState { Normal }
public enum TakePartOffLockReason { }
public class TuningPart : Il2CppSystem.Object { }
public class Upgrade : Il2CppSystem.Object
{
    public string ID;
    public Il2CppStructArray<bool> Unlocked;
    public Il2CppStructArray<int> Cost;
    public bool IsFullUnlocked()
    {
        if (Unlocked == null) return false;
        foreach (var u in Unlocked) if (!u) return false;
        return true;
    }
}
public class UpgradeObjectsData : Il2CppSystem.Object
{
    public string ID;
    public int level;
    public L.List<GameObject> objectsToTurnOn = new L.List<GameObject>(), objectsToTurnOff = new L.List<GameObject>(),
        relatedObjectsToTurnOn = new L.List<GameObject>(), relatedObjectsToTurnOff = new L.List<GameObject>();
    public L.List<InteractiveObject> interactiveObjects = new L.List<InteractiveObject>();
}
public enum UpgradeType { Bar, Garage }
public class UpgradeSystem : MonoBehaviour
{
    public int availablePoints;
    public float fixChance;
    public L.List<Upgrade> UpgradesForPoints = new L.List<Upgrade>(), UpgradesForMoney = new L.List<Upgrade>();
    public int AvailablePoints { get => availablePoints; set => availablePoints = value; }
    public float GetFixChance() => fixChance;
    private Upgrade Finde(string id, UpgradeType type)
    {
        foreach (var u in type == UpgradeType.Bar ? UpgradesForPoints : UpgradesForMoney) if (u != null && u.ID == id) return u;
        return null;
    }
    public bool IsUnlocked(string id, int level, UpgradeType type)
    {
        var u = Finde(id, type);
        return u?.Unlocked != null && level >= 0 && level < u.Unlocked.Length && u.Unlocked[level];
    }
    public float GetUpgradeValue(string id)
    {
        var u = Finde(id, UpgradeType.Bar) ?? Finde(id, UpgradeType.Garage);
        int n = 0;
        if (u?.Unlocked != null) foreach (var s in u.Unlocked) if (s) n++;
        return n;
    }
    private static ProfileData Profil() => FindObjectOfType<ProfileManager>()?.GetSelectedProfileData(false);
    public void Save()
    {
        var pd = Profil();
        if (pd == null) return;
        var d = pd.upgradeForPointsData ??= new UpgradeForPointsData();
        d.points = availablePoints;
        d.id = new Il2CppStringArray(UpgradesForPoints.Count);
        d.unlocked = new L.List<Il2CppStructArray<bool>>();
        for (int i = 0; i < UpgradesForPoints.Count; i++)
        {
            var u = UpgradesForPoints[i];
            d.id[i] = u?.ID;
            d.unlocked.Add(u?.Unlocked == null ? null : new Il2CppStructArray<bool>((bool[])((bool[])u.Unlocked).Clone()));
        }
    }
    public void Load()
    {
        var d = Profil()?.upgradeForPointsData;
        if (d == null) return;
        availablePoints = d.points;
        for (int i = 0; d.id != null && i < d.id.Length && d.unlocked != null && i < d.unlocked.Count; i++)
        {
            var u = Finde(d.id[i], UpgradeType.Bar);
            if (u != null && d.unlocked[i] != null) u.Unlocked = new Il2CppStructArray<bool>((bool[])((bool[])d.unlocked[i]).Clone());
        }
    }
    public void LoadSave() { Load(); }
}
public class Warehouse : MonoBehaviour
{
    public static int amountOfUnlockedWarehouses;
    public int SelectedOption;
    public L.List<string> warehouseNames = new L.List<string>();
    public L.List<L.List<Item>> warehouseList = new L.List<L.List<Item>>();
    public L.List<L.List<GroupItem>> warehouseGroupList = new L.List<L.List<GroupItem>>();
    private static L.List<T> Einheit<T>(L.List<L.List<T>> listen, int e)
    {
        while (listen.Count <= e) listen.Add(new L.List<T>());
        return listen[e] ??= new L.List<T>();
    }
    public void Add(Item item) { Einheit(warehouseList, SelectedOption).Add(item); }
    public void Add(GroupItem group) { Einheit(warehouseGroupList, SelectedOption).Add(group); }
    public void Delete(Item item) { if (SelectedOption < warehouseList.Count) warehouseList[SelectedOption]?.Remove(item); }
    public void Delete(GroupItem group) { if (SelectedOption < warehouseGroupList.Count) warehouseGroupList[SelectedOption]?.Remove(group); }
    public string GetWarehouseName(int index) => index >= 0 && index < warehouseNames.Count ? warehouseNames[index] : "";
    public void SelectWarehouse(int index, string name) { SelectedOption = index; }
}
public struct WheelData { public int Size, Width, Profile, ET; public bool IsBalanced; }
public class Wheel : Il2CppSystem.Object { public string Tire, Rim; public float Size, Width, Profile; public int ET; }
public struct WheelsAlignment
{
    public float fl, fr, rl, rr;
    public float FL => fl;
    public float FR => fr;
    public float RL => rl;
    public float RR => rr;
    public bool IsCorrect() => System.Math.Abs(fl) < 0.01f && System.Math.Abs(fr) < 0.01f && System.Math.Abs(rl) < 0.01f && System.Math.Abs(rr) < 0.01f;
    public float GetExternalSteer() => (fl + fr) / 2f;
}
public class WindowManager : MonoBehaviour
{
    public static WindowManager Instance;
    public System.Collections.Generic.LinkedList<CMS.UI.WindowID> activeWindows = new System.Collections.Generic.LinkedList<CMS.UI.WindowID>();
    public Behaviour graphicRaycaster;
    public bool isGraphicsRaycasterEnabled = true, blockGraphicsRaycaster;
    public WindowManager() { Instance = this; }
    public void Hide(CMS.UI.WindowID windowID, bool instant) { activeWindows.Remove(windowID); }
    public void EnableGraphicsRaycasterAndBlock(bool enable, bool block) { isGraphicsRaycasterEnabled = enable; blockGraphicsRaycaster = block; }
}
public class WindowTintManager : MonoBehaviour
{
    public CarLoader carLoader;
    public int selectedWindow;
    public float selectedOpacity;
    public Color selectedColor;
    public int GetWindowsCount()
    {
        var teile = carLoader?.GetCarParts();
        int n = 0;
        for (int i = 0; teile != null && i < teile.Count; i++) if (teile[i] != null && Helper.IsWindow(teile[i].name)) n++;
        return n;
    }
    public int GetSelectedWindow() => selectedWindow;
    public float GetSelectedOpacity() => selectedOpacity;
}
public class ZazuStickerData : Il2CppSystem.Object { public bool WithText; }

// workshop tools
public class ToolsManager : MonoBehaviour
{
    public void UseEngineCrane(CarLoader carLoader) { carLoader?.UseEngineCrane(); }
    public void UseEngineCraneMount(CarLoader carLoader, GameObject engine) { carLoader?.UseEngineCraneMount(engine); }
}
public class ToolsMoveManager : MonoBehaviour { public Transform WindowTintingToolkit; }
public class TireChangerLogic : MonoBehaviour
{
    public GroupItem groupOnTireChanger;
    public void SetGroupOnTireChanger(GroupItem group) { groupOnTireChanger = group; }
    public void Clear() { groupOnTireChanger = null; }
}
public class WheelBalancerLogic : MonoBehaviour
{
    public GroupItem groupOnWheelBalancer;
    private void Setzen(bool gewuchtet)
    {
        var teile = groupOnWheelBalancer?.ItemList;
        for (int i = 0; teile != null && i < teile.Count; i++)
        {
            if (teile[i] == null) continue;
            var w = teile[i].WheelData; w.IsBalanced = gewuchtet; teile[i].WheelData = w;
        }
    }
    public void SetGroupOnWheelBalancer(GroupItem group) { groupOnWheelBalancer = group; }
    public void Balance() { OpenWheelBalanceWindow(); }
    public void OpenWheelBalanceWindow() { }
    public void FinishBalance() { FinishBalanceInternal(); }
    public void FinishBalanceInternal() { Setzen(true); }
    public void CancelBalance() { }
    public void ResetWheel() { Setzen(false); }
    public void Clear() { groupOnWheelBalancer = null; }
}
public class SpringClampLogic : MonoBehaviour
{
    public GroupItem groupOnSpringClamp;
    public bool springConnected;
    public void SetGroupOnSpringClamp(GroupItem group) { groupOnSpringClamp = group; }
    public void ConnectSpring() { springConnected = true; }
    public void SeparateSpring() { springConnected = false; }
    public void ClearSpringClamp() { groupOnSpringClamp = null; springConnected = false; }
}
public class TireTreadDepthTester : MonoBehaviour
{
    public void Use() { gameObject.SetActive(true); }
    public void Hide() { gameObject.SetActive(false); }
}
public class WelderLogic : MonoBehaviour
{
    public CarLoader carLoader;
    public void StartAnim() { }
    public void FinishAnim() { carLoader?.UseWelder(); }
}
