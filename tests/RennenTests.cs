using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using UnhollowerRuntimeLib;
using UnityEngine;
using VehiclePhysics;
using Xunit;

[Collection("Werkstatt")]
public class RennenTests
{
    private readonly Werkstatt w;
    public RennenTests(Werkstatt w) { this.w = w; }

    // --- Die Rennstrecke des Spiels: Rundenzaehler, Fahrerauto ---
    private RaceTrackManager rtm;
    private VPVehicleController auto;
    private readonly List<GameObject> eigene = new List<GameObject>();

    private void AufStrecke(string kennzeichen = "WS-P 303")
    {
        w.Start.Befehl("szene Race_track_1");
        // Gefahren wird das Auto aus dem Parkhaus.
        var strecke = new GameObject("RaceTrack");
        rtm = strecke.AddComponent<RaceTrackManager>();
        for (int i = 0; i < 3; i++) { var cp = new GameObject("checkpoint" + i).transform; cp.SetParent(strecke.transform); rtm.checkPointsList.Add(cp); }
        var wagen = new GameObject("car_kombi");
        var lader = wagen.AddComponent<CarLoader>();
        lader.carToLoad = "car_kombi";
        lader.LicensePlatesData = new LicensePlatesData { LicensePlateNumberFront = kennzeichen, LicensePlateNumberRear = kennzeichen, FactoryLicensePlateNumber = kennzeichen };
        auto = wagen.AddComponent<VPVehicleController>();
        eigene.Add(strecke); eigene.Add(wagen);
        w.Start.Warten(3.5);
    }

    private void Zurueck()
    {
        foreach (var g in eigene) Object.Destroy(g);
        eigene.Clear();
        w.Start.Befehl("szene garage");
    }

    // Eine Runde: die Uhr laeuft, die Checkpoints zaehlen hoch, an der Linie traegt das Spiel die Bestzeit ein.
    private long Runde(double sekunden, int checkpoints)
    {
        if (!rtm.timer.IsRunning) { rtm.timer.Start(); w.Start.Warten(0.2); }
        w.Start.Warten(sekunden / 2);
        rtm.numberOfCheckpoints = checkpoints;
        w.Start.Warten(sekunden / 2);
        long zeit = rtm.timer.ElapsedMilliseconds;
        if (checkpoints >= rtm.checkPointsList.Count - 1 && (rtm.lastBestTime == 0 || zeit < rtm.lastBestTime)) rtm.lastBestTime = zeit;
        rtm.laps++;
        rtm.numberOfCheckpoints = 0;
        rtm.timer.Restart();
        w.Start.Warten(1);
        return zeit;
    }

    [Fact]
    public void RundeAufDerStreckeKommtInBestenlisteUndPokal()
    {
        AufStrecke();
        long zeit;
        try { zeit = Runde(1.5, 2); }
        finally { Zurueck(); }
        var liste = w.Als("ben", HttpMethod.Get, "/api/runden/bestenliste?runden=0&strecke=Race_track_1");
        var meine = liste.First(e => (string)e["spieler"] == "anna");
        Assert.Equal("car_kombi", (string)meine["modell"]);
        Assert.Equal(1, (int)meine["geist"]);
        w.Fenster("F8", "Aufträge");
        w.Bis("[Geist]", 3, "klick Rennen");
        w.Bis("Liste: beste Runden", 3, "klick Geist");
        string bild = w.Bis("Pokal:", 5, "klick Liste: beste Runden");
        Assert.Contains("anna  Kombi 1.6  " + Zeit((int)meine["zeit_ms"]), bild);
        Assert.Contains("Pokal:  anna, Kombi 1.6", bild);
        // Die Spur kommt vom Server; bis zur Strecke wartet der Geist.
        bild = w.Bis("wartet auf die Rennstrecke", 5, "klick Als Geist");
        Assert.Contains("Geist: anna, Kombi 1.6, " + Zeit((int)meine["zeit_ms"]) + " - wartet auf die Rennstrecke", bild);
        w.Start.Befehl("klick Ohne Geist");
        // Den Pokal auf den Tisch vor der Kamera stellen.
        var kamera = new GameObject("Kamera").AddComponent<Camera>();
        kamera.transform.position = new Vector3(0, 1.6f, 0);
        kamera.transform.rotation = Quaternion.Euler(45, 0, 0);
        var tisch = GameObject.CreatePrimitive(PrimitiveType.Cube);
        tisch.transform.position = new Vector3(0, 0.4f, 1.2f);
        tisch.transform.localScale = new Vector3(1.5f, 0.8f, 1f);
        try
        {
            bild = w.Bis("Pokal aufgestellt", 3, "klick Pokal hier aufstellen");
            Assert.Contains("Pokal aufgestellt.", bild);
            Assert.NotNull(GameObject.Find("CMS21_Multiplayer Pokal"));
        }
        finally { Object.Destroy(kamera.gameObject); Object.Destroy(tisch); }
    }

