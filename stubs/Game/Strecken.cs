// Stand-in for the game's driving: loading Race_track_1 lays out the race track (RaceTrackManager
// with its checkpoints), loading SpeedTrack the top-speed track (FreeTrackManager); either puts the
// player's car on it (the first car of the car park, or the car the player picked) with its input
// and vehicle model, built from the model's data in the state file (gears, axle, torque curve,
// wheels, with the car's tyres). The tuning window's gearbox tab for a workshop car reads the same
// data; a ratio set there goes into the car's gearbox.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using VehiclePhysics;

public static class Strecken
{
    // The vehicle model of each car model, as the state file gives it ("fahrwerk").
    internal static readonly Dictionary<string, JsonElement> Fahrwerke = new();
    // The tyres on a car's wheels, by its plate, as the state file gives them ("reifen").
    internal static readonly Dictionary<string, JsonElement> Reifen = new();
    // The gearbox set in the tuning window, by the car's plate; the car drives with it.
    static readonly Dictionary<string, (float Achse, float[] Gaenge)> Eingestellt = new();
    static readonly List<GameObject> objekte = new();
    static NewCarData gewaehlt;
    static RaceTrackManager bahn;
    static FreeTrackManager vmax;
    static VPVehicleController auto;

    /// <summary>The player picks the car for the next drive by its plate: from the car park or the workshop.</summary>
    public static void Waehlen(string kennzeichen)
    {
        var lader = Werkstattauto(kennzeichen);
        gewaehlt = lader != null
            ? new NewCarData { carToLoad = lader.carToLoad, customerCar = lader.customerCar, CarInfoData = lader.CarInfoData, LicensePlatesData = lader.LicensePlatesData }
            : Parkhaus().FirstOrDefault(d => d.LicensePlatesData?.FactoryLicensePlateNumber == kennzeichen)
              ?? throw new System.ArgumentException("Kein Auto mit dem Kennzeichen " + kennzeichen);
    }

    // The car on a workshop place with that factory plate, while the workshop is loaded.
    static CarLoader Werkstattauto(string kennzeichen) => (CarLoaderPlaces.Get()?.carLoaders?.AsEnumerable() ?? Enumerable.Empty<CarLoader>())
        .FirstOrDefault(c => c != null && c.gameObject.activeInHierarchy && c.LicensePlatesData?.FactoryLicensePlateNumber == kennzeichen);

    static IEnumerable<NewCarData> Parkhaus() =>
        Object.FindObjectOfType<ProfileManager>()?.GetSelectedProfileData(false)?.carsOnParking?.Where(d => !string.IsNullOrEmpty(d?.carToLoad)) ?? Enumerable.Empty<NewCarData>();

    /// <summary>A scene is loaded: the tracks set themselves up with the car; leaving takes them away.</summary>
    public static void Laden(string szene)
    {
        foreach (var g in objekte) Object.Destroy(g);
        objekte.Clear();
        bahn = null; vmax = null; auto = null;
        if (szene != "Race_track_1" && szene != "SpeedTrack") return;
        var daten = gewaehlt ?? Parkhaus().FirstOrDefault();
        gewaehlt = null;
        var strecke = new GameObject(szene);
        objekte.Add(strecke);
        if (daten != null) auto = Auto(daten);
        if (szene == "SpeedTrack") { vmax = strecke.AddComponent<FreeTrackManager>(); vmax.StartCoroutine(Tacho()); return; }
        bahn = strecke.AddComponent<RaceTrackManager>();
        // Three checkpoints, the last at the line: a lap passes the others.
        for (int i = 0; i < 3; i++) { var cp = new GameObject("checkpoint" + i).transform; cp.SetParent(strecke.transform); bahn.checkPointsList.Add(cp); }
        bahn.StartCoroutine(Startlinie());
    }

