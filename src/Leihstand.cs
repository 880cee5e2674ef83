/*
 * Keeps one record per loan id, stored as a single JSON map in the MelonLoader user-data folder,
 * holding a borrowed car's fitted parts and condition as they were when it arrived, so differences
 * can be settled when the car goes back. Every public method except Text and Pruefen takes the
 * shared lock, loads the in-memory cache through Lesen and, after a change, rewrites the whole
 * file through Schreiben. A record starts in Merken and is compared in Pruefen. Its compensation
 * is queued by AusgleichVormerken and GeldVormerken and drained by NaechsterPosten, PostenNehmen
 * and GeldNehmen. Zurueckgegeben or AusgleichFertig then drop it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelonLoader;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace CMS21_Multiplayer
{
    internal static class Leihstand
    {
        internal class Eintrag
        {
            /// <summary>
            /// Starts as an empty map, but Merken replaces it with the caller's dictionary; Zustand
            /// has no default and may stay null.
            /// </summary>
            public Dictionary<string, string> Eingebaut = new Dictionary<string, string>();
            public Dictionary<string, float> Zustand;
            public string Kennzeichen;
            public string Name;
            public string Verleiher;
            public int Wert;
            /// <summary>
            /// Null means not sold; nullable so that a sale for 0 still counts as sold.
            /// </summary>
            public int? Verkauft;
            public bool Abgerechnet;
            public List<Abrechnung.Posten> Ausgleich;
            public int AusgleichGeld;
            /// <summary>
            /// Set only when the car was returned while compensation was still outstanding.
            /// </summary>
            public bool Zurueck;
        }

        /// <summary>
        /// Null until the first Lesen; after that the file is never read again this session.
        /// </summary>
        private static Dictionary<string, Eintrag> zwischen;
        private static float naechsterBlick;
        /// <summary>
        /// Once set, stays true, so a file that failed to parse is never overwritten with the
        /// partial map.
        /// </summary>
        private static bool nichtSchreiben;
        private static readonly object sperre = new object();

        private static string Pfad => Path.Combine(MelonUtils.UserDataDirectory, "CMS21_Leihstand.json");

        private static Dictionary<string, Eintrag> Lesen()
        {
            if (zwischen != null)
            {
                return zwischen;
            }
            Dictionary<string, Eintrag> aus = new Dictionary<string, Eintrag>();
            try
            {
                if (File.Exists(Pfad))
                {
                    foreach (KeyValuePair<string, JToken> roh in JObject.Parse(File.ReadAllText(Pfad)))
                    {
                        if (roh.Value is JObject rohj)
                        {
                            // An entry object without an "Eingebaut" property is read as a bare
                            // slot-to-part map and wrapped in an Eintrag with nothing else set;
                            // otherwise the whole entry is deserialized.
                            aus[roh.Key] = rohj["Eingebaut"] == null
                                ? new Eintrag { Eingebaut = rohj.ToObject<Dictionary<string, string>>() }
                                : rohj.ToObject<Eintrag>();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Leihstand nicht lesbar: " + e.Message);
                nichtSchreiben = true;
            }
            // Caches even after a failure, so later calls see whatever was parsed before the
            // exception.
            return zwischen = aus;
        }

        /// <summary>
        /// Serializes the entire cache; callers hold the lock. A write error is only logged, and
        /// the in-memory change stays.
        /// </summary>
        private static void Schreiben()
        {
            if (nichtSchreiben)
            {
                return;
            }
            try
            {
                File.WriteAllText(Pfad, JsonConvert.SerializeObject(zwischen ?? new Dictionary<string, Eintrag>()));
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Leihstand nicht speicherbar: " + e.Message);
            }
        }

        /// <summary>
        /// The first snapshot for a loan id wins; a repeat id returns inside the lock, leaving the
        /// snapshot and skipping the log message.
        /// </summary>
        public static void Merken(string leiheId, Dictionary<string, string> eingebaut, Dictionary<string, float> zustand, string kennzeichen, string name, string verleiher)
        {
            lock (sperre)
            {
                Dictionary<string, Eintrag> ls = Lesen();
                if (ls.ContainsKey(leiheId))
                {
                    return;
                }
                ls[leiheId] = new Eintrag { Eingebaut = eingebaut, Zustand = zustand, Kennzeichen = kennzeichen, Name = name, Verleiher = verleiher };
                Schreiben();
            }
            MelonLogger.Msg($"Leihstand gemerkt: {name} ({kennzeichen}) von {verleiher}, {eingebaut.Count} eingebaute Stellen.");
        }

        public static Eintrag Von(string leiheId)
        {
            lock (sperre)
            {
                // A null id gives null here instead of reaching TryGetValue.
                return leiheId != null && Lesen().TryGetValue(leiheId, out Eintrag e) ? e : null;
            }
        }

        public static List<Abrechnung.Posten> Pruefen(string leiheId, Dictionary<string, string> jetzt, Dictionary<string, float> jetztZustand)
        {
            Eintrag e = Von(leiheId);
            // Null means no snapshot exists, which differs from an empty list meaning nothing
            // changed; the comparison itself runs outside the lock.
            return e == null ? null : Abrechnung.Pruefen(e.Eingebaut, e.Zustand, jetzt, jetztZustand);
        }

        public static List<string> Text(List<Abrechnung.Posten> posten)
        {
            // Missing items and worse items get separate keys. Example: two missing items of one
            // name and one worse one give "2x Name" and "Name (schlechter)", with larger groups
            // listed first and ties sorted by text.
            return posten.GroupBy(p => Abrechnung.Name(p.Id) + (p.Fehlt ? "" : " (schlechter)")).OrderByDescending(g => g.Count()).ThenBy(g => g.Key)
                .Select(g => g.Count() > 1 ? $"{g.Count()}x {g.Key}" : g.Key).ToList();
        }

        public static void AusgleichVormerken(string leiheId, List<Abrechnung.Posten> posten, string verleiher)
        {
            lock (sperre)
            {
                if (leiheId != null && Lesen().TryGetValue(leiheId, out Eintrag e))
                {
                    e.Ausgleich = posten;
                    // Keeps the lender recorded at Merken and uses the argument only if none was
                    // stored.
                    e.Verleiher = e.Verleiher ?? verleiher;
                    // Clears any earlier return flag, because a new settlement is starting.
                    e.Zurueck = false;
                    Schreiben();
                }
            }
        }

        public static void RueckgabeAbgebrochen(string leiheId)
        {
            lock (sperre)
            {
                // Drops the queue only while the car has not yet been marked as returned.
                if (leiheId != null && Lesen().TryGetValue(leiheId, out Eintrag e) && e.Ausgleich != null && !e.Zurueck)
                {
                    e.Ausgleich = null;
                    Schreiben();
                }
            }
        }

        public static void Zurueckgegeben(string leiheId)
        {
            lock (sperre)
            {
                if (leiheId == null || !Lesen().TryGetValue(leiheId, out Eintrag e))
                {
                    return;
                }
                // With no parts and no money outstanding, the record is deleted. Otherwise it is
                // kept with Zurueck set so MitAusgleich still finds it.
                if ((e.Ausgleich == null || e.Ausgleich.Count == 0) && e.AusgleichGeld <= 0)
                {
                    Lesen().Remove(leiheId);
                }
                else
                {
                    e.Zurueck = true;
                }
                Schreiben();
            }
        }

        public static List<string> MitAusgleich(Func<string, bool> nichtMehrBeiMir)
        {
            lock (sperre)
            {
                // The caller's predicate runs while the lock is held; it is consulted only for
                // records not already flagged as returned.
                return Lesen().Where(x => x.Value.Ausgleich != null && (x.Value.Zurueck || nichtMehrBeiMir(x.Key))).Select(x => x.Key).ToList();
            }
        }

        public static Abrechnung.Posten NaechsterPosten(string leiheId)
        {
            lock (sperre)
            {
                if (!Lesen().TryGetValue(leiheId, out Eintrag e) || e.Ausgleich == null || e.Ausgleich.Count == 0)
                {
                    return null;
                }
                // Items leave the queue in the order they were queued, and each removal is
                // persisted at once.
                Abrechnung.Posten p = e.Ausgleich[0];
                e.Ausgleich.RemoveAt(0);
                Schreiben();
                return p;
            }
        }

        public static void PostenNehmen(string leiheId, List<Abrechnung.Posten> welche)
        {
            lock (sperre)
            {
                if (Lesen().TryGetValue(leiheId, out Eintrag e) && e.Ausgleich != null)
                {
                    // Matches by slot only, so every queued item at any of the given slots is
                    // removed, whatever its Id.
                    HashSet<string> stellen = new HashSet<string>(welche.Select(p => p.Stelle));
                    e.Ausgleich.RemoveAll(p => stellen.Contains(p.Stelle));
                    Schreiben();
                }
            }
        }

        public static void GeldVormerken(string leiheId, int betrag)
        {
            lock (sperre)
            {
                if (Lesen().TryGetValue(leiheId, out Eintrag e))
                {
                    // Amounts add up across calls until GeldNehmen takes them.
                    e.AusgleichGeld += betrag;
                    Schreiben();
                }
            }
        }

        public static int GeldNehmen(string leiheId)
        {
            lock (sperre)
            {
                // Returns 0 when nothing is owed; otherwise hands out the full amount once and
                // zeroes it.
                if (!Lesen().TryGetValue(leiheId, out Eintrag e) || e.AusgleichGeld <= 0)
                {
                    return 0;
                }
                int b = e.AusgleichGeld;
                e.AusgleichGeld = 0;
                Schreiben();
                return b;
            }
        }

        public static void AusgleichFertig(string leiheId)
        {
            lock (sperre)
            {
                // The record is deleted only after both the parts queue and the money are fully
                // drained.
                if (Lesen().TryGetValue(leiheId, out Eintrag e) && (e.Ausgleich == null || e.Ausgleich.Count == 0) && e.AusgleichGeld <= 0)
                {
                    Lesen().Remove(leiheId);
                    Schreiben();
                }
            }
        }

        public static void Abgerechnet(string leiheId)
        {
            lock (sperre)
            {
                if (leiheId != null && Lesen().TryGetValue(leiheId, out Eintrag e))
                {
                    e.Abgerechnet = true;
                    Schreiben();
                }
            }
        }

        public static void Vergessen(string leiheId)
        {
            lock (sperre)
            {
                if (leiheId != null && Lesen().Remove(leiheId))
                {
                    Schreiben();
                }
            }
        }

        public static void AutoVerkauft(IEnumerable<string> schluessel, int erloes)
        {
            lock (sperre)
            {
                Dictionary<string, Eintrag> ls = Lesen();
                foreach (string kz in schluessel)
                {
                    // Keys are compared as "K:" plus the plate.
                    Eintrag e = ls.Values.FirstOrDefault(x => x.Kennzeichen != null && "K:" + x.Kennzeichen == kz);
                    if (e != null && e.Verkauft == null)
                    {
                        e.Verkauft = erloes;
                        Schreiben();
                        MelonLogger.Msg($"Leihstand: Leihgabe {e.Name} ({e.Kennzeichen}) fuer {erloes} CR verkauft - wird abgezogen, wenn {e.Verleiher} zurueckholt.");
                        // Only one record takes the proceeds per call. Example: keys "K:AB1" and
                        // "K:CD2" both unsold means only AB1 gets erloes.
                        break;
                    }
                }
            }
        }

        public static void Tick()
        {
            // Throttles the scan to once every 5 seconds of unscaled time, so pausing the game
            // does not stop it.
            if (Time.unscaledTime < naechsterBlick)
            {
                return;
            }
            naechsterBlick = Time.unscaledTime + 5f;
            List<Eintrag> offen;
            lock (sperre)
            {
                // Candidates have a plate, no value yet and no sale; they are copied under the
                // lock, which is released while the game is queried.
                offen = Lesen().Values.Where(e => e.Kennzeichen != null && e.Wert <= 0 && e.Verkauft == null).ToList();
            }
            if (offen.Count == 0 || !Spiel.InWerkstatt)
            {
                return;
            }
            foreach (KeyValuePair<string, int> w in Poolstand.WerkstattWerte(kz => offen.Any(x => x.Kennzeichen == kz)))
            {
                // Looks up the matching candidate by plate.
                Eintrag e = offen.First(x => x.Kennzeichen == w.Key);
                lock (sperre)
                {
                    // Once Wert is positive, the record no longer qualifies as a candidate, so
                    // each car is valued once.
                    e.Wert = w.Value;
                    Schreiben();
                }
                MelonLogger.Msg($"Leihstand: {e.Name} ({w.Key}) in der Werkstatt, Wert {w.Value} CR.");
            }
        }
    }
}
