/*
 * Tests for the workshop window, driving the game's UI through the injected Werkstatt fixture and
 * checking live game state afterwards: inventory, warehouse, money, scrap points and the shop
 * list. Commands go out as strings such as "klick …" or "tippen …". Bis is called with an expected
 * text, a time in seconds and an optional command, and the screen string it returns is what the
 * asserts search. Tests set up parts, unmounted dummies or catalog entries, and undo the shared
 * game state in finally blocks or with a closing "klick X". Festpreise and Kompatibilitaet are
 * tested directly, without UI.
 */
using System;
using System.Linq;
using System.Net.Http;
using CMS21_Multiplayer;
using UnityEngine;
using Xunit;

/// <summary>
/// xUnit never runs tests of one collection in parallel, which these tests need because they share
/// one game.
/// </summary>
[Collection("Werkstatt")]
public class WerkstattTests
{
    private readonly Werkstatt w;
    public WerkstattTests(Werkstatt w) { this.w = w; }

    /// <summary>
    /// Looked up again on every access, never cached.
    /// </summary>
    private static Inventory Inventar => UnityEngine.Object.FindObjectOfType<Inventory>();
    /// <summary>
    /// Counts inventory slots with that ID, skipping empty (null) slots.
    /// </summary>
    private static int Stueck(string id) => Inventar.Items.Count(i => i != null && i.ID == id);
    /// <summary>
    /// Il2Cpp objects must be found by Il2CppType and TryCast back; First throws if no loader has
    /// that car model.
    /// </summary>
    private static CarLoader Auto(string modell) => UnityEngine.Object.FindObjectsOfType(UnhollowerRuntimeLib.Il2CppType.Of<CarLoader>()).Select(o => o.TryCast<CarLoader>()).First(c => c.carToLoad == modell);
    /// <summary>
    /// FindObjectsOfTypeAll also returns inactive objects, so the shop list is reachable while its
    /// window is closed; [0] throws if there is none.
    /// </summary>
    private static CMS.UI.Windows.ShopListWindow Liste => Resources.FindObjectsOfTypeAll(UnhollowerRuntimeLib.Il2CppType.Of<CMS.UI.Windows.ShopListWindow>())[0].TryCast<CMS.UI.Windows.ShopListWindow>();

    private static Item Teil(string id, float zustand)
    {
        // Both Condition and ConditionToShow get the same value, so shown and real condition
        // agree.
        var it = new Item(id) { Condition = zustand, ConditionToShow = zustand };
        Inventar.Add(it, false);
        return it;
    }

    /// <summary>
    /// Creates a dummy part marked unmounted under the car's transform, which the workshop then
    /// lists as missing from that car; callers must reset IsUnmounted and destroy it.
    /// </summary>
    private static PartScript Ausgebaut(CarLoader auto, string id)
    {
        var p = new GameObject(id).AddComponent<PartScript>();
        p.id = id;
        p.IsUnmounted = true;
        p.transform.SetParent(auto.transform);
        return p;
    }

    /// <summary>Opens F7 and the tab; a tab label may carry a count ("Einkauf (2)").</summary>
    private string Reiter(string name, string warten)
    {
        w.Fenster("F7", "Werkstatt");
        // Waiting for "[" plus the name, not the full label, also matches a label with a count
        // after it.
        w.Bis("[" + name, 30);
        return w.Bis(warten, 30, "klick " + name);
    }

    /// <summary>Clicks until the screen shows the text: some buttons ignore clicks while a trade runs.</summary>
    private string Klick(string knopf, string erwartet)
    {
        string bild = Steuerung.Bildschirm();
        // At most 20 tries of 0.5 s, about 10 s in all; no click at all if the text is already
        // shown. The last screen is returned even when the text never came, so callers must
        // assert.
        for (int i = 0; i < 20 && !bild.Contains(erwartet); i++) bild = w.Bis(erwartet, 0.5, "klick " + knopf);
        return bild;
    }

    private string Suchen(string text, string warten)
    {
        // Focuses input 0 and types the search term there.
        w.Start.Befehl("fokus 0");
        w.Start.Befehl("tippen " + text);
        // Only what the search leaves is stored, repaired or scrapped: wait until it applies.
        w.Bis("{" + text + "}", 5);
        // An extra half second so the filter also reaches the list the next wait reads.
        w.Start.Warten(0.5);
        string bild = w.Bis(warten, 30);
        // Guards against the filter dropping before the action, which would then hit every part.
        Assert.Contains("{" + text + "}", bild);
        return bild;
    }

