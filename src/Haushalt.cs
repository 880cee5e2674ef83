/*
 * Records each money change in the workshop as a typed booking and sends the bookings of a linked
 * profile. Prefix and postfix hooks on chosen game methods keep a stack of running method names,
 * and AddPlayerMoney captures that stack with a timestamp. Each call to Beobachten compares the
 * money with the last value. It types the difference from that capture, from a reason passed to
 * Grund, or from a later car-inventory comparison held in offen. Notieren merges into or appends
 * to the queue and rewrites the file; Abgleich passes saved bookings and an asset snapshot to the
 * asynchronous Senden. Starten must run first to install the hooks and load the file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using UnityEngine;

namespace CMS21_Multiplayer
{
    // Das Haushaltsbuch: Einnahmen und Ausgaben jedes Profils.
    // Jede Geldbewegung in der Werkstatt wird mit ihrer Quelle verbucht: der
    // Aufrufkette der belauschten Spielmethoden oder, wo die nichts sagt, der
    // Veraenderung im Autobestand. Was draussen ausgegeben oder eingenommen wird,
    // wird beim Zurueckkommen in die Werkstatt nachgetragen. Die Buchungen liegen
    // in CMS21_Haushalt.txt und werden gesendet, sobald das Profil gekoppelt ist.
    internal static class Haushalt
    {
        /// <summary>
        /// Master switch: Starten, Vor, Nach, Beobachten and Abgleich all return at once while it
        /// is false.
        /// </summary>
        public static bool An = true;

        // Die zuletzt errechnete Buchungsart und wann.
        public static string LetzteArt;
        /// <summary>
        /// Starts at -999 so that, before the first money change, the stored type reads as long
        /// expired against any unscaled game time.
        /// </summary>
        public static float LetzteArtZeit = -999f;

        /// <summary>
        /// The queue file lives in MelonLoader's user data folder and is rewritten in full by
        /// Speichern.
        /// </summary>
        private static string Pfad =>
            Path.Combine(MelonUtils.UserDataDirectory, "CMS21_Haushalt.txt");

        /// <summary>
        /// With the switch off, no hooks are installed and no file is read, so the queue stays
        /// empty for the whole run.
        /// </summary>
        public static void Starten(HarmonyLib.Harmony harmony)
        {
            if (!Haushalt.An)
            {
                MelonLogger.Msg("Haushaltsbuch: abgeschaltet (haushalt=aus).");
                return;
            }
            Belauschen(harmony);
            // Loading after hooking only fills the queue; if reading fails, Laden sets
            // nichtSchreiben so Speichern never overwrites the unread file.
            Laden();
        }

        // ---- Aufzeichnung: die Quelle plus der Geldstand ----

        private static int letztesGeld = int.MinValue;

        // Die belauschten Spielmethoden: Typ, Methode, Typ des ersten Parameters
        // ("" = ohne Parameter).
        private static readonly string[][] Ziele =
        {
            new[] { "GlobalData", "AddPlayerMoney", "Int32" }, // Geld bewegt sich
            new[] { "CMS.UI.Windows.ShopBuyWindow", "BuyAction", "" },
            new[] { "CMS.UI.Windows.ShopBuyWindow", "BuyItem", "" }, // Einzelteil-Einkauf
            new[] { "NotificationCenter", "SellItem", "Item" },      // Teil- (+ Auto-)Verkauf
            new[] { "NotificationCenter", "SellItem", "GroupItem" }, // Paket-Verkauf
            new[] { "GameScript", "BuyCar", "CarLoader" },           // Gebrauchtwagen-Kauf
            new[] { "Inventory", "Add", "Item" },                    // neues Teil im Inventar
        };

        // Die Aufrufkette: welche belauschten Methoden gerade laufen.
        private static readonly List<string> stapel = new List<string>();
        /// <summary>
        /// Unscaled time of the last push or pop; the -999 start makes the first Vor clear whatever
        /// the stack holds.
        /// </summary>
        private static float stapelBeruehrt = -999f;

        /// <summary>
        /// Looks each target up in the assembly that defines Inventory and patches the first
        /// matching public method with Vor as prefix and Nach as postfix. A missing type or method
        /// logs a warning and is skipped. An exception while patching is logged per target, so one
        /// failure does not stop the rest.
        /// </summary>
        private static void Belauschen(HarmonyLib.Harmony harmony)
        {
            Assembly spiel = typeof(Inventory).Assembly;
            var vor = new HarmonyMethod(typeof(Haushalt).GetMethod(
                "Vor", BindingFlags.NonPublic | BindingFlags.Static));
            var nach = new HarmonyMethod(typeof(Haushalt).GetMethod(
                "Nach", BindingFlags.NonPublic | BindingFlags.Static));
            int ok = 0;
            foreach (string[] z in Ziele)
            {
                try
                {
                    // A type that is not found yields null through the conditional call, so m is
                    // null and the target counts as not found.
                    MethodInfo m = spiel.GetType(z[0])?.GetMethods(
                            BindingFlags.Public |
                            BindingFlags.Instance | BindingFlags.Static)
                        .FirstOrDefault(x => x.Name == z[1] && Passt(x, z[2]));
                    if (m == null)
                    {
                        MelonLogger.Warning("Haushaltsbuch: " + z[0] + "." + z[1] + " nicht gefunden");
                        continue;
                    }
                    // Both hooks sit on the same method so each push in Vor has a matching pop in
                    // Nach; for AddPlayerMoney Vor pushes nothing, so Nach finds no entry and only
                    // refreshes stapelBeruehrt.
                    harmony.Patch(m, prefix: vor, postfix: nach);
                    ok++;
                }
                catch (Exception e)
                {
                    MelonLogger.Warning("Haushaltsbuch: " + z[0] + "." + z[1] + " nicht belauschbar - " + e.Message);
                }
            }
            MelonLogger.Msg("Haushaltsbuch: " + ok + " von " + Ziele.Length + " Beobachtern sitzen.");
        }

        /// <summary>
        /// Tells overloads apart by the simple name of the first parameter type, which is how the
        /// two SellItem targets (Item and GroupItem) are patched separately; an empty string
        /// demands a method with no parameters.
        /// </summary>
        private static bool Passt(MethodInfo m, string ersterTyp)
        {
            ParameterInfo[] p = m.GetParameters();
            if (ersterTyp == "") return p.Length == 0;
            return p.Length > 0 && p[0].ParameterType.Name == ersterTyp;
        }

        // Prefix: vor jedem belauschten Aufruf. Er beruehrt nur, er greift nicht ein.
        private static void Vor(MethodBase __originalMethod, object[] __args)
        {
            if (!An) return;
            try
            {
                // Only the method name is pushed, so the chain later reads like "BuyAction>Add"
                // with no type names.
                string name = __originalMethod.Name;
                if (name == "AddPlayerMoney")
                {
                    // Geldbewegungen merken sich, wer sie ausloest: wer sie gerade
                    // ausfuehrt, sitzt jetzt auf dem Stapel.
                    gemerkt = stapel.Count > 0 ? string.Join(">", stapel) : "";
                    // Refreshes the shared freshness stamp; Beobachten uses the captured chain
                    // only if the money change is seen within two seconds of this.
                    gemerktUm = Time.unscaledTime;
                    // Dateizeiten gehen bis zu einem Uhrtakt nach: ein Speichern gleich danach
                    // traegt sonst eine Zeit vor der Geldbewegung.
                    bewegtUm = DateTime.UtcNow.Ticks - TimeSpan.TicksPerSecond / 50;
                    return; // nicht beruehren
                }

                // Ein Stapel, der fuenf Sekunden nicht beruehrt wurde, ist veraltet.
                if (Time.unscaledTime - stapelBeruehrt > 5f) stapel.Clear();
                // The same name can sit on the stack twice when a hooked method calls itself or
                // another overload of the same name.
                stapel.Add(name);
                stapelBeruehrt = Time.unscaledTime;

                // The item ID and a fresh stamp are kept so that a money change seen within two
                // seconds carries this item as its subject.
                if (name == "Add" && __args != null && __args.Length > 0 && __args[0] is Item item)
                {
                    gemerktesTeil = item.ID;
                    gemerktUm = Time.unscaledTime;
                }
                else if (name == "BuyCar" && __args != null && __args.Length > 0)
                {
                    // The argument is cast through the IL2CPP object type; unlike the other
                    // branches this one does not refresh gemerktUm, so the car ID counts only if
                    // some other capture keeps the stamp fresh.
                    CarLoader carLoader = (__args[0] as UnityEngine.Object)?.TryCast<CarLoader>();
                    if (carLoader != null) gemerktesTeil = carLoader.carToLoad;
                }
                else if (name == "SellItem" && __args != null && __args.Length > 0 && __args[0] is Item sold)
                {
                    // Only SellItem calls with an Item argument replace the subject; GroupItem
                    // sales leave the previous one in place.
                    gemerktesTeil = sold.ID;
                }
            }
            catch (Exception) { }
        }

        // Postfix: nach jedem belauschten Aufruf. Laesst das Ergebnis unberuehrt.
        private static void Nach(MethodBase __originalMethod)
        {
            if (!An) return;
            try
            {
                string name = __originalMethod.Name;
                // Scanning from the end removes the innermost matching entry; with [BuyAction,
                // Add], Nach for Add leaves [BuyAction], and a name not found removes nothing.
                for (int i = stapel.Count - 1; i >= 0; i--)   // vom Rand wieder weg
                {
                    if (stapel[i] == name) { stapel.RemoveAt(i); break; }
                }
                stapelBeruehrt = Time.unscaledTime;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Maps a call chain and the signed amount to a type by substring tests, buying before
        /// selling, so a chain holding both BuyItem and SellItem gives "kauf_teil". Examples:
        /// "BuyAction&gt;Add" with -500 gives "kauf_teil"; an empty chain with +200 gives
        /// "unbekannt"; "Add" alone with -300 gives "dienstleistung".
        /// </summary>
        private static string ArtAus(string kette, int betrag)
        {
            if (string.IsNullOrEmpty(kette))
                return betrag >= 0 ? "unbekannt" : "dienstleistung";
            if (kette.Contains("BuyAction") || kette.Contains("BuyItem")) return "kauf_teil";
            if (kette.Contains("BuyCar")) return "kauf_auto";
            if (kette.Contains("SellItem")) return "verkauf_teil";
            if (betrag >= 0) return "unbekannt";
            return "dienstleistung";
        }

        // Spiel.GeldBuchen weiss, WAS gekauft wurde, wenn es das
        // Geld abbucht - CMS21 traegt das Geld erst spaeter nach. Die Kasse oeffnet
        // eine Grundart; GeldBuchen sagt, was geschehen ist.
        public static void Grund(string art, string gegenstand)
        {
            // A reason given here takes precedence over the call chain in Beobachten while it is
            // fresh, and it is cleared at the next observed money change.
            gemerkteArt = art;
            gemerktesTeil = gegenstand;
            gemerktUm = Time.unscaledTime;
        }
        private static string gemerkt;          // Aufrufkette beim letzten Geldwechsel
        private static string gemerktesTeil;    // mitgelesener Gegenstand
        private static string gemerkteArt;      // von Spiel.GeldBuchen genannt, wo CMS21 sie verschweigt
        /// <summary>
        /// Shared freshness stamp for gemerkt, gemerktesTeil and gemerkteArt; whichever of
        /// AddPlayerMoney, Add or Grund set it last decides what counts as fresh.
        /// </summary>
        private static float gemerktUm = -999f;
        private static long bewegtUm;           // UTC-Ticks des letzten AddPlayerMoney seit dem letzten Blick, 0: keins

        /// <summary>
        /// Time of the last car-inventory read, so the inventory is re-read at most every three
        /// seconds while the money stays unchanged.
        /// </summary>
        private static float autosGelesen = -999f;
        // Die Geldbewegung, deren Auto-Veraenderung noch aussteht. Bis zur Aufloesung
        // gilt ihre Art, nicht die des naechsten Geldwechsels.
        private class OffeneBuchung
        {
            public string Art;
            public string Teil;
            public int Betrag;
            public int Konto;
            /// <summary>
            /// Unscaled time the booking was opened; it sets the half-second delay before the first
            /// probe and the eight-second limit.
            /// </summary>
            public float Seit;
            /// <summary>
            /// Ticks of the money change itself, passed on to Notieren so a booking resolved
            /// seconds later keeps the time of the move.
            /// </summary>
            public long Um;
            /// <summary>
            /// Car snapshot taken before the money change; the comparison is by key only, so a car
            /// whose data changed under the same key counts as neither gone nor added.
            /// </summary>
            public Dictionary<string, Spiel.AutoKennung> Vorher;
        }
        /// <summary>
        /// At most one booking is pending; while it is set, further unknown changes skip the car
        /// check and are booked directly.
        /// </summary>
        private static OffeneBuchung offen;
        /// <summary>
        /// Earliest unscaled time for the next probe, so car inventories are compared at most every
        /// half second.
        /// </summary>
        private static float naechsteProbe;
        /// <summary>
        /// Baseline car snapshot that a new pending booking takes as its "before" state.
        /// </summary>
        private static Dictionary<string, Spiel.AutoKennung> autosZuletzt;

        // Geld und Autobestand beim Verlassen der Werkstatt. Beim Zurueckkommen wird
        // die Differenz verbucht (ZurueckInDerWerkstatt).
        private static int? draussenGeld;
        private static Dictionary<string, Spiel.AutoKennung> draussenAutos;
        /// <summary>
        /// -1 means no profile was stored; the comparison on return drops the outside difference if
        /// the profile changed while away.
        /// </summary>
        private static int draussenProfil = -1;
        /// <summary>
        /// Set by SzeneGeladen for the junkyard scene and consumed on return, where it turns an
        /// outside loss into "kauf_teil".
        /// </summary>
        private static bool schrottplatzBesucht;

        public static void Beobachten()
        {
            if (!An) return;
            if (!Spiel.InWerkstatt)
            {
                // Leaving the workshop forces the pending booking to resolve at once with whatever
                // the current car comparison shows, or with its base type.
                if (offen != null) Aufloesen(true);
                // Den letzten Stand in der Werkstatt fuer die Rueckkehr merken.
                if (letztesGeld != int.MinValue && autosZuletzt != null)
                {
                    // Saved only while a baseline exists; after this first call outside
                    // letztesGeld is the sentinel, so later calls outside leave the saved state
                    // alone.
                    draussenGeld = letztesGeld;
                    draussenAutos = autosZuletzt;
                    draussenProfil = Spiel.Profil();
                }
                letztesGeld = int.MinValue;
                return;
            }
            // Im Sandbox-Profil wird nichts verbucht.
            if (Spiel.IstSandbox()) return;

            int geld = Spiel.Geld;
            // Notiert wird ab der Geldbewegung selbst, nicht ab diesem Frame: wer Geld bucht und im
            // selben Aufruf speichert, haette sonst eine Buchung "nach" dem Speichern.
            long um = bewegtUm > 0 ? bewegtUm : DateTime.UtcNow.Ticks;
            // Reset so the next change without a new AddPlayerMoney falls back to the time of the
            // frame that sees it.
            bewegtUm = 0;
            // The first call in the workshop only takes a baseline and books nothing for the jump
            // from the sentinel; the outside difference is handled by ZurueckInDerWerkstatt
            // instead.
            if (letztesGeld == int.MinValue)
            {
                letztesGeld = geld;
                autosZuletzt = Spiel.AutoBestand();
                autosGelesen = Time.unscaledTime;
                ZurueckInDerWerkstatt(geld);
                return;
            }
            // A pending booking is probed on every call, before the money is checked, so it can
            // resolve even while the money stays the same.
            if (offen != null) Aufloesen(false);
            if (geld == letztesGeld)
            {
                if (offen == null && Time.unscaledTime - autosGelesen > 3f)
                {
                    autosZuletzt = Spiel.AutoBestand();
                    autosGelesen = Time.unscaledTime;
                }
                return;
            }

            // Example: last 10000, now 9400, so betrag is -600 and 9400 becomes the new baseline.
            int betrag = geld - letztesGeld;
            letztesGeld = geld;
            // A capture older than two seconds is ignored, and the type falls back to ArtAus with
            // an empty chain, which depends only on the sign.
            bool frisch = Time.unscaledTime - gemerktUm <= 2f;
            string kette = frisch ? gemerkt ?? "" : "";
            string teil = frisch ? gemerktesTeil ?? "" : "";
            string art = frisch && gemerkteArt != null ? gemerkteArt : ArtAus(kette, betrag);
            LetzteArt = art;
            LetzteArtZeit = Time.unscaledTime;
            // Clearing the subject and the reason keeps them from being applied to a later,
            // unrelated change; the captured chain itself is left as it is.
            gemerktesTeil = null;
            gemerkteArt = null;

            // Ohne bekannte Quelle (oder bei grossen Abgaengen) entscheidet der Autobestand.
            if ((art == "unbekannt" || art == "dienstleistung" && betrag <= -1000) &&
                offen == null && autosZuletzt != null)
            {
                // Reached for unknown income or for a service cost of 1000 or more (&& binds
                // tighter than ||): -1500 "dienstleistung" waits for the car check, while -800 is
                // booked directly.
                offen = new OffeneBuchung
                {
                    Art = art, Betrag = betrag, Teil = teil, Konto = geld,
                    Vorher = autosZuletzt, Seit = Time.unscaledTime, Um = um,
                };
                return;
            }
            Notieren(art, betrag, teil, geld, um);
        }

        // Vergleicht den Autobestand vor und nach der offenen Geldbewegung. Ohne
        // Befund wird bis zu acht Sekunden weiter geprobt, dann gilt die Grundart.
        private static void Aufloesen(bool jetzt)
        {
            // Unless forced, waits half a second after the change and half a second between
            // probes, then compares keys: weg holds cars that vanished, dazu holds cars that
            // appeared.
            OffeneBuchung o = offen;
            if (!jetzt && (Time.unscaledTime - o.Seit < 0.5f || Time.unscaledTime < naechsteProbe))
                return;
            naechsteProbe = Time.unscaledTime + 0.5f;

            Dictionary<string, Spiel.AutoKennung> nachher = Spiel.AutoBestand();
            List<Spiel.AutoKennung> weg = o.Vorher
                .Where(a => !nachher.ContainsKey(a.Key)).Select(a => a.Value).ToList();
            List<Spiel.AutoKennung> dazu = nachher
                .Where(a => !o.Vorher.ContainsKey(a.Key)).Select(a => a.Value).ToList();

            string art = null;
            string teil = null;
            // Checks in order: income with an own car gone means a car sale, income with a
            // customer car gone means a job, and an expense with a new own car means a car
            // purchase.
            if (o.Betrag > 0 && weg.Any(a => !a.Kunde))
            {
                art = "verkauf_auto";
                teil = weg.First(a => !a.Kunde).Id;
                // Every vanished key, customer cars included, goes to Poolstand and Leihstand;
                // only keys with the "K:" prefix go to ParkhausReserve, with the prefix removed.
                Poolstand.AutoVerkauft(o.Vorher.Keys.Where(k => !nachher.ContainsKey(k)), o.Betrag);
                foreach (string kennung in o.Vorher.Keys.Where(k => !nachher.ContainsKey(k) && k.StartsWith("K:")))
                    ParkhausReserve.AutoWeg(kennung.Substring(2), "verkauft");
                Leihstand.AutoVerkauft(o.Vorher.Keys.Where(k => !nachher.ContainsKey(k)), o.Betrag);
            }
            else if (o.Betrag > 0 && weg.Any(a => a.Kunde))
            {
                art = "auftrag";
                teil = weg.First(a => a.Kunde).Id;
            }
            else if (o.Betrag < 0 && dazu.Any(a => !a.Kunde))
            {
                art = "kauf_auto";
                teil = dazu.First(a => !a.Kunde).Id;
            }

            // Without a finding it keeps probing until eight seconds have passed: opened at 10 s,
            // probed from 10.5 s, and booked with its base type at 18 s. A forced call books at
            // once.
            if (art == null && !jetzt && Time.unscaledTime - o.Seit < 8f) return;

            offen = null;
            // The post-change snapshot becomes the new baseline, so the next pending booking
            // compares against it.
            autosZuletzt = nachher;
            autosGelesen = Time.unscaledTime;
            if (art != null)
                MelonLogger.Msg("Haushaltsbuch: " + o.Betrag + " CR als " + art + " (" + teil +
                    ") - am Autobestand erkannt.");
            Notieren(art ?? o.Art, o.Betrag, teil ?? o.Teil, o.Konto, o.Um);
        }

        // Beim Betreten der Werkstatt: draussen gekaufte Autos einzeln verbuchen,
        // den Rest der Geldbewegung als eine Buchung.
        private static void ZurueckInDerWerkstatt(int geld)
        {
            // All outside state is read and cleared before any check, so a trip is booked at most
            // once, even when the check below gives up.
            Dictionary<string, Spiel.AutoKennung> vorher = draussenAutos;
            int? geldVorher = draussenGeld;
            bool schrottplatz = schrottplatzBesucht;
            draussenGeld = null;
            draussenAutos = null;
            schrottplatzBesucht = false;
            if (!geldVorher.HasValue || vorher == null || draussenProfil != Spiel.Profil()) return;

            // Example: left with 20000 and came back with 12000, with one new own car priced 7000.
            // That gives a "kauf_auto" of -7000 and leaves a rest of -1000, booked as
            // "dienstleistung", or as "kauf_teil" after a junkyard visit.
            int rest = geld - geldVorher.Value;
            // autosZuletzt was read by Beobachten just before this call; only non-customer cars
            // with a positive purchase price that are missing from the stored set count as bought
            // outside.
            foreach (KeyValuePair<string, Spiel.AutoKennung> neu in autosZuletzt.Where(a =>
                         !vorher.ContainsKey(a.Key) && !a.Value.Kunde && a.Value.Kaufpreis > 0))
            {
                MelonLogger.Msg("Haushaltsbuch: " + neu.Value.Name + " fuer " + neu.Value.Kaufpreis +
                    " CR gekauft (draussen).");
                Notieren("kauf_auto", -neu.Value.Kaufpreis, neu.Value.Id, geld);
                rest += neu.Value.Kaufpreis;
            }
            // A rest of zero means the money change is fully explained by the cars, so no extra
            // booking is made.
            if (rest == 0) return;

            string art = rest > 0 ? "unbekannt" : schrottplatz ? "kauf_teil" : "dienstleistung";
            MelonLogger.Msg("Haushaltsbuch: " + rest + " CR draussen (" + art + ").");
            Notieren(art, rest, "", geld);
        }

        /// <summary>
        /// Returning to the menu drops the outside state and any pending booking, so nothing is
        /// carried into another profile.
        /// </summary>
        public static void SzeneGeladen(string name)
        {
            if (name == "Menu")
            {
                draussenGeld = null;
                draussenAutos = null;
                offen = null;
            }
            if (name == "Junkyard") schrottplatzBesucht = true;
        }

        /// <summary>
        /// One booking, stored as a tab-separated line of nine fields whose order Zeile and
        /// AusZeile share.
        /// </summary>
        internal class Buchung
        {
            public string Kennung;
            public string Profil;
            public string Zeit;
            public string Art;
            public string Gegenstand;
            public int Betrag;
            public int Anzahl = 1;       // mit wievielen Anfassungen der Betrag zusammenlaeuft
            public int KontoDanach;
            public long Notiert;   // UTC-Ticks Realzeit: ordnet die Buchung beim senden ein

            /// <summary>
            /// Numbers use the invariant culture so the file reads back the same under any locale;
            /// a null subject is written as an empty field.
            /// </summary>
            public string Zeile => String.Join("\t", new[]
            {
                this.Kennung, this.Profil, this.Zeit, this.Art, this.Gegenstand ?? "",
                this.Betrag.ToString(CultureInfo.InvariantCulture),
                this.Anzahl.ToString(CultureInfo.InvariantCulture),
                this.KontoDanach.ToString(CultureInfo.InvariantCulture),
                this.Notiert.ToString(CultureInfo.InvariantCulture),
            });

            /// <summary>
            /// Lines with fewer than nine fields give null and extra fields are ignored; a
            /// malformed number throws, which ends Laden and sets nichtSchreiben.
            /// </summary>
            public static Buchung AusZeile(string zeile)
            {
                string[] t = zeile.Split('\t');
                if (t.Length < 9) return null;
                return new Buchung
                {
                    Kennung = t[0], Profil = t[1], Zeit = t[2],
                    Art = t[3], Gegenstand = t[4],
                    Betrag = int.Parse(t[5], CultureInfo.InvariantCulture),
                    Anzahl = int.Parse(t[6], CultureInfo.InvariantCulture),
                    KontoDanach = int.Parse(t[7], CultureInfo.InvariantCulture),
                    Notiert = long.Parse(t[8], CultureInfo.InvariantCulture),
                };
            }
        }

        /// <summary>
        /// Bookings kept in order of creation; the last entry is the only one that can be merged
        /// into.
        /// </summary>
        private static readonly List<Buchung> warteschlange = new List<Buchung>();
        // Kennung dieses Spielstarts, mit jeder Buchung gesendet.
        private static readonly string sitzung = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");

        // Alte Buchungen werden einmal pro Start geprueft.
        private static bool altesGeprueft;

        /// <summary>
        /// Counts from zero each start; together with the timestamp to the second, it separates IDs
        /// created within the same second.
        /// </summary>
        private static int laufendeNummer;
        /// <summary>
        /// True while a send is running; it blocks new sends and merging, so bookings being sent
        /// are not changed underneath.
        /// </summary>
        private static bool laufendGesendet;
        // Set when the file could not be read, so it is not replaced by this session's queue.
        private static bool nichtSchreiben;

        // Gleichartige Buchungen innerhalb einer Minute laufen zusammen; Autokaeufe,
        // Autoverkaeufe und Auftraege bleiben einzeln.
        private static void Notieren(string art, int betrag, string gegenstand, int konto, long notiert = 0)
        {
            // Zero means no time was given, so the current UTC ticks are used.
            if (notiert == 0) notiert = DateTime.UtcNow.Ticks;
            try
            {
                DateTime jetzt = DateTime.Now;
                string profil = Spiel.Profil().ToString(CultureInfo.InvariantCulture);
                Buchung letzte = warteschlange.Count > 0 ? warteschlange[warteschlange.Count - 1] : null;
                bool einzeln = art == "kauf_auto" || art == "verkauf_auto" || art == "auftrag";
                // Merges only into the last booking, with the same type and profile, within 60
                // seconds of that booking's stored time, which a merge does not update. Example:
                // -200 at 12:00:10 and -150 at 12:00:50 become -350 with Anzahl 2, while a third
                // at 12:01:20 starts a new booking.
                if (!einzeln && !laufendGesendet && letzte != null && letzte.Art == art && letzte.Profil == profil &&
                    (jetzt - DateTime.Parse(letzte.Zeit, CultureInfo.InvariantCulture)).TotalSeconds <= 60)
                {
                    letzte.Betrag += betrag;
                    letzte.Anzahl++;
                    letzte.KontoDanach = konto;
                    letzte.Notiert = notiert;
                    // Differing subjects leave the merged booking with an empty subject.
                    if (letzte.Gegenstand != gegenstand) letzte.Gegenstand = "";
                    Speichern();
                    return;
                }
                warteschlange.Add(new Buchung
                {
                    Kennung = string.Format("{0}:{1:yyyyMMddHHmmss}:{2}", profil, jetzt, laufendeNummer++),
                    Profil = profil,
                    Zeit = jetzt.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                    Art = art,
                    Gegenstand = gegenstand,
                    Betrag = betrag,
                    KontoDanach = konto,
                    Notiert = notiert,
                });
                // Every booking and every merge rewrites the whole file at once.
                Speichern();
            }
            catch (Exception e) { MelonLogger.Warning("Haushaltsbuch: " + e.Message); }
        }

        /// <summary>
        /// Writes the whole queue over the file; it does nothing once Laden has failed, so the
        /// unread file is kept.
        /// </summary>
        private static void Speichern()
        {
            if (nichtSchreiben) return;
            try
            {
                File.WriteAllLines(Pfad, warteschlange.Select(b => b.Zeile).ToArray());
            }
            catch (Exception e) { MelonLogger.Warning("Haushaltsbuch nicht schreibbar: " + e.Message); }
        }

        private static void Laden()
        {
            try
            {
                // Parsed lines are appended; if an exception occurs midway, the lines read before
                // it stay in the queue but the file is no longer written.
                if (!File.Exists(Pfad)) return;
                foreach (string zeile in File.ReadAllLines(Pfad))
                {
                    Buchung b = Buchung.AusZeile(zeile);
                    if (b != null) warteschlange.Add(b);
                }
                if (warteschlange.Count > 0)
                    MelonLogger.Msg("Haushaltsbuch: " + warteschlange.Count + " Buchungen aus der letzten Sitzung.");
            }
            catch (Exception e) { nichtSchreiben = true; MelonLogger.Warning("Haushaltsbuch nicht lesbar: " + e.Message); }
        }

        // ---- Senden ----

        // Sendet die gespeicherten Buchungen des aktuellen Profils, wenn es gekoppelt ist.
        public static void Abgleich()
        {
            if (!An) return;
            if (laufendGesendet || warteschlange.Count == 0) return;

            int profil;
            // If the profile cannot be read yet, this attempt ends and the queue is kept for a
            // later call.
            try { profil = Spiel.Profil(); } catch (Exception) { return; }
            // The cleanup runs on the first attempt that gets this far; it may empty the queue,
            // which is checked again below.
            AltesVerwerfen();
            if (warteschlange.Count == 0) return;

            string token = Konfig.TokenFuer(profil);
            // Bookings of an unlinked profile stay queued and on disk until a token exists.
            if (string.IsNullOrEmpty(token)) return; // nicht gekoppelt: behalten

            // Nur, was im Spielstand liegt: sonst wuerde ein Abbruch die Buchung doppeln.
            List<Buchung> reif = warteschlange.Where(b =>
                b.Profil == profil.ToString(CultureInfo.InvariantCulture) &&
                Spiel.GespeichertSeit(profil, b.Notiert)).ToList();
            // Only bookings of the current profile that GespeichertSeit confirms are sent; the
            // rest wait for a later call.
            if (reif.Count == 0) return;

            // Set before the asset snapshot and the send; Senden clears it in its finally block.
            laufendGesendet = true;
            Stopwatch sw = Stopwatch.StartNew();
            // The snapshot is taken synchronously in this call and timed; anything over 100 ms is
            // logged.
            object stand = Vermoegen(profil);
            if (sw.ElapsedMilliseconds > 100)
                MelonLogger.Msg("Haushaltsbuch: Vermoegen gerechnet in " +
                    sw.ElapsedMilliseconds + " ms.");
            Senden(token, reif, stand);
        }

        // Buchungen, die keinem Spielstand mehr gehoeren, verwerfen. Nur beim ersten
        // Versuch nach dem Start.
        private static void AltesVerwerfen()
        {
            // The flag is set before the work, so a failed cleanup is not retried during this run.
            if (altesGeprueft) return;
            altesGeprueft = true;
            try
            {
                // Sitzung = seit dem Laden. Eine alte Buchung ist notiert, bevor dieser
                // Lauf startete; Buchungen ohne lesbares Profil bleiben.
                List<Buchung> alt = warteschlange.Where(b =>
                    b.Notiert < Spiel.SitzungStart &&
                    Int32.TryParse(b.Profil, out int nr) &&
                    !Spiel.GespeichertSeit(nr, b.Notiert)).ToList();
                // Only bookings noted before this run's session start and not confirmed by
                // GespeichertSeit are removed; a profile field that does not parse keeps the
                // booking.
                if (alt.Count == 0) return;
                foreach (Buchung b in alt) warteschlange.Remove(b);
                Speichern();
                MelonLogger.Msg("Haushaltsbuch: " + alt.Count +
                    " Buchungen verworfen - sie wurden nie gespeichert.");
            }
            catch (Exception e) { MelonLogger.Warning("Haushaltsbuch aufraeumen: " + e.Message); }
        }

        /// <summary>
        /// Async void, so every failure is caught and logged here, and the flag is reset in finally
        /// whether or not the send succeeded.
        /// </summary>
        private static async void Senden(string token, List<Buchung> reif, object stand)
        {
            try
            {
                // The ID goes out as uid and the noted ticks are not sent; the session string set
                // at startup goes with every booking.
                await Api.HaushaltBuchen(token, reif.Select(b =>
                    new { uid = b.Kennung, profil = b.Profil, zeit = b.Zeit, sitzung = sitzung,
                          betrag = b.Betrag, art = b.Art, gegenstand = b.Gegenstand ?? "",
                          anzahl = b.Anzahl, kontoDanach = b.KontoDanach }).ToArray());
                // Removes only the bookings just sent; bookings added during the send stay queued.
                foreach (Buchung b in reif) warteschlange.Remove(b);
                Speichern();
                MelonLogger.Msg("Haushaltsbuch: " + reif.Count + " Buchungen gesendet.");
                // The asset snapshot is sent only after the bookings are accepted; a failure here
                // is logged after those bookings are already gone from the queue.
                if (stand != null) await Api.HaushaltVermoegen(token, stand);
            }
            catch (Exception e) { MelonLogger.Warning("Haushaltsbuch senden: " + e.Message); }
            finally { laufendGesendet = false; }
        }

        // Vermoegen aus Inventar, Paketen, Lager und geladenen eigenen Autos.
        // Teile zaehlen mit Grundpreis mal Zustand.
        private static object Vermoegen(int profil)
        {
            try
            {
                // wert sums base price times condition and neu sums base prices; paketWert covers
                // packages in the inventory, and kaufWert the price of loaded own cars.
                long wert = 0, neu = 0, paketWert = 0, kaufWert = 0;
                int stueck = 0, fzMit = 0, fzKauf = 0;

                Inventory inv = Spiel.Inventar();
                // Without an inventory no snapshot is built, and Senden then sends the bookings
                // alone.
                if (inv == null) return null;           // Spielstand noch nicht geladen
                GameInventory gi = Spiel.SpielInventar();
                Il2CppSystem.Collections.Generic.List<Item> items = inv.GetItems();
                for (int i = 0; items != null && i < items.Count; i++)
                {
                    Item it = items[i];
                    if (it == null) continue;
                    stueck++;
                    int grund = Grundpreis(gi, it);
                    neu += grund;
                    // The product is truncated to a whole number, so a base price of 1000 at
                    // condition 0.755 adds 755.
                    wert += (long)(grund * it.GetCondition());
                }
                // Pakete im Inventar.
                Il2CppSystem.Collections.Generic.List<GroupItem> pakete = inv.GetGroups();
                for (int i = 0; pakete != null && i < pakete.Count; i++)
                {
                    GroupItem g = pakete[i];
                    if (g?.ItemList == null) continue;
                    // Parts in packages count only into paketWert, not into wert, neu or stueck.
                    fzMit++;
                    for (int k = 0; k < g.ItemList.Count; k++)
                    {
                        Item it = g.ItemList[k];
                        if (it != null) paketWert += (long)(Grundpreis(gi, it) * it.GetCondition());
                    }
                }

                // Stored parts are added to the same counters as inventory parts, passed by
                // reference.
                LagerZaehlen(gi, ref wert, ref neu, ref stueck);

                // Geladene Autos, die keine Kundenautos sind, zu ihrem Preis.
                foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(
                             UnhollowerRuntimeLib.Il2CppType.Of<CarLoader>()))
                {
                    CarLoader lo = o.TryCast<CarLoader>();
                    if (lo == null || string.IsNullOrEmpty(lo.carToLoad) || lo.customerCar)
                        continue;
                    fzKauf++;
                    kaufWert += lo.GetCarPrice();
                }

                // The package total is sent under the name fzWert.
                return new
                {
                    profil = profil.ToString(CultureInfo.InvariantCulture),
                    zeit = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                    sitzung = sitzung,
                    geld = Spiel.Geld, wert = wert, neu = neu, stueck = stueck,
                    fzWert = paketWert, kaufWert = kaufWert, fzKauf = fzKauf,
                };
            }
            catch (Exception e) { MelonLogger.Warning("Vermoegen nicht lesbar: " + e.Message); return null; }
        }

        // Das Lager aus den Profildaten: Einzelteile und Pakete, jeweils Grundpreis
        // mal Zustand.
        private static void LagerZaehlen(GameInventory gi, ref long wert, ref long neu, ref int stueck)
        {
            try
            {
                // Without profile data or warehouse data the counters stay as they are.
                NewWarehouseData lager = Spiel.ProfilDatenOeffentlich()?.warehouseData;
                if (lager == null) return;
                var listen = lager.warehouseList;
                for (int i = 0; listen != null && i < listen.Count; i++)
                {
                    var teile = listen[i]?.myList;
                    for (int k = 0; teile != null && k < teile.Count; k++)
                    {
                        Item it = teile[k];
                        if (it == null) continue;
                        // Parts in stored packages count into stueck, neu and wert, unlike
                        // packages in the inventory.
                        stueck++;
                        int grund = Grundpreis(gi, it);
                        neu += grund;
                        wert += (long)(grund * it.GetCondition());
                    }
                }
                var gruppen = lager.warehouseGroupList;
                for (int i = 0; gruppen != null && i < gruppen.Count; i++)
                {
                    var reihe = gruppen[i]?.myList;
                    for (int k = 0; reihe != null && k < reihe.Count; k++)
                    {
                        GroupItem g = reihe[k];
                        if (g?.ItemList == null) continue;
                        for (int m = 0; m < g.ItemList.Count; m++)
                        {
                            Item it = g.ItemList[m];
                            if (it == null) continue;
                            stueck++;
                            int grund = Grundpreis(gi, it);
                            neu += grund;
                            wert += (long)(grund * it.GetCondition());
                        }
                    }
                }
            }
            catch (Exception e) { MelonLogger.Warning("Lager nicht lesbar: " + e.Message); }
        }

        private static int Grundpreis(GameInventory gi, Item it)
        {
            // Yields 0 when the inventory, the item property or the lookup fails, so such parts
            // count as pieces with no value.
            try { return gi?.GetItemPropertyCached(it.ID)?.Price ?? 0; }
            catch (Exception) { return 0; }
        }

        // ---- Hilfen: Spielobjekt lesen ----

        private static object Lies(object objekt, string name)
        {
            // Tries an instance field first and then a property, public or not; a missing member
            // or any exception gives null.
            if (objekt == null) return null;
            Type t = objekt.GetType();
            try
            {
                FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null) return f.GetValue(objekt);
                PropertyInfo p = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                return p?.GetValue(objekt, null);
            }
            catch (Exception) { return null; }
        }

        private static IEnumerable<object> Durchgehen(object liste)
        {
            // Works on any object with a Count or Length property and an int indexer get_Item;
            // without both it yields nothing.
            Type t = liste.GetType();
            PropertyInfo anzahl = t.GetProperty("Count") ?? t.GetProperty("Length");
            MethodInfo hol = t.GetMethod("get_Item", new[] { typeof(int) });
            if (anzahl == null || hol == null) yield break;
            int n;
            try { n = Convert.ToInt32(anzahl.GetValue(liste)); }
            catch (Exception) { yield break; }
            for (int i = 0; i < n; i++)
            {
                object e = null;
                // An element that cannot be read, or that is null, is skipped, and the enumeration
                // goes on with the next index.
                try { e = hol.Invoke(liste, new object[] { i }); } catch (Exception) { /* Loch */ }
                if (e != null) yield return e;
            }
        }
    }
}
