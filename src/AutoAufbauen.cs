using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

namespace CMS21_Multiplayer
{
    /// <summary>
    /// Mechanik-Service: baut das AUSgebaute wieder ein. Pro PartScript passt es der Reihe nach:
    ///   1. eine Gruppe aus dem Inventar (bei Felgenstellen nach dem Radmass der Achse),
    ///   2. eine aus einzelnen Inventar-Items gebaute Gruppe fuer die Stelle und ihre leeren Kinder,
    ///   3. ein einzelnes Item aus dem Inventar.
    /// Teile, auf denen noch ein ausgebautes Teil sitzt (blockedBy), und Teile, deren Tragwerk noch
    /// aus ist, kommen erst spaeter dran. Alle Schrauben werden ganz angezogen.
    /// </summary>
    internal static class AutoAufbauen
    {
        /// <summary>
        /// The price per part has to match AutoZerlegen.PreisJeTeil so taking apart and putting
        /// back cost the same.
        /// </summary>
        public const int PreisJeTeil = 100;       // muss AutoZerlegen.PreisJeTeil treffen
        const long MsProBild = 30;
        /// <summary>
        /// The layer number of removed body parts; EbeneRichten moves children found on it back to
        /// the body layer.
        /// </summary>
        const int EbeneAbgenommen = 24;

        private class Lauf
        {
            public CarLoader Car;
            public List<PartScript> Teile;
            public Dictionary<PartScript, string> Pfad;      // Kinderstelle im Auto
            public Dictionary<PartScript, PartScript> Eltern; // laengster Teile-Pfad, der drueberliegt
            public Dictionary<PartScript, List<PartScript>> SitztAuf; // andere liegen drauf (blockedBy)
            public HashSet<string> Fehlt = new HashSet<string>();
            public int Rein, AusAmStart;
            public bool Weiter;
            public GameInventory Gi;
            public HashSet<PartScript> Nur;     // nur die Teile des Abschnitts
            public Dictionary<char, string> AchsMass = new Dictionary<char, string>(); // Radmass der Vorder- und Hinterraeder
            public List<string> Hinweise = new List<string>(); // warum etwas fehlt, fuer die Rueckmeldung
            public int Durchgang = 1;
            public Stopwatch Uhr = Stopwatch.StartNew();
        }
        private static Lauf lauf;

        /// Hoechstens so viele Teile je Aufruf, 0 = alle.
        public static int HoechstensJeAufruf = 0;
        /// Der Lauf gehoert gerade zum Angestellten; nur dann raeumt `AngestelltenLaufVerwerfen` auf.
        public static bool VomAngestellten;

        /// Die Hinweise des letzten fertigen Laufs.
        public static List<string> Hinweise = new List<string>();

        public static bool Laeuft { get { return lauf != null; } }

        /// Haelt der Spieler gerade ein Autoteil zum Einbauen? `false`, wenn GameScript fehlt.
        public static bool SpielerBautEin
        {
            get
            {
                try { return GameScript.Get() != null && GameScript.Get().SelectedToMount != null; }
                catch (Exception) { return false; }
            }
        }

        /// Verwirft einen laufenden Lauf des Angestellten.
        public static void AngestelltenLaufVerwerfen()
        {
            // Only a run started for the employee is dropped; a player's run keeps going.
            if (lauf == null || !VomAngestellten) return;

            MelonLoader.MelonLogger.Msg("Auto aufbauen " + lauf.Car?.carToLoad +
                ": Lauf des Angestellten verworfen, " + lauf.Rein + " eingebaut");
            lauf = null;
            VomAngestellten = false;
        }

        /// Pfad aus hoechstens vier Ebenen vom Teil nach oben.
        public static string Pfad(PartScript ps)
        {
            List<string> p = new List<string>();
            // Only the part and three ancestors are used, so two parts with the same last four
            // names get the same path and share Fehlt and Eltern entries.
            for (var t = ps.transform; t != null && p.Count < 4; t = t.parent) p.Add(t.name);
            p.Reverse();
            return string.Join("/", p);
        }

        /// Passt das Item zur Stelle? Exakt oder ueber `IsTuning` in beide Richtungen.
        static readonly Dictionary<string, bool> passtMerk = new Dictionary<string, bool>();
        static bool Passt(GameInventory gi, string stelle, string id)
        {
            // An equal ID fits without asking the game, even when gi is null.
            if (id == stelle) return true;
            if (gi == null || stelle == null || id == null) return false;

            // Results are cached for the whole session by "stelle|id"; an exception from IsTuning
            // counts as no fit and is cached too.
            string a = stelle + "|" + id;
            bool v;
            if (passtMerk.TryGetValue(a, out v)) return v;

            bool r = false;
            try { r = gi.IsTuning(stelle, id, false); } catch (Exception) { }
            // The tuning relation is tried in both directions, so a stock slot accepts a tuned
            // item and a tuned slot accepts the stock one.
            if (!r) { try { r = gi.IsTuning(id, stelle, false); } catch (Exception) { } }
            return passtMerk[a] = r;
        }

