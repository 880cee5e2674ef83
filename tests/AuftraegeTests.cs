/*
 * Runs the mod's repair-order, build-order, case, pool and build-race flows end to end in a
 * running game. Each test sets up server records by calling w.Als with another player's name and
 * an API path, clicks through the F8 window with w.Start and w.Bis, and then checks the screen
 * text from Steuerung.Bildschirm, the parking garage, the workshop places, the inventory, the
 * money and the server's JSON. The helpers put cars into the garage by writing NewCarData straight
 * into the selected profile's array, and they serialise cars for the server. The tests in the
 * Werkstatt collection share one fixture and run one after another, so the helpers put back what
 * they moved, often in finally blocks, even when an assertion fails.
 */
using System;
using System.Linq;
using System.Net.Http;
using CMS21_Multiplayer;
using UnhollowerBaseLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

[Collection("Werkstatt")]
public class AuftraegeTests
{
    private readonly Werkstatt w;
    public AuftraegeTests(Werkstatt w) { this.w = w; }

    /// <summary>
    /// The tests both read this array and write its elements to park a car or clear a spot.
    /// </summary>
    private static Il2CppReferenceArray<NewCarData> Parkhaus() =>
        UnityEngine.Object.FindObjectOfType<ProfileManager>().GetSelectedProfileData(false).carsOnParking;

    // Ein eigenes Auto auf den ersten freien Parkhausplatz stellen; gibt den Platz.
    private static int Parken(string modell, string kennzeichen)
    {
        // Takes the lowest index whose entry is null or has no carToLoad; First throws
        // InvalidOperationException when every spot is taken. All three plate fields get the same
        // text, because the other helpers find cars by FactoryLicensePlateNumber.
        var park = Parkhaus();
        int platz = Enumerable.Range(0, park.Length).First(i => string.IsNullOrEmpty(park[i]?.carToLoad));
        park[platz] = new NewCarData { carToLoad = modell, LicensePlatesData = new LicensePlatesData { LicensePlateNumberFront = kennzeichen, LicensePlateNumberRear = kennzeichen, FactoryLicensePlateNumber = kennzeichen } };
        return platz;
    }

    /// <summary>
    /// Matches on the factory plate only; a null entry or null plate data counts as no match.
    /// </summary>
    private static bool ImParkhaus(string kennzeichen) => Parkhaus().Any(d => d?.LicensePlatesData?.FactoryLicensePlateNumber == kennzeichen);

    /// <summary>
    /// Gives the index among the workshop car loaders, or -1 when no loader holds that plate.
    /// </summary>
    private static int Stellplatz(string kz) => Array.FindIndex(CarLoaderPlaces.Get().carLoaders.ToArray(), c => c?.LicensePlatesData?.FactoryLicensePlateNumber == kz);

    // Die anderen Autos dieses Modells in der Werkstatt fuer die Messung ins Parkhaus, danach wieder an ihre Plaetze.
    private void Allein(string modell, string kz, Action was)
    {
        // The other cars are gathered by model and plate before anything moves, and each is parked
        // by its loader index. The finally block looks each one up again by plate in the garage,
        // because its garage index is only known after parking, and it fetches the cars back even
        // when the action throws.
        var andere = CarLoaderPlaces.Get().carLoaders.ToArray().Where(c => c?.carToLoad == modell && c.LicensePlatesData?.FactoryLicensePlateNumber != kz)
            .Select(c => c.LicensePlatesData.FactoryLicensePlateNumber).ToList();
        foreach (var a in andere) w.Start.Befehl("parken " + Stellplatz(a));
        try { was(); }
        finally { foreach (var a in andere) w.Start.Befehl("holen " + Array.FindIndex(Parkhaus().ToArray(), d => d?.LicensePlatesData?.FactoryLicensePlateNumber == a)); }
    }

    private static JObject FremdesAuto(string modell, string kennzeichen, string teil = null)
    {
        // The car is parked here only long enough for Spiel.SerialisierenAuto to read it, with an
        // optional part at condition 0.8 under the path model/part. The spot is emptied again at
        // once, so the garage is unchanged afterwards and only the serialised data goes into the
        // payload.
        int platz = Parken(modell, kennzeichen);
        if (teil != null) Parkhaus()[platz].PartData.Add(new PartData { Path = modell + "/" + teil, Condition = 0.8f });
        string daten = Spiel.SerialisierenAuto(platz);
        Parkhaus()[platz] = new NewCarData();
        return new JObject { ["teil_id"] = modell, ["name"] = "Kombi 1.6", ["kennzeichen"] = kennzeichen, ["daten"] = daten };
    }

    // Klickt, bis der Text erscheint: waehrend eines Abgleichs nimmt der Mod keine Aktion an.
    private string Klick(string knopf, string erwartet, int versuche = 5)
    {
        // Reads the screen once first, so no click is sent when the text already shows; otherwise
        // it runs up to versuche rounds of w.Bis with the click. The last screen comes back even
        // if the text never appeared, and callers assert on it.
        string bild = Steuerung.Bildschirm();
        for (int i = 0; i < versuche && !bild.Contains(erwartet); i++) bild = w.Bis(erwartet, 4, "klick " + knopf);
        return bild;
    }

    // Auf der Bauauftragskarte das Auto an diesem Platz waehlen (die Werkstattliste folgt mit etwas Verzug).
    private string AutoWaehlen(string platz)
    {
        // Runs up to 30 rounds. While a "▸]" button is drawn it is clicked to page on; otherwise
        // the loop waits half a second for the list to fill. After that the assertion fails with
        // the screen as its message.
        string bild = Steuerung.Bildschirm();
        for (int i = 0; i < 30 && !bild.Contains(platz); i++)
        {
            if (bild.Contains("▸]")) w.Start.Befehl("klick ▸"); else w.Start.Warten(0.5);
            bild = Steuerung.Bildschirm();
        }
        Assert.True(bild.Contains(platz), bild);
        return bild;
    }

    // Das Fenster zu und wieder auf: das Oeffnen gleicht mit dem Server ab.
    private void Abgleich()
    {
        // Closing the window first when its title already shows makes w.Fenster open it again, so
        // the sync on opening happens even when the window was open.
        if (Steuerung.Bildschirm().Contains("Aufträge")) w.Start.Befehl("taste F8");
        w.Fenster("F8", "Aufträge");
    }

    /// <summary>
    /// Looks through the board, own and accepted lists of that player's view, in that order; First
    /// throws when the id is in none of them.
    /// </summary>
    private JToken Auftrag(string spieler, string id) =>
        new[] { "brett", "meine", "angenommen" }.SelectMany(l => w.Als(spieler, HttpMethod.Get, "/api/auftraege")[l]).First(a => (string)a["id"] == id);

