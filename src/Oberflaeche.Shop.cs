/*
 * Drives the in-game shop window. Shop picks a source, checks the shop data, and clears stale
 * selections and basket entries before laying out the filter rows. It then shows either the
 * basket, a paged product list, or (in a single column) the selected offer's detail. ShopFilter
 * and QuellenReihe change shared static state such as the search text, category, shop filter, page
 * and selection, and each change resets the page to 0. ShopPasst decides which offers the cached
 * filtered list keeps. The basket holds player offer IDs in korb and game shop rows in spielKorb;
 * KorbPruefen drops vanished offers and KorbKaufen books all game shop purchases as one sum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CMS21_Multiplayer
{
    internal static partial class Oberflaeche
    {
        // Das Radmass eines Angebots: zuerst die Felge, sonst der Reifen.
        private static string RadmassAus(TauschInfo t)
        {
            // Angaben is a list of label/value pairs. Any pair that is null or has fewer than two
            // entries is skipped, and a missing list gives null.
            var ang = t.Angaben;
            if (ang == null) return null;
            // The ?[1] yields null when no "Felge" pair exists. A "Felge" pair whose value is null
            // also falls through to the tyre lookup below.
            string m = ang.FirstOrDefault(x => x != null && x.Count > 1 && x[0] == "Felge")?[1];
            if (m == null)
            {
                // Fallback: the value of the first "Reifen" pair. The result is null when neither
                // is present.
                var r = ang.FirstOrDefault(x => x != null && x.Count > 1 && x[0] == "Reifen");
                if (r == null) return null;
                m = r[1];
            }
            return m;
        }

        // Passt eine Anbieterzeile zu Kategorie, Shop-Filter und Suche?
        private static bool ShopPasst(MarktZeile z)
        {
            var t = z.T;
            // "Alle" disables the category test. Any other category must match exactly what
            // KategorieVon returns for the row.
            if (shopKategorie != "Alle" && KategorieVon(z) != shopKategorie) return false;
           
            // The shop filter applies only to game shop sources. With the player source it is
            // ignored, even if it still holds an old value.
            if (Konfig.ShopQuelle != "mitspieler" && shopShopFilter != "Alle" && ShopVon(z) != shopShopFilter) return false;
            string q = shopSuche.Trim();
            // An empty or whitespace-only search matches every row that passed the filters above.
            if (q.Length == 0) return true;
            // Game shop catalog rows are matched only against their own Such text and never
            // against the fields below.
            if (z.Katalog != null) return Treffer(z.Katalog.Such, q);
            // For items and groups the names from Kompatibilitaet.AutoNamen are appended, so that
            // a search for a car name also finds parts listed for that car.
            string auto = (t.Art == "item" || t.Art == "group") ? string.Join(" ", Kompatibilitaet.AutoNamen(t.TeilId)) : "";
            return Treffer(t.Anzeige + " " + t.Name + " " + t.TeilId + " " + t.Von + " " + auto, q);
        }

        // Setzt in einigen festen Texten die Umlaute ein.
        private static string MitUmlaut(string s)
        {
            // Null input gives null through the ?. operator. Only these four exact ASCII spellings
            // are replaced, so any other word keeps its ae/oe spelling.
            return s?.Replace("Aufhaengung", "Aufhängung").Replace("Raeder", "Räder")
                .Replace("Zubehoershop", "Zubehörshop").Replace("Faelle", "Fälle");
        }

        // === Oberflaeche ===

        // Die Reihe der Anbieter-Knoepfe, in die x weiterlaeuft - die Filter
        // waren sonst am Fenster festgenagelt und liefen bei laengeren Texten
        // aus dem Rahmen. Der Schrotthandel erscheint nur, wenn er zugeschaltet ist.
        private static float QuellenReihe(float x, float y)
        {
            // Buttons start 10 px to the right of x. The method returns the x just after the last
            // button so that the caller can continue the row from there.
            float xx = x + 10;
            var quellen = new List<(string Id, string Name)>
            {
                ("mitspieler", "Mitspieler"), ("spiel", "Spiel-Shops"), ("alle", "Beides"),
            };
            // The scrap source joins the list only when its addon reports on.
            if (Funktionen.AddonAn("schrotthandel")) quellen.Add(("schrott", "Schrotthandel"));
            foreach (var (id, name) in quellen)
            {
                // The width is the text width plus 20, but never less than 110. A 70 px label gets
                // a 110 px button; a 130 px label gets 150.
                float w = Mathf.Max(110, mittel.CalcSize(new GUIContent(name)).x + 20f);
                // Clicking the source that is already active does nothing. The rest of the block
                // runs only on a real change of source.
                if (Knopf(new Rect(xx, y, w, 32), name, Konfig.ShopQuelle == id ? Blau : Grau) && Konfig.ShopQuelle != id)
                {
                    // A new source invalidates the page, the selected offer, both pending
                    // confirmations and the shop filter, because none of them need exist in the
                    // other source.
                    Konfig.ShopQuelleSetzen(id);
                    seite = 0;
                    shopAuswahl = null;
                    kaufenBestaetigen = null;
                    shopShopFilter = "Alle";
                    schrottBestaetigen = null;
                    // The scrap source is drawn by SchrotthandelListe in Shop, so no shop data is
                    // checked for it.
                    if (id != "schrott") ShopDatenPruefen();
                }
                xx += w + 4;
            }
            return xx;
        }

        // Suche, Warenkorb, Anbieter-Menue, Kategorien: alles ueber die ganze Breite
        // unter der Kopfzeile.
        private static void ShopFilter(float x, ref float y)
        {
            // SuchFeld reports focus through the out parameter. Focus decides whether the
            // placeholder is painted over the empty field.
            string suche = SuchFeld(new Rect(x + 10, y + 2, 300, 32), ShopSuchfeld, shopSuche, out bool fokus);
            // Any edit to the search jumps back to page 0, so the list never opens on a page past
            // the new end.
            if (suche != shopSuche) { shopSuche = suche; seite = 0; }
            if (!fokus && shopSuche.Length == 0)
                GUI.Label(new Rect(x + 18, y + 6, 290, 24), "Suchen: Teil, Auto oder Spieler ...", mittel);
            // The clear button appears only while there is search text.
            if (shopSuche.Length > 0 && Knopf(new Rect(x + 314, y + 2, 40, 32), "X", Grau))
            {
                shopSuche = "";
                seite = 0;
            }
            // Der Warenkorb-Knopf zeigt Stueckzahl und Summe.
            int summe = KorbSumme();
            // The label shows the piece count and the total. Example: 2 player offers plus a game
            // shop line of 3 gives "Korb (5)".
            string warenkorbKnopf = KorbStueck == 0 ? "Warenkorb"
                : string.Format("Korb ({0}) {1}", KorbStueck, TauschInfo.Geld(summe));
            if (Knopf(new Rect(x + 362, y + 2, 188, 32), warenkorbKnopf,
                korbZeigen ? Blau : KorbStueck > 0 ? Gruen : Grau))
            {
                // Toggling the view also cancels a pending purchase confirmation.
                korbZeigen = !korbZeigen;
                korbBestaetigen = false;
                seite = 0;
            }
            y += 40;
            // xx is where the source buttons ended. The shop filter button continues from that
            // point.
            float xx = QuellenReihe(x, y);
            // Anbieter-Filter (nicht bei den Mitspielern): Shops auswaehlbar.
            if (Konfig.ShopQuelle != "mitspieler")
            {
                // Passt die naechste Beschriftung nicht mehr in die Zeile, geht sie
                // auf eine neue - vorher lief sie weiter nach rechts aus dem Rahmen.
                const float breiteFenster = 560;
                // The space left in the 560 px window is x + 550 - (xx + 8). Example: with x = 0
                // and xx = 400 only 142 px remain, which is under 150, so the menu button moves to
                // a new row at x + 2.
                if (x + breiteFenster - 10 - (xx + 8) < 150) { y += 38; xx = x + 2; }
                // Shops with an empty name are left out. The rest are sorted alphabetically by the
                // current culture.
                var shopWahlen = shopZahlShop.Where(kv => kv.Key.Length > 0)
                    .OrderBy(kv => kv.Key, System.StringComparer.CurrentCulture).ToList();
                // A chosen shop that no longer appears in the counts is reset to "Alle", so the
                // list is never filtered to an empty shop.
                if (shopShopFilter != "Alle" && !shopWahlen.Any(kv => kv.Key == shopShopFilter))
                    shopShopFilter = "Alle";
                string name = shopShopFilter == "Alle" ? "Shop: alle  v" : "Shop: " + MitUmlaut(shopShopFilter) + "  v";
                // This button stretches over the rest of the row, whatever width that leaves.
                if (Knopf(new Rect(xx + 8, y, x + breiteFenster - 10 - (xx + 8), 32), name,
                    shopShopFilter == "Alle" ? Grau : Blau))
                    shopWahlOffen = !shopWahlOffen;
                // The open menu lists every shop as its own button on the rows below, wrapping at
                // the right edge.
                if (shopWahlOffen)
                {
                    y += 40;
                    xx = x + 10;
                    // "Alle" is added in front as a pseudo entry. Its 0 count is never displayed.
                    foreach (var s in new[] { new KeyValuePair<string, int>("Alle", 0) }.Concat(shopWahlen))
                    {
                        string n = s.Key == "Alle" ? "Alle Shops" : string.Format("{0} ({1})", MitUmlaut(s.Key), s.Value);
                        float w = Mathf.Max(90, mittel.CalcSize(new GUIContent(n)).x + 20f);
                        // A button that would cross the inner right edge (x + 550) starts a new
                        // row 38 px lower.
                        if (xx + w > x + 560 - 10) { xx = x + 10; y += 38; }
                        if (Knopf(new Rect(xx, y, w, 32), n, shopShopFilter == s.Key ? Blau : Grau))
                        {
                            // Choosing an entry, including the active one, closes the menu.
                            shopShopFilter = s.Key;
                            seite = 0;
                            shopWahlOffen = false;
                        }
                        xx += w + 4;
                    }
                }
            }
            else shopWahlOffen = false;
            // Kategorien: nur die vorhanden sind, unter der aktuellen Suche UND dem
            // Anbieter-Filter - ein Mitspieler mit nur Motoren zeigt dann keine
            // endlos leeren Kategorien. Die Anzahl dahinter ist die Menge der
            // Angebote aus genau dieser Ansicht.
            y += 40;
            var zahl = shopZahlKategorie;
            // "Alle" is always kept. Other category names appear only when shopZahlKategorie has a
            // count for them, in the order of Spiel.KategorieNamen.
            var kategorien = Spiel.KategorieNamen.Where(k => k == "Alle" || zahl.ContainsKey(k)).ToList();
            // If the chosen category vanished under the current search or shop filter, the view
            // falls back to "Alle".
            if (!kategorien.Contains(shopKategorie)) shopKategorie = "Alle";
            // Fenster ist 560 breit, Polster 10 oben und links, Knopfhoehe 32.
            float fensterBreit = x + 560;
            xx = x + 10;
            foreach (string kat in kategorien)
            {
                // The "Alle" count is shopAlle.Count. Every other button shows its entry from
                // shopZahlKategorie.
                string name = kat == "Alle" ? string.Format("Alle ({0})", shopAlle.Count)
                    : string.Format("{0} ({1})", MitUmlaut(kat), zahl[kat]);
                float w = Mathf.Max(90, mittel.CalcSize(new GUIContent(name)).x + 20f);
                if (xx + w > fensterBreit - 10) { xx = x + 10; y += 38; }
                if (Knopf(new Rect(xx, y, w, 32), name, shopKategorie == kat ? Blau : Grau))
                {
                    // Only a real change of category resets the page.
                    if (shopKategorie != kat) { shopKategorie = kat; seite = 0; }
                }
                xx += w + 4;
            }
            // Eigene Angebote ausblenden: damit die fremden nicht im Eigenen
            // untergehen - schaltbar und gemerkt.
            if (Konfig.ShopQuelle != "spiel")
            {
                // The label shows the current state: "Eigene: aus" while own offers are hidden.
                string def = Konfig.EigeneAusblenden ? "Eigene: aus" : "Eigene: an";
                float w = Mathf.Max(110, mittel.CalcSize(new GUIContent(def)).x + 20f);
                if (xx + w > fensterBreit - 10) { xx = x + 10; y += 38; }
                // Shown only when player offers can be in the list, that is with any source other
                // than "spiel".
                if (Knopf(new Rect(xx, y, w, 32), def, Konfig.EigeneAusblenden ? Grau : Gelb))
                {
                    Konfig.EigeneSetzen(!Konfig.EigeneAusblenden);
                    seite = 0;
                    // Hiding own offers also drops the selection if one exists, and the pending
                    // purchase with it.
                    if (Konfig.EigeneAusblenden && shopAuswahl != null)
                    {
                        shopAuswahl = null;
                        kaufenBestaetigen = null;
                    }
                }
            }
            // Unter Suche, Anbieter und Kategorien kommt die Liste.
            y += 40;
        }

        /// <summary>
        /// Draws the shop page. Scrap dealer mode is handed off to SchrotthandelListe. Otherwise a
        /// single column shows either the selected offer or the list, and two columns show the list
        /// on the left and the offer frame on the right.
        /// </summary>
        private static void Shop(float x, float y)
        {
            // The scrap source is used only while its addon is on. If the read settings say the
            // addon is off, the source falls back to the players and the normal list is shown.
            if (Konfig.ShopQuelle == "schrott")
            {
                if (Funktionen.AddonAn("schrotthandel") || Tausch.Einstellungen == Tausch.Ungelesen) { SchrotthandelListe(x, y); return; }
                Konfig.ShopQuelleSetzen("mitspieler");   // Addon abgeschaltet: auf die Mitspieler zurueck
            }
            // Shop data is checked on every draw, before the selection below is resolved against
            // shopNachSorte.
            ShopDatenPruefen();
            // The "" key stands in for a missing selection, so the lookup is never done with a
            // null key. zeile stays null when nothing matches.
            shopNachSorte.TryGetValue(shopAuswahl ?? "", out var zeile);
            // A selected offer that has disappeared from the data is cleared, together with its
            // confirmation.
            if (zeile == null && shopAuswahl != null) { shopAuswahl = null; kaufenBestaetigen = null; }
            bool zwei = spalten > 1;
            // In a single column the detail frame replaces the whole page, and the back button
            // returns to the list.
            if (!zwei && zeile != null)
            {
                if (Knopf(new Rect(x + 10, y, 160, 34), "< Zurück", Grau)) { shopAuswahl = null; kaufenBestaetigen = null; }
                ShopRahmen(x + 10, y + 40, zeile, ProduktVon(zeile));
                return;
            }
            KorbPruefen();   // weg oder verkauft: raus aus dem Korb
            // The right column is aligned to the row below the search field, so y is saved before
            // ShopFilter moves it down.
            float yKopf = y + 40;
            ShopFilter(x, ref y);

            // Der Warenkorb ersetzt die Liste - so bleibt die Seite uebersichtlich.
            if (korbZeigen)
            {
                Korb(x, y);
                // With two columns the basket summary appears in the right column at the same
                // height as the offer frame.
                if (spalten > 1) KorbZusammenfassung(x + 560, yKopf);   // rechts die Summe, wie in der Werkstatt
                return;
            }

            // Nothing offered at all gives a message that depends on the source, and no filter
            // result is computed.
            if (shopAlle.Count == 0)
            {
                GUI.Label(new Rect(x + 10, y, 540, 28f),
                    Konfig.ShopQuelle == "mitspieler" ? "Im Shop ist gerade nichts."
                    : "Die Spiel-Shops sind erst in der Werkstatt lesbar.", mittel);
                return;
            }

            const float zeilenTief = 34;
            // Neu gefiltert wird nur, wenn sich Suche, Kategorie oder Shop-Filter aendern.
            string filterStand = shopSuche.Trim() + "|" + shopKategorie + "|" + shopShopFilter;
            if (filterStand != shopFilterStand)
            {
                shopFilterStand = filterStand;
                shopGefiltert = shopProdukte.Where(p => p.Varianten.Any(ShopPasst)).ToList();
            }
            var gefiltert = shopGefiltert;
            if (gefiltert.Count == 0)
            {
                GUI.Label(new Rect(x + 10, y, 540, 28f), "Nichts passt zu Suche und Kategorie.", mittel);
                return;
            }
            // Rows per page come from the space down to inhaltUnten, at least 3. Example:
            // inhaltUnten 700 and y 200 give (700 - 240) / 34 = 13.5, so 13 rows.
            int passt = Mathf.Max(3, (int)((inhaltUnten - (y + 40)) / zeilenTief));
            Blaettern(x + 280, y, gefiltert.Count, passt);
            y += 40;
            y0Rahmen = y;
            // Ceiling division: 27 products at 13 per page give (27 + 12) / 13 = 3 pages. An empty
            // list still counts as 1 page.
            int seiten = Mathf.Max(1, (gefiltert.Count + passt - 1) / passt);
            // After the list shrinks, the page is clamped to the last page that exists.
            if (seite >= seiten) seite = seiten - 1;
            foreach (var prod in gefiltert.Skip(seite * passt).Take(passt))
            {
                // Each product row is drawn from its cheapest variant. Price, badge and
                // single-offer text all come from that one offer.
                var z = prod.Billigste;
                var t = z.T;
                bool gewaehlt = prod.Varianten.Any(v => v.Sorte == shopAuswahl);
                bool mehrere = prod.Varianten.Count > 1;
                // Yellow marks products offered only by the local player; blue marks the product
                // holding the current selection.
                bool eigene = prod.Varianten.All(v => v.T.Von == Tausch.Spielername);
                // The row button has no label; the badge, text and price are drawn over it.
                // Clicking an already selected product changes nothing.
                if (Knopf(new Rect(x + 10, y, 540, zeilenTief - 3), "", gewaehlt ? Blau : eigene ? Gelb : Grau) && !gewaehlt)
                {
                    // bei eigenen Angeboten gleich die fremden zur Auswahl
                    var waehl = prod.Varianten.FirstOrDefault(v => v.T.Von != Tausch.Spielername) ?? z;
                    // Selecting resets the variant page, the quantity to 1, the confirmation and
                    // the cached group contents for the new offer.
                    shopAuswahl = waehl.Sorte;
                    RadWahlVon(waehl);
                    varSeite = 0;
                    shopAnzahl = 1;
                    kaufenBestaetigen = null;
                    shopInhaltVon = null;
                }
                MarkeIn(new Rect(x + 10 + 2, y + 1, 56, zeilenTief - 3 - 2), t.Art, t.TeilId);
                // The discount applies only to player items that are for sale. It compares against
                // Spiel.Listenpreis, and a result of 0 means no badge.
                int listenStueck = (t.Art == "item" && t.Verkauf && z.Katalog == null) ? Spiel.Listenpreis(t.TeilId) : 0;
                // Example: list price 1000 and offer 750 give round(100 * 250 / 1000) = 25, shown
                // as "-25%". Offers at or above the list price give 0.
                int rabatt = (listenStueck > 0 && t.Preis.Value < listenStueck)
                    ? Mathf.RoundToInt(100f * (listenStueck - t.Preis.Value) / listenStueck) : 0;
                if (rabatt >= 1)
                {
                    var frueher = GUI.contentColor;
                    GUI.contentColor = new Color(0.45f, 0.85f, 0.45f);
                    GUI.Label(new Rect(x + 560 - 190, y + 5, 58, 24), string.Format("-{0}%", rabatt), mittel);
                    GUI.contentColor = frueher;
                }
                // By default the row shows the wheel size of the cheapest offer.
                string masse = RadmassAus(t);
                string zeilenText;
                // Die Mitspieler-Zeilen eines Produkts; ein Spiel-Shop-Eintrag zaehlt nur als Rad.
                var sichtbar = prod.Varianten.Where(v => v.Katalog == null).ToList();
                var gewShop = prod.SpielShop?.Katalog;
                // A game shop entry counts here only when its catalog part is a wheel; for other
                // parts gewShop stays null.
                if (gewShop != null && !gewShop.Rad) gewShop = null;
                if (gewShop != null && sichtbar.Count > 0)
                {
                    // Next to a game shop wheel, the size text lists up to three distinct sizes
                    // from the player rows, then " ...". With no sizes at all, no size text is
                    // shown.
                    var rohe = sichtbar.Select(v => RadmassAus(v.T)).Where(m => m != null)
                        .Distinct().ToList();
                    masse = rohe.Count == 0 ? null : string.Join(", ", rohe.Take(3)) + (rohe.Count > 3 ? " ..." : "");
                }
                // Without player rows (only the game shop entry) the line shows just the part
                // name.
                if (sichtbar.Count == 0) zeilenText = t.Name;
                else if (mehrere)
                {
                    // Condition is a 0..1 fraction turned into a percentage; a missing value
                    // counts as 0. Example: 0.634 and 0.91 give "63-91%". Equal ends give a single
                    // value.
                    int unten = Mathf.RoundToInt(sichtbar.Min(v => v.T.Zustand.GetValueOrDefault()) * 100);
                    int oben = Mathf.RoundToInt(sichtbar.Max(v => v.T.Zustand.GetValueOrDefault()) * 100);
                    // Mehrere Anbieter: Anzahl, Name und die Spanne des Zustands.
                    zeilenText = string.Format("{0}x {1} ", prod.Stueck, sichtbar[0].T.Name)
                        + (unten == oben ? string.Format("{0}%", unten)
                           : string.Format("{0}-{1}%", unten, oben))
                        + (masse != null ? " - " + masse : "")
                        + (prod.SpielShop != null ? " + Spiel-Shop" : "");
                }
                else
                {
                    // A single offer with a quantity above 1 gets a prefix such as "3x ".
                    string vorn = z.Stueck > 1 ? string.Format("{0}x ", z.Stueck) : "";
                    zeilenText = vorn + t.Anzeige + (masse != null ? " - " + masse : "");
                }
                // With a discount badge the text area shrinks from 350 to 290 px so that it does
                // not run into the badge.
                GUI.Label(new Rect(x + 76, y + 5, rabatt >= 1 ? 290 : 350, 24), zeilenText, mittelKnapp);
                string preis;
                // A gift gives "geschenkt". With several variants the text reads "ab geschenkt",
                // because the cheapest variant is free.
                if (!t.Verkauf)
                    preis = mehrere ? "ab geschenkt" : "geschenkt";
                else
                    preis = (mehrere ? "ab " : z.Stueck > 1 ? "je " : "") + TauschInfo.Geld(t.Preis.Value);
                // Bei Raedern aus dem Spiel-Shop: der guenstigste Preis aus Spiel-Shop und Mitspielern.
                if (gewShop != null && t.Verkauf)
                {
                    // Game shop wheels take the lower of the game price (when above 0) and the
                    // cheapest player sale. Example: game 500 and players 450 give "ab 450".
                    int spiel = RadAbPreis(gewShop);
                    int mitspielerMin = sichtbar.Where(v => v.T.Verkauf).Select(v => v.T.Preis.Value).DefaultIfEmpty(int.MaxValue).Min();
                    int wert = spiel > 0 ? Math.Min(spiel, mitspielerMin) : mitspielerMin;
                    // int.MaxValue means no price was found, so the text built above stays.
                    if (wert < int.MaxValue) preis = "ab " + TauschInfo.Geld(wert);
                }
                GUI.Label(new Rect(x + 560 - 130, y + 5, 115, 24), preis, mittel);
                y += zeilenTief;
            }
            // With two columns the right side shows either the selected offer or a hint to pick
            // one.
            if (zwei)
            {
                float rx = x + 560;
                if (zeile != null) ShopRahmen(rx, yKopf, zeile, ProduktVon(zeile));
                else
                {
                    RahmenHintergrund(rx, yKopf);
                    GUI.Label(new Rect(rx + 12, yKopf + 12, 516, 52),
                        "Links ein Angebot anklicken.\nHier erscheinen dann Angaben und Knopf.", mittel);
                }
            }
        }

        // Kopf eines Angebots im Rahmen - Marke, Name, Zeile 2, Preis und die Angaben
        private static void AngebotKopf(float rx, float ry, TauschInfo t, string schluessel,
            string zeile2, string preisText, string hinweis, float bis)
        {
            // Draws the header of an offer frame, then as many info pairs and group contents as
            // fit above the bis limit.
            RahmenHintergrund(rx, ry);
            // The inner width is 560 - 24 - 20 = 516. Name, second line and price start 164 px
            // right of the 150 px badge.
            float rxx = rx + 12, rw = 560 - 2 * 12 - 20;
            MarkeIn(new Rect(rxx, ry + 1 + 9, 150, 80), t.Art, t.TeilId);
            // Cars show their car name; every other kind shows its display text.
            string anzeige = t.IstAuto ? t.AutoName : t.Anzeige;
            // Passt der Name nicht in eine Zeile, wird er umgebrochen statt
            // abgeschnitten.
            if (gross.CalcSize(new GUIContent(anzeige)).x <= rw - 164)
                GUI.Label(new Rect(rxx + 164, ry + 1 + 9, rw - 164, 28f), anzeige, gross);
            else
                GUI.Label(new Rect(rxx + 164, ry + 1 + 1, rw - 164, 40), anzeige, mittelUmbruchHell);
            GUI.Label(new Rect(rxx + 164, ry + 38, rw - 164, 24), zeile2, mittel);
            GUI.Label(new Rect(rxx + 164, ry + 62, rw - 164, 24), preisText, mittel);
            float yy = ry + 100;
            // The optional hint is drawn in red and pushes the info pairs down by 28 px.
            if (hinweis != null) { GUI.Label(new Rect(rxx, yy, rw, 24), hinweis, mittelRot); yy += 28f; }
            // Angaben - so viele, wie der Rahmen fasst
            foreach (var a in t.Angaben ?? new List<List<string>>())
            {
                // Info entries with fewer than two values are skipped rather than throwing.
                if (a == null || a.Count < 2) continue;
                // Values over 45 characters get a 46 px wrapping label and take 50 px. The loop
                // stops at the first entry that would end below bis.
                bool lang = a[1].Length > 45;
                if (yy + 24 + (lang ? 22 : 0) > bis) break;
                GUI.Label(new Rect(rxx, yy, 170, 24), a[0], mittel);
                GUI.Label(new Rect(rxx + 170, yy, rw - 170, lang ? 46 : 24), a[1], mittelUmbruchHell);
                yy += lang ? 50 : 26;
            }
            // Inhalt einer Baugruppe: was drin ist, mit Anzahl - so laesst sich der
            // Preis mit den Einzelpreisen vergleichen.
            if (t.Art == "group" && t.Teile != null && t.Teile.Count > 0)
            {
                // Group contents are rebuilt only when the shown offer's key changes, not on every
                // draw.
                if (shopInhaltVon != schluessel)
                {
                    shopInhaltVon = schluessel;
                    // Parts are grouped by Spiel.OhneStelle and counted per group, then sorted by
                    // readable name.
                    shopInhalt = t.Teile.GroupBy(Spiel.OhneStelle)
                        .Select(g => new InhaltInfo { Id = g.Key, Name = Spiel.Teilname(g.Key), Anzahl = g.Count(), Min = 1, Max = 1 })
                        .OrderBy(i => i.Name, StringComparer.CurrentCulture).ToList();
                    // Was laut Vorlage des Spiels noch fehlt, mit lesbaren Namen.
                    shopFehlend = Motorvorlagen.Fehlend(t.TeilId, shopInhalt);
                    // Motorvorlagen.Fehlend can return null. In that case no completeness line is
                    // shown at all.
                    if (shopFehlend != null)
                        shopFehlend = shopFehlend.Select(f => new KeyValuePair<string, int>(Spiel.Teilname(f.Key), f.Value)).ToList();
                }
                // An empty list means nothing is missing; a non-empty one lists the counts, such
                // as "2x Name".
                if (shopFehlend != null && shopFehlend.Count == 0)
                { GUI.Label(new Rect(rxx, yy, rw, 24), "Vollständig laut Vorlage des Spiels", mittel); yy += 28f; }
                else if (shopFehlend != null)
                {
                    string fehltTx = string.Join(", ", shopFehlend.Select(f => string.Format("{0}x {1}", f.Value, f.Key)));
                    GUI.Label(new Rect(rxx, yy, rw, 46), "Laut Vorlage fehlen: " + fehltTx, mittelUmbruch);
                    yy += 50;
                }
                GUI.Label(new Rect(rxx, yy, rw, 22), string.Format("Inhalt ({0} Teile):", t.Teile.Count), mittel);
                yy += 24;
                // Content rows are 22 px high. passt is how many fit before bis, never negative.
                int passt = Math.Max(0, (int)((bis - yy) / 22));
                bool ueber = shopInhalt.Count > passt;
                // When the list is too long the last row is kept for the remainder. Example: 10
                // kinds and room for 6 show 5 plus "... und 5 weitere Sorten".
                int zeigen = ueber ? Math.Max(0, passt - 1) : shopInhalt.Count;
                for (int i = 0; i < zeigen; i++)
                {
                    GUI.Label(new Rect(rxx, yy, rw - 60, 22), shopInhalt[i].Name, mittel);
                    GUI.Label(new Rect(rxx + rw - 50, yy, 50, 22), shopInhalt[i].Anzahl + "x", mittel);
                    yy += 22;
                }
                if (ueber) GUI.Label(new Rect(rxx, yy, rw, 22), string.Format("... und {0} weitere Sorten", shopInhalt.Count - zeigen), mittel);
            }
        }

        /// <summary>
        /// Each player offer in korb counts as one piece; game shop lines add their full quantity.
        /// </summary>
        private static int KorbStueck => korb.Count + spielKorb.Sum(s => s.Menge);

        // Summe des Warenkorbs: Mitspieler-Angebote mit Preis plus die Spiel-Shop-Zeilen.
        private static int KorbSumme()
        {
            // Only basket IDs still in Tausch.Markt and marked for sale count, and a missing price
            // counts as 0. Gifts add nothing.
            return Tausch.Markt.Where(t => korb.Contains(t.Id) && t.Verkauf).Sum(t => t.Preis.GetValueOrDefault())
                + spielKorb.Sum(s => s.Preis);
        }

        // Knopf, der eine Spiel-Shop-Ware in den Warenkorb legt oder wieder herausnimmt.
        private static void SpielKorbKnopf(Rect r, KatalogTeil k, int menge, int preis)
        {
            // A basket line is matched on the catalog part together with its wheel size, so the
            // same wheel in two sizes gives two lines.
            var mass = RadFuer(k);
            var drin = spielKorb.FirstOrDefault(s => s.Gleich(k, mass));
            // The button toggles: it takes out the existing line, or adds a new one with the given
            // quantity and price.
            if (Knopf(r, drin != null ? string.Format("Im Korb ({0})", drin.Menge) : "In den Korb", drin != null ? Blau : Grau))
            {
                if (drin != null)
                {
                    spielKorb.Remove(drin);
                    Tausch.Meldung = drin.Name + " aus dem Warenkorb genommen.";
                }
                else
                {
                    var neu = new SpielKorbZeile { K = k, Menge = menge, Preis = preis, Mass = mass };
                    spielKorb.Add(neu);
                    Tausch.Meldung = string.Format("{0}x {1} (Spiel-Shop) im Warenkorb - oben \"Korb\" zum Kaufen.", menge, neu.Name);
                }
                // Any change to the basket cancels a pending purchase confirmation.
                korbBestaetigen = false;
            }
        }

        /// <summary>
        /// Buys everything in the basket. Game shop lines are bought one by one; player offers are
        /// handed to Tausch.MarktKaufenMehrere in a single call.
        /// </summary>
        private static void KorbKaufen()
        {
            int stueck = 0, bezahlt = 0;
            var fehler = new List<string>();
            foreach (var zeile in spielKorb)
            {
                // Das Geld wird danach in einer Summe gebucht.
                int preis = Spiel.SpielKaufen(EinkaufVon(zeile.K, zeile.Mass), zeile.Menge, out string grund, false, Spiel.Geld - bezahlt);
                if (preis < 0) fehler.Add(zeile.Name + ": " + grund);
                else { stueck += zeile.Menge; bezahlt += preis; }
            }
            // All successful game shop purchases are booked as one money entry.
            if (bezahlt > 0) Spiel.GeldBuchen(-bezahlt, "kauf_teil", string.Format("{0} Teile", stueck));
            // The game shop lines are removed even when some failed; the message names at most two
            // failures.
            spielKorb.Clear();
            if (stueck > 0 || fehler.Count > 0)
            {
                teileStand = 0;   // die Teile-Liste im Spiel muss frisch werden
                Tausch.Meldung = string.Format("Spiel-Shop: {0} Stk für {1} gekauft", stueck, TauschInfo.Geld(bezahlt))
                    + (fehler.Count > 0 ? " - nicht: " + string.Join("; ", fehler.Take(2)) : ".");
            }
            // Der Rest sind Angebote anderer Mitspieler: die laufen ueber das Tauschen
            var marktIds = new List<string>(korb);
            korb.Clear();
            if (marktIds.Count > 0) Tausch.MarktKaufenMehrere(marktIds);
        }

        // Aus dem Korb nehmen, was nicht mehr im Angebot ist - der Hinweis sagt es
        // (verkauft oder zurueckgeholt). Die Summe zaehlt nur das, was noch da ist.
        private static void KorbPruefen()
        {
            // Only offers from other players count as present, so an own offer in the basket is
            // also removed here.
            var da = new HashSet<string>(Tausch.Markt.Where(t => t.Von != Tausch.Spielername).Select(t => t.Id));
            int vorher = korb.Count;
            // The message reports how many entries went. Example: 4 before and 3 after gives 1.
            korb.RemoveAll(id => !da.Contains(id));
            if (korb.Count < vorher)
                Tausch.Meldung = string.Format("{0} Angebot(e) aus dem Warenkorb sind weg - verkauft oder zurückgeholt.", vorher - korb.Count);
        }
    }
}