        /// `nachher` schreibt auch, wenn die Kennung schon stimmt, und setzt bei Fehlschlag keine TunedID.
        static void Kennung(PartScript ps, string id, bool nachher = false)
        {
            if (ps == null || id == null) return;
            // Without `nachher` a matching tuned ID is left alone; if TunePart fails, SetTunedID
            // forces the ID so the mount takes the chosen item.
            if (!nachher && id == ps.GetIDWithTuned()) return;
            bool ok = false;
            try { ok = ps.TunePart(id, true); }
            catch (Exception e)
            {
                if (nachher) MelonLoader.MelonLogger.Warning("Auto aufbauen: TunePart " + ps.id + " -> " + id + " nach Einbau: " + e.Message);
            }
            // After mounting, a failed TunePart only logs, so a mounted part is not relabelled
            // without its model.
            if (!ok && !nachher) ps.SetTunedID(id);
        }

        /// Alle Schrauben ganz rein und fest.
        private static void SchraubenFest(PartScript ps)
        {
            var mos = ps.MountObjects;
            for (int i = 0; mos != null && i < mos.Length; i++)
            {
                var mo = mos[i];
                if (mo == null) continue;
                mo.SetFullMountPosition();
                mo.ShowRenderers(true);
                mo.SetCanBeUnmount(false);
                mo.SetAlive(false);
                mo.unmounted = false;
                // Condition is set to full only below 0.999, which avoids needless updates on
                // screws already near full.
                try { if (mo.Condition < 0.999f) mo.UpdateCondition(1f); } catch (Exception) { }
            }
        }

        static bool IstFelgenStelle(string id) { return id != null && (id.StartsWith("rim_") || id.StartsWith("t_rim_")); }
        static bool IstReifenStelle(string id) { return id != null && (id.StartsWith("tire_") || id.StartsWith("t_tire_")); }

        /// `bereich` beschraenkt auf die Stellen des Abschnitts.
        public static void MechanikStarten(CarLoader car, string bereich = null)
        {
            car.CachePartScripts();
            var arr = car.GetPartScriptCache();
            var l = new Lauf { Car = car, Teile = new List<PartScript>() };
            for (int i = 0; arr != null && i < arr.Length; i++) if (arr[i] != null) l.Teile.Add(arr[i]);
            l.Pfad = l.Teile.ToDictionary(t => t, t => Pfad(t));
            l.AusAmStart = l.Teile.Count(t => t.IsUnmounted);

            // Wer auf einem ausgebauten Teil sitzt (blockedBy), kommt erst nach dem Wegnehmen.
            l.SitztAuf = new Dictionary<PartScript, List<PartScript>>();
            // A part whose blockedBy list throws is left out of SitztAuf, so it never waits for
            // anything.
            foreach (var t in l.Teile) try
            {
                var lst = t.blockedBy;
                for (int i = 0; lst != null && i < lst.Count; i++)
                {
                    var o = lst[i];
                    if (o == null) continue;
                    List<PartScript> who; if (!l.SitztAuf.TryGetValue(o, out who)) l.SitztAuf[o] = who = new List<PartScript>();
                    who.Add(t);
                }
            }
            catch (Exception) { }

            l.Eltern = new Dictionary<PartScript, PartScript>();
            foreach (var k in l.Teile)
            {
                PartScript p = null;
                foreach (var e in l.Teile)
                    if (e != k && l.Pfad[k].StartsWith(l.Pfad[e] + "/") && (p == null || l.Pfad[e].Length > l.Pfad[p].Length)) p = e;
                l.Eltern[k] = p;
            }
            if (bereich != null)
            {
                var gi = UnityEngine.Object.FindObjectOfType<GameInventory>();
                // Only parts whose section from AutoZerlegen.Bereich equals the given value are
                // worked on; null means the whole car.
                l.Nur = new HashSet<PartScript>(l.Teile.Where(t => AutoZerlegen.Bereich(t, gi) == bereich));
            }
            lauf = l;
        }

        /// Die obersten zwei Ebenen des Teile-Pfads.
        private static string Bereich(Lauf l, PartScript t)
        {
            string p = l.Pfad[t];
            int i = p.IndexOf('/');
            // A path without "/" or with one level is returned whole; otherwise it is cut at the
            // second "/", for example "a/b/c/d" becomes "a/b".
            if (i < 0) return p;
            int j = p.IndexOf('/', i + 1);
            return j < 0 ? p : p.Substring(0, j);
        }