    [Fact]
    public void J33_FremdenAuftragAnnehmenFertigMeldenUndLohnBekommen()
    {
        // ben posts the order at price 333 and marks both returned exchanges, the car one and the
        // money one, as handed over. The money check at the end expects exactly that 333 to reach
        // this player after ben accepts the work.
        var neu = w.Als("ben", HttpMethod.Post, "/api/auftraege",
            new JObject { ["auto"] = FremdesAuto("car_kombi", "BEN 33"), ["preis"] = 333, ["aufgaben"] = new JArray("bremsen") }.ToString());
        string id = (string)neu["id"];
        w.Als("ben", HttpMethod.Post, "/api/tausch/" + (string)neu["auto_tausch"] + "/abgegeben");
        w.Als("ben", HttpMethod.Post, "/api/tausch/" + (string)neu["geld_tausch"] + "/abgegeben");

        w.Fenster("F8", "Aufträge");
        w.Bis("Brett (", 3, "klick Reparatur (");
        w.Bis("333 CR", 8, "klick Brett (");
        w.Bis("Annehmen - 333 CR Lohn", 3, "klick 333 CR");
        w.Start.Befehl("klick Annehmen - 333 CR Lohn");
        w.Bis("Ja, annehmen", 3);
        w.Start.Befehl("klick Ja, annehmen");
        // Polls up to 50 times at 0.2 s, about 10 s, for the accepted car to reach the garage.
        for (int i = 0; i < 50 && !ImParkhaus("BEN 33"); i++) w.Start.Warten(0.2);
        Assert.True(ImParkhaus("BEN 33"), "Das Auftragsauto kam nicht ins Parkhaus.");
        Assert.Equal("in_arbeit", (string)Auftrag("anna", id)["status"]);

        w.Bis("In Arbeit (1)", 8);
        w.Start.Befehl("klick In Arbeit (");
        w.Bis("Fertig melden", 5, "klick in Arbeit");
        w.Start.Befehl("klick Fertig melden");
        string bild = w.Bis("geht an ben zurück", 8, "klick Ja, fertig");
        Assert.Contains("Fertig: Kombi 1.6 geht an ben zurück", bild);
        Assert.False(ImParkhaus("BEN 33"), "Das fertige Auto blieb im Parkhaus.");
        Assert.Equal("zur_abnahme", (string)Auftrag("ben", id)["status"]);

        // vorher is taken before ben accepts the work. The loop below ends as soon as the money
        // changes by any amount, up to 12 s, and the equality then checks that the change was
        // exactly 333.
        int vorher = GlobalData.PlayerMoney;
        w.Als("ben", HttpMethod.Post, "/api/auftraege/" + id + "/abnehmen");
        Abgleich();
        for (int i = 0; i < 60 && GlobalData.PlayerMoney == vorher; i++) w.Start.Warten(0.2);
        Assert.Equal(vorher + 333, GlobalData.PlayerMoney);
    }

    [Fact]
    public void J33_SteckendesAuftragsautoOhneAutoAufgeben()
    {
        // No price is given here; only the car exchange is marked as handed over.
        var neu = w.Als("ben", HttpMethod.Post, "/api/auftraege", new JObject { ["auto"] = FremdesAuto("car_kombi", "BEN 34"), ["aufgaben"] = new JArray("bremsen") }.ToString());
        string id = (string)neu["id"];
        w.Als("ben", HttpMethod.Post, "/api/tausch/" + (string)neu["auto_tausch"] + "/abgegeben");
        // Das Parkhaus ist voll: das Auto steckt beim Server, aufgeben geht ohne Auto.
        var park = Parkhaus();
        // Every free spot is filled with a coupe plated VOLL plus its index, so the accepted car
        // cannot be placed. frei keeps those indices, so the finally block empties exactly those
        // spots again.
        var frei = Enumerable.Range(0, park.Length).Where(i => string.IsNullOrEmpty(park[i]?.carToLoad)).ToList();
        frei.ForEach(i => Parken("car_coupe", "VOLL " + i));
        try
        {
            w.Als("anna", HttpMethod.Post, "/api/auftraege/" + id + "/annehmen");
            Abgleich();
            w.Bis("In Arbeit (1)", 8, "klick Reparatur (");
            Assert.Contains("Kein freier Platz im Parkhaus.", w.Bis("Kein freier Platz", 5, "klick In Arbeit (", "klick in Arbeit"));
            Klick("Aufgeben", "Ja, aufgeben", 2);
            Assert.Contains("Auftrag Kombi 1.6 aufgegeben - das Auto geht an ben zurück.", w.Bis("aufgegeben - das Auto", 8, "klick Ja, aufgeben"));
            Assert.Equal("aufgegeben", (string)Auftrag("ben", id)["status"]);
            Assert.Contains(w.Als("ben", HttpMethod.Get, "/api/zustellungen"), t => (string)t["auftrag_id"] == id && (string)t["art"] == "car");
        }
        finally { frei.ForEach(i => park[i] = new NewCarData()); }
        // Runs after the spots are free again, so the sync happens with room in the garage, and
        // the check shows that the given-up car still did not arrive.
        Abgleich();
        Assert.False(ImParkhaus("BEN 34"));
    }

    // Einen Auftrag fuer ein eigenes Coupe im Parkhaus erteilen, bis zur Wahl der Aufgaben.
    private void Erteilen(string kennzeichen)
    {
        // The spot index from Parken is reused as the text of the Parkhaus N button in the car
        // choice.
        int platz = Parken("car_coupe", kennzeichen);
        w.Fenster("F8", "Aufträge");
        w.Bis("Erteilen", 3, "klick Reparatur (");
        w.Bis("Welches Auto?", 5, "klick Erteilen");
        w.Bis("Was soll gemacht werden?", 5, "klick Parkhaus " + platz);
    }

