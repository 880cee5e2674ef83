/*
 * Entry point of a MelonLoader mod. OnInitializeMelon loads Konfig and then starts a series of
 * components, each with its own Harmony instance. OnSceneWasLoaded passes scene changes on to
 * components. OnUpdate measures the frame gap, logs long stalls and times UpdateIntern with
 * modUhr. UpdateIntern runs the actions that other threads queued through AufHaupt, then per-frame
 * ticks timed in groups by Teil, then the function keys, then a check every two seconds for
 * entering the workshop, and finally the periodic Tausch and Haushalt sync. OnGUI adds its drawing
 * time to guiMs, which the next OnUpdate reports and resets.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Collections.Generic;
using HarmonyLib;
using System.Linq;
using System.Threading.Tasks;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

[assembly: MelonInfo(typeof(CMS21_Multiplayer.Mod), "CMS21_Multiplayer", "1.0.0", null)]

namespace CMS21_Multiplayer
{
    /// <summary>
    /// Instance fields hold the timers for the update schedule. The static fields are shared with
    /// the static AufHaupt and Teil and with the timing report.
    /// </summary>
    public class Mod : MelonMod
    {
        /// <summary>
        /// ConcurrentQueue lets AufHaupt enqueue from any thread while UpdateIntern dequeues on the
        /// update thread, in the order the actions were added.
        /// </summary>
        private static readonly ConcurrentQueue<Action> haupt = new ConcurrentQueue<Action>();

        /// <summary>
        /// Profiles that have already been shown the large-inventory notice. A profile is added
        /// only when the notice is actually shown, so one below the limit is checked again on the
        /// next workshop entry.
        /// </summary>
        private static readonly HashSet<int> inventarGemeldet = new HashSet<int>();
        /// <summary>
        /// Restarted at the start of each OnUpdate, so the queue loop and Teil read times measured
        /// from the start of the frame.
        /// </summary>
        private static readonly Stopwatch modUhr = new Stopwatch();

        /// <summary>
        /// Suffix for the stall log, set when a single queued action takes more than 200 ms and
        /// cleared every frame. If several actions are that slow, the last one is kept.
        /// </summary>
        private static string hauptTeuerst = "";
        /// <summary>
        /// Name of the queued action that is running, used for Diagnose. The loop sets it and
        /// AufHaupt's wrapper then overwrites it.
        /// </summary>
        private static string hauptName = "";
        /// <summary>
        /// Next unscaledTime for the periodic sync. Starting at 10 means the first one comes after
        /// 10 s unless a window opens or the workshop is entered first.
        /// </summary>
        private float naechsterAbgleich = 10f;
        /// <summary>
        /// Negative means no catalog preload is pending.
        /// </summary>
        private float katalogUm = -1f;
        /// <summary>
        /// -2 marks that no profile has been seen yet, so the first workshop entry is not counted
        /// as a profile change.
        /// </summary>
        private int letztesProfil = -2;
        /// <summary>
        /// Seconds the periodic sync is held back after entering the workshop.
        /// </summary>
        private const float WarteNachLaden = 8f;
        /// <summary>
        /// Starts at 0, so the first two-second check runs on the first frame.
        /// </summary>
        private float naechstePruefung;
        private bool warInWerkstatt;
        /// <summary>
        /// Makes sure the save-file times are taken only once, on the first frame.
        /// </summary>
        private bool dateizeitenGemerkt;
        /// <summary>
        /// Part count from which the inventory notice is shown.
        /// </summary>
        private const int GrossesInventar = 3000;
        /// <summary>
        /// Negative means no inventory notice is pending.
        /// </summary>
        private float inventarHinweisUm = -1f;

        /// <summary>
        /// Set in OnUpdate's finally block and read at the start of the next OnUpdate, so every
        /// report describes the previous frame.
        /// </summary>
        private static double updateMs;
        /// <summary>
        /// Added to by every OnGUI call, of which there can be several per frame, and reset in
        /// OnUpdate.
        /// </summary>
        private static double guiMs;
        private static double hauptMs;

        /// <summary>
        /// Sync interval in seconds, held between 10 and 600. For example, AbgleichTakt 5 gives 10,
        /// 60 gives 60 and 900 gives 600.
        /// </summary>
        private static float AbgleichAlle => Math.Max(10f, Mathf.Clamp(Tausch.Einstellungen.AbgleichTakt, 10, 600));

        /// <summary>
        /// Konfig is loaded before any component starts. Each start has its own try, so one failure
        /// is logged and the rest still start. Only a Haushalt failure also turns its component
        /// off, by setting Haushalt.An to false.
        /// </summary>
        public override void OnInitializeMelon()
        {
            Konfig.Laden();
            try { Haushalt.Starten(new HarmonyLib.Harmony("cms21_multiplayer.haushalt")); }
            catch (Exception e) { MelonLogger.Error("Haushaltsbuch startet nicht: " + e.Message); Haushalt.An = false; }
            try { Schrottplatz.Starten(new HarmonyLib.Harmony("cms21_multiplayer.schrottplatz")); }
            catch (Exception e) { MelonLogger.Error("Schrottplatz-Wunschmarke startet nicht: " + e.Message); }
            try { Wunschauftraege.Starten(new HarmonyLib.Harmony("cms21_multiplayer.wunschauftraege")); }
            catch (Exception e) { MelonLogger.Error("Kundenaufträge-Wunschmarke startet nicht: " + e.Message); }
            try { Autodoktor.Starten(new HarmonyLib.Harmony("cms21_multiplayer.autodoktor")); }
            catch (Exception e) { MelonLogger.Error("Autodoktor startet nicht: " + e.Message); }
            try { ParkhausBucht.Starten(new HarmonyLib.Harmony("cms21_multiplayer.parkhausbucht")); }
            catch (Exception e) { MelonLogger.Error("Parkhaus-Bucht startet nicht: " + e.Message); }
            try { Messprobe.Starten(new HarmonyLib.Harmony("cms21_multiplayer.messprobe")); }
            catch (Exception e) { MelonLogger.Warning("Messprobe: " + e.Message); }
            try { Motortauschprobe.Starten(new HarmonyLib.Harmony("cms21_multiplayer.motortauschprobe")); }
            catch (Exception e) { MelonLogger.Warning("Motortausch-Probe: " + e.Message); }
            try { Lackierprobe.Starten(new HarmonyLib.Harmony("cms21_multiplayer.lackierprobe")); }
            catch (Exception e) { MelonLogger.Warning("Lackier-Probe: " + e.Message); }
            try { Ausrichtprobe.Starten(new HarmonyLib.Harmony("cms21_multiplayer.ausrichtprobe")); }
            catch (Exception e) { MelonLogger.Warning("Ausricht-Probe: " + e.Message); }
            try { Rostprobe.Starten(new HarmonyLib.Harmony("cms21_multiplayer.rostprobe")); }
            catch (Exception e) { MelonLogger.Warning("Rost-Probe: " + e.Message); }
            try { ParkhausProbe.Starten(new HarmonyLib.Harmony("cms21_multiplayer.parkhausprobe")); }
            catch (Exception e) { MelonLogger.Error("Parkhaus-Probe startet nicht: " + e.Message); }
            try { Strippprobe.Starten(new HarmonyLib.Harmony("cms21_multiplayer.strippprobe")); }
            catch (Exception e) { MelonLogger.Error("Strippprobe startet nicht: " + e.Message); }
            try { Aufwertprobe.Starten(new HarmonyLib.Harmony("cms21_multiplayer.aufwertprobe")); }
            catch (Exception e) { MelonLogger.Error("Aufwertprobe startet nicht: " + e.Message); }
            try { Handicap.Starten(new HarmonyLib.Harmony("cms21_multiplayer.handicap")); }
            catch (Exception e) { MelonLogger.Error("Handicap startet nicht: " + e.Message); }
            try { Handicapprobe.Starten(new HarmonyLib.Harmony("cms21_multiplayer.handicapprobe")); }
            catch (Exception e) { MelonLogger.Warning("Handicapprobe: " + e.Message); }
            MelonLogger.Msg("geladen - F5 Shop, F6 Tausch, F7 Werkstatt, F8 Auftraege, F9 Einstellungen.");
        }

        // Aus dem Neben-Arbeiter nach drinnen. Wer selbst das Ergebnis braucht, wartet dort.
        internal static Task<T> AufHaupt<T>(Func<T> arbeit)
        {
            // The task completes only when UpdateIntern drains the queue, so waiting for it
            // synchronously on the update thread would never finish.
            var ergebnis = new TaskCompletionSource<T>();
            haupt.Enqueue(() =>
            {
                // This replaces the lambda name set by the drain loop with the type and method of
                // the real work. If DeclaringType is null, the text begins with the dot.
                hauptName = arbeit.Method.DeclaringType?.Name + "." + arbeit.Method.Name;
                // Exceptions go into the task instead of the update loop, so a failing action does
                // not cut the drain short.
                try { ergebnis.SetResult(arbeit.Invoke()); } catch (Exception e) { ergebnis.SetException(e); }
            });
            return ergebnis.Task;
        }

        /// <summary>
        /// Errors are dropped silently here and in OnFixedUpdate, which calls the same method.
        /// </summary>
        public override void OnLateUpdate() { try { Live.GasSetzen(); } catch (Exception) { } }

        public override void OnFixedUpdate() { try { Live.GasSetzen(); } catch (Exception) { } }

        /// <summary>
        /// None of these calls has its own try, so an exception in one skips every call after it
        /// for that scene.
        /// </summary>
        public override void OnSceneWasLoaded(int index, string name)
        {
            Spiel.FindeVergessen();
            Rennstrecke.SzeneGeladen(name);
            Grip.SzeneGeladen();
            Live.SzeneGeladen();
            VMax.SzeneGeladen(name);
            Vergleich.SzeneGeladen(name);
            if (name == "garage") Workshop.Melden();
            Schrottplatz.SzeneGeladen(name);
            Abschleppdienst.SzeneGeladen(name);
            Haushalt.SzeneGeladen(name);
            BauRennen.SzeneGeladen(name);
            Tuninghilfe.SzeneGeladen();
            Waschprobe.SzeneGeladen();
            Zerlegeprobe.SzeneGeladen();
            Etappenprobe.SzeneGeladen();
            Toenprobe.SzeneGeladen();
            Handicapprobe.SzeneGeladen();
            Parkhauswache.SzeneGeladen(name);
            Strippprobe.SzeneGeladen();
            Karosserieprobe.SzeneGeladen();
            Schweissprobe.SzeneGeladen();
            // The flag is only ever set here, never cleared.
            if (name == "SpeedTrack") Tausch.StreckeBefahren = true;
        }

        public override void OnUpdate()
        {
            float bild = Time.unscaledDeltaTime;
            // A frame gap over one second counts as a stall, but only after 60 s of runtime so
            // that early loading is not reported. For example, a 2.5 s gap logs "Haenger: 2.5 s"
            // together with the timings of the frame before.
            if (bild > 1f && Time.unscaledTime > 60f)
            {
                MelonLogger.Msg($"Haenger: {bild:0.0} s ohne Bild (Szene {SceneManager.GetActiveScene().name}, " +
                    $"Fenster {(Oberflaeche.Offen ? "offen" : "zu")}). Mod im Bild davor: Update {updateMs:0} ms, " +
                    $"davon Haupt-Arbeit {hauptMs:0} ms{hauptTeuerst}, Fenster {guiMs:0} ms.");
            }
            // The figures passed here are still the previous frame's, because they are reset only
            // on the next line.
            Diagnose.Bild(bild, updateMs, guiMs);
            guiMs = 0; hauptMs = 0; hauptTeuerst = "";
            modUhr.Restart();
            // The finally block records updateMs even if UpdateIntern throws. The exception still
            // propagates.
            try { UpdateIntern(); }
            finally { modUhr.Stop(); updateMs = modUhr.Elapsed.TotalMilliseconds; }
        }

        private void UpdateIntern()
        {
            // Runs once on the first frame, and Update.Pruefen is called with the current time.
            if (!dateizeitenGemerkt)
            {
                dateizeitenGemerkt = true;
                try { Spiel.DateizeitenMerken(); }
                catch (Exception e) { MelonLogger.Error("Dateizeiten der Spielstaende nicht lesbar: " + e.Message); }
                Update.Pruefen(Time.unscaledTime);
            }

            // Drains everything queued, including actions added while draining. An action enqueued
            // without AufHaupt's wrapper that throws ends UpdateIntern for this frame.
            while (haupt.TryDequeue(out var auftrag))
            {
                double anfang = modUhr.Elapsed.TotalMilliseconds;
                // This is the lambda's name. Actions from AufHaupt overwrite it with the inner
                // method before running.
                hauptName = auftrag.Method.Name;
                auftrag();
                double zeit = modUhr.Elapsed.TotalMilliseconds - anfang;
                hauptMs += zeit;
                Diagnose.Teil("Haupt:" + hauptName, zeit);
                // For example, a 350 ms action sets " (einzeln 350 ms: X)", where X is that
                // action's name.
                if (zeit > 200) hauptTeuerst = $" (einzeln {zeit:0} ms: {hauptName})";
            }

            // Running time mark. Each Teil charges the time since the previous mark to its name,
            // so for example Messprobe through Rennstrecke are all counted under "Rennstrecke".
            double a = modUhr.Elapsed.TotalMilliseconds;
            // Each component has its own try so that one failure does not stop the others. A
            // component that keeps failing logs a warning every frame.
            try { Haushalt.Beobachten(); } catch (Exception e) { MelonLogger.Warning("Haushaltsbuch: " + e.Message); }
            a = Teil("Haushalt", a);
            try { Messprobe.Tick(); } catch (Exception e) { MelonLogger.Warning("Messprobe: " + e.Message); }
            try { Motortauschprobe.Tick(); } catch (Exception e) { MelonLogger.Warning("Motortausch-Probe: " + e.Message); }
            try { Schildanbauprobe.Tick(); } catch (Exception e) { MelonLogger.Warning("Schild-Probe: " + e.Message); }
            try { BauRennen.Beobachten(); Oberflaeche.RennenSperreAnwenden(); }
            catch (Exception e) { MelonLogger.Warning("Bau-Rennen: " + e.Message); }
            try { MotorRennen.Tick(); } catch (Exception e) { MelonLogger.Warning("Motor-Rennen: " + e.Message); }
            // Read once per frame. It gates Rennstrecke, Grip, Live, VMax and Vergleich.
            bool rennenAn = Funktionen.An("rennen");
            if (rennenAn) { try { Rennstrecke.Tick(); } catch (Exception e) { MelonLogger.Warning("Rennstrecke: " + e.Message); } }
            a = Teil("Rennstrecke", a);
            if (rennenAn) { try { Grip.Tick(); } catch (Exception e) { MelonLogger.Warning("Grip: " + e.Message); } }
            a = Teil("Grip", a);
            try { Schilder.Tick(); } catch (Exception e) { MelonLogger.Warning("Schilder: " + e.Message); }
            a = Teil("Schilder", a);
            try { Poolstand.Tick(); } catch (Exception e) { MelonLogger.Warning("Poolstand: " + e.Message); }
            a = Teil("Poolstand", a);
            try { Lebenslauf.Tick(); } catch (Exception e) { MelonLogger.Warning("Lebenslauf-Probe: " + e.Message); }
            a = Teil("Lebenslauf", a);
            try { Tuninghilfe.Tick(); } catch (Exception e) { MelonLogger.Warning("Tuningprobe: " + e.Message); }
            a = Teil("Tuninghilfe", a);
            try { Waschprobe.Tick(); } catch (Exception e) { MelonLogger.Warning("Waschprobe: " + e.Message); }
            a = Teil("Waschprobe", a);
            try { Zerlegeprobe.Tick(); } catch (Exception e) { MelonLogger.Warning("Zerlegeprobe: " + e.Message); }
            a = Teil("Zerlegeprobe", a);
            try { Etappenprobe.Tick(); } catch (Exception e) { MelonLogger.Warning("Etappenprobe: " + e.Message); }
            a = Teil("Etappenprobe", a);
            try { Parkhauswache.Tick(); } catch (Exception e) { MelonLogger.Warning("Parkhauswache: " + e.Message); }
            try { Handicap.Tick(); } catch (Exception e) { MelonLogger.Warning("Handicap: " + e.Message); }
            try { Oberflaeche.AufgabenTick(); } catch (Exception e) { MelonLogger.Warning("Aufgabenliste: " + e.Message); }
            try { Oberflaeche.KommentatorTick(); } catch (Exception e) { MelonLogger.Warning("Kommentator: " + e.Message); }
            try { AutoAufbauen.EbeneTick(); } catch (Exception e) { MelonLogger.Warning("Ebene nachsehen: " + e.Message); }
            try { Handicapprobe.Tick(); } catch (Exception e) { MelonLogger.Warning("Handicapprobe: " + e.Message); }
            try { Toenprobe.Tick(); } catch (Exception e) { MelonLogger.Warning("Toenprobe: " + e.Message); }
            a = Teil("Toenprobe", a);
            try { Stimme.Tick(); } catch (Exception e) { MelonLogger.Warning("Kommentator-Stimme: " + e.Message); }
            try { Strippprobe.Tick(); } catch (Exception e) { MelonLogger.Warning("Strippprobe: " + e.Message); }
            a = Teil("Strippprobe", a);
            try { Karosserieprobe.Tick(); } catch (Exception e) { MelonLogger.Warning("Karosserieprobe: " + e.Message); }
            a = Teil("Karosserieprobe", a);
            try { Schweissprobe.Tick(); } catch (Exception e) { MelonLogger.Warning("Schweissprobe: " + e.Message); }
            a = Teil("Schweissprobe", a);
            try { Schrottplatz.Tick(); } catch (Exception e) { MelonLogger.Warning("Schrottplatz: " + e.Message); }
            try { Abschleppdienst.Tick(); } catch (Exception e) { MelonLogger.Warning("Abschleppdienst: " + e.Message); }
            a = Teil("Schrottplatz", a);
            if (rennenAn) { try { Live.Tick(); } catch (Exception e) { MelonLogger.Warning("Live-Rennen: " + e.Message); } }
            a = Teil("Live", a);
            if (rennenAn) { try { VMax.Tick(); } catch (Exception e) { MelonLogger.Warning("V-Max: " + e.Message); } }
            if (rennenAn) { try { Vergleich.Tick(); } catch (Exception e) { MelonLogger.Warning("Vergleich: " + e.Message); } }
            a = Teil("VMax", a);
            try { Oberflaeche.SchriptTakt(); } catch (Exception e) { MelonLogger.Warning("Schript: " + e.Message); }
            // Unlike the other handlers, this one logs the whole exception, stack included,
            // instead of just the message.
            try { Oberflaeche.AngestellterTakt(); } catch (Exception e) { MelonLogger.Warning("Angestellter: " + e); }
            // The value is discarded, so the line only runs the property getter while in the
            // workshop.
            if (Spiel.InWerkstatt) { _ = Spiel.LagerEinheitenFrei; }
            try { Oberflaeche.HaufenTick(); } catch (Exception e) { MelonLogger.Warning("Schrotthaufen: " + e.Message); }
            // The returned mark is not used because this is the last timed group.
            Teil("Schript", a);

            // Key and mouse locks are released on every frame in which no window is open.
            if (!Oberflaeche.Offen && Spiel.TastenGesperrt) Spiel.TastenSperre(false);
            if (!Oberflaeche.Offen && Spiel.MausGesperrt) Spiel.MausSperre(false);
            if (Input.GetKeyDown(KeyCode.F8) && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)))
            {
                // The early return skips the window keys, the two-second check and the sync for
                // this frame, so plain F8 is not handled here.
                try { Spiel.KennungenMessen(); } catch (Exception e) { MelonLogger.Warning("Kennungen: " + e.Message); }
                return;
            }
            if (Input.GetKeyDown(KeyCode.H)) { try { Oberflaeche.AufgabenTaste(); } catch (Exception e) { MelonLogger.Warning("Aufgabenliste: " + e.Message); } }
            // If several keys are pressed in the same frame, the first in this order wins.
            Oberflaeche.Fenster? umschalten =
                Input.GetKeyDown(KeyCode.F3) ? Oberflaeche.Fenster.Finanzen :
                Input.GetKeyDown(KeyCode.F4) ? Oberflaeche.Fenster.Schnell :
                Input.GetKeyDown(KeyCode.F5) ? Oberflaeche.Fenster.Shop :
                Input.GetKeyDown(KeyCode.F6) ? Oberflaeche.Fenster.Tausch :
                Input.GetKeyDown(KeyCode.F7) ? Oberflaeche.Fenster.Werkstatt :
                Input.GetKeyDown(KeyCode.F8) ? Oberflaeche.Fenster.Auftraege :
                Input.GetKeyDown(KeyCode.F9) ? Oberflaeche.Fenster.Einstellungen : (Oberflaeche.Fenster?)null;
            // F10 toggles the current window.
            if (umschalten is null && Input.GetKeyDown(KeyCode.F10)) umschalten = Oberflaeche.Aktuell;
            if (umschalten is null && Input.GetKeyDown(KeyCode.F11))
            {
                // F11 cycles through the enabled windows. With Finanzen, Shop and Tausch enabled
                // and Shop open, index 1+1 gives Tausch, and from Tausch 3%3 gives Finanzen. If
                // the current window is not in the list, IndexOf returns -1 and the cycle starts
                // at the first one. If no window is open, the current window is toggled.
                Oberflaeche.Fenster[] takt = new[] { Oberflaeche.Fenster.Finanzen, Oberflaeche.Fenster.Schnell, Oberflaeche.Fenster.Shop,
                    Oberflaeche.Fenster.Tausch, Oberflaeche.Fenster.Werkstatt, Oberflaeche.Fenster.Auftraege,
                    Oberflaeche.Fenster.Einstellungen }.Where(Oberflaeche.FensterAn).ToArray();
                umschalten = Oberflaeche.Offen ? takt[(Array.IndexOf(takt, Oberflaeche.Aktuell) + 1) % takt.Length] : Oberflaeche.Aktuell;
            }
            if (umschalten is Oberflaeche.Fenster neu)
            {
                Oberflaeche.Umschalten(neu);
                // Opening a window leads to the steps below. Closing one does nothing more.
                if (Oberflaeche.Offen)
                {
                    // Opening one of these four windows syncs at once unless Tausch is busy, and
                    // pushes the periodic timer forward so it does not sync again right away.
                    if (neu == Oberflaeche.Fenster.Tausch || neu == Oberflaeche.Fenster.Auftraege
                        || neu == Oberflaeche.Fenster.Shop || neu == Oberflaeche.Fenster.Finanzen)
                    {
                        if (!Tausch.Beschaeftigt)
                        {
                            Tausch.Abgleich();
                            naechsterAbgleich = Time.unscaledTime + AbgleichAlle;
                            // In Unterwegs mode the periodic sync below is off, so Haushalt is
                            // sent only here.
                            if (Konfig.Unterwegs)
                            {
                                try { Haushalt.Abgleich(); } catch (Exception e) { MelonLogger.Warning("Haushaltsbuch senden: " + e.Message); }
                            }
                        }
                    }
                    Update.Pruefen(Time.unscaledTime);
                }
            }

            if (Time.unscaledTime >= naechstePruefung)
            {
                // The block below runs at most once every two seconds.
                naechstePruefung = Time.unscaledTime + 2f;

                bool inWerkstatt = Spiel.InWerkstatt;
                // Reacts only on the step from outside to inside the workshop.
                if (inWerkstatt && !warInWerkstatt)
                {
                    int profil = Spiel.Profil();
                    MelonLogger.Msg($"Werkstatt betreten: Profil {profil}, Konto {Spiel.Geld}");
                    ParkhausProbe.Buchten("Werkstatt betreten");
                    DlcProbe.Messen();
                    Rostprobe.Werkstatt();
                    Ausrichtprobe.Werkstatt();
                    Lackierprobe.Werkstatt();
                    Gruppe2probe.Messen("Werkstatt betreten");
                    // Shows a fixed celebration text whenever Oberflaeche.SiegerProbe is set.
                    if (Oberflaeche.SiegerProbe) Oberflaeche.Feier(
                        "★  BODO GEWINNT!  ★",
                        "Bodo hat den Salem 1500 als Erster abgeliefert – Bau-Rennen #2.",
                        "Lohn für Bodo: 74'965 CR inkl. 50 % Bonus. Du kannst trotzdem noch abliefern – zum normalen Verkaufswert.");
                    // A profile change is reported only when a previous profile was already seen.
                    if (letztesProfil != -2 && profil != letztesProfil)
                    {
                        MelonLogger.Msg($"Profilwechsel {letztesProfil} -> {profil}: Rennstand, Geist und Herausforderungen zurueckgesetzt.");
                        Rennstrecke.ProfilGewechselt();
                        Live.ProfilGewechselt();
                        Tausch.ProfilGewechselt();
                        Oberflaeche.ProfilGewechselt();
                    }
                    letztesProfil = profil;
                    Tausch.WerkstattBetreten();
                    Geraet.WerkstattBetreten();
                    Tausch.Meldung = "";
                    MelonLogger.Msg("  " + Spiel.Inventarstand());
                    // Delays the periodic sync after entering the workshop, as set by
                    // WarteNachLaden.
                    naechsterAbgleich = Time.unscaledTime + WarteNachLaden;
                    // Inventar-Hinweis (einmal je Profil): Großes Inventar macht das Spiel bei manchen
                    // Arbeiten spürbar langsam; F7 → Lager räumt auf.
                    if (inWerkstatt && inventarGemeldet.Contains(profil) == false)
                        inventarHinweisUm = Time.unscaledTime + 8f;
                    // Schedules the catalog preload 5 s after entry.
                    katalogUm = Time.unscaledTime + 5f;
                }
                // Saved for the edge check on the next pass.
                warInWerkstatt = inWerkstatt;

                // Shop-Katalog vorladen (einmalig 5 s nach Werkstatt-Betreten)
                if (katalogUm >= 0 && inWerkstatt && Time.unscaledTime >= katalogUm)
                {
                    // Cleared before the call, so the preload runs once even if it throws.
                    katalogUm = -1;
                    Stopwatch katalogUhr = Stopwatch.StartNew();
                    try { Spiel.KatalogVorladen(); }
                    catch (Exception e) { MelonLogger.Warning("Katalog vorladen: " + e.Message); }
                    MelonLogger.Msg($"Shop-Katalog vorgeladen: {katalogUhr.ElapsedMilliseconds} ms");
                }

                if (inventarHinweisUm >= 0 && Time.unscaledTime >= inventarHinweisUm)
                {
                    inventarHinweisUm = -1;
                    // If the workshop was left in the meantime, the size is -1 and no notice is
                    // shown.
                    int groesse = inWerkstatt ? Spiel.InventarGroesse() : -1;
                    if (groesse >= GrossesInventar)
                    {
                        // The profile is marked only here, so a small inventory is checked again
                        // on the next entry.
                        inventarGemeldet.Add(Spiel.Profil());
                        MelonLogger.Msg($"Grosses Inventar: {groesse} Teile - Hinweis aufs Lager gezeigt.");
                        Oberflaeche.Band("Inventar sehr gross", $"{groesse} Teile machen das Spiel langsam (z. B. Aufwerten). F7 -> Lager räumt es auf.", 8f);
                    }
                }

                // These run on every two-second pass, inside the workshop or not.
                try { Geraet.Pruefen(inWerkstatt); } catch (Exception e) { MelonLogger.Warning("Geraet: " + e.Message); }
                try { Diagnose.Pruefen(inWerkstatt); } catch (Exception e) { MelonLogger.Warning("Diagnose: " + e.Message); }
                if (inWerkstatt) { try { Verschleiss.Werkstatt(); } catch (Exception e) { MelonLogger.Warning("Verschleiss: " + e.Message); } }
                try { Pokal.Werkstatt(inWerkstatt && Funktionen.An("rennen")); } catch (Exception e) { MelonLogger.Warning("Pokal: " + e.Message); }
            }

            // Periodic sync only outside Unterwegs mode. The timer moves on even when Tausch is
            // busy, so the skipped sync waits a full interval, while Haushalt is sent regardless.
            if (!Konfig.Unterwegs && Time.unscaledTime >= naechsterAbgleich)
            {
                naechsterAbgleich = Time.unscaledTime + AbgleichAlle;
                if (!Tausch.Beschaeftigt) Tausch.Abgleich();
                try { Haushalt.Abgleich(); } catch (Exception e) { MelonLogger.Warning("Haushaltsbuch senden: " + e.Message); }
            }
        }

        /// <summary>
        /// Drawing time is added to guiMs even if drawing throws. It is charged per window only
        /// while a window is open, and a single call of 300 ms or more is logged.
        /// </summary>
        public override void OnGUI()
        {
            var uhr = Stopwatch.StartNew();
            try { Oberflaeche.Zeichnen(); Tuninghilfe.Zeichnen(); }
            finally
            {
                double zeit = uhr.Elapsed.TotalMilliseconds;
                guiMs += zeit;
                if (Oberflaeche.Offen) Diagnose.Teil("Fenster:" + Oberflaeche.Aktuell, zeit);
                if (Oberflaeche.Offen && zeit >= 300)
                    MelonLogger.Msg($"Fenster langsam: {Oberflaeche.Aktuell} {zeit:0} ms in einem Bild");
            }
        }

        /// <summary>
        /// Records the time since the mark vor under name and returns the current mark for the next
        /// group.
        /// </summary>
        private static double Teil(string name, double vor)
        {
            double jetzt = modUhr.Elapsed.TotalMilliseconds;
            Diagnose.Teil(name, jetzt - vor);
            return jetzt;
        }
    }
}