    [Fact]
    public void EinkaufTraegtFehlteileEinKauftUndLeert()
    {
        var kombi = Auto("car_kombi");
        // Four unmounted spark plugs make the kombi miss them, so it has something to buy.
        var neu = Enumerable.Range(0, 4).Select(_ => Ausgebaut(kombi, "sparkplug_1")).ToList();
        try
        {
            Reiter("Einkauf", "Einkaufsliste");
            w.Bis("Auf die Einkaufsliste", 5, "klick Kombi 1.6");
            string bild = w.Bis("eintragen?", 3, "klick Auf die Einkaufsliste");
            bild = w.Bis("auf der Einkaufsliste des Spiels", 3, "klick Ja");
            var zeile = Liste.items.First(z => z.ID == "sparkplug_1");
            Assert.True(zeile.Amount >= 1);
            // Amount, money and stock are read before buying so the deltas can be checked.
            int menge = zeile.Amount, geld = GlobalData.PlayerMoney, vorher = Stueck("sparkplug_1");

            w.Bis("Alles kaufen", 5, "klick Einkaufsliste");
            w.Bis("Ja, kaufen", 3, "klick Alles kaufen ...");
            bild = w.Bis("gekauft", 3, "klick Ja, kaufen");
            Assert.Equal(vorher + menge, Stueck("sparkplug_1"));
            // 15 CR per plug is expected, e.g. 4 plugs cost 60.
            Assert.Equal(geld - 15 * menge, GlobalData.PlayerMoney);
            Assert.DoesNotContain(Liste.items, z => z.ID == "sparkplug_1");

            // Brake pads are put on the list through the game's own API, so the clear test does
            // not depend on the earlier purchase.
            Liste.AddToShopList("klocki_1", "", new CMS.Containers.ShopListItemDataEx());
            w.Bis("Bremsbelag", 10);
            // Clear needs two confirmations, and Klick retries because buttons may ignore clicks
            // during a trade.
            Klick("Liste leeren", "wirklich?");
            bild = Klick("Leeren – wirklich?", "Einkaufsliste geleert");
            Assert.True(Liste.items.Count == 0, bild);
        }
        finally { foreach (var p in neu) { p.IsUnmounted = false; UnityEngine.Object.Destroy(p.gameObject); } }
    }

    [Fact]
    public void EinkaufSetztTeilOhneShopAufDieWunschliste()
    {
        var katalog = UnityEngine.Object.FindObjectOfType<GameInventory>();
        // A catalog entry for gauge_1 is injected so the part has a name and price; finally
        // removes it.
        katalog.PartPropertyList["gauge_1"] = new PartProperty { ID = "gauge_1", LocalizedName = "Tacho", Price = 70 };
        var p = Ausgebaut(Auto("car_kombi"), "gauge_1");
        try
        {
            Reiter("Einkauf", "Einkaufsliste");
            w.Bis("Auf die Wunschliste", 10, "klick Kombi 1.6");
            w.Bis("auf die Wunschliste?", 3, "klick Auf die Wunschliste");
            string bild = Klick("Ja", "Sorten für Kombi 1.6 auf der Wunschliste");
            // Fetched as user ben, the wish list must contain the part and the name anna.
            var wuensche = w.Als("ben", HttpMethod.Get, "/api/wuensche");
            Assert.Contains("gauge_1", wuensche.ToString());
            Assert.Contains("anna", wuensche.ToString());
        }
        finally { p.IsUnmounted = false; UnityEngine.Object.Destroy(p.gameObject); katalog.PartPropertyList.Remove("gauge_1"); }
    }

