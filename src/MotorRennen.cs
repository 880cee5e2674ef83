using MelonLoader;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace CMS21_Multiplayer
{
    // Rennen, in denen alle denselben Motor einbauen müssen.
    internal static class MotorRennen
    {
        // Der Stand des Motors auf dem Ständer; null: nicht im Motor-Rennen
        public static Dictionary<string, object> Stand;   // null: noch nicht geprüft

        // Hinweis: was auf dem Ständer steht
        public static string Hinweis;

        private static float naechster;
        // Der letzte Stand, der gemeldet worden ist
        private static string standGemeldet;
        private static volatile bool meldet;
        private static int wenigerGesehen;
        private static float standUm = -999f;
        private static float werkstattSeit = -1f;
        private static IEnumerable<BauRennenInfo> Liste =>
            Tausch.BauRennenStand?.Rennen ?? new List<BauRennenInfo>();

        // Das laufende Motor-Rennen, das gerade sperrt
        public static BauRennenInfo Aktiv() =>
            Liste.FirstOrDefault(r => r.Motor && r.Sperre);

        // Jedes laufende Rennen sperrt die Lagerhalle, nicht nur der eigene Wagen.
        public static BauRennenInfo Laufend() =>
            Liste.FirstOrDefault(r => r.Sperre);

        public static bool LagerZu => Laufend() != null;

        private static string Datei => Path.Combine(
            MelonUtils.UserDataDirectory, "CMS21_MotorRennen.txt");

        // Ob für das Rennen schon ein Verstoß gemeldet worden ist
        public static bool VerstossGesehen(long id) => verstossGemeldet.Contains(id);

        // Was je Rennen zuletzt als bereit gemeldet worden ist
        private static readonly Dictionary<long, string> bereitGemeldet = new();
        private static readonly HashSet<long> verstossGemeldet = new();

        public static void Tick()
        {
            // Runs at most once every 5 s of unscaled time, so pause or time scale do not affect
            // it.
            if (Time.unscaledTime < naechster) return;
            naechster = Time.unscaledTime + 5;

            if (!Spiel.InWerkstatt)
            {
                // Leaving the workshop resets the entry time, so the 20 s wait in LagerWachen
                // starts again on the next entry.
                werkstattSeit = -1f;
                return;
            }
            if (werkstattSeit < 0) werkstattSeit = Time.unscaledTime;

            // Einbaubereit gilt für jeden, der im offenen Rennen steht
            try { InventarMelden(); }
            catch (Exception e) { MelonLogger.Warning("Rennen, Inventar: " + e.Message); }

            var r = Laufend();
            // Without a running race that has a build order, state and hint are cleared, so a
            // stale hint is never shown.
            if (r == null || string.IsNullOrEmpty(r.BauauftragId))
            { Stand = null; Hinweis = null; return; }

            // Die Lagerhalle gehört dem Rennen
            try { LagerWachen(r); }
            catch (Exception e) { MelonLogger.Warning("Rennen, Lager: " + e.Message); }

            // The warehouse is watched for every running race, but the stand is read only in
            // engine races.
            if (!r.Motor) { Stand = null; Hinweis = null; return; }

            try { StaenderLesen(r); }
            catch (Exception e) { MelonLogger.Warning("Motor-Rennen, Staender: " + e.Message); }
        }

        private static string Name(BauRennenInfo r) =>
            r.Motor ? "Motor-Rennen" : "Bau-Rennen";

        // Der eigene Teilnehmer
        private static BauRennenTeilnehmer Ich(BauRennenInfo r) =>
            r.Teilnehmer.FirstOrDefault(t => t.Name == Tausch.Spielername);

        // Bereit ist, wessen Inventar leer ist — gemeldet wird nur, was sich ändert
        private static void InventarMelden()
        {
            var offen = Liste.Where(x => x.Dabei && x.Status == "offen");
            foreach (var r in offen)
            {
                // Ohne die Zählung nichts melden — ein Nein mitten im Einbau
                // wäre von einem davor nicht zu unterscheiden
                var n = Spiel.InventarGroesse();
                // Returns for all races, not just this one, when the count is unknown.
                if (n < 0) return;
                bool bereit = n == 0;
                // Noch nichts gemeldet, aber der Server kennt den Stand schon:
                // dann nur merken
                string wert = $"{bereit}|{n}";
                if (bereitGemeldet.TryGetValue(r.Id, out var alt))
                {
                    if (alt == wert) continue;
                }
                else if (Ich(r) is var mein
                    && mein != null && mein.Bereit == bereit
                    && mein.Inventar == n) { bereitGemeldet[r.Id] = wert; continue; }
                bereitGemeldet[r.Id] = wert;
                Tausch.MotorBereitMelden(r.Id, bereit, n);
            }
        }

        // Zuletzt gemerkte Teilzahlen je Rennen — ein Neustart des Spiels
        // behält sie
        private static Dictionary<long, int[]> Merkwerte()
        {
            var werte = new Dictionary<long, int[]>();
            try
            {
                if (!File.Exists(Datei)) return werte;
                foreach (var zeile in File.ReadAllLines(Datei))
                {
                    var t = zeile.Split('|');
                    // Lines without exactly one '|' or with a non-numeric id are skipped;
                    // unreadable numbers become 0.
                    if (t.Length == 2 && long.TryParse(t[0], out var id))
                        werte[id] = t[1].Split(',').Select(x => int.TryParse(x, out var n) ? n : 0).ToArray();
                }
            }
            catch (Exception e) { MelonLogger.Warning("Motor-Rennen: " + e.Message); }
            return werte;
        }

        private static void Merken(Dictionary<long, int[]> werte)
        {
            try
            {
                // Rewrites the whole file with every stored race each time.
                File.WriteAllLines(Datei, werte.Select(kv => $"{kv.Key}|{string.Join(",", kv.Value)}"));
            }
            catch (Exception e) { MelonLogger.Warning("Motor-Rennen: " + e.Message); }
        }

        // Weniger Teile in der Lagerhalle als gemerkt gilt als Verstoß.
        // Gemeldet wird erst beim zweiten Messen in Folge; mehr Teile
        // heben die gemerkten Werte an.
        private static void LagerWachen(BauRennenInfo r)
        {
            // Nach dem Betreten der Werkstatt erst 20 Sekunden warten
            if (Time.unscaledTime - werkstattSeit < 20f) return;
            var zahlen = Spiel.LagerZahlen();
            // Null or all-zero counts are treated as not yet loaded and skipped, so an empty read
            // never counts as a breach.
            if (zahlen == null || zahlen.Sum() == 0) return;

            var merk = Merkwerte();
            if (!merk.TryGetValue(r.Id, out var vorher))
            {
                // Aufräumen: Rennen, die nicht mehr laufen, fallen weg.
                foreach (var id in merk.Keys.ToList())
                    if (!Liste.Any(x => x.Id == id && x.Status == "laeuft")) merk.Remove(id);
                merk[r.Id] = zahlen;
                Merken(merk);
                MelonLogger.Msg($"{Name(r)} #{r.Id}: Lagerhalle gemerkt [{string.Join(", ", zahlen)}]");
                return;
            }
            var weniger = new List<string>();
            bool mehr = false;
            for (int n = 0; n < zahlen.Length; n++)
            {
                // Units beyond the stored array count as 0, so new units can only raise, never
                // report.
                int alt = n < vorher.Length ? vorher[n] : 0;
                if (zahlen[n] < alt) weniger.Add($"Einheit {n + 1}: {alt} → {zahlen[n]}");
                if (zahlen[n] > alt) mehr = true;
            }
            // Counts consecutive ticks with fewer parts; one tick without a drop resets it to 0.
            wenigerGesehen = weniger.Count > 0 ? wenigerGesehen + 1 : 0;
            if (weniger.Count > 0)
                MelonLogger.Msg($"{Name(r)} #{r.Id}: Lagerhalle weniger ({wenigerGesehen}.) "
                    + $"[{string.Join(", ", zahlen)}] statt [{string.Join(", ", vorher)}]");
            // A single low reading is only logged; a breach needs two readings in a row, about 10
            // s apart at the 5 s tick.
            if (weniger.Count > 0 && wenigerGesehen < 2) return;
            if (weniger.Count > 0)
            {
                // je Rennen einmal melden, und nicht, wenn der Server schon
                // einen Verstoß kennt
                if (verstossGemeldet.Add(r.Id))
                { var th = Ich(r);
                  if (th?.Verstoss != null) return;
                  string txt = "Lagerhalle angefasst – " + string.Join(", ", weniger);
                  MelonLogger.Warning($"{Name(r)} #{r.Id}: {txt}");
                  Tausch.MotorVerstossMelden(r.Id, txt); }
                return;
            }
            if (mehr)
            {
                // Raises the stored values per unit to the maximum of old and new, so a stored
                // count never drops; e.g. [3,5] stored, [4,2] seen gives [4,5].
                merk[r.Id] = zahlen
                    .Select((v, n) => Math.Max(v, n < vorher.Length ? vorher[n] : 0)).ToArray();
                Merken(merk);
                MelonLogger.Msg($"{Name(r)} #{r.Id}: Lagerhalle jetzt [{string.Join(", ", merk[r.Id])}]");
            }
        }

        // Der Stand des Motors auf dem Ständer samt Hinweis; ohne Block
        // steht "motor" leer
        public static Dictionary<string, object> StandLesen(BauRennenInfo r)
        {
            var stand = Spiel.MotorRennenStand(r.MotorTuning == "getunt");
            // With no block, "motor" is set to empty, which leads to the "no engine" hint.
            if (stand == null) stand = new() { ["motor"] = "" };
            string modell = (string)stand["motor"];
            bool leer = false;
            if (modell == r.Modell)
            {
                // leer: nichts mehr dran am Motor auf dem Ständer
                var dran = Etappen.StaenderDran(r.Modell);
                // Null from StaenderDran means unknown and never counts as empty.
                leer = dran != null && dran.Count == 0;
                // Missing "eingebaut" or "soll" count as 0, e.g. "0/0 Teile eingebaut".
                int eingebaut = stand.TryGetValue("eingebaut", out var e) ? (int)e : 0;
                int soll = stand.TryGetValue("soll", out var s) ? (int)s : 0;
                Hinweis = leer ? "leer auf dem Ständer"
                    : $"{eingebaut}/{soll} Teile eingebaut"
                      + (dran == null || (Ich(r)?.Leer ?? false) ? "" :
                         $" – zum Leermachen noch {dran.Count} dran");
            }
            else
                Hinweis = string.IsNullOrEmpty(modell)
                    ? $"kein Motor auf dem Ständer – Block für den {r.ModellName} kaufen und aufstellen"
                    : $"auf dem Ständer steht {Spiel.Teilname(modell)}, nicht der {r.ModellName}";
            // Set on every call so StaenderLesen can always cast "leer" to bool.
            stand["leer"] = leer;
            return stand;
        }

        private static void StaenderLesen(BauRennenInfo r)
        {
            var stand = StandLesen(r);
            Stand = stand;

            // Melden, was sich ändert — Schema, Block oder der eigene Leer-Stand
            string gemeldet = string.Join("|", stand
                .OrderBy(kv => kv.Key).Where(kv => kv.Key != "fehlt" && kv.Key != "preis")
                .Select(kv => kv.Key + "=" + kv.Value));
            // Only a change to empty that the server does not yet know of counts as new.
            bool neuLeer = (bool)stand["leer"]
                && !(Ich(r)?.Leer ?? false);
            // Neu leer geht sofort; eine Änderung frühestens nach 10 Sekunden,
            // ein gleicher Stand wieder nach 45 Sekunden
            float seit = Time.unscaledTime - standUm;
            // Sends when the engine just became empty, when the state changed and at least 10 s
            // passed, or when 45 s passed since the last send; a first call always passes since
            // standUm starts at -999.
            if (!neuLeer && !(gemeldet != standGemeldet && seit >= 10f) && seit < 45f) return;

            // Skips while a send is in flight or the exchange is busy; standGemeldet and standUm
            // stay untouched, so the same state is tried again on the next tick.
            if (meldet || Tausch.Beschaeftigt) return;
            standGemeldet = gemeldet;
            standUm = Time.unscaledTime;
            Tausch.MotorStillPruefen(r, stand, neuLeer);
        }

        /// <summary>
        /// Clears the sending flag so the next tick may send again.
        /// </summary>
        public static void Gemeldet() { meldet = false; }
        public static void Meldet() { meldet = true; }
    }
}
