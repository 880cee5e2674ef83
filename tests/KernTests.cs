/*
 * Drives the multiplayer mod end to end inside the running game that the shared Werkstatt fixture
 * provides. Tests steer the game through w.Start commands (keys, clicks, frame waits) and call the
 * server's HTTP API as different players through w.Als. They read the in-process server state only
 * under Server.Speicher.Sperre. Schicken puts an offer into a player's delivery queue, Warte pumps
 * frames until a condition holds, and MitKonfig swaps the settings file for one body. Some tests
 * also launch separate program runs in temporary folders and check their printed output. Game,
 * settings file and server are shared, so most tests restore what they change in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using CMS21_Multiplayer;
using MelonLoader;
using UnityEngine;
using Xunit;

/// <summary>
/// Classes in the same xUnit collection never run in parallel. This matters because every test here
/// changes the same game, settings file and server.
/// </summary>
[Collection("Werkstatt")]
public class KernTests
{
    /// <summary>
    /// Shared fixture handed in by xUnit. It holds the game host (Start), the server address and
    /// the per-player API calls.
    /// </summary>
    private readonly Werkstatt w;
    public KernTests(Werkstatt w) { this.w = w; }

    /// <summary>
    /// Konfig.Laden reads this file. Tests that edit it must write the old text back and reload it.
    /// </summary>
    private static string Cfg => Path.Combine(MelonUtils.UserDataDirectory, "CMS21_Multiplayer.cfg");
    /// <summary>
    /// FindObjectOfType runs on each access, so the inventory is looked up in the current scene
    /// every time.
    /// </summary>
    private static Inventory Inventar => UnityEngine.Object.FindObjectOfType<Inventory>();
    /// <summary>
    /// Counts item entries with exactly this ID. Two matching items give 2, whatever else they
    /// carry.
    /// </summary>
    private static int Anzahl(string id) => Inventar.GetItems().Count(i => i.ID == id);

    // Runs frames until the condition holds (or the time is up); returns the log lines seen.
    private List<string> Warte(Func<bool> ok, double sekunden)
    {
        // The condition is checked before each 0.2 s frame step. A timeout does not throw, so
        // callers assert afterwards.
        var log = new List<string>();
        var ende = DateTime.UtcNow.AddSeconds(sekunden);
        while (!ok() && DateTime.UtcNow < ende) { w.Start.Warten(0.2); log.AddRange(w.Start.Log()); }
        // Drains the log once more, so lines from the last step are returned too. If the condition
        // already holds, no frame runs at all.
        log.AddRange(w.Start.Log());
        return log;
    }

    // A player sends something to anna, and anna takes it on the server: it is then delivered to her.
    private string Schicken(string von, string json)
    {
        // The sender creates the offer. The returned JSON must carry an "id" field, which the next
        // two calls build their routes from.
        string id = (string)w.Als(von, HttpMethod.Post, "/api/angebote", json)["id"];
        // The sender marks the offer handed over, and the receiver accepts it. Only then does it
        // wait in her delivery queue, which the client empties on sync.
        w.Als(von, HttpMethod.Post, "/api/tausch/" + id + "/abgegeben");
        w.Als("anna", HttpMethod.Post, "/api/tausch/" + id + "/annehmen");
        return id;
    }

    /// <summary>
    /// teilId is the part the offer declares, and datenVon is the item actually serialized into
    /// "daten". Passing different values makes declaration and data disagree. saveVersion lets a
    /// test claim a save format other than the game's.
    /// </summary>
    private static string Teil(string teilId, string datenVon, int saveVersion) =>
        "{\"art\":\"item\",\"teil_id\":\"" + teilId + "\",\"name\":\"" + teilId + "\",\"an\":\"anna\",\"save_version\":" + saveVersion
        + ",\"daten\":\"" + Spiel.Serialisieren(new Item(datenVon) { Condition = 0.9f }) + "\"}";

    /// <summary>
    /// True once none of the given ids is still in the receiver's delivery list, that is, once the
    /// client has collected them. With no ids it is true at once.
    /// </summary>
    private static bool Zugestellt(Werkstatt w, params string[] ids) =>
        !w.Als("anna", HttpMethod.Get, "/api/zustellungen").Any(z => ids.Contains((string)z["id"]));

    // Rewrites the settings file for the body, then puts the old file back and reloads it.
    private static void MitKonfig(Func<string, string> aendern, Action rumpf)
    {
        // The old text is read before anything is written, so finally can restore it even when
        // aendern or rumpf throws. Konfig keeps its values in memory, so each write is followed by
        // Laden.
        string alt = File.ReadAllText(Cfg);
        try { File.WriteAllText(Cfg, aendern(alt)); Konfig.Laden(); rumpf(); }
        finally { File.WriteAllText(Cfg, alt); Konfig.Laden(); }
    }

    [Fact]
    public void LadenLiestKonfigUndSetztDieHaken()
    {
        // The fixture points the settings at its own server and gives profile 0 its token.
        Assert.Equal(w.Server, Konfig.Server);
        Assert.Equal("tok-anna", Konfig.TokenFuer(0));
        // Loading writes the device id back into the file as a plain "geraet=" line.
        Assert.Contains("geraet=" + Konfig.GeraetId, File.ReadAllLines(Cfg));
        // Harmony's patch info for the money method lists the owner IDs of everyone who patched
        // it. The haushalt patch must be among them.
        var geld = HarmonyLib.Harmony.GetPatchInfo(typeof(GlobalData).GetMethod(nameof(GlobalData.AddPlayerMoney)));
        Assert.Contains("cms21_multiplayer.haushalt", geld.Owners);
        // The autodoktor patch is searched across all patched methods, because no single target
        // method is named here.
        var auftrag = HarmonyLib.Harmony.GetAllPatchedMethods().Select(m => HarmonyLib.Harmony.GetPatchInfo(m)).SelectMany(p => p.Owners);
        Assert.Contains("cms21_multiplayer.autodoktor", auftrag);
    }

    [Fact]
    public void TastenOeffnenWechselnUndSchliessenFenster()
    {
        Assert.Contains("Finanzen", w.Fenster("F3", "Finanzen"));
        // Pressing F6 twice toggles: the first press opens the trade window, the second closes it
        // again.
        w.Start.Befehl("taste F6");
        Assert.Equal(Oberflaeche.Fenster.Tausch, Oberflaeche.Aktuell);
        w.Start.Befehl("taste F6");
        Assert.False(Oberflaeche.Offen);
        Assert.Contains("Handel", w.Bis("Handel", 3, "taste F10"));
        Assert.Contains("Werkstatt", w.Bis("Einkauf", 3, "taste F11"));
        // Drains the log, so the next read holds only the lines produced by Ctrl+F8.
        w.Start.Log();
        w.Start.Befehl("taste strg+F8");
        var kennungen = w.Start.Log();
        Assert.Contains(kennungen, z => z.Contains("Kennungen"));
        // The plates of the state's cars, parked and in the workshop.
        Assert.Contains(kennungen, z => z.Contains("Parkhaus 0: car_kombi km=201000  LicensePlatesData={FactoryLicensePlateNumber=WS-P 303 LicensePlateNumberFront=WS-P 303"));
        Assert.Contains(kennungen, z => z.Contains("Stellplatz 1: car_coupe kunde=False") && z.Contains("LicensePlatesData={FactoryLicensePlateNumber=WS-C 202"));
        // The key dump leaves the workshop window as the current one, and F7 then closes it.
        Assert.Equal(Oberflaeche.Fenster.Werkstatt, Oberflaeche.Aktuell);
        w.Start.Befehl("taste F7");
        Assert.False(Oberflaeche.Offen);
    }

    [Fact]
    public void AbgleichStelltGeldUndTeilEinesMitspielersZu()
    {
        // Baselines, so the assertions check changes rather than absolute amounts.
        int geld = GlobalData.PlayerMoney, belaege = Anzahl("klocki_1");
        string a = Schicken("ben", "{\"art\":\"money\",\"betrag\":700,\"an\":\"anna\",\"name\":\"Geld\"}");
        string b = Schicken("ben", Teil("klocki_1", "klocki_1", Spiel.SaveVersion));
        // A throwaway car with 20 PartScript children. The mod is expected to report its part list
        // to the server under the key "car_kern#0".
        var auto = new GameObject("car_kern").AddComponent<CarLoader>();
        auto.carToLoad = "car_kern";
        for (int i = 0; i < 20; i++)
        {
            var t = new GameObject("teil" + i).AddComponent<PartScript>();
            t.id = "teil_" + i;
            t.transform.SetParent(auto.transform);
        }
        // Takes the same lock the server uses, because the test reads the server's dictionary
        // while requests may be writing to it.
        bool Gemeldet() { lock (Server.Speicher.Sperre) return Server.SpielerWege.Teilelisten.ContainsKey("car_kern#0"); }
        try
        {
            // Opening the trade window starts the sync. The wait then allows up to 35 s for both
            // deliveries to leave the queue and the part list to arrive.
            w.Fenster("F6", "Handel");
            Warte(() => Zugestellt(w, a, b) && Gemeldet(), 35);
        }
        finally { UnityEngine.Object.Destroy(auto.gameObject); }
        Assert.True(Gemeldet());
        // The 700 are credited exactly once, and exactly one item entry is added.
        Assert.Equal(geld + 700, GlobalData.PlayerMoney);
        Assert.Equal(belaege + 1, Anzahl("klocki_1"));
        Assert.True(Zugestellt(w, a, b));
        Assert.Contains("von ben", w.Bis("von ben", 3));
        // Closing the window leaves the notice band. It must name both the money and the part
        // received.
        w.Start.Befehl("taste F6");
        string band = w.Bis("Teil erhalten", 3);
        Assert.False(Oberflaeche.Offen);
        Assert.Contains("Geld erhalten", band);
        Assert.Contains("700 CR von ben", band);
    }

    [Fact]
    public void ZustellenLaesstUnpassendeSendungenBeimServer()
    {
        int daempfer = Anzahl("shock_1"), kupplungen = Anzahl("clutch_1"), geld = GlobalData.PlayerMoney;
        // Declares a save version one higher than the game's. The log must show it skipped for
        // that reason.
        string fremd = Schicken("ben", Teil("shock_1", "shock_1", Spiel.SaveVersion + 1));
        // Declares one part but carries another part's data. The screen must report the mismatch.
        string falsch = Schicken("ben", Teil("shock_1", "clutch_1", Spiel.SaveVersion));
        try
        {
            w.Fenster("F6", "Handel");
            var log = Warte(() => Steuerung.Bildschirm().Contains("Teiledaten passen nicht"), 35);
            Assert.Contains(log, z => z.Contains("uebersprungen: Save-Version"));
            Assert.Contains("Teiledaten passen nicht zur Angabe", Steuerung.Bildschirm());
            // Neither delivery may change the inventory or the money. Both must still be in the
            // server's queue afterwards.
            Assert.Equal(daempfer, Anzahl("shock_1"));
            Assert.Equal(kupplungen, Anzahl("clutch_1"));
            Assert.Equal(geld, GlobalData.PlayerMoney);
            var offen = w.Als("anna", HttpMethod.Get, "/api/zustellungen").Select(z => (string)z["id"]).ToList();
            Assert.Contains(fremd, offen);
            Assert.Contains(falsch, offen);
        }
        finally
        {
            // Runs in finally, so the cleanup happens even when an assertion above fails. Later
            // tests that wait for an empty queue are then not blocked by these two.
            w.Als("anna", HttpMethod.Post, "/api/tausch/" + fremd + "/aufgeben");
            w.Als("anna", HttpMethod.Post, "/api/tausch/" + falsch + "/aufgeben");
        }
    }

    [Fact]
    public void EinstellungenSchaltenMarkeUndZeigenWorkshopDerMitspieler()
    {
        // Another player registers subscription 4242. The workshop tab should later list it
        // together with that player's name.
        w.Als("ben", HttpMethod.Post, "/api/workshop/abos", "{\"abos\":[{\"id\":\"4242\",\"art\":\"Auto\",\"name\":\"Testwagen 4242\",\"groesse\":0}]}");
        string bild = w.Fenster("F9", "Einstellungen");
        Assert.Contains("Haushaltsbuch  an", bild);
        string marke = Konfig.Wunschmarke;
        // ">" moves to another preferred brand and writes it to the file at once. "<" must bring
        // back the earlier one.
        w.Start.Befehl("klick >");
        Assert.NotEqual(marke, Konfig.Wunschmarke);
        Assert.Contains("mind. 1 " + Konfig.Wunschmarke, Steuerung.Bildschirm());
        Assert.Contains("wunschmarke=" + Konfig.Wunschmarke, File.ReadAllLines(Cfg));
        w.Start.Befehl("klick <");
        Assert.Equal(marke, Konfig.Wunschmarke);
        // "+" raises the device size above 1, and "wie Web" sets it back to 0.
        Assert.Contains("(dieses Gerät)", w.Bis("(dieses Gerät)", 2, "klick +"));
        Assert.True(Konfig.GeraetGroesse > 1f);
        w.Start.Befehl("klick wie Web");
        Assert.Equal(0f, Konfig.GeraetGroesse);
        try
        {
            // The try ensures the test returns to the settings tab even when a workshop assertion
            // fails.
            w.Start.Befehl("klick Workshop");
            bild = w.Bis("Testwagen 4242", 5, "klick neu laden");
            Assert.Contains("ben", bild);
            bild = w.Bis("angefordert", 3, "klick Abonnieren");
            Assert.Contains("angefordert", bild);
            // The subscription list is static and is read here under its own lock.
            lock (Steamworks.SteamUGC.Abos) Assert.Contains(Steamworks.SteamUGC.Abos, a => a.m_PublishedFileId == 4242UL);
        }
        finally { w.Start.Befehl("klick Einstellungen"); }

        // Restart: the start keeps the font set in F9, a probe key the player added and the workshop
        // subscription, whose item folder holds a car put there by hand.
        string temp = Directory.CreateTempSubdirectory("cms21-neustart").FullName;
        // First run as a separate program in the temp folder: it sets the font in F9 and
        // subscribes in the workshop tab.
        w.Programm(temp, "jan", "taste F9", "klick Schrift: kompakt", "klick Workshop", "warte 2", "klick Abonnieren");
        // The run keeps its data under "cms21-start-tok-" plus the player name. The test edits
        // that folder between the two runs.
        string userData = Path.Combine(temp, "cms21-start-tok-jan", "UserData");
        File.AppendAllText(Path.Combine(userData, "CMS21_Multiplayer.cfg"), "messprobe=zustand\n");
        string abo = Directory.CreateDirectory(Path.Combine(temp, "cms21-start-tok-jan", "Workshop", "4242")).FullName;
        File.WriteAllText(Path.Combine(abo, "wagen.cms"), "");
        string aus = w.Programm(temp, "jan", "taste F9");
        Assert.Contains("Workshop: 1 Abos (1 Autos, 0 Strecken)", aus);
        // Only the output after the second run's F9 is checked, so the font label reflects the
        // setting as reloaded at start.
        Assert.Contains("[Schrift: gross]", aus.Split("> taste F9")[1]);
        Assert.Contains("Messprobe zustand: an", aus);
        // The probe must have written exactly one file, and that file must report itself on.
        Assert.Contains("an, Spiel", File.ReadAllText(Directory.GetFiles(Path.Combine(userData, "Messproben")).Single()));
    }

    [Fact]
    public void TitelleisteMerktFavoritUndLehntUpdateOhneUnterschriftAb()
    {
        w.Fenster("F7", "Werkstatt");
        // Removes a favorite left over from an earlier run, so the baseline below is clean.
        if (Steuerung.Bildschirm().Contains("★ in F4 ✓")) w.Start.Befehl("klick ★ in F4 ✓");
        List<string> Favoriten() => w.Als("anna", HttpMethod.Get, "/api/einstellungen")["schnellmenue"]["favoriten"].Select(f => (string)f).ToList();
        // One second of frames lets that removal reach the server before the baseline is read.
        Warte(() => false, 1);
        var vorher = Favoriten();
        w.Bis("★ in F4 ✓", 3, "klick ★ in F4");
        Warte(() => Favoriten().Count > vorher.Count, 5);
        // Exactly one key must be new. Single throws if there are none or several.
        string schluessel = Favoriten().Except(vorher).Single();
        Assert.Contains("[" + schluessel + "]", w.Fenster("F4", "Favoriten"));
        w.Fenster("F7", "Werkstatt");
        // Clicking the checked star removes the favorite. The server list must then equal the
        // baseline again.
        w.Bis("★ in F4]", 3, "klick ★ in F4 ✓");
        Warte(() => !Favoriten().Contains(schluessel), 5);
        Assert.Equal(vorher, Favoriten());

        // A server stand-in started with a newer version: the start's title bar offers it, the
        // download is refused by the signature check and nothing is installed.
        string temp = Directory.CreateTempSubdirectory("cms21-update").FullName;
        string ordner = Path.Combine(temp, "cms21-start-tok-jan");
        Directory.CreateDirectory(Path.Combine(ordner, "Plugins"));
        // An empty plugin file in the run's folder gives the update something to replace.
        File.WriteAllText(Path.Combine(ordner, "Plugins", Update.PluginName), "");
        File.WriteAllText(Path.Combine(temp, "neu.dll"), "neu");
        // The signature file holds just the text "sig", so the check must refuse the download.
        File.WriteAllText(Path.Combine(temp, "neu.sig"), "sig");
        // Binding port 0 lets the OS pick a free port. The listener is stopped at once so the
        // server process can bind that port.
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        // using disposes the Process handle, while Kill in finally ends the server itself.
        using var server = System.Diagnostics.Process.Start("dotnet", $"{Path.Combine(AppContext.BaseDirectory, "Server.dll")} {port} --update 9.0.0 {temp}/neu.dll {temp}/neu.sig");
        try
        {
            var http = new HttpClient();
            // Polls until the server answers with the offered version. Errors while it is still
            // starting count as not ready.
            Warte(() => { try { return http.GetStringAsync($"http://127.0.0.1:{port}/mod/version.txt").Result == "9.0.0"; } catch (Exception) { return false; } }, 10);
            string aus = w.ProgrammAn("http://127.0.0.1:" + port, temp, "jan", "warte 1", "taste F6", "klick Update v9.0.0", "warte 2");
            Assert.Contains("[Update v9.0.0]", aus.Split("> taste F6")[1]);
            Assert.Contains("Update: Unterschrift ungueltig - nichts installiert.", aus.Split("> klick Update v9.0.0")[1]);
            // No staged ".neu" file may appear in Mods, since nothing is to be installed.
            Assert.False(File.Exists(Path.Combine(ordner, "Mods", Update.DllName + ".neu")));
        }
        finally { server.Kill(); }
    }

    [Fact]
    public void HaushaltsbuchBuchtVerkaufUndSendetIhnNachDemSpeichern()
    {
        // Buys one first, so there is one to sell.
        w.Start.Befehl("einkaufen muffler_1");
        w.Start.Warten(0.5);
        int geld = GlobalData.PlayerMoney;
        w.Start.Befehl("verkaufen muffler_1");
        Warte(() => Haushalt.LetzteArt == "verkauf_teil" && GlobalData.PlayerMoney > geld, 3);
        Assert.Equal("verkauf_teil", Haushalt.LetzteArt);
        string buch = Path.Combine(MelonUtils.UserDataDirectory, "CMS21_Haushalt.txt");
        // Booking lines are tab-separated: column 3 holds the kind and column 4 the item.
        Assert.Contains(File.ReadAllLines(buch), z => z.Split('\t')[3] == "verkauf_teil" && z.Split('\t')[4] == "muffler_1");
        System.Threading.Thread.Sleep(20);
        w.Start.Befehl("speichern");
        bool Gesendet()
        {
            lock (Server.Speicher.Sperre)
                return Server.Speicher.Spieler["anna"].Buchungen.Any(b => (string)b["art"] == "verkauf_teil" && (string)b["gegenstand"] == "muffler_1");
        }
        // "klick an" in the settings switches on the Unterwegs mode, which the first assertion
        // confirms.
        w.Fenster("F9", "Einstellungen");
        w.Start.Befehl("klick an");
        try
        {
            Assert.True(Konfig.Unterwegs);
            w.Fenster("F6", "Handel");
            // Waits until the booking and a wealth snapshot have both reached the server. The
            // snapshot's money must match the game.
            Warte(() => { lock (Server.Speicher.Sperre) return Gesendet() && Server.Speicher.Spieler["anna"].Vermoegen != null; }, 5);
            Assert.True(Gesendet());
            lock (Server.Speicher.Sperre) Assert.Equal(GlobalData.PlayerMoney, (int)Server.Speicher.Spieler["anna"].Vermoegen["geld"]);
            // Once the booking is sent, its line is gone from the local book.
            Assert.DoesNotContain(File.ReadAllLines(buch), z => z.Split('\t')[3] == "verkauf_teil" && z.Split('\t')[4] == "muffler_1");
        }
        finally { Konfig.UnterwegsSetzen(false); }
    }

    [Fact]
    public void HaushaltsbuchBehaeltGeldAusDerPostUeberDenNeustart()
    {
        // Fritz nimmt 1'000 CR von ben aus der Post: gebucht und im selben Aufruf gespeichert.
        string id = (string)w.Als("ben", HttpMethod.Post, "/api/angebote", "{\"art\":\"money\",\"betrag\":1000,\"an\":\"fritz\",\"name\":\"Geld\"}")["id"];
        w.Als("ben", HttpMethod.Post, "/api/tausch/" + id + "/abgegeben");
        // A fresh, unique folder, so both runs below share state with each other only.
        string ordner = Path.Combine(Path.GetTempPath(), "cms21-neustart-" + Guid.NewGuid().ToString("N"));
        Assert.Contains("Geld +1000", w.Programm(ordner, "fritz", "taste F6", "warte 1", "klick Post (", "warte 1", "klick 1'000 CR", "klick Nehmen", "warte 2"));
        // Der naechste Start (das Programm selbst) behaelt die Buchung und sendet sie mit dem Abgleich.
        Assert.DoesNotContain("verworfen", w.Programm(ordner, "fritz", "warte 14"));
        lock (Server.Speicher.Sperre) Assert.Contains(Server.Speicher.Spieler["fritz"].Buchungen, b => (string)b["art"] == "tausch" && (int)b["betrag"] == 1000);
    }

    [Fact]
    public void HaushaltsbuchNenntDenGrundJederGeldbewegung()
    {
        // Runs the money change, lets 0.4 s of frames pass, and returns the kind the book recorded
        // last.
        string Art(Action geldBewegung)
        {
            geldBewegung();
            w.Start.Warten(0.4);
            return Haushalt.LetzteArt;
        }
        int geld = GlobalData.PlayerMoney;
        string buch = Path.Combine(MelonUtils.UserDataDirectory, "CMS21_Haushalt.txt");
        Assert.Equal("kauf_teil", Art(() => w.Start.Befehl("einkaufen sparkplug_1")));
        // Ein Auto kauft man draussen; zurueck in der Werkstatt steht es im Buch.
        w.Start.Befehl("szene Junkyard");
        w.Start.Befehl("autokauf car_kombi");
        w.Start.Befehl("szene garage");
        Warte(() => File.ReadAllLines(buch).Last().Contains("kauf_auto\tcar_kombi"), 3);
        // The range [3..6] takes columns 3 to 5: kind, car and amount. The car purchase must show
        // up as -1200.
        Assert.Equal(new[] { "kauf_auto", "car_kombi", "-1200" }, File.ReadAllLines(buch).Last().Split('\t')[3..6]);
        // Aus dem Parkhaus wieder verkauft: das Buch erkennt den Verkauf am Autobestand.
        var park = UnityEngine.Object.FindObjectOfType<ProfileManager>().GetSelectedProfileData(false).carsOnParking.ToArray();
        int vorher = GlobalData.PlayerMoney;
        // Picks the parked car_kombi whose factory plate starts with "SY ". If there is none,
        // FindIndex gives -1 and that is the index passed.
        w.Start.Befehl("autoverkauf parkhaus " + Array.FindIndex(park, d => d?.carToLoad == "car_kombi" && d.LicensePlatesData?.FactoryLicensePlateNumber?.StartsWith("SY ") == true));
        Warte(() => File.ReadAllLines(buch).Last().Contains("verkauf_auto"), 5);
        // The booked amount must equal the real change in money, whatever price the game paid.
        Assert.Equal(new[] { "verkauf_auto", "car_kombi", (GlobalData.PlayerMoney - vorher).ToString() }, File.ReadAllLines(buch).Last().Split('\t')[3..6]);
        Assert.Equal("dienstleistung", Art(() => w.Start.Befehl("lackieren 0")));
        Assert.Equal("konto", Art(() => Spiel.GeldBuchen(250, "konto", "")));
        // Only the money is put back. The booking lines written above stay in the file.
        GlobalData.PlayerMoney = geld;
    }

    [Fact]
    public void KonfigSetzerUeberlebenNeuesLaden()
    {
        int marge = Konfig.Marge, laut = Konfig.StimmeLaut;
        bool schrift = Konfig.SchriftGross, panel = Konfig.PanelAus;
        float groesse = Konfig.GeraetGroesse;
        try
        {
            Konfig.MargeSetzen(20);
            Konfig.StimmeLautSetzen(150);
            Konfig.SchriftSetzen(!schrift);
            Konfig.PanelSetzen(panel);
            Konfig.GeraetGroesseSetzen(1.3f);
            Konfig.RegalSetzen(3, 7);
            // These lines are appended after the setters' lines. The assertions pin down the
            // outcome: margin stays 20, voice volume ends at 200 rather than 150 or 999, and
            // Groesse at 1.
            File.AppendAllText(Cfg, "groesse=9\nstimmlautstaerke=999\nmarge=300\n");
            Konfig.Laden();
            Assert.Equal(20, Konfig.Marge);
            Assert.Equal(200, Konfig.StimmeLaut);
            Assert.Equal(!schrift, Konfig.SchriftGross);
            // PanelSetzen(panel) must leave PanelAus as !panel. The finally block therefore passes
            // !panel to restore it.
            Assert.Equal(!panel, Konfig.PanelAus);
            Assert.Equal(1.3f, Konfig.GeraetGroesse);
            Assert.Equal(7, Konfig.Regal(3));
            Assert.Equal(1f, Konfig.Groesse);
            Assert.Equal(w.Server, Konfig.Server);
        }
        finally
        {
            Konfig.MargeSetzen(marge);
            Konfig.StimmeLautSetzen(laut);
            Konfig.SchriftSetzen(schrift);
            Konfig.PanelSetzen(!panel);
            Konfig.GeraetGroesseSetzen(groesse);
            // Removes the shelf line and the appended lines from the file, because the setters
            // above do not clear them.
            File.WriteAllLines(Cfg, File.ReadAllLines(Cfg).Where(z => !z.StartsWith("regal3=") && !z.StartsWith("groesse=") && z != "stimmlautstaerke=999" && z != "marge=300"));
            Konfig.Laden();
        }
    }

    [Fact]
    public void AbgleichZeigtServerfehlerUnerreichbarenServerUndFehlendesToken()
    {
        // The port is freed again right away, so nothing listens on it and the sync fails with a
        // connection error.
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int zu = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        void Abgleich(string erwartet)
        {
            // Waits for any running sync to end, so the message shown comes from the swapped
            // settings.
            Warte(() => !Tausch.Beschaeftigt, 20);
            w.Fenster("F6", "Handel");
            Assert.Contains(erwartet, w.Bis(erwartet, 20));
        }
        // An unknown token must give 401, a closed port a request exception, and an empty token
        // the missing-token notice.
        MitKonfig(c => c.Replace("profil0=tok-anna", "profil0=fremd"),
            () => Abgleich("Abgleich: Server sagt 401 - nicht eingeloggt (Token unbekannt)"));
        MitKonfig(c => c.Replace("server=" + w.Server, "server=http://127.0.0.1:" + zu),
            () => Abgleich("Abgleich: HttpRequestException"));
        MitKonfig(c => c.Replace("profil0=tok-anna", "profil0="),
            () => Abgleich("Kein Token für Profil 0 in CMS21_Multiplayer.cfg."));
    }

    [Fact]
    public void ProbenAusDerKonfigSchreibenIhrLog()
    {
        MitKonfig(c => c + "parkhauswache=an\ntoenprobe=an\n", () =>
        {
            var log = Warte(() => false, 3);
            Assert.Contains(log, z => z.Contains("Parkhauswache: ") && z.Contains("belegt"));
            Assert.Contains(log, z => z.Contains("Toenprobe: CostTintWindow"));
            // Turns both probes off inside the body. The assertions after MitKonfig check them
            // once the original file is reloaded.
            File.AppendAllText(Cfg, "parkhauswache=aus\ntoenprobe=aus\n");
            Konfig.Laden();
        });
        Assert.False(Parkhauswache.An);
        Assert.False(Toenprobe.An);
        // Die Motortausch-Probe im eigenen Start: das Auto auf Platz 4 steht mit Motor, Shift+F3 nimmt ihn mit dem Kran heraus.
        string ordner = Directory.CreateTempSubdirectory("cms21-motortausch").FullName;
        string userData = Directory.CreateDirectory(Path.Combine(ordner, "cms21-start-tok-max", "UserData")).FullName;
        // Settings for a separate run that switch on the engine-swap probe and name the engine it
        // should use.
        File.WriteAllText(Path.Combine(userData, "CMS21_Multiplayer.cfg"), "motortauschprobe=an\nmotortauschtest=engine_i4_16\n");
        Assert.Contains("Motortausch-Test: UseEngineCrane() aufgerufen", w.Programm(ordner, "max", "holen 0", "holen 1", "holen 2", "taste umschalt+F3", "warte 1"));
    }

    [Fact]
    public void HintergrundteileLaufenOhneFehler()
    {
        Oberflaeche.Feier("★  PROBE GEWINNT!  ★", "Feier-Probe", "unten");
        var log = Warte(() => false, 3);
        Assert.Contains("PROBE GEWINNT", Steuerung.Bildschirm());
        // Clears the private static celebration field by reflection, so the banner does not stay
        // on screen for later tests.
        typeof(Oberflaeche).GetField("feier", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
        string[] teile = { "Lebenslauf", "Akten", "Poolstand", "Leihstand", "Geraet", "Diagnose", "Stimme", "Kommentator", "Aufgabenliste", "Schrotthaufen", "Feier" };
        // No warning or error line in the log may mention any of the listed background parts.
        Assert.DoesNotContain(log, z => (z.Contains("[WARNING]") || z.Contains("[ERROR]")) && teile.Any(z.Contains));
        // Waits up to 12 s for this device to be registered under the player on the server.
        Warte(() => { lock (Server.Speicher.Sperre) return Server.Speicher.Spieler["anna"].Geraete.ContainsKey(Konfig.GeraetId); }, 12);
        lock (Server.Speicher.Sperre) Assert.True(Server.Speicher.Spieler["anna"].Geraete.ContainsKey(Konfig.GeraetId));
    }
}
