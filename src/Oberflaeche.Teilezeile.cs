/*
 * Builds and draws the parts rows of a shopping list with Unity's immediate-mode GUI, linking each
 * part to the shared market in Tausch.Markt. MarktNachTeilLesen turns the market into two lookups
 * per part id: other players' offers (count, cheapest price and that offer's condition) and the
 * player's own offers, sorted best condition first. MeinShopZuordnen and Teilezeile read both
 * lookups, so they must be built first. Teilezeile draws one row with buttons for own shop stock,
 * market offers, the wish list and the shopping list. WahlFalten folds tuning groups into a single
 * header row, which WahlKopfZeile draws, and the remaining helpers handle paging and short
 * position text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CMS21_Multiplayer {
    internal static partial class Oberflaeche {
        static void MarktNachTeilLesen() {
            // Maps each part id to how many foreign offers exist, the cheapest price among them
            // and the condition of that cheapest offer.
            var nach = new Dictionary<string, (int Anzahl, int Günstigster, float Zustand)>();
            foreach (var a in Tausch.Markt) {
                // Only item offers with a part id count, and the player's own offers are left for
                // the second pass.
                if (a.Art != "item" || string.IsNullOrEmpty(a.TeilId) || a.Von == Tausch.Spielername) continue;
                // Only sale offers carry a price; other offers and a missing price count as 0,
                // which the row later shows as "geschenkt".
                int preis = a.Verkauf ? a.Preis ?? 0 : 0;
                float zustand = a.Zustand ?? 1f;
                // The comparison is strict, so on equal prices the earlier offer's condition is
                // kept. Prices 300, 200, 200 give (3, 200, condition of the second offer).
                if (!nach.TryGetValue(a.TeilId, out var bisher)) nach[a.TeilId] = (1, preis, zustand);
                else nach[a.TeilId] = preis < bisher.Günstigster
                    ? (bisher.Anzahl + 1, preis, zustand)
                    : (bisher.Anzahl + 1, bisher.Günstigster, bisher.Zustand);
            }
            // The finished dictionary replaces the field in one step, so readers never see a
            // half-built lookup.
            marktNachTeil = nach;
            // was ich selbst anbiete, je Teil
            var meins = new Dictionary<string, List<TauschInfo>>();
            foreach (var a in Tausch.Markt)
                if (a.Art == "item" && !string.IsNullOrEmpty(a.TeilId) && a.Von == Tausch.Spielername) {
                    if (!meins.TryGetValue(a.TeilId, out var l)) meins[a.TeilId] = l = new List<TauschInfo>();
                    l.Add(a);
                }
            // bestes oben
            foreach (var l in meins.Values)
                l.Sort((x, y) => (y.Zustand ?? 1f).CompareTo(x.Zustand ?? 1f));
            meinShopNachTeil = meins;
        }

        static void MeinShopZuordnen(List<EinkaufInfo> zeilen) {
            // Shared across all rows and created only when first needed, so each own offer id goes
            // to at most one row.
            HashSet<string> vergeben = null;
            foreach (var e in zeilen) {
                // Every row is reset first, so a row skipped below keeps no assignment from an
                // earlier call.
                e.ImMeinShop = 0; e.MeinShopIds = null;
                int nötig = e.Eintragen ?? 0;
                // Rows needing nothing and grouped tuning headers (Wahlen set) get no shop stock.
                if (nötig <= 0 || e.Wahlen != null) continue;
                if (!meinShopNachTeil.TryGetValue(e.Id ?? "", out var mine)) continue;
                if (vergeben == null) vergeben = new HashSet<string>();
                // The lists are sorted best first, so this takes the best free offers that fit the
                // row's measure and pass LagerGutGenug. With nötig 2 and three offers, one already
                // given to an earlier row, the other two are taken.
                var ids = mine.Where(t => !vergeben.Contains(t.Id) && (!e.HatMasse || MassPasst(t, e)) && Spiel.LagerGutGenug(t.Zustand ?? 1f)).Take(nötig).Select(t => t.Id).ToList();
                if (ids.Count == 0) continue;
                foreach (var d in ids) vergeben.Add(d);
                e.ImMeinShop = ids.Count;
                e.MeinShopIds = ids;
            }
        }

        static string Ersparnis(int listenpreis, int shopPreis, float zustand) {
            // No savings text appears if the list price is unknown or the shop price is not lower.
            if (listenpreis <= 0 || shopPreis >= listenpreis) return "";
            // A list price of 400 and a shop price of 300 give 25.
            int prozent = Mathf.RoundToInt(100f * (listenpreis - shopPreis) / listenpreis);
            // Savings that round to 0, such as 996 against 1000, are not shown.
            if (prozent < 1) return "";
            // Condition is added only below 99.5%, because higher values would print as 100. A
            // condition of 0.8 adds ", 80%".
            string z = zustand < 0.995f ? $", {zustand * 100f:0}%" : "";
            return $" (-{prozent}%{z})";
        }

        static void Teilezeile(float x, float y, EinkaufInfo e, string rechts, bool entfernen = false) {
            // The marker is drawn before the early return, so grouped header rows get it too.
            ZeileMarke(x + 10, y, e.Art, e.Id);
            if (e.Wahlen != null) { WahlKopfZeile(x, y, e); return; }
            string zeile = e.Herkunft != null ? "du hast " + e.Herkunft : "";
            if (e.Masse != null) zeile += " - " + e.Masse;
            if (!string.IsNullOrEmpty(e.Shop) && e.Shop != "Ersatzteile") zeile += " - Shop: " + e.Shop;
            else if (e.IstPlatz) zeile += " - leerer Platz, frei zu bestücken";
            if (e.Preis > 0) zeile += " - " + TauschInfo.Geld(e.Preis) + "/Stk";
            if (e.Wahl) zeile = "eine wählen" + zeile;
            // Removes leading separators left over when the first part of the text was empty.
            zeile = zeile.TrimStart(' ', '-');
            Rect zeilenFeld = new Rect(x + 70 + 16, y + 2, 290, 22);
            GUI.Label(zeilenFeld, Spiel.NamensZusatz(e.Id, e.Name), mittelKnapp);
            // zeileRechts is the next free x on the second line and zeileFrei the width left. Each
            // button or label below uses up its width plus a gap of 4.
            float zeileRechts = x + 70 + 16;
            float zeileFrei = 292;
            if (e.MeinShopIds != null && e.MeinShopIds.Count > 0) {
                var eigen = $"deins im Shop {e.MeinShopIds.Count}x";
                float b = Mathf.Min(zeileFrei, mittel.CalcSize(new GUIContent(eigen)).x + 14);
                // The button is drawn in every case, but a click does nothing while Tausch is
                // busy.
                if (Knopf(new Rect(zeileRechts, y + 22, b, 20f), eigen, Gelb) && !Tausch.Beschaeftigt) {
                    Tausch.ZurueckholenMehrere(e.MeinShopIds.ToList());
                    Tausch.Meldung = $"{e.MeinShopIds.Count}x {e.Name} kommt aus deinem Shop zurück ...";
                    teileStand = 0;
                }
                zeileRechts += b + 4; zeileFrei -= b + 4;
            }
            if (marktNachTeil.TryGetValue(e.Id ?? "", out var am)) {
                var imKorb = ImKorb(e.Id);
                // Once the part is in the basket, the button shows the basket count and removes
                // it. Otherwise it shows the offer count, the lowest price and any savings.
                var mitEinkauf = imKorb > 0
                    ? $"im Korb ({imKorb})"
                    : $"Shop {am.Anzahl}x " + (am.Günstigster > 0 ? "ab " + TauschInfo.Geld(am.Günstigster) : "geschenkt") + Ersparnis(e.Preis, am.Günstigster, am.Zustand);
                // Marked expensive when the cheapest offer costs more than twice the list price or
                // the list price is unknown. List 100 against shop 250 is expensive, and free
                // offers never are.
                bool teuer = imKorb == 0 && am.Günstigster > 0 && (e.Preis <= 0 || am.Günstigster > 2 * e.Preis);
                if (teuer) mitEinkauf += " - teuer!";
                float w = Mathf.Min(zeileFrei, mittel.CalcSize(new GUIContent(mitEinkauf)).x + 14);
                if (Knopf(new Rect(zeileRechts, y + 22, w, 20f), mitEinkauf, imKorb > 0 ? Blau : teuer ? Rot : Gruen)) {
                    if (imKorb > 0) { KorbOhne(e.Id); Tausch.Meldung = e.Name + " aus dem Warenkorb genommen."; }
                    else {
                        // Asks for at least one item even when the list quantity is 0.
                        int gelegt = ShopInKorb(e.Id, Math.Max(1, e.ListenMenge));
                        Tausch.Meldung = $"{gelegt}x {e.Name} aus dem Shop im Warenkorb - F5, oben \"Korb\" zum Kaufen.";
                    }
                }
                zeileRechts += w + 4; zeileFrei -= w + 4;
            }
            string tuning = e.Art == "item" ? Spiel.TuningHinweis(e.Id) : null;
            if (tuning != null) {
                // A label needs less padding than the buttons, which add 14.
                float mz = Mathf.Min(zeileFrei, mittel.CalcSize(new GUIContent(tuning)).x + 6);
                var alt = GUI.contentColor;
                GUI.contentColor = Gelb;
                GUI.Label(new Rect(zeileRechts, y + 22, mz, 20f), tuning, mittel);
                GUI.contentColor = alt;
                zeileRechts += mz;
                zeileFrei -= mz;
                // The tuning hint now comes before the text, so the text gets a leading dash.
                if (zeile.Length > 0) zeile = "- " + zeile;
            }
            GUI.Label(new Rect(zeileRechts, y + 22, zeileFrei, 20f), zeile, mittel);
            GUI.Label(new Rect(x + 380, y, 170, 20f), rechts + (e.Summe > 0 ? " - " + TauschInfo.Geld(e.Summe) : " - Preis unbekannt"), mittel);
            var zeileKnopf = new Rect(x + 380, y + 21, 170, 20f);
            // In removal mode only the remove button is drawn, and the method returns before the
            // wish and list buttons.
            if (entfernen) {
                if (Knopf(zeileKnopf, "Entfernen", Rot) && !Tausch.Beschaeftigt) {
                    Spiel.VonEinkaufsliste(e, Math.Max(1, e.Menge));
                    Tausch.Meldung = $"{e.Name} ({Math.Max(1, e.Menge)}x) von der Einkaufsliste genommen.";
                    teileStand = 0;
                }
                return;
            }
            int meineAnzahl = 0;
            bool aufMeine = !string.IsNullOrEmpty(e.Id) && meineWuensche.TryGetValue(e.Id, out meineAnzahl);
            // The wish button appears only when that feature is on, for single, non-slot rows with
            // an id that are already wished for or, once the catalog is read, come from no named
            // shop.
            bool gestellmöglich = Funktionen.An("regal") && !e.IstPlatz && !e.Wahl && !string.IsNullOrEmpty(e.Id) && (aufMeine || (Spiel.KatalogGelesen && string.IsNullOrEmpty(e.Shop)));
            // When the wish button is present, the list button shrinks to 88 wide so the 78-wide
            // wish button fits at +92.
            Rect listenKnopf = gestellmöglich ? new Rect(zeileKnopf.x, zeileKnopf.y, 88, zeileKnopf.height) : zeileKnopf;
            if (gestellmöglich && Knopf(new Rect(zeileKnopf.x + 92, zeileKnopf.y, 78, zeileKnopf.height), aufMeine ? $"Wunsch {meineAnzahl}" : "Wunsch", aufMeine ? Gruen : Grau) && !Tausch.Beschaeftigt) {
                // With wunschAuto set, only the missing amount is wished for: Menge 3 with Da 1
                // gives 2.
                int menge = wunschAuto == null ? Math.Max(1, e.Menge) : Math.Max(1, e.Menge - e.Da);
                // A quantity of 0 takes the existing wish off the list.
                if (aufMeine) Tausch.WuenscheSetzen(new List<Dictionary<string, object>> { WunschEintrag(e.Id, e.Name, 0, null) }, $"{e.Name} von der Wunschliste genommen.");
                else Tausch.WuenscheSetzen(new List<Dictionary<string, object>> { WunschEintrag(e.Id, e.Name, menge, wunschAuto) }, $"{menge}x {e.Name} auf der Wunschliste - die Mitspieler sehen es.");
            }
            // Entries already on the game's list get an "auf Liste" button, which only shows a
            // message.
            if (wunschAuto != null && AufSpielListe(e)) {
                if (Knopf(listenKnopf, "auf Liste", Aus)) Tausch.Meldung = $"{e.Name} steht schon auf der Einkaufsliste - im Shop kaufen.";
            } else if (Knopf(listenKnopf, e.Eintragen.HasValue ? $"Liste {e.ListenMenge}" : "Liste", e.IstPlatz || e.ListenMenge == 0 ? Grau : Blau)) {
                var beiWahl = Spiel.AufEinkaufsliste(e, out var gesetzt, out var gesamt);
                // A null result means the entry was made, so any open choice for a grouped part is
                // closed and paging goes back to the first page.
                if (beiWahl == null && e.Gruppe != null) { offeneWahl = null; seite = 0; }
                if (beiWahl == null) beiWahl = $"{gesetzt} {e.ListenMenge}x eingetragen, steht jetzt " +
                    $"{gesamt}x drauf - die Einkaufsliste hat " +
                    $"{Spiel.AufDerEinkaufsliste()} Eintraege." + (e.HatMasse ? " Mass " + e.Masse + " mitgegeben." : "");
                Tausch.Meldung = beiWahl;
            }
        }

        // Jede Tuning-Gruppe mit mehreren Wahlen wird zu einer Zeile zusammengefasst.
        static List<EinkaufInfo> WahlFalten(List<EinkaufInfo> zeilen) {
            // Only groups with more than one choice are folded, and single-choice rows stay as
            // they are.
            var nachGruppe = zeilen.Where(e => e.Wahl && e.Gruppe != null).GroupBy(e => e.Gruppe).Where(g => g.Count() > 1).ToDictionary(g => g.Key, g => g.ToList());
            if (nachGruppe.Count == 0) return zeilen;
            var neu = new List<EinkaufInfo>();
            var gesetzt = new HashSet<string>();
            foreach (var e in zeilen) {
                // gesetzt adds one header at the first member's place and drops later members. The
                // header takes the first member's Id and Art, the largest Menge and summed stock
                // counts.
                if (e.Gruppe == null || !nachGruppe.TryGetValue(e.Gruppe, out var v)) neu.Add(e);
                else if (gesetzt.Add(e.Gruppe)) neu.Add(new EinkaufInfo { Id = v[0].Id, Name = e.Gruppe, Art = v[0].Art, Menge = v.Max(x => x.Menge),
                    Wahl = true, Gruppe = e.Gruppe, Wahlen = v, ImInventar = v.Sum(x => x.ImInventar),
                    ImLager = v.Sum(x => x.ImLager), ImMeinShop = v.Sum(x => x.ImMeinShop) });
            }
            return neu;
        }

        static void WahlKopfZeile(float x, float y, EinkaufInfo e) {
            // An id starting with "t_" is labelled Stufen, and any other id Varianten.
            var art = e.Id != null && e.Id.StartsWith("t_") ? "Stufen" : "Varianten";
            // Choices count as picked only while wunschAuto is set.
            var gewählt = e.Wahlen.Where(v => wunschAuto != null && AufSpielListe(v)).ToList();
            var hat = e.Wahlen.Where(v => v.ImInventar + v.ImLager > 0).ToList();
            var preise = e.Wahlen.Where(v => v.Preis > 0).Select(v => v.Preis).ToList();
            // Picked choices come first, then owned ones, then a summary with the lowest known
            // price.
            string was = gewählt.Count > 0 ? "gewählt: " + string.Join(", ", gewählt.Select(v => v.Name)) + " - auf der Liste"
                : hat.Count > 0 ? "du hast: " + string.Join(", ", hat.Select(v => v.Name))
                : $"Tuning {e.Wahlen.Count} {art}" + (preise.Count > 0 ? " ab " + TauschInfo.Geld(preise.Min()) : "");
            GUI.Label(new Rect(x + 70 + 16, y + 2, 290, 22), e.Name + " - Tuning", mittelKnapp);
            var alt = GUI.contentColor;
            GUI.contentColor = gewählt.Count > 0 || hat.Count > 0 ? Gruen : Gelb;
            GUI.Label(new Rect(x + 70 + 16, y + 22, 292, 20f), was, mittel);
            GUI.contentColor = alt;
            GUI.Label(new Rect(x + 380, y, 170, 20f), $"{e.Menge}x je Platz - eine wählen", mittel);
            // The key pairs the current vehicle with the group, so an open choice belongs to one
            // vehicle.
            var offen = fahrzeugJetzt + "|" + e.Gruppe;
            if (Knopf(new Rect(x + 380, y + 21, 170, 20f), $"Wählen ({e.Wahlen.Count})", gewählt.Count > 0 || hat.Count > 0 ? Aus : Gelb)) { offeneWahl = offen; seite = 0; }
        }

        static void Blaettern(float x, float y, int anzahl) { Blaettern(x, y, anzahl, ProSeite); }
        static void Blaettern(float x, float y, int anzahl, int proSeiteJetzt) {
            // Ceiling division with a minimum of one page. 25 entries at 10 per page give 3 pages,
            // and 0 entries give 1.
            int seiten = Mathf.Max(1, (anzahl + proSeiteJetzt - 1) / proSeiteJetzt);
            // Pulls the page back when the list has shrunk below it.
            if (seite >= seiten) seite = seiten - 1;
            if (Knopf(new Rect(x, y, 50, 34), "<", Grau) && seite > 0) seite--;
            GUI.Label(new Rect(x + 58, y + 6, 110, 24), $"{seite + 1} / {seiten}", mittel);
            if (Knopf(new Rect(x + 130, y, 50, 34), ">", Grau) && seite < seiten - 1) seite++;
        }

        static string Vollstaendig(Spiel.ParkhausAuto a) {
            // With nothing present the car counts as empty, whatever TeileAus says.
            if (a.TeileDa == 0 && a.KaroDa == 0) return "leer";
            if (a.TeileAus != 0) return $"{a.TeileAus} fehlen";
            return "komplett";
        }
        /// <summary>
        /// Zero-based index with 10 places per lane: 23 gives Gasse 3, Platz 4.
        /// </summary>
        static string GassePlatz(int index) => $"Gasse {index / 10 + 1}, Platz {index % 10 + 1}";

        /// <summary>
        /// Same arithmetic in short form, so 23 gives "3-4".
        /// </summary>
        static string GasseKurz(int index) => $"{index / 10 + 1}-{index % 10 + 1}";
    }
}
