using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnhollowerRuntimeLib;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CMS21_Multiplayer
{
    /// <summary>
    /// Rennstreckenzeiten: den Rundenzähler des Spiels beobachten, Runden und Rennen messen
    /// und melden, dazu einen Geist aus der Bestenliste mitfahren lassen.
    /// </summary>
    static class Rennstrecke
    {
        public const string Stammstrecke = "Race_track_1";

        /// <summary>
        /// Die Strecke, für die die Bestenlisten gelten - vorgegeben ist Race_track_1,
        /// die befahrene Strecke folgt.
        /// </summary>
        public static volatile string Strecke = Stammstrecke;

        static RaceTrackManager rtm;
        static Transform auto;
        static float suchen;
        // Die Szene, auf der die Messung laeuft. Ein Szenenwechsel entlaedt die Strecke,
        // und was dahinter kommt, ist keine gemessene Runde mehr.
        static string befahren = Stammstrecke;
        // Der Name der befahrenen Strecke, wie er mit den Zeiten gemeldet wird.
        static string befahrenName = "Rennstrecke";
        static bool laeuft;
        static long letzteMs;
        static int letzteRunde;
        static int letzteCp;
        // Die meisten Checkpoints der laufenden Runde. Steht das Spiel wieder auf null,
        // wenn die Uhr anspringt, sind die Kontakte dieser Runde da schon gezaehlt - wer
        // die Zahl im Augenblick der Fahrt liest, meldet jede Runde als ungueltig.
        static int meisteCp;
        static long letzteBestzeit;
        // Die Dauer des letzten Bildes in ms. Beim Zieldurchgang zeigt die Uhr noch den Stand
        // des Bildes davor; für die Schätzung der Rundenzeit kommt dieses Bild dazu.
        static float letztesBild;
        static readonly MemoryStream spur = new MemoryStream();
        static readonly BinaryWriter schreiber = new BinaryWriter(spur);
        // Uhrenstand, ab dem das nächste Bild der Spur geschrieben wird - alle 50 ms.
        static long naechstesBild;
        // Ausführlich mitschreiben, warum etwas nicht passiert - die Ursache lässt sich danach
        // nur noch vermuten.
        const bool Ausfuehrlich = true;
        // Seit wann das Auto des Fahrers gefunden ist.
        static float autoSeit;

        // Die laufende Runde ist die erste nach dem Anspringen der Uhr; bis zum ersten
        // Rundenende gesetzt.
        public static bool StehenderStart;

        /// <summary>
        /// Ob der Rundenzähler der Strecke gefunden ist.
        /// </summary>
        internal static bool AufStrecke => rtm != null;

        /// <summary>
        /// Die Szene, die gerade befahren wird.
        /// </summary>
        internal static string Befahren => befahren;

        /// <summary>
        /// Das Auto des Fahrers.
        /// </summary>
        internal static Transform Auto => auto;

        /// <summary>
        /// Das Auto des Fahrers ist seit mindestens drei Sekunden gefunden.
        /// Erst dann wird der Geist gebaut.
        /// </summary>
        internal static bool AutoSteht => auto != null && Time.unscaledTime - autoSeit >= 3f;

        /// <summary>
        /// Ob die Wurzel das Auto des Fahrers trägt.
        /// </summary>
        internal static bool IstEigenesAuto(GameObject wurzel) =>
            auto != null && auto.root.gameObject.GetInstanceID() == wurzel.GetInstanceID();

        /// <summary>
        /// Der Geist wird gerade gebaut.
        /// </summary>
        internal static bool GeistBaut => geistBauBis > 0f;

        /// <summary>
        /// Bisherige Rennzeit in ms, 0 = Rennen nicht aktiv.
        /// </summary>
        internal static long LiveZeit => rennLaeuft
            ? rennSumme + (rtm?.timer != null && rtm.timer.IsRunning ? rtm.timer.ElapsedMilliseconds : 0L)
            : 0L;

        /// <summary>
        /// Nummer der laufenden Runde fuer HUD (1-basiert), 0 = Rennen nicht aktiv.
        /// </summary>
        internal static int LiveRunde => rennLaeuft ? rennRunde + 1 : 0;

        /// <summary>
        /// Die Strecke lädt ein Rennen, und die Uhr läuft noch nicht.
        /// </summary>
        internal static bool WartetAmStart => rtm != null && rtm.isLoadingRace
            && !(rtm.timer?.IsRunning ?? false);

        /// <summary>
        /// Zahl der Runden eines Rennens.
        /// </summary>
        public static int RennRunden = 3;
        public static volatile string RennStand = "";
        static bool rennLaeuft;
        static bool rennFertig;
        static bool rennGueltig;
        static int rennRunde;
        static long rennSumme;
        static long rennBeste;
        static long rennNaechstes;
        static readonly MemoryStream rennSpur = new MemoryStream();
        static readonly BinaryWriter rennSchreiber = new BinaryWriter(rennSpur);
        static long rennLive = -1L;
        // Die Herausforderung, für die das laufende Rennen zählt, -1 = keine.
        static long rennHerausforderung = -1L;
        // Die Anzeige nicht neu eintragen, solange sich nichts geaendert hat.
        static long anzeigeGesetztFuer = -1L;
        // Die Runde A, deren Geist für eine Herausforderung geholt wurde.
        static long herausforderungGeist = -1L;

        // Id der als Geist gewählten Runde, -1 = keine.
        public static long GeistWahl = -1L;
        public static volatile string GeistStand = "";
        static GeistInfo geistInfo;
        static int gIndex;
        static GameObject geistObjekt;
        static GameObject geistLader;
        static bool geistFliegend;
        static bool geistLetztAn;
        static long geistLetzteMs;
        const string GeistLaderName = "CMS21_Multiplayer Geist-Lader";
        const float VersatzMeter = 4f;
        const float VersatzVoll = 1f;
        const float VersatzAus = 3f;
        static Vector3 geistRichtung;
        static int[] gMs = new int[0];
        static Vector3[] gPos = new Vector3[0];
        static Quaternion[] gDreh = new Quaternion[0];
        static float geistBauBis = -1f;
        static bool geistGeht = true;
        static long geistAb = -1L;
        internal static CarLoader FahrerLader() => UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<CarLoader>())
            .Select(o => o.TryCast<CarLoader>())
            .FirstOrDefault(c => c != null && !c.gameObject.name.StartsWith("CMS21_Multiplayer "));

        /// <summary>
        /// Nach einem Szenenwechsel Messung, Rennen und Geistobjekt zurücksetzen.
        /// </summary>
        public static void SzeneGeladen(string name)
        {
            RennenAbbrechen("Strecke verlassen");
            rennFertig = false;
            rtm = null;
            auto = null;
            laeuft = false;
            suchen = 0f;
            geistObjekt = null;
            geistLader = null;
            geistBauBis = -1f;
            geistGeht = true;
            geistAb = -1L;
            geistLetztAn = true;
            if (geistInfo != null)
                GeistStand = "wartet auf die Rennstrecke";
        }

        /// <summary>
        /// Jedes Bild: die Uhr der Strecke lesen, Runden messen, die Spur aufzeichnen.
        /// </summary>
        public static void Tick()
        {
            if (rtm == null)
            {
                // Den Rundenzähler der Strecke nur alle zwei Sekunden suchen.
                if (Time.unscaledTime < suchen) return;
                suchen = Time.unscaledTime + 2f;
                rtm = UnityEngine.Object.FindObjectOfType(Il2CppType.Of<RaceTrackManager>())?.TryCast<RaceTrackManager>();
                if (rtm == null) return;
                Tausch.StreckeBefahren = true;

                letzteBestzeit = rtm.lastBestTime;
                befahren = SceneManager.GetActiveScene().name;
                befahrenName = StreckenName(befahren);
                MelonLogger.Msg($"Rennstrecke: {befahrenName} ({befahren})");
                if (Strecke != befahren)
                {
                    // Neue Strecke - ihre Bestenlisten laden.
                    Strecke = befahren;
                    int p = Spiel.Profil();
                    var t = p >= 0 ? Konfig.TokenFuer(p) : null;
                    if (t != null)
                        Task.Run(() => Tausch.BestenlistenLaden(t));
                }
                MelonLogger.Msg($"Rennstrecke: {rtm.checkPointsList?.Count} Checkpoints, " +
                    $"Bestzeit bisher {Zeit(rtm.lastBestTime)}");
            }

            // Das Auto des Fahrers jede Sekunde suchen, bis es da ist.
            if (auto == null && Time.unscaledTime >= suchen)
            {
                suchen = Time.unscaledTime + 1f;
                auto = UnityEngine.Object.FindObjectOfType(Il2CppType.Of<VehiclePhysics.VPVehicleController>())
                    ?.TryCast<VehiclePhysics.VPVehicleController>()?.transform;
                if (auto != null)
                {
                    autoSeit = Time.unscaledTime;
                    MelonLogger.Msg("Rennstrecke: Auto gefunden - die Spur wird aufgezeichnet.");
                }
            }

            var uhr = rtm.timer;
            if (uhr == null) return;
            bool an = uhr.IsRunning;
            long ms = uhr.ElapsedMilliseconds;
            int runde = rtm.laps;
            int cp = rtm.numberOfCheckpoints;

            if (an != laeuft || runde != letzteRunde || cp != letzteCp
                || (an && ms < letzteMs))
                MelonLogger.Msg($"Rennstrecke: Uhr {(an ? "laeuft" : "steht")} {ms} ms (vorher {letzteMs}), Runde {runde} (vorher {letzteRunde}), " +
                    $"Checkpoint {cp} (vorher {letzteCp}, meiste {meisteCp}), Bestzeit {rtm.lastBestTime}");

            // A new lap begins when the clock starts, when it jumps back (restarted within the
            // same frame run), or when the game's lap counter changes, whichever the game shows
            // first.
            bool neu = an && (!laeuft || ms < letzteMs || runde != letzteRunde);
            // The previous lap ends both on a new lap and on the clock stopping; the time is taken
            // before the per-frame state below is overwritten, since it reads letzteMs,
            // letztesBild and letzteBestzeit from the frame before.
            if (laeuft && (neu || !an))
            {
                // Hat das Spiel eine neue Bestzeit eingetragen, ist sie die genaue Rundenzeit;
                // sonst gilt der letzte Uhrenstand plus das letzte Bild.
                long rundenMs = rtm.lastBestTime != letzteBestzeit ? rtm.lastBestTime
                    : letzteMs + (long)Math.Round((double)letztesBild);
                bool gueltigeRunde = RundeZuEnde(rundenMs);
                Grip.RundeZuEnde(rundenMs);
                StehenderStart = false;
                if (rennLaeuft)
                {
                    if (an)
                        RennRundeZuEnde(rundenMs, gueltigeRunde);
                    else
                        RennenAbbrechen("die Uhr ist stehen geblieben");
                }
            }
            // Runs after the lap-end block, so a restart ends the old race before a new one is set
            // up; a lap that ends with the clock still running does not start a new race here,
            // because laeuft is still true.
            if (an && !laeuft)
            {
                RennenStarten();
                Grip.Neu();
                StehenderStart = true;
            }
            // Stored only after the lap check, so the comparison above sees the best time from the
            // previous frame.
            letzteBestzeit = rtm.lastBestTime;
            letztesBild = Time.deltaTime * 1000f;
            if (neu)
            {
                // The track is cleared only on a new lap; a stopped clock leaves the last lap in
                // place until the next start.
                spur.SetLength(0);
                naechstesBild = 0;
                // The checkpoint count is reset to the current value rather than zero, so contacts
                // the game already counted when the clock starts still count for this lap.
                meisteCp = cp;
            }
            if (an)
            {
                if (cp > meisteCp) meisteCp = cp;

                // The race track uses the running race total as its time base, so its frames run
                // on across laps while the lap track starts again at zero.
                if (rennLaeuft && rennSumme + ms >= rennNaechstes && auto != null)
                {
                    rennNaechstes = rennSumme + ms + 50;
                    var p = auto.position;
                    var q = auto.rotation;
                    // Each frame is 32 bytes: an int time and seven floats for position and
                    // rotation; the frame counts in the logs and the reader in GeistWaehlen rely
                    // on this layout.
                    rennSchreiber.Write((int)(rennSumme + ms));
                    rennSchreiber.Write(p.x); rennSchreiber.Write(p.y); rennSchreiber.Write(p.z);
                    rennSchreiber.Write(q.x); rennSchreiber.Write(q.y); rennSchreiber.Write(q.z); rennSchreiber.Write(q.w);
                }
                if (ms >= naechstesBild && auto != null)
                {
                    // With frames 50 ms apart, a 60 s lap yields about 1200 frames, or about 38 KB
                    // before Base64.
                    naechstesBild = ms + 50;
                    schreiber.Write((int)ms);
                    var p = auto.position;
                    var q = auto.rotation;
                    schreiber.Write(p.x); schreiber.Write(p.y); schreiber.Write(p.z);
                    schreiber.Write(q.x); schreiber.Write(q.y); schreiber.Write(q.z); schreiber.Write(q.w);
                }
            }
            laeuft = an;
            letzteMs = ms;
            letzteRunde = runde;
            letzteCp = cp;

            GeistTick(an, ms);
        }

        /// <summary>
        /// Die Rundenzeit ueberprüfen - und melden.
        /// </summary>
        static bool RundeZuEnde(long zeitMs)
        {
            // One checkpoint less than the list is required, with at least one; with 10
            // checkpoints a lap needs 9.
            int noetig = Math.Max(1, (rtm.checkPointsList?.Count ?? 1) - 1);
            bool gueltig = meisteCp >= noetig;
            MelonLogger.Msg($"Rennstrecke: Runde zu Ende nach {Zeit(zeitMs)} - Checkpoints {meisteCp}/{noetig}, " +
                $"{(gueltig ? "gueltig" : "nicht vollstaendig")}, Spur {spur.Length / 32} Bilder, Bestzeit des Spiels {Zeit(rtm.lastBestTime)}");
            if (!gueltig) return false;
            var fahrer = FahrerLader();
            if (fahrer != null) Verschleiss.RundeGefahren(fahrer.carToLoad,
                Spiel.Werkskennzeichen(fahrer.LicensePlatesData));
            // Only a single-lap ghost is compared with a lap; if the ghost started at the line on
            // a flying start, the difference is measured from there.
            var eintrag = geistInfo == null || geistInfo.Runden > 0 ? null
                : geistAb > 0 ? Vergleich(zeitMs - geistAb, geistInfo) + " (ab der Linie)"
                : Vergleich(zeitMs, geistInfo);
            // During a live race the lap is still reported, but without a notice on screen.
            Melden(zeitMs, 0, spur, "Runde", eintrag, leise: rennLive > 0);
            return true;
        }

        /// <summary>
        /// Der Abstand zur Zeit des Geistes.
        /// </summary>
        static string Vergleich(long zeitMs, GeistInfo g) => zeitMs > g.ZeitMs
            ? $"{(zeitMs - g.ZeitMs) / 1000.0:0.000} s hinter {g.Spieler}"
            : $"{(g.ZeitMs - zeitMs) / 1000.0:0.000} s vor {g.Spieler}";

        /// <summary>
        /// Reports a lap (runden = 0) or a race of several laps; the setup is only added for single
        /// laps.
        /// </summary>
        static void Melden(long zeitMs, int runden, MemoryStream spurDaten, string titel, string gegen,
            long herausforderung = -1, bool leise = false)
        {
            var fahrer = FahrerLader();
            string modell = fahrer?.carToLoad ?? "";
            string kz = Spiel.Werkskennzeichen(fahrer?.LicensePlatesData);
            string autoDaten = Spiel.RennautoDaten(modell, kz);
            var eintrag = new Dictionary<string, object>
            {
                ["strecke"] = befahren,
                ["streckenname"] = befahrenName,
                ["modell"] = modell,
                ["autoname"] = Spiel.SpielAutoname(modell),
                ["kennzeichen"] = kz,
                ["zeit_ms"] = (int)zeitMs,
                ["runden"] = runden,
                ["auto_daten"] = autoDaten ?? "",
                ["spur"] = Convert.ToBase64String(spurDaten.ToArray()),
                ["save_version"] = (int)Spiel.SaveVersion,
                ["spielversion"] = Spiel.Spielversion,
            };
            if (herausforderung > 0) eintrag["herausforderung_id"] = herausforderung;
            if (runden == 0)
            {
                try
                {
                    var s = CMS21_Multiplayer.Vergleich.MeldeSetup(false);
                    if (s != null) eintrag["setup"] = s;
                }
                catch (Exception e) { MelonLogger.Warning($"Setup melden: {e.Message}"); }
            }
            MelonLogger.Msg($"Rennstrecke: melde {titel} {modell} ({kz}) {Zeit(zeitMs)}, runden={runden}, " +
                $"Auto-Daten {(autoDaten == null ? "nicht gefunden" : autoDaten.Length + " Zeichen")}, Spur {spurDaten.Length / 32} Bilder");
            int profil = Spiel.Profil();
            // In a sandbox save nothing is reported, even when a token exists.
            var token = profil >= 0 && !Spiel.IstSandbox() ? Konfig.TokenFuer(profil) : null;
            if (token == null)
            {
                Spiel.Hinweis(titel, $"{Zeit(zeitMs)} - ohne Token nicht gemeldet");
                return;
            }
            if (runden == 0 && !leise)
                Spiel.Hinweis(titel, Spiel.SpielAutoname(modell) + ": " + Zeit(zeitMs)
                    + (gegen != null ? " - " + gegen : ""));
            // The report runs in the background; notices go back to the main thread through
            // Mod.AufHaupt.
            Task.Run(async () =>
            {
                try
                {
                    var r = await Api.RundeMelden(token, eintrag);
                    string text = r.PersoenlicheBestzeit
                        ? Zeit(zeitMs) + " - neue Bestzeit"
                          + (r.VorherMs != null ? $" ({(r.VorherMs.Value - zeitMs) / 1000.0:0.000} s schneller)" : "")
                          + $", Platz {r.Platz}"
                        : $"{Zeit(zeitMs)} - deine Bestzeit bleibt {Zeit(r.VorherMs ?? 0)} (+{(zeitMs - (r.VorherMs ?? zeitMs)) / 1000.0:0.000} s)";
                    if (runden > 0 && gegen != null) text += " - " + gegen;
                    MelonLogger.Msg($"Rennstrecke: {titel} gemeldet, {text}");
                    if (herausforderung > 0) await HerausforderungGemeldet(herausforderung, r);
                    else if (!leise) await Mod.AufHaupt(() => { Spiel.Hinweis(titel + " gemeldet", text); return 0; });
                }
                catch (Exception e)
                {
                    MelonLogger.Warning($"{titel} melden: {e.Message}");
                }
            });
        }

        /// <summary>
        /// Die Startlinie überquert, die Uhr beginnt zu laufen.
        /// </summary>
        static void RennenStarten()
        {
            // A live race takes priority; only without one is the open challenge checked.
            rennLive = Live.RennenStartet(befahren);
            if (rennLive > 0)
            {
                rennHerausforderung = -1;
                RennRunden = Live.Runden;
            }
            else HerausforderungStart();
            rennLaeuft = true;
            rennFertig = false;
            rennGueltig = true;
            rennRunde = 0;
            rennSumme = 0;
            // long.MaxValue marks that no valid lap has been timed yet.
            rennBeste = long.MaxValue;
            rennNaechstes = 0;
            rennSpur.SetLength(0);
            RennStand = $"Rennen über {RennRunden} Runde{(RennRunden > 1 ? "n" : "")} laeuft";
            MelonLogger.Msg($"Rennstrecke: Rennen ueber {RennRunden} Runden gestartet.");
        }

        /// <summary>
        /// Eine Runde des Rennens ist zu Ende; nach der letzten wird das Rennen gemeldet.
        /// </summary>
        static void RennRundeZuEnde(long zeitMs, bool gueltig)
        {
            rennRunde++;
            rennSumme += zeitMs;
            // A single incomplete lap makes the whole race count as invalid, but the laps are
            // still counted to the end.
            if (!gueltig) rennGueltig = false;
            else if (zeitMs < rennBeste) rennBeste = zeitMs;
            RennStand = $"Rennen: Runde {rennRunde}/{RennRunden}, {Zeit(rennSumme)}";
            if (rennRunde < RennRunden) return;

            rennLaeuft = false;
            rennFertig = true;
            bool live = rennLive > 0;
            // The live race is always told the finish, with -1 as the time when the race was
            // invalid.
            if (live)
            {
                Live.ImZiel(rennLive, rennGueltig ? rennSumme : -1);
                rennLive = -1;
            }
            if (!rennGueltig)
            {
                RennStand = "Rennen nicht gewertet - eine Runde war unvollständig.";
                Spiel.Hinweis("Rennen beendet", RennStand
                    + (rennHerausforderung > 0 ? " Der Versuch für die Herausforderung ist verbraucht." : ""));
                rennHerausforderung = -1;
                return;
            }
            // The ghost is compared only when it drove the same number of laps.
            var gegen = geistInfo != null && geistInfo.Runden == RennRunden ? Vergleich(rennSumme, geistInfo) : null;
            RennStand = $"Rennen beendet: {RennRunden} Runden in {Zeit(rennSumme)}";
            if (!live)
                Spiel.Hinweis("Rennen beendet", $"{RennRunden} Runde{(RennRunden > 1 ? "n" : "")} in {Zeit(rennSumme)}, beste Runde {Zeit(rennBeste)}"
                    + (gegen != null ? " - " + gegen : ""));
            Melden(rennSumme, RennRunden, rennSpur, rennHerausforderung > 0 ? "Herausforderung" : "Rennen", gegen,
                rennHerausforderung, live);
            rennHerausforderung = -1;
        }

        /// <summary>
        /// Ein Rennen zählt nicht mehr - steht still, zurückgesetzt worden.
        /// </summary>
        static void RennenAbbrechen(string grund)
        {
            // Only a running race is cancelled, so repeated calls, such as one per scene change,
            // notify only once.
            if (!rennLaeuft) return;
            rennLaeuft = false;
            RennStand = "Rennen abgebrochen - " + grund;
            MelonLogger.Msg($"Rennstrecke: {RennStand}");
            if (rennLive > 0)
            {
                Live.ImZiel(rennLive, -1);
                rennLive = -1;
            }
            if (rennHerausforderung > 0)
            {
                Spiel.Hinweis("Herausforderung", "Rennen abgebrochen - der Versuch ist verbraucht.");
                rennHerausforderung = -1;
            }
        }

        /// <summary>
        /// Die gerade offene Herausforderung - die der Fahrer gestellt hat und als Erster faehrt,
        /// oder die er angenommen hat.
        /// </summary>
        public static volatile HerausforderungInfo Aktiv;

        /// <summary>
        /// Offene Herausforderungen prüfen - steht eine an, gelten ihre Strecke und Länge.
        /// </summary>
        public static void HerausforderungSetzen(List<HerausforderungInfo> liste)
        {
            string ich = Tausch.Spielername;
            // As A the challenge counts while it is new and A's stake is in order; as B only once
            // this player has accepted it and B's stake is in order.
            Aktiv = liste.FirstOrDefault(h => (h.Rolle == "a" && h.Status == "neu" && h.EinsatzAOk) ||
                (h.Rolle == "b" && h.Status == "angenommen" && h.AngenommenVon == ich && h.EinsatzBOk));
            var offen = Aktiv;
            HerausforderungGeistAufraeumen();
            // Laps and track are taken over only once per challenge and not during a race, so a
            // race that is running keeps its length.
            if (offen != null && offen.Id != anzeigeGesetztFuer && !rennLaeuft)
            {
                anzeigeGesetztFuer = offen.Id;
                RennRunden = offen.Runden;
                Strecke = offen.Strecke;
            }
            // Wer eine Herausforderung angenommen hat, fährt gegen den Geist der vorgelegten Runde.
            if (offen != null && offen.Rolle == "b" && offen.RundeA != null && GeistWahl != offen.RundeA.Value)
            {
                MelonLogger.Msg($"Herausforderung #{offen.Id}: Geist von {offen.Von} ({Zeit(offen.ZeitA ?? 0)}) wird geladen.");
                GeistWaehlen(new BestenlistenEintrag
                {
                    Id = offen.RundeA.Value, Spieler = offen.Von, Autoname = offen.AutoA,
                    ZeitMs = offen.ZeitA ?? 0, Runden = offen.Runden,
                });
                herausforderungGeist = offen.RundeA.Value;
            }
        }

        /// <summary>
        /// Den Geist einer Herausforderung, die nicht mehr offen ist, wieder entfernen.
        /// </summary>
        static void HerausforderungGeistAufraeumen()
        {
            if (herausforderungGeist < 0) return;
            var h = Aktiv;
            // The ghost stays as long as the open challenge still refers to that lap.
            if (h != null && h.RundeA == herausforderungGeist) return;
            // During a race the challenge ghost stays in place until the race is over.
            if (GeistWahl == herausforderungGeist && !rennLaeuft) GeistEntfernen();
            if (GeistWahl != herausforderungGeist) herausforderungGeist = -1;
        }

        /// <summary>
        /// Nach einem Profilwechsel Geist, Herausforderung und Rennen zurücksetzen.
        /// </summary>
        public static void ProfilGewechselt()
        {
            GeistEntfernen();
            Aktiv = null;
            rennHerausforderung = -1;
            rennLive = -1;
            anzeigeGesetztFuer = -1;
            herausforderungGeist = -1;
            rennLaeuft = false;
            rennFertig = false;
            RennStand = "";
        }

        /// <summary>
        /// Beim Ampelstart prüfen, ob das Rennen für die offene Herausforderung zählt.
        /// </summary>
        static void HerausforderungStart()
        {
            rennHerausforderung = -1;
            var offen = Aktiv;
            if (offen == null || offen.Strecke != befahren) return;
            RennRunden = offen.Runden;
            // Nur der erste Start zählt.
            bool schonGestartet = offen.Gestartet;
            offen.Gestartet = true;
            if (!schonGestartet) rennHerausforderung = offen.Id;
            MelonLogger.Msg($"Herausforderung #{offen.Id}: Ampelstart ({(schonGestartet ? "zweiter - Versuch verbraucht" : "zaehlt")}).");
            Spiel.Hinweis("Herausforderung", schonGestartet
                ? "Neu gestartet - dein Versuch ist verbraucht."
                : $"Los! {offen.Runden} Runde{(offen.Runden > 1 ? "n" : "")} gegen {(offen.Rolle == "a" ? "die Uhr - " + (offen.An ?? "alle") + " faehrt danach" : offen.Von)}. Dieser Start zählt.");
            if (schonGestartet) Aktiv = null;

            int profil = Spiel.Profil();
            var token = profil >= 0 ? Konfig.TokenFuer(profil) : null;
            if (token == null) return;
            long id = offen.Id;
            _ = Task.Run(async () =>
            {
                try { await Api.HerausforderungAktion(token, id, "start", 0); }
                catch (Exception e) { MelonLogger.Warning($"Herausforderung #{id} Start: {e.Message}"); await Mod.AufHaupt(() =>
                    { if (rennHerausforderung == id) rennHerausforderung = -1;
                      Spiel.Hinweis("Herausforderung", "Start nicht gemeldet - dieses Rennen zählt nicht: " + e.Message); return 0; }); }
            });
        }

        /// <summary>Eine Runde hängt an einer Herausforderung - die neue Lage übernehmen.</summary>
        static async Task HerausforderungGemeldet(long id, RundeInfo r)
        {
            string titel, text;
            if (r.HerausforderungFehler != null)
            {
                titel = "Herausforderung zählt nicht";
                text = r.HerausforderungFehler;
            }
            else if (r.Herausforderung == null) return;
            else if (r.Herausforderung.Status == "entschieden")
            {
                // Marked as shown so that the result is not shown a second time elsewhere.
                Tausch.ErgebnisGezeigt[id] = true;
                var u = Tausch.HerausforderungErgebnis(r.Herausforderung);
                titel = u[0]; text = u[1];
            }
            else
            {
                titel = "Herausforderung steht";
                text = Zeit(r.ZeitMs) + " vorgelegt - jetzt ist " + (r.Herausforderung.An ?? "wer will") + " dran.";
            }
            MelonLogger.Msg($"Herausforderung #{id}: {titel} - {text}");
            await Mod.AufHaupt(() =>
            {
                Aktiv = null;
                HerausforderungGeistAufraeumen();
                Spiel.Hinweis(titel, text);
                return 0;
            });
        }

        /// <summary>
        /// Eine Runde aus der Bestenliste als Geist laden.
        /// </summary>
        public static void GeistWaehlen(BestenlistenEintrag e)
        {
            GeistEntfernen();
            GeistWahl = e.Id;
            GeistStand = $"{e.Spieler}, {e.Autoname}, {Zeit(e.ZeitMs)} - wird geladen";
            int p = Spiel.Profil();
            var token = p >= 0 ? Konfig.TokenFuer(p) : null;
            if (token == null) { GeistStand = "Kein Token für diesen Spielstand."; return; }
            long id = e.Id;
            _ = Task.Run(async () =>
            {
                try
                {
                    var g = await Api.Geist(token, id);
                    var bytes = Convert.FromBase64String(g.Spur ?? "");
                    // Leftover bytes past a full 32-byte frame are ignored.
                    int n = bytes.Length / 32;
                    var ms = new int[n];
                    var pos = new Vector3[n];
                    var dreh = new Quaternion[n];
                    using (var br = new BinaryReader(new MemoryStream(bytes)))
                        for (int i = 0; i < n; i++)
                        {
                            ms[i] = br.ReadInt32();
                            pos[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                            dreh[i] = new Quaternion(br.ReadSingle(), br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                        }
                    await Mod.AufHaupt(() =>
                    {
                        // If another ghost was chosen or the ghost was removed during loading, the
                        // loaded data is discarded.
                        if (GeistWahl != id) return 0;
                        geistInfo = g; gMs = ms; gPos = pos; gDreh = dreh; gIndex = 0;
                        geistGeht = true;
                        // Fliegender Start: das Auto fuhr mit mehr als 5 m/s über die Linie.
                        geistFliegend = g.Runden == 0 && n > 1 && ms[1] > ms[0]
                            && Vector3.Distance(pos[0], pos[1]) / ((ms[1] - ms[0]) / 1000f) > 5f;
                        geistAb = -1;
                        geistLetztAn = true;
                        GeistStand = $"{g.Spieler}, {g.Autoname}, {Zeit(g.ZeitMs)} - " +
                            (rtm != null ? "wird aufgebaut" : "wartet auf die Rennstrecke");
                        MelonLogger.Msg($"Geist geladen: {g.Spieler} {g.Modell} {Zeit(g.ZeitMs)}, {n} Bilder");
                        return 0;
                    });
                }
                catch (Exception ex) { GeistStand = "Geist nicht ladbar: " + ex.Message; MelonLogger.Warning(GeistStand); }
            });
        }

        /// <summary>
        /// Geistobjekt entfernen.
        /// </summary>
        public static void GeistEntfernen()
        {
            if (geistObjekt != null) UnityEngine.Object.Destroy(geistObjekt);
            if (geistLader != null) UnityEngine.Object.Destroy(geistLader);
            geistObjekt = null;
            geistLader = null;
            geistInfo = null;
            geistBauBis = -1;
            GeistWahl = -1;
            GeistStand = "";
        }

        static readonly HashSet<int> wurzelnVorher = new HashSet<int>();

        /// <summary>
        /// Der gemeldete Name einer Szene - für die befahrene der Streckenname.
        /// </summary>
        public static string GemerkterName(string szene) => szene == befahren ? befahrenName : szene;

        /// <summary>
        /// Der Streckenname, wie ihn die Karte des Spiels kennt.
        /// </summary>
        public static string StreckenName(string szene)
        {
            if (szene == Stammstrecke) return "Rennstrecke";
            try
            {
                var lader = UnityEngine.Object.FindObjectOfType(Il2CppType.Of<CustomTrackLoader>())
                    ?.TryCast<CustomTrackLoader>();
                var name = lader?.loadedTrack?.Name;
                if (!string.IsNullOrEmpty(name)) return name;
            }
            catch (Exception e) { MelonLogger.Warning($"Streckenname: {e.Message}"); }
            return szene;
        }

        /// <summary>
        /// Die Wurzeln der geladenen Szene.
        /// </summary>
        internal static List<GameObject> Wurzeln()
        {
            var liste = new List<GameObject>();
            foreach (var o in SceneManager.GetActiveScene().GetRootGameObjects())
                liste.Add(o);
            return liste;
        }

        /// <summary>
        /// Das Auto des Geistes über einen zweiten Lader aufbauen.
        /// </summary>
        static void GeistBauen()
        {
            // Only one build attempt; geistGeht stays false until a new ghost is chosen or the
            // scene changes.
            geistGeht = false;
            if (!string.IsNullOrEmpty(geistInfo.Strecke) && geistInfo.Strecke != befahren)
            {
                GeistStand = $"{geistInfo.Spieler}, {geistInfo.Autoname} - fährt auf einer anderen Strecke.";
                return;
            }
            // Fehlt dem Fahrer das Modell, gibt es keinen Geist.
            var verf = Spiel.VerfuegbareAutos();
            if (verf != null && !verf.Contains(geistInfo.Modell))
            {
                GeistStand = $"{geistInfo.Autoname}: dir fehlt das DLC - kein Geist.";
                return;
            }
            if (geistInfo.SaveVersion != null && geistInfo.SaveVersion != Spiel.SaveVersion)
            {
                GeistStand = "Der Geist stammt aus einer anderen Spielversion.";
                return;
            }
            var daten = Spiel.ErzeugenAuto(geistInfo.AutoDaten);
            var fahrer = FahrerLader();
            if (daten == null || fahrer == null)
            {
                GeistStand = "Auto nicht aufbaubar.";
                return;
            }
            // The roots present before loading are noted so the newly loaded car can be told apart
            // as the only new root.
            wurzelnVorher.Clear();
            foreach (var o in Wurzeln()) wurzelnVorher.Add(o.GetInstanceID());
            geistLader = UnityEngine.Object.Instantiate(fahrer.gameObject);
            geistLader.name = GeistLaderName;
            wurzelnVorher.Add(geistLader.GetInstanceID());
            var lader = geistLader.GetComponent<CarLoader>();
            // Der Lader hängt das Auto als neue Wurzel an die Szene; GeistTick sucht es dort.
            lader.StartCoroutine(lader.LoadCarFromFile(daten));
            // The build is given 15 seconds; GeistTick then stops looking.
            geistBauBis = Time.unscaledTime + 15f;
            MelonLogger.Msg($"Geist: baue {geistInfo.Modell} auf.");
        }

        /// <summary>
        /// Den Geist aufbauen und jedes Bild an seine Stelle der Spur setzen.
        /// </summary>
        static void GeistTick(bool an, long ms)
        {
            if (geistInfo == null) return;

            // Build only once the driver's car has stood for three seconds and no live car is
            // being built, so the two loaders do not get their new roots mixed up.
            if (geistObjekt == null && geistBauBis < 0 && geistGeht && !Live.Baut && AutoSteht) { GeistBauen(); return; }
            if (geistBauBis > 0)
            {
                GameObject gefunden = null;
                // Die erste neue Wurzel mit Kindern, die nicht das Auto des Fahrers ist.
                foreach (var o in Wurzeln())
                    if (!wurzelnVorher.Contains(o.GetInstanceID()) && o.transform.childCount > 0
                        && !IstEigenesAuto(o)) { gefunden = o; break; }
                if (gefunden == null)
                {
                    if (Time.unscaledTime > geistBauBis) { geistBauBis = -1; GeistStand = "nach 15 s nicht aufgebaut."; }
                    return;
                }
                geistBauBis = -1f;
                // Der Geist stößt nichts an und fährt nicht selbst.
                foreach (var c in gefunden.GetComponentsInChildren<Collider>(true))
                    UnityEngine.Object.Destroy(c);
                // Turning off every behaviour stops the car's own driving and physics scripts, so
                // only the track moves it.
                foreach (var b in gefunden.GetComponentsInChildren<Behaviour>(true))
                    b.enabled = false;
                foreach (var r in gefunden.GetComponentsInChildren<Rigidbody>(true))
                    r.isKinematic = true;
                geistObjekt = gefunden;
                gIndex = 0;
                GeistStand = $"{geistInfo.Spieler}, {geistInfo.Autoname}, {Zeit(geistInfo.ZeitMs)} - bereit";
                MelonLogger.Msg($"Geist bereit: {gefunden.name}");
                Spiel.Hinweis("Geist bereit", $"{geistInfo.Spieler} mit {geistInfo.Autoname} ({Zeit(geistInfo.ZeitMs)}) - er startet mit deiner Runde");
            }
            // Fliegender Start: der Geist fährt erst los, wenn der Fahrer die Linie überquert.
            if (geistInfo.Runden == 0 && geistFliegend)
            {
                // -1 = wait for the start, -2 = the clock is running but the driver has not yet
                // crossed the line, positive = clock reading at the line.
                if (!an) geistAb = -1;
                else if (!geistLetztAn) geistAb = -2;
                else if (ms < geistLetzteMs) geistAb = -1;
                if (geistAb == -2 && auto != null && gPos.Length > 1
                    && Vector3.Dot(auto.position - gPos[0], gPos[1] - gPos[0]) >= 0)
                {
                    // At least 1, so that a clock reading of 0 still counts as positive.
                    geistAb = Math.Max(1L, ms);
                    MelonLogger.Msg($"Geist: Startrunde - faehrt ab der Linie los ({ms} ms nach dem Start).");
                }
            }
            geistLetztAn = an; geistLetzteMs = ms;
            if (geistObjekt == null || gMs.Length < 2) return;
            bool stehend = geistAb == -2;
            // A lap ghost follows the lap clock; a race ghost follows the race total and stops at
            // its last frame after the finish.
            long sim = geistInfo.Runden == 0 ? (!an || stehend ? 0
                    : geistAb > 0 ? ms - geistAb : ms)
                : rennLaeuft ? rennSumme + (an ? ms : 0) : rennFertig ? long.MaxValue : 0L;
            if (sim == long.MaxValue) sim = gMs[gMs.Length - 1];
            // When time runs back, such as on a restart, the search starts again at frame 0;
            // otherwise it only moves forward.
            if (gIndex >= gMs.Length - 1 || gMs[gIndex] > sim) gIndex = 0;
            while (gIndex < gMs.Length - 2 && gMs[gIndex + 1] <= sim)
                gIndex++;
            // Example: frames at 1000 and 1050 ms and sim 1020 give t = 0.4; Max(1, …) guards
            // against equal times.
            float t = Mathf.Clamp01((float)(sim - gMs[gIndex]) / Math.Max(1, gMs[gIndex + 1] - gMs[gIndex]));
            var drehung = Quaternion.Slerp(gDreh[gIndex], gDreh[gIndex + 1], t);
            // The side direction is fixed at the start and kept while driving, so the offset does
            // not swing with the steering.
            if (!an || stehend || geistRichtung == Vector3.zero) geistRichtung = drehung * Vector3.right;
            geistObjekt.transform.position = Vector3.Lerp(gPos[gIndex], gPos[gIndex + 1], t)
                + geistRichtung * (stehend ? StartVersatz(false, 0) : StartVersatz(an, geistAb > 0 ? sim : ms));
            geistObjekt.transform.rotation = drehung;
        }

        /// <summary>
        /// Seitlicher Versatz des Geistes in Metern: am Start 4 m neben dem Fahrer,
        /// nach der ersten Sekunde bis zur dritten auf null zurückgehend.
        /// </summary>
        static float StartVersatz(bool an, long ms)
        {
            if (an)
            {
                // Bei laufender Uhr nur in der ersten Runde eines Rennens.
                if (!rennLaeuft || rennRunde != 0) return 0f;
            }
            float s = an ? ms / 1000f : 0f;
            // Example: at 2 s into the first lap, 4 × (1 − 0.5) = 2 m; from 3 s on it is 0.
            return 4f * (1f - Mathf.Clamp01((s - 1f) / 2f));
        }

        /// <summary>
        /// Eine Zeit in ms als m:ss.fff.
        /// </summary>
        public static string Zeit(long ms) => $"{ms / 60000}:{(ms % 60000) / 1000.0:00.000}";
    }
}
