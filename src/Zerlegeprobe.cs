/*
 * Debug probe of the inventory. When switched on and in the workshop, Tick takes a snapshot at
 * most once per unscaled second. Items and groups go into dictionaries keyed by UID, with a
 * describing text as value. Each snapshot is compared with the previous one to log removed, new
 * and changed entries plus money changes. The first tick after a scene load only records a
 * baseline. Knopf runs one of three assembly tests on demand and shows the result, and any
 * exception in Tick switches the probe off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnhollowerRuntimeLib;
using UnityEngine;

namespace CMS21_Multiplayer
{
    /// <summary>
    /// Dauer-Probe der Inventar-Verwaltung: einmal je Sekunde wird sichtbar, wo sich Teile,
    /// Gruppen und Konto veraendern - Anzahl und Inhalt.
    /// </summary>
    static class Zerlegeprobe
    {
        public static bool An;
        static float naechste;
        static int geld;
        static int teileZahl = -1, gruppenZahl = -1;
        static bool namenGemeldet;
        static Dictionary<long, string> teile = new Dictionary<long, string>();
        static Dictionary<long, string> gruppen = new Dictionary<long, string>();

        public static void SzeneGeladen() { teileZahl = gruppenZahl = -1; teile.Clear(); gruppen.Clear(); namenGemeldet = false; }

        public static void Knopf(char k)
        {
            try
            {
                string grund = null;
                // 'W' tests a wheel and 'V' a strut; any other key runs EinRadAuswuchten, which
                // gives no reason, so grund stays null.
                GroupItem item = k == 'W' ? Zusammenbau.EinRad(out grund)
                               : k == 'V' ? Zusammenbau.EinFederbein(out grund) : Zusammenbau.EinRadAuswuchten();
                // Falls back from the group text to the reason, then to a fixed message.
                string t = item != null ? Zusammenbau.GruppeText(item) : grund ?? "nichts Passendes im Inventar";
                MelonLogger.Msg($"Zusammenbauprobe {k}: {t}");
                Tausch.Meldung = $"Probe {k}: {t}";
            }
            catch (Exception e) { MelonLogger.Warning($"Zusammenbauprobe {k}: {e}"); Tausch.Meldung = $"Probe {k}: Fehler {e.Message}"; }
        }

        static string Angaben(Item it)
        {
            string tuning;
            // IsTuning is guarded on its own; when it throws, the entry shows "?" and the rest of
            // the line still appears.
            try { tuning = it.IsTuning(out TuningPart _) ? "ja" : "nein"; } catch (Exception) { tuning = "?"; }
            return $"{it.ID} {it.Condition:0.000} (normal {it.NormalID ?? "-"}, tuning {tuning}, daten {(it.tuningData != null ? "ja" : "nein")}, " +
                   $"Q {it.Quality}, Delle {it.Dent:0.00}, untersucht {it.IsExamined}, rep {it.RepairAmount}{Rad(it)})";
        }

        static string Rad(Item it)
        {
            try
            {
                var d = it.WheelData;
                // Parts with empty wheel data get no wheel suffix.
                if (d.Size == 0 && d.Width == 0 && !d.IsBalanced) return "";
                return $", Rad {d.Width}/{d.Profile} R{d.Size} ET {d.ET} gewuchtet {d.IsBalanced}";
            }
            catch (Exception e) { return ", Rad ? " + e.GetType().Name; }
        }

        public static void Tick()
        {
            if (!An || !Spiel.InWerkstatt || Time.unscaledTime < naechste) return;
            naechste = Time.unscaledTime + 1f;
            try
            {
                var inv = Spiel.Inventar();
                if (inv == null) return;
                if (!namenGemeldet)
                {
                    namenGemeldet = true;
                    // Logged once per scene; a failure here is only noted and does not stop the
                    // probe.
                    try { MelonLogger.Msg("Zerlegeprobe: GetAbsorbersToConnectNames = " + string.Join(", ", CarHelper.GetAbsorbersToConnectNames())); }
                    catch (Exception e) { MelonLogger.Msg("Zerlegeprobe: GetAbsorbersToConnectNames " + e.Message); }
                }
                // -1 marks a null list, as distinct from an empty one.
                int zahl = inv.GetItems()?.Count ?? -1, groups = inv.GetGroups()?.Count ?? -1;
                var neuTeile = new Dictionary<long, string>();
                var il = inv.GetItems();
                // Keyed by UID, so a repeated UID keeps only the last item.
                for (int i = 0; il != null && i < il.Count; i++) if (il[i] != null) neuTeile[il[i].UID] = Angaben(il[i]);
                var neuGruppen = new Dictionary<long, string>();
                var gl = inv.GetGroups();
                for (int i = 0; gl != null && i < gl.Count; i++)
                {
                    var g = gl[i];
                    if (g == null) continue;
                    // The group's items, one line each; the comparison below uses the static
                    // teile field.
                    var inhalt = new List<string>();
                    var gst = g.ItemList;
                    for (int j = 0; gst != null && j < gst.Count; j++) if (gst[j] != null) inhalt.Add($"#{gst[j].UID} {Angaben(gst[j])}");
                    neuGruppen[g.UID] = $"{g.ID} normal={g.IsNormalGroup} size {g.Size} [{string.Join(", ", inhalt)}]";
                }
                // Skipped on the first snapshot, since comparing with an empty baseline would
                // report every part as new.
                if (teileZahl >= 0)
                {
                    if (geld != Spiel.Geld) MelonLogger.Msg($"Zerlegeprobe: Konto {geld} -> {Spiel.Geld}");
                    foreach (var x in gruppen.Where(x => !neuGruppen.ContainsKey(x.Key))) MelonLogger.Msg($"Zerlegeprobe: Gruppe weg #{x.Key} {x.Value}");
                    foreach (var x in neuGruppen.Where(x => !gruppen.ContainsKey(x.Key))) MelonLogger.Msg($"Zerlegeprobe: Gruppe neu #{x.Key} {x.Value}");
                    // Text comparison: any change in condition, quality, wheel data or group
                    // contents shows up here.
                    foreach (var x in neuGruppen.Where(x => gruppen.TryGetValue(x.Key, out var g0) && g0 != x.Value)) MelonLogger.Msg($"Zerlegeprobe: Gruppe geaendert #{x.Key} {gruppen[x.Key]} -> {x.Value}");
                    foreach (var x in teile.Where(x => !neuTeile.ContainsKey(x.Key))) MelonLogger.Msg($"Zerlegeprobe: Teil weg #{x.Key} {x.Value}");
                    foreach (var x in neuTeile.Where(x => !teile.ContainsKey(x.Key))) MelonLogger.Msg($"Zerlegeprobe: Teil neu #{x.Key} {x.Value}");
                    foreach (var x in neuTeile.Where(x => teile.TryGetValue(x.Key, out var a) && a != x.Value)) MelonLogger.Msg($"Zerlegeprobe: Teil geaendert #{x.Key} {teile[x.Key]} -> {x.Value}");
                }
                // On the first tick after a reset this line normally appears, because the stored
                // counts are -1.
                if (zahl != teileZahl || groups != gruppenZahl || Spiel.Geld != geld)
                {
                    MelonLogger.Msg($"Zerlegeprobe: Inventar {zahl} Teile, {groups} Gruppen (vorher {teileZahl}/{gruppenZahl}), Konto {Spiel.Geld}");
                }
                // The new snapshot becomes the baseline for the next tick.
                geld = Spiel.Geld; teile = neuTeile; gruppen = neuGruppen; teileZahl = zahl; gruppenZahl = groups;
            }
            catch (Exception e) { MelonLogger.Warning("Zerlegeprobe: " + e.Message); An = false; }
        }
    }
}
