/*
 * Collects timing and health figures and sends a summary to the server every ten minutes of
 * unscaled time, with the first report no earlier than 120 s. Teil, Bild and Abgleich add up
 * per-block costs, per-frame update and GUI times, hangs and sync timings in static counters.
 * Pruefen checks whether a report is due, builds the summary with Zusammenfassen on the calling
 * thread, then starts a task. That task adds grouped warnings and errors from the MelonLoader log
 * and sends everything with Api.DiagnoseMelden. The volatile laeuft flag allows only one report in
 * flight, and only the sync counters are guarded by sperre.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelonLoader;
using UnityEngine;

namespace CMS21_Multiplayer
{
    // Berichtet dem Server aggregiert, wie der Mod auf diesem Rechner läuft (Geschwindigkeit, Netz, Fehler).
    internal static class Diagnose
    {
        /// <summary>
        /// Seconds of Time.unscaledTime between reports; 600 means ten minutes.
        /// </summary>
        private const float Takt = 600.0f;

        /// <summary>
        /// Adds the cost of one named block: slot 0 holds the running total in ms, slot 1 the
        /// largest single value.
        /// </summary>
        public static void Teil(string name, double ms)
        {
            double[] kosten;
            // The first call for a name creates a zeroed two-slot array.
            if (!teile.TryGetValue(name, out kosten)) teile[name] = kosten = new double[2];
            kosten[0] += ms;
            if (ms > kosten[1]) kosten[1] = ms;
        }

        /// <summary>
        /// Adds one frame's update and GUI times and sorts the frame gap, in seconds as
        /// haenger_max_s shows, into hangs and pauses.
        /// </summary>
        public static void Bild(float luecke, double updateMs, double guiMs)
        {
            bilder++;
            updateSumme += updateMs;
            guiSumme += guiMs;
            if (updateMs > updateMax) updateMax = updateMs;
            if (guiMs > guiMax) guiMax = guiMs;
            // Gaps are ignored in the first 60 s. A gap of 3.5 counts as a hang and can raise
            // haengerMax, while a gap of 25 counts only as a pause.
            if (luecke > 1.0f && Time.unscaledTime > 60)
            {
                if (luecke <= 10.0f)
                {
                    haenger++;
                    if (luecke > haengerMax) haengerMax = luecke;
                }
                else
                {
                    pausen++;
                }
            }
        }

        public static void Abgleich(double ms, bool ok)
        {
            // Uses the same lock that Zusammenfassen takes to read these four values, so they are
            // read together.
            lock (sperre)
            {
                abgleiche++;
                abgleichSumme += ms;
                if (ms > abgleichMax) abgleichMax = ms;
                if (!ok) abgleichFehler++;
            }
        }

        public static void Pruefen(bool inWerkstatt)
        {
            // Returns while an earlier report is still running, or before the due time. That time
            // starts at 120.
            if (laeuft || Time.unscaledTime < naechste) return;
            // The next due time is set before the token check, so a missing token also waits a
            // full Takt.
            naechste = Time.unscaledTime + Takt;
            // Outside the workshop the last measured size is kept, or -1 if none was ever taken.
            if (inWerkstatt) inventar = Spiel.InventarGroesse();

            int profil = Spiel.Profil();
            // Sandbox games, a negative profile and profiles without a configured token send
            // nothing.
            string token = profil >= 0 && !Spiel.IstSandbox() ? Konfig.TokenFuer(profil) : null;
            if (token == null) return;

            // Built before Task.Run, so the Unity values are read on the calling thread; only log
            // reading and sending run in the task.
            Dictionary<string, object> daten = Zusammenfassen();
            // Cleared in the finally block, so a failed send still allows the next report.
            laeuft = true;
            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    int fehler;
                    int anzahl;
                    daten["warnungen"] = LogLesen(out fehler, out anzahl);
                    daten["warnungen_anzahl"] = anzahl;
                    daten["fehler_anzahl"] = fehler;
                    await Api.DiagnoseMelden(token, Konfig.GeraetId ?? "", Konfig.GeraetName ?? "", sitzung, daten);
                }
                catch (ApiFehler e) when (e.Status == 404)
                {
                    // After a 404, Pruefen never reports again in this session.
                    naechste = float.MaxValue;  // alter Server kennt den Berichtskanal nicht
                }
                catch (Exception e)
                {
                    MelonLogger.Warning("Diagnose melden: " + e.Message);
                }
                finally
                {
                    laeuft = false;
                }
            });
        }

        /// <summary>
        /// Frame averages divide by the frame count. For example, 36000 frames at 600 s gives
        /// bilder_s 60.0, and 0 frames gives 0.
        /// </summary>
        private static Dictionary<string, object> Zusammenfassen()
        {
            var werte = new Dictionary<string, object>
            {
                ["sitzung_min"] = (int)(DateTime.UtcNow - start).TotalMinutes,
                ["system"] = SystemInfo.operatingSystem,
                ["proton"] = Proton(),
                ["grafik"] = SystemInfo.graphicsDeviceName,
                ["ram_mb"] = SystemInfo.systemMemorySize,
                ["aufloesung"] = $"{Screen.width}x{Screen.height}",
                ["spielversion"] = Spiel.Spielversion,
                ["bilder_s"] = bilder > 0 ? System.Math.Round(bilder / System.Math.Max(1.0, Time.unscaledTime), 1) : 0.0,
                ["mod_ms"] = bilder > 0 ? System.Math.Round(updateSumme / bilder, 2) : 0.0,
                ["mod_ms_max"] = System.Math.Round(updateMax, 0),
                ["fenster_ms"] = bilder > 0 ? System.Math.Round(guiSumme / bilder, 2) : 0.0,
                ["fenster_ms_max"] = System.Math.Round(guiMax, 0),
                ["haenger"] = haenger,
                ["haenger_max_s"] = System.Math.Round(haengerMax, 1),
                ["pausen"] = pausen,
                ["inventar"] = inventar,
            };
            if (bilder > 0)
            {
                // Was pro Bild im Mod bleibt — der Rest sind Tasten, Schleife und Prüfrunde
                double eigene = teile.Where(x => !x.Key.StartsWith("Fenster:")).Sum(x => x.Value[0]);
                // Lists every block plus a Rest entry (updateSumme minus eigene, never below 0),
                // keeps the 8 largest totals and shows them per frame. For example, 1200 ms over
                // 600 frames with a peak of 15 gives "2.00 ms/Bild, max 15". Rest has max 0 and so
                // never shows a max.
                string[] liste = teile.Select(x => new { Name = x.Key, Summe = x.Value[0], Max = x.Value[1] })
                    .Concat(new[] { new { Name = "Rest (Tasten, Prüfrunde)", Summe = Math.Max(0.0, updateSumme - eigene), Max = 0.0 } })
                    .OrderByDescending(x => x.Summe).Take(8)
                    .Select(x => $"{x.Name}: {x.Summe / bilder:0.00} ms/Bild" + (x.Max > 0 ? $", max {x.Max:0}" : ""))
                    .ToArray();
                werte["teile"] = liste.ToList();
            }
            lock (sperre)
            {
                werte["abgleiche"] = abgleiche;
                // Integer mean, truncated; 0 when there were no syncs.
                werte["abgleich_ms"] = abgleiche > 0 ? (int)(abgleichSumme / abgleiche) : 0;
                werte["abgleich_ms_max"] = (int)abgleichMax;
                werte["abgleich_fehler"] = abgleichFehler;
            }
            return werte;
        }

        /// <summary>
        /// True if either the Steam compatibility path or a Wine prefix is set in the environment;
        /// any exception gives false.
        /// </summary>
        private static bool Proton()
        {
            try { return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("STEAM_COMPAT_DATA_PATH"))
                     || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WINEPREFIX")); }
            catch (Exception) { return false; }
        }

        // Warnungen und Fehler des Mods aus dem MelonLoader-Log; gleiche mit Nummern herausgenommene Zeilen werden zusammengezählt
        private readonly static System.Text.RegularExpressions.Regex zeile = new System.Text.RegularExpressions.Regex(@"^\[[0-9:.]+\] \[CMS21_Multiplayer\] \[(WARNING|ERROR)\] (.*)$");
        /// <summary>
        /// Replaces 36-character lowercase hex IDs in dashed form and every run of digits with "#".
        /// So "Peer 3 lost after 1200 ms" and "Peer 5 lost after 900 ms" count as one entry.
        /// </summary>
        private readonly static System.Text.RegularExpressions.Regex zahlen = new System.Text.RegularExpressions.Regex(@"[0-9a-f]{8}-[0-9a-f-]{27}|\d+");

        private static List<string> LogLesen(out int fehler, out int anzahl)
        {
            fehler = 0;
            anzahl = 0;
            Dictionary<string, int> gezaehlt = new Dictionary<string, int>();
            // If reading fails partway, the out counts keep what was counted so far, while the
            // list holds only the error text.
            try
            {
                // FileShare.ReadWrite lets the log be opened while the logger still holds it for
                // writing.
                using (FileStream stream = new FileStream(Path.Combine(MelonUtils.GameDirectory, "MelonLoader", "Latest.log"),
                                                          FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader lesen = new StreamReader(stream))
                {
                    string line;
                    while ((line = lesen.ReadLine()) != null)
                    {
                        System.Text.RegularExpressions.Match m = zeile.Match(line);
                        if (!m.Success) continue;
                        // anzahl counts every matching WARNING or ERROR line of this mod; fehler
                        // counts only ERROR lines.
                        anzahl++;
                        if (m.Groups[1].Value == "ERROR") fehler++;
                        string text = zahlen.Replace(m.Groups[2].Value, "#");
                        // The cut at 140 characters happens after the replacement, so lines that
                        // differ only beyond it are merged.
                        if (text.Length > 140) text = text.Substring(0, 140);
                        int alt;
                        gezaehlt[text] = gezaehlt.TryGetValue(text, out alt) ? alt + 1 : 1;
                    }
                }
            }
            catch (Exception e) { return new List<string> { "Log nicht lesbar: " + e.Message }; }
            // Returns the five most frequent texts as "3x text".
            return gezaehlt.OrderByDescending(x => x.Value).Take(5).Select(x => $"{x.Value}x {x.Key}").ToList();
        }

        /// <summary>
        /// First 12 hex characters of a new GUID, fixed for the life of the process and sent with
        /// every report.
        /// </summary>
        private readonly static string sitzung = Guid.NewGuid().ToString("N").Substring(0, 12);
        private readonly static DateTime start = DateTime.UtcNow;

        /// <summary>
        /// Written by the report task and read by Pruefen.
        /// </summary>
        private static volatile bool laeuft;
        private static float naechste = 120.0f;  // nicht gleich, der Rechner wird beim Start ohnehin belastet
        private readonly static object sperre = new object();
        private static long bilder;
        private static double updateSumme, guiSumme, updateMax, guiMax;
        private readonly static Dictionary<string, double[]> teile = new Dictionary<string, double[]>();  // Laufzeit/max in ms je Block
        private static int haenger;
        private static int pausen;
        private static double haengerMax;
        private static int abgleiche, abgleichFehler;
        private static double abgleichSumme, abgleichMax;
        /// <summary>
        /// -1 until a check runs while in the workshop.
        /// </summary>
        private static int inventar = -1;
    }
}
