// Stand-in for the game's own types in the global namespace (names A-C): plain state holders.
using UnhollowerBaseLib;
using UnityEngine;
public class BaseItem : Il2CppSystem.Object { public string ID; public long UID; }
public class BodyPartData : Il2CppSystem.Object { public string Id; public bool Unmounted; public float Condition; }
public class CustomColor : Il2CppSystem.Object { public Color color; public Color GetColor() => color; }
public enum CarPlace { GARAGE_PLACE1, GARAGE_PLACE2, GARAGE_PLACE3, FLOOR_1, FLOOR_2, PAINT_PLACE, ENGINE_BENCH, DIAG, WASH }
public enum CarFrom { Order, Scrapyard, Scrapbarn, Barn = Scrapbarn, Auction, Dealer, CarDealer = Dealer, Mission }
public enum CarFluidType { EngineCoolant, Brake, PowerSteering, WindscreenWash }
public enum CarCleanState { }
public class CarsIdWithConfig : Il2CppSystem.Object { public string CarID; public int ConfigVersion; public int DLC; }
public class CarInfoData : Il2CppSystem.Object { public int Mileage; public CarFrom CarFrom; public int BuyPrice; }
public class CarEngineParams : Il2CppSystem.Object { public string Type; public string EngineSwap; }
public class CarDamageRotationData : Il2CppSystem.Object { public float baseDamage, handleDamage, interiorDamage, lidDamage; }
public class CarFluids : Il2CppSystem.Object { public MaxFluidsLevel EngineOilLevel, CoolantLevel, WindshieldWasherFluidLevel; }
public class CarBodyData : Il2CppSystem.Object { public CarBodyMarkings BodyMarkings; }
public class CarBodyMarkings : Il2CppSystem.Object
{
    public Il2CppSystem.Collections.Generic.List<ZazuStickerData> OW_FrameDataList, ArmorPlatesListTop, ArmorPlatesListBottom,
        ArmorPlatesListFront, ArmorPlatesListFronRhs, ArmorPlatesListSide_LHS, ArmorPlatesListSide_RHS, ZIP_Lists, ZAL_Lists,
        BSC_TopDANList, RDP_ListDataList, ZIP_FrameList, ZAL_FrameList, BSC_TopHDANList;
}
public class CarWheelsData : Il2CppSystem.Object { public Il2CppReferenceArray<Wheel> Wheels, OriginalWheels; }
public class CarConfigData : Il2CppSystem.Object
{
    public string CarID, CarName, FileType, PathToFile, Engine;
    public int DLC, AmountOfConfigs;
}

public class CarPart : Il2CppSystem.Object
{
    public string name, TunedID, AdditionalString, Livery;
    public GameObject handle;
    public bool Unmounted, Switched, IsTinted, OutsideRustEnabled, TakeOnOffInProgress, InProgress;
    public float Condition, Dent, ConditionPaint, StructureCondition, LiveryStrength, Dust, WashFactor = 1f;
    public int Quality;
    public Color Color, TintColor;
    public PaintType PaintType;
    public string licenseplateText, licensePlateTemplateTextureFront, licensePlateTemplateTextureRear;
    public Il2CppSystem.Collections.Generic.List<string> ConnectedParts = new Il2CppSystem.Collections.Generic.List<string>();
    public float ConditionToShow => Condition;
    public string GetIDWithTuned() => string.IsNullOrEmpty(TunedID) ? name : TunedID;
    public bool IsTuned(bool withSwitched) => !string.IsNullOrEmpty(TunedID) || withSwitched && Switched;
}

public class CarInputManager : MonoBehaviour { public float throttle; }
public class CharacterMotor : MonoBehaviour { }
public class CustomTrackData : Il2CppSystem.Object { public string Name; }
public class CustomTrackLoader : MonoBehaviour { public CustomTrackData loadedTrack; }
public static class CarHelper
{
    public static Il2CppSystem.Collections.Generic.List<string> absorbersToConnect = new Il2CppSystem.Collections.Generic.List<string>();
    public static Il2CppSystem.Collections.Generic.List<string> GetAbsorbersToConnectNames() => absorbersToConnect;
}

public class CarFluid : MonoBehaviour
{
    public float Level, Condition;
    public void SetLevel(float level) { Level = level; }
    public void SetCondition(float condition) { Condition = condition; }
}
public class BrakeLatheLogic : MonoBehaviour
{
    public Item item;
    public void SetItem(Item item) { this.item = item; }
    public void Clear() { item = null; }
}
public class BatteryChargerLogic : MonoBehaviour
{
    public Item battery;
    public bool charging;
    public void SetItemOnBatteryCharger(Item item) { battery = item; }
    public void BatteryChargerActivate() { charging = battery != null; }
    public void ClearBatteryCharger() { battery = null; charging = false; }
}
public class CompressionTester : MonoBehaviour
{
    public bool inUse;
    public void Use() { inUse = true; }
    public void Hide() { inUse = false; }
}
public class CarWashLogic : MonoBehaviour
{
    public CarLoader carLoader;
    public void Use() { DoWorkAnim(); }
    public void DoWorkAnim() { carLoader?.TweenExteriorDustWash(0f, 1f, 0f); }
}
public class CarDebug : MonoBehaviour
{
    public CarLoader carLoader;
    public void ExamineAll() { carLoader?.ExamineAllParts(); }
}