    [Fact]
    public void J33_AuftragErteilenUndZurueckziehen()
    {
        Erteilen("ANNA 33");
        w.Start.Befehl("klick Abgas");
        // One click on +100 sets the pay to the 100 CR that the button text, the money check and
        // the board entry below all expect.
        w.Start.Befehl("klick +100");
        w.Bis("Ja", 3, "klick Auftrag erteilen - 100 CR Lohn");
        // vorher is read before the confirming click, so the 100 CR must leave the account with
        // the confirmation.
        int vorher = GlobalData.PlayerMoney;
        string bild = w.Bis("steht auf dem Brett", 8, "klick Ja");
        Assert.Contains("Coupe 3.0 steht auf dem Brett - 100 CR Lohn.", bild);
        Assert.False(ImParkhaus("ANNA 33"));
        Assert.Equal(vorher - 100, GlobalData.PlayerMoney);
        var brett = w.Als("ben", HttpMethod.Get, "/api/auftraege")["brett"];
        var a = brett.Single(x => (string)x["auto"]["kennzeichen"] == "ANNA 33");
        Assert.Equal(100, (int)a["preis"]);
        Assert.Equal("abgas", (string)a["aufgaben"][0]);

        w.Bis("Meine (", 5, "klick Reparatur (");
        w.Bis("Zurückziehen", 5, "klick Meine (", "klick auf dem Brett");
        w.Start.Befehl("klick Zurückziehen");
        w.Start.Befehl("klick Ja, zurückziehen");
        // Waits up to 12 s until both the car is back and the money equals vorher again.
        for (int i = 0; i < 60 && !(ImParkhaus("ANNA 33") && GlobalData.PlayerMoney == vorher); i++) w.Start.Warten(0.2);
        Assert.True(ImParkhaus("ANNA 33"), "Das zurückgezogene Auto kam nicht zurück.");
        Assert.Equal(vorher, GlobalData.PlayerMoney);
        Assert.DoesNotContain(w.Als("ben", HttpMethod.Get, "/api/auftraege")["brett"], x => (string)x["id"] == (string)a["id"]);
    }

    [Fact]
    public void J34_BauauftragAnnehmenPruefenAbliefern()
    {
        // The kombi is bought fresh so that its plate is known, and Allein moves any other kombi
        // out of the workshop while the delivery runs.
        string kz = SchrottKombiHolen();
        Allein("car_kombi", kz, () => BauauftragAbliefern(kz));
    }

    // Ein Kombi vom Schrottplatz an einen freien Werkstattplatz: gibt sein Kennzeichen.
    private string SchrottKombiHolen()
    {
        // The highest-index garage entry whose plate starts with "SY " is taken as the car just
        // bought. holen then gets its garage index, and later code finds the car's workshop place
        // by plate through Stellplatz.
        w.Start.Befehl("szene Junkyard");
        w.Start.Befehl("autokauf car_kombi");
        w.Start.Befehl("szene garage");
        string kz = Parkhaus().Last(d => d?.LicensePlatesData?.FactoryLicensePlateNumber?.StartsWith("SY ") == true).LicensePlatesData.FactoryLicensePlateNumber;
        w.Start.Befehl("holen " + Array.FindIndex(Parkhaus().ToArray(), d => d?.LicensePlatesData?.FactoryLicensePlateNumber == kz));
        return kz;
    }

    private void BauauftragAbliefern(string kz)
    {
        w.Fenster("F8", "Aufträge");
        string b0 = w.Bis("Kombi fuer die Familie", 5, "klick Bau (", "klick Brett (");
        Assert.True(b0.Contains("Kombi fuer die Familie"), b0);
        b0 = Klick("Annehmen", "Meine (1/2)");
        Assert.True(b0.Contains("Meine (1/2)"), b0);
        string bild = w.Bis("Prüfen", 5, "klick Meine (1/2)");
        // PlatzName's text gets Hebebuehne replaced by the umlaut spelling, which is the form the
        // car list draws.
        AutoWaehlen(Spiel.PlatzName(Stellplatz(kz)).Replace("Hebebuehne", "Hebebühne") + ": Kombi 1.6");
        bild = Klick("Prüfen", "alle Wünsche erfüllt");
        Assert.True(bild.Contains("✓ Mechanik mind. 10 % (ist 100 %)"), bild);
        int vorher = GlobalData.PlayerMoney;
        // vorher is taken before Abliefern, so the wait loop below ends once the pay arrives, up
        // to 10 s.
        bild = w.Bis("abgeliefert - Lohn", 10, "klick Abliefern");
        for (int i = 0; i < 50 && GlobalData.PlayerMoney == vorher; i++) w.Start.Warten(0.2);
        // Lohn = Verkaufswert (8000 x 100 %) x Praemie 1.2
        Assert.Equal(vorher + 9600, GlobalData.PlayerMoney);
        Assert.False(Spiel.WerkstattAutos().Any(t => t.Kennzeichen == kz), "Das abgelieferte Auto steht noch in der Werkstatt.");
        var meine = w.Als("anna", HttpMethod.Get, "/api/bauauftraege")["meine"];
        Assert.Contains(meine, b => (string)b["status"] == "abgeliefert" && (int)b["lohn"] == 9600);
    }

    [Fact]
    public void J36_FallAnnehmenImSpielLoesenUndLohnBekommen()
    {
        // og is fetched before the window flow, so the loop below can read its Jobs after each
        // sync.
        var og = UnityEngine.Object.FindObjectOfType<OrderGenerator>();
        w.Fenster("F8", "Aufträge");
        w.Bis("500 CR", 5, "klick Fälle (");
        w.Bis("[Annehmen]", 3, "klick 500 CR");
        w.Start.Befehl("klick Annehmen");
        string bild = w.Bis("Angenommen: Kombi 1.6", 8, "klick Ja, annehmen");
        Assert.Contains("Antwort bis spätestens Feierabend", bild);
        var fall = w.Als("anna", HttpMethod.Get, "/api/faelle")["angenommen"].First(f => (string)f["status"] == "in_arbeit");
        Assert.Equal("suspension/klocki_1", (string)w.Als("anna", HttpMethod.Get, "/api/faelle/" + (string)fall["id"] + "/daten")["teile"][0]);

        Job job = null;
        // Runs up to three rounds of sync and a 1 s wait, until the game's job list holds a job
        // that Autodoktor.IstFall accepts; otherwise job stays null and the assertion fails.
        for (int i = 0; i < 3 && job == null; i++) { Abgleich(); w.Start.Warten(1); job = og.Jobs.FirstOrDefault(Autodoktor.IstFall); }
        Assert.NotNull(job);
        Assert.Equal("car_kombi", job.carFile);
        // Im Spiel annehmen: das Auto kommt an einen freien Platz; den Bremsbelag erneuern und abgeben.
        w.Start.Befehl("auftrag " + job.id);
        // carLoaderID of the taken job names the workshop place the car went to, and the brake pad
        // there must start at Autodoktor.Defekt.
        int platz = job.carLoaderID;
        var teil = CarLoaderPlaces.Get().carLoaders[platz].GetPartScriptCache().First(p => p.id == "klocki_1");
        Assert.Equal(Autodoktor.Defekt, teil.Condition);
        w.Start.Befehl("erneuern " + platz);
        w.Start.Befehl("abgeben " + platz);
        // vorher is read after the repair and the hand-in but before the syncs, so only the pay
        // that comes with the later syncs counts.
        int vorher = GlobalData.PlayerMoney;
        Abgleich();
        bild = w.Bis("Fall gelöst", 8);
        Assert.Contains("Fall gelöst: Kombi 1.6! Der Lohn von 500 CR kommt gleich.", bild);
        Abgleich();
        for (int i = 0; i < 50 && GlobalData.PlayerMoney == vorher; i++) w.Start.Warten(0.2);
        Assert.Equal(vorher + 500, GlobalData.PlayerMoney);
    }

