/*
 * Tracks what each car part has cost by pairing game events that arrive separately: parts
 * vanishing from or appearing at an inventory UID or a mounting spot, money movements, scrap-point
 * changes, repairs and upgrades. The public hooks only queue timestamped entries. Tick, called
 * repeatedly, matches them within short time windows and then moves, creates or charges Akte
 * records in the shared Daten object. Laden loads one JSON file per profile, and Tick writes it
 * back only once the game reports a save made after the first unsaved change. Uebersicht combines
 * purchase price, the game's price, datasheet values read from the UI, per-spot records and
 * service spending into one row per car, plus an engine-stand row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CMS.UI.Logic.Tabs.CarInfo;
using MelonLoader;
using Newtonsoft.Json;
using UnhollowerRuntimeLib;
using UnityEngine;
using UnityEngine.UI;

namespace CMS21_Multiplayer
{
    // --- Akten: welches Teil hat was gekostet -------------------------------------------
    // Die Akte hängt an dem Teil. Und geht mit.
    //
    // Der Zettel je Auto ist die Bilanz: Teile + Dienstleistungen (gehen nicht an ein Teil).
    //
    // Datei je Profil; geschrieben wird erst, wenn das Spiel seit der Änderung gespeichert hat.
    internal static class Akten
    {
        /// <summary>
        /// Holds all persistent state; Laden replaces it as a whole and the save serializes it as a
        /// whole.
        /// </summary>
        static Daten d = new Daten();

        /// <summary>
        /// A value of -1 means no profile is loaded or loading failed; SpeichernWennGespeichert
        /// then never writes, so a file that could not be read is not overwritten.
        /// </summary>
        static int profil = -1;

        /// <summary>
        /// Cost record of one part: Kosten adds up its purchase share, repairs and upgrades in CR.
        /// Unbekannt marks a record created by Holen without a purchase; scrapping such a part adds
        /// nothing to the pot, and MotorUebersicht estimates it instead of trusting it.
        /// </summary>
        public class Akte
        {
            public string Id;
            public int Kosten;
            public List<string> Verlauf = new List<string>();
            public bool Unbekannt;      // ohne Herkunft
        }
        /// <summary>
        /// Per-car spending that is not attached to any part, with its history lines.
        /// </summary>
        public class AutoAkte
        {
            public int Dienstleistungen;
            public List<string> Verlauf = new List<string>();
        }

        /// <summary>
        /// Teile is keyed by inventory UID and Stellen by spot key, which starts with the car key
        /// and "/" (see TeileVon). TopfPunkte and TopfKosten form a pot of scrap points together
        /// with the CR cost of the known-origin parts that earned them.
        /// </summary>
        class Daten
        {
            public int TopfPunkte;
            public long TopfKosten;
            public Dictionary<long, Akte> Teile = new Dictionary<long, Akte>();
            public Dictionary<string, Akte> Stellen = new Dictionary<string, Akte>();
            public Dictionary<string, AutoAkte> Autos = new Dictionary<string, AutoAkte>();
        }

        /// <summary>
        /// A queued vanish or appear. Akte is filled only for vanishes, taken at that moment from
        /// the old place before the place can be reused.
        /// </summary>
        class Ereignis
        {
            public float Zeit;
            public string Ort;
            public string Id;
            public float Zustand;
            public Akte Akte;
        }

        /// <summary>
        /// One file per profile number, so profiles never share records.
        /// </summary>
        static string Pfad(int p) => Path.Combine(MelonUtils.UserDataDirectory, $"CMS21_Akten_p{p}.json");
        /// <summary>
        /// Seconds an unmatched event stays queued; also the largest gap allowed between a shop
        /// purchase and the part it bought.
        /// </summary>
        const float Fenster = 8f;
        /// <summary>
        /// Largest condition difference at which a vanished and an appeared part still count as the
        /// same part.
        /// </summary>
        const float Toleranz = 0.006f;

        /// <summary>
        /// Clears every queue first, so events from the previous profile are never matched against
        /// the new data. On any read or parse error it starts empty with profil -1.
        /// </summary>
        public static void Laden()
        {
            verschwunden.Clear(); aufgetaucht.Clear(); geld.Clear(); schrott.Clear(); repariert.Clear(); aufgewertet.Clear(); ungespeichertSeit = 0;
            try
            {
                profil = Spiel.Profil();
                d = File.Exists(Pfad(profil))
                    ? JsonConvert.DeserializeObject<Daten>(File.ReadAllText(Pfad(profil))) ?? new Daten()
                    : new Daten();
                Lebenslauf.Schreiben($"AKTEN geladen: {d.Teile.Count} Teile, {d.Stellen.Count} Einbaustellen, Topf {d.TopfPunkte} Punkte / {d.TopfKosten} CR");
            }
            catch (Exception e) { d = new Daten(); profil = -1; MelonLogger.Warning("Akten nicht lesbar: " + e.Message); }
        }
        /// <summary>
        /// Time in ticks of the first change since the last write; 0 means nothing is unsaved.
        /// </summary>
        static long ungespeichertSeit;
        /// <summary>
        /// Keeps the earliest change time, so any game save made after that moment allows a write.
        /// </summary>
        static void Geaendert() { if (ungespeichertSeit == 0) ungespeichertSeit = DateTime.UtcNow.Ticks; }
        /// <summary>
        /// Writes only once Spiel.GespeichertSeit reports a save after the first change. If the
        /// write fails, ungespeichertSeit stays set and the next Tick tries again.
        /// </summary>
        static void SpeichernWennGespeichert()
        {
            if (ungespeichertSeit == 0 || profil < 0) return;
            if (!Spiel.GespeichertSeit(profil, ungespeichertSeit)) return;
            try { File.WriteAllText(Pfad(profil), JsonConvert.SerializeObject(d)); Lebenslauf.Schreiben($"AKTEN gespeichert: {d.Teile.Count} Teile, {d.Stellen.Count} Einbaustellen"); ungespeichertSeit = 0; }
            catch (Exception e) { MelonLogger.Warning("Akten nicht schreibbar: " + e.Message); }
        }

        // --- Quellen ----------------------------------------------------------------

        static readonly List<Ereignis> verschwunden = new List<Ereignis>();
        /// <summary>
        /// Queues filled by the hooks and drained by Tick.
        /// </summary>
        static readonly List<Ereignis> aufgetaucht = new List<Ereignis>();
        /// <summary>
        /// Per money event: time, signed amount (spending is negative), kind, whether the player
        /// was on the scrapyard, and the highest UID known at that time, used later to spot parts
        /// created afterwards.
        /// </summary>
        static readonly List<(float t, int betrag, string art, bool schrottplatz, long maxUid)> geld = new List<(float, int, string, bool, long)>();
        static readonly List<(float t, int delta)> schrott = new List<(float, int)>();
        static readonly List<(float t, string ort, string id, float alt, float neu)> repariert = new List<(float, string, string, float, float)>();
        static readonly List<(float t, string ort, string id, int stufe)> aufgewertet = new List<(float, string, string, int)>();
        /// <summary>
        /// Time at which the scrapyard was left while scrapyard expenses were still open; -1 when
        /// no timer runs.
        /// </summary>
        static float rueckkehr = -1f;

        /// <summary>
        /// The record is taken immediately via Nehmen, because by the time Tick runs the place may
        /// already hold another part. Spiel.OhneStelle normalises the id.
        /// </summary>
        public static void Verschwunden(string ort, string id, float zustand)
            => verschwunden.Add(new Ereignis { Zeit = Time.unscaledTime, Ort = ort, Id = Spiel.OhneStelle(id), Zustand = zustand, Akte = Nehmen(ort) });
        public static void Aufgetaucht(string ort, string id, float zustand)
            => aufgetaucht.Add(new Ereignis { Zeit = Time.unscaledTime, Ort = ort, Id = Spiel.OhneStelle(id), Zustand = zustand });
        /// <summary>
        /// Spending already booked by this class is absorbed here; everything else is queued with
        /// the current scrapyard state and highest UID.
        /// </summary>
        public static void Geld(int betrag, string art)
        {
            // Eine selbst gebuchte Ausgabe kommt noch einmal als Geld zurück; innerhalb von 30 s nicht doppelt zählen.
            int i = selbstGebucht.FindIndex(x => x.betrag == betrag && Time.unscaledTime - x.t < 30f);
            // Only one matching booking is consumed, so a second equal amount inside the window is
            // still counted.
            if (i >= 0) { selbstGebucht.RemoveAt(i); return; }
            geld.Add((Time.unscaledTime, betrag, art, Lebenslauf.AufSchrottplatz, Lebenslauf.HoechsteUid));
        }
        /// <summary>
        /// Amounts this class has already booked itself, with their time.
        /// </summary>
        static readonly List<(float t, int betrag)> selbstGebucht = new List<(float, int)>();
        public static void SelbstGebucht(int betrag) => selbstGebucht.Add((Time.unscaledTime, betrag));

        // Eigene F7-Reparaturen stehen mit Kosten in der Akte; Repariert() zählt sie danach nicht noch einmal.
        static readonly Dictionary<string, float> selbstRepariert = new Dictionary<string, float>();
        /// <summary>
        /// Books an F7 repair straight onto the record at "uid:" plus the uid; Holen creates an
        /// Unbekannt record if the part has none yet.
        /// </summary>
        public static void ReparaturF7(long uid, string id, float alt, float neu, int kosten, int schritte)
        {
            string ort = "uid:" + uid;
            // Remembered so that Repariert skips the game's own repair event for the same place
            // within 60 s.
            selbstRepariert[ort] = Time.unscaledTime;
            var akte = Holen(ort, Spiel.OhneStelle(id));
            akte.Kosten += kosten;
            // Example history entry: alt 0.4 and neu 1.0 read "40 % -> 100 %".
            akte.Verlauf.Add($"{Heute()} repariert (F7, {schritte} Schritte) {Prozent(alt)} -> {Prozent(neu)} für {kosten} CR");
            Lebenslauf.Schreiben($"AKTE {id} repariert F7: +{kosten} CR, jetzt {akte.Kosten} CR");
            Geaendert();
        }

        /// <summary>
        /// Positive delta means points gained by scrapping, negative means points spent.
        /// </summary>
        public static void Schrott(int delta) => schrott.Add((Time.unscaledTime, delta));

        // --- Zettel je Inventarteil ----------------------------------------------
        public static void Repariert(string ort, string id, float alt, float neu)
        {
            // Der Klick per F7 steht schon in der Akte, mit Kosten; nicht doppelt zählen.
            if (selbstRepariert.TryGetValue(ort, out float t) && Time.unscaledTime - t < 60f) { selbstRepariert.Remove(ort); return; }
            // The id is normalised via Spiel.OhneStelle before queuing; the cost is matched later
            // in Tick.
            repariert.Add((Time.unscaledTime, ort, Spiel.OhneStelle(id), alt, neu));
        }

        /// <summary>
        /// Queued until Tick finds the scrap-point spending within 2 s.
        /// </summary>
        public static void Aufgewertet(string ort, string id, int stufe)
            => aufgewertet.Add((Time.unscaledTime, ort, Spiel.OhneStelle(id), stufe));

        // --- Zustand -------------------------------------------------------------

        // Getunte Teile tragen "t_" vor der Id; für den Vergleich zählt das Teil selbst.
        static string OhneTuning(string id)
            => id != null && id.StartsWith("t_") ? id.Substring(2) : id;

        /// <summary>
        /// Example: "t_abc" and "abc" count as the same part; two nulls are equal too.
        /// </summary>
        static bool GleicheId(string a, string b) => a == b || OhneTuning(a) == OhneTuning(b);

        /// <summary>
        /// Order of the passes matters: moves are matched first, so a relocated part is not taken
        /// for a new purchase; older scrapyard expenses are dropped before purchases are
        /// distributed; repair matching (2 s window) runs before the service pass, which only takes
        /// expenses older than 2.5 s.
        /// </summary>
        public static void Tick()
        {
            float jetzt = Time.unscaledTime;

            // Inventarwechsel: gleiche Teilart, passender Zustand, nur innerhalb des Fensters
            foreach (var auf in aufgetaucht.ToList())
            {
                // Takes the first vanish of the same part within the tolerance; example: condition
                // 0.500 vanished and 0.505 appeared differ by 0.005, which is within 0.006.
                var v = verschwunden.FirstOrDefault(x => GleicheId(x.Id, auf.Id) && Math.Abs(x.Zustand - auf.Zustand) <= Toleranz);
                if (v == null) continue;
                verschwunden.Remove(v); aufgetaucht.Remove(auf);
                // Without a record, or when the part reappears at the same place, the pair is only
                // consumed.
                if (v.Akte != null && v.Ort != auf.Ort)
                {
                    // The old key is removed before the record is stored under the new one, so the
                    // record never sits at two places.
                    Entfernen(v.Ort);
                    v.Akte.Verlauf.Add($"{Heute()} {Wohin(v.Ort, auf.Ort)}");
                    Ablegen(auf.Ort, v.Akte);
                    Lebenslauf.Schreiben($"AKTE {v.Akte.Id}: {v.Ort} -> {auf.Ort} ({v.Akte.Kosten} CR)");
                    Geaendert();
                }
            }

            // Auf dem Schrottplatz zählt nur die letzte Ausgabe für Teile; frühere ohne Teile
            // gelten als Autokauf.
            var platz = geld.Where(x => x.schrottplatz && x.betrag < 0).ToList();
            // Keeps only the latest scrapyard spending; example: with three negative scrapyard
            // entries the first two are dropped as car purchases.
            foreach (var g in platz.Take(Math.Max(0, platz.Count - 1)))
            {
                geld.Remove(g);
                Lebenslauf.Schreiben($"AKTEN Schrottplatz-Ausgabe {g.betrag} CR ohne Teile (Autokauf?)");
            }
            // Nach dem Verlassen des Schrottplatzes bleiben offene Ausgaben noch 15 Sekunden stehen.
            if (Lebenslauf.AufSchrottplatz == false && geld.Any(x => x.schrottplatz))
            {
                // The first Tick after leaving starts the 15 s timer; every later Tick compares
                // against it.
                if (rueckkehr < 0) rueckkehr = jetzt;
                else if (jetzt - rueckkehr > 15f)
                {
                    foreach (var g in geld.Where(x => x.schrottplatz).ToList())
                        Lebenslauf.Schreiben($"AKTEN Schrottplatz-Ausgabe {g.betrag} CR: keine neuen Teile gefunden");
                    geld.RemoveAll(x => x.schrottplatz);
                }
            }
            else rueckkehr = -1;
            // Purchase pass: shop buys, trades and scrapyard spending are charged to parts whose
            // UID is newer than any known at payment time.
            foreach (var g in geld.Where(g => g.betrag < 0 && (g.art == "kauf_teil" || g.art == "tausch" || g.schrottplatz)).ToList())
            {
                // Teile, die nach der Ausgabe entstanden sind: Uid über der höchsten zur Kaufzeit,
                // außerhalb des Schrottplatzes zudem innerhalb des Fensters.
                var kandidaten = aufgetaucht.Where(a => a.Ort.StartsWith("uid:") && long.TryParse(a.Ort.Substring(4), out var u) && u > g.maxUid
                    && (g.schrottplatz || Math.Abs(a.Zeit - g.t) <= Fenster)).ToList();
                // Without candidates the expense stays queued until parts appear or it expires.
                if (kandidaten.Count == 0) continue;
                geld.Remove(g);
                // The negative amount becomes a positive sum; the label records scrapyard, trade
                // or shop.
                Verteilen(kandidaten, -g.betrag, g.schrottplatz ? "Schrottplatz" : g.art == "tausch" ? "von Mitspieler" : "Shop");
                // Candidates are consumed so a later expense cannot claim the same parts.
                foreach (var k in kandidaten) aufgetaucht.Remove(k);
                Geaendert();
            }

            // Reparatur: die Ausgabe dazu kommt innerhalb von 2 Sekunden.
            foreach (var g in repariert.ToList())
            {
                // When nothing matches, FirstOrDefault returns the default tuple with betrag 0;
                // matched entries are always negative, so betrag 0 means no match.
                var f = geld.FirstOrDefault(x => x.betrag < 0 && Math.Abs(x.t - g.t) <= 2f);
                // An unmatched repair keeps waiting for up to 8 s before being dropped.
                if (f.betrag == 0) { if (jetzt - g.t > 8f) repariert.Remove(g); continue; }
                geld.Remove(f); repariert.Remove(g);
                // A part without a record gets an Unbekannt one, so repair costs are still kept.
                var a = Holen(g.ort, g.id);
                a.Kosten += -f.betrag;
                a.Verlauf.Add($"{Heute()} repariert {Prozent(g.alt)} -> {Prozent(g.neu)} für {-f.betrag} CR");
                Lebenslauf.Schreiben($"AKTE {g.id} repariert: +{-f.betrag} CR, jetzt {a.Kosten} CR");
                // Passes the part name and the repair summary to Oberflaeche.Band with 8 as the
                // last argument.
                Oberflaeche.Band(Spiel.Teilname(g.id), $"{Prozent(g.alt)} -> {Prozent(g.neu)} für {-f.betrag} CR", 8f);
                Geaendert();
            }

            // Aufwertung: bezahlt mit Schrottpunkten; die Kosten kommen anteilig aus dem Topf.
            foreach (var g in aufgewertet.ToList())
            {
                // Same no-match check as for repairs: the default tuple has delta 0.
                var f = schrott.FirstOrDefault(x => x.delta < 0 && Math.Abs(x.t - g.t) <= 2f);
                if (f.delta == 0) { if (jetzt - g.t > 8f) aufgewertet.Remove(g); continue; }
                schrott.Remove(f); aufgewertet.Remove(g);
                int punkte = -f.delta;
                // Charges the pot proportionally. Example: pot 100 points / 2000 CR, 30 points
                // spent gives round(2000 × 30 / 100) = 600 CR, leaving 70 / 1400. Spending more
                // than the pot holds is capped at the whole pot cost; an empty pot charges 0.
                int kosten = d.TopfPunkte > 0 ? (int)Math.Round((double)d.TopfKosten * Math.Min(punkte, d.TopfPunkte) / d.TopfPunkte) : 0;
                d.TopfKosten -= kosten;
                d.TopfPunkte = Math.Max(0, d.TopfPunkte - punkte);
                var a = Holen(g.ort, g.id);
                a.Kosten += kosten;
                a.Verlauf.Add($"{Heute()} aufgewertet auf {g.stufe} Stern(e): {punkte} Punkte (~{kosten} CR)");
                Lebenslauf.Schreiben($"AKTE {g.id} aufgewertet: {punkte} Punkte = {kosten} CR, Topf jetzt {d.TopfPunkte}/{d.TopfKosten}");
                Oberflaeche.Band(Spiel.Teilname(g.id), $"{g.stufe} Stern(e) für {punkte} Punkte (~{kosten} CR)", 8f);
                Geaendert();
            }

            // Verschrottung: das Teil ist weg; bei bekannter Herkunft steigt der Topf um Punkte und Kosten.
            foreach (var g in schrott.Where(x => x.delta > 0).ToList())
            {
                // Scrapping is matched to any UID vanish within 2 s; the record taken at that
                // vanish decides what enters the pot.
                var v = verschwunden.FirstOrDefault(x => x.Ort.StartsWith("uid:") && Math.Abs(x.Zeit - g.t) <= 2f);
                if (v == null) { if (jetzt - g.t > 8f) schrott.Remove(g); continue; }
                schrott.Remove(g); verschwunden.Remove(v);
                Entfernen(v.Ort);
                int kosten = v.Akte?.Kosten ?? 0;
                // Missing or unknown-origin records add nothing, so the pot's cost per point comes
                // only from parts with a known price.
                if (v.Akte != null && !v.Akte.Unbekannt) { d.TopfPunkte += g.delta; d.TopfKosten += kosten; }
                Lebenslauf.Schreiben($"AKTE {v.Id} verschrottet: +{g.delta} Punkte, {kosten} CR in den Topf ({d.TopfPunkte}/{d.TopfKosten})");
                Oberflaeche.Band(Spiel.Teilname(v.Id), $"verschrottet: +{g.delta} Punkte" + (kosten > 0 ? $" (hatte {kosten} CR gekostet)" : ""), 8f);
                Geaendert();
            }

            // Dienstleistungen: übrige Ausgaben gehen an das zuletzt bearbeitete Auto,
            // wenn es höchstens 15 Sekunden her ist.
            foreach (var g in geld.Where(x => x.betrag < 0 && !x.schrottplatz && x.art != "kauf_teil" && x.art != "tausch" && jetzt - x.t > 2.5f).ToList())
            {
                // Services: spending that is not a part purchase, not on the scrapyard and older
                // than 2.5 s.
                geld.Remove(g);
                string schl = Lebenslauf.LetztesAuto;
                // Counted only if a car was worked on no more than 15 s before the spending;
                // otherwise it is logged and dropped.
                if (schl == null || g.t - Lebenslauf.LetztesAutoZeit > 15f)
                {
                    Lebenslauf.Schreiben($"AKTEN Ausgabe {g.betrag} CR ({g.art ?? "-"}) ohne Auto");
                    continue;
                }
                // Creates the car's record on first use.
                if (!d.Autos.TryGetValue(schl, out AutoAkte auto)) d.Autos[schl] = auto = new AutoAkte();
                auto.Dienstleistungen += -g.betrag;
                // Dienstleistungen in derselben Minute werden zu einem Posten zusammengefasst.
                string zuletzt = Heute();
                // Heute() has minute resolution, so spending in the same minute rewrites the last
                // line instead of adding one.
                if (auto.Verlauf.Count > 0 && auto.Verlauf[auto.Verlauf.Count - 1].StartsWith(zuletzt + " Dienstleistung"))
                {
                    // The line reads date, time, "Dienstleistung", amount, "CR", so index 3 is the
                    // amount; example: 120 already booked plus 80 new is rewritten as 200.
                    var teile = auto.Verlauf[auto.Verlauf.Count - 1].Split(' ');
                    int vorher = int.TryParse(teile[3], out int x) ? x : 0;
                    auto.Verlauf[auto.Verlauf.Count - 1] = $"{zuletzt} Dienstleistung {vorher + -g.betrag} CR";
                }
                else auto.Verlauf.Add($"{zuletzt} Dienstleistung {-g.betrag} CR");
                Lebenslauf.Schreiben($"AKTEN Dienstleistung {-g.betrag} CR -> {schl} (jetzt {auto.Dienstleistungen} CR)");
                Geaendert();
            }

            // Vanishes older than the window count as gone unless the UID is still in the
            // inventory.
            foreach (var v in verschwunden.ToList().Where(v => jetzt - v.Zeit > Fenster))
            {
                verschwunden.Remove(v);
                if (v.Akte == null) continue;
                // Steht die Uid noch im Inventar, ist das Teil nicht weg.
                if (v.Ort.StartsWith("uid:") && long.TryParse(v.Ort.Substring(4), out long u) && Lebenslauf.UidDa(u)) continue;
                // Only the record is dropped; the pot is not touched here.
                Entfernen(v.Ort);
                Lebenslauf.Schreiben($"AKTE {v.Id} ist weg ({v.Ort}, {v.Akte.Kosten} CR)");
                Geaendert();
            }
            // Scrapyard money is excluded from the age cleanup; it leaves only through the
            // purchase pass or the 15 s timer.
            aufgetaucht.RemoveAll(a => jetzt - a.Zeit > Fenster);
            geld.RemoveAll(g => !g.schrottplatz && jetzt - g.t > Fenster);
            schrott.RemoveAll(s => jetzt - s.t > Fenster);
            // Persists at the end of every Tick once the game has saved.
            SpeichernWennGespeichert();
        }

        /// <summary>
        /// Splits summe across new parts weighted by list price times condition, with condition
        /// floored at 0.05. Max(1, ...) keeps each weight positive, so the division never sees
        /// zero. The last part gets the remainder so the shares add up exactly; example: 100 CR
        /// over three equal weights gives 33, 33, 34.
        /// </summary>
        static void Verteilen(List<Ereignis> teile, int summe, string herkunft)
        {
            // Nach Listenpreis mal Zustand (Zustand mindestens 5 %).
            var gew = teile.Select(t => Math.Max(1, Spiel.Listenpreis(t.Id) * Math.Max(0.05, t.Zustand))).ToList();
            double rest = gew.Sum();
            int vergeben = 0;
            for (int i = 0; i < teile.Count; i++)
            {
                int anteil = i == teile.Count - 1 ? summe - vergeben : (int)Math.Round(summe * gew[i] / rest);
                vergeben += anteil;
                // A new record with known origin replaces whatever record was at that place.
                var a = new Akte { Id = teile[i].Id, Kosten = anteil };
                a.Verlauf.Add($"{Heute()} gekauft ({herkunft}) {Prozent(teile[i].Zustand)} für {anteil} CR");
                Ablegen(teile[i].Ort, a);
                Lebenslauf.Schreiben($"AKTE {teile[i].Id} gekauft ({herkunft}): {anteil} CR von {summe} @{teile[i].Ort}");
            }
        }

        // --- Bilanz je Auto ------------------------------------------------------

        static CarSummaryTab datenblatt;
        /// <summary>
        /// Returns the cached tab if it still exists; the check runs inside try because touching a
        /// destroyed native object can throw. Otherwise it searches all loaded instances, including
        /// inactive ones, and takes the first that belongs to a valid scene.
        /// </summary>
        static CarSummaryTab Datenblatt()
        {
            try { if (datenblatt != null && datenblatt.gameObject != null) return datenblatt; } catch (Exception) { }
            datenblatt = null;
            var all = Resources.FindObjectsOfTypeAll(Il2CppType.Of<CarSummaryTab>());
            for (int i = 0; all != null && i < all.Length; i++)
            {
                var c = all[i]?.TryCast<CarSummaryTab>();
                if (c != null && c.gameObject.scene.IsValid()) { datenblatt = c; break; }
            }
            return datenblatt;
        }

        /// <summary>
        /// Strips rich-text tags, joins all digits and takes the sign from a leading minus;
        /// example: "&lt;b&gt;-1,250 CR&lt;/b&gt;" gives -1250. Returns null for null or empty
        /// text, no digits, or a number too large for int.
        /// </summary>
        static int? Betrag(Text t)
        {
            string s = t == null ? null : System.Text.RegularExpressions.Regex.Replace(t.text ?? "", "<[^>]*>", "");
            if (string.IsNullOrEmpty(s)) return null;
            string zif = new string(s.Where(char.IsDigit).ToArray());
            return zif.Length > 0 && int.TryParse(zif, out int r)
                ? (s.TrimStart().StartsWith("-") ? -r : r) : (int?)null;
        }

        /// <summary>
        /// Last accepted tuning, bonus and price per car key, held in memory only.
        /// </summary>
        static readonly Dictionary<string, (int tuning, int bonus, int wert)> datenblattWerte = new Dictionary<string, (int, int, int)>();
        /// <summary>
        /// Reads tuning and condition bonus from the car summary tab when it shows this car, then
        /// copies the stored values into the row.
        /// </summary>
        static void DatenblattLesen(CarLoader c, AutoUebersicht u)
        {
            try
            {
                var sc = Datenblatt();
                // Kein eigenes Datenblatt offen -> bleiben die letzten Werte. Übernommen wird nur,
                // wenn Teile + Karosserie zum Preis des Spiels passen.
                if (sc != null && sc.currentCarLoader != null && sc.currentCarLoader.Pointer == c.Pointer)
                {
                    var teile = Betrag(sc.partsValue);
                    var karosserie = Betrag(sc.bodyValue);
                    var tuning = Betrag(sc.tuningValue);
                    var bonus = Betrag(sc.restorationBonusValue);
                    // Accepted only when parts plus body match the game's price within 2 CR, which
                    // shows the tab holds this car's current figures.
                    if (teile.HasValue && karosserie.HasValue && tuning.HasValue && bonus.HasValue && Math.Abs(teile.Value + karosserie.Value - u.Wert) <= 2)
                    {
                        var neu = (tuning.Value, bonus.Value, u.Wert);
                        // Logs only when the values differ from the stored ones.
                        if (!(datenblattWerte.TryGetValue(u.Schluessel, out var alt) && alt.Item1 == neu.Item1 && alt.Item2 == neu.Item2 && alt.Item3 == neu.Item3))
                            MelonLogger.Msg($"Datenblatt {u.Name}: Teile {teile} Karosserie {karosserie} Tuning {tuning} Zustandsbonus {bonus} "
                                + $"(Felder: sellPrice {sc.sellPrice}, restorationBonus {sc.restorationBonus}, carValuee {sc.carValuee})");
                        datenblattWerte[u.Schluessel] = neu;
                    }
                }
            }
            catch (Exception e) { MelonLogger.Warning("Datenblatt lesen: " + e.Message); }
            // Stored values apply only while the car's price is still within 2 CR of the price
            // they were read at; otherwise DatenblattBekannt stays false.
            if (datenblattWerte.TryGetValue(u.Schluessel, out var a) && Math.Abs(a.wert - u.Wert) <= 2)
            { u.Tuning = a.tuning; u.Zustandsbonus = a.bonus; u.DatenblattBekannt = true; }
        }

        // --- Kosten-Übersicht je Auto --------------------------------------------
        // Je Auto: Kaufpreis, Akten der Einbaustellen, Dienstleistungen.

        static readonly Dictionary<CarFrom, string> herkunft = new Dictionary<CarFrom, string>
        {
            [CarFrom.Scrapyard] = "Schrottplatz", [CarFrom.Scrapbarn] = "Scheune", [CarFrom.Order] = "Auftrag",
            [CarFrom.Mission] = "Mission", [CarFrom.Auction] = "Auktion", [CarFrom.Dealer] = "Autohaus",
        };

        // Die Akten der Einbaustellen eines Autos.
        public static List<KeyValuePair<string, Akte>> TeileVon(string auto)
            => d.Stellen.Where(s => s.Key.StartsWith(auto + "/")).ToList();
        /// <summary>
        /// Returns 0 for a car without service records.
        /// </summary>
        public static int DienstleistungenVon(string auto)
            => d.Autos.TryGetValue(auto, out var a) ? a.Dienstleistungen : 0;

        /// <summary>
        /// One row of the overview. Einsatz is purchase plus recorded parts plus services, and
        /// Total adds estimated parts (engine stand) to the recorded ones.
        /// </summary>
        public class AutoUebersicht
        {
            public string Schluessel, Name, Herkunft;
            public int Kaufpreis, Wert, Dienst, OhneAkte;
            public int Tuning, Zustandsbonus; public bool DatenblattBekannt;
            public int Motor, Karosserie, Rest;
            public bool IstMotor;
            public int Geschaetzt;
            public int Verkaufswert => Wert + Tuning + Zustandsbonus;
            public int Teile => Motor + Karosserie + Rest;
            public int Einsatz => Kaufpreis + Teile + Dienst;
            public int Total => Teile + Geschaetzt;
            public List<(string teil, int kosten, string quelle)> Liste = new List<(string, int, string)>();
        }

        /// <summary>
        /// One row per loaded car, skipping customer cars and empty loaders; the engine stand row
        /// always comes first. Errors in single fields are ignored, and an error in the loop keeps
        /// the rows built so far.
        /// </summary>
        public static List<AutoUebersicht> Uebersicht()
        {
            var alle = new List<AutoUebersicht>();
            try
            {
                foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<CarLoader>()))
                {
                    var c = o.TryCast<CarLoader>();
                    if (c == null || string.IsNullOrEmpty(c.carToLoad) || c.customerCar) continue;
                    var u = new AutoUebersicht { Schluessel = Lebenslauf.AutoSchluessel(c), Name = c.carToLoad };
                    try { string n = c.GetName(); if (!string.IsNullOrEmpty(n)) u.Name = n; } catch (Exception) { }
                    try
                    {
                        var info = c.CarInfoData;
                        u.Kaufpreis = info.BuyPrice;
                        u.Herkunft = herkunft.TryGetValue(info.CarFrom, out var h) ? h : "";
                    }
                    catch (Exception) { }
                    // Verkaufswert, vom Spiel gerechnet
                    try { u.Wert = c.GetCarPrice(); } catch (Exception) { }
                    // Tuning + Zustands-Bonus aus dem Datenblatt
                    DatenblattLesen(c, u);
                    u.Dienst = DienstleistungenVon(u.Schluessel);
                    var teile = TeileVon(u.Schluessel);
                    foreach (var t in teile)
                    {
                        // Spot key without the car prefix: "KARO/" counts as body, a name
                        // containing "engine" in any case as engine, everything else as rest.
                        string stelle = t.Key.Substring(u.Schluessel.Length + 1);
                        string methode = stelle.StartsWith("KARO/") ? "Karosserie"
                            : stelle.IndexOf("engine", StringComparison.OrdinalIgnoreCase) >= 0 ? "Motor" : "Fahrwerk & Rest";
                        if (methode == "Motor") u.Motor += t.Value.Kosten; else if (methode == "Karosserie") u.Karosserie += t.Value.Kosten; else u.Rest += t.Value.Kosten;
                        u.Liste.Add((Spiel.Teilname(t.Value.Id), t.Value.Kosten, methode));
                    }
                    // Most expensive part first.
                    u.Liste.Sort((a, b) => b.kosten.CompareTo(a.kosten));
                    // Eingebaut, aber ohne Akte
                    u.OhneAkte = Math.Max(0, Lebenslauf.BelegteStellen(u.Schluessel) - teile.Count);
                    alle.Add(u);
                }
            }
            catch (Exception e) { MelonLogger.Warning("Kosten-Uebersicht: " + e.Message); }
            // Sorted by name in the current culture; the engine row is inserted afterwards so it
            // stays on top.
            alle = alle.OrderBy(a => a.Name, StringComparer.CurrentCulture).ToList();
            try { var motor = MotorUebersicht(); if (motor != null) alle.Insert(0, motor); }
            catch (Exception e) { MelonLogger.Warning("Kosten-Uebersicht Motor: " + e.Message); }
            return alle;
        }

        // Motor auf dem Ständer: Akte je Stelle, sonst aus dem Neupreis geschätzt.
        static AutoUebersicht MotorUebersicht()
        {
            // Returns null when nothing is mounted on the stand.
            var belegt = Lebenslauf.Belegt("Motorstaender");
            if (belegt.Count == 0) return null;
            string motor = Spiel.MotorAufStaender(out var ersatz);
            var u = new AutoUebersicht { Schluessel = "Motorstaender", IstMotor = true,
                Name = "Motor: " + (motor != null ? Spiel.Teilname(motor) : "auf dem Ständer") };
            var getunt = Lebenslauf.GetunteAmStaender();
            foreach ((string stelle, string id) bel in belegt)
            {
                // a stays null when the spot has no record.
                d.Stellen.TryGetValue(bel.stelle, out var a);
                if (a != null && !a.Unbekannt)
                {
                    u.Motor += a.Kosten; u.Liste.Add((Spiel.Teilname(bel.id), a.Kosten, "Akte"));
                    continue;
                }
                bool getuntMotor = getunt.Contains(bel.stelle);
                // A tuned part uses the tuned new price first and falls back to the plain one when
                // that is 0.
                int neu = getuntMotor ? Spiel.Neupreis("t_" + bel.id) : 0;  // Tuning ist ein eigener Preis
                // An unknown-origin record's repair and upgrade costs are added to the estimate;
                // example: new price 300 plus 50 recorded gives 350.
                neu = (neu > 0 ? neu : Spiel.Neupreis(bel.id)) + (a != null ? a.Kosten : 0);
                u.Geschaetzt += neu;
                u.OhneAkte++;
                u.Liste.Add((Spiel.Teilname(getuntMotor ? "t_" + bel.id : bel.id), neu, "geschätzt"));
            }
            u.Liste.Sort((a, b) => b.kosten.CompareTo(a.kosten));
            return u;
        }

        // --- Zuordnung -------------------------------------------------------------

        static Akte Nehmen(string ort)
        {
            // A "uid:<number>" place reads Teile and a "stelle:<key>" place reads Stellen; any
            // other format gives null. The record is not removed.
            Akte a = null;
            if (ort.StartsWith("uid:") && long.TryParse(ort.Substring(4), out long u)) d.Teile.TryGetValue(u, out a);
            else if (ort.StartsWith("stelle:")) d.Stellen.TryGetValue(ort.Substring(7), out a);
            return a;
        }
        /// <summary>
        /// Same place formats as Nehmen; other formats are ignored.
        /// </summary>
        static void Entfernen(string ort)
        {
            if (ort.StartsWith("uid:") && long.TryParse(ort.Substring(4), out long u)) d.Teile.Remove(u);
            else if (ort.StartsWith("stelle:")) d.Stellen.Remove(ort.Substring(7));
        }
        /// <summary>
        /// Overwrites any record already stored at that place.
        /// </summary>
        static void Ablegen(string ort, Akte a)
        {
            if (ort.StartsWith("uid:") && long.TryParse(ort.Substring(4), out long u)) d.Teile[u] = a;
            else if (ort.StartsWith("stelle:")) d.Stellen[ort.Substring(7)] = a;
        }
        /// <summary>
        /// Returns the existing record, or stores and returns a new Unbekannt placeholder.
        /// </summary>
        static Akte Holen(string ort, string id)
        {
            var a = Nehmen(ort);
            if (a != null) return a;
            a = new Akte { Id = id, Unbekannt = true };
            a.Verlauf.Add($"{Heute()} erste Spur (Herkunft unbekannt)");
            Ablegen(ort, a);
            return a;
        }
        /// <summary>
        /// History text for a move; between two UIDs only the new UID is named.
        /// </summary>
        static string Wohin(string von, string nach)
        {
            bool v = von.StartsWith("stelle:"), n = nach.StartsWith("stelle:");
            if (!v && n) return "eingebaut: " + nach.Substring(7);
            if (v && !n) return "ausgebaut: " + von.Substring(7);
            if (v && n) return "umgesetzt: " + von.Substring(7) + " -> " + nach.Substring(7);
            return "umgelagert (neue UID " + nach.Substring(4) + ")";
        }
        /// <summary>
        /// Local time with minute resolution, which also sets the merge step for service lines.
        /// </summary>
        static string Heute() => DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        /// <summary>
        /// Condition as a fraction to whole percent; example: 0.456 gives "46 %".
        /// </summary>
        static string Prozent(float z) => (z * 100f).ToString("0", CultureInfo.InvariantCulture) + " %";
    }
}