        /// Ein Bild Arbeit; `true`, wenn fertig (rein/fehlt/hinweise sind dann gefuellt).
        public static bool MechanikWeiter(out int rein, out List<string> fehlt)
        {
            rein = 0; fehlt = null;
            var l = lauf;
            if (l == null) return true;
            var inv = Spiel.Inventar();
            if (l.Gi == null) l.Gi = UnityEngine.Object.FindObjectOfType<GameInventory>();
            var gi = l.Gi;
            var gs = GameScript.Get();
            var sw = Stopwatch.StartNew();
            int schon = 0;
            foreach (var t in l.Teile)
            {
                // The 30 ms budget is checked before each part, so one frame can run over by the
                // cost of a single mount; returning false keeps the run alive and the next call
                // starts again from the first part.
                if (sw.ElapsedMilliseconds > MsProBild) return false;
                if (HoechstensJeAufruf > 0 && schon >= HoechstensJeAufruf) return false;
                // Parts already mounted are skipped here, so each pass walks the whole list again
                // but only acts on parts that are still out; restarting from the top each frame
                // costs only these checks.
                if (t == null || !t.IsUnmounted) continue;                 // drin oder nicht.
                // A path that found nothing once is never retried in this run, even if a later
                // mount would free an item; without this a missing part would be searched again on
                // every pass of every frame.
                if (l.Fehlt.Contains(l.Pfad[t])) continue;                 // schon verloren.
                if (l.Nur != null && !l.Nur.Contains(t)) continue;         // anderer Abschnitt
                var Eltern = l.Eltern[t];
                // Children wait for the part with the longest path prefix above them; mounting a
                // child into an unmounted carrier would attach it to nothing.
                if (Eltern != null && Eltern.IsUnmounted) continue;        // das Tragwerk kommt zuerst dran
                List<PartScript> drauf;
                // A part that others still sit on (via their blockedBy list) waits until all of
                // those are mounted again.
                if (l.SitztAuf.TryGetValue(t, out drauf) && drauf.Any(x => x.IsUnmounted)) continue;
                if (Einbauen(l, t, inv, gi, gs)) { l.Rein++; schon++; l.Weiter = true; }
                else l.Fehlt.Add(l.Pfad[t]);
            }
            // Solange sich etwas bewegt hat, noch ein Durchgang (hoechstens 40).
            if (l.Weiter && l.Durchgang < 40) { l.Durchgang++; l.Weiter = false; return false; }

            // Counted from the mount state rather than from l.Rein, so parts mounted by the game
            // as part of a group also count; with a section filter set this still counts unmounted
            // parts of the whole car.
            rein = l.AusAmStart - l.Teile.Count(t => t.IsUnmounted);
            Hinweise = l.Hinweise.Distinct().ToList();
            fehlt = l.Teile.Where(t => t.IsUnmounted && (l.Nur == null || l.Nur.Contains(t))).Select(t => Spiel.Teilname(t.id)).Distinct().OrderBy(x => x).ToList();
            MelonLoader.MelonLogger.Msg("Auto aufbauen " + l.Car.carToLoad + ": Mechanik " + l.Rein + " eingebaut in " + l.Durchgang + " Durchgaengen, " +
                l.Uhr.ElapsedMilliseconds + " ms, noch AUS " + fehlt.Count + ": " + string.Join(", ", l.Teile.Where(t => t.IsUnmounted).Select(t => l.Pfad[t])));
            lauf = null;
            return true;
        }

        /// Die Groesse des Reifens in der Gruppe, `Breite/Hoehe R Felge`.
        private static string RadMass(GroupItem g)
        {
            if (g == null || g.ItemList == null) return null;
            Item reifen = null;
            for (int i = 0; i < g.ItemList.Count && reifen == null; i++) if (Zusammenbau.IstReifen(g.ItemList[i])) reifen = g.ItemList[i];
            if (reifen == null) return null;
            var wd = reifen.WheelData;
            // The size reads as "Width/Profile RSize" from the first tire in the group; groups
            // without a tire give null and never match a set axle size.
            return wd.Width + "/" + wd.Profile + " R" + wd.Size;
        }

        /// Vorder- oder Hinterachse nach der Stelle: erster Buchstabe der zweiten Pfadebene.
        private static char Achse(Lauf l, PartScript t)
        {
            var p = l.Pfad[t].Split('/');
            return p.Length > 1 && p[1].Length > 0 ? p[1][0] : '?';
        }

