/*
 * Keeps one text marker per parking-garage car, keyed by licence plate, in a JSON file for each
 * game profile in the MelonLoader user data folder. Laden caches the dictionary for one profile
 * and reads the file again only when Spiel.Profil() reports a different profile. Von reads through
 * that cache. Setzen writes through it and saves the whole dictionary after each change. Farbe
 * gives the UI colour for a marker.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using Newtonsoft.Json;
using UnityEngine;

namespace CMS21_Multiplayer
{
    // Eine Markierung je Parkhaus-Auto, in der Autodatei
    // (UserData\CMS21_Parkhaus_p<Profil>.json).
    internal static class ParkhausMarken
    {
        // "" ist keine Markierung.
        public static readonly string[] Alle = { "", "fertig", "in Arbeit", "Schrott", "verkaufen", "behalten" };

        /// <summary>
        /// The profile the cached dictionary belongs to. Laden reloads whenever Spiel.Profil()
        /// differs from this value.
        /// </summary>
        private static int profil = -99;
        private static Dictionary<string, string> marken = new Dictionary<string, string>();

        private static string Pfad(int p)
        {
            return System.IO.Path.Combine(MelonUtils.UserDataDirectory, $"CMS21_Parkhaus_p{p}.json");
        }

        private static Dictionary<string, string> Laden()
        {
            int p = Spiel.Profil();
            if (p == profil) return marken;
            // This is updated before reading, so after a failed read the empty dictionary stays
            // cached until the profile changes.
            profil = p;
            try
            {
                // A missing file, and a file whose JSON deserializes to null, both give an empty
                // dictionary.
                marken = System.IO.File.Exists(Pfad(p))
                    ? JsonConvert.DeserializeObject<Dictionary<string, string>>(System.IO.File.ReadAllText(Pfad(p)))
                      ?? new Dictionary<string, string>()
                    : new Dictionary<string, string>();
            }
            catch (Exception e)
            {
                MelonLogger.Warning($"Parkhaus-Markierungen lesen: {e.Message}");
                marken = new Dictionary<string, string>();
            }
            return marken;
        }

        public static string Von(string kennzeichen)
        {
            // An empty or null plate, or one with no entry, gives "", which means no marker.
            return !string.IsNullOrEmpty(kennzeichen) && Laden().TryGetValue(kennzeichen, out var m)
                ? m : "";
        }

        public static void Setzen(string kennzeichen, string marke)
        {
            if (string.IsNullOrEmpty(kennzeichen)) return;
            var d = Laden();
            // An empty marker removes the entry, so "unmarked" is never stored in the file.
            if (string.IsNullOrEmpty(marke)) d.Remove(kennzeichen);
            else d[kennzeichen] = marke;
            // profil was just set by Laden to the current profile, so the file written matches the
            // dictionary. If the write fails, the change stays in memory only.
            try { System.IO.File.WriteAllText(Pfad(profil), JsonConvert.SerializeObject(d)); }
            catch (Exception e) { MelonLogger.Warning($"Parkhaus-Markierung speichern: {e.Message}"); }
        }

        public static Color Farbe(string marke)
        {
            switch (marke)
            {
                case "fertig": return new Color(0.20f, 0.60f, 0.25f);
                case "in Arbeit": return new Color(0.20f, 0.45f, 0.75f);
                case "Schrott": return new Color(0.75f, 0.15f, 0.15f);
                case "verkaufen": return new Color(0.85f, 0.70f, 0.15f);
                case "behalten": return new Color(0.55f, 0.35f, 0.70f);
                // Used for "" and for any marker not listed above.
                default: return new Color(0.45f, 0.45f, 0.48f);
            }
        }
    }
}
