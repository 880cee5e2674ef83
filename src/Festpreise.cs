/*
 * Keeps fixed part prices in a text file of id=price lines in the MelonLoader user data folder,
 * loads it once on first use and caches it in a dictionary. Lookups and condition-scaled prices
 * read that cache, while Setzen changes it and then rewrites the whole file at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MelonLoader;
using UnityEngine;

namespace CMS21_Multiplayer
{
    // Die festen Teilepreise, je Teil-Kennung in einer eigenen Datei abgelegt.
    internal static class Festpreise
    {
        private static string Pfad => Path.Combine(MelonUtils.UserDataDirectory, "CMS21_Multiplayer_preise.txt");

        private static Dictionary<string, int> preise;

        /// <summary>
        /// Loads lazily. Lines with no '=' or with '=' first are skipped, ids are trimmed, and only
        /// positive integer prices count. A repeated id keeps its last value. A read error is
        /// logged and leaves whatever was parsed so far in the cache, so the file is not read
        /// again.
        /// </summary>
        private static Dictionary<string, int> Liste()
        {
            if (preise != null) return preise;
            preise = new Dictionary<string, int>();
            try
            {
                if (File.Exists(Pfad))
                {
                    foreach (var zeile in File.ReadAllLines(Pfad))
                    {
                        var trenn = zeile.IndexOf('=');
                        if (trenn <= 0) continue;
                        var id = zeile.Substring(0, trenn).Trim();
                        if (id.Length > 0 && int.TryParse(zeile.Substring(trenn + 1).Trim(), out var n) && n > 0)
                            preise[id] = n;
                    }
                }
            }
            catch (Exception ex) { MelonLogger.Warning("Feste Preise nicht lesbar: " + ex.Message); }
            return preise;
        }

        public static int Anzahl => Liste().Count;
        public static IEnumerable<string> Ids => Liste().Keys;

        public static int Preis(string id)
            => id != null && Liste().TryGetValue(id, out var n) ? n : 0;

        // Der Preis eines Stücks je nach Zustand, mindestens 1.
        public static int Fuer(string id, float zustand)
        {
            var p = Preis(id);
            if (p <= 0) return 0;
            // The condition is clamped to 0..1 and rounded to whole percent, then the price is
            // scaled with ceiling division. For example, price 250 at 0.333 gives 33 %, and (8250
            // + 99) / 100 = 83.
            var prozent = (long)Math.Round(Mathf.Clamp01(zustand) * 100, MidpointRounding.AwayFromZero);
            // At condition 0 the division gives 0, which Math.Max raises to the minimum of 1.
            return (int)Math.Max(1L, ((long)p * prozent + 99) / 100);
        }

        // Preis aus dem Wert samt Marge, aufgerundet; 0, wenn der Wert nicht positiv ist.
        public static int Automatisch(int wert) => wert > 0 ? Mathf.CeilToInt(wert * (100 + Konfig.Marge) / 100f) : 0;

        public static void Setzen(string id, int preis)
        {
            if (string.IsNullOrEmpty(id)) return;
            // A price of zero or less removes the id, so Preis returns 0 for it again.
            if (preis > 0) Liste()[id] = preis;
            else Liste().Remove(id);
            try
            {
                File.WriteAllLines(Pfad, Liste().OrderBy(e => e.Key)
                    .Select(e => string.Format(CultureInfo.InvariantCulture, "{0}={1}", e.Key, e.Value)).ToArray());
            }
            catch (Exception ex) { MelonLogger.Warning("Feste Preise nicht gespeichert: " + ex.Message); }
        }
    }
}
