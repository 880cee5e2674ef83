// Stand-in for the game's save loading: builds the workshop (money, profile, inventory, warehouse,
// shop catalogue, cars on the workshop places and in the car park, the cars' vehicle models, the
// engine stand, the junkyard's models) from a small JSON state file.
using System.IO;
using System.Linq;
using System.Text.Json;
using UnhollowerBaseLib;
using UnityEngine;
using L = Il2CppSystem.Collections.Generic;

public static class Spielstand
{
    public static void Laden(string pfad)
    {
        var s = JsonDocument.Parse(File.ReadAllText(pfad)).RootElement;
        GlobalData.PlayerMoney = Zahl(s, "geld");
        GlobalData.PlayerScraps = Zahl(s, "schrott");
        GlobalData.PlayerLevel = Zahl(s, "level");
        GlobalData.UnlockedParkingLevels = 1;
        var welt = new GameObject("Spiel");
        Object.DontDestroyOnLoad(welt);
        welt.AddComponent<GameScript>();
        welt.AddComponent<OrderGenerator>();
        // The garage loader belongs to the workshop scene only; the rest stays across scenes.
        new GameObject("Werkstatt").AddComponent<GarageLoader>();
        // The player's view in the workshop: at the workbench, away from the cars' places, looking down onto the table.
        var kamera = new GameObject("Kamera").AddComponent<Camera>();
        kamera.transform.position = new Vector3(0, 1.6f, 8f);
        kamera.transform.rotation = Quaternion.Euler(45, 0, 0);
        var tisch = GameObject.CreatePrimitive(PrimitiveType.Cube);
        tisch.name = "Tisch";
        tisch.transform.position = new Vector3(0, 0.4f, 9.2f);
        tisch.transform.localScale = new Vector3(1.5f, 0.8f, 1f);
        // So are the car park's lift, the paint shop and the alignment stands with their windows.
        var halle = new GameObject("Halle");
        halle.AddComponent<ParkingManager>(); halle.AddComponent<CMS.UI.Windows.ParkingManagementWindow>();
        halle.AddComponent<CMS.Managers.PaintshopManager>(); GlobalData.CostPaintCar = Zahl(s, "lackierpreis");
        halle.AddComponent<CMS.UI.Windows.WheelsAlignmentWindow>(); halle.AddComponent<CMS.UI.Windows.LampAlignmentWindow>();
        var auftraege = s.GetProperty("auftraege");
        var og = welt.GetComponent<OrderGenerator>();
        og.orderInterval = Kommazahl(auftraege, "alle"); og.orderTimer = Kommazahl(auftraege, "dauer"); og.maxJobs = Zahl(auftraege, "hoechstens");
        foreach (var m in s.GetProperty("modellteile").EnumerateObject())
            Werkstattplatz.Modellteile[m.Name] = m.Value.EnumerateArray().Select(x => x.GetString()).ToArray();
        Motorstaender(s);
        welt.AddComponent<NotificationCenter>();
        var kompetenzen = welt.AddComponent<GameManager>().UpgradeSystem = welt.AddComponent<UpgradeSystem>();
        foreach (var k in s.GetProperty("kompetenzen").EnumerateObject())
            kompetenzen.UpgradesForPoints.Add(new Upgrade { ID = k.Name, Unlocked = new Il2CppStructArray<bool>(k.Value.EnumerateArray().Select(b => b.GetBoolean()).ToArray()) });
        var kaufen = new GameObject("Kauffenster");
        Object.DontDestroyOnLoad(kaufen);
        kaufen.AddComponent<CMS.UI.Windows.ShopBuyWindow>();
        kaufen.AddComponent<CMS.UI.Logic.Shop.PartsPageManager>().shopItems = new[] { kaufen.AddComponent<CMS.UI.Logic.Shop.ShopItem>() };
        kaufen.SetActive(false);
        var einkaufsliste = new GameObject("Einkaufsliste");
        Object.DontDestroyOnLoad(einkaufsliste);
        einkaufsliste.AddComponent<CMS.UI.Windows.ShopListWindow>();
        einkaufsliste.SetActive(false);
        var werkbank = new GameObject("Werkbank");
        Object.DontDestroyOnLoad(werkbank);
        werkbank.AddComponent<CMS.UI.Windows.RepairPartWindow>();
        werkbank.SetActive(false);
        var aufwerten = new GameObject("Aufwerten");
        Object.DontDestroyOnLoad(aufwerten);
        aufwerten.AddComponent<CMS.UI.Logic.Scrap.ScrapUpgrade>();
        aufwerten.SetActive(false);
        var verkauf = new GameObject("Verkaufsblatt");
        Object.DontDestroyOnLoad(verkauf);
        verkauf.AddComponent<CMS.UI.Logic.Tabs.CarInfo.CarSummaryTab>();
        verkauf.SetActive(false);

        var katalog = welt.AddComponent<GameInventory>();
        var bundle = welt.AddComponent<CarBundleLoader>();
        foreach (var k in s.GetProperty("katalog").EnumerateArray())
        {
            var p = new PartProperty { ID = Text(k, "id"), LocalizedName = Text(k, "name"), Price = Zahl(k, "preis"), ShopGroup = Text(k, "shop"), IsBody = Wahr(k, "karosserie"), CanPaint = Wahr(k, "karosserie") };
            katalog.PartPropertyList[p.ID] = p;
            // An entry without a shop (an engine) is named in the catalogue but sold nowhere.
            if (p.ShopGroup == "") continue;
            int shop = Zahl(k, "shopnr");
            if (!katalog.ShopItems.TryGetValue(shop, out var liste)) katalog.ShopItems[shop] = liste = new L.List<PartProperty>();
            liste.Add(p);
        }
        if (s.TryGetProperty("schilder", out var schilder))
            foreach (var sn in schilder.EnumerateArray()) katalog.LicensePlates.Add(new LicensePlate { name = sn.GetString(), color = Color.black });
        foreach (var a in s.GetProperty("modelle").EnumerateArray())
        {
            bundle.CarNamesData.Add(new CarConfigData { CarID = Text(a, "id"), CarName = Text(a, "name"), Engine = Text(a, "motor"), AmountOfConfigs = 1, FileType = "Base" });
            if (a.TryGetProperty("fahrwerk", out var f)) Strecken.Fahrwerke[Text(a, "id")] = f.Clone();
            Werkstattplatz.Modellpreise[Text(a, "id")] = Zahl(a, "preis");
        }
        if (s.TryGetProperty("schrottplatz", out var schrott))
        {
            bundle.SchrottplatzModelle.AddRange(schrott.GetProperty("modelle").EnumerateArray().Select(m => m.GetString()));
            bundle.SchrottplatzPlaetze.AddRange(schrott.GetProperty("plaetze").EnumerateArray().Select(m => m.GetString()));
        }
        // The tyres on the wheels of the workshop's and the car park's cars.
        foreach (var a in s.GetProperty("werkstatt").EnumerateArray().Concat(s.GetProperty("parkhaus").EnumerateArray()))
            if (a.TryGetProperty("reifen", out var r)) Strecken.Reifen[Text(a, "kennzeichen")] = r.Clone();

        var profile = welt.AddComponent<ProfileManager>();
        var parkhaus = s.GetProperty("parkhaus");
        var profil = new ProfileData { name = Text(s, "profil"), level = GlobalData.PlayerLevel, Difficulty = DifficultyLevel.Normal, carsOnParking = new Il2CppReferenceArray<NewCarData>(10) };
        int n = 0;
        foreach (var a in parkhaus.EnumerateArray()) profil.carsOnParking[n++] = AutoDaten(a);
        while (n < profil.carsOnParking.Length) profil.carsOnParking[n++] = new NewCarData();
        profile.profiles.Add(profil);
        // The bought skills stand in the profile too; loading the workshop reads them from there.
        profil.upgradeForPointsData = new UpgradeForPointsData { id = kompetenzen.UpgradesForPoints.ToArray().Select(u => u.ID).ToArray(), unlocked = new L.List<Il2CppStructArray<bool>>() };
        foreach (var u in kompetenzen.UpgradesForPoints) profil.upgradeForPointsData.unlocked.Add(new Il2CppStructArray<bool>((bool[])((bool[])u.Unlocked).Clone()));

        var inventar = welt.AddComponent<Inventory>();
        foreach (var t in s.GetProperty("inventar").EnumerateArray()) inventar.Add(Teil(t), false);
        foreach (var g in s.GetProperty("gruppen").EnumerateArray()) inventar.AddGroup(Gruppe(g));

        var lager = welt.AddComponent<Warehouse>();
        Warehouse.amountOfUnlockedWarehouses = 1;
        lager.warehouseNames.Add("Lager 1");
        foreach (var t in s.GetProperty("lager").EnumerateArray()) lager.Add(Teil(t));

        var autos = new System.Collections.Generic.List<CarLoader>();
        foreach (var a in s.GetProperty("werkstatt").EnumerateArray())
        {
            var go = new GameObject(Text(a, "modell"));
            var car = go.AddComponent<CarLoader>();
            autos.Add(car);
            car.carToLoad = Text(a, "modell");
            car.placeNo = Zahl(a, "platz");
            car.carPrice = Zahl(a, "preis");
            car.customerCar = Wahr(a, "kunde");
            car.CarInfoData = Kauf(a);
            car.LicensePlatesData = new LicensePlatesData { LicensePlateNumberFront = Text(a, "kennzeichen"), LicensePlateNumberRear = Text(a, "kennzeichen"), FactoryLicensePlateNumber = Text(a, "kennzeichen") };
            foreach (var t in a.GetProperty("teile").EnumerateArray()) Einbauen(t, go.transform);
            foreach (var k in a.GetProperty("karosserie").EnumerateArray())
                car.carParts.Add(new CarPart { name = Text(k, "id"), Condition = Kommazahl(k, "zustand") });
            Werkstattplatz.Motor(car);
        }

        var orte = welt.AddComponent<CarLoaderPlaces>();
        orte.places = new Il2CppReferenceArray<Transform>(9);
        orte.carLoaders = new Il2CppReferenceArray<CarLoader>(9);
        for (int i = 0; i < 9; i++)
        {
            orte.places[i] = new GameObject("Platz " + i).transform;
            orte.carLoaders[i] = autos.Find(c => c.placeNo == i);
        }
        Werkstattplatz.Merken();
    }