        /// Baut genau das eine Teil ein. `false`, wenn NICHTS zur Stelle passt.
        private static bool Einbauen(Lauf l, PartScript t, Inventory inv, GameInventory gi, GameScript gs)
        {
            string mass;
            GroupItem ganz = null;
            bool felge = IstFelgenStelle(t.id);
            // The axle letter comes from the first letter of the second path level, for example
            // "F" in ".../F..."; every non-rim slot shares the key '?'.
            char achs = felge ? Achse(l, t) : '?';
            // The wheel size stored for this axle by the first rim mounted on it keeps all wheels
            // of one axle the same size.
            l.AchsMass.TryGetValue(achs, out mass);

            // 1) eine passende Gruppe aus dem Inventar, die im besten Zustand.
            var groups = inv.GetGroups();
            var aufFelge = new List<GroupItem>();
            for (int i = 0; groups != null && i < groups.Count; i++)
            {
                var g = groups[i];
                if (g == null || g.ItemList == null || g.ItemList.Count == 0) continue;
                if (AngKiste.FremdImInventar(g.UID)) continue;
                // Rim groups are collected apart and chosen by tire size below instead of by
                // tuning fit.
                if (felge && Zusammenbau.IstFelge(g.ItemList[0])) { aufFelge.Add(g); continue; }   // Felgenstelle: erst Reifengroessen vergleichen
                if (Passt(gi, t.id, g.ID) && (ganz == null || g.ItemList[0].Condition > ganz.ItemList[0].Condition)) ganz = g;
            }
            // Felgenstelle: Gruppen mit dem Radmass der Achse, sonst mit einem Mass, das mindestens
            // zweimal vorhanden ist.
            if (felge && aufFelge.Count > 0)
            {
                var vor = (IEnumerable<GroupItem>)aufFelge;
                if (mass != null) vor = aufFelge.Where(x => RadMass(x) == mass);
                else
                {
                    // Without a known axle size, sizes present at least twice are preferred, so a
                    // pair for both sides stays possible; if none exists, any rim group may be
                    // taken.
                    var paar = aufFelge.GroupBy(RadMass).Where(x => x.Key != null && x.Count() >= 2).Select(x => x.Key).ToList();
                    if (paar.Count > 0) vor = aufFelge.Where(x => paar.Contains(RadMass(x)));
                }
                ganz = vor.OrderByDescending(x => x.ItemList[0].Condition).FirstOrDefault();
                // A known axle size with no matching group ends here with a hint instead of
                // falling back to other sizes.
                if (ganz == null && mass != null)
                {
                    l.Hinweise.Add("kein Rad " + mass + " für die " + (achs == 'F' ? "Vorder" : "Hinter") + "achse");
                    return false;
                }
            }

            // 2) eine Gruppe aus einzelnen Items fuer die Stelle und ihre leeren Kinder.
            var kinder = l.Teile.Where(x => l.Eltern[x] == t && x.IsUnmounted).ToList();
            if (ganz == null && kinder.Count > 0)
            {
                ganz = GruppeAusLosen(t, kinder, inv, gi);
                // Kein Rad mit anderem Mass als an der Achse.
                if (ganz != null && felge && mass != null && RadMass(ganz) != null && RadMass(ganz) != mass)
                {
                    l.Hinweise.Add("kein Rad " + mass + " für die " + (achs == 'F' ? "Vorder" : "Hinter") + "achse");
                    return false;
                }
            }
            if (ganz != null)
            {
                // The first wheel mounted on an axle sets the size all later wheels on that axle
                // must match.
                if (felge && mass == null && RadMass(ganz) != null) l.AchsMass[achs] = RadMass(ganz);
                GruppeEinbauen(l, t, ganz, kinder, gi, gs);
                return true;
            }

            // 3) ein freies Teil, das an diese Stelle gehoert.
            Item einzel = null;
            var items = inv.GetItems();
            for (int i = 0; items != null && i < items.Count; i++)
            {
                var it = items[i];
                if (it == null || AngKiste.FremdImInventar(it.UID)) continue;
                if (!Passt(gi, t.id, it.ID)) continue;
                if (einzel == null || it.Condition > einzel.Condition) einzel = it;
            }
            if (einzel == null) return false;

            Kennung(t, einzel.ID);
            // Die vorherige Auswahl wird nach dem Einbau wiederhergestellt.
            var prev = gs.SelectedToMount;
            gs.SelectedToMount = einzel;
            try { t.FastMount(); } finally { gs.SelectedToMount = prev; }
            SchraubenFest(t);
            t.ShowMountAnimation();
            // TunePart runs again after mounting because the mount may reset the ID to the slot's
            // default.
            if (einzel.ID != t.id) Kennung(t, einzel.ID, nachher: true);
            t.SetCondition(einzel.Condition, true);
            t.IsExamined = einzel.IsExamined;
            bool da = false; var nachher = inv.GetItems();
            // The item is deleted only if it is still in the inventory, since the mount may
            // already have taken it.
            for (int i = 0; nachher != null && !da && i < nachher.Count; i++) if (nachher[i] != null && nachher[i].UID == einzel.UID) da = true;
            if (da) inv.Delete(einzel);
            return true;
        }