    static VPVehicleController Auto(NewCarData d)
    {
        var wagen = new GameObject(d.carToLoad);
        objekte.Add(wagen);
        var lader = wagen.AddComponent<CarLoader>();
        lader.carToLoad = d.carToLoad; lader.customerCar = d.customerCar; lader.CarInfoData = d.CarInfoData; lader.LicensePlatesData = d.LicensePlatesData;
        wagen.AddComponent<CarInputManager>();
        var a = wagen.AddComponent<VPVehicleController>();
        angetrieben = new int[0];
        // The wheels carry the car's tyres: the wheel data names them, each wheel's tyre shows them as its material.
        if (Reifen.TryGetValue(d.LicensePlatesData?.FactoryLicensePlateNumber ?? "", out var r))
        {
            string id = r.GetProperty("id").GetString();
            var mass = r.GetProperty("rad");
            lader.WheelsData = new CarWheelsData { Wheels = Enumerable.Range(0, 4).Select(_ => new Wheel { Tire = id, Size = mass.GetProperty("zoll").GetSingle(), Width = mass.GetProperty("breite").GetSingle(), Profile = mass.GetProperty("profil").GetSingle() }).ToArray() };
            for (int i = 0; i < 4; i++)
            {
                var reifen = new GameObject("tire");
                reifen.transform.SetParent(wagen.transform);
                reifen.transform.localPosition = new Vector3(i % 2 == 0 ? -0.8f : 0.8f, 0.3f, i < 2 ? 1.3f : -1.3f);
                reifen.AddComponent<Renderer>().sharedMaterial = new Material(null) { name = id };
            }
        }
        if (!Fahrwerke.TryGetValue(d.carToLoad ?? "", out var f)) return a;
        (a.differential.gearRatio, a.gearbox.forwardGearRatios) = Getriebe(d.LicensePlatesData?.FactoryLicensePlateNumber, f);
        var m = f.GetProperty("drehmoment");
        a.engine = new Engine { peakRpm = m[0][0].GetSingle(), peakRpmTorque = m[0][1].GetSingle(), maxRpm = m[1][0].GetSingle(), maxRpmTorque = m[1][1].GetSingle() };
        var kurve = new TireFriction { settings = new TireFriction.Settings { peak = new Vector2(f.GetProperty("reifenkurve")[0].GetSingle(), f.GetProperty("reifenkurve")[1].GetSingle()) } };
        string antrieb = f.GetProperty("antrieb").GetString();
        // Wheels 0 and 1 steer at the front, 2 and 3 are the rear.
        a.wheels = Enumerable.Range(0, 4).Select(_ => new VehiclePhysics.Wheel { radius = f.GetProperty("rad").GetSingle(), grip = f.GetProperty("grip").GetSingle(), tireFriction = kurve }).ToArray();
        a.wheelState = Enumerable.Range(0, 4).Select(i => new VehicleBase.WheelState { steerable = i < 2, grounded = true }).ToArray();
        angetrieben = Enumerable.Range(0, 4).Where(i => antrieb == "allrad" || (antrieb == "vorne") == (i < 2)).ToArray();
        return a;
    }
    static int[] angetrieben = new int[0];

    static float[] Gaenge(JsonElement f) => f.GetProperty("gaenge").EnumerateArray().Select(g => g.GetSingle()).ToArray();

    // A car's axle and gears: as set in the tuning window, else its model's.
    static (float, float[]) Getriebe(string kennzeichen, JsonElement f) =>
        Eingestellt.TryGetValue(kennzeichen ?? "", out var g) ? (g.Achse, g.Gaenge.ToArray()) : (f.GetProperty("achse").GetSingle(), Gaenge(f));

    /// <summary>The player drives: km/h, gear, rpm and the slip of the drive wheels (missing values are 0).</summary>
    public static void Fahren(float[] werte)
    {
        if (auto == null) throw new System.InvalidOperationException("Kein Auto auf der Strecke.");
        float W(int i) => i < werte.Length ? werte[i] : 0f;
        auto.data.werte[Channel.Vehicle, VehicleData.Speed] = (int)(W(0) / 3.6f * 1000);
        auto.data.werte[Channel.Vehicle, VehicleData.GearboxGear] = (int)W(1);
        auto.data.werte[Channel.Vehicle, VehicleData.EngineRpm] = (int)(W(2) * 1000);
        // Moving, the drive wheels carry the engine's torque.
        foreach (int i in angetrieben) { auto.wheelState[i].tireSlip = new Vector2(W(3), 0); auto.wheelState[i].driveTorque = W(0) > 0 ? auto.engine.peakRpmTorque : 0; }
    }

    /// <summary>The game's restart: the car stands at the start line, the clock waits for it to set off; the top-speed run starts again.</summary>
    public static void Neustart()
    {
        if (bahn == null && vmax == null) throw new System.InvalidOperationException("Keine Strecke geladen.");
        if (auto != null) { Fahren(new float[0]); auto.GetComponent<CarInputManager>().throttle = 0; }
        if (vmax != null) { vmax.lastTopSpeed = Mathf.Max(vmax.lastTopSpeed, vmax.topSpeed); vmax.topSpeed = 0; return; }
        bahn.timer.Reset();
        bahn.numberOfCheckpoints = 0;
        bahn.isLoadingRace = true;
    }

    public static bool UhrLaeuft => (bahn ?? throw new System.InvalidOperationException("Keine Rennstrecke geladen.")).timer.IsRunning;

    /// <summary>The car passes the checkpoints before the line (all of them where n is below 0).</summary>
    public static void Checkpoints(int n) => bahn.numberOfCheckpoints += n < 0 ? bahn.checkPointsList.Count - 1 : n;

