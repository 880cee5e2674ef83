/*
 * Draws the shopping basket and the detail panel for one selected offer in an immediate-mode Unity
 * GUI, and starts purchases from them. Two baskets exist side by side: `korb` holds market offer
 * IDs and `spielKorb` holds game-shop lines, and both are summed by KorbSumme and listed by Korb
 * and KorbZusammenfassung. ShopRahmen lays out one market row or catalog entry from the bottom up
 * (buttons, variant list, compatibility list) and hands button handling to SpielShopKnoepfe for
 * catalog entries or handles market buying itself. Buying is two-step: a first click only sets
 * korbBestaetigen or kaufenBestaetigen plus a Tausch.Meldung question, and a later "Ja" click runs
 * the purchase. Because every method runs each GUI frame, these static flags and quantities carry
 * state between frames and are reset when the basket or the chosen amount changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Rewired;
using UnhollowerBaseLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CMS21_Multiplayer;

internal static partial class Oberflaeche
{
    /// <summary>
    /// Draws the basket rows starting at (x, y): market offers first, grouped into rows, then
    /// game-shop lines, each 34 pixels high, followed by the buy and clear buttons; y is advanced
    /// locally so each block sits below the previous one.
    /// </summary>
    private static void Korb(float x, float y)
    {
        // Only offers whose Id is in korb take part; MarktBuendeln merges them into rows whose
        // Stueck counts the pieces and whose Ids lists every offer ID behind the row.
        var zeilen = MarktBuendeln(Tausch.Markt.Where(t => korb.Contains(t.Id)).ToList());
        // The empty notice appears only when both baskets are empty, so a basket holding only
        // game-shop lines still draws its rows.
        if (zeilen.Count == 0 && spielKorb.Count == 0)
        {
            GUI.Label(new Rect(x + 10, y, 540, 28f), "Der Warenkorb ist leer.", mittel);
            GUI.Label(new Rect(x + 10, y + 28f, 540, 44), "Im Rahmen eines Angebots: \"In den Korb\".", mittel);
            return;
        }
        // The total is taken before the rows are drawn, so a row removed by a click in this frame
        // still counts until the next frame recomputes it.
        var gesamt = KorbSumme();
        foreach (var z in zeilen)
        {
            var t = z.T;
            GUI.DrawTexture(new Rect(x + 10, y, 540, 31), Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0, new Color(1, 1, 1, 0.05f), 0, 4);
            MarkeIn(new Rect(x + 12, y + 1, 56, 29), t.Art, t.TeilId);
            GUI.Label(new Rect(x + 76, y + 5, 230, 24), (z.Stueck > 1 ? z.Stueck + "x " : "") + t.Anzeige, mittelKnapp);
            GUI.Label(new Rect(x + 560 - 250, y + 5, 130, 24), t.Von, mittelKnapp);
            // Price for the whole row: with Stueck 3 and Preis 200 the label reads Geld(600);
            // offers that are not for sale show "geschenkt" instead.
            var cpreis = t.Verkauf ? TauschInfo.Geld(t.Preis!.Value * z.Stueck) : "geschenkt";
            GUI.Label(new Rect(x + 560 - 120f, y + 5, 70, 24), cpreis, mittel);
            if (Knopf(new Rect(x + 560 - 48, y + 2, 36, 27), "X", Rot))
            {
                // Removes every offer ID of the grouped row, not just one piece.
                korb.RemoveAll(z.Ids.Contains);
                // The basket changed, so a pending "Ja, alles kaufen" confirmation must not apply
                // to the new contents.
                korbBestaetigen = false;
            }

            y += 34;
            // Once the rows come within 100 pixels of inhaltUnten, the remaining market rows are
            // cut off with a note, leaving room for the buttons below.
            if (y > inhaltUnten - 100)
            {
                GUI.Label(new Rect(x + 10, y, 540, 24), "... und mehr", mittel);
                y += 26;
                break;
            }
        }
        // Iterates over a copy, because the X button removes the line from spielKorb while the
        // loop is running.
        foreach (var zeile in spielKorb.ToList())
        {
            // Checked before drawing each game-shop line, so a line is only drawn while there is
            // still room above the buttons.
            if (y > inhaltUnten - 100)
            {
                GUI.Label(new Rect(x + 10, y, 540, 24), "... und mehr", mittel);
                y += 26;
                break;
            }
            GUI.DrawTexture(new Rect(x + 10, y, 540, 31), Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0, new Color(1, 1, 1, 0.05f), 0, 4);
            MarkeIn(new Rect(x + 12, y + 1, 56, 29), "item", zeile.K.Id);
            GUI.Label(new Rect(x + 76, y + 5, 230, 24), (zeile.Menge > 1 ? zeile.Menge + "x " : "") + zeile.Name, mittelKnapp);
            GUI.Label(new Rect(x + 560 - 250, y + 5, 130, 24), SpielShopName, mittelKnapp);
            // The line's Preis is shown as it stands, not multiplied by Menge as the market rows
            // are; KorbZusammenfassung also sums it directly.
            GUI.Label(new Rect(x + 560 - 120f, y + 5, 70, 24), TauschInfo.Geld(zeile.Preis), mittel);
            if (Knopf(new Rect(x + 560 - 48, y + 2, 36, 27), "X", Rot))
            {
                spielKorb.Remove(zeile);
                korbBestaetigen = false;
            }

            y += 34;
        }
        y += 8;
        var kaufenKnopf = new Rect(x + 10, y, 540, 40);
        // Exactly one of three button states is drawn: the confirmation pair, a red
        // insufficient-money button, or the green buy button.
        if (korbBestaetigen)
        {
            // Knopf is evaluated first so the button is still drawn while Tausch is busy; only the
            // click is ignored.
            if (Knopf(new Rect(kaufenKnopf.x, kaufenKnopf.y, kaufenKnopf.width - 130, kaufenKnopf.height),
                    "Ja, alles kaufen", Gruen) && !Tausch.Beschaeftigt)
            {
                // After buying, the confirmation is dropped and the basket view is closed.
                KorbKaufen();
                korbBestaetigen = false;
                korbZeigen = false;
            }
            if (Knopf(new Rect(kaufenKnopf.xMax - 120f, kaufenKnopf.y, 120f, kaufenKnopf.height), "Nein", Rot))
                korbBestaetigen = false;
        }
        else if (gesamt > Spiel.Geld)
        {
            // This button buys nothing; clicking it only explains balance against total in the
            // message line.
            if (Knopf(kaufenKnopf, "Zu wenig Geld (" + TauschInfo.Geld(gesamt) + ")", Rot))
                Tausch.Meldung = "Du hast " + TauschInfo.Geld(Spiel.Geld) + ", der Korb kostet " + TauschInfo.Geld(gesamt) + ".";
        }
        else if (Knopf(new Rect(kaufenKnopf.x, kaufenKnopf.y, kaufenKnopf.width - 150, kaufenKnopf.height),
                     "Alles kaufen: " + KorbStueck + " Stück für " + TauschInfo.Geld(gesamt), Gruen))
        {
            // The first click only arms the confirmation; the next frame then draws "Ja" and
            // "Nein" in place of this button.
            korbBestaetigen = true;
            Tausch.Meldung = KorbStueck + " Stück aus dem Shop für " + TauschInfo.Geld(gesamt) + " kaufen?";
        }
        // Because of the short-circuit, the clear button is neither drawn nor clickable while a
        // confirmation is pending.
        if (!korbBestaetigen && Knopf(new Rect(kaufenKnopf.xMax - 140, kaufenKnopf.y, 140, kaufenKnopf.height), "Korb leeren", Grau))
        {
            korb.Clear();
            spielKorb.Clear();
        }
    }

    // Legt die günstigsten Markt-Angebote eines Teils in den Warenkorb (was schon drin ist, bleibt)
    private static int ShopInKorb(string teilId, int menge, int hoechstens = -1)
    {
        // Candidates are item offers for this part from other players that are not already in the
        // basket; gifts count as price 0. With hoechstens 100 and offers at 50, 80 and 120, the
        // 120 offer is dropped, the rest are sorted cheapest first, and at most menge of them are
        // taken.
        var neu = Tausch.Markt.Where(t => t.Art == "item" && t.TeilId == teilId && t.Von != Tausch.Spielername && !korb.Contains(t.Id) &&
            (hoechstens < 0 || (t.Verkauf ? t.Preis ?? 0 : 0) <= hoechstens))
            .OrderBy(t => t.Verkauf ? t.Preis ?? 0 : 0).Take(menge).Select(t => t.Id).ToList();
        korb.AddRange(neu);
        korbBestaetigen = false;
        // Returns how many offers were actually added, which can be less than menge when too few
        // offers qualify.
        return neu.Count;
    }

    // Legt die gewählten Stücke einer Zeile in den Warenkorb oder nimmt die Zeile wieder heraus
    private static bool KorbKnopf(Rect r, MarktZeile z, List<string> ids)
    {
        // Counts how many of the row's offer IDs are already in the basket; any nonzero count
        // turns the button into a blue remove button.
        var drin = z.Ids.Count(korb.Contains);
        if (Knopf(r, drin > 0 ? $"Im Korb ({drin})" : "In den Korb", drin > 0 ? Blau : Grau))
        {
            // Toggles: a row partly or fully in the basket is removed completely; otherwise only
            // the IDs passed in, that is the chosen amount, are added, skipping any already
            // present.
            if (drin > 0)
                korb.RemoveAll(z.Ids.Contains);
            else
                korb.AddRange(ids.Where(id => !korb.Contains(id)));
            korbBestaetigen = false;
            Tausch.Meldung = drin > 0
                ? z.T.Anzeige + " aus dem Warenkorb genommen."
                : $"{ids.Count}x {z.T.Anzeige} im Warenkorb - oben \"Korb\" zum Kaufen.";
        }
        // The return value is false whether or not the button was clicked, so the caller in
        // ShopRahmen always goes on to draw the buy button beside it.
        return false;
    }

    /// <summary>
    /// Counts basket offers of this part across all offer types by scanning the whole market.
    /// </summary>
    private static int ImKorb(string teilId) => Tausch.Markt.Count(t => t.TeilId == teilId && korb.Contains(t.Id));
    private static void KorbOhne(string teilId)
    {
        // Die Angebots-Kennungen einmal sammeln - RemoveAll läuft sonst je Eintrag einmal den ganzen Markt ab
        var ids = new HashSet<string>(Tausch.Markt.Where(t => t.TeilId == teilId).Select(t => t.Id));
        korb.RemoveAll(ids.Contains);
        korbBestaetigen = false;
    }

    /// <summary>
    /// Draws a button that puts the cheapest market offers for every list entry into the basket;
    /// returns FensterBreite - 20 when no button is drawn, otherwise 530 minus the button width.
    /// </summary>
    private static float AlleAusShopKnopf(float x, float y, List<EinkaufInfo> zeilen)
    {
        // Nur Teile der Liste, die noch nicht im Warenkorb sind und auf dem Markt höchstens zum Shop-Preis zu haben sind
        var offen = zeilen.Where(e => e.Art == "item" && e.ListenMenge > 0 && ImKorb(e.Id) == 0 &&
            marktNachTeil.TryGetValue(e.Id ?? "", out var angebot) && angebot.Item2 <= Math.Max(0, e.Preis)).ToList();
        // Nothing qualifies, so no button is drawn and the full width is returned.
        if (offen.Count == 0)
            return FensterBreite - 20f;
        // Ungefähre Ersparnis gegenüber dem Shop-Preis
        var sparen = offen.Sum(e => marktNachTeil.TryGetValue(e.Id, out var angebot) && angebot.Item2 < e.Preis
            ? (e.Preis - angebot.Item2) * Math.Min(e.ListenMenge, angebot.Item1) : 0);
        // Savings count only entries whose cheapest market price (Item2) is below the shop price,
        // limited by the smaller of list amount and Item1: shop price 300, market 200, list amount
        // 3, Item1 2 gives 100 × 2 = 200.
        var beschriftung = offen.Count + " Sorten aus dem Shop -> Korb" + (sparen > 0 ? " (~" + TauschInfo.Geld(sparen) + " billiger)" : "");
        // The button is sized to its text plus 20 pixels, but kept between 240 and 360 pixels
        // wide.
        var breite = Mathf.Min(360f, Mathf.Max(240f, mittel.CalcSize(new GUIContent(beschriftung)).x + 20f));
        if (Knopf(new Rect(x + 560 - 10 - breite, y + 2, breite, 30), beschriftung, Gruen))
        {
            // Each entry adds up to its list amount of offers, capped at the shop price (at least
            // 0); the sum is the total number of offers added.
            var neu = offen.Sum(e => ShopInKorb(e.Id, e.ListenMenge, Math.Max(0, e.Preis)));
            Tausch.Meldung = neu + " Teile aus dem Shop im Warenkorb - F5, oben \"Korb\" zum Kaufen.";
        }
        return 530 - breite;
    }

    // Übersicht des Warenkorbs im rechten Rahmen: Summe, Vergleich mit dem Listenpreis und Kontostand danach
    private static void KorbZusammenfassung(float rx, float ry)
    {
        // Draws the summary panel: what the basket holds, its total, a comparison with list prices
        // and the balance afterwards.
        RahmenHintergrund(rx, ry);
        var x = rx + 12;
        const float w = 516f;
        var y = ry + 12;
        var angebote = Tausch.Markt.Where(t => korb.Contains(t.Id)).ToList();
        GUI.Label(new Rect(x, y, w, 28f), "Warenkorb", gross);
        y += 40;
        if (angebote.Count == 0 && spielKorb.Count == 0)
        {
            GUI.Label(new Rect(x, y, w, 24), "Noch nichts drin.", mittel);
            return;
        }
        var summe = KorbSumme();
        // List price and paid amount cover only item offers from the market; game-shop lines and
        // other offer types are left out of the comparison.
        var liste = angebote.Where(t => t.Art == "item").Sum(t => Spiel.Listenpreis(t.TeilId));
        var bezahlt = angebote.Where(t => t.Art == "item").Sum(t => t.Verkauf ? t.Preis ?? 0 : 0);
        var zeilen = new List<KeyValuePair<string, string>>();
        if (angebote.Count > 0)
            zeilen.Add(new KeyValuePair<string, string>("Angebote",
                $"{angebote.Count} von {angebote.Select(t => t.Von).Distinct().Count()} Spieler(n)"));
        if (spielKorb.Count > 0)
            zeilen.Add(new KeyValuePair<string, string>(SpielShopName,
                $"{spielKorb.Sum(s => s.Menge)} Stk, {TauschInfo.Geld(spielKorb.Sum(s => s.Preis))}"));
        zeilen.Add(new KeyValuePair<string, string>("Summe", TauschInfo.Geld(summe)));
        // The savings rows appear only when items are cheaper than their list price: list 1000 and
        // paid 700 give "~300 (30%)".
        if (liste > 0 && bezahlt < liste)
        {
            zeilen.Add(new KeyValuePair<string, string>("Im Spiel-Shop", TauschInfo.Geld(liste) + " (Listenpreis, Teile)"));
            zeilen.Add(new KeyValuePair<string, string>("Du sparst",
                $"~{TauschInfo.Geld(liste - bezahlt)} ({Mathf.RoundToInt(100f * (liste - bezahlt) / liste)}%)"));
        }
        // Balance minus the basket total; no lower bound is applied, so it can show a negative
        // amount.
        zeilen.Add(new KeyValuePair<string, string>("Konto danach", TauschInfo.Geld(Spiel.Geld - summe)));
        foreach (var zeile in zeilen)
        {
            GUI.Label(new Rect(x, y, 170, 26), zeile.Key, mittel);
            // The savings row is found by its label text and drawn in green; the previous content
            // colour is restored so later labels are unaffected.
            if (zeile.Key == "Du sparst")
            {
                var alt = GUI.contentColor;
                GUI.contentColor = new Color(0.45f, 0.85f, 0.45f);
                GUI.Label(new Rect(x + 170, y, w - 170, 26), zeile.Value, mittel);
                GUI.contentColor = alt;
            }
            else
                GUI.Label(new Rect(x + 170, y, w - 170, 26), zeile.Value, mittel);
            y += 28f;
        }
        // The note on used parts is shown only together with the savings rows, since only that
        // comparison includes used parts.
        if (zeilen.Any(z => z.Key == "Du sparst"))
        {
            y += 10;
            GUI.Label(new Rect(x, y, w, 44), "Gebrauchte Teile sind im Vergleich mitgezählt - der Zustand steht in der Liste links.", mittelUmbruchHell);
        }
    }

    /// <summary>
    /// Button states for a game-shop entry, checked in order: unreadable price, pending
    /// confirmation for this entry, insufficient money, then the normal buy and basket buttons.
    /// </summary>
    private static void SpielShopKnoepfe(Rect knopf, MarktZeile z, KatalogTeil kat, int preis, string fehler)
    {
        if (preis < 0)
        {
            if (Knopf(knopf, "GEHT NICHT", Rot))
                Tausch.Meldung = kat.Name + ": " + (fehler ?? "Preis nicht lesbar");
        }
        else if (kaufenBestaetigen == z.Sorte)
        {
            // Erst Ja / Nein, dann ausführen
            if (Knopf(new Rect(knopf.x, knopf.y, knopf.width - 130, knopf.height), "Ja", Gruen))
            {
                // Buys shopAnzahl pieces of the catalog part and clears the confirmation.
                SpielShopKaufen(kat, shopAnzahl);
                kaufenBestaetigen = null;
            }
            if (Knopf(new Rect(knopf.xMax - 120f, knopf.y, 120f, knopf.height), "Nein", Rot))
                kaufenBestaetigen = null;
        }
        else if (preis > Spiel.Geld)
        {
            if (Knopf(knopf, "Zu wenig Geld (" + TauschInfo.Geld(preis) + ")", Rot))
                Tausch.Meldung = "Du hast " + TauschInfo.Geld(Spiel.Geld) + ", nötig sind " + TauschInfo.Geld(preis) + ".";
        }
        else
        {
            // Beides nebeneinander: gleich eintüten oder erstmal in den allgemeinen Warenkorb legen
            SpielKorbKnopf(new Rect(knopf.xMax - 180, knopf.y, 180, knopf.height), kat, shopAnzahl, preis);
            if (Knopf(new Rect(knopf.x, knopf.y, knopf.width - 186, knopf.height),
                    shopAnzahl > 1 ? $"Kaufen: {shopAnzahl}x für {TauschInfo.Geld(preis)}" : "Kaufen für " + TauschInfo.Geld(preis), Gruen))
            {
                // Arms the confirmation for this entry's Sorte; the next frame draws "Ja" and
                // "Nein" in place of these buttons.
                kaufenBestaetigen = z.Sorte;
                // For wheel parts the chosen size is added to the question, so the confirmation
                // names what will be bought.
                var zus = kat.Rad ? " " + MassText(kat, RadFuer(kat)) : "";
                Tausch.Meldung = (shopAnzahl > 1 ? $"{shopAnzahl}x " : "") + kat.Name + zus + " im " + SpielShopName + " für " + TauschInfo.Geld(preis) + " kaufen?";
            }
        }
    }

    /// <summary>
    /// Draws the detail panel for one row: z.Katalog set means a game-shop entry, otherwise a
    /// market offer; produkt supplies the price variants and an optional shop counterpart.
    /// </summary>
    private static void ShopRahmen(float rx, float ry, MarktZeile z, Produkt produkt = null)
    {
        var info = z.T;
        var kat = z.Katalog;  // gesetzt bei Einträgen aus dem Spiel-Shop
        // Only market offers can be the player's own; those get a take-back button in place of a
        // buy button.
        var eigen = kat == null && info.Von == Tausch.Spielername;
        string hinweis = null;
        // Only foreign market offers are checked for whether they can be loaded; a non-null grund
        // turns the buy button into "GEHT NICHT".
        var grund = eigen || kat != null ? null : Spiel.AngebotLadbar(info, out hinweis);
        string preisFehler = null;
        if (kat != null)
            shopAnzahl = Mathf.Clamp(shopAnzahl, 1, 99);
        // A negative price signals that the shop price could not be read; preisFehler then carries
        // the reason.
        var kartenpreis = kat != null ? SpielPreisFuer(kat, shopAnzahl, out preisFehler) : 0;
        var wert = kat != null
            ? kartenpreis < 0 ? "Preis nicht lesbar" : (shopAnzahl > 1 ? $"{TauschInfo.Geld(kartenpreis)} für {shopAnzahl} Stück" : TauschInfo.Geld(kartenpreis)) +
              (kat.Rad ? "   " + MassText(kat, RadFuer(kat)) : "   Listenpreis " + TauschInfo.Geld(kat.Liste))
            : !info.Verkauf ? "geschenkt"
            : z.Stueck > 1
                ? $"{TauschInfo.Geld(info.Preis!.Value)} je Stück, {z.Stueck} Stück da"
                : TauschInfo.Geld(info.Preis!.Value);
        // The comparison price starts as the list price for item offers from the market and 0 for
        // anything else.
        var ersatz = info.Art == "item" && kat == null ? Spiel.Listenpreis(info.TeilId) : 0;
        var vorhanden = kat != null ? null : produkt?.SpielShop?.Katalog;
        var rad = vorhanden is { Rad: true } ? MassAus(info) : null;
        // For wheels with a shop counterpart, the shop price for the offer's size replaces the
        // list price; a price of 0 or below leaves no comparison.
        if (rad != null) { int ne = SpielPreisFuer(vorhanden, 1, rad, out _); ersatz = ne > 0 ? ne : 0; }
        // A missing condition counts as 1, that is as new.
        var spart = Ersparnis(ersatz, info.Verkauf ? info.Preis!.Value : 0, info.Zustand ?? 1f);
        if (spart.Length > 0)
            wert += "   " + SpielShopName + " " + TauschInfo.Geld(ersatz) + spart;
        var x = rx + 12;
        const float w = 516f;
        var zu = Kompatibilitaet.Zu(info.Art, info.TeilId);
        var kompatQuer = 500f; // Textbreite der Liste
        // Each compatibility line is measured at 500 pixels wide plus 4 pixels of spacing; the
        // heights are reused when drawing.
        var zeilenH = zu.Select(z => mittelUmbruchHell.CalcHeight(new GUIContent(z), kompatQuer) + 4).ToList();
        // Bei Autos keine Kompatibilitätsliste
        var kompatHoehe = info.Art == "car" ? 0 : Mathf.Min(220f, 38 + Mathf.Max(24, zeilenH.Sum()));
        // Top of the bottom block: 50 pixels for the buttons, 50 more for a quantity row (several
        // pieces or any catalog entry) or else 6, and 46 for a wheel row; with inhaltUnten 700 and
        // a wheel catalog entry this gives 700 - 50 - 50 - 46 = 554.
        var knopfStueRadOberkante = inhaltUnten - 50 - (z.Stueck > 1 || kat != null ? 50 : 6) - (kat is { Rad: true } ? 46 : 0);
        // The variant list is shown only when there is more than one price for the product.
        var varianten = produkt is { Varianten.Count: > 1 } ? produkt.Varianten : null;
        // Kopfzeile und bis zu fünf Zeilen zu je 30 Pixel
        var variantenHoehe = varianten == null ? 0 : 30 + Mathf.Min(varianten.Count, 5) * 30;
        // Room for the compatibility list between ry + 100 and the variant list; a list of 220
        // with room for 150 is cut to 150, and with room under 60 it is dropped.
        var kompatMax = knopfStueRadOberkante - variantenHoehe - (ry + 100);
        // Passt die Liste nicht, wird sie gekürzt oder weggelassen
        if (kompatHoehe > 0 && kompatHoehe > kompatMax) kompatHoehe = kompatMax >= 60 ? kompatMax : 0f;
        // The header gets the top of the variant and compatibility area as its lower limit.
        AngebotKopf(rx, ry, info, z.Sorte,
            kat != null ? "neu aus dem " + SpielShopName + " \"" + kat.Shop + "\"" :
            (eigen ? "dein Angebot" : "von " + info.Von), wert, hinweis, knopfStueRadOberkante - kompatHoehe - variantenHoehe);
        // Die anderen Angebote zu dem Teil, günstigstes zuerst - fünf je Seite, der Knopf blättert weiter
        var inhalt = knopfStueRadOberkante - kompatHoehe - variantenHoehe;
        if (varianten != null)
        {
            var x0 = rx + 12;
            var y = inhalt;
            const float weite = 516f;
            GUI.Label(new Rect(x0, y + 2, weite, 24), varianten.Count + " Preise - günstigste zuerst:", mittel);
            y += 28f;
            // Rounds up: 7 variants give 2 pages of five.
            var seiten = (varianten.Count + 5 - 1) / 5;
            if (varSeite >= seiten) varSeite = 0;  // eine Seite ist vorbei, seit ein Eintrag dazukam oder verschwand
            // The page button sits on the heading row, 30 pixels above the first variant.
            if (seiten > 1 && Knopf(new Rect(x0 + weite - 120f, y - 30, 120f, 27), $"weitere {varSeite + 1}/{seiten} >", Grau))
                varSeite = (varSeite + 1) % seiten;
            var von = varSeite * 5;
            foreach (var az in varianten.Skip(von).Take(5))
            {
                // Compares by reference to find the row shown in this panel.
                var gewaehlt = ReferenceEquals(az, z);
                var eigenesAngebot = az.Katalog == null && az.T.Von == Tausch.Spielername;
                // A click on the row already shown does nothing; another row becomes the selection
                // with its amount, confirmation and wheel choice reset.
                if (Knopf(new Rect(x0, y, weite, 27), "", gewaehlt ? Blau : eigenesAngebot ? Gelb : Grau) && !gewaehlt)
                {
                    shopAuswahl = az.Sorte;
                    shopAnzahl = 1;
                    kaufenBestaetigen = null;
                    RadWahlVon(az);
                }
                // A catalog row uses its own wheel flag; a market row counts as a wheel only if a
                // size can be read from it and the product has a shop counterpart.
                var hatRad = az.Katalog != null ? az.Katalog.Rad : RadmassAus(az.T) != null && produkt.SpielShop != null;
                var wer = az.Katalog != null ? hatRad ? "" + SpielShopName + ": " + MassText(az.Katalog, RadFuer(az.Katalog)) : $"{SpielShopName} (neu)" : (eigenesAngebot ? "du" : az.T.Von) + (hatRad ? ": " + RadmassAus(az.T) : "");
                var wie = az.Katalog != null && hatRad ? SpielPreisText(az.Katalog) : az.T.Verkauf ? TauschInfo.Geld(az.T.Preis!.Value) : "geschenkt";
                GUI.Label(new Rect(x0 + 8, y + 2, weite * (hatRad ? 0.48f : 0.42f), 24), wer, mittelKnapp);
                // Catalog wheel rows leave out the condition column, since their name already
                // holds the size.
                if (!hatRad || az.Katalog == null)
                    GUI.Label(new Rect(x0 + weite * (hatRad ? 0.49f : 0.42f), y + 2, weite * (hatRad ? 0.10f : 0.18f), 24), $"{(az.T.Zustand ?? 0) * 100:0}%", mittelKnapp);
                GUI.Label(new Rect(x0 + weite * 0.6f, y + 2, weite * 0.24f, 24), wie, mittelKnapp);
                GUI.Label(new Rect(x0 + weite * 0.84f, y + 2, weite * 0.16f - 8f, 24),
                    az.Katalog != null ? "beliebig" : $"{az.Stueck}x", mittelKnapp);
                y += 30;
            }
        }

        // Kompatibilitätsliste über den Knöpfen
        if (kompatHoehe > 0)
        {
            var px = rx + 12;
            var v = knopfStueRadOberkante - kompatHoehe + 4;
            const float weite = 516f;
            GUI.DrawTexture(new Rect(px, v, weite, kompatHoehe - 10), Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0, new Color(1, 1, 1, 0.05f), 0, 4);
            var alt = GUI.contentColor;
            GUI.contentColor = new Color(0.45f, 0.85f, 0.45f);
            GUI.Label(new Rect(px + 8, v + 4, weite - 16, 22), "Kompatibel mit", mittel);
            GUI.contentColor = alt;
            if (zu.Count == 0)
                GUI.Label(new Rect(px + 8, v + 28f, weite - 16, 22), "Keine Angabe in den Spieldaten", mittel);
            var yk = v + 28f;
            // Lines are drawn only while at least 20 pixels of the box remain; further lines are
            // left out.
            for (var i = 0; i < zu.Count && yk < v + kompatHoehe - 20; i++)
            {
                // The last visible line is clipped to the space left in the box.
                var thoehe = Mathf.Min(zeilenH[i], v + kompatHoehe - 10 - yk);
                // GUI.Label kürzt mehrzeilige Texte auf die gegebene Höhe
                GUI.Label(new Rect(px + 8, yk, weite - 16, thoehe), zu[i], mittelUmbruchHell);
                yk += zeilenH[i];
            }
        }

        // Buttons sit 50 pixels above inhaltUnten, the quantity row 46 pixels higher and the wheel
        // row 92 pixels higher, matching the reserve in knopfStueRadOberkante.
        var knopfUnten = inhaltUnten - 50;
        if (kat != null)
        {
            if (kat.Rad && RadWahlZeile(x, knopfUnten - 92, w, kat))
                kaufenBestaetigen = null;
            var menge = SpielAnzahlZeile(x, knopfUnten - 46, shopAnzahl);
            if (menge != shopAnzahl)
            {
                shopAnzahl = menge;
                kaufenBestaetigen = null;
            }
            SpielShopKnoepfe(new Rect(x, knopfUnten, w, 40), z, kat, kartenpreis, preisFehler);
        }
        else
        {
            // A market offer can be bought at most as many times as the row has pieces.
            shopAnzahl = Mathf.Clamp(shopAnzahl, 1, z.Stueck);
            if (z.Stueck > 1)
            {
                var menge = AnzahlZeile(x, knopfUnten - 46, shopAnzahl, z.Stueck);
                if (menge != shopAnzahl)
                {
                    shopAnzahl = menge;
                    kaufenBestaetigen = null;
                }
            }
            // Buys or adds the first shopAnzahl offer IDs of the row.
            var stueckIds = z.Ids.Take(shopAnzahl).ToList();
            // Gifts cost nothing, so they never hit the insufficient-money state.
            var summe = info.Verkauf ? info.Preis!.Value * shopAnzahl : 0;
            var knopfRest = new Rect(x, knopfUnten, w, 40);
            if (eigen)
            {
                // Taking back is ignored while Tausch is busy, but the button is still drawn.
                if (Knopf(knopfRest, shopAnzahl > 1 ? $"{shopAnzahl} zurueckholen" : "Zurückholen", Grau) && !Tausch.Beschaeftigt)
                    Tausch.ZurueckholenMehrere(stueckIds);
            }
            else if (grund != null)
            {
                if (Knopf(knopfRest, "GEHT NICHT", Rot))
                    Tausch.Meldung = grund;
            }
            else if (kaufenBestaetigen == z.Sorte)
            {
                // Erst Ja / Nein, dann ausführen
                if (Knopf(new Rect(knopfRest.x, knopfRest.y, knopfRest.width - 130, knopfRest.height), "Ja", Gruen) && !Tausch.Beschaeftigt)
                {
                    // Buys exactly the chosen offer IDs, then clears the confirmation.
                    Tausch.MarktKaufenMehrere(stueckIds);
                    kaufenBestaetigen = null;
                }
                if (Knopf(new Rect(knopfRest.xMax - 120, knopfRest.y, 120, knopfRest.height), "Nein", Rot))
                    kaufenBestaetigen = null;
            }
            else if (summe > Spiel.Geld)
            {
                if (Knopf(knopfRest, "Zu wenig Geld (" + TauschInfo.Geld(summe) + ")", Rot))
                    Tausch.Meldung = "Du hast " + TauschInfo.Geld(Spiel.Geld) + ", nötig sind " + TauschInfo.Geld(summe) + ".";
            }
            else if (!KorbKnopf(new Rect(knopfRest.xMax - 180, knopfRest.y, 180, knopfRest.height), z, stueckIds))
            {
                if (Knopf(new Rect(knopfRest.x, knopfRest.y, knopfRest.width - 186, knopfRest.height),
                        info.Verkauf
                            ? shopAnzahl > 1 ? $"Kaufen: {shopAnzahl}x für {TauschInfo.Geld(summe)}" : "Kaufen für " + TauschInfo.Geld(summe)
                            : shopAnzahl > 1 ? $"Nehmen: {shopAnzahl}x" : "Nehmen", Gruen))
                {
                    // Arms the confirmation for this row; the question names amount, offer, seller
                    // and, for sales, the total.
                    kaufenBestaetigen = z.Sorte;
                    var stk = shopAnzahl > 1 ? $"{shopAnzahl}x {info.Anzeige}" : info.Anzeige;
                    Tausch.Meldung = info.Verkauf ? $"{stk} von {info.Von} für {TauschInfo.Geld(summe)} kaufen?" : $"{stk} von {info.Von} nehmen?";
                }
            }
        }
    }
}
