/*
 * Keeps one JSON entry per pool car id and caches it in memory after the first successful read.
 * Each entry holds the parts and qualities recorded by the first Merken, a workshop value that
 * Tick fills in, a sale amount, and the state of a running return. A return runs through Pruefen,
 * RueckgabeBeginnt, Abnehmen and Abgerechnet, or is undone with RueckgabeAbgebrochen or Vergessen.
 * Every change happens under sperre and rewrites the whole file. Sales are matched to entries by
 * plate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelonLoader;
using Newtonsoft.Json;
using UnhollowerRuntimeLib;
using UnityEngine;

namespace CMS21_Multiplayer
{
    // Der Mod merkt sich fuer jedes Pool-Auto den Stand beim ersten Laden (eingebaute Teile und deren
    // Qualitaet), seinen Werkstattwert und einen Verkauf. Bei der Rueckgabe werden fehlende oder
    // schlechtere Teile gegen diesen Stand abgerechnet. Gespeichert in UserData\CMS21_Poolstand.json.
    internal static class Poolstand
    {
        /// <summary>
        /// Guards the zwischen cache and every file write. Lesen assigns the cache lazily, so each
        /// call to it in this class is made while holding this lock.
        /// </summary>
        private static readonly object sperre = new object();
        /// <summary>
        /// Null until a read succeeds. Schreiben uses this to tell a real cache from a throwaway
        /// dictionary.
        /// </summary>
        private static Dictionary<string, Eintrag> zwischen;
        /// <summary>
        /// Unscaled time of the next Tick pass. Its start value of 0 lets the first Tick run at
        /// once.
        /// </summary>
        private static float naechsterBlick;

        private static string Pfad => Path.Combine(MelonUtils.UserDataDirectory, "CMS21_Poolstand.json");

        private static Dictionary<string, Eintrag> Lesen()
        {
            if (zwischen != null) return zwischen;
            try
            {
                // If the file does not exist, the cache becomes empty, and the first write creates
                // the file.
                if (File.Exists(Pfad))
                    zwischen = JsonConvert.DeserializeObject<Dictionary<string, Eintrag>>(File.ReadAllText(Pfad));
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Poolstand nicht lesbar: " + ex.Message);
                return new Dictionary<string, Eintrag>();
            }
            // After a "null" file the cache becomes empty, and the next write replaces the file.
            // After a read error nothing is cached or written until a read succeeds.
            zwischen = zwischen ?? new Dictionary<string, Eintrag>();
            return zwischen;
        }

        private static void Schreiben()
        {
            // While the cache is null, nothing is written, so a file that could not be read is not
            // overwritten.
            if (zwischen == null) return;
            try
            {
                File.WriteAllText(Pfad, JsonConvert.SerializeObject(zwischen ?? new Dictionary<string, Eintrag>()));
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Poolstand nicht speicherbar: " + ex.Message);
            }
        }

        public static void Merken(string poolId, string kennzeichen, string name,
            Dictionary<string, string> eingebaut, Dictionary<string, float> zustand)
        {
            // Returns at once if the pool id or plate is empty; no entry is stored and nothing is
            // logged.
            if (string.IsNullOrEmpty(poolId) || string.IsNullOrEmpty(kennzeichen)) return;
            lock (sperre)
            {
                var alle = Lesen();
                // Only the first call per pool id records anything, so the stored state is the one
                // from the car's first load and later calls cannot overwrite it.
                if (alle.ContainsKey(poolId)) return;
                alle[poolId] = new Eintrag { Kennzeichen = kennzeichen, Name = name, Eingebaut = eingebaut, Zustand = zustand };
                Schreiben();
            }
            MelonLogger.Msg($"Poolstand gemerkt: {name} ({kennzeichen}), {eingebaut.Count} eingebaute Stellen.");
        }

        public static Eintrag Von(string poolId)
        {
            // Returns the cached object itself. Changes to it reach the file only with the next
            // Schreiben.
            lock (sperre)
                return poolId != null && Lesen().TryGetValue(poolId, out var e) ? e : null;
        }

        public static bool IstVerkauft(string poolId)
        {
            var e = Von(poolId);
            return e != null && e.Verkauft.HasValue;
        }

        public static bool EinerVerkauft
        {
            get
            {
                // True as soon as any stored car carries a sale amount.
                lock (sperre)
                    return Lesen().Values.Any(e => e.Verkauft.HasValue);
            }
        }

        public static void RueckgabeBeginnt(string poolId, List<Abrechnung.Posten> posten)
        {
            lock (sperre)
            {
                if (poolId != null && Lesen().TryGetValue(poolId, out var e))
                {
                    // Clears Rueckgabe so that Begonnen returns these open items. Unknown ids are
                    // ignored.
                    e.Offen = posten;
                    e.Rueckgabe = null;
                    Schreiben();
                }
            }
        }

        public static void RueckgabeAbgebrochen(string poolId)
        {
            lock (sperre)
            {
                // Acts only while a return is running (Offen or Rueckgabe set), which avoids a
                // pointless file write.
                if (poolId != null && Lesen().TryGetValue(poolId, out var e) && e.Begonnen != null)
                {
                    e.Offen = null;
                    e.Rueckgabe = null;
                    Schreiben();
                }
            }
        }

        public static void Abgerechnet(string poolId)
        {
            lock (sperre)
            {
                if (poolId != null && Lesen().TryGetValue(poolId, out var e))
                {
                    // Sets only the flag; Offen stays as it was.
                    e.Abgerechnet = true;
                    Schreiben();
                }
            }
        }

        public static void Vergessen(string poolId)
        {
            lock (sperre)
            {
                // Writes only if an entry was actually removed.
                if (poolId != null && Lesen().Remove(poolId)) Schreiben();
            }
        }

        // Ein verkauftes Auto wird am Kennzeichen ("K:<Kennzeichen>") erkannt.
        public static void AutoVerkauft(IEnumerable<string> schluessel, int erloes)
        {
            lock (sperre)
            {
                var alle = Lesen();
                // Keys are checked in order, and the first not-yet-sold entry whose plate gives
                // "K:"+plate receives the amount. For example, the keys ["X", "K:AB123"] mark the
                // car AB123. Only one car is marked per call.
                foreach (var s in schluessel)
                {
                    var e = alle.Values.FirstOrDefault(x => "K:" + x.Kennzeichen == s);
                    if (e == null || e.Verkauft.HasValue) continue;
                    e.Verkauft = erloes;
                    Schreiben();
                    MelonLogger.Msg($"Poolstand: Pool-Auto {e.Name} ({e.Kennzeichen}) fuer {erloes} CR verkauft - geht beim naechsten Abgleich zurueck.");
                    return;
                }
            }
        }

        // Alle 5 s: Pool-Autos ohne Wert, die in der Werkstatt stehen, bekommen ihren Werkstattwert.
        public static void Tick()
        {
            // Everything below, including Leihstand.Tick, runs at most once every 5 seconds of
            // unscaled time.
            if (Time.unscaledTime < naechsterBlick) return;
            naechsterBlick = Time.unscaledTime + 5f;
            List<Eintrag> offen;
            lock (sperre)
                offen = Lesen().Values.Where(e => e.Wert <= 0 && !e.Verkauft.HasValue).ToList();
            if (offen.Count > 0 && Spiel.InWerkstatt)
            {
                foreach (var w in WerkstattWerte(kz => offen.Any(x => x.Kennzeichen == kz)))
                {
                    // If two pending entries share a plate, only the first one gets the value.
                    var e = offen.First(x => x.Kennzeichen == w.Key);
                    lock (sperre)
                    {
                        e.Wert = w.Value;
                        Schreiben();
                    }
                    MelonLogger.Msg($"Poolstand: {e.Name} ({w.Key}) in der Werkstatt, Wert {w.Value} CR.");
                }
            }
            Leihstand.Tick();
        }

        internal static Dictionary<string, int> WerkstattWerte(Func<string, bool> gesucht)
        {
            var werte = new Dictionary<string, int>();
            // Scans every CarLoader in the scene and skips loaders with no car loaded or with a
            // plate the caller does not want.
            foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<CarLoader>()))
            {
                var loader = o.TryCast<CarLoader>();
                if (loader == null || string.IsNullOrEmpty(loader.carToLoad)) continue;
                var kz = Spiel.Werkskennzeichen(loader.LicensePlatesData);
                if (string.IsNullOrEmpty(kz) || !gesucht(kz)) continue;
                int wert = 0;
                // A failing price lookup leaves 0, so that car is skipped and gets another chance
                // at the next pass. A later loader with the same plate overwrites an earlier
                // value.
                try { wert = loader.GetCarPrice(); } catch (Exception) { }
                if (wert > 0) werte[kz] = wert;
            }
            return werte;
        }

        public static List<Abrechnung.Posten> Pruefen(string poolId, Dictionary<string, string> jetzt, Dictionary<string, float> jetztZustand)
        {
            var e = Von(poolId);
            // An unknown pool id gives an empty list, so such a car is charged nothing.
            return e != null
                ? Abrechnung.Pruefen(e.Eingebaut, e.Zustand, jetzt, jetztZustand)
                : new List<Abrechnung.Posten>();
        }

        // Nimmt fehlende Teile aus Inventar oder Lager; was nicht ersetzt werden kann oder schlechter ist,
        // wird berechnet. Ergebnis: (genommene Teile, Betrag in CR, Liste der berechneten Posten).
        public static (int, int, List<string>) Abnehmen(List<Abrechnung.Posten> posten)
        {
            int genommen = 0, betrag = 0;
            var berechnet = new List<string>();
            var inv = Spiel.Inventar();
            var fehlend = posten.Where(p => p.Fehlt).ToList();
            // In the first phase, whole groups of missing parts are removed from the inventory. If
            // a group fails, its parts stay in fehlend and are handled one by one below.
            foreach (var (gruppe, teile) in Abrechnung.Gruppen(fehlend))
            {
                try
                {
                    inv.DeleteGroup(gruppe);
                }
                catch (Exception ex)
                {
                    MelonLogger.Warning("Poolstand: Gruppe - " + ex.Message);
                    continue;
                }
                MelonLogger.Msg($"Poolstand: Gruppe ({teile.Count} Teile) aus dem Inventar genommen.");
                genommen += teile.Count;
                foreach (var p in teile) fehlend.Remove(p);
            }
            // Holds the uids already taken, so the same part cannot replace two missing ones.
            var benutzt = new HashSet<long>();
            foreach (var p in fehlend)
            {
                var (uid, qualitaet) = Abrechnung.BestesTeil(p.Id, benutzt);
                // A uid of 0 means BestesTeil found nothing. That case, like a failed removal, is
                // charged at the full no-replacement cost.
                if (uid != 0L && Wegnehmen(inv, uid))
                {
                    benutzt.Add(uid);
                    genommen++;
                    int differenz = Abrechnung.Differenz(p, qualitaet);
                    MelonLogger.Msg(string.Format("Poolstand: {0} ersetzt ({1:0.00} statt {2:0.00})", p.Id, qualitaet, p.Damals)
                        + (differenz > 0 ? $", Differenz {differenz} CR." : "."));
                    if (differenz > 0)
                    {
                        betrag += differenz;
                        berechnet.Add(Abrechnung.Name(p.Id) + " (schlechter)");
                    }
                }
                else
                {
                    betrag += Abrechnung.OhneErsatz(p);
                    berechnet.Add(Abrechnung.Name(p.Id));
                }
            }
            // Items that are not missing are still installed but of lower quality, and they are
            // charged in full. Example: one replacement with a difference of 30, one unreplaceable
            // part at 100 and one worse part at 50 give genommen 1, betrag 180 and three names.
            foreach (var p in posten.Where(x => !x.Fehlt))
            {
                int kosten = Abrechnung.OhneErsatz(p);
                MelonLogger.Msg(string.Format("Poolstand: {0} schlechter ({1:0.00} statt {2:0.00}), {3} CR.", p.Id, p.Jetzt, p.Damals, kosten));
                betrag += kosten;
                berechnet.Add(Abrechnung.Name(p.Id) + " (schlechter)");
            }
            return (genommen, betrag, berechnet);
        }

        private static bool Wegnehmen(Inventory inv, long uid)
        {
            try
            {
                // Tries the inventory first and then falls back to storage. A null inventory goes
                // straight to storage, and any exception counts as "not taken".
                var teil = inv?.GetItem(uid);
                if (teil != null)
                {
                    inv.Delete(teil);
                    return true;
                }
                return Spiel.LagerNehmen(uid, out _) != null;
            }
            catch (Exception ex)
            {
                MelonLogger.Warning($"Poolstand: Teil {uid} nicht genommen - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Serialized with Newtonsoft as one value of the dictionary that is stored in the JSON
        /// file.
        /// </summary>
        internal class Eintrag
        {
            public string Kennzeichen, Name;
            public int Wert;                  // zuletzt gemessener Werkstattwert
            public int? Verkauft;             // Erloes, sobald das Auto verkauft ist
            /// <summary>
            /// Recorded once by Merken and used as the reference state in Pruefen.
            /// </summary>
            public Dictionary<string, string>   Eingebaut = new Dictionary<string, string>();
            public Dictionary<string, float>    Zustand;    // Qualitaet jedes Teils beim Merken
            /// <summary>
            /// Part ids of a return. Both RueckgabeBeginnt and RueckgabeAbgebrochen clear it. When
            /// Offen is null, Begonnen turns each id into an item whose two quality fields are -1.
            /// </summary>
            public List<string> Rueckgabe;
            public List<Abrechnung.Posten> Offen;            // Posten einer laufenden Rueckgabe
            /// <summary>
            /// Set by Abgerechnet once the return has been charged.
            /// </summary>
            public bool Abgerechnet;

            // Die laufende Rueckgabe: die offenen Posten, sonst aus den gemerkten Teil-IDs gebildet
            public List<Abrechnung.Posten> Begonnen
                => Offen ?? Rueckgabe?.Select(id => new Abrechnung.Posten { Id = id, Damals = -1f, Jetzt = -1f }).ToList();
        }
    }
}
