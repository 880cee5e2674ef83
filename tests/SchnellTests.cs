/*
 * Integration tests for the quick menu and its templates and scripts, run in one live game through
 * the shared Werkstatt fixture. Commands go in as text, and results are read from the rendered
 * screen, the inventory, the money and the server's settings. Most tests first store quick-menu
 * settings on the server with F4Mit, which cycles F6 and F4 until the game has synced them and the
 * wanted button shows. The test then clicks through the confirmation and checks game objects
 * fetched with FindObjectOfType. The game state is shared, so tests that fetch cars or swap
 * profile data park or restore them at the end.
 */
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

/// <summary>
/// xUnit does not run tests of the same collection in parallel, which matters here because they all
/// act on one running game.
/// </summary>
[Collection("Werkstatt")]
public class SchnellTests
{
    private readonly Werkstatt w;
    public SchnellTests(Werkstatt w) { this.w = w; }

    // Webportal: Vorlagen/Schripts fuer F4 setzen, dann F6 (Abgleich holt die Einstellungen) und F4 bis zum Knopf.
    private string F4Mit(string json, string knopf) => F4Mit(w, json, knopf);
    /// <summary>
    /// Static, so another test class holding its own Werkstatt can reuse it. If the button is not
    /// on screen, each round reopens F6 and waits a second before trying again, for at most ten
    /// rounds. It returns the last screen text even if the button never appeared, so callers go on
    /// to wait for the text that follows their own click.
    /// </summary>
    internal static string F4Mit(Werkstatt w, string json, string knopf)
    {
        w.Als("anna", HttpMethod.Put, "/api/schnellmenue", json);
        w.Fenster("F6", "Handel");
        w.Bis("Einstellungen", 1);
        for (int i = 0; i < 10; i++)
        {
            w.Fenster("F4", "Schnellmenü");
            // The result is checked with Contains, so a round without the button leads to another
            // F6 sync rather than leaving the loop.
            if (w.Bis(knopf, 1).Contains(knopf)) break;
            w.Fenster("F6", "Handel");
            w.Start.Warten(1);
        }
        return Steuerung.Bildschirm();
    }

    // A part of the state's inventory.
    private static Item Teil(string id, float zustand) => Object.FindObjectOfType<Inventory>().Items.First(i => i.ID == id && System.Math.Abs(i.Condition - zustand) < 0.0001f);

    // Fetches the car with that plate from the car park onto the free workshop place: gives the place.
    private int Holen(string kz)
    {
        // Sends the plate's index among the profile's parked cars to the holen command, then looks
        // up which workshop place now holds that plate. A plate that is not found gives index -1
        // in both lookups.
        w.Start.Befehl("holen " + System.Array.FindIndex(Object.FindObjectOfType<ProfileManager>().GetSelectedProfileData(false).carsOnParking.ToArray(), a => a?.LicensePlatesData?.FactoryLicensePlateNumber == kz));
        return System.Array.FindIndex(CarLoaderPlaces.Get().carLoaders.ToArray(), c => c?.LicensePlatesData?.FactoryLicensePlateNumber == kz);
    }

    /// <summary>
    /// The star is clicked only when F6 does not already show it as set, so the test passes whether
    /// or not an earlier run left the favourite in place. It then checks the server's stored
    /// favourites, the F4 tile, and that the tile opens the trade tab with the star still marked.
    /// </summary>
    [Fact]
    public void FavoritAusF6StehtAlsKachelInF4UndOeffnetDenReiter()
    {
        string bild = w.Fenster("F6", "Handel");
        if (!bild.Contains("★ in F4 ✓")) w.Bis("ist jetzt in F4", 3, "klick ★ in F4");
        var ein = w.Als("anna", HttpMethod.Get, "/api/einstellungen");
        Assert.Contains("Anbieten", ein["schnellmenue"]["favoriten"].Select(f => (string)f));
        bild = w.Fenster("F4", "Schnellmenü");
        Assert.Contains("[Anbieten]", bild);
        bild = w.Bis("Handel", 3, "klick Anbieten");
        Assert.Contains("[★ in F4 ✓]", bild);
    }

