using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using UnhollowerRuntimeLib;
using UnityEngine;
using Xunit;

[Collection("Werkstatt")]
public class RennenTests
{
    private readonly Werkstatt w;
    public RennenTests(Werkstatt w) { this.w = w; }

    // --- Auf die Rennstrecke: das Spiel stellt das Auto aus dem Parkhaus (oder das gewaehlte) an die Linie ---
    private void AufStrecke(string kennzeichen = null)
    {
        if (kennzeichen != null) w.Start.Befehl("fahrzeug " + kennzeichen);
        w.Start.Befehl("szene Race_track_1");
        w.Start.Warten(3.5);
    }

    private void Zurueck() => w.Start.Befehl("szene garage");

    // Was Runde() schon aus dem Log gelesen hat.
    private readonly List<string> log = new List<string>();

    // Eine Runde ("1.5": in 1,5 s an allen Checkpoints vorbei, "1 1": an nur einem); die Zeit nennt das Spiel im Log.
    private long Runde(string runde)
    {
        w.Start.Befehl("runde " + runde);
        w.Start.Warten(0.7);
        var neu = w.Start.Log();
        log.AddRange(neu);
        return long.Parse(Regex.Match(neu.Last(z => z.StartsWith("Spiel: Runde")), @"nach (\d+) ms").Groups[1].Value);
    }

    [Fact]
    public void RundeAufDerStreckeKommtInBestenlisteUndPokal()
    {
        AufStrecke();
        long zeit;
        try { zeit = Runde("1.5"); }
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
        // Die Kamera der Werkstatt schaut auf den Tisch: dorthin kommt der Pokal.
        bild = w.Bis("Pokal aufgestellt", 3, "klick Pokal hier aufstellen");
        Assert.Contains("Pokal aufgestellt.", bild);
        Assert.NotNull(GameObject.Find("CMS21_Multiplayer Pokal"));
    }

    [Fact]
    public void GetriebeVorschlagVergleichUndTuninghilfeAusDerRunde()
    {
        // Der Kombi der Werkstatt (Modell laut Spielstand: vier Gaenge, Achse 4, Radius 30 cm).
        AufStrecke("WS-K 101");
        long zeit;
        try
        {
            w.Start.Befehl("fahren 60 1 6000 0.3");   // los: im 1. Gang drehen die Raeder durch
            w.Start.Warten(2);
            w.Start.Befehl("fahren 144 4 6000 0");    // oben raus 144 km/h bei 6000 U/min
            zeit = Runde("10");
        }
        finally { Zurueck(); }
        // Die Raeder tragen die Reifen des Autos laut Spielstand.
        Assert.Contains(log, z => z.Contains("Reifen erkannt vorne 'sport', hinten 'sport'"));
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
        Assert.Equal(2.41, (double)gemerkt["WS-K 101"]["Gaenge"][0], 2);
        Assert.Equal(4.49, (double)gemerkt["WS-K 101"]["Achse"], 2);
        // Der Vergleich fuehrt die Einstellung mit ihrer Runde (vom Stand, also nicht fliegend).
        bild = w.Bis("(WS-K 101)", 3, "klick Vergleich");
        Assert.Contains("4.00  4: 3.00 … 1.00  190  0 +1", bild);
        bild = w.Bis("Kombi 1.6  anna  4.00", 5, "klick alle Spieler");
        // Die Runden der anderen Rennen-Tests mit derselben Einstellung zaehlen mit.
        Assert.Matches(@"Kombi 1\.6  anna  4\.00  0 \+\d+  -  -", bild);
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
        try
        {
            bild = w.Bis("Achse 4.49, Gänge 2.41 / 2.00 / 1.50 / 1.00", 5, "tuning WS-K 101");
            Assert.Contains("[Getriebe-Vorschlag einstellen]", bild);
            bild = w.Bis("mit Enter übernehmen", 3, "klick Getriebe-Vorschlag einstellen");
            Assert.Contains(w.Start.Log(), z => z.Contains("Fenster jetzt Achse 4.49, Gaenge 2.41/2/1.5/1"));
        }
        finally { w.Start.Befehl("tuning"); }
        // Die naechste Fahrt faehrt mit dem eingestellten Getriebe.
        AufStrecke("WS-K 101");
        Zurueck();
        Assert.Contains(w.Start.Log(), z => z.Contains("(WS-K 101) auf Rennstrecke - Achse 4.49, Gaenge 2.41/2.00/1.50/1.00"));
    }

