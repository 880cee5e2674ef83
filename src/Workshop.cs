/*
 * Links Steam Workshop subscriptions with the mod's server in three independent ways. Melden reads
 * all subscribed items once and sends them to the server in the background. Laden fetches the
 * server's workshop list into Liste and reports progress in Stand. Abonnieren subscribes through
 * Steam and remembers the id in Angefordert. Liste and Stand are written from background tasks and
 * read elsewhere.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MelonLoader;
using Steamworks;
using UnhollowerBaseLib;
using UnityEngine;

namespace CMS21_Multiplayer
{
    /// <summary>
    /// Steam-Workshop als Laden fuer Sammlerstuecke: Autos (.cms), Strecken (.track) und anderes.
    /// Abonnieren laeuft ueber Steam, die Downloads landen in Steams Workshop-Ordner.
    /// </summary>
    static class Workshop
    {
        /// <summary>
        /// Set only once a token exists, so a missing token lets a later call try again. It is set
        /// before reading, so a read failure is not retried.
        /// </summary>
        static bool gemeldet;
        /// <summary>
        /// Alle abonnierten Workshop-Gegenstaende mit erkannter Art, Namen und Groesse fuer den Server.
        /// </summary>
        static List<Dictionary<string, object>> AbosLesen()
        {
            var l = new List<Dictionary<string, object>>();
            // The Il2Cpp array is sized to the reported count; GetSubscribedItems returns how many
            // entries it filled, and a count of 0 skips the call.
            uint n = SteamUGC.GetNumSubscribedItems();
            var ids = new Il2CppStructArray<PublishedFileId_t>(n);
            uint zahl = n > 0 ? SteamUGC.GetSubscribedItems(ids, n) : 0;
            for (int i = 0; i < (int)zahl; i++)
            {
                var id = ids[i];
                string art = "anderes", name = "";
                ulong groesse = 0;
                // Items Steam reports as not installed, or whose folder is missing, keep the kind
                // "anderes" and an empty name. 1024 is the folder buffer length.
                if (SteamUGC.GetItemInstallInfo(id, out groesse, out string ordner, 1024, out _) && Directory.Exists(ordner ?? ""))
                {
                    // A folder holding both file types counts as a car.
                    art = Directory.GetFiles(ordner, "*.cms").Length > 0 ? "Auto" :
                          Directory.GetFiles(ordner, "*.track").Length > 0 ? "Strecke" : "anderes";
                    string np = Path.Combine(ordner, "name.txt");
                    if (File.Exists(np)) name = File.ReadAllText(np).Trim();
                }
                // The 64-bit id is sent as a string, and the size is cast to long.
                l.Add(new Dictionary<string, object> { ["id"] = id.m_PublishedFileId.ToString(), ["art"] = art, ["name"] = name, ["groesse"] = (long)groesse });
            }
            return l;
        }

        public static void Melden()
        {
            if (gemeldet)
            {
                return;
            }
            {
                int p = Spiel.Profil();
                string token = p >= 0 && !Spiel.IstSandbox() ? Konfig.TokenFuer(p) : null;
                if (token == null)
                {
                    return;
                }
                gemeldet = true;
                List<Dictionary<string, object>> abos;
                try { abos = AbosLesen(); }
                catch (Exception e) { MelonLogger.Msg($"Workshop: Abos nicht lesbar ({e.GetType().Name}: {e.Message})"); return; }
                // Counts the detected cars and tracks for the log line only.
                MelonLogger.Msg($"Workshop: {abos.Count} Abos ({abos.Count((Dictionary<string, object> a) => (string)a["art"] == "Auto")} Autos, " +
                                $"{abos.Count((Dictionary<string, object> a) => (string)a["art"] == "Strecke")} Strecken) - melde an den Server");
                // The list is wrapped in an anonymous object with an abos property; server errors
                // are only logged.
                _ = Task.Run(async () =>
                {
                    try { await Api.WorkshopAbosMelden(token, new { abos }); }
                    catch (Exception e) { MelonLogger.Warning($"Workshop melden: {e.Message}"); }
                });
            }
        }
        /// <summary>
        /// Ids subscribed during this session.
        /// </summary>
        public static readonly HashSet<string> Angefordert = new HashSet<string>();
        public static volatile WorkshopInfo Liste;
        public static volatile string Stand = "";

        /// <summary>
        /// Unlike Melden, this does not check for sandbox games. Stand is "laedt" while loading, ""
        /// on success and the error text on failure, and Liste keeps its previous value when
        /// loading fails.
        /// </summary>
        public static void Laden()
        {
            int p = Spiel.Profil();
            string token = p >= 0 ? Konfig.TokenFuer(p) : null;
            if (token == null) { Stand = "Ohne Token keine Verbindung zum Server."; return; }
            Stand = "laedt";
            _ = Task.Run(async () =>
            {
                try { Liste = await Api.Workshop(token); Stand = ""; }
                catch (Exception e) { Stand = "Server: " + e.Message; MelonLogger.Warning("Workshop laden: " + e.Message); }
            });
        }

        public static void Abonnieren(WorkshopInhalt w)
        {
            try
            {
                // A non-numeric id returns without any message.
                if (!ulong.TryParse(w.Id, out ulong id)) return;
                SteamUGC.SubscribeItem(new PublishedFileId_t(id));
                Angefordert.Add(w.Id);
                MelonLogger.Msg($"Workshop: abonniert {w.Id} '{w.Titel}'");
                Tausch.Meldung = $"„{w.Titel}“ abonniert - Steam lädt es herunter. Im Spiel nach dem nächsten Neustart.";
            }
            catch (Exception e)
            {
                Tausch.Meldung = "Abonnieren ging nicht: " + e.Message;
                MelonLogger.Warning("Workshop abonnieren: " + e.Message);
            }
        }
    }
}