    [Fact]
    public void ReparaturVorlageRepariertAbGrenzeInProzent()
    {
        // Two items of one part on both sides of the limit: 0.992 is 99.2 % and falls in the range
        // 99 to 100 %, while 0.6 is 60 % and must stay untouched.
        var fast = Teil("shock_1", 0.992f);
        var mittel = Teil("shock_1", 0.6f);
        // The ab value is a percentage, matching the 99 % in the confirmation text checked below.
        F4Mit("{\"vorlagen\":[{\"id\":\"r\",\"aktion\":\"reparieren\",\"titel\":\"Rep ab 99\",\"werte\":{\"ab\":99}}]}", "Rep ab 99");
        string bild = w.Bis("Ja, reparieren", 3, "klick Rep ab 99");
        Assert.Matches(@"\d+ Teile ab 99 % bis 100 % reparieren", bild);
        // Money is read just before confirming, so the comparison covers only the repair costs.
        int geld = GlobalData.PlayerMoney;
        bild = w.Bis("Teile repariert", 3, "klick Ja, reparieren");
        Assert.True(fast.Condition >= 0.999f, "99 % repariert");
        Assert.Equal(0.6f, mittel.Condition);
        Assert.True(GlobalData.PlayerMoney < geld);
    }

    [Fact]
    public void EinkaufslistenVorlageKauftImSpielShop()
    {
        // The profile's shopping list is swapped for a single entry of three units; the old list
        // is kept in gespeichert so it can be put back at the end.
        var profil = Object.FindObjectOfType<ProfileManager>().profiles[0];
        var gespeichert = profil.ShopListItemsData;
        profil.ShopListItemsData = new UnhollowerBaseLib.Il2CppReferenceArray<ShopListItemData>(new[] { new ShopListItemData { ID = "tarcza_1", Amount = 3 } });
        // FindObjectsOfTypeAll also finds an inactive window. Its old items are saved and it is
        // reloaded so it shows the swapped list; if no window exists, the null checks skip both
        // steps.
        var fenster = Resources.FindObjectsOfTypeAll(UnhollowerRuntimeLib.Il2CppType.Of<CMS.UI.Windows.ShopListWindow>()).OfType<CMS.UI.Windows.ShopListWindow>().FirstOrDefault();
        var liste = fenster?.items;
        fenster?.Load();
        var inv = Object.FindObjectOfType<Inventory>();
        int vorher = inv.Items.Count(i => i.ID == "tarcza_1");
        F4Mit("{\"vorlagen\":[{\"id\":\"k\",\"aktion\":\"einkaufsliste\",\"titel\":\"Liste kaufen\"}]}", "Liste kaufen");
        string bild = w.Bis("Ja, kaufen", 5, "klick Liste kaufen");
        // One entry with Amount 3 gives "1 Einträge, 3 Teile".
        Assert.Contains("1 Einträge, 3 Teile auf der Einkaufsliste", bild);
        int geld = GlobalData.PlayerMoney;
        w.Bis("Meldung  ", 5, "klick Ja, kaufen"); // Kauf im Spiel-Shop laeuft sofort
        w.Start.Warten(1);
        // The assertion expects three separate inventory items with that ID.
        Assert.Equal(vorher + 3, inv.Items.Count(i => i.ID == "tarcza_1"));
        Assert.True(GlobalData.PlayerMoney < geld);
        // Restores the saved list and window items so later tests see the profile as before.
        profil.ShopListItemsData = gespeichert;
        if (fenster != null) fenster.items = liste;
    }

