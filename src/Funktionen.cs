/*
 * Answers whether a feature is switched on, from the settings map in Tausch.Einstellungen, and
 * whether a given player has it, from the per-feature exclusion lists in Tausch.Ohne. The string
 * constants are the keys passed to these lookups.
 */
using System.Collections.Generic;

namespace CMS21_Multiplayer
{
    // Schlüssel der Spiel- und Zusatzfunktionen, die der Code prüft.
    internal static class Funktionen
    {
        public const string Geld = "geld";
        public const string Regal = "regal";
        public const string Einkauf = "einkauf";
        public const string Motorbau = "motorbau";
        public const string Lager = "lager";
        public const string Auftraege = "auftraege";
        public const string Rennen = "rennen";
        public const string Leihen = "leihen";
        public const string Autodoktoren = "autodoktoren";
        public const string Schrottplatz = "schrottplatz";
        public const string Verwertung = "verwertung";
        public const string Reparatur = "reparatur";
        public const string Schilder = "schilder";
        public const string Boerse = "boerse";
        public const string Revision = "revision";
        public const string Tuninghilfe = "tuninghilfe";
        public const string Parkhaus = "parkhaus";
        public const string Auktion = "auktion";
        public const string Bauauftraege = "bauauftraege";
        public const string Angestellte = "angestellte";
        public const string Schrotthandel = "schrotthandel";
        public const string Schrotthaufen = "schrotthaufen";

        // Die Spielfunktionen: standardmäßig an.
        public static bool An(string schluessel)
        {
            var f = Tausch.Einstellungen?.Funktionen;
            // Missing settings or a missing key count as on, so only an explicit false turns a
            // game feature off.
            return f == null || !f.TryGetValue(schluessel, out var an) || an;
        }

        // Die Zusatzfunktionen: standardmäßig aus.
        public static bool AddonAn(string schluessel)
        {
            var f = Tausch.Einstellungen?.Funktionen;
            // The opposite default: with no settings or no key an add-on stays off, and only an
            // explicit true turns it on.
            return f != null && f.TryGetValue(schluessel, out var an) && an;
        }

        /// <summary>
        /// A player lacks a feature only when Tausch.Ohne lists the name under that key. An empty
        /// player name, no exclusion map, no entry or a null list all count as having it.
        /// </summary>
        public static bool Hat(string spieler, string schluessel)
            => string.IsNullOrEmpty(spieler) || Tausch.Ohne == null
                || !Tausch.Ohne.TryGetValue(schluessel, out var namen) || namen == null || !namen.Contains(spieler);

        // Die Mitspieler, die die Funktion haben dürfen.
        public static List<string> MitspielerMit(string schluessel)
        {
            // A null player list gives an empty result, and the input order is kept.
            var alle = Tausch.Mitspieler ?? new List<string>();
            var liste = new List<string>();
            foreach (var m in alle)
                if (Hat(m, schluessel)) liste.Add(m);
            return liste;
        }
    }
}
