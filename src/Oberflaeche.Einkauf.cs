/*
 * Draws the IMGUI pages for buying parts: a paged engine picker, the player's outgoing trades,
 * vehicle tabs with an optional engine-swap chooser, and the game's shopping list with a purchase
 * plan. The drawing methods share static page state such as seite, spalten, proSeite and
 * teileStand. Any button that changes the shown list resets seite to 0 so paging starts again at
 * the top. KaufPlanMachen splits each wanted part between cheaper player offers from Tausch.Markt
 * and the game shop, and the result is kept in kaufPlan, tagged by kaufPlanFuer, which PlanFuer
 * checks before the plan is shown. Gekuerzt, Umschalter, Schritt and JaNein are small layout
 * helpers used by the pages.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using HarmonyLib;
using MelonLoader;
using UnityEngine;

namespace CMS21_Multiplayer
{
    internal static partial class Oberflaeche
    {
        private static void MotorListe(float x, float y)
        {
            // The name-sorted list is built only once and cached in alleMotoren. It is sorted by
            // display name using the current culture and is reused until something sets it back to
            // null.
            if (alleMotoren == null)
            {
                alleMotoren = Motorvorlagen.Alle_Ids()
                    .Select(id => new KeyValuePair<string, string>(id, Spiel.Teilname(id)))
                    .OrderBy(m => m.Value, StringComparer.CurrentCulture)
                    .ToList();
            }

            // In stock order the list is re-sorted on every call. Block runs descending, with a
            // missing value counted as -1, so 2 (inventory) comes before 1 (storage), then 0, then
            // engines with no block data. Ties are broken by Anteil. Because LINQ ordering is
            // stable, equal entries keep their name order.
            List<KeyValuePair<string, string>> liste = motorNachName
                ? alleMotoren
                : alleMotoren
                    .OrderByDescending(m => VorratVon(m.Key).Block.GetValueOrDefault(-1))
                    .ThenByDescending(m => VorratVon(m.Key).Anteil)
                    .ToList();

            float links = x + 10f;
            if (staenderMotor != null)
            {
                // Clicking the stand engine clears motorGewaehlt, so the highlighted entry falls
                // back to staenderMotor.
                if (Knopf(new Rect(links, y, 260f, 34f), "Motorstaender: " + Spiel.Teilname(staenderMotor), Blau))
                {
                    motorGewaehlt = null;
                    motorAuswahl = false;
                    seite = 0;
                    teileStand = 0f;
                }
            }
            else
            {
                GUI.Label(new Rect(links, y + 6f, 260f, 24f), "Kein Motor auf dem Ständer.", mittel);
            }

            // Fits 34 px rows between y+40 and inhaltUnten, with at least 3 rows. For example,
            // inhaltUnten 500 and y 100 give (500-140)/34 = 10.6, so 10 rows. One page holds
            // zeilen*spalten engines.
            int zeilen = Mathf.Max(3, (int)((inhaltUnten - (y + 40f)) / 34f));
            Blaettern(x + 280f, y, liste.Count, zeilen * spalten);
            // The sort toggle is drawn only when there is more than one column. With a single
            // column, the list keeps whatever order motorNachName already holds.
            if (spalten > 1)
            {
                if (Knopf(new Rect(x + Breite + 10f, y, 230f, 34f), motorNachName ? "sortiert nach Name" : "sortiert nach Vorrat", Grau))
                {
                    motorNachName = !motorNachName;
                    seite = 0;
                }
            }

            y += 40f;
            int nr = 0;
            foreach (KeyValuePair<string, string> motor in liste.Skip(seite * zeilen * spalten).Take(zeilen * spalten))
            {
                // Fills the grid column by column: nr/zeilen picks the column and nr%zeilen picks
                // the row. With 10 rows, entry 13 lands in column 1, row 3.
                float mx = x + nr / zeilen * SpaltenAbstand;
                float my = y + nr % zeilen * 34;
                nr++;

                // The highlighted row is the explicit choice, or the engine on the stand when
                // nothing has been chosen.
                bool gewaehlt = motor.Key == (motorGewaehlt ?? staenderMotor);
                if (Knopf(new Rect(mx + 10f, my, 540f, 31f), "", gewaehlt ? Blau : Grau))
                {
                    motorGewaehlt = motor.Key;
                    motorAuswahl = false;
                    seite = 0;
                    teileStand = 0f;
                }
                MarkeIn(new Rect(mx + 12f, my + 1f, 56f, 29f), "group", motor.Key);
                GUI.Label(new Rect(mx + 76f, my + 5f, 236f, 24f), motor.Value, mittelKnapp);

                Vorrat vorrat = VorratVon(motor.Key);
                if (vorrat.Block.HasValue)
                {
                    string block = vorrat.Block == 2
                        ? string.Format("Block Inv. {0:0}%", vorrat.BlockZustand * 100f)
                        : vorrat.Block == 1
                            ? string.Format("Block Lager {0:0}%", vorrat.BlockZustand * 100f)
                            : "kein Block";
                    // Shown in red when there is no block or the block condition is below 30%.
                    GUI.Label(new Rect(mx + 316f, my + 5f, 134f, 24f), block,
                        vorrat.Block == 0 || vorrat.BlockZustand < 0.3f ? mittelRot : mittel);
                }
                GUI.Label(new Rect(mx + 450f, my + 5f, 95f, 24f), string.Format("{0}/{1}", vorrat.Da, vorrat.Gesamt), mittel);
            }
        }

        private static void Ausgang(float x, float y, List<TauschInfo> ausgang)
        {
            if (ausgang.Count == 0)
            {
                GUI.Label(new Rect(x + 10f, y, 540f, 28f), "Du hast nichts weggegeben.", mittel);
                return;
            }

            // Stelle computes each entry's position from the fixed start coordinates and
            // overwrites x and y through its out parameters, which is why the start values are
            // saved first.
            Blaettern(x + 280f, y, ausgang.Count);
            y += 40f;
            int nr = 0;
            float startX = x;
            float startY = y;
            foreach (TauschInfo tausch in ausgang.Skip(seite * ProSeite).Take(ProSeite))
            {
                Stelle(nr++, proSeite, startX, startY, out x, out y);
                // Status keys with no entry in statusText are shown as the raw status string.
                string status = statusText.TryGetValue(tausch.Status, out string text) ? text : tausch.Status;
                ZeileMarke(x + 10f, y, tausch.Art, tausch.TeilId);
                GUI.Label(new Rect(x + 86f, y + 4f, 292f, 24f), tausch.Anzeige, mittel);
                GUI.Label(new Rect(x + 86f, y + 24f, 292f, 20f), TauschInfo.Ziel(tausch.An) + " - " + status, mittel);
                // Knopf is evaluated first, so the button is drawn even while Tausch.Beschaeftigt
                // is true. The withdraw action is sent only when trading is not busy, and only
                // offers still in the "angeboten" state get the button.
                if (tausch.Status == "angeboten" && Knopf(new Rect(x + 400f, y + 4f, 150f, 32f), "Zurückholen", Grau) && !Tausch.Beschaeftigt)
                {
                    Tausch.Aktion(tausch.Id, "zurueckziehen");
                }
            }
        }

        private static void Einkauf(float x, float y)
        {
            // ansicht 0 is the shopping list and 1..Count picks fahrzeuge[ansicht-1]. A value past
            // the end, for example after a vehicle has left, falls back to the list.
            if (ansicht > fahrzeuge.Count)
            {
                ansicht = 0;
            }

            float knopfX = x + 10f;
            GUI.Label(new Rect(knopfX, y + 6f, 80f, 24f), "Fahrzeug:", mittel);
            knopfX += 84f;
            if (Knopf(new Rect(knopfX, y, 120f, 34f), "Einkaufsliste", ansicht == 0 ? Blau : Aus))
            {
                ansicht = 0;
                seite = 0;
                teilKaufenBestaetigen = null;
            }
            knopfX += 126f;

            int anzahl = fahrzeuge.Count;
            // The remaining row width, minus 6 px gaps, is shared equally among the tabs and
            // capped at 300. For example, FensterBreite 1000, x 0 and knopfX 220 with 3 vehicles
            // give (1000-10-220-12)/3 ≈ 252.7 px.
            float hoechstBreite = anzahl == 0 ? 0f : Mathf.Min(300f, (x + FensterBreite - 10f - knopfX - 6 * (anzahl - 1)) / anzahl);
            for (int i = 0; i < anzahl; i++)
            {
                FahrzeugInfo fahrzeug = fahrzeuge[i];
                string name = fahrzeug.Name ?? fahrzeug.Modell;
                // Vehicles that share a name get their place name appended so their tabs can be
                // told apart.
                if (fahrzeuge.Count(g => g.Name == fahrzeug.Name) > 1)
                {
                    name = name + " (" + Spiel.PlatzName(fahrzeug.Platz) + ")";
                }
                // Each tab is as wide as its text plus 28 px, but no wider than the shared
                // maximum. Longer names are shortened with Gekuerzt.
                float breite = Mathf.Min(hoechstBreite, mittel.CalcSize(new GUIContent(name)).x + 28f);
                if (Knopf(new Rect(knopfX, y, breite, 34f), Gekuerzt(name, breite - 14f), ansicht == i + 1 ? Blau : Aus))
                {
                    ansicht = i + 1;
                    seite = 0;
                    teilKaufenBestaetigen = null;
                }
                knopfX += breite + 6f;
            }

            if (ansicht == 0)
            {
                // The list view gets one row fewer than proSeite, but never fewer than 2.
                Einkaufsliste(x, y + 40f, Mathf.Max(2, proSeite - 1));
                return;
            }

            FahrzeugInfo auto = fahrzeuge[ansicht - 1];
            y += 40f;
            bool mehrereMotoren = auto.Motoren.Count > 1;
            if (mehrereMotoren)
            {
                // MotorZeile returns true while the chooser is open, and the rest of the page is
                // then skipped.
                if (MotorZeile(x, y, auto))
                {
                    return;
                }
                y += 40f;
            }

            GUI.Label(new Rect(x + 10f, y + 6f, 80f, 24f), "Teile:", mittel);
            // Umschalter returns -1 when nothing is pressed. The mode changes only when the
            // pressed choice differs from the current one.
            int wahl = Umschalter(x + 94f, y, 120f, nurTuning ? 1 : 0, nurTuning ? Gelb : Blau, "Alle Teile", "Nur Tuning");
            if (wahl >= 0 && (wahl == 1) != nurTuning)
            {
                nurTuning = wahl == 1;
                seite = 0;
                teilKaufenBestaetigen = null;
            }

            // From 1000 px upward, the parts view sits beside the toggle, indented by 366 px. On
            // narrower windows it moves one line down and loses an extra row.
            bool breit = FensterBreite >= 1000f;
            float einzug = breit ? 366f : 10f;
            float oben = breit ? y : y + 40f;
            int zeilen = Mathf.Max(2, proSeite - (breit ? 1 : 2) - (mehrereMotoren ? 1 : 0));
            if (!nurTuning)
            {
                Fahrzeug(x, oben, auto, zeilen, einzug);
                return;
            }
            if (auto.Tuning.Count == 0)
            {
                GUI.Label(new Rect(x + 10f, oben + 40f, FensterBreite - 20f, 28f), "An " + auto.Name + " ist schon alles getunt, was die Shops anbieten.", mittel);
                return;
            }
            // The tuning view passes a temporary FahrzeugInfo whose Fehlt is the tuning list and
            // whose Modell carries a "|tuning" suffix, so Fahrzeug draws the tuning parts as the
            // missing parts.
            Fahrzeug(x, oben, new FahrzeugInfo
            {
                Modell = auto.Modell + "|tuning",
                Name = auto.Name + " (Tuning)",
                Platz = auto.Platz,
                Fehlt = auto.Tuning
            }, zeilen, einzug);
        }

        private static bool MotorZeile(float x, float y, FahrzeugInfo auto)
        {
            // The key identifies the vehicle by model and place. It is used both for
            // motorWahlOffen and for entries in Spiel.MotorTausch.
            string schluessel = Spiel.MotorSchluessel(auto.Modell, auto.Platz);
            // The current engine is the chosen swap, otherwise the installed engine. If neither is
            // in the list, the first option is used, which the caller only reaches with at least
            // two engines.
            MotorWahl aktuell = auto.Motoren.FirstOrDefault(m => m.Id == (auto.MotorGewaehlt ?? auto.Motor)) ?? auto.Motoren[0];
            bool getauscht = auto.MotorGewaehlt != null;
            // motorWahlOffen holds a single key, so at most one vehicle's chooser is open at a
            // time.
            bool offen = motorWahlOffen == schluessel;

            GUI.Label(new Rect(x + 10f, y + 6f, 80f, 24f), "Motor:", mittel);
            string text = getauscht
                ? "Tausch: " + aktuell.Name + "  -  " + aktuell.Leistung
                : aktuell.Name + " (eingebaut)  -  " + aktuell.Leistung;
            text += offen ? "  -  zuklappen" : string.Format("  -  {0} weitere zur Wahl", auto.Motoren.Count - 1);
            float knopfBreite = FensterBreite - 104f;
            if (Knopf(new Rect(x + 94f, y, knopfBreite, 34f), Gekuerzt(text, knopfBreite - 14f), getauscht ? Gelb : Blau))
            {
                motorWahlOffen = offen ? null : schluessel;
            }
            if (!offen)
            {
                return false;
            }

            y += 40f;
            float zeilenBreite = FensterBreite - 20f;
            // Rows narrower than 760 px drop the torque and shrink the right column to 150 px,
            // which then shows only the cost.
            bool schmal = zeilenBreite < 760f;
            foreach (MotorWahl motor in auto.Motoren)
            {
                bool gewaehlt = motor.Id == aktuell.Id;
                bool eingebaut = motor.Id == auto.Motor;
                if (Knopf(new Rect(x + 10f, y, zeilenBreite, 31f), "", gewaehlt ? (getauscht ? Gelb : Blau) : Grau))
                {
                    // Picking the installed engine removes the swap entry instead of storing its
                    // id, which undoes the swap.
                    if (eingebaut)
                    {
                        Spiel.MotorTausch.Remove(schluessel);
                    }
                    else
                    {
                        Spiel.MotorTausch[schluessel] = motor.Id;
                    }
                    motorWahlOffen = null;
                    seite = 0;
                    teileStand = 0f;
                }

                GUI.Label(new Rect(x + 16f, y + 5f, 200f, 24f), Gekuerzt(motor.Name, 196f), mittelKnapp);
                string leistung = schmal ? motor.Leistung : motor.Leistung + "   " + motor.Drehmoment;
                float rechts = schmal ? 150 : 260;
                GUI.Label(new Rect(x + 220f, y + 5f, zeilenBreite - 220f - rechts, 24f), leistung, mittelKnapp);
                string teileText = eingebaut
                    ? "eingebaut"
                    : motor.Teile == 0
                        ? "alle Teile da"
                        : schmal
                            ? "~" + TauschInfo.Geld(motor.Kosten)
                            : string.Format("{0} Teile fehlen, ~{1}", motor.Teile, TauschInfo.Geld(motor.Kosten));
                GUI.Label(new Rect(x + zeilenBreite - rechts + 4f, y + 5f, rechts - 4f, 24f), teileText, mittelKnapp);
                y += 34f;
            }

            GUI.Label(new Rect(x + 10f, y + 6f, zeilenBreite, 48f), "Die Einkaufsliste rechnet dann mit dem gewählten Motor (ganz aufbauen am Motorständer), auch bei „Nur Tuning“. Tauschen musst du im Spiel selbst.", mittelUmbruchGrau);
            // Returning true tells Einkauf that the open chooser used the rest of the page.
            return true;
        }

        private static bool AufSpielListe(EinkaufInfo e)
        {
            // An entry matches by Id, and sized parts must also match Masse. An empty or null Id
            // never matches.
            return !string.IsNullOrEmpty(e.Id)
                && einkauf.Any(l => l.Id == e.Id && (!e.HatMasse || l.Masse == e.Masse));
        }

        private static int Umschalter(float x, float y, float breite, int aktiv, Color farbe, params string[] texte)
        {
            int gedrueckt = -1;
            for (int i = 0; i < texte.Length; i++)
            {
                // Buttons are laid out side by side with a 2 px gap. If more than one reports a
                // click in the same pass, the last one wins.
                if (Knopf(new Rect(x + i * (breite + 2f), y, breite, 34f), texte[i], i == aktiv ? farbe : Aus))
                {
                    gedrueckt = i;
                }
            }
            return gedrueckt;
        }

        private static string Gekuerzt(string text, float breite)
        {
            if (string.IsNullOrEmpty(text) || mittel.CalcSize(new GUIContent(text)).x <= breite)
            {
                return text;
            }
            // Drops one character at a time until the text plus "..." fits. The loop stops at 3
            // characters, so very narrow widths can still overflow. Trailing spaces are trimmed
            // before the ellipsis is added.
            while (text.Length > 3 && mittel.CalcSize(new GUIContent(text + "...")).x > breite)
            {
                text = text.Substring(0, text.Length - 1);
            }
            return text.TrimEnd() + "...";
        }

        private static bool Schritt(float x, float y, int nr, string titel, string text, bool dran, string knopf, Color farbe, float frei = 0f)
        {
            float knopfBreite = 230f;
            float knopfX = x + FensterBreite - 20f - knopfBreite;
            GUI.Label(new Rect(x + 10f, y + 4f, 150f, 24f), string.Format("{0}. {1}", nr, titel), dran ? mittel : mittelGrau);
            GUI.Label(new Rect(x + 164f, y + 4f, knopfX - x - 172f - frei, 24f), text, dran ? mittelKnapp : mittelGrau);
            // Short-circuit evaluation means no button is drawn for steps that are not current or
            // have no label. The method returns true only when the current step's button is
            // clicked.
            return dran && knopf != null && Knopf(new Rect(knopfX, y, knopfBreite, 30f), knopf, farbe);
        }

        private static int JaNein(float x, float y)
        {
            float knopfX = x + FensterBreite - 20f - 230f;
            // Returns 1 for yes, 0 for no and -1 for no click. The pair takes the same
            // right-aligned 230 px slot as Schritt's button.
            if (Knopf(new Rect(knopfX, y, 112f, 30f), "Ja", Gruen))
            {
                return 1;
            }
            if (Knopf(new Rect(knopfX + 118f, y, 112f, 30f), "Nein", Rot))
            {
                return 0;
            }
            return -1;
        }

        private static void Einkaufsliste(float x, float y, int zeilen)
        {
            if (einkauf.Count == 0)
            {
                GUI.Label(new Rect(x + 10f, y + 40f, 540f, 28f), "Die Einkaufsliste des Spiels ist leer.", mittel);
                GUI.Label(new Rect(x + 10f, y + 66f, 540f, 44f), "Teile kommen im Inventar mit Rechtsklick darauf,\nam Fahrzeug mit X.", mittel);
                return;
            }

            int stueck = 0;
            int summe = 0;
            foreach (EinkaufInfo eintrag in einkauf)
            {
                stueck += eintrag.Menge;
                summe += eintrag.Summe;
            }

            float blaetternY = y;
            GUI.Label(new Rect(x + 10f, y + 6f, 270f, 24f), string.Format("{0} Einträge, {1} Teile", einkauf.Count, stueck), mittel);

            // An empty kaufPlanFuer marks a plan that belongs to the shopping list. While such a
            // plan is shown, both buttons are hidden. Quantities below 1 are planned as 1.
            if (!PlanFuer("") && Knopf(new Rect(x + FensterBreite - 250f, y, 230f, 34f), "Alles kaufen ...", Gruen))
            {
                kaufPlan = KaufPlanMachen(einkauf.Select(z => (z, Math.Max(1, z.Menge))).ToList(), true);
                kaufPlanFuer = "";
                listeLeerenFragen = false;
            }
            if (!PlanFuer(""))
            {
                // Clearing needs two clicks. The first only arms listeLeerenFragen, and the second
                // removes every entry, working through a snapshot taken with ToList.
                if (Knopf(new Rect(x + FensterBreite - 426f, y, 170f, 34f), listeLeerenFragen ? "Leeren – wirklich?" : "Liste leeren", listeLeerenFragen ? Rot : Grau) && !Tausch.Beschaeftigt)
                {
                    if (!listeLeerenFragen)
                    {
                        listeLeerenFragen = true;
                    }
                    else
                    {
                        int geleert = 0;
                        foreach (EinkaufInfo eintrag in einkauf.ToList())
                        {
                            Spiel.VonEinkaufsliste(eintrag, Math.Max(1, eintrag.Menge));
                            geleert++;
                        }
                        listeLeerenFragen = false;
                        teileStand = 0f;
                        Tausch.Meldung = string.Format("Einkaufsliste geleert ({0} Einträge).", geleert);
                    }
                }
            }

            y += 40f;
            if (PlanFuer(""))
            {
                // The shown plan takes space above the rows, so two rows are given up, keeping at
                // least one.
                y = KaufPlanZeigen(x, y);
                zeilen = Mathf.Max(1, zeilen - 2);
            }

            Blaettern(x + 280f, blaetternY, einkauf.Count, zeilen * spalten);
            wunschAuto = null;
            int nr = 0;
            float startX = x;
            float startY = y;
            foreach (EinkaufInfo eintrag in einkauf.Skip(seite * zeilen * spalten).Take(zeilen * spalten))
            {
                Stelle(nr++, zeilen, startX, startY, out x, out y);
                Teilezeile(x, y, eintrag, string.Format("{0}x", eintrag.Menge), true);
            }

            x = startX;
            // The footer goes below the tallest column, which has min(nr, zeilen) rows.
            y = startY + Mathf.Min(nr, zeilen) * Zeile;
            // The value returned by AlleAusShopKnopf is used as the width of the price label.
            float frei = AlleAusShopKnopf(x, y, einkauf);
            GUI.Label(new Rect(x + 10f, y + 6f, frei, 24f), "Höchstens " + TauschInfo.Geld(summe) + " (Listenpreis, der Shop zieht Rabatt ab).", mittelKnapp);
        }

        private static bool PlanFuer(string wofuer)
        {
            return kaufPlan != null && kaufPlanFuer == wofuer;
        }

        private static List<PlanZeile> KaufPlanMachen(List<(EinkaufInfo, int)> teile, bool vonListe)
        {
            List<PlanZeile> plan = new List<PlanZeile>();
            foreach ((EinkaufInfo z, int menge) in teile)
            {
                PlanZeile zeile = new PlanZeile { Z = z, VonListe = vonListe };
                int stueck = Math.Max(1, menge);
                // Parts that allow more than one size are not planned. They get the reason "Grösse
                // prüfen" and no purchase.
                if (z.HatMasse && z.ErlaubteMasse.Count > 1)
                {
                    zeile.Grund = "Grösse prüfen";
                    plan.Add(zeile);
                    continue;
                }

                int preis = Spiel.SpielPreis(z, stueck, out string grund);
                // The per-unit shop price is the upper bound for market offers. For example, 300
                // for 3 pieces gives 100, and only offers strictly cheaper than that are taken.
                float jeStueck = preis > 0 ? (float)preis / stueck : float.MaxValue;
                if (preis > 0 && (Spiel.SelbstKaufbar(z) == null || !z.HatMasse))
                {
                    // Keeps item offers for the same part from other players that are not already
                    // in korb. For sized parts, the size must also pass MassPasst. Offers not for
                    // sale count as price 0, so they come first. For example, needing 3 at 100
                    // each with offers at 0, 80, 90 and 120 takes 0, 80 and 90, for a MarktPreis
                    // of 170.
                    List<TauschInfo> angebote = Tausch.Markt
                        .Where(t => t.Art == "item" && t.TeilId == z.Id && t.Von != Tausch.Spielername && !korb.Contains(t.Id))
                        .Where(t => !z.HatMasse || MassPasst(t, z))
                        .OrderBy(t => t.Verkauf ? t.Preis.GetValueOrDefault() : 0)
                        .Where(t => (t.Verkauf ? t.Preis.GetValueOrDefault() : 0) < jeStueck)
                        .Take(stueck)
                        .ToList();
                    zeile.MarktIds = angebote.Select(t => t.Id).ToList();
                    zeile.MarktPreis = angebote.Sum(t => t.Verkauf ? t.Preis.GetValueOrDefault() : 0);
                    // An offer counts as used when its Zustand is below 0.995. An offer without
                    // Zustand counts as new.
                    zeile.MarktGebraucht = angebote.Count(t => t.Zustand.GetValueOrDefault(1f) < 0.995f);
                }

                // Whatever the market does not cover is bought in the shop. A negative price means
                // the shop could not price the part, and its reason is kept. When the market
                // covers part of the need, the shop is asked again for just the rest, for example
                // 1 piece of 3.
                int rest = stueck - zeile.MarktIds.Count;
                if (rest > 0)
                {
                    if (preis < 0)
                    {
                        zeile.Grund = grund;
                    }
                    else
                    {
                        zeile.SpielStueck = rest;
                        zeile.SpielPreis = rest == stueck ? preis : Spiel.SpielPreis(z, rest, out _);
                        if (zeile.SpielPreis < 0)
                        {
                            zeile.SpielStueck = 0;
                            zeile.Grund = "Preis nicht lesbar";
                        }
                    }
                }
                plan.Add(zeile);
            }

            // Logs the totals for shop, market and parts that cannot be bought, with their ids and
            // reasons.
            MelonLogger.Msg(
                string.Format("Kaufplan: {0} Stk Spiel-Shop ({1} CR), ", plan.Sum(p => p.SpielStueck), plan.Sum(p => p.SpielPreis))
                + string.Format("{0} Stk Mitspieler ({1} CR), ", plan.Sum(p => p.MarktIds.Count), plan.Sum(p => p.MarktPreis))
                + string.Format("{0} Sorten nicht: {1}", plan.Count(p => p.Grund != null),
                    string.Join("; ", plan.Where(p => p.Grund != null).Select(p => p.Z.Id + " " + p.Grund))));
            return plan;
        }

        private static bool MassPasst(TauschInfo t, EinkaufInfo z)
        {
            // The size is taken from the second element of the first Angaben entry that has at
            // least two elements. An offer without one never matches.
            string angabe = t.Angaben?
                .Where(a => a != null && a.Count > 1)
                .Select(a => a[1])
                .FirstOrDefault();
            if (string.IsNullOrEmpty(angabe))
            {
                return false;
            }
            // Rims match by prefix, for example "16 Zoll…". Tyres must equal the full
            // "Breite/Profil RGroesse" text, for example 205/55 R16.
            if (z.IstFelge)
            {
                return angabe.StartsWith(string.Format("{0} Zoll", z.Groesse));
            }
            return angabe == string.Format("{0}/{1} R{2}", z.Breite, z.Profil, z.Groesse);
        }
    }
}