    [Fact]
    public void J40_PoolAutoNehmenZurueckgebenUndFehlteilAbrechnen()
    {
        // The pool car carries a klocki_1 part, and a spare klocki_1 is bought so the inventory
        // has one to give up on return; belaege is the count before the return.
        var neu = w.Als("ben", HttpMethod.Post, "/api/pool", new JObject { ["auto"] = FremdesAuto("car_kombi", "POOL 40", "klocki_1") }.ToString());
        w.Als("ben", HttpMethod.Post, "/api/tausch/" + (string)neu["auto_tausch"] + "/abgegeben");
        var inv = UnityEngine.Object.FindObjectOfType<Inventory>();
        w.Start.Befehl("einkaufen klocki_1");
        int belaege = inv.GetItems().Count(i => i.ID == "klocki_1");

        w.Fenster("F8", "Aufträge");
        w.Bis("Pool (", 5, "klick Rennen");
        w.Bis("von ben - frei", 5, "klick Pool (");
        Klick("Nehmen", "Ja, nehmen", 2);
        w.Start.Befehl("klick Ja, nehmen");
        // Runs up to five rounds of sync, each waiting for the confirmation text, until the car is
        // in the garage; the failure message is the screen.
        for (int i = 0; i < 5 && !ImParkhaus("POOL 40"); i++) { Abgleich(); w.Bis("du fährst damit", 3, "klick Rennen", "klick Pool"); }
        Assert.True(ImParkhaus("POOL 40"), Steuerung.Bildschirm());
        Assert.Equal("anna", (string)w.Als("ben", HttpMethod.Get, "/api/pool")["autos"].Single(p => (string)p["id"] == (string)neu["id"])["fahrer"]);

        // Den Bremsbelag am Pool-Auto ausgebaut: bei der Rueckgabe kommt einer aus dem Inventar.
        Parkhaus().First(d => d?.LicensePlatesData?.FactoryLicensePlateNumber == "POOL 40").PartData[0].Unmounted = true;
        w.Bis("Zurückgeben", 5);
        Klick("Zurückgeben", "Ja, zurückgeben", 2);
        string bild = w.Bis("ist wieder im Pool", 8, "klick Ja, zurückgeben");
        Assert.Contains("Zurueckgegeben: Kombi 1.6 ist wieder im Pool. 1 Teile ersetzt.", bild);
        Assert.False(ImParkhaus("POOL 40"));
        // The inventory must hold one klocki_1 fewer, because the part marked unmounted was
        // replaced from it.
        Assert.Equal(belaege - 1, inv.GetItems().Count(i => i.ID == "klocki_1"));
        Assert.Equal("frei", (string)w.Als("ben", HttpMethod.Get, "/api/pool")["autos"].Single(p => (string)p["id"] == (string)neu["id"])["status"]);
    }

    /// <summary>
    /// Single throws unless exactly one race has that id.
    /// </summary>
    private JToken Rennen(string spieler, long id) =>
        w.Als(spieler, HttpMethod.Get, "/api/bau_rennen")["rennen"].Single(r => (long)r["id"] == id);

    private long RennenAnlegen(bool motor = false)
    {
        w.Fenster("F8", "Aufträge");
        w.Bis("Rennen (", 5, "klick Bau (");
        string art = w.Bis("Startgeld", 5, "klick Rennen (");
        // The kind button shows the kind now chosen. With motor false and [Motor ▸] showing, it
        // clicks Motor ▸ until Auto ▸ appears; with motor true and no [Motor ▸], it clicks Auto ▸
        // until Motor ▸ appears; otherwise there is no click.
        if (art.Contains("[Motor ▸]") != motor) Klick(motor ? "Auto ▸" : "Motor ▸", motor ? "Motor ▸" : "Auto ▸", 2);
        // Takes the highest race id before creating, or 0 when there is none. For example, ids 3
        // and 7 give 7, and after Anlegen only the new id 8 passes the filter, so exactly one new
        // id is required.
        long vorher = w.Als("anna", HttpMethod.Get, "/api/bau_rennen")["rennen"].Select(r => (long)r["id"]).DefaultIfEmpty(0).Max();
        string bild = Klick("Anlegen", "wartet auf den Start");
        var neu = w.Als("anna", HttpMethod.Get, "/api/bau_rennen")["rennen"].Select(r => (long)r["id"]).Where(i => i > vorher).ToList();
        Assert.True(neu.Count == 1, bild);
        // Eine noch offene Ansage eines frueheren Rennens wegklicken, sonst wartet die naechste.
        if (bild.Contains("[Verstanden]")) w.Start.Befehl("klick Verstanden");
        return neu[0];
    }