    [Fact]
    public void EinkaufHoltFehlteilAusDemLager()
    {
        var coupe = Auto("car_coupe");
        var p = Ausgebaut(coupe, "door_front_left_1");
        var lager = UnityEngine.Object.FindObjectOfType<Warehouse>();
        var tuer = new Item("door_front_left_1") { Condition = 0.8f };
        // Warehouse 0 is selected first so the door goes into that warehouse.
        lager.SelectWarehouse(0, "");
        lager.Add(tuer);
        try
        {
            Reiter("Einkauf", "Einkaufsliste");
            w.Bis("Ins Inventar holen", 5, "klick Coupe 3.0");
            w.Bis("ins Inventar holen?", 3, "klick Ins Inventar holen");
            string bild = w.Bis("aus dem Lager ins Inventar geholt", 3, "klick Ja");
            Assert.Contains("aus dem Lager ins Inventar geholt", bild);
            // The fetched door must keep its 0.8 condition, within float tolerance.
            Assert.Contains(Inventar.Items, i => i.ID == "door_front_left_1" && Math.Abs(i.Condition - 0.8f) < 0.001f);
            // Checked by reference across all warehouse lists: this exact item must be gone.
            Assert.DoesNotContain(lager.warehouseList.SelectMany(e => e), i => i == tuer);
        }
        finally { p.IsUnmounted = false; UnityEngine.Object.Destroy(p.gameObject); }
    }

    [Fact]
    public void MotorbauZeigtStuecklisteDesMotorsAufDemStaender()
    {
        // The state puts an engine_i4_16 on the workshop's engine stand, two of its five parts on (the spark plug a tuned one).
        var tuning = Teil("t_sparkplug_1", 1f);
        try
        {
            string bild = Reiter("Motorbau", "Motorstaender: Vierzylinder 1.6");
            bild = w.Bis("auf dem Ständer", 5, "klick Motorstaender: Vierzylinder 1.6");
            Assert.Contains("Vierzylinder 1.6: auf dem Ständer - 2 von 5 Teilen eingebaut", bild);
            Assert.Contains("3x fehlt", bild);
            // A tuned spark plug in the inventory covers one of the three (TuningDeckt).
            Assert.Contains("1 als Tuningteil", bild);
        }
        finally { Inventar.Delete(tuning); w.Start.Befehl("klick < Motor wählen"); }
    }

    [Fact]
    public void LagerLegtGesuchteTeileInsLager()
    {
        var haube = Teil("hood_1", 0.6f);
        Reiter("Lager", "einlagern");
        // The count includes hoods already held, so the button label reads e.g. "2 Stück
        // einlagern" with one old and one new hood.
        int hauben = Stueck("hood_1");
        Suchen("Motorhaube", hauben + " Stück einlagern");
        string bild = Klick(hauben + " Stück einlagern", "Ja, einlagern");
        bild = Klick("Ja, einlagern", "gelegt");
        Assert.DoesNotContain(Inventar.Items, i => i == haube);
        // Matched by UID, not by reference.
        Assert.Contains(UnityEngine.Object.FindObjectOfType<Warehouse>().warehouseList.SelectMany(e => e), i => i.UID == haube.UID);
        w.Start.Befehl("klick X");
    }

    [Fact]
    public void FestpreiseNachZustandUndMarge()
    {
        Festpreise.Setzen("hood_1", 250);
        Assert.Equal(250, Festpreise.Preis("hood_1"));
        // 250 × 0.735 = 183.75, which must give 185.
        Assert.Equal(185, Festpreise.Fuer("hood_1", 0.735f));
        // Condition 0 still gives 1, and condition above 1 is capped at the full 250.
        Assert.Equal(1, Festpreise.Fuer("hood_1", 0f));
        Assert.Equal(250, Festpreise.Fuer("hood_1", 1.5f));
        // An unknown ID has no price: 0.
        Assert.Equal(0, Festpreise.Fuer("gibtsnicht", 1f));
        // Setting 0 removes the fixed price.
        Festpreise.Setzen("hood_1", 0);
        Assert.Equal(0, Festpreise.Preis("hood_1"));
        Assert.Equal(0, Festpreise.Automatisch(0));
        // Automatisch adds Konfig.Marge percent and rounds up: with a margin of 20, 101 gives
        // 121.2, so 122.
        Assert.Equal((int)Math.Ceiling(101 * (100 + Konfig.Marge) / 100.0), Festpreise.Automatisch(101));
    }