    // Das Fahrzeugmodell: vier Gaenge, Achse 4, Radius 30 cm; es faehrt mit kmh und drehzahl im Gang.
    private void Fahrzeug()
    {
        auto.gearbox.forwardGearRatios = new[] { 3f, 2f, 1.5f, 1f };
        auto.differential.gearRatio = 4f;
        auto.engine = new Engine { peakRpm = 4500, peakRpmTorque = 300, maxRpm = 6500, maxRpmTorque = 200 };
        var kurve = new TireFriction { settings = new TireFriction.Settings { peak = new Vector2(0.1f, 1f) } };
        auto.wheels = new[] { new VehiclePhysics.Wheel { radius = 0.3f, grip = 1f, tireFriction = kurve }, new VehiclePhysics.Wheel { radius = 0.3f, grip = 1f, tireFriction = kurve } };
        auto.wheelState = new[] { new VehicleBase.WheelState { steerable = true, grounded = true }, new VehicleBase.WheelState { grounded = true, driveTorque = 100 } };
    }

    private void Fahren(float kmh, int gang, float drehzahl, float schlupf)
    {
        auto.data.werte[Channel.Vehicle, VehicleData.Speed] = (int)(kmh / 3.6f * 1000);
        auto.data.werte[Channel.Vehicle, VehicleData.GearboxGear] = gang;
        auto.data.werte[Channel.Vehicle, VehicleData.EngineRpm] = (int)(drehzahl * 1000);
        auto.wheelState[1].tireSlip = new Vector2(schlupf, 0);
    }

