/*
 * Watches the workshop for cars that came from the junkyard while a locking build race is active,
 * and reports the matching ones. Beobachten is called repeatedly: inside the workshop it snapshots
 * the car stock every 5 seconds, and on leaving that snapshot becomes the baseline. On re-entering
 * after a Junkyard scene, the comparison runs 5 seconds later. SzeneGeladen feeds the scene flags,
 * and Gesperrt and Grund say whether an active race locks a key.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CMS21_Multiplayer
{
    /// Bau-Rennen: Werkstatt beobachten, was vom Schrottplatz neu dazugekommen ist, und melden.
    internal static class BauRennen
    {
        private static bool warInWerkstatt = false;
        private static bool schrottplatz = false;
        private static Dictionary<string, Spiel.AutoKennung> vorher = null;
        private static Dictionary<string, Spiel.AutoKennung> zuletzt = null;
        private static float gelesen = -999f, pruefenUm = -1f;
        /// <summary>
        /// Active races are those with Sperre set; a missing state gives an empty list.
        /// </summary>
        private static IEnumerable<BauRennenInfo> Aktiv()
        { return Tausch.BauRennenStand?.Rennen?.Where(r => r.Sperre) ?? new List<BauRennenInfo>(); }
        public static bool Gesperrt(string taste) { return Aktiv().Any(r => r.Gesperrt.Contains(taste)); }
        public static string Grund(string taste)
        {
            var r = Aktiv().FirstOrDefault(x => x.Gesperrt.Contains(taste));
            return r == null ? null : taste + " ist im Bau-Rennen #" + r.Id + " (" + r.Stufe + ") gesperrt, bis du den " + r.ModellName + " abgeliefert hast.";
        }
        public static void SzeneGeladen(string name)
        {
            if (name == "Junkyard") schrottplatz = true;
            // Going back to the menu drops the baseline.
            if (name == "Menu") { vorher = null; schrottplatz = false; }
        }
        public static void Beobachten()
        {
            bool jetzt = Spiel.InWerkstatt;
            if (jetzt != warInWerkstatt)
            {
                warInWerkstatt = jetzt;
                // Leaving the workshop keeps the last snapshot as the baseline and cancels any
                // pending comparison.
                if (!jetzt) { vorher = zuletzt; pruefenUm = -1f; return; }
                // A comparison needs both a baseline and a Junkyard visit since then; otherwise
                // both are dropped.
                bool merkeVorher = vorher != null && schrottplatz;
                if (merkeVorher && Aktiv().Any()) pruefenUm = UnityEngine.Time.unscaledTime + 5f;   // wir sind erst reingekommen — erst laden
                else { vorher = null; schrottplatz = false; }
                zuletzt = null; gelesen = -999f;
                return;
            }
            if (!jetzt) return;
            if (pruefenUm > 0f && UnityEngine.Time.unscaledTime >= pruefenUm)
            {
                pruefenUm = -1f;
                try { Vergleichen(); } catch (Exception e) { MelonLoader.MelonLogger.Warning("Bau-Rennen: " + e.Message); } finally { vorher = null; schrottplatz = false; }
            }
            if (Aktiv().Any() && UnityEngine.Time.unscaledTime - gelesen > 5f)
            {
                zuletzt = Spiel.AutoBestand();
                gelesen = UnityEngine.Time.unscaledTime;
            }
            // Etappen only runs while no comparison is pending.
            if (pruefenUm < 0f) Etappen.Beobachten(Aktiv());
        }
        private static void Vergleichen()
        {
            var nachher = Spiel.AutoBestand();
            foreach (var r in Aktiv())
            {
                // Counts only new keys: not in the baseline, starting with K:, not a customer car,
                // and of the race's model. Plates the race already holds are skipped.
                foreach (var kv in nachher.Where(a => !vorher.ContainsKey(a.Key) && a.Key.StartsWith("K:") && !a.Value.Kunde && a.Value.Id == r.Modell))
                {
                    var ks = kv.Key.Substring(2);
                    if (r.Kennzeichen.Contains(ks)) continue;
                    MelonLoader.MelonLogger.Msg("Bau-Rennen #" + r.Id + ": " + kv.Value.Id + " " + ks + " vom Schrottplatz");
                    Tausch.BauRennenFundMelden(r.Id, ks, kv.Value.Id, kv.Value.Name);
                }
            }
        }
    }
}