    [Fact]
    public void KompatibilitaetAusDenMitgeliefertenDaten()
    {
        // Sorted because the order of car names is not part of the check.
        Assert.Equal(new[] { "Coupe 3.0", "Kombi 1.6" }, Kompatibilitaet.AutoNamen("sparkplug_1").OrderBy(n => n));
        Assert.Equal(new[] { "Kombi 1.6" }, Kompatibilitaet.AutoNamen("shock_1"));
        // Car-specific part IDs such as "car_coupe-hood" map to that one car, and unknown cars to
        // none.
        Assert.Equal(new[] { "Coupe 3.0" }, Kompatibilitaet.AutoNamen("car_coupe-hood"));
        Assert.Empty(Kompatibilitaet.AutoNamen("car_gibtsnicht-hood"));
        Assert.Equal("Kombi 1.6", Kompatibilitaet.AutoName("car_kombi"));
        Assert.Contains("Serienfelge an 2 Auto(s): Coupe 3.0 (17 Zoll), Kombi 1.6 (15 Zoll)", Kompatibilitaet.Zu("item", "rim_1"));
        Assert.Contains("Keine Serienfelge - passt an jedes Auto mit gleichem Durchmesser.", Kompatibilitaet.Zu("item", "rim_9"));
        Assert.Contains(Kompatibilitaet.Zu("item", "oilpan_1"), z => z.StartsWith("Passt in 2 Motor(en)"));
        Assert.Contains("Serienmässig in 2 Auto(s): Coupe 3.0, Kombi 1.6", Kompatibilitaet.Zu("item", "oilpan_1"));
        // The "car" kind yields no lines.
        Assert.Empty(Kompatibilitaet.Zu("car", "car_kombi"));
    }

    [Fact]
    public void ReparierenMachtTeilHeilUndKostetGeld()
    {
        var haube = Teil("hood_1", 0.9f);
        Reiter("Reparieren", "Zustand bis");
        Suchen("Motorhaube", "Teile bis 100 % reparieren");
        int geld = GlobalData.PlayerMoney;
        Klick("Teile bis 100 % reparieren", "Ja, reparieren");
        string bild = Klick("Ja, reparieren", "Teile repariert");
        Assert.True(GlobalData.PlayerMoney < geld);
        // Only a change is asserted, not the final condition or the exact cost.
        Assert.NotEqual(0.9f, haube.Condition);
        w.Start.Befehl("klick X");
    }

    [Fact]
    public void ReparierenOhneGeldLaesstTeilWieEsIst()
    {
        var haube = Teil("hood_1", 0.5f);
        int geld = GlobalData.PlayerMoney;
        // Zero money must block every repair; the old amount is restored in finally.
        GlobalData.PlayerMoney = 0;
        try
        {
            Reiter("Reparieren", "Zustand bis");
            Suchen("Motorhaube", "Teile bis 100 % reparieren");
            Klick("Teile bis 100 % reparieren", "Ja, reparieren");
            string bild = Klick("Ja, reparieren", "Teile repariert");
            Assert.Contains("0 Teile repariert", bild);
            Assert.Contains("Das Geld reichte nicht für alle.", bild);
            // Exact equality: not even a partial repair may happen.
            Assert.Equal(0.5f, haube.Condition);
            Assert.Equal(0, GlobalData.PlayerMoney);
        }
        finally { GlobalData.PlayerMoney = geld; w.Start.Befehl("klick X"); }
    }

    [Fact]
    public void VerwertenMachtSchrottpunkte()
    {
        // A badly worn door is scrapped for scrap points.
        var tuer = Teil("door_front_left_1", 0.1f);
        int punkte = GlobalData.PlayerScraps;
        Reiter("Verwerten", "Zustand bis");
        // The button label carries an estimate ("etwa") of the points.
        Suchen("Tuer vorne", "verwerten - etwa");
        Klick("Teile verwerten", "Ja, verwerten");
        Klick("Ja, verwerten", "verwertet");
        Assert.DoesNotContain(Inventar.Items, i => i == tuer);
        Assert.True(GlobalData.PlayerScraps > punkte);
        w.Start.Befehl("klick X");
    }

    [Fact]
    public void SchilderEigeneVorlageUndOriginalKaufen()
    {
        // A plate template is created over the API as anna before the window opens.
        w.Als("anna", HttpMethod.Post, "/api/schilder", "{\"vorlage\":\"Werkstatt\",\"text\":\"WS-T 7\"}");
        // F6 is pressed before the workshop opens.
        w.Start.Befehl("taste F6");
        string bild = Reiter("Schilder", "WS-T 7");
        Assert.Contains("WS-T 7  Werkstatt", bild);
        // The template must also appear among the game's own license plates.
        Assert.Contains(UnityEngine.Object.FindObjectOfType<GameInventory>().LicensePlates, p => p.name == "Werkstatt");
        int geld = GlobalData.PlayerMoney, vorher = Stueck(Schilder.TeilId);
        bild = Klick("1 kaufen", "WS-T 7 (Werkstatt) im Inventar");
        // One plate costs 1000 CR.
        Assert.Equal(geld - 1000, GlobalData.PlayerMoney);
        // Null-conditional access because not every item has plate data.
        Assert.Contains(Inventar.Items, i => i.ID == Schilder.TeilId && i.LPData?.Custom?.Trim() == "WS-T 7" && i.LPData.Name == "Werkstatt");
        Assert.Equal(vorher + 1, Stueck(Schilder.TeilId));
    }

