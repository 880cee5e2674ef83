/*
 * Runs a periodic device check-in while in the workshop. Pruefen is called repeatedly with the
 * current location. When a report is due, it sends this device's id, name and save time to the
 * server on a background task and passes the reply back through Mod.AufHaupt. Auswerten then warns
 * when another device reported the same save recently or saved it later than the save this session
 * loaded. WerkstattBetreten has to come first, because it arms the timer.
 */
using System;
using System.Threading.Tasks;
using MelonLoader;
using Newtonsoft.Json;
using UnityEngine;

namespace CMS21_Multiplayer
{
    // Meldet dieses Gerät regelmäßig beim Server und warnt, wenn derselbe
    // Spielstand auf einem anderen Gerät offen ist oder dort später gespeichert wurde.
    internal static class Geraet
    {
        private const float Takt = 120f;
        private const int OffenSekunden = 150;
        private const int Spielraum = 60;
        private const float GleichzeitigWiederAlle = 600f;

        /// <summary>
        /// Next due time in unscaled seconds. A negative value means check-ins stay off until
        /// WerkstattBetreten arms them again.
        /// </summary>
        private static float naechste = -1f;
        private static bool erste;
        /// <summary>
        /// Set on the main thread and cleared in the background task, so a new report does not
        /// start while one is still pending.
        /// </summary>
        private static volatile bool laeuft;
        private static float gleichzeitigGemeldet = -1000f;

        // Beim Wechsel in die Werkstatt melden: der erste Takt nach 10 s.
        public static void WerkstattBetreten()
        {
            naechste = Time.unscaledTime + 10f;
            erste = true;
        }

        public static void Pruefen(bool inWerkstatt)
        {
            if (!inWerkstatt || naechste < 0f || Time.unscaledTime < naechste || laeuft) return;
            // The next slot is booked before the profile and token checks, so a skipped profile is
            // only looked at again 120 s later.
            naechste = Time.unscaledTime + Takt;

            var profil = Spiel.Profil();
            // Negatives Profil = noch nichts geladen.
            if (profil < 0 || Spiel.IstSandbox()) return;
            var token = Konfig.TokenFuer(profil);
            // Kein Schlüssel für dieses Profil: kein Melden, kein Warnen.
            if (token == null) return;

            // The file times are read here on the main thread and captured by the task. The erste
            // flag is only consumed when a report is actually sent.
            var beimLaden = erste;
            erste = false;
            var jetztGespeichert = Spiel.DateizeitUnix(profil);
            var beimStart = Spiel.DateizeitBeimStartUnix(profil);
            laeuft = true;
            Task.Run(async () =>
            {
                try
                {
                    try
                    {
                        var antwort = await Api.GeraetMelden(token, Konfig.GeraetId, Konfig.GeraetName, jetztGespeichert);
                        // The reply is evaluated through Mod.AufHaupt, so the warnings and the
                        // shared timestamp are handled there and not on the background task.
                        await Mod.AufHaupt(() => { Auswerten(antwort, beimLaden, beimStart); return 0; });
                    }
                    catch (ApiFehler fehler) when (fehler.Status == 404)
                    {
                        // Server ohne diesen Kanal: still nicht mehr melden.
                        naechste = -1f;
                    }
                    catch (Exception ex)
                    {
                        MelonLogger.Warning("Geraet melden: " + ex.Message);
                    }
                }
                finally { laeuft = false; }
            });
        }

        private static void Auswerten(GeraetAntwort antwort, bool beimLaden, long? beimStart)
        {
            if (antwort?.Andere == null) return;
            foreach (var anderes in antwort.Andere)
            {
                var name = string.IsNullOrEmpty(anderes.Name) ? "einem anderen Gerät" : anderes.Name;
                // The simultaneous-use warning is throttled across all devices: after one warning,
                // another is shown only once 600 s of unscaled time have passed, whichever device
                // triggers it.
                if (anderes.VorS <= OffenSekunden && Time.unscaledTime - gleichzeitigGemeldet > GleichzeitigWiederAlle)
                {
                    gleichzeitigGemeldet = Time.unscaledTime;
                    Warnen("Spielstand auch auf " + name + " offen",
                        $"Zuletzt vor {anderes.VorS} s gemeldet. Nie gleichzeitig spielen - ein Gerät beenden, sonst überschreibt es den Stand des anderen.");
                }
                // Only on the first report after entering the workshop, and only if the other save
                // is more than 60 s newer. With a start time of 1000, another save at 1061 warns,
                // but 1060 does not.
                if (beimLaden && beimStart != null && anderes.Gespeichert != null
                    && anderes.Gespeichert.Value > beimStart.Value + Spielraum)
                {
                    Warnen("Spielstand vielleicht veraltet",
                        name + " hat um " + Uhrzeit(anderes.Gespeichert.Value) + " gespeichert, dieser Stand ist von " + Uhrzeit(beimStart.Value)
                        + ". Ohne Speichern beenden und die Steam Cloud abwarten.");
                }
            }
        }

        private static void Warnen(string titel, string text)
        {
            MelonLogger.Warning(titel + ": " + text);
            Oberflaeche.Band(titel, text, 25f);
            Tausch.Meldung = titel + ": " + text;
        }

        private static string Uhrzeit(long unix)
        {
            var zeit = System.DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime();
            return zeit.Date == System.DateTime.Today ? zeit.ToString("HH:mm") : zeit.ToString("dd.MM. HH:mm");
        }
    }

    internal class GeraetAntwort
    {
        [JsonProperty("andere")] public System.Collections.Generic.List<GeraetInfo> Andere;
    }

    internal class GeraetInfo
    {
        [JsonProperty("name")] public string Name;
        [JsonProperty("vor_s")] public long VorS;
        [JsonProperty("gespeichert")] public long? Gespeichert;
    }
}
