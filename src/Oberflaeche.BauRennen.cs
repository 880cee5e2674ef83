/*
 * Draws the build-race panel as immediate-mode GUI, where each method is called once per frame and
 * moves a running y coordinate down the screen. BauRennenAnsicht shows either the season standings
 * or the race list, depending on the rennenTabelle toggle. Below the list it shows a creation
 * form, the cards for open and running races, and a paged history of finished races. The form's
 * choices persist between frames in static fields, and action buttons hand the chosen race to the
 * Tausch calls. The small helpers at the end format months, dates, percentages, prices and brand
 * lists for display.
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
        /// Sorts the races so that running or waiting races the player has joined come first.
        /// OrderBy is stable, so every other race keeps its incoming order.
        /// </summary>
        private static void BauRennenAnsicht(float x, float y, float breite)
        {
            // Eigene, noch nicht beendete Rennen nach oben
            var liste = Tausch.BauRennenStand.Rennen.OrderBy(r => r.Dabei && r.Status != "fertig" && r.Status != "abgebrochen" ? 0 : 1).ToList();
            // A missing season hides the header and forces the view back to the race list, so the
            // toggle cannot stay stuck on a table that no longer exists.
            var saison = Tausch.BauRennenStand.Saison;
            if (saison != null)
            {
                if (Knopf(new Rect(x + breite - 150, y, 150, 28f), rennenTabelle ? "◂ Rennen" : "Tabelle ▸", rennenTabelle ? Blau : Grau)) rennenTabelle = !rennenTabelle;
                // The header shows at most the top three standings joined by dots, or a note that
                // nothing has been scored yet.
                string kopf = saison.Tabelle.Count == 0 ? "noch keine gewerteten Rennen (ab 2 Teilnehmern)"
                    : string.Join("  ·  ", saison.Tabelle.Take(3).Select(e => $"{e.Rang}. {e.Name} {e.Punkte} P"));
                GUI.Label(new Rect(x + 10, y + 2, breite - 170, 24), $"Saison {MonatName(saison.Monat)}:  {kopf}", mittelKnapp);
                y += 34;
                // While the table view is active, the whole race list and creation form are
                // skipped for this frame.
                if (rennenTabelle) { SaisonTabelle(saison, x, y, breite); return; }
            }
            else rennenTabelle = false;
            // Anlegen nur, solange kein eigenes Rennen offen ist und keines mit dir läuft
            if (!liste.Any(r => r.Status == "offen" && r.Ersteller == Tausch.Spielername) && !liste.Any(r => r.Dabei && r.Status == "laeuft"))
            {
                // Switching to engine mode moves stage 1 up to stage 2, because the stage button
                // below only offers stages 0 and 2 in engine mode.
                if (Knopf(new Rect(x + 10, y, 114, 30), rennenMotor ? "Motor ▸" : "Auto ▸", rennenMotor ? Gelb : Blau)) { rennenMotor = !rennenMotor; if (rennenMotor && rennenStufe == 1) rennenStufe = 2; }
                // In engine mode the stage button alternates 0 → 2 → 0. In car mode it cycles
                // through every entry of RennenStufen, wrapping with modulo.
                if (Knopf(new Rect(x + 130, y, 120f, 30), RennenStufen[rennenStufe] + " ▸", rennenStufe == 2 ? Rot : rennenStufe == 1 ? Gelb : Gruen))
                    rennenStufe = rennenMotor ? (rennenStufe == 0 ? 2 : 0) : (rennenStufe + 1) % RennenStufen.Length;
                // The minus and plus buttons keep rennenFrist inside the bounds of RennenStunden.
                // The button is drawn first, and the bound check only decides whether the click
                // takes effect.
                if (Knopf(new Rect(x + 256, y, 30, 30), "−", Grau) && rennenFrist > 0) rennenFrist--;
                GUI.Label(new Rect(x + 290, y + 4, 90, 24), RennzeitText(RennenStunden[rennenFrist], false), mittel);
                if (Knopf(new Rect(x + 380, y, 30, 30), "+", Grau) && rennenFrist < RennenStunden.Length - 1) rennenFrist++;
                if (Knopf(new Rect(x + 418, y, 190, 30), "Startgeld " + TauschInfo.Geld(RennenGelder[rennenGeld]) + " ▸", Grau)) rennenGeld = (rennenGeld + 1) % RennenGelder.Length;
                // Engine races send an empty condition list, while car races send the conditions
                // built from the toggles below. Both kinds send the handicap list and a kind
                // string.
                if (Knopf(new Rect(x + 614, y, 120f, 30), "Anlegen", Gruen))
                    Tausch.BauRennenAnlegen(RennenStufen[rennenStufe], RennenStunden[rennenFrist], RennenGelder[rennenGeld],
                        rennenMotor ? new List<Dictionary<string, object>>()
                            : RennenBedingungen(), RennenHandicapListe(), rennenMotor ? "motor" : "auto");
                GUI.Label(new Rect(x + 744, y + 4, breite - 734, 24), RennenStufeText(RennenStufen[rennenStufe], rennenMotor), mittelGrau);
                y += 36;
                if (rennenMotor) { GUI.Label(new Rect(x + 130, y, breite - 130, 44), "Das System zieht beim Start einen Motor und die Tuning-Vorgabe (egal, Original oder komplett getunt). Vorher leeren alle ihr Inventar (F7 › Lager), im Rennen bleibt die Lagerhalle zu (Griff hinein: −5 Punkte). Block kaufen, leer auf den Ständer, komplett aufbauen, alles 100 %.", mittelUmbruchGrau); y += 50; }
                else { GUI.Label(new Rect(x + 130, y, breite - 130, 24), RennenRegelText, mittelUmbruchGrau); y += 28f; }
                // This brace opens a block that ends after the "Ganz zerlegen" hint, so only car races
                // show the extra conditions, finishing types and stages. The handicap row below is
                // shown for both car and engine races.
                if (!rennenMotor) { GUI.Label(new Rect(x + 10, y + 4, 120f, 24), "Zusätzlich:", mittel);
                if (Knopf(new Rect(x + 130, y, 200, 30), rennenVollstaendig ? "Vollständig: ja" : "Vollständig: egal", rennenVollstaendig ? Blau : Grau)) rennenVollstaendig = !rennenVollstaendig;
                // rennenTuningWahl cycles through RennenTuning.Length + 2 values. It wraps to 0,
                // and any value above 0 colours the button blue.
                if (Knopf(new Rect(x + 336, y, 272, 30), RennenTuningText(rennenTuningWahl) + " ▸", rennenTuningWahl > 0 ? Blau : Grau)) rennenTuningWahl = (rennenTuningWahl + 1) % (RennenTuning.Length + 2);
                GUI.Label(new Rect(x + 616, y + 4, breite - 606, 24), "Mechanik und Karosserie 100 % gelten immer.", mittelGrau); y += 36;
                for (int i = 0; i < RennenFertigArten.Length; i++)
                    if (Knopf(new Rect(x + 130 + i * 138, y, 132, 30), (rennenFertig[i] ? "✓ " : "") + RennenFertigNamen[i], rennenFertig[i] ? Blau : Grau)) rennenFertig[i] = !rennenFertig[i];
                // Komplett sets the full-build flag and every finish-type flag to the same value,
                // the opposite of the current combined state. One click therefore turns everything
                // on, or everything off if all were already on. The button sits in the sixth slot
                // of the row.
                if (Knopf(new Rect(x + 130 + 5 * 138, y, 132, 30), "Komplett", RennenKomplett ? Blau : Grau)) { bool voll = !RennenKomplett; rennenVollstaendig = voll; for (int i = 0; i < rennenFertig.Length; i++) rennenFertig[i] = voll; }
                y += 36; GUI.Label(new Rect(x + 10, y + 4, 120f, 24), "Etappen:", mittel);
                float bn = 104; float ex = x + 130;
                for (int i = 0; i < Etappen.Namen.Length; i++)
                {
                    // The stage buttons wrap to a new row when the next one would pass the right
                    // edge. For example, with breite 800 the buttons sit at offsets 130, 234 …
                    // 650, and the seventh (754 + 104 = 858 > 800) starts a new row.
                    if (ex + bn > x + breite) { ex = x + 130; y += 34; }
                    if (Knopf(new Rect(ex, y, bn - 4, 30), (rennenEtappen[i] ? "✓ " : "") + Etappen.Anzeige[i], rennenEtappen[i] ? Blau : Grau)) rennenEtappen[i] = !rennenEtappen[i];
                    ex += bn;
                }
                y += 34;
                GUI.Label(new Rect(x + 130, y, breite - 130, 22), "Ganz zerlegen + wieder zusammenbauen  ·  Motor zählt auch auf dem Ständer  ·  Gestrippt = alle Mechanik gleichzeitig ab", mittelGrau); y += 30;}
                GUI.Label(new Rect(x + 10, y + 4, 120f, 24), "Handicap:", mittel);
                float hx = x + 130;
                // The handicap buttons wrap the same way, using 140-pixel slots. A selected
                // handicap is marked with ✗ and drawn in red.
                for (int i = 0; i < RennenHandicaps.Length; i++) { if (hx + 140 > x + breite) { hx = x + 130; y += 34; } if (Knopf(new Rect(hx, y, 136, 30), (rennenHandicap[i] ? "✗ " : "") + Handicap.Name(RennenHandicaps[i]), rennenHandicap[i] ? Rot : Grau)) rennenHandicap[i] = !rennenHandicap[i]; hx += 140; }
                y += 34; GUI.Label(new Rect(x + 130, y, breite - 130, 22), "Gekaufte Kompetenzen sind bei allen die ganze Rennzeit aus – nach der Abgabe wieder da, im Spielstand bleibt alles", mittelGrau); y += 30;
            }
            // With no races at all, only the invitation text is drawn and the history section is
            // skipped.
            if (liste.Count == 0) { GUI.Label(new Rect(x + 10, y, breite, 28f), "Gerade kein Rennen – leg eines an, die anderen sehen es hier.", mittel); return; }
            // Races are split by status. A race whose status is none of the four known values
            // appears in neither list.
            var offene = liste.Where(r => r.Status == "offen" || r.Status == "laeuft").ToList();
            var vorbei = liste.Where(r => r.Status == "fertig" || r.Status == "abgebrochen").ToList();
            foreach (var r in offene)
            {
                if (y > inhaltUnten - 150) break; // Liste scrollt nicht – lieber kappen, als Knöpfe wegzurenderen
                bool meins = r.Ersteller == Tausch.Spielername;
                string hinweiszeile = RennenPruefText(r);
                // The hint text gets the height it needs at the card's wrap width, but never less
                // than 64.
                float hoehe = Mathf.Max(64f, mittelUmbruchHell.CalcHeight(new GUIContent(hinweiszeile), breite - 24));
                // Ticker lines use whatever space is left below the card's fixed part, clamped to
                // 0–3. For example, with inhaltUnten 700, y 300 and hoehe 64 the result is (700 −
                // 448) / 24 = 10.5, which floors to 10 and clamps to 3.
                int tickerZeilen = Mathf.Clamp(Mathf.FloorToInt((inhaltUnten - (y + 84 + hoehe)) / 24f), 0, 3);
                // Only running races fetch ticker lines. Other races get an empty list, so their
                // card height stays at 84 + hoehe.
                var tick = r.Status == "laeuft" ? Ticker(r.Id, tickerZeilen) : new List<string>();
                float karte = 84f + hoehe + tick.Count * 24;
                // Cards for races the player has joined are drawn with twice the background
                // opacity.
                GUI.DrawTexture(new Rect(x + 10, y, breite, karte), Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0, new Color(1, 1, 1, r.Dabei ? .10f : .05f), 0, 4);
                // "hard" is red, "mittel" is yellow, and every other stage string falls back to
                // green.
                Color marke = r.Stufe == "hard" ? Rot : r.Stufe == "mittel" ? Gelb : Gruen;
                GUI.DrawTexture(new Rect(x + 16, y + 4, 64, 22), Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0, marke, 0, 4);
                GUI.Label(new Rect(x + 16, y + 4, 64, 22), r.Stufe, markeStil);
                string zustand = r.Status == "offen" ? "wartet auf den Start" : r.Status == "laeuft" ? "läuft, noch " + BauRest(r.EndetAm) : r.Status == "abgebrochen" ? "abgebrochen" : r.Sieger != null ? "vorbei – gewonnen hat " + r.Sieger : "vorbei – niemand hat abgeliefert";
                GUI.Label(new Rect(x + 88, y + 2, breite - 360, 26),
                    $"{(r.Motor ? "Motor-Rennen" : "Bau-Rennen")} #{r.Id} von {r.Ersteller}  ·  {RennzeitText(r.Stunden, false)}  ·  Startgeld {TauschInfo.Geld(r.Startgeld)}  ·  {zustand}", mittelKnapp);
                // The target line appears only once the race has left the open state, the player
                // is taking part and a model name is known. Engine races add the hint only while
                // Sperre is set.
                string kopf = r.Status != "offen" && r.Dabei && r.ModellName != null
                    ? (r.Motor ? "Motor: " + r.ModellName + (r.Sperre && MotorRennen.Hinweis != null ? " – " + MotorRennen.Hinweis : "")
                    : "Gesucht: " + r.ModellName + (r.Kennzeichen.Count > 0 ? " – Fund: " + string.Join(", ", r.Kennzeichen) : " – noch kein Fund vom Schrottplatz"))
                    + "  ·  " : "";
                // Required stages are the conditions whose Art begins with "etappe_". The
                // seven-character prefix is cut off, so "etappe_abc" becomes "abc".
                var verlangt = r.Bedingungen.Where(b => b.Art != null && b.Art.StartsWith("etappe_")).Select(b => b.Art.Substring(7)).ToList();
                var mitspieler = string.Join(", ", r.Teilnehmer.Select(t => TeilnehmerText(r, t, verlangt)));
                GUI.Label(new Rect(x + 16, y + 30, breite - 12, 24), kopf + "Dabei: " + mitspieler, mittelKnapp);
                GUI.Label(new Rect(x + 16, y + 56, breite - 12, 24), RennenStufeText(r.Stufe, r.Motor), mittelGrau);
                GUI.Label(new Rect(x + 16, y + 80, breite - 24, hoehe), hinweiszeile, mittelUmbruchHell);
                for (int i = 0; i < tick.Count; i++) GUI.Label(new Rect(x + 16, y + 80 + hoehe + i * 24, breite - 24, 24), "▸ " + tick[i], i == 0 ? mittelKnapp : mittelGrau);
                // Each card has two button slots: aktion to the left and rechts at the right edge.
                Rect aktion = new Rect(x + breite - 260, y + 2, 120f, 28f), rechts = new Rect(x + breite - 136, y + 2, 132, 28f);
                if (r.Status == "offen")
                {
                    // On an open race, outsiders see Beitreten, the creator sees Starten and
                    // Abbrechen, and other participants see Austreten.
                    if (!r.Dabei) { if (Knopf(rechts, "Beitreten", Gruen)) Tausch.BauRennenAktion(r, "beitreten"); }
                    else if (meins)
                    {
                        if (Knopf(aktion, "Starten", Gruen)) Tausch.BauRennenAktion(r, "starten");
                        // Cancelling takes two clicks. The first stores the race id in
                        // rennenBestaetigen and shows a warning, and the second sends the same
                        // "austreten" action that a normal leave uses.
                        if (rennenBestaetigen == r.Id) { if (Knopf(rechts, "Ja, abbrechen", Rot)) { rennenBestaetigen = -1; Tausch.BauRennenAktion(r, "austreten"); } }
                        else if (Knopf(rechts, "Abbrechen", Grau)) { rennenBestaetigen = r.Id; Tausch.Meldung = "Rennen abbrechen? Alle bekommen ihr Startgeld zurück."; }
                    }
                    else if (Knopf(rechts, "Austreten", Grau)) Tausch.BauRennenAktion(r, "austreten");
                }
                else if (r.Status == "laeuft" && r.Sperre && r.Motor)
                {
                    // The check result is looked up by BauauftragId. A null id is looked up as an
                    // empty key, and a miss leaves p null, so delivery stays blocked.
                    var p = Tausch.BauPruefungen.TryGetValue(r.BauauftragId ?? "", out var pr) ? pr : null;
                    bool ok = p != null && p.Erfuellt;
                    // Both engine buttons are drawn every frame, but a click only acts while
                    // Tausch is not busy.
                    if (Knopf(aktion, "Prüfen", Blau) && !Tausch.Beschaeftigt) Tausch.MotorPruefen(r);
                    // Abliefern turns green only when the stored check reports everything
                    // fulfilled. Otherwise a click only shows a message.
                    if (Knopf(rechts, "Abliefern", ok ? Gruen : Grau) && !Tausch.Beschaeftigt)
                    { if (ok) Tausch.MotorAbliefern(r); else Tausch.Meldung = "Noch nicht alles erfüllt – siehe Aufgabenliste links (H) oder „Prüfen“."; }
                }
                else if (r.Status == "laeuft" && r.Sperre && Knopf(rechts, "Zum Auftrag", Blau)) bauSicht = 1;
                // The 8-pixel gap after each card is added on top of the card's own height.
                y += karte + 8;
            }
            // The history starts wherever the open cards stopped. It may be skipped if too little
            // space is left.
            GelaufeneRennen(vorbei, x, y, breite);
        }

        /// <summary>
        /// Expects a seven-character year-month value whose last two characters give a month from 1
        /// to 12. The year is appended only when it differs from the current one. Any other input
        /// is returned unchanged, and null becomes "".
        /// </summary>
        private static string MonatName(string monat)
        {
            if (monat == null || monat.Length != 7 || !int.TryParse(monat.Substring(5), out int m) || m < 1 || m > 12) return monat ?? "";
            return Monate[m - 1] + (monat.Substring(0, 4) == System.DateTime.Now.Year.ToString() ? "" : " " + monat.Substring(0, 4));
        }

        // Punktetabelle des Monats – zeilenweise (Rang · Name · Punkte · Siege · Rennen · Strafen),
        // dazu die vergangenen Monate mit ihren Pokalen.
        private static void SaisonTabelle(RennSaison saison, float x, float y, float breite)
        {
            // The rule line is fixed text and is not computed from the scoring code.
            GUI.Label(new Rect(x + 10, y, breite - 20f, 22), "Punkte nach Abgabe-Reihenfolge: 10 · 6 · 4 · danach 2 – mittel ×1.5, hard ×2, je Handicap +25 %  ·  Verstoss −5  ·  zählt ab 2 Teilnehmern  ·  jeden Monat neu, der Erste holt den Pokal", mittelGrau);
            y += 30;
            // spalten holds the x offsets of the six columns, matching kopf and the cells built
            // per row.
            float[] spalten = { 10, 70, 300, 400, 490, 580 };
            string[] kopf = { "Rang", "Name", "Punkte", "Siege", "Rennen", "Strafen" };
            for (int i = 0; i < kopf.Length; i++) GUI.Label(new Rect(x + spalten[i], y, 200, 24), kopf[i], mittel);
            y += 28f;
            if (saison.Tabelle.Count == 0) { GUI.Label(new Rect(x + 10, y, breite, 24), "Diesen Monat noch kein gewertetes Rennen.", mittelGrau); y += 30; }
            int nr = 0;
            foreach (var e in saison.Tabelle)
            {
                if (y > inhaltUnten - 90) break;
                bool ich = e.Name == Tausch.Spielername;
                // Every other row is shaded, and the player's own row is always shaded, with a
                // stronger tint.
                if (nr++ % 2 == 0 || ich)
                    GUI.DrawTexture(new Rect(x + 4, y, breite - 4, 26), Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0, new Color(1, 1, 1, ich ? .12f : .05f), 0, 4);
                // A penalty count of zero is shown as a dash so the column stays readable.
                string[] zelle = { $"{e.Rang}.", e.Name, $"{e.Punkte}", $"{e.Siege}", $"{e.Rennen}", e.Strafen > 0 ? $"{e.Strafen}" : "–" };
                for (int i = 0; i < zelle.Length; i++) GUI.Label(new Rect(x + spalten[i], y + 2, 220, 24), zelle[i], mittelKnapp);
                y += 28f;
            }
            if (saison.Pokale.Count > 0)
            {
                y += 10;
                // Trophies are listed in reverse order, so the last entry in Pokale appears first.
                GUI.Label(new Rect(x + 10, y, breite - 20f, 24), "Pokale:  " + string.Join("  ·  ", saison.Pokale.AsEnumerable().Reverse().Select(p => $"{MonatName(p.Monat)} {p.Name} ({p.Punkte} P)")), mittelKnapp);
            }
        }

        /// <summary>
        /// Pages the finished races to fit the space left below the open cards.
        /// </summary>
        private static void GelaufeneRennen(List<BauRennenInfo> vorbei, float x, float y, float breite)
        {
            if (vorbei.Count == 0 || y > inhaltUnten - 60) return;
            // pro is the number of 28-pixel rows that fit, at least 1. seiten is rounded up, so 10
            // races at 4 per page give 3 pages.
            int pro = Mathf.Max(1, Mathf.FloorToInt((inhaltUnten - y - 30) / 28f));
            int seiten = (vorbei.Count + pro - 1) / pro;
            // The stored page is clamped every frame, so a shrinking list or a smaller window
            // cannot leave it past the last page.
            rennenVorbeiSeite = Mathf.Clamp(rennenVorbeiSeite, 0, seiten - 1);
            GUI.Label(new Rect(x + 10, y + 2, 300, 24), $"Gelaufene Rennen ({vorbei.Count})", mittel);
            if (seiten > 1)
            {
                if (Knopf(new Rect(x + breite - 110, y, 30, 26), "‹", Grau) && rennenVorbeiSeite > 0) rennenVorbeiSeite--;
                GUI.Label(new Rect(x + breite - 78, y + 2, 46, 24), $"{rennenVorbeiSeite + 1}/{seiten}", mittelGrau);
                if (Knopf(new Rect(x + breite - 30, y, 30, 26), "›", Grau) && rennenVorbeiSeite < seiten - 1) rennenVorbeiSeite++;
            }
            y += 30;
            int ni = 0;
            foreach (var r in vorbei.Skip(rennenVorbeiSeite * pro).Take(pro))
            {
                if (ni++ % 2 == 0)
                    GUI.DrawTexture(new Rect(x + 10, y, breite, 26), Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0, new Color(1, 1, 1, .05f), 0, 4);
                Color farbe = r.Stufe == "hard" ? Rot : r.Stufe == "mittel" ? Gelb : Gruen;
                GUI.DrawTexture(new Rect(x + 16, y + 3, 56, 20), Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0, farbe, 0, 4);
                GUI.Label(new Rect(x + 16, y + 3, 56, 20), r.Stufe, markeStil);
                // Day and month are read from character positions 8–9 and 5–6 of a year-month-day
                // start string. Values shorter than 10 characters show no date.
                string datum = r.GestartetAm != null && r.GestartetAm.Length >= 10 ? r.GestartetAm.Substring(8, 2) + "." + r.GestartetAm.Substring(5, 2) + ".  ·  " : "";
                string sieger = r.Status == "abgebrochen" ? "abgebrochen" : r.Sieger != null ? "Sieger " + r.Sieger : "niemand hat abgeliefert";
                var self = r.Teilnehmer.FirstOrDefault(t => t.Name == Tausch.Spielername);
                // A payout is shown only when the player took part and the value is present and
                // positive.
                string lohn = self?.Lohn != null && self.Lohn > 0 ? "  ·  dein Lohn " + TauschInfo.Geld(self.Lohn.Value) : "";
                var w = r.Wertung?.FirstOrDefault(wert => wert.Name == Tausch.Spielername);
                // The scoring line adds the place only when one is set, always adds the points,
                // and adds the penalty only when it is above zero.
                if (w != null) lohn += $"  ·  {(w.Platz.HasValue ? $"{w.Platz}. Platz " : "")}+{w.Punkte} P" + (w.Strafe > 0 ? $" −{w.Strafe} Strafe" : "");
                string wie = r.Motor ? "Motor" : "Auto";
                if (r.ModellName != null) wie += ": " + r.ModellName;
                GUI.Label(new Rect(x + 80, y + 2, breite - 76, 24),
                    $"#{r.Id}  ·  {datum}{wie}  ·  {RennzeitText(r.Stunden, false)}  ·  {r.Teilnehmer.Count} dabei  ·  {sieger}" + lohn,
                    r.Status == "abgebrochen" ? mittelGrau : mittelKnapp);
                y += 28f;
            }
        }

        private static string MarkenText(BoerseAg a)
        {
            if (a.Marken == null || a.Marken.Count == 0) return "–";
            // Three special tokens get display names, and every other brand is shown as stored. A
            // null or empty list gives a dash.
            return string.Join(", ", a.Marken.Select(m => m == "*spielmarken" ? "Spielmarken" : m == "teile:motor" ? "Motorteile" : m == "teile:fahrwerk" ? "Fahrwerksteile" : m));
        }

        /// <summary>
        /// An empty configured brand never matches. Otherwise any brand equal to it, ignoring case,
        /// marks the entry.
        /// </summary>
        private static bool IstWunschAg(BoerseAg a)
            => Konfig.Wunschmarke.Length > 0 && a.Marken != null && a.Marken.Any(m => string.Equals(m, Konfig.Wunschmarke, StringComparison.OrdinalIgnoreCase));

        // Prozentzahlen mit Punkt (nicht Komma) – auch im deutschsprachigen Spielzweig
        private static string Prozent(double p) => p.ToString("0.##", CultureInfo.InvariantCulture) + " %";
        /// <summary>
        /// Parses a UTC "yyyy-MM-dd HH:mm:ss" string and shows it as local day, month and time.
        /// Input that does not parse is returned unchanged.
        /// </summary>
        private static string UhrLokal(string utc) =>
            DateTime.TryParseExact(utc, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t)
                ? t.ToLocalTime().ToString("dd.MM. HH:mm") : utc;
        /// <summary>
        /// Turns a year-month-day string into "day.month.". Strings shorter than 10 characters are
        /// returned as they are.
        /// </summary>
        private static string StichtagText(string iso) => iso.Length >= 10 ? iso.Substring(8, 2) + "." + iso.Substring(5, 2) + "." : iso;
        /// <summary>
        /// Uses the invariant group separator and then swaps the comma for an apostrophe, so
        /// 12345.6 becomes "12'345.60".
        /// </summary>
        private static string Kurs(double k) => k.ToString("#,0.00", CultureInfo.InvariantCulture).Replace(",", "'");
    }
}