    [Fact]
    public void J35_BauRennenAnlegenBeitretenStartenAussteigenUndAbbrechen()
    {
        w.Fenster("F8", "Aufträge");
        w.Bis("Rennen (", 5, "klick Bau (");
        w.Bis("Startgeld", 5, "klick Rennen (");
        // Switching Vollständig from egal to ja sets a condition for the race created next; the
        // second race later switches it back.
        Klick("Vollständig: egal", "Vollständig: ja", 2);
        long id = RennenAnlegen();
        w.Als("ben", HttpMethod.Post, "/api/bau_rennen/" + id + "/beitreten");
        Abgleich();
        w.Bis("Rennen (", 5, "klick Bau (");
        w.Bis("Dabei: anna, ben", 5, "klick Rennen (");
        string bild = Klick("Starten", "Gesucht: car_kombi");
        Assert.Contains("Gesucht: car_kombi", bild);
        var r = Rennen("ben", id);
        Assert.Equal("laeuft", (string)r["status"]);
        Assert.Equal(2, r["teilnehmer"].Count());
        // hard: alles ausser F8 ist gesperrt; der Kommentator sagt den Start mit Stimme an.
        w.Start.Befehl("taste F8");
        // After F8 closes the window, pressing F6 must show the lock message naming this race's id
        // and hard mode.
        Assert.Contains("F6 ist im Bau-Rennen #" + id + " (hard) gesperrt", w.Bis("ist im Bau-Rennen", 3, "taste F6"));
        w.Fenster("F8", "Aufträge");
        // Waits up to 5 s for a clip on the AudioSource of the object named
        // CMS21_Kommentatorstimme, then requires a clip longer than 1 s; the game log is the
        // failure message.
        for (int i = 0; i < 25 && GameObject.Find("CMS21_Kommentatorstimme")?.GetComponent<AudioSource>()?.clip == null; i++) w.Start.Warten(0.2);
        Assert.True(GameObject.Find("CMS21_Kommentatorstimme")?.GetComponent<AudioSource>()?.clip?.length > 1, string.Join("\n", w.Start.Log()));

        // Aussteigen geht im laufenden Rennen ueber dessen Bauauftrag.
        w.Bis("Zurückgeben", 5, "klick Zum Auftrag");
        Klick("Zurückgeben", "Ja, zurück", 2);
        w.Start.Befehl("klick Ja, zurück");
        // Polls up to 5 s until only one participant is left.
        for (int i = 0; i < 25 && Rennen("ben", id)["teilnehmer"].Count() > 1; i++) w.Start.Warten(0.2);
        r = Rennen("ben", id);
        Assert.DoesNotContain(r["teilnehmer"], t => (string)t["name"] == "anna");
        Assert.Contains(r["teilnehmer"], t => (string)t["name"] == "ben");

        // ben liefert ab: ohne gemeldeten Fund und mit ausgebauten Teilen nicht; dann als Erster,
        // 50 % Bonus auf den Verkaufswert, das Rennen ist fertig.
        string bau = (string)r["teilnehmer"].Single(t => (string)t["name"] == "ben")["bauauftrag_id"];
        // teile_aus 2 makes the first delivery fail with the unmet-wishes detail. Once the find is
        // reported and teile_aus is set to 0, the same payload goes through, and wert 4000 with
        // the 50 % bonus gives the 6000 asserted below.
        var auto = new JObject { ["teil_id"] = "car_kombi", ["kennzeichen"] = "BEN 35", ["teile_aus"] = 2, ["zustand_mechanik"] = 1, ["zustand_karosserie"] = 1, ["wert"] = 4000, ["daten"] = "{}" };
        Assert.Equal("nicht alle Wuensche erfuellt", (string)w.Als("ben", HttpMethod.Post, "/api/bauauftraege/" + bau + "/abliefern", auto.ToString())["detail"]);
        w.Als("ben", HttpMethod.Post, "/api/bau_rennen/" + id + "/fund", "{\"kennzeichen\":\"BEN 35\",\"teil_id\":\"car_kombi\"}");
        auto["teile_aus"] = 0;
        var ab = w.Als("ben", HttpMethod.Post, "/api/bauauftraege/" + bau + "/abliefern", auto.ToString());
        w.Als("ben", HttpMethod.Post, "/api/tausch/" + (string)ab["tausch_id"] + "/abgegeben");
        Assert.Equal(6000, (int)w.Als("ben", HttpMethod.Get, "/api/bauauftraege")["meine"].Single(b => (string)b["id"] == bau)["lohn"]);
        Abgleich();
        w.Bis("Rennen (", 5, "klick Bau (");
        Assert.Contains("Sieger ben", w.Bis("Sieger ben", 5, "klick Rennen ("));

        // Ein zweites Rennen vor dem Start abbrechen.
        Klick("Vollständig: ja", "Vollständig: egal", 2);
        // Just before this, the setting is switched back to egal. The new race is cancelled before
        // it starts and polled up to 5 s for abgebrochen.
        long id2 = RennenAnlegen();
        Klick("Abbrechen", "Ja, abbrechen", 2);
        w.Start.Befehl("klick Ja, abbrechen");
        for (int i = 0; i < 25 && (string)Rennen("anna", id2)["status"] != "abgebrochen"; i++) w.Start.Warten(0.2);
        Assert.Equal("abgebrochen", (string)Rennen("anna", id2)["status"]);
    }