        /// Sucht das beste Item fuer die Hauptstelle und fuer jedes leere Kind das passende
        /// (bei Felge und Reifenstelle einen Reifen derselben Groesse) und baut daraus eine Gruppe.
        /// Ohne Treffer bleibt das Kind aus.
        private static GroupItem GruppeAusLosen(PartScript t, List<PartScript> leereKinder, Inventory inv, GameInventory gi)
        {
            // UIDs already chosen are kept out of later lookups, so one item is never used for two
            // slots of the same group.
            var genommen = new HashSet<long>();
            Func<Func<Item, bool>, Item> loese = delegate(Func<Item, bool> passt)
            {
                Item gut = null;
                var items = inv.GetItems();
                for (int i = 0; items != null && i < items.Count; i++)
                {
                    var it = items[i];
                    if (it == null || genommen.Contains(it.UID) || AngKiste.FremdImInventar(it.UID)) continue;
                    if (!passt(it)) continue;
                    if (gut == null || it.Condition > gut.Condition) gut = it;
                }
                if (gut != null) genommen.Add(gut.UID);
                return gut;
            };

            Item haupt = loese(it => Passt(gi, t.id, it.ID));
            if (haupt == null) return null;

            var sachen = new List<Item> { haupt };
            foreach (var k in leereKinder)
            {
                // Felge plus Reifen: ein Reifen mit derselben Groesse wie die Felge.
                var r = Zusammenbau.IstFelge(haupt) && IstReifenStelle(k.id)
                    ? loese(x => Zusammenbau.IstReifen(x) && x.WheelData.Size == haupt.WheelData.Size)
                    : loese(x => Passt(gi, k.id, x.ID));
                if (r != null) sachen.Add(r);
            }
            // A lone main item is not built into a group; step 3 then mounts it as a single item.
            if (sachen.Count < 2) return null;

            string grund;
            var gr = Zusammenbau.Bauen(haupt.ID, sachen, out grund);
            if (gr == null) MelonLoader.MelonLogger.Warning("Auto aufbauen: Gruppe " + haupt.ID + " nicht gebaut - " + grund);
            return gr;
        }

        /// Gruppenteile: jede leere Stelle kriegt ihr passendes Ding, dann wird das Hauptteil
        /// eingebaut und Zustand je Stelle uebernommen.
        private static void GruppeEinbauen(Lauf l, PartScript t, GroupItem g, List<PartScript> leereKinder, GameInventory gi, GameScript gs)
        {
            // The parts that were out before mounting let the code below tell which children this
            // mount filled in.
            var vorher = l.Teile.Where(x => x.IsUnmounted).ToList();

            var sachen = g.ItemList;
            var exakt = new Dictionary<int, PartScript>();   // sachen-Index -> Stelle
            var rest = leereKinder.ToList();
            for (int i = 1; sachen != null && i < sachen.Count; i++)
            {
                var it = sachen[i]; if (it == null) continue;
                // Each child slot is assigned at most once; a tire that fits no slot by ID goes to
                // any tire slot left.
                var pass = rest.FirstOrDefault(x => Passt(gi, x.id, it.ID))     // an DIE Stelle die eigene Kennung
                    ?? (!Zusammenbau.IstReifen(it)
                        ? null                                                  // ...Reifen nie in die Fuge, SONDERN...
                        : rest.FirstOrDefault(x => IstReifenStelle(x.id)));     // ...aufs Rad, egal wie es heisst.
                if (pass == null) continue;
                rest.Remove(pass);
                exakt[i] = pass;
                Kennung(pass, it.ID);
            }
            if (sachen != null && sachen.Count > 0 && sachen[0] != null) Kennung(t, sachen[0].ID);
            // Die vorherige Auswahl wird nach dem Einbau wiederhergestellt.
            var prev = gs.SelectedToMount;
            gs.SelectedToMount = g;
            try { t.FastMount(); } finally { gs.SelectedToMount = prev; }
            SchraubenFest(t);
            t.ShowMountAnimation();
            if (sachen != null && sachen.Count > 0 && sachen[0] != null && sachen[0].ID != t.id) Kennung(t, sachen[0].ID, nachher: true);
            // Only children the game actually mounted get their tuned ID written again.
            foreach (var kv in exakt) if (!kv.Value.IsUnmounted && sachen[kv.Key].ID != kv.Value.id) Kennung(kv.Value, sachen[kv.Key].ID, nachher: true);

            // den eigenen Zustand jeder Stelle
            for (int n = 0; sachen != null && n < sachen.Count; n++)
            {
                var it = sachen[n]; if (it == null) continue;
                if (n == 0) { t.SetCondition(it.Condition, true); t.IsExamined = it.IsExamined; continue; }
                PartScript o;
                var exG = exakt.TryGetValue(n, out o) && !o.IsUnmounted ? o : null;
                // sonst ein eben eingebautes Kind der Stelle, dann ein eben eingebautes Teil gleicher Kennung im selben Bereich
                if (exG == null) exG = l.Teile.FirstOrDefault(x => l.Eltern[x] == t && !x.IsUnmounted && vorher.Contains(x) && Passt(gi, x.id, it.ID))
                    ?? vorher.FirstOrDefault(x => x.id == it.ID && !x.IsUnmounted && Bereich(l, x) == Bereich(l, t));
                o = exG;
                if (o == null) { MelonLoader.MelonLogger.Msg("Auto aufbauen: " + it.ID + " aus Gruppe " + g.ID + " keiner Stelle zugeordnet"); continue; }
                vorher.Remove(o);
                o.SetCondition(it.Condition, true);
                o.IsExamined = it.IsExamined;
            }
        }