    [Fact]
    public void VerwertenVorlageNimmtNurTeileBisGrenze()
    {
        // The limit "bis":2 is inclusive: the item at 0.02 (2 %) must go, and the one at 0.05 (5
        // %) must stay.
        var schrott = Teil("muffler_1", 0.02f);
        var gut = Teil("muffler_1", 0.05f);
        F4Mit("{\"vorlagen\":[{\"id\":\"v\",\"aktion\":\"verwerten\",\"titel\":\"Verw bis 2\",\"werte\":{\"bis\":2}}]}", "Verw bis 2");
        w.Bis("Ja, verwerten", 3, "klick Verw bis 2");
        Assert.Contains("Teile verwertet", w.Bis("Teile verwertet", 3, "klick Ja, verwerten"));
        var inv = Object.FindObjectOfType<Inventory>();
        Assert.DoesNotContain(schrott, inv.Items);
        Assert.Contains(gut, inv.Items);
    }

    [Fact]
    public void SchriptZerlegtAutoUndBautEsWiederAuf()
    {
        // The state's parked kombi, fetched onto a workshop place.
        int platz = Holen("WS-P 303");
        // Parts are counted including inactive children, and the same count must appear both as
        // removed and as installed again.
        var teile = CarLoaderPlaces.Get().carLoaders[platz].GetComponentsInChildren<PartScript>(true);
        // Then the wheels of the inventory apart (the state's wheel has its size) and upgrades for
        // up to 30 scrap points, parts under 100 CR among them.
        int reserve = GlobalData.PlayerScraps - 30;
        // The steps run in the listed order, and the rebuild uses the same place, so it has to
        // come after the disassembly.
        F4Mit("{\"schripts\":[{\"id\":41,\"name\":\"Zerlegen und Aufbauen\",\"budget\":1000,\"schritte\":["
            + "{\"art\":\"autozerlegen\",\"werte\":{\"platz\":" + platz + "}},{\"art\":\"aufbauen\",\"werte\":{\"platz\":" + platz + ",\"was\":0}},"
            + "{\"art\":\"zerlegen\",\"werte\":{\"was\":2}},{\"art\":\"aufwerten\",\"werte\":{\"reserve\":" + reserve + "}}]}]}", "Zerlegen und Aufbauen");
        w.Bis("▶ Starten", 3, "klick ▶ Zerlegen und Aufbauen");
        string bild = w.Bis("Teile ausgebaut", 5, "klick ▶ Starten");
        Assert.Contains(teile.Length + " Teile ausgebaut.", bild);
        // Allows up to 20 seconds for all four steps to finish.
        bild = w.Bis("Fertig – 4 Schritte", 20);
        Assert.Contains(teile.Length + " Teile eingebaut", bild);
        // The leading [1-9] in both patterns requires at least one assembly and at least one star,
        // not zero.
        Assert.Matches(@"Räder im Inventar\n[1-9]\d* Baugruppen in \d+ Teile zerlegt\.", bild);
        Assert.Matches(@"\n[1-9]\d* Sterne für \d+ Punkte vergeben – Reserve von " + reserve + " Punkten erreicht", bild);
        Assert.Contains(Object.FindObjectOfType<Inventory>().Items, i => i.ID == "rim_1" && i.WheelData.Size == 15);
        Assert.All(teile, t => Assert.False(t.IsUnmounted));
        // Closes the result window and parks the car again so the place is free for later tests.
        w.Start.Befehl("klick Schliessen");
        w.Start.Befehl("parken " + platz);
    }

    [Fact]
    public void SchriptEndetBeiLeeremPlatzMitFehlerUndWirdGeloescht()
    {
        // Place 8 holds no car, and the error message names it as the car wash, so step 1 fails.
        F4Mit("{\"schripts\":[{\"id\":42,\"name\":\"Leerer Platz\",\"budget\":0,\"schritte\":[{\"art\":\"autozerlegen\",\"werte\":{\"platz\":8}}]}]}", "Leerer Platz");
        w.Bis("▶ Starten", 3, "klick ▶ Leerer Platz");
        string bild = w.Bis("steht kein Auto", 5, "klick ▶ Starten");
        Assert.Contains("✗  1.", bild);
        Assert.Contains("Schritt 1: Auf Autowaesche steht kein Auto.", bild);
        w.Start.Befehl("klick Schliessen");
        // Loeschen fragt einmal nach, dann geht es an den Server.
        w.Bis("Löschen", 3, "klick ▶ Leerer Platz");
        // The first click asks for confirmation; the second confirms and sends the delete to the
        // server.
        bild = w.Bis("gelöscht", 5, "klick Löschen", "klick Löschen – wirklich?");
        Assert.Contains("Schript „Leerer Platz“ gelöscht.", bild);
        // Gives the request a second before the stored script list is read back.
        w.Start.Warten(1);
        Assert.Empty(w.Als("anna", HttpMethod.Get, "/api/einstellungen")["schnellmenue"]["schripts"]);
    }

