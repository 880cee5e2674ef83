/*
 * Tests of the F5 shop, the F3 finance tabs and the scrap dealer, driven through the shared
 * Werkstatt fixture in one live game. Offers from other players are created directly through the
 * server API with Angebot; the game's own account then searches, buys or withdraws them through
 * the UI. Results are checked against GlobalData.PlayerMoney, the inventory and the server's JSON
 * for the accounts involved. Deliveries arrive later, so checks that depend on them poll with
 * Warte or Sichtbar, and failures report the screen and log from Spur. Money set by hand and the
 * search field are restored in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using CMS21_Multiplayer;
using MelonLoader;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

[Collection("Werkstatt")]
public class ShopFinanzTests
{
    private readonly Werkstatt w;
    public ShopFinanzTests(Werkstatt w) { this.w = w; }

    /// <summary>
    /// Looked up again on each access, so it always reflects the current inventory object.
    /// </summary>
    private static Inventory Inventar => UnityEngine.Object.FindObjectOfType<Inventory>();

    // Ein Teil, das ein anderer Spieler in den Shop stellt (mit den Daten, aus denen die Zustellung es baut).
    private string Angebot(string von, string teilId, string name, float zustand, int preis, string angaben = null)
    {
        // The item data are serialised from a new item with the given condition; the delivery
        // later builds the part from these data.
        string daten = Spiel.Serialisieren(new Item(teilId) { Condition = zustand, ConditionToShow = zustand });
        // The condition uses the invariant culture, so it is written as 0.61 and not 0,61 under a
        // German locale. angaben is raw JSON and is inserted only when given.
        string id = (string)w.Als(von, HttpMethod.Post, "/api/angebote", "{\"art\":\"item\",\"teil_id\":\"" + teilId + "\",\"name\":\"" + name
            + "\",\"zustand\":" + zustand.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",\"preis\":" + preis
            + ",\"save_version\":" + Spiel.SaveVersion + (angaben != null ? ",\"angaben\":" + angaben : "") + ",\"daten\":\"" + daten + "\"}")["id"];
        // Right after posting, the same player marks the offer as handed over.
        w.Als(von, HttpMethod.Post, "/api/tausch/" + id + "/abgegeben");
        return id;
    }

    // Frames, bis die Bedingung gilt (oder die Zeit um ist).
    private bool Warte(Func<bool> ok, double sekunden)
    {
        // Polls every 0.2 seconds until the condition holds or the deadline passes. The final ok()
        // runs once more, so a condition that turned true during the last wait still counts.
        var ende = DateTime.UtcNow.AddSeconds(sekunden);
        while (!ok() && DateTime.UtcNow < ende) w.Start.Warten(0.2);
        return ok();
    }

    // Bildschirm und Log fuer die Meldung eines Fehlschlags.
    private string Spur() => Steuerung.Bildschirm() + "\n--- Log ---\n" + string.Join("\n", w.Start.Log());

    /// <summary>
    /// Removes the apostrophe thousands separator, so "2'500" gives 2500.
    /// </summary>
    private static int Geld(string text) => int.Parse(text.Replace("'", ""));

    // Wartet, bis der Text zu sehen ist; ein neues Oeffnen des Fensters holt die Listen des Servers.
    private string Sichtbar(string text, string taste = "F5")
    {
        // First waits five seconds. Then, up to three times, it presses the key twice to close and
        // reopen the window and waits five seconds again, about 20 seconds in all. If the text
        // never shows, it fails with Spur's screen and log.
        string bild = w.Bis(text, 5);
        for (int i = 0; i < 3 && !bild.Contains(text); i++) bild = w.Bis(text, 5, "taste " + taste, "taste " + taste);
        Assert.True(bild.Contains(text), Spur());
        return bild;
    }

    private string Shop(string quelle, string warten = "Alle (")
    {
        // Opens F5, picks the source tab and waits for the filter label starting "Alle (", unless
        // another text is given, such as the scrap dealer's first offer.
        w.Fenster("F5", "Shop");
        return w.Bis(warten, 5, "klick " + quelle);
    }

    private string Finanzen(string reiter)
    {
        w.Fenster("F3", "Finanzen");
        w.Start.Befehl("klick " + reiter);
        // Each tab has its own text to wait for; any tab other than Börse and Geld, such as
        // "Invest (", waits for Filialen.
        return w.Bis(reiter == "Börse" ? "Verrechnungskonto" : reiter == "Geld" ? "Deine Konten" : "Filialen", 5);
    }

    // Sucht im F5-Suchfeld (leerer Text: das Feld leeren).
    private string Suchen(string text)
    {
        // When the field shows its clear button, it is emptied first so a new search never appends
        // to the old one.
        if (Steuerung.Bildschirm().Contains("}  [X]")) w.Start.Befehl("klick X");
        if (text.Length > 0) { w.Start.Befehl("fokus 0"); w.Start.Befehl("tippen " + text); }
        // With empty text the search is for "", which is found in any string, so clearing returns
        // at once.
        return w.Bis(text, 2);
    }

    [Fact]
    public void ShopQuelleUndFilterZeigenSpielShopsUndMitspieler()
    {
        // Another player's hood offer gives the Mitspieler tab something to show.
        Angebot("dora", "hood_1", "Motorhaube", 0.61f, 90);
        string bild = Shop("Spiel-Shops");
        // The chosen source is stored both in Konfig and in the mod's cfg file.
        Assert.Equal("spiel", Konfig.ShopQuelle);
        Assert.Contains("shopquelle=spiel", File.ReadAllText(Path.Combine(MelonUtils.UserDataDirectory, "CMS21_Multiplayer.cfg")));
        Assert.Contains("Bremsbelag  60 CR", bild);
        w.Start.Befehl("klick Shop: alle  v");
        // The filter entry shows two tyre items; choosing it leaves only tyres on screen.
        bild = w.Bis("Shop: Reifen", 3, "klick Reifen (2)");
        Assert.Contains("Reifen  ab 80 CR", bild);
        Assert.DoesNotContain("Bremsbelag", bild);
        w.Start.Befehl("klick Mitspieler");
        // The finally clears the search even on failure, so later tests do not start with a
        // filtered list.
        try
        {
            Suchen("dora");
            bild = Sichtbar("Motorhaube");
            Assert.DoesNotContain("Bremsbelag  60 CR", bild);
        }
        finally { Suchen(""); }
    }

    [Fact]
    public void MitspielerAngebotKaufenUndEigenesZurueckholen()
    {
        // A 7 CR offer at 77 %; the inventory count uses a 0.001 tolerance to find the bought
        // copy.
        Angebot("ben", "shock_1", "Stossdaempfer", 0.77f, 7);
        int geld = GlobalData.PlayerMoney, vorher = Inventar.GetItems().Count(i => i.ID == "shock_1" && Math.Abs(i.Condition - 0.77f) < 0.001f);
        Shop("Mitspieler");
        try
        {
            Suchen("Stossdaempfer");
            Sichtbar("Stossdaempfer ");
            w.Start.Befehl("klick Stossdaempfer 77%");
            w.Start.Befehl("klick Kaufen für 7 CR");
            w.Start.Befehl("klick Ja");
            // The purchase is delivered through the server, so the inventory is polled for up to
            // 15 seconds.
            Assert.True(Warte(() => Inventar.GetItems().Count(i => i.ID == "shock_1" && Math.Abs(i.Condition - 0.77f) < 0.001f) > vorher, 15), Spur());
            Assert.Equal(geld - 7, GlobalData.PlayerMoney);
            // The seller receives a money delivery of exactly the price, tagged with the part's
            // ID.
            Assert.Contains(w.Als("ben", HttpMethod.Get, "/api/zustellungen"), z => (string)z["art"] == "money" && (int)z["betrag"] == 7 && (string)z["teil_id"] == "shock_1");

            // This offer belongs to the game's own account, which the Zurückholen button takes
            // back off the market.
            string meins = Angebot("anna", "rim_1", "Felge", 0.33f, 55);
            Suchen("Felge");
            Sichtbar("Felge 33%");
            w.Start.Befehl("klick Felge 33%");
            w.Bis("zurueckgeholt", 10, "klick Zurückholen");
            Assert.DoesNotContain(w.Als("ben", HttpMethod.Get, "/api/markt"), t => (string)t["id"] == meins);

            // Dieselbe Felge in zwei Massen, gleicher Zustand und Preis: zwei Zeilen, je mit ihrem Mass.
            Angebot("ben", "rim_1", "Felge", 0.44f, 9, "[[\"Felge\",\"15 Zoll\"]]");
            Angebot("ben", "rim_1", "Felge", 0.44f, 9, "[[\"Felge\",\"17 Zoll\"]]");
            Suchen("Felge");
            // Both rows must appear, each showing its own size from angaben.
            Assert.Contains("Felge 44% - 15 Zoll", Sichtbar("Felge 44% - 17 Zoll"));
        }
        finally { Suchen(""); }
    }

    [Fact]
    public void SpielShopKauftReifenImGewaehltenMass()
    {
        Shop("Spiel-Shops");
        w.Start.Befehl("klick Reifen");
        string bild = w.Bis("Mass:", 3);
        // Reads the current size from the screen and expects one more after clicking +; for
        // example, 15 becomes 16, and the tyre name ends in R16.
        int zoll = int.Parse(Regex.Match(bild, @"Mass:  (\d+) Zoll").Groups[1].Value);
        bild = w.Bis("Mass:  " + (zoll + 1) + " Zoll", 3, "klick +");
        Assert.Contains("R" + (zoll + 1), bild);
        int geld = GlobalData.PlayerMoney;
        w.Start.Befehl("klick Kaufen für 80 CR");
        bild = w.Bis("gekauft", 3, "klick Ja");
        Assert.Contains("Reifen 205/55 R" + (zoll + 1) + " für 80 CR gekauft", bild);
        Assert.Equal(geld - 80, GlobalData.PlayerMoney);
        // The bought tyre must have the chosen size and a width of 205.
        Assert.Contains(Inventar.GetItems(), i => i.ID == "tire_1" && i.WheelData.Size == zoll + 1 && i.WheelData.Width == 205);
    }

    [Fact]
    public void WarenkorbKauftSpielShopUndMitspielerZusammen()
    {
        Angebot("ben", "clutch_1", "Kupplung", 0.44f, 4);
        Shop("Mitspieler");
        try
        {
            Suchen("Kupplung");
            Sichtbar("Kupplung ");
            w.Start.Befehl("klick Kupplung 44%");
            // One item in the basket shows as count 1 and 4 CR.
            w.Bis("Korb (1) 4 CR", 3, "klick In den Korb");
        }
        finally { Suchen(""); }
        Shop("Spiel-Shops");
        w.Start.Befehl("klick Bremsbelag");
        w.Start.Befehl("klick In den Korb");
        int geld = GlobalData.PlayerMoney, kupplungen = Inventar.GetItems().Count(i => i.ID == "clutch_1");
        // The basket total is the 4 CR offer plus the 60 CR brake pad: 2 items for 64 CR.
        w.Start.Befehl("klick Korb (2) 64 CR");
        w.Bis("Alles kaufen", 3, "klick Alles kaufen: 2 Stück für 64 CR");
        w.Start.Befehl("klick Ja, alles kaufen");
        // Only the other player's clutch arrives later, so that is what gets polled.
        Assert.True(Warte(() => Inventar.GetItems().Count(i => i.ID == "clutch_1") > kupplungen, 15), Spur());
        Assert.Equal(geld - 64, GlobalData.PlayerMoney);
        // As with a single purchase, the seller gets the 4 CR as a money delivery.
        Assert.Contains(w.Als("ben", HttpMethod.Get, "/api/zustellungen"), z => (string)z["art"] == "money" && (int)z["betrag"] == 4);
    }

    /// <summary>
    /// Each line holds model, display name and offer ID separated by |, for example car_kombi|Kombi
    /// 1.6|sh-sh3.
    /// </summary>
    private static string Abschleppliste => Path.Combine(MelonUtils.UserDataDirectory, "CMS21_Abschleppdienst.txt");

    [Fact]
    public void SchrottautoKaufenUndAbschleppdienstStelltEsAufDenSchrottplatz()
    {
        Shop("Schrotthandel", "Kombi 1.6");
        int geld = GlobalData.PlayerMoney;
        // Mit 100 CR wird nichts bezahlt - und nichts gekauft.
        try
        {
            // With 100 CR, the 2'500 CR purchase must be refused without booking money or writing
            // the tow list; the finally restores the real amount.
            GlobalData.PlayerMoney = 100;
            w.Start.Befehl("klick 2'500 CR");
            Assert.Contains("nicht gekauft", w.Bis("nicht gekauft", 10, "klick Ja – 2'500 CR"));
            Assert.Equal(100, GlobalData.PlayerMoney);
            Assert.False(File.Exists(Abschleppliste) && File.ReadAllText(Abschleppliste).Contains("|sh-sh3"));
        }
        finally { GlobalData.PlayerMoney = geld; }
        w.Start.Befehl("klick 2'500 CR");
        string bild = w.Bis("Wartet auf dem Schrottplatz", 10, "klick Ja – 2'500 CR");
        // The line for cars waiting on the junkyard must name the bought car.
        Assert.Contains("Kombi 1.6", bild.Split('\n').First(z => z.StartsWith("Wartet auf dem Schrottplatz")));
        Assert.Equal(geld - 2500, GlobalData.PlayerMoney);
        Assert.Contains(File.ReadAllLines(Abschleppliste), z => z == "car_kombi|Kombi 1.6|sh-sh3");
        try
        {
            w.Start.Befehl("szene Junkyard");
            // The junkyard scene must hold a CarLoader for the kombi under an object named
            // Schrottplatz.
            Assert.Contains(((UnhollowerBaseLib.Il2CppArrayBase<UnityEngine.Object>)UnityEngine.Object.FindObjectsOfType(UnhollowerRuntimeLib.Il2CppType.Of<CarLoader>()))
                .Select(o => (CarLoader)o), c => c.carToLoad == "car_kombi" && c.transform.parent?.name == "Schrottplatz");
            // Within 25 seconds the server's list of bought cars must be empty, and the offer's
            // line must be gone from the tow list.
            Assert.True(Warte(() => !w.Als("anna", HttpMethod.Get, "/api/schrotthandel")["gekauft"].Any(), 25), Spur());
            Assert.DoesNotContain(File.Exists(Abschleppliste) ? File.ReadAllLines(Abschleppliste) : new string[0], z => z.EndsWith("|sh-sh3"));
        }
        finally { w.Start.Befehl("szene garage"); }
    }

    [Fact]
    public void GewaehlterSchrotthandelBleibtNachDemNeustart()
    {
        // Bis der Abgleich die Einstellungen gelesen hat, bleibt die gemerkte Quelle.
        string ordner = Directory.CreateTempSubdirectory("cms21-shopquelle").FullName;
        // The first run opens F5, chooses the scrap dealer and waits a second; the second run only
        // opens F5.
        w.Programm(ordner, "gerd", "taste F5", "warte 3", "klick Schrotthandel", "warte 1");
        string aus = w.Programm(ordner, "gerd", "taste F5");
        // Splitting at the echoed command checks only the output after F5 is pressed in the second
        // run.
        Assert.Contains("Schrotthandel – für alle", aus.Split("> taste F5")[1]);
        Assert.Contains("shopquelle=schrott", File.ReadAllText(Path.Combine(ordner, "cms21-start-tok-gerd", "UserData", "CMS21_Multiplayer.cfg")));
    }

    [Fact]
    public void GeldAnEinenMitspielerUndAnAlle()
    {
        w.Als("ben", HttpMethod.Get, "/api/ich");
        string bild = Finanzen("Geld");
        bild = Sichtbar("Spielkonto:", "F3");
        // Each click on the current recipient button steps to the next one; it repeats, at most
        // ten times, until the line shows the target player.
        for (int i = 0; i < 10 && !Regex.IsMatch(bild, @"(?m)^\[An: ben[^\]]*\]$"); i++) bild = w.Bis("An", 1, "klick " + Regex.Match(bild, @"(?m)^\[(An alle …|An: [^\]]+)\]$").Groups[1].Value);
        int geld = GlobalData.PlayerMoney;
        w.Start.Befehl("klick Senden");
        w.Bis("gesendet", 10, "klick Ja");
        // The test does not set the amount, so it is read from the drop in money.
        int betrag = geld - GlobalData.PlayerMoney;
        Assert.True(betrag > 0, Spur());
        // The recipient's inbox must hold that amount from the sender.
        Assert.Contains(w.Als("ben", HttpMethod.Get, "/api/eingang"), t => (string)t["art"] == "money" && (string)t["von"] == "anna" && (int)t["betrag"] == betrag);

        // Steps the recipient on until "An alle …" appears.
        for (int i = 0; i < 10 && !Regex.IsMatch(bild, @"(?m)^\[An alle …\]$"); i++) bild = w.Bis("An", 1, "klick " + Regex.Match(bild, @"(?m)^\[(An: [^\]]+)\]$").Groups[1].Value);
        // The send button carries the number of recipients, for example "An 3 senden".
        string knopf = Regex.Match(bild, @"An (\d+) senden").Value;
        int an = int.Parse(Regex.Match(knopf, @"\d+").Value);
        geld = GlobalData.PlayerMoney;
        w.Start.Befehl("klick " + knopf);
        bild = w.Bis("an " + an + " gesendet", 10, "klick Ja");
        Assert.True(an >= 1, bild);
        // Sending to all costs the amount once per recipient, so 500 to 3 players takes 1500.
        Assert.Equal(geld - betrag * an, GlobalData.PlayerMoney);
    }

    /// <summary>
    /// Returns the first server account with that name, or null.
    /// </summary>
    private JToken Konto(string name) => w.Als("anna", HttpMethod.Get, "/api/konten")["konten"].FirstOrDefault(k => (string)k["name"] == name);

    [Fact]
    public void KontoAnlegenBuchenUeberweisenUmbenennenLoeschen()
    {
        // A random suffix from 1000 to 9999 keeps the name apart from accounts left by earlier
        // runs.
        string name = "Kasse" + new System.Random().Next(1000, 9999);
        w.Als("ben", HttpMethod.Get, "/api/ich");
        Finanzen("Geld");
        w.Start.Befehl("fokus 0");
        w.Start.Befehl("tippen " + name);
        w.Bis("angelegt", 10, "klick Konto anlegen");
        string bild = w.Bis("Letzte Buchungen", 5, "klick " + name);
        int geld = GlobalData.PlayerMoney;
        // Einzahlen senkt das Spielgeld und hebt das Konto, Abheben kehrt es um, sobald die Zustellung da ist.
        w.Start.Befehl("klick Einzahlen");
        // The deposit amount is not set by the test, so it is taken from the server balance once
        // that balance is above zero.
        Assert.True(Warte(() => (int?)Konto(name)?["saldo"] > 0, 10), Spur());
        int betrag = (int)Konto(name)["saldo"];
        Assert.Equal(geld - betrag, GlobalData.PlayerMoney);
        // TauschInfo.Geld formats the amount the way the screen shows it.
        w.Bis(name + "  " + TauschInfo.Geld(betrag), 10);
        w.Start.Befehl("klick Abheben");
        // The withdrawal arrives as a delivery, so money is polled until it is back at its start
        // value.
        Assert.True(Warte(() => GlobalData.PlayerMoney == geld, 15), Spur());
        Assert.Equal(0, (int)Konto(name)["saldo"]);
        bild = w.Bis("Abhebung", 10);
        Assert.Contains("Einzahlung  +" + TauschInfo.Geld(betrag), bild);

        w.Start.Befehl("klick Einzahlen");
        Assert.True(Warte(() => (int?)Konto(name)?["saldo"] == betrag, 10), Spur());
        w.Bis(name + "  " + TauschInfo.Geld(betrag), 10);
        Sichtbar("[Überweisen]", "F3");
        // Steps the transfer recipient until the target player is selected, with at most ten
        // clicks.
        for (int i = 0; i < 10 && !Steuerung.Bildschirm().Contains("[An: ben]  [Überweisen]"); i++) w.Start.Befehl("klick An: " + Regex.Match(Steuerung.Bildschirm(), @"\[An: ([^\]]+)\]  \[Überweisen\]").Groups[1].Value);
        w.Start.Befehl("klick Überweisen");
        // Ein anderer Betrag nimmt die Frage zurueck: bestaetigt wird nur, was sie nannte.
        w.Start.Befehl("klick = Spielkonto");
        Assert.DoesNotContain("[Ja, überweisen]", Steuerung.Bildschirm());
        w.Start.Befehl("klick = Kontostand");
        w.Start.Befehl("klick Überweisen");
        w.Start.Befehl("klick Ja, überweisen");
        Assert.True(Warte(() => (int?)Konto(name)?["saldo"] == 0, 10), Spur());
        // The recipient's inbox entry names the account the money came from.
        Assert.Contains(w.Als("ben", HttpMethod.Get, "/api/eingang"), t => (string)t["art"] == "money" && (string)t["name"] == name && (int)t["betrag"] == betrag);

        w.Start.Befehl("klick +100k");
        w.Start.Befehl("klick Ziel setzen");
        // +100k raises the target and Ziel setzen saves it; the value is read as a long.
        Assert.True(Warte(() => (long?)Konto(name)?["ziel"] >= 100000, 10), Spur());
        // Field 1 is the rename field; the new name is the old one with x appended.
        w.Start.Befehl("fokus 1");
        w.Start.Befehl("tippen " + name + "x");
        w.Start.Befehl("klick Umbenennen");
        Assert.True(Warte(() => Konto(name + "x") != null, 10), Spur());
        w.Start.Befehl("klick Konto löschen");
        w.Start.Befehl("klick Ja, löschen");
        Assert.True(Warte(() => Konto(name + "x") == null, 10), Spur());
    }

    [Fact]
    public void FilialeKaufenUndLieferungBestellen()
    {
        // The Invest tab is opened by the start of its label.
        string bild = Finanzen("Invest (");
        Assert.Contains("Abschleppdienst", bild);
        int geld = GlobalData.PlayerMoney;
        w.Start.Befehl("klick Kaufen – 8'000 CR");
        // The purchase asks once, then shows level 1 of 5 and offers the next level at 16'000 CR.
        bild = w.Bis("Stufe 1/5", 10, "klick Wirklich? 8'000 CR abbuchen");
        Assert.Equal(geld - 8000, GlobalData.PlayerMoney);
        Assert.Contains("Ausbauen auf 2 – 16'000 CR", bild);
        bild = w.Bis("Bestellt", 10, "klick Bestellen");
        Assert.Contains("Bestellt: Dein Coupe 3.0 steht beim nächsten Besuch auf dem Schrottplatz.", bild);
        // The order writes a coupe line into the tow list that the junkyard reads.
        Assert.Contains(File.ReadAllLines(Abschleppliste), z => z.StartsWith("car_coupe|Coupe 3.0|"));
    }

    [Fact]
    public void BoerseVerrechnungskontoOrderLimitUndBestand()
    {
        Finanzen("Börse");
        // Local function that fetches the stock state from the server on every call.
        JToken Stand() => w.Als("anna", HttpMethod.Get, "/api/boerse");
        int konto = (int)Stand()["konto"]["saldo"], geld = GlobalData.PlayerMoney;
        // The WKZ holding is summed over all depot lines.
        int wkz = Stand()["depot"].Where(d => (string)d["kuerzel"] == "WKZ").Sum(d => (int)d["stueck"]);
        w.Start.Befehl("fokus 0");
        w.Start.Befehl("tippen 1000");
        w.Start.Befehl("klick Einzahlen");
        Assert.True(Warte(() => (int)Stand()["konto"]["saldo"] == konto + 1000, 10), Spur());
        Assert.Equal(geld - 1000, GlobalData.PlayerMoney);

        w.Bis("Bestand", 3, "klick Werkzeug AG");
        w.Start.Befehl("fokus 1");
        w.Start.Befehl("tippen 4");
        // Four WKZ cost 200 CR, 50 each, paid from the clearing account, which thus ends at konto
        // + 1000 − 200 = konto + 800.
        string bild = w.Bis("kostet 200 CR", 10, "klick Kaufen");
        Assert.Contains("Kauf 4 WKZ: kostet 200 CR", bild);
        bild = w.Bis("gekauft für", 10, "klick Wirklich kaufen");
        Assert.Contains("4 WKZ gekauft für 200 CR", bild);
        Assert.Equal(wkz + 4, Stand()["depot"].Where(d => (string)d["kuerzel"] == "WKZ").Sum(d => (int)d["stueck"]));
        Assert.Equal(konto + 800, (int)Stand()["konto"]["saldo"]);

        // With a limit price in field 2, the same Kaufen click places a limit order instead of
        // buying at once.
        w.Start.Befehl("fokus 1");
        w.Start.Befehl("tippen 2");
        w.Start.Befehl("fokus 2");
        w.Start.Befehl("tippen 40");
        w.Bis("Limit-Kauf 2 WKZ", 5, "klick Kaufen");
        bild = w.Bis("Limit-Kauf WKZ: 2 Stück bis 40.00", 10, "klick Wirklich kaufen");
        Assert.Contains("Limit-Order steht", bild);
        // Exactly one limit order must exist before deleting, and none after.
        Assert.Single(Stand()["limits"]);
        w.Bis("gelöscht", 10, "klick Löschen");
        Assert.Empty(Stand()["limits"]);

        geld = GlobalData.PlayerMoney;
        w.Start.Befehl("fokus 0");
        w.Start.Befehl("tippen 800");
        w.Start.Befehl("klick Abheben");
        // Withdrawing 800 returns the clearing account to its start value and adds 800 to the game
        // money.
        Assert.True(Warte(() => GlobalData.PlayerMoney == geld + 800, 15), Spur());
        Assert.Equal(konto, (int)Stand()["konto"]["saldo"]);
    }

    [Fact]
    public void SchrottpostenKostetDenAngezeigtenPreis()
    {
        string bild = Shop("Schrotthandel", "Teileposten Bremsen");
        // The price sits in brackets on the line after the lot's title; for example, [1'200 CR]
        // gives 1200.
        int preis = Geld(Regex.Match(bild, @"Teileposten Bremsen[^\n]*\n\[([\d']+) CR\]").Groups[1].Value);
        int geld = GlobalData.PlayerMoney, teile = Inventar.GetItems().Count;
        w.Start.Befehl("klick " + TauschInfo.Geld(preis));
        w.Bis("2 Teile ins Lager", 10, "klick Ja – " + TauschInfo.Geld(preis));
        Assert.Equal(geld - preis, GlobalData.PlayerMoney);
        // The lot adds exactly two parts to the inventory, and its server offer sh1 is then gone.
        Assert.Equal(teile + 2, Inventar.GetItems().Count);
        Assert.DoesNotContain(w.Als("anna", HttpMethod.Get, "/api/schrotthandel")["angebote"], a => (string)a["id"] == "sh1");
    }

    [Fact]
    public void ZuWenigGeldUndLeeresBetragsfeldBuchenNichts()
    {
        int geld = GlobalData.PlayerMoney;
        try
        {
            // 50 CR is below the 60 CR brake pad, so the buy button becomes a notice, and clicking
            // it only explains the shortfall.
            GlobalData.PlayerMoney = 50;
            Shop("Spiel-Shops");
            w.Start.Befehl("klick Bremsbelag");
            string bild = w.Bis("Zu wenig Geld (60 CR)", 3);
            bild = w.Bis("nötig sind", 3, "klick Zu wenig Geld (60 CR)");
            Assert.Contains("Du hast 50 CR, nötig sind 60 CR.", bild);
            Assert.Equal(50, GlobalData.PlayerMoney);
        }
        finally { GlobalData.PlayerMoney = geld; }

        Finanzen("Börse");
        int konto = (int)w.Als("anna", HttpMethod.Get, "/api/boerse")["konto"]["saldo"];
        // The amount field is empty, so Einzahlen must book nothing on either side; the one-second
        // wait gives any booking time to show.
        w.Start.Befehl("klick Einzahlen");
        w.Start.Warten(1);
        Assert.Equal(geld, GlobalData.PlayerMoney);
        Assert.Equal(konto, (int)w.Als("anna", HttpMethod.Get, "/api/boerse")["konto"]["saldo"]);
    }
}