public class CarBundleLoader : MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.List<CarConfigData> CarNamesData = new Il2CppSystem.Collections.Generic.List<CarConfigData>();
    private CarConfigData Config(string carId)
    {
        for (int i = 0; i < CarNamesData.Count; i++) if (CarNamesData[i] != null && CarNamesData[i].CarID == carId) return CarNamesData[i];
        return null;
    }
    public bool CarConfigExists(string carId) => Config(carId) != null;
    public bool IsModCar(string carId) => Config(carId)?.FileType == "Mod";
    public bool CheckHaveDLCForCar(string carId) => Config(carId) != null;
    public string GetCarName(string carId) => Config(carId)?.CarName;
    public string GetCarEngine(string carId, int configVersion) => Config(carId)?.Engine;
    public bool CarIsAvailableOnLevel(string carId, int configVersion, int level)
    {
        var c = Config(carId);
        return c != null && configVersion >= 0 && configVersion < c.AmountOfConfigs;
    }
    public Il2CppSystem.Collections.Generic.List<CarsIdWithConfig> GetAllAvailableCars()
    {
        var liste = new Il2CppSystem.Collections.Generic.List<CarsIdWithConfig>();
        foreach (var c in CarNamesData)
            if (c != null && CheckHaveDLCForCar(c.CarID))
                for (int v = 0; v < c.AmountOfConfigs; v++) liste.Add(new CarsIdWithConfig { CarID = c.CarID, ConfigVersion = v, DLC = c.DLC });
        return liste;
    }
    public Il2CppSystem.Collections.Generic.List<CarsIdWithConfig> GetCarsForLevel(int level)
    {
        var liste = new Il2CppSystem.Collections.Generic.List<CarsIdWithConfig>();
        foreach (var c in GetAllAvailableCars()) if (CarIsAvailableOnLevel(c.CarID, c.ConfigVersion, level)) liste.Add(c);
        return liste;
    }
    public Il2CppSystem.Collections.Generic.List<CarsIdWithConfig> GetCarsForDLC(int dlc)
    {
        var liste = new Il2CppSystem.Collections.Generic.List<CarsIdWithConfig>();
        foreach (var c in GetAllAvailableCars()) if (c.DLC == dlc) liste.Add(c);
        return liste;
    }
    // The junkyard's models and the cars on its places, from the state.
    public System.Collections.Generic.List<string> SchrottplatzModelle = new System.Collections.Generic.List<string>(), SchrottplatzPlaetze = new System.Collections.Generic.List<string>();
    internal bool schrottplatzAufbau;
    // While the junkyard is set up the game answers the cars for its places, else the models it carries.
    public Il2CppSystem.Collections.Generic.List<CarsIdWithConfig> GetCarsForScene(SceneType scene)
    {
        var liste = new Il2CppSystem.Collections.Generic.List<CarsIdWithConfig>();
        foreach (var id in schrottplatzAufbau ? SchrottplatzPlaetze : SchrottplatzModelle)
            if (Config(id) != null) liste.Add(new CarsIdWithConfig { CarID = id, ConfigVersion = 0, DLC = Config(id).DLC });
        return liste;
    }
    public Il2CppSystem.Collections.Generic.List<string> CarNamesWithCheckDLC()
    {
        var liste = new Il2CppSystem.Collections.Generic.List<string>();
        foreach (var c in CarNamesData) if (c != null && CheckHaveDLCForCar(c.CarID)) liste.Add(c.CarID);
        return liste;
    }
}

public class CarLoaderPlaces : MonoBehaviour
{
    public static CarLoaderPlaces Get() => FindObjectOfType<CarLoaderPlaces>();
    public Il2CppReferenceArray<Transform> places;
    public Il2CppReferenceArray<CarLoader> carLoaders;
    public Il2CppStructArray<float> carLoaderGroundPosition;
    public CarLoader GetCarLoaderForPlace(CarPlace place) => carLoaders != null && (int)place < carLoaders.Length ? carLoaders[(int)place] : null;
    public bool GetOccupied(CarPlace place) => !string.IsNullOrEmpty(GetCarLoaderForPlace(place)?.carToLoad);
    public Transform GetPlaceTransform(CarPlace place) => places != null && (int)place < places.Length ? places[(int)place] : null;
    public CarPlace TransformToCarPlace(Transform t)
    {
        for (int i = 0; places != null && i < places.Length; i++) if (places[i] == t) return (CarPlace)i;
        return (CarPlace)(-1);
    }
    public int GetCarLoaderIndex(CarLoader carLoader)
    {
        for (int i = 0; carLoaders != null && i < carLoaders.Length; i++) if (carLoaders[i] == carLoader) return i;
        return -1;
    }
    public Transform GetFreePlace()
    {
        for (int i = 0; places != null && i < places.Length; i++) if (!GetOccupied((CarPlace)i)) return places[i];
        return null;
    }
    public Transform GetPlaceForLoadCar(CarLoader carLoader)
    {
        int i = GetCarLoaderIndex(carLoader);
        return i >= 0 ? GetPlaceTransform((CarPlace)i) : GetFreePlace();
    }
    public void ChangeGroundPosition(int index, float position)
    {
        if (carLoaderGroundPosition != null && index >= 0 && index < carLoaderGroundPosition.Length) carLoaderGroundPosition[index] = position;
    }
}
