/*
 * Carries out single steps of a running Schript against the game, and builds a few race texts for
 * the UI. Each step reads the shared run state lauf (Schritt, Zaehler, Stufe, Notiz, Ausgegeben)
 * and closes with SchrittErledigt and a summary, or with SchriptEnde and a reason. Under angModus,
 * several steps handle one item per call, count it in lauf.Zaehler and return without closing, so
 * the step stays open. Otherwise they do all the work in one call. Several steps call
 * Spiel.Speichern once something changed and end the Schript if that fails. Small nested helpers
 * match wildcard patterns, read and set window tint, redraw a car and describe a body part for the
 * log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelonLoader;
using UnityEngine;

namespace CMS21_Multiplayer
{
    internal static partial class Oberflaeche
    {
        // Die Bremsscheibe eines Fehlteile-Schritts: 1 bis 8 sind die Tuning-Scheiben der Reihe nach.
        private static string BremsName(int bremse)
        {
            // Clamps the step's number into 1..length and then subtracts one to get the index. So
            // 0 gives the first disc, and 12 with eight entries gives the last. The suffix is
            // whatever follows the id's last underscore; with no underscore, LastIndexOf gives -1,
            // so the whole id is used.
            string id = Spiel.BremsscheibenTuning[Mathf.Clamp(bremse, 1, Spiel.BremsscheibenTuning.Length) - 1];
            return Spiel.Teilname(id) + " (" + id.Substring(id.LastIndexOf('_') + 1) + ")";
        }

        // Ein Teilnehmer in der Karte: vor dem Start, ob er gezahlt hat und bereit ist, danach Funde und Etappen.
        private static string TeilnehmerText(BauRennenInfo r, BauRennenTeilnehmer t, List<string> verlangt)
        {
            // An open race shows only the name and its hint. Otherwise the parts are added only
            // when they apply, and the parentheses appear only if at least one was added.
            if (r.Status == "offen") return Du(t.Name) + TeilnehmerHinweis(t);
            var teile = new List<string>();
            if (!r.Motor && t.Funde > 0) teile.Add(t.Funde == 1 ? "1 Fund" : t.Funde + " Funde");
            // Counts how many required stages are in the participant's list. With three required
            // and two reached, this reads "Etappen 2/3".
            if (verlangt.Count > 0) teile.Add($"Etappen {verlangt.Count(t.Etappen.Contains)}/{verlangt.Count}");
            if (!string.IsNullOrEmpty(t.Verstoss)) teile.Add("Verstoss");
            return Du(t.Name) + (teile.Count > 0 ? " (" + string.Join(", ", teile) + ")" : "");
        }

        /// <summary>Eine Abgabe im Motor-Rennen abschicken und ansagen: zurück kommen das Rennen und die Ansage.</summary>
        internal static async Task<(BauRennenInfo Rennen, (string Text, bool Sieger) Ansage)> RennenAnsagen(Func<Task<MotorAbgabe>> abgeben)
        {
            // The Lohn is shown in the text for winners and non-winners alike. Only a winner's
            // text is spoken, and the caller gets the race, the text and the flag either way.
            MotorAbgabe a = await abgeben();
            string text = a.Sieger
                ? $"Als Erster abgeliefert – {TauschInfo.Geld(a.Lohn)} und alle Startgelder!"
                : $"Abgeliefert – {TauschInfo.Geld(a.Lohn)}.";
            // Die Stimme spricht am Hauptstrang.
            if (a.Sieger) await Mod.AufHaupt(() => { Stimme.Sagen(text); return 0; });
            return (a.Rennen, (text, a.Sieger));
        }

        // ---------------------------------------------------------------- Schript-Schritte

        /// <summary>Schript-Schritt: Teile ab <c>ab</c> % ins Lager <c>lager</c> (0 = das gewählte); beim Angestellten in seine Einheit.</summary>
        private static void SchrittEinlagern(int ab, int lager)
        {
            // The one-based step number used in every message of this step.
            int nr = lauf.Schritt + 1;
            // Compares with true, so any other answer, such as no answer, lets the step go on.
            if (Spiel.LagerFensterOffen(true) == true) { SchriptEnde($"Schritt {nr}: das Lagerfenster des Spiels ist offen – bitte erst schliessen."); return; }
            string fehler;
            if (angModus)
            {
                int ein = AngKiste.Einraeumen(out fehler);
                if (fehler != null) { SchriptEnde($"Fehler bei Schritt {nr}: {fehler}"); return; }
                SchrittErledigt(ein == 0 ? "nichts einzuräumen." : $"{ein} Stück nach {AngKiste.EinheitName} eingeräumt.");
                return;
            }
            // lager counts from 1, and LagerWaehlen takes the zero-based index and returns the
            // storage chosen before it, or a negative value if the storage is locked. lager 2
            // selects index 1. With lager 0, the current choice stays and vorher stays -1.
            int vorher = -1;
            if (lager > 0 && (vorher = Spiel.LagerWaehlen(lager - 1)) < 0) { SchriptEnde($"Schritt {nr}: Lager {lager} ist noch nicht freigeschaltet."); return; }
            string ziel = Spiel.LagerZiel();
            if (ziel == null) { SchriptEnde($"Schritt {nr}: Kein Lager gefunden – einmal das Lager im Spiel öffnen."); return; }
            // Takes loose parts that are not cars and not already stored. Their condition is
            // rounded to a percent and must be at least ab. For example, 0.756 gives 76, which
            // passes ab 75. With ab 0, all of them are taken.
            var rohe = Spiel.Teile().Where(t => !t.IstAuto && !t.ImLager && (ab <= 0 || Mathf.RoundToInt(t.Zustand * 100) >= ab)).ToList();
            int n = 0;
            fehler = null;
            // The finally block puts back the earlier storage even if InsLager throws. That
            // happens only when a storage was picked here and it differs from the one chosen
            // before.
            try { if (rohe.Count > 0) n = Spiel.InsLager(rohe, out fehler); }
            // Danach wieder das vorher gewählte Lager.
            finally { if (lager > 0 && vorher != lager - 1) Spiel.LagerWaehlen(vorher); }
            // Saves only if something moved. A failed save is reported ahead of any error from
            // InsLager, and the parts already moved stay where they are.
            if (n > 0 && !Spiel.Speichern()) { SchriptEnde($"Schritt {nr}: Speichern ging nicht – bitte im Spiel speichern."); return; }
            if (fehler != null) { SchriptEnde($"Fehler bei Schritt {nr}: {fehler}"); return; }
            SchrittErledigt(n == 0 ? (ab > 0 ? $"nichts ab {ab} % im Inventar." : "nichts im Inventar.") : $"{n} Stück nach {ziel} gelegt.");
        }

        /// <summary>
        /// Schript-Schritt: was am Auto auf dem Platz fehlt (platz -1: am Motor auf dem Ständer), erst aus
        /// dem Lager holen, den Rest im Spiel-Shop oder bei Mitspielern kaufen. Bei Stufen und Varianten
        /// nimmt er die Bremsscheibe <c>bremse</c> (0 keine) und die Stufe <c>stufe</c> (0 keine).
        /// Der Angestellte kauft nicht: was ihm fehlt, meldet er.
        /// </summary>
        private static void SchrittFehlteile(int platz, bool nurTuning, int bremse, int stufe, bool felgen, bool reifen, bool innen)
        {
            var l = lauf;
            int nr = l.Schritt + 1;
            string wer;
            FahrzeugInfo f;
            // A negative place means the engine stand. The engine there must be one Motorvorlagen
            // knows, and its list of parts is built from what is fitted and from nurTuning.
            if (platz < 0)
            {
                wer = "Motorständer";
                string motor = Spiel.MotorAufStaender(out var eingebaut);
                if (motor == null || !Motorvorlagen.Bekannt(motor)) { SchriptEnde($"Schritt {nr}: Auf dem Motorständer steht kein bekannter Motor."); return; }
                f = Spiel.MotorStueckliste(motor, eingebaut, nurTuning);
            }
            else
            {
                wer = Spiel.PlatzName(platz).Replace("Hebebuehne", "Hebebühne");
                if (Spiel.AutoAufStellplatz(platz) == null) { SchriptEnde($"Schritt {nr}: Auf {wer} steht kein Auto."); return; }
                // Takes the first entry for this place. If there is none, f stays null and the
                // step works on an empty list.
                f = Spiel.FehlendeTeile(platz).FirstOrDefault(x => x.Platz == platz);
            }
            // Tuning variants count only if they are the chosen brake disc; bremse 0 picks none.
            // Other choice lines count only if StufenId matches and its first group equals stufe
            // as text, so stufe 2 accepts an id whose group is "2". A null id never counts.
            bool gewaehlt(string id) => id != null && (Spiel.IstTuningVariante(id)
                ? bremse > 0 && id == Spiel.BremsscheibenTuning[Mathf.Min(bremse, Spiel.BremsscheibenTuning.Length) - 1]
                : stufe > 0 && StufenId.Match(id) is { Success: true } m && m.Groups[1].Value == stufe.ToString());
            // For a car with nurTuning the Tuning list is used. The engine stand's list already
            // took nurTuning into account, so Fehlt is used there. Places, satisfied lines and
            // unwanted rims, tyres, interior and choices are dropped.
            var zeilen = (f == null ? new List<EinkaufInfo>() : platz >= 0 && nurTuning ? f.Tuning : f.Fehlt)
                .Where(e => !e.IstPlatz && e.NochNoetig > 0 && (felgen || !e.IstFelge) && (reifen || !e.IstReifen)
                    && (innen || e.Art != "interior") && (!e.Wahl || gewaehlt(e.Id)))
                .ToList();
            // The employee buys nothing. Missing sorts are remembered and noted, and the step
            // finishes with no purchase text.
            if (angModus)
            {
                if (zeilen.Count > 0)
                {
                    AngFehlteileMerken(zeilen.Select(e => e.Name), zeilen);
                    l.Notiz.Add($"{zeilen.Count} Sorten fehlen in Kiste und Lager – besorgen musst du");
                }
                FehlteileFertig(wer, null, "");
                return;
            }
            // 1. aus dem Lager, solange sein Fenster zu ist
            bool ausLager = zeilen.Any(e => e.ImLager > 0) && Spiel.LagerFensterOffen(false) != true;
            if (ausLager)
            {
                int geholt = Spiel.AusLager(zeilen.Where(e => e.ImLager > 0), out string nicht);
                if (geholt > 0) l.Notiz.Add($"{geholt} aus dem Lager geholt");
                if (nicht != null) l.Notiz.Add(nicht.TrimEnd('.'));
            }
            // 2. kaufen, was dann noch fehlt
            var kauf = zeilen.Select(e => (e, e.NochNoetig - (ausLager ? Math.Min(e.ImLager, e.NochNoetig) : 0)))
                .Where(z => z.Item2 > 0).ToList();
            if (kauf.Count == 0) { FehlteileFertig(wer, null, ""); return; }
            List<PlanZeile> plan = KaufPlanMachen(kauf, false);
            // Plan lines with a Grund cannot be bought. The text names the first three of them and
            // adds an ellipsis when there are more.
            var nichtZuKaufen = plan.Where(p => p.Grund != null).ToList();
            string rest = nichtZuKaufen.Count == 0 ? "" : $" {nichtZuKaufen.Count} Sorten nicht zu kaufen: "
                + string.Join(", ", nichtZuKaufen.Take(3).Select(p => p.Z.Name)) + (nichtZuKaufen.Count > 3 ? " …" : "") + ".";
            int kosten = plan.Sum(p => p.SpielPreis + p.MarktPreis);
            // If not a single piece can be bought from the game or from players, the step ends
            // with only the unbuyable note and spends nothing.
            if (plan.All(p => p.SpielStueck + p.MarktIds.Count == 0)) { FehlteileFertig(wer, null, rest); return; }
            // The full cost must be on the account before anything is bought.
            if (kosten > Spiel.Geld) { SchriptEnde($"Schritt {nr}: Die Fehlteile kosten {TauschInfo.Geld(kosten)}, auf dem Konto sind {TauschInfo.Geld(Spiel.Geld)}."); return; }
            Action kaufen = () =>
            {
                // Ausgegeben grows by what the game shop took plus the planned market prices.
                string text = KaufPlanKaufen(plan, out int bezahlt, out int markt);
                l.Ausgegeben += bezahlt + plan.Sum(p => p.MarktPreis);
                // Ware von Mitspielern kommt erst mit dem Abgleich – kurz warten, bevor es weitergeht.
                if (markt > 0) { l.Wartet = true; l.WartenAb = Time.unscaledTime; }
                FehlteileFertig(wer, text, rest);
            };
            // Buys at once only within the Schript budget. With a budget of 10000, 8000 already
            // spent and a cost of 3000, the total is 11000, so the step asks. The purchase waits
            // in l.Ja and runs only if answered yes.
            if (l.Ausgegeben + kosten <= l.S.Budget) { kaufen(); return; }
            l.Frage = $"Fehlteile für {wer} kosten {TauschInfo.Geld(kosten)}. Das geht über das Budget ("
                + $"{TauschInfo.Geld(l.Ausgegeben)} von {TauschInfo.Geld(l.S.Budget)} schon ausgegeben) – trotzdem kaufen?";
            l.Ja = kaufen;
            Tausch.Meldung = "Schript " + l.S.Name + " wartet: Budget erreicht – in F4 „Ja“ oder „Nein“.";
        }

        /// <summary>Schript-Schritt: Baugruppen im Inventar zerlegen – was 1 nur Stossdämpfer, 2 nur Räder, sonst beide.</summary>
        private static void SchrittZerlegen(int was)
        {
            // was 1 passes true and false, so only shock absorbers are taken apart. was 2 passes
            // false and true, so only wheels are. Any other value does both.
            int n = Spiel.GruppenZerlegen(was != 2, was != 1, out int teile, out string fehler);
            if (fehler != null) { SchriptEnde($"Fehler bei Schritt {lauf.Schritt + 1}: {fehler}"); return; }
            SchrittErledigt(n == 0 ? "nichts zu zerlegen." : $"{n} Baugruppen in {teile} Teile zerlegt.");
        }

        /// <summary>
        /// Schript-Schritt: Federbeine (was != 2) und Räder (was != 1) aus losen Teilen bauen; der
        /// Angestellte baut je Handgriff eins.
        /// </summary>
        private static void SchrittZusammenbauen(int was)
        {
            var l = lauf;
            int nr = l.Schritt + 1;
            string fehler = null;
            if (angModus)
            {
                // A strut comes first unless was is 2. A wheel is tried only if no strut was
                // built, there was no error, and was is not 1. So each call builds at most one
                // group.
                GroupItem g = was != 2 ? Zusammenbau.EinFederbein(out fehler) : null;
                if (g == null && fehler == null && was != 1) g = Zusammenbau.EinRad(out fehler);
                if (fehler != null) { SchriptEnde($"Fehler bei Schritt {nr}: {fehler}"); return; }
                // One group was built; the step returns open so the next call builds the next one.
                if (g != null) { l.Zaehler++; MelonLogger.Msg("Zusammenbauen: " + Zusammenbau.GruppeText(g)); return; }
                // Nothing more to build: the game is saved if any group was counted, and then the
                // step closes with the total.
                if (l.Zaehler > 0 && !Spiel.Speichern()) { SchriptEnde($"Schritt {nr}: Speichern ging nicht – bitte im Spiel speichern."); return; }
                SchrittErledigt(l.Zaehler == 0 ? "nichts zusammenzubauen." : $"{l.Zaehler} Baugruppen zusammengebaut.");
                return;
            }
            int federbeine = 0, raeder = 0, ohneFeder = 0, ohneReifen = 0;
            if (was != 2) federbeine = Zusammenbau.AlleFederbeine(out ohneFeder, out fehler);
            // Wheels are built only if the struts gave no error.
            if (fehler == null && was != 1) raeder = Zusammenbau.AlleRaeder(out ohneReifen, out fehler);
            // Saves before checking the error, so groups built before a failure are kept in the
            // save.
            if (federbeine + raeder > 0 && !Spiel.Speichern()) { SchriptEnde($"Schritt {nr}: Speichern ging nicht – bitte im Spiel speichern."); return; }
            if (fehler != null) { SchriptEnde($"Fehler bei Schritt {nr}: {fehler}"); return; }
            var text = new List<string>();
            if (was != 2) text.Add($"{federbeine} Federbeine" + (ohneFeder > 0 ? $" ({ohneFeder} Dämpfer ohne Feder und Kappe)" : ""));
            if (was != 1) text.Add($"{raeder} Räder" + (ohneReifen > 0 ? $" ({ohneReifen} Felgen ohne passenden Reifen)" : ""));
            // "Nothing" is reported only when nothing was built and no shock absorber or rim was
            // left without its match.
            SchrittErledigt(federbeine + raeder == 0 && ohneFeder + ohneReifen == 0 ? "nichts zusammenzubauen." : string.Join(", ", text) + " gebaut.");
        }

        /// <summary>Schript-Schritt: alle eigenen Räder auswuchten; der Angestellte eins je Handgriff.</summary>
        private static void SchrittAuswuchten()
        {
            var l = lauf;
            int nr = l.Schritt + 1;
            if (angModus)
            {
                // One wheel per call; when none is left, the code falls through to saving and
                // closing with the count so far.
                GroupItem g = Zusammenbau.EinRadAuswuchten();
                if (g != null) { l.Zaehler++; MelonLogger.Msg("Auswuchten: " + Zusammenbau.GruppeText(g)); return; }
            }
            else l.Zaehler = Zusammenbau.AlleAuswuchten();
            if (l.Zaehler > 0 && !Spiel.Speichern()) { SchriptEnde($"Schritt {nr}: Speichern ging nicht – bitte im Spiel speichern."); return; }
            SchrittErledigt(l.Zaehler == 0 ? "kein Rad auszuwuchten." : $"{l.Zaehler} Räder ausgewuchtet.");
        }

        /// <summary>Schript-Schritt: alle Motoren im Inventar in Einzelteile zerlegen.</summary>
        private static void SchrittMotorenZerlegen()
        {
            // Returns the number of engines and, through teile, how many parts they gave.
            int n = Spiel.MotorenZerlegen(out int teile, out string fehler);
            if (fehler != null) { SchriptEnde($"Fehler bei Schritt {lauf.Schritt + 1}: {fehler}"); return; }
            SchrittErledigt(n == 0 ? "kein Motor im Inventar." : $"{n} Motoren in {teile} Teile zerlegt.");
        }

        /// <summary>
        /// Schript-Schritt: die Mechanik des Autos auf dem Platz ausbauen, mit <c>bereich</c> nur diesen
        /// Bereich (siehe AutoZerlegen.Bereiche). Erst die Flüssigkeiten ablassen, dann Runde um Runde,
        /// bis nichts mehr abgeht; der Angestellte nimmt je Handgriff ein Teil.
        /// </summary>
        private static void SchrittAutoZerlegen(int platz, string bereich)
        {
            var l = lauf;
            int nr = l.Schritt + 1;
            string ort = Spiel.PlatzName(platz).Replace("Hebebuehne", "Hebebühne");
            var auto = Spiel.AutoAufStellplatz(platz);
            if (auto == null) { SchriptEnde($"Schritt {nr}: Auf {ort} steht kein Auto."); return; }
            // Stufe 0 marks the first call of this step. It checks for a locked car, drains
            // fluids, clears the list of parts in the way, and sets Stufe 1 so later calls skip
            // all of this.
            if (l.Stufe == 0)
            {
                string gesperrt = AutoZerlegen.Gesperrt(auto);
                if (gesperrt != null) { SchriptEnde($"Schritt {nr}: Auf {ort} steht {gesperrt} – das wird nicht zerlegt."); return; }
                var gelassen = AutoZerlegen.Ablassen(auto, bereich);
                if (gelassen.Count > 0) l.Notiz.Add(string.Join(", ", gelassen) + " abgelassen");
                AutoZerlegen.ImWeg.Clear();
                l.Stufe = 1;
            }
            // Each call runs one round. Under angModus the limit argument is 1, otherwise 0. ab is
            // the number of parts removed, and ein is how many are still mounted.
            int ab = AutoZerlegen.Runde(auto, out int ein, bereich, angModus ? 1 : 0);
            l.Zaehler += ab;
            // While a round still removes parts, the step stays open and only shows progress. It
            // closes on the first round that removes nothing.
            if (ab > 0) { Tausch.Meldung = "Schript " + l.S.Name + ": Auto zerlegen läuft … " + l.Zaehler + " Teile"; return; }
            if (l.Zaehler > 0 && !Spiel.Speichern()) { SchriptEnde($"Schritt {nr}: Speichern ging nicht – bitte im Spiel speichern."); return; }
            MelonLogger.Msg($"Auto zerlegen {auto.carToLoad} ({ort}, bereich {bereich ?? "-"}): {l.Zaehler} Teile, noch {ein} dran - {AutoZerlegen.Uebrig(auto)}");
            var text = new List<string> { l.Zaehler == 0 ? "nichts mehr abzubauen" : $"{l.Zaehler} Teile ausgebaut" };
            if (ein > 0) text.Add($"{ein} bleiben dran");
            // Parts taken off because they were in the way are listed once each.
            if (AutoZerlegen.ImWeg.Count > 0) text.Add("dafür mit ab: " + string.Join(", ", AutoZerlegen.ImWeg.Distinct()));
            text.AddRange(l.Notiz);
            SchrittErledigt(string.Join(", ", text) + ".");
        }

        // ---------------------------------------------------------------- Helfer der Schritte

        // Suche mit Platzhaltern: * beliebig viel, ? ein Zeichen, irgendwo im Text, ohne Gross/klein.
        private static class Muster
        {
            /// <summary>
            /// Escapes the pattern, then turns the escaped * and ? back into .* and a single dot.
            /// The match is not anchored, so it hits anywhere; "brem*" matches "Bremsscheibe"
            /// regardless of case. A null text is matched as empty.
            /// </summary>
            public static bool Trifft(string text, string muster) =>
                System.Text.RegularExpressions.Regex.IsMatch(text ?? "",
                    System.Text.RegularExpressions.Regex.Escape(muster).Replace("\\*", ".*").Replace("\\?", "."),
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        }

        // Die Toenfolie einer Scheibe: die Deckung steckt im Alpha der Toenfarbe.
        private static class Toenfolie
        {
            /// <summary>
            /// An untinted pane counts as 0. A tinted pane counts as the alpha of its colour, so
            /// alpha 0.35 gives a cover ratio of 35.
            /// </summary>
            public static float GetCondition(CarPart s) => s.IsTinted ? s.TintColor.a : 0f;
            public static int GetCoverRatio(CarPart s) => Mathf.RoundToInt(GetCondition(s) * 100f);

            // Die naechste der Toenfarben.
            public static int GetColorIndex(CarPart s)
            {
                Color c = s.TintColor;
                int beste = 0;
                float weg = float.MaxValue;
                for (int i = 0; i < ToenFarben.Length; i++)
                {
                    // Distance is the sum of the absolute red, green and blue differences; alpha
                    // is ignored. A tie keeps the lower index, and an empty colour table returns
                    // 0.
                    float d = Mathf.Abs(ToenFarben[i].r - c.r) + Mathf.Abs(ToenFarben[i].g - c.g) + Mathf.Abs(ToenFarben[i].b - c.b);
                    if (d < weg) { weg = d; beste = i; }
                }
                return beste;
            }

            public static void RemoveFilm(List<CarPart> scheiben)
            {
                // Transparent black goes with the cleared flag, so GetCondition also reads 0
                // afterwards.
                foreach (CarPart s in scheiben) { s.IsTinted = false; s.TintColor = new Color(0f, 0f, 0f, 0f); }
            }
        }

        private static class Toenfolienwerkzeug
        {
            // Toent die Scheiben in Farbe farbe mit der Deckung 0-1; alteAbziehen zieht alte Folie vorher ab.
            // Neu gezeichnet wird in Eigentum.AutoNeuZeichnen.
            public static void Aufbringen(CarLoader auto, List<CarPart> scheiben, int farbe, float deckung, bool alteAbziehen)
            {
                if (alteAbziehen) Toenfolie.RemoveFilm(scheiben);
                // A colour number outside the table falls back to the first colour. The requested
                // cover becomes the alpha.
                Color f = ToenFarben[farbe >= 0 && farbe < ToenFarben.Length ? farbe : 0];
                foreach (CarPart s in scheiben) { s.IsTinted = true; s.TintColor = new Color(f.r, f.g, f.b, deckung); }
            }
        }

        private static class Eigentum
        {
            // Am Auto wurde etwas geaendert: neu zeichnen lassen und ins Protokoll.
            public static void AutoNeuZeichnen(CarLoader auto, string was)
            {
                // Updates every mounted, non-null body part. A null part list skips the update,
                // but the log line is written anyway.
                var teile = auto.GetCarParts();
                for (int i = 0; teile != null && i < teile.Count; i++)
                    if (teile[i] != null && !teile[i].Unmounted) auto.UpdateCarBodyPart(teile[i]);
                MelonLogger.Msg($"{auto.carToLoad} (Platz {auto.placeNo}): {was}");
            }
        }

        /// <summary>
        /// Builds text for a body part, such as the name plus " getönt 35 %" when tinted and the
        /// plate text in guillemets when one is set.
        /// </summary>
        private static class Tasche
        {
            // Ein Karosserieteil fuers Protokoll: Name, Toenung, Schild.
            public static string TeilText(CarPart c) => c.name
                + (c.IsTinted ? $" getönt {c.TintColor.a * 100f:0} %" : "")
                + (string.IsNullOrEmpty(c.licenseplateText) ? "" : " »" + c.licenseplateText + "«");
        }
    }
}
