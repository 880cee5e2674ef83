using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;

namespace CMS21_Multiplayer
{
    /// <summary>
    /// Zusammenbauen aus Einzelteilen im Inventar.
    ///
    /// Gebaute Gruppen-Arten:
    ///  - Federbein: Dämpfer + Feder + Kappe
    ///  - Rad: Felge + Reifen gleicher Größe
    ///
    /// Die Gruppe wird zuerst angelegt, danach werden die Einzelteile aus dem Inventar gelöscht.
    /// </summary>
    internal static class Zusammenbau
    {
        /// <summary>Eine Gruppe mit Inhalt und Zustand als Text für das Protokoll.</summary>
        public static string GruppeText(GroupItem g)
        {
            List<string> teile = new List<string>();
            // A group with a null ItemList prints with empty brackets.
            for (int i = 0; g.ItemList != null && i < g.ItemList.Count; i++)
            {
                Item t = g.ItemList[i];
                if (t == null) continue;
                WheelData w = t.WheelData;
                // Size > 0 marks wheel parts. Other parts print only ID, UID and condition.
                teile.Add($"{t.ID}#{t.UID} {t.Condition:0.000}" +
                          (w.Size > 0 ? $" {w.Width}/{w.Profile} R{w.Size} gewuchtet {w.IsBalanced}" : ""));
            }
            return $"{g.ID}#{g.UID} normal={g.IsNormalGroup} size {g.Size} [" + string.Join(", ", teile) + "]";
        }

        /// <summary>
        /// Federbeine: Dämpfer-ID -> [Feder-ID, Kappen-ID].
        /// </summary>
        public static readonly Dictionary<string, string[]> Federbeine = new Dictionary<string, string[]>
        {
            { "amortyzator_double", new[] { "sprezynnaPrzod_1", "czapkaAmorPrzod_1" } },           // doppelte Feder vorn
            { "amortyzatorPrzod_1", new[] { "sprezynnaPrzod_1", "czapkaAmorPrzod_1" } },          // einfache Feder vorn
            { "amortyzator_double_rear", new[] { "sprezynaTyl_1", "czapkaSprezynyTyl_1" } },      // doppelte Feder hinten
        };

        /// <summary>Eines der losen Teile einer Sorte, dessen UID noch nicht vergeben ist.</summary>
        private static Item Lose(Il2CppSystem.Collections.Generic.List<Item> items, string id, HashSet<long> vergeben)
        {
            Item bester = null;
            for (int i = 0; items != null && i < items.Count; i++)
            {
                Item it = items[i];
                // Skips other IDs, already reserved UIDs and items flagged by
                // AngKiste.FremdImInventar. With equal condition, the first one in list order is
                // kept.
                if (it == null || it.ID != id || vergeben.Contains(it.UID) || AngKiste.FremdImInventar(it.UID)) continue;
                // Von den losen Teilen das mit dem besten Zustand nehmen
                if (bester == null || it.Condition > bester.Condition) bester = it;
            }
            return bester;
        }

