/*
 * Buys, prices and probes parts through the game's own shop buy window, and fills the inventory
 * with random crates and scrap lots. KaufVorbereiten is the shared path. It checks the part and
 * loads it into a shelf row. PrepareForItem then sets the window up for the part's shop, the wheel
 * dimensions and amount are applied, and UpdatePrice computes currentPrice, which SpielPreis reads
 * and SpielKaufen charges. Because these window steps can change the window manager's raycaster
 * and block flags or open windows, callers take a UiStand snapshot with UiLesen first and pass it
 * to UiZurueck to undo the changes. Bought and generated pieces are built here as new Item objects
 * and added to the inventory directly. KaufProbe and TeilProbe repeat the window steps with
 * detailed logging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CMS;
using CMS.UI;
using CMS.UI.Helpers;
using CMS.UI.Logic;
using CMS.UI.Logic.Shop;
using CMS.UI.Windows;
using MelonLoader;
using UnityEngine;

namespace CMS21_Multiplayer
{
    // Zugriff auf Shop, Kauffenster und Inventar des Spiels.
    internal static partial class Spiel
    {
        // Wie das Spiel oben gerade aufgemacht ist: welche Fenster offen sind und ob das
        // gemeinsame Mausziel an ist.
        internal static UiStand UiLesen()
        {
            // The snapshot is returned even when WindowManager is missing or reading fails
            // partway, so callers always get an object to compare against; fields read before a
            // failure keep their values.
            UiStand st = new UiStand();
            try
            {
                WindowManager wm = WindowManager.Instance;
                if (wm == null) return st;
                // The GraphicRaycaster read has its own try, so a failure there still lets the
                // flag, the block and the window list be read.
                try
                {
                    st.Raycaster = wm.graphicRaycaster != null && wm.graphicRaycaster.enabled;
                }
                catch (Exception) { }
                st.RaycasterFlag = wm.isGraphicsRaycasterEnabled;
                st.Block = wm.blockGraphicsRaycaster;
                // The active windows are walked node by node and added to the snapshot's own list,
                // so windows opened or closed later do not change this list.
                var list = wm.activeWindows;
                if (list != null)
                    for (var node = list.First; node != null; node = node.Next)
                        st.Fenster.Add(node.Value);
            }
            catch (Exception e)
            {
                MelonLogger.Msg("UI lesen: " + e.Message);
            }
            return st;
        }

        // Neu aufgegangene Fenster wieder schliessen und Raycaster/Block auf den alten Stand setzen.
        internal static void UiZurueck(UiStand vorher, string wo)
        {
            // The current state is read fresh so it can be compared with vorher; both are logged
            // for tracing.
            UiStand nachher = UiLesen();
            MelonLogger.Msg(string.Format("{0}: UI vorher {1}, nachher {2}", wo, vorher, nachher));
            try
            {
                WindowManager wm = WindowManager.Instance;
                if (wm == null) return;
                // Only windows open now but absent from the snapshot are hidden; windows open
                // before stay open, and windows closed in between are not reopened. Each hide has
                // its own try, so one failing window does not stop the others.
                foreach (WindowID fenster in nachher.Fenster.Where(f => !vorher.Fenster.Contains(f)).ToList())
                {
                    try
                    {
                        wm.Hide(fenster, true);
                        MelonLogger.Msg(string.Format("{0}: Fenster {1} wieder zu", wo, fenster));
                    }
                    catch (Exception e)
                    {
                        MelonLogger.Msg(string.Format("{0}: {1} schliessen: {2}", wo, fenster, e.Message));
                    }
                }
                // Flag and block are restored together through one call, and only when either
                // differs from the snapshot.
                if (wm.blockGraphicsRaycaster != vorher.Block || wm.isGraphicsRaycasterEnabled != vorher.RaycasterFlag)
                {
                    wm.EnableGraphicsRaycasterAndBlock(vorher.RaycasterFlag, vorher.Block);
                    MelonLogger.Msg(wo + ": Raycaster/Block zurueckgesetzt");
                }
                // The GraphicRaycaster component is compared after that call, against its value at
                // that moment, and set directly only if it still differs from the snapshot.
                if (wm.graphicRaycaster != null && wm.graphicRaycaster.enabled != vorher.Raycaster)
                {
                    wm.graphicRaycaster.enabled = vorher.Raycaster;
                    MelonLogger.Msg(string.Format("{0}: GraphicRaycaster.enabled zurueck auf {1}", wo, vorher.Raycaster));
                }
                MelonLogger.Msg(string.Format("{0}: UI danach {1}", wo, UiLesen()));
            }
            catch (Exception e)
            {
                MelonLogger.Msg(wo + ": UI zuruecksetzen: " + e.Message);
            }
        }

        /// <summary>
        /// Log text for one item; the wheel fields are printed for every item, wheel or not, so
        /// bought pieces can be compared field by field with pieces already in the inventory.
        /// </summary>
        private static string ItemBeschreibung(Item it)
        {
            WheelData w = it.WheelData;
            return it.ID + " UID " + it.UID + " Zustand " + it.Condition + " Anzeige " + it.ConditionToShow
                + " Qualität " + it.Quality + " Delle " + it.Dent
                + " untersucht " + it.IsExamined + " lackiert " + it.IsPainted
                + " Rad " + w.Width + "/" + w.Profile + " R" + w.Size + " ET " + w.ET;
        }

        // Ob wir ein Teil selbst kaufen duerfen; Teile aus manchen Shops kauft man im Spiel-Shop.
        public static string SelbstKaufbar(EinkaufInfo z)
        {
            // Null means the part may be bought here; any other return value is the reason. The
            // checks run in order: missing ID, part in no shop map entry, part from a shop listed
            // in nichtSelbstKaufen.
            if (z == null || String.IsNullOrEmpty(z.Id)) return "keine Teile-ID";
            if (!ShopKarte().TryGetValue(z.Id, out var fundort)) return "in keinem Shop";
            if (nichtSelbstKaufen.Contains(fundort.Shop)) return fundort.Shop + ": im Spiel-Shop kaufen";
            return null;
        }

        /// <summary>
        /// Sets up the game's buy window for menge pieces of z and leaves the price in
        /// shop.currentPrice. On false, fehler holds the reason. Because SelbstKaufbar runs first
        /// and has already found the ID in ShopKarte, the later indexer lookup finds it too.
        /// </summary>
        private static bool KaufVorbereiten(EinkaufInfo z, int menge, out ShopBuyWindow shop, out string fehler)
        {
            // Both out parameters need a value before any early return.
            shop = null;
            fehler = SelbstKaufbar(z);
            if (fehler != null) return false;
            PartProperty eigenschaft = Finde<GameInventory>()?.GetItemPropertyCached(z.Id);
            if (eigenschaft == null || String.IsNullOrEmpty(eigenschaft.ID))
            {
                fehler = "kennt das Spiel nicht";
                return false;
            }
            if (!eigenschaft.HaveDLC)
            {
                fehler = "DLC fehlt";
                return false;
            }
            // Regalzeile supplies a shelf row, which FillShopItem then overwrites with this part's
            // data so PrepareForItem can read it.
            shop = FindeAuch<ShopBuyWindow>();
            var regal = FindeAuch<PartsPageManager>();
            ShopItem zeile = Regalzeile(regal, shop);
            if (shop == null || zeile == null)
            {
                fehler = "Kauffenster nicht in der Szene - in der Werkstatt noch einmal";
                return false;
            }
            ItemHelper.FillShopItem(eigenschaft, zeile);
            var fundort = ShopKarte()[z.Id];
            // The shop name from the map is turned into a ShopType number through shopNamen; a
            // name without an entry gives 0.
            int shopWert = shopNamen.Where(n => n.Item2 == fundort.Shop).Select(n => n.Item1).DefaultIfEmpty(0).First();
            // PrepareForItem baut das Fenster auf den Shop-Typ um
            shop.PrepareForItem(zeile, (ShopType)shopWert);
            // PrepareForItem may leave a different item in the window; a mismatched itemID aborts,
            // so the wrong part is never priced or bought.
            if (shop.itemID != z.Id)
            {
                fehler = "Fenster zeigt " + shop.itemID;
                return false;
            }
            // Groesse gehoert dem gekauften Rad
            if (z.HatMasse && z.Groesse > 0)
            {
                // The dimensions are applied only when the request carries them and the size is
                // positive; otherwise the values PrepareForItem chose stay.
                shop.currentSize = z.Groesse;
                shop.currentWidth = z.Breite;
                shop.currentProfile = z.Profil;
                shop.currentET = z.ET;
            }
            // The amount is at least 1, so menge 0 or negative is priced as one piece. UpdatePrice
            // runs after amount and dimensions are set because it recomputes currentPrice from
            // them.
            shop.currentAmount = Math.Max(1, menge);
            shop.UpdatePrice();
            return true;
        }

        // Der Preis, den das Spiel sagt, ohne Geld auszugeben
        public static int SpielPreis(EinkaufInfo z, int menge, out string fehler)
        {
            try
            {
                // Returns -1 with fehler set on any refusal or exception; otherwise it returns
                // currentPrice rounded to a whole number, for example 149.6 becomes 150. Nothing
                // is charged or stored.
                if (!KaufVorbereiten(z, menge, out ShopBuyWindow shop, out fehler)) return -1;
                return (int)Mathf.Round(shop.currentPrice);
            }
            catch (Exception e)
            {
                fehler = e.Message;
                MelonLogger.Warning("Spielpreis " + (z == null ? null : z.Id) + ": " + e);
                return -1;
            }
        }

        // Der Kauf ueber das Spiel selbst: PrepareForItem und UpdatePrice rechnen den Preis.
        public static int SpielKaufen(EinkaufInfo z, int menge, out string fehler, bool buchen = true, int verfuegbar = -1)
        {
            try
            {
                // UI-Stand vor dem Kauf, damit er danach wiederhergestellt werden kann
                UiStand vor = UiLesen();
                // A refusal returns -1 before any item or money is touched.
                if (!KaufVorbereiten(z, menge, out ShopBuyWindow shop, out fehler)) return -1;
                int preis = (int)Mathf.Round(shop.currentPrice);
                // A verfuegbar of 0 or more replaces the player's money as the budget; the default
                // -1 checks GlobalData.PlayerMoney. With verfuegbar 100 and a price of 120 the
                // purchase fails, even if the player holds more.
                if ((verfuegbar >= 0 ? verfuegbar : GlobalData.PlayerMoney) < preis)
                {
                    fehler = "zu wenig Geld (" + TauschInfo.Geld(preis) + ")";
                    return -1;
                }
                // Dimensions are copied onto the pieces only for Tire and Rim windows, compared by
                // the enum's name.
                bool reifentyp = shop.type.ToString() == "Tire" || shop.type.ToString() == "Rim";
                var inv = Inventar();
                // Each piece is a fresh Item with its own UID and full condition, built here
                // rather than taken from the window.
                for (int i = 0; i < menge; i++)
                {
                    var it = new Item(z.Id);
                    it.MakeNewUID();
                    it.Condition = 1f;
                    if (reifentyp)
                    {
                        // WheelData is read, changed and assigned back as a whole.
                        var w = it.WheelData;
                        w.Size = shop.currentSize;
                        w.Width = shop.currentWidth;
                        w.Profile = shop.currentProfile;
                        w.ET = shop.currentET;
                        it.WheelData = w;
                    }
                    inv.Add(it, false);
                }
                // With buchen false the pieces are stored but no money moves, which leaves payment
                // to the caller; the returned price is the same either way. The price is charged
                // once for all pieces together.
                if (buchen)
                    GeldBuchen(-preis, "kauf_teil", z.Id);
                // Hat der Kauf Raycaster oder Block veraendert, den alten Stand zurueckholen
                UiStand nachher = UiLesen();
                // A change to GraphicRaycaster.enabled or newly opened windows alone do not
                // trigger UiZurueck here; only flag or block do.
                if (nachher.Block != vor.Block || nachher.RaycasterFlag != vor.RaycasterFlag)
                    UiZurueck(vor, "Spiel-Shop-Kauf " + z.Id);
                MelonLogger.Msg("Spiel-Shop-Kauf " + z.Id + " x" + menge
                    + (reifentyp ? " " + shop.currentWidth + "/" + shop.currentProfile + " R" + shop.currentSize : "") + ": " + preis + " CR");
                return preis;
            }
            catch (Exception e)
            {
                fehler = e.Message;
                MelonLogger.Warning("Spiel-Shop-Kauf " + (z == null ? null : z.Id) + ": " + e);
                return -1;
            }
        }

        // Eine Kiste zufaelliger Teile aus dem Katalog ins Inventar, ein Anteil davon Tuningteile.
        public static List<string> KisteEinlagern(int teile, double tuning, double zustandMin, int saat)
        {
            // The seed repeats the picks only while Katalog returns the same parts in the same
            // order, because the list is not sorted here.
            var zuf = new System.Random(saat);
            var alle = Katalog().Where(k => !k.Rad && k.Kategorie != "Karosserie" && k.Kategorie != "Sonstiges").ToList();
            // Tuning parts are recognised by the t_ prefix of their ID; every other remaining part
            // counts as regular.
            var tune = alle.Where(k => k.Id.StartsWith("t_")).ToList();
            var neu = alle.Where(k => !k.Id.StartsWith("t_")).ToList();
            // An empty regular pool is taken to mean the catalog is unread, and the exception
            // reaches the caller; an empty tuning pool is allowed.
            if (neu.Count == 0) throw new Exception("Katalog der Spiel-Shops noch nicht gelesen");
            var inv = Inventar();
            var namen = new List<string>();
            for (int i = 0; i < teile; i++)
            {
                // With tuning 0.3, about three picks in ten come from the tuning pool. The random
                // number is drawn only when tuning parts exist, so an empty tuning pool shifts the
                // rest of the random sequence for the same seed.
                var topf = tune.Count > 0 && zuf.NextDouble() < tuning ? tune : neu;
                var pick = topf[zuf.Next(topf.Count)];
                var it = new Item(pick.Id);
                it.MakeNewUID();
                // Condition is spread between zustandMin and 1 and rounded to two places:
                // zustandMin 0.6 and a draw of 0.5 give 0.6 + 0.5 × 0.4 = 0.8, listed as 80 %.
                it.Condition = (float)Math.Round(zustandMin + zuf.NextDouble() * (1 - zustandMin), 2);
                inv.Add(it, false);
                namen.Add(pick.Name + " (" + Mathf.RoundToInt(it.Condition * 100) + " %)");
            }
            MelonLogger.Msg("Teilehandel-Kiste (Saat " + saat + "): " + String.Join(", ", namen));
            // A teile value of 0 or less stores nothing and returns an empty list.
            return namen;
        }

        // Zufaellige Gebrauchtteile fuer den Schrotthandel, ohne Raeder, Tuningteile und Teile
        // ohne Listenpreis; mit Kategorie nur aus dieser, falls es dort welche gibt.
        public static List<KeyValuePair<KatalogTeil, float>> SchrottPosten(string kategorie, int teile,
            double zMin, double zMax, int saat)
        {
            var posten = new List<KeyValuePair<KatalogTeil, float>>();
            // Candidates are sorted by ID with ordinal comparison, so a given seed yields the same
            // lot whatever the catalog order. Parts without a list price are excluded because
            // SchrottPreis derives the price from it.
            var kand = Katalog().Where(k => !k.Rad && !k.Id.StartsWith("t_") && k.Liste > 0
                && k.Kategorie != "Karosserie" && k.Kategorie != "Sonstiges" && k.Kategorie != "Gruppen")
                .OrderBy(k => k.Id, StringComparer.Ordinal).ToList();
            if (kand.Count == 0) return posten;
            var topf = String.IsNullOrEmpty(kategorie) ? kand : kand.Where(k => k.Kategorie == kategorie).ToList();
            // A category with no candidates falls back to all candidates instead of producing an
            // empty lot.
            if (topf.Count == 0) topf = kand;
            // The generator is created only after the pool is chosen, so the seed alone decides
            // the picks from that pool.
            var zuf = new System.Random(saat);
            for (int i = 0; i < teile; i++)
            {
                var pick = topf[zuf.Next(topf.Count)];
                // Condition lies between zMin and zMax, rounded to two places: zMin 0.2, zMax 0.5
                // and a draw of 0.5 give 0.35. The same part can be picked more than once.
                posten.Add(new KeyValuePair<KatalogTeil, float>(
                    pick, (float)Math.Round(zMin + zuf.NextDouble() * (zMax - zMin), 2)));
            }
            return posten;
        }

        // Der Preis des Postens: je Stueck der halbe Listenpreis mal Zustand, mindestens 1
        public static int SchrottPreis(List<KeyValuePair<KatalogTeil, float>> posten)
        {
            // List price 300 at condition 0.35 gives 52.5, which Math.Round rounds to the even 52;
            // a part at list price 1 and condition 0.1 still costs 1. An empty lot costs 0.
            return posten.Sum(p => Math.Max(1, (int)Math.Round(p.Key.Liste * p.Value * 0.5)));
        }

        // Legt die Stuecke des Postens mit ihrem Zustand ins Inventar
        public static List<string> SchrottEinlagern(List<KeyValuePair<KatalogTeil, float>> posten)
        {
            // Conditions are taken from the lot unchanged, so what SchrottPreis priced is exactly
            // what gets stored; no money is moved here.
            var inv = Inventar();
            var namen = new List<string>();
            foreach (var p in posten)
            {
                var it = new Item(p.Key.Id);
                it.MakeNewUID();
                it.Condition = p.Value;
                inv.Add(it, false);
                namen.Add(p.Key.Name + " (" + Mathf.RoundToInt(p.Value * 100) + " %)");
            }
            MelonLogger.Msg("Schrotthandel-Posten: " + String.Join(", ", namen));
            return namen;
        }

        // Nimmt gekaufte Stuecke von der Einkaufsliste des Spiels
        public static void VonEinkaufsliste(EinkaufInfo z, int stueck)
        {
            try
            {
                // Without a list window, or with zero or fewer pieces, nothing happens.
                var fenster = ListenFenster(false);
                if (fenster == null || stueck <= 0) return;
                // RemoveFromShopList is called once per piece, and the list is saved once
                // afterwards. Errors are only logged as warnings and do not reach the caller.
                for (int i = 0; i < stueck; i++)
                    fenster.RemoveFromShopList(z.Id, z.ListenZusatz, false);
                fenster.Save();
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Von der Einkaufsliste nehmen: " + e.Message);
            }
        }

        // Probekauf ueber das Kauffenster des Spiels: "id,menge[,groesse,breite,profil,et]",
        // mehrere mit ';' getrennt.
        public static string KaufProbe(string wert)
        {
            // Several requests separated by ';' are each handled by a recursive call, and their
            // answers are joined with ' | '.
            if (wert.Contains(";"))
                return String.Join(" | ", wert.Split(';').Select(w => KaufProbe(w)));
            var teile = wert.Split(',');
            string id = teile[0].Trim();
            // The amount is clamped to 1 to 10: a missing or unreadable amount gives 1, and 25
            // gives 10.
            int menge = teile.Length > 1 && Int32.TryParse(teile[1].Trim(), out int m) ? Math.Max(1, Math.Min(m, 10)) : 1;
            try
            {
                // Unlike KaufVorbereiten, this path runs no SelbstKaufbar or DLC check, so any
                // part the game knows can be probed.
                var eigenschaft = Finde<GameInventory>()?.GetItemPropertyCached(id);
                if (eigenschaft == null || String.IsNullOrEmpty(eigenschaft.ID))
                    return "Kaufprobe: " + id + " kennt das Spiel nicht.";
                var shop = FindeAuch<ShopBuyWindow>();
                var regal = FindeAuch<PartsPageManager>();
                bool shopAn = false, regalAn = false;
                // The active states are read only for the log, each in its own try.
                try { shopAn = shop != null && shop.gameObject.activeInHierarchy; } catch (Exception) { }
                try { regalAn = regal != null && regal.gameObject.activeInHierarchy; } catch (Exception) { }
                ShopItem zeile = Regalzeile(regal, shop);
                MelonLogger.Msg("Kaufprobe " + id + " x" + menge + ": Kauffenster "
                    + (shop == null ? "fehlt" : (shopAn ? "aktiv" : "inaktiv"))
                    + ", Regal " + (regal == null ? "fehlt" : (regalAn ? "aktiv" : "inaktiv"))
                    + ", Zeile " + (zeile == null ? "fehlt" : "da"));
                if (shop == null || zeile == null)
                    return "Kaufprobe: Kauffenster oder Regal fehlt in der Szene - siehe Log.";
                // UI state, money and the inventory count for this ID are recorded before the
                // window is touched, so the result can be measured as a difference.
                UiStand uiVor = UiLesen();
                int kontoVor = GlobalData.PlayerMoney;
                int inventarVor = BestandZaehlen(false).TryGetValue(id, out int bestandVor) ? bestandVor : 0;
                ItemHelper.FillShopItem(eigenschaft, zeile);
                // Without a shop entry the window is prepared as ShopType 0; Math.Max keeps the
                // value from going negative.
                int shopWert = ShopKarte().TryGetValue(id, out var fo)
                    ? shopNamen.Where(n => n.Item2 == fo.Shop).Select(n => n.Item1).DefaultIfEmpty(0).First()
                    : 0;
                shop.PrepareForItem(zeile, (ShopType)Math.Max(0, shopWert));
                MelonLogger.Msg("Kaufprobe nach PrepareForItem (Shop " + shopWert + "): Groesse " + shop.currentSize
                    + " Breite " + shop.currentWidth + " Profil " + shop.currentProfile + " ET " + shop.currentET);
                // Masse aus dem Aufruf ueberschreiben die des Fensters
                if (teile.Length >= 6 && Int32.TryParse(teile[2], out int groesse) && Int32.TryParse(teile[3], out int breite)
                    && Int32.TryParse(teile[4], out int profil) && Int32.TryParse(teile[5], out int et))
                {
                    // The dimensions are taken only if all four parse; a single bad value keeps
                    // all of the window's own values.
                    shop.currentSize = groesse;
                    shop.currentWidth = breite;
                    shop.currentProfile = profil;
                    shop.currentET = et;
                }
                MelonLogger.Msg("Kaufprobe nach PrepareForItem: itemID " + shop.itemID + ", Preis " + shop.currentPrice
                    + ", Rabatt " + shop.currentDiscount + ", Menge " + shop.currentAmount + ", Typ " + shop.type);
                // On a mismatch the shelf is redrawn and nothing is bought.
                if (shop.itemID != id)
                {
                    RegalNeuZeichnen(regal);
                    return "Kaufprobe: Fenster zeigt " + shop.itemID + " statt " + id + " - nichts gekauft.";
                }
                // The amount is set as given here, and a failing UpdatePrice is only logged, so
                // the purchase continues with whatever currentPrice holds.
                shop.currentAmount = menge;
                try { shop.UpdatePrice(); }
                catch (Exception e) { MelonLogger.Msg("Kaufprobe UpdatePrice: " + e.Message); }
                MelonLogger.Msg("Kaufprobe nach Menge " + menge + ": Preis " + shop.currentPrice + ", Rabatt " + shop.currentDiscount
                    + ", Menge " + shop.currentAmount + ", Mass " + shop.currentWidth + "/" + shop.currentProfile
                    + " R" + shop.currentSize + " ET " + shop.currentET);
                // The unrounded price is checked against the balance recorded at the start.
                if (kontoVor < shop.currentPrice)
                {
                    RegalNeuZeichnen(regal);
                    return string.Format("Kaufprobe: zu wenig Geld ({0} < {1}).", kontoVor, shop.currentPrice);
                }
                MelonLogger.Msg("Kaufprobe nach PrepareForItem/UpdatePrice: UI " + UiLesen());
                // Ein vorhandenes Stueck derselben ID zum Vergleich ins Log
                try
                {
                    // Only the first inventory piece with this ID is logged, as a reference for
                    // comparing its fields with the pieces made below.
                    var vorhanden = Inventar()?.GetItems();
                    for (int i = 0; vorhanden != null && i < vorhanden.Count; i++)
                    {
                        if (vorhanden[i]?.ID != id) continue;
                        MelonLogger.Msg("Kaufprobe Vergleich BuyItem-Stueck: " + ItemBeschreibung(vorhanden[i]) + " | " + Serialisieren(vorhanden[i]));
                        break;
                    }
                }
                catch (Exception e) { MelonLogger.Msg("Kaufprobe Vergleich: " + e.Message); }
                // The price is rounded once and charged once for all pieces.
                int preis = Mathf.RoundToInt(shop.currentPrice);
                for (int i = 0; i < menge; i++)
                {
                    var it = new Item(id);
                    it.MakeNewUID();
                    it.Condition = 1f;
                    // Dimensions go onto the piece only for Tire and Rim windows, as in
                    // SpielKaufen.
                    if (shop.type.ToString() == "Tire" || shop.type.ToString() == "Rim")
                    {
                        var w = it.WheelData;
                        w.Size = shop.currentSize;
                        w.Width = shop.currentWidth;
                        w.Profile = shop.currentProfile;
                        w.ET = shop.currentET;
                        it.WheelData = w;
                    }
                    Inventar().Add(it, false);
                    MelonLogger.Msg("Kaufprobe eigenes Stueck: " + ItemBeschreibung(it) + " | " + Serialisieren(it));
                }
                // Money is taken straight from GlobalData rather than through GeldBuchen. bezahlt
                // is measured as the actual drop in balance rather than assumed from the price.
                GlobalData.AddPlayerMoney(-preis);
                int bezahlt = kontoVor - GlobalData.PlayerMoney;
                // The inventory is counted again, so the answer shows how many pieces actually
                // arrived.
                int inventarNachher = BestandZaehlen(false).TryGetValue(id, out int bestandNach) ? bestandNach : 0;
                MelonLogger.Msg("Kaufprobe Ergebnis " + id + ": bezahlt " + bezahlt + " (Liste " + eigenschaft.Price + " x" + menge
                    + "), Inventar " + inventarVor + " -> " + inventarNachher + ", Konto " + GlobalData.PlayerMoney);
                try
                {
                    // Every piece with this ID is logged with its wheel dimensions, to show which
                    // dimensions were stored.
                    var inv = Inventar()?.GetItems();
                    for (int i = 0; inv != null && i < inv.Count; i++)
                    {
                        if (inv[i]?.ID != id) continue;
                        WheelData w = inv[i].WheelData;
                        MelonLogger.Msg("Kaufprobe Inventar " + id + " UID " + inv[i].UID + ": Zustand " + inv[i].Condition
                            + ", Mass " + w.Width + "/" + w.Profile + " R" + w.Size + " ET " + w.ET);
                    }
                }
                catch (Exception e) { MelonLogger.Msg("Kaufprobe Mass lesen: " + e.Message); }
                // Here the UI is restored unconditionally, which closes any newly opened windows,
                // before the shelf is redrawn.
                UiZurueck(uiVor, "Kaufprobe " + id);
                RegalNeuZeichnen(regal);
                return "Kaufprobe: " + eigenschaft.LocalizedName + " - bezahlt " + bezahlt
                    + " CR, Inventar " + inventarVor + " -> " + inventarNachher + ".";
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Kaufprobe gescheitert: " + e);
                return "Kaufprobe gescheitert: " + e.Message;
            }
        }

        // Aufruf mit "id1;id2;..." - schaut sich die Teile im Spiel an, ohne etwas zu
        // kaufen oder wegzuschreiben.
        public static string TeilProbe(string wert)
        {
            // Each ID is handled in its own try, so a failure adds an error entry and the
            // remaining IDs still run; empty entries from stray separators are skipped.
            var antworten = new List<string>();
            foreach (string rT in wert.Split(';'))
            {
                string id = rT.Trim();
                if (id.Length == 0) continue;
                try
                {
                    var eigenschaft = Finde<GameInventory>()?.GetItemPropertyCached(id);
                    if (eigenschaft == null || String.IsNullOrEmpty(eigenschaft.ID))
                    {
                        antworten.Add(id + ": kennt das Spiel nicht");
                        continue;
                    }
                    // Without a shop entry the name is 'kein Shop', which matches nothing in
                    // shopNamen and so gives ShopType 0 below.
                    string shopName = ShopKarte().TryGetValue(id, out var fo) ? fo.Shop : "kein Shop";
                    string preisShop = "?";
                    var shop = FindeAuch<ShopBuyWindow>();
                    var regal = FindeAuch<PartsPageManager>();
                    ShopItem zeile = Regalzeile(regal, shop);
                    // The window price is probed only when both the window and a shelf row exist;
                    // otherwise the price stays '?'. The window's itemID is logged but not checked
                    // against the requested ID.
                    if (shop != null && zeile != null)
                    {
                        UiStand uiVor = UiLesen();
                        ItemHelper.FillShopItem(eigenschaft, zeile);
                        int shopWert = shopNamen.Where(n => n.Item2 == shopName).Select(n => n.Item1).DefaultIfEmpty(0).First();
                        shop.PrepareForItem(zeile, (ShopType)shopWert);
                        // The probe prices a single piece.
                        shop.currentAmount = 1;
                        shop.UpdatePrice();
                        preisShop = shop.currentPrice + " (Fenster " + shop.itemID + ", Typ " + shop.type + ", Rabatt " + shop.currentDiscount + ")";
                        RegalNeuZeichnen(regal);
                        UiStand uiNachher = UiLesen();
                        // UI-Zustand zuruecksetzen, wenn die Probe ihn veraendert hat
                        if (uiNachher.Block != uiVor.Block || uiNachher.RaycasterFlag != uiVor.RaycasterFlag)
                            UiZurueck(uiVor, "Teilprobe " + id);
                    }
                    MelonLogger.Msg("Teilprobe " + id + " \"" + eigenschaft.LocalizedName + "\": Shop " + shopName + ", Liste " + eigenschaft.Price + ", Spielpreis " + preisShop);
                    // A fresh Item is built only to log its default fields and its serialised
                    // form; it is never added to the inventory.
                    var it = new Item(id);
                    MelonLogger.Msg("Teilprobe " + id + " neu: " + TeilprobeBeschreibung(it) + " | " + Serialisieren(it));
                    int zaehl = 0;
                    var inv = Inventar()?.GetItems();
                    for (int i = 0; inv != null && i < inv.Count; i++)
                    {
                        if (inv[i]?.ID != id) continue;
                        zaehl++;
                        MelonLogger.Msg("Teilprobe " + id + " Inventar #" + zaehl + ": " + TeilprobeBeschreibung(inv[i]) + " | " + Serialisieren(inv[i]));
                    }
                    // The answer names the part and its inventory count; the details are only in
                    // the log.
                    antworten.Add(eigenschaft.LocalizedName + ": " + zaehl + " im Inventar");
                }
                catch (Exception e)
                {
                    MelonLogger.Warning("Teilprobe " + id + ": " + e);
                    antworten.Add(id + ": Fehler " + e.Message);
                }
            }
            return "Teilprobe: " + String.Join(", ", antworten) + " - siehe Log.";
        }
    }
}
