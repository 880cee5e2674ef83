/*
 * Draws the storage, scrapping and repair parts of the multiplayer window with Unity's
 * immediate-mode GUI, redrawn every frame. Lager and Verwerten follow the same frame flow: a
 * search field, category buttons, a two-click confirm button and a paged list. All of them share
 * the page index seite, which is reset whenever a filter changes. Verwerten rebuilds its filtered
 * lists through VerwertAnsicht only when a key of refresh time, limit, search and category
 * changes. ReparAnsicht fills the matching repair lists. The actions go to Spiel.InsLager or
 * Verwertung.Verwerten, and their outcome text lands in Tausch.Meldung.
 */
using MelonLoader;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace CMS21_Multiplayer
{
    internal static partial class Oberflaeche
    {
        /// <summary>
        /// Draws the tab for storing inventory parts, or, when the toggle is on the second side,
        /// the workshop prices via LagerPreise.
        /// </summary>
        private static void Lager(float x, float y)
        {
            if (!Spiel.InWerkstatt)
            {
                GUI.Label(new Rect(x + 10, y, 540, 28), "Das geht nur in der Werkstatt.", mittel);
                return;
            }
            // A null target means no storage has been found yet, so nothing can be moved.
            var ziel = Spiel.LagerZiel();
            if (ziel == null)
            {
                GUI.Label(new Rect(x + 10, y, FensterBreite - 20, 52), "Kein Lager gefunden. Einmal das Lager im Spiel öffnen, dann nochmal hierher.", mittel);
                return;
            }

            // Einlagern oder die Preise der Werkstatt.
            int s = Umschalter(x + FensterBreite - 10 - 240 - 2, y, 120, lagerPreise ? 1 : 0, Blau, "Einlagern", "Preise");
            // s stays negative when neither side was clicked. Switching resets the page and any
            // pending confirmation, and ends the search.
            if (s >= 0 && ((s == 1) != lagerPreise)) { lagerPreise = s == 1; seite = 0; lagerBestaetigen = false; SucheBeenden(); }
            if (lagerPreise) { LagerPreise(x, y); return; }

            // Einlagern: erst die Übersicht, dann die Bestätigung.
            float w = FensterBreite - 20;
            // Only loose parts count here: cars and parts already in storage are skipped.
            var alle = teile.Where(t => !t.IstAuto && !t.ImLager).ToList();
            bool tipp; float suchw = SuchBreite;
            string sv = SuchFeld(new Rect(x + 10, y + 2, suchw, 32), LagerSuchfeld, lagerSuche, out tipp);
            // Any change to the search drops a pending confirmation, so a confirmed count always
            // matches the list in view.
            if (sv != lagerSuche) { lagerSuche = sv; seite = 0; lagerBestaetigen = false; }
            // Placeholder text laid over the empty field while it is not being typed in.
            if (!tipp && lagerSuche.Length == 0) GUI.Label(new Rect(x + 18, y + 6, suchw - 10, 24), "Suchen ...", mittel);
            if (lagerSuche.Length > 0 && Knopf(new Rect(x + 14 + suchw, y + 2, 40, 32), "X", Grau)) { lagerSuche = ""; seite = 0; lagerBestaetigen = false; }
            y += 40;

            if (lagerSuche.Trim().Length > 0)
            {
                var such = lagerSuche.Trim();
                // Names are matched in the current culture and ids ordinally, both ignoring case,
                // so "brems" finds "Bremse".
                alle = alle.Where(t => (t.Name ?? "").IndexOf(such, StringComparison.CurrentCultureIgnoreCase) >= 0 || (t.Id ?? "").IndexOf(such, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            }

            // Sums Stueck rather than counting entries, so one stack of 5 adds 5 to its category.
            var zahl = alle.GroupBy(t => Spiel.Kategorie(t.Art, t.Id)).ToDictionary(g => g.Key, g => g.Sum(t => t.Stueck));
            // Keeps the order of KategorieNamen, showing "Alle" plus only categories that still
            // have parts.
            var kats = Spiel.KategorieNamen.Where(k => k == "Alle" || zahl.ContainsKey(k)).ToList();
            if (!kats.Contains(lagerKategorie)) lagerKategorie = "Alle";
            float cx = x + 10;
            foreach (var k in kats)
            {
                var beschriftung = k == "Alle" ? $"Alle ({alle.Sum(t => t.Stueck)})" : $"{k} ({zahl[k]})";
                float kb = Mathf.Max(90, mittel.CalcSize(new GUIContent(beschriftung)).x + 20f);
                // Width is the text plus 20, at least 90 (text 50 gives 90, text 100 gives 120). A
                // button that would pass the right edge starts a new row 38 lower.
                if (cx + kb > x + 10 + w) { cx = x + 10; y += 38; }
                if (Knopf(new Rect(cx, y, kb, 32), beschriftung, lagerKategorie == k ? Blau : Grau) && lagerKategorie != k) { lagerKategorie = k; seite = 0; lagerBestaetigen = false; }
                cx += kb + 4;
            }
            y += 40;

            // This list, not the paged view, is what "Ja, einlagern" hands to InsLager, so
            // category and search both limit what gets moved.
            var sichtbar = lagerKategorie == "Alle" ? alle : alle.Where(t => Spiel.Kategorie(t.Art, t.Id) == lagerKategorie).ToList();
            // Merges entries of the same Art and Id and sums their pieces. Group entries sort
            // first (key 0), then all by name.
            var gruppen = sichtbar.GroupBy(t => t.Art + "|" + t.Id).Select(g => new { T = g.First(), Stueck = g.Sum(t => t.Stueck) })
                .OrderBy(z => !z.T.IstGruppe ? 1 : 0).ThenBy(z => z.T.Name, StringComparer.CurrentCulture).ToList();
            int teileGes = gruppen.Sum(z => z.Stueck);
            // Cycling the target cancels the pending question, because its text names the old
            // target.
            if (Knopf(new Rect(x + 10, y, 300, 34), "Ziel: " + ziel, Blau)) { Spiel.LagerZielWeiter(); lagerBestaetigen = false; }
            if (teileGes > 0 && !Tausch.Beschaeftigt)
            {
                if (!lagerBestaetigen)
                {
                    // The first click only arms the confirmation and puts the question into
                    // Tausch.Meldung. The second click does the work.
                    if (Knopf(new Rect(x + 316, y, w - 306, 34), $"{teileGes} Stück einlagern", Gruen))
                    { lagerBestaetigen = true; Tausch.Meldung = $"{teileGes} Stück ({gruppen.Count} Sorten) nach {ziel} legen?"; }
                }
                else
                {
                    float half = (w - 306 - 4) / 2;
                    if (Knopf(new Rect(x + 316, y, half, 34), "Ja, einlagern", Gruen))
                    {
                        // A non-null error replaces the success message. The confirmation,
                        // teileStand and page are reset either way.
                        int gelegt = Spiel.InsLager(sichtbar, out var fehler);
                        Tausch.Meldung = fehler ?? $"{gelegt} Stück nach {ziel} gelegt.";
                        lagerBestaetigen = false; teileStand = 0; seite = 0;
                    }
                    if (Knopf(new Rect(x + 320 + half, y, half, 34), "Nein", Grau)) { lagerBestaetigen = false; Tausch.Meldung = ""; }
                }
            }
            y += 42;

            if (gruppen.Count == 0) { GUI.Label(new Rect(x + 10, y, w, 28f), "Nichts im Inventar, das hierzu passt.", mittel); return; }
            // Fits 34-pixel rows between y + 40 and inhaltUnten, at least 3: with inhaltUnten 600
            // and y 200, (600 - 240) / 34 gives 10.
            int zeilen = Mathf.Max(3, (int)((inhaltUnten - (y + 40)) / 34));
            Blaettern(x + 10, y, gruppen.Count, zeilen);
            GUI.Label(new Rect(x + 200, y + 6, w - 190, 24), $"{gruppen.Count} Sorten, {teileGes} Stück", mittel);
            y += 40;
            // Ceiling division: 23 groups at 10 rows make 3 pages. The clamp below keeps seite
            // valid after the list shrinks.
            int seiten = Mathf.Max(1, (gruppen.Count + zeilen - 1) / zeilen);
            if (seite >= seiten) seite = seiten - 1;
            foreach (var g in gruppen.Skip(seite * zeilen).Take(zeilen))
            {
                MarkeIn(new Rect(x + 12, y + 1, 56, 29), g.T.Art, g.T.Id);
                GUI.Label(new Rect(x + 76, y + 5, w - 76, 24), $"{g.Stueck}x {g.T.Name}", mittel);
                y += 34;
            }
        }

        /// <summary>
        /// Fills the cached scrap lists from verwertTeile. A part passes when its condition,
        /// rounded to whole percent, is at most the limit: 0.296 becomes 30 and passes a limit of
        /// 30.
        /// </summary>
        private static void VerwertAnsicht()
        {
            IEnumerable<VerwertTeil> fil = verwertTeile.Where(t => Mathf.RoundToInt(t.Zustand * 100) <= verwertGrenze);
            string suc = verwertSuche.Trim();
            if (suc.Length > 0) fil = fil.Where(t => (t.Name ?? "").IndexOf(suc, StringComparison.CurrentCultureIgnoreCase) >= 0 || (t.Id ?? "").IndexOf(suc, StringComparison.OrdinalIgnoreCase) >= 0);
            verwertAlle = fil.ToList();
            // Here each part counts once, unlike the piece sums in Lager.
            verwertZahl = verwertAlle.GroupBy(t => t.Kategorie).ToDictionary(g => g.Key, g => g.Count());
            if (verwertKategorie != "Alle" && !verwertZahl.ContainsKey(verwertKategorie)) verwertKategorie = "Alle";
            verwertGezeigt = verwertKategorie == "Alle" ? verwertAlle : verwertAlle.Where(t => t.Kategorie == verwertKategorie).ToList();
            // One row per Id, holding piece count, stored count, lowest and highest condition, and
            // summed success, bonus and big-bonus points.
            verwertSorten = verwertGezeigt.GroupBy(t => t.Id)
                .Select(g => new VerwertSorte { T = g.First(), Stueck = g.Count(), Lager = g.Count(t => t.ImLager),
                    Min = g.Min(t => t.Zustand), Max = g.Max(t => t.Zustand), E = g.Sum(t => t.Erfolg), B = g.Sum(t => t.Bonus), G = g.Sum(t => t.Gross) })
                .OrderBy(z => z.T.Name, StringComparer.CurrentCulture).ToList();
        }

        /// <summary>Die Wahrscheinlichkeiten je Teil, für die Rückfrage.</summary>
        private static string VerwertRegel()
        {
            // Success is the remainder: with Bonus 20 and Gross 5 it reads 75 % success.
            var a = Verwertung.Anteile;
            return $"Je Teil gewürfelt: {100 - a.Bonus - a.Gross:0.#} % Erfolg, {a.Bonus:0.#} % Bonus, {a.Gross:0.#} % Grosser Bonus.";
        }

        private static string VerwertMeldung(List<VerwertTeil> auswahl)
        {
            // stufen holds success, bonus and big bonus counts in that order. An error is put in
            // front, but the count of scrapped parts is still reported.
            int verwertet = Verwertung.Verwerten(auswahl, out int punkte, out int[] stufen, out var fehler);
            return (fehler != null ? fehler + " " : "") + $"{verwertet} Teile verwertet: {stufen[0]}x Erfolg, {stufen[1]}x Bonus, {stufen[2]}x Grosser Bonus = {punkte} Schrottpunkte.";
        }

        private static void Verwerten(float x, float y)
        {
            if (!Spiel.InWerkstatt) { GUI.Label(new Rect(x + 10, y, 540, 28), "Das geht nur in der Werkstatt.", mittel); return; }
            // Re-reads the raw parts at most every 30 seconds of unscaled time, and never while a
            // confirmation is pending, so the confirmed selection cannot change underneath.
            if (!verwertBestaetigen && Time.unscaledTime - verwertStand > 30) { verwertStand = Time.unscaledTime; verwertTeile = Verwertung.Teile(verwertLager); }
            float w = FensterBreite - 20;

            // Die Suche, wie im Spiel.
            bool tipp; float suchw = SuchBreite;
            string sv = SuchFeld(new Rect(x + 10, y + 2, suchw, 32), VerwertSuchfeld, verwertSuche, out tipp);
            if (sv != verwertSuche) { verwertSuche = sv; seite = 0; verwertBestaetigen = false; }
            if (!tipp && verwertSuche.Length == 0) GUI.Label(new Rect(x + 18, y + 6, suchw - 10, 24), "Suchen ...", mittel);
            if (verwertSuche.Length > 0 && Knopf(new Rect(x + 14 + suchw, y + 2, 40, 32), "X", Grau)) { verwertSuche = ""; seite = 0; verwertBestaetigen = false; }

            float x2 = x + FensterBreite - 10 - 320 - 4;
            // An unknown limit gives index -1, which wraps to the first entry. Clicks are ignored
            // while a confirmation is pending.
            if (Knopf(new Rect(x2, y, 160, 34), $"Zustand bis {verwertGrenze} %", Blau) && !verwertBestaetigen)
            { int i = Array.IndexOf(VerwertGrenzen, verwertGrenze); verwertGrenze = VerwertGrenzen[(i + 1) % VerwertGrenzen.Length]; seite = 0; }
            if (Knopf(new Rect(x2 + 164, y, 160, 34), verwertLager ? "Inventar + Lager" : "nur Inventar", Blau) && !verwertBestaetigen)
            { verwertLager = !verwertLager; verwertStand = -10; seite = 0; }
            y += 40;

            // Sortenordnung nur neu machen, wenn sich die Rohdaten, Grenze oder Suche ändern, nicht je Mausbewegung.
            string schl = verwertStand + "|" + verwertGrenze + "|" + verwertSuche.Trim() + "|" + verwertKategorie;
            // verwertStand is part of the key, so every re-read also rebuilds the lists.
            if (schl != verwertSchluessel) { verwertSchluessel = schl; VerwertAnsicht(); }
            var teileVol = verwertAlle;
            var zahlVol = verwertZahl;
            var kats = Spiel.KategorieNamen.Where(k => k == "Alle" || zahlVol.ContainsKey(k)).ToList();
            if (!kats.Contains(verwertKategorie)) verwertKategorie = "Alle";
            float cx = x + 10;
            foreach (var k in kats)
            {
                string beschriftung = k == "Alle" ? $"Alle ({teileVol.Count})" : $"{MitUmlaut(k)} ({zahlVol[k]})";
                float kb = Mathf.Max(90, mittel.CalcSize(new GUIContent(beschriftung)).x + 20f);
                if (cx + kb > x + 10 + w) { cx = x + 10; y += 38; }
                if (Knopf(new Rect(cx, y, kb, 32), beschriftung, verwertKategorie == k ? Blau : Grau) && verwertKategorie != k && !verwertBestaetigen)
                { verwertKategorie = k; seite = 0; }
                cx += kb + 4;
            }
            y += 40;

            var auswahl = verwertGezeigt;
            // Expected points are rounded only for the button text. The question adds how many of
            // the parts come from storage.
            int erwartet = Mathf.RoundToInt(Verwertung.Erwartet(auswahl));
            if (auswahl.Count > 0 && !Tausch.Beschaeftigt)
            {
                if (!verwertBestaetigen)
                {
                    if (Knopf(new Rect(x + 10, y, w, 34), $"{auswahl.Count} Teile verwerten - etwa {erwartet} Schrottpunkte", Gruen))
                    {
                        verwertBestaetigen = true; int zulager = auswahl.Count(t => t.ImLager);
                        Tausch.Meldung = $"{auswahl.Count} Teile bis {verwertGrenze} % verwerten{(zulager > 0 ? $" ({zulager} aus dem Lager)" : "")}? " + VerwertRegel();
                    }
                }
                else
                {
                    float half = (w - 4) / 2;
                    if (Knopf(new Rect(x + 10, y, half, 34), "Ja, verwerten", Gruen))
                    { Tausch.Meldung = VerwertMeldung(auswahl); verwertBestaetigen = false; verwertStand = -10; teileStand = 0; seite = 0; }
                    if (Knopf(new Rect(x + 14 + half, y, half, 34), "Nein", Grau)) { verwertBestaetigen = false; Tausch.Meldung = ""; }
                }
            }
            y += 42;

            if (auswahl.Count == 0) { GUI.Label(new Rect(x + 10, y, w, 52), $"Nichts bis {verwertGrenze} %{(verwertLager ? " im Inventar oder Lager" : " im Inventar")}, das hierzu passt.", mittelUmbruchHell); return; }

            var sorten = verwertSorten;
            int zeilen = Mathf.Max(3, (int)((inhaltUnten - (y + 40)) / 34));
            Blaettern(x + 10, y, sorten.Count, zeilen);
            GUI.Label(new Rect(x + 200, y + 6, w - 190, 24), $"{sorten.Count} Sorten, {auswahl.Count} Teile", mittel);
            y += 40;
            int seiten = Mathf.Max(1, (sorten.Count + zeilen - 1) / zeilen);
            if (seite >= seiten) seite = seiten - 1;
            foreach (var g in sorten.Skip(seite * zeilen).Take(zeilen))
            {
                MarkeIn(new Rect(x + 12, y + 1, 56, 29), "item", g.T.Id);
                // Shows a single percent when the rounded lowest and highest conditions agree,
                // otherwise a range such as 12-30 %.
                string prozent = Mathf.RoundToInt(g.Min * 100) == Mathf.RoundToInt(g.Max * 100) ? $"{g.Min * 100:0} %" : $"{g.Min * 100:0}-{g.Max * 100:0} %";
                string eb = g.Stueck == 1 ? $"{g.E}/{g.B}/{g.G}" : $"je {g.T.Erfolg}/{g.T.Bonus}/{g.T.Gross}";
                // With 3 pieces whose first has Erfolg 4, a sum of 12 shows "je 4/…", while 13
                // shows "verschieden". Only the success and big-bonus sums are compared.
                if (g.Stueck > 1 && (g.E != g.Stueck * g.T.Erfolg || g.G != g.Stueck * g.T.Gross)) eb = "verschieden";
                // The name is cut to leave 260 pixels for the percent and points columns.
                GUI.Label(new Rect(x + 76, y + 5, w - 76 - 260, 24), Gekuerzt($"{g.Stueck}x {g.T.Name}{(g.Lager > 0 ? $" ({g.Lager} im Lager)" : "")}", w - 76 - 260), mittel);
                GUI.Label(new Rect(x + w - 250, y + 5, 90, 24), prozent, mittelKnapp);
                GUI.Label(new Rect(x + w - 150, y + 5, 150, 24), "Punkte " + eb, mittelKnapp);
                y += 34;
            }
        }

        private static void ReparAnsicht()
        {
            // reparArt 0 keeps all parts, 1 only non-body parts and 2 only body parts.
            IEnumerable<ReparTeil> fil = reparTeile.Where(t => Mathf.RoundToInt(t.Zustand * 100) <= reparGrenze
                && (reparArt == 0 || t.Karosserie == (reparArt == 2)));
            string suc = reparSuche.Trim();
            if (suc.Length > 0) fil = fil.Where(t => (t.Name ?? "").IndexOf(suc, StringComparison.CurrentCultureIgnoreCase) >= 0 || (t.Id ?? "").IndexOf(suc, StringComparison.OrdinalIgnoreCase) >= 0);
            var alle = fil.ToList();
            // Locked parts are only counted for display and are left out of every later list.
            reparGesperrt = alle.Count(t => t.Gesperrt);
            reparAlle = alle.Where(t => !t.Gesperrt).ToList();
            reparZahl = reparAlle.GroupBy(t => t.Kategorie).ToDictionary(g => g.Key, g => g.Count());
            if (reparKategorie != "Alle" && !reparZahl.ContainsKey(reparKategorie)) reparKategorie = "Alle";
            reparGezeigt = reparKategorie == "Alle" ? reparAlle : reparAlle.Where(t => t.Kategorie == reparKategorie).ToList();
            // Negative prices count as 0 in each row's sum.
            reparSorten = reparGezeigt.GroupBy(t => t.Id)
                .Select(g => new ReparSorte { T = g.First(), Stueck = g.Count(), Preis = g.Sum(t => Math.Max(0, t.Preis)), Min = g.Min(t => t.Zustand), Max = g.Max(t => t.Zustand) })
                .OrderBy(z => z.T.Name, StringComparer.CurrentCulture).ToList();
        }

        /// <summary>Sofortanteil und Trefferquote je Schritt.</summary>
        private static string ReparRegel()
        {
            // A negative instant share leaves the instant-repair clause out.
            float s = Reparatur.Sofort();
            return "Je Schritt: " + (s >= 0 ? $"{s:0} % Sofortreparatur (deine Fähigkeiten), sonst " : "")
                + $"{Reparatur.Treffer:0} % Treffer; daneben halbiert sich der Zustand, unter 15 % ist Schluss.";
        }

        private static string ReparMeldung(Reparatur.Bericht r)
        {
            // Clauses for parts dropped below 15 % and for money running out appear only when they
            // apply.
            return (r.Fehler != null ? r.Fehler + " " : "") + $"{r.Teile} Teile repariert, {r.Voll} auf 100 %"
                + (r.Schrott > 0 ? $", {r.Schrott} unter 15 % gefallen (nur noch zum Verwerten)" : "")
                + $" – {r.Schritte} Schritte ({r.Sofort} sofort, {r.Treffer} Treffer, {r.Daneben} daneben) für {TauschInfo.Geld(r.Kosten)}."
                + (r.GeldAus ? " Das Geld reichte nicht für alle." : "");
        }
    }
}
