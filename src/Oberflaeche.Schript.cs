/*
 * Renders the F4 panel for saved scripts and runs the active one. SchriptKnoepfe lists the saved
 * scripts, SchriptVorschau shows one before it starts or is deleted, and SchriptLaufZeigen shows
 * the run in progress; all three share the static fields schriptOffen, loeschenFragen and lauf.
 * Each call of SchriptTakt does at most one thing for the run held in lauf. It dispatches the
 * current step by its Art to a SchrittXxx method. That method then advances through
 * SchrittErledigt, stops through SchriptEnde, or sets Frage and Ja to pause for a Yes/No answer.
 * The answer is given in SchriptLaufZeigen and carried out on a later tick through JaWartet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnityEngine;

namespace CMS21_Multiplayer
{
    internal static partial class Oberflaeche
    {
        /// <summary>
        /// Builds the one-line German label for a step, used in the preview, the run view and the
        /// report lines. The defaults passed to Wert match those SchriptTakt uses, so the label
        /// describes what actually runs.
        /// </summary>
        private static string SchrittText(SchrittInfo x)
        {
            string platz = Spiel.PlatzName(x.Wert("platz", 4)).Replace("Hebebuehne", "Hebebühne");
            // The prefix checks come before the switch because the area key is open-ended.
            // "aufbauen_" is 9 characters, so "aufbauen_motor" yields "motor". Plain "aufbauen"
            // lacks the underscore and reaches its own case below.
            if (x.Art.StartsWith("aufbauen_")) return "Auto aufbauen – " + AutoZerlegen.BereichName(x.Art.Substring(9)) + " – " + platz;
            // "autozerlegen_" is 13 characters, hence Substring(13).
            if (x.Art.StartsWith("autozerlegen_")) return "Auto zerlegen – " + AutoZerlegen.BereichName(x.Art.Substring(13)) + " – " + platz;
            switch (x.Art)
            {
                case "reparieren": return $"Reparieren ab {x.Wert("ab", 50)} %";
                case "verwerten": return $"Verwerten bis {x.Wert("bis", 15)} %";
                case "einlagern":
                {
                    // An ab of 0 means every part is stored, and a lager of 0 means the storage
                    // chosen in the game.
                    int ab = x.Wert("ab", 0), lg = x.Wert("lager", 0);
                    return "Einlagern" + (ab > 0 ? $" ab {ab} %" : " (alles)") + (lg > 0 ? $" → Lager {lg}" : " → gewähltes Lager");
                }
                case "fehlteile":
                {
                    // Only a teile value of 1 means tuning parts only; any other value means all
                    // parts.
                    bool nurTuning = x.Wert("teile", 1) == 1;
                    string zeile = "Fehlteile besorgen – " + Spiel.PlatzName(x.Wert("platz", 4)).Replace("Hebebuehne", "Hebebühne") + ", " + (nurTuning ? "nur Tuning" : "alle Teile");
                    List<string> aus = new List<string>();
                    // The three toggles default to 1, and only an explicit 0 excludes an item. For
                    // example, felgen 0 and reifen 0 give ", ohne Felgen/Reifen".
                    if (x.Wert("felgen", 1) == 0) aus.Add("Felgen");
                    if (x.Wert("reifen", 1) == 0) aus.Add("Reifen");
                    if (x.Wert("innen", 1) == 0) aus.Add("Innenausstattung");
                    string nicht = aus.Count > 0 ? ", ohne " + string.Join("/", aus) : "";
                    // In all-parts mode the brake and ECU settings are not shown, only the
                    // exclusions.
                    if (!nurTuning) return zeile + nicht;
                    // A value of 0 for bremse or stufe is shown as "keine" instead of a brake name
                    // or stage.
                    int bremse = x.Wert("bremse", 8), stufe = x.Wert("stufe", 3);
                    return zeile + " (Bremsscheiben " + (bremse == 0 ? "keine" : BremsName(bremse)) + ", ECU " + (stufe == 0 ? "keine" : "Stufe " + stufe) + ")" + nicht;
                }
                // This step type still has a label, so older scripts show that it will be skipped.
                case "konfiguration": return "Konfiguration (entfernt – wird übersprungen)";
                case "motor": return "Motor-Fehlteile besorgen – Motorständer, " + (x.Wert("teile", 1) == 1 ? "nur Tuning" : "alle Teile");
                case "zerlegen":
                {
                    int was = x.Wert("was", 0);
                    // A was of 2 means wheels and 1 means shock absorbers; any other value means
                    // both.
                    return "Zerlegen – " + (was == 2 ? "Räder" : was == 1 ? "Stossdämpfer" : "Stossdämpfer und Räder") + " im Inventar";
                }
                case "motorzerlegen": return "Motoren zerlegen – alle Motoren im Inventar";
                case "zusammenbauen":
                {
                    int was = x.Wert("was", 0);
                    return "Zusammenbauen – " + (was == 2 ? "Räder" : was == 1 ? "Federbeine" : "Federbeine und Räder") + " aus dem Inventar";
                }
                case "auswuchten": return "Auswuchten – alle Räder im Inventar";
                case "autozerlegen": return "Auto zerlegen (Mechanik) – " + Spiel.PlatzName(x.Wert("platz", 4)).Replace("Hebebuehne", "Hebebühne");
                case "karosserieab":
                {
                    // A teil of 1 means interior only and 0 means body only; any other value means
                    // both. An unter above 0 adds the condition threshold.
                    int teil = x.Wert("teil", 2);
                    return "Karosserie abnehmen – " + Spiel.PlatzName(x.Wert("platz", 4)).Replace("Hebebuehne", "Hebebühne") + ", " +
                        (teil == 1 ? "nur Innenraum" : teil == 0 ? "nur Karosserie" : "Karosserie und Innenraum") +
                        (x.Wert("unter", 0) > 0 ? $", nur unter {x.Wert("unter", 0)} %" : "");
                }
                case "schweissen": return "Karosserie schweissen – " + Spiel.PlatzName(x.Wert("platz", 4)).Replace("Hebebuehne", "Hebebühne");
                case "lackieren": return "Lackieren in Originalfarbe – " + Spiel.PlatzName(x.Wert("platz", 4)).Replace("Hebebuehne", "Hebebühne");
                case "toenen":
                {
                    int s = x.Wert("scheiben", 0), d = x.Wert("deckkraft", 50);
                    // A scheiben of 2 means front only and 1 means sides and rear; any other value
                    // means all. A deckkraft of 0 means removing the tint, so the colour name is
                    // then left out.
                    return "Scheiben tönen – " + Spiel.PlatzName(x.Wert("platz", 4)).Replace("Hebebuehne", "Hebebühne") + ", " + (s == 2 ? "nur Front" : s == 1 ? "Seiten und Heck" : "alle") + ", " + (d == 0 ? "Tönung entfernen" : $"{ToenFarbName(x.Wert("farbe", 0))} {d} %");
                }
                case "schilder":
                {
                    int id = x.Wert("schild", 0);
                    // Schild 0 stands for the original plate. Any other id is looked up in
                    // Schilder.Meine, and an unknown id falls back to "Schild {id}".
                    SchildInfo meins = id == 0 ? null : Schilder.Meine.FirstOrDefault(z => z.Id == id);
                    string was = id == 0 ? "Originalschild" : meins != null ? (meins.Text ?? "").Trim() + " (" + meins.Vorlage + ")" : $"Schild {id}";
                    return "Nummernschilder – " + Spiel.PlatzName(x.Wert("platz", 4)).Replace("Hebebuehne", "Hebebühne") + ", " + was;
                }
                case "aufwerten": return "Teile aufwerten – bis 3 Sterne" + (x.Wert("reserve", 0) > 0 ? $", {x.Wert("reserve", 0)} Punkte übrig lassen" : "");
                case "ausrichten":
                {
                    int was = x.Wert("was", 2);
                    return "Ausrichten – " + Spiel.PlatzName(x.Wert("platz", 4)).Replace("Hebebuehne", "Hebebühne") + ", " + (was == 0 ? "nur Räder" : was == 1 ? "nur Scheinwerfer" : "Räder und Scheinwerfer");
                }
                case "fluessigkeiten": return "Flüssigkeiten auffüllen – " + Spiel.PlatzName(x.Wert("platz", 4)).Replace("Hebebuehne", "Hebebühne");
                case "aufbauen":
                {
                    int was = x.Wert("was", 2);
                    // A was of 0 means mechanics and 1 means body and interior; any other value
                    // means all three.
                    string umfang = was == 0 ? "Mechanik" : was == 1 ? "Karosserie und Innenraum" : "Mechanik, Karosserie und Innenraum";
                    return "Auto aufbauen (" + umfang + ") – " + Spiel.PlatzName(x.Wert("platz", 4)).Replace("Hebebuehne", "Hebebühne");
                }
                case "waschen":
                {
                    int seite = x.Wert("seite", 2);
                    return "Waschen – " + Spiel.PlatzName(x.Wert("platz", 4)).Replace("Hebebuehne", "Hebebühne") + ", " + (seite == 0 ? "aussen" : seite == 1 ? "innen" : "aussen und innen");
                }
                case "regal":
                {
                    int lager = x.Wert("lager", 0);
                    // The threshold is shown as bis + 1, so the default 50 reads "Rückfrage ab 51
                    // Teilen". A lager of 0 means the shelf from F6.
                    return $"Regal in den Shop – {(lager > 0 ? $"Lager {lager}" : "Regal aus F6")}, Rückfrage ab {x.Wert("bis", 50) + 1} Teilen";
                }
                // Unknown step types still get a label, so the preview can list them.
                default: return "„" + x.Art + "“ – kennt erst ein neuerer Mod";
            }
        }

        // Die gespeicherten Schripts. „▶“ zeigt hier erst, was sie tun, und
        // fragt vor dem Löschen noch einmal nach.
        private static float SchriptKnoepfe(float x, float y, Func<int, float, Rect> feld, Func<int, float, float> unter)
        {
            // If the heading would cross inhaltUnten, nothing is drawn and y is returned unchanged
            // for the caller's layout.
            if (y + 28f > inhaltUnten) return y;
            GUI.Label(new Rect(x + 10, y, 300, 28f), "Schripts", gross);
            y += 34;
            // feld(i, y) gives the rectangle of the i-th button, and unter(count, y) gives the y
            // below the whole grid.
            List<SchriptInfo> schripte = Schripts;
            if (schripte.Count == 0)
            {
                GUI.Label(new Rect(x + 10, y, FensterBreite - 20, 30), "Noch keine. Eigene Abläufe legst du im Webportal an: Funktionen › Schripts.", mittelUmbruchGrau);
                return y + 36;
            }
            for (int i = 0; i < schripte.Count; i++)
            {
                Rect z = feld(i, y);
                // Drawing stops at the first button that crosses the content bottom, so any later
                // scripts are simply not shown.
                if (z.yMax > inhaltUnten) break;
                // Knopf is evaluated first, so the button is drawn even while Tausch is busy; a
                // click in that state has no effect.
                if (Knopf(z, "▶ " + schripte[i].Name, Gelb) && !Tausch.Beschaeftigt)
                {
                    // Opening a preview resets the delete confirmation and returns at once,
                    // skipping the rest of the list for this frame.
                    VorlageSchliessen();
                    schriptOffen = schripte[i];
                    loeschenFragen = false;
                    return y;
                }
                GUI.Label(new Rect(z.xMax - 80, z.yMax - 22, 78, 20), schripte[i].Schritte.Count + " Schritte", mittelGrau);
            }
            return unter(schripte.Count, y) + 4;
        }
        // Die Vorschau eines Schripts. Droht es am Inhaltsteil zu stossen,
        // werden nur die ersten Zeilen angeboten – die andern stehen im
        // Webportal, und gestartet wird immer das gespeicherte Ganze.
        private static void SchriptVorschau(float x, float y)
        {
            SchriptInfo s = schriptOffen;
            float innen = FensterBreite - 20;
            GUI.Label(new Rect(x + 10, y, innen, 28f), "Schript: " + s.Name, gross);
            y += 36;
            // Space reserved below the step list: 66 for the budget text (8 + 58), 30 for the
            // update hint only when a step is unknown, 40 for the buttons and 24 for the "…
            // weitere" line.
            float buttonRand = 66 + (SchriptBekannt(s) ? 0 : 30) + 40 + 24;
            int zeigen = s.Schritte.Count;
            // The + 24 lets the list use the overflow line's space when every step fits. Example:
            // inhaltUnten 600, y 100, unknown step gives buttonRand 160. Twenty steps need 520 >
            // 464, so zeigen becomes (600 − 160 − 100) / 26 = 13. Mathf.Max stops a negative
            // count.
            if (y + 26 * zeigen > inhaltUnten - buttonRand + 24)
                zeigen = Mathf.Max(0, (int)((inhaltUnten - buttonRand - y) / 26f));
            for (int i = 0; i < zeigen; i++)
            {
                GUI.Label(new Rect(x + 20, y, innen - 10, 24), (i + 1) + ".  " + SchrittText(s.Schritte[i]), mittel);
                y += 26;
            }
            if (zeigen < s.Schritte.Count)
            {
                GUI.Label(new Rect(x + 20, y, innen - 10, 24), "…  und " + (s.Schritte.Count - zeigen) + " weitere Schritte", mittelGrau);
                y += 24;
            }
            y += 8;
            GUI.Label(new Rect(x + 10, y, innen, 50), "Budget " + TauschInfo.Geld(s.Budget) + " – so viel dürfen die Schritte zusammen ohne Rückfrage ausgeben, darüber fragt das Schript. Es läuft Schritt für Schritt, auch wenn du F4 schliesst.", mittelUmbruchHell);
            y += 58;
            bool ok = SchriptBekannt(s);
            if (!ok)
            {
                GUI.Label(new Rect(x + 10, y, innen, 24), "Ein Schritt braucht einen neueren Mod – bitte zuerst aktualisieren.", mittelUmbruchGrau);
                y += 30;
            }
            float gleich = (innen - 8) / 3;
            // The start button is only drawn when every step is known. Starting outside the
            // workshop only sets a message and keeps the preview open.
            if (ok && Knopf(new Rect(x + 10, y, gleich, 40), "▶ Starten", Gruen) && !Tausch.Beschaeftigt)
            {
                if (!Spiel.InWerkstatt) { Tausch.Meldung = "Das geht nur in der Werkstatt."; return; }
                // Naechster is set to now, so the first tick acts at once. Ergebnis holds one slot
                // per step, null until that step has a result.
                lauf = new SchriptLauf { S = s, Naechster = Time.unscaledTime, Ergebnis = new string[s.Schritte.Count] };
                schriptOffen = null;
                MelonLogger.Msg($"Schript '{s.Name}' gestartet: {s.Schritte.Count} Schritte, Budget {s.Budget}");
                return;
            }
            // Deleting takes two clicks: the first arms loeschenFragen, the second deletes.
            // Abbrechen or opening another script disarms it.
            if (Knopf(new Rect(x + 14 + gleich, y, gleich, 40), loeschenFragen ? "Löschen – wirklich?" : "Löschen", loeschenFragen ? Rot : Grau))
            {
                if (!loeschenFragen) loeschenFragen = true;
                else { Tausch.SchriptLoeschen(s); schriptOffen = null; loeschenFragen = false; return; }
            }
            if (Knopf(new Rect(x + 18 + 2 * gleich, y, gleich, 40), "Abbrechen", Grau)) { schriptOffen = null; loeschenFragen = false; }
        }

        // Was das Schript gerade tut, die Bilanz bisher und Rueckfragen.
        // Die Knoepfe sitzen unten.
        private static void SchriptLaufZeigen(float x, float y)
        {
            SchriptLauf l = lauf;
            float innen = FensterBreite - 20;
            GUI.Label(new Rect(x + 10, y, innen, 28f), "Schript: " + l.S.Name, gross);
            y += 36;
            int n = l.S.Schritte.Count;
            float[] hoehen = new float[n];
            for (int i = 0; i < n; i++)
                hoehen[i] = 26 + (l.Ergebnis[i] == null ? 0 : mittelUmbruchGrau.CalcHeight(new GUIContent(l.Ergebnis[i]), innen - 50) + 6);
            // 156 is reserved for what follows the list: 6 + 30 + 80 for the spending and message
            // lines, plus 40 for the buttons.
            float platz = inhaltUnten - 156 - y;
            int erste = 0, letzte = n - 1;
            // When not everything fits, a window is grown around the current step. Following steps
            // are added first and earlier ones only when no following one fits. With all heights
            // 26, room for 130 and current step 5, steps 5 to 9 are shown.
            if (hoehen.Sum() > platz)
            {
                platz -= 48;                                    // zwei Zeilen „…"
                // The clamp keeps the index valid once Schritt has reached n after the last step.
                int akt = Mathf.Clamp(l.Schritt, 0, n - 1);
                erste = letzte = akt;
                float hoch = hoehen[akt];
                while (true)
                {
                    if (letzte + 1 < n && hoch + hoehen[letzte + 1] <= platz) hoch += hoehen[++letzte];
                    else if (erste > 0 && hoch + hoehen[erste - 1] <= platz) hoch += hoehen[--erste];
                    else break;
                }
            }
            if (erste > 0) { GUI.Label(new Rect(x + 20, y, innen - 10, 24), "…  " + erste + " Schritte davor erledigt", mittelGrau); y += 24; }
            for (int i = erste; i <= letzte; i++)
            {
                // Earlier steps get ✓ and the current step gets ▶ while running. After a failed
                // end the current step gets ✗, and every other step gets ·.
                string mark = i < l.Schritt ? "✓" : i == l.Schritt && l.Ende == null ? "▶" : i == l.Schritt && !l.Gut ? "✗" : "·";
                GUI.Label(new Rect(x + 20, y, innen - 10, 24), mark + "  " + (i + 1) + ".  " + SchrittText(l.S.Schritte[i]), mittel);
                y += 26;
                if (l.Ergebnis[i] != null)
                {
                    float h = hoehen[i] - 32;   // ohne Zeile und Luecke, die dazu gezaehlt sind
                    GUI.Label(new Rect(x + 50, y, innen - 50, h), l.Ergebnis[i], mittelUmbruchGrau);
                    y += h + 6;
                }
            }
            if (letzte < n - 1) { GUI.Label(new Rect(x + 20, y, innen - 10, 24), "…  noch " + (n - 1 - letzte) + " Schritte", mittelGrau); y += 24; }
            y += 6;
            GUI.Label(new Rect(x + 10, y, innen, 24), "Ausgegeben " + TauschInfo.Geld(l.Ausgegeben) + " von " + TauschInfo.Geld(l.S.Budget) + " Budget", mittelGrau);
            y += 30;
            // Priority: an open question, then the end text, then the waiting note after the last
            // step, then "Läuft".
            string meldung = l.Frage ?? l.Ende ?? (l.Schritt >= l.S.Schritte.Count ? "Alle Schritte erledigt – wartet, bis die Arbeit im Hintergrund fertig ist …" : "Läuft …");
            GUI.Label(new Rect(x + 10, y, innen, 72), meldung, mittelUmbruchHell);
            y += 80;
            float halb = (innen - 4) / 2;
            if (l.Frage != null)
            {
                // Yes does not run the action here. It moves it to JaWartet, so SchriptTakt runs
                // it only once Tausch is idle and Naechster has passed.
                if (Knopf(new Rect(x + 10, y, halb, 40), "Ja, weiter", Gruen))
                { l.JaWartet = l.Ja; l.Frage = null; l.Ja = null; }
                if (Knopf(new Rect(x + 14 + halb, y, halb, 40), "Nein, anhalten", Rot))
                    SchriptEnde("Angehalten bei Schritt " + (l.Schritt + 1) + ": „Nein“ gewählt.", false);
            }
            else if (l.Ende == null)
            {
                if (Knopf(new Rect(x + 10, y, halb, 40), "■ Anhalten", Rot))
                    SchriptEnde("Angehalten vor Schritt " + (l.Schritt + 1) + ".", false);
            }
            else if (Knopf(new Rect(x + 10, y, halb, 40), "Schliessen", Grau)) lauf = null;
        }
        // Ende und Schrittwechsel zentral, der schreibt den Schrittbericht
        private static void SchriptEnde(string text, bool gut = false)
        {
            // On a failure, the end text goes into the current step's slot only if that slot is
            // empty, so an earlier detailed result is kept. The bounds check covers the end after
            // the last step.
            if (!gut && lauf.Schritt < lauf.Ergebnis.Length && lauf.Ergebnis[lauf.Schritt] == null)
                lauf.Ergebnis[lauf.Schritt] = text;
            // Clearing Frage, Ja and JaWartet ensures that no pending answer can run after the
            // end.
            lauf.Ende = text; lauf.Gut = gut; lauf.Frage = null; lauf.Ja = null; lauf.JaWartet = null;
            Tausch.Meldung = "Schript " + lauf.S.Name + ": " + text;
            MelonLogger.Msg($"Schript '{lauf.S.Name}' {(gut ? "ok" : "beendet")}: {text} Ausgegeben {lauf.Ausgegeben} CR. " + string.Join(" | ", lauf.Bericht));
        }
        private static void SchrittErledigt(string text)
        {
            SchriptLauf l = lauf;
            // The line is built before Schritt++, so it names the step just finished.
            string zeile = $"Schritt {l.Schritt + 1}/{l.S.Schritte.Count} {SchrittText(l.S.Schritte[l.Schritt])}: {text}";
            l.Bericht.Add(zeile);
            l.Ergebnis[l.Schritt] = text;
            Tausch.Meldung = "Schript " + l.S.Name + " – " + zeile;
            // All per-step state is reset so the next step starts fresh.
            l.Schritt++; l.Stufe = 0; l.Zaehler = l.Leer = 0; l.Notiz.Clear(); l.Angefasst.Clear(); l.OhneBudget = false;
            // The next step waits SchrittPause seconds.
            l.Naechster = Time.unscaledTime + SchrittPause;
            teileStand = 0;
            // The shared panel fields teileStand, reparStand and verwertStand are reset as well.
            reparStand = verwertStand = -10;
        }

        public static void SchriptTakt()
        {
            SchriptLauf l = lauf;
            // The order of the guards matters. There must be a run, it must not have ended, no
            // question may be open, and Naechster must have passed; then Tausch must not be busy.
            if (l == null || l.Ende != null || l.Frage != null || Time.unscaledTime < l.Naechster) return;
            if (Tausch.Beschaeftigt) return;                 // noch im Hintergrund beschaeftigt
            // Eine Rueckfrage gerade bestaetigt: ihre Aktion laeuft als naechstes,
            // damit sie nichts von der naechsten Runde aufsammelt.
            if (l.JaWartet != null)
            {
                Action weiter = l.JaWartet;
                // JaWartet is cleared before the call, so the action runs only once even if it
                // throws.
                l.JaWartet = null;
                weiter();
                return;
            }
            // Nach einem Pruefgang einen Moment abwarten, damit der Hintergrund ausrechnet.
            if (l.Wartet)
            {
                // The run waits at least one second after WartenAb before continuing.
                if (Time.unscaledTime - l.WartenAb < 1f) return;
                l.Wartet = false;
            }
            // The completion check comes before the workshop check, so a finished run ends
            // successfully even if the player has left.
            if (l.Schritt >= l.S.Schritte.Count) { SchriptEnde("Fertig – " + l.S.Schritte.Count + " Schritte, ausgegeben " + TauschInfo.Geld(l.Ausgegeben) + ".", true); return; }
            if (!Spiel.InWerkstatt) { SchriptEnde("Abgebrochen bei Schritt " + (l.Schritt + 1) + ": nicht mehr in der Werkstatt.", false); return; }
            SchrittInfo x = l.S.Schritte[l.Schritt];
            try
            {
                // The keys and Wert defaults here match those in SchrittText.
                switch (x.Art)
                {
                    case "reparieren": SchrittReparieren(x.Wert("ab", 50)); break;
                    case "verwerten": SchrittVerwerten(x.Wert("bis", 15)); break;
                    case "einlagern": SchrittEinlagern(x.Wert("ab", 0), x.Wert("lager", 0)); break;
                    case "konfiguration": SchrittErledigt("Baustein „Konfiguration“ gibt es nicht mehr – übersprungen."); break;
                    case "fehlteile": SchrittFehlteile(x.Wert("platz", 4), x.Wert("teile", 1) == 1, x.Wert("bremse", 8), x.Wert("stufe", 3), x.Wert("felgen", 1) == 1, x.Wert("reifen", 1) == 1, x.Wert("innen", 1) == 1); break;
                    // The motor step reuses the missing-parts step with place −1, no brake disc
                    // and no ECU stage, and includes rims, tyres and interior.
                    case "motor": SchrittFehlteile(-1, x.Wert("teile", 1) == 1, 0, 0, true, true, true); break;
                    case "zerlegen": SchrittZerlegen(x.Wert("was", 0)); break;
                    case "zusammenbauen": SchrittZusammenbauen(x.Wert("was", 0)); break;
                    case "auswuchten": SchrittAuswuchten(); break;
                    case "motorzerlegen": SchrittMotorenZerlegen(); break;
                    // A null area means the whole mechanics, while the prefixed variants below
                    // pass their area key.
                    case "autozerlegen": SchrittAutoZerlegen(x.Wert("platz", 4), null); break;
                    case "karosserieab": SchrittKarosserieAb(x.Wert("platz", 4), x.Wert("teil", 2), x.Wert("unter", 0)); break;
                    case "schweissen": SchrittSchweissen(x.Wert("platz", 4)); break;
                    case "lackieren": SchrittLackieren(x.Wert("platz", 4)); break;
                    case "toenen": SchrittToenen(x.Wert("platz", 4), x.Wert("scheiben", 0), x.Wert("farbe", 0), x.Wert("deckkraft", 50)); break;
                    case "schilder": SchrittSchilder(x.Wert("platz", 4), x.Wert("schild", 0)); break;
                    case "fluessigkeiten": SchrittFluessigkeiten(x.Wert("platz", 4)); break;
                    case "aufwerten": SchrittAufwerten(x.Wert("reserve", 0)); break;
                    case "ausrichten": SchrittAusrichten(x.Wert("platz", 4), x.Wert("was", 2)); break;
                    case "aufbauen": SchrittAufbauen(x.Wert("platz", 4), x.Wert("was", 2), null, 2); break;
                    case "waschen": SchrittWaschen(x.Wert("platz", 4), x.Wert("seite", 2)); break;
                    case "regal": SchrittRegal(x.Wert("lager", 0), x.Wert("bis", 50)); break;
                    default:
                        if (x.Art.StartsWith("aufbauen_"))
                        {
                            string bereich = x.Art.Substring(9);
                            // aufbauen_karosserie gives (platz, 1, null, 0) and aufbauen_innenraum
                            // gives (platz, 1, null, 1). Any other area, such as motor, gives
                            // (platz, 0, "motor", 2).
                            if (bereich == "karosserie" || bereich == "innenraum") SchrittAufbauen(x.Wert("platz", 4), 1, null, bereich == "karosserie" ? 0 : 1);
                            else SchrittAufbauen(x.Wert("platz", 4), 0, bereich, 2);
                        }
                        else if (x.Art.StartsWith("autozerlegen_")) SchrittAutoZerlegen(x.Wert("platz", 4), x.Art.Substring(13));
                        else { SchriptEnde("Schritt " + (l.Schritt + 1) + " kennt dieser Mod nicht – bitte aktualisieren.", false); }
                        break;
                }
            }
            catch (Exception e) { MelonLogger.Warning($"Schript '{l.S.Name}' Schritt {l.Schritt + 1}: {e}"); if (lauf != null && lauf.Ende == null) SchriptEnde("Fehler bei Schritt " + (l.Schritt + 1) + ": " + e.Message, false); }
        }
        private static void SchrittReparieren(int ab)
        {
            SchriptLauf l = lauf;
            // Selects unlocked parts whose rounded percentage is at least ab but which are below
            // 99.9 %. With ab 50, a condition of 0.496 rounds to 50 and is included.
            var offen = Reparatur.Teile().Where(t => !t.Gesperrt && Mathf.RoundToInt(t.Zustand * 100) >= ab && t.Zustand < 0.999f).ToList();
            if (angModus)
            {
                // je ein Teil
                var naechste = offen.Where(t => !l.Angefasst.Contains(t.Uid)).Take(1).ToList();
                if (naechste.Count == 0) { SchrittErledigt(l.Zaehler == 0 ? "nichts zu reparieren." : $"{l.Zaehler} Teile repariert, {TauschInfo.Geld(l.Ausgegeben)} bisher ausgegeben."); return; }
                l.Angefasst.Add(naechste[0].Uid);
                // After a Yes, OhneBudget removes the limit. Otherwise the remaining budget is
                // used, and Math.Max keeps it from going negative when spending overshot.
                Reparatur.Bericht b = Reparatur.Reparieren(naechste, l.OhneBudget ? int.MaxValue : Math.Max(0, l.S.Budget - l.Ausgegeben));
                l.Ausgegeben += b.Kosten; l.Zaehler += b.Teile;
                if (b.Fehler != null) { SchriptEnde("Fehler bei Schritt " + (l.Schritt + 1) + ": " + b.Fehler, false); return; }
                if (b.GeldAus) { SchriptEnde("Angehalten bei Schritt " + (l.Schritt + 1) + ": kein Geld mehr zum Reparieren.", false); return; }
                if (b.BudgetAus)
                {
                    // The part is released again, so after Yes the same part is retried without a
                    // limit.
                    l.Angefasst.Remove(naechste[0].Uid);
                    l.Frage = "Budget erreicht (" + TauschInfo.Geld(l.Ausgegeben) + " ausgegeben, " + l.Zaehler + " Teile repariert) – ohne Grenze weiter reparieren?";
                    // Yes only lifts the limit; the next tick does the actual repairing.
                    l.Ja = () => l.OhneBudget = true;
                }
                return;
            }
            if (offen.Count == 0) { SchrittErledigt("nichts zu reparieren."); return; }
            // Without angModus, one call repairs all open parts within the remaining budget.
            Reparatur.Bericht erste = Reparatur.Reparieren(offen, Math.Max(0, l.S.Budget - l.Ausgegeben));
            l.Ausgegeben += erste.Kosten;
            if (erste.Fehler != null) { SchriptEnde("Fehler bei Schritt " + (l.Schritt + 1) + ": " + erste.Fehler, false); return; }
            if (erste.GeldAus) { SchriptEnde("Angehalten bei Schritt " + (l.Schritt + 1) + ": " + ReparMeldung(erste), false); return; }
            if (!erste.BudgetAus) { SchrittErledigt(ReparMeldung(erste)); return; }
            // Budget voll, aber noch Teile da – fragen
            int rest = Reparatur.Teile().Count(t => !t.Gesperrt && Mathf.RoundToInt(t.Zustand * 100) >= ab && t.Zustand < 0.999f);
            l.Frage = "Budget erreicht (" + TauschInfo.Geld(l.Ausgegeben) + " ausgegeben). Bisher: " + ReparMeldung(erste) + " " + $"Noch {rest} Teile ab {ab} % offen – ohne Grenze weiter reparieren?";
            // Yes repairs everything still open without a limit, then finishes the step with the
            // combined counts and costs of both passes.
            l.Ja = () =>
            {
                Reparatur.Bericht spaeter = Reparatur.Reparieren(Reparatur.Teile().Where(t => !t.Gesperrt && Mathf.RoundToInt(t.Zustand * 100) >= ab && t.Zustand < 0.999f).ToList(), int.MaxValue);
                l.Ausgegeben += spaeter.Kosten;
                // Ein Fehlschlag wird ausgewiesen, statt dass der Hinweis sich selbst verschwiegen hält.
                if (spaeter.Fehler != null || spaeter.GeldAus) { SchriptEnde("Angehalten bei Schritt " + (l.Schritt + 1) + ": " + ReparMeldung(spaeter), false); return; }
                SchrittErledigt($"{erste.Teile + spaeter.Teile} Teile repariert, {erste.Voll + spaeter.Voll} auf 100 %, zusammen {TauschInfo.Geld(erste.Kosten + spaeter.Kosten)}.");
            };
            Tausch.Meldung = "Schript " + l.S.Name + " wartet: Budget erreicht – in F4 „Ja“ oder „Nein“.";
        }
        private static void SchrittVerwerten(int bis)
        {
            // Takes the parts whose rounded condition is at most bis. With bis 15, a condition of
            // 0.154 rounds to 15 and is included.
            List<VerwertTeil> wenig = Verwertung.Teile(true).Where(t => Mathf.RoundToInt(t.Zustand * 100) <= bis).ToList();
            if (wenig.Count == 0) { SchrittErledigt($"nichts bis {bis} %."); return; }
            // zahlen holds the three outcome counts, read here as indices 0 to 2.
            int anzahl = Verwertung.Verwerten(wenig, out int punkte, out int[] zahlen, out string fehler);
            string meldung = $"{anzahl} Teile verwertet: {zahlen[0]}x Erfolg, {zahlen[1]}x Bonus, {zahlen[2]}x Grosser Bonus = {punkte} Schrottpunkte.";
            // A failure still ends the run, but the message includes the tally of what was
            // recycled.
            if (fehler != null) { SchriptEnde("Fehler bei Schritt " + (lauf.Schritt + 1) + ": " + fehler + " " + meldung, false); return; }
            SchrittErledigt(meldung);
        }
    }
}