        /// <summary>
        /// Aus den Teilen eine Gruppe anlegen und die Einzelteile aus dem Inventar löschen.
        /// Schlägt das fehl, werden die gelöschten Teile zurückgelegt und die Gruppe entfernt.
        /// </summary>
        internal static GroupItem Bauen(string id, List<Item> teile, out string fehler)
        {
            fehler = null;
            Inventory inventar = Spiel.Inventar();
            GroupItem gruppe = new GroupItem(id);
            gruppe.MakeNewUID();
            // AlleAuswuchten and EinRadAuswuchten skip normal groups, so only groups built here
            // can be balanced by them.
            gruppe.IsNormalGroup = false;
            foreach (Item teil in teile)
                gruppe.ItemList.Add(teil);
            List<Item> geloescht = new List<Item>();
            try
            {
                inventar.AddGroup(gruppe);
                foreach (Item teil in teile)
                {
                    inventar.Delete(teil);
                    // Only items whose Delete succeeded are recorded, so the rollback re-adds just
                    // those.
                    geloescht.Add(teil);
                }
                return gruppe;
            }
            catch (Exception ex)
            {
                foreach (Item teil in geloescht)
                {
                    // Each re-add failure is swallowed so the remaining parts and the group
                    // removal are still attempted.
                    try { inventar.Add(teil, false); } catch (Exception) { }
                }
                try { inventar.DeleteGroup(gruppe.UID); } catch (Exception) { }
                // The caller gets only the message; the full exception goes to the log.
                fehler = ex.Message;
                MelonLogger.Warning($"Zusammenbau {id}: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Ein Federbein aus losen Teilen bauen: beim ersten Dämpfer, zu dem Feder und Kappe
        /// als Einzelteile im Inventar liegen.
        /// </summary>
        public static GroupItem EinFederbein(out string fehler)
        {
            fehler = null;
            // With no inventory, items is null, Lose finds nothing and the method returns null
            // with fehler still null.
            var items = Spiel.Inventar()?.GetItems();
            // Stays empty here. The three IDs of one strut differ, so no part can be picked twice.
            HashSet<long> vergeben = new HashSet<long>();
            foreach (var paar in Federbeine)
            {
                Item daempfer = Lose(items, paar.Key, vergeben);
                if (daempfer == null) continue;
                Item feder = Lose(items, paar.Value[0], vergeben);
                Item kappe = Lose(items, paar.Value[1], vergeben);
                if (feder == null || kappe == null) continue;
                // The group takes the damper's ID.
                return Bauen(daempfer.ID, new List<Item> { daempfer, feder, kappe }, out fehler);
            }
            return null;
        }

        /// <summary>
        /// Ein Rad aus einer losen Felge und dem Reifen gleicher Größe mit dem besten Zustand bauen.
        /// Beide Teile werden vor dem Bauen als nicht ausgewuchtet markiert.
        /// </summary>
        public static GroupItem EinRad(out string fehler)
        {
            fehler = null;
            var items = Spiel.Inventar()?.GetItems();
            var felgen = new List<Item>();
            var reifen = new List<Item>();
            for (int i = 0; items != null && i < items.Count; i++)
            {
                Item it = items[i];
                if (it?.ID == null || AngKiste.FremdImInventar(it.UID)) continue;
                if (IstFelge(it)) felgen.Add(it);
                else if (IstReifen(it)) reifen.Add(it);
            }
            foreach (Item felge in felgen)
            {
                // Unlike AlleRaeder, this only requires the same size, with no width/profile
                // preference. Rims are tried in inventory order.
                Item passenderReifen = reifen.Where(x => x.WheelData.Size == felge.WheelData.Size)
                                     .OrderByDescending(x => x.Condition)
                                     .FirstOrDefault();
                if (passenderReifen == null) continue;
                foreach (Item teil in new[] { felge, passenderReifen })
                {
                    WheelData w = teil.WheelData;
                    w.IsBalanced = false;
                    teil.WheelData = w;
                }
                // The group takes the rim's ID.
                return Bauen(felge.ID, new List<Item> { felge, passenderReifen }, out fehler);
            }
            return null;
        }

        /// <summary>Ein Teil mit Felgen-ID (rim_ oder t_rim_)?</summary>
        internal static bool IstFelge(Item it) => it?.ID != null && (it.ID.StartsWith("rim_") || it.ID.StartsWith("t_rim_"));
        internal static bool IstReifen(Item it) => it?.ID != null && (it.ID.StartsWith("tire_") || it.ID.StartsWith("t_tire_"));

        /// <summary>
        /// Alle Federbeine der bekannten Sorten aus losen Teilen bauen. Dämpfer ohne passende
        /// Feder und Kappe werden in <paramref name="ohne"/> gezählt.
        /// </summary>
        public static int AlleFederbeine(out int ohne, out string fehler)
        {
            fehler = null;
            ohne = 0;
            int gebaut = 0;
            var items = Spiel.Inventar()?.GetItems();
            HashSet<long> vergeben = new HashSet<long>();
            // Erst planen, dann bauen.
            var plan = new List<(string Id, List<Item> Teile)>();
            foreach (var paar in Federbeine)
            {
                while (true)
                {
                    Item daempfer = Lose(items, paar.Key, vergeben);
                    if (daempfer == null) break;
                    // The damper's UID is reserved before its spring and cap are looked up. If
                    // either is missing, the loop goes on to the next damper. Without this
                    // reservation, Lose would return the same damper again and the loop would
                    // never end.
                    vergeben.Add(daempfer.UID);
                    Item feder = Lose(items, paar.Value[0], vergeben);
                    Item kappe = Lose(items, paar.Value[1], vergeben);
                    // Once springs or caps run out, every remaining damper of this sort is counted
                    // in ohne.
                    if (feder == null || kappe == null) { ohne++; continue; }
                    // Reserving spring and cap matters because amortyzator_double and
                    // amortyzatorPrzod_1 share the same spring and cap IDs. Without it, both sorts
                    // would be planned with the same parts.
                    vergeben.Add(feder.UID); vergeben.Add(kappe.UID);
                    plan.Add((daempfer.ID, new List<Item> { daempfer, feder, kappe }));
                }
            }
            foreach (var (id, teile) in plan)
            {
                GroupItem g = Bauen(id, teile, out fehler);
                // Stops at the first failure. Struts already built stay built, and fehler is
                // prefixed with the count, e.g. "nach 2 Federbeinen abgebrochen: ...".
                if (g == null) { fehler = $"nach {gebaut} Federbeinen abgebrochen: {fehler}"; break; }
                MelonLogger.Msg("Zusammenbauen Federbein: " + GruppeText(g));
                gebaut++;
            }
            return gebaut;
        }

        /// <summary>
        /// Alle losen Felgen und Reifen zu je einem Rad paaren: gleiche Größe, bevorzugt gleiche
        /// Breite/Profil, dann der beste Zustand. Beide Teile werden vor dem Bauen als nicht
        /// ausgewuchtet markiert. Felgen ohne passenden Reifen werden in <paramref name="ohne"/> gezählt.
        /// </summary>
        public static int AlleRaeder(out int ohne, out string fehler)
        {
            fehler = null;
            ohne = 0;
            int gebaut = 0;
            var items = Spiel.Inventar()?.GetItems();
            var felgen = new List<Item>();
            var reifen = new List<Item>();
            for (int i = 0; items != null && i < items.Count; i++)
            {
                Item it = items[i];
                if (it == null || AngKiste.FremdImInventar(it.UID)) continue;
                if (IstFelge(it)) felgen.Add(it);
                else if (IstReifen(it)) reifen.Add(it);
            }
            // Planen und erst danach bauen.
            var plan = new List<(Item Felge, Item Reifen)>();
            // Felgen mit bestem Zustand zuerst, jede zu ihrem besten passenden Reifen
            foreach (Item felge in felgen.OrderByDescending(x => x.Condition))
            {
                WheelData fw = felge.WheelData;
                // Sorting a bool descending puts true first, so an exact width/profile match beats
                // condition. For example, a matching tyre at 0.6 wins over a non-matching one at
                // 0.9.
                Item passenderReifen = reifen.Where(x => x.WheelData.Size == fw.Size)
                                     .OrderByDescending(x => x.WheelData.Width == fw.Width && x.WheelData.Profile == fw.Profile)
                                     .ThenByDescending(x => x.Condition)
                                     .FirstOrDefault();
                // No tyre of the same size is left for this rim. Rims are visited best condition
                // first, so worse rims are the ones left without a tyre.
                if (passenderReifen == null) { ohne++; continue; }
                // Removed from the candidates so each tyre is paired with at most one rim.
                reifen.Remove(passenderReifen);
                plan.Add((felge, passenderReifen));
            }
            foreach (var (felge, passenderReifen) in plan)
            {
                // Vor dem Bauen als nicht ausgewuchtet markieren.
                foreach (Item teil in new[] { felge, passenderReifen })
                {
                    WheelData w = teil.WheelData;
                    w.IsBalanced = false;
                    teil.WheelData = w;
                }
                GroupItem g = Bauen(felge.ID, new List<Item> { felge, passenderReifen }, out fehler);
                if (g == null) { fehler = $"nach {gebaut} Rädern abgebrochen: {fehler}"; break; }
                MelonLogger.Msg("Zusammenbauen Rad: " + GruppeText(g));
                gebaut++;
            }
            return gebaut;
        }

        /// <summary>
        /// Alle eigenen Rad-Gruppen (Felge + Reifen), deren Felge nicht ausgewuchtet ist, als
        /// ausgewuchtet markieren. Normale Gruppen werden übersprungen.
        /// </summary>
        public static int AlleAuswuchten()
        {
            int n = 0;
            var gruppen = Spiel.Inventar()?.GetGroups();
            for (int i = 0; gruppen != null && i < gruppen.Count; i++)
            {
                GroupItem g = gruppen[i];
                // Only non-normal groups with exactly two items and not flagged by
                // AngKiste.FremdImInventar. Bauen adds the rim first, so it is expected at index
                // 0.
                if (g == null || g.IsNormalGroup || g.ItemList == null || g.ItemList.Count != 2 || AngKiste.FremdImInventar(g.UID)) continue;
                Item felge = g.ItemList[0];
                // Only the rim's flag is checked and set; the tyre's flag is left as it is.
                if (!IstFelge(felge) || felge.WheelData.IsBalanced) continue;
                WheelData w = felge.WheelData;
                w.IsBalanced = true;
                felge.WheelData = w;
                MelonLogger.Msg("Auswuchten: " + GruppeText(g));
                n++;
            }
            return n;
        }

        /// <summary>
        /// Die erste eigene Rad-Gruppe, deren Felge nicht ausgewuchtet ist, als ausgewuchtet
        /// markieren und zurückgeben.
        /// </summary>
        public static GroupItem EinRadAuswuchten()
        {
            var gruppen = Spiel.Inventar()?.GetGroups();
            for (int i = 0; gruppen != null && i < gruppen.Count; i++)
            {
                GroupItem g = gruppen[i];
                if (g == null || g.IsNormalGroup || g.ItemList == null || g.ItemList.Count != 2 || AngKiste.FremdImInventar(g.UID)) continue;
                Item felge = g.ItemList[0];
                if (felge?.ID == null || !(felge.ID.StartsWith("rim_") || felge.ID.StartsWith("t_rim_")) || felge.WheelData.IsBalanced) continue;
                WheelData w = felge.WheelData;
                w.IsBalanced = true;
                felge.WheelData = w;
                return g;
            }
            return null;
        }
    }
}
