/*
 * Lists damaged parts from inventory and warehouse and turns a selection into scrap points. Teile
 * snapshots each part with UID, storage unit and scrap for all three tiers; Erwartet weights those
 * by the configured shares. Verwerten finds each part again by UID, rolls its tier, deletes it,
 * credits the sum, then saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnityEngine;
using Random = System.Random;

namespace CMS21_Multiplayer;

/// <summary>
/// Snapshot of one part; Verwerten uses only Uid and Einheit to find the live item again.
/// </summary>
internal sealed class VerwertTeil
{
    public long Uid;
    public string Id;
    public string Name;
    public string Kategorie;
    public float Zustand;
    /// <summary>
    /// Scrap for each tier read at listing time; Erwartet uses these, while Verwerten recomputes
    /// scrap from the live item.
    /// </summary>
    public int Erfolg, Bonus, Gross;
    /// <summary>Wie bei ReparTeil; fremde Teile liest Teile() gar nicht erst ein.</summary>
    public bool Gesperrt;
    public bool ImLager => Einheit >= 0;
    /// <summary>
    /// -1 means inventory; otherwise the index of the warehouse unit the part came from.
    /// </summary>
    public int Einheit = -1;
}

/// <summary>
/// Verwertung von Teilen aus Inventar und Lager zu Schrott: pro Teil entscheidet ein
/// Wuerfelwurf ueber die Stufe (Erfolg, Bonus oder Gross).
/// </summary>
internal static class Verwertung
{
    private static readonly Dictionary<string, string> namen = new();
    private static readonly Random wuerfel = new();
    private static bool gelesenGemeldet;

    /// <summary>
    /// Caches one name per item ID, falling back to Spiel.Teilname when localization throws or
    /// returns empty.
    /// </summary>
    private static string Name(Item it)
    {
        if (!namen.TryGetValue(it.ID, out var s))
        {
            try { s = it.GetLocalizedName(); }
            catch (Exception) { s = null; }
            namen[it.ID] = s = string.IsNullOrEmpty(s) ? Spiel.Teilname(it.ID) : s;
        }
        return s;
    }

    /// <summary>Verwertbar ist jedes Teil unter 100 % Zustand.</summary>
    public static bool Verwertbar(Item it) => it != null && Spiel.Angezeigt(it) < 1f;

    private static VerwertTeil Lesen(Item it, int einheit, GameInventory gi) => new()
    {
        Uid = it.UID, Id = it.ID, Name = Name(it), Kategorie = Spiel.Kategorie("item", it.ID, gi), Zustand = Spiel.Angezeigt(it), Einheit = einheit,
        Erfolg = GlobalData.GetScrapFromItem(it, ScrapType.Erfolgs),
        Bonus = GlobalData.GetScrapFromItem(it, ScrapType.Bonus),
        Gross = GlobalData.GetScrapFromItem(it, ScrapType.Gross),
    };

    public static List<VerwertTeil> Teile(bool lager)
    {
        var erg = new List<VerwertTeil>();
        float t0 = Time.realtimeSinceStartup;
        try
        {
            var gi = Spiel.Finde<GameInventory>();
            var inv = Spiel.Inventar()?.GetItems();
            for (int i = 0; inv != null && i < inv.Count; i++)
                if (Verwertbar(inv[i]) && !AngKiste.FremdImInventar(inv[i].UID)) erg.Add(Lesen(inv[i], -1, gi));
            if (lager)
            {
                var listen = Spiel.LagerListen();
                for (int e = 0; e < listen.Count; e++)
                {
                    var li = listen[e];
                    for (int i = 0; li != null && i < li.Count; i++)
                        if (Verwertbar(li[i]) && !AngKiste.FremdImLager(li[i].UID)) erg.Add(Lesen(li[i], e, gi));
                }
            }
        }
        catch (Exception e) { MelonLogger.Warning($"Verwerten: Teile lesen - {e.Message}"); }
        float ms = (Time.realtimeSinceStartup - t0) * 1000f;
        // Logged on the first call and afterwards only for reads slower than 50 ms.
        if (ms > 50f || !gelesenGemeldet) MelonLogger.Msg($"Verwerten: {erg.Count} Teile gelesen in {ms:0} ms");
        gelesenGemeldet = true;
        return erg;
    }

    /// <summary>Anteile fuer den Wuerfelwurf pro Teil.</summary>
    public static VerwertungAnteile Anteile => Tausch.Einstellungen?.Verwertung ?? new();

    /// <summary>Erwarteter Schrott fuer die Auswahl.</summary>
    public static float Erwartet(System.Collections.Generic.IEnumerable<VerwertTeil> teile)
    {
        var a = Anteile;
        float bonus = a.Bonus / 100f, gross = a.Gross / 100f, erfolg = 1f - bonus - gross;
        // Example: Bonus 20, Gross 5 gives Erfolg 0.75; a part worth 10/15/30 expects 7.5 + 3 +
        // 1.5 = 12.
        return teile.Sum(t => erfolg * t.Erfolg + bonus * t.Bonus + gross * t.Gross);
    }

    /// <summary>
    /// Returns the number of parts removed; punkte, stufen and fehler still hold results when a
    /// part aborts the loop.
    /// </summary>
    public static int Verwerten(System.Collections.Generic.List<VerwertTeil> auswahl, out int punkte, out int[] stufen, out string fehler)
    {
        punkte = 0;
        stufen = new int[3];
        fehler = null;
        var inv = Spiel.Inventar();
        if (inv == null) { fehler = "Kein Inventar - das geht nur in der Werkstatt."; return 0; }
        Warehouse w = null;
        if (auswahl.Any(t => t.ImLager))
        {
            w = Spiel.Lagerhaus();
            if (w == null) { fehler = "Kein Lager in der Szene."; return 0; }
            // Bei offenem Lagerfenster des Spiels nicht verwerten.
            if (Spiel.LagerFensterOffen(true) == true) { fehler = "Das Lagerfenster des Spiels ist offen - bitte erst schliessen, dann verwerten."; return 0; }
        }
        var a = Anteile;
        int start = GlobalData.PlayerScraps, zerlegt = 0;
        MelonLogger.Msg($"Verwerten: {auswahl.Count} Teile, Anteile Bonus {a.Bonus} %, Gross {a.Gross} %, Schrott vorher {start}");
        try
        {
            foreach (var s in auswahl)
            {
                var it = s.ImLager ? Suchen(w, s.Einheit, s.Uid) : inv.GetItem(s.Uid);
                // Parts gone since listing, or no longer below 100 %, are skipped without
                // counting.
                if (!Verwertbar(it)) continue;
                double zahl = wuerfel.NextDouble() * 100;
                // One roll in 0–100: below Gross gives Gross, below Gross + Bonus gives Bonus,
                // else Erfolg. With Gross 5 and Bonus 20, 3 is Gross, 17 Bonus, 60 Erfolg.
                var stufe = zahl < a.Gross ? ScrapType.Gross : zahl < a.Gross + a.Bonus ? ScrapType.Bonus : ScrapType.Erfolgs;
                int schrott = GlobalData.GetScrapFromItem(it, stufe);
                if (s.ImLager)
                {
                    if (s.Einheit == w.SelectedOption) w.Delete(it);
                    else if (!Spiel.AusEinheitEntfernen(w, s.Einheit, s.Uid))
                        throw new InvalidOperationException($"UID {s.Uid} nicht in Einheit {s.Einheit}");
                    // Any part still present stops the loop, so nothing is counted twice.
                    if (Spiel.InSzenenLager(w, s.Uid)) throw new InvalidOperationException($"{s.Id}: das Lager gab das Teil nicht frei");
                }
                else
                {
                    inv.Delete(it);
                    if (inv.GetItem(s.Uid) != null) throw new InvalidOperationException($"{s.Id}: das Inventar gab das Teil nicht frei");
                }
                punkte += schrott; stufen[(int)stufe]++; zerlegt++;
            }
        }
        catch (Exception ex) { fehler = $"Nach {zerlegt} Teilen abgebrochen: {ex.Message}"; MelonLogger.Warning("Verwerten: " + ex); }
        // Added after the loop so parts removed before an abort still pay out.
        if (punkte > 0) GlobalData.AddPlayerScraps(punkte);
        if (zerlegt > 0 && !Spiel.Speichern()) fehler += " Speichern ging nicht - bitte im Spiel speichern.";
        MelonLogger.Msg($"Verwerten: {zerlegt} Teile, {stufen[0]}x Erfolg, {stufen[1]}x Bonus, {stufen[2]}x Gross = {punkte} Punkte; " +
                        $"Schrott {start} -> {GlobalData.PlayerScraps}{(fehler != null ? " - " + fehler : "")}");
        return zerlegt;
    }

    /// <summary>
    /// Returns null when the unit index is out of range or the UID is absent.
    /// </summary>
    private static Item Suchen(Warehouse w, int e, long uid)
    {
        var listen = w.warehouseList;
        if (listen == null || e < 0 || e >= listen.Count) return null;
        var li = listen[e];
        for (int i = 0; li != null && i < li.Count; i++) if (li[i] != null && li[i].UID == uid) return li[i];
        return null;
    }
}