        /// Wie viele Stellen leer sind - `was`: 0 Teile, 1 Karosserie, sonst beides.
        public static int LeereStellen(CarLoader car, int was, string bereich = null, int karo = 2)
        {
            int n = 0;
            if (was != 1)
            {
                car.CachePartScripts();
                var a = car.GetPartScriptCache();
                var gi = bereich == null ? null : UnityEngine.Object.FindObjectOfType<GameInventory>();
                for (int i = 0; a != null && i < a.Length; i++)
                    if (a[i] != null && a[i].IsUnmounted && (bereich == null || AutoZerlegen.Bereich(a[i], gi) == bereich)) n++;
            }
            if (was != 0)
            {
                // `karo`: 0 = nur aussen, 1 = nur innen, sonst beides.
                var cps = car.GetCarParts();
                for (int i = 0; cps != null && i < cps.Count; i++)
                {
                    var p = cps[i];
                    if (p == null || !p.Unmounted || p.name.StartsWith("license_plate")) continue;
                    string der;
                    if (!AutoZerlegen.InTeileliste(car, p, out der)) continue;
                    bool innen = AutoZerlegen.IstInnenraum(p);
                    if (karo == 0 && innen || karo == 1 && !innen) continue;
                    n++;
                }
            }
            return n;
        }

        /// Das beste Item fuer dieses Karosserieteil, nach angezeigtem Zustand.
        static Item BestesFuer(CarLoader car, CarPart p, Il2CppSystem.Collections.Generic.List<Item> items)
        {
            string der;
            if (!AutoZerlegen.InTeileliste(car, p, out der)) return null;
            if (der == null) return null;
            string praefix = car.carToLoad + "-" + p.name;
            // A found ID of the form "<car>-<name>" means variant items are accepted: the car
            // prefix plus the part name followed by only digits, for example "<car>-door_left2".
            bool mitVarianten = der.StartsWith(car.carToLoad + "-");   // Anbauteil-Pfad, nicht das ganze Teil
            Item gut = null;
            for (int i = 0; items != null && i < items.Count; i++)
            {
                var it = items[i]; if (it == null || it.ID == null || AngKiste.FremdImInventar(it.UID)) continue;
                if (mitVarianten ? it.ID.StartsWith(praefix) && it.ID.Substring(praefix.Length).All(char.IsDigit)
                                : it.ID == der)
                    if (gut == null || Spiel.Angezeigt(it) > Spiel.Angezeigt(gut)) gut = it;
            }
            return gut;
        }

        /// Uebernimmt Zustand, Delle, Rost, Waschgrad, Qualitaet, Lack, Folie und Toenung vom Item aufs Teil.
        static void Uebernehmen(CarLoader car, CarPart p, Item it)
        {
            // For these variant IDs the part's TunedID becomes the ID without "<car>-".
            if (it.ID.StartsWith(car.carToLoad + "-"))       // Anbauteil-Pfad
                p.TunedID = it.ID.Substring(car.carToLoad.Length + 1);
            // Each later setting has its own try, so one failure skips only that property and is
            // listed in the log.
            car.SetCondition(p, it.Condition);
            try { car.SetDent(p, it.Dent); } catch (Exception) { }
            var warn = new List<string>();
            try { car.EnableRustOutside(p, it.OutsideRustEnabled); } catch (Exception e) { warn.Add("Rost " + e.Message); }
            // Dust is always cleared instead of copied, since the item holds no dust value; the
            // wash factor carries the dirt state.
            try { car.EnableDust(p, 0f);     } catch (Exception e) { warn.Add("Schmutz " + e.Message); }
            try { car.SetWashFactor(p, it.WashFactor); } catch (Exception e) { warn.Add("Waschgrad " + e.Message); }
            try { p.Quality = it.Quality;    } catch (Exception e) { warn.Add("Qualitaet " + e.Message); }
            try
            {
                if (it.IsPainted && it.PaintType != PaintType.NoPaint)
                {
                    car.SetCarColor(p, it.Color.GetColor());
                    if (it.PaintType == PaintType.Custom) car.SetCustomCarPaintType(p, it.PaintData);
                    else car.SetCarPaintType(p, it.PaintType);
                }
                else car.SetCarPaintType(p, PaintType.NoPaint);
            } catch (Exception e) { warn.Add("Lack " + e.Message); }
            try { if (!string.IsNullOrEmpty(it.Livery)) car.SetCarLivery(p, it.Livery, it.LiveryStrength); } catch (Exception e) { warn.Add("Folie " + e.Message); }
            try { p.IsTinted = it.IsTinted; if (it.IsTinted) p.TintColor = it.TintColor.GetColor(); } catch (Exception e) { warn.Add("Toenung " + e.Message); }

            MelonLoader.MelonLogger.Msg("Auto aufbauen: " + p.name + " <- " + it.ID
                + " Zustand " + it.Condition.ToString("0.000") + " Delle " + it.Dent.ToString("0.000") + " Rost " + it.OutsideRustEnabled
                + " Wasch " + it.WashFactor.ToString("0.000") + " Lack " + (it.IsPainted ? it.PaintType.ToString() : "nein")
                + (warn.Count > 0 ? " - nicht uebernommen: " + string.Join(", ", warn) : ""));
        }

