/*
 * Runs a live race with several cars on the same track, on top of the single-player game. Each
 * Tick polls the server's room list, joins the player's own unfinished room on the current track,
 * and keeps the local start, finish and opponent state in step with it. While in a room, a
 * background Takt loop sends the own position every TaktMs and stores the reply as samples under
 * the sperre lock, and the round trips give an estimate of the server clock offset. On the main
 * thread, GegnerPflegen fetches each opponent's saved car and builds it, one at a time, with a
 * copy of the own loader. It then moves that car PufferMs behind server time, while StartPflegen
 * gives brief throttle at the shared start time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Log = MelonLoader.MelonLogger;

namespace CMS21_Multiplayer
{
    /// <summary>Live-Rennen mit mehr als einem Auto auf der Strecke.</summary>
    // Fremde Autos werden nicht geklont: Eine Kopie des eigenen Laders baut sie aus ihrem
    // Speicherstand. Die neue Wurzel in der Szene, die nicht unser Auto ist, wird ihr Auto.
    // Sie hat keine Kollision, kein Verhalten und keine Physik und wird nur noch bewegt.
    internal static partial class Live
    {
        // ================================================================== Ablauf

        private const int TaktMs = 100;

        /// <summary>So weit hinter der Serverzeit zeige ich die anderen.</summary>
        private const int PufferMs = 150;

        /// <summary>So weit rechne ich über die letzte empfangene Stelle hinaus weiter.</summary>
        private const int WeiterMs = 250;

        /// <summary>
        /// A local position older than this is not sent, so the server notices when the game
        /// stalls.
        /// </summary>
        private const int StillMs = 500;

        /// <summary>
        /// Upper bound on samples per opponent; Verarbeiten drops the oldest once the list grows
        /// past it.
        /// </summary>
        private const int ProbenMax = 40;

        /// <summary>
        /// Name prefix for a loader copy; Bauen appends the opponent's name.
        /// </summary>
        private const string LaderName = "CMS21_Multiplayer Live-Lader ";

        /// <summary>Welcher Gegner gerade ein Auto aufbaut.</summary>
        private static Gegner baut;
        /// <summary>
        /// Token of the current profile, set by ListePflegen; each background task copies it when
        /// it starts, so a later change does not affect a request already running.
        /// </summary>
        private static string token;
        /// <summary>
        /// True while a room-list request is running; its finally block clears it, whether the
        /// request succeeded or failed.
        /// </summary>
        private static bool sucht;
        /// <summary>
        /// Prevents a second Takt loop; Takt clears it in its finally once its room id no longer
        /// matches.
        /// </summary>
        private static bool taktLaeuft;
        /// <summary>
        /// Set once the own car has been stored for the current room; a failed upload and Verlassen
        /// clear it, so AutoMelden runs again.
        /// </summary>
        private static bool autoGemeldet;
        /// <summary>
        /// Unscaled time of the next room-list poll; 0 makes the next Tick poll at once.
        /// </summary>
        private static float naechsteSuche;
        /// <summary>
        /// Earliest unscaled time for the next AutoMelden attempt, 10 s after the last one.
        /// </summary>
        private static float naechsterAutoVersuch;
        // ================================================================== bestehende Rennen
        // Die Räume, die der Server für meinen Spielstand listet. Die Liste ist leer, wenn es keine gibt.
        public static volatile List<LiveRaumInfo> Raeume = new();
        /// <summary>
        /// Invitations that were already seen, so each room id is announced at most once until
        /// ProfilGewechselt clears the set.
        /// </summary>
        private static readonly HashSet<long> eingeladenGemeldet = new();
        // -2 = noch keine Liste; danach der Spielstand, für den sie gilt. Einladungen werden
        // nicht aus der ersten Liste eines Spielstands gemeldet.
        private static int listeProfil = -2;
        // Seitlicher Versatz der Gegner am Start, damit die Autos nicht ineinander stehen.
        private static readonly float[] Spuren = { 4f, -4f, 8f };

        /// <summary>
        /// Guards the gegner map, the samples and the own-position snapshot, which the Takt task
        /// and the main thread both touch.
        /// </summary>
        private static readonly object sperre = new();
        /// <summary>
        /// Opponents keyed by player name, as received in the position replies.
        /// </summary>
        private static readonly Dictionary<string, Gegner> gegner = new();
        /// <summary>
        /// Own position as x, y, z; Tick swaps in a fresh array each time, so the reference Takt
        /// copies under the lock is never modified afterwards.
        /// </summary>
        private static float[] meinP = new float[3];
        /// <summary>
        /// Own rotation as quaternion x, y, z, w, handled the same way as meinP.
        /// </summary>
        private static float[] meinR = new float[4];
        private static long meinT;
        /// <summary>
        /// Local ms of the last read of the own car; long.MinValue means never read, so Takt sends
        /// nothing until Tick has read the car once.
        /// </summary>
        private static long meinStempel = long.MinValue;
        /// <summary>
        /// At most 30 recent clock samples, each {round trip, server minus local midpoint}.
        /// </summary>
        private static readonly Queue<long[]> abgleich = new(); // {Laufzeit, Versatz}
        /// <summary>
        /// Monotonic local clock behind Jetzt; every local millisecond stamp in this class comes
        /// from it.
        /// </summary>
        private static readonly Stopwatch uhr = Stopwatch.StartNew();

        /// <summary>Bis dahin wird die Raumliste auch abseits der Strecke schnell abgefragt.</summary>
        public static float SchnellBis;
        /// <summary>
        /// Volatile, so the Takt loop sees a room change made on the main thread; -1 means no room,
        /// and any value up to 0 counts as none.
        /// </summary>
        private static volatile int raumIdRoh = -1;
        private static int meineRunde;
        /// <summary>
        /// Server time minus local time in ms, taken from the fastest clock sample; ServerJetzt
        /// adds it to Jetzt.
        /// </summary>
        private static long abstand;
        /// <summary>
        /// False until the first clock sample arrives; start and movement both wait for it, because
        /// abstand is meaningless before that.
        /// </summary>
        private static bool abstandBekannt;
        /// <summary>
        /// Server state of the room; the code compares it with "lobby", "start", "laeuft" and
        /// "fertig".
        /// </summary>
        private static string zustand = "";
        /// <summary>
        /// Set once the start countdown has been announced, so the notice shows only once per room.
        /// </summary>
        private static bool startGemeldet;
        private static bool gasGegeben;
        /// <summary>
        /// Set by ImZiel; it ends the starting offset of the opponents in Versatz.
        /// </summary>
        private static bool imZiel;
        /// <summary>
        /// Result list written by the ImZiel task or by Verarbeiten, and read by ErgebnisPflegen;
        /// null means no result yet.
        /// </summary>
        private static volatile List<LiveErgebnis> ergebnis;
        /// <summary>
        /// Status line listing the room and its drivers; empty outside a room.
        /// </summary>
        public static volatile string Stand = "";
        private static long Jetzt() => (long)uhr.Elapsed.TotalMilliseconds;

        /// <summary>
        /// The setter narrows the long to the int field.
        /// </summary>
        private static long RaumId { get => raumIdRoh; set => raumIdRoh = (int)value; }

        /// <summary>
        /// True while an opponent car is being built; GegnerPflegen starts no other build until
        /// then.
        /// </summary>
        public static bool Baut => baut != null;

        /// <summary>Spielstand gewechselt: Raum verlassen und die Raumliste neu holen.</summary>
        public static void ProfilGewechselt()
        {
            // Leaving first removes the opponents of the old profile's room before the list is
            // replaced.
            Verlassen("Spielstand gewechselt");
            Raeume = new();
            eingeladenGemeldet.Clear();
            // -2 matches no profile, so the next list counts as the first one and its existing
            // invitations are recorded without a notice.
            listeProfil = -2;
            // Zero makes the next ListePflegen poll at once instead of waiting up to 10 s.
            naechsteSuche = 0;
        }

        /// <summary>Neue Szene: die alte Strecke ist weg.</summary>
        public static void SzeneGeladen() => Verlassen("Szene gewechselt");

        /// <summary>Raum lokal aufgeben: Zustand zurücksetzen und die fremden Autos entfernen.</summary>
        private static void Verlassen(string grund)
        {
            if (RaumId > 0) Log.Msg($"Live: Raum {RaumId} verlassen ({grund}).");
            RaumId = -1;
            // Every room flag returns to its initial value; startMs, gasBis and fertigSeit at -1
            // switch off StartPflegen, GasSetzen and the result timer.
            autoGemeldet = false;
            zustand = "";
            startMs = -1;
            startGemeldet = false;
            gasGegeben = false;
            ichBereit = false;
            bereitAendern = false;
            imZiel = false;
            ergebnis = null;
            fertigSeit = -1;
            rennRaum = -1;
            gasBis = -1;
            eingabe = null;
            // Removes the ready or start message only if the status line still shows it.
            FensterMeldungWeg();
            lock (sperre)
            {
                // Objects are destroyed before the map is cleared, because only the map holds
                // references to them.
                foreach (var g in gegner.Values) Entfernen(g);
                gegner.Clear();
            }
            Stand = "";
        }

        /// <summary>
        /// Destroys the opponent's car and its loader copy, and clears the build deadline; the
        /// Gegner entry itself stays in the map, and releasing baut lets another build start.
        /// </summary>
        private static void Entfernen(Gegner g)
        {
            if (g.Objekt != null) UnityEngine.Object.Destroy(g.Objekt);
            if (g.Lader != null) UnityEngine.Object.Destroy(g.Lader);
            g.Objekt = null;
            g.Lader = null;
            g.BauBis = -1;
            if (baut == g) baut = null;
        }
        /// <summary>
        /// Each step runs in this order: room list, leave when off the track, read the own car,
        /// leave when there is no room, report the car, start the loop, then opponents, start and
        /// result.
        /// </summary>
        public static void Tick()
        {
            ListePflegen(); // Raumliste und Einladungen, auch ohne eigenen Raum

            if (!Rennstrecke.AufStrecke)
            {
                // Leaving on every Tick off the track also removes opponents that remain after the
                // room id is gone.
                if (RaumId > 0 || gegner.Count > 0) Verlassen("nicht auf der Strecke");
                return;
            }

            // Meine Stelle genauso wie jeder andere lesen.
            var a = Rennstrecke.Auto;
            if (a != null)
            {
                var p = a.position;
                var r = a.rotation;
                lock (sperre)
                {
                    // New arrays instead of writing into the old ones, so Takt's copy from before
                    // stays unchanged.
                    meinP = new[] { p.x, p.y, p.z };
                    meinR = new[] { r.x, r.y, r.z, r.w };
                    meinT = Rennstrecke.LiveZeit;
                    meineRunde = Rennstrecke.LiveRunde;
                    // Fresh stamp; Takt only sends while it is under StillMs old.
                    meinStempel = Jetzt();
                }
            }

            if (RaumId <= 0)
            {
                // The room vanished, for example through the 20 s result timer, so any remaining
                // opponents are removed.
                if (gegner.Count > 0) Verlassen("Raum weg");
                return;
            }

            // The car is reported only while it stands still, at most once every 10 s, until an
            // upload succeeds.
            if (!autoGemeldet && Rennstrecke.AutoSteht && Time.unscaledTime >= naechsterAutoVersuch)
                AutoMelden();

            if (!taktLaeuft)
            {
                taktLaeuft = true;
                // Room id and token are captured so the loop serves exactly this room and ends
                // when RaumId changes.
                var rid = RaumId;
                var t = token;
                _ = Task.Run(() => Takt(rid, t));
            }

            // GegnerPflegen, StartPflegen and ErgebnisPflegen only run while in a room on the
            // track.
            GegnerPflegen();
            StartPflegen();
            ErgebnisPflegen();
        }
        // ================================================================== Raumlisten-Suche (F8: Rennen -> Live)
        // Es läuft immer nur eine Abfrage (sucht).
        private static void ListePflegen()
        {
            // Only one request runs at a time, and none before naechsteSuche.
            if (sucht || Time.unscaledTime < naechsteSuche) return;
            var profil = Spiel.Profil();
            // No profile, or a sandbox, gives no token, so there is nothing to list.
            var neuerToken = profil >= 0 && !Spiel.IstSandbox() ? Konfig.TokenFuer(profil) : null;
            // Without a token the list is emptied and the next check comes 10 s later.
            if (neuerToken == null) { Raeume = new(); naechsteSuche = Time.unscaledTime + 10; return; }
            // Auf der Strecke aktiv suchen, daheim nur im Pausentakt.
            var aktiv = Rennstrecke.AufStrecke || Time.unscaledTime < SchnellBis;
            // Example: on the track, or before SchnellBis, the next poll is 2 s later; otherwise
            // it is 10 s later.
            naechsteSuche = Time.unscaledTime + (aktiv ? 2 : 10);
            // The first list after a profile change is marked so that its invitations are not
            // announced.
            var ersteListe = listeProfil != profil;
            listeProfil = profil;
            token = neuerToken;
            sucht = true;
            _ = Task.Run(async () =>
            {
                try
                {
                    var liste = await Api.LiveRaeume(neuerToken);
                    // Am Hauptstrang anwenden und melden: Spiel.Hinweis braucht die UI.
                    await Mod.AufHaupt(() => { ListeVerarbeiten(liste, ersteListe); return 0; });
                }
                catch (Exception ex) { Log.Warning($"Live: Liste - {ex.Message}"); }
                finally { sucht = false; }
            });
        }

        private static void ListeVerarbeiten(LiveListe liste, bool ersteListe)
        {
            Raeume = liste.Raeume;
            var ich = Tausch.Spielername;
            // Einladungen in offene Räume, in denen ich noch nicht bin, einmal melden.
            foreach (var r in liste.Raeume)
            {
                // Add runs before the ersteListe check, so rooms from the first list are recorded
                // silently and never announced later; a room with Runden 1 reads "1 Runde", and 3
                // reads "3 Runden".
                if (r.Zustand == "lobby" && !r.IchDrin && eingeladenGemeldet.Add(r.Id) && !ersteListe)
                    Spiel.Hinweis("Live-Rennen", $"{r.Anleger} lädt {(r.Eingeladen == null ? "alle" : "dich")} ein: " +
                        $"{r.Runden} Runde{(r.Runden > 1 ? "n" : "")} auf {r.Streckenname ?? r.Strecke} - F8 -> Rennen -> Live");
            }
            // Bin ich noch in keinem Raum: auf meiner Strecke hineingehen (nur, wenn ich nicht raus bin).
            if (RaumId <= 0 && Rennstrecke.AufStrecke)
            {
                var eigener = liste.Raeume.FirstOrDefault(r => r.IchDrin
                    && r.Zustand != "fertig" && r.Strecke == Rennstrecke.Befahren
                    && r.Fahrer.FirstOrDefault(f => f.Name == ich)?.Raus is not { Length: > 0 });
                if (eigener != null)
                {
                    // Round count, track and start time are taken from the room, so RennenStartet
                    // and StartPflegen can use them.
                    RaumId = eigener.Id;
                    zustand = eigener.Zustand;
                    Runden = eigener.Runden;
                    raumStrecke = eigener.Strecke;
                    startMs = eigener.StartMs ?? -1;
                    Stand = $"Live-Rennen {eigener.Id}: {string.Join(", ", eigener.Fahrer.Select(f => f.Name))}";
                    Log.Msg($"Live: Raum {eigener.Id} gefunden ({eigener.Zustand}, {eigener.Fahrer.Count} Fahrer) - Takt startet.");
                    // Drivers other than me; with none, the notice says it is waiting for the
                    // others.
                    var mit = eigener.Fahrer.Where(f => f.Name != ich).Select(f => f.Name).ToList();
                    Spiel.Hinweis("Live-Rennen", mit.Count > 0
                        ? "Verbunden mit " + string.Join(", ", mit)
                        : "Verbunden - warte auf die anderen.");
                }
            }

            // Looked up again on every list, so state and start time follow the server even
            // without Takt replies.
            var meinRaum = RaumId > 0 ? liste.Raeume.FirstOrDefault(r => r.Id == RaumId) : null;
            if (meinRaum != null)
            {
                zustand = meinRaum.Zustand;
                // A missing StartMs leaves the previous value in place.
                if (meinRaum.StartMs is { } s) startMs = s;
                ichBereit = meinRaum.Fahrer.FirstOrDefault(f => f.Name == ich)?.Bereit ?? false;
                // Bereit, aber nicht mehr an der Startlinie: Bereit zurücknehmen.
                // Aber nicht, wenn ich gerade selbst gedrückt habe (bereitAendern hält).
                if (meinRaum.Zustand == "lobby" && ichBereit && !Rennstrecke.WartetAmStart && !bereitAendern)
                {
                    Spiel.Hinweis("Live-Rennen", "Nicht mehr bereit - du bist losgefahren. Im Spiel neu starten, dann wieder Bereit.");
                    // Bereit(false) sets bereitAendern, so the next list does not trigger this
                    // notice again while the request is running.
                    Bereit(meinRaum.Id, false);
                }
            }
        }

        // ================================================================== Aktionen
        // Raum anlegen / beitreten / verlassen / bereit / starten. Nach jeder Aktion die Liste neu holen.
        public static bool AktionLaeuft => aktionUnterwegs || Time.unscaledTime < aktionPauseBis;
        /// <summary>
        /// Volatile, because the request task clears it while the main thread reads it.
        /// </summary>
        private static volatile bool aktionUnterwegs;
        /// <summary>
        /// Unscaled time until which new actions are refused; it is set 2 s ahead.
        /// </summary>
        private static float aktionPauseBis;

        /// <summary>
        /// In an unfinished room according to the last list, whether or not that room was joined
        /// locally.
        /// </summary>
        public static bool SchonDrin => Raeume.Any(r => r.IchDrin && r.Zustand != "fertig");

        /// <summary>
        /// Runs one room action: it needs a profile token, blocks further actions for at least 2 s,
        /// calls the server in the background, and applies danach on the main thread.
        /// </summary>
        private static void Aktion(string was, Func<string, Task<LiveRaumInfo>> aufruf, Action<LiveRaumInfo> danach = null)
        {
            // A second action during a running one or during the pause is dropped without a
            // message.
            if (AktionLaeuft) return;
            var profil = Spiel.Profil();
            var t = profil >= 0 && !Spiel.IstSandbox() ? Konfig.TokenFuer(profil) : null;
            if (t == null) { Tausch.Meldung = "Kein Token für diesen Spielstand."; return; }
            aktionUnterwegs = true;
            aktionPauseBis = Time.unscaledTime + 2.0f;
            _ = Task.Run(async () =>
            {
                try
                {
                    var raum = await aufruf(t);
                    Log.Msg($"Live: {was} ok.");
                    // danach runs first, then naechsteSuche = 0 makes the next Tick fetch the list
                    // the action has changed.
                    await Mod.AufHaupt(() => { danach?.Invoke(raum); naechsteSuche = 0; return 0; });
                }
                catch (Exception ex) {
                    Log.Warning($"Live: {was} - {ex.Message}");
                    Tausch.Meldung = $"{was}: {ex.Message}";
                    // On failure, bereitAendern is cleared so the ready display follows the server
                    // again.
                    await Mod.AufHaupt(() => { bereitAendern = false; naechsteSuche = 0; return 0; }); // Bereit-Anzeige wieder an den Server halten
                }
                finally { aktionUnterwegs = false; }
            });
        }

        /// <summary>
        /// An empty name sends no invite list; ListeVerarbeiten announces such rooms as open to
        /// everyone.
        /// </summary>
        public static void Anlegen(string an, int plaetze, string strecke, string streckenname, int runden) => Aktion(
            "Live-Rennen anlegen",
            t => Api.LiveAnlegen(t, strecke, streckenname, runden, plaetze, string.IsNullOrEmpty(an) ? null : new List<string>{an}),
            r =>
            {
                if (RaumId > 0 && RaumId != r.Id) Verlassen("neues Rennen angelegt");
                var ort = Rennstrecke.AufStrecke && Rennstrecke.Befahren == strecke ? "" : " Fahr auf die Strecke und melde dich dort bereit.";
                Tausch.Meldung = $"Live-Rennen angelegt: {runden} Runde{(runden > 1 ? "n" : "")} auf {streckenname}, {plaetze} Plätze.{ort}";
            });

        public static void Beitreten(long id) => Aktion("Beitreten", t => Api.LiveAktion(t, id, "beitreten"),
            r =>
            {
                // Only a different room is left; joining the current room again keeps its state.
                if (RaumId > 0 && RaumId != id) Verlassen("anderem Rennen beigetreten");
                Tausch.Meldung = Rennstrecke.AufStrecke && Rennstrecke.Befahren == r.Strecke
                    ? "Beigetreten - melde dich bereit, solange du an der Startlinie stehst."
                    : $"Beigetreten - fahr auf {r.Streckenname ?? r.Strecke} und melde dich dort bereit.";
            });

        /// <summary>
        /// The local room is only reset when it is the room that was left.
        /// </summary>
        public static void RaumVerlassen(long id) => Aktion("Verlassen", t => Api.LiveAktion(t, id, "verlassen"),
            _ => { if (RaumId == id) Verlassen("selbst verlassen"); Tausch.Meldung = "Live-Rennen verlassen."; });

        /// <summary>
        /// Sets my ready flag; the guard is repeated so that bereitAendern is not set for an action
        /// that Aktion would drop.
        /// </summary>
        public static void Bereit(long id, bool ja)
        {
            if (AktionLaeuft) return;
            // Set before the request, so that ListeVerarbeiten does not take back my ready flag
            // while the request is running.
            bereitAendern = true;
            Aktion(ja ? "Bereit" : "Nicht bereit", t => Api.LiveBereit(t, id, ja),
                r => { bereitAendern = false; ichBereit = ja;
                    // The reply state "start" means everyone is ready now; otherwise only my own
                    // ready state is confirmed.
                    if (r.Zustand == "start") FensterMeldung("Alle bereit - gleich geht es los. Kein Gas geben, der Mod startet für alle.");
                    else if (ja) FensterMeldung("Bereit. Bleib an der Startlinie - der Mod gibt zur Startzeit für dich Gas.");
                });
        }

        /// <summary>Startet den Raum sofort.</summary>
        public static void Starten(long id) => Aktion("Starten", t => Api.LiveAktion(t, id, "starten"),
            _ => FensterMeldung("Gestartet - gleich geht es los. Kein Gas geben, der Mod startet für alle."));

        // ================================================================== Meldung im Live-Fenster
        // Sie verschwindet wieder, sobald der Start naht oder der Raum verlassen wird.
        private static string liveMeldung;
        /// <summary>
        /// Kept so that FensterMeldungWeg can tell whether the status line still shows this text.
        /// </summary>
        private static void FensterMeldung(string text)
        {
            liveMeldung = Tausch.Meldung = text;
        }
        private static void FensterMeldungWeg()
        {
            // A newer message in Tausch.Meldung is left alone; only the reference is dropped.
            if (liveMeldung != null && Tausch.Meldung == liveMeldung) Tausch.Meldung = "";
            liveMeldung = null;
        }

        /// <summary>Was noch fehlt, um Bereit zu drücken (null, wenn startklar): richtige Strecke, an der Linie.</summary>
        public static string BereitGrund(LiveRaumInfo r)
        {
            // The track is checked before the start line, so the first missing step is named; null
            // means Bereit can be pressed.
            if (!Rennstrecke.AufStrecke || Rennstrecke.Befahren != r.Strecke)
                return $"auf {r.Streckenname ?? r.Strecke} fahren";
            if (!Rennstrecke.WartetAmStart) return "an die Startlinie (im Spiel neu starten)";
            return null;
        }

        // ================================================================== Gas zur gemeinsamen Startzeit
        private static long startMs = -1;
        /// <summary>
        /// Unscaled time until which GasSetzen holds throttle at 1; -1 means inactive.
        /// </summary>
        private static float gasBis = -1;
        /// <summary>
        /// Input of the own car found at start time; GasSetzen writes to it.
        /// </summary>
        private static CarInputManager eingabe;
        private static long rennRaum = -1; // Raum, dessen Rennen gerade gestartet ist

        /// <summary>
        /// Unscaled time at which the result was shown; -1 while none is shown.
        /// </summary>
        private static float fertigSeit = -1;
        /// <summary>
        /// Track of the joined room; RennenStartet compares it with the track of the race that
        /// begins.
        /// </summary>
        private static string raumStrecke = "";
        private static bool ichBereit;
        private static bool bereitAendern; // warte auf die Bereit-Antwort - glättet das Flackern

        // ================================================================== Rundenzahl aus dem eigenen Raum
        public static int Runden { get; private set; } = 3;

        /// <summary>Meldet das Spiel einen Rennbeginn, zählt er nur, wenn mein Raum auf dieser
        /// Strecke gestartet ist oder läuft.</summary>
        public static long RennenStartet(string strecke)
        {
            if (RaumId <= 0 || raumStrecke != strecke || (zustand != "start" && zustand != "laeuft")) return -1;
            // Marking the room stops StartPflegen from giving gas for a race that has already
            // begun.
            rennRaum = RaumId;
            Log.Msg($"Live: Rennen fuer Raum {RaumId} gestartet ({Runden} Runden).");
            return RaumId;
        }

        /// <summary>Zur gemeinsamen Startzeit kurz Gas auf das eigene Auto - nur, wenn es an der Startlinie wartet.</summary>
        private static void StartPflegen()
        {
            // Needs a start time, no gas yet, and a known clock offset, because rest is measured
            // in server time.
            if (startMs <= 0 || gasGegeben || !abstandBekannt) return;
            // Das Rennen ist schon gemeldet: kein Gas mehr vom Mod.
            if (rennRaum == RaumId) { gasGegeben = true; return; }
            // Example: startMs 50000 and ServerJetzt 47600 give rest 2400, announced as "Start in
            // 2 s"; a value of 1000 or less gets the short notice.
            var rest = startMs - ServerJetzt();
            if (!startGemeldet)
            {
                startGemeldet = true;
                FensterMeldungWeg();
                Log.Msg($"Live: Start in {rest} ms (Serverzeit {startMs}).");
                Spiel.Hinweis("Live-Rennen", rest > 1000 ? $"Start in {rest / 1000} s - kein Gas geben, der Mod startet für alle gleichzeitig." : "Start - kein Gas geben, der Mod startet.");
            }
            // The wait goes on until server time reaches startMs; after that this runs once,
            // because gasGegeben is set.
            if (rest > 0) return;
            gasGegeben = true;
            FensterMeldungWeg();
            // A car that has left the start line gets no gas, so it cannot start from the wrong
            // place.
            if (!Rennstrecke.WartetAmStart)
            {
                Log.Msg("Live: Startzeit, aber das Spiel wartet nicht an der Ampel - kein Gas.");
                Spiel.Hinweis("Live-Rennen", "Du standst nicht an der Startlinie - dieses Rennen läuft ohne dich.");
                return;
            }
            // Kept in a field so that GasSetzen can release the throttle later.
            eingabe = EigeneEingabe();
            if (eingabe == null)
            {
                Log.Warning("Live: CarInputManager nicht gefunden - bitte selbst Gas geben.");
                Spiel.Hinweis("Live-Rennen", "LOS - gib selbst Gas! (Der Mod fand die Eingabe des Autos nicht.)");
                return;
            }
            rennRaum = RaumId;
            // Throttle is held for 0.3 s of unscaled time, and the log records how late the start
            // was.
            gasBis = Time.unscaledTime + 0.3f;
            Log.Msg($"Live: Gas fuer 0,3 s ({-rest} ms nach der Startzeit).");
            GasSetzen();
        }

        /// <summary>
        /// Searches for the input on the car's children first, then its parents, then everything
        /// under its root; null without a car.
        /// </summary>
        private static CarInputManager EigeneEingabe()
        {
            var auto = Rennstrecke.Auto;
            if (auto == null) return null;
            return auto.GetComponentInChildren<CarInputManager>()
                ?? auto.GetComponentInParent<CarInputManager>()
                ?? auto.root.GetComponentInChildren<CarInputManager>();
        }

        /// <summary>Hält das Gas bis <c>gasBis</c> auf 1 und nimmt es danach zurück.</summary>
        public static void GasSetzen()
        {
            // Does nothing unless StartPflegen armed gasBis and found an input.
            if (gasBis < 0 || eingabe == null) return;
            var an = Time.unscaledTime < gasBis;
            eingabe.throttle = an ? 1f : 0f;
            // After the 0.3 s the throttle goes to 0 and gasBis is disarmed, so this writes
            // nothing further.
            if (!an) { gasBis = -1; Log.Msg("Live: Gas wieder 0."); }
        }

        // ================================================================== Ziel und Ergebnis
        /// <summary>Meine Zielzeit melden; ohne Zeit zählt das Rennen nicht und ich verlasse den Raum.</summary>
        public static void ImZiel(long raum, long zeitMs)
        {
            // Without a token, nothing is reported and imZiel stays unset.
            var t = token;
            if (t == null) return;
            imZiel = true;
            if (zeitMs > 0) Spiel.Hinweis("Live-Rennen", $"Im Ziel: {Rennstrecke.Zeit(zeitMs)} - warte auf die anderen.");
            else Spiel.Hinweis("Live-Rennen", "Dein Rennen zählt nicht - die anderen fahren weiter.");
            _ = Task.Run(async () =>
            {
                try
                {
                    // A positive time is reported as the finish; zero or less leaves the room
                    // instead, and the race does not count.
                    var raumInfo = zeitMs > 0
                        ? await Api.LiveZiel(t, raum, zeitMs)
                        : await Api.LiveAktion(t, raum, "verlassen");
                    Log.Msg($"Live: Ziel gemeldet ({(zeitMs > 0 ? Rennstrecke.Zeit(zeitMs) : "nicht gewertet")}), Raum {raumInfo.Zustand}.");
                    // A result in the reply is stored for ErgebnisPflegen, which shows it on the
                    // main thread.
                    if (raumInfo.Ergebnis != null) ergebnis = raumInfo.Ergebnis;
                }
                catch (Exception ex) { Log.Warning($"Live: Ziel melden - {ex.Message}"); }
            });
        }

        /// <summary>
        /// Shows the result once and ends the room 20 s later.
        /// </summary>
        private static void ErgebnisPflegen()
        {
            var liste = ergebnis;
            if (liste != null && fertigSeit < 0)
            {
                fertigSeit = Time.unscaledTime;
                var ich = Tausch.Spielername;
                var zeilen = liste.Select(x => x.Platz == null
                    ? $"{(x.Name == ich ? "Du" : x.Name)}: nicht gewertet ({(x.Raus == "haengt" ? "hing" : "ausgestiegen")})"
                    : $"{x.Platz}. {(x.Name == ich ? "Du" : x.Name)} {Rennstrecke.Zeit(x.ZeitMs ?? 0)}");
                // Only place 1 for my name counts as a win; a missing entry counts as no win.
                var gewonnen = liste.FirstOrDefault(x => x.Name == ich)?.Platz == 1;
                var titel = gewonnen ? "Live-Rennen gewonnen!" : "Live-Rennen: Ergebnis";
                Log.Msg("Live: Ergebnis - " + string.Join(" | ", zeilen));
                Spiel.Hinweis(titel, string.Join("   ", zeilen));
            }
            // Das Ergebnis bleibt 20 s stehen, dann ist der Raum vorbei.
            if (fertigSeit > 0 && Time.unscaledTime - fertigSeit > 20) Verlassen("Rennen vorbei");
        }

        // ================================================================== eigenes Auto hinterlegen
        private static void AutoMelden()
        {
            // The next attempt is scheduled first, so a failed lookup is retried only after 10 s.
            naechsterAutoVersuch = Time.unscaledTime + 10;
            var lader = Rennstrecke.FahrerLader();
            var modell = lader?.carToLoad;
            // Car data come from the model of the driver loader and its license plate data; with
            // either missing, nothing is sent.
            var daten = modell == null ? null : Spiel.RennautoDaten(modell, Spiel.Werkskennzeichen(lader.LicensePlatesData));
            if (daten == null)
            {
                Log.Warning("Live: eigenes Auto nicht gefunden - die anderen sehen mich nicht.");
                return;
            }
            // Set before the upload so that the next Ticks do not send again; the catch clears it
            // for a retry.
            autoGemeldet = true;
            var rid = RaumId;
            var t = token;
            var sv = Spiel.SaveVersion;
            var name = Spiel.SpielAutoname(modell);
            _ = Task.Run(async () =>
            {
                try
                {
                    await Api.LiveAutoSetzen(t, rid, modell, name, daten, sv);
                    Log.Msg($"Live: Auto {modell} hinterlegt ({daten.Length} Zeichen).");
                }
                catch (Exception ex)
                {
                    autoGemeldet = false;
                    Log.Warning($"Live: Auto hinterlegen - {ex.Message}");
                }
            });
        }

        // ================================================================== Uhr und Stellen der anderen
        // Alle TaktMs meine Stelle senden und die der anderen holen, solange ich in diesem Raum bin.
        private static async Task Takt(long rid, string t)
        {
            // The loop ends as soon as RaumId differs from rid, and taktLaeuft is cleared even
            // when an exception escapes.
            try
            {
                while (RaumId == rid)
                {
                    float[] p, r;
                    long zeit, stempel;
                    int runde;
                    // Copies the whole snapshot under the lock, so position, time and lap belong
                    // to the same read.
                    lock (sperre) { p = meinP; r = meinR; zeit = meinT; runde = meineRunde; stempel = meinStempel; }
                    // Steht meine Stelle still (das Spiel hängt), geht nichts raus: der Server soll es merken.
                    if (stempel > Jetzt() - StillMs)
                    {
                        try
                        {
                            // Stamps before and after the request feed the clock sample in
                            // Uhrabgleich.
                            var vor = Jetzt();
                            var antwort = await Api.LivePos(t, rid, p, r, zeit, runde);
                            var nach = Jetzt();
                            // A reply that arrives after leaving is discarded, so it cannot
                            // recreate opponents.
                            if (RaumId != rid) break;
                            Uhrabgleich(vor, nach, antwort.ServerzeitMs);
                            Verarbeiten(antwort);
                        }
                        catch (Exception ex) { Log.Warning($"Live: Stelle - {ex.Message}"); await Task.Delay(1000); }
                    }
                    // With an error, the next send comes about 1.1 s later instead of 100 ms.
                    await Task.Delay(TaktMs);
                }
            }
            finally { taktLaeuft = false; }
        }

        /// <summary>
        /// Keeps the last 30 clock samples and uses the offset of the fastest one; a short round
        /// trip limits how far the server stamp can be from the midpoint.
        /// </summary>
        private static void Uhrabgleich(long vor, long nach, long server)
        {
            lock (abgleich)
            {
                // Example: vor 1000, nach 1080 and server 50040 give a round trip of 80 and an
                // offset of 50040 - 1040 = 49000.
                abgleich.Enqueue(new[] { nach - vor, server - (vor + nach) / 2 });
                while (abgleich.Count > 30) abgleich.Dequeue();
                // Die Messung mit der kürzesten Laufzeit gibt den genauesten Versatz.
                abstand = abgleich.OrderBy(x => x[0]).First()[1];
                abstandBekannt = true;
            }
        }

        private static long ServerJetzt()
        {
            // Server time estimated as local Jetzt plus the current offset.
            lock (abgleich) return Jetzt() + abstand;
        }

        /// <summary>
        /// Applies one position reply under the lock: room state, start time, first result, and a
        /// new sample per opponent; opponents missing from the reply are flagged Weg.
        /// </summary>
        private static void Verarbeiten(LivePosAntwort antwort)
        {
            lock (sperre)
            {
                zustand = antwort.Zustand;
                if (antwort.StartMs is { } s) startMs = s;
                // Only the first result is kept; a later reply does not replace it.
                if (antwort.Zustand == "fertig" && antwort.Ergebnis != null && ergebnis == null) ergebnis = antwort.Ergebnis;
                var gesehen = new HashSet<string>();
                foreach (var f in antwort.Andere)
                {
                    // An entry with missing or wrongly sized arrays is skipped and is not counted
                    // as seen, so that opponent is flagged Weg.
                    if (f.P == null || f.R == null || f.P.Length != 3 || f.R.Length != 4) continue;
                    gesehen.Add(f.Name);
                    // An unknown name gets a new entry; its car is fetched later by GegnerPflegen.
                    if (!gegner.TryGetValue(f.Name, out var g)) gegner[f.Name] = g = new Gegner { Name = f.Name };
                    g.AutoNr = f.AutoNr;
                    g.Haengt = f.Haengt;
                    g.Raus = f.Raus ?? "";
                    // Seen again, so any earlier Weg flag from a skipped reply is taken back.
                    g.Weg = false;
                    // Im Rennen zählt die gefahrene Zeit ab Startzeit + 3 s, sonst das Alter der Stelle.
                    var ms = (antwort.Zustand == "laeuft" || antwort.Zustand == "fertig") && f.T > 0 && startMs > 0
                        ? startMs + 3000 + f.T
                        : antwort.ServerzeitMs - f.AlterMs;
                    // Example: in a running race with startMs 100000 and T 12000, the sample time
                    // is 115000; only times newer than the last sample are added, so the list
                    // stays sorted.
                    if (g.Proben.Count == 0 || ms > g.Proben[g.Proben.Count - 1].Ms)
                    {
                        g.Proben.Add(new Probe { Ms = ms, P = f.P, R = f.R });
                        // Past ProbenMax the oldest sample is dropped.
                        if (g.Proben.Count > ProbenMax) g.Proben.RemoveAt(0);
                    }
                }
                // Every opponent missing from this reply is flagged Weg, and GegnerPflegen removes
                // it.
                foreach (var g in gegner.Values)
                    if (!gesehen.Contains(g.Name)) g.Weg = true;
            }
        }

        /// <summary>
        /// Per opponent: remove it if it is gone, fetch a newer car, finish a pending build or
        /// start one, otherwise move it and report whether it hangs or is out.
        /// </summary>
        private static void GegnerPflegen()
        {
            List<Gegner> alle;
            // Works on a copy, so that removing entries inside the loop does not change the
            // collection being iterated.
            lock (sperre) alle = gegner.Values.ToList();
            // Opponents are shown PufferMs behind server time, so that there is usually a newer
            // sample to blend towards.
            var zeigen = ServerJetzt() - PufferMs;
            foreach (var g in alle)
            {
                if (g.Weg)
                {
                    Log.Msg($"Live: {g.Name} ist nicht mehr im Rennen.");
                    Entfernen(g);
                    lock (sperre) gegner.Remove(g.Name);
                    continue;
                }
                // A car number above the one last built means the opponent stored a new car; only
                // one fetch runs per opponent.
                if (g.AutoNr > g.GebautNr && g.Auto == null && !g.Holt && g.AutoNr > 0) Holen(g);
                // A pending build is only checked; a new build waits until no build is running,
                // the game builds no ghost, and my car stands still.
                if (g.BauBis > 0) Aufgebaut(g);
                else if (g.Auto != null && !Baut && !Rennstrecke.GeistBaut && Rennstrecke.AutoSteht) Bauen(g);
                else
                {
                    // Movement needs the built car and a known clock offset.
                    if (g.Objekt != null && abstandBekannt) Bewegen(g, zeigen);
                    // Hanging is reported only after 2 s without a break, and only while the race
                    // runs; once it recovers, the report can come again.
                    if (!g.Haengt) { g.HaengtSeit = -1; g.HaengtGemeldet = false; }
                    else if (g.HaengtSeit < 0) g.HaengtSeit = Time.unscaledTime;
                    if (zustand == "laeuft" && g.Haengt && !g.HaengtGemeldet && Time.unscaledTime - g.HaengtSeit >= 2)
                    {
                        g.HaengtGemeldet = true;
                        Spiel.Hinweis("Live-Rennen", $"{g.Name} haengt.");
                    }
                    // Each opponent's exit is announced once, with "haengt" named as too long
                    // without a connection.
                    if (g.Raus.Length > 0 && !g.RausGemeldet)
                    {
                        g.RausGemeldet = true;
                        Spiel.Hinweis("Live-Rennen", $"{g.Name} ist raus ({(g.Raus == "haengt" ? "zu lange ohne Verbindung" : "ausgestiegen")}).");
                    }
                }
            }
        }

        // ================================================================== fremde Autos aufbauen
        private static void Holen(Gegner g)
        {
            // Holt blocks further fetches until this one ends; after a failure it is cleared 5 s
            // later, which spaces out retries.
            g.Holt = true;
            var rid = RaumId;
            var t = token;
            var name = g.Name;
            _ = Task.Run(async () =>
            {
                try
                {
                    var auto = await Api.LiveAuto(t, rid, name);
                    // The car is stored on the main thread, where Bauen reads it.
                    await Mod.AufHaupt(() => { g.Auto = auto; g.Holt = false; return 0; });
                }
                catch (Exception ex)
                {
                    Log.Warning($"Live: Auto von {name} - {ex.Message}");
                    await Task.Delay(5000);
                    g.Holt = false;
                }
            });
        }

        /// <summary>
        /// Starts building the fetched car: its number counts as built even if the car cannot be
        /// shown, so a skipped car is not fetched again until the number changes.
        /// </summary>
        private static void Bauen(Gegner g)
        {
            var auto = g.Auto;
            g.Auto = null;
            g.GebautNr = auto.AutoNr;
            // An older car of this opponent is removed before the new one is built.
            Entfernen(g);
            var verfuegbar = Spiel.VerfuegbareAutos();
            // A null list of available cars skips the DLC check.
            if (verfuegbar != null && !verfuegbar.Contains(auto.Modell))
            {
                Spiel.Hinweis("Live-Rennen", $"{g.Name} fährt {auto.Autoname} - dir fehlt das DLC, du siehst ihn nicht.");
                return;
            }
            // A car without a save version passes; a different version is not built.
            if (auto.SaveVersion is { } sv && sv != Spiel.SaveVersion)
            {
                Spiel.Hinweis("Live-Rennen", $"{g.Name}: andere Spielversion - du siehst ihn nicht.");
                return;
            }
            var daten = Spiel.ErzeugenAuto(auto.AutoDaten);
            var lader = Rennstrecke.FahrerLader();
            if (daten is null || lader == null)
            {
                Log.Warning($"Live: Auto von {g.Name} nicht aufbaubar.");
                return;
            }
            // Wurzeln vor dem Bau merken: die neue ist dann das fremde Auto.
            g.WurzelnVorher.Clear();
            // Instance ids of all scene roots before the build; Aufgebaut takes the first root not
            // in this set as the new car.
            foreach (var w in Rennstrecke.Wurzeln()) g.WurzelnVorher.Add(w.GetInstanceID());
            g.Lader = UnityEngine.Object.Instantiate(lader.gameObject);
            g.Lader.name = LaderName + g.Name;
            // The loader copy is itself a new root and is excluded, so it is not taken for the
            // car.
            g.WurzelnVorher.Add(g.Lader.GetInstanceID());
            var kopie = g.Lader.GetComponent<CarLoader>();
            // The loader copy builds the car from the opponent's save data in a coroutine.
            kopie.StartCoroutine(kopie.LoadCarFromFile(daten));
            // Build deadline of 15 s; baut marks this opponent as the one building.
            g.BauBis = Time.unscaledTime + 15;
            baut = g;
            Log.Msg($"Live: baue {auto.Modell} von {g.Name} auf.");
        }

        /// <summary>
        /// Looks for the built car among the scene roots: a root that is new since Bauen, has
        /// children, and is not my own car.
        /// </summary>
        private static void Aufgebaut(Gegner g)
        {
            GameObject neu = null;
            foreach (var w in Rennstrecke.Wurzeln())
            {
                // The first match is used; roots without children are skipped.
                if (!g.WurzelnVorher.Contains(w.GetInstanceID()) && w.transform.childCount > 0 && !Rennstrecke.IstEigenesAuto(w))
                {
                    neu = w;
                    break;
                }
            }
            if (neu == null)
            {
                // After 15 s without a new root the build is given up; the car number stays marked
                // as built, so it is only fetched again for a newer car.
                if (Time.unscaledTime > g.BauBis)
                {
                    g.BauBis = -1;
                    baut = null;
                    Log.Warning($"Live: Auto von {g.Name} nach 15 s nicht aufgebaut.");
                }
                return;
            }
            g.BauBis = -1;
            baut = null;
            // Nur noch ein Bild: keine Kollision, kein Verhalten, keine Physik.
            foreach (var c in neu.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
            foreach (var b in neu.GetComponentsInChildren<Behaviour>(true)) b.enabled = false;
            foreach (var rb in neu.GetComponentsInChildren<Rigidbody>(true)) rb.isKinematic = true;
            g.Objekt = neu;
            Log.Msg($"Live: Auto von {g.Name} bereit ({neu.name}).");
            Spiel.Hinweis("Live-Rennen", $"{g.Name} ist auf der Strecke.");
        }

        // ================================================================== fremde Autos bewegen
        private static void Bewegen(Gegner g, long zeigen)
        {
            // Shows the opponent between the two samples around zeigen; with no samples the car is
            // hidden.
            Probe vor, nach;
            lock (sperre)
            {
                var anzahl = g.Proben.Count;
                if (anzahl == 0)
                {
                    g.Objekt.SetActive(false);
                    return;
                }
                // Walks back from the newest sample until the one before it is no later than
                // zeigen; if all are later, the oldest is used alone.
                var i = anzahl - 1;
                while (i > 0 && g.Proben[i - 1].Ms > zeigen) i--;
                nach = g.Proben[i];
                vor = i > 0 ? g.Proben[i - 1] : nach;
            }
            // A car hidden before shows again once samples exist.
            if (!g.Objekt.activeSelf) g.Objekt.SetActive(true);
            // Zwischen zwei Proben einblenden, über die letzte hinaus höchstens WeiterMs weiterrechnen.
            var anteil = nach.Ms == vor.Ms
                ? 1f
                : Mathf.Clamp((float)(zeigen - vor.Ms) / (nach.Ms - vor.Ms), 0f, 1f + WeiterMs / (float)(nach.Ms - vor.Ms));
            // Example: samples at 1000 and 1100 with zeigen 1050 give anteil 0.5; zeigen 1400
            // would give 4 but is clamped to 1 + 250/100 = 3.5, so extrapolation stops WeiterMs
            // past the newer sample.
            var posVor = new Vector3(vor.P[0], vor.P[1], vor.P[2]);
            var posNach = new Vector3(nach.P[0], nach.P[1], nach.P[2]);
            var rotVor = new Quaternion(vor.R[0], vor.R[1], vor.R[2], vor.R[3]);
            var rotNach = new Quaternion(nach.R[0], nach.R[1], nach.R[2], nach.R[3]);
            // Unclamped, so anteil above 1 continues the rotation past the newer sample.
            var rot = Quaternion.SlerpUnclamped(rotVor, rotNach, anteil);
            // The side direction is taken from the car's rotation while race time is zero or less,
            // or when none is set yet, and then stays fixed.
            if (Rennstrecke.LiveZeit <= 0 || g.VersatzRichtung == Vector3.zero) g.VersatzRichtung = rot * Vector3.right;
            // Position is blended the same way, then shifted sideways by the lane offset.
            g.Objekt.transform.position = Vector3.LerpUnclamped(posVor, posNach, anteil) + g.VersatzRichtung * Versatz(g);
            g.Objekt.transform.rotation = rot;
        }

        /// <summary>Seitlicher Versatz am Start; er läuft zwischen 1 und 3 s Rennzeit aus.</summary>
        private static float Versatz(Gegner g)
        {
            // No offset unless the room is in lobby, start or running state.
            if (zustand != "lobby" && zustand != "start" && zustand != "laeuft") return 0;
            if (imZiel) return 0;
            var sekunden = Rennstrecke.LiveZeit / 1000f;
            List<string> namen;
            // Names are sorted, so every client gives the same opponent the same lane.
            lock (sperre) namen = gegner.Keys.OrderBy(n => n).ToList();
            // A name not found falls back to lane 0.
            var spur = Math.Max(0, namen.IndexOf(g.Name));
            // Example: lane 1 is -4; at race time 2000 ms the factor is 1 - (2 - 1) / 2 = 0.5,
            // giving -2; a fourth opponent wraps to 4.
            return Spuren[spur % Spuren.Length] * (1f - Mathf.Clamp01((sekunden - 1f) / 2f));
        }

        /// <summary>
        /// One received position: server ms, position x, y, z and rotation x, y, z, w.
        /// </summary>
        private class Probe
        {
            public long Ms;
            public float[] P;
            public float[] R;
        }

        /// <summary>
        /// Local state of one opponent: the fetch and build of its car, its samples and its
        /// notices.
        /// </summary>
        private class Gegner
        {
            public string Name;
            /// <summary>
            /// Car number reported by the server; compared with GebautNr to detect a newer car.
            /// </summary>
            public int AutoNr;
            /// <summary>
            /// Car number of the last build attempt, successful or not.
            /// </summary>
            public int GebautNr;
            public bool Holt;
            public bool Weg;
            public bool Haengt;
            public bool HaengtGemeldet;
            public bool RausGemeldet;
            /// <summary>
            /// Side direction of the starting offset, fixed once race time is above zero.
            /// </summary>
            public Vector3 VersatzRichtung;
            /// <summary>
            /// Fetched car waiting to be built; Bauen takes it and sets it back to null.
            /// </summary>
            public LiveAutoInfo Auto;
            /// <summary>
            /// Built car in the scene; null until Aufgebaut finds it.
            /// </summary>
            public GameObject Objekt;
            public GameObject Lader;
            /// <summary>
            /// Unscaled time at which hanging began; -1 while not hanging.
            /// </summary>
            public float HaengtSeit = -1;
            /// <summary>
            /// Reason for being out; empty while still in the race.
            /// </summary>
            public string Raus = "";
            /// <summary>
            /// Unscaled build deadline; -1 means no build is running.
            /// </summary>
            public float BauBis = -1;
            /// <summary>
            /// Scene roots from before the build, including the loader copy.
            /// </summary>
            public readonly HashSet<int> WurzelnVorher = new();
            /// <summary>
            /// Samples sorted by Ms, at most ProbenMax.
            /// </summary>
            public readonly List<Probe> Proben = new();
        }
    }
}
