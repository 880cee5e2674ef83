using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnityEngine;

namespace CMS21_Multiplayer
{
    // Reparatur-Abrechnung je Verschleißteil: Was beim Einbau registriert war, wird
    // mit dem verglichen, was der Wagen heute hat. Fehlt ein Teil oder steckt ein
    // anderes an seiner Stelle (Tuning-Varianten decken ihr Grundteil), ist es ein
    // Posten; sonst nur, wenn der Zustand um mehr als die Toleranz gefallen ist.
    // Ohne Ersatz gilt der genaue Abzug aus den Zustandswerten.
    static class Abrechnung
    {
        // Unter diesem Unterschied ist es Verschleiß, kein Posten
        public const float TOLERANZ = 0.1f;

        /// <summary>
        /// One billing line for one position in the car. Jetzt is -1 when the part is missing or a
        /// different part now sits in its place.
        /// </summary>
        internal class Posten
        {
            public string Stelle, Id;
            public float Damals, Jetzt;
            /// <summary>
            /// Swapped parts are stored with Jetzt = -1 as well, so they count as missing here and
            /// in Gruppen.
            /// </summary>
            public bool Fehlt => Jetzt < 0f;
        }

        // Was beim Einbau registriert war (nach der Stelle im Wagen) und was der
        // Wagen heute hat, jeweils mit Zustand
        public static List<Posten> Pruefen(Dictionary<string, string> damals, Dictionary<string, float> damalsZustand,
                                           Dictionary<string, string> jetzt, Dictionary<string, float> jetztZustand)
        {
            var ergebnis = new List<Posten>();
            if (damals == null) return ergebnis;
            foreach (var kv in damals)
            {
                // -1 marks a condition that was not reported at installation. The wear check below
                // then never applies, and OhneErsatz charges the full price.
                float zustand = damalsZustand != null && damalsZustand.TryGetValue(kv.Key, out float z) ? z : -1f;
                // jetzt must not be null. Only damals and the two condition maps are checked for
                // null.
                if (!jetzt.ContainsKey(kv.Key)) ergebnis.Add(new Posten { Stelle = kv.Key, Id = kv.Value, Damals = zustand, Jetzt = -1f });
                else if (jetzt[kv.Key] != kv.Value &&
                         !(Getunt(jetzt[kv.Key]) && !Getunt(kv.Value) && Spiel.DecktTuning(jetzt[kv.Key], kv.Value)))
                    ergebnis.Add(new Posten { Stelle = kv.Key, Id = kv.Value, Damals = zustand, Jetzt = -1f });
                else if (zustand >= 0 && jetztZustand != null && jetztZustand.TryGetValue(kv.Key, out float j) && zustand - j > TOLERANZ)
                    ergebnis.Add(new Posten { Stelle = kv.Key, Id = kv.Value, Damals = zustand, Jetzt = j });
            }
            return ergebnis;
        }

        /// <summary>
        /// A part counts as tuned if its ID starts with "t_" or the game reports it as a tuning
        /// variant.
        /// </summary>
        public static bool Getunt(string id) => id != null && (id.StartsWith("t_") || Spiel.IstTuningVariante(id));
        // Tuning-Varianten kosten den Preis ihrer Ursprungsteile
        public static string Grund(string id) => Getunt(id) ? Spiel.TuningGrund(id) : id;
        // Listenpreis mal Zustand, gerundet; Reifen haben hier keinen Preis
        public static int Wert(string id, float zustand)
        {
            // Tires are never priced here, so a tire line is always worth 0.
            int preis = id == "tire" ? 0 : Spiel.Listenpreis(id);
            // Tuning-Varianten ohne eigenen Preis kosten wie ihr Grundteil
            if (preis <= 0 && Getunt(id)) preis = Spiel.Listenpreis(Grund(id));
            // Condition is clamped to 0..1 before multiplying. For example, list price 1000 at
            // 0.35 gives 350, and a negative difference gives 0.
            return Mathf.RoundToInt(preis * Mathf.Clamp01(zustand));
        }

        // Was dem Teil an Zustand fehlt, wenn der Ersatz diesen Zustand hat
        public static int Differenz(Posten p, float ersatz)
        {
            // An unreported original condition counts as 0, so no difference can be charged for
            // it.
            float d = p.Damals < 0f ? 0f : p.Damals;
            // Example: original 0.9 and replacement 0.7 differ by 0.2, which is over the
            // tolerance. The charge is Wert(id, 0.2), so 200 at a list price of 1000.
            return d - ersatz > TOLERANZ ? Wert(p.Id, d - ersatz) : 0;
        }