    [Fact]
    public void AngestellterBautAutoAusUndLegtTeileInSeineKiste()
    {
        // A kombi bought on the junkyard, fetched onto a workshop place.
        w.Start.Befehl("szene Junkyard");
        // The bought car joins the parked cars; the last one whose plate starts with "SY " is
        // taken as the car just bought.
        w.Start.Befehl("autokauf car_kombi");
        w.Start.Befehl("szene garage");
        var park = Object.FindObjectOfType<ProfileManager>().GetSelectedProfileData(false).carsOnParking.ToArray();
        int platz = Holen(park.Last(a => a?.LicensePlatesData?.FactoryLicensePlateNumber?.StartsWith("SY ") == true).LicensePlatesData.FactoryLicensePlateNumber);
        var teile = CarLoaderPlaces.Get().carLoaders[platz].GetComponentsInChildren<PartScript>(true);
        // Removing any existing employee first lets the POST create a fresh one.
        w.Als("anna", HttpMethod.Delete, "/api/angestellter");
        w.Als("anna", HttpMethod.Post, "/api/angestellter", "{\"name\":\"Max\"}");
        F4Mit("{\"schripts\":[{\"id\":44,\"name\":\"Ausbau\",\"budget\":0,\"schritte\":[{\"art\":\"autozerlegen\",\"werte\":{\"platz\":" + platz + "}}]}]}", "Ausbau");
        // Assigns the employee the place and script 44, which was set in the quick menu just
        // before.
        w.Als("anna", HttpMethod.Put, "/api/angestellter/arbeit", "{\"platz\":" + platz + ",\"schript_id\":44}");
        string bild = w.Bis("Starten: Ausbau", 5, "klick Angestellter:");
        // The mod's place name spells Hebebuehne, while the screen shows the umlaut.
        Assert.Contains("Arbeitsplatz " + CMS21_Multiplayer.Spiel.PlatzName(platz).Replace("Hebebuehne", "Hebebühne"), bild);
        int geld = GlobalData.PlayerMoney;
        // Allows up to 60 seconds for the employee to remove every part.
        bild = w.Bis(teile.Length + " Teile ausgebaut", 60, "klick ▶ Starten: Ausbau");
        Assert.All(teile, t => Assert.True(t.IsUnmounted));
        // Vor dem ersten Handgriff des Tages wird sein Lohn gebucht.
        Assert.Equal(geld - 250, GlobalData.PlayerMoney);
        // The removed parts go into the employee's box, which must hold at least one.
        Assert.Matches(@"Kiste: [1-9]\d* Teile", bild);
        // Removes the employee and parks the car so later tests start without either.
        w.Als("anna", HttpMethod.Delete, "/api/angestellter");
        w.Start.Befehl("klick Zurück");
        w.Start.Befehl("parken " + platz);
    }