        /// Baut ausgebaute Karosserieteile (`teil` 0: nur aussen, 1: nur innen, sonst alle) aus dem
        /// Inventar an, samt der daran angeschlossenen Teile.
        /// Stellen ohne Item bleiben AUS und landen in `fehlt`.
        public static int Karosserie(CarLoader car, int teil, List<string> fehlt)
        {
            var inv = Spiel.Inventar();
            var cps = car.GetCarParts();
            int angebaut = 0;
            var geholt = new List<string>();
            for (int i = 0; cps != null && i < cps.Count; i++)
            {
                var p = cps[i];
                if (p == null || !p.Unmounted || p.name.StartsWith("license_plate")) continue;
                string der;
                if (!AutoZerlegen.InTeileliste(car, p, out der)) continue;
                bool innen = AutoZerlegen.IstInnenraum(p);
                if (teil == 0 && innen || teil == 1 && !innen) continue;

                var it = BestesFuer(car, p, inv.GetItems());
                if (it == null) { fehlt.Add(Spiel.Teilname(car.carToLoad + "-" + p.name)); continue; }
                // angeschlossene Teile, die vor dem Anbau noch aus sind
                var kinder = new List<string>();
                // Connected parts still out are recorded before mounting, because mounting can
                // bring them back too, and only those need an item of their own.
                try { var ks = p.ConnectedParts; for (int k = 0; ks != null && k < ks.Count; k++) { var c = car.GetCarPart(ks[k]); if (c != null && c.Unmounted) kinder.Add(ks[k]); } } catch (Exception) { }

                Uebernehmen(car, p, it);
                car.TakeOnCarPartFromSave(p.name);
                car.UpdateCarBodyPart(p);                        // Lack und Waschung
                // If the part is still out after TakeOn, the item is kept and the part is listed
                // as missing.
                if (p.Unmounted) { MelonLoader.MelonLogger.Msg("Auto aufbauen: " + p.name + " blieb AUS - Item bleibt"); fehlt.Add(Spiel.Teilname(it.ID)); continue; }
                inv.Delete(it);
                angebaut++;
                geholt.Add(p.name);
                foreach (var kid in kinder)
                {
                    var c = car.GetCarPart(kid);
                    if (c == null || c.Unmounted || kid.StartsWith("license_plate")) continue;
                    var ci = BestesFuer(car, c, inv.GetItems());
                    // A connected part that came back with the parent but has no item is taken off
                    // again, so it does not appear without being paid for from the inventory.
                    if (ci == null) { c.Unmounted = true; if (c.handle != null) c.handle.SetActive(false); car.UpdateCarBodyPart(c); fehlt.Add(Spiel.Teilname(car.carToLoad + "-" + kid)); continue; }
                    var ct = c.TunedID;
                    Uebernehmen(car, c, ci);
                    // It is reloaded only when a different variant ID was set, so the model
                    // matches the new ID.
                    if (c.TunedID != ct) { try { car.TakeOnCarPartFromSave(kid); } catch (Exception) { } }
                    car.UpdateCarBodyPart(c);
                    inv.Delete(ci);
                    angebaut++;
                    geholt.Add(kid);
                }
            }
            // zum Schluss alle angebauten Teile noch einmal anzeigen
            foreach (var n in geholt)
            {
                try { car.TakeOnCarPartFromSave(n); var c = car.GetCarPart(n); if (c != null) car.UpdateCarBodyPart(c); }
                catch (Exception e) { MelonLoader.MelonLogger.Warning("Auto aufbauen: Anzeige " + n + ": " + e.Message); }
            }
            MelonLoader.MelonLogger.Msg("Auto aufbauen " + car.carToLoad + ": Karosserie/Innenraum (teil " + teil + ") " + angebaut + " angebaut, fehlt " + fehlt.Count + ": " + string.Join(", ", fehlt));
            EbeneNachsehen(car, geholt);
            return angebaut;
        }

        /// Frisch angebaute Teile, die noch einige Sekunden auf Geister-Material und Ebene geprueft werden.
        private static readonly List<Nachsehen> nachsehen = new List<Nachsehen>();

