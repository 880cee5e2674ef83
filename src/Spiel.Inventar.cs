/*
 * Moves parts between the game's warehouse shelves and the player inventory, breaks assembled
 * groups in the inventory into single parts, and turns items, groups and cars into Base64 text and
 * back with fresh UIDs. It also builds a shopping list with stock counts, counts stock filtered by
 * condition limits, and buys a part through the shop's open buy window. The moving operations add
 * to the target before removing from the source and undo that step if removal throws, then save
 * the game when something changed. Entries that AngKiste reports as foreign are skipped in every
 * move and count. The warehouse count rewrites the shared lagerUnterGrenze table, and
 * LagerUnterGrenze later reads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CMS.Containers;
using CMS.UI.Logic.Shop;
using CMS.UI.Windows;
using Il2CppSystem.IO;
using MelonLoader;
using UnhollowerBaseLib;
using UnityEngine;

namespace CMS21_Multiplayer
{
    /// <summary>
    /// Alles, was ins Spiel greift - gebündelt.
    /// </summary>
    internal static partial class Spiel
    {
        /// <summary>Regalfach in Welt-UIDs wandeln, ins Inventar packen, Spiel
        /// speichern - die Welt-UIDs zurück, die hineingekommen sind.</summary>
        public static List<long> RegalInsInventar(int e, out string fehler,
            HashSet<long> nur = null)
        {
            // Every early exit returns the still empty uids list together with a message in
            // fehler.
            fehler = null;
            var uids = new List<long>();
            var hinein = new List<Item>();
            Warehouse wh = Lagerhaus();
            Inventory inv = Inventar();
            if (wh == null || inv == null || !InWerkstatt) { fehler = "Das geht nur in der Werkstatt."; return uids; }
            if (MotorRennen.LagerZu) { fehler = "Im Rennen bleibt die Lagerhalle zu."; return uids; }
            // Only a result of true stops the transfer here.
            if (LagerFensterOffen(true) == true)
            {
                fehler = "Das Lagerfenster des Spiels ist offen - bitte erst schliessen.";
                return uids;
            }
            // The selected option is read once, before any part moves, so every Holen call in the
            // loop gets the same value.
            int muster = wh.SelectedOption;
            try
            {
                // An index e outside the shelf list throws and lands in the catch with nothing
                // moved yet.
                var fach = wh.warehouseList[e];
                // The matching parts are collected into a separate list before the first Holen
                // call, so the loop below runs over a fixed set of items. A part passes only if it
                // is non-null, is in nur when nur is given, and is not claimed by AngKiste.
                var teile = new List<Item>();
                for (int i = 0; fach != null && i < fach.Count; i++)
                    if (fach[i] != null && (nur == null || nur.Contains(fach[i].UID))
                        && !AngKiste.FremdImLager(fach[i].UID))   // angebrochene Kiste wechselt nicht
                        teile.Add(fach[i]);
                MelonLogger.Msg($"Regal {e}: {teile.Count} Teile, gewaehlt {muster}, Inventar {inv.GetItems()?.Count ?? -1} Teile");
                foreach (Item t in teile)
                {
                    // A part goes into hinein only after Holen returned without throwing, so
                    // hinein lists exactly the parts that were handled before any failure.
                    Holen(wh, inv, e, t, muster, "Regal");
                    hinein.Add(t);
                }
            }
            catch (Exception ex)
            {
                // The message counts the parts handled before the exception, and the parts already
                // moved are still checked in the finally block.
                fehler = $"Nach {hinein.Count} Stück abgebrochen: {ex.Message}";
                MelonLogger.Warning("Regal: " + ex);
            }
            finally
            {
                // Was das Lager nicht freigab, bleibt im Regal - und kommt nicht
                // doppelt ins Inventar. Dafuer keine UIDs melden.
                HashSet<long> lager = hinein.Count > 0 ? LagerUids(wh) : new HashSet<long>();
                int liegt = 0;
                foreach (Item it in hinein)
                    if (lager.Contains(it.UID)) { inv.Delete(it); liegt++; }
                    else uids.Add(it.UID);
                if (liegt > 0)
                {
                    // This replaces any message the catch block wrote earlier.
                    fehler = $"{liegt} Teile gab das Lager nicht frei - sie bleiben im Regal, nichts doppelt.";
                    MelonLogger.Warning($"Regal: {liegt} Teile noch im Lager, aus dem Inventar wieder entfernt");
                }
            }

            // The game is saved only when at least one part arrived. If saving fails, the list is
            // emptied, so the caller gets no UIDs even though the parts stay in the inventory.
            if (uids.Count > 0 && !Speichern())
            {
                fehler = "Speichern ging nicht - die Teile liegen im Inventar, bitte im Spiel speichern.";
                uids.Clear();
            }
            MelonLogger.Msg($"Regal: {uids.Count} Stueck ins Inventar{(fehler != null ? " - " + fehler : "")}");
            return uids;
        }

        /// <summary>Ausgewaehlte Teile vom Inventar ins Lager. Gruppen bleiben
        /// Gruppen, Autos gehen nicht rein.</summary>
        public static int InsLager(IEnumerable<TeilInfo> auswahl, out string fehler)
        {
            // Called before anything in the warehouse or inventory changes.
            LagerBildVerwerfen();
            fehler = null;
            Warehouse wh = Lagerhaus();
            Inventory inv = Inventar();
            // Unlike RegalInsInventar, this method does not check InWerkstatt.
            if (wh == null || inv == null) { fehler = "Kein Lager in der Szene."; return 0; }
            MelonLogger.Msg("Einlagern vorher: " + LagerStand(wh));
            int n = 0;
            foreach (TeilInfo z in auswahl)
            {
                // Cars are skipped without a message and do not count toward n.
                if (z.IstAuto) continue;
                // Gleiche holds the UIDs of all identical entries that one TeilInfo stands for.
                // When it is null, only Uid is moved. Example: Gleiche {11, 12, 13} moves three
                // parts and adds 3 to n.
                foreach (long uid in z.Gleiche ?? new List<long> { z.Uid })
                    try
                    {
                        if (z.IstGruppe)
                        {
                            GroupItem g = inv.GetGroup(uid);
                            // A UID no longer in the inventory is skipped without counting. The
                            // continue goes to the next UID of the same entry.
                            if (g == null) continue;
                            // The group goes into the warehouse first. If deleting it from the
                            // inventory throws, it is taken out of the warehouse again before the
                            // exception is rethrown, so it never ends up in both places.
                            wh.Add(g);                          // Ziel zuerst...
                            try { inv.DeleteGroup(uid); }       // ...dann erst Quelle
                            catch (Exception) { wh.Delete(g); throw; }
                        }
                        else
                        {
                            Item it = inv.GetItem(uid);
                            if (it == null) continue;
                            // Single parts follow the same order as groups: warehouse first, then
                            // inventory, with the same undo on failure.
                            wh.Add(it);
                            try { inv.Delete(it); }
                            catch (Exception) { wh.Delete(it); throw; }
                        }
                        // n counts single UIDs moved, not TeilInfo entries.
                        n++;
                    }
                    catch (Exception ex)
                    {
                        // The first failure ends the whole operation. Parts moved earlier stay in
                        // the warehouse, and this method does not save the game.
                        fehler = $"Nach {n} Stück abgebrochen: {ex.Message}";
                        MelonLogger.Warning($"Einlagern {z.Id} UID {uid}: {ex}");
                        MelonLogger.Msg("Einlagern nachher: " + LagerStand(wh));
                        return n;
                    }
            }
            MelonLogger.Msg($"Einlagern: {n} Stueck. Nachher: " + LagerStand(wh));
            return n;
        }

        /// <summary>Gruppen im Inventar (Dämpfer, Räder) in Einzelteile zerlegen.
        /// Einzelteile kommen mit demselben Zustand und derselben Einbaustelle
        /// wieder heraus.</summary>
        public static int GruppenZerlegen(bool daempfer, bool raeder,
            out int teile, out string fehler)
        {
            fehler = null;
            teile = 0;
            Inventory inv = Inventar();
            if (inv == null || !InWerkstatt) { fehler = "Das geht nur in der Werkstatt."; return 0; }

            // The UIDs of the absorber and wheel entries are collected first. Groups are then
            // chosen by matching UID against this set.
            var uids = new HashSet<long>();
            void Merken(Il2CppSystem.Collections.Generic.List<BaseItem> teil)
            {
                for (int i = 0; teil != null && i < teil.Count; i++)
                    if (teil[i] != null) uids.Add(teil[i].UID);
            }
            if (daempfer) Merken(inv.GetAbsorbers());
            if (raeder) Merken(inv.GetWheels());

            var gruppen = new List<GroupItem>();
            var invG = inv.GetGroups();
            // Only groups that are not normal groups, whose UID was collected above, and that
            // AngKiste does not claim are taken apart. The list is built before any change, so
            // deleting groups does not disturb this loop.
            for (int i = 0; invG != null && i < invG.Count; i++)
                if (invG[i] != null && !invG[i].IsNormalGroup
                    && uids.Contains(invG[i].UID) && !AngKiste.FremdImInventar(invG[i].UID))
                    gruppen.Add(invG[i]);

            int n = 0;
            foreach (GroupItem g in gruppen)
            {
                var liste = new List<Item>();
                var einzeln = g.ItemList;
                for (int i = 0; einzeln != null && i < einzeln.Count; i++)
                    if (einzeln[i] != null) liste.Add(einzeln[i]);
                // A group with no non-null parts is left alone and not counted.
                if (liste.Count == 0) continue;
                var neu = new List<Item>();
                try
                {
                    // Neue Einzelteile zuerst, dann erst die Gruppe weg.
                    // Scheitert das Zerlegen dazwischen geht die neue Liste
                    // wieder raus, die Gruppe ist dann noch wie vorher.
                    foreach (Item t in liste)
                    {
                        // The group's own Item objects are added, not copies, which is why their
                        // UID and condition stay the same.
                        inv.Add(t, false);
                        neu.Add(t);   // erst merken, wenn Add nicht geworfen hat
                    }
                    // The group is checked again after deletion. If it is still there, the throw
                    // sends control to the rollback below, which removes the parts just added.
                    inv.DeleteGroup(g.UID);
                    if (inv.GetGroup(g.UID) != null) throw new InvalidOperationException("Gruppe blieb im Inventar");
                    MelonLogger.Msg($"Zerlegen {g.ID} #{g.UID}: {string.Join(", ", liste.Select(el => $"{el.ID}#{el.UID} {el.Condition:0.000}"))}");
                    n++;
                    teile += liste.Count;
                }
                catch (Exception ex)
                {
                    // Rollback deletes only the parts whose Add succeeded and ignores errors while
                    // doing so. Then the loop stops, so later groups are not touched. n counts
                    // whole groups, and teile counts the parts released.
                    foreach (Item t in neu)
                        try { inv.Delete(t); } catch (Exception) { }
                    fehler = $"{g.GetLocalizedName()}: {ex.Message} - nach {n} Gruppen abgebrochen, nichts doppelt.";
                    MelonLogger.Warning($"Zerlegen {g.ID} #{g.UID}: {ex}");
                    break;   // Rest unangetastet
                }
            }
            // When fehler is still null, += leaves just the save message, because concatenating
            // null adds nothing.
            if (n > 0 && !Speichern()) fehler += " Speichern ging nicht - bitte im Spiel speichern.";
            MelonLogger.Msg($"Zerlegen: {n} Gruppen, {teile} Teile{(fehler != null ? " - " + fehler : "")}");
            return n;
        }

        /// <summary>Motoren-Gruppen (engine_*) im Inventar in Einzelteile zerlegen.
        /// Die Einzelteile bekommen neue UIDs, die Einbaustelle wird aus der
        /// Id abgeschnitten.</summary>
        public static int MotorenZerlegen(out int teile, out string fehler)
        {
            fehler = null;
            teile = 0;
            Inventory inv = Inventar();
            if (inv == null || !InWerkstatt) { fehler = "Das geht nur in der Werkstatt."; return 0; }
            // Engine groups are the opposite case to GruppenZerlegen: only normal groups whose ID
            // starts with "engine_", and not claimed by AngKiste, are taken.
            var gruppen = new List<GroupItem>();
            var invG = inv.GetGroups();
            for (int i = 0; invG != null && i < invG.Count; i++)
            {
                GroupItem g = invG[i];
                if (g != null && g.IsNormalGroup && g.ID != null && g.ID.StartsWith("engine_")
                    && !AngKiste.FremdImInventar(g.UID))
                    gruppen.Add(g);
            }
            int n = 0;
            foreach (GroupItem g in gruppen)
            {
                var liste = new List<Item>();
                var einzeln = g.ItemList;
                for (int i = 0; einzeln != null && i < einzeln.Count; i++)
                {
                    Item t = einzeln[i];
                    if (t == null) continue;
                    // Each part is copied, not reused. The copy gets the NormalID as its ID, or
                    // the ID stripped of its mounting point when NormalID is empty. Then NormalID
                    // is cleared and the copy gets a new UID.
                    Item it = new Item(t);
                    it.ID = string.IsNullOrEmpty(t.NormalID) ? OhneEinbaustelle(t.ID) : t.NormalID;
                    it.NormalID = "";
                    it.MakeNewUID();
                    liste.Add(it);
                }
                if (liste.Count == 0) continue;
                var neu = new List<Item>();
                try
                {
                    // Same order as in GruppenZerlegen: copies first, then the group is deleted.
                    // On failure only the copies are removed again, and the group stays unchanged.
                    foreach (Item t in liste)
                    {
                        inv.Add(t, false);
                        neu.Add(t);
                    }
                    inv.DeleteGroup(g.UID);
                    if (inv.GetGroup(g.UID) != null) throw new InvalidOperationException("Motor blieb im Inventar");
                    MelonLogger.Msg($"Motor zerlegen {g.ID} #{g.UID}: {string.Join(", ", liste.Select(el => $"{el.ID}#{el.UID} {el.Condition:0.000}"))}");
                    n++;
                    teile += liste.Count;
                }
                catch (Exception ex)
                {
                    foreach (Item t in neu)
                        try { inv.Delete(t); } catch (Exception) { }
                    fehler = $"{g.GetLocalizedName()}: {ex.Message} - nach {n} Motoren abgebrochen, nichts doppelt.";
                    MelonLogger.Warning($"Motor zerlegen {g.ID} #{g.UID}: {ex}");
                    // Stops at the first failing engine. Engines already taken apart stay taken
                    // apart and are saved below when n is above zero.
                    break;
                }
            }
            if (n > 0 && !Speichern()) fehler += " Speichern ging nicht - bitte im Spiel speichern.";
            MelonLogger.Msg($"Motoren zerlegen: {n} Motoren, {teile} Teile{(fehler != null ? " - " + fehler : "")}");
            return n;
        }

        /// <summary>Pfad vor dem letzten '/' und eine angehängte Nummer in
        /// Klammern aus der Id entfernen.</summary>
        private static string OhneEinbaustelle(string id)
        {
            // A null or empty id is returned unchanged.
            if (string.IsNullOrEmpty(id)) return id;
            // LastIndexOf returns -1 when there is no '/', so Substring(0) keeps the whole id.
            id = id.Substring(id.LastIndexOf('/') + 1);
            int p = id.LastIndexOf('(');
            // This strips a trailing number in brackets only when at least one character comes
            // before '('. Example: "rack/piston(3)" becomes "piston(3)"; '(' is at 6, the length
            // is 9, the inner Substring(7, 1) is "3", all digits, so the result is "piston".
            // "pin(a)" stays as it is, and "x()" becomes "x" because All is true for an empty
            // string.
            if (p > 0 && id.EndsWith(")") && id.Substring(p + 1, id.Length - p - 2).All(char.IsDigit))
                return id.Substring(0, p);
            return id;
        }

        // ---------------------------------------- Serialisieren / erzeugen

        private static string Serialisieren(Action<BinaryWriter> schreiben)
        {
            // Stream and writer come from Il2CppSystem.IO. The caller's callback writes
            // everything, and Flush runs before ToArray so buffered bytes are included in the
            // Base64 text.
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            schreiben(bw);
            bw.Flush();
            return Convert.ToBase64String(ms.ToArray());
        }

        /// <summary>
        /// Serialization and Erzeugen both use SaveVersion, so text made here reads back only with
        /// the same version.
        /// </summary>
        public static string Serialisieren(Item item)
            => Serialisieren(bw => item.Serialize(bw, SaveVersion));

        /// <summary>Fuer den Gast: das Auto mit gleichem Modell und Kennzeichen
        /// in den Parkplaetzen oder Werkstatt-Plaetzen suchen und serialisieren.
        /// Ohne Treffer null.</summary>
        public static string RennautoDaten(string modell, string kennzeichen)
        {
            // Without a model or plate there is nothing to match, and null means not found.
            if (string.IsNullOrEmpty(modell) || string.IsNullOrEmpty(kennzeichen)) return null;
            try
            {
                var parkhaus = Parkhaus();
                // Parking spaces are searched first. A car matches only when it is occupied, has
                // the same model and has the same plate text. The lambda captures i, but it runs
                // inside Serialisieren before the loop moves on.
                for (int i = 0; parkhaus != null && i < parkhaus.Length; i++)
                    if (Belegt(parkhaus[i]) && parkhaus[i].carToLoad == modell
                        && Werkskennzeichen(parkhaus[i].LicensePlatesData) == kennzeichen)
                        return Serialisieren(bw => parkhaus[i].Serialize(bw, SaveVersion));
                // Parkbuchten sind nicht alle Werkstattplaetze - das Rennauto kann
                // auf einem Werkstatt-Platz stehen.
                var dv = DatenVerwalter();
                // Garage slots with indices 0 to 19 are tried. A slot whose load throws is treated
                // as empty, so one bad slot does not end the search.
                for (int i = 0; dv != null && i < 20; i++)
                {
                    NewCarData d = null;
                    try { d = dv.LoadCarInGarage(i); } catch (Exception) { }
                    if (d == null || d.carToLoad != modell
                        || Werkskennzeichen(d.LicensePlatesData) != kennzeichen) continue;
                    MelonLogger.Msg($"Rennauto gefunden: Werkstatt-Platz {i}");
                    return Serialisieren(bw => d.Serialize(bw, SaveVersion));
                }
            }
            catch (Exception ex)
            {
                // Any other failure is logged and ends in null, the same result as no match.
                MelonLogger.Warning("Rennauto-Daten: " + ex.Message);
            }
            return null;
        }

        public static string Serialisieren(GroupItem gruppe)
            => Serialisieren(bw => gruppe.Serialize(bw, SaveVersion));

        /// <summary>
        /// Convert.FromBase64String throws on text that is not valid Base64. Erzeugen and
        /// ErzeugenGruppe do not catch this.
        /// </summary>
        private static BinaryReader Leser(string daten)
            => new BinaryReader(new MemoryStream(Convert.FromBase64String(daten)));

        public static Item Erzeugen(string daten)
        {
            var item = new Item();
            item.Deserialize(Leser(daten), SaveVersion);
            // Aus denselben Daten mehrfach erzeugt haetten die Teile sonst
            // dieselbe UID.
            item.MakeNewUID();
            return item;
        }

        /// <summary>
        /// The group and each part inside it get new UIDs. That way two groups built from the same
        /// text share no UID with each other or with the source.
        /// </summary>
        public static GroupItem ErzeugenGruppe(string daten)
        {
            var gruppe = new GroupItem();
            gruppe.Deserialize(Leser(daten), SaveVersion);
            gruppe.MakeNewUID();
            var einzeln = gruppe.ItemList;
            for (int i = 0; einzeln != null && i < einzeln.Count; i++)
                einzeln[i].MakeNewUID();
            return gruppe;
        }

        // ---------------------------------------- Einkaufsliste

        public static List<EinkaufInfo> Einkaufsliste()
        {
            var ungeordnet = new List<EinkaufInfo>();
            try
            {
                // Liste aus dem Listenfenster, sonst aus dem Profil.
                var rohteile = new List<ShopListItemData>();
                // The open list window has priority. Only when it or its items are missing is the
                // list taken from the profile data. If neither exists, an empty list comes back.
                var lf = ListenFenster();
                Il2CppSystem.Collections.Generic.List<ShopListItemData> roh = lf?.items;
                if (roh != null)
                    for (int i = 0; i < roh.Count; i++) rohteile.Add(roh[i]);
                else
                {
                    Il2CppReferenceArray<ShopListItemData> profil = ProfilDaten()?.ShopListItemsData;
                    if (profil == null) return ungeordnet;
                    for (int i = 0; i < profil.Length; i++) rohteile.Add(profil[i]);
                }

                GameInventory db = Finde<GameInventory>();
                // Inventory and warehouse stock are counted once, before the loop, and every entry
                // reads from these two tables. The warehouse count also refreshes
                // lagerUnterGrenze.
                var bestand = BestandZaehlen(false);
                var lagerBestand = BestandZaehlen(true);
                for (int i = 0; i < rohteile.Count; i++)
                {
                    ShopListItemData e = rohteile[i];
                    if (e == null || string.IsNullOrEmpty(e.ID)) continue;
                    PartProperty prop = null;
                    // A failed property lookup leaves prop null. The name then falls back to the
                    // ID and the price to 0.
                    try { prop = db?.GetItemPropertyCached(e.ID); } catch (Exception) { }
                    var info = new EinkaufInfo
                    {
                        Id = e.ID,
                        Name = string.IsNullOrEmpty(prop?.LocalizedName) ? e.ID : prop.LocalizedName,
                        Menge = e.Amount,
                        Preis = prop?.Price ?? 0,
                        ImInventar = bestand.TryGetValue(e.ID, out int a) ? a : 0,
                        ImLager = lagerBestand.TryGetValue(e.ID, out int l) ? l : 0,
                        Masse = Masse(e.AdditionalData),
                        ListenZusatz = e.AdditionalData,
                    };
                    // Wo es das Teil gibt - nur, wenn die Karte schon steht oder
                    // man in der Werkstatt ist.
                    if (shopKarte != null || InWerkstatt) FundortAnhaengen(info);
                    // Reifen und Felgen: Masse aus den Listendaten
                    ShopListItemDataEx z = e.AdditionalData;
                    // Tire and rim data is used only with a positive size. The single allowed size
                    // triple is the entry's own size, width and profile, and the stock of that
                    // exact size is then counted from RadVorrat.
                    if (z != null && (z.Tire || z.Rim) && z.Size > 0)
                    {
                        info.IstReifen = z.Tire;
                        info.IstFelge = z.Rim;
                        info.Groesse = Mathf.RoundToInt(z.Size);
                        info.Breite = Mathf.RoundToInt(z.Width);
                        info.Profil = Mathf.RoundToInt(z.Profile);
                        info.ET = z.ET;
                        info.ErlaubteMasse = new List<int[]> { new[] { info.Groesse, info.Breite, info.Profil } };
                        NachMassZaehlen(info, RadVorrat.Sammeln(new[] { info.Id }, info.ZaehltGruppen));
                    }
                    ungeordnet.Add(info);
                }
            }
            catch (Exception ex)
            {
                // An exception ends the loop, and the entries collected up to that point are still
                // returned.
                MelonLogger.Warning("Einkaufsliste nicht lesbar: " + ex.Message);
            }
            return ungeordnet;
        }

        /// <summary>Was die Listendaten ueber Groesse/Breite/Profil/ET - oder
        /// den Namen des Kennzeichens - sagen.</summary>
        private static string Masse(ShopListItemDataEx z)
        {
            // Example: a tire with width 205, profile 55 and size 16 gives "205/55 R16". A rim
            // with size 17 and ET 35 gives "17 Zoll, ET 35", and with ET 0 just "17 Zoll". The
            // tire check comes before the rim check.
            if (z == null) return null;
            if (z.Tire) return $"{z.Width}/{z.Profile} R{z.Size}";
            if (z.Rim) return $"{z.Size} Zoll" + (z.ET != 0 ? $", ET {z.ET}" : "");
            if (z.LicensePlate && !string.IsNullOrEmpty(z.LicensePlateName))
                return z.LicensePlateName;
            return null;
        }

        // ---------------------------------------- Bestand

        /// <summary>Der angezeigte Zustand: Dent, wenn er gesetzt und kleiner
        /// als Condition ist, sonst Condition.</summary>
        public static float Angezeigt(Item it)
        {
            if (it == null) return 0f;
            float zustand = it.Condition;
            float dent;
            try { dent = it.Dent; }
            catch (Exception) { return zustand; }   // altes Stueck ohne das Feld
            // Example: Condition 0.9 and Dent 0.6 give 0.6. A Dent of 0 or below 0.001 counts as
            // unset and gives 0.9, and so does a Dent above the condition.
            return dent > 0.001f && dent < zustand ? dent : zustand;
        }

        /// <summary>Reicht der Zustand fürs Lager? Grenze 0 nimmt alles.</summary>
        public static bool LagerGutGenug(float zustand)
            => Konfig.LagerZustand <= 0
               || Mathf.RoundToInt(zustand * 100f) >= Konfig.LagerZustand;

        /// <summary>Mit nurNeu zaehlt im Inventar nur ein Teil mit 100 %.</summary>
        private static bool InventarGutGenug(float zustand)
            => !nurNeu || Mathf.RoundToInt(zustand * 100f) >= 100;

        /// <summary>Wie viele Stueck im Lager unter der Grenze liegen.</summary>
        public static int LagerUnterGrenze(string id)
            => id != null && lagerUnterGrenze.TryGetValue(id, out int n) ? n : 0;

        /// <summary>Wie BestandZaehlen, im Inventar auf Wunsch mit den Teilen
        /// in Baugruppen.</summary>
        private static Dictionary<string, int> BestandZaehlen(bool lager, bool mitGruppen)
        {
            // For the warehouse, mitGruppen has no effect. For the inventory, the group parts are
            // added on top of the loose parts. Example: 2 loose parts plus 3 in groups give 5.
            var bestand = BestandZaehlen(lager);
            if (lager || !mitGruppen) return bestand;
            foreach (KeyValuePair<string, int> g in GruppenZaehlen())
                bestand[g.Key] = (bestand.TryGetValue(g.Key, out int z) ? z : 0) + g.Value;
            return bestand;
        }

        /// <summary>Teile in Baugruppen im Lager nach Id zaehlen, laut
        /// Lager-Abschrift.</summary>
        private static Dictionary<string, int> LagerGruppenZaehlen()
        {
            var bestand = new Dictionary<string, int>();
            // Groups claimed by AngKiste are skipped. For groups where ZaehltImmer holds, parts
            // below the condition limit count as well.
            foreach (Lagergruppe gr in LagerAbschrift().Gruppen)
            {
                if (AngKiste.FremdImLager(gr.Uid)) continue;
                bool immer = AngKiste.ZaehltImmer(gr.Uid);
                foreach (Lagerstueck t in gr.Teile)
                    if (!string.IsNullOrEmpty(t.Id)
                        && (LagerGutGenug(t.Zustand) || immer))
                        bestand[t.Id] = bestand.TryGetValue(t.Id, out int n) ? n + 1 : 1;
            }
            return bestand;
        }

        /// <summary>Alle Baugruppen im Lager.</summary>
        private static List<GroupItem> LagerGruppen()
        {
            var gruppen = new List<GroupItem>();
            try
            {
                Warehouse wh = Lagerhaus();
                // The group pages are flattened into one list. An exception returns the groups
                // gathered up to that point.
                var seiten = wh?.warehouseGroupList;
                for (int i = 0; seiten != null && i < seiten.Count; i++)
                {
                    var liste = seiten[i];
                    for (int j = 0; liste != null && j < liste.Count; j++)
                        if (liste[j] != null) gruppen.Add(liste[j]);
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Baugruppen im Lager nicht zaehlbar: " + ex.Message);
            }
            return gruppen;
        }

        /// <summary>Teile in Baugruppen im Inventar nach Id zaehlen.</summary>
        private static Dictionary<string, int> GruppenZaehlen()
        {
            var bestand = new Dictionary<string, int>();
            try
            {
                var gruppen = Inventar()?.GetGroups();
                for (int j = 0; gruppen != null && j < gruppen.Count; j++)
                {
                    // Parts in a group use the inventory rule, with ZaehltImmer checked on the
                    // group's UID rather than the part's UID.
                    if (gruppen[j] == null || AngKiste.FremdImInventar(gruppen[j].UID)) continue;
                    var stueck = gruppen[j]?.ItemList;
                    for (int i = 0; stueck != null && i < stueck.Count; i++)
                    {
                        string id = stueck[i]?.ID;
                        if (!string.IsNullOrEmpty(id)
                            && (InventarGutGenug(stueck[i].Condition) || AngKiste.ZaehltImmer(gruppen[j].UID)))
                            bestand[id] = bestand.TryGetValue(id, out int z) ? z + 1 : 1;
                    }
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Baugruppen nicht zaehlbar: " + ex.Message);
            }
            return bestand;
        }

        /// <summary>Einzelteile im Lager oder im Inventar nach Id zaehlen. Im
        /// Lager wird mitgemerkt, was unter der Grenze liegt.</summary>
        private static Dictionary<string, int> BestandZaehlen(bool lager)
        {
            var bestand = new Dictionary<string, int>();
            // During a race the warehouse counts as empty, and the table of parts under the limit
            // is reset with it.
            if (lager && MotorRennen.LagerZu)
            {
                // Im Rennen zaehlt das Lager nicht mit.
                lagerUnterGrenze = new Dictionary<string, int>();
                return bestand;
            }
            try
            {
                if (lager)   // Lager: aus der Abschrift
                {
                    var unter = new Dictionary<string, int>();
                    foreach (Lagerstueck t in LagerAbschrift().Teile)
                    {
                        if (string.IsNullOrEmpty(t.Id) || AngKiste.FremdImLager(t.Uid)) continue;
                        // Each warehouse part lands in exactly one of the two tables: the count
                        // when it meets the limit or ZaehltImmer holds, otherwise the under-limit
                        // table.
                        var ziel = LagerGutGenug(t.Zustand) || AngKiste.ZaehltImmer(t.Uid)
                            ? bestand : unter;
                        ziel[t.Id] = ziel.TryGetValue(t.Id, out int n) ? n + 1 : 1;
                    }
                    // The table is replaced only after the whole loop finishes. If the loop
                    // throws, the previous table stays in place.
                    lagerUnterGrenze = unter;
                }
                else         // Inventar
                {
                    var teile = Inventar()?.GetItems();
                    for (int i = 0; teile != null && i < teile.Count; i++)
                    {
                        string id = teile[i]?.ID;
                        // An inventory part counts when it passes the condition rule or
                        // ZaehltImmer holds for its UID, and only if AngKiste does not claim it.
                        if (!string.IsNullOrEmpty(id)
                            && (InventarGutGenug(teile[i].Condition) || AngKiste.ZaehltImmer(teile[i].UID)))
                            if (!AngKiste.FremdImInventar(teile[i].UID))
                                bestand[id] = bestand.TryGetValue(id, out int n) ? n + 1 : 1;
                    }
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Bestand nicht zaehlbar: " + ex.Message);
            }
            return bestand;
        }

        // ======================================== Teile kaufen

        /// <summary>Ein Teil ueber das offene Kauffenster des Teileshops kaufen -
        /// den Preis zieht das Spiel ab. Rueckgabe: Fehlertext oder null.</summary>
        public static string TeilKaufen(string id, out int bezahlt, out string name)
        {
            bezahlt = 0;
            name = id;
            try
            {
                // The part is checked before the window is touched: it must be known to the game
                // and its DLC must be present. A known localized name replaces the id in messages.
                PartProperty prop = Finde<GameInventory>()?.GetItemPropertyCached(id);
                if (prop == null) return "Dieses Teil kennt das Spiel nicht.";
                if (!string.IsNullOrEmpty(prop.LocalizedName)) name = prop.LocalizedName;
                if (!prop.HaveDLC) return $"{name} gehört zu einem DLC, das nicht da ist.";

                ShopBuyWindow b = FindeAuch<ShopBuyWindow>();
                bool offen = false;
                try { offen = b != null && b.gameObject.activeInHierarchy; }
                catch (Exception) { }

                PartsPageManager aktiv = Finde<PartsPageManager>();
                // regal falls back to FindeAuch when Finde gives null. It is used only for the log
                // line, the row count and the choice of error message.
                PartsPageManager regal = aktiv ?? FindeAuch<PartsPageManager>();
                ShopItem zeile = Regalzeile(aktiv, b);
                int zeilen = 0;
                try { zeilen = regal?.shopItems?.Length ?? 0; }
                catch (Exception) { }

                MelonLogger.Msg($"Kaufversuch {id}: Kauffenster "
                    + (b == null ? "fehlt" : offen ? "offen" : "zu")
                    + ", Regal " + (aktiv != null ? "aktiv" : regal != null ? "vorhanden, aber aus" : "fehlt")
                    + $", {zeilen} Zeilen, Fenster zeigt {(b == null ? "-" : b.itemID)}");

                if (b == null) return "Das Kauffenster ist nicht in der Szene.";
                if (!offen)
                    return "Das Kauffenster ist zu - im Teileshop ein Teil anwählen, dann noch einmal.";
                if (zeile == null) return regal == null
                    ? "Das Teileregal ist nicht in der Szene - dafür musst du im Teileshop stehen."
                    : "Das Teileregal ist zu - im Teileshop eine Seite mit Teilen öffnen.";

                // The money before the purchase is stored so that bezahlt can later show what was
                // actually deducted.
                int vorher = GlobalData.PlayerMoney;
                // The shelf row is filled with the wanted part and loaded into the buy window.
                // Every path after this point calls RegalNeuZeichnen, because the row has been
                // changed.
                CMS.UI.Helpers.ItemHelper.FillShopItem(prop, zeile);
                b.PrepareForItem(zeile, b.shopType);
                // If the window does not end up on the requested id, nothing is bought.
                if (b.itemID != id)
                {
                    RegalNeuZeichnen(aktiv);
                    return $"Das Kauffenster zeigt {b.itemID} statt {id} - nichts gekauft.";
                }
                // The price check uses the window's price, rounded to whole credits, against the
                // money stored before.
                int fensterPreis = Mathf.RoundToInt(b.currentPrice);
                if (vorher < fensterPreis)
                {
                    RegalNeuZeichnen(aktiv);
                    return $"{name} kostet {fensterPreis} CR, du hast {vorher} CR.";
                }
                b.BuyItem();
                // bezahlt is the real difference in the account, not fensterPreis. The success
                // case returns null.
                bezahlt = vorher - GlobalData.PlayerMoney;
                MelonLogger.Msg($"Kauf {id}: Fensterpreis {fensterPreis}, bezahlt {bezahlt}, Konto {GlobalData.PlayerMoney}");
                RegalNeuZeichnen(aktiv);
                return null;
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Kauf nicht moeglich: " + ex);
                return "Der Kauf ist gescheitert: " + ex.Message;
            }
        }
    }
}