    [Fact]
    public void WunschmarkeAusF9StehtAufDemSchrottplatzUndKommtInAuftraegen()
    {
        // Cars still ordered for the junkyard come on a first visit, so the next one shows the swap.
        string bestellt = System.IO.Path.Combine(MelonLoader.MelonUtils.UserDataDirectory, "CMS21_Abschleppdienst.txt");
        if (System.IO.File.Exists(bestellt) && System.IO.File.ReadAllLines(bestellt).Length > 0)
        {
            // Waits up to 15 seconds on the junkyard for those ordered cars to appear.
            w.Bis("kaufen wie jedes Schrottplatz-Auto", 15, "szene Junkyard");
            w.Start.Befehl("szene garage");
        }
        w.Fenster("F9", "Einstellungen");
        // Pages forward at most four times until the wish-brand setting is on screen.
        for (int i = 0; i < 4 && !Steuerung.Bildschirm().Contains("mind. 1 Coupe"); i++) w.Start.Befehl("klick >");
        // Der Knopf „an“ der Kundenaufträge ist nicht der erste „an“ in F9: sein Setzer direkt.
        CMS21_Multiplayer.Konfig.WunschAuftraegeSetzen(true);
        string bild = w.Bis("jeder 5. ein Coupe", 2);
        Assert.Contains("Schrottplatz  mind. 1 Coupe", bild);
        // Kundenauftraege: das Spiel bringt neue Auftraege (die angebotenen abgelehnt); etwa jeder fuenfte nimmt die Wunschmarke.
        var gen = Object.FindObjectOfType<OrderGenerator>();
        w.Start.Log();
        string wunsch = null;
        // Up to 40 rounds: rejecting all offered jobs makes the game bring new ones, and each
        // round's log is searched for the wish-brand message. The first job line after that
        // message names the chosen car.
        for (int i = 0; i < 40 && wunsch == null; i++)
        {
            // ToList takes a copy of the jobs to loop over while rejecting them.
            foreach (var j in gen.Jobs.ToList()) w.Start.Befehl("ablehnen " + j.id);
            w.Start.Warten(1.2);
            var log = w.Start.Log();
            int k = log.FindIndex(z => z.Contains("Kundenaufträge: dieser Auftrag aus 1 Coupe"));
            if (k >= 0) wunsch = log.Skip(k).First(z => z.Contains("Spiel: Auftrag "));
        }
        Assert.True(wunsch != null, "ein Auftrag mit der Wunschmarke");
        // The job line must name the coupe model.
        Assert.Contains(" - car_coupe:", wunsch);
        // Turns wish-brand jobs off again and closes F9 before the junkyard check.
        CMS21_Multiplayer.Konfig.WunschAuftraegeSetzen(false);
        w.Start.Befehl("taste F9");
        // Schrottplatz: nach dem Aufstellen sieht der Mod nach der Wunschmarke.
        w.Start.Befehl("szene Junkyard");
        bild = w.Bis("Ein Coupe 3.0 steht auf dem Schrottplatz.", 12);
        Assert.Contains("Ein Coupe 3.0 steht auf dem Schrottplatz.", bild);
        // The junkyard's places hold only kombis: the mod swapped one for the wish brand.
        Assert.Contains(w.Start.Log(), z => z.Contains("Schrottplatz: car_kombi -> car_coupe (Wunschmarke Coupe)"));
        w.Start.Befehl("szene garage");
        w.Fenster("F9", "Einstellungen");
        // Clicking < steps the setting back to no wish brand.
        Assert.Contains("keine Wunschmarke", w.Bis("keine Wunschmarke", 2, "klick <"));
        w.Start.Befehl("taste F9");
    }

    [Fact]
    public void MarkeIstDasErsteWortDerModellKennung()
    {
        // The assertions fix the rule: car_porsche_911 gives Porsche, car_coupe gives Coupe, the
        // old config form is a bare lower-case brand, and an empty ID gives an empty brand.
        Assert.Equal("Porsche", CMS21_Multiplayer.Schrottplatz.Marke("car_porsche_911"));
        Assert.Equal("Coupe", CMS21_Multiplayer.Schrottplatz.Marke("car_coupe"));
        Assert.Equal("Porsche", CMS21_Multiplayer.Schrottplatz.MarkeAusAlterCfg("porsche"));
        Assert.Equal("", CMS21_Multiplayer.Schrottplatz.Marke(""));
    }
}