        public static void EbeneNachsehen(CarLoader car, IEnumerable<string> namen)
        {
            if (car == null) return;
            var ns = namen.Distinct().ToList();
            if (ns.Count == 0) return;
            // The checks run for 6 s of unscaled time, so a paused game does not stretch or freeze
            // them.
            var n = new Nachsehen { Car = car, Namen = ns, Bis = UnityEngine.Time.unscaledTime + 6f };
            nachsehen.Add(n);
            EbeneRichten(n);
        }

        /// Jedes Bild: prueft die Eintraege hoechstens alle 0,5 s, bis 6 s nach dem Anbau.
        public static void EbeneTick()
        {
            if (nachsehen.Count == 0) return;
            float jetzt = UnityEngine.Time.unscaledTime;
            // Goes backwards so RemoveAt does not skip entries; an entry whose check throws is
            // dropped for good.
            for (int i = nachsehen.Count - 1; i >= 0; i--)
            {
                var n = nachsehen[i];
                if (jetzt > n.Bis || n.Car == null) { nachsehen.RemoveAt(i); continue; }
                if (jetzt < n.Naechste) continue;
                n.Naechste = jetzt + 0.5f;
                try { EbeneRichten(n); } catch (Exception e) { MelonLoader.MelonLogger.Warning("Ebene nachsehen: " + e.Message); nachsehen.RemoveAt(i); }
            }
        }

        /// Hat ein Renderer des Teils ein Xray-Material?
        private static bool Geist(CarPart cp)
        {
            var rs = cp.handle.GetComponentsInChildren<UnityEngine.Renderer>(true);
            for (int i = 0; rs != null && i < rs.Length; i++)
            {
                var ms = rs[i]?.sharedMaterials; if (ms == null) continue;
                for (int k = 0; k < ms.Length; k++) if (ms[k] != null && ms[k].shader != null && ms[k].shader.name.Contains("Xray")) return true;
            }
            return false;
        }

        /// Geister einmal je Name neu anbauen, dann Teile auf der Abgenommen-Ebene zurueck auf die Ebene der Karosserie.
        private static void EbeneRichten(Nachsehen n)
        {
            var car = n.Car;
            var geister = new List<string>();
            foreach (var nm in n.Namen)
            {
                var cp = car.GetCarPart(nm);
                // n.Neu.Add makes each name get at most one take-off and put-on per entry, so a
                // part that keeps the Xray material cannot loop.
                if (cp == null || cp.Unmounted || cp.handle == null || !Geist(cp) || !n.Neu.Add(nm)) continue;
                try
                {
                    car.TakeOffCarPartFromSave(nm);
                    car.TakeOnCarPartFromSave(nm);
                    cp = car.GetCarPart(nm);
                    if (cp != null) car.UpdateCarBodyPart(cp);
                    geister.Add(nm + (cp == null || cp.Unmounted ? " (blieb AB!)" : cp.handle != null && Geist(cp) ? " (noch Geist)" : ""));
                } catch (Exception e) { MelonLoader.MelonLogger.Warning("Auto aufbauen: " + nm + " neu anbauen: " + e.Message); }
            }
            if (geister.Count > 0)
                MelonLoader.MelonLogger.Msg("Auto aufbauen " + car.carToLoad + ": " + geister.Count + " Teile hatten das Geister-Material, neu angebaut: " + string.Join(", ", geister));

            // Falls back to layer 10 when there is no body or the body itself sits on the removed
            // layer 24.
            int ebene = 10;
            try
            {
                var body = car.GetCarPart("body");
                if (body?.handle != null && body.handle.layer != EbeneAbgenommen) ebene = body.handle.layer;
            }
            catch (Exception) { }
            var abgebaut = new List<string>();
            foreach (var nm in n.Namen)
            {
                var cp = car.GetCarPart(nm);
                if (cp == null || cp.Unmounted || cp.handle == null) continue;
                int zurueck = 0;
                foreach (var t in cp.handle.GetComponentsInChildren<UnityEngine.Transform>(true))
                {
                    var g = t?.gameObject;
                    // Any child object still on the removed layer is moved to the body's layer;
                    // objects on other layers stay as they are.
                    if (g != null && g.layer == EbeneAbgenommen) { g.layer = ebene; zurueck++; }
                }
                if (zurueck > 0) abgebaut.Add(nm);
            }
            if (abgebaut.Count > 0)
                MelonLoader.MelonLogger.Msg("Auto aufbauen " + car.carToLoad + ": " + abgebaut.Count + " Teile standen unsichtbar auf Ebene " + EbeneAbgenommen + ", zurueck auf " + ebene + ": " + string.Join(", ", abgebaut));
        }

        private sealed class Nachsehen
        {
            public CarLoader Car;
            public List<string> Namen;
            public float Bis, Naechste;
            public HashSet<string> Neu = new HashSet<string>();
        }
    }
}
