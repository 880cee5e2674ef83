// Stand-in for the game's car loader (global CarLoader): one car on a place, its parts and its state.
using System.Collections;
using UnhollowerBaseLib;
using UnityEngine;
public class CarLoader : MonoBehaviour
{
    public string carToLoad;
    public int placeNo;
    public bool customerCar;
    public int ConfigVersion;
    public int ex_savedCarDataNr = -1, ex_customerCarDataNr = -1;
    public Color color, factoryColor;
    public PaintType factoryPaintType;
    public int carPrice, welderCost, interiorDetailingCost;
    public float tuningValue, negotiationPriceMod = 1f, uniqueCarValueMod = 1f, interiorCondition = 1f, detailsCondition = 1f;
    public GameObject engine;
    public bool CanMountUnmountBodyParts = true;
    public bool SideLHS, SideRHS;
    public SpecialEditionState SpecialEdition;
    public CarCleanState GeneralCleanState;
    public CarInfoData CarInfoData = new CarInfoData();
    public CarEngineParams EngineParams = new CarEngineParams();
    public CarBodyData BodyData;
    public CarDamageRotationData DamageRotationData;
    public CarFluids Fluids;
    public FluidsData FluidsData;
    public InteriorParams InteriorParams;
    public LicensePlatesData LicensePlatesData;
    public CarWheelsData WheelsData;
    public WheelsAlignment WheelsAlignment = new WheelsAlignment();
    public HeadlampAlignment HeadlampLeftAlignment = new HeadlampAlignment(), HeadlampRightAlignment = new HeadlampAlignment();
    public Il2CppSystem.Collections.Generic.List<RoadTripData> RoadTripData;
    public Il2CppSystem.Collections.Generic.List<CarPart> carParts = new Il2CppSystem.Collections.Generic.List<CarPart>();
    private Il2CppReferenceArray<PartScript> partScriptCache;
    private static readonly System.Random zufall = new System.Random();

    public IEnumerator LoadCarFromFile(NewCarData data)
    {
        carToLoad = data.carToLoad;
        customerCar = data.customerCar;
        ConfigVersion = data.configVersion;
        CarInfoData = data.CarInfoData;
        LicensePlatesData = data.LicensePlatesData;
        carParts.Clear();
        for (int i = 0; data.BodyPartsData != null && i < data.BodyPartsData.Count; i++)
        {
            var b = data.BodyPartsData[i];
            if (b != null) carParts.Add(new CarPart { name = b.Id, Unmounted = b.Unmounted, Condition = b.Condition });
        }
        // The loaded car stands in the scene as a new root: its body parts and parts as children.
        var modell = new GameObject(carToLoad);
        foreach (var b in carParts) new GameObject(b.name).transform.SetParent(modell.transform);
        for (int i = 0; data.PartData != null && i < data.PartData.Count; i++)
        {
            var p = data.PartData[i];
            if (p == null) continue;
            var teil = new GameObject((p.Path ?? "").Split('/')[^1]).AddComponent<PartScript>();
            teil.id = teil.name; teil.Condition = p.Condition; teil.IsUnmounted = p.Unmounted;
            teil.transform.SetParent(modell.transform);
        }
        yield break;
    }
    // The car's name as the game lists its models ("Coupe 3.0"), the model id where none is known.
    public string GetName() => FindObjectOfType<CarBundleLoader>()?.GetCarName(carToLoad) ?? carToLoad;

    // parts
    public void CachePartScripts() { partScriptCache = GetComponentsInChildren<PartScript>(true); }
    public Il2CppReferenceArray<PartScript> GetPartScriptCache() => partScriptCache;
    public Il2CppSystem.Collections.Generic.List<CarPart> GetCarParts() => carParts;
    public CarPart GetCarPart(string name)
    {
        foreach (var p in carParts) if (p != null && p.name == name) return p;
        return null;
    }
    public void SetCarPart(CarPart part) { if (part != null && !carParts.Contains(part)) carParts.Add(part); }
    private void Mount(string name, bool on)
    {
        var p = GetCarPart(name);
        if (p == null) return;
        p.Unmounted = !on;
        UpdateCarBodyPart(p);
    }
    public bool CanTakeOffCarPart(string name, ref TakePartOffLockReason reason)
    {
        var p = GetCarPart(name);
        return CanMountUnmountBodyParts && p != null && !p.Unmounted;
    }
    public void TakeOffCarPart(string name) { Mount(name, false); }
    public void TakeOnCarPart(string name) { Mount(name, true); }
    public void MountCarPart(string name) { Mount(name, true); }
    public void TakeOffCarPartFromSave(string name) { Mount(name, false); }
    public void TakeOnCarPartFromSave(string name) { Mount(name, true); }
    public void SwitchCarPart(string name, string tunedId)
    {
        var p = GetCarPart(name);
        if (p != null) p.TunedID = tunedId;
    }
    public void UpdateCarBodyPart(CarPart part) { if (part?.handle != null) part.handle.SetActive(!part.Unmounted); }
    public void ExamineAllParts()
    {
        for (int i = 0; partScriptCache != null && i < partScriptCache.Length; i++) if (partScriptCache[i] != null) partScriptCache[i].IsExamined = true;
    }