    private static NewCarData AutoDaten(JsonElement a)
    {
        var d = new NewCarData { carToLoad = Text(a, "modell"), customerCar = Wahr(a, "kunde"), CarInfoData = Kauf(a) };
        d.LicensePlatesData = new LicensePlatesData { LicensePlateNumberFront = Text(a, "kennzeichen"), LicensePlateNumberRear = Text(a, "kennzeichen"), FactoryLicensePlateNumber = Text(a, "kennzeichen") };
        if (a.TryGetProperty("teile", out var teile))
            foreach (var t in teile.EnumerateArray())
            {
                var (teil, getunt) = Werkstattplatz.Kennung(Text(t, "id"));
                d.PartData.Add(new PartData { Path = d.carToLoad + "/" + teil, TunedID = getunt, Condition = Kommazahl(t, "zustand"), Unmounted = Wahr(t, "ausgebaut") });
            }
        if (a.TryGetProperty("karosserie", out var karosserie))
            foreach (var k in karosserie.EnumerateArray()) d.BodyPartsData.Add(new BodyPartData { Id = Text(k, "id"), Condition = Kommazahl(k, "zustand"), Unmounted = Wahr(k, "ausgebaut") });
        return d;
    }

    // Purchase price, origin (CarFrom by name, an order where none is given) and mileage of a car.
    private static CarInfoData Kauf(JsonElement a) => new CarInfoData { BuyPrice = Zahl(a, "kaufpreis"), Mileage = Zahl(a, "km"),
        CarFrom = System.Enum.TryParse<CarFrom>(Text(a, "herkunft"), out var h) ? h : CarFrom.Order };

