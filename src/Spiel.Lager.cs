/*
 * Reads and changes the game's Warehouse for the rest of the mod. It snapshots each unit's parts
 * and groups, lists and counts parts per unit, switches the selected unit, and moves parts between
 * the warehouse and the inventory. Lagerhaus finds the Warehouse and caches it per scene handle,
 * and nearly every other method starts from it. The three methods that move parts into the
 * inventory all go through Holen, which adds the part to the inventory before removing it from the
 * warehouse. The batch callers then test all moved UIDs against one LagerUids set and take back
 * any part still listed in the warehouse. Several reads are throttled with Time.unscaledTime: the
 * snapshot for 3 seconds, the unlocked-unit count for 2 and the window check for 1.
 */
using System.Linq;
using CMS.UI.Controls;
using CMS.UI.Windows;
using CMS.UI.Windows.Base;
using MelonLoader;
using UnhollowerBaseLib;
using UnhollowerRuntimeLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CMS21_Multiplayer
{
    internal static partial class Spiel
    {
        /// <summary>
        /// Builds a LagerBild of all parts and all groups per unit, reusing the previous one when
        /// the counts have not changed. The signature lists each unit's part count, then a '|',
        /// then each unit's group count, with -1 for a null list. For example, units holding 3 and
        /// 0 parts plus one unit with 2 groups give "3,0,|2,". An equal signature less than 3
        /// seconds old returns the cached instance itself, so a change that keeps every count equal
        /// is seen only after those 3 seconds.
        /// </summary>
        public static LagerBild LagerAbschrift()
        {
            var einheiten = LagerListen();
            Il2CppSystem.Collections.Generic.List<Il2CppSystem.Collections.Generic.List<GroupItem>> gruppenListe = null;
            // If there is no warehouse or reading warehouseGroupList throws, the snapshot has no
            // groups and the signature ends at '|'.
            try { gruppenListe = Lagerhaus()?.warehouseGroupList; } catch (System.Exception) { }
            var sb = new System.Text.StringBuilder();
            for (int e = 0; e < einheiten.Count; e++)
            {
                sb.Append(einheiten[e]?.Count ?? -1).Append(',');
            }
            sb.Append('|');
            for (int e = 0; gruppenListe != null && e < gruppenListe.Count; e++)
            {
                sb.Append(gruppenListe[e]?.Count ?? -1).Append(',');
            }
            string signatur = sb.ToString();
            if (lagerBild != null && lagerBild.Signatur == signatur && Time.unscaledTime - lagerBild.Zeit < 3f)
            {
                return lagerBild;
            }
            // Zeit records when this snapshot was taken, and the 3-second check above measures
            // from it.
            var bild = new LagerBild { Signatur = signatur, Zeit = Time.unscaledTime };
            for (int e = 0; e < einheiten.Count; e++)
            {
                var liste = einheiten[e];
                for (int i = 0; liste != null && i < liste.Count; i++)
                {
                    var teil = liste[i];
                    if (teil != null)
                    {
                        // Abschreiben is passed the unit index e along with the part, not the
                        // part's position within the list.
                        bild.Teile.Add(Abschreiben(teil, e));
                    }
                }
            }
            for (int e = 0; gruppenListe != null && e < gruppenListe.Count; e++)
            {
                var gruppenListeE = gruppenListe[e];
                for (int i = 0; gruppenListeE != null && i < gruppenListeE.Count; i++)
                {
                    var gruppe = gruppenListeE[i];
                    if (gruppe == null)
                    {
                        continue;
                    }
                    // A group keeps its game UID and copies of the non-null parts in its ItemList;
                    // a group with no parts is still added.
                    var g = new Lagergruppe { Uid = gruppe.UID };
                    var teile = gruppe.ItemList;
                    for (int k = 0; teile != null && k < teile.Count; k++)
                    {
                        if (teile[k] != null)
                        {
                            g.Teile.Add(Abschreiben(teile[k], e));
                        }
                    }
                    bild.Gruppen.Add(g);
                }
            }
            // Stored for the cache check at the top; the methods below that change the warehouse
            // call LagerBildVerwerfen before doing so.
            lagerBild = bild;
            return bild;
        }

        /// <summary>
        /// Returns a flat list of every non-null part across all units, built fresh on each call
        /// without the snapshot cache. Lager holds the unit index, and Zustand holds the value from
        /// Angezeigt rather than the raw Condition.
        /// </summary>
        public static System.Collections.Generic.List<TeilInfo> LagerTeile()
        {
            var erg = new System.Collections.Generic.List<TeilInfo>();
            var einheiten = LagerListen();
            for (int e = 0; e < einheiten.Count; e++)
            {
                var liste = einheiten[e];
                for (int i = 0; liste != null && i < liste.Count; i++)
                {
                    var teil = liste[i];
                    if (teil == null)
                    {
                        continue;
                    }
                    erg.Add(new TeilInfo
                    {
                        Uid = teil.UID,
                        Id = teil.ID,
                        Name = teil.GetLocalizedName(),
                        Zustand = Angezeigt(teil),
                        Lager = e,
                    });
                }
            }
            return erg;
        }

        /// <summary>
        /// Removes the part with this UID from its unit and hands it to the caller, who can put it
        /// back with LagerZurueck and the returned unit index. LagerSuchen supplies both the unit
        /// and the position in it; on a miss, null is returned and einheit is whatever LagerSuchen
        /// set.
        /// </summary>
        public static Item LagerNehmen(long uid, out int einheit)
        {
            LagerBildVerwerfen();
            einheit = -1;
            if (!LagerSuchen(uid, out einheit, out int index))
            {
                return null;
            }
            // Removing by position relies on LagerSuchen having searched this same myList, with
            // nothing changed in between.
            var liste = LagerEinheiten()[einheit].myList;
            var teil = liste[index];
            liste.RemoveAt(index);
            return teil;
        }

        /// <summary>
        /// Appends the part to the end of the given unit's list, so its old position is not
        /// restored. A unit index out of range or a null item is ignored without a message; any
        /// exception is logged as a warning and not rethrown.
        /// </summary>
        public static void LagerZurueck(Item item, int einheit)
        {
            LagerBildVerwerfen();
            try
            {
                var einheiten = LagerEinheiten();
                if (einheiten == null || einheit < 0 || einheit >= einheiten.Count || item == null)
                {
                    return;
                }
                einheiten[einheit].myList.Add(item);
            }
            catch (System.Exception e)
            {
                MelonLogger.Warning("Teil zurueck ins Lager: " + e.Message);
            }
        }

        /// <summary>
        /// Returns the game's Warehouse, cached per active scene handle so that a scene change
        /// forces a new search. Finde&lt;Warehouse&gt; runs first; if it finds nothing,
        /// Resources.FindObjectsOfTypeAll, which also returns inactive objects, is asked and its
        /// first hit is cast. A failed search stores -1 as the scene, so the next call searches
        /// again instead of returning a cached null.
        /// </summary>
        internal static Warehouse Lagerhaus()
        {
            int szene = SceneManager.GetActiveScene().handle;
            if (szene == lagerhausSzene && lagerhaus != null)
            {
                return lagerhaus;
            }
            var gefunden = Finde<Warehouse>();
            if (gefunden == null)
            {
                var alle = Resources.FindObjectsOfTypeAll(Il2CppType.Of<Warehouse>());
                gefunden = alle != null && alle.Length > 0 ? alle[0].TryCast<Warehouse>() : null;
            }
            lagerhaus = gefunden;
            lagerhausSzene = gefunden != null ? szene : -1;
            return gefunden;
        }

        /// <summary>
        /// Gives a label for the unit currently selected in the game, numbered from 1.
        /// SelectedOption 0 with the name "Halle" gives "Lager 1: Halle", and an empty name gives
        /// "Lager 1". Null means there is no warehouse or it could not be read.
        /// </summary>
        public static string LagerZiel()
        {
            try
            {
                var lager = Lagerhaus();
                if (lager == null)
                {
                    return null;
                }
                int gewaehlt = lager.SelectedOption;
                string name = lager.GetWarehouseName(gewaehlt);
                return string.IsNullOrEmpty(name)
                    ? $"Lager {gewaehlt + 1}"
                    : $"Lager {gewaehlt + 1}: {name}";
            }
            catch (System.Exception e)
            {
                MelonLogger.Warning("Lagerziel nicht lesbar: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Selects the next unlocked unit and wraps around: with 3 unlocked and unit 2 selected, (2
        /// + 1) % 3 picks 0. LagerEinheitenFrei is at least 1, so the modulo never divides by zero.
        /// </summary>
        public static void LagerZielWeiter()
        {
            try
            {
                var lager = Lagerhaus();
                if (lager == null)
                {
                    return;
                }
                int anzahl = LagerEinheitenFrei;
                int gewaehlt = lager.SelectedOption;
                int naechstes = (gewaehlt + 1) % anzahl;
                // The inner catch logs the source and target units, the count and the selection
                // read after the failed call, so the log shows whether the game switched anyway.
                // The outer catch covers finding the warehouse and reading its state.
                try
                {
                    lager.SelectWarehouse(naechstes, lager.GetWarehouseName(naechstes));
                }
                catch (System.Exception t)
                {
                    MelonLogger.Warning($"Lager wechseln {gewaehlt + 1} -> {naechstes + 1} von {anzahl} (danach gewaehlt: Lager {lager.SelectedOption + 1}): " + t);
                }
            }
            catch (System.Exception e)
            {
                MelonLogger.Warning("Lager wechseln: " + e);
            }
        }

        /// <summary>
        /// Selects unit e and returns the unit selected before, so a caller can switch back
        /// afterwards. For example, with unit 1 selected and e = 3, it returns 1 once the game
        /// reports unit 3 as selected. When e is already selected, it returns e. It returns -1 on
        /// any failure, on an index outside the unlocked units, or when the selection did not take.
        /// </summary>
        public static int LagerWaehlen(int e)
        {
            try
            {
                var lager = Lagerhaus();
                if (lager == null || e < 0 || e >= LagerEinheitenFrei)
                {
                    return -1;
                }
                int vor = lager.SelectedOption;
                if (vor != e)
                {
                    try
                    {
                        lager.SelectWarehouse(e, lager.GetWarehouseName(e));
                    }
                    catch (System.Exception ex)
                    {
                        // Nicht still schlucken: das Protokoll zeigt den Fehlschlag und wo das Lager nun steht.
                        MelonLogger.Msg($"Lager waehlen {vor + 1} -> {e + 1}: {ex.GetType().Name}, danach gewaehlt Lager {lager.SelectedOption + 1}");
                    }
                }
                // Success is judged by what SelectedOption reads after the call, not by whether
                // SelectWarehouse threw.
                return lager.SelectedOption == e ? vor : -1;
            }
            catch (System.Exception ex)
            {
                MelonLogger.Warning("Lager waehlen: " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Builds a one-line status of the selected unit and the inventory for the log. Each count
        /// that cannot be read shows as -1 instead of breaking the line.
        /// </summary>
        private static string LagerStand(Warehouse w)
        {
            int e = w.SelectedOption;
            int teile = -1;
            int gruppen = -1;
            try
            {
                teile = w.warehouseList[e].Count;
            }
            catch (System.Exception)
            {
            }
            try
            {
                gruppen = w.warehouseGroupList[e].Count;
            }
            catch (System.Exception)
            {
            }
            var inv = Inventar();
            return $"Lager {e + 1}: {teile} Teile, {gruppen} Gruppen; Inventar {inv?.GetItems()?.Count ?? -1} Teile, "
                + $"{inv?.GetGroups()?.Count ?? -1} Gruppen";
        }

        /// <summary>
        /// Maps each requested part ID to the (unit, part) pairs that may be taken from the
        /// warehouse. A part qualifies when LagerGutGenug accepts its displayed condition or
        /// AngKiste.ZaehltImmer holds for its UID, and it is dropped when AngKiste.FremdImLager
        /// holds. IDs with no qualifying part get no entry, so callers must handle a missing key.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, Item>>> LagerIndex(Warehouse w, System.Collections.Generic.HashSet<string> ids)
        {
            var index = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, Item>>>();
            var liste = w.warehouseList;
            for (int e = 0; liste != null && e < liste.Count; e++)
            {
                var einheit = liste[e];
                for (int i = 0; einheit != null && i < einheit.Count; i++)
                {
                    var teil = einheit[i];
                    if (teil == null)
                    {
                        continue;
                    }
                    string id = teil.ID;
                    if (!ids.Contains(id)) continue;
                    if (!LagerGutGenug(Angezeigt(teil)) && !AngKiste.ZaehltImmer(teil.UID)) continue;
                    if (AngKiste.FremdImLager(teil.UID))
                    {
                        continue;
                    }
                    if (!index.TryGetValue(id, out var eintrag))
                    {
                        index[id] = eintrag = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, Item>>();
                    }
                    eintrag.Add(new System.Collections.Generic.KeyValuePair<int, Item>(e, teil));
                }
            }
            // Sorts by raw Condition, best first, so a caller that takes the first n gets the best
            // parts.
            foreach (var eintrag in index.Values)
            {
                eintrag.Sort((a, b) => b.Value.Condition.CompareTo(a.Value.Condition));
            }
            // When AngKiste.AlsAngestellter is set, parts for which AngKiste.Ist holds move to the
            // front as a block. Both groups keep their condition order, because Where keeps the
            // order and InsertRange puts the block back at index 0.
            if (AngKiste.AlsAngestellter)
            {
                foreach (var eintrag in index.Values)
                {
                    var sicher = eintrag.Where(k => AngKiste.Ist(k.Value.UID)).ToList();
                    eintrag.RemoveAll(k => AngKiste.Ist(k.Value.UID));
                    eintrag.InsertRange(0, sicher);
                }
            }
            return index;
        }

        /// <summary>
        /// Collects the UID of every part in every unit. The batch moves build this set once after
        /// moving and test each moved part against it instead of searching the lists again for
        /// every part.
        /// </summary>
        private static System.Collections.Generic.HashSet<long> LagerUids(Warehouse w)
        {
            var uids = new System.Collections.Generic.HashSet<long>();
            var einheiten = w.warehouseList;
            for (int i = 0; einheiten != null && i < einheiten.Count; i++)
            {
                var liste = einheiten[i];
                for (int k = 0; liste != null && k < liste.Count; k++)
                {
                    if (liste[k] != null)
                    {
                        uids.Add(liste[k].UID);
                    }
                }
            }
            return uids;
        }

        /// <summary>
        /// Searches all units linearly for one UID; Holen uses it to check a single move.
        /// </summary>
        internal static bool InSzenenLager(Warehouse w, long uid)
        {
            var einheiten = w.warehouseList;
            for (int i = 0; einheiten != null && i < einheiten.Count; i++)
            {
                var liste = einheiten[i];
                for (int k = 0; liste != null && k < liste.Count; k++)
                {
                    if (liste[k] != null && liste[k].UID == uid)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reports whether the game's warehouse window is active: true, false, or null when the
        /// window was not found or could not be read. Without jetzt, a result younger than 1 second
        /// is returned unchanged. The callers here compare with == true, so an unknown state does
        /// not block them.
        /// </summary>
        public static bool? LagerFensterOffen(bool jetzt = false)
        {
            if (!jetzt && Time.unscaledTime - lagerFensterGeprueft < 1f)
            {
                return lagerFensterOffen;
            }
            lagerFensterGeprueft = Time.unscaledTime;
            try
            {
                // The window reference is kept across calls and is looked up again only after it
                // was null or reading it threw.
                if (lagerFenster == null)
                {
                    lagerFenster = FindeAuch<WarehouseWindow>();
                }
                lagerFensterOffen = lagerFenster != null ? ((Window)lagerFenster).IsActive : (bool?)null;
            }
            catch (System.Exception e)
            {
                // Clearing the reference forces a new FindeAuch on the next check instead of
                // reusing the object that just failed.
                lagerFenster = null;
                lagerFensterOffen = null;
                MelonLogger.Warning("Lagerfenster nicht lesbar: " + e.Message);
            }
            return lagerFensterOffen;
        }

        /// <summary>
        /// Removes the first part with this UID directly from unit e's list instead of going
        /// through Warehouse.Delete, and returns false when the part is not there. e must be a
        /// valid index into warehouseList.
        /// </summary>
        internal static bool AusEinheitEntfernen(Warehouse w, int e, long uid)
        {
            LagerBildVerwerfen();
            var einheit = w.warehouseList[e];
            for (int i = 0; einheit != null && i < einheit.Count; i++)
            {
                if (einheit[i] != null && einheit[i].UID == uid)
                {
                    einheit.RemoveAt(i);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Moves one part from unit e into the inventory, throwing during a race. The part is added
        /// to the inventory first and then removed from the warehouse. If that removal throws, the
        /// part is deleted from the inventory again and the exception rethrown, so a failed removal
        /// does not also leave it in the inventory. The selected unit (e == gewaehlt) is emptied
        /// through the game's Warehouse.Delete, and any other unit through AusEinheitEntfernen on
        /// the raw list.
        /// </summary>
        private static bool Holen(Warehouse w, Inventory inv, int e, Item it, int gewaehlt, string wofuer, bool pruefen = true)
        {
            LagerBildVerwerfen();
            if (MotorRennen.LagerZu)
            {
                throw new System.InvalidOperationException("Im Rennen bleibt die Lagerhalle zu");
            }
            long uid = it.UID;
            bool direkt = e != gewaehlt;
            inv.Add(it, false);
            try
            {
                if (!direkt)
                {
                    w.Delete(it);
                }
                else if (!AusEinheitEntfernen(w, e, uid))
                {
                    throw new System.InvalidOperationException($"UID {uid} nicht in Einheit {e}");
                }
            }
            catch (System.Exception)
            {
                inv.Delete(it);
                throw;
            }
            // With pruefen false, nothing is checked and true is returned; the batch callers check
            // all moved parts at the end with one LagerUids set instead.
            if (!pruefen)
            {
                MelonLogger.Msg($"{wofuer} {it.ID} UID {uid} aus Einheit {e} ({(direkt ? "direkt" : "Delete")})");
                return true;
            }
            // A part still listed in the warehouse after the removal is taken out of the inventory
            // again and false is returned, so it stays only in the warehouse.
            bool nochImLager = InSzenenLager(w, uid);
            bool imInventar = inv.GetItem(uid) != null;
            MelonLogger.Msg($"{wofuer} {it.ID} UID {uid} aus Einheit {e} ({(direkt ? "direkt" : "Delete")}): "
                + $"noch im Lager {nochImLager}, im Inventar {imInventar}");
            if (nochImLager)
            {
                inv.Delete(it);
                return false;
            }
            return true;
        }

        /// <summary>Ein Teil von der Lagerliste ins Inventar nehmen.</summary>
        public static bool LagerTeilInsInventar(long uid, out string fehler)
        {
            LagerBildVerwerfen();
            fehler = null;
            var lager = Lagerhaus();
            var inv = Inventar();
            // All three are required; a missing warehouse, a missing inventory or not being
            // InWerkstatt all give the same workshop message.
            if (lager == null || inv == null || !InWerkstatt)
            {
                fehler = "Das geht nur in der Werkstatt.";
                return false;
            }
            if (MotorRennen.LagerZu)
            {
                fehler = "Im Rennen bleibt die Lagerhalle zu.";
                return false;
            }
            // Only the first unit holding the UID is used, and Holen checks the move with pruefen
            // left on. An exception from Holen is not caught here and reaches the caller.
            var liste = lager.warehouseList;
            for (int e = 0; liste != null && e < liste.Count; e++)
            {
                var la = liste[e];
                for (int k = 0; la != null && k < la.Count; k++)
                {
                    if (la[k] != null && la[k].UID == uid)
                    {
                        if (Holen(lager, inv, e, la[k], lager.SelectedOption, "Reservierung"))
                        {
                            return true;
                        }
                        fehler = "das Lager gab das Teil nicht frei";
                        return false;
                    }
                }
            }
            fehler = "nicht im Lager";
            return false;
        }

        /// <summary>
        /// Moves the parts with the given UIDs from any unit into the inventory and returns the
        /// UIDs that really arrived; a UID given twice counts once. It refuses while the game's
        /// warehouse window is known to be open. If a move fails partway, the parts moved before it
        /// stay moved and fehler says how many.
        /// </summary>
        public static System.Collections.Generic.List<long> LagerTeileInsInventar(System.Collections.Generic.ICollection<long> uids, out string fehler)
        {
            LagerBildVerwerfen();
            fehler = null;
            var frei = new System.Collections.Generic.List<long>();
            var lager = Lagerhaus();
            var inv = Inventar();
            if (lager == null || inv == null || !InWerkstatt)
            {
                fehler = "Das geht nur in der Werkstatt.";
                return frei;
            }
            if (MotorRennen.LagerZu)
            {
                fehler = "Im Rennen bleibt die Lagerhalle zu.";
                return frei;
            }
            if (LagerFensterOffen(jetzt: true) == true)
            {
                fehler = "Das Lagerfenster des Spiels ist offen - bitte erst schliessen.";
                return frei;
            }
            var todo = new System.Collections.Generic.HashSet<long>(uids);
            int gewaehlt = lager.SelectedOption;
            var geholt = new System.Collections.Generic.List<Item>();
            try
            {
                // Positions are collected before anything moves, because Holen removes parts from
                // these same lists, which would shift the indices under a running loop.
                var suche = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, Item>>();
                var liste = lager.warehouseList;
                for (int e = 0; liste != null && e < liste.Count; e++)
                {
                    for (int i = 0; liste[e] != null && i < liste[e].Count; i++)
                    {
                        if (liste[e][i] != null && todo.Contains(liste[e][i].UID))
                        {
                            suche.Add(new System.Collections.Generic.KeyValuePair<int, Item>(e, liste[e][i]));
                        }
                    }
                }
                foreach (var pos in suche)
                {
                    // Each move here is unchecked. A throw ends the loop, and Holen has already
                    // taken the failing part back out of the inventory.
                    Holen(lager, inv, pos.Key, pos.Value, gewaehlt, "Kiste", pruefen: false);
                    geholt.Add(pos.Value);
                }
            }
            catch (System.Exception e2)
            {
                fehler = $"Nach {geholt.Count} Stück abgebrochen: {e2.Message}";
                MelonLogger.Warning("Kiste aus dem Lager: " + e2);
            }
            finally
            {
                // One snapshot of the warehouse decides every moved part: a part still listed goes
                // back out of the inventory, and otherwise its UID counts as freed. This also runs
                // after an exception.
                var imLager = geholt.Count > 0 ? LagerUids(lager) : new System.Collections.Generic.HashSet<long>();
                foreach (var g in geholt)
                {
                    if (imLager.Contains(g.UID))
                    {
                        inv.Delete(g);
                    }
                    else
                    {
                        frei.Add(g.UID);
                    }
                }
                if (frei.Count < geholt.Count)
                {
                    fehler = $"{geholt.Count - frei.Count} Teile gab das Lager nicht frei - sie bleiben im Lager, nichts doppelt.";
                }
            }
            // The game is saved only when at least one part moved. If fehler is null here,
            // concatenating gives just the message with its leading space.
            if (frei.Count > 0 && !Speichern())
            {
                fehler += " Speichern ging nicht - bitte im Spiel speichern.";
            }
            MelonLogger.Msg($"Kiste: {frei.Count} von {todo.Count} aus dem Lager ins Inventar" + (fehler != null ? " - " + fehler : ""));
            return frei;
        }

        /// <summary>
        /// Takes parts from the warehouse for shopping lines and returns how many ended up in the
        /// inventory. Each line asks for min(ImLager, NochNoetig), so ImLager 3 and NochNoetig 2
        /// ask for 2. Lines asking for 0 or less, or without an Id, are skipped. It refuses during
        /// a race and while the warehouse window is known to be open.
        /// </summary>
        public static int AusLager(System.Collections.Generic.IEnumerable<EinkaufInfo> zeilen, out string fehler)
        {
            fehler = null;
            var lager = Lagerhaus();
            var inv = Inventar();
            if (lager == null || inv == null)
            {
                fehler = "Kein Lager in der Szene.";
                return 0;
            }
            if (MotorRennen.LagerZu)
            {
                fehler = "Im Rennen bleibt die Lagerhalle zu – kaufen statt holen.";
                return 0;
            }
            if (LagerFensterOffen(jetzt: true) == true)
            {
                fehler = "Das Lagerfenster des Spiels ist offen - bitte erst schliessen, dann holen.";
                MelonLogger.Msg("Auslagern: nicht geholt, Lagerfenster offen");
                return 0;
            }
            int gewaehlt = lager.SelectedOption;
            int geholt = 0;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var aufgelegt = new System.Collections.Generic.List<Item>();
            try
            {
                var eing = lager.warehouseList;
                var zahlen = new System.Collections.Generic.List<string>();
                for (int e = 0; eing != null && e < eing.Count; e++)
                {
                    zahlen.Add((eing[e]?.Count ?? -1).ToString());
                }
                // Before anything moves, logs each unit's part count (-1 for a null list), the
                // selected unit and the inventory size.
                MelonLogger.Msg($"Auslagern vorher: Einheiten [{string.Join(", ", zahlen)}], gewaehlt {gewaehlt}, Inventar {inv.GetItems()?.Count ?? -1} Teile");
                var nehmen = zeilen
                    .Where(z => System.Math.Min(z.ImLager, z.NochNoetig) > 0 && !string.IsNullOrEmpty(z.Id))
                    .ToList();
                // One index is built for all lines, so several lines with the same Id share one
                // pool of candidate parts.
                var index = LagerIndex(lager, new System.Collections.Generic.HashSet<string>(nehmen.Select(z => z.Id)));
                foreach (var z in nehmen)
                {
                    int soll = System.Math.Min(z.ImLager, z.NochNoetig);
                    index.TryGetValue(z.Id, out var bestand);
                    // A missing ID yields an empty candidate list. PasstMass filters per line, and
                    // Take keeps the first ones in LagerIndex's ranking. When fewer remain than
                    // asked, the shortfall is only logged and the line gets what there is.
                    var beste = (bestand ?? new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, Item>>())
                        .Where(k => PasstMass(k.Value, z))
                        .Take(soll)
                        .ToList();
                    if (beste.Count < soll)
                    {
                        MelonLogger.Msg($"Auslagern {z.Id}: brauche {soll}, in der Szene nur {beste.Count} (Spielstand sagt {z.ImLager})");
                    }
                    foreach (var k in beste)
                    {
                        // Removing the chosen pair from the shared list keeps a later line with
                        // the same Id from picking the same part. bestand is not null here,
                        // because beste can only be non-empty when the key was found.
                        bestand.Remove(k);
                        Holen(lager, inv, k.Key, k.Value, gewaehlt, "Auslagern", pruefen: false);
                        aufgelegt.Add(k.Value);
                        geholt++;
                    }
                }
            }
            catch (System.Exception e)
            {
                fehler = $"Nach {geholt} Stück abgebrochen: {e.Message}";
                MelonLogger.Warning("Auslagern: " + e);
            }
            finally
            {
                // This is the same end check as in LagerTeileInsInventar: parts still listed in
                // the warehouse are deleted from the inventory and subtracted from geholt. For
                // example, 5 moved with 1 still listed returns 4. The message set here takes the
                // place of any earlier one.
                if (aufgelegt.Count > 0)
                {
                    var imLager = LagerUids(lager);
                    int zurueck = 0;
                    foreach (var teil in aufgelegt)
                    {
                        if (imLager.Contains(teil.UID))
                        {
                            inv.Delete(teil);
                            geholt--;
                            zurueck++;
                        }
                    }
                    if (zurueck > 0)
                    {
                        fehler = $"{zurueck} Teile gab das Lager nicht frei - sie bleiben im Lager, nichts doppelt.";
                        MelonLogger.Warning($"Auslagern: {zurueck} Teile noch im Lager, aus dem Inventar wieder entfernt");
                    }
                }
                // aufgelegt.Count is the number moved before the check, not the final result. The
                // time covers the whole move, including this check.
                MelonLogger.Msg($"Auslagern: {aufgelegt.Count} geholt in {sw.ElapsedMilliseconds} ms");
            }
            if (geholt > 0 && !Speichern())
            {
                fehler += " Speichern ging nicht - bitte im Spiel speichern.";
            }
            MelonLogger.Msg($"Auslagern: {geholt} Stueck ins Inventar" + (fehler != null ? " - " + fehler : ""));
            return geholt;
        }

        /// <summary>
        /// Gives the number of selectable units, recomputed at most every 2 seconds. The game's
        /// static count of unlocked warehouses is capped by the buttons counted in the change
        /// window, 6 is assumed while no buttons have been counted, and the result is at least 1.
        /// For example, static 4 with no count gives 4, static 0 with 3 buttons gives 3, and both
        /// unknown gives 6.
        /// </summary>
        public static int LagerEinheitenFrei
        {
            get
            {
                if (Time.unscaledTime - lagerFreiStand < 2f)
                {
                    return lagerFrei;
                }
                lagerFreiStand = Time.unscaledTime;
                int statisch = 0;
                try { statisch = Warehouse.amountOfUnlockedWarehouses; } catch (System.Exception) { }
                LagerKnoepfeZaehlen();
                int knoepfe = lagerKnoepfe > 0 ? lagerKnoepfe : 6;
                lagerFrei = System.Math.Max(1, statisch > 0 ? System.Math.Min(statisch, knoepfe) : knoepfe);
                // Logs only when the value changes, not on every recomputation.
                if (lagerFrei != lagerFreiGemeldet)
                {
                    lagerFreiGemeldet = lagerFrei;
                    MelonLogger.Msg($"Lager freigeschaltet: statisch {statisch}, Fenster {(lagerKnoepfe > 0 ? lagerKnoepfe + " Knoepfe" : "noch nicht offen")} -> {lagerFrei}");
                }
                return lagerFrei;
            }
        }

        /// <summary>
        /// Counts the active GenericButtonOutline children of the warehouse change window,
        /// searching for that window at most every 10 seconds while it is not found. The count is
        /// updated only while the window is active and gives a positive, different number, so the
        /// last count stays after the window closes.
        /// </summary>
        private static void LagerKnoepfeZaehlen()
        {
            try
            {
                if (lagerWahl == null && Time.unscaledTime - lagerWahlGesucht > 10f)
                {
                    lagerWahlGesucht = Time.unscaledTime;
                    lagerWahl = FindeAuch<WarehouseChangeWindow>();
                }
                if (lagerWahl == null || !lagerWahl.gameObject.activeInHierarchy)
                {
                    return;
                }
                // Passing false leaves out inactive children, so hidden buttons are not counted.
                var knoepfe = lagerWahl.GetComponentsInChildren<GenericButtonOutline>(false);
                int n = knoepfe?.Length ?? 0;
                if (n <= 0 || n == lagerKnoepfe)
                {
                    return;
                }
                var namen = new System.Collections.Generic.List<string>();
                for (int i = 0; i < n; i++)
                {
                    namen.Add(knoepfe[i]?.gameObject?.name ?? "?");
                }
                MelonLogger.Msg($"Lager wechseln: {n} Knoepfe ({string.Join(", ", namen)})");
                lagerKnoepfe = n;
            }
            catch (System.Exception e)
            {
                // Dropping the window reference lets a later call search for it again once the
                // 10-second wait has passed.
                lagerWahl = null;
                MelonLogger.Warning("Lager wechseln zaehlen: " + e.Message);
            }
        }

        /// <summary>
        /// Uses the same label format as LagerZiel, but for any unit index and never null: a
        /// missing or unreadable name falls back to "Lager {e + 1}".
        /// </summary>
        public static string LagerName(int e)
        {
            string name = null;
            try { name = Lagerhaus()?.GetWarehouseName(e); } catch (System.Exception) { }
            return string.IsNullOrEmpty(name) ? $"Lager {e + 1}" : $"Lager {e + 1}: {name}";
        }

        /// <summary>
        /// Counts the parts and groups of unit e. A negative e or no warehouse returns false. An e
        /// beyond either list still returns true, with that count left at 0. Exceptions are logged
        /// and return false.
        /// </summary>
        public static bool RegalZaehlen(int e, out int teile, out int gruppen)
        {
            teile = 0;
            gruppen = 0;
            try
            {
                var lager = Lagerhaus();
                if (lager == null || e < 0)
                {
                    return false;
                }
                var liste = lager.warehouseList;
                var gliste = lager.warehouseGroupList;
                if (liste != null && e < liste.Count && liste[e] != null)
                {
                    teile = liste[e].Count;
                }
                if (gliste != null && e < gliste.Count && gliste[e] != null)
                {
                    gruppen = gliste[e].Count;
                }
                return true;
            }
            catch (System.Exception ex)
            {
                MelonLogger.Warning("Regal nicht lesbar: " + ex.Message);
                return false;
            }
        }

        /// <summary>Das Regal einmal durchlaufen: UID, Sorte, Zustand, Name und Wert je Teil.</summary>
        public static System.Collections.Generic.List<System.ValueTuple<long, string, float, string, int>> RegalInhalt(int e)
        {
            var erg = new System.Collections.Generic.List<System.ValueTuple<long, string, float, string, int>>();
            try
            {
                var lager = Lagerhaus();
                // An index outside warehouseList, or no warehouse, gives an empty result. A null
                // warehouseList throws at Count and is caught below, which also gives an empty
                // list.
                var liste = lager != null && e >= 0 && e < lager.warehouseList.Count ? lager.warehouseList[e] : null;
                for (int i = 0; liste != null && i < liste.Count; i++)
                {
                    // Parts for which AngKiste.FremdImLager holds are left out. The condition
                    // listed is the raw Condition, not the value from Angezeigt used in
                    // LagerTeile.
                    if (liste[i] != null && !AngKiste.FremdImLager(liste[i].UID))
                    {
                        erg.Add((liste[i].UID, liste[i].ID, liste[i].Condition,
                                 liste[i].GetLocalizedName(), Wert(liste[i])));
                    }
                }
            }
            catch (System.Exception ex)
            {
                MelonLogger.Warning("Regal nicht lesbar: " + ex.Message);
            }
            return erg;
        }
    }
}
