/*
 * Tracks the player's money and scrap and the parts found in the inventory, the storage lists, the
 * cars and the engine stand. Changes are written as lines to a log file in the MelonLoader user
 * data directory and passed as calls to Akten. Tick is the entry point. It records money and scrap
 * deltas, looks up the inventory once a second and calls TeileVergleichen, which compares parts by
 * UID against teileVorher. Twice a second it also calls EinbaustellenTick, which reads one mount
 * source per call and compares its slot keys against eingebautVorher. The static fields hold these
 * previous snapshots together with the read caches and timers that the methods share between
 * ticks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MelonLoader;
using UnhollowerRuntimeLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CMS21_Multiplayer
{
    // Schreibt den Lebenslauf der Teile in eine eigene Datei; ohne
    // Ausfuehrlich landen dort nur Akten- und Startzeilen.
    internal static class Lebenslauf
    {
        // Ein Teil aus Inventar oder Lager, wie es beim letzten Durchlauf aussah.
        private struct Teil
        {
            public string Id;
            /// <summary>
            /// Place label set by the reader: "Inventar", "Inventar(Gruppe)", "in Gruppe
            /// &lt;uid&gt;" or "Lager &lt;index&gt;". The START summary counts parts by these exact
            /// labels and prefixes.
            /// </summary>
            public string Ort;
            /// <summary>
            /// Condition as read from the game. Prozent prints it times 100, so 0.85 is logged as
            /// "85.0%".
            /// </summary>
            public float Zustand;
            public int Qualitaet;
            public int Reparaturen;
        }

        // Gemessene Laufzeiten einer Lesung, einmal je Minute berichtet.
        private struct Zeiten
        {
            /// <summary>
            /// Summe and Max are milliseconds. Laeufe counts the measurements taken since the last
            /// Bericht reset this struct.
            /// </summary>
            public double Summe, Max;
            public int Laeufe;
        }

        /// <summary>
        /// Verbose mode. It lets Schreiben pass every line, appends tuned markers to ids in Lesen,
        /// and enables AutosVergleichen in Tick.
        /// </summary>
        public static bool Ausfuehrlich = false;
        /// <summary>
        /// When false, Tick returns at once, so nothing is read, compared or written.
        /// </summary>
        public static bool An = true;
        /// <summary>
        /// A negative value means no report is scheduled yet. The first Tick sets it 60 seconds
        /// ahead instead of reporting.
        /// </summary>
        private static float laufBericht = -1f;
        /// <summary>
        /// int.MinValue means no earlier reading. The first Tick only stores the values, so
        /// starting up is never logged as a money or scrap change.
        /// </summary>
        private static int geldVorher = int.MinValue, schrottVorher = int.MinValue;
        /// <summary>
        /// Unscaled time of the last AutoBeruehrt call. It starts far in the past, before any car
        /// has been touched.
        /// </summary>
        public static float LetztesAutoZeit = -999f;
        /// <summary>
        /// Adds one measurement: sum and count grow, and Max keeps the largest value seen.
        /// </summary>
        private static void Messen(ref Zeiten z, double ms)
        { z.Summe += ms; z.Laeufe++; z.Max = Math.Max(z.Max, ms); }
        /// <summary>
        /// Formats average, maximum and count, then resets the struct so each minute's report
        /// covers only that minute. For example, runs of 2 ms and 4 ms give "3.0 ms im Schnitt,
        /// höchstens 4 ms (2x)". With no runs the result is "-".
        /// </summary>
        private static string Bericht(ref Zeiten z)
        {
            string s = z.Laeufe == 0 ? "-"
                : string.Format("{0:0.0} ms im Schnitt, höchstens {1:0} ms ({2}x)", z.Summe / z.Laeufe, z.Max, z.Laeufe);
            z = default(Zeiten);
            return s;
        }

        /// <summary>
        /// Log file path, rebuilt from the user data directory on every access.
        /// </summary>
        private static string Pfad { get { return Path.Combine(MelonUtils.UserDataDirectory, "CMS21_Lebenslauf.txt"); } }

        // carToLoad -> Schluessel mit Werkskennzeichen, wenn das Modell nur
        // einmal da ist.
        private static Dictionary<string, string> kennungen = new Dictionary<string, string>();

        // Je Lagerliste die zuletzt gelesenen Teile und ihre Anzahl.
        private static readonly List<Dictionary<long, Teil>> lagerTeile = new List<Dictionary<long, Teil>>();
        /// <summary>
        /// These three lists are kept parallel by storage index. An entry here is the item count
        /// from the last read of that list. -1 forces TeileVergleichen to re-read the list.
        /// </summary>
        private static readonly List<int> lagerAnzahl = new List<int>();
        /// <summary>
        /// The game list objects themselves. ListenPruefen compares their Pointer to notice when
        /// the game swaps a list.
        /// </summary>
        private static readonly List<Il2CppSystem.Collections.Generic.List<Item>> lagerListen =
            new List<Il2CppSystem.Collections.Generic.List<Item>>();
        /// <summary>
        /// Result of the last full inventory read. It is reused on ticks where the fingerprint
        /// check skips reading.
        /// </summary>
        private static Dictionary<long, Teil> inventarTeile = new Dictionary<long, Teil>();
        /// <summary>
        /// Inventory fingerprint from the last read, items times 10000 plus groups. -1 forces a
        /// read on the next comparison.
        /// </summary>
        private static int inventarAnzahl = -1;
        private static readonly Dictionary<string, string> reparaturgruppen = new Dictionary<string, string>();
        // Eine UID wandert nie in eine andere ID, die erste Lesung je Teil
        // genuegt also.
        private static readonly Dictionary<long, string> idVonUid = new Dictionary<long, string>();
        /// <summary>
        /// Number of storage re-reads since the last minute report. It is reset to 0 after logging.
        /// </summary>
        private static int lagerGelesen = 0;
        private static Inventory inventar = null;
        /// <summary>
        /// Unscaled-time deadlines: naechsteSuche for finding the inventory (every second),
        /// naechstesInventar for the forced inventory re-read (every five seconds).
        /// </summary>
        private static float naechsteSuche = 0f, naechstesInventar = 0f;
        /// <summary>
        /// Handle of the last active scene. A different handle clears every storage cache.
        /// </summary>
        private static int szeneVorher = int.MinValue;
        private static float naechsteWerte = 0f;
        /// <summary>
        /// Parts snapshot by UID from the last comparison. Null means no baseline, so the next
        /// TeileVergleichen logs START and calls Akten.Laden instead of diffing.
        /// </summary>
        private static Dictionary<long, Teil> teileVorher = null;
        /// <summary>
        /// Slot state keyed by "source/path", for example a car key followed by a transform path,
        /// or "Motorstaender/...". Null means the sources must be searched again.
        /// </summary>
        private static Dictionary<string, (string Id, bool Eingebaut, float Zustand)> eingebautVorher = null;
        // Quellen, die schon einmal gelesen wurden. Verschwindet eine, wird
        // ihr Stand ausgetragen.
        private static readonly HashSet<string> bekannteQuellen = new HashSet<string>();
        // Die Id eines Teils aendert sich nicht; einmal gelesen, wird sie je
        // Instanz gemerkt.
        private static readonly Dictionary<int, string> idVonTeil = new Dictionary<int, string>();
        /// <summary>
        /// Per PartScript instance: the root's instance id and the path computed under that root.
        /// The path is only reused while the root id matches.
        /// </summary>
        private static readonly Dictionary<int, (int Bau, string Pfad)> pfade = new Dictionary<int, (int Bau, string Pfad)>();
        /// <summary>
        /// long.MaxValue when there is no snapshot or it is empty. Otherwise the largest UID
        /// currently tracked.
        /// </summary>
        public static long HoechsteUid { get { return teileVorher == null || teileVorher.Count == 0 ? long.MaxValue : teileVorher.Keys.Max(); } }
        /// <summary>
        /// False while there is no snapshot.
        /// </summary>
        public static bool UidDa(long uid) { return teileVorher != null && teileVorher.ContainsKey(uid); }
        private static float naechsteTeile = 0f, naechsteAutos = 0f;
        /// <summary>
        /// Makes sure the "===" start line is written only once per run.
        /// </summary>
        private static bool gestartet = false;
        /// <summary>
        /// Car key of the last source whose slot changed. It is set by AutoBeruehrt and never holds
        /// the engine stand.
        /// </summary>
        public static string LetztesAuto;
        /// <summary>
        /// Round-robin counter over the sources. It is taken modulo the current source count, so it
        /// stays valid when the list grows or shrinks.
        /// </summary>
        private static int quelleNaechste = 0;
        private static List<(string name, GameObject go, CarLoader c)> quellenCache;
        /// <summary>
        /// Deadline for the next source search. TeileVergleichen sets it to 0 when the inventory
        /// fingerprint changes, which forces a search on the next EinbaustellenTick.
        /// </summary>
        private static float naechsteQuellen = 0f;
        private static Zeiten inventarZeit, teileZeit, stellenZeit;

        /// <summary>
        /// Returns the key used for this car in slot keys: the model name with the plate in
        /// brackets when the model was found exactly once in the last search, otherwise the bare
        /// carToLoad. Null for a null loader.
        /// </summary>
        public static string AutoSchluessel(CarLoader c)
        {
            if (c == null) return null;
            return kennungen.TryGetValue(c.carToLoad, out var n) ? n : c.carToLoad;
        }
        public static int BelegteStellen(string auto)
        {
            // Counts mounted slots under this car. The prefix includes the slash, so "car1" does
            // not match keys of "car10". Returns 0 before any source has been read.
            return eingebautVorher == null ? 0 : eingebautVorher.Count(e => e.Key.StartsWith(auto + "/") && e.Value.Eingebaut);
        }

        /// <summary>
        /// Collects slot keys "Motorstaender/&lt;path&gt;" of mounted, tuned parts on the engine
        /// stand. The paths come from PfadVon as in Lesen, so the keys match those in
        /// eingebautVorher. Returns an empty set when there is no stand or reading fails.
        /// </summary>
        public static HashSet<string> GetunteAmStaender()
        {
            var set = new HashSet<string>();
            try
            {
                // Objektnamen tragen keine Kennung, also suchen wir ueber die
                // Komponente und lesen den Pfad wie bei den Quellen.
                var ess = UnityEngine.Object.FindObjectOfType(Il2CppType.Of<EngineStandLogic>())?.TryCast<EngineStandLogic>();
                var root = ess?.engineGameObject;
                if (root == null) return set;
                var comps = root.GetComponentsInChildren(Il2CppType.Of<PartScript>(), true);
                for (int i = 0; comps != null && i < comps.Length; i++)
                {
                    var ps = comps[i]?.TryCast<PartScript>();
                    if (ps == null || ps.IsUnmounted) continue;
                    // A failure on one part skips only that part, so the rest of the stand is
                    // still read.
                    try { if (ps.IsTuned()) set.Add("Motorstaender/" + PfadVon(ps)); }
                    catch (Exception) { /* Teil gerade entladen */ }
                }
            }
            catch (Exception e) { Schreiben("Getunte am Staender nicht lesbar: " + e.Message); }
            return set;
        }

        /// <summary>
        /// Returns each mounted slot under the source with its id stripped of any bracketed suffix
        /// by Grund. The list is empty before the first source read.
        /// </summary>
        public static List<(string, string)> Belegt(string quelle)
        {
            if (eingebautVorher == null) return new List<(string, string)>();
            return eingebautVorher.Where(e => e.Key.StartsWith(quelle + "/") && e.Value.Eingebaut)
                .Select(e => (e.Key, Grund(e.Value.Id))).ToList();
        }

        /// <summary>
        /// Takes the text before the first slash as the car key. Keys without a slash or starting
        /// with a slash are ignored, and engine stand keys never update LetztesAuto.
        /// </summary>
        private static void AutoBeruehrt(string stelle)
        {
            int p = stelle.IndexOf('/');
            if (p <= 0 || stelle.StartsWith("Motorstaender")) return;
            LetztesAuto = stelle.Substring(0, p);
            LetztesAutoZeit = UnityEngine.Time.unscaledTime;
        }

        // Schrottplatz, erkannt am Namen der aktiven Szene.
        public static bool AufSchrottplatz
        {
            get
            {
                try
                {
                    // Any failure to query the scene counts as not being at the junkyard.
                    return SceneManager.GetActiveScene().name == "Junkyard";
                }
                catch (Exception) { return false; }
            }
        }

        /// <summary>
        /// Runs in this order: start line, money and scrap deltas, inventory lookup, parts
        /// comparison, slot reads, minute report, then Akten.Tick. Without an inventory it returns
        /// right after clearing the caches, so the later steps and Akten.Tick do not run on that
        /// tick.
        /// </summary>
        public static void Tick()
        {
            if (!An) return;
            if (!gestartet)
            {
                gestartet = true;
                // Begins with "===", so Schreiben writes it even when not verbose.
                Schreiben(string.Format("=== Lebenslauf-Probe gestartet {0:yyyy-MM-dd HH:mm:ss} ===", DateTime.Now));
            }
            int geld = Spiel.Geld;
            // False on the first tick, because geldVorher still holds int.MinValue.
            bool geldGeaendert = geldVorher != int.MinValue && geld != geldVorher;
            if (geldGeaendert)
            {
                int d = geld - geldVorher;
                // The kind of money movement is taken from Haushalt only if it was recorded less
                // than 0.5 seconds ago. Otherwise it is logged as "-" and passed on as null.
                string art = UnityEngine.Time.unscaledTime - Haushalt.LetzteArtZeit < 0.5f ? Haushalt.LetzteArt : null;
                // For example, 1000 -> 750 is logged as "GELD 1000 -> 750 (-250) -" plus the
                // junkyard marker when that applies.
                Schreiben(string.Format("GELD {0} -> {1} ({2}{3}) {4}{5}", geldVorher, geld, d >= 0 ? "+" : "", d,
                    art ?? "-", AufSchrottplatz ? " [Schrottplatz]" : ""));
                // Changes to or from 0 are logged but not filed. For example, 0 -> 5000 produces
                // no Akten.Geld call.
                if (geld != 0 && geldVorher != 0) Akten.Geld(d, art);
            }
            geldVorher = geld;
            int schrott = GlobalData.PlayerScraps;
            if (schrottVorher != int.MinValue && schrott != schrottVorher)
            {
                Schreiben(string.Format("SCHROTT {0} -> {1} ({2}{3})", schrottVorher, schrott, schrott - schrottVorher >= 0 ? "+" : "", schrott - schrottVorher));
                Akten.Schrott(schrott - schrottVorher);
                // A scrap change also forces an immediate parts comparison, just as a money change
                // does.
                geldGeaendert = true;
            }
            schrottVorher = schrott;
            // Das Inventar einmal je Sekunde suchen; bei einem Szenenwechsel
            // die Lager neu lesen, sonst nur deren Listen pruefen.
            if (UnityEngine.Time.unscaledTime >= naechsteSuche)
            {
                naechsteSuche = UnityEngine.Time.unscaledTime + 1f;
                inventar = Spiel.Inventar();
                // The scene handle, not the name, so reloading the same scene also counts as a
                // change.
                int sz = SceneManager.GetActiveScene().handle;
                if (sz != szeneVorher)
                {
                    // Neue Szene: die alten Lagerlisten gelten hier nicht.
                    szeneVorher = sz;
                    // On a scene change the storage lists are only cleared here. TeileVergleichen
                    // fetches them again once it finds the list empty.
                    lagerListen.Clear();
                    lagerAnzahl.Clear();
                    lagerTeile.Clear();
                    inventarAnzahl = -1;
                }
                else ListenPruefen();
            }
            // Clears the storage caches. Outside the junkyard it also drops the parts, slot and
            // car baselines, so the next inventory found starts fresh with START lines.
            if (inventar == null)
            {
                lagerListen.Clear();
                lagerAnzahl.Clear();
                lagerTeile.Clear();
                inventarAnzahl = -1;
                // Auf dem Schrottplatz bleibt der bisherige Stand erhalten.
                if (!AufSchrottplatz) { teileVorher = null; eingebautVorher = null; autosVorher = null; }
                return;
            }
            // At least once a second, and immediately on any money or scrap change.
            if (geldGeaendert || UnityEngine.Time.unscaledTime >= naechsteTeile)
            {
                naechsteTeile = UnityEngine.Time.unscaledTime + 1f;
                TeileVergleichen(geldGeaendert);
            }
            // Slot reads happen only while GarageLoader.instance exists, at most every 0.5
            // seconds.
            if (GarageLoader.instance != null && UnityEngine.Time.unscaledTime >= naechsteAutos)
            {
                naechsteAutos = UnityEngine.Time.unscaledTime + 0.5f;
                // Zwei Aufrufe die Sekunde – messen, ob das dem Rechner
                // anzusehen ist.
                var ewSw = System.Diagnostics.Stopwatch.StartNew();
                EinbaustellenTick();
                Messen(ref stellenZeit, ewSw.Elapsed.TotalMilliseconds);
                // Autowerte nur ausfuehrlich und alle zwei Sekunden.
                if (Ausfuehrlich && UnityEngine.Time.unscaledTime >= naechsteWerte)
                {
                    naechsteWerte = UnityEngine.Time.unscaledTime + 2f;
                    // Adds another scene-wide CarLoader search every two seconds, but only in
                    // verbose mode.
                    AutosVergleichen();
                }
            }
            // Einmal je Minute die Messzeiten ins Log.
            if (laufBericht < 0f) laufBericht = UnityEngine.Time.unscaledTime + 60f;
            else if (UnityEngine.Time.unscaledTime >= laufBericht)
            {
                laufBericht = UnityEngine.Time.unscaledTime + 60f;
                // Written through MelonLogger, not Schreiben, so the file filter does not apply.
                // Bericht resets each timing as it is formatted.
                MelonLogger.Msg("Lebenslauf: Inventar " + Bericht(ref inventarZeit)
                    + ", Lager " + Bericht(ref teileZeit) + " "
                    + string.Format("({0} Regale neu gelesen), Einbaustellen {1}", lagerGelesen, Bericht(ref stellenZeit)));
                lagerGelesen = 0;
            }
            Akten.Tick();
        }

        // Das Spiel ersetzt die Liste eines Lagers gelegentlich durch eine
        // neue. Erkannt am Zeiger; das Lager wird dann neu gelesen. Aendert
        // sich die Zahl der Lager, wird alles verworfen.
        private static void ListenPruefen()
        {
            // Empty lists mean nothing has been fetched yet. TeileVergleichen fills them on its
            // next run.
            if (lagerListen.Count == 0) return;
            try
            {
                var aktuell = Spiel.LagerListen();
                // A different number of storage lists invalidates the index mapping. Everything is
                // cleared and rebuilt by the next TeileVergleichen.
                if (aktuell.Count != lagerListen.Count)
                {
                    lagerListen.Clear();
                    lagerAnzahl.Clear();
                    lagerTeile.Clear();
                    return;
                }
                // Compares native pointers, so a replaced list is found even when it has the same
                // item count.
                for (int i = 0; i < aktuell.Count; i++)
                    if (lagerListen[i]?.Pointer != aktuell[i]?.Pointer)
                    {
                        Schreiben(string.Format("LAGER Einheit {0}: neue Liste vom Spiel ({1} -> {2} Teile)",
                            i, lagerListen[i]?.Count ?? 0, aktuell[i]?.Count ?? 0));
                        lagerListen[i] = aktuell[i];
                        // Setting -1 makes TeileVergleichen re-read this storage entry from the
                        // new list, whatever its count.
                        if (i < lagerAnzahl.Count) lagerAnzahl[i] = -1;
                    }
            }
            catch (Exception) { lagerListen.Clear(); lagerAnzahl.Clear(); lagerTeile.Clear(); }
        }

        /// <summary>
        /// Builds the current UID-to-part map from inventory and storage, then diffs it against
        /// teileVorher. New UIDs are filed as Aufgetaucht, missing ones as Verschwunden, and
        /// increased repairs or quality as Repariert or Aufgewertet. Any read failure drops the
        /// caches and the inventory reference and leaves teileVorher untouched.
        /// </summary>
        private static void TeileVergleichen(bool geldNeu)
        {
            var jetzt = new Dictionary<long, Teil>();
            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // Fingerabdruck aus der Zahl der Items und Gruppen: aendert er
                // sich, wird das Inventar neu gelesen, sonst hoechstens alle
                // fuenf Sekunden oder bei Geldbewegung.
                var itemsI = inventar.GetItems();
                var groupsI = inventar.GetGroups();
                // For example, 37 items and 4 groups give 370004.
                int fpI = (itemsI?.Count ?? 0) * 10000 + (groupsI?.Count ?? 0);
                // A changed fingerprint (after the first read) also forces a new source search,
                // since parts may have moved between inventory and cars.
                if (fpI != inventarAnzahl && inventarAnzahl != -1) naechsteQuellen = 0f;
                if (geldNeu || fpI != inventarAnzahl || UnityEngine.Time.unscaledTime >= naechstesInventar)
                {
                    naechstesInventar = UnityEngine.Time.unscaledTime + 5f;
                    inventarAnzahl = fpI;
                    var gelesen = new Dictionary<long, Teil>();
                    for (int i = 0; itemsI != null && i < itemsI.Count; i++)
                        Aufnehmen(gelesen, itemsI[i], "Inventar");
                    for (int i = 0; groupsI != null && i < groupsI.Count; i++)
                    {
                        var g = groupsI[i];
                        if (g == null) continue;
                        // The group gets its own entry under the group UID. Its member items
                        // follow with the place label "in Gruppe <uid>".
                        gelesen[g.UID] = new Teil { Id = g.ID, Ort = "Inventar(Gruppe)", Zustand = g.GetCondition() };
                        var gi = g.ItemList;
                        for (int j = 0; gi != null && j < gi.Count; j++)
                            Aufnehmen(gelesen, gi[j], "in Gruppe " + g.UID);
                    }
                    inventarTeile = gelesen;
                    Messen(ref inventarZeit, sw.Elapsed.TotalMilliseconds);
                }
                // Inventory entries go in first. Storage entries are only added for UIDs not
                // already present, so a UID seen in both keeps its inventory entry.
                foreach (var t in inventarTeile) jetzt[t.Key] = t.Value;
                sw.Restart();
                // Die Lagerlisten einmal holen und danach weiterverwenden.
                if (lagerListen.Count == 0) lagerListen.AddRange(Spiel.LagerListen());
                for (int l = 0; l < lagerListen.Count; l++)
                {
                    var items = lagerListen[l];
                    int fp = items?.Count ?? 0;
                    // Grows the parallel lists with -1 and empty maps, so a new index is always
                    // read on its first pass.
                    while (lagerAnzahl.Count <= l) { lagerAnzahl.Add(-1); lagerTeile.Add(new Dictionary<long, Teil>()); }
                    // A storage list is re-read only when its item count differs from the stored
                    // count, or when that count was set to -1.
                    if (fp != lagerAnzahl[l])
                    {
                        // Anzahl geaendert: Regal neu lesen.
                        lagerGelesen++;
                        var gelesen = new Dictionary<long, Teil>();
                        string quelle = "Lager " + l;
                        for (int i = 0; i < fp; i++)
                        {
                            var it = items[i];
                            if (it == null) continue;
                            long uid = it.UID;
                            // A known UID keeps its earlier entry, so condition, quality and
                            // repair changes of shelved parts are not seen here. Quality and
                            // repairs fall back to 0 if reading them fails.
                            if (lagerTeile[l].TryGetValue(uid, out var alt))
                                // Bekannte Teile behalten ihren gelesenen Stand.
                                gelesen[uid] = alt;
                            // Neu im Regal: die Eigenschaften jetzt holen.
                            else
                            {
                                int q = 0, r = 0;
                                try { q = it.Quality; r = it.RepairAmount; }
                                catch (Exception) { }
                                gelesen[uid] = new Teil { Id = it.ID, Ort = quelle, Zustand = it.Condition, Qualitaet = q, Reparaturen = r };
                            }
                        }
                        // The rebuilt map also drops UIDs no longer in the list, so removed items
                        // stop appearing in jetzt.
                        lagerTeile[l] = gelesen;
                        lagerAnzahl[l] = fp;
                    }
                    foreach (var t in lagerTeile[l])
                        if (!jetzt.ContainsKey(t.Key)) jetzt[t.Key] = t.Value;
                }
                Messen(ref teileZeit, sw.Elapsed.TotalMilliseconds);
            }
            catch (Exception e)
            {
                // Nicht lesbar: alles verwerfen und neu aufbauen.
                lagerListen.Clear(); lagerAnzahl.Clear(); lagerTeile.Clear();
                inventarAnzahl = -1;                     // beim naechsten Takt neu lesen
                inventar = null;                         // und das Inventar neu suchen
                Schreiben("AKTEN Teile nicht lesbar: " + e.Message);
                return;
            }
            // First comparison with an inventory: takes the baseline, calls Akten.Laden and writes
            // the START count without diffing. This also happens after Tick reset teileVorher
            // outside the junkyard.
            if (teileVorher == null)
            {
                Akten.Laden();
                Schreiben(string.Format("START Teile: {0} ({1} Inventar, {2} Lager, {3} in Gruppen)", jetzt.Count,
                    jetzt.Values.Count(t => t.Ort == "Inventar"),
                    jetzt.Values.Count(t => t.Ort.StartsWith("Lager")),
                    jetzt.Values.Count(t => t.Ort.StartsWith("in Gruppe"))));
                if (Ausfuehrlich) foreach (var t in jetzt.Where(t => t.Value.Ort == "Inventar").OrderBy(t => t.Value.Id))
                        Schreiben(string.Format("  INV {0} {1} {2} Q{3} R{4} RepairGroup {5}",
                            t.Key, t.Value.Id, Prozent(t.Value.Zustand), t.Value.Qualitaet, t.Value.Reparaturen, Reparaturgruppe(t.Value.Id)));
                teileVorher = jetzt;
                return;
            }
            // Only increases of repairs or quality are filed with Akten. Decreases and condition
            // changes show up only in the verbose ZUSTAND lines.
            foreach (var t in jetzt)
            {
                if (!teileVorher.TryGetValue(t.Key, out var alt))
                {
                    if (Ausfuehrlich) Schreiben(string.Format("NEU {0} {1} {2} Q{3} R{4} ", t.Key, t.Value.Id, Prozent(t.Value.Zustand), t.Value.Qualitaet, t.Value.Reparaturen) + "RepairGroup " + Reparaturgruppe(t.Value.Id) + " @" + t.Value.Ort);
                    Akten.Aufgetaucht("uid:" + t.Key, t.Value.Id, t.Value.Zustand);
                }
                else
                {
                    if (t.Value.Reparaturen > alt.Reparaturen) Akten.Repariert("uid:" + t.Key, t.Value.Id, alt.Zustand, t.Value.Zustand);
                    if (t.Value.Qualitaet > alt.Qualitaet) Akten.Aufgewertet("uid:" + t.Key, t.Value.Id, t.Value.Qualitaet);
                    if (Ausfuehrlich)
                    {
                        // The threshold 0.0005 is 0.05 percentage points, so tiny float noise in
                        // the condition is not logged.
                        if (Math.Abs(alt.Zustand - t.Value.Zustand) > 0.0005f
                            || alt.Reparaturen != t.Value.Reparaturen || alt.Qualitaet != t.Value.Qualitaet)
                            Schreiben(string.Format("ZUSTAND {0} {1} {2} -> {3} ", t.Key, t.Value.Id, Prozent(alt.Zustand), Prozent(t.Value.Zustand))
                                + string.Format("R{0}->{1} Q{2}->{3} @{4}", alt.Reparaturen, t.Value.Reparaturen, alt.Qualitaet, t.Value.Qualitaet, t.Value.Ort));
                        if (alt.Ort != t.Value.Ort)
                            Schreiben(string.Format("ORT {0} {1} {2} -> {3}", t.Key, t.Value.Id, alt.Ort, t.Value.Ort));
                        if (alt.Id != t.Value.Id)
                            Schreiben(string.Format("ID {0} {1} -> {2}", t.Key, alt.Id, t.Value.Id));
                    }
                }
            }
            // UIDs in the old snapshot but not in the new one are filed as Verschwunden with their
            // last known id and condition.
            foreach (var t in teileVorher)
                if (!jetzt.ContainsKey(t.Key))
                {
                    if (Ausfuehrlich) Schreiben(string.Format("WEG {0} {1} {2} @{3}", t.Key, t.Value.Id, Prozent(t.Value.Zustand), t.Value.Ort));
                    Akten.Verschwunden("uid:" + t.Key, t.Value.Id, t.Value.Zustand);
                }
            teileVorher = jetzt;
        }

        // Die RepairGroup aus der Eigenschaftstabelle des Spiels, je Id
        // einmal nachgeschlagen und gemerkt.
        private static string Reparaturgruppe(string id)
        {
            // Null or empty ids are not looked up and not cached.
            if (string.IsNullOrEmpty(id)) return "?";
            if (reparaturgruppen.TryGetValue(id, out var v)) return v;
            try
            {
                // Searches the scene for the game inventory on each uncached id. Later calls for
                // the same id are served from the cache.
                var gi = UnityEngine.Object.FindObjectOfType(Il2CppType.Of<GameInventory>())?.TryCast<GameInventory>();
                v = gi?.GetItemPropertyCached(id)?.RepairGroup.ToString(CultureInfo.InvariantCulture) ?? "?";
            }
            catch (Exception) { v = "?"; }
            reparaturgruppen[id] = v;        // "?" auch merken, damit nicht jedes Mal neu gesucht wird
            return v;
        }
        /// <summary>
        /// Adds one item to the target map under its UID, overwriting an earlier entry for that
        /// UID. Quality and repairs fall back to 0 if reading them throws.
        /// </summary>
        private static void Aufnehmen(Dictionary<long, Teil> ziel, Item it, string ort)
        {
            if (it == null) return;
            int q = 0, r = 0;
            try { q = it.Quality; r = it.RepairAmount; }
            catch (Exception) { }
            long uid = it.UID;
            // The id is read from the game only the first time a UID is seen. After that it comes
            // from idVonUid.
            if (!idVonUid.TryGetValue(uid, out var id)) idVonUid[uid] = id = it.ID;
            ziel[uid] = new Teil { Id = id, Ort = ort, Zustand = it.Condition, Qualitaet = q, Reparaturen = r };
        }

        // Je Takt wird eine Quelle (Auto oder Motorstaender) gelesen, reihum.
        private static void EinbaustellenTick()
        {
            // Die Quellen nur alle fuenf Sekunden neu suchen, oder wenn eine
            // davon nicht mehr da ist.
            if (UnityEngine.Time.unscaledTime >= naechsteQuellen || quellenCache == null || eingebautVorher == null
                || !quellenCache.All(q => q.go != null))
            {
                // The source list and its car keys are rebuilt at most every five seconds, and
                // sooner if the cache is missing, the slot state was reset, or a cached GameObject
                // is gone.
                naechsteQuellen = UnityEngine.Time.unscaledTime + 5f;
                var kenn = new Dictionary<string, string>();
                var quellen = new List<(string name, GameObject go, CarLoader c)>();
                quellenCache = quellen;
                try
                {
                    foreach (var cg in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<CarLoader>())
                            .Select(o => o.TryCast<CarLoader>()).Where(c => c != null && !string.IsNullOrEmpty(c.carToLoad))
                            .ToList().GroupBy(c => c.carToLoad))
                    {
                        // Werkskennzeichen nur, wenn das Modell genau einmal da ist.
                        string werk = cg.Count() == 1 ? Spiel.Werkskennzeichen(cg.First().LicensePlatesData) : "";
                        // With a single car of model M and plate P the key becomes "M[P]". If the
                        // model appears twice, or the plate text is empty, the key is just "M".
                        kenn[cg.Key] = werk.Length > 0 ? cg.Key + "[" + werk + "]" : cg.Key;
                        // The car's object is looked up by its model name. Models whose object is
                        // not found are left out of the sources.
                        var go = GameObject.Find(cg.Key);
                        if (go != null) quellen.Add((kenn[cg.Key], go, cg.First()));
                    }
                    // Der Motorstaender hat keinen Namen; seine Teile sitzen unter engineGameObject.
                    var eng = UnityEngine.Object.FindObjectOfType(Il2CppType.Of<EngineStandLogic>())?.TryCast<EngineStandLogic>();
                    // The engine stand is always the last source, named "Motorstaender", and has
                    // no CarLoader.
                    if (eng?.engineGameObject != null) quellen.Add(("Motorstaender", eng.engineGameObject, null));
                }
                catch (Exception e) { Schreiben("Einbaustellen: Quellen nicht lesbar: " + e.Message); return; }
                // Replaced only after a search succeeds. A failed search keeps the old keys and
                // returns without reading a source.
                kennungen = kenn;
                // After a reset every source is treated as unknown again, so each one gets a fresh
                // START line on its next read.
                if (eingebautVorher == null) { eingebautVorher = new Dictionary<string, (string, bool, float)>(); bekannteQuellen.Clear(); }
                // Verschwundene Quellen austragen; am Motorstaender gilt das
                // als Wegfall der eingebauten Teile.
                var namen = new HashSet<string>(quellen.Select(q => q.name));
                // Sources no longer found have their slot keys removed. Only engine stand slots
                // that were mounted are filed as Verschwunden; a car that leaves just drops out.
                foreach (var weg in bekannteQuellen.Where(n => !namen.Contains(n)).ToList())
                {
                    foreach (var e in eingebautVorher.Where(e => e.Key.StartsWith(weg + "/")).ToList())
                    {
                        if (weg == "Motorstaender" && e.Value.Eingebaut)
                            Akten.Verschwunden("stelle:" + e.Key, Grund(e.Value.Id), e.Value.Zustand);
                        eingebautVorher.Remove(e.Key);
                    }
                    bekannteQuellen.Remove(weg);
                }
                // After a search, one source is still read in the same call, picked round-robin.
                if (quellen.Count == 0) return;
                var quelle = quellen[quelleNaechste++ % quellen.Count];
                EinbaustellenLesen(quelle.name, quelle.go, quelle.c);
                return;
            }
            // Zwischenstand, abhaengig vom gerade gecachten quellenCache.
            if (quellenCache.Count == 0) return;
            // Between searches the cached list is used. A source whose object was destroyed
            // triggers a new search on the next call through the condition above.
            var q3 = quellenCache[quelleNaechste++ % quellenCache.Count];
            EinbaustellenLesen(q3.name, q3.go, q3.c);
        }

        /// <summary>
        /// Reads one source and diffs its slots against the entries under "name/". Installs and new
        /// mounted slots are filed as Aufgetaucht, removals and vanished mounted slots as
        /// Verschwunden. The source's old entries are then replaced. A failed read returns without
        /// touching eingebautVorher.
        /// </summary>
        private static void EinbaustellenLesen(string name, GameObject go, CarLoader lader)
        {
            var jetzt = Lesen(name, go, lader);
            if (jetzt == null) return;
            string vorn = name + "/";
            // Copies this source's old entries so the removal loop at the end cannot interfere
            // with the comparison.
            var vorher = eingebautVorher.Where(e => e.Key.StartsWith(vorn)).ToDictionary(e => e.Key, e => e.Value);
            // The first read of a source is only a baseline. Car parts already installed are not
            // filed, but engine stand parts are filed as Aufgetaucht.
            if (bekannteQuellen.Add(name))
            {
                Schreiben(string.Format("START {0}: {1} Einbaustellen, {2} belegt", name, jetzt.Count,
                    jetzt.Count(e => e.Value.Eingebaut)));
                if (name == "Motorstaender")
                    foreach (var e in jetzt.Where(e => e.Value.Eingebaut))
                        Akten.Aufgetaucht("stelle:" + e.Key, Grund(e.Value.Id), e.Value.Zustand);
            }
            else
            {
                foreach (var s in jetzt)
                {
                    if (!vorher.TryGetValue(s.Key, out var alt))
                    {
                        if (Ausfuehrlich) Schreiben("STELLE NEU " + s.Key + " " + s.Value.Id + " " + (s.Value.Eingebaut ? "ein" : "aus") + " " + Prozent(s.Value.Zustand));
                        if (s.Value.Eingebaut) Akten.Aufgetaucht("stelle:" + s.Key, Grund(s.Value.Id), s.Value.Zustand);
                    }
                    else if (alt.Eingebaut != s.Value.Eingebaut)
                    {
                        if (Ausfuehrlich) Schreiben((s.Value.Eingebaut ? "EINGEBAUT" : "AUSGEBAUT") + " " + s.Key + " " + s.Value.Id + " " + Prozent(s.Value.Eingebaut ? s.Value.Zustand : alt.Zustand));
                        // Only real mount changes and condition changes mark the car as touched.
                        // Slots merely appearing or disappearing do not.
                        AutoBeruehrt(s.Key);
                        if (s.Value.Eingebaut) Akten.Aufgetaucht("stelle:" + s.Key, Grund(s.Value.Id), s.Value.Zustand);
                        else Akten.Verschwunden("stelle:" + s.Key, Grund(alt.Id), alt.Zustand);
                    }
                    else if (Math.Abs(alt.Zustand - s.Value.Zustand) > 0.0005f)
                    {
                        // Condition changes beyond 0.05 percentage points mark the car as touched
                        // but are not filed with Akten.
                        AutoBeruehrt(s.Key);
                        if (Ausfuehrlich) Schreiben("PZUSTAND " + s.Key + " " + s.Value.Id + " " + Prozent(alt.Zustand) + " -> " + Prozent(s.Value.Zustand) + " (" + (s.Value.Eingebaut ? "ein" : "aus") + ")");
                    }
                }
                foreach (var t in vorher)
                {
                    if (!jetzt.ContainsKey(t.Key))
                    {
                        if (Ausfuehrlich) Schreiben("STELLE WEG " + t.Key + " " + t.Value.Id);
                        if (t.Value.Eingebaut) Akten.Verschwunden("stelle:" + t.Key, Grund(t.Value.Id), t.Value.Zustand);
                    }
                }
            }
            // Alten Stand dieser Quelle durch den neuen ersetzen.
            foreach (var t in vorher.Keys) eingebautVorher.Remove(t);
            // Stores the new state, so slots missing from this read are gone from eingebautVorher
            // after the removals above.
            foreach (var s in jetzt) eingebautVorher[s.Key] = s.Value;
        }

        /// <summary>
        /// Returns the slot map of one source, or null if reading throws. PartScript slots are
        /// keyed "name/&lt;path&gt;" and car body parts "name/KARO/&lt;part name&gt;". Each value
        /// holds the id, the mounted flag and the condition.
        /// </summary>
        private static Dictionary<string, (string Id, bool Eingebaut, float Zustand)> Lesen(string name, GameObject go, CarLoader lader)
        {
            var jetzt = new Dictionary<string, (string Id, bool Eingebaut, float Zustand)>();
            // Keeps duplicate keys apart by suffix: a second "A/x" becomes "A/x~2" and a third
            // "A/x~3". The suffix depends on the order the components are found.
            void Merken(string schluessel, (string Id, bool Eingebaut, float Zustand) wert)
            {
                string z = schluessel; int n = 2;
                while (jetzt.ContainsKey(z)) z = schluessel + "~" + (n++);
                jetzt[z] = wert;
            }
            try
            {
                // PartScript steckt manchmal unter der Quelle, manchmal tief im Modell.
                var comps = go.GetComponentsInChildren(Il2CppType.Of<PartScript>(), true);
                for (int i = 0; comps != null && i < comps.Length; i++)
                {
                    var ps = comps[i]?.TryCast<PartScript>();
                    if (ps == null) continue;
                    int iid = ps.GetInstanceID();
                    // The PartScript id is cached per instance id, so each instance's id is read
                    // from the game once.
                    if (!idVonTeil.TryGetValue(iid, out var id)) idVonTeil[iid] = id = ps.id;
                    if (string.IsNullOrEmpty(id)) continue;
                    string teil;
                    try { teil = PfadVon(ps); }                    // Objekt kann beim Entladen wegfallen
                    catch (Exception) { continue; }
                    if (Ausfuehrlich)
                    {
                        // The " [getunt]" marker changes the logged id. Grund strips it again
                        // wherever an id goes to Akten or Belegt.
                        try { if (ps.IsTuned()) id += " [getunt]"; }
                        catch (Exception) { }
                    }
                    // Mounted means IsUnmounted is false. Unmounted parts are still stored so that
                    // a later mount shows up as EINGEBAUT.
                    Merken(name + "/" + teil, (id, !ps.IsUnmounted, ps.Condition));
                }
                // Karosserieteile des Wagens bekommen einen eigenen Schluessel.
                var parts = lader?.GetCarParts();
                for (int i = 0; parts != null && i < parts.Count; i++)
                {
                    var cp = parts[i];
                    if (cp == null || string.IsNullOrEmpty(cp.name)) continue;
                    // Body part ids are built as "<carToLoad>-<part name>". In verbose mode the
                    // tuned marker also carries TunedID.
                    string n = lader.carToLoad + "-" + cp.name;
                    if (Ausfuehrlich)
                    {
                        try { if (cp.IsTuned(false)) n += " [getunt " + cp.TunedID + "]"; }
                        catch (Exception) { }
                    }
                    // Needs a CarLoader. For the engine stand lader is null, so only PartScript
                    // slots are read.
                    Merken(name + "/KARO/" + cp.name, (n, !cp.Unmounted, cp.Condition));
                }
            }
            catch (Exception e) { Schreiben("Einbaustellen " + name + " nicht lesbar: " + e.Message); return null; }
            return jetzt;
        }

        // Die Id ohne angehaengten Zusatz in eckigen Klammern.
        private static string Grund(string id)
        {
            // Cuts at the first " [". For example, "x [getunt]" becomes "x", and an id without the
            // marker is returned unchanged.
            int p = id.IndexOf(" [");
            return p < 0 ? id : id.Substring(0, p);
        }
        /// <summary>
        /// Returns the part's transform path below its root, cached per instance. A different root
        /// instance id makes it recompute and store the new path.
        /// </summary>
        private static string PfadVon(PartScript ps)
        {
            // Der Pfad wird je Teil gemerkt, solange die Wurzel dieselbe bleibt.
            var t = ps.transform;
            int iid = ps.GetInstanceID(), wurzel = t.root.GetInstanceID();
            if (pfade.TryGetValue(iid, out var alt) && alt.Bau == wurzel) return alt.Pfad;
            var p = Stelle(t);
            pfade[iid] = (wurzel, p);
            return p;
        }
        // Name und Geschwisterindex je Ebene, bis unter die Wurzel.
        private static string Stelle(Transform t)
        {
            var s = new List<string>();
            // The root itself is left out because the loop stops at the object with no parent. For
            // example, Root > Engine (sibling index 2) > Piston (index 0) gives
            // "Engine#2/Piston#0".
            while (t != null && t.parent != null) { s.Add(t.name + "#" + t.GetSiblingIndex()); t = t.parent; }
            s.Reverse();
            return string.Join("/", s);
        }

        /// <summary>
        /// The last car summary by "&lt;model&gt; Platz &lt;placeNo&gt;". It is null before the
        /// first verbose run and after Tick resets it outside the junkyard.
        /// </summary>
        private static Dictionary<string, string> autosVorher = null;

        // Wert, Preis und Zustand der Autos protokollieren, wenn sie sich
        // aendern.
        private static void AutosVergleichen()
        {
            // Builds one summary string per car from value, price, body and parts condition and
            // the customer flag. A car is logged only when its string differs from the last run,
            // and cars that disappeared are logged as AUTO WEG.
            var jetzt = new Dictionary<string, string>();
            try
            {
                foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<CarLoader>()))
                {
                    var c = o.TryCast<CarLoader>();
                    if (c == null || string.IsNullOrEmpty(c.carToLoad)) continue;
                    // A query that throws leaves "?" or the exception type name in the string, so
                    // the failure itself shows up in the log.
                    string wert = "?", preis = "?", karo = "?", teile = "?";
                    // Die Abfragen koennen werfen; der Fehler steht dann als Befund da.
                    int v;
                    try { v = c.CalcCarValue(); wert = v.ToString(CultureInfo.InvariantCulture); }
                    catch (Exception e) { wert = "Fehler " + e.GetType().Name; }
                    try { v = c.GetCarPrice(); preis = v.ToString(CultureInfo.InvariantCulture); }
                    catch (Exception e) { preis = "Fehler " + e.GetType().Name; }
                    try { karo = Prozent(c.GetBodyCondition()); teile = Prozent(c.GetPartsGlobalCondition()); }
                    catch (Exception) { }
                    jetzt[string.Format("{0} Platz {1}", c.carToLoad, c.placeNo)] =
                        string.Format("CalcCarValue {0}, GetCarPrice {1}, Karosserie {2}, Teile {3}, Kunde {4}", wert, preis, karo, teile, c.customerCar);
                }
            }
            catch (Exception e) { Schreiben("Autos nicht lesbar: " + e.Message); return; }
            foreach (var t in jetzt)
            {
                // On the first run autosVorher is null, so every car is written once.
                if (autosVorher != null && autosVorher.TryGetValue(t.Key, out var alt) && alt == t.Value) continue;
                Schreiben("AUTO " + t.Key + ": " + t.Value);
            }
            if (autosVorher != null) foreach (var t in autosVorher) if (!jetzt.ContainsKey(t.Key)) Schreiben("AUTO WEG " + t.Key);
            autosVorher = jetzt;
        }

        /// <summary>
        /// Invariant culture keeps the decimal point the same on every system, for example 0.1234
        /// gives "12.3%".
        /// </summary>
        private static string Prozent(float z) { return (z * 100f).ToString("0.0", CultureInfo.InvariantCulture) + "%"; }

        /// <summary>
        /// Writes one timestamped line to the log file. When not verbose, only lines starting with
        /// "AKTE" or "===" are kept. Write errors are swallowed.
        /// </summary>
        public static void Schreiben(string zeile)
        {
            // Ohne Ausfuehrlich nur Akten- und Startzeilen.
            if (!Ausfuehrlich && !zeile.StartsWith("AKTE") && !zeile.StartsWith("===")) return;
            try
            {
                var fi = new FileInfo(Pfad);
                // Zu gross: eine Kopie aufheben und neu anfangen.
                if (fi.Exists && fi.Length > 5000000) File.Copy(Pfad, Pfad + ".alt", true);
                if (fi.Exists && fi.Length > 5000000) File.Delete(Pfad);
                // AppendAllText creates the file when it does not exist. Each line gets a
                // millisecond timestamp and ends with "\n".
                File.AppendAllText(Pfad, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}\n", DateTime.Now, zeile));
            }
            catch (Exception) { } // Protokoll ist Nebensache
        }
    }
}