    [Fact]
    public void J35_BauRennenFundVomSchrottplatzEtappeUndHandicap()
    {
        Upgrade schrauben = null;
        // Goes through every points upgrade and keeps the last one with ID fast_mount; its
        // Unlocked array is compared during the handicap and after it.
        foreach (var u in UnityEngine.Object.FindObjectOfType<GameManager>().UpgradeSystem.UpgradesForPoints) if (u.ID == "fast_mount") schrauben = u;
        w.Fenster("F8", "Aufträge");
        w.Bis("Rennen (", 5, "klick Bau (");
        w.Bis("Startgeld", 5, "klick Rennen (");
        // Karosserie and Schrauben are switched on before creating, so the new race has a body
        // stage and the screw handicap, as the two screen checks after RennenAnlegen show.
        Klick("Karosserie", "✓ Karosserie", 2);
        Klick("Schrauben", "✗ Schrauben", 2);
        long id = RennenAnlegen();
        Assert.Contains("Etappe: Karosserie.", Steuerung.Bildschirm());
        Assert.Contains("Handicap (die ganze Rennzeit aus): Schrauben.", Steuerung.Bildschirm());
        Klick("Starten", "Gesucht: car_kombi");
        Assert.Contains("Etappen: Karosserie.", w.Bis("Etappen: Karosserie.", 5));
        w.Bis("Handicap aktiv", 5);
        Assert.Contains(w.Start.Log(), z => z.Contains("Handicap: aus: fast_mount (2)"));
        // During the race all three levels of fast_mount are locked; after stepping out, the first
        // two come back and the third stays false.
        Assert.Equal(new[] { false, false, false }, (bool[])schrauben.Unlocked);

        // Auf dem Schrottplatz einen Kombi kaufen: das Spiel stellt ihn ins Parkhaus.
        w.Start.Warten(1.5);
        w.Start.Befehl("szene Junkyard");
        // The junkyard kombis are listed before the purchase. The one whose carToLoad is empty
        // afterwards is the one bought, and its plate is read from that loader.
        var kombis = UnityEngine.Object.FindObjectsOfType(UnhollowerRuntimeLib.Il2CppType.Of<CarLoader>()).Select(o => o.TryCast<CarLoader>())
            .Where(c => c.carToLoad == "car_kombi" && c.transform.parent?.name == "Schrottplatz").ToList();
        w.Start.Befehl("autokauf car_kombi");
        string kz = kombis.First(c => string.IsNullOrEmpty(c.carToLoad)).LicensePlatesData.FactoryLicensePlateNumber;
        w.Start.Warten(0.5);
        w.Start.Befehl("szene garage");
        // platz stays -1 until the car is on a workshop place, so the finally block parks it only
        // if it got that far; the garage entries with the plate are cleared in every case.
        int platz = -1;
        try
        {
            // Waits up to 10 s for the server to list the plate as a find of this race.
            for (int i = 0; i < 50 && !Rennen("anna", id)["kennzeichen"].Any(k => (string)k == kz); i++) w.Start.Warten(0.2);
            Assert.Contains(Rennen("anna", id)["kennzeichen"], k => (string)k == kz);
            Assert.Contains(w.Start.Log(), z => z.Contains("Haushaltsbuch: Kombi 1.6 fuer 1200 CR gekauft (draussen)."));

            // Den Fund aus dem Parkhaus an einen Werkstattplatz holen, die Karosserie ganz ab: die Etappe geht an den Server.
            Abgleich();
            w.Start.Befehl("holen " + Array.FindIndex(Parkhaus().ToArray(), d => d?.LicensePlatesData?.FactoryLicensePlateNumber == kz));
            platz = Array.FindIndex(CarLoaderPlaces.Get().carLoaders.ToArray(), c => c != null && c.carToLoad == "car_kombi" && c.LicensePlatesData?.FactoryLicensePlateNumber == kz);
            w.Start.Befehl("abnehmen " + platz);
            // Polls up to 12 s for the server to record the body stage, then requires the plate
            // among those that reached it; a missing stage is compared against an empty array and
            // fails.
            for (int i = 0; i < 60 && Rennen("anna", id)["etappen"]["karosserie"] == null; i++) w.Start.Warten(0.2);
            Assert.Contains(Rennen("anna", id)["etappen"]["karosserie"]?["kennzeichen"] ?? new JArray(), k => (string)k == kz);
        }
        finally
        {
            if (platz >= 0) w.Start.Befehl("parken " + platz);
            var park = Parkhaus();
            for (int i = 0; i < park.Length; i++) if (park[i]?.LicensePlatesData?.FactoryLicensePlateNumber == kz) park[i] = new NewCarData();
        }

        // Ausgestiegen: die Kompetenzen sind wieder da.
        w.Bis("Zurückgeben", 5, "klick Zum Auftrag");
        Klick("Zurückgeben", "Ja, zurück", 2);
        w.Bis("Handicap aufgehoben", 10, "klick Ja, zurück");
        Assert.Equal(new[] { true, true, false }, (bool[])schrauben.Unlocked);
        w.Fenster("F8", "Aufträge");
        w.Bis("Rennen (", 5, "klick Bau (");
        w.Bis("✓ Karosserie", 5, "klick Rennen (");
        // Clicking ✓ Karosserie removes the stage, and clicking ✗ Schrauben must drop the
        // handicap, so no ✗ Schrauben may stay on screen.
        w.Start.Befehl("klick ✓ Karosserie");
        Assert.DoesNotContain("✗ Schrauben", w.Bis("Schrauben", 3, "klick ✗ Schrauben"));
    }

    [Fact]
    public void J35_BauRennenEtappenBremsenUndInnenraumAmFundImRennen()
    {
        // Ein Rennen mit den Etappen Bremsen und Innenraum; der Kombi vom Schrottplatz zaehlt, wenn der Mod den Fund meldet.
        w.Fenster("F8", "Aufträge");
        w.Bis("Rennen (", 5, "klick Bau (");
        w.Bis("Startgeld", 5, "klick Rennen (");
        Klick("Bremsen", "✓ Bremsen", 2);
        Klick("Innenraum", "✓ Innenraum", 2);
        long id = RennenAnlegen();
        Klick("Starten", "Gesucht: car_kombi");
        w.Start.Warten(1.5);
        string kz = SchrottKombiHolen();
        // platz is read right after the car is fetched and is used by the commands below and by
        // the finally block.
        int platz = Stellplatz(kz);
        try
        {
            // This is the log line expected when the find is reported; it is polled for up to 12
            // s.
            string fund = "Bau-Rennen #" + id + ": Fund car_kombi " + kz + " gemeldet";
            for (int i = 0; i < 60 && !w.Start.Log().Any(z => z.Contains(fund)); i++) w.Start.Warten(0.2);
            Assert.Contains(Rennen("anna", id)["kennzeichen"], k => (string)k == kz);
            Abgleich();
            // Im Rennen ist F4 gesperrt: Innenraum und Bremsen von Hand ab. Der Mod meldet die Etappen, der Server fuehrt sie.
            w.Start.Befehl("abnehmen " + platz);
            w.Start.Befehl("abbauen " + platz);
            for (int i = 0; i < 60 && Rennen("anna", id)["etappen"]["bremsen"] == null; i++) w.Start.Warten(0.2);
            Assert.Contains(Rennen("anna", id)["etappen"]["bremsen"]?["kennzeichen"] ?? new JArray(), k => (string)k == kz);
            for (int i = 0; i < 60 && Rennen("anna", id)["etappen"]["innenraum"] == null; i++) w.Start.Warten(0.2);
            Assert.Contains(Rennen("anna", id)["etappen"]["innenraum"]?["kennzeichen"] ?? new JArray(), k => (string)k == kz);
            Assert.Contains(w.Start.Log(), z => z.Contains("Bau-Rennen #" + id + ": Etappe bremsen an " + kz + " erreicht"));
            w.Bis("Zurückgeben", 5, "klick Zum Auftrag");
            Klick("Zurückgeben", "Ja, zurück", 2);
            w.Start.Befehl("klick Ja, zurück");
            // Waits up to 5 s until anna is no longer listed; the two clicks after it switch both
            // stages off, so the plain stage buttons show again.
            for (int i = 0; i < 25 && Rennen("anna", id)["teilnehmer"].Any(t => (string)t["name"] == "anna"); i++) w.Start.Warten(0.2);
            w.Fenster("F8", "Aufträge");
            w.Bis("Rennen (", 5, "klick Bau (");
            w.Bis("✓ Bremsen", 5, "klick Rennen (");
            w.Bis("[Bremsen]", 3, "klick ✓ Bremsen");
            w.Bis("[Innenraum]", 3, "klick ✓ Innenraum");
        }
        finally
        {
            w.Start.Befehl("parken " + platz);
            var park = Parkhaus();
            for (int i = 0; i < park.Length; i++) if (park[i]?.LicensePlatesData?.FactoryLicensePlateNumber == kz) park[i] = new NewCarData();
        }
    }