    [Fact]
    public void LiveRennenMitBenVonDerLobbyBisInsZiel()
    {
        AufStrecke();
        try
        {
            w.Start.Befehl("neustart");   // an der Startlinie, die Uhr steht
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
            for (int i = 0; i < 60 && !log.Any(z => z.Contains("Live: Gas fuer")); i++)
            {
                stelle = w.Als("ben", HttpMethod.Post, $"/api/live/{id}/pos", "{\"mit\":[1,0,2],\"rot\":[0,0,0,1],\"t\":0,\"runde\":0}");
                w.Start.Warten(0.2);
                log.AddRange(w.Start.Log());
            }
            Assert.Contains(log, z => z.Contains("Live: Gas fuer"));
            Assert.Contains(stelle["andere"], x => (string)x["name"] == "anna" && x["p"].Count() == 3);
            long zeit = Runde("2");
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
        long schnell, langsam;
        int vorher;
        long? beste;
        try
        {
            vorher = MeineRunden();
            beste = Beste();
            Runde("1 1");                 // nur 1 von 2 noetigen Checkpoints
            schnell = Runde("1");
            langsam = Runde("2");
            w.Start.Warten(1);
            log.AddRange(w.Start.Log());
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
        // Mit dem Coupe der Werkstatt auf die V-Max-Strecke.
        w.Start.Befehl("fahrzeug WS-C 202");
        w.Start.Befehl("szene SpeedTrack");
        try
        {
            w.Start.Warten(1.5);
            w.Start.Befehl("fahren 120 3 6000 0");
            w.Start.Befehl("fahren 187 5 6500 0");
            w.Start.Befehl("neustart");   // neu gestartet: der Anlauf ist zu Ende
            w.Start.Warten(1);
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
            zeit = Runde("1.5");
            w.Start.Warten(0.5);
            log.AddRange(w.Start.Log());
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
            Assert.Contains(", Verschleiss an", w.Fenster("F9", "Einstellungen"));
            w.Start.Befehl("taste F9");
            var kombi = Object.FindObjectsOfType(Il2CppType.Of<CarLoader>()).Select(o => (CarLoader)o).First(c => c.carToLoad == "car_kombi");
            var teile = kombi.GetComponentsInChildren<PartScript>().ToList();
            foreach (var t in teile) zustand[t] = t.Condition;
            float vorher = teile.Sum(t => t.Condition);
            AufStrecke("WS-K 101");
            try { Runde("1"); }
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
    public void OffeneRundenEinesFrueherenStartsWartenAufDieEinstellungen()
    {
        // Emils letzter Start liess eine Runde des Kombis offen; der Verschleiss ist im Webportal an.
        // Der neue Start (das Programm selbst) liest die Einstellungen erst mit dem Abgleich.
        w.Als("emil", HttpMethod.Put, "/api/verschleiss", "{\"an\":true,\"faktoren\":{\"motor\":0.1},\"treffer\":2,\"panne_runden\":0,\"panne_start\":0}");
        string ordner = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cms21-neustart-" + System.Guid.NewGuid().ToString("N"));
        string runden = System.IO.Path.Combine(ordner, "cms21-start-tok-emil", "UserData", "CMS21_Multiplayer_verschleiss.txt");
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(runden));
        System.IO.File.WriteAllText(runden, "WS-K 101\tcar_kombi\t1\n");
        string aus = w.Programm(ordner, "emil", "warte 2", "taste F6", "warte 7");
        Assert.Contains("Verschleiss: Kombi 1.6, 1 Rd.: 2 Teile abgenutzt", aus);
        Assert.Equal("", System.IO.File.ReadAllText(runden).Trim());
    }

    [Fact]
    public void GeistOhneAufbaubaresAutoSagtEsEinmal()
    {
        // Gero meldet eine langsame Runde mit Spur, aber Autodaten, aus denen kein Auto wird.
        w.Als("gero", HttpMethod.Post, "/api/runden", "{\"strecke\":\"Race_track_1\",\"modell\":\"car_coupe\",\"autoname\":\"Coupe Bruch\",\"zeit_ms\":540000,\"runden\":0,"
            + "\"auto_daten\":\"AAAA\",\"spur\":\"" + System.Convert.ToBase64String(new byte[32]) + "\",\"save_version\":" + GlobalData.CurrentSaveVersion + "}");
        w.Fenster("F8", "Aufträge");
        w.Bis("[Geist]", 3, "klick Rennen");
        // Auf die Rennstrecke und alle Autos (ein frueherer Test kann die V-Max-Strecke oder ein Auto gewaehlt haben).
        string liste = w.Bis("Liste: beste Runden", 3, "klick Geist");
        for (int i = 0; i < 3 && !liste.Contains("Liste: beste Runden"); i++) liste = w.Bis("Liste: beste Runden", 2, "klick >");
        if (liste.Contains("[alle]")) w.Start.Befehl("klick alle");
        liste = w.Bis("Coupe Bruch", 5, "klick Liste: beste Runden");
        // Die langsame Runde steht hinten: weiterblaettern (der letzte Knopf ">"), bis sie zu sehen ist.
        for (int i = 0; i < 5 && !liste.Contains("Coupe Bruch"); i++)
            liste = w.Bis("Coupe Bruch", 2, "klick >#" + System.Text.RegularExpressions.Regex.Matches(liste, @"\[>\]").Count);
        Assert.True(liste.Contains("Coupe Bruch"), liste);
        // Der Knopf einer Zeile steht eine Bildschirmzeile ueber ihrem Text.
        int knopf = System.Text.RegularExpressions.Regex.Matches(liste.Substring(0, liste.IndexOf("Coupe Bruch")), @"\[Als Geist\]").Count;
        w.Bis("wartet auf die Rennstrecke", 5, "klick Als Geist#" + knopf);
        w.Start.Befehl("taste F8");
        AufStrecke();
        try
        {
            string bild = w.Fenster("F8", "Aufträge");
            bild = w.Bis("nicht aufbaubar", 5, "klick Rennen", "klick Geist");
            Assert.Contains("Geist: Auto nicht aufbaubar.", bild);
            Assert.DoesNotContain("Geist: Geist:", bild);
        }
        finally
        {
            w.Start.Befehl("klick Ohne Geist");
            w.Start.Befehl("taste F8");
            Zurueck();
        }
    }

    [Fact]
    public void GeistVonCaraFaehrtIhreSpurNach()
    {
        // Cara faehrt in ihrem Start eine Runde mit dem Coupe ihrer Werkstatt; ihr Mod meldet das Auto mit.
        string aus = w.Programm(System.IO.Directory.CreateTempSubdirectory("cms21-cara").FullName, "cara", "fahrzeug WS-C 202", "szene Race_track_1", "warte 3.5", "runde 1", "warte 1");
        Assert.Contains("Rennauto gefunden: Werkstatt-Platz 1", aus);
        var runde = w.Als("cara", HttpMethod.Get, "/api/runden/bestenliste?runden=0&strecke=Race_track_1").First(e => (string)e["spieler"] == "cara");
        string daten = (string)w.Als("cara", HttpMethod.Get, $"/api/runden/{(long)runde["id"]}/geist")["auto_daten"];
        // Mit dem Auto meldet sie eine Runde mit Spur: 4 m/s geradeaus entlang x, alle 50 ms ein Bild.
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
            w.Start.Befehl("fahren 15 1 2000 0");   // ueber die Linie: die Uhr laeuft
            w.Start.Warten(2.2);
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
