/*
 * Keeps parts from the warehouse reserved for a car, in one JSON file per game profile, and keeps
 * those reservations matched to the game's current stock. Laden loads the active profile's file
 * into the shared list and UID set, so a profile switch reloads the data before it is read or
 * changed. Speichern writes every change and rebuilds the UID set. Abgleichen compares the list
 * with Bestand's snapshot of warehouse and inventory and moves a reservation whose UID has
 * vanished to an equal piece. InsInventar runs Abgleichen first and then fetches reserved single
 * parts.
 */
using System;
using System.IO;
using System.Net.Http;
using System.IO.Compression;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CMS21_Multiplayer {
    // ------------------------------------------------------------------
    // Parkhaus-Reservierung: Lagerstuecke werden fuer ein Auto reserviert
    // und je Spielprofil als JSON gespeichert.
    //
    // Reserviert wird die ECHTE Spiel-UID.
    // ------------------------------------------------------------------
    internal static class ParkhausReserve {
        /// <summary>
        /// One reservation holds the piece's UID, the Id, condition and part count that Abgleichen
        /// needs to find a replacement piece, and the car key and display name. Ort is not saved,
        /// so after loading it stays empty until Abgleichen fills it.
        /// </summary>
        internal class Eintrag {
            public long Uid;
            public string Id = "";
            public string Name = "";
            public float Zustand;
            public bool Gruppe;
            public int Teile;
            public string Auto = "";
            public string AutoName = "";
            // Wo das Teil gerade liegt (wird beim Abgleich nachgezogen) - wird nicht gespeichert.
            [JsonIgnore] public string Ort = "";
        }
        // Ein im Lager vorhandenes Stueck, fuer den Abgleich.
        internal class Lagerstueck {
            public long Uid;
            public string Id = "";
            public string Name = "";
            public float Zustand;
            public bool Gruppe;
            public int Teile;
            public int Einheit = -1;
            /// <summary>
            /// Einheit is the warehouse list index, or -1 for the inventory. Index 0 gives "Lager
            /// 1", and the other methods compare against the exact text "Inventar".
            /// </summary>
            public string Ort => Einheit >= 0 ? $"Lager {Einheit+1}" : "Inventar";
        }

        /// <summary>
        /// This is the profile whose file is held in liste; -99 makes the first Laden read from
        /// disk. uids mirrors the UIDs in liste for quick lookups.
        /// </summary>
        static int profil = -99;
        static List<Eintrag> liste = new List<Eintrag>();
        static HashSet<long> uids = new HashSet<long>();
        static string Pfad(int p) => Path.Combine(MelonUtils.UserDataDirectory, $"CMS21_Parkhaus_Reserve_p{p}.json");

        static List<Eintrag> Laden() {
            int p = Spiel.Profil();
            // When the profile is unchanged, the cached list is returned. Otherwise the list falls
            // back to empty if the file is missing, holds null or cannot be read.
            if (p == profil) return liste;
            profil = p;
            try {
                liste = File.Exists(Pfad(p))
                    ? JsonConvert.DeserializeObject<List<Eintrag>>(File.ReadAllText(Pfad(p))) ?? new List<Eintrag>()
                    : new List<Eintrag>();
            } catch (Exception e) { MelonLogger.Warning("Parkhaus-Reservierung lesen: " + e.Message); liste = new List<Eintrag>(); }
            uids = new HashSet<long>(liste.Select(r => r.Uid));
            // Resetting this timestamp lets the next Abgleichen run at once, whatever its
            // interval.
            abgleichStand = -100;  // neu einlesen und abgleichen
            return liste;
        }
        static void Speichern() {
            uids = new HashSet<long>(liste.Select(r => r.Uid));
            // The file is chosen by the profile that Laden last set, so Laden must have run first.
            // A failed write is only logged, and the list in memory keeps the change.
            try { File.WriteAllText(Pfad(profil), JsonConvert.SerializeObject(liste)); }
            catch (Exception e) { MelonLogger.Warning("Parkhaus-Reservierung speichern: " + e.Message); }
        }

        static float istGeprueft = -100;
        // Ist dieses Lagerstueck fuer ein Auto reserviert? Profil hoechstens 1/sek neu pruefen.
        public static bool Ist(long uid) {
            try {
                // Within one second of the last check the cached set is used, even if the profile
                // changed meanwhile.
                if (Time.unscaledTime - istGeprueft > 1.0f) { istGeprueft = Time.unscaledTime; Laden(); }
                // UID 0 never counts as reserved, and any exception answers false.
                return uid != 0 && uids.Contains(uid);
            } catch { return false; }
        }

        /// <summary>
        /// Both return nothing for an empty car key. Fuer returns a new list that holds the same
        /// entry objects.
        /// </summary>
        public static List<Eintrag> Fuer(string auto)
            => string.IsNullOrEmpty(auto) ? new List<Eintrag>() : Laden().Where(r => r.Auto == auto).ToList();
        public static int Anzahl(string auto)
            => string.IsNullOrEmpty(auto) ? 0 : Laden().Count(r => r.Auto == auto);

        public static void Reservieren(Lagerstueck s, string auto, string autoName) {
            // A UID already in the set is ignored, whichever car holds it.
            if (string.IsNullOrEmpty(auto) || s == null || Ist(s.Uid)) return;
            Laden().Add(new Eintrag { Uid = s.Uid, Id = s.Id, Name = s.Name, Zustand = s.Zustand,
                Gruppe = s.Gruppe, Teile = s.Teile, Auto = auto, AutoName = autoName ?? "", Ort = s.Ort });
            Speichern();
            MelonLogger.Msg($"Parkhaus-Reservierung: {s.Id} UID {s.Uid} fuer {auto}");
        }

        // Das Auto ist weg (verkauft oder ersetzt): seine Reservierungen werden frei.
        public static void AutoWeg(string kennzeichen, string grund) {
            if (string.IsNullOrEmpty(kennzeichen)) return;
            // The car's entries are collected before removal, for the count and the first entry's
            // display name.
            List<Eintrag> alle = Laden(), weg = alle.Where(r => r.Auto == kennzeichen).ToList();
            if (weg.Count == 0) return;
            alle.RemoveAll(r => r.Auto == kennzeichen);
            Speichern();
            string name = weg[0].AutoName.Length > 0 ? weg[0].AutoName : kennzeichen;
            MelonLogger.Msg($"Parkhaus-Reservierung: {weg.Count} fuer {kennzeichen} freigegeben ({grund})");
            Oberflaeche.Band("Parkhaus", name + " " + grund + " – " +
                (weg.Count == 1 ? "1 reserviertes Teil ist" : $"{weg.Count} reservierte Teile sind") + " wieder frei.", 8);
        }

        public static void Freigeben(long uid) {
            // The file is saved only when an entry was actually removed.
            if (Laden().RemoveAll(r => r.Uid == uid) > 0) Speichern();
        }

        // --- Bestand der eigenen Werkstatt, fuer den Abgleich ---
        public static List<Lagerstueck> Bestand(bool inventar, bool namen) {
            // The scan covers warehouse parts, then warehouse assemblies, then, if inventar is
            // set, inventory parts and assemblies, which keep Einheit -1. Names are resolved only
            // when namen is set. An exception ends the scan and returns what was collected so far.
            List<Lagerstueck> raus = new List<Lagerstueck>();
            try {
                Warehouse w = Spiel.Lagerhaus();
                var einzelteile = w?.warehouseList;
                for (int ort = 0; einzelteile != null && ort < einzelteile.Count; ort++)
                    for (int i = 0; einzelteile[ort] != null && i < einzelteile[ort].Count; i++) {
                        Item t = einzelteile[ort][i];
                        if (t == null) continue;
                        raus.Add(new Lagerstueck { Uid = t.UID, Id = t.ID ?? "", Zustand = t.Condition,
                            Einheit = ort, Name = namen ? t.GetLocalizedName() : "" });
                    }
                var gruppen = w?.warehouseGroupList;
                for (int ort = 0; gruppen != null && ort < gruppen.Count; ort++)
                    for (int i = 0; gruppen[ort] != null && i < gruppen[ort].Count; i++) {
                        GroupItem g = gruppen[ort][i];
                        if (g == null) continue;
                        // An assembly carries its part count instead of a condition, so Zustand
                        // stays 0.
                        raus.Add(new Lagerstueck { Uid = g.UID, Id = g.ID ?? "", Gruppe = true,
                            Teile = g.ItemList?.Count ?? 0, Einheit = ort, Name = namen ? GruppenName(g) : "" });
                    }
                if (inventar) {
                    Inventory inv = Spiel.Inventar();
                    var teile = inv?.GetItems();
                    for (int i = 0; teile != null && i < teile.Count; i++) {
                        Item t = teile[i];
                        if (t == null) continue;
                        raus.Add(new Lagerstueck { Uid = t.UID, Id = t.ID ?? "", Zustand = t.Condition,
                            Name = namen ? t.GetLocalizedName() : "" });
                    }
                    var gr = inv?.GetGroups();
                    for (int i = 0; gr != null && i < gr.Count; i++) {
                        GroupItem g = gr[i];
                        if (g == null) continue;
                        raus.Add(new Lagerstueck { Uid = g.UID, Id = g.ID ?? "", Gruppe = true,
                            Teile = g.ItemList?.Count ?? 0, Name = namen ? GruppenName(g) : "" });
                    }
                }
            } catch (Exception e) { MelonLogger.Warning("Parkhaus-Reservierung: Lager lesen - " + e.Message); }
            return raus;
        }
        // Baugruppen: Name des ersten Teils, sonst die ID.
        static string GruppenName(GroupItem g) {
            try {
                // For example, a 4-part assembly whose first part is named X becomes "X
                // (Baugruppe, 4 Teile)". One part gives just its name, and an empty list gives the
                // ID.
                string n = g.ItemList != null && g.ItemList.Count > 0 ? g.ItemList[0].GetLocalizedName() : null;
                if (n == null) n = g.ID;
                return g.ItemList != null && g.ItemList.Count > 1 ? $"{n} (Baugruppe, {g.ItemList.Count} Teile)" : n;
            } catch { return g.ID ?? "Baugruppe"; }
        }

        static float abgleichStand = -100;
        // Reservierte UIDs, die nicht mehr im Bestand liegen, werden auf ein passendes
        // Stueck (Id + Zustand bzw. Teilezahl) umgestellt - bei mehreren auf das mit der
        // hoechsten UID. Findet sich keines, wird die Reservierung aufgehoben.
        public static void Abgleichen(float abstand = 10) {
            List<Eintrag> reserviert = Laden();
            // The method returns early when nothing is reserved, outside the workshop, or when
            // fewer than abstand seconds have passed since the last run; InsInventar passes 0.
            if (reserviert.Count == 0 || !Spiel.InWerkstatt || Time.unscaledTime - abgleichStand < abstand) return;
            abgleichStand = Time.unscaledTime;
            List<Lagerstueck> alles = Bestand(true, false);
            // With an empty stock nothing is released, but the timestamp is already set, so the
            // next attempt waits a full interval.
            if (alles.Count == 0) return;
            Dictionary<long, Lagerstueck> vorhanden = new Dictionary<long, Lagerstueck>();
            foreach (Lagerstueck s in alles) vorhanden[s.Uid] = s;
            bool geaendert = false;
            // The loop runs over a copy because entries are removed from liste inside it.
            foreach (Eintrag r in reserviert.ToList()) {
                if (vorhanden.TryGetValue(r.Uid, out Lagerstueck eigen)) { r.Ort = eigen.Ort; continue; }
                // A candidate must not already be reserved and must match the kind and the Id. A
                // single part must match the condition within 0.0005 (0.7312 matches 0.7315), and
                // an assembly must match the part count.
                Lagerstueck neu = alles
                    .Where(s => !uids.Contains(s.Uid) && s.Gruppe == r.Gruppe && s.Id == r.Id &&
                        (r.Gruppe ? s.Teile == r.Teile : Math.Abs(s.Zustand - r.Zustand) < 0.0005f))
                    .OrderByDescending(s => s.Uid).FirstOrDefault();    // hoechste UID = jungste Ausgabe
                if (neu != null) {
                    MelonLogger.Msg($"Parkhaus-Reservierung: {r.Id} UID {r.Uid} -> {neu.Uid} ({neu.Ort})");
                    // Updating uids at once keeps a later entry in this loop from taking the same
                    // piece.
                    uids.Remove(r.Uid); r.Uid = neu.Uid; r.Ort = neu.Ort; uids.Add(r.Uid);
                    geaendert = true;
                    continue;
                }
                // A piece last seen in the inventory is dropped with only a log line, while any
                // other piece also gets a banner. An entry whose Ort was never set, as right after
                // loading, takes the banner branch.
                if (r.Ort == "Inventar") {
                    // War zuletzt im Inventar und ist dort nicht mehr: vermutlich eingebaut - erledigt.
                    MelonLogger.Msg($"Parkhaus-Reservierung: {r.Id} UID {r.Uid} fuer {r.Auto} aus dem Inventar weg (eingebaut?) - erledigt");
                } else {
                    // Ausgelagert und nicht wiederzufinden: nicht stillschweigend aufheben.
                    MelonLogger.Msg($"Parkhaus-Reservierung: {r.Id} UID {r.Uid} fuer {r.Auto} nicht mehr da - aufgehoben");
                    Oberflaeche.Band("Parkhaus", (r.AutoName.Length > 0 ? r.AutoName : r.Auto) + ": " + r.Name + " ist nicht mehr da – Reservierung aufgehoben.", 8);
                }
                reserviert.Remove(r);
                geaendert = true;
            }
            // Speichern also rebuilds uids, which drops the UIDs of removed entries.
            if (geaendert) Speichern();
        }

        // Reservierte Einzelteile aus dem Lager ins Inventar holen; Baugruppen bleiben liegen.
        public static int InsInventar(string auto, out int gruppen, out string fehler) {
            // The method returns how many single parts moved. gruppen counts the skipped
            // assemblies, and fehler holds the last problem, or null if there was none.
            fehler = null; gruppen = 0;
            // A forced reconciliation first brings the UIDs and Ort up to date with the stock.
            Abgleichen(0);
            int getan = 0;
            if (Spiel.LagerFensterOffen(true) == true) { fehler = "Das Lagerfenster des Spiels ist offen - bitte erst schliessen."; return 0; }
            if (Spiel.Inventar() == null) { fehler = "Das geht nur in der Werkstatt."; return 0; }
            foreach (Eintrag r in Fuer(auto)) {
                if (r.Ort == "Inventar") continue;   // dort ist es schon
                if (r.Gruppe) { gruppen++; continue; }   // Baugruppen werden nicht geholt, nur gezaehlt
                try {
                    // The first failed or throwing transfer stops the loop, so later parts are not
                    // tried. Parts already moved stay moved and are counted.
                    if (!Spiel.LagerTeilInsInventar(r.Uid, out string grund)) { fehler = r.Name + ": " + grund + " - abgebrochen, nichts doppelt."; break; }
                    // Ort is set only in memory and is not saved.
                    r.Ort = "Inventar";
                    getan++;
                } catch (Exception e) { fehler = r.Name + ": " + e.Message; MelonLogger.Warning("Parkhaus-Reservierung holen: " + e); break; }
            }
            // The game is saved only when something moved, and a failed save replaces any earlier
            // message.
            if (getan > 0 && !Spiel.Speichern())
                fehler = "Speichern ging nicht - die Teile liegen im Inventar, bitte im Spiel speichern.";
            MelonLogger.Msg($"Parkhaus-Reservierung: {getan} Teile fuer {auto} ins Inventar, {gruppen} Gruppen bleiben{(fehler != null ? " - " + fehler : "")}");
            return getan;
        }

    }
}
