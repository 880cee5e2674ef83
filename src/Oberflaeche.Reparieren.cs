/*
 * Draws several pages of the mod window with Unity's immediate-mode GUI: batch repair of inventory
 * parts, buying licence plates, fixed shop prices for the parts in one chosen storage shelf, and
 * an engine-building view. Each method runs on every GUI pass, gets the top-left corner of its
 * area and lays out controls by moving y downwards. They share the partial class's state: the page
 * index seite, the search texts, the selections and timestamps. The timestamps limit how often the
 * game lookups run: repair parts every 30 s, workshop cars every 3 s, shelf contents every second.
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
        /// Search field width is capped at 300 and shrinks in narrow windows; with FensterBreite
        /// 500 it is 500 - 20 - 242 - 60 = 178.
        /// </summary>
        private static float SuchBreite => Mathf.Min(300, FensterBreite - 20 - 242 - 60);

        private static void Reparieren(float x, float y)
        {
            if (!Spiel.InWerkstatt)
            {
                GUI.Label(new Rect(x + 10, y, 540, 28), "Das geht nur in der Werkstatt.", mittel);
                return;
            }
            // The inventory is rescanned at most every 30 s. While a confirmation is pending it is
            // not rescanned, so the parts that get repaired are the same ones the player
            // confirmed.
            if (!reparBestaetigen && Time.unscaledTime - reparStand > 30)
            {
                reparStand = Time.unscaledTime;
                reparTeile = Reparatur.Teile();
            }
            float breite = FensterBreite - 20;
            // The placeholder text is drawn over the field only when it is empty and the out flag
            // tippt is false.
            var suche = SuchFeld(new Rect(x + 10, y + 2, SuchBreite, 32), ReparSuchfeld, reparSuche, out bool tippt);
            // Any change to the search text goes back to the first page and cancels a pending
            // repair confirmation.
            if (suche != reparSuche) { reparSuche = suche; seite = 0; reparBestaetigen = false; }
            if (!tippt && reparSuche.Length == 0)
                GUI.Label(new Rect(x + 18, y + 6, SuchBreite - 10, 24), "Suchen ...", mittel);
            if (reparSuche.Length > 0 && Knopf(new Rect(x + 14 + SuchBreite, y + 2, 40, 32), "X", Grau))
            { reparSuche = ""; seite = 0; reparBestaetigen = false; }

            // Grenze des Zustands und Teileart
            float waehlerX = x + FensterBreite - 10 - 320 - 4;
            // Knopf is evaluated first, so the button is always drawn, but clicks do nothing while
            // a confirmation is pending. Stepping uses the next index modulo the array length. A
            // value not found in ReparGrenzen gives IndexOf -1, so (-1 + 1) % n selects the first
            // limit.
            if (Knopf(new Rect(waehlerX, y, 160, 34), $"Zustand bis {reparGrenze} %", Blau) && !reparBestaetigen)
            {
                int alt = Array.IndexOf(ReparGrenzen, reparGrenze);
                reparGrenze = ReparGrenzen[(alt + 1) % ReparGrenzen.Length];
                seite = 0;
            }
            if (Knopf(new Rect(waehlerX + 164, y, 160, 34), ReparArten[reparArt], Blau) && !reparBestaetigen)
            {
                reparArt = (reparArt + 1) % ReparArten.Length;
                seite = 0;
            }
            y += 40;
            // Die Anzeige hängt nur von diesen Reglern ab - neu ausgerechnet wird sie darum auch nur, wenn einer sich ändert
            string schluessel = $"{reparStand}|{reparGrenze}|{reparArt}|{reparSuche.Trim()}|{reparKategorie}";
            if (schluessel != reparSchluessel) { reparSchluessel = schluessel; ReparAnsicht(); }

            // Nur Sorten, für die es unter den gesetzten Reglern überhaupt Teile gibt
            var zahl = reparZahl;
            // Builds the category buttons: "Alle" first, then the game's category names that have
            // a count in reparZahl. "Karosserie" is appended when it has parts but is not among
            // the game's names.
            var gruppen = new[] { "Alle" }.Concat(Spiel.KategorieNamen.Where(k => k != "Alle" && zahl.ContainsKey(k)))
                .Concat(zahl.ContainsKey("Karosserie") && !Spiel.KategorieNamen.Contains("Karosserie") ? new[] { "Karosserie" } : new string[0]).ToList();
            // If the selected category no longer has parts, the selection falls back to "Alle" so
            // the list is not left empty.
            if (!gruppen.Contains(reparKategorie)) reparKategorie = "Alle";
            float xx = x + 10;
            foreach (var k in gruppen)
            {
                string aufschrift = k == "Alle" ? $"Alle ({reparAlle.Count})" : $"{MitUmlaut(k)} ({zahl[k]})";
                float breiteKnopf = Mathf.Max(90, mittel.CalcSize(new GUIContent(aufschrift)).x + 20);
                // Buttons are at least 90 px wide. A button that would pass the right edge starts
                // a new row 38 px lower, so y grows with every wrap.
                if (xx + breiteKnopf > x + 10 + breite) { xx = x + 10; y += 38; }
                if (Knopf(new Rect(xx, y, breiteKnopf, 32), aufschrift, reparKategorie == k ? Blau : Grau) && reparKategorie != k && !reparBestaetigen)
                { reparKategorie = k; seite = 0; }
                xx += breiteKnopf + 4;
            }
            y += 40;
            var gezeigt = reparGezeigt;
            // Negative prices count as 0 in the total shown on the button.
            int summe = gezeigt.Sum(t => Math.Max(0, t.Preis));
            // The repair buttons are hidden while Tausch.Beschaeftigt is set.
            if (gezeigt.Count > 0 && !Tausch.Beschaeftigt)
            {
                if (!reparBestaetigen)
                {
                    // First step of a two-click confirmation. This click only sets
                    // reparBestaetigen and asks the question through Tausch.Meldung.
                    if (Knopf(new Rect(x + 10, y, breite, 34), $"{gezeigt.Count} Teile bis 100 % reparieren – erster Schritt zusammen {TauschInfo.Geld(summe)}", Gruen))
                    { reparBestaetigen = true; Tausch.Meldung = $"{gezeigt.Count} Teile bis 100 % reparieren, solange das Geld reicht? " + ReparRegel(); }
                }
                else
                {
                    float halb = (breite - 4) / 2;
                    if (Knopf(new Rect(x + 10, y, halb, 34), "Ja, reparieren", Gruen))
                    {
                        // The result of Reparatur.Reparieren is turned into the status message.
                        // Setting reparStand to -10 makes the 30 s check true on the next pass, so
                        // the list is rescanned at once. teileStand is reset to 0 as well.
                        Tausch.Meldung = ReparMeldung(Reparatur.Reparieren(gezeigt, int.MaxValue));
                        reparBestaetigen = false;
                        reparStand = -10; teileStand = 0;
                        seite = 0;
                    }
                    if (Knopf(new Rect(x + 14 + halb, y, halb, 34), "Nein", Grau)) { reparBestaetigen = false; Tausch.Meldung = ""; }
                }
            }
            y += 42;
            if (gezeigt.Count == 0)
            {
                // With nothing to show, the method stops here, after naming how many parts are
                // locked, if any.
                GUI.Label(new Rect(x + 10, y, breite, 52), $"Nichts zwischen 15 und {reparGrenze} % im Inventar, das hierzu passt." + (reparGesperrt > 0 ? $" {reparGesperrt} Teile sind gesperrt – dafür fehlen noch Fähigkeiten." : ""), mittelUmbruchHell);
                return;
            }
            // Je Sorte eine Zeile, mit Zustand und Preis
            var sorten = reparSorten;
            // Rows per page come from the height left above inhaltUnten at 34 px per row, with a
            // minimum of 3. Example: inhaltUnten 600 and y 200 give (600 - 240) / 34 = 10.6, so 10
            // rows.
            int je = Mathf.Max(3, (int)((inhaltUnten - (y + 40)) / 34));
            Blaettern(x + 10, y, sorten.Count, je);
            GUI.Label(new Rect(x + 200, y + 6, breite - 190, 24), $"{sorten.Count} Sorten, {gezeigt.Count} Teile" + (reparGesperrt > 0 ? $", {reparGesperrt} gesperrt" : ""), mittel);
            y += 40;
            // Ceiling division gives the page count, e.g. 23 sorts at 10 per page makes 3 pages.
            // seite is clamped because a smaller list can leave it past the last page.
            int seiten = Mathf.Max(1, (sorten.Count + je - 1) / je);
            if (seite >= seiten) seite = seiten - 1;
            foreach (var s in sorten.Skip(seite * je).Take(je))
            {
                MarkeIn(new Rect(x + 12, y + 1, 56, 29), "item", s.T.Id);
                // The min and max condition are compared as rounded percentages, so 0.436 and
                // 0.444 both give 44 and show as "44 %" instead of "44-44 %".
                bool einWert = Mathf.RoundToInt(s.Min * 100) == Mathf.RoundToInt(s.Max * 100);
                string spanne = einWert ? $"{(s.Min * 100):0} %" : $"{(s.Min * 100):0}-{(s.Max * 100):0} %";
                GUI.Label(new Rect(x + 76, y + 5, breite - 76 - 260, 24), Gekuerzt($"{s.Stueck}x {s.T.Name}" + (s.T.Karosserie ? " (Karosserie)" : ""), breite - 76 - 260), mittel);
                GUI.Label(new Rect(x + breite - 250, y + 5, 90, 24), spanne, mittelKnapp);
                // A negative price on the part shows "Preis ?". Otherwise the sort's price is
                // shown as a starting price.
                GUI.Label(new Rect(x + breite - 150, y + 5, 150, 24), s.T.Preis < 0 ? "Preis ?" : "ab " + TauschInfo.Geld(s.Preis), mittelKnapp);
                y += 34;
            }
        }

        private static void SchilderReiter(float x, float y)
        {
            if (!Spiel.InWerkstatt) { GUI.Label(new Rect(x + 10, y, 540, 28), "Das geht nur in der Werkstatt.", mittel); return; }
            // The list of workshop cars is refreshed at most every 3 s.
            if (Time.unscaledTime - schildStand > 3) { schildStand = Time.unscaledTime; schildAutos = Schilder.Autos(); }
            float breite = FensterBreite - 20;
            int preis = Schilder.Preis;
            // The buy buttons below are always drawn, but a click only acts when no exchange is
            // busy and the plate price is known.
            bool frei = !Tausch.Beschaeftigt && preis > 0;
            GUI.Label(new Rect(x + 10, y, breite, 24), preis > 0
                ? "Je Schild " + TauschInfo.Geld(preis) + " wie im Spiel-Shop. Der Mod legt es ins Inventar - montieren musst du selbst."
                : "Den Preis eines Schilds kennt der Mod (noch) nicht - kaufen geht gerade nicht.", preis > 0 ? mittelGrau : mittelRot);
            y += 32;
            // bx is where two 96 px buttons with a 6 px gap start, flush with the right edge.
            // spaltText is the width left for the text columns.
            float bx = x + breite - 192 - 6 + 10;
            float spaltText = breite - 192 - 20;
            // Local helper that draws a heading and its note and moves the captured y down by 28.
            // zeile below only draws and leaves y unchanged.
            void kopf(string a, string b) { GUI.Label(new Rect(x + 10, y, spaltText * 0.45f, 28f), a, mittel); GUI.Label(new Rect(x + spaltText * 0.55f, y, spaltText * 0.45f, 28f), b, mittelGrau); y += 28f; }
            // Each column gets its fraction of spaltText, starting where the previous column
            // ended. The fractions passed add up to 1.
            void zeile(float zy, params (float br, string w, GUIStyle st)[] spalten)
            {
                float links = x + 10;
                foreach (var spalte in spalten)
                {
                    GUI.Label(new Rect(links, zy + 4, spaltText * spalte.br, 24), spalte.w, spalte.st);
                    links += spaltText * spalte.br;
                }
            }
            kopf("Meine Schilder", "gestaltet im Webportal unter Schilder");
            var meine = Schilder.Meine ?? new List<SchildInfo>();
            if (meine.Count == 0) { GUI.Label(new Rect(x + 10, y + 4, breite, 24), "Noch keine - im Webportal Vorlage und Text wählen und speichern.", mittelGrau); y += 32; }
            foreach (var s in meine.Take(6))
            {
                zeile(y, (0.45f, s.Text, mittel), (0.55f, s.Vorlage, mittelGrau));
                // The 2-plate button passes the template twice, one plate for the front and one
                // for the back.
                if (Knopf(new Rect(bx, y, 96, 28), "1 kaufen", Blau) && frei) SchildMeldung(Schilder.Kaufen(s.Text, new[] { s.Vorlage }), "1 Schild " + s.Text + " (" + s.Vorlage + ") im Inventar.");
                if (Knopf(new Rect(bx + 96 + 6, y, 96, 28), "2 kaufen", Gruen) && frei) SchildMeldung(Schilder.Kaufen(s.Text, new[] { s.Vorlage, s.Vorlage }), "2 Schilder " + s.Text + " (" + s.Vorlage + ") im Inventar - vorne und hinten.");
                y += 32;
            }
            if (meine.Count > 6) { GUI.Label(new Rect(x + 10, y + 2, breite, 24), $"... und {meine.Count - 6} weitere", mittelGrau); y += 28f; }
            y += 14;
            kopf("Originalschild", "für Autos, die du verkaufst");
            // Only cars with a non-empty Werk value get a row, at most eight of them.
            var mit = schildAutos.Where(a => !string.IsNullOrEmpty(a.Werk)).ToList();
            if (mit.Count == 0) GUI.Label(new Rect(x + 10, y + 4, breite, 24), "Kein Auto mit Werkskennzeichen in der Werkstatt.", mittelGrau);
            foreach (var a in mit.Take(8))
            {
                var v = Schilder.OriginalVorlagen(a, out bool passt);
                // v holds the front and back templates. Equal templates are shown once, and a
                // false passt marks the suggestion as estimated.
                string vorschlag = (v[0] == v[1] ? v[0] : "vorne " + v[0] + ", hinten " + v[1]) + (passt ? "" : " (geschätzt)");
                zeile(y, (0.42f, a.Name, mittel), (0.2f, a.Werk, mittel), (0.38f, vorschlag, mittelGrau));
                // A single original plate uses the one template chosen by Schilder.EineVorlage
                // from both suggestions.
                if (Knopf(new Rect(bx, y, 96, 28), "1 kaufen", Blau) && frei) { string eine = Schilder.EineVorlage(a, v); SchildMeldung(Schilder.KaufenOriginal(a.Werk, new[] { eine }), "1 Originalschild " + a.Werk + " für " + a.Name + " im Inventar (" + eine + ")."); }
                if (Knopf(new Rect(bx + 96 + 6, y, 96, 28), "2 kaufen", Gruen) && frei) SchildMeldung(Schilder.KaufenOriginal(a.Werk, new[] { v[0], v[1] }), "Originalschilder " + a.Werk + " für " + a.Name + " im Inventar (vorne " + v[0] + ", hinten " + v[1] + ").");
                y += 32;
            }
        }

        /// <summary>
        /// A null error string counts as success, and the success text is shown instead. teileStand
        /// is reset to 0 here too.
        /// </summary>
        private static void SchildMeldung(string fehler, string gut)
        {
            Tausch.Meldung = fehler ?? gut;
            teileStand = 0;
        }

        /// <summary>
        /// Looks up each part name once through Spiel.Teilname and caches the result in preisNamen
        /// by id.
        /// </summary>
        private static string PreisName(string id)
        {
            if (!preisNamen.TryGetValue(id, out var name)) preisNamen[id] = name = Spiel.Teilname(id);
            return name;
        }

        private static void LagerPreise(float x, float y)
        {
            float breit = FensterBreite - 20;
            int profil = Spiel.Profil();
            // The chosen shelf is stored per profile. An index beyond the free storage units is
            // treated as no shelf (-1).
            int welche = Konfig.Regal(profil);
            int einheiten = Spiel.LagerEinheitenFrei;
            if (welche >= einheiten) welche = -1;
            // Bei schmalem Fenster passen Schalter, Suche und Zählung nicht in denselben Streifen - dann in eine zweite Zeile darunter.
            bool eng = FensterBreite < 900f;
            // Each click moves to the next unit and wraps to -1 (none) after the last one. With 3
            // units the cycle is -1, 0, 1, 2, -1. Both timestamps are set to -10 so the contents
            // are reloaded, and the method returns so the rest is drawn on the next pass. In
            // narrow windows this button sits in the second row, where the part count is left out.
            if (Knopf(eng ? new Rect(x + 320, y + 40, breit - 310, 34) : new Rect(x + 10 + SuchBreite + 60, y, 250, 34),
                welche < 0 ? "Regal: keines - wählen" : "Regal: " + Spiel.LagerName(welche), welche < 0 ? Grau : Blau) && !Tausch.Beschaeftigt)
            { Konfig.RegalSetzen(profil, welche + 1 >= einheiten ? -1 : welche + 1); preisRegalStand = -10; regalStand = -10; return; }
            if (welche < 0)
            {
                GUI.Label(new Rect(x + 10, y + 44, breit, 52), "Kein Regal gewählt. Oben mit \"Regal\" eine Lagereinheit wählen (dieselbe wie in F6) - hier stehen dann die Teile darin.", mittelUmbruchHell);
                return;
            }
            // The shelf contents are read again at most once per second.
            if (Time.unscaledTime - preisRegalStand > 1) { preisRegalStand = Time.unscaledTime; preisRegal = Spiel.RegalInhalt(welche); }
            var suche = SuchFeld(new Rect(x + 10, y + 2, SuchBreite, 32), PreisSuchfeld, preisSuche, out bool tippt);
            if (suche != preisSuche) { preisSuche = suche; seite = 0; }
            if (!tippt && preisSuche.Length == 0)
                GUI.Label(new Rect(x + 18, y + 6, SuchBreite - 10, 24), "Suchen ...", mittel);
            if (preisSuche.Length > 0 && Knopf(new Rect(x + 14 + SuchBreite, y + 2, 40, 32), "X", Grau))
            { preisSuche = ""; seite = 0; }
            y += 40;
            // Only values of 0 or more are acted on. The condition reads as (alle == 1) !=
            // nurMitPreis, so it is true only when the choice differs from the current mode.
            int alle = Umschalter(x + 10, y, 150, nurMitPreis ? 1 : 0, Blau, new[] { "Im Regal", $"Alle mit Preis ({Festpreise.Anzahl})" });
            if (alle >= 0 && alle == 1 != nurMitPreis) { nurMitPreis = alle == 1; seite = 0; }
            if (!eng) GUI.Label(new Rect(x + 320, y + 6, breit - 310, 24), $"{preisRegal.Count} Teile im Regal", mittelKnapp);
            y += 42;

            // Groups shelf items by id into one row per sort: piece count, min and max condition,
            // the sum of the fixed prices per item by condition, and the sum of the automatic
            // prices.
            var sorten = preisRegal.GroupBy(t => t.id).Select(g =>
            {
                var erste = g.First();
                return new
                {
                    Id = g.Key,
                    Name = erste.name,
                    Stueck = g.Count(),
                    Min = g.Min(t => t.zustand), Max = g.Max(t => t.zustand),
                    Summe = g.Sum(t => Festpreise.Fuer(t.id, t.zustand)),
                    Auto = g.Sum(t => Festpreise.Automatisch(t.verkauf)),
                };
            }).ToList();
            // In price mode only sorts with a fixed price stay. Every priced id not on the shelf
            // is added as a row with 0 pieces. The added anonymous object must match the first one
            // in member order and types (float Min and Max, int Summe) or it is a different type.
            if (nurMitPreis)
            {
                sorten = sorten.Where(z => Festpreise.Preis(z.Id) > 0).ToList();
                foreach (var id in Festpreise.Ids.Where(id => sorten.All(z => z.Id != id)).ToList())
                    sorten.Add(new { Id = id, Name = PreisName(id), Stueck = 0, Min = 0f, Max = 0f, Summe = 0, Auto = 0 });
            }
            if (preisSuche.Trim().Length > 0)
            {
                var g = preisSuche.Trim();
                // The name is matched with the current culture, ignoring case, and a null name
                // counts as empty. The id is matched ordinally, ignoring case.
                sorten = sorten.Where(z => (z.Name ?? "").IndexOf(g, StringComparison.CurrentCultureIgnoreCase) >= 0
                    || z.Id.IndexOf(g, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            }
            sorten = sorten.OrderBy(z => z.Name, StringComparer.CurrentCulture).ToList();
            if (preisAuswahl == null)
            {
                GUI.Label(new Rect(x + 10, y, breit, 50), $"Ohne festen Preis geht ein Teil zum Verkaufspreis des Spiels + {Konfig.Marge} % Marge (F9) in den Shop (\"auto\"). " +
                    "Für einen festen Preis: Sorte anklicken, Preis für 100 % setzen - abgestuft nach Zustand, gespeichert je Sorte.", mittelUmbruchHell);
                y += 84;
            }
            else
            {
                // The name comes from the listed row if the sort is shown, otherwise from the
                // cached part name.
                string name = sorten.FirstOrDefault(z => z.Id == preisAuswahl)?.Name ?? PreisName(preisAuswahl);
                int liste = Spiel.Listenpreis(preisAuswahl);
                GUI.Label(new Rect(x + 10, y, breit - 200, 26), Gekuerzt(name, breit - 200), gross);
                if (liste > 0) GUI.Label(new Rect(x + breit - 190, y + 4, 200, 24), "Spiel-Shop " + TauschInfo.Geld(liste), mittel);
                y += 30;
                string id = preisAuswahl;
                // Each step re-reads the current fixed price inside the lambda, adds the step and
                // clamps the result to 0..10,000,000.
                PreisZeile(x, y, Festpreise.Preis(id), schritt =>
                    Festpreise.Setzen(id, Mathf.Clamp(Festpreise.Preis(id) + schritt, 0, 10_000_000)), "automatisch");
                int festpreis = Festpreise.Preis(id);
                // The condition examples (100 % and 50 %) or the margin note are shown only when
                // the window is wider than 760.
                if (festpreis > 0 && breit > 760f) GUI.Label(new Rect(x + 560, y + 10, breit - 560, 50), "bei 100 %: " + TauschInfo.Geld(festpreis) + "\nbei 50 %: " + TauschInfo.Geld(Festpreise.Fuer(id, 0.5f)), mittelKnapp);
                else if (festpreis <= 0 && breit > 760f) GUI.Label(new Rect(x + 560, y + 10, breit - 560, 50), $"Verkaufspreis des Spiels\n+ {Konfig.Marge} % Marge (F9)", mittelKnapp);
                y += 80;
            }
            if (sorten.Count == 0)
            {
                GUI.Label(new Rect(x + 10, y, breit, 28f), nurMitPreis ? "Noch keine festen Preise." : "Im Regal liegen keine Einzelteile.", mittel);
                return;
            }
            int je = Mathf.Max(3, (int)((inhaltUnten - (y + 40)) / 34));
            Blaettern(x + 10, y, sorten.Count, je);
            GUI.Label(new Rect(x + 200, y + 6, breit - 190, 24), $"{sorten.Count} Sorten", mittel);
            y += 40;
            int seiten = Mathf.Max(1, (sorten.Count + je - 1) / je);
            if (seite >= seiten) seite = seiten - 1;
            foreach (var s in sorten.Skip(seite * je).Take(je))
            {
                // An empty full-width button is drawn first and the labels are drawn over it, so a
                // click anywhere on the row selects the sort.
                if (Knopf(new Rect(x + 10, y, breit, 31), "", s.Id == preisAuswahl ? Blau : Grau)) preisAuswahl = s.Id;
                MarkeIn(new Rect(x + 12, y + 1, 56, 29), "item", s.Id);
                string spanne = s.Stueck == 0 ? "nicht im Regal"
                    : Mathf.RoundToInt(s.Min * 100) == Mathf.RoundToInt(s.Max * 100) ? $"{s.Stueck}x  {s.Max * 100:0} %" : $"{s.Stueck}x  {s.Min * 100:0}-{s.Max * 100:0} %";
                GUI.Label(new Rect(x + 76, y + 5, breit - 376, 24), Gekuerzt(s.Name, breit - 376), mittelKnapp);
                GUI.Label(new Rect(x + breit - 294, y + 5, 160, 24), spanne, mittelKnapp);
                int f = Festpreise.Preis(s.Id);
                // The content color is saved and restored so the yellow for fixed prices reaches
                // only the price label.
                Color vorher = GUI.contentColor;
                if (f > 0) GUI.contentColor = Gelb;
                // Without a fixed price the text is the automatic total, or "-" when that is 0.
                // With a fixed price it is the price per piece for sorts not on the shelf,
                // otherwise the total over all pieces.
                string preis = f <= 0 ? (s.Auto > 0 ? TauschInfo.Geld(s.Auto) + " auto" : "-")
                    : s.Stueck <= 0 ? "je " + TauschInfo.Geld(f) : TauschInfo.Geld(s.Summe);
                GUI.Label(new Rect(x + breit - 130, y + 5, 124, 24), preis, mittelKnapp);
                GUI.contentColor = vorher;
                y += 34;
            }
        }

        private static void Motorbau(float x, float y)
        {
            // The engine list is shown while choosing, or when no engine info has been loaded yet.
            if (motorAuswahl || motorInfo == null)
            {
                MotorListe(x, y);
            }
            else
            {
                // Going back to the list also resets the page and teileStand.
                if (Knopf(new Rect(x + 10, y, 150, 34), "< Motor wählen", Grau)) { motorAuswahl = true; seite = 0; teileStand = 0; }
                int wahl = Umschalter(x + 166, y, 110, nurTuning ? 1 : 0, nurTuning ? Gelb : Blau, new[] { "Alle Teile", "Nur Tuning" });
                if (wahl >= 0 && wahl == 1 != nurTuning) { nurTuning = wahl == 1; seite = 0; teileStand = 0; }
                // A negative motorEingebaut shows only the template's part count, not how many
                // parts are installed.
                string zustand = motorEingebaut >= 0
                    ? $"auf dem Ständer - {motorEingebaut} von {motorGesamt} Teilen eingebaut"
                    : $"{motorGesamt} Teile laut Vorlage";
                GUI.Label(new Rect(x + 398, y + 6, FensterBreite - 418, 24), motorInfo.Name + ": " + zustand, mittelKnapp);
                // The part view gets one row less than proSeite, but at least two.
                int zeilen = Mathf.Max(2, proSeite - 1);
                // In tuning-only mode with no missing parts a message is shown. Otherwise the
                // parts are drawn 40 px lower.
                if (nurTuning && motorInfo.Fehlt.Count == 0) GUI.Label(new Rect(x + 10, y + 80, FensterBreite - 20, 28f), Spiel.InWerkstatt ? "Alle Tuningteile dieses Motors sind eingebaut." : "Die Tuningteile lassen sich nur in der Werkstatt nachsehen.", mittel);
                else Fahrzeug(x, y + 40, motorInfo, zeilen, 10);
            }
        }
    }
}
