/*
 * Draws the on-screen task panel for the current build or engine race, and the build-order window
 * with its three tabs (board, mine, races). AufgabenZeichnen gets the running race from UhrRennen
 * and looks up the player's matching order. It uses the last stored check only when that check
 * belongs to the car now shown; otherwise it lists placeholder rows. The text helpers turn each
 * wish (kind, target value, actual value as JSON tokens) into a label and a short suffix for what
 * is missing. BauauftraegeReiter refreshes cached state held in static fields of the partial class
 * and hands drawing to BauMeine, BauRennenAnsicht or BauBrett.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace CMS21_Multiplayer
{
    internal static partial class Oberflaeche
    {
        // Meine Aufgabe auf dem Schirm: Name, Wünsche mit ✓/✗ nach dem letzten
        // Spiegel. H blendet aus.
        private static void AufgabenZeichnen(float flaecheBreite, float flaecheHoehe)
        {
            // Nothing is measured or drawn while the panel is hidden, so the styles below stay
            // uncreated until it is first shown.
            if (!AufgabenSichtbar) return;
            var r = UhrRennen();
            // b is null when no orders are loaded, Meine is null or no order has the race's id; p
            // and geprueftesAuto then stay null and frisch is false.
            var b = Tausch.Bauauftraege?.Meine?.FirstOrDefault(x => x.Id == r.BauauftragId);
            StileAnlegen();
            // The three styles are created together on the first drawn frame and reused
            // afterwards, so testing aufgabenTitel alone is enough.
            if (aufgabenTitel == null)
            {
                aufgabenTitel = new GUIStyle(GUI.skin.label)
                    { fontSize = 16, fontStyle = FontStyle.Bold, wordWrap = true };
                aufgabenTitel.normal.textColor = new Color(0.55f, 0.8f, 1f);
                aufgabenZeile = new GUIStyle(GUI.skin.label) { fontSize = 14, wordWrap = true };
                aufgabenZeile.normal.textColor = Color.white;
                aufgabenKlein = new GUIStyle(GUI.skin.label) { fontSize = 12, wordWrap = true };
                aufgabenKlein.normal.textColor = new Color(0.75f, 0.77f, 0.82f);
            }
            // Ok codes used when drawing: 1 met (green ✓), 0 failed (red ✗), -1 not yet known
            // (grey ·), -2 notice (amber !).
            var zeilen = new System.Collections.Generic.List<(string T, int Ok)>();
            BauPruefung p = null;
            if (b != null) Tausch.BauPruefungen.TryGetValue(b.Id, out p);
            string geprueftesAuto = null;
            if (b != null) Tausch.BauGeprueftesAuto.TryGetValue(b.Id, out geprueftesAuto);
            // A check counts only if it was taken of the car now shown: a check stored for one car
            // no longer counts once another car is shown, and the placeholder rows come back.
            bool frisch = p != null && aufgabenAutoText != null && geprueftesAuto == aufgabenAutoText;
            if (r.Motor)
            {
                // Engine races have no car to compare, so the check is taken from the race's own
                // order id; a null id becomes an empty key.
                if (p == null)
                    Tausch.BauPruefungen.TryGetValue(r.BauauftragId ?? "", out p);
                // For engine races any stored check counts as current, whatever car text it was
                // stored with.
                frisch = p != null;
            }
            // The model wish is left out because the header line already names the model; a wish
            // whose Erfuellt is null is listed as failed (0).
            if (frisch)
                foreach (var w in p.Wuensche.Where(w => w.Art != "modell"))
                    zeilen.Add(((w.Text ?? w.Art) + IstText(w), w.Erfuellt == true ? 1 : 0));
            else if (r.Motor)
            {
                // Motor: der Prüfer rechnet auf dem Ständer - Einbau, Teilstand,
                // Tuning-Wert, bleibt das Lager zu. Ergebnis kommt mit "Prüfen".
                zeilen.Add(("Leer auf dem Ständer (nach dem Start)", -1));
                zeilen.Add(("Alle Teile eingebaut", -1));
                zeilen.Add(("Alle Teile 100 %", -1));
                if (r.MotorTuningText != null) zeilen.Add((r.MotorTuningText, -1));
                zeilen.Add(("Lagerhalle nicht angefasst", -1));
                zeilen.Add(("Nichts von Mitspielern bekommen", -1));
            }
            else
            {
                // The only row judged here: the find counts as reported as soon as the race has at
                // least one plate in Kennzeichen.
                zeilen.Add(("Fund vom Schrottplatz gemeldet", r.Kennzeichen.Count > 0 ? 1 : 0));
                zeilen.Add(("Mechanik 100 %", -1));
                zeilen.Add(("Karosserie 100 %", -1));
                foreach (var g in r.Bedingungen)
                    zeilen.Add((g.Text ?? g.Art, -1));
                zeilen.Add(("Lagerhalle nicht angefasst", -1));
                zeilen.Add(("Nichts von Mitspielern bekommen", -1));
            }
            // The player's own entry in the race standings, matched by race id and player name;
            // null when the race or the name is not listed.
            var mein = Tausch.BauRennenStand.Rennen
                .FirstOrDefault(x => x.Id == r.Id)?.Teilnehmer
                .FirstOrDefault(t => t.Name == Tausch.Spielername);
            // Verstöße: −5 P, kein Preisgeld
            if ((mein?.Verstoss != null) || MotorRennen.VerstossGesehen(r.Id))
                Ersetzen(zeilen, "Lagerhalle",
                    ("Lagerhalle angefasst – −5 Punkte, kein Preisgeld", 0));
            // A reported trade violation replaces the placeholder row with the server's text and
            // marks it failed.
            if (mein?.VerstossTausch != null)
                Ersetzen(zeilen, "Nichts von Mitspielern",
                    (mein.VerstossTausch + " – −5 Punkte, kein Preisgeld", 0));
            // Exactly one status line is chosen: engine race, no car in the workshop, a check not
            // yet taken for this car, or a current check.
            string statusText;
            if (r.Motor)
            {
                // Motor-Rennen: was fehlt, liest der Mod am Ständer
                if (MotorRennen.Stand != null &&
                    MotorRennen.Stand.TryGetValue("fehlt", out var fo) &&
                    fo is System.Collections.Generic.List<string> fl &&
                    fl.Count > 0 &&
                    (Tausch.BauRennenStand.Rennen.FirstOrDefault(x => x.Id == r.Id)
                       ?.Teilnehmer.FirstOrDefault(t => t.Name == Tausch.Spielername)?.Leer == true))
                    zeilen.Add(("Fehlt: " + string.Join(", ",
                        fl.Take(5)) + (fl.Count > 5 ? $" … (+{fl.Count - 5})" : ""), -2));
                // The check timestamp is read under the same lock on aufgabenGeprueft used
                // elsewhere; it stays default when there is no order or no entry.
                DateTime pz = default;
                if (b != null) lock (aufgabenGeprueft) aufgabenGeprueft.TryGetValue(b.Id, out pz);
                // Age of the check in seconds, -1 when there is none; for example 130 s gives "vor
                // 2 min" and 45 s gives "vor 45 s".
                int pAlt = pz == default ? -1 : (int)(DateTime.Now - pz).TotalSeconds;
                // Only a current check whose Erfuellt is true produces the hand-in message;
                // otherwise the mod's hint (or a waiting text) plus the age, if known.
                statusText = frisch && p.Erfuellt
                    ? "Alles erfüllt – in F8 › Rennen abliefern!"
                    : (MotorRennen.Hinweis ?? "Motorständer wird gelesen …") +
                      (pAlt >= 0
                          ? " · geprüft " + (pAlt < 60 ? $"vor {pAlt} s" : $"vor {pAlt / 60} min")
                          : "");
            }
            else if (aufgabenAutoText == null)
                statusText = r.Kennzeichen.Count == 0
                    ? "Zuerst einen " + r.ModellName + " auf dem Schrottplatz kaufen."
                    : "Rennauto nicht in der Werkstatt – stell es auf einen Platz.";
            else if (!frisch)
                statusText = aufgabenAutoText + ": wird geprüft …";
            else
            {
                // This branch runs only when frisch is true outside an engine race, which needs p
                // and therefore b to be non-null, so b.Id is safe here.
                DateTime pz; lock (aufgabenGeprueft) aufgabenGeprueft.TryGetValue(b.Id, out pz);
                int pAlt = pz == default ? -1 : (int)(DateTime.Now - pz).TotalSeconds;
                // Without a timestamp the age reads "eben" instead of being left out.
                statusText = p.Erfuellt
                    ? "Alles erfüllt – in F8 abliefern!"
                    : aufgabenAutoText + " · geprüft " +
                      (pAlt < 0 ? "eben" : (pAlt < 60 ? $"vor {pAlt} s" : $"vor {pAlt / 60} min"));
            }
            // Handicaps are appended as an amber notice row after all wish rows and the violation
            // replacements.
            if (r.Handicaps.Count > 0)
                zeilen.Add(("Handicap: " + string.Join(", ",
                    r.Handicaps.Select(h => Handicap.Name(h.Art))), -2));
            // The panel takes 30 % of the area's width, capped at 360 px: 1000 px wide gives 300,
            // 1920 px gives 360.
            float breite = Mathf.Min(360f, flaecheBreite * 0.30f);
            float innen = breite - 24f;
            aufgabenBreite = breite;
            string kopf = $"{(r.Motor ? "Motor-Rennen" : "Bau-Rennen")} #{r.Id} · {r.ModellName}";
            // The total height is added up before drawing because the background is drawn first;
            // each term mirrors a dy step below, plus 2 px of extra top and 10 px of bottom
            // padding.
            float hoehe = 12f + aufgabenTitel.CalcHeight(new GUIContent(kopf), innen) + 6f;
            foreach (var z in zeilen)
                hoehe += aufgabenZeile.CalcHeight(new GUIContent("✓  " + z.T), innen - 4f) + 2f;
            hoehe += 8f + aufgabenKlein.CalcHeight(new GUIContent(statusText), innen) + 4f
                   + 18f + 10f;
            // The panel starts 12 % down the area, but never higher than 70 px from the top.
            float x = 12f, y = Mathf.Max(70f, flaecheHoehe * 0.12f);
            // Dark, mostly opaque rectangle with 8 px rounded corners behind all the text.
            GUI.DrawTexture(new Rect(x, y, breite, hoehe), Texture2D.whiteTexture,
                ScaleMode.StretchToFill, false, 0f, new Color(0.07f, 0.08f, 0.11f, 0.82f), 0f, 8f);
            float dy = y + 10f;
            float zh = aufgabenTitel.CalcHeight(new GUIContent(kopf), innen);
            GUI.Label(new Rect(x + 12f, dy, innen, zh), kopf, aufgabenTitel);
            dy += zh + 6f;
            // The tint per row changes GUI.color; the old value is put back after the loop so
            // later GUI drawing is not coloured.
            var alt = GUI.color;
            foreach (var z in zeilen)
            {
                GUI.color = z.Ok == 1 ? new Color(0.55f, 0.95f, 0.55f)
                          : z.Ok == 0 ? new Color(1f, 0.55f, 0.5f)
                          : z.Ok == -2 ? new Color(1f, 0.80f, 0.4f)
                          : new Color(0.85f, 0.86f, 0.9f);
                // The mark follows the same Ok codes as the colour; any code other than 1, 0 or -2
                // gets the grey dot.
                string mark = z.Ok == 1 ? "✓" : z.Ok == 0 ? "✗" : z.Ok == -2 ? "!" : "·";
                float zh2 = aufgabenZeile.CalcHeight(new GUIContent(mark + "  " + z.T), innen - 4f);
                GUI.Label(new Rect(x + 12f, dy, innen, zh2), mark + "  " + z.T, aufgabenZeile);
                dy += zh2 + 2f;
            }
            GUI.color = alt;
            dy += 8f;
            float sh = aufgabenKlein.CalcHeight(new GUIContent(statusText), innen);
            // A fully met check is shown in the larger bold title style, every other status in the
            // small grey one.
            var gstil = frisch && p.Erfuellt ? aufgabenTitel : aufgabenKlein;
            GUI.Label(new Rect(x + 12f, dy, innen, sh + 4f), statusText, gstil);
            dy += sh + 4f;
            GUI.Label(new Rect(x + 12f, dy, innen, 18f),
                r.Motor
                    ? "H: ausblenden  ·  Abgabe in F8 › Rennen"
                    : "H: ausblenden  ·  Abgabe in F8",
                aufgabenKlein);
        }

        /// <summary>
        /// True only for a non-empty part id equal to the model string.
        /// </summary>
        private static bool BauModellPasst(string modell, string teilId)
        {
            return !string.IsNullOrEmpty(teilId) && teilId == modell;
        }

        /// <summary>
        /// Race kinds are checked before budget, and budget before difficulty; any Stufe other than
        /// leicht or mittel is shown as "schwer".
        /// </summary>
        private static string BauStufeName(BauauftragInfo b)
        {
            if (b.Art == "motorrennen") return "Motor";
            if (b.Art == "rennen") return "Rennen";
            if (b.IstBudget) return "Budget";
            return b.Stufe == "leicht" ? "leicht" : b.Stufe == "mittel" ? "mittel" : "schwer";
        }

        /// <summary>
        /// Colours follow the same order as BauStufeName: races red, budget blue, leicht green,
        /// mittel yellow, everything else red.
        /// </summary>
        private static Color BauStufeFarbe(BauauftragInfo b)
        {
            if (b.Art == "rennen" || b.Art == "motorrennen") return Rot;
            if (b.IstBudget) return Blau;
            return b.Stufe == "leicht" ? Gruen : b.Stufe == "mittel" ? Gelb : Rot;
        }

        /// <summary>
        /// Turns a fraction into a whole percent, e.g. 0.857 becomes "86 %"; a null or non-numeric
        /// token makes the cast throw and shows "?".
        /// </summary>
        private static string BauProzent(JToken t)
        {
            try { return Math.Round((double)t * 100) + " %"; }
            catch (Exception) { return "?"; }
        }

        // Die Wünsche eines Auftrags so, wie das Brett, Meine und die Prüftabelle
        // sie zeigen
        private static string BauWunschText(BauWunsch w)
        {
            // Known kinds get fixed labels; unknown kinds fall through to the default branch
            // below.
            switch (w.Art)
            {
                case "modell":
                    return "Modell";
                case "mechanik_min":
                    return "Mechanik mind. " + BauProzent(w.Wert);
                case "karosserie_min":
                    return "Karosserie mind. " + BauProzent(w.Wert);
                case "bereich_min":
                    // Area ids are translated through bauBereichName; an unknown or null area
                    // falls back to the raw Bereich value.
                    return (bauBereichName.TryGetValue(w.Bereich ?? "", out var b) ? b : w.Bereich)
                        + " mind. " + BauProzent(w.Wert);
                case "vollstaendig":
                    return "Vollständig";
                case "ausgerichtet":
                    return "Ausgerichtet (Räder + Scheinwerfer)";
                case "originalfarbe":
                    return "Originalfarbe";
                case "fluessigkeiten":
                    return "Flüssigkeiten voll";
                case "schilder":
                    return "Nummernschilder dran";
                case "gewaschen":
                    return "Gewaschen (aussen + innen)";
                case "original":
                    return "Original (kein Tuning)";
                case "tuning_min":
                    // The tuning target must cast to int; a token that does not cast leaves the
                    // label as plain "Tuning".
                    try { return "Tuning mind. " + TauschInfo.Geld((int)w.Wert); }
                    catch (Exception) { return "Tuning"; }
                case "motor":
                    return "Motor: " + Spiel.Teilname((string)w.Wert);
                case "etappe_gestrippt":
                    return "Etappe: gestrippt + wieder aufgebaut";
                default:
                    // Substring(7) strips the "etappe_" prefix, so "etappe_x" names stage x;
                    // "etappe_gestrippt" is caught by its own case first.
                    if (w.Art != null && w.Art.StartsWith("etappe_"))
                        return "Etappe: " + Etappen.Name(w.Art.Substring(7)) + " zerlegt + zusammengebaut";
                    // Any other kind shows the server's text, or the kind itself when there is no
                    // text.
                    return w.Text ?? w.Art;
            }
        }

        // Was das Auto dazu hat - hinter dem Wunsch, nur wenn es fehlt
        private static string BauIst(BauWunsch w)
        {
            // Unmet stage wishes get the stage hint first, unless the actual state starts with
            // "zerlegt", which the value line below already explains.
            if (w.Art != null && w.Art.StartsWith("etappe_") && w.Erfuellt != true)
            {
                string z = w.Ist?.Type == JTokenType.String ? (string)w.Ist : null;
                // "zerlegt (Werte-Teil 22, noch 4 Teile aus)" hat die Wert-Zeile schon:
                // nicht doppelt. Alle anderen Zustände: fehlend, draußen, eingebaut falsch.
                string grund = z != null && z.StartsWith("zerlegt") ? null : Etappen.Hinweis(w.Art.Substring(7));
                if (grund != null) return " (" + grund + ")";
            }
            // With no actual value there is nothing to show, which also covers met wishes that
            // have no stage hint.
            if (w.Ist == null || w.Ist.Type == JTokenType.Null) return "";
            // Every cast below can throw on an unexpected token type; any failure yields an empty
            // suffix instead of breaking the frame.
            try
            {
                switch (w.Art)
                {
                    case "mechanik_min":
                    case "karosserie_min":
                        return " (ist " + BauProzent(w.Ist) + ")";
                    case "tuning_min":
                    case "original":
                        return " (ist " + TauschInfo.Geld((int)w.Ist) + ")";
                    case "vollstaendig":
                        // Ist is the number of parts taken off: 0 shows nothing, 3 shows " (3
                        // ausgebaut)".
                        return (int)w.Ist == 0 ? "" : " (" + (int)w.Ist + " ausgebaut)";
                    case "motor":
                        return w.Erfuellt == true ? "" : " (ist " + Spiel.Teilname((string)w.Ist) + ")";
                    case "ausgerichtet":
                    case "gewaschen":
                        return w.Erfuellt == true ? "" : " (fehlt: " + (string)w.Ist + ")";
                    case "fluessigkeiten":
                        if (w.Erfuellt == true) return "";
                        // The missing fluids come as one comma list; with four entries "a, b, c,
                        // d" the suffix reads "fehlt: a, b + 2 weitere".
                        var fl = ((string)w.Ist ?? "").Split(new[] { ", " },
                            StringSplitOptions.RemoveEmptyEntries);
                        return fl.Length <= 2 ? " (fehlt: " + string.Join(", ", fl) + ")"
                            : " (fehlt: " + fl[0] + ", " + fl[1] + $" + {fl.Length - 2} weitere)";
                    case "schilder":
                        return w.Erfuellt == true ? "" : " (" + (string)w.Ist + " dran)";
                    default:
                        if (w.Art != null && w.Art.StartsWith("etappe_"))
                        {
                            if (w.Erfuellt == true) return "";
                            // Pulls the count from "noch N Teile"; an Ist ending in "noch 4 Teile
                            // aus" gives " (zerlegt ✓, noch 4 aus)", any other text is shown as it
                            // is.
                            var mz = System.Text.RegularExpressions.Regex.Match(
                                (string)w.Ist ?? "", @"noch (\d+) Teile");
                            return mz.Success
                                ? " (zerlegt ✓, noch " + mz.Groups[1].Value + " aus)"
                                : " (" + (string)w.Ist + ")";
                        }
                        return "";
                }
            }
            catch (Exception) { return ""; }
        }

        // Der Auftraggeber samt Ort - außer der Ort steht schon im Namen
        private static string BauAuftraggeber(BauauftragInfo b)
        {
            // Without a place, only the client's name is shown, even if that name is null.
            if (string.IsNullOrEmpty(b.Ort)) return b.Auftraggeber;
            return (b.Auftraggeber ?? "").Contains(b.Ort) ? b.Auftraggeber : b.Auftraggeber + ", " + b.Ort;
        }

        /// <summary>
        /// Time left until a UTC time string; a value that Tausch.ZeitUtc turns into
        /// DateTime.MinValue is shown as "?".
        /// </summary>
        private static string BauRest(string utc)
        {
            DateTime ziel = Tausch.ZeitUtc(utc);
            if (ziel == DateTime.MinValue) return "?";
            TimeSpan rest = ziel - DateTime.UtcNow;
            // Under one minute, including times already past, shows "gleich".
            if (rest.TotalMinutes < 1) return "gleich";
            // From 48 h on, days plus leftover hours: 50 h 30 min gives "2 Tage 2 h"; 5 h 40 min
            // gives "5 h", 40 min gives "40 Min".
            if (rest.TotalHours >= 48) return ((int)rest.TotalDays) +
                (rest.Hours > 0 ? " Tage " + rest.Hours + " h" : " Tage");
            if (rest.TotalHours >= 1) return (int)rest.TotalHours + " h";
            return (int)rest.TotalMinutes + " Min";
        }

        // ---- Ansicht -----------------------------------------------------

        // Drei Reiter: Brett, Meine, Rennen - Farbe am Knopf, Hinweis daneben.
        private static void BauauftraegeReiter(float x, float y)
        {
            var info = Tausch.Bauauftraege;
            // Only accepted orders count as the player's; other statuses are ignored for both the
            // tab choice and the limit.
            var meine = info.Meine.Where(b => b.Status == "angenommen").ToList();
            float breite = FensterBreite - 20f;
            // The first tab is chosen once; after that bauSicht only changes when a tab button is
            // clicked.
            if (!bauSeiteGewaehlt)
            {
                // wer schon Aufträge hat, landet bei Meine
                bauSicht = meine.Count > 0 ? 1 : 0;
                bauSeiteGewaehlt = true;
            }
            // The set of available models is read once; while the game returns null it stays null,
            // and null counts every model as available.
            if (bauModelle == null)
            {
                var v = Spiel.VerfuegbareAutos();
                if (v != null) bauModelle = new HashSet<string>(v);
            }
            // Workshop cars are fetched at most every 2 s of unscaled time; outside the workshop
            // the list is empty.
            if (Time.unscaledTime - bauWerkstattStand > 2f)
            {
                bauWerkstattStand = Time.unscaledTime;
                bauWerkstatt = Spiel.InWerkstatt ? Spiel.WerkstattAutos() : new List<TeilInfo>();
            }

            // Race and branch orders do not count toward MaxAngenommen, so this number differs
            // from meine.Count.
            int angenommen = meine.Count(b => b.Art != "rennen" && b.Art != "motorrennen"
                                              && b.Art != "filiale");
            // Counted races are open ones and running ones the player has joined.
            int rennen = Tausch.BauRennenStand.Rennen.Count(r => r.Status == "offen"
                                              || (r.Status == "laeuft" && r.Dabei));
            // The tab buttons are 140 px wide with a 14 px gap.
            if (Knopf(new Rect(x + 10, y, 140, 30), $"Brett ({info.Brett.Count})",
                    bauSicht == 0 ? Blau : Grau)) bauSicht = 0;
            if (Knopf(new Rect(x + 154, y, 140, 30),
                    $"Meine ({angenommen}/{info.MaxAngenommen})",
                    bauSicht == 1 ? Blau : Grau)) bauSicht = 1;
            if (Knopf(new Rect(x + 298, y, 140, 30), $"Rennen ({rennen})",
                    bauSicht == 2 ? Blau : Grau)) bauSicht = 2;
            GUI.Label(new Rect(x + 448, y + 4, breite - 438, 24),
                bauSicht == 1
                    ? "Auto in die Werkstatt stellen, dann \"Prüfen\". Lohn = Verkaufswert × Prämie oder der feste Betrag."
                    : bauSicht == 2
                        ? "Alle bauen dasselbe Auto (Schrottplatz) oder denselben Motor (Ständer) – wer zuerst abliefert, gewinnt."
                        : "Wer zuerst annimmt, baut. Frist 7 Tage, zurückgeben jederzeit.", mittelGrau);
            // Tab content starts 40 px below the buttons.
            y += 40;
            if (bauSicht == 1) BauMeine(x, y, breite, meine);
            else if (bauSicht == 2) BauRennenAnsicht(x, y, breite);
            else BauBrett(x, y, breite, info, angenommen);
        }

        // Kopfzeile eines Auftrags: eine Zeile, sonst schiebt Meine die Knöpfe um
        private static void BauKopf(float x, float y, float breite, BauauftragInfo b, float rechts)
        {
            // Difficulty badge: a 64 × 22 px rounded patch with the level name on it; the title
            // gets the width left after subtracting rechts.
            GUI.DrawTexture(new Rect(x + 10, y + 3, 64, 22), Texture2D.whiteTexture,
                ScaleMode.StretchToFill, false, 0, BauStufeFarbe(b), 0, 4);
            GUI.Label(new Rect(x + 10, y + 3, 64, 22), BauStufeName(b), markeStil);
            GUI.Label(new Rect(x + 82, y + 1, breite - 82 - rechts, 26),
                b.Titel + "  –  " + BauAuftraggeber(b) + "  ·  " + BauLohnText(b), mittelKnapp);
        }

        // Wofür der Auftrag bezahlt
        private static string BauLohnText(BauauftragInfo b)
        {
            // Race kinds name what they pay out; other orders show the fixed budget amount or the
            // premium factor with two decimals.
            if (b.Art == "rennen") return "Verkaufswert, Erster +50 %";
            if (b.Art == "motorrennen") return "Erster: Startgelder + 50 % Neupreis";
            // A missing budget amount is shown as 0.
            return b.IstBudget ? "zahlt " + TauschInfo.Geld((int)(b.Betrag ?? 0))
                                : $"Prämie ×{b.Praemie:0.00}";
        }

        // Das Modell so, wie das Spiel es nennt
        private static string BauModellText(BauauftragInfo b)
        {
            // Budget orders name the vehicle class and how many models fit; others use the game's
            // name only when there is exactly one model.
            if (b.IstBudget) return $"{b.FahrzeugartName} ({b.Modelle.Count} Modelle)";
            return b.Modelle.Count != 1 ? b.Titel : Spiel.SpielAutoname(b.Modelle[0]);
        }

        private static string BauModellNamen(BauauftragInfo b)
        {
            // Only models the game has are named, without duplicates; with 7 names four are shown,
            // then "und 3 weitere".
            var spiel = b.Modelle.Where(m => bauModelle == null || bauModelle.Contains(m))
                .Select(Spiel.SpielAutoname).Distinct().ToList();
            return string.Join(", ", spiel.Take(4)) +
                (spiel.Count > 4 ? $" und {spiel.Count - 4} weitere" : "");
        }

        // Das Brett: offene Aufträge mit Laufzeit, Modellen, Wünschen und DLC-Vermerk
        private static void BauBrett(float x, float y, float breite,
            BauauftraegeInfo info, int angenommen)
        {
            // An empty board shows one notice line and no cards.
            if (info.Brett.Count == 0)
            {
                GUI.Label(new Rect(x + 10, y, breite, 28f),
                    "Gerade hängt kein Auftrag am Brett - alle paar Stunden kommt ein neuer.", mittel);
                return;
            }
            foreach (var b in info.Brett)
            {
                // Cards are not scrolled: drawing stops once the next 120 px card would run past
                // inhaltUnten, and the rest stay hidden.
                if (y > inhaltUnten - 114) return;
                GUI.DrawTexture(new Rect(x + 10, y, breite, 120), Texture2D.whiteTexture,
                    ScaleMode.StretchToFill, false, 0, new Color(1, 1, 1, 0.06f), 0, 4);
                // Counts the order's models that are installed; with no model set known, all
                // count.
                int davon = bauModelle == null ? b.Modelle.Count
                    : b.Modelle.Count(bauModelle.Contains);
                var knopfFeld = new Rect(x + breite - 160, y + 2, 160, 28);
                BauKopf(x, y, breite, b, 330);
                GUI.Label(new Rect(x + breite - 330, y + 3, 166, 24),
                    "noch " + BauRest(b.VerfaelltAm), mittelGrau);
                // No installed model blocks accepting first; then the limit; only then the accept
                // button, which does nothing while Tausch is busy.
                if (davon == 0)
                    Knopf(knopfFeld, "DLC fehlt", Aus);
                else if (angenommen >= info.MaxAngenommen)
                {
                    // At the limit the button only posts a message pointing to Meine.
                    if (Knopf(knopfFeld, $"Schon {info.MaxAngenommen}", Grau))
                        Tausch.Meldung = $"Höchstens {info.MaxAngenommen} Bauaufträge gleichzeitig - " +
                            "F8, Bauaufträge, Meine.";
                }
                else if (Knopf(knopfFeld, "Annehmen", Gruen) && !Tausch.Beschaeftigt)
                    Tausch.BauauftragAnnehmen(b);
                GUI.Label(new Rect(x + 16, y + 28, breite - 12, 42), b.Text, mittelUmbruchGrau);
                // The DLC note appears only when some, but not all, models are missing; with none
                // installed the button already says so.
                string ohne = davon < b.Modelle.Count && davon > 0
                    ? $"  ({b.Modelle.Count - davon} Modelle ohne DLC)" : "";
                // Bei Budget-Aufträgen steht die Fahrzeugart vor den Wünschen
                string wunsch = string.Join("  ·  ",
                    (b.IstBudget ? new[] { b.FahrzeugartName } : new string[0])
                        .Concat(b.Wuensche.Select(BauWunschText)));
                GUI.Label(new Rect(x + 16, y + 70, breite - 12, 24),
                    "Modelle: " + BauModellNamen(b), mittelKnapp);
                GUI.Label(new Rect(x + 16, y + 94, breite - 12, 24),
                    "Wünsche: " + wunsch + ohne, mittelKnapp);
                // 126 px per card: 120 px card plus a 6 px gap.
                y += 126;
            }
        }
    }
}