    [Fact]
    public void KostenZeigtKaufpreisUndGewinnJeAuto()
    {
        // Name, purchase price and origin of the state's kombi.
        string bild = Reiter("Kosten", "Verkaufswert laut Spiel");
        // Amounts use an apostrophe as thousands separator.
        bild = w.Bis("6'000", 3, "klick Kombi 1.6");
        Assert.Contains("Kombi 1.6\nHerkunft: Schrottplatz\nKaufpreis  6'000 CR", bild);
        Assert.Contains("Verkaufswert laut Spiel  8'000 CR", bild);
        // Profit is the game's 8'000 sale value minus the 6'000 purchase price.
        Assert.Contains("Gewinn, wenn jetzt verkauft  +2'000 CR", bild);
    }

    [Fact]
    public void ParkhausBuchtMarkeReserveUndInsInventar()
    {
        var lager = UnityEngine.Object.FindObjectOfType<Warehouse>();
        // 66 % condition makes the entry clickable later by its "66 %" label.
        var topf = new Item("muffler_1") { Condition = 0.66f, ConditionToShow = 0.66f };
        lager.SelectWarehouse(0, "");
        lager.Add(topf);
        var park = UnityEngine.Object.FindObjectOfType<ProfileManager>().GetSelectedProfileData(false).carsOnParking;
        // Parking slot 0 is saved and put back in finally, because fetching changes it.
        var gespeichert = park[0];
        var orte = CarLoaderPlaces.Get();
        try
        {
            string bild = Reiter("Parkhaus", "Autos im Parkhaus");
            w.Bis("Einfahrt 3", 3, "klick automatisch");
            bild = w.Bis("Hebebühne 1", 3, "klick Einfahrt 3");
            // Choosing entrance 3 must store FLOOR_1 as the wished bay; the screen is the failure
            // message.
            Assert.True(CarPlace.FLOOR_1 == ParkhausBucht.Wunsch, bild);

            w.Bis("Kennzeichen WS-P 303", 3, "klick Kombi 1.6");
            w.Bis("verkaufen\n", 3, "klick verkaufen");
            // The "verkaufen" mark is stored under the plate, not the car model.
            Assert.Equal("verkaufen", ParkhausMarken.Von("WS-P 303"));
            w.Bis("Zubehör für", 3, "klick Hinzufügen");
            // Clicking the muffler reserves it for that plate.
            bild = w.Bis("1 reserviert", 3, "klick 66 %");
            Assert.Contains(ParkhausReserve.Fuer("WS-P 303"), r => r.Uid == topf.UID);
            w.Start.Befehl("klick Fertig");

            // The player fetches the car in the game's parking window: it goes to the wished bay.
            w.Start.Befehl("holen 0");
            // The fetched car lands on the wished bay, after which the wish is cleared, so it
            // holds for one fetch only.
            Assert.Equal("car_kombi", orte.GetCarLoaderForPlace(CarPlace.FLOOR_1).carToLoad);
            Assert.Null(ParkhausBucht.Wunsch);

            bild = w.Bis("im Lager reserviert", 10, "klick Neu");
            // The reserved muffler can be moved from the warehouse into the inventory.
            bild = w.Bis("im Inventar", 5, "klick Ins Inventar");
            Assert.Contains(Inventar.Items, i => i.UID == topf.UID);
        }
        finally
        {
            // An empty mark clears the plate's entry.
            ParkhausMarken.Setzen("WS-P 303", "");
            // Parks the car back only if place 3 is occupied, so cleanup also runs when the test
            // failed earlier.
            if (CMS.Managers.CarPlaceManager.GetPlaceIsOccupied(3)) w.Start.Befehl("parken 3");
            park[0] = gespeichert;
            w.Start.Befehl("klick < Zurück");
        }
    }
}
