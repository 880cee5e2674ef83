/*
 * Keeps a queue of cars as pipe-separated lines (model|name|id) in a text file and swaps queued
 * cars into the junkyard's car list when Einsetzen is handed that list. After the Junkyard scene
 * loads, Tick polls the scene's CarLoaders to confirm each placed car, and removes confirmed
 * entries from the file. The static fields aufgestellt, Bestellt, pruefenAb and spaetestens carry
 * state between these calls. Tick only acts once SzeneGeladen has armed it, and it can only
 * confirm entries that Einsetzen recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelonLoader;
using UnityEngine;

namespace CMS21_Multiplayer
{
    // Vorgemerkte Wagen (eigene Datei im UserData-Ordner) stellt der Abschleppdienst beim
    // nächsten Schrottplatz-Besuch auf zufällige Plätze. Steht einer da, ist der Eintrag
    // erledigt und der Wagen wird wie jedes Schrottplatz-Auto gekauft; wer nach einer
    // Weile nicht steht, bleibt für den nächsten Besuch vorgemerkt.
    internal static class Abschleppdienst
    {
        static string Datei => Path.Combine(MelonUtils.UserDataDirectory, "CMS21_Abschleppdienst.txt");
        static readonly System.Random zufall = new System.Random();

        static List<string[]> Lesen()
        {
            try
            {
                if (!File.Exists(Datei)) return new List<string[]>();
                // Lines with fewer than three fields, or whose model does not start with "car_",
                // are dropped. The next Schreiben then writes the file without them. Any read
                // error yields an empty queue.
                return File.ReadAllLines(Datei).Select(z => z.Split('|')).Where(t => t.Length >= 3 && t[0].StartsWith("car_")).ToList();
            }
            catch (Exception ex) { MelonLogger.Warning($"Abschleppdienst: {ex.Message}"); return new List<string[]>(); }
        }

        static void Schreiben(List<string[]> liste)
        {
            try { File.WriteAllLines(Datei, liste.Select(t => string.Join("|", t))); }
            catch (Exception ex) { MelonLogger.Warning($"Abschleppdienst: {ex.Message}"); }
        }

        public static int Wartend => Lesen().Count;

        public static void Vormerken(string modell, string name, string id)
        {
            var bisher = Lesen();
            // An id that is already queued is ignored, so the same car cannot be queued twice.
            if (bisher.Any(t => t[2] == id)) return;
            // Pipes in the name are replaced so the line keeps exactly three fields. A null name
            // falls back to the model.
            bisher.Add(new[] { modell, (name ?? modell).Replace("|", " "), id });
            Schreiben(bisher);
            MelonLogger.Msg($"Abschleppdienst: {modell} vorgemerkt ({bisher.Count} warten)");
        }

        /// <summary>
        /// Entries placed into the current junkyard list that still await confirmation; Bestellt
        /// holds their models.
        /// </summary>
        static readonly List<string[]> aufgestellt = new List<string[]>();
        public static readonly HashSet<string> Bestellt = new HashSet<string>();
        /// <summary>
        /// A pruefenAb of -1 means polling is off; spaetestens is the deadline for confirmation.
        /// </summary>
        static float pruefenAb = -1f, spaetestens = -1f;

        /// <summary>
        /// Overwrites random slots of result with queued cars and returns the indices it used. A
        /// car's config comes from cars when its model is listed there; otherwise version 0 and DLC
        /// 0 are used.
        /// </summary>
        public static HashSet<int> Einsetzen(Il2CppSystem.Collections.Generic.List<CarsIdWithConfig> cars, Il2CppSystem.Collections.Generic.List<CarsIdWithConfig> result)
        {
            HashSet<int> belegt = new HashSet<int>();
            aufgestellt.Clear();
            Bestellt.Clear();
            var vorgemerkt = Lesen();
            if (vorgemerkt.Count == 0 || result.Count == 0) return belegt;
            // Wagen, die gerade als Rennauto gesperrt sind, warten
            HashSet<string> rennmodelle = new HashSet<string>(
                (Tausch.BauRennenStand?.Rennen ?? new List<BauRennenInfo>())
                .Where(r => r.Sperre && r.Modell != null).Select(r => r.Modell));
            foreach (string[] t in vorgemerkt)
            {
                // No more cars than slots are placed: with 5 queued and 3 slots, the first 3 that
                // are not locked race cars fill them and the rest stay in the file.
                if (belegt.Count >= result.Count) break;
                if (rennmodelle.Contains(t[0])) { MelonLogger.Msg($"Abschleppdienst: {t[0]} wartet - ist gerade das Rennauto"); continue; }
                CarsIdWithConfig konfig = null;
                for (int i = 0; i < cars.Count; i++) if (cars[i].CarID == t[0]) { konfig = cars[i]; break; }
                if (konfig == null) konfig = new CarsIdWithConfig { CarID = t[0], ConfigVersion = 0, DLC = 0 };
                // Zufälliger freier Platz je Wagen
                List<int> frei = Enumerable.Range(0, result.Count).Where(i => !belegt.Contains(i)).ToList();
                // The slot is picked only among unused indices, so every car gets its own slot.
                int platz = frei[zufall.Next(frei.Count)];
                MelonLogger.Msg($"Abschleppdienst: {result[platz].CarID} -> {t[0]}#{konfig.ConfigVersion}");
                result[platz] = konfig;
                belegt.Add(platz);
                aufgestellt.Add(t);
                Bestellt.Add(t[0]);
            }
            return belegt;
        }

        public static void SzeneGeladen(string name)
        {
            if (name != "Junkyard") { aufgestellt.Clear(); Bestellt.Clear(); pruefenAb = -1f; return; }
            // The first check waits 8 seconds, and confirmation gives up 90 seconds after the
            // load.
            pruefenAb = Time.unscaledTime + 8f;
            spaetestens = Time.unscaledTime + 90f;
        }

        public static void Tick()
        {
            if (pruefenAb < 0 || Time.unscaledTime < pruefenAb) return;
            // While armed, the check repeats every 2 seconds.
            pruefenAb = Time.unscaledTime + 2f;
            if (aufgestellt.Count == 0) { pruefenAb = -1f; return; }
            // alle CarLoader, die einen Wagen laden
            List<CarLoader> schrott = UnityEngine.Object.FindObjectsOfType(
                UnhollowerRuntimeLib.Il2CppType.Of<CarLoader>()).Select(o => o.TryCast<CarLoader>()).Where(l => l != null && !string.IsNullOrEmpty(l.carToLoad)).ToList();
            List<string[]> weg = new List<string[]>();
            foreach (string[] t in aufgestellt)
            {
                CarLoader hof = schrott.FirstOrDefault(l => l.carToLoad == t[0]);
                if (hof == null) continue;
                // Each loader confirms one entry, so two queued cars of the same model cannot both
                // claim a single loader.
                schrott.Remove(hof);
                weg.Add(t);
                bool ausSchrotthandel = t[2].StartsWith("sh-");
                Oberflaeche.Band(ausSchrotthandel ? "Schrotthandel" : "Abschleppdienst", "Dein " + t[1] + " steht " + Schrottplatz.WoAuto(hof) + " – kaufen wie jedes Schrottplatz-Auto.", 15f);
                MelonLogger.Msg($"Abschleppdienst: {t[0]} steht da - erledigt");
                // For ids prefixed "sh-", the rest of the id is passed on to Tausch.
                if (ausSchrotthandel) Tausch.SchrottAufgestellt(t[2].Substring(3));
            }
            if (weg.Count > 0)
            {
                HashSet<string> ids = new HashSet<string>(weg.Select(t => t[2]));
                // The file is re-read before writing, so entries queued in the meantime are kept.
                Schreiben(Lesen().Where(t => !ids.Contains(t[2])).ToList());
                aufgestellt.RemoveAll(t => ids.Contains(t[2]));
            }
            // Polling stops once everything is confirmed or the deadline has passed. Unconfirmed
            // entries stay in the file because only confirmed ids were removed.
            if (aufgestellt.Count == 0 || Time.unscaledTime > spaetestens)
            {
                foreach (string[] t in aufgestellt) MelonLogger.Warning($"Abschleppdienst: {t[0]} nicht aufgestellt - bleibt fuer den naechsten Besuch");
                aufgestellt.Clear();
                pruefenAb = -1f;
            }
        }
    }
}