        // Der genaue Abzug, wenn niemand eingesprungen ist. Fehlt das Teil und ist sein
        // Zustand nicht gemeldet, zählt der ganze Preis
        public static int OhneErsatz(Posten p) => p.Fehlt ? Wert(p.Id, p.Damals < 0 ? 1f : p.Damals) : Wert(p.Id, p.Damals - p.Jetzt);

        // Passt dieses eingelagerte Teil auf die Stelle, auf die es soll? Tuning-Varianten
        // decken ihren Grund; jeder Reifen deckt einen erwarteten Reifen
        public static bool Passt(string erwartet, string id) =>
            erwartet == id || (!Getunt(erwartet) && Getunt(id) && Spiel.DecktTuning(id, erwartet)) || (erwartet == "tire" && id != null && id.StartsWith("tire_"));

        // Der beste Ersatz im Inventar oder Lager: das passende, noch nicht vergebene Teil
        // mit dem höchsten Zustand
        public static (long uid, float zustand) BestesTeil(string id, HashSet<long> schonVergeben)
        {
            long uid = 0;
            float zustand = -1f;
            try
            {
                var inv = Spiel.Inventar()?.GetItems();
                for (int i = 0; inv != null && i < inv.Count; i++)
                {
                    Item it = inv[i];
                    // The comparison is strict, so on equal condition the first matching item
                    // wins, and inventory beats storage. Starting at -1 lets a part with condition
                    // 0 still be chosen.
                    if (it != null && Passt(id, it.ID) && !schonVergeben.Contains(it.UID) && it.Condition > zustand)
                    { uid = it.UID; zustand = it.Condition; }
                }
                var lager = Spiel.Lagerhaus()?.warehouseList;
                for (int r = 0; lager != null && r < lager.Count; r++)
                {
                    var reihe = lager[r];
                    for (int f = 0; reihe != null && f < reihe.Count; f++)
                    {
                        Item it = reihe[f];
                        if (it != null && Passt(id, it.ID) && !schonVergeben.Contains(it.UID) && it.Condition > zustand)
                        { uid = it.UID; zustand = it.Condition; }
                    }
                }
            }
            catch (Exception ex) { MelonLogger.Warning($"Abrechnung: Ersatz fuer {id} nicht gesucht - {ex.Message}"); }
            // With no match, or after an exception, the result is uid 0 and condition -1. Callers
            // have to check for that.
            return (uid, zustand);
        }

        public static string Name(string id) => id == "tire" ? "Reifen" : Spiel.Teilname(id);

        // Gruppen im Inventar, deren Teile alle auf fehlende Posten passen - jeder Posten
        // gehört höchstens zu einer Gruppe
        public static List<(long uid, List<Posten> teile)> Gruppen(List<Posten> fehlend)
        {
            List<(long, List<Posten>)> ergebnis = new List<(long, List<Posten>)>();
            // Only missing or swapped lines can be covered by a group. Worn lines are left out.
            var rest = fehlend.Where(p => p.Fehlt).ToList();
            try
            {
                var gruppen = Spiel.Inventar()?.GetGroups();
                // Groups are walked from the last to the first, so later groups get the first
                // claim on the lines.
                for (int g = (gruppen == null ? -1 : gruppen.Count - 1); g >= 0; g--)
                {
                    var teile = gruppen[g]?.ItemList;
                    if (teile == null || teile.Count == 0) continue;
                    // The group works on a copy. If it does not fully match, the claimed lines
                    // stay free for the next groups.
                    List<Posten> w = new List<Posten>(rest), eigene = new List<Posten>();
                    bool alleDa = true;
                    for (int t = 0; t < teile.Count && alleDa; t++)
                    {
                        // Each group part takes the first free line it fits. A null entry or a
                        // part with no fitting line rejects the whole group.
                        var nimm = teile[t] == null ? null : w.FirstOrDefault(x => Passt(x.Id, teile[t].ID));
                        alleDa = nimm != null && w.Remove(nimm);
                        if (alleDa) eigene.Add(nimm);
                    }
                    if (!alleDa) continue;
                    ergebnis.Add((gruppen[g].UID, eigene));
                    // Lines claimed by an accepted group are removed, so each line belongs to at
                    // most one group.
                    rest = w;
                }
            }
            catch (Exception ex) { MelonLogger.Warning($"Abrechnung: Gruppen - {ex.Message}"); }
            return ergebnis;
        }
    }
}
