using System;
using System.Collections.Generic;
using System.Diagnostics;
using CMS.UI.Logic.Scrap;
using MelonLoader;
using UnhollowerBaseLib;
using UnityEngine;

namespace CMS21_Multiplayer
{
    /// <summary>
    /// Die Aufwertung der Teile im Bestand über das Aufwerten-Fenster des
    /// Spiels selbst erledigen lassen, Stern für Stern.
    /// </summary>
    internal static class Aufwerten
    {
        /// <summary>Höchste Sternstufe eines Teils.</summary>
        public const int HoechsteStufe = 3;

        /// <summary>
        /// Parts still to upgrade, in order. Only the head is worked on; a part stays at the head
        /// until it reaches the top star, so it is upgraded one star per pass.
        /// </summary>
        private static List<Item> warteschlange;

        // Ergebnis des laufenden Auftrags.
        public static int Teile;
        public static int Sterne;
        public static int Punkte;

        /// <summary>Warum der Auftrag beendet wurde, sonst null. Ein Fehler
        /// im Spiel wird gezählt und die Gegenprobe entscheidet.</summary>
        public static string Grund;
        /// <summary>
        /// Counts exceptions thrown by UpgradeItem. Such a throw does not end the job by itself;
        /// only the check after it does.
        /// </summary>
        public static int SpielFehler;

        /// <summary>
        /// Returns the first upgrade window the engine knows of, including inactive ones, or null
        /// if none exists. The window does the cost calculation and the actual upgrade.
        /// </summary>
        private static ScrapUpgrade Fenster()
        {
            Il2CppReferenceArray<UnityEngine.Object> alle = Resources.FindObjectsOfTypeAll(
                UnhollowerRuntimeLib.Il2CppType.Of<ScrapUpgrade>());
            for (int i = 0; alle != null && i < alle.Length; i++)
            {
                ScrapUpgrade s = alle[i]?.TryCast<ScrapUpgrade>();
                if (s != null) return s;
            }
            return null;
        }

        /// <summary>
        /// Die aufwertbaren Teile aufschreiben und ihre Zahl liefern. -1,
        /// wenn das Inventar nicht da ist.
        /// </summary>
        public static int Starten()
        {
            // Resets the totals and the reason so a new job never reports numbers from the
            // previous one.
            SpielFehler = Punkte = Sterne = Teile = 0;
            Grund = null;
            warteschlange = new List<Item>();
            Inventory inv = Spiel.Inventar();
            if (inv == null) return -1;
            Il2CppSystem.Collections.Generic.List<CMS.Containers.ChoosePartDownItem> kandidaten =
                inv.GetItemsForScrapUpgrade();
            for (int i = 0; kandidaten != null && i < kandidaten.Count; i++)
            {
                Item t = kandidaten[i]?.BaseItem?.TryCast<Item>();
                // Parts already at the top star are left out; the rest get queued even if they are
                // several stars short.
                if (t != null && t.Quality < HoechsteStufe) warteschlange.Add(t);
            }
            return warteschlange.Count;
        }

        /// <summary>
        /// Wertet auf, solange der Punktestand nicht unter die Reserve
        /// fällt, höchstens etwa 25 ms je Aufruf.
        /// true, wenn fertig oder abgebrochen (siehe Grund), false = in
        /// einem späteren Bild weiter.
        /// </summary>
        public static bool Weiter(int reserve)
        {
            ScrapUpgrade s = Fenster();
            if (s == null)
            {
                Grund = "Das Aufwerten-Fenster des Spiels ist nicht da.";
                return true;
            }
            Stopwatch uhr = Stopwatch.StartNew();
            // Runs for at most 25 ms per call and leaves the rest for later calls, so a long queue
            // does not stall a single frame.
            while (warteschlange.Count > 0 && uhr.ElapsedMilliseconds < 25)
            {
                Item t = warteschlange[0];
                int von = t.Quality;
                // A part that reached the top star in an earlier pass leaves the queue here, not
                // right after its last upgrade.
                if (von >= HoechsteStufe)
                {
                    warteschlange.RemoveAt(0);
                    continue;
                }
                s.currentItem = t;
                s.CalculateUpgrade();
                int kosten = s.upgradeCost;
                // The window must offer exactly one star more at a positive cost; anything else
                // ends the job before points are spent.
                if (s.newQuality != von + 1 || kosten <= 0)
                {
                    Grund = $"Spiel rechnet für {Spiel.Teilname(t.ID)} nicht wie gemessen (Stern {von} -> {s.newQuality}, {kosten} Punkte).";
                    return true;
                }
                int stand = GlobalData.PlayerScraps;
                // Stops before an upgrade that would leave fewer points than the reserve. Example:
                // 500 points, cost 120, reserve 400 stops, since 380 < 400.
                if (stand - kosten < reserve)
                {
                    Grund = $"Reserve von {reserve} Punkten erreicht.";
                    return true;
                }
                string fehler = null;
                try { s.UpgradeItem(); }
                catch (Exception e) { SpielFehler++; fehler = e.GetType().Name; }
                MelonLogger.Msg($"Aufwerten {t.ID}#{t.UID}: Stern {von} -> {t.Quality}, Punkte {stand} -> {GlobalData.PlayerScraps} (-{kosten})"
                    + (s.newTuning > 0 ? $", Performance soll {s.newTuning:0.000}" : "")
                    + (fehler != null ? ", Spiel warf " + fehler : ""));
                // Check against the game's own state: exactly one star gained and exactly the
                // announced cost deducted. Any mismatch ends the job, whether or not the game
                // threw.
                if (t.Quality != von + 1 || GlobalData.PlayerScraps != stand - kosten)
                {
                    // gemeldet statt verrechnet
                    Grund = $"Gegenprobe bei {Spiel.Teilname(t.ID)} stimmt nicht (Stern {von} -> {t.Quality}, Punkte {stand} -> {GlobalData.PlayerScraps}, erwartet -{kosten}).";
                    return true;
                }
                Sterne++;
                Punkte += kosten;
                // Counts a part once, on its first star from 0. A part that started above 0 adds
                // stars but is not counted as a part.
                if (von == 0) Teile++;
            }
            return warteschlange.Count == 0;
        }
    }
}
