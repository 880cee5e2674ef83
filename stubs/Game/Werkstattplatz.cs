// Stand-in for the game's putting of a car onto a workshop place (from the car park or as a
// customer's car): the car stands with its model's parts, the saved states laid over them.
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
            if (gi != null && gi.IsBody(id)) Karosserie(car, id, zustand, false);
            else teile[id] = Teil(car.transform, id, zustand, false);
        foreach (var p in d.PartData)
        {
            string id = (p?.Path ?? "").Split('/')[^1];
            if (p == null || id.Length == 0) continue;
            if (teile.TryGetValue(id, out var ps)) { ps.Condition = p.Condition; ps.IsUnmounted = p.Unmounted; }
            else teile[id] = Teil(car.transform, id, p.Condition, p.Unmounted);
        }
        foreach (var b in d.BodyPartsData)
        {
            if (b == null || string.IsNullOrEmpty(b.Id)) continue;
            var k = car.GetCarPart(b.Id);
            if (k == null) Karosserie(car, b.Id, b.Condition, b.Unmounted);
            else { k.Condition = b.Condition; k.Unmounted = b.Unmounted; car.UpdateCarBodyPart(k); }
        }
        car.CachePartScripts();
        return car;
    }

    /// <summary>A part built into a car or an engine.</summary>
    public static PartScript Teil(Transform eltern, string id, float zustand, bool ab)
    {
        var ps = new GameObject(id).AddComponent<PartScript>();
        ps.id = id; ps.Condition = zustand; ps.IsUnmounted = ab;
        ps.transform.SetParent(eltern);
        return ps;
    }

    private static void Karosserie(CarLoader car, string id, float zustand, bool ab)
    {
        var h = new GameObject(id);
        h.transform.SetParent(car.transform);
        var k = new CarPart { name = id, handle = h, Condition = zustand, Unmounted = ab };
        car.carParts.Add(k);
        car.UpdateCarBodyPart(k);
    }
}
