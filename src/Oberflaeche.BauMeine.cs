/*
 * Draws the player's build orders as stacked cards with Unity's immediate-mode GUI, followed by a
 * short list of finished orders, and provides text and condition helpers for races. Each card
 * either sends engine races to the race view through bauSicht, or lists the matching workshop cars
 * and lets the player cycle through them, check, deliver or return the order through Tausch calls.
 * Check results and the text of the checked car are read from Tausch by order id. Delivery is only
 * forwarded when that check passed for the car currently selected. Returning an order needs a
 * second click, which is tracked in bauZurueckBestaetigen.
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
        /// Lays out cards from y downward; y is a local copy that each card advances, and it also
        /// places the finished-order list below the cards.
        /// </summary>
        private static void BauMeine(float x, float y, float breite, List<BauauftragInfo> meine)
        {
            // An empty list shows a hint and pushes y down by 34, so the finished orders start
            // below the hint.
            if (meine.Count == 0)
            {
                GUI.Label(new Rect(x + 10, y, breite, 28f), "Du hast gerade keinen Bauauftrag - siehe \"Brett\".", mittel);
                y += 34;
            }

            foreach (var a in meine)
            {
                // Stops once less than 100 px remain above inhaltUnten; any later orders are not
                // drawn in this frame.
                if (y > inhaltUnten - 100) break;

                // Motorrennen prüft die Rennkarte
                if (a.Art == "motorrennen")
                {
                    GUI.DrawTexture(new Rect(x + 10, y, breite, FavoritHoehe),
                        Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0,
                        new Color(1, 1, 1, 0.08f), 0, 4);
                    BauKopf(x, y, breite, a, 190);
                    GUI.Label(new Rect(x + breite - 180, y + 3, 176, 24), "Frist: " + BauRest(a.Frist), mittelGrau);
                    GUI.Label(new Rect(x + 16, y + 34, breite - 200, 24), "Prüfen und Abliefern auf der Rennkarte – der Motor bleibt bei dir.", mittelKnapp);
                    if (Knopf(new Rect(x + breite - 180, y + 32, 180, 28f), "Zum Rennen", Blau))
                    {
                        bauSicht = 2;
                    }
                    // Engine races take a fixed 72 px and skip the rest of the loop, so they never
                    // get car selection, check or return buttons here.
                    y += 72;
                    continue;
                }

                // Keeps the workshop cars that fit any of the order's models, in bauWerkstatt
                // order; wahl indexes into this list.
                var teile = bauWerkstatt.Where(t => a.Modelle.Any(m => BauModellPasst(m, t.Id))).ToList();
                BauPruefung pruefung;
                // Leaves pruefung null when the order has never been checked, which decides which
                // wish list and row count apply.
                Tausch.BauPruefungen.TryGetValue(a.Id, out pruefung);
                string geprueftesAuto;
                Tausch.BauGeprueftesAuto.TryGetValue(a.Id, out geprueftesAuto);

                // Wunschliste zweispaltig - ohne Prüfung kommt das Modell als
                // eigene Zeile dazu
                var liste = pruefung != null ? pruefung.Wuensche : a.Wuensche;
                // Two wishes share a row, rounded up. Unchecked with 3 wishes: 3 + 1 model line =
                // 4, and (4 + 1) / 2 = 2 rows. Checked with 3 wishes: (3 + 1) / 2 = 2 rows.
                int wunschZeilen = ((pruefung != null ? liste.Count : liste.Count + 1) + 1) / 2;
                // With 2 wish rows, the card is FavoritHoehe + 48 + 8 px tall.
                float kartenHoehe = FavoritHoehe + wunschZeilen * 24 + 8;

                GUI.DrawTexture(new Rect(x + 10, y, breite, kartenHoehe), Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0,
                    new Color(1, 1, 1, 0.08f), 0, 4);
                BauKopf(x, y, breite, a, 190);
                GUI.Label(new Rect(x + breite - 180, y + 3, 176, 24), "Frist: " + BauRest(a.Frist), mittelGrau);

                float zeile = y + 30;
                int gemerkt;
                // The selected car is remembered per order id and starts at the first car.
                int wahl = bauAutoWahl.TryGetValue(a.Id, out gemerkt) ? gemerkt : 0;
                if (teile.Count == 0)
                {
                    // Im Lager liegt kein Auto dieses Auftrags
                    string namen = BauModellNamen(a);
                    string passt = a.Modelle.Count > 1 && namen.Length > 0 ? "  Passt: " + namen : "";
                    GUI.Label(new Rect(x + 16, zeile + 4, breite - 200, 24), "Kein passendes Auto in der Werkstatt." + passt, mittelRot);
                }
                else
                {
                    // Resets a stored index that no longer fits, for example index 2 after the
                    // list shrank to 2 cars.
                    if (wahl >= teile.Count) wahl = 0;
                    var teil = teile[wahl];
                    string platz = Spiel.PlatzName(teil.Stellplatz).Replace("Hebebuehne", "Hebebühne");
                    string knopfText = teile.Count > 1
                        ? $"{platz}: {teil.Name} ({wahl + 1}/{teile.Count}) ▸"
                        : platz + ": " + teil.Name;
                    // Only cycles when there is more than one car; (wahl + 1) % Count wraps
                    // around, so with 3 cars index 2 goes to 0. The new choice is drawn from the
                    // next frame on.
                    if (Knopf(new Rect(x + 16, zeile, 300, 30), knopfText, Grau) && teile.Count > 1)
                    {
                        bauAutoWahl[a.Id] = (wahl + 1) % teile.Count;
                    }

                    // Knopf is evaluated first, so the button is still drawn while Tausch is busy;
                    // clicks are simply ignored then.
                    if (Knopf(new Rect(x + 322, zeile, 100, 30), "Prüfen", Blau) && !Tausch.Beschaeftigt)
                    {
                        Tausch.BauauftragPruefen(a, teil);
                    }

                    // Requires a passed check whose recorded car text equals the selected car's
                    // text, so switching to another car after checking turns the button grey
                    // again.
                    bool geprueftGut = pruefung != null && pruefung.Erfuellt && geprueftesAuto == Tausch.BauAutoText(teil);
                    if (Knopf(new Rect(x + 428, zeile, 120f, 30), "Abliefern", geprueftGut ? Gruen : Grau) && !Tausch.Beschaeftigt)
                    {
                        if (geprueftGut)
                        {
                            Tausch.BauauftragAbliefern(a, teil);
                        }
                        else
                        {
                            // A click without a passed check only sets a message telling the
                            // player to check first.
                            Tausch.Meldung = "Erst \"Prüfen\" - abliefern geht, wenn alle Wünsche erfüllt sind.";
                        }
                    }
                }

                var rueckRect = new Rect(x + breite - 180, zeile, 180, 30);
                // A single stored id means only one order can await return confirmation at a time.
                if (bauZurueckBestaetigen == a.Id)
                {
                    if (Knopf(new Rect(rueckRect.x, rueckRect.y, 100, rueckRect.height), "Ja, zurück", Rot) && !Tausch.Beschaeftigt)
                    {
                        // The confirmation state is cleared before the return call is made.
                        bauZurueckBestaetigen = null;
                        Tausch.BauauftragZurueckgeben(a);
                    }
                    if (Knopf(new Rect(rueckRect.x + 104, rueckRect.y, 76, rueckRect.height), "Nein", Grau))
                    {
                        bauZurueckBestaetigen = null;
                    }
                }
                else if (Knopf(rueckRect, "Zurückgeben", Grau))
                {
                    bauZurueckBestaetigen = a.Id;
                    // Race entries ("rennen") get a drop-out question, and all other orders get
                    // the return question; the text appears as the Tausch message.
                    string was = a.Art == "rennen" ? "Aus dem Rennen um den " + a.Titel + " aussteigen? Dein Auto behältst du." : $"Bauauftrag \"{a.Titel}\" zurückgeben? Er geht ohne Strafe ans Brett zurück.";
                    Tausch.Meldung = was;
                }

                // Modell vorneweg, dann die Wünsche - zweispaltig
                var verbleibend = pruefung != null ? pruefung.Wuensche : new[] { new BauWunsch { Art = "modell" } }.Concat(a.Wuensche).ToList();
                // Without a check, a synthetic "modell" wish is placed in front so the model shows
                // first, which matches the extra line counted in wunschZeilen.
                float wunschOben = y + 66;
                float wunschBreit = (breite - 20) / 2;
                for (int i = 0; i < verbleibend.Count; i++)
                {
                    var w = verbleibend[i];
                    string wText = BauWunschText(w);
                    if (w.Art == "modell") wText = (a.IstBudget ? "Art: " : "Modell: ") + BauModellText(a);
                    // A null Erfuellt means not yet checked: a bullet in the normal style. True
                    // gives a tick, and false gives a cross in red.
                    GUIStyle wStil = !w.Erfuellt.HasValue ? mittelKnapp : (w.Erfuellt.Value ? mittelKnapp : mittelRot);
                    string haekchen = !w.Erfuellt.HasValue ? "•" : (w.Erfuellt.Value ? "✓" : "✗");

                    // Column is i % 2 and row is i / 2, so i = 3 lands in the right column of the
                    // second row.
                    var wunschRect = new Rect(x + 20 + (i % 2) * wunschBreit, wunschOben + (i / 2) * 24, wunschBreit - 10, 24);

                    // Fulfilled wishes are tinted green, and the colour is reset to white straight
                    // after so later drawing is not tinted.
                    if (w.Erfuellt == true) GUI.color = new Color(0.55f, 0.95f, 0.55f);
                    GUI.Label(wunschRect, haekchen + " " + wText + BauIst(w), wStil);
                    GUI.color = Color.white;
                }

                // Das zuletzt geprüfte Auto
                if (pruefung != null && geprueftesAuto != null)
                {
                    // The checked car text only shows when both a check result and a car text
                    // exist.
                    GUI.Label(new Rect(x + 556, y + 34, 300, 24), "geprüft: " + geprueftesAuto, mittelGrau);
                }

                y += kartenHoehe + 8;
            }

            // Bis zu drei erledigte Aufträge unten anhängen
            foreach (var a in Tausch.Bauauftraege.Meine.Where(b => b.Status != "angenommen").Take(3).ToList())
            {
                if (y > inhaltUnten - 26) break;
                // Known statuses map to readable text, and any other status is shown as it is. A
                // missing wage shows as "?".
                string was = a.Status == "abgeliefert" ? "abgeliefert - Lohn " + (a.Lohn.HasValue ? TauschInfo.Geld(a.Lohn.Value) : "?") : a.Status == "zurueckgegeben" ? "zurückgegeben" : a.Status == "abgelaufen" ? "Frist abgelaufen" : a.Status;
                GUI.Label(new Rect(x + 16, y, breite - 12, 24), a.Titel + " – " + BauAuftraggeber(a) + ": " + was, mittelGrau);
                y += 26;
            }
        }

        /// <summary>
        /// Whole days win when the hours are at least 24 and divide evenly: 24 gives "1 Tag" and 48
        /// gives "2 Tage". 36 gives "36 Std.", or "36 Stunden" with lang. 0 gives "0 Std.".
        /// </summary>
        public static string RennzeitText(int stunden, bool lang = false)
        {
            if (stunden >= 24 && stunden % 24 == 0)
            {
                int tage = stunden / 24;
                return $"{tage} Tag{(tage == 1 ? "" : "e")}";
            }
            if (!lang) return $"{stunden} Std.";
            return $"{stunden} Stunde{(stunden == 1 ? "" : "n")}";
        }

        /// <summary>
        /// Needs the completeness flag plus every rennenFertig flag; an empty rennenFertig counts
        /// as all set.
        /// </summary>
        static bool RennenKomplett => rennenVollstaendig && rennenFertig.All(x => x);

        static List<string> RennenHandicapListe()
        {
            // Keeps a handicap when the flag at the same index in rennenHandicap is set, so both
            // must line up in order and length.
            return RennenHandicaps.Where((h, i) => rennenHandicap[i]).ToList();
        }

        /// <summary>
        /// Choice 0 means any tuning and 1 means original. From 2 on, it indexes RennenTuning
        /// shifted by 2, so choice 3 reads RennenTuning[1].
        /// </summary>
        static string RennenTuningText(int wahl)
        {
            if (wahl == 1) return "Original (kein Tuning)";
            if (wahl == 0) return "Tuning: egal";
            return "Tuning mind. " + TauschInfo.Geld(RennenTuning[wahl - 2]);
        }

        /// <summary>
        /// Builds one dictionary per selected condition, each with an "art" key; only the
        /// minimum-tuning entry also carries "wert". Stage conditions are named "etappe_" plus the
        /// stage name.
        /// </summary>
        static List<Dictionary<string, object>> RennenBedingungen()
        {
            var b = new List<Dictionary<string, object>>();
            if (rennenVollstaendig) b.Add(new Dictionary<string, object> { ["art"] = "vollstaendig" });
            if (rennenTuningWahl == 1) b.Add(new Dictionary<string, object> { ["art"] = "original" });
            if (rennenTuningWahl >= 2) b.Add(new Dictionary<string, object> { ["art"] = "tuning_min", ["wert"] = RennenTuning[rennenTuningWahl - 2] });
            for (int i = 0; i < RennenFertigArten.Length; i++)
                if (rennenFertig[i]) b.Add(new Dictionary<string, object> { ["art"] = RennenFertigArten[i] });
            for (int i = 0; i < Etappen.Namen.Length; i++)
                if (rennenEtappen[i]) b.Add(new Dictionary<string, object> { ["art"] = "etappe_" + Etappen.Namen[i] });
            return b;
        }

        static string RennenStufeText(string stufe)
        {
            // Any stufe other than "leicht" or "mittel" gets the hard text.
            if (stufe == "leicht") return "leicht: F4 gesperrt";
            if (stufe == "mittel") return "mittel: F3, F4, F6, F7 gesperrt";
            return "hard: alles ausser F8 gesperrt, auch die Wunschmarke";
        }

        static string RennenStufeText(string stufe, bool motor)
        {
            // Without an engine, this uses the plain overload; with an engine, "leicht" has its
            // own text.
            if (!motor) return RennenStufeText(stufe);
            if (stufe == "leicht") return "leicht: F4 gesperrt, F7 Einkauf offen";
            return "hard: alles ausser F8 gesperrt – nur der Ingame-Shop";
        }

        /// <summary>
        /// The model name only appears when it is known and r.Dabei is true; otherwise the text
        /// says it is drawn at the start. A handicap sentence is appended only when there are
        /// handicaps.
        /// </summary>
        static string RennenPruefText(BauRennenInfo r)
        {
            string handicap = r.Handicaps.Count > 0
                ? "  Handicap (die ganze Rennzeit aus): " + string.Join(", ", r.Handicaps.Select(h => h.Text)) + "."
                : "";
            // The engine variant lists the stand, parts list, condition and tuning checks; a null
            // MotorTuningText falls back to the drawn-at-start wording.
            if (r.Motor)
                return "Geprüft bei der Abgabe: Motor " + ((r.ModellName != null && r.Dabei) ? r.ModellName : "(wird beim Start gezogen)") +
                    " auf dem Ständer  ·  nach dem Start einmal leer gesehen (nur Block)  ·  jedes Teil der Stückliste eingebaut  ·  alle Teile 100 %  ·  " +
                    (r.MotorTuningText ?? "Tuning: wird beim Start gezogen") + "  ·  Vor dem Start: Inventar leer (F7 › Lager). Im Rennen: Lagerhalle zu (einlagern geht, herausnehmen nicht) und nichts von Mitspielern annehmen – je −5 Punkte, kein Preisgeld." + handicap;
            // The car variant appends each condition's text with the same separator before the
            // closing rules.
            return "Geprüft bei der Abgabe: Modell " + ((r.ModellName != null && r.Dabei) ? r.ModellName : "(wird beim Start gezogen)") +
                "  ·  Mechanik 100 %  ·  Karosserie 100 % – die Zustandswerte aus dem Datenblatt des Spiels  ·  nach dem Start auf dem Schrottplatz gekauft (Fund gemeldet)" +
                string.Concat(r.Bedingungen.Select(b => "  ·  " + b.Text)) +
                ".  Vor dem Start: Inventar leer (F7 › Lager). Im Rennen: Lagerhalle zu (einlagern geht, herausnehmen nicht) und nichts von Mitspielern annehmen – je −5 Punkte, kein Preisgeld. Tipp: „Prüfen“ bei deinem Auftrag zeigt jeden Punkt." + handicap;
        }
    }
}