    // body part state
    public void SetCondition(CarPart part, float condition) { part.Condition = condition; }
    public void SetDent(CarPart part, float dent) { part.Dent = dent; }
    public void EnableRustOutside(CarPart part, bool enabled) { part.OutsideRustEnabled = enabled; }
    public void EnableDust(CarPart part, float dust) { part.Dust = dust; }
    public void SetWashFactor(CarPart part, float washFactor) { part.WashFactor = washFactor; }
    public bool SetCarColor(CarPart part, Color color) { part.Color = color; return true; }
    public void SetCarPaintType(CarPart part, PaintType paintType) { part.PaintType = paintType; }
    public void SetCustomCarPaintType(CarPart part, PaintData paintData) { part.PaintType = PaintType.Custom; }
    public void SetCarLivery(CarPart part, string livery, float strength) { part.Livery = livery; part.LiveryStrength = strength; }

    // colour
    public Color GetCarColor() => color;
    public Color GetFactoryColor() => factoryColor;
    public PaintType GetFactoryPaintType() => factoryPaintType;
    public bool CarIsInFactoryColor() => color.Equals(factoryColor);

    // conditions and values
    private float Mittel(bool teile)
    {
        float summe = 0f; int n = 0;
        if (teile) { for (int i = 0; partScriptCache != null && i < partScriptCache.Length; i++) { var p = partScriptCache[i]; if (p != null && !p.IsUnmounted) { summe += p.Condition; n++; } } }
        else foreach (var p in carParts) if (p != null && !p.Unmounted) { summe += p.Condition; n++; }
        return n == 0 ? 0f : summe / n;
    }
    public float GetPartsGlobalCondition() => Mittel(true);
    public float GetBodyCondition() => Mittel(false);
    public float CalcGlobalCondition() => (GetPartsGlobalCondition() + GetBodyCondition()) / 2f;
    public float GetInteriorCondition() => interiorCondition;
    public float GetDetailsCondition() => detailsCondition;
    public int GetCarPrice() => carPrice;
    public int CalcCarValue() => (int)System.Math.Round(carPrice * CalcGlobalCondition());
    public float CalcTuningValue() => tuningValue;
    public float GetNegotationPriceMod() => negotiationPriceMod;
    public float GetUniqueCarValueMod() => uniqueCarValueMod;
    public int GetWelderCost() => welderCost;
    public int GetInteriorDetailingCost() => interiorDetailingCost;

    // washing and detailing
    public float GetDustValue()
    {
        float summe = 0f; int n = 0;
        foreach (var p in carParts) if (p != null) { summe += p.Dust; n++; }
        return n == 0 ? 0f : summe / n;
    }
    public float GetWashFactorValue()
    {
        float summe = 0f; int n = 0;
        foreach (var p in carParts) if (p != null) { summe += p.WashFactor; n++; }
        return n == 0 ? 1f : summe / n;
    }
    public bool NeedToWashCar() => GetDustValue() > 0f || GetWashFactorValue() < 1f;
    public void TweenExteriorDustWash(float dust, float washFactor, float time)
    {
        foreach (var p in carParts) if (p != null) { p.Dust = dust; p.WashFactor = washFactor; }
    }
    public void TweenInteriorConditionAndDust(float condition, float dust, float time) { detailsCondition = condition; }
    public void SetConditionOnDetails(float condition) { detailsCondition = condition; }
    public void UseInteriorDetailingToolkit() { interiorCondition = 1f; detailsCondition = 1f; }
    public void UseWelder()
    {
        var body = GetCarPart("body");
        if (body != null) { body.Condition = 1f; body.Dent = 1f; }
    }

