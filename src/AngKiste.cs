using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace CMS21_Multiplayer
{
    // Die Kiste des Angestellten: die Teile (UIDs), die ihm gehören - im Inventar oder im Lager.
    // Je SPIELSTAND eine Datei (CMS21_Angestellter_Kiste_pN.json).
    // Liegt ein Teil nicht mehr unter seiner UID im Lager, zieht der Abgleich auf ein
    // gleiches, neueres Teil nach; gibt es keins, fällt der Eintrag raus.
    internal static class AngKiste
    {
        /// <summary>
        /// Sentinel that never matches a real profile, so the first Laden() always reads the file;
        /// once a profile is loaded, a later call only rereads when Spiel.Profil() returns a
        /// different value.
        /// </summary>
        private static int profil = -99;
        private static Datei datei = new Datei();
        private static HashSet<long> uids = new HashSet<long>();
        /// <summary>
        /// Far enough in the past that the first Abgleichen runs at once whatever the interval;
        /// Laden() and AbgleichNoetig() reset it to this value.
        /// </summary>
        private static float abgleichStand = -100f;
        private static float profilGeprueftUm = -100f;
        /// <summary>
        /// Highest storage UID seen so far, held only in memory; 0 until the first comparison,
        /// which then takes no replacement for inventory entries.
        /// </summary>
        private static long hoechsteUid;
        public static bool LagerFrei;

        internal class Eintrag
        {
            public long Uid;
            public float Zustand;
            public bool Gruppe;
            public int Teile;
            public string Id = "";
            public string Name = "";
            public string Ort = "Inventar";
        }
        private class Datei
        {
            public int Einheit = -1;
            public List<Eintrag> Teile = new List<Eintrag>();
        }

        /// <summary>
        /// One file per profile under the MelonLoader UserData folder, e.g. profile 2 gives
        /// CMS21_Angestellter_Kiste_p2.json.
        /// </summary>
        private static string Pfad(int p) { return Path.Combine(MelonLoader.MelonUtils.UserDataDirectory, $"CMS21_Angestellter_Kiste_p{p}.json"); }
        private static Datei Laden()
        {
            int p = Spiel.Profil();
            if (p == profil) return datei;
            profil = p;
            try
            {
                // A missing file, a JSON "null" and a read or parse error all give an empty box,
                // so callers never get null.
                datei = File.Exists(Pfad(p)) ? JsonConvert.DeserializeObject<Datei>(File.ReadAllText(Pfad(p))) ?? new Datei() : new Datei();
            }
            catch (Exception ex) { MelonLoader.MelonLogger.Warning("Kiste lesen: " + ex.Message); datei = new Datei(); }
            if (datei.Teile == null) datei.Teile = new List<Eintrag>();
            // uids mirrors datei.Teile for fast lookups and has to be rebuilt whenever the list is
            // replaced or changed.
            uids = new HashSet<long>(datei.Teile.Select(r => r.Uid));
            // After a profile switch the next comparison must not wait for the interval left over
            // from the old profile.
            abgleichStand = -100f;
            return datei;
        }
        private static void Speichern()
        {
            // Rebuilt from the list before writing, so any entries added or removed directly in
            // datei.Teile are reflected in uids.
            uids = new HashSet<long>(datei.Teile.Select(r => r.Uid));
            try { File.WriteAllText(Pfad(profil), JsonConvert.SerializeObject(datei)); }
            catch (Exception ex) { MelonLoader.MelonLogger.Warning("Kiste speichern: " + ex.Message); }
        }
        // Profilwechsel ohne Neustart: höchstens einmal je Sekunde nach dem Profil sehen.
        private static Datei D
        {
            get
            {
                // Time.unscaledTime can throw outside the Unity main loop; in that case the
                // already loaded box is returned unchanged.
                try { if (UnityEngine.Time.unscaledTime - profilGeprueftUm > 1f) { profilGeprueftUm = UnityEngine.Time.unscaledTime; Laden(); } }
                catch (Exception) { }
                return datei;
            }
        }
        /// <summary>
        /// UID 0 never counts as in the box; D is read only so the profile check runs before uids
        /// is asked.
        /// </summary>
        public static bool Ist(long uid) => uid != 0 && D != null && uids.Contains(uid);
        // Solange das zurückgegebene Objekt lebt, zählt alles wie für den Angestellten.
        private static int fuerIhn = 0;
        /// <summary>
        /// Calls can nest: each FuerIhn() raises the counter and each Dispose lowers it, but never
        /// below 0, so a second Dispose does no harm.
        /// </summary>
        public static IDisposable FuerIhn() { fuerIhn++; return new Sicht(); }
        private sealed class Sicht : IDisposable { public void Dispose() { if (fuerIhn > 0) fuerIhn--; } }
        public static bool AlsAngestellter => Oberflaeche.AngModusAn || fuerIhn > 0;
        /// <summary>
        /// Reserve UIDs are always foreign. In employee view everything outside the box is foreign;
        /// in owner view everything inside it is.
        /// </summary>
        public static bool FremdImInventar(long uid) => ParkhausReserve.Ist(uid) ? true : (AlsAngestellter ? !Ist(uid) : Ist(uid));
        // Im Lager: als Angestellter ist alles fremd, was nicht in der Kiste liegt - ausser
        // das Lager ist freigegeben oder es läuft gerade eine Aktion für ihn.
        public static bool FremdImLager(long uid) => ParkhausReserve.Ist(uid) ? true : (AlsAngestellter ? (!Ist(uid) && !LagerFrei && fuerIhn == 0) : Ist(uid));
        public static bool ZaehltImmer(long uid) => AlsAngestellter && Ist(uid);
        public static List<Eintrag> Liste => D.Teile;
        public static int Anzahl => D.Teile.Count;

        // -------------------------------------------------- die Lagereinheit des Angestellten
        // Steht keine gültige Einheit im Speicher: die letzte freigeschaltete.
        public static int Einheit { get { int e = Spiel.LagerEinheitenFrei, m = D.Einheit; return m < 0 || m >= e ? e - 1 : m; } }
        /// <summary>
        /// Cycles through the unlocked units, e.g. with 4 units 3 goes to 0. If LagerEinheitenFrei
        /// is 0, the modulo throws.
        /// </summary>
        public static void EinheitWeiter() { int e = Spiel.LagerEinheitenFrei; Laden().Einheit = (Einheit + 1) % e; Speichern(); }
        public static string EinheitName => Spiel.LagerName(Einheit);

        // Neues Inventar zur Kiste, was nicht schon drin ist
        public static int Aufnehmen(ICollection<long> neu, string wofuer)
        {
            if (neu == null || neu.Count == 0) return 0;
            Inventory inv = Spiel.Inventar();
            if (inv == null) return 0;
            Laden();
            int zugef = 0;
            foreach (long u in neu)
            {
                // UIDs that are 0 or already listed are skipped, so duplicates in neu are added
                // only once.
                if (u == 0 || uids.Contains(u)) continue;
                if (ParkhausReserve.Ist(u)) continue;       // das Reserve-Band gehoert der Bank
                // Only parts that are in the inventory right now are taken; a UID that is neither
                // a single part nor a group is dropped without a message.
                Item item = inv.GetItem(u);
                if (item != null)
                {
                    datei.Teile.Add(new Eintrag { Uid = u, Id = item.ID ?? "", Name = Spiel.Teilname(item.ID), Zustand = item.Condition });
                    uids.Add(u); zugef++;
                    continue;
                }
                GroupItem g = inv.GetGroup(u);
                if (g != null)
                {
                    datei.Teile.Add(new Eintrag { Uid = u, Id = g.ID ?? "", Name = GruppenName(g), Gruppe = true, Teile = g.ItemList?.Count ?? 0 });
                    uids.Add(u); zugef++;
                }
            }
            if (zugef > 0) { Speichern(); MelonLoader.MelonLogger.Msg($"Kiste: {zugef} Teile aufgenommen ({wofuer}), jetzt {datei.Teile.Count}"); }
            return zugef;
        }
        // Name des ersten Teils der Gruppe, bei mehreren Teilen mit der Anzahl dahinter.
        private static string GruppenName(GroupItem g)
        {
            try
            {
                Item first = g.ItemList != null && g.ItemList.Count > 0 ? g.ItemList[0] : null;
                string name = first != null ? Spiel.Teilname(first.ID) : g.ID;
                if (g.ItemList != null && g.ItemList.Count > 1) name += $" (Baugruppe, {g.ItemList.Count} Teile)";
                return name;
            }
            catch { return g.ID ?? "Baugruppe"; }
        }

        // Alle Teile-UIDs im Inventar jetzt (Einzelteile + Gruppen).
        public static HashSet<long> InventarUids()
        {
            HashSet<long> uids = new HashSet<long>();
            try
            {
                Inventory inv = Spiel.Inventar();
                Il2CppSystem.Collections.Generic.List<Item> items = inv?.GetItems();
                for (int i = 0; items != null && i < items.Count; i++) if (items[i] != null) uids.Add(items[i].UID);
                Il2CppSystem.Collections.Generic.List<GroupItem> groups = inv?.GetGroups();
                for (int i = 0; groups != null && i < groups.Count; i++) if (groups[i] != null) uids.Add(groups[i].UID);
            }
            catch (Exception ex) { MelonLoader.MelonLogger.Warning("Kiste: Inventar lesen - " + ex.Message); }
            return uids;
        }

        // Die Kiste wird freigegeben: alles darin gehört wieder dem Boss (liegt wo es ist).
        public static void AllesFreigeben(string grund)
        {
            Datei d = Laden();
            if (d.Teile.Count == 0) return;
            int n = d.Teile.Count;
            // The entries must be cleared first, because Speichern() rebuilds uids from them;
            // otherwise the released UIDs would still count as in the box.
            d.Teile.Clear();   // VOR Speichern() - die Kiste liest uids aus der Datei
            Speichern();
            MelonLoader.MelonLogger.Msg($"Kiste: {n} Teile freigegeben ({grund})");
            Oberflaeche.Band("Angestellter", $"{grund}: {n} Teile aus seiner Kiste gehören wieder dir (sie bleiben, wo sie liegen).", 8f);
        }

        // -------------------------------------------------- Lager-Abgleich
        // Ort und Zustand der Einträge aus dem Lagerbestand nachziehen; Teile, deren UID
        // verschwunden ist, auf ein gleiches neueres Teil umstellen oder austragen.
        public static void Abgleichen(float abstand = 30f)
        {
            Datei d = Laden();
            // An empty box costs no storage read and also leaves the interval timer untouched.
            if (d.Teile.Count == 0) return;   // nichts zu verfolgen
            // Nur in der Werkstatt und nicht im Rennen, höchstens alle "abstand" Sekunden
            if (!Spiel.InWerkstatt || MotorRennen.LagerZu || Time.unscaledTime - abgleichStand < abstand) return;
            abgleichStand = Time.unscaledTime;
            List<ParkhausReserve.Lagerstueck> lager = ParkhausReserve.Bestand(true, false);
            // An empty stock means it has not been read yet, not that everything is gone; removing
            // entries here would empty the box.
            if (lager.Count == 0) return;   // Lager noch gar nicht gelesen
            Dictionary<long, ParkhausReserve.Lagerstueck> werLiegtWo = new Dictionary<long, ParkhausReserve.Lagerstueck>();
            foreach (ParkhausReserve.Lagerstueck s in lager) werLiegtWo[s.Uid] = s;
            // Nur UIDs, die seit dem letzten Abgleich neu entstanden sind, kommen als Ersatz in Frage.
            long bisher = hoechsteUid;
            // bisher is taken before the update, so only UIDs created since the previous
            // comparison can serve as replacements.
            hoechsteUid = Math.Max(hoechsteUid, lager.Max(s => s.Uid));
            bool geaendert = false;
            List<string> verloren = new List<string>();
            foreach (Eintrag r in d.Teile.ToList())
            {
                if (werLiegtWo.TryGetValue(r.Uid, out ParkhausReserve.Lagerstueck k))
                {
                    if (r.Ort != k.Ort) { r.Ort = k.Ort; geaendert = true; }
                    // A tolerance of 5E-4 ignores float noise; groups have no single condition.
                    if (!r.Gruppe && Math.Abs(r.Zustand - k.Zustand) > 5E-4f) { r.Zustand = k.Zustand; geaendert = true; }
                    continue;
                }
                // On the very first comparison an inventory entry cannot be re-pointed, because
                // without an earlier highest UID every part would look new.
                if (bisher > 0 || r.Ort != "Inventar")
                {
                    // Gleiches Teil mit neuerer UID: nicht in der Kiste, keine Reserve, gleiche Id
                    // und Art; der nächstliegende Zustand zuerst, dann die höchste UID.
                    ParkhausReserve.Lagerstueck neu = lager
                        .Where(s => s.Uid > bisher && !(r.Ort == "Inventar" && s.Ort == "Inventar"))
                        .Where(s => !uids.Contains(s.Uid) && !ParkhausReserve.Ist(s.Uid) && s.Gruppe == r.Gruppe && s.Id == r.Id
                                    && (r.Gruppe ? s.Teile == r.Teile : s.Zustand > r.Zustand - 5E-4f))
                        .OrderBy(s => r.Gruppe ? 0d : Math.Round(s.Zustand - r.Zustand, 3))
                        .ThenByDescending(s => s.Uid)
                        .FirstOrDefault();
                    if (neu != null)
                    {
                        MelonLoader.MelonLogger.Msg($"Kiste: {r.Id} UID {r.Uid} -> {neu.Uid} ({r.Ort} -> {neu.Ort})");
                        uids.Remove(r.Uid); r.Uid = neu.Uid; r.Ort = neu.Ort; uids.Add(r.Uid); geaendert = true;
                        continue;
                    }
                }
                // Only entries from storage are reported to the player; missing inventory entries
                // are just logged.
                if (r.Ort != "Inventar") verloren.Add(r.Name);
                MelonLoader.MelonLogger.Msg($"Kiste: {r.Id} UID {r.Uid} ({r.Ort}) nicht mehr da - raus");
                d.Teile.Remove(r); geaendert = true;
            }
            if (geaendert) Speichern();
            if (verloren.Count > 0) Oberflaeche.Band("Angestellter", "Aus seiner Kiste nicht mehr da: " + string.Join(", ", verloren.Take(5)) + (verloren.Count > 5 ? $" und {verloren.Count - 5} weitere" : "") + ".", 8f);
        }
        // Bei der nächsten Lesung wirklich nachzählen.
        public static void AbgleichNoetig() => abgleichStand = -100f;

        // -------------------------------------------------- Aktionen
        // Bedingung "Lager geht" - sonst Meldung
        private static string LagerGeht()
        {
            if (!Spiel.InWerkstatt || Spiel.Inventar() == null) return "Das geht nur in der Werkstatt.";
            if (MotorRennen.LagerZu) return "Im Rennen bleibt die Lagerhalle zu.";
            if (Spiel.LagerZiel() == null) return "Kein Lager gefunden – einmal das Lager im Spiel öffnen, dann nochmal.";
            // Comparison with true lets a null result pass.
            if (Spiel.LagerFensterOffen(true) == true) return "Das Lagerfenster des Spiels ist offen – bitte erst schliessen.";
            return null;
        }

        // Alles im Inventar, was die Kiste führt, in seine Lager-Einheit einräumen;
        // danach ist wieder die vorher gewählte Einheit aktiv.
        public static int Einraeumen(out string fehler)
        {
            if ((fehler = LagerGeht()) != null) return 0;
            Laden();
            Inventory inv = Spiel.Inventar();
            List<TeilInfo> da = new List<TeilInfo>();
            Il2CppSystem.Collections.Generic.List<Item> items = inv.GetItems();
            for (int i = 0; items != null && i < items.Count; i++)
                if (items[i] != null && uids.Contains(items[i].UID))
                    da.Add(new TeilInfo { Uid = items[i].UID, Id = items[i].ID });
            if (da.Count == 0) return 0;
            int einheit = Einheit;
            // The previously selected unit is saved so the finally block can restore it even if
            // InsLager throws.
            int prev = Spiel.LagerWaehlen(einheit);
            if (prev < 0) { fehler = Spiel.LagerName(einheit) + " liess sich nicht wählen."; return 0; }
            int ein;
            try { ein = Spiel.InsLager(da, out fehler); }
            finally { Spiel.LagerWaehlen(prev); }
            // Was nicht mehr im Inventar liegt, steht jetzt in seiner Einheit.
            string ziel = $"Lager {einheit + 1}";
            HashSet<long> got = new HashSet<long>(da.Select(t => t.Uid));
            foreach (Eintrag r in datei.Teile)
                if (got.Contains(r.Uid) && inv.GetItem(r.Uid) == null && inv.GetGroup(r.Uid) == null)
                    r.Ort = ziel;
            Speichern();
            if (ein > 0 && !Spiel.Speichern()) fehler = fehler + " Speichern ging nicht – bitte im Spiel speichern.";
            MelonLoader.MelonLogger.Msg($"Kiste: {ein} Teile nach {ziel} eingeraeumt{(fehler != null ? " - " + fehler : "")}");
            return ein;
        }

        // Einzelteile der Kiste mit den genannten Ids aus dem Lager ins Inventar holen;
        // Gruppen im Lager werden nur gezählt.
        public static int FuerEinbauHolen(ICollection<string> ids, out int gruppenImLager, out string fehler)
        {
            fehler = null;
            // Interval 0 forces a fresh comparison so locations are current, but the work-area and
            // race checks still apply.
            Abgleichen(0f);   // Platz und Zustand aus dem Lager
            Datei d = Laden();
            gruppenImLager = d.Teile.Count(r => r.Gruppe && r.Ort != "Inventar" && ids.Contains(r.Id));
            List<long> da = d.Teile.Where(r => !r.Gruppe && r.Ort != "Inventar" && ids.Contains(r.Id)).Select(r => r.Uid).ToList();
            if (da.Count == 0) return 0;
            // LagerGeht is checked only once there is something to fetch, so a call with no
            // matches returns 0 without an error.
            if ((fehler = LagerGeht()) != null) return 0;
            List<long> rein = Spiel.LagerTeileInsInventar(da, out fehler);
            HashSet<long> ok = new HashSet<long>(rein);
            foreach (Eintrag r in d.Teile) if (ok.Contains(r.Uid)) r.Ort = "Inventar";
            Speichern();
            return rein.Count;
        }

        // Montageliste: für jede Zeile die noch nötige Anzahl passender Teile aus dem
        // Inventar (bester Zustand zuerst) in die Kiste legen.
        public static int FehlteileUebernehmen(IEnumerable<EinkaufInfo> zeilen, out string fehler)
        {
            fehler = null;
            Inventory inv = Spiel.Inventar();
            if (inv == null) { fehler = "Das geht nur in der Werkstatt."; return 0; }
            Il2CppSystem.Collections.Generic.List<Item> items = inv.GetItems();
            HashSet<long> gewaehlt = new HashSet<long>();
            foreach (EinkaufInfo zl in zeilen)
            {
                if (string.IsNullOrEmpty(zl.Id) || zl.NochNoetig < 1) continue;
                List<Item> treffer = new List<Item>();
                for (int i = 0; items != null && i < items.Count; i++)
                {
                    Item it = items[i];
                    // gewaehlt keeps one part from serving two lines with the same Id.
                    if (it == null || it.ID != zl.Id || gewaehlt.Contains(it.UID) || Ist(it.UID) || ParkhausReserve.Ist(it.UID) || !Spiel.PasstMass(it, zl)) continue;   // schon in der Kiste oder Reserve: nie
                    treffer.Add(it);
                }
                foreach (Item it in treffer.OrderByDescending(x => x.Condition).Take(zl.NochNoetig)) gewaehlt.Add(it.UID);
            }
            return Hinein(gewaehlt, out fehler, null);
        }

        // Die gewählten UIDs in die Kiste: Teile aus dem Lager in seiner Einheit (und Gruppen)
        // direkt, die übrigen Lagerteile erst ins Inventar; danach wird eingeräumt.
        public static int Hinein(ICollection<long> auswahl, out string fehler, ICollection<ParkhausReserve.Lagerstueck> ausLager = null)
        {
            fehler = null;
            // Already listed and reserve UIDs are dropped at the start; the rest goes through
            // Aufnehmen, which only takes inventory parts.
            List<long> lager = auswahl.Where(u => !Ist(u) && !ParkhausReserve.Ist(u)).ToList();
            int aus = 0;
            if (ausLager != null && ausLager.Count > 0)
            {
                List<ParkhausReserve.Lagerstueck> zulaessig = ausLager.Where(s => !Ist(s.Uid) && !ParkhausReserve.Ist(s.Uid)).ToList();
                int meine = Einheit;
                // Groups and parts already in his unit are entered where they lie; other single
                // parts are first moved to the inventory, then taken and stored by Einraeumen.
                foreach (ParkhausReserve.Lagerstueck st in zulaessig.Where(s => s.Gruppe || s.Einheit == meine))
                { datei.Teile.Add(new Eintrag { Uid = st.Uid, Id = st.Id, Name = st.Name, Zustand = st.Zustand, Gruppe = st.Gruppe, Teile = st.Teile, Ort = st.Ort }); uids.Add(st.Uid); aus++; }
                if (aus > 0) Speichern();
                List<long> rest = zulaessig.Where(s => !s.Gruppe && s.Einheit != meine).Select(s => s.Uid).ToList();
                if (rest.Count > 0) lager.AddRange(Spiel.LagerTeileInsInventar(rest, out fehler));
            }
            aus += Aufnehmen(lager, "hineingelegt");
            // While the employee is working nothing is stored away, so the parts stay in the
            // inventory for him.
            if (aus > 0 && !Oberflaeche.AngestellterArbeitet)
            {
                // An earlier error from the transfer to the inventory takes priority over the
                // storage message.
                string fehlerEinraeumen; Einraeumen(out fehlerEinraeumen); fehler = fehler ?? fehlerEinraeumen;
            }
            return aus;
        }

        // Ein Teil aus der Kiste nehmen: Einzelteile im Lager kommen erst ins Inventar.
        public static bool Heraus(Eintrag r, out string fehler)
        {
            fehler = null;
            Abgleichen(0f);   // Platz und Zustand aus dem Lager
            // Contains compares references, so after a reload r has to be the same object as the
            // one in the list.
            if (!Laden().Teile.Contains(r)) { fehler = r.Name + " ist nicht mehr in der Kiste."; return false; }
            if (r.Ort != "Inventar" && !r.Gruppe)
            {
                if ((fehler = LagerGeht()) != null) return false;
                string grund;
                // Groups leave the box where they lie; only single parts are moved to the
                // inventory first, and if that fails the entry stays.
                if (!Spiel.LagerTeilInsInventar(r.Uid, out grund)) { fehler = r.Name + ": " + grund; return false; }
                if (!Spiel.Speichern()) fehler = "Speichern ging nicht – bitte im Spiel speichern.";
            }
            datei.Teile.Remove(r); Speichern();
            MelonLoader.MelonLogger.Msg($"Kiste: {r.Id} UID {r.Uid} heraus ({r.Ort})");
            return true;
        }
    }
}