    // A part of the state, built into a car or an engine.
    private static PartScript Einbauen(JsonElement t, Transform eltern) =>
        Werkstattplatz.Teil(eltern, Text(t, "id"), Kommazahl(t, "zustand"), Wahr(t, "ausgebaut"));

    // The workshop's engine stand; the state can put an engine with its parts on it.
    private static void Motorstaender(JsonElement s)
    {
        var stand = new GameObject("Motorstaender").AddComponent<EngineStandLogic>();
        if (!s.TryGetProperty("motorstaender", out var m)) return;
        var motor = new GameObject(Text(m, "motor"));
        motor.transform.SetParent(stand.transform);
        var gruppe = new GroupItem(motor.name) { IsNormalGroup = true };
        foreach (var t in m.GetProperty("teile").EnumerateArray())
            if (!Einbauen(t, motor.transform).IsUnmounted) gruppe.ItemList.Add(Teil(t));
        gruppe.Size = gruppe.ItemList.Count;
        stand.SetGroupOnEngineStand(gruppe);
        stand.engineGameObject = motor;
    }

    private static Item Teil(JsonElement t)
    {
        var i = new Item(Text(t, "id")) { Condition = Kommazahl(t, "zustand"), ConditionToShow = Kommazahl(t, "zustand") };
        // Rims and tyres carry their size (inches), width, profile and offset.
        if (t.TryGetProperty("rad", out var r)) i.WheelData = new WheelData { Size = Zahl(r, "zoll"), Width = Zahl(r, "breite"), Profile = Zahl(r, "profil"), ET = Zahl(r, "et") };
        return i;
    }

    private static GroupItem Gruppe(JsonElement g)
    {
        var gruppe = new GroupItem(Text(g, "id")) { IsNormalGroup = Wahr(g, "normal") };
        foreach (var t in g.GetProperty("teile").EnumerateArray()) gruppe.ItemList.Add(Teil(t));
        gruppe.Size = gruppe.ItemList.Count;
        return gruppe;
    }

    private static string Text(JsonElement e, string n) => e.TryGetProperty(n, out var v) ? v.GetString() : "";
    private static int Zahl(JsonElement e, string n) => e.TryGetProperty(n, out var v) ? v.GetInt32() : 0;
    private static float Kommazahl(JsonElement e, string n) => e.TryGetProperty(n, out var v) ? v.GetSingle() : 1f;
    private static bool Wahr(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.GetBoolean();
}