    // engine
    public bool HaveEngine() => engine != null;
    public GameObject GetEngine() => engine;
    public void SetEngine(GameObject engine) { this.engine = engine; }
    public void UseEngineCrane() { engine = null; }
    public void UseEngineCraneMount(GameObject engine) { SetEngine(engine); }
    public void SwapEngine(string engineId) { EngineParams.EngineSwap = engineId; }
    public bool CanSwapEngineTo(string engineId) => !string.IsNullOrEmpty(engineId);
    public bool GetEnginePartsAreMounted()
    {
        for (int i = 0; partScriptCache != null && i < partScriptCache.Length; i++) if (partScriptCache[i] != null && partScriptCache[i].enginePart && partScriptCache[i].IsUnmounted) return false;
        return true;
    }

    // wheels and alignment
    public Il2CppReferenceArray<Wheel> GetWheels() => WheelsData?.Wheels;
    private bool Gleich(int a, int b)
    {
        var w = GetWheels();
        return w != null && b < w.Length && w[a] != null && w[b] != null && w[a].Size == w[b].Size && w[a].Width == w[b].Width && w[a].Profile == w[b].Profile;
    }
    public bool FrontWheelsHaveThisSameSize() => Gleich(0, 1);
    public bool RearWheelsHaveThisSameSize() => Gleich(2, 3);
    public void CreateWheels() { if (WheelsData != null && WheelsData.Wheels == null) WheelsData.Wheels = WheelsData.OriginalWheels; }
    public void SetWheelSizes() { }
    public void DoWheelMath() { }
    private static float Zufall() => (float)(zufall.NextDouble() * 2.0 - 1.0);
    public void SetRandomWheelsAlignment()
    {
        var w = WheelsAlignment;
        w.fl = Zufall(); w.fr = Zufall(); w.rl = Zufall(); w.rr = Zufall();
        WheelsAlignment = w;
    }
    public void SetRandomHeadlampAlignment()
    {
        var l = HeadlampLeftAlignment; l.horizontal = Zufall(); l.vertical = Zufall(); HeadlampLeftAlignment = l;
        var r = HeadlampRightAlignment; r.horizontal = Zufall(); r.vertical = Zufall(); HeadlampRightAlignment = r;
    }

    // interior
    public void SetInterior(InteriorParams interiorParams) { InteriorParams = interiorParams; }
    public void CreateInterior() { }
    public void ShowHideInteriorToMount(bool show) { }

    // licence plates
    private static bool Vorne(CarPart part) => part.name != null && part.name.Contains("front");
    public void SetLicensePlateText(CarPart part, string text, bool gesetzt = true) { part.licenseplateText = text; if (gesetzt) UpdateCarLicensePlates(); }
    public void SetLicensePlateTemplateTextureFront(CarPart part, string texture, bool gesetzt = true) { part.licensePlateTemplateTextureFront = texture; if (gesetzt) UpdateCarLicensePlates(); }
    public void SetLicensePlateTemplateTextureRear(CarPart part, string texture, bool gesetzt = true) { part.licensePlateTemplateTextureRear = texture; if (gesetzt) UpdateCarLicensePlates(); }
    public void ChangeLicencePlateTexture(CarPart part, string texture)
    {
        if (Vorne(part)) part.licensePlateTemplateTextureFront = texture; else part.licensePlateTemplateTextureRear = texture;
        UpdateCarLicensePlates();
    }
    public void SetNewLicensePlateNumber(string text, bool front)
    {
        foreach (var p in carParts)
            if (p != null && p.name != null && p.name.StartsWith("license_plate") && Vorne(p) == front) p.licenseplateText = text;
        UpdateCarLicensePlates();
    }
    public void UpdateCarLicensePlates()
    {
        if (LicensePlatesData == null) return;
        foreach (var p in carParts)
        {
            if (p == null || p.name == null || !p.name.StartsWith("license_plate")) continue;
            if (Vorne(p)) { LicensePlatesData.LicensePlateNumberFront = p.licenseplateText; LicensePlatesData.LicensePlateFrontTex = p.licensePlateTemplateTextureFront; }
            else { LicensePlatesData.LicensePlateNumberRear = p.licenseplateText; LicensePlatesData.LicensePlateRearTex = p.licensePlateTemplateTextureRear; }
        }
    }
}
