// Stand-in for the game's putting of a car onto a workshop place (from the car park or as a
// customer's car): the car stands with its model's parts and its engine, the saved states laid
// over them; the game keeps the data of the cars on its workshop places. A part sits where the
// state names it ("place/id": under the car's child object of that name, the engine's being the
// car's engine).
using System.Collections.Generic;
using UnityEngine;

public static class Werkstattplatz
{
    /// <summary>The parts of each model, from the state file ("modellteile").</summary>
    public static readonly Dictionary<string, string[]> Modellteile = new Dictionary<string, string[]>();
    /// <summary>The base price of each model, from the state file ("preis" of "modelle").</summary>
    public static readonly Dictionary<string, int> Modellpreise = new Dictionary<string, int>();

    public static CarLoader Aufstellen(NewCarData d, int platz, float zustand = 1f)
    {
        var orte = CarLoaderPlaces.Get();
        if (orte?.carLoaders == null || platz < 0 || platz >= orte.carLoaders.Length) return null;
        if (orte.carLoaders[platz] != null) Object.Destroy(orte.carLoaders[platz].gameObject);
        var car = new GameObject(d.carToLoad).AddComponent<CarLoader>();
        orte.carLoaders[platz] = car;
        car.placeNo = platz;
        car.carToLoad = d.carToLoad; car.ConfigVersion = d.configVersion; car.customerCar = d.customerCar;
        car.carPrice = Modellpreise.TryGetValue(d.carToLoad ?? "", out int preis) ? preis : 0;
        car.CarInfoData = d.CarInfoData ?? new CarInfoData();
        car.LicensePlatesData = d.LicensePlatesData ?? new LicensePlatesData();
        var gi = Object.FindObjectOfType<GameInventory>();
        var teile = new Dictionary<string, PartScript>();
        foreach (var id in Modellteile.TryGetValue(d.carToLoad ?? "", out var t) ? t : new string[0])
            if (gi != null && gi.IsBody(id.Split('/')[^1])) Karosserie(car, id, zustand, false);
            else { var ps = Teil(car.transform, id, zustand, false); teile[ps.id] = ps; }
        foreach (var p in d.PartData)
        {
            string pfad = p?.Path ?? "", id = pfad.Split('/')[^1];
            if (p == null || id.Length == 0) continue;
            if (!teile.TryGetValue(id, out var ps)) teile[id] = ps = Teil(car.transform, pfad.Substring(pfad.IndexOf('/') + 1), p.Condition, p.Unmounted);
            ps.Condition = p.Condition; ps.IsUnmounted = p.Unmounted; ps.tunedID = p.TunedID;
        }
        foreach (var b in d.BodyPartsData)
        {
            if (b == null || string.IsNullOrEmpty(b.Id)) continue;
            var k = car.GetCarPart(b.Id);
            if (k == null) Karosserie(car, b.Id, b.Condition, b.Unmounted);
            else { k.Condition = b.Condition; k.Unmounted = b.Unmounted; car.UpdateCarBodyPart(k); }
        }
        car.CachePartScripts();
        Motor(car);
        Merken();
        return car;
    }

    /// <summary>The car stands with its engine: its object of its model's engine (the place of its engine parts).</summary>
    public static void Motor(CarLoader car)
    {
        car.SetEngine(Ort(car.transform, Object.FindObjectOfType<CarBundleLoader>()?.GetCarEngine(car.carToLoad, car.ConfigVersion) ?? "engine").gameObject);
    }

    /// <summary>The game's data of a car as it stands: its parts and body parts as they are.</summary>
    public static NewCarData Daten(CarLoader carLoader)
    {
        var d = new NewCarData { carToLoad = carLoader.carToLoad, configVersion = carLoader.ConfigVersion, customerCar = carLoader.customerCar,
            CarInfoData = carLoader.CarInfoData, LicensePlatesData = carLoader.LicensePlatesData };
        foreach (var p in carLoader.GetComponentsInChildren<PartScript>(true))
            if (!string.IsNullOrEmpty(p.id)) d.PartData.Add(new PartData { Path = carLoader.carToLoad + "/" + Stelle(p.transform.parent, carLoader.transform) + p.id, TunedID = p.tunedID, Condition = p.Condition, Unmounted = p.IsUnmounted });
        foreach (var b in carLoader.carParts)
            if (b != null) d.BodyPartsData.Add(new BodyPartData { Id = b.name, Condition = b.Condition, Unmounted = b.Unmounted });
        return d;
    }

    /// <summary>The game keeps the data of the car on each workshop place (none where a place is empty).</summary>
    public static void Merken()
    {
        var liste = Object.FindObjectOfType<GameManager>()?.GameDataManager.CarsInGarage;
        var autos = CarLoaderPlaces.Get()?.carLoaders;
        if (liste == null || autos == null) return;
        liste.Clear();
        foreach (var c in autos) liste.Add(string.IsNullOrEmpty(c?.carToLoad) ? null : Daten(c));
    }

    /// <summary>A part's id in the state: a tuning part ("t_" and the part's id, after its place) is that part, tuned.</summary>
    public static (string Teil, string Getunt) Kennung(string id)
    {
        string n = id.Split('/')[^1];
        return n.StartsWith("t_") ? (id[..^n.Length] + n.Substring(2), n) : (id, null);
    }

    /// <summary>A part built into a car or an engine, by its id in the state ("place/id": under that child object).</summary>
    public static PartScript Teil(Transform eltern, string id, float zustand, bool ab)
    {
        var (pfad, getunt) = Kennung(id);
        var orte = pfad.Split('/');
        foreach (var o in orte[..^1]) eltern = Ort(eltern, o);
        string teil = orte[^1];
        var ps = new GameObject(teil).AddComponent<PartScript>();
        ps.id = teil; ps.tunedID = getunt; ps.Condition = zustand; ps.IsUnmounted = ab;
        ps.transform.SetParent(eltern);
        return ps;
    }

    /// <summary>The child object of that name, made where there is none.</summary>
    private static Transform Ort(Transform eltern, string name)
    {
        var t = eltern.Find(name);
        if (t == null) (t = new GameObject(name).transform).SetParent(eltern);
        return t;
    }

    /// <summary>The places between a car and its part ("engine_i4_16/"), empty where it sits on the car.</summary>
    private static string Stelle(Transform t, Transform auto) => t == null || t == auto ? "" : Stelle(t.parent, auto) + t.name + "/";

    /// <summary>A body part on its handle; "place/id" is an interior part on its place (seatLeft ...), the handle carrying its id.</summary>
    private static void Karosserie(CarLoader car, string id, float zustand, bool ab)
    {
        string platz = id.Split('/')[0];
        var h = new GameObject(platz);
        h.transform.SetParent(car.transform);
        if (platz != id) h.AddComponent<InteractiveObject>().id = id.Split('/')[^1];
        var k = new CarPart { name = platz, handle = h, Condition = zustand, Unmounted = ab };
        car.carParts.Add(k);
        car.UpdateCarBodyPart(k);
    }
}
