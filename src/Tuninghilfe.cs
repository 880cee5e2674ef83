/*
 * Helps with the game's tuning window. Tick, called repeatedly, finds the TuneWindow by scanning
 * loaded objects, notices when it opens and closes, and feeds queued bar clicks to the game one at
 * a time. Zeichnen draws a button and a status line into the open gearbox, ECU or carburetor tab.
 * Gearbox suggestions are stored per factory plate in a JSON file in the user-data folder;
 * VorschlagMerken fills them and the button applies them to the sliders in one go. For ECU and
 * carburetor bars, a breadth-first search plans the shortest click sequence to the best score, and
 * each click is checked against the expected wrap-around rule, with a replan when it differs. The
 * window reference, open flag, plan queue and message are shared static state, so SzeneGeladen
 * must run on a scene change to drop the stale window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelonLoader;
using Newtonsoft.Json;
using CMS.UI.Windows;
using CMS.UI.Logic.Tune;
using UnhollowerBaseLib;
using UnityEngine;

namespace CMS21_Multiplayer
{
    // Addon "tuninghilfe": stellt Getriebe (Vorschlag je Auto aus den Telemetrie-Runden) sowie
    // ECU- und Vergaser-Balken automatisch in das jeweils offene Tuning-Fenster.
    internal static class Tuninghilfe
    {
        /// <summary>
        /// Name passed to Funktionen.AddonAn to ask whether the addon is switched on.
        /// </summary>
        public const string Addon = "tuninghilfe";
        // Probe loggt Aufbau und Stand des offenen Fensters.
        public static bool Probe;
        /// <summary>
        /// When Probe is set, the helper runs even if the addon is switched off, so the diagnostics
        /// can be used on their own.
        /// </summary>
        private static bool An { get { return Probe || Funktionen.AddonAn(Addon); } }
        // Szenenwechsel: das gemerkte Fenster vergessen
        public static void SzeneGeladen()
        {
            // Dropping the window makes Tick search again, and resetting warOffen means the next
            // open window counts as newly opened; Abbrechen with empty text empties the click
            // queue without setting a message.
            fenster = null;
            warOffen = false;
            letzterStand = "";
            Abbrechen("");
        }

        // --- Getriebe-Vorschlaege je Auto (Werkskennzeichen), Quelle: Telemetrie-Runden ---
        private class GetriebeVorschlag
        {
            /// <summary>
            /// One ratio per gear slider, in slider order; its length must equal the window's gear
            /// count before the suggestion is shown as usable or applied.
            /// </summary>
            public float[] Gaenge;
            public float Achse;
            /// <summary>
            /// Local time of recording as day.month hour:minute, with no year; it is used only in
            /// the info line.
            /// </summary>
            public string Zeit;
        }

        private static string Datei
        {
            get { return Path.Combine(MelonUtils.UserDataDirectory, "CMS21_Multiplayer_getriebe.json"); }
        }

        /// <summary>
        /// Cache of the JSON file; it stays null until the first Vorschlaege call and is never
        /// reread afterwards.
        /// </summary>
        private static Dictionary<string, GetriebeVorschlag> vorschlaege;

        private static Dictionary<string, GetriebeVorschlag> Vorschlaege()
        {
            if (vorschlaege != null) return vorschlaege;
            try
            {
                // A missing file, a JSON null, or a read or parse error all end in an empty
                // dictionary, so callers never get null.
                vorschlaege = File.Exists(Datei)
                    ? JsonConvert.DeserializeObject<Dictionary<string, GetriebeVorschlag>>(File.ReadAllText(Datei))
                    : null;
            }
            catch (Exception e) { MelonLogger.Warning("Getriebe-Vorschlaege lesen: " + e.Message); }
            return vorschlaege ?? (vorschlaege = new Dictionary<string, GetriebeVorschlag>());
        }

        public static void VorschlagMerken(string kennzeichen, float[] gaenge, float achse)
        {
            // Empty plates or gear lists are ignored, so no entry is stored that GetriebeInfo
            // could not match or show.
            if (string.IsNullOrEmpty(kennzeichen) || gaenge == null || gaenge.Length == 0) return;
            // A new suggestion replaces any earlier one for the same plate, and the whole
            // dictionary is rewritten; if the write fails, the entry still stays in memory for
            // this session.
            Vorschlaege()[kennzeichen] = new GetriebeVorschlag
            {
                Gaenge = gaenge, Achse = achse, Zeit = DateTime.Now.ToString("dd.MM. HH:mm")
            };
            try { File.WriteAllText(Datei, JsonConvert.SerializeObject(vorschlaege)); }
            catch (Exception e) { MelonLogger.Warning("Getriebe-Vorschlag speichern: " + e.Message); }
        }

        /// <summary>
        /// Last Stand text that was logged, so Probe logs only changes.
        /// </summary>
        private static string letzterStand = "";
        /// <summary>
        /// Status text next to the button; while it is non-empty, it replaces the gearbox info
        /// line.
        /// </summary>
        private static string meldung = "";

        // Suchen alle 3 Sekunden, Lesen bei Bedarf alle 0,2
        public static void Tick()
        {
            if (!An) return;
            float jetzt = Time.unscaledTime;
            // While no window is known, a search runs at most every 3 seconds of unscaled time, so
            // a game paused by timeScale still gets searched.
            if (fenster == null)
            {
                if (jetzt < suchenUm) return;
                suchenUm = jetzt + 3.0f;
                fenster = Finde();
                if (fenster == null) return;
            }

            bool offen;
            // Touching a destroyed Unity object can throw; the reference is then dropped and a new
            // search starts once the throttle allows.
            try { offen = fenster.gameObject.activeInHierarchy; }
            catch (Exception) { fenster = null; return; }

            if (!offen)
            {
                // Cleanup runs only on the change from open to closed, not on every Tick while the
                // window is closed.
                if (warOffen)
                {
                    if (Probe) MelonLogger.Msg("Tuningprobe: Fenster zu");
                    Abbrechen("");   // im Plan stecken gebliebene Klicks duerfen das naechste Fenster nicht verbiegen
                    meldung = "";
                }
                warOffen = false;
                letzterStand = "";
                return;
            }
            // On the change to open, a message left over from the previous window is cleared.
            if (!warOffen)
            {
                warOffen = true;
                meldung = "";
                if (Probe) MelonLogger.Msg("Tuningprobe: Fenster offen, " + Kopf());
            }

            // One queued click every 0.08 s, so a plan of 12 clicks takes about 0.96 s.
            if (plan.Count > 0 && jetzt >= schrittUm)
            {
                schrittUm = jetzt + 0.08f;   // genug Luft fuer das Spiel zwischen zwei Klicks
                Schritt();
            }
            // Stand is read at most every 0.2 s and logged only when its text differs from the
            // last one.
            if (Probe && jetzt >= lesenUm)
            {
                lesenUm = jetzt + 0.2f;
                string stand = Stand();
                if (stand != letzterStand)
                {
                    letzterStand = stand;
                    MelonLogger.Msg("Tuningprobe: " + stand);
                }
            }
        }

        // Erstes Tuning-Fenster unter allen geladenen Objekten
        private static TuneWindow Finde()
        {
            try
            {
                // FindObjectsOfTypeAll also returns inactive objects, which is needed because the
                // window exists while hidden and activeInHierarchy decides whether it is open.
                var all = Resources.FindObjectsOfTypeAll(UnhollowerRuntimeLib.Il2CppType.Of<TuneWindow>());
                for (int i = 0; all != null && i < all.Length; i++)
                {
                    // Null entries and failed casts are skipped, and the first hit wins; any
                    // exception gives null, and a later search tries again.
                    TuneWindow w = all[i]?.TryCast<TuneWindow>();
                    if (w != null) return w;
                }
            }
            catch (Exception) { }
            return null;
        }

        private static TuneWindow fenster;
        /// <summary>
        /// Earliest unscaled time for the next window search, the next probe read and the next plan
        /// click.
        /// </summary>
        private static float suchenUm;
        private static float lesenUm;
        private static float schrittUm;
        /// <summary>
        /// Whether the window was open on the previous Tick; the changes of this flag drive the
        /// reset and logging steps.
        /// </summary>
        private static bool warOffen;

        // Zeichnet Knopf und Meldung ins Fenster, skaliert auf 1200 Punkte Bezugshoehe.
        private static GUIStyle textStil;
        private static GUIStyle knopfStil;

        public static void Zeichnen()
        {
            // Draws only after Tick has seen the window open and while one of the three tabs is
            // active with its part present.
            if (!An || !warOffen || fenster == null) return;
            string reiter = AktiverReiter();
            if (reiter == null) return;
            // The saved matrix is put back in the finally block, so other IMGUI drawing is not
            // left scaled even after an error.
            var frueher = GUI.matrix;
            try
            {
                // On a 1080-pixel screen, mass is 0.9, so the button at logical y 1072 lands at
                // 964.8 pixels, and a 1920-pixel width is about 2133 logical units.
                float mass = Screen.height / 1200f;
                GUI.matrix = Matrix4x4.identity
                    * Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(mass, mass, 1f));
                float breiteLogisch = Screen.width / mass;
                // Styles are built once, on the first draw, from the current GUI skin.
                if (textStil == null)
                {
                    textStil = new GUIStyle(GUI.skin.label) { fontSize = 20, wordWrap = true, alignment = TextAnchor.MiddleLeft };
                    textStil.normal.textColor = new Color(0.90f, 0.90f, 0.90f);
                    knopfStil = new GUIStyle(GUI.skin.button) { fontSize = 20 };
                }
                string knopf;
                string info;
                if (reiter == "Getriebe")
                {
                    knopf = "Getriebe-Vorschlag einstellen";
                    info = GetriebeInfo();
                }
                else
                {
                    knopf = (reiter == "ECU" ? "ECU" : "Vergaser") + " optimal einstellen";
                    info = "";
                }
                // The button works only while no plan is running and, on the gearbox tab, only
                // when GetriebeInfo returned the ready suggestion. That text is the only one of
                // its three texts that starts with "Vorschlag"; the gear-count text starts with
                // "Der".
                bool freigeschaltet = plan.Count == 0
                    && (reiter != "Getriebe" || info.StartsWith("Vorschlag"));
                Color frueherFarbe = GUI.backgroundColor;
                GUI.backgroundColor = freigeschaltet ? new Color(0.30f, 0.75f, 0.30f) : new Color(0.40f, 0.40f, 0.40f);
                // The button is always drawn and the colour restored before the click is handled;
                // a click on a greyed button is ignored.
                bool gedrueckt = GUI.Button(new Rect(760f, 1072f, 340f, 46f), knopf, knopfStil);
                GUI.backgroundColor = frueherFarbe;
                string text = meldung.Length > 0 ? meldung : info;
                if (text.Length > 0)
                    GUI.Label(new Rect(1120f, 1055f, Mathf.Max(300f, breiteLogisch - 1160f), 80f), text, textStil);
                if (gedrueckt && freigeschaltet)
                {
                    if (reiter == "Getriebe") GetriebeEinstellen();
                    else BalkenStarten(reiter);
                }
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Tuning-Hilfe zeichnen: " + e.Message);
            }
            finally { GUI.matrix = frueher; }
        }

        /// <summary>
        /// Tabs are checked in the fixed order gearbox, ECU, carburetor; a tab counts only if it is
        /// active and the car has that part. The result is null when none matches or on an
        /// exception.
        /// </summary>
        private static string AktiverReiter()
        {
            try
            {
                if (fenster.gearboxTab != null && fenster.gearboxTab.isActive && fenster.gearboxTab.hasGearbox) return "Getriebe";
                if (fenster.ecuTuning != null && fenster.ecuTuning.isActive && fenster.ecuTuning.hasECU) return "ECU";
                if (fenster.carbTuning != null && fenster.carbTuning.isActive && fenster.carbTuning.hasCarb) return "Vergaser";
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Key for the suggestion dictionary; it is empty when the lookup throws or gives null, and
        /// an empty key matches no stored entry because VorschlagMerken rejects empty plates.
        /// </summary>
        private static string Kennzeichen()
        {
            try { return Spiel.Werkskennzeichen(fenster.carLoader?.LicensePlatesData) ?? ""; }
            catch (Exception) { return ""; }
        }

        // Zeile rechts neben dem Getriebe-Knopf.
        private static string GetriebeInfo()
        {
            // Three results: no suggestion for this plate, a suggestion for a different gear
            // count, or the suggestion that can be applied.
            if (!Vorschlaege().TryGetValue(Kennzeichen(), out GetriebeVorschlag v) || v == null)
                return "Noch kein Vorschlag für dieses Auto - fahr eine Runde auf der Rennstrecke, dann rechnet der Mod einen aus.";
            // The current gear count comes from the window; a suggestion recorded with another
            // count is reported but not offered.
            int anzahl = fenster.gearboxTab.gearsAmount;
            if (v.Gaenge.Length != anzahl)
                return $"Der Vorschlag ist für {v.Gaenge.Length} Gänge, eingestellt sind {anzahl} - erst eine Runde mit {anzahl} Gängen fahren.";
            return $"Vorschlag aus der Runde vom {v.Zeit}: Achse {v.Achse:0.00}, Gänge "
                + string.Join(" / ", v.Gaenge.Select(g => g.ToString("0.00")));
        }

        // Setzt die Schieber auf den Vorschlag, begrenzt auf die Grenzen der Schieber im Spiel.
        private static void GetriebeEinstellen()
        {
            GearboxTab reiter = fenster.gearboxTab;
            // Same plate and gear-count check as GetriebeInfo; on a mismatch it returns silently.
            if (!Vorschlaege().TryGetValue(Kennzeichen(), out GetriebeVorschlag v)
                || v.Gaenge.Length != reiter.gearsAmount) return;
            try
            {
                // Final drive first, then the gear sliders in order; values or sliders beyond the
                // shorter of the two lengths are left alone. The log then reads the window's
                // values back, so any clamping is visible.
                GearboxSlider achs = reiter.gearsFinalRatioSlider;
                achs.SetValue(Runden(v.Achse, achs.Slider), true);
                var schieber = reiter.gearsSliders;
                for (int i = 0; i < v.Gaenge.Length && i < schieber.Length; i++)
                    schieber[i].SetValue(Runden(v.Gaenge[i], schieber[i].Slider), true);
                meldung = "Eingestellt - mit Enter übernehmen (Esc verwirft).";
                MelonLogger.Msg($"Tuning-Hilfe: Getriebe {Kennzeichen()} eingestellt, Achse {v.Achse:0.00}, Gaenge {string.Join("/", v.Gaenge.Select(g => g.ToString("0.00")))}; "
                    + $"Fenster jetzt Achse {reiter.gearsFinalRatio:0.00}, Gaenge {Zahlen(reiter.gears)}");
            }
            catch (Exception e)
            {
                meldung = "Getriebe einstellen ging nicht: " + e.Message;
                MelonLogger.Warning("Tuning-Hilfe Getriebe: " + e);
            }
        }

        /// <summary>
        /// For example, 3.456 rounds to 3.46; if the slider's maximum is 3.2, the result is 3.2.
        /// </summary>
        private static float Runden(float wert, CMS.UI.Controls.Slider s)
            => Mathf.Clamp((float)Math.Round(wert, 2), s.minValue, s.maxValue);

        /// <summary>
        /// Any art other than "ECU" selects the carburetor bars.
        /// </summary>
        private static Il2CppReferenceArray<CMS.UI.Logic.Tune.TuningBar> Balken(string art)
            => art == "ECU" ? fenster.ecuTuning.tuningBars : fenster.carbTuning.tuningBars;

        private static float Ergebnis(string art)
            => art == "ECU" ? fenster.ecuTuning.currentTune : fenster.carbTuning.currentTune;

        // Aktive (sichtbare) Balken: (Index im Array, Wert); min/max kommen aus dem Spiel selbst
        private static List<(int Index, int Wert)> Aktive(string art, out int min, out int max)
        {
            var balken = Balken(art);
            var liste = new List<(int, int)>();
            min = max = 0;
            for (int i = 0; balken != null && i < balken.Length; i++)
            {
                var b = balken[i];
                if (b == null || !b.IsActive) continue;
                if (liste.Count == 0) { min = b.GetMinValue(); max = b.GetMaxValue(); }
                liste.Add((i, (int)b.Value));
            }
            return liste;
        }

        // Plan holen (asynchrones Spiel: nach jedem Klick neu lesen, ob die Regel gestimmt hat)
        private static void BalkenStarten(string art)
        {
            // Resets the replan counter and click count for a fresh run; Planen fills the queue,
            // and Tick then drains it one click at a time.
            planArt = art;
            neuRechnen = 0;
            klicks = 0;
            Planen();
        }

        /// <summary>
        /// Pending clicks as (array index, up); a non-empty queue means a run is in progress, which
        /// also greys the button.
        /// </summary>
        private static readonly Queue<(int Index, bool Hoch)> plan = new Queue<(int, bool)>();
        private static string planArt = "";
        /// <summary>
        /// Number of replans caused by clicks that broke the rule in the current run.
        /// </summary>
        private static int neuRechnen;
        /// <summary>
        /// Clicks done in the current run, reported in the final message.
        /// </summary>
        private static int klicks;

        private static void Planen()
        {
            // The queue is cleared first, so a replan from Schritt starts from the bars' current
            // values.
            plan.Clear();
            var balken = Aktive(planArt, out int min, out int max);
            // Number of levels; a range of 1..5 gives m = 5.
            int m = max - min + 1;
            int n = balken.Count;
            if (n == 0 || m < 2) { meldung = "Keine Balken gefunden."; return; }
            // The search visits up to m^n states: 5 levels with 9 bars is 1,953,125 and is
            // allowed, while 10 bars would be 9,765,625 and is refused.
            if (Math.Pow(m, n) > 2_000_000)
            {
                meldung = $"Zu viele Balken ({n} x {m} Stufen) - bitte von Hand.";
                return;
            }
            // Values are shifted to 0..m-1 for the search; min is passed along so the score uses
            // the real values.
            var wege = KuerzesterWeg(balken.Select(b => b.Wert - min).ToArray(), m, min);
            // The search returns positions within the active list; here they become array indices.
            foreach (var (i, hoch) in wege) plan.Enqueue((balken[i].Index, hoch));
            meldung = wege.Count == 0 ? "Schon optimal." : $"Stelle ein ({wege.Count} Klicks) …";
            MelonLogger.Msg($"Tuning-Hilfe: {planArt} ab {string.Join("/", balken.Select(b => b.Wert))} ({min}..{max}), "
                + $"Ergebnis {Ergebnis(planArt):0.##}, Plan {wege.Count} Klicks: "
                + string.Join(" ", wege.Select(w => (w.Hoch ? "+" : "-") + (w.Index + 1))));
        }

        // Punktestand: jede Stufe zaehlt enthaltene-Anzahl mal Stufenhoehe, der beste zaehlt
        private static int Punkte(int[] w, int min)
        {
            // Example with real values 3, 3, 5: 3×2 = 6 beats 5×1 = 5, so the score is 6. Planen
            // never passes an empty array, which would give int.MinValue.
            int best = int.MinValue;
            for (int i = 0; i < w.Length; i++)
            {
                int enthalten = 0;
                for (int j = 0; j < w.Length; j++) if (w[j] == w[i]) enthalten++;
                best = Math.Max(best, (w[i] + min) * enthalten);
            }
            return best;
        }

        // Kuerzester Klickweg, der den Punktestand groesst macht (BFS ueber alle Kombinationen)
        private static List<(int Index, bool Hoch)> KuerzesterWeg(int[] start, int m, int min)
        {
            // Models a click as moving bar i by +1 (or -1) and every other bar by -1 (or +1), all
            // wrapping modulo m. Breadth-first search from the start records each state's
            // predecessor and move the first time it is reached.
            int n = start.Length;
            // Base-m number with bar 0 as the lowest digit; with m = 5, values [2,0,1] give 1·25 +
            // 0·5 + 2 = 27, and Werte turns 27 back into [2,0,1].
            int Code(int[] w) { int c = 0; for (int k = n - 1; k >= 0; k--) c = c * m + w[k]; return c; }
            void Werte(int c, int[] w) { for (int k = 0; k < n; k++) { w[k] = c % m; c /= m; } }
            int anzahl = (int)Math.Pow(m, n);
            var vorher = new int[anzahl];
            var zug = new short[anzahl];
            for (int i = 0; i < anzahl; i++) vorher[i] = -1;
            // Every digit at m-1, that is, every bar at its maximum; finding it ends the search,
            // and it is taken as the result.
            int ziel = anzahl - 1;
            int starteCode = Code(start);
            // vorher also marks visited states (-1 means unseen); the start points to itself, so
            // walking the path back stops there.
            vorher[starteCode] = starteCode;
            var queue = new Queue<int>();
            queue.Enqueue(starteCode);
            var puffer = new int[n];
            var wieder = new int[n];
            int besteCode = starteCode;
            int nBest = Punkte(start, min);
            while (queue.Count > 0 && vorher[ziel] < 0)
            {
                int aktuell = queue.Dequeue();
                Werte(aktuell, puffer);
                int p = Punkte(puffer, min);
                // Among the states dequeued, the first with the highest score is kept; since
                // breadth-first search dequeues by click count, it is among the nearest with that
                // score.
                if (p > nBest) { nBest = p; besteCode = aktuell; }
                for (int i = 0; i < n; i++)
                {
                    for (int h = 0; h < 2; h++)
                    {
                        int schritt = h == 0 ? 1 : -1;
                        for (int k = 0; k < n; k++)
                            wieder[k] = ((puffer[k] + (k == i ? schritt : -schritt)) % m + m) % m;
                        int kommt = Code(wieder);
                        // Only the first discovery of a state is kept, which makes each recorded
                        // path a shortest one.
                        if (vorher[kommt] >= 0) continue;
                        vorher[kommt] = aktuell;
                        // The move is stored as i*2+h, with h = 0 for up; the path walk decodes it
                        // with /2 and %2 == 0.
                        zug[kommt] = (short)(i * 2 + h);
                        queue.Enqueue(kommt);
                    }
                }
            }
            // Reaching the all-maximum state wins over the best score seen so far.
            if (vorher[ziel] >= 0) besteCode = ziel;
            var weg = new List<(int, bool)>();
            // Walks the predecessors back from the chosen state to the start and then reverses
            // them into click order; the list is empty when the chosen state is the start.
            for (int c = besteCode; c != starteCode; c = vorher[c])
                weg.Add((zug[c] / 2, zug[c] % 2 == 0));
            weg.Reverse();
            return weg;
        }

        // Einen Klick machen und pruefen, wie er angekommen ist (Regel): alle anderen Balken eine
        // Stufe hoeher (Klick runter) bzw. niedriger (Klick hoch), reihum. Weicht es ab, wird neu geplant.
        private static void Schritt()
        {
            // The click is taken off the queue before trying it; an exception aborts the rest of
            // the plan.
            var (index, hoch) = plan.Dequeue();
            try
            {
                // Values are read just before and just after the click, both in array order, so
                // list positions line up when the counts match.
                var vorher = Aktive(planArt, out int min, out int max);
                int m = max - min + 1;
                var balken = Balken(planArt);
                if (hoch) balken[index].IncrementValue();
                else balken[index].DecrementValue();
                klicks++;
                var nachher = Aktive(planArt, out _, out _);
                // A change in the number of active bars also counts as a break of the rule.
                bool gestimmt = nachher.Count == vorher.Count;
                for (int i = 0; gestimmt && i < vorher.Count; i++)
                {
                    int erwartet = vorher[i].Index == index
                        ? (hoch ? 1 : -1)
                        : (hoch ? -1 : 1);
                    // With m = 5 and min = 1, a bar at 5 expected to move +1 should read 1, and a
                    // bar at 1 expected to move -1 should read 5.
                    int erwartetWert = ((vorher[i].Wert - min + erwartet) % m + m) % m + min;
                    gestimmt = nachher[i].Wert == erwartetWert;
                }
                if (!gestimmt)
                {
                    MelonLogger.Msg($"Tuning-Hilfe: {planArt} Klick {(hoch ? "+" : "-")}{index + 1} ergab {string.Join("/", nachher.Select(b => b.Wert))} "
                        + $"(vorher {string.Join("/", vorher.Select(b => b.Wert))}) - weicht von der Regel ab");
                    // Up to three replans per run; the fourth mismatch ends the run with a
                    // message.
                    if (++neuRechnen > 3) { Abbrechen(planArt + ": das Spiel reagiert anders als erwartet - bitte von Hand."); return; }
                    // The replan starts from the values the click actually produced.
                    Planen();
                    return;
                }
                // The success message is set only after the last click matched the rule; the
                // percentage is the tab's currentTune.
                if (plan.Count == 0)
                {
                    meldung = $"{planArt} optimal ({Ergebnis(planArt):0.#} %, {klicks} Klicks) - mit Enter übernehmen (Esc verwirft).";
                    MelonLogger.Msg($"Tuning-Hilfe: {planArt} fertig nach {klicks} Klicks: {string.Join("/", nachher.Select(b => b.Wert))}, Ergebnis {Ergebnis(planArt):0.##}");
                }
            }
            catch (Exception e)
            {
                Abbrechen(planArt + ": Fehler beim Einstellen (" + e.Message + ").");
                MelonLogger.Warning("Tuning-Hilfe Balken: " + e);
            }
        }

        /// <summary>
        /// Always empties the queue; a message and log line appear only for non-empty text, so
        /// silent resets keep the current meldung.
        /// </summary>
        private static void Abbrechen(string text)
        {
            plan.Clear();
            if (text.Length > 0) { meldung = text; MelonLogger.Msg("Tuning-Hilfe: " + text); }
        }

        // Aufbau-Bericht beim Oeffnen des Fensters. Jeder Abschnitt steht mit seinem
        // eigenen Fehler da, damit man weiss, wo der Rest liegt.
        private static string Kopf()
        {
            var teile = new List<string>();
            try { teile.Add($"Auto {fenster.carName}, Reiter {fenster.currentTab}, Werkskennzeichen {Kennzeichen()}"); }
            catch (Exception e) { teile.Add("Kopf: " + e.Message); }
            // The three tab summaries share one try, so an error in one leaves the ones after it
            // out of the report.
            try
            {
                var gearbox = fenster.gearboxTab;
                if (gearbox != null) teile.Add($"GearboxTab hasGearbox {gearbox.hasGearbox}, Teil {gearbox.currentPart}, Achs-Schieber {Schieber(gearbox.gearsFinalRatioSlider)}");
                var ecu = fenster.ecuTuning;
                if (ecu != null) teile.Add($"EcuTuning hasECU {ecu.hasECU}, Stufe {ecu.currentStage}");
                var carb = fenster.carbTuning;
                if (carb != null) teile.Add($"CarbTuning hasCarb {carb.hasCarb}, Vergaser {carb.carbCount}");
            }
            catch (Exception e) { teile.Add("Reiter: " + e.Message); }
            return string.Join("; ", teile);
        }

        /// <summary>
        /// Snapshot that Probe compares and logs; each tab gets its own try, and a tab whose part
        /// is missing is left out.
        /// </summary>
        private static string Stand()
        {
            var teile = new List<string>();
            try { teile.Add("Reiter " + fenster.currentTab); } catch (Exception) { }
            try
            {
                var g = fenster.gearboxTab;
                if (g != null && g.hasGearbox)
                    teile.Add($"Getriebe {g.gearsAmount} Gaenge {Zahlen(g.gears)} Achse {g.gearsFinalRatio:0.000}");
            }
            catch (Exception e) { teile.Add("Getriebe: " + e.Message); }
            try
            {
                var e = fenster.ecuTuning;
                if (e != null && e.hasECU)
                    teile.Add($"ECU Stufe {e.currentStage} aktiv {e.activeBars} barValue {e.barValue:0.###} Tune {e.currentTune:0.####} Balken {BalkenText(e.tuningBars)}");
            }
            catch (Exception e) { teile.Add("ECU: " + e.Message); }
            try
            {
                var c = fenster.carbTuning;
                if (c != null && c.hasCarb)
                    teile.Add($"Vergaser {c.selectedCarb + 1}/{c.carbCount} Tune {c.currentTune:0.####} tuningValues {Zahlen(c.tuningValues)} Balken {BalkenText(c.tuningBars)}");
            }
            catch (Exception e) { teile.Add("Vergaser: " + e.Message); }
            return string.Join(" | ", teile);
        }

        private static string Schieber(CMS.UI.Logic.Tune.GearboxSlider s)
        {
            var schieber = s?.Slider;
            // "-" when there is no slider; otherwise its range and current value.
            return schieber == null ? "-" : $"min {schieber.minValue:0.###} max {schieber.maxValue:0.###} Wert {schieber.Value:0.###}";
        }

        private static string BalkenText(Il2CppReferenceArray<CMS.UI.Logic.Tune.TuningBar> balken)
        {
            if (balken == null) return "-";
            var teile = new List<string>();
            for (int i = 0; i < balken.Length; i++)
            {
                try
                {
                    var b = balken[i];
                    // An entry such as "3x[1..5]" means value 3, inactive, with range 1..5.
                    teile.Add(b == null ? "null" : $"{b.Value}{(b.IsActive ? "" : "x")}[{b.GetMinValue()}..{b.GetMaxValue()}]");
                }
                catch (Exception) { teile.Add("?"); }
            }
            return string.Join(" ", teile);
        }

        private static string Zahlen(Il2CppStructArray<float> feld)
            => feld == null ? "-" : string.Join("/", Enumerable.Range(0, feld.Length).Select(i => feld[i].ToString("0.###")));
    }
}