    [Fact]
    public void Regel_WeggezogenerAuftragZeigtServer409UndBringtKeinAuto()
    {
        var neu = w.Als("ben", HttpMethod.Post, "/api/auftraege",
            new JObject { ["auto"] = FremdesAuto("car_kombi", "BEN 409"), ["preis"] = 409, ["aufgaben"] = new JArray("motor") }.ToString());
        w.Als("ben", HttpMethod.Post, "/api/tausch/" + (string)neu["auto_tausch"] + "/abgegeben");
        w.Als("ben", HttpMethod.Post, "/api/tausch/" + (string)neu["geld_tausch"] + "/abgegeben");
        w.Fenster("F8", "Aufträge");
        w.Bis("Brett (", 3, "klick Reparatur (");
        w.Bis("409 CR", 8, "klick Brett (");
        w.Bis("Annehmen - 409 CR Lohn", 3, "klick 409 CR");
        Klick("Annehmen - 409 CR Lohn", "Ja, annehmen", 2);
        // The accept was clicked but not confirmed, and ben withdraws the order now, so the
        // confirmation meets a withdrawn order and must show the server's 409 text.
        var weg = w.Als("ben", HttpMethod.Post, "/api/auftraege/" + (string)neu["id"] + "/zurueckziehen");
        Assert.Equal("zurueckgezogen", (string)weg["status"]);
        string bild = w.Bis("Server sagt", 8, "klick Ja, annehmen");
        Assert.Contains("Server sagt 409 - 'annehmen' geht bei auftrag " + (string)neu["id"] + " ('zurueckgezogen') nicht", bild);
        // The 1 s wait gives any car sent by mistake time to arrive before the garage check.
        w.Start.Warten(1);
        Assert.False(ImParkhaus("BEN 409"));
        // Unbekannte Vorgaenge: 404 mit Grund; zweimal zurueckziehen geht nicht.
        Assert.Equal("Vorgang 999999 unbekannt", (string)w.Als("anna", HttpMethod.Post, "/api/auftraege/999999/annehmen")["detail"]);
        // A second withdrawal of the same order must be refused, with the order's status named in
        // the detail.
        Assert.Contains("('zurueckgezogen') nicht", (string)w.Als("ben", HttpMethod.Post, "/api/auftraege/" + (string)neu["id"] + "/zurueckziehen")["detail"]);
    }

    [Fact]
    public void Regel_SchonGenommenesPoolAutoZeigtServer409()
    {
        var neu = w.Als("ben", HttpMethod.Post, "/api/pool", new JObject { ["auto"] = FremdesAuto("car_kombi", "POOL 409") }.ToString());
        w.Als("ben", HttpMethod.Post, "/api/tausch/" + (string)neu["auto_tausch"] + "/abgegeben");
        w.Fenster("F8", "Aufträge");
        Abgleich();
        w.Bis("Pool (", 5, "klick Rennen");
        string bild = w.Bis("[Nehmen]", 5, "klick Pool (");
        // Counts the [Nehmen] buttons on screen, so Nehmen#n in the TEXT#N form picks the last of
        // them; for example, three buttons split the text into four pieces and give n = 3.
        int n = bild.Split("[Nehmen]").Length - 1;
        Klick("Nehmen#" + n, "Ja, nehmen", 2);
        // carl takes the car between anna's click and her confirmation, so the confirmation meets
        // a car that is already unterwegs.
        w.Als("carl", HttpMethod.Post, "/api/pool/" + (string)neu["id"] + "/nehmen");
        bild = w.Bis("Server sagt", 8, "klick Ja, nehmen");
        Assert.Contains("Server sagt 409 - 'nehmen' geht bei pool " + (string)neu["id"] + " ('unterwegs') nicht", bild);
        var p = w.Als("ben", HttpMethod.Get, "/api/pool")["autos"].Single(x => (string)x["id"] == (string)neu["id"]);
        Assert.Equal("carl", (string)p["fahrer"]);
        // Der Besitzer nimmt sein eigenes Auto nicht; zurueckgeben darf nur der Fahrer.
        Assert.Contains("nicht", (string)w.Als("ben", HttpMethod.Post, "/api/pool/" + (string)neu["id"] + "/zurueckgeben")["detail"]);
    }

    [Fact]
    public void Regel_UnerfuellterBauwunschSperrtAbliefernUndZurueckgebenGehtAufsBrett()
    {
        // Das Coupe der Werkstatt, seine Haube bei 50 %.
        Allein("car_coupe", "WS-C 202", () =>
        {
            w.Fenster("F8", "Aufträge");
            w.Bis("Rennen (", 5, "klick Bau (");
            w.Bis("Coupe wie neu", 5, "klick Brett (");
            // Annehmen#2 picks the second Annehmen button in the TEXT#N form.
            Klick("Annehmen#2", "Meine (1/2)");
            string bild = w.Bis("Prüfen", 5, "klick Meine (1/2)");
            AutoWaehlen(Spiel.PlatzName(Stellplatz("WS-C 202")) + ": Coupe 3.0");
            // The coupe's body is at 50 %, below the 99 % the order needs, so the check lists that
            // wish as unmet, delivery is refused and the car stays in the workshop.
            bild = Klick("Prüfen", "✗ Karosserie mind. 99 % (ist 50 %)");
            Assert.True(bild.Contains("✗ Karosserie mind. 99 % (ist 50 %)"), bild);
            bild = w.Bis("Erst \"Prüfen\"", 3, "klick Abliefern");
            Assert.Contains("Erst \"Prüfen\" - abliefern geht, wenn alle Wünsche erfüllt sind.", bild);
            Assert.True(Spiel.WerkstattAutos().Any(t => t.Kennzeichen == "WS-C 202"));
            Klick("Zurückgeben", "Ja, zurück", 2);
            w.Start.Befehl("klick Ja, zurück");
            // Waits up to 5 s for the returned order to show on the board again.
            for (int i = 0; i < 25 && !w.Als("anna", HttpMethod.Get, "/api/bauauftraege")["brett"].Any(b => (string)b["titel"] == "Coupe wie neu"); i++) w.Start.Warten(0.2);
            Assert.Contains(w.Als("anna", HttpMethod.Get, "/api/bauauftraege")["brett"], b => (string)b["titel"] == "Coupe wie neu");
        });
    }

