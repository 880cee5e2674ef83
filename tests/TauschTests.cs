/*
 * Drives the mod's trading window as anna, whose token the game run uses, and prepares or checks
 * the other side over HTTP through Werkstatt.Als, mostly as ben. Each test seeds the server or
 * uses the loaded save, clicks through the screen, and asserts on screen text, server lists,
 * inventory, car park or money. Clicks wait in Ruhig first, because the mod ignores clicks while
 * it is busy. The private Bis polls the server until an asynchronous change lands. Game, mod and
 * server are shared, so Dispose, the finally block and the last wish request set back what would
 * leak into later tests.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

[Collection("Werkstatt")]
public class TauschTests : IDisposable
{
    /// <summary>
    /// One game, mod and server shared by every test in the collection, so state left behind by one
    /// test is seen by the next.
    /// </summary>
    private readonly Werkstatt w;
    public TauschTests(Werkstatt w) { this.w = w; }

    // The recipient choice is the mod's static state: back to "shop" after each test.
    public void Dispose() =>
        typeof(CMS21_Multiplayer.Mod).Assembly.GetType("CMS21_Multiplayer.Oberflaeche")
            .GetField("empfaengerIndex", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);

    /// <summary>
    /// Runs the given writer against an in-memory Il2Cpp stream and returns the bytes as Base64,
    /// the form the daten fields take in the requests below. The Flush comes before ToArray so that
    /// no written bytes stay behind in the writer.
    /// </summary>
    private static string Daten(Action<Il2CppSystem.IO.BinaryWriter> schreiben)
    {
        var ms = new Il2CppSystem.IO.MemoryStream();
        var bw = new Il2CppSystem.IO.BinaryWriter(ms);
        schreiben(bw);
        bw.Flush();
        return Convert.ToBase64String(ms.ToArray());
    }
    /// <summary>
    /// Condition and ConditionToShow get the same value, so the part arrives at the percentage that
    /// the offer's zustand names.
    /// </summary>
    private static string TeilDaten(string id, float zustand) => Daten(bw => new Item(id) { Condition = zustand, ConditionToShow = zustand }.Serialize(bw, 0));
    /// <summary>
    /// All three plate fields carry the same number, so a lookup by FactoryLicensePlateNumber, as
    /// in Platz, finds the car.
    /// </summary>
    private static NewCarData Auto(string modell, string kz) =>
        new NewCarData { carToLoad = modell, LicensePlatesData = new LicensePlatesData { FactoryLicensePlateNumber = kz, LicensePlateNumberFront = kz, LicensePlateNumberRear = kz } };
    private static Inventory Inventar => UnityEngine.Object.FindObjectOfType<Inventory>();
    /// <summary>
    /// Reads the selected profile's car park anew on each access and copies it to an array, so a
    /// check made after a sync sees the current entries.
    /// </summary>
    private static NewCarData[] Parkhaus => UnityEngine.Object.FindObjectOfType<ProfileManager>().GetSelectedProfileData(false).carsOnParking.ToArray();
    /// <summary>
    /// Gives the index of the car with this factory plate, or -1 when none has it, which J07 uses
    /// to show that the car left. Null entries and null plate data are skipped by the ?. chain.
    /// </summary>
    private static int Platz(string kz) => Array.FindIndex(Parkhaus, a => a?.LicensePlatesData?.FactoryLicensePlateNumber == kz);
    /// <summary>
    /// Compares condition within 0.001, so for 0.77 a part at 0.7705 counts but one at 0.772 does
    /// not.
    /// </summary>
    private static int Teile(string id, float zustand) => Inventar.GetItems().Count(i => i.ID == id && Math.Abs(i.Condition - zustand) < 0.001f);

    /// <summary>A part another player hands in: reserved, then "abgegeben" (now open).</summary>
    private JToken Angebot(string von, string an, string id, string name, float zustand, int preis, int version = 0)
    {
        // Posts the offer with the serialized part; a save_version other than the game's (J10
        // passes 99) makes a paid part that is never delivered into this save.
        var t = w.Als(von, HttpMethod.Post, "/api/angebote", new JObject
        {
            ["an"] = an, ["art"] = "item", ["teil_id"] = id, ["name"] = name, ["zustand"] = zustand, ["preis"] = preis,
            ["daten"] = TeilDaten(id, zustand), ["save_version"] = version,
        }.ToString());
        // The handing in uses the id from the first answer, and only after it does the offer count
        // as open. The answer to that second request is what is returned.
        return w.Als(von, HttpMethod.Post, $"/api/tausch/{t["id"]}/abgegeben");
    }

    /// <summary>
    /// Lends a coupe for one day. The car travels as its own exchange, auto_tausch, which is marked
    /// handed in separately. The first answer is returned, because it carries the loan id that
    /// LeiheStand needs.
    /// </summary>
    private JToken Leihe(string von, string an, string name, string kz)
    {
        var l = w.Als(von, HttpMethod.Post, "/api/leihen", new JObject
        {
            ["an"] = an, ["tage"] = 1,
            ["auto"] = new JObject { ["teil_id"] = "car_coupe", ["name"] = name, ["kennzeichen"] = kz, ["save_version"] = 0, ["daten"] = Daten(bw => Auto("car_coupe", kz).Serialize(bw, 0)) },
        }.ToString());
        w.Als(von, HttpMethod.Post, $"/api/tausch/{l["auto_tausch"]}/abgegeben");
        return l;
    }

    private JToken LeiheStand(string id)
    {
        // Looks at ben's view and merges both lists, so a loan is found whether ben lends or
        // borrows it. First throws when the id is in neither list.
        var l = w.Als("ben", HttpMethod.Get, "/api/leihen");
        return l["verliehen"].Concat(l["geliehen"]).First(x => (string)x["id"] == id);
    }

    /// <summary>Frames until the server answer passes the check (or the time is up).</summary>
    private JToken Bis(Func<JToken> frage, Func<JToken, bool> ok, double sekunden = 8)
    {
        var ende = DateTime.UtcNow.AddSeconds(sekunden);
        // The server is always asked at least once. The last answer is returned even when the
        // check still fails, so the caller's assert shows the real state.
        var a = frage();
        // Waits 0.3 s of game frames between questions, so a mod sync can run in between. With the
        // default 8 s that gives roughly 27 questions.
        while (!ok(a) && DateTime.UtcNow < ende) { w.Start.Warten(0.3); a = frage(); }
        return a;
    }

    /// <summary>Clicks the recipient button until it names wer.</summary>
    private void An(string wer)
    {
        // At most ten clicks. While the button already shows a recipient, clicking it moves on;
        // otherwise the shop button is clicked to leave shop mode. Dispose sets the index back to
        // 0 so every test starts from the shop.
        for (int i = 0; i < 10 && !Steuerung.Bildschirm().Contains("[An: " + wer); i++)
            K((Steuerung.Bildschirm().Contains("[An: ") ? "An: " : "In den Shop (alle)"));
        Assert.Contains("[An: " + wer, Steuerung.Bildschirm());
    }

    /// <summary>Clicks the button of the row that shows zeile, among several with the same text.</summary>
    private void KlickIn(string zeile, string knopf)
    {
        string bild = Steuerung.Bildschirm();
        // Ordinal search, so the row text is matched exactly as shown, umlauts included.
        int stelle = bild.IndexOf(zeile, StringComparison.Ordinal);
        Assert.True(stelle >= 0, zeile + " fehlt:\n" + bild);
        int ende = bild.IndexOf('\n', stelle);
        // Counts the button's occurrences from the start of the screen to the end of the row's
        // line, which gives its position among same-named buttons. Example: if rows A and B each
        // have [Löschen] and zeile is in B, two are counted and the click goes to "Löschen#2". The
        // button must stand on the same line as zeile.
        int n = Regex.Matches(bild.Substring(0, ende < 0 ? bild.Length : ende), Regex.Escape("[" + knopf + "]")).Count;
        K(knopf + "#" + n);
    }

    /// <summary>Opens F6 (a sync starts) and waits until the mod is no longer busy: busy clicks are ignored.</summary>
    private void F6()
    {
        w.Fenster("F6", "Handel");
        // Opening F6 starts a sync, so the next click would be dropped without this wait.
        Ruhig();
    }
    private void K(string text)
    {
        // Every click first waits out the busy text; a click made while it shows would be lost
        // without any error.
        Ruhig();
        w.Start.Befehl("klick " + text);
    }
    /// <summary>Recalls anna's other open offers at the server, so Unterwegs lists this one alone.</summary>
    private void UnterwegsNur(JToken t)
    {
        // Offers still in status "angeboten" are recalled, except t itself. Since the server is
        // shared, earlier tests may have left other open offers behind.
        foreach (var a in w.Als("anna", HttpMethod.Get, "/api/ausgang"))
            if ((string)a["status"] == "angeboten" && (string)a["id"] != (string)t["id"])
                w.Als("anna", HttpMethod.Post, $"/api/tausch/{a["id"]}/zurueckziehen");
    }

    private void Ruhig()
    {
        // At most 50 waits of 0.2 s, about 10 s; if the mod is still busy after that, the method
        // returns without failing.
        for (int i = 0; i < 50 && Steuerung.Bildschirm().Contains("Moment ..."); i++) w.Start.Warten(0.2);
    }

    private string Leihgaben()
    {
        F6();
        // The button for running deals must be open before the loans tab can be clicked in the Bis
        // below.
        K("Laufend (");
        Ruhig();
        return w.Bis("Leihgaben", 3, "klick Leihgaben (");
    }

    [Fact]
    public void J06_GruppeAnMitspielerZumPreisMitMarge()
    {
        // Asks the server about ben once before the recipient is chosen.
        w.Als("ben", HttpMethod.Get, "/api/ich");
        // The state's inventory holds wheels (rim and tyre) as groups.
        F6();
        Ruhig();
        w.Bis("Rad", 5, "klick Anbieten");
        K("Rad");
        An("ben");
        Ruhig();
        string bild = w.Bis("+0%", 3, "klick +0%");
        // Reads the suggested price from the "[… CR als Preis]" button and drops the thousands
        // apostrophes. For example, "1'234" becomes 1234.
        int wert = int.Parse(Regex.Match(bild, @"\[([\d']+) CR als Preis\]").Groups[1].Value.Replace("'", ""));
        // A 20 % margin, rounded up: 1234 × 1.2 = 1480.8, which gives 1481, formatted the same way
        // with TauschInfo.Geld for the button text.
        int erwartet = (int)Math.Ceiling(wert * 1.2);
        K("+20%");
        bild = w.Bis("Verkaufen für " + CMS21_Multiplayer.TauschInfo.Geld(erwartet), 3);
        Assert.Contains("[Verkaufen für " + CMS21_Multiplayer.TauschInfo.Geld(erwartet) + " - an ben]", bild);
        // Counted before selling, so the final assert shows that exactly one wheel group left the
        // inventory.
        int gruppen = Inventar.GetGroups().Count(x => x.ID == "wheel_1");
        K("Verkaufen für");
        Ruhig();
        bild = w.Bis("an ben angeboten", 8, "klick Ja");
        Assert.Contains("an ben angeboten", bild);
        var eingang = w.Als("ben", HttpMethod.Get, "/api/eingang");
        Assert.Contains(eingang, t => (string)t["art"] == "group" && (string)t["teil_id"] == "wheel_1" && (string)t["von"] == "anna" && (int)t["preis"] == erwartet);
        Assert.Equal(gruppen - 1, Inventar.GetGroups().Count(x => x.ID == "wheel_1"));
    }

    [Fact]
    public void GleicheTeileBuendelnUndTeilmengeZumPreisJeStueckAnbieten()
    {
        // The state's 57.6 %, 58 % and 58.4 % round to the same whole percent: one bundle of three.
        bool Meins(JToken a) => (string)a["teil_id"] == "tarcza_1" && Math.Abs((float)a["zustand"] - 0.58f) < 0.0045f && (string)a["von"] == "anna";
        // Matches with the earlier helper count the offers already in the market, since earlier
        // runs in this shared server may have left some behind.
        int vorher = w.Als("ben", HttpMethod.Get, "/api/markt").Count(Meins);
        F6();
        Ruhig();
        w.Bis("58%", 5, "klick Anbieten", "fokus 0", "tippen Bremsscheibe");
        K("58%");
        Assert.Contains("3 Stück - je 58%", w.Bis("3 Stück", 3));
        K("+");
        K("+10");
        // After the quantity and price clicks the sell button reads two pieces at 10 CR each; that
        // button is clicked and the confirmation awaited.
        string bild = w.Bis("angeboten", 10, "klick Verkaufen: 2x für je 10 CR - in den Shop");
        Assert.Contains("2 Stück in den Shop angeboten.", bild);
        var markt = w.Als("ben", HttpMethod.Get, "/api/markt");
        Assert.Equal(vorher + 2, markt.Count(Meins));
        Assert.All(markt.Where(Meins), a => Assert.Equal(10, (int)a["preis"]));
        // One of the bundle of three is left in the inventory after two were offered.
        Assert.Equal(1, Inventar.GetItems().Count(i => i.ID == "tarcza_1" && Math.Abs(i.Condition - 0.58f) < 0.0045f));
        // Focuses the search field and types over it again, so the next use of the window does not
        // start filtered to brake discs.
        w.Start.Befehl("fokus 0");
        w.Start.Befehl("tippen  ");
    }

    [Fact]
    public void J07_AutoAnMitspielerVerleihen()
    {
        w.Als("ben", HttpMethod.Get, "/api/ich");
        // The state's parked coupe, with its parts.
        int platz = Platz("WS-P 304");
        F6();
        Ruhig();
        w.Bis("Parkhaus " + platz, 5, "klick Anbieten");
        K("Parkhaus " + platz);
        K("Verleihen");
        An("ben");
        K("Verleihen an ben");
        Ruhig();
        // The confirmation screen carries both "muss noch annehmen" (waited for) and "an ben
        // verliehen" (asserted).
        string bild = w.Bis("muss noch annehmen", 8, "klick Ja, verleihen");
        Assert.Contains("an ben verliehen", bild);
        var geliehen = w.Als("ben", HttpMethod.Get, "/api/leihen")["geliehen"];
        // Single also checks that exactly one loan to ben carries this plate.
        var leihe = geliehen.Single(l => (string)l["auto"]["kennzeichen"] == "WS-P 304");
        Assert.Equal("angeboten", (string)leihe["status"]);
        Assert.Equal("anna", (string)leihe["verleiher"]);
        // The entries are compared as compact JSON, so the expected string must have no spaces.
        Assert.Contains(leihe["auto"]["angaben"], x => x.ToString(Newtonsoft.Json.Formatting.None) == "[\"Teile\",\"2 verbaut\"]");
        // After lending, the car is no longer in anna's car park.
        Assert.Equal(-1, Platz("WS-P 304"));
    }

    [Fact]
    public void J08_AutoInDenPool()
    {
        // The state's parked kombi: one of its two parts is off.
        int platz = Platz("WS-P 305");
        F6();
        Ruhig();
        w.Bis("Parkhaus " + platz, 5, "klick Anbieten");
        K("Parkhaus " + platz);
        K("In den Pool");
        K("In den Pool stellen");
        Ruhig();
        string bild = w.Bis("steht im Pool", 8, "klick Ja, in den Pool");
        Assert.Contains("steht im Pool", bild);
        var pool = w.Als("ben", HttpMethod.Get, "/api/pool")["autos"];
        var p = pool.Single(x => (string)x["auto"]["kennzeichen"] == "WS-P 305");
        // A car that has just been placed in the pool is "frei", owned by anna.
        Assert.Equal("frei", (string)p["status"]);
        Assert.Equal("anna", (string)p["besitzer"]);
        Assert.Contains(p["auto"]["angaben"], x => x.ToString(Newtonsoft.Json.Formatting.None) == "[\"Teile\",\"1 verbaut\"]");
    }

    [Fact]
    public void J09_AutoAusDerWerkstattVersteigern()
    {
        // A kombi bought on the junkyard, fetched from the car park onto a free place.
        w.Start.Befehl("szene Junkyard");
        w.Start.Befehl("autokauf car_kombi");
        w.Start.Befehl("szene garage");
        // A junkyard purchase arrives with a plate beginning "SY "; the first such car in the car
        // park is taken.
        int p = Array.FindIndex(Parkhaus, a => a?.LicensePlatesData?.FactoryLicensePlateNumber?.StartsWith("SY ") == true);
        string kz = Parkhaus[p].LicensePlatesData.FactoryLicensePlateNumber;
        w.Start.Befehl("holen " + p);
        // After holen the car stands on a workshop place; that place is found by its plate, and
        // PlatzName turns it into the label the window shows.
        int bucht = Array.FindIndex(CarLoaderPlaces.Get().carLoaders.ToArray(), c => c?.LicensePlatesData?.FactoryLicensePlateNumber == kz);
        w.Start.Log();
        string ort = CMS21_Multiplayer.Spiel.PlatzName(bucht);
        F6();
        Ruhig();
        w.Bis(ort, 5, "klick Anbieten");
        K(ort);
        K("Versteigern");
        // Two buttons read "Versteigern": the first picks the mode, the "#2" click is the second
        // one.
        K("Versteigern#2");
        Ruhig();
        string bild = w.Bis("in die Auktion", 10, "klick Ja, versteigern");
        Assert.Contains("in die Auktion", bild);
        var auktionen = w.Als("anna", HttpMethod.Get, "/api/auktionen")["auktionen"];
        // The auction must be running with a bid step of 1000.
        Assert.Contains(auktionen, a => (string)a["kennzeichen"] == kz && (string)a["status"] == "laufend" && (int)a["schritt"] == 1000);
        // Parked for the auction, the car kept its parts.
        Assert.Contains(w.Start.Log(), z => z.Contains("Angaben Auto car_kombi") && z.Contains("8 Teile-Eintraege, 8 verbaut: car_kombi/engine_i4_16/oilpan_1"));
        // Das Startgebot kommt aus dem Verkaufswert, den der Mod auf dem Stellplatz liest.
        int? start = (int?)auktionen.First(a => (string)a["kennzeichen"] == kz)["startgebot"];
        Assert.True(start > 0, auktionen.ToString());
        K("Laufend (");
        Ruhig();
        Assert.Contains("Start " + CMS21_Multiplayer.TauschInfo.Geld(start.Value), w.Bis("Start ", 5, "klick Versteigerungen ("));
        // NPCs bieten ab der halben Laufzeit (--auktion=30: nach 15 s), nach 30 s faellt der Zuschlag; der Erloes kommt mit dem Abgleich.
        int geld = GlobalData.PlayerMoney;
        // Polls for up to 40 s, which covers the 30 s auction run the server was started with.
        var x = Bis(() => w.Als("anna", HttpMethod.Get, "/api/auktionen")["auktionen"].First(a => (string)a["kennzeichen"] == kz), a => (string)a["status"] == "verkauft", 40);
        Assert.True((int?)x["endpreis"] > 0, x.ToString());
        F6();
        // The proceeds arrive with the sync that F6 starts; waits up to 50 × 0.2 s for the money
        // to change.
        for (int i = 0; i < 50 && GlobalData.PlayerMoney == geld; i++) w.Start.Warten(0.2);
        Assert.Equal(geld + (int)x["endpreis"], GlobalData.PlayerMoney);
    }

    [Fact]
    public void J10_AngebotAusDerPostKaufen()
    {
        // ben offers anna a brake pad for 250; anna buys it through the mod and ben should see 250
        // as a money delivery.
        var t = Angebot("ben", "anna", "klocki_1", "Bremsbelag T6", 0.77f, 250);
        int geld = GlobalData.PlayerMoney, vorher = Teile("klocki_1", 0.77f);
        F6();
        Ruhig();
        w.Bis("Bremsbelag T6 77%", 5, "klick Post (");
        K("Bremsbelag T6 77%");
        K("Kaufen für 250 CR");
        Ruhig();
        // Confirming the purchase, then waiting for the receipt text.
        w.Bis("Erhalten: Bremsbelag T6", 10, "klick Ja");
        Assert.Equal(geld - 250, GlobalData.PlayerMoney);
        Assert.Equal(vorher + 1, Teile("klocki_1", 0.77f));
        var bens = w.Als("ben", HttpMethod.Get, "/api/zustellungen");
        Assert.Contains(bens, z => (string)z["art"] == "money" && (int)z["betrag"] == 250 && (string)z["status"] == "verkauft");
    }

    [Fact]
    public void J10_AblehnenUndBezahlteSendungAufgeben()
    {
        // Price 0: this offer is only turned down with "Weg", nothing is paid.
        var weg = Angebot("ben", "anna", "sparkplug_1", "Zuendkerze T6", 0.21f, 0);
        // Another save version: paid, but never delivered into this save.
        var haengt = Angebot("ben", "anna", "clutch_1", "Kupplung T6", 0.33f, 300, 99);
        int geld = GlobalData.PlayerMoney;
        F6();
        Ruhig();
        w.Bis("Zuendkerze T6 21%", 5, "klick Post (");
        K("Zuendkerze T6 21%");
        K("Weg");
        // The rejection reaches ben's delivery list asynchronously, so it is polled.
        var z = Bis(() => w.Als("ben", HttpMethod.Get, "/api/zustellungen"), l => l.Any(x => (string)x["id"] == (string)weg["id"]));
        Assert.Equal("abgelehnt", (string)z.First(x => (string)x["id"] == (string)weg["id"])["status"]);

        K("Kupplung T6 33%");
        K("Kaufen für 300 CR");
        Ruhig();
        // The purchase goes through, but the part's save version differs, so the mod offers
        // "Aufgeben" for a shipment it cannot deliver.
        w.Bis("Aufgeben", 10, "klick Ja");
        Assert.Equal(geld - 300, GlobalData.PlayerMoney);
        K("Aufgeben");
        K("Ja, aufgeben");
        z = Bis(() => w.Als("ben", HttpMethod.Get, "/api/zustellungen"), l => l.Any(x => (string)x["id"] == (string)haengt["id"]));
        Assert.Equal("aufgegeben", (string)z.First(x => (string)x["id"] == (string)haengt["id"])["status"]);
        F6();
        // Giving up should return the 300; waits up to 30 × 0.3 s after the sync started by F6.
        for (int i = 0; i < 30 && GlobalData.PlayerMoney != geld; i++) w.Start.Warten(0.3);
        Assert.Equal(geld, GlobalData.PlayerMoney);
    }

    [Fact]
    public void J11_EigenesAngebotZurueckholen()
    {
        // anna's own offer to ben at price 0, handed in, so it leaves her inventory and can be
        // taken back.
        var t = Angebot("anna", "ben", "muffler_1", "Auspuff T6", 0.44f, 0);
        int vorher = Teile("muffler_1", 0.44f);
        UnterwegsNur(t);
        F6();
        Ruhig();
        w.Bis("Auspuff T6 44%", 5, "klick Unterwegs");
        KlickIn("Auspuff T6 44%", "Zurückholen");
        // The part comes back into the inventory after the recall; waits up to 9 s for the count
        // to rise.
        for (int i = 0; i < 30 && Teile("muffler_1", 0.44f) == vorher; i++) w.Start.Warten(0.3);
        Assert.Equal(vorher + 1, Teile("muffler_1", 0.44f));
        // The recalled offer must also be gone from ben's incoming list.
        Assert.DoesNotContain(w.Als("ben", HttpMethod.Get, "/api/eingang"), x => (string)x["id"] == (string)t["id"]);
    }

    [Fact]
    public void J12_RegalInDenShopMitFestemUndAutomatischemPreis()
    {
        // The state's warehouse holds a brake disc at 47 % and a muffler at 82 %.
        CMS21_Multiplayer.Festpreise.Setzen("tarcza_1", 200);
        try
        {
            F6();
            Ruhig();
            string bild = w.Bis("Regal:", 5, "klick Regal");
            // When no shelf has been chosen yet, the chooser is opened first.
            if (bild.Contains("keines - klicken zum Wählen")) K("keines - klicken zum Wählen");
            w.Bis("Ja, einstellen", 5);
            Ruhig();
            w.Bis("in den Shop angeboten", 10, "klick Ja, einstellen");
            var markt = w.Als("ben", HttpMethod.Get, "/api/markt");
            // The failure message carries the screen and the market, so a failure shows what the
            // mod displayed.
            Assert.True(markt.Any(a => (string)a["teil_id"] == "tarcza_1" && Math.Abs((float)a["zustand"] - 0.47f) < 0.001f), Steuerung.Bildschirm() + markt);
            // Fixed price 200 at 47 % rounds up to 94; without a fixed price the game's value plus margin.
            Assert.Contains(markt, a => (string)a["teil_id"] == "tarcza_1" && Math.Abs((float)a["zustand"] - 0.47f) < 0.001f && (int)a["preis"] == 94);
            Assert.Contains(markt, a => (string)a["teil_id"] == "muffler_1" && Math.Abs((float)a["zustand"] - 0.82f) < 0.001f && (int)a["preis"] > 0);
        }
        finally { CMS21_Multiplayer.Festpreise.Setzen("tarcza_1", 0); }
    }

    [Fact]
    public void J13_WunschlisteGebenUndEigenenWunschLoeschen()
    {
        // The state's inventory holds shock absorbers to give.
        w.Als("ben", HttpMethod.Post, "/api/wuensche", "{\"wuensche\":[{\"teil_id\":\"shock_1\",\"name\":\"Stossdaempfer\",\"menge\":7}]}");
        w.Als("anna", HttpMethod.Post, "/api/wuensche", "{\"wuensche\":[{\"teil_id\":\"tire_1\",\"name\":\"Reifen T6\",\"menge\":5}]}");
        F6();
        Ruhig();
        w.Bis("5x Reifen T6", 5, "klick Gesucht (");
        // anna deletes her own tyre wish; it must disappear from her "meine" list on the server.
        KlickIn("5x Reifen T6", "Löschen");
        var meine = Bis(() => w.Als("anna", HttpMethod.Get, "/api/wuensche")["meine"], l => !l.Any(x => (string)x["teil_id"] == "tire_1"));
        Assert.DoesNotContain(meine, x => (string)x["teil_id"] == "tire_1");

        // Giving on ben's wish must switch the recipient to ben and name him on the sell button.
        KlickIn("7x Stossdaempfer", "Geben");
        string bild = w.Bis("ben sucht 7x Stossdaempfer", 3);
        Assert.Contains("ben sucht 7x Stossdaempfer", bild);
        Assert.Contains("[An: ben", bild);
        Assert.Contains("- an ben]", bild);
        // Sends quantity 0 for ben's shock absorber wish, undoing the setup for later tests on the
        // shared server.
        w.Als("ben", HttpMethod.Post, "/api/wuensche", "{\"wuensche\":[{\"teil_id\":\"shock_1\",\"menge\":0}]}");
    }

    [Fact]
    public void J14_EigeneAuktionZurueckziehen()
    {
        // The auction is created directly on the server with a bid step of 500, not through the
        // window.
        var a = w.Als("anna", HttpMethod.Post, "/api/auktionen", "{\"auto\":{\"name\":\"T6 Auktionswagen\",\"teil_id\":\"car_coupe\",\"kennzeichen\":\"T6-A 1\"},\"schritt\":500}");
        F6();
        // The running deals must be open before the auctions tab can be clicked in the Bis below.
        K("Laufend (");
        Ruhig();
        w.Bis("T6 Auktionswagen", 5, "klick Versteigerungen (");
        KlickIn("T6 Auktionswagen", "Zurückziehen");
        K("Ja, zurück");
        // Withdrawing reaches the server asynchronously; polls until this auction reads
        // "zurueckgezogen".
        var l = Bis(() => w.Als("anna", HttpMethod.Get, "/api/auktionen")["auktionen"], x => x.Any(y => (string)y["id"] == (string)a["id"] && (string)y["status"] == "zurueckgezogen"));
        Assert.Contains(l, y => (string)y["id"] == (string)a["id"] && (string)y["status"] == "zurueckgezogen");
    }

    [Fact]
    public void J15_LeihgabeAnnehmenUndZurueckgeben()
    {
        // ben lends anna a coupe; anna accepts it in the window and later returns it.
        var l = Leihe("ben", "anna", "T6 Leihwagen A", "T6-LA 1");
        Leihgaben();
        w.Bis("T6 Leihwagen A", 5);
        K("T6 Leihwagen A");
        K("Annehmen");
        K("Ja, annehmen");
        Assert.Equal("verliehen", (string)Bis(() => LeiheStand((string)l["id"]), x => (string)x["status"] == "verliehen")["status"]);
        // The next sync delivers the lent car into the car park.
        for (int i = 0; i < 5 && !Parkhaus.Any(a => a?.LicensePlatesData?.FactoryLicensePlateNumber == "T6-LA 1" && !string.IsNullOrEmpty(a.carToLoad)); i++) Leihgaben();
        Assert.Contains(Parkhaus, a => a?.LicensePlatesData?.FactoryLicensePlateNumber == "T6-LA 1" && a.carToLoad == "car_coupe");

        K("T6 Leihwagen A");
        // Anna hat selbst ein Coupe in der Werkstatt; "bei dir" ist das geliehene, am Kennzeichen.
        int platz = Array.FindIndex(Parkhaus, a => a?.LicensePlatesData?.FactoryLicensePlateNumber == "T6-LA 1");
        Assert.Contains("Das Auto steht bei dir: Parkhaus " + platz + ".", w.Bis("Das Auto steht bei dir", 3));
        K("Zurückgeben");
        K("Ja, zurückgeben");
        // Returning may take longer, so up to 12 s are allowed.
        Assert.Equal("zurueckgegeben", (string)Bis(() => LeiheStand((string)l["id"]), x => (string)x["status"] == "zurueckgegeben", 12)["status"]);
        // After the return no entry with this plate and a model remains in the car park.
        Assert.DoesNotContain(Parkhaus, a => a?.LicensePlatesData?.FactoryLicensePlateNumber == "T6-LA 1" && !string.IsNullOrEmpty(a.carToLoad));
    }

    [Fact]
    public void J15_LeihgabeAblehnenZurueckziehenZurueckfordernZurueckholen()
    {
        // Three loans cover the four actions: ben lends to anna (she rejects), anna lends to ben
        // twice (one withdrawn, one accepted by ben at once so it can be called back and then
        // fetched).
        var ab = Leihe("ben", "anna", "T6 Leihwagen B", "T6-LB 1");
        var zu = Leihe("anna", "ben", "T6 Leihwagen C", "T6-LC 1");
        var fo = Leihe("anna", "ben", "T6 Leihwagen D", "T6-LD 1");
        w.Als("ben", HttpMethod.Post, $"/api/leihen/{fo["id"]}/annehmen");
        Leihgaben();
        // Opens the loan, clicks the action and its confirmation, then polls the server until the
        // loan's state passes ok.
        void Schritt(string name, string knopf, string ja, string id, Func<JToken, bool> ok)
        {
            w.Bis(name, 5);
            K(name);
            w.Bis(knopf, 3);
            K(knopf);
            K(ja);
            Assert.True(ok(Bis(() => LeiheStand(id), ok)), knopf + ": " + LeiheStand(id));
        }
        Schritt("T6 Leihwagen B", "Ablehnen", "Ja, ablehnen", (string)ab["id"], x => (string)x["status"] == "abgelehnt");
        Schritt("T6 Leihwagen C", "Angebot zurückziehen", "Ja, zurückziehen", (string)zu["id"], x => (string)x["status"] == "zurueckgezogen");
        // Calling the car back only marks it due; the status is left as it is.
        Schritt("T6 Leihwagen D", "Zurückfordern", "Ja, zurückfordern", (string)fo["id"], x => (bool)x["faellig"]);
        // Runs after the call back on the same loan, which has become due by then.
        Schritt("T6 Leihwagen D", "Zurückholen", "Ja, zurückholen", (string)fo["id"], x => (string)x["status"] == "zurueckgeholt");
    }

    [Fact]
    public void AbgewiesenesZurueckholenZeigtDieAntwortDesServers()
    {
        // anna's offer to ben at 400; ben accepts it on the server while anna's list still shows
        // the recall button.
        var t = Angebot("anna", "ben", "clutch_1", "Kupplung T6 fremd", 0.12f, 400);
        UnterwegsNur(t);
        F6();
        Ruhig();
        w.Bis("Kupplung T6 fremd 12%", 5, "klick Unterwegs");
        Ruhig();
        // ben takes it meanwhile; the list here still offers to recall it.
        w.Als("ben", HttpMethod.Post, $"/api/tausch/{t["id"]}/annehmen");
        KlickIn("Kupplung T6 fremd 12%", "Zurückholen");
        // The mod shows the server's refusal as text starting with "Server sagt".
        string bild = w.Bis("Server sagt", 5);
        // Expects the HTTP status 409 and the shipment's state "angenommen" in the text, with the
        // screen as the failure message.
        Assert.True(bild.Contains("Server sagt 409 - Sendung " + t["id"] + " ist 'angenommen'"), bild);
        Assert.Contains("Server sagt 409 - Sendung " + t["id"] + " ist 'angenommen'", bild);
    }
}
