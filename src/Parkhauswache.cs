/*
 * While An is set, the parking garage is checked every two seconds and each occupied slot is
 * logged with its car and plate. The first check logs the full occupancy. Later checks compare
 * with the previous snapshot and log only slots that changed, appeared or vanished. SzeneGeladen
 * makes the next Tick check at once.
 */
using System;
using System.Net.Http;
using System.IO.Compression;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CMS21_Multiplayer {
    // ------------------------------------------------------------------
    // Parkhaus-Wache: meldet jede Aenderung der Parkhaus-Belegung.
    // ------------------------------------------------------------------
    internal static class Parkhauswache {
        public static bool An;
        /// <summary>
        /// This is the previous snapshot, mapping slot index to car and plate. It is null until the
        /// first successful check.
        /// </summary>
        static Dictionary<int, string> zuletzt;
        static float naechste;

        public static void SzeneGeladen(string name) {
            if (!An) return;
            MelonLogger.Msg("Parkhauswache: Szene " + name);
            naechste = 0;   // sofort prüfen
        }

        public static void Tick() {
            if (!An || Time.unscaledTime < naechste) return;
            // The next time is set before the work, so a failing check is also retried only after
            // two seconds.
            naechste = Time.unscaledTime + 2.0f;
            try {
                var cars = Spiel.Parkhaus();
                if (cars == null) return;
                var jetzt = new Dictionary<int, string>();
                for (int i = 0; i < cars.Length; i++) {
                    NewCarData c = cars[i];
                    if (Spiel.Belegt(c)) {
                        string nr = "";
                        // An unreadable plate leaves the slot listed with an empty plate.
                        try { nr = Spiel.Werkskennzeichen(c.LicensePlatesData); } catch (Exception) { }
                        jetzt[i] = c.carToLoad + " " + nr;
                    }
                }
                if (zuletzt == null) {
                    MelonLogger.Msg($"Parkhauswache: {jetzt.Count} belegt von {cars.Length} - " +
                        string.Join("; ", jetzt.Select(kv => $"{kv.Key}:{kv.Value}")));
                } else {
                    var aenderungen = new List<string>();
                    foreach (var kv in jetzt) {
                        if (zuletzt.TryGetValue(kv.Key, out string alt)) {
                            if (alt != kv.Value) aenderungen.Add($"{kv.Key}: {alt} -> {kv.Value}");
                        } else aenderungen.Add($"{kv.Key}: neu {kv.Value}");
                    }
                    // Slots that were present before but are missing now are reported as WEG.
                    foreach (var kv in zuletzt)
                        if (!jetzt.ContainsKey(kv.Key)) aenderungen.Add($"{kv.Key}: WEG {kv.Value}");
                    if (aenderungen.Count > 0)
                        MelonLogger.Msg("Parkhauswache: " + string.Join(" | ", aenderungen) +
                            " (jetzt " + jetzt.Count + " belegt, Szene " + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name + ")");
                }
                // This line is skipped when an exception is thrown, so the next check compares
                // against the older snapshot.
                zuletzt = jetzt;
            } catch (Exception e) { MelonLogger.Warning("Parkhauswache: " + e.Message); }
        }
    }
}