    /// <summary>
    /// The car crosses the line. A stopped clock starts; a running one ends the lap: past all
    /// checkpoints but the line's own it may be the best time; the lap counts and the next begins.
    /// </summary>
    public static string Linie()
    {
        if (!UhrLaeuft) { bahn.isLoadingRace = false; bahn.numberOfCheckpoints = 0; bahn.timer.Restart(); return "Uhr laeuft"; }
        long zeit = bahn.timer.ElapsedMilliseconds;
        int noetig = bahn.checkPointsList.Count - 1, cp = bahn.numberOfCheckpoints;
        if (cp >= noetig && (bahn.lastBestTime == 0 || zeit < bahn.lastBestTime)) bahn.lastBestTime = zeit;
        bahn.laps++;
        bahn.numberOfCheckpoints = 0;
        bahn.timer.Restart();
        return $"Runde {bahn.laps} nach {zeit} ms, Checkpoints {cp}/{noetig}, Bestzeit {bahn.lastBestTime} ms";
    }

    // Every frame: a car that sets off (throttle or speed) while the clock stands crosses the line.
    static IEnumerator Startlinie()
    {
        while (bahn != null)
        {
            if (auto != null && !bahn.timer.IsRunning && (auto.GetComponent<CarInputManager>().throttle > 0 || auto.data.Get(Channel.Vehicle, VehicleData.Speed) > 0)) Linie();
            yield return null;
        }
    }

    // Every frame: the top-speed track shows the highest speed of the run.
    static IEnumerator Tacho()
    {
        while (vmax != null)
        {
            if (auto != null) vmax.topSpeed = Mathf.Max(vmax.topSpeed, auto.data.Get(Channel.Vehicle, VehicleData.Speed) / 1000f * 3.6f);
            yield return null;
        }
    }

    static CMS.UI.Windows.TuneWindow tuning;

    /// <summary>
    /// Opens the game's tuning window on its gearbox tab for the workshop car with that plate, the
    /// sliders on the car's gears and axle; without a plate the window closes.
    /// </summary>
    public static void Tuning(string kennzeichen)
    {
        if (string.IsNullOrEmpty(kennzeichen)) { if (tuning != null) tuning.gameObject.SetActive(tuning.IsActive = false); return; }
        var lader = Werkstattauto(kennzeichen) ?? throw new System.ArgumentException("Kein Auto in der Werkstatt mit dem Kennzeichen " + kennzeichen);
        // The window belongs to the workshop, where it is first opened.
        if (tuning == null) { tuning = new GameObject("TuneWindow").AddComponent<CMS.UI.Windows.TuneWindow>(); tuning.gearboxTab = tuning.gameObject.AddComponent<GearboxTab>(); }
        tuning.gameObject.SetActive(tuning.IsActive = true);
        var reiter = tuning.gearboxTab;
        for (int i = tuning.transform.childCount - 1; i >= 0; i--) Object.Destroy(tuning.transform.GetChild(i).gameObject);
        bool getriebe = Fahrwerke.TryGetValue(lader.carToLoad ?? "", out var f);
        var (achse, gaenge) = getriebe ? Getriebe(kennzeichen, f) : (0f, new float[0]);
        reiter.isActive = true; reiter.hasGearbox = getriebe;
        reiter.gearsAmount = gaenge.Length; reiter.gears = gaenge;
        reiter.gearsFinalRatio = achse;
        reiter.gearsFinalRatioSlider = Schieber(reiter.gearsFinalRatio);
        reiter.gearsSliders = gaenge.Select(Schieber).ToArray();
        tuning.carLoader = lader;
        tuning.carName = lader.carToLoad;
    }

    /// <summary>A slider of the window is set: the gearbox tab shows its ratio, and the car takes it into its gearbox.</summary>
    internal static void Gesetzt(CMS.UI.Logic.Tune.GearboxSlider s)
    {
        var reiter = tuning?.gearboxTab;
        if (reiter == null) return;
        int i = System.Array.IndexOf((CMS.UI.Logic.Tune.GearboxSlider[])reiter.gearsSliders, s);
        if (s == reiter.gearsFinalRatioSlider) reiter.gearsFinalRatio = s.Slider.Value;
        else if (i >= 0) reiter.gears[i] = s.Slider.Value;
        else return;
        Eingestellt[tuning.carLoader.LicensePlatesData.FactoryLicensePlateNumber] = (reiter.gearsFinalRatio, reiter.gears.ToArray());
    }

    // A ratio slider of the window, from 0.5 to 6.
    static CMS.UI.Logic.Tune.GearboxSlider Schieber(float wert)
    {
        var g = new GameObject("Schieber").AddComponent<CMS.UI.Logic.Tune.GearboxSlider>();
        g.Slider = g.gameObject.AddComponent<CMS.UI.Controls.Slider>();
        g.Slider.minValue = 0.5f; g.Slider.maxValue = 6f; g.Slider.Value = wert;
        g.transform.SetParent(tuning.transform);
        return g;
    }
}
