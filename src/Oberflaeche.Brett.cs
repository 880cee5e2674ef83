/*
 * Draws four tabs of the exchange window with Unity's immediate-mode GUI: the job board, race
 * challenges, auctions and the rental pool. Each method runs on every GUI pass. It reads lists
 * held by Tausch and turns clicks into Tausch calls or into changes of static fields shared across
 * this partial class, such as the selected job, the current page and the pending confirmations.
 * Risky actions take two clicks. The first click stores a key in a ...Bestaetigen field and puts a
 * warning into Tausch.Meldung, and a second "Ja" click carries the action out. AuftragsListe is
 * the shared layout for the board: a paged list on the left and a detail frame drawn by a
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CMS21_Multiplayer
{
    internal static partial class Oberflaeche
    {
        /// <summary>
        /// Each task key is looked up in AufgabenNamen, whose entries hold the key at index 0 and
        /// the display name at index 1. A key with no entry is shown as it is, and a null list
        /// gives an empty string. For example, keys "x","y" where only "x" maps to "X" give "X, y".
        /// </summary>
        private static string AufgabenText(List<string> aufgaben) => string.Join(", ",
            (aufgaben ?? new List<string>()).Select(k => AufgabenNamen.FirstOrDefault(n => n[0] == k)?[1] ?? k));

        /// <summary>
        /// Liste links, Inhalt des angeklickten Eintrags rechts.
        /// </summary>
        private static void AuftragsListe(float x, float y, List<AuftragInfo> liste, ref string auswahl,
            Func<AuftragInfo, string> rechts, Action<float, float, AuftragInfo> rahmen, string leer, string hinweis)
        {
            // With no entries, only the empty text is drawn across the full width. There is no
            // paging bar and no detail frame.
            if (liste.Count == 0)
            {
                GUI.Label(new Rect(x + 10, y, FensterBreite - 20, 52), leer, mittelUmbruchHell);
                return;
            }

            // The selection is copied into a local because a ref parameter cannot be captured by
            // the lambda below.
            string id = auswahl;
            AuftragInfo offenerAuftrag = liste.FirstOrDefault(a => a.Id == id);
            // The selected job is no longer in the list, for example because it was taken or
            // filtered out. Selection and any pending accept confirmation are dropped so neither
            // carries over to whatever appears next.
            if (offenerAuftrag == null && auswahl != null) { auswahl = null; auftragBestaetigen = null; }
            // spalten is shared layout state. With more than one column, the list and the detail
            // frame are drawn side by side.
            bool zweispaltig = spalten > 1;

            // Schmales Fenster: der gewählte Eintrag nimmt die ganze Breite ein, mit "Zurück" nach oben.
            if (!zweispaltig && offenerAuftrag != null)
            {
                // Going back clears the pending confirmation along with the selection.
                if (Knopf(new Rect(x + 10, y, 160, 34), "< Zurück", Grau)) { auswahl = null; auftragBestaetigen = null; }
                rahmen(x + 10, y + 40, offenerAuftrag);
                return;
            }

            // BlaetternBreit is the x offset of the paging bar, which leaves room for a button at
            // the left of the same row.
            const float Zeile = 34, BlaetternBreit = 280;
            // Rows per page fill the height from below the paging bar down to inhaltUnten, with at
            // least 3. Example: inhaltUnten 600 and y 100 give (600 - 140) / 34 = 13.5, which
            // becomes 13.
            int proSeite = Mathf.Max(3, (int)((inhaltUnten - (y + 40)) / Zeile));

            // The top before the paging bar is kept so that the right-hand frame lines up with it,
            // not with the first row.
            float obenOhneAuswahl = y;
            Blaettern(x + BlaetternBreit, y, liste.Count, proSeite);
            y += 40;
            y0Rahmen = y;
            // Ceiling division, so 14 entries at 13 per page make 2 pages. seite is shared, so it
            // is pulled back onto the last page when the list has shrunk.
            int seiten = Mathf.Max(1, (liste.Count + proSeite - 1) / proSeite);
            if (seite >= seiten) seite = seiten - 1;
            foreach (AuftragInfo a in liste.Skip(seite * proSeite).Take(proSeite))
            {
                bool gewaehlt = a.Id == auswahl;
                // The button carries no text because the labels are drawn over it. Clicking the
                // row that is already selected does nothing, and choosing another row cancels a
                // pending confirmation.
                if (Knopf(new Rect(x + 10, y, 540, Zeile - 3), "", gewaehlt ? Blau : Grau) && !gewaehlt)
                { auswahl = a.Id; auftragBestaetigen = null; }
                MarkeIn(new Rect(x + 12, y + 1, 56, Zeile - 5), "car", a.Auto?.TeilId);
                GUI.Label(new Rect(x + 76, y + 5, 300, 24), a.Autoname, mittelKnapp);
                // The caller's rechts function supplies the right-hand column, such as the pay on
                // the board.
                GUI.Label(new Rect(x + 380, y + 5, 165, 24), rechts(a), mittel);
                y += Zeile;
            }

            if (zweispaltig)
            {
                float rx = x + 560;
                // With a selection in two-column mode, the caller's frame replaces the hint box.
                if (offenerAuftrag != null) { rahmen(rx, obenOhneAuswahl, offenerAuftrag); return; }
                RahmenHintergrund(rx, obenOhneAuswahl);
                GUI.Label(new Rect(rx + 12, obenOhneAuswahl + 12, 516, 52), hinweis, mittel);
            }
        }

        /// <summary>
        /// Draws the frame background and a 100 px header: car image, name and the two
        /// caller-supplied lines. Below that come labelled rows for tasks, an optional note and an
        /// optional complaint, 50 px each, then the car's Angaben rows at 26 px each. Returns the y
        /// below the last row. Example: no note, no complaint and two Angaben rows give ry + 100 +
        /// 50 + 52 = ry + 202.
        /// </summary>
        private static float AuftragKopf(float rx, float ry, AuftragInfo a, string zeile2, string zeile3)
        {
            const float Kopf = 100;
            RahmenHintergrund(rx, ry);
            float lx = rx + 12, breit = 516;
            MarkeIn(new Rect(lx, ry + 10, 150, Kopf - 20), "car", a.Auto?.TeilId);
            GUI.Label(new Rect(lx + 164, ry + 10, breit - 164, 28), a.Autoname, gross);
            GUI.Label(new Rect(lx + 164, ry + 38, breit - 164, 24), zeile2, mittel);
            GUI.Label(new Rect(lx + 164, ry + 62, breit - 164, 24), zeile3, mittel);

            // Aufgaben und Notiz voll ausschreiben, nicht in den Rahmen quetschen.
            float zeilenY = ry + Kopf;
            GUI.Label(new Rect(lx, zeilenY, 140, 24), "Aufgaben", mittel);
            GUI.Label(new Rect(lx + 140, zeilenY, breit - 140, 46), AufgabenText(a.Aufgaben), mittelUmbruchHell);
            zeilenY += 50;
            if (!string.IsNullOrEmpty(a.Notiz))
            {
                GUI.Label(new Rect(lx, zeilenY, 140, 24), "Notiz", mittel);
                GUI.Label(new Rect(lx + 140, zeilenY, breit - 140, 46), a.Notiz, mittelUmbruchHell);
                zeilenY += 50;
            }
            if (!string.IsNullOrEmpty(a.Reklamation))
            {
                GUI.Label(new Rect(lx, zeilenY, 140, 24), "Reklamation", mittelRot);
                GUI.Label(new Rect(lx + 140, zeilenY, breit - 140, 46), a.Reklamation, mittelUmbruch);
                zeilenY += 50;
            }

            // A missing car gives no rows. Rows that are null or have fewer than two entries are
            // skipped, and extra entries beyond the second are ignored.
            foreach (List<string> zeile in a.Auto?.Angaben ?? new List<List<string>>())
                if (zeile != null && zeile.Count >= 2)
                {
                    GUI.Label(new Rect(lx, zeilenY, 140, 24), zeile[0], mittel);
                    GUI.Label(new Rect(lx + 140, zeilenY, breit - 140, 24), zeile[1], mittelKnapp);
                    zeilenY += 26;
                }
            return zeilenY;
        }

        /// <summary>
        /// A price of zero or below counts as unpaid, never as a zero amount.
        /// </summary>
        private static string PreisOderNichts(int preis) => preis <= 0 ? "ohne Bezahlung" : TauschInfo.Geld(preis);

        /// <summary>Ob ein Auftrag hier gerade gemacht werden kann, und wenn nicht, mit einer Zeile warum.</summary>
        private static void BrettPruefen()
        {
            // A fresh dictionary is filled and then assigned in one step. Each job maps to the
            // reason it cannot be done, and a null value from AutoLadbar means it can be loaded.
            var ergebnis = new Dictionary<string, string>();
            foreach (AuftragInfo a in Tausch.Auftraege.Brett)
                ergebnis[a.Id] = a.Auto == null ? "Keine Angaben zum Auto."
                                                : Spiel.AutoLadbar(a.Auto.TeilId, a.Auto.Config.GetValueOrDefault());
            brettHindernis = ergebnis;
        }

        /// <summary>
        /// A missing entry and a null entry both read as "doable". A job that arrived after the
        /// last BrettPruefen call is therefore listed as doable until the check runs again.
        /// </summary>
        private static string BrettGrund(AuftragInfo a) => brettHindernis.TryGetValue(a.Id, out string g) ? g : null;

        /// <summary>Das schwarze Brett, links nach Autotyp, rechts der Auftrag mit Auto, Aufgaben und Lohn.</summary>
        private static void Brett(float x, float y)
        {
            // Outside the workshop the board shows only this line and no list.
            if (!Spiel.InWerkstatt)
            { GUI.Label(new Rect(x + 10, y, 540, 28), "Das geht nur in der Werkstatt.", mittel); return; }

            List<AuftragInfo> alle = Tausch.Auftraege.Brett;
            List<AuftragInfo> machbar = alle.Where(a => BrettGrund(a) == null).ToList();

            // The toggle appears only when some jobs are filtered out. Flipping it resets the
            // shared page to 0 because the list length changes.
            int draussen = alle.Count - machbar.Count;
            if (draussen > 0 && Knopf(new Rect(x + 10, y, 260, 34),
                    brettAlle ? "Nur machbare zeigen" : $"{draussen} weitere kannst du nicht", Grau))
            { brettAlle = !brettAlle; seite = 0; }

            // "Show all" keeps the doable jobs first and appends the blocked ones, each group in
            // board order.
            List<AuftragInfo> gezeigt = brettAlle ? machbar.Concat(alle.Where(a => BrettGrund(a) != null)).ToList() : machbar;
            // This text is passed as AuftragsListe's empty text. It differs depending on whether
            // the board has no jobs at all or only none that can be done.
            string hinweis = alle.Count == 0
                ? "Gerade vergibt niemand einen Auftrag. Eigene Aufträge erteilst du unter \"Erteilen\"."
                : "Gerade gibt es keinen Auftrag, den du machen kannst.";
            // The paging bar starts at x + 280, right of the 260-wide toggle, so both share a row.
            // The empty text spans the full width from y, so when the toggle is shown and nothing
            // is listed, the list moves down 40 px to avoid covering it.
            AuftragsListe(x, y + (draussen > 0 && gezeigt.Count == 0 ? 40 : 0), gezeigt, ref brettAuswahl,
                a => BrettGrund(a) != null ? "geht nicht" : PreisOderNichts(a.Preis),
                BrettRahmen, hinweis,
                "Links einen Auftrag anklicken.\nHier stehen dann Auto, Aufgaben und Lohn.");
        }

        private static void BrettRahmen(float rx, float ry, AuftragInfo a)
        {
            // The action button sits 50 px above the content bottom, and the red reason or level
            // line goes 32 px above the button.
            float lx = rx + 12, unten = inhaltUnten - 50;
            AuftragKopf(rx, ry, a, $"von {a.Auftraggeber}", $"Lohn: {PreisOderNichts(a.Preis)}");

            string grund = BrettGrund(a);
            // A negative own level skips the level comparison below.
            int eigeneStufe = Spiel.Stufe();
            // A blocking reason takes precedence. The level note appears only when nothing blocks,
            // and it does not stop accepting.
            if (grund != null)
                GUI.Label(new Rect(lx, unten - 32, 516, 26), grund, mittelRot);
            else if (a.Auto?.Stufe is int stufeVerlangt && eigeneStufe >= 0 && stufeVerlangt > eigeneStufe)
                GUI.Label(new Rect(lx, unten - 32, 516, 26), $"{a.Auftraggeber} ist Stufe {Spiel.Anzeige(stufeVerlangt)}, du bist {Spiel.Anzeige(eigeneStufe)}.", mittel);

            var knopf = new Rect(lx, unten, 516, 40);
            // For a blocked job the red button only repeats the reason in Tausch.Meldung and ends
            // the frame there.
            if (grund != null)
            { if (Knopf(knopf, "GEHT NICHT", Rot)) Tausch.Meldung = grund; return; }

            // Nur einer gleichzeitig, vorher sagen statt auf den Knopf legen.
            if (Tausch.Auftraege.Angenommen.Any(x => x.Status == "in_arbeit" || x.Status == "zur_abnahme"))
            { if (Knopf(knopf, "Du hast schon einen Auftrag", Grau)) Tausch.Meldung = "Erst den laufenden Auftrag abschliessen - er steht unter \"In Arbeit\"."; return; }

            // Second step of the accept flow. While Tausch reports being busy, "Ja" does nothing
            // and the confirmation stays open.
            if (auftragBestaetigen == a.Id)
            {
                if (Knopf(new Rect(knopf.x, knopf.y, knopf.width - 130, knopf.height), "Ja, annehmen", Gruen) && !Tausch.Beschaeftigt)
                { Tausch.AuftragAnnehmen(a.Id); auftragBestaetigen = null; }
                if (Knopf(new Rect(knopf.xMax - 120, knopf.y, 120, knopf.height), "Nein", Rot)) auftragBestaetigen = null;
            }
            else if (Knopf(knopf, a.Preis > 0 ? $"Annehmen - {TauschInfo.Geld(a.Preis)} Lohn" : "Annehmen", Gruen))
            {
                // First step: only marks this job as awaiting confirmation and shows the warning
                // about ownership and payment.
                auftragBestaetigen = a.Id;
                Tausch.Meldung = a.Autoname + " von " + a.Auftraggeber + " reparieren? Das Auto kommt in dein Parkhaus, gehört aber weiter " + a.Auftraggeber + ". Den Lohn gibt es, wenn er abnimmt.";
            }
        }

        // ---------- Herausforderungen ----------

        public static void ProfilGewechselt()
        { herausforderungAn = 0; herausforderungEinsatz = 0; herausforderungBestaetigen = -2; }

        /// <summary>Ob bei dieser Herausforderung gerade der eigene Zug ist.</summary>
        private static bool HerausforderungZuTun(HerausforderungInfo h) =>
            (h.Status == "offen" && h.Rolle != "a") || (h.Status == "neu" && h.Rolle == "a" && h.EinsatzAOk && !h.Gestartet) ||
            (h.Status == "angenommen" && h.Rolle == "b" && h.AngenommenVon == Tausch.Spielername && !h.Gestartet);

        /// <summary>
        /// Builds the status text from the viewer's side. Per these texts, Rolle "a" is the one who
        /// drives first. A missing first time is shown as the zero time through GetValueOrDefault,
        /// a decided challenge with no winner reads as a draw, and a missing second time means the
        /// run was not finished. Statuses not listed are shown as raw text.
        /// </summary>
        private static string HerausforderungStand(HerausforderungInfo h)
        {
            string ich = Tausch.Spielername;
            switch (h.Status)
            {
                case "neu":      return h.Rolle == "a" ? (h.EinsatzAOk ? (h.Gestartet ? "du fährst gerade" : "du fährst zuerst") : "Einsatz nicht bezahlt") : h.Von + " fährt zuerst";
                case "offen":    return "vorgelegt " + Rennstrecke.Zeit(h.ZeitA.GetValueOrDefault()) + (h.Rolle == "a" ? " - wartet" : " (" + h.AutoA + ")");
                case "angenommen": return h.AngenommenVon != ich ? h.AngenommenVon + " faehrt"
                    : !h.EinsatzBOk ? "Einsatz nicht bezahlt" : "du bist dran (" + Rennstrecke.Zeit(h.ZeitA.GetValueOrDefault()) + " schlagen)";
                case "entschieden": return (h.Gewinner == null ? "unentschieden" : h.Gewinner == ich ? "gewonnen" : h.Gewinner + " gewinnt")
                    + (h.ZeitB.HasValue ? " (" + Rennstrecke.Zeit(h.ZeitA.GetValueOrDefault()) + " : " + Rennstrecke.Zeit(h.ZeitB.Value) + ")" : " (nicht zu Ende gefahren)");
                case "abgelehnt": return "abgelehnt"; case "zurueckgezogen": return "zurueckgezogen";
                case "abgelaufen": return "abgelaufen"; case "abgebrochen": return "abgebrochen";
                default: return h.Status;
            }
        }

        /// <summary>Herausforderung an wen, mit welchem Einsatz, und wie die bisherigen stehen.</summary>
        private static void HerausforderungenListe(float x, float y)
        {
            float breit = FensterBreite - 20;
            string ich = Tausch.Spielername;

            // An wen: alle oder ein bestimmter Mitspieler.
            var ziele = new List<string> { "" }; ziele.AddRange(Funktionen.MitspielerMit("rennen"));
            // Index 0 is the empty string, meaning everyone, followed by the players returned by
            // MitspielerMit("rennen"). The index is reset when the list has shrunk below it.
            if (herausforderungAn >= ziele.Count) herausforderungAn = 0;
            string an = ziele[herausforderungAn];
            // Each click moves to the next target and wraps to "everyone" after the last one. Any
            // change cancels a pending create confirmation.
            if (Knopf(new Rect(x + 10, y, 200, 32), an == "" ? "An: alle" : "An: " + an + (Tausch.IstOnline(an) ? " (online)" : ""), Blau))
            { herausforderungAn = (herausforderungAn + 1) % ziele.Count; herausforderungBestaetigen = -2; }

            // A negative configured limit becomes 0. Clamping the stake on every pass makes a
            // lowered limit take effect at once.
            int einsatzObergrenze = Math.Max(0, Tausch.Einstellungen.RennenEinsatzMax);
            herausforderungEinsatz = Mathf.Clamp(herausforderungEinsatz, 0, einsatzObergrenze);
            GUI.Label(new Rect(x + 222, y + 6, 70, 24), "Einsatz:", mittel);
            // The stake moves in steps of 1000 within 0 and the limit. Example: with a limit of
            // 2500, +1k from 2000 gives 2500.
            if (Knopf(new Rect(x + 292, y, 50, 32), "-1k", Grau)) { herausforderungEinsatz = Math.Max(0, herausforderungEinsatz - 1000); herausforderungBestaetigen = -2; }
            GUI.Label(new Rect(x + 346, y + 6, 110, 24), herausforderungEinsatz == 0 ? "ohne" : TauschInfo.Geld(herausforderungEinsatz), mittel);
            if (Knopf(new Rect(x + 456, y, 50, 32), "+1k", Grau)) { herausforderungEinsatz = Math.Min(einsatzObergrenze, herausforderungEinsatz + 1000); herausforderungBestaetigen = -2; }

            string runde = Rennstrecke.RennRunden + " Runde" + (Rennstrecke.RennRunden > 1 ? "n" : "");
            // The create button starts at x + 516 and stretches to the right edge, at least 180 px
            // wide. If that would overflow, it moves to the next row at full width.
            float kx = x + 516, kw = Mathf.Max(180f, x + breit + 10f - kx);
            if (kx + 180 > x + breit + 10f) { kx = x + 10; y += 38; kw = breit; }
            // herausforderungBestaetigen is shared. -1 means a new challenge awaits confirmation,
            // -2 means nothing is pending, and any other value is the Id of a row whose action
            // awaits confirmation.
            if (herausforderungBestaetigen != -1)
            {
                if (Knopf(new Rect(kx, y, kw, 32), "Herausfordern: " + runde, Gruen))
                { herausforderungBestaetigen = -1; Tausch.Meldung = (an == "" ? "Alle" : an) + " herausfordern: " + runde + " auf " + StreckeAnzeige(Rennstrecke.Strecke) + (herausforderungEinsatz > 0 ? ", Einsatz " + TauschInfo.Geld(herausforderungEinsatz) : "") + "? Du fährst zuerst."; }
            }
            else
            {
                float einzeln = (kw - 4) / 2f;
                if (Knopf(new Rect(kx, y, einzeln, 32), "Ja", Gruen))
                { herausforderungBestaetigen = -2; Tausch.HerausforderungAnlegen(an, Rennstrecke.Strecke, StreckeAnzeige(Rennstrecke.Strecke), Rennstrecke.RennRunden, herausforderungEinsatz); }
                // Declining also clears the warning text set by the first click.
                if (Knopf(new Rect(kx + einzeln + 4, y, einzeln, 32), "Nein", Grau)) { herausforderungBestaetigen = -2; Tausch.Meldung = ""; }
            }

            y += 38;
            GUI.Label(new Rect(x + 10, y, breit, 24), "Strecke und Runden wie oben gewählt. Wer herausgefordert wird, fährt einmal gegen dein Rennen. Grenze: " + TauschInfo.Geld(einsatzObergrenze) + ".", mittelKnapp);
            y += 30;
            List<HerausforderungInfo> liste = Tausch.Herausforderungen;
            if (liste.Count == 0) { GUI.Label(new Rect(x + 10, y, breit, 28), "Keine Herausforderungen.", mittel); return; }

            const float Zeile = 34, Hoehe = 31, ButtonBreit = 120;
            // The same page math as the job list, with the paging bar at the left here.
            int proSeite = Mathf.Max(3, (int)((inhaltUnten - (y + 40)) / Zeile));
            Blaettern(x + 10, y, liste.Count, proSeite);
            y += 40;
            int seiten = Mathf.Max(1, (liste.Count + proSeite - 1) / proSeite);
            if (seite >= seiten) seite = seiten - 1;
            foreach (HerausforderungInfo h in liste.Skip(seite * proSeite).Take(proSeite))
            {
                // Each pair holds the action key passed to Tausch.HerausforderungAction and the
                // button label. Which buttons appear depends on the status, the viewer's role and
                // whether the challenge is addressed to the viewer.
                var knoepfe = new List<KeyValuePair<string, string>>();
                if (h.Status == "offen" && h.Rolle != "a") knoepfe.Add(new KeyValuePair<string, string>("annehmen", "Annehmen"));
                if (h.An == ich && (h.Status == "neu" || h.Status == "offen")) knoepfe.Add(new KeyValuePair<string, string>("ablehnen", "Ablehnen"));
                if (h.Rolle == "a" && (h.Status == "neu" || h.Status == "offen") && !h.Gestartet) knoepfe.Add(new KeyValuePair<string, string>("zurueckziehen", "Zurückziehen"));
                // A rematch is offered only to the losing challenger or the losing accepter, and
                // only while no rematch exists yet.
                if (h.Status == "entschieden" && h.Gewinner != null && h.Gewinner != ich && !h.RevancheId.HasValue && (h.Rolle == "a" || h.AngenommenVon == ich)) knoepfe.Add(new KeyValuePair<string, string>("revanche", "Revanche"));

                // Rows where it is the viewer's turn get a brighter background.
                GUI.DrawTexture(new Rect(x + 10, y, breit, Hoehe), Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0f,
                    new Color(1, 1, 1, HerausforderungZuTun(h) ? 0.12f : 0.04f), 0f, 4f);
                string wer = h.Rolle == "a" ? "Du -> " + (h.An ?? "alle") : h.Von + " -> " + (h.An == null ? "alle" : "dich");
                string zeile = wer + ": " + Tausch.HerausforderungWas(h) + " - " + HerausforderungStand(h);
                // The text narrows by the space the row's buttons take, 124 px per button.
                GUI.Label(new Rect(x + 16, y + 5, breit - 12 - knoepfe.Count * (ButtonBreit + 4), 24), zeile, mittelKnapp);
                // Buttons are right-aligned. With two buttons the first starts 248 px left of the
                // right edge.
                float bx = x + 10 + breit - knoepfe.Count * (ButtonBreit + 4);
                foreach (KeyValuePair<string, string> k in knoepfe)
                {
                    // Only accept and rematch on a challenge with a stake need a second click.
                    // Every other action goes to Tausch on the first click.
                    bool mitEinsatz = h.Einsatz > 0 && (k.Key == "annehmen" || k.Key == "revanche");
                    // A confirmation belongs to one challenge and one action. Clicking another row
                    // or button starts its own first step instead.
                    bool bestaetigen = herausforderungBestaetigen == h.Id && herausforderungAktion == k.Key;
                    Color farbe = k.Key == "annehmen" ? Gruen : k.Key == "revanche" ? Gelb : Grau;
                    if (Knopf(new Rect(bx, y + 1, ButtonBreit, Hoehe - 2), bestaetigen ? "Ja, " + k.Value.ToLowerInvariant() : k.Value, farbe))
                    {
                        if (mitEinsatz && !bestaetigen)
                        { herausforderungBestaetigen = h.Id; herausforderungAktion = k.Key; Tausch.Meldung = k.Value + ": " + Tausch.HerausforderungWas(h) + " - der Einsatz geht gleich vom Spielkonto ab. Nochmal klicken zum Bestätigen."; }
                        else { herausforderungBestaetigen = -2; Tausch.HerausforderungAktion(h, k.Key); }
                    }
                    bx += ButtonBreit + 4;
                }
                y += Zeile;
            }
        }

        /// <summary>"2026-07-14T18:30:00Z" als Uhrzeit auf dem eigenen Rechner ("18:30"); ohne Angabe "?".</summary>
        private static string Ortszeit(string utc)
        {
            // Tausch.ZeitUtc returns DateTime.MinValue for a time it cannot read, and that value
            // is shown as "?".
            DateTime zeit = Tausch.ZeitUtc(utc);
            return zeit == DateTime.MinValue ? "?" : zeit.ToLocalTime().ToString("HH:mm");
        }

        private static void AuktionReiter(float x, float y)
        {
            List<AuktionInfo> auktionen = Tausch.Auktionen.Auktionen;
            float breit = FensterBreite - 20;
            GUI.Label(new Rect(x + 10, y, breit, 24), "Versteigern: F6 \"Anbieten\", Auto in der Werkstatt, \"Versteigern\". Höchstens 2 gleichzeitig.", mittelKnapp);
            y += 34;
            if (auktionen.Count == 0) { GUI.Label(new Rect(x + 10, y, breit, 28), "Noch keine Auktionen.", mittel); return; }

            const float Zeile = 34, Hoehe = 31;
            // At most as many auctions as fit down to inhaltUnten are drawn. This tab has no
            // paging bar.
            int proSeite = Mathf.Max(3, (int)((inhaltUnten - y) / Zeile));
            foreach (AuktionInfo auktion in auktionen.Take(proSeite))
            {
                // Running and just-created auctions get a brighter row.
                bool aktiv = auktion.Status == "laufend" || auktion.Status == "entwurf";
                GUI.DrawTexture(new Rect(x + 10, y, breit, Hoehe), Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0f,
                    new Color(1, 1, 1, aktiv ? 0.1f : 0.04f), 0f, 4f);
                MarkeIn(new Rect(x + 12, y + 1, 56, Hoehe - 2), "car", auktion.TeilId);
                // Without a name, the part id is shown.
                GUI.Label(new Rect(x + 76, y + 5, 260, 24), auktion.Name ?? auktion.TeilId, mittelKnapp);
                // The text is chosen by status. Any status not named here falls through to
                // "abgebrochen".
                string stand = auktion.Status == "entwurf" ? "wird eingestellt ..."
                    : auktion.Status == "laufend" ? (auktion.GeboteLaufen ? "Gebote laufen - Start " + Geld(auktion.Startgebot)
                    : "Start " + Geld(auktion.Startgebot) + ", Gebote ab " + Ortszeit(auktion.GeboteAb))
                    : auktion.Status == "verkauft" ? "Zuschlag " + Ortszeit(auktion.ZuschlagAm) + ": " + Geld(auktion.Endpreis)
                    : auktion.Status == "zurueckgezogen" ? "zurückgezogen" : "abgebrochen";
                // The status text gives up 210 px when the withdraw button is shown.
                GUI.Label(new Rect(x + 340, y + 5, breit - 340 - (auktion.DarfZurueckziehen ? 210 : 0), 24), stand, mittelKnapp);
                if (auktion.DarfZurueckziehen)
                {
                    var knopf = new Rect(x + breit - 200, y + 2, 200, Hoehe - 4);
                    // The pending withdrawal is keyed by auction Id. "Ja" does nothing while
                    // Tausch is busy.
                    if (auktionBestaetigen == auktion.Id)
                    {
                        if (Knopf(new Rect(knopf.x, knopf.y, 120, knopf.height), "Ja, zurück", Gruen) && !Tausch.Beschaeftigt) { auktionBestaetigen = null; Tausch.AuktionZurueckziehen(auktion); }
                        if (Knopf(new Rect(knopf.x + 124, knopf.y, 76, knopf.height), "Nein", Rot)) auktionBestaetigen = null;
                    }
                    else if (Knopf(knopf, "Zurückziehen", Grau))
                    { auktionBestaetigen = auktion.Id; Tausch.Meldung = auktion.Name + " aus der Auktion nehmen? Es kommt in dein Parkhaus zurück."; }
                }
                y += Zeile;
            }
        }

        /// <summary>
        /// A missing amount shows as "?" instead of a sum.
        /// </summary>
        private static string Geld(int? betrag) => betrag == null ? "?" : TauschInfo.Geld(betrag.Value);

        // ---------- Mietpool ----------

        /// <summary>Angebotene Autos: nehmen, zurückgeben, oder nach dem Tag um zurückziehen und zurückholen.</summary>
        private static void PoolListe(float x, float y)
        {
            List<PoolAutoInfo> autos = Tausch.Pool.Autos;
            float breit = FensterBreite - 20;
            GUI.Label(new Rect(x + 10, y, breit, 24), "Ein eigenes Auto stellst du in F6 \"Anbieten\" mit \"In den Pool\" ein. Es kommt immer so heraus, wie es eingestellt wurde.", mittelKnapp);
            y += 26;
            GUI.Label(new Rect(x + 10, y, breit, 24), "Nur zum Fahren: Arbeit daran verfällt. Ausgebaute Teile werden zurückgenommen, ein Verkauf wird abgezogen.", mittelRot);
            y += 30;
            if (autos.Count == 0) { GUI.Label(new Rect(x + 10, y, breit, 28), "Der Pool ist leer.", mittel); return; }

            const float Zeile = 34, Hoehe = 31;
            int proSeite = Mathf.Max(3, (int)((inhaltUnten - y) / Zeile));
            foreach (PoolAutoInfo p in autos.Take(proSeite))
            {
                // meins is true when the viewer owns the car, and meine is true when the viewer is
                // currently driving it.
                bool meins = p.Besitzer == Tausch.Spielername, meine = p.Fahrer == Tausch.Spielername;
                GUI.DrawTexture(new Rect(x + 10, y, breit, Hoehe), Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0f,
                    new Color(1, 1, 1, meine ? 0.1f : 0.04f), 0f, 4f);
                MarkeIn(new Rect(x + 12, y + 1, 56, Hoehe - 2), "car", p.Auto?.TeilId);
                GUI.Label(new Rect(x + 76, y + 5, 300, 24), p.Autoname, mittelKnapp);
                // Pending entries show a placeholder. A free car shows its owner. A car in use
                // shows whether the viewer's copy has arrived, or who is driving it and whether
                // the day is over.
                string rechts = p.Status == "entwurf" ? "wird eingestellt ..." : p.Status == "frei" ? meins ? "dein Auto - frei" : "von " + p.Besitzer + " - frei"
                    : meine ? (p.KopieAngekommen ? "du fährst damit - Schrauben verfällt" : "kommt zu dir ...") : "faehrt: " + p.Fahrer + (p.Faellig ? " (Tag um)" : "");
                GUI.Label(new Rect(x + 380, y + 5, 300, 24), rechts, mittelKnapp);
                // Only the first permitted action is offered, checked in this fixed order, so each
                // row has at most one button.
                string aktion = p.DarfJetzt("nehmen") ? "nehmen" : p.DarfJetzt("zurueckgeben") ? "zurueckgeben" : p.DarfJetzt("zurueckziehen") ? "zurueckziehen" : p.DarfJetzt("zurueckholen") ? "zurueckholen" : null;
                if (aktion != null)
                {
                    var knopf = new Rect(x + breit - 200, y + 2, 200, Hoehe - 4);
                    // The confirmation key is "action:id". Confirming one action cannot trigger a
                    // different action later allowed for the same car.
                    string schluessel = aktion + ":" + p.Id, bezeichnung = aktion == "nehmen" ? "Nehmen" : aktion == "zurueckgeben" ? "Zurückgeben" : aktion == "zurueckziehen" ? "Zurückziehen" : "Zurückholen";
                    if (poolBestaetigen == schluessel)
                    {
                        // While Tausch is busy, "Ja" does nothing and the confirmation stays open.
                        if (Knopf(new Rect(knopf.x, knopf.y, 120, knopf.height), "Ja, " + bezeichnung.ToLower(), Gruen) && !Tausch.Beschaeftigt)
                        {
                            poolBestaetigen = null;
                            // Taking and returning have their own Tausch calls, while withdrawing
                            // and recalling go through PoolAction with the action name.
                            if (aktion == "nehmen") Tausch.PoolNehmen(p);
                            else if (aktion == "zurueckgeben") Tausch.PoolZurueckgeben(p);
                            else Tausch.PoolAktion(p, aktion);
                        }
                        if (Knopf(new Rect(knopf.x + 124, knopf.y, 76, knopf.height), "Nein", Rot)) poolBestaetigen = null;
                    }
                    else if (Knopf(knopf, bezeichnung, aktion == "nehmen" ? Gruen : Grau))
                    {
                        // First click only: stores the key and shows a warning that fits the
                        // action, such as work on a borrowed car being lost on return.
                        poolBestaetigen = schluessel;
                        Tausch.Meldung = aktion == "nehmen" ? p.Autoname + " nehmen? Nur zum Fahren: Was du daran reparierst oder einbaust, ist bei der Rückgabe WEG. Nach der Strecke geht es von selbst zurück."
                            : aktion == "zurueckgeben" ? p.Autoname + " zurück in den Pool? Es verschwindet aus deinem Parkhaus."
                            : aktion == "zurueckziehen" ? p.Autoname + " aus dem Pool holen? Es kommt zu dir zurück."
                            : p.Autoname + " zurückholen? Bei " + p.Fahrer + " verschwindet es, der Platz ist wieder frei.";
                    }
                }
                y += Zeile;
            }
        }
    }
}
