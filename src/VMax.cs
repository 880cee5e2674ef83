/*
 * Records the top speed of each run on the speed track and reports it to the server. Tick runs
 * every frame: on the track it looks for the FreeTrackManager once a second until found, then
 * follows its rounded topSpeed. The first rise above zero starts a run and captures the car. A run
 * ends when the display falls below 5 after a higher value, or when SzeneGeladen reports a new
 * scene while the track is loaded. The report goes out on a background task, and the server's
 * answer is handed back through ausstehend for Tick to show on the main thread.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelonLoader;
using UnhollowerRuntimeLib;
using UnityEngine;

namespace CMS21_Multiplayer
{
    /// <summary>
    /// V-Max-Teststrecke: merkt den Hoechstwert der Anlauffahrt (FreeTrackManager.topSpeed) samt Auto
    /// und meldet ihn beim Neustart oder beim Verlassen der Strecke an den Server.
    /// </summary>
    static class VMax
    {
        public const string Szene = "SpeedTrack";
        public const string Name = "V-Max Teststrecke";
        /// <summary>
        /// unter so viel km/h wird nichts gemeldet.
        /// </summary>
        const int Mindestens = 30;

        /// <summary>
        /// Cached track manager; null means still searching. Reset on every scene load.
        /// </summary>
        static FreeTrackManager ftm;
        /// <summary>
        /// Unscaled time before which no new search is made, so FindObjectOfType runs at most once
        /// a second while the manager is missing.
        /// </summary>
        static float suchen;
        /// <summary>
        /// Highest rounded km/h of the current run; 0 means no run has started, which makes the
        /// next rise call AutoMerken.
        /// </summary>
        static int hoechst;
        static string modell;
        static string autoname;
        static string kennzeichen;
        /// <summary>
        /// Value from the previous tick, used only to log sudden drops.
        /// </summary>
        static int letzter;
        /// <summary>
        /// Written by the report task and read and cleared by Tick, so it crosses threads.
        /// </summary>
        static volatile string ausstehend;
        /// <summary>
        /// Starts empty so the very first scene load does not end a run.
        /// </summary>
        private static string szene = "";

        public static void SzeneGeladen(string name)
        {
            if (szene == Szene) AnlaufZuEnde("Strecke verlassen");
            ftm = null;
            suchen = 0;
            szene = name;
            hoechst = 0;
            letzter = 0;
            MelonLogger.Msg("Szene geladen: " + name);
            if (name == Szene) Rennstrecke.Strecke = Szene;
        }

        public static void Tick()
        {
            // Rueckmeldung aus der Meldeaufgabe: erst ausserhalb des Loaders anzeigen
            if (ausstehend != null && szene != "SceneLoader" && UnityEngine.Time.timeSinceLevelLoad > 3f)
            {
                Spiel.Hinweis("V-Max", ausstehend);
                ausstehend = null;
            }
            if (szene != Szene) return;
            if (ftm == null)
            {
                // Unscaled time keeps the search throttle running while the game is paused or
                // slowed.
                if (UnityEngine.Time.unscaledTime < suchen) return;
                suchen = UnityEngine.Time.unscaledTime + 1f;
                ftm = UnityEngine.Object.FindObjectOfType(Il2CppType.Of<FreeTrackManager>())?.TryCast<FreeTrackManager>();
                if (ftm == null) return;
                MelonLogger.Msg($"V-Max: bereit, Rekord des Spielstands {ftm.lastTopSpeed} km/h");
            }
            // Example: a topSpeed of 187.6 becomes 188.
            int kmh = Mathf.RoundToInt(ftm.topSpeed);
            // ein Abfall der Anzeige wird nur protokolliert, gemeldet wird nur bei Neustart
            // oder beim Verlassen der Strecke (AnlaufZuEnde)
            if (kmh < letzter - 5) MelonLogger.Msg($"V-Max: Anzeige faellt von {letzter} auf {kmh} km/h (Hoechstwert {hoechst})");
            letzter = kmh;
            // Example: hoechst 180 and a display of 3 ends the run as "Neustart". AnlaufZuEnde
            // sets hoechst back to 0, so the next rise starts a new run and reads the car again.
            // With hoechst 0 this never fires.
            if (kmh < hoechst && kmh < 5) { AnlaufZuEnde("Neustart"); return; }
            if (kmh > hoechst)
            {
                // The car is read only at the start of a run, not on every new maximum.
                if (hoechst == 0) AutoMerken();
                hoechst = kmh;
            }
        }

        private static void AutoMerken()
        {
            var cl = UnityEngine.Object.FindObjectOfType(Il2CppType.Of<CarLoader>())?.TryCast<CarLoader>();
            // No CarLoader leaves modell empty, and AnlaufZuEnde then drops the run without a
            // report.
            modell = cl?.carToLoad ?? "";
            kennzeichen = Spiel.Werkskennzeichen(cl?.LicensePlatesData);
            autoname = Spiel.SpielAutoname(modell);
        }

        private static void AnlaufZuEnde(string grund)
        {
            // Reads and clears the maximum before any early return, so every path leaves the run
            // closed.
            int kmh = hoechst;
            hoechst = 0;
            // Example: a 29 km/h run is dropped silently.
            if (kmh < Mindestens || string.IsNullOrEmpty(modell)) return;
            MelonLogger.Msg($"V-Max: Anlauf zu Ende ({grund}) - {autoname} ({kennzeichen}) {kmh} km/h");
            Dictionary<string, object> setup = null;
            try { setup = Vergleich.MeldeSetup(true); } catch (Exception e) { MelonLogger.Warning($"Setup melden: {e.Message}"); }
            try { Vergleich.VMaxZuEnde(kmh); } catch (Exception e) { MelonLogger.Warning($"Vergleich: {e.Message}"); }
            int profil = Spiel.Profil();
            // Negative profiles and sandbox games get no token, so the player only sees the result
            // locally.
            string token = profil >= 0 && !Spiel.IstSandbox() ? Konfig.TokenFuer(profil) : null;
            if (token == null) { Spiel.Hinweis("V-Max", $"{kmh} km/h - ohne Token nicht gemeldet"); return; }
            var eintrag = new Dictionary<string, object>
            {
                ["strecke"] = Szene,
                ["streckenname"] = Name,
                ["modell"] = modell,
                ["autoname"] = autoname,
                ["kennzeichen"] = kennzeichen,
                ["kmh"] = kmh,
                ["spielversion"] = Spiel.Spielversion,
            };
            if (setup != null) eintrag["setup"] = setup;
            // Copied into a local because the static field can be overwritten by the next run
            // before the task finishes.
            var auto = autoname;
            // Fire-and-forget: errors are caught and logged inside the task, and the text is not
            // shown from this thread but left for Tick.
            _ = Task.Run(async () =>
            {
                try
                {
                    var a = await Api.VMaxMelden(token, eintrag);
                    // Example: kmh 250, VorherKmh 240, Platz 3 gives "…: 250 km/h - neue
                    // Bestleistung (+10 km/h), Platz 3".
                    string t = a.PersoenlicheBestleistung
                        ? $"{auto}: {kmh} km/h - neue Bestleistung" +
                          (a.VorherKmh != null ? $" (+{kmh - a.VorherKmh.Value} km/h)" : "") +
                          $", Platz {a.Platz}"
                        : $"{auto}: {kmh} km/h - deine Bestleistung bleibt {a.VorherKmh} km/h";
                    MelonLogger.Msg($"V-Max gemeldet: {t}");
                    ausstehend = t;
                    // Reloads the leaderboards with the same token after the answer has arrived.
                    await Tausch.BestenlistenLaden(token);
                }
                catch (Exception e) { MelonLogger.Warning($"V-Max melden: {e.Message}"); }
            });
        }
    }
}