    [Fact]
    public void GetriebeVorschlagVergleichUndTuninghilfeAusDerRunde()
    {
        AufStrecke();
        long zeit;
        try
        {
            Fahrzeug();
            rtm.timer.Start();
            Fahren(60, 1, 6000, 0.3f);   // im 1. Gang drehen die Raeder durch
            w.Start.Warten(2);
            Fahren(144, 4, 6000, 0f);    // oben raus 144 km/h bei 6000 U/min
            zeit = Runde(10, 2);
        }
        finally { Zurueck(); }
        w.Fenster("F8", "Aufträge");
        w.Bis("Geist", 3, "klick Rennen");
        w.Bis("Vergleich", 3, "klick Tuning");
        string bild = w.Bis("Achse (Getriebe)", 3, "klick Getriebe");
        // 6000 U/min am Rad mit 30 cm: im 4. Gang (1.00 x 4.00) bis 170 km/h; gefahren 144 km/h, also Achse 4 x 170 / (144 x 1.05).
        Assert.Contains("Achse (Getriebe)  4.00  4.49", bild);
        Assert.Contains("4. Gang  1.00  170  bleibt  151", bild);
        Assert.Contains("1. Gang  3.00  57  2.41  63", bild);
        Assert.Contains("192 PS bei 4500 U/min", bild);
        // Der Vorschlag bleibt je Auto fuer die Tuninghilfe gemerkt.
        var gemerkt = Newtonsoft.Json.Linq.JObject.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(MelonLoader.MelonUtils.UserDataDirectory, "CMS21_Multiplayer_getriebe.json")));
        Assert.Equal(2.41, (double)gemerkt["WS-P 303"]["Gaenge"][0], 2);
        Assert.Equal(4.49, (double)gemerkt["WS-P 303"]["Achse"], 2);
        // Der Vergleich fuehrt die Einstellung mit ihrer Runde (vom Stand, also nicht fliegend).
        bild = w.Bis("(WS-P 303)", 3, "klick Vergleich");
        Assert.Contains("4.00  4: 3.00 … 1.00  190  0 +1", bild);
        bild = w.Bis("Kombi 1.6  anna  4.00", 5, "klick alle Spieler");
        Assert.Contains("Kombi 1.6  anna  4.00  0 +1  -  -", bild);
        // ben faehrt ein aehnliches Auto (Leistung +-15 %) fliegend, cara ein doppelt so starkes: ben steht nach Median vorn, cara fehlt.
        var mein = w.Als("anna", HttpMethod.Get, "/api/setups?strecke=Race_track_1&modell=car_kombi&nur_modell=true")["einstellungen"].First(e => (int)e["ps"] == 190);
        foreach (var (wer, ps) in new[] { ("ben", 200), ("cara", 380) })
            w.Als(wer, HttpMethod.Post, "/api/runden", new Newtonsoft.Json.Linq.JObject { ["strecke"] = "Race_track_1", ["zeit_ms"] = zeit + 500, ["runden"] = 99, ["modell"] = "car_coupe",
                ["autoname"] = "Coupe " + wer, ["setup"] = new Newtonsoft.Json.Linq.JObject { ["schluessel"] = wer, ["ps"] = ps, ["antrieb"] = mein["antrieb"], ["art"] = "fliegend" } }.ToString());
        bild = w.Bis("Coupe ben", 5, "klick neu laden");
        Assert.True(bild.IndexOf("Coupe ben  ben") >= 0 && bild.IndexOf("Coupe ben  ben") < bild.IndexOf("Kombi 1.6  anna"), bild);
        Assert.DoesNotContain("Coupe cara", bild);
        w.Start.Befehl("klick meine");
        w.Start.Befehl("taste F8");
        // Im Tuning-Fenster des Spiels (Getriebe-Reiter) stellt die Tuninghilfe den Vorschlag auf die Schieber.
        var fenster = new GameObject("TuneWindow").AddComponent<CMS.UI.Windows.TuneWindow>();
        var reiter = fenster.gameObject.AddComponent<GearboxTab>();
        CMS.UI.Logic.Tune.GearboxSlider Schieber() { var g = new GameObject("Schieber").AddComponent<CMS.UI.Logic.Tune.GearboxSlider>(); g.Slider = g.gameObject.AddComponent<CMS.UI.Controls.Slider>(); g.Slider.minValue = 0.5f; g.Slider.maxValue = 6f; g.transform.SetParent(fenster.transform); return g; }
        reiter.isActive = true; reiter.hasGearbox = true; reiter.gearsAmount = 4;
        reiter.gearsFinalRatioSlider = Schieber();
        reiter.gearsSliders = new[] { Schieber(), Schieber(), Schieber(), Schieber() };
        fenster.gearboxTab = reiter;
        fenster.carLoader = new GameObject("Pruefstand").AddComponent<CarLoader>();
        fenster.carLoader.LicensePlatesData = new LicensePlatesData { FactoryLicensePlateNumber = "WS-P 303" };
        try
        {
            bild = w.Bis("Achse 4.49, Gänge 2.41 / 2.00 / 1.50 / 1.00", 5);
            Assert.Contains("[Getriebe-Vorschlag einstellen]", bild);
            bild = w.Bis("mit Enter übernehmen", 3, "klick Getriebe-Vorschlag einstellen");
            Assert.Equal(4.49f, reiter.gearsFinalRatioSlider.Slider.Value);
            Assert.Equal(new[] { 2.41f, 2f, 1.5f, 1f }, reiter.gearsSliders.Select(g => g.Slider.Value).ToArray());
        }
        finally { Object.Destroy(fenster.carLoader.gameObject); Object.Destroy(fenster.gameObject); }
    }

    [Fact]
    public void LiveRennenMitBenVonDerLobbyBisInsZiel()
    {
        AufStrecke();
        try
        {
            var gas = auto.gameObject.AddComponent<CarInputManager>();
            rtm.isLoadingRace = true;   // an der Startlinie, die Uhr steht
            w.Fenster("F8", "Aufträge");
            w.Bis("Geist", 3, "klick Rennen");
            w.Bis("Live-Rennen anlegen", 3, "klick Live");
            w.Start.Befehl("klick 1 Runde");
            string bild = w.Bis("(1/2) - wartet", 5, "klick Live-Rennen anlegen: 1 Runde");
            var raum = w.Als("ben", HttpMethod.Get, "/api/live")["raeume"].Last(r => (string)r["anleger"] == "anna");
            long id = (long)raum["id"];
            w.Als("ben", HttpMethod.Post, $"/api/live/{id}/beitreten", "{}");
            bild = w.Bis("[Bereit]", 6);
            bild = w.Bis("du (bereit)", 6, "klick Bereit");
            w.Als("ben", HttpMethod.Post, $"/api/live/{id}/bereit", "{\"bereit\":true}");
            // Ben faehrt mit; der Mod gibt zur Startzeit Gas, das Spiel laesst dann die Uhr laufen.
            Newtonsoft.Json.Linq.JToken stelle = null;
            for (int i = 0; i < 60 && gas.throttle < 1f; i++)
            {
                stelle = w.Als("ben", HttpMethod.Post, $"/api/live/{id}/pos", "{\"mit\":[1,0,2],\"rot\":[0,0,0,1],\"t\":0,\"runde\":0}");
                w.Start.Warten(0.2);
            }
            Assert.Equal(1f, gas.throttle);
            Assert.Contains(stelle["andere"], x => (string)x["name"] == "anna" && x["p"].Count() == 3);
            rtm.isLoadingRace = false;
            long zeit = Runde(2, 2);
            w.Als("ben", HttpMethod.Post, $"/api/live/{id}/ziel", "{\"zeitMs\":" + (zeit + 5000) + "}");
            bild = w.Bis("1. du", 5);
            Assert.Contains($"Rennstrecke, 1 R.: 1. du {Zeit(zeit)}, 2. ben {Zeit(zeit + 5000)}", bild);
            bild = w.Bis("gewonnen", 3, "taste F8");
            Assert.Contains($"Live-Rennen gewonnen!", bild);
            var ergebnis = w.Als("ben", HttpMethod.Get, "/api/live")["raeume"].First(r => (long)r["id"] == id)["ergebnis"];
            Assert.Equal("anna", (string)ergebnis[0]["name"]);
            Assert.Equal(zeit, (long)ergebnis[0]["zeit_ms"]);
        }
        finally { Zurueck(); }
    }

    [Fact]
    public void RundenregelnUnvollstaendigZaehltNichtBestzeitBleibt()
    {
        AufStrecke();
        List<string> log;
        long schnell, langsam;
        int vorher;
        long? beste;
        try
        {
            vorher = MeineRunden();
            beste = Beste();
            Runde(1, 1);                  // nur 1 von 2 noetigen Checkpoints
            schnell = Runde(1, 2);
            langsam = Runde(2, 2);
            w.Start.Warten(1);
            log = w.Start.Log();
        }
        finally { Zurueck(); }
        Assert.Contains(log, z => z.Contains("Checkpoints 1/2, nicht vollstaendig"));
        Assert.Equal(vorher + 2, MeineRunden());
        // Die langsamere Runde wird gemeldet, die Bestzeit bleibt die schnelle.
        long bleibt = System.Math.Min(beste ?? long.MaxValue, schnell);
        Assert.Contains(log, z => z.Contains("Runde gemeldet: ") && z.Contains($" - deine Bestzeit bleibt {Zeit(bleibt)} (+"));
        Assert.Equal(bleibt, Beste());
    }

    private long? Beste() => (long?)w.Als("ben", HttpMethod.Get, "/api/runden/bestenliste?runden=0&strecke=Race_track_1").FirstOrDefault(e => (string)e["spieler"] == "anna")?["zeit_ms"];

    private int MeineRunden() => w.Als("anna", HttpMethod.Get, "/api/runden/strecken?mit_vmax=1").Where(x => (string)x["strecke"] == "Race_track_1" && (string)x["art"] == "runde").Select(x => (int)x["anzahl"]).FirstOrDefault();

    [Fact]
    public void LiveRaumVollBeitretenScheitertMitMeldung()
    {
        w.Fenster("F8", "Aufträge");
        w.Bis("Geist", 3, "klick Rennen");
        w.Bis("Live-Rennen", 3, "klick Live");
        var raum = w.Als("ben", HttpMethod.Post, "/api/live", "{\"strecke\":\"Race_track_1\",\"streckenname\":\"Rennstrecke\",\"runden\":1,\"plaetze\":2}");
        string bild = w.Bis("ben: Rennstrecke, 1 R. - ben (1/2)", 15);
        Assert.Contains("[Beitreten]", bild);
        w.Als("cara", HttpMethod.Post, $"/api/live/{(long)raum["id"]}/beitreten", "{}");
        bild = w.Bis("Raum ist voll", 5, "klick Beitreten");
        Assert.Contains("Beitreten: Raum ist voll", bild);
        bild = w.Bis("ben, cara (2/2)", 15);
        Assert.DoesNotContain("[Beitreten]", bild);
        w.Als("ben", HttpMethod.Post, $"/api/live/{(long)raum["id"]}/verlassen", "{}");
        w.Als("cara", HttpMethod.Post, $"/api/live/{(long)raum["id"]}/verlassen", "{}");
    }

    [Fact]
    public void VMaxAnlaufWirdGemeldetUndGelistet()
    {
        w.Start.Befehl("szene SpeedTrack");
        var wagen = new GameObject("car_coupe");
        var lader = wagen.AddComponent<CarLoader>();
        lader.carToLoad = "car_coupe";
        lader.LicensePlatesData = new LicensePlatesData { FactoryLicensePlateNumber = "WS-V 404" };
        var ftm = wagen.AddComponent<FreeTrackManager>();
        eigene.Add(wagen);
        try
        {
            w.Start.Warten(1.5);
            for (int kmh = 20; kmh <= 187; kmh += 10) { ftm.topSpeed = System.Math.Min(kmh, 187); w.Start.Warten(0.1); }
            ftm.topSpeed = 187; w.Start.Warten(0.2);
            ftm.topSpeed = 0; w.Start.Warten(1);   // neu gestartet: der Anlauf ist zu Ende
        }
        finally { Zurueck(); }
        var liste = w.Als("ben", HttpMethod.Get, "/api/vmax/bestenliste?strecke=SpeedTrack");
        Assert.Contains(liste, e => (string)e["spieler"] == "anna" && (int)e["kmh"] == 187 && (string)e["modell"] == "car_coupe");
        w.Fenster("F8", "Aufträge");
        w.Bis("Geist", 3, "klick Rennen");
        string bild = w.Bis("Strecke:", 5, "klick Geist");
        for (int i = 0; i < 4 && !bild.Contains("187 km/h"); i++) bild = w.Bis("187 km/h", 2, "klick >");
        Assert.Contains("anna  Coupe 3.0  187 km/h  Pokal", bild);
    }

    [Fact]
    public void HerausforderungAnnaLegtVorBenVerliert()
    {
        AufStrecke();
        long zeit;
        List<string> log;
        try
        {
            w.Fenster("F8", "Aufträge");
            w.Bis("Geist", 3, "klick Rennen");
            w.Bis("Herausfordern", 3, "klick Herausforderungen");
            w.Start.Befehl("klick 1 Runde");
            w.Bis("[Ja]", 3, "klick Herausfordern: 1 Runde");
            string bild = w.Bis("du fährst zuerst", 5, "klick Ja");
            Assert.Contains("Du -> alle", bild);
            w.Start.Log();
            zeit = Runde(1.5, 2);
            w.Start.Warten(0.5);
            log = w.Start.Log();
        }
        finally { Zurueck(); }
        Assert.Contains(log, z => z.Contains($"Herausforderung steht: {Zeit(zeit)} vorgelegt"));
        var h = w.Als("ben", HttpMethod.Get, "/api/herausforderungen").Last(x => (string)x["von"] == "anna");
        Assert.Equal("offen", (string)h["status"]);
        w.Als("ben", HttpMethod.Post, $"/api/herausforderungen/{(long)h["id"]}/annehmen", "{}");
        w.Als("ben", HttpMethod.Post, "/api/runden", "{\"strecke\":\"Race_track_1\",\"modell\":\"car_coupe\",\"autoname\":\"Coupe 3.0\",\"zeit_ms\":" + (zeit + 1000) + ",\"runden\":1,\"herausforderung_id\":" + (long)h["id"] + "}");
        w.Start.Befehl("taste F8");
        string liste = w.Bis("gewonnen (", 8, "taste F8");
        Assert.Contains($"gewonnen ({Zeit(zeit)} : {Zeit(zeit + 1000)})", liste);
    }

    [Fact]
    public void VerschleissNutztDenWerkstattwagenNachDerRundeAb()
    {
        // Im Webportal eingeschaltet: Motor-Teile nutzen je Runde ab, keine Pannen.
        w.Als("anna", HttpMethod.Put, "/api/verschleiss", "{\"an\":true,\"faktoren\":{\"motor\":0.1},\"treffer\":2,\"panne_runden\":0,\"panne_start\":0}");
        var zustand = new Dictionary<PartScript, float>();
        try
        {
            w.Fenster("F6", "Handel");
            Assert.Contains("Verschleiss ist AN", w.Bis("Verschleiss ist AN", 5));
            w.Start.Befehl("taste F6");
            var kombi = Object.FindObjectsOfType(Il2CppType.Of<CarLoader>()).Select(o => (CarLoader)o).First(c => c.carToLoad == "car_kombi");
            var teile = kombi.GetComponentsInChildren<PartScript>().ToList();
            foreach (var t in teile) zustand[t] = t.Condition;
            float vorher = teile.Sum(t => t.Condition);
            AufStrecke("WS-K 101");
            try { Runde(1, 2); }
            finally { Zurueck(); }
            for (int i = 0; i < 10 && teile.Sum(t => t.Condition) >= vorher; i++) w.Start.Warten(1);
            Assert.True(teile.Sum(t => t.Condition) < vorher);
            Assert.Contains(w.Start.Log(), z => z.Contains("Verschleiss: ") && z.Contains(", 1 Rd.: 2 Teile abgenutzt"));
        }
        finally
        {
            foreach (var t in zustand) t.Key.Condition = t.Value;
            w.Als("anna", HttpMethod.Put, "/api/verschleiss", "{\"an\":false}");
            w.Fenster("F6", "Handel");
            w.Start.Warten(1);
            w.Start.Befehl("taste F6");
        }
    }

    [Fact]
    public void GeistVonCaraFaehrtIhreSpurNach()
    {
        // Cara meldet eine Runde mit Auto und Spur: 4 m/s geradeaus entlang x, alle 50 ms ein Bild.
        var ms = new System.IO.MemoryStream();
        var bw = new Il2CppSystem.IO.BinaryWriter(ms);
        var coupe = new NewCarData { carToLoad = "car_coupe" };
        coupe.BodyPartsData.Add(new BodyPartData { Id = "hood_1", Condition = 1f });
        coupe.Serialize(bw, GlobalData.CurrentSaveVersion);
        bw.Flush();
        string daten = System.Convert.ToBase64String(ms.ToArray());
        var spur = new System.IO.MemoryStream();
        var sw = new System.IO.BinaryWriter(spur);
        for (int t = 0; t <= 20000; t += 50) { sw.Write(t); sw.Write(t * 0.004f); sw.Write(0f); sw.Write(0f); sw.Write(0f); sw.Write(0f); sw.Write(0f); sw.Write(1f); }
        w.Als("cara", HttpMethod.Post, "/api/runden", "{\"strecke\":\"Race_track_1\",\"modell\":\"car_coupe\",\"autoname\":\"Coupe 3.0\",\"zeit_ms\":400,\"runden\":0,"
            + "\"auto_daten\":\"" + daten + "\",\"spur\":\"" + System.Convert.ToBase64String(spur.ToArray()) + "\",\"save_version\":" + GlobalData.CurrentSaveVersion + "}");
        w.Fenster("F8", "Aufträge");
        w.Bis("[Geist]", 3, "klick Rennen");
        w.Bis("Liste: beste Runden", 3, "klick Geist");
        w.Bis("1.  cara", 5, "klick Liste: beste Runden");
        w.Bis("wartet auf die Rennstrecke", 5, "klick Als Geist");
        w.Start.Befehl("taste F8");
        AufStrecke();
        try
        {
            for (int i = 0; i < 30 && GameObject.Find("car_coupe") == null; i++) w.Start.Warten(0.3);
            var geist = GameObject.Find("car_coupe");
            Assert.NotNull(geist);
            Assert.Empty(geist.GetComponentsInChildren<Collider>(true));
            rtm.timer.Start();
            w.Start.Warten(2.5);
            // Nach gut 2 s auf der Uhr steht der Geist rund 10 m weiter die Gerade hinunter.
            Assert.InRange(geist.transform.position.x, 7f, 13f);
        }
        finally
        {
            w.Fenster("F8", "Aufträge");
            w.Start.Befehl("klick Ohne Geist");
            w.Start.Befehl("taste F8");
            Zurueck();
        }
    }

    private static string Zeit(long ms) => $"{ms / 60000}:{(ms % 60000) / 1000.0:00.000}";
}