    [Fact]
    public void J35_MotorRennenPruefenUndAbliefern()
    {
        // The state's engine_i4_16 on the workshop's engine stand (two of five parts on, Motorbau counts them): its parts,
        // and the inventory that takes them off, go back as they were afterwards.
        var teile = UnityEngine.Object.FindObjectOfType<EngineStandLogic>().engineGameObject.GetComponentsInChildren<PartScript>(true).Select(p => (p, p.Condition, p.IsUnmounted)).ToList();
        var inventar = UnityEngine.Object.FindObjectOfType<Inventory>().GetItems().ToList();
        try
        {
            long id = RennenAnlegen(motor: true);
            Klick("Starten", "Motor: Vierzylinder 1.6");
            Assert.Equal("engine_i4_16", (string)Rennen("anna", id)["modell"]);
            string auftrag = (string)Rennen("anna", id)["bauauftrag_id"];
            // Geprueft reads the stored check for this build order from Tausch.BauPruefungen;
            // Pruefen clicks Prüfen up to five times, 1.5 s apart, until that check has the wanted
            // result.
            bool Geprueft(bool erfuellt) => Tausch.BauPruefungen.TryGetValue(auftrag, out var p) && p.Erfuellt == erfuellt;
            void Pruefen(bool erfuellt) { for (int i = 0; i < 5 && !Geprueft(erfuellt); i++) { w.Start.Befehl("klick Prüfen"); w.Start.Warten(1.5); } }
            // Nach dem Start noch nie leer gesehen: die Bedingung fehlt.
            Pruefen(false);
            Assert.False(Tausch.BauPruefungen[auftrag].Wuensche.Single(x => x.Art == "leer").Erfuellt, Steuerung.Bildschirm());
            // Alles ab vom Block: der Mod meldet den leeren Staender; dann komplett und neu aufbauen.
            w.Start.Befehl("abbauen motor");
            var log = w.Start.Log();
            // log gathers every w.Start.Log() result read while waiting, for up to 75 rounds of
            // 0.2 s, until the empty-stand report shows.
            for (int i = 0; i < 75 && !log.Any(z => z.Contains("engine_i4_16 leer auf dem Staender gemeldet")); i++) { w.Start.Warten(0.2); log.AddRange(w.Start.Log()); }
            Assert.Contains(log, z => z.Contains("engine_i4_16 leer auf dem Staender gemeldet"));
            w.Start.Befehl("erneuern motor");
            Pruefen(true);
            Assert.True(Geprueft(true), Steuerung.Bildschirm());
            // Clicks Abliefern up to five times, 1.5 s apart, while the race still runs.
            for (int i = 0; i < 5 && (string)Rennen("anna", id)["status"] == "laeuft"; i++) { w.Start.Befehl("klick Abliefern"); w.Start.Warten(1.5); }
            var r = Rennen("anna", id);
            Assert.Equal("fertig", (string)r["status"]);
            Assert.Equal("anna", (string)r["sieger"]);
            Assert.Contains("Dein Vierzylinder 1.6 war als Erster fertig", w.Bis("war als Erster fertig", 10));
            // Der Lohn: 50 % des gemeldeten Neupreises und die Startgelder.
            var t = r["teilnehmer"].Single();
            // The price is halved by integer division; for example, preis 5001 and startgeld 100
            // give 2500 + 100 = 2600.
            Assert.True((long)t["stand"]["preis"] > 0 && (long)t["lohn"] == (long)t["stand"]["preis"] / 2 + (long)r["startgeld"], t.ToString());
        }
        finally
        {
            // Restores the saved condition and unmounted flag on each part, deletes every
            // inventory item that is not in the saved list, and switches the race kind back when
            // the window still shows Motor ▸.
            foreach (var (p, zustand, ab) in teile) (p.Condition, p.IsUnmounted) = (zustand, ab);
            var inv = UnityEngine.Object.FindObjectOfType<Inventory>();
            foreach (var i in inv.GetItems().ToList().Except(inventar)) inv.Delete(i);
            if (Steuerung.Bildschirm().Contains("Motor ▸")) w.Start.Befehl("klick Motor ▸");
        }
    }

    [Fact]
    public void J33_EigenerAuftragReklamierenUndAbnehmen()
    {
        Erteilen("ANNA 77");
        w.Start.Befehl("klick Bremsen");
        // With no pay set, the order goes out under the ohne Lohn button, and ben takes it through
        // the API right away.
        w.Bis("Ja", 3, "klick Auftrag erteilen - ohne Lohn");
        w.Bis("steht auf dem Brett", 8, "klick Ja");
        string id = (string)w.Als("ben", HttpMethod.Get, "/api/auftraege")["brett"].Single(x => (string)x["auto"]["kennzeichen"] == "ANNA 77")["id"];
        w.Als("ben", HttpMethod.Post, "/api/auftraege/" + id + "/annehmen");
        void BenSchicktZurueck()
        {
            // ben's finish call carries a freshly serialised coupe with the same plate, ANNA 77,
            // and marking its step exchange as handed over sends it. Up to five syncs with 1 s
            // waits let it arrive.
            var a = w.Als("ben", HttpMethod.Post, "/api/auftraege/" + id + "/fertig", new JObject { ["auto"] = FremdesAuto("car_coupe", "ANNA 77") }.ToString());
            w.Als("ben", HttpMethod.Post, "/api/tausch/" + (string)a["schritt_tausch"] + "/abgegeben");
            for (int i = 0; i < 5 && !ImParkhaus("ANNA 77"); i++) { Abgleich(); w.Start.Warten(1); }
            Assert.True(ImParkhaus("ANNA 77"), "Das fertige Auto kam nicht zurück.");
        }
        BenSchicktZurueck();

        w.Bis("Meine (", 5, "klick Reparatur (");
        w.Bis("Reklamieren", 5, "klick Meine (", "klick zur Abnahme");
        w.Start.Befehl("klick Reklamieren");
        w.Bis("Was ist nicht erledigt?", 3);
        w.Start.Befehl("klick Bremsen");
        w.Start.Befehl("klick Zurückschicken");
        // Waits up to 8 s for the complaint to set the order back to in_arbeit; the failure
        // message carries the order and the screen.
        for (int i = 0; i < 40 && (string)Auftrag("anna", id)["status"] != "in_arbeit"; i++) w.Start.Warten(0.2);
        var auftrag = Auftrag("anna", id);
        Assert.True((string)auftrag["status"] == "in_arbeit", auftrag.ToString() + Steuerung.Bildschirm());
        Assert.Equal(1, (int)auftrag["reklamationen"]);
        Assert.False(ImParkhaus("ANNA 77"), "Das reklamierte Auto blieb hier.");

        // A second return after the complaint is followed by acceptance, and the car must end in
        // the garage with status abgenommen.
        BenSchicktZurueck();
        w.Bis("Abnehmen", 5, "klick Reparatur (", "klick Meine (", "klick zur Abnahme");
        Klick("Abnehmen", "Ja, abnehmen", 2);
        w.Start.Befehl("klick Ja, abnehmen");
        for (int i = 0; i < 25 && (string)Auftrag("anna", id)["status"] != "abgenommen"; i++) w.Start.Warten(0.2);
        Assert.Equal("abgenommen", (string)Auftrag("anna", id)["status"]);
        Assert.True(ImParkhaus("ANNA 77"));
    }
}
