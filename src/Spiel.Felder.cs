/*
 * Shared state and small data types for the partial Spiel class: lookup tables, caches and record
 * classes that other parts of Spiel fill and read. RadVorrat.Sammeln collects every wheel part
 * with a wanted ID from three sources: the inventory, its groups and a storage snapshot from
 * LagerAbschrift. It filters each part by condition through InventarGutGenug or LagerGutGenug, and
 * by AngKiste ownership. The static helpers at the end turn parts or delegate results into
 * log-friendly strings, catching exceptions from the delegates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CMS.UI;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace CMS21_Multiplayer;

internal static partial class Spiel
{
    private static readonly Dictionary<Type, KeyValuePair<UnityEngine.Object, float>> gefunden = new();

    /// <summary>
    /// Matches a trailing copy counter with optional leading whitespace, such as " (3)" at the end
    /// of "Teil (3)"; digits in the middle of a name do not match because of the $ anchor.
    /// </summary>
    private static readonly Regex stelle = new(@"\s*\(\d+\)$");

    private static int lagerhausSzene = -1;
    private static float lagerFensterGeprueft = -10f;
    private static int lagerFrei = 1;
    private static int lagerFreiGemeldet = -1;
    private static float lagerFreiStand = -10f;
    private static float lagerWahlGesucht = -100f;
    private static Dictionary<string, int> lagerUnterGrenze = new();

    private static readonly HashSet<string> nichtSelbstKaufen = new() { "Nummernschilder" };
    private static readonly HashSet<string> radmassGemeldet = new();
    private static readonly List<string> tuningProben = new();
    private static readonly Dictionary<string, (int, int)> tuningMitT = new();

    /// <summary>
    /// Pairs a shop index from 0 to 11 with its display name; "Nummernschilder" at index 4 also
    /// appears in nichtSelbstKaufen and katalogOhneShop.
    /// </summary>
    private static readonly (int, string)[] shopNamen =
    {
        (0, "Ersatzteile"), (1, "Karosserieteile"), (2, "Innenausstattung"), (3, "Reifen"), (4, "Nummernschilder"),
        (5, "Tuningteile"), (6, "Karosserie-Tuning"), (7, "Felgen"), (8, "Tuning Getriebe"), (9, "Elektronik Shop"),
        (10, "Karosserieteile Workshop"), (11, "Zubehoershop"),
    };

    public static readonly string[] KategorieNamen =
        { "Alle", "Motor", "Aufhaengung", "Bremsen", "Abgas", "Getriebe", "Karosserie", "Raeder", "Gruppen", "Autos", "Sonstiges" };

    private static readonly Dictionary<string, string> kategorien = new();

    /// <summary>
    /// Maps a part's shop group key to one of the KategorieNamen entries; Rims, Tires and Wheels
    /// all fall into the single category "Raeder".
    /// </summary>
    private static readonly Dictionary<string, string> shopGruppen = new()
    {
        ["Engine"] = "Motor", ["Suspension"] = "Aufhaengung", ["Brakes"] = "Bremsen", ["Exhaust"] = "Abgas",
        ["Gearbox"] = "Getriebe", ["Body"] = "Karosserie", ["Rims"] = "Raeder", ["Tires"] = "Raeder", ["Wheels"] = "Raeder",
    };

    private static readonly HashSet<string> unbekannteGruppen = new();
    private static readonly HashSet<string> katalogOhneShop = new() { "Nummernschilder" };
    private static readonly Dictionary<string, RadGrenzen> radGrenzen = new();
    private static readonly Dictionary<string, int> listenpreise = new();
    private static readonly Dictionary<string, string> tuningHinweise = new();

    private static readonly Dictionary<int, long> dateizeitBeimStart = new();

    /// <summary>
    /// Captured once, in UTC ticks, when the Spiel type is initialized.
    /// </summary>
    public static readonly long SitzungStart = DateTime.UtcNow.Ticks;

    private static readonly List<UnityEngine.Behaviour> angehalten = new();

    public class BlockInfo { public bool ImInventar; public float Zustand; }

    public sealed class Lagerstueck { public long Uid; public string Id; public float Zustand; public int Einheit; public int G; public int B; public int P; }

    public sealed class Lagergruppe { public long Uid; public List<Lagerstueck> Teile = new(); }

    public sealed class LagerBild
    {
        public string Signatur;
        public float Zeit;
        public List<Lagerstueck> Teile = new();
        public List<Lagergruppe> Gruppen = new();
    }

    internal sealed class UiStand
    {
        public bool Raycaster;
        public bool RaycasterFlag;
        public bool Block;
        public List<WindowID> Fenster = new();

        /// <summary>
        /// Off is written in capitals as "AUS", which makes a disabled raycaster stand out in a log
        /// line.
        /// </summary>
        public override string ToString()
            => $"Raycaster {(Raycaster ? "an" : "AUS")} (Flag {RaycasterFlag}, Block {Block})" +
               $", Fenster [{string.Join(", ", Fenster)}]";
    }

    internal sealed class Rad
    {
        public string Tire;
        public string Rim;
        public float Size;
        public float Width;
        public float Profile;
        public int ET;
    }

    private sealed class RadVorrat
    {
        public readonly List<Item> Inv = new();
        public readonly List<Item> InvGruppe = new();
        public readonly List<Lagerstueck> Lager = new();
        public readonly List<Lagerstueck> LagerGruppe = new();

        /// <summary>
        /// Wheel parts whose ID is in ids, split by source; mitGruppen false leaves InvGruppe and
        /// LagerGruppe empty.
        /// </summary>
        public static RadVorrat Sammeln(ICollection<string> ids, bool mitGruppen)
        {
            var rv = new RadVorrat();

            var inv = Spiel.Inventar()?.GetItems();
            // A loose inventory item counts if its condition is good enough or AngKiste always
            // counts its UID, and it is skipped if AngKiste marks it as foreign.
            for (var i = 0; inv != null && i < inv.Count; i++)
                if (inv[i] != null && ids.Contains(inv[i].ID) && (Spiel.InventarGutGenug(inv[i].Condition) || AngKiste.ZaehltImmer(inv[i].UID)) &&
                    !AngKiste.FremdImInventar(inv[i].UID))
                    rv.Inv.Add(inv[i]);

            // Any exception while reading inventory groups is swallowed, so the loose and storage
            // results still come back; InvGruppe keeps whatever was added before the failure.
            if (mitGruppen)
                try
                {
                    var gruppen = Spiel.Inventar()?.GetGroups();
                    for (var j = 0; gruppen != null && j < gruppen.Count; j++)
                    {
                        if (gruppen[j] == null || AngKiste.FremdImInventar(gruppen[j].UID)) continue;
                        var teile = gruppen[j]?.ItemList;
                        // For grouped items the ZaehltImmer exception is decided by the group's
                        // UID, not by the item's own UID.
                        for (var k = 0; teile != null && k < teile.Count; k++)
                            if (teile[k] != null && ids.Contains(teile[k].ID) && (Spiel.InventarGutGenug(teile[k].Condition) || AngKiste.ZaehltImmer(gruppen[j].UID)))
                                rv.InvGruppe.Add(teile[k]);
                    }
                }
                catch (Exception) { }

            // Storage is read from the LagerAbschrift snapshot, not from live objects, and is
            // filtered with LagerGutGenug instead of the inventory threshold.
            var lb = Spiel.LagerAbschrift();
            foreach (var t in lb.Teile)
                if (ids.Contains(t.Id) && (Spiel.LagerGutGenug(t.Zustand) || AngKiste.ZaehltImmer(t.Uid)) &&
                    !AngKiste.FremdImLager(t.Uid)) rv.Lager.Add(t);

            if (mitGruppen) foreach (var g in lb.Gruppen)
                {
                    if (AngKiste.FremdImLager(g.Uid)) continue;
                    // Checked once per group; a true value admits every matching part of that
                    // group, whatever its condition.
                    var eig = AngKiste.ZaehltImmer(g.Uid);
                    foreach (var t in g.Teile)
                        if (ids.Contains(t.Id) && (Spiel.LagerGutGenug(t.Zustand) || eig)) rv.LagerGruppe.Add(t);
                }
            return rv;
        }
    }

    private sealed class Fundort { public string Shop; public int Preis; }

    public sealed class RadGrenzen
    {
        /// <summary>
        /// Only EtMax gets an initializer, so BMin, BMax, PMin, PMax and EtMin start at 0 until
        /// set.
        /// </summary>
        public int BMin, BMax, PMin, PMax, EtMin, EtMax = 50;
        public int GMin = 12, GMax = 25;
        public int BSchritt = 10, PSchritt = 5, EtSchritt = 5;
    }

    internal class ParkhausAuto
    {
        public int Platz;
        public string Id, Name, Kennzeichen;
        public int TeileDa, TeileAus, KaroDa, KaroAus;
        /// <summary>
        /// True when body parts are present and the present mechanical parts are at most a tenth of
        /// all of them; for example, TeileDa 3 and TeileAus 27 give 30 &lt;= 30, so it is true.
        /// </summary>
        public bool NurKarosserie => KaroDa > 0 && TeileDa * 10 <= (TeileDa + TeileAus);
        /// <summary>
        /// Needs at least one present part, so a car with no counted parts is never complete.
        /// </summary>
        public bool Komplett => TeileAus == 0 && KaroAus == 0 && TeileDa > 0;
        public string Schild = "";
        public float Mechanik = -1, Karosserie = -1, Schlechtestes = -1;
    }

    internal class Verkaufswert
    {
        public int Wert, Bonus, Grundpreis;
        /// <summary>
        /// Whatever remains of the value after the base price and bonus, clamped at zero; for
        /// example, Wert 12000, Grundpreis 9000 and Bonus 1500 give 1500, and a sum above Wert
        /// gives 0.
        /// </summary>
        public int Tuning => Math.Max(0, Wert - Grundpreis - Bonus);
        public float Mechanik, Karosserie;
    }


    internal class ZustandZeile
    {
        public string Titel, Text;
        public float Anteil;
    }

    internal class AutoKennung
    {
        public string Id;
        public string Name;
        public bool Kunde;
        public int Kaufpreis;
    }

    private static readonly Dictionary<CarFrom, string> herkunft = new()
    {
        [CarFrom.Scrapyard] = "Schrottplatz", [CarFrom.Barn] = "Scheune", [CarFrom.Order] = "Auftrag",
        [CarFrom.Mission] = "Mission", [CarFrom.Auction] = "Auktion", [CarFrom.CarDealer] = "Autohaus",
    };

    /// <summary>
    /// Case-insensitive and unanchored, so it hits any name that contains one of these fragments,
    /// for example "LicensePlate" or "carGuid".
    /// </summary>
    private static readonly Regex kennungsName = new("(?i)guid|plate|licen|uid|vin|serial");

    private static readonly string[] Plaetze =
        { "Stellplatz 1", "Stellplatz 2", "Stellplatz 3", "Hebebuehne 1", "Hebebuehne 2", "Lackierkabine", "Pruefstand", "Diagnosepfad", "Autowaesche" };

    private static readonly Dictionary<string, int> abStufe = new();

    private static readonly Dictionary<string, string> teileHinweise = new();

    public static readonly string[] BremsscheibenTuning =
        { "tarczaWentylowana_1B", "tarczaWentylowana_2", "tarczaWentylowana_2B", "tarczaWentylowana_3",
          "tarczaWentylowana_3B", "tarczaWentylowana_4", "tarczaWentylowana_4B", "tarczaWentylowana_5" };

    private static readonly Dictionary<string, UnityEngine.Sprite> bilder = new();

    private static readonly HashSet<string> karosserieGemeldet = new();

    private static readonly Dictionary<string, string> innenraumPlaetze = new()
    {
        { "seatLeft", "Platz: Sitz links" }, { "seatRight", "Platz: Sitz rechts" },
        { "bench", "Platz: Sitzbank" }, { "benchFront", "Platz: Sitzbank vorn" },
        { "steeringWheel", "Platz: Lenkrad" },
    };

    private static readonly HashSet<string> innenraumGemeldet = new();

    public static readonly Dictionary<string, string> MotorTausch = new();

    private static readonly Dictionary<string, string[]> motorAngaben = new();

    private static readonly HashSet<string> motorAngabenGeprueft = new();

    private static readonly HashSet<string> tuningProbeGemeldet = new();

    private static readonly HashSet<string> karoTuningGemeldet = new();

    private static readonly Dictionary<string, string> unterteileStand = new();

    private static readonly Dictionary<string, string> spielAutonamen = new();

    /// <summary>
    /// A null property yields "nicht gefunden" instead of throwing.
    /// </summary>
    internal static string TeilAngaben(PartProperty p) => p == null ? "nicht gefunden" :
        $"Preis {p.Price}, Name \"{p.LocalizedName}\", Gruppe {p.ShopGroup}, Auto {p.CarID}";

    internal static string Zitat(Func<string> f)
    {
        // Quotes a real string so that the text "null" for a null result and an empty result ""
        // stay distinguishable, and turns an exception into "Fehler: " plus its message.
        try { var s = f(); return s == null ? "null" : "\"" + s + "\""; } catch (Exception ex) { return "Fehler: " + ex.Message; }
    }

    internal static string OhneFehler(Func<string> f)
    {
        // Returns null on any exception, so a caller cannot tell a failure from a delegate that
        // returned null.
        try { return f(); } catch (Exception) { return null; }
    }

    internal static string TeilZustand(PartScript t) => t == null ? "null" : $"{t.id}={(t.IsUnmounted ? "aus" : "ein")}";
}
