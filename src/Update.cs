/*
 * Checks a server for a newer mod version on a background task and, on request, downloads the DLL
 * with its signature file, writing both beside the installed mod with a .neu suffix only after
 * Signatur.Gueltig accepts them. Pruefen and Installieren return at once and report through the
 * volatile flags and Tausch.Meldung. Installieren does nothing until Pruefen has set Verfuegbar,
 * and it also needs the updater plugin in the Plugins folder.
 */
using System;
using System.Net.Http;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using MelonLoader;

namespace CMS21_Multiplayer
{
    // Update: prueft regelmaessig die Server-Version, laedt auf Wunsch die neue DLL samt
    // Unterschrift, prueft sie und legt sie als .neu ab; eingesetzt wird sie beim naechsten Start.
    internal static class Update
    {
        /// <summary>
        /// Used both in the download path and in the name of the .neu file.
        /// </summary>
        public const string DllName = "CMS21_Multiplayer.dll";
        public const string PluginName = "CMS21_Updater.dll";

        // --- Pruefen (alle 30 Minuten) ---

        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        // Server-Version, falls neuer als die laufende - null wenn nein oder unbekannt
        public static volatile string Verfuegbar;
        /// <summary>
        /// Volatile because the background task writes these flags while other code reads them;
        /// once Bereit is set, Pruefen and Installieren do nothing for the rest of the session.
        /// </summary>
        public static volatile bool Bereit;     // Neu-Datei liegt, Tausch beim naechsten Start
        /// <summary>
        /// Set while a download runs, so a second Installieren call cannot start another one.
        /// </summary>
        public static volatile bool Laedt;
        /// <summary>
        /// With -9999, the first call checks at once: at jetzt = 0 the gap is 9999, well over 1800.
        /// </summary>
        private static float letztePruefung = -9999f;
        private const float PruefenAlle = 1800f;

        static Update()
        {
            // Sets TLS 1.2 for the whole process before this class makes its first request.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// "0" when the MelonInfo attribute is missing; Version.TryParse rejects a single-part "0",
        /// so Neuer then returns false and no update is offered.
        /// </summary>
        public static string EigeneVersion =>
            typeof(Update).Assembly.GetCustomAttribute<MelonInfoAttribute>()?.Version ?? "0";

        private static string ModsOrdner =>
            Path.Combine(MelonUtils.GameDirectory, "Mods");

        private static string Neu => Path.Combine(ModsOrdner, DllName + ".neu");

        public static bool PluginDa =>
            File.Exists(Path.Combine(MelonUtils.GameDirectory, "Plugins", PluginName));

        public static void Pruefen(float jetzt)
        {
            // jetzt is the caller's clock in seconds; the timestamp is set before the request, so
            // a failed check also waits the full interval.
            if (Bereit || Laedt || jetzt - letztePruefung < PruefenAlle) return;
            letztePruefung = jetzt;
            Task.Run(async () =>
            {
                try
                {
                    string server = (await client.GetStringAsync(Konfig.Server + "/mod/version.txt")).Trim();
                    // Verfuegbar is only ever set here, never cleared.
                    if (Neuer(server, EigeneVersion))
                    {
                        Verfuegbar = server;
                        MelonLogger.Msg("Update verfuegbar: v" + server + " (laeuft: v" + EigeneVersion + ")");
                    }
                }
                catch (Exception e) { MelonLogger.Warning("Update-Pruefung: " + e.Message); }
            });
        }

        private static bool Neuer(string server, string eigen)
        {
            // Compares the parts as numbers, so "1.10" is newer than "1.9"; text that cannot be
            // parsed on either side means no update.
            return Version.TryParse(server, out Version s)
                && Version.TryParse(eigen, out Version mein)
                && s > mein;
        }

        public static void Installieren()
        {
            if (Laedt || Bereit || Verfuegbar == null) return;
            if (!PluginDa)
            {
                Tausch.Meldung = "Fuer das Update fehlt Plugins/CMS21_Updater.dll - einmal von Hand einrichten.";
                return;
            }
            // Laedt is reset in the finally block whatever the outcome, so a failed download can
            // be retried.
            Laedt = true;
            Tausch.Meldung = "Lade v" + Verfuegbar + " ...";
            Task.Run(async () =>
            {
                try
                {
                    // Datei + Unterschrift ziehen, dann pruefen.
                    byte[] dll = await client.GetByteArrayAsync(Konfig.Server + "/mod/" + DllName);
                    byte[] sig = await client.GetByteArrayAsync(Konfig.Server + "/mod/" + DllName + ".sig");
                    // Nothing is written to disk unless the signature check accepts the downloaded
                    // bytes.
                    if (!Signatur.Gueltig(dll, sig))
                    {
                        Tausch.Meldung = "Update abgelehnt: Die Unterschrift passt nicht. Mivavan Bescheid geben.";
                        MelonLogger.Error("Update: Unterschrift ungueltig - nichts installiert.");
                        return;
                    }
                    // The signature is written before the DLL, so by the time the .neu DLL exists,
                    // its .sig file has been written.
                    File.WriteAllBytes(Neu + ".sig", sig);
                    File.WriteAllBytes(Neu, dll);
                    Bereit = true;
                    Tausch.Meldung = "Update v" + Verfuegbar + " geladen - es wird beim naechsten Spielstart eingesetzt.";
                    MelonLogger.Msg("Update v" + Verfuegbar + " geprueft und abgelegt: " + Neu);
                }
                catch (Exception e)
                {
                    Tausch.Meldung = "Update ging nicht: " + e.Message;
                    MelonLogger.Warning("Update: " + e);
                }
                finally { Laedt = false; }
            });
        }
    }
}
