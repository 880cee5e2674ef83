/*
 * Draws the stock-exchange tab with Unity's immediate-mode GUI, rebuilding the whole layout on
 * every call from the snapshot in Tausch.Boerse and a y coordinate that grows down the panel. From
 * top to bottom it shows an account summary with deposit and withdraw, a table of listed AGs, a
 * trade panel for the selected AG, a filtered and paged list of open limit orders and short
 * positions, and up to four messages. Typed input, the selected symbol, the filter and the page
 * number are kept in static fields of the partial class, so they survive from one frame to the
 * next. Trading takes two clicks: the first fetches a preview or marks a limit question, and the
 * second sends the order, but only if the inputs still match. Every action that calls the server
 * is skipped while Tausch.Beschaeftigt is true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace CMS21_Multiplayer
{
    internal static partial class Oberflaeche
    {
        /// <summary>
        /// Lays out one frame of the tab starting at (x, y); y is advanced after each block, so
        /// blocks must be drawn in this order.
        /// </summary>
        private static void BoerseReiter(float x, float y)
        {
            float breit = FensterBreite - 20;
            // Below 760 px of width the layout switches to narrow mode, which moves the price
            // column left and hides several labels.
            bool schmal = breit < 760;   // Namen, Geld/Brief und der Hinweis fallen weg
            // The green style is built once, on first use, from the mittel style and then reused
            // on later frames.
            if (boerseGruen == null) { boerseGruen = new GUIStyle(mittel); boerseGruen.normal.textColor = new Color(0.45f, 0.85f, 0.45f); }
            BoerseInfo info = Tausch.Boerse;
            // Without an account or without any AG, only a loading line and a refresh button are
            // drawn, and the method returns before any code that reads info.Konto.
            if (info.Konto == null || info.Ags.Count == 0)
            {
                GUI.Label(new Rect(x + 10, y + 2, breit, 26), "Lädt … (oder der Server kennt die Börse noch nicht).", mittel);
                if (Knopf(new Rect(x + 10, y + 34, 200, 30), "Aktualisieren", Grau) && !Tausch.Beschaeftigt) Tausch.BoerseAktualisieren();
                return;
            }
            // If no index is supplied, the label falls back to the name "Index" and a level of
            // 1000; the collateral part appears only when it is above zero.
            GUI.Label(new Rect(x + 10, y + 2, breit - 170, 26), (info.Index?.Name ?? "Index") + ": " + Kurs(info.Index != null ? info.Index.Stand : 1000)
                + "   ·   Verrechnungskonto: " + TauschInfo.Geld(info.Konto.Saldo) + "   ·   Depot: " + TauschInfo.Geld(info.Depotwert)
                + (info.Sicherheit > 0 ? "   ·   davon Sicherheit: " + TauschInfo.Geld(info.Sicherheit) : ""), mittelKnapp);
            if (Knopf(new Rect(x + breit - 150, y, 150, 30), "Aktualisieren", Grau) && !Tausch.Beschaeftigt) Tausch.BoerseAktualisieren();
            y += 36;
            string nb = SuchFeld(new Rect(x + 10, y, 200, 30), BoerseBetragFeld, boerseBetrag, out bool tipptBetrag);
            // Only digits are kept, at most nine of them, so "12a34" becomes "1234" and the
            // largest value, 999999999, still fits in an int.
            if (nb != boerseBetrag) { boerseBetrag = new string(nb.Where(char.IsDigit).Take(9).ToArray()); }
            if (!tipptBetrag && boerseBetrag.Length == 0) GUI.Label(new Rect(x + 18, y + 3, 190, 24), "Betrag in CR …", mittelGrau);
            // A failed or empty parse leaves the amount at 0, which greys out both buttons and
            // blocks their actions.
            int boerseBetragZahl; int.TryParse(boerseBetrag, out boerseBetragZahl);
            // The click is checked before the amount and the busy flag, so a click on a grey
            // button does nothing; after a successful request the field is cleared and input focus
            // ends.
            if (Knopf(new Rect(x + 216, y, 150, 30), "Einzahlen", boerseBetragZahl > 0 ? Gruen : Grau) && boerseBetragZahl > 0 && !Tausch.Beschaeftigt)
            { Tausch.KontoEinzahlen(info.Konto.Id, info.Konto.Name, boerseBetragZahl); boerseBetrag = ""; SucheBeenden(); }
            if (Knopf(new Rect(x + 372, y, 150, 30), "Abheben", boerseBetragZahl > 0 ? Blau : Grau) && boerseBetragZahl > 0 && !Tausch.Beschaeftigt)
            { Tausch.KontoAbheben(info.Konto.Id, info.Konto.Name, boerseBetragZahl); boerseBetrag = ""; SucheBeenden(); }
            if (!schmal) GUI.Label(new Rect(x + 532, y + 3, breit - 532, 24), "Einzahlen geht nur in der Werkstatt (wird gespeichert).", mittelGrau);
            y += 40;

            // Kopfzeile der AG-Liste
            float nameX = x + 80, kursX = x + (schmal ? 90 : 380), aenderungX = kursX + 120, geldBriefX = aenderungX + 90;
            // In wide mode the columns fall at x+380 (price), x+500 (24 h), x+590 (bid/ask) and
            // x+760 (holding); in narrow mode they fall at x+90, x+210 and x+300, and the name and
            // bid/ask columns are hidden.
            float bestandX = schmal ? aenderungX + 90 : geldBriefX + 170;
            GUI.Label(new Rect(x + 14, y, 70, 22), "AG", mittelGrau);
            if (!schmal) GUI.Label(new Rect(nameX, y, nameX + 290 - nameX, 22), "Name", mittelGrau);
            GUI.Label(new Rect(kursX, y, 110, 22), "Kurs", mittelGrau);
            GUI.Label(new Rect(aenderungX, y, 90, 22), "24 h", mittelGrau);
            if (!schmal) GUI.Label(new Rect(geldBriefX, y, 170, 22), "Geld / Brief", mittelGrau);
            GUI.Label(new Rect(bestandX, y, x + breit - bestandX, 22), "Mein Bestand", mittelGrau);
            y += 24;
            foreach (BoerseAg a in info.Ags)
            {
                // Rows stop once one more row would enter the 90 px reserved at the bottom; any
                // remaining AGs are not listed.
                if (y + 34 > inhaltUnten - 90) break;
                bool gewaehlt = a.Kuerzel == boerseAuswahl;
                // The whole row is a button. Choosing a different AG clears the preview, so a
                // preview for the old symbol cannot be confirmed by mistake.
                if (Knopf(new Rect(x + 10, y, breit, 30), "", gewaehlt ? Blau : Grau) && !gewaehlt) { boerseAuswahl = a.Kuerzel; Tausch.BoerseVorschau = null; }
                BoersePosten posten = info.Depot.FirstOrDefault(d => d.Kuerzel == a.Kuerzel);
                BoerseShort kurz = info.Shorts.FirstOrDefault(s => s.Kuerzel == a.Kuerzel);
                GUI.Label(new Rect(x + 14, y + 4, 70, 24), (IstWunschAg(a) ? "★ " : "") + a.Kuerzel, mittelKnapp);
                if (!schmal) GUI.Label(new Rect(nameX, y + 4, 290, 24), a.Name, mittelKnapp);
                GUI.Label(new Rect(kursX, y + 4, 110, 24), Kurs(a.Kurs), mittelKnapp);
                // The change is formatted with two decimals in invariant culture, so a value of
                // 1.5 shows as "+1.50 %"; the colour is green for a rise, red for a fall and
                // neutral for zero.
                GUI.Label(new Rect(aenderungX, y + 4, 90, 24), (a.Veraenderung > 0 ? "+" : "") + a.Veraenderung.ToString("0.00", CultureInfo.InvariantCulture) + " %",
                    a.Veraenderung > 0 ? boerseGruen : a.Veraenderung < 0 ? mittelRot : mittel);
                if (!schmal) GUI.Label(new Rect(geldBriefX, y + 4, 170, 24), Kurs(a.Geld) + " / " + Kurs(a.Brief), mittelGrau);
                // If the player holds both a short and a long position in the same AG, only the
                // short is shown, as a negative piece count.
                if (kurz != null)
                    GUI.Label(new Rect(bestandX, y + 4, x + breit - bestandX, 24), "−" + kurz.Stueck + " (leer)  ·  " + (kurz.Gewinn >= 0 ? "+" : "−") + TauschInfo.Geld(Math.Abs(kurz.Gewinn)), kurz.Gewinn >= 0 ? boerseGruen : mittelRot);
                else if (posten != null)
                    GUI.Label(new Rect(bestandX, y + 4, x + breit - bestandX, 24), posten.Stueck + "  ·  " + (posten.Gewinn >= 0 ? "+" : "−") + TauschInfo.Geld(Math.Abs(posten.Gewinn)), posten.Gewinn >= 0 ? boerseGruen : mittelRot);
                y += 34;
            }
            y += 6;

            // ag is null when nothing is selected or when the selected symbol is missing from the
            // current list.
            BoerseAg ag = info.Ags.FirstOrDefault(a => a.Kuerzel == boerseAuswahl);
            if (ag == null)
            {
                // The usage hint is shown only when no limit order is open and no short exists, so
                // it does not push the order list down.
                if (info.Limits.All(l => l.Status != "offen") && info.Shorts.Count == 0)
                {
                    GUI.Label(new Rect(x + 10, y + 4, breit, 24), "AG anklicken: Marken, Beteiligung, Kauf und Verkauf – mit Limit wartet die Order auf deinen Preis. ★ = deine Wunschmarke.", mittelGrau);
                    y += 30;
                }
            }
            else
            {
                BoersePosten posten = info.Depot.FirstOrDefault(d => d.Kuerzel == ag.Kuerzel);
                BoerseShort kurz = info.Shorts.FirstOrDefault(s => s.Kuerzel == ag.Kuerzel);
                // The holding shown is the negative short count if a short exists, otherwise the
                // number of shares held, otherwise 0.
                GUI.Label(new Rect(x + 10, y + 4, 220, 24), ag.Kuerzel + "  ·  Bestand " + (kurz != null ? -kurz.Stueck : posten != null ? posten.Stueck : 0), mittel);
                string neuStueck = SuchFeld(new Rect(x + 230, y, 120, 30), BoerseStueckFeld, boerseStueck, out bool tipptStueck);
                // The piece count keeps at most seven digits. Any edit drops the preview and the
                // pending limit question, so an earlier confirmation cannot apply to a new amount.
                if (neuStueck != boerseStueck) { boerseStueck = new string(neuStueck.Where(char.IsDigit).Take(7).ToArray()); Tausch.BoerseVorschau = null; boerseLimitFrage = null; }
                if (!tipptStueck && boerseStueck.Length == 0) GUI.Label(new Rect(x + 238, y + 3, 110, 24), "Stück …", mittelGrau);
                string neuLimit = SuchFeld(new Rect(x + 356, y, 130, 30), BoerseLimitFeld, boerseLimit, out bool tipptLimit);
                // Digits and dots are allowed, up to ten characters. Parsing uses invariant
                // culture, so "12.5" reads as 12.5, while "1.2.3" fails and leaves mitLimit false.
                if (neuLimit != boerseLimit) { boerseLimit = new string(neuLimit.Where(c => char.IsDigit(c) || c == '.').Take(10).ToArray()); Tausch.BoerseVorschau = null; boerseLimitFrage = null; }
                if (!tipptLimit && boerseLimit.Length == 0) GUI.Label(new Rect(x + 364, y + 3, 120, 24), "Limit (frei)", mittelGrau);
                int stueck; int.TryParse(boerseStueck, out stueck);
                double limit;
                bool mitLimit = double.TryParse(boerseLimit, NumberStyles.Float, CultureInfo.InvariantCulture, out limit) && limit > 0;
                BoerseOrderInfo vorschau = Tausch.BoerseVorschau;
                // A market order awaits confirmation only when the stored preview matches this AG
                // and the current piece count and no limit is entered.
                bool bestaetigen = !mitLimit && vorschau != null && vorschau.Kuerzel == ag.Kuerzel && vorschau.Stueck == stueck;
                var knoepfe = new List<(string Art, string Titel, Rect Feld)>
                {
                    ("kauf", "Kaufen", new Rect(x + 494, y, 170, 30)),
                    ("verkauf", "Verkaufen", new Rect(x + 670, y, 170, 30))
                };
                // The third button appears only for market orders. It offers covering when a short
                // exists for this AG and a new short sale otherwise.
                if (!mitLimit) knoepfe.Add(kurz != null ? ("eindecken", "Eindecken", new Rect(x + 846, y, 170, 30)) : ("short", "Leerverkauf", new Rect(x + 846, y, 170, 30)));
                foreach ((string art, string titel, Rect feld) in knoepfe)
                {
                    // With a limit, a button asks for confirmation if its side is the stored
                    // question; without one, it asks if the preview's side matches.
                    bool frage = mitLimit ? boerseLimitFrage == art : bestaetigen && vorschau.Seite == art;
                    string text = frage
                        ? (art == "kauf" ? "Wirklich kaufen" : art == "verkauf" ? "Wirklich verkaufen" : art == "short" ? "Wirklich leer verkaufen" : "Wirklich eindecken")
                        : mitLimit ? "Limit-" + titel : titel;
                    // A button is grey while the piece count is 0, yellow while it asks for
                    // confirmation, green for buying and covering, and red for selling and
                    // shorting.
                    if (Knopf(feld, text, stueck <= 0 ? Grau : frage ? Gelb : art == "kauf" || art == "eindecken" ? Gruen : Rot) && stueck > 0 && !Tausch.Beschaeftigt)
                    {
                        // Second click with a limit sends the order and clears the count, the
                        // limit and the question; first click only stores the question. Without a
                        // limit, a confirmed preview is traded as is, and otherwise a fresh
                        // preview is requested.
                        if (mitLimit && frage) { Tausch.BoerseLimitSetzen(ag.Kuerzel, art, stueck, limit); boerseLimitFrage = null; boerseStueck = boerseLimit = ""; SucheBeenden(); }
                        else if (mitLimit) boerseLimitFrage = art;
                        else if (frage) { Tausch.BoerseHandeln(vorschau); boerseStueck = ""; SucheBeenden(); }
                        else Tausch.BoerseVorschauHolen(ag.Kuerzel, art, stueck);
                    }
                }
                y += 36;
                // The text line explains the pending limit question, the confirmable preview, or
                // the AG's daily range and statistics. For a short, the collateral shown is pieces
                // × price after × 1.005 × 1.5, truncated, so 10 shares at 100 give 1507.
                string zeile;
                // The wording uses "Verkauf" for any stored side other than "kauf".
                if (mitLimit && boerseLimitFrage != null)
                    zeile = "Limit-" + (boerseLimitFrage == "kauf" ? "Kauf" : "Verkauf") + " " + stueck + " " + ag.Kuerzel + " " + (boerseLimitFrage == "kauf" ? "bis höchstens" : "ab mindestens") + " " + Kurs(limit)
                        + " je Aktie (plus Courtage) – wartet, bis der Kurs sie trägt. Nochmals klicken zum Bestätigen.";
                else if (bestaetigen)
                    zeile = (vorschau.Seite == "kauf" ? "Kauf " + vorschau.Stueck + " " + vorschau.Kuerzel + ": kostet " + TauschInfo.Geld(vorschau.Betrag)
                        : vorschau.Seite == "eindecken" ? "Eindecken " + vorschau.Stueck + " " + vorschau.Kuerzel + ": kostet " + TauschInfo.Geld(vorschau.Betrag)
                        : vorschau.Seite == "short" ? "Leerverkauf " + vorschau.Stueck + " " + vorschau.Kuerzel + ": bringt " + TauschInfo.Geld(vorschau.Betrag) + ", Sicherheit " + TauschInfo.Geld((long)(vorschau.Stueck * vorschau.KursNachher * 1.005 * 1.5))
                        : "Verkauf " + vorschau.Stueck + " " + vorschau.Kuerzel + ": bringt " + TauschInfo.Geld(vorschau.Betrag))
                        + "  (Ø " + Kurs(vorschau.Durchschnitt) + ", Courtage " + TauschInfo.Geld(vorschau.Courtage) + ")  ·  Kurs danach " + Kurs(vorschau.KursNachher) + " – nochmals klicken zum Bestätigen";
                else
                    zeile = ag.Name + "  ·  24 h: " + Kurs(ag.Tief) + " – " + Kurs(ag.Hoch) + "  ·  Geschäft 30 Tage: " + TauschInfo.Geld(ag.Umsatz30.GetValueOrDefault())
                        + (ag.Fair > 0 ? "  ·  zieht Richtung " + Kurs(ag.Fair) : "")
                        + (ag.DividendeErwartet > 0 && info.Stichtag != null ? "  ·  Dividende ~" + Kurs(ag.DividendeErwartet) + " je Aktie am " + StichtagText(info.Stichtag) : "");
                // The line gets the stronger style while a confirmation is pending.
                GUI.Label(new Rect(x + 10, y + 2, breit, 24), zeile, bestaetigen || boerseLimitFrage != null ? mittelKnapp : mittelGrau);
                y += 26;
                BoerseOrderbuch buch = ag.Orderbuch;
                // The order book line is drawn only if at least one side has entries, and it lists
                // at most the first three orders on each side.
                if (buch != null && (buch.Kauf.Count > 0 || buch.Verkauf.Count > 0))
                {
                    GUI.Label(new Rect(x + 10, y + 2, breit, 24), "Orderbuch  ·  Kauf: " + (buch.Kauf.Count == 0 ? "–" : string.Join(", ", buch.Kauf.Take(3).Select(o => o.Stueck + " bis " + Kurs(o.Limit))))
                        + "  ·  Verkauf: " + (buch.Verkauf.Count == 0 ? "–" : string.Join(", ", buch.Verkauf.Take(3).Select(o => o.Stueck + " ab " + Kurs(o.Limit)))), mittelGrau);
                    y += 26;
                }
                // A holding counts as a participation only if it has an account attached, because
                // the deposit and withdraw calls below use that account.
                BoerseBeteiligung bet = info.Beteiligungen.FirstOrDefault(k => k.Kuerzel == ag.Kuerzel && k.Konto != null);
                string marken = ag.Branche + " · " + MarkenText(ag) + (IstWunschAg(ag) ? " ★ deine Wunschmarke" : "");
                // A daily rate of zero or less hides the whole participation section and leaves
                // only the brand line.
                if (info.ZinsTag <= 0)
                {
                    GUI.Label(new Rect(x + 10, y + 2, breit, 24), marken, mittelGrau);
                    y += 26;
                }
                else
                {
                    // The rate shown is the player's own participation rate when one exists,
                    // otherwise the AG's offered rate.
                    double zins = bet != null ? bet.ZinsTag : ag.BeteiligungZins;
                    GUI.Label(new Rect(x + 10, y + 2, breit, 24), marken + "  ·  Beteiligung: " + (bet != null ? TauschInfo.Geld(bet.Konto.Saldo) + ", " : "keine – ohne Kursrisiko, ")
                        + "Zins heute " + Prozent(zins) + " pro Tag (Sparkonto " + Prozent(info.ZinsTag) + ") – folgt dem Geschäft der Marke", bet != null ? mittelKnapp : mittelGrau);
                    y += 28;
                    if (bet == null)
                    {
                        if (Knopf(new Rect(x + 10, y, 240, 30), "Beteiligung eröffnen", Gruen) && !Tausch.Beschaeftigt) Tausch.BeteiligungEroeffnen(ag.Kuerzel);
                    }
                    else
                    {
                        string neuBet = SuchFeld(new Rect(x + 10, y, 200, 30), BoerseBeteiligungFeld, boerseBetBetrag, out bool tipptBet);
                        // The same digit-only, nine-digit filter as the account field, so the
                        // value stays within int range.
                        if (neuBet != boerseBetBetrag) { boerseBetBetrag = new string(neuBet.Where(char.IsDigit).Take(9).ToArray()); }
                        if (!tipptBet && boerseBetBetrag.Length == 0) GUI.Label(new Rect(x + 18, y + 3, 190, 24), "Betrag in CR …", mittelGrau);
                        int betZahl; int.TryParse(boerseBetBetrag, out betZahl);
                        if (Knopf(new Rect(x + 216, y, 150, 30), "Einzahlen", betZahl > 0 ? Gruen : Grau) && betZahl > 0 && !Tausch.Beschaeftigt)
                        { Tausch.KontoEinzahlen(bet.Konto.Id, bet.Konto.Name, betZahl); boerseBetBetrag = ""; SucheBeenden(); }
                        if (Knopf(new Rect(x + 372, y, 150, 30), "Abheben", betZahl > 0 ? Blau : Grau) && betZahl > 0 && !Tausch.Beschaeftigt)
                        { Tausch.KontoAbheben(bet.Konto.Id, bet.Konto.Name, betZahl); boerseBetBetrag = ""; SucheBeenden(); }
                        if (!schmal) GUI.Label(new Rect(x + 532, y + 3, breit - 532, 24), "Auflösen: F3 › Geld (ist ein Konto).", mittelGrau);
                    }
                    y += 36;
                }
            }
            y += 6;

            var filter = new List<(string Art, string Kuerzel, BoerseLimit Limit, BoerseShort Leerv)>();
            // Only orders with status "offen" are listed, and any side other than "kauf" is
            // grouped under "verkauf".
            foreach (BoerseLimit o in info.Limits) if (o.Status == "offen") filter.Add((o.Seite == "kauf" ? "kauf" : "verkauf", o.Kuerzel, o, null));
            foreach (BoerseShort s in info.Shorts) filter.Add(("leer", s.Kuerzel, null, s));
            // With nothing to list, the filter is reset to "alle" and no filter buttons are drawn.
            if (filter.Count == 0) boerseFilter = "alle";
            else
            {
                var arten = new[] { ("alle", "Alle"), ("kauf", "Limit-Kauf"), ("verkauf", "Limit-Verkauf"), ("leer", "Leerverkäufe") };
                float cx = x + 10;
                foreach ((string schluessel, string titel) in arten)
                {
                    // "alle" counts every entry; the other keys count only entries of their own
                    // kind.
                    int anzahl = schluessel == "alle" ? filter.Count : filter.Count(z => z.Art == schluessel);
                    float breite = schmal ? 120f : 150f;
                    // Changing the filter returns to the first page.
                    if (Knopf(new Rect(cx, y, breite, 28), titel + " (" + anzahl + ")", boerseFilter == schluessel ? Blau : Grau)) { boerseFilter = schluessel; boerseSeite = 0; }
                    cx += breite + 4;
                }
                // für die gewählte AG (folgt dem Anklicken)
                if (ag != null)
                {
                    string nurLose = "nur " + ag.Kuerzel;
                    // The toggle exists only while an AG is selected. Its stored state is kept
                    // even when the button is hidden, but the query below ignores it when ag is
                    // null.
                    if (Knopf(new Rect(cx, y, schmal ? 110 : 140, 28), nurLose, boerseNurAg ? Blau : Grau)) { boerseNurAg = !boerseNurAg; boerseSeite = 0; }
                }
                y += 34;
            }

            // Rows are sorted by symbol, then by kind, so paging stays stable between frames.
            var zeilen = filter.Where(z => boerseFilter == "alle" || z.Art == boerseFilter)
                               .Where(z => !boerseNurAg || ag == null || z.Kuerzel == ag.Kuerzel)
                               .OrderBy(z => z.Kuerzel).ThenBy(z => z.Art).ToList();
            // Rows per page fill the space above a 38 px footer at 28 px each, with a minimum of
            // 1. For example, 318 px remaining gives (318−38)/28 = 10.
            int zeilenJeSeite = Mathf.Max(1, (int)((inhaltUnten - y - 38) / 28));
            // This is a ceiling division: 23 rows at 10 per page gives (23+9)/10 = 3 pages, and an
            // empty list still counts as 1 page.
            int seiten = Mathf.Max(1, (zeilen.Count + zeilenJeSeite - 1) / zeilenJeSeite);
            // Pulls the page index back into range when the list shrinks, for example after an
            // order is deleted.
            if (boerseSeite >= seiten) boerseSeite = seiten - 1;
            // This message covers the case where entries exist but the current filter hides all of
            // them.
            if (filter.Count > 0 && zeilen.Count == 0)
            {
                GUI.Label(new Rect(x + 10, y + 3, breit, 24), "Keine Aufträge für diesen Filter.", mittelGrau);
                y += 30;
            }
            foreach ((string art, string kuerzelOffen, BoerseLimit offen, BoerseShort leer) in zeilen.Skip(boerseSeite * zeilenJeSeite).Take(zeilenJeSeite))
            {
            // Each entry carries either a limit order or a short, so a null limit means the row is
            // a short.
            if (offen != null)
            {
                BoerseLimit o = offen;
                // The pieces shown are the ones still open, so an order for 50 with 20 filled
                // shows 30 and "(schon 20)".
                GUI.Label(new Rect(x + 10, y + 3, breit - 140, 24), "• Limit-" + (o.Seite == "kauf" ? "Kauf" : "Verkauf") + " " + o.Kuerzel + ": "
                    + (o.Stueck - o.Ausgefuehrt) + " Stück " + (o.Seite == "kauf" ? "bis" : "ab") + " " + Kurs(o.Limit) + (o.Ausgefuehrt > 0 ? "  (schon " + o.Ausgefuehrt + ")" : ""), mittelKnapp);
                if (Knopf(new Rect(x + breit - 120, y, 120, 26), "Löschen", Grau) && !Tausch.Beschaeftigt) Tausch.BoerseLimitLoeschen(o);
            }
            else
            {
                BoerseShort s = leer;
                GUI.Label(new Rect(x + 10, y + 3, breit - 140, 24), "• Leerverkauf " + s.Kuerzel + ": −" + s.Stueck + " Stück  ·  Erlös " + TauschInfo.Geld(s.Erloes)
                    + "  ·  Rückkauf " + TauschInfo.Geld(s.Rueckkauf) + "  ·  " + (s.Gewinn >= 0 ? "+" : "−") + TauschInfo.Geld(Math.Abs(s.Gewinn)), s.Gewinn >= 0 ? boerseGruen : mittelRot);
                bool gew = s.Kuerzel == boerseAuswahl;
                // Selecting a short's AG from this list also clears the preview, the same as
                // clicking a row in the table.
                if (Knopf(new Rect(x + breit - 120, y, 120, 26), gew ? "Gewählt" : "Wählen", gew ? Blau : Grau) && !gew) { boerseAuswahl = s.Kuerzel; Tausch.BoerseVorschau = null; }
            }
            y += 28;
            }
            if (seiten > 1)
            {
                // The arrow buttons step one page and stop at the first and last page.
                if (Knopf(new Rect(x + 10, y + 2, 50, 30), "‹", Grau) && boerseSeite > 0) boerseSeite--;
                GUI.Label(new Rect(x + 70, y + 7, 220, 24), "Seite " + (boerseSeite + 1) + " von " + seiten + " · " + zeilen.Count + " Aufträge", mittelGrau);
                if (Knopf(new Rect(x + 290, y + 2, 50, 30), "›", Grau) && boerseSeite < seiten - 1) boerseSeite++;
                y += 38;
            }
            foreach (BoerseMeldung m in info.Meldungen.Take(4))
            {
                // The messages are the last block, so returning here only skips messages that no
                // longer fit.
                if (y + 24 > inhaltUnten) return;
                // The effect is a fraction shown as a whole percent, so −0.034 becomes "−3 %";
                // positive effects are green and all others red.
                GUI.Label(new Rect(x + 10, y + 2, breit, 24), "▸ " + UhrLokal(m.Stunde) + "  " + m.Kuerzel + ": " + m.Text + "  (" + (m.Wirkung > 0 ? "+" : "−") + Math.Abs(m.Wirkung * 100).ToString("0") + " %)", m.Wirkung > 0 ? boerseGruen : mittelRot);
                y += 24;
            }
        }
    }
}
