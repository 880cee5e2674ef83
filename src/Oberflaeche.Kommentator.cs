/*
 * Shows the branch investment tab and runs the build-race commentator. The tab draws one card per
 * branch with a buy or upgrade button that needs two clicks, plus a collect row for each waiting
 * delivery. KommentatorTick should be called often; it works at most every two seconds and only in
 * the workshop. Each pass, Beobachten compares each race with the per-race memory in rennStand and
 * queues messages, and Ausgeben shows at most one queued message. A start announcement is shown
 * once per race, and the race ids already announced are saved to a text file. The values ansage,
 * feier, naechstesBand and warteschlange decide what may be shown and when.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelonLoader;
using UnityEngine;

namespace CMS21_Multiplayer;

internal static partial class Oberflaeche
{
    /// <summary>
    /// Draws the cards from y downward. Each card is FavoritHoehe plus 32 px per delivery row plus
    /// 6 px high, with an 8 px gap before the next card.
    /// </summary>
    private static void InvestReiter(float x, float y)
    {
        float w = FensterBreite - 20;
        FilialenInfo f = Tausch.Filialen;
        GUI.Label(new Rect(x + 10, y + 2, w, 24), "Filialen liefern Ware statt Geld – in Echtzeit, auch wenn du nicht spielst. Höchstens "
            + $"{f.LagerMax} Lieferungen warten je Betrieb, kein Unterhalt.", mittelGrau);
        y += 34;
        if (f.Betriebe.Count == 0)
        {
            GUI.Label(new Rect(x + 10, y, w, 26), "Lädt … (oder der Server kennt die Filialen noch nicht).", mittel);
            return;
        }
        foreach (FilialeInfo b in f.Betriebe)
        {
            // Die Liste ist das Lager: mehrere Lieferungen hintereinander, ein »Abholen« je Zeile.
            int zeilen = b.Stufe > 0 ? Math.Max(1, b.Lieferungen.Count) : 0;
            // Example: a level-2 branch holding three deliveries has zeilen = 3, so its height is
            // FavoritHoehe + 102. A branch that is not bought has no rows, so its height is
            // FavoritHoehe + 6.
            float hoehe = Oberflaeche.FavoritHoehe + zeilen * 32 + 6;
            // The first card that would cross inhaltUnten ends the drawing, so it and all the
            // cards after it are not shown.
            if (y + hoehe > inhaltUnten)
            {
                return;
            }
            // Bought branches get a slightly brighter background (alpha 0.1 instead of 0.05).
            GUI.DrawTexture(new Rect(x + 10, y, w, hoehe), Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0f, new Color(1f, 1f, 1f, b.Stufe > 0 ? 0.1f : 0.05f), 0f, 4f);
            // Example: Stufe 3 gives ★★★☆☆.
            string sterne = new string('★', b.Stufe) + new string('☆', 5 - b.Stufe);

            GUI.Label(new Rect(x + 20, y + 4, 300, 26), b.Name, titelStil);
            // A branch that is not open shows "kommt bald" and gets no button.
            GUI.Label(new Rect(x + 200, y + 6, 260, 24), b.Offen ? (b.Stufe == 0 ? "noch nicht gekauft" : $"Stufe {b.Stufe}/5  {sterne}") : "kommt bald", b.Stufe > 0 ? mittelKnapp : Oberflaeche.mittelGrau);
            string takt = b.Stufe == 0 ? $"liefert alle {b.TaktH} h" : $"liefert alle {b.TaktH} h  ·  nächste in {BauRest(b.NaechsteAm)}  ·  Lager {b.Lieferungen.Count}/{f.LagerMax}";
            GUI.Label(new Rect(x + 20, y + 34, w - 30, 24), $"{b.Text}  ·  {takt}", Oberflaeche.mittelGrau);
            Rect knopf = new Rect(x + w - 290, y + 6, 280, 30);
            if (b.Offen)
            {
                // While a payment is pending, a label takes the button's place, so it cannot be
                // clicked twice.
                if (b.Zahlt)
                {
                    GUI.Label(knopf, "Bezahlung läuft …", Oberflaeche.mittelGrau);
                }
                else if (!b.Preis.HasValue)
                {
                    GUI.Label(knopf, "höchste Stufe erreicht", Oberflaeche.mittelGrau);
                }
                else
                {
                    string geld = TauschInfo.Geld((int)b.Preis.Value);
                    // investBestaetigen holds the Art of the one branch waiting for confirmation.
                    // The first click arms it and turns the button yellow; the second click clears
                    // it and buys. Arming a different branch replaces the earlier one.
                    bool bestaetigt = Oberflaeche.investBestaetigen == b.Art;
                    string wort = bestaetigt ? "Wirklich? " + geld + " abbuchen" : b.Stufe == 0 ? "Kaufen – " + geld : $"Ausbauen auf {b.Stufe + 1} – {geld}";
                    if (Oberflaeche.Knopf(knopf, wort, bestaetigt ? Oberflaeche.Gelb : Oberflaeche.Gruen))
                    {
                        if (!bestaetigt)
                        {
                            Oberflaeche.investBestaetigen = b.Art;
                        }
                        else
                        {
                            Oberflaeche.investBestaetigen = null;
                            Tausch.FilialeKaufen(b);
                        }
                    }
                }
            }
            // Delivery rows start below the card header, at FavoritHoehe.
            float fy = y + Oberflaeche.FavoritHoehe;
            // A bought branch with an empty store still gets one countdown row, which matches
            // Math.Max(1, …) in the height.
            if (b.Stufe > 0 && b.Lieferungen.Count == 0)
            {
                GUI.Label(new Rect(x + 30, fy + 4, w - 40, 24), "Noch keine Lieferung – die nächste kommt in " + BauRest(b.NaechsteAm) + ".", Oberflaeche.mittelGrau);
            }
            foreach (FilialeLieferung l in b.Lieferungen)
            {
                string text = Tausch.FilialeLieferungText(b, l);
                // Deliveries with the event "sensation" get a star instead of the arrow.
                GUI.Label(new Rect(x + 30, fy + 4, w - 230, 24), (l.Ereignis == "sensation" ? "★ " : "▸ ") + text, Oberflaeche.mittelKnapp);
                // A delivery that is not ready yet shows its remaining time instead of a button.
                if (!l.Bereit)
                {
                    GUI.Label(new Rect(x + w - 190, fy + 4, 180, 24), "verspätet – noch " + BauRest(l.BereitAm), Oberflaeche.mittelGrau);
                }
                else if (Oberflaeche.Knopf(new Rect(x + w - 150, fy, 140, 28f), b.Art == "importeur" ? "Annehmen" : b.Art == "abschleppdienst" ? "Bestellen" : "Abholen", Oberflaeche.Blau))
                {
                    // The button text depends on the branch Art; each label leads to the same
                    // FilialeAbholen call.
                    Tausch.FilialeAbholen(b, l);
                }
                fy += 32;
            }
            y += hoehe + 8;
        }
    }

    /// <summary>
    /// Kept in MelonLoader's UserData folder, with one announced race id per line.
    /// </summary>
    private static string AnsageDatei
    {
        get
        {
            return Path.Combine(MelonUtils.UserDataDirectory, "CMS21_Kommentator.txt");
        }
    }

    /// <summary>
    /// Runs at most every two seconds. First it observes the races and shows queued output. The
    /// start announcement check runs only while no announcement is set.
    /// </summary>
    public static void KommentatorTick()
    {
        if (Time.unscaledTime < ansageGeprueft)
        {
            return;
        }
        // The next check time is set before the workshop test, so outside the workshop the test is
        // also repeated only every two seconds.
        ansageGeprueft = Time.unscaledTime + 2f;
        if (!Spiel.InWerkstatt)
        {
            return;
        }
        try
        {
            Beobachten();
        }
        catch (Exception e)
        {
            // A failure while observing is only logged, so Ausgeben still runs in the same tick.
            MelonLogger.Warning("Kommentator: " + e.Message);
        }
        Ausgeben();
        // Without this return a new start announcement would replace one that is still set.
        if (Oberflaeche.ansage != null)
        {
            return;
        }
        try
        {
            // Loaded once per session; lines that do not parse as a number are skipped.
            if (Oberflaeche.angesagt == null)
            {
                // Was schon angekündigt wurde, bleibt still, auch nach einem Neustart.
                Oberflaeche.angesagt = new HashSet<long>();
                if (File.Exists(Oberflaeche.AnsageDatei))
                {
                    foreach (string zeile in File.ReadAllLines(Oberflaeche.AnsageDatei))
                    {
                        if (long.TryParse(zeile.Trim(), out long nr))
                        {
                            Oberflaeche.angesagt.Add(nr);
                        }
                    }
                }
            }
            // Takes the first blocking race that is running and not yet announced. With no race
            // state, the empty list gives null.
            BauRennenInfo rennen = (Tausch.BauRennenStand?.Rennen ?? []).FirstOrDefault(r => r.Sperre && r.Status == "laeuft" && !Oberflaeche.angesagt.Contains(r.Id));
            if (rennen == null)
            {
                return;
            }
            // The id is stored in memory and in the file before Ansagen runs, so the race counts
            // as announced even if building the text throws.
            Oberflaeche.angesagt.Add(rennen.Id);
            File.AppendAllText(Oberflaeche.AnsageDatei, rennen.Id + Environment.NewLine);
            Ansagen(rennen);
        }
        catch (Exception e)
        {
            MelonLogger.Warning("Kommentator: " + e.Message);
        }
    }

    // Was ein Sieg bringt – damit »Punkte gut« kein Rätselraten ist.
    private static string PunkteText(BauRennenInfo r)
    {
        // Multiplier: hard 2.0, mittel 1.5, anything else 1.0, then times 1 + 0.25 per handicap.
        // Example: mittel with 2 handicaps gives 1.5 × 1.5 = 2.25, so the text shows 23 · 14 · 9 ·
        // danach 5.
        double f = (r.Stufe == "hard" ? 2.0 : r.Stufe == "mittel" ? 1.5 : 1.0) * (1.0 + 0.25 * r.Handicaps.Count);
        int P(int n)
        {
            // Subtracting 1e-9 keeps an exact product such as 10 × 1.5 = 15 from rounding up to 16
            // when floating-point error makes it 15.0000001.
            return (int)Math.Ceiling(n * f - 1e-9);
        }
        // f is 1.0 or less only for a base multiplier of 1.0 with no handicaps, which gives the
        // plain table.
        return f <= 1.0
            ? "Saison-Punkte nach Abgabe-Reihenfolge: 10 · 6 · 4 · danach 2. Jeder Verstoss −5."
            : $"Saison-Punkte ×{f:0.##} ({r.Stufe}"
               + (r.Handicaps.Count > 0 ? $", {r.Handicaps.Count} Handicap{(r.Handicaps.Count > 1 ? "s" : "")}" : "")
               + $"): {P(10)} · {P(6)} · {P(4)} · danach {P(2)}. Jeder Verstoss −5.";
    }

    /// <summary>
    /// Builds the car-race announcement: model and time, bans, delivery requirements, stages and
    /// handicaps. A race with other players also gets an opening line, a points line and two spoken
    /// lines. The announcement is shown for 40 seconds.
    /// </summary>
    private static void Ansagen(BauRennenInfo r)
    {
        if (r.Motor)
        {
            Oberflaeche.MotorAnsagen(r);
            return;
        }
        List<string> zeilen = [
            "Gesucht wird ein " + (r.ModellName ?? "Auto") + " – nur vom Schrottplatz, gekauft nach dem Start. Ihr habt " + RennzeitText(r.Stunden, true) + ", noch " + BauRest(r.EndetAm) + ".",
            "Gesperrt: " + RennenStufeText(r.Stufe) + ". Die Lagerhalle bleibt zu, und nichts von Mitspielern annehmen – je −5 Punkte, kein Preisgeld.",
            "Bei der Abgabe zählt: Mechanik 100 %, Karosserie 100 %" + string.Concat(r.Bedingungen.Where(b => b.Art == null || !b.Art.StartsWith("etappe_")).Select(b => ", " + b.Text)) + ".",
        ];
        // Stage conditions are left out of the requirement line above and listed here instead,
        // without their "Etappe: " prefix.
        List<string> etappen = [.. r.Bedingungen.Where(b => b.Art != null && b.Art.StartsWith("etappe_")).Select(b => b.Text.Replace("Etappe: ", ""))];
        if (etappen.Count > 0)
        {
            zeilen.Add("Etappen: " + string.Join(" · ", etappen) + ".");
        }
        if (r.Handicaps.Count > 0)
        {
            zeilen.Add("Handicap – die ganze Rennzeit abgeschaltet: " + string.Join(", ", r.Handicaps.Select(h => h.Text)) + ". Nach der Abgabe ist alles wieder da.");
        }
        // Counts as solo when every participant carries the player's own name, or when there are
        // no participants.
        bool solo = r.Teilnehmer.Select(t => t.Name).Where(n => n != Tausch.Spielername).ToList().Count == 0;
        if (solo)
        {
            zeilen.Add("Wer zuerst abliefert, bekommt 50 % Bonus – viel Erfolg!");
        }
        else
        {
            // Inserted at index 0 so that zeilen[0], which is spoken below, is the opening line.
            zeilen.Insert(0, "Und los geht's! " + string.Join(" gegen ", r.Teilnehmer.Select(t => t.Name)) + " – wer zuerst abliefert, holt 50 % Bonus und alle Startgelder!");
        }
        if (!solo)
        {
            zeilen.Add(Oberflaeche.PunkteText(r));
        }
        // Setting ansage also blocks board messages in Ausgeben and further start announcements in
        // KommentatorTick.
        Oberflaeche.ansage = new Oberflaeche.Ansage
        {
            Titel = solo ? $"Bau-Rennen #{r.Id} – die Regeln" : $"Kommentator  ·  Bau-Rennen #{r.Id} – es geht los!",
            Zeilen = zeilen,
            Ab = Time.unscaledTime,
            Bis = Time.unscaledTime + 40f,
        };
        MelonLogger.Msg($"Kommentator: Rennen #{r.Id} angesagt - {string.Join(" | ", zeilen)}");
        if (!solo)
        {
            Stimme.Sagen(zeilen[0]);
            Stimme.Sagen("Gesucht wird ein " + (r.ModellName ?? "Auto") + " – nur vom Schrottplatz. Viel Glück!");
        }
    }

    /// <summary>
    /// Same pattern as Ansagen for engine races. The requirement line comes from MotorTuningText
    /// instead of the conditions, and there is no stage line.
    /// </summary>
    private static void MotorAnsagen(BauRennenInfo r)
    {
        List<string> zeilen = [
            "Gebaut wird ein " + (r.ModellName ?? "Motor") + " auf dem Motorständer. Ihr habt " + RennzeitText(r.Stunden, true) + ", noch " + BauRest(r.EndetAm) + ".",
            "Gesperrt: " + RennenStufeText(r.Stufe, true) + ". Die Lagerhalle bleibt zu – Teile kaufen –, und nichts von Mitspielern annehmen: je −5 Punkte, kein Preisgeld.",
            "Block kaufen, leer auf den Ständer stellen, dann jedes Teil einbauen – alles 100 %" + (r.MotorTuningText != null ? ", " + r.MotorTuningText : "") + ".",
        ];
        if (r.Handicaps.Count > 0)
        {
            zeilen.Add("Handicap – die ganze Rennzeit abgeschaltet: " + string.Join(", ", r.Handicaps.Select(h => h.Text)) + ". Nach der Abgabe ist alles wieder da.");
        }
        bool solo = r.Teilnehmer.Select(t => t.Name).Where(n => n != Tausch.Spielername).ToList().Count == 0;
        if (solo)
        {
            zeilen.Add("Wer zuerst abliefert, bekommt 50 % des Neupreises – der Motor bleibt bei dir. Viel Erfolg!");
        }
        else
        {
            zeilen.Insert(0, "Und los geht's! " + string.Join(" gegen ", r.Teilnehmer.Select(t => t.Name)) + " – wer zuerst abliefert, holt alle Startgelder und 50 % des Neupreises!");
        }
        if (!solo)
        {
            zeilen.Add(Oberflaeche.PunkteText(r));
        }
        Oberflaeche.ansage = new Oberflaeche.Ansage
        {
            Titel = solo ? $"Motor-Rennen #{r.Id} – die Regeln" : $"Kommentator  ·  Motor-Rennen #{r.Id} – es geht los!",
            Zeilen = zeilen,
            Ab = Time.unscaledTime,
            Bis = Time.unscaledTime + 40f,
        };
        MelonLogger.Msg($"Kommentator: Motor-Rennen #{r.Id} angesagt - {string.Join(" | ", zeilen)}");
        if (!solo)
        {
            Stimme.Sagen(zeilen[0]);
            Stimme.Sagen("Gebaut wird ein " + (r.ModellName ?? "Motor") + ". Viel Glück!");
        }
    }

    /// <summary>
    /// True only while an announcement exists and its end time has not passed.
    /// </summary>
    public static bool AnsageAktiv
    {
        get
        {
            return Oberflaeche.ansage != null && Oberflaeche.ansage.Bis >= Time.unscaledTime;
        }
    }

    /// <summary>
    /// Picks one of the given wordings at random using the shared wuerfel; callers pass two or
    /// three variants.
    /// </summary>
    private static string Eine(params string[] saetze)
    {
        return saetze[Oberflaeche.wuerfel.Next(saetze.Length)];
    }

    /// <summary>
    /// Returns the name unchanged; every message passes player names through it.
    /// </summary>
    private static string Du(string name)
    {
        return name;
    }

    /// <summary>
    /// Looks the race up in the current state; an unknown id or a missing state gives "Bau-Rennen".
    /// </summary>
    private static string RennenArt(long id)
    {
        BauRennenInfo r = Tausch.BauRennenStand?.Rennen?.FirstOrDefault(x => x.Id == id);
        return r?.Motor == true ? "Motor-Rennen" : "Bau-Rennen";
    }

    /// <summary>
    /// Etappen.Namen and Etappen.Anzeige are read as parallel arrays; an unknown stage name is
    /// returned as it is.
    /// </summary>
    private static string EtappeName(string e)
    {
        int nr = Array.IndexOf(Etappen.Namen, e);
        return nr >= 0 ? Etappen.Anzeige[nr] : e;
    }

    /// <summary>
    /// Only running races the player is in, with at least two participants, are commented. The
    /// first time a race is seen (neu), all counters, sets and marks are filled without any
    /// messages. That way a race joined midway, or a restart, does not flood the queue with old
    /// events.
    /// </summary>
    private static void Beobachten()
    {
        foreach (BauRennenInfo rennen in Tausch.BauRennenStand?.Rennen ?? [])
        {
            if (!rennen.Dabei || rennen.Status != "laeuft" || rennen.Teilnehmer.Count < 2)
            {
                continue;
            }
            // Die Katalog-Etappen, die der Halter fahren muss – zählen je mit im Stand, wie viele es sind.
            List<string> verlangt = [.. rennen.Bedingungen.Where(b => b.Art != null && b.Art.StartsWith("etappe_")).Select(b => b.Art.Substring(7))];
            bool neu = !Oberflaeche.rennStand.TryGetValue(rennen.Id, out Oberflaeche.RennStand st);
            if (neu)
            {
                st = new Oberflaeche.RennStand();
                Oberflaeche.rennStand[rennen.Id] = st;
            }
            List<Oberflaeche.Meldung> meldungen = [];

            void meldung(string text, bool tafel)
            {
                // Tafel true means the message is shown as a large board; false means a short
                // banner.
                meldungen.Add(new Oberflaeche.Meldung { Text = text, Tafel = tafel, Rennen = rennen.Id });
            }

            string wort = rennen.ModellName ?? "Rennauto";

            foreach (BauRennenTeilnehmer t in rennen.Teilnehmer)
            {
                // Jede Schwelle einmal je Spieler – die Buchhalter merken sich die gemeldeten Stände.
                bool Buch(string schwelle)
                {
                    // HashSet.Add returns false for a key already present, so each name|threshold
                    // pair fires once. During the neu pass the key is recorded but the function
                    // returns false.
                    return st.Gesagt.Add(t.Name + "|" + schwelle) && !neu;
                }

                {
                    st.Funde.TryGetValue(t.Name, out int fruehereFunde);
                    // Only an increase since the last tick is reported; a missing name counts as 0
                    // earlier finds.
                    if (!neu && t.Funde > fruehereFunde)
                    {
                        // Only the race's first find goes to the board; finds after that are
                        // banners.
                        if (!st.ErsterFund)
                        {
                            meldung(Eine(Oberflaeche.Du(t.Name) + " schlägt zuerst zu – der " + wort + " ist gekauft!", "Erster Fund! " + Oberflaeche.Du(t.Name) + " hat den " + wort + " vom Schrottplatz geholt.", "Da ist er! " + Oberflaeche.Du(t.Name) + " findet als Erster einen " + wort + "."), true);
                        }
                        else
                        {
                            meldung(Eine("Auch " + Oberflaeche.Du(t.Name) + " hat einen " + wort + " gefunden – jetzt wird's eng.", Oberflaeche.Du(t.Name) + " zieht nach: " + wort + " gefunden!"), false);
                        }
                    }
                    // Set during the neu pass too, so finds made before observation started are
                    // never called the first.
                    if (t.Funde > 0)
                    {
                        st.ErsterFund = true;
                    }
                    st.Funde[t.Name] = t.Funde;
                    if (!st.Etappen.TryGetValue(t.Name, out HashSet<string> gemeldet))
                    {
                        gemeldet = [];
                        st.Etappen[t.Name] = gemeldet;
                    }
                    // ToList takes a copy first, because gemeldet is changed inside the loop while
                    // the lazy Where is still reading it.
                    foreach (string e in t.Etappen.Where(e => !gemeldet.Contains(e)).ToList())
                    {
                        // Reports only stages the race requires, or any stage if it requires none.
                        // Every new stage is marked as reported either way.
                        if (!neu && (verlangt.Count == 0 || verlangt.Contains(e)))
                        {
                            meldung(e == "gestrippt" ? Eine(Oberflaeche.Du(t.Name) + " hat das Auto gestrippt – alles ab!", "Komplett leer! " + Oberflaeche.Du(t.Name) + " hat die ganze Mechanik draussen.") : Eine(Oberflaeche.Du(t.Name) + " hat " + Oberflaeche.EtappeName(e) + " zerlegt!", "Etappe geschafft: " + Oberflaeche.EtappeName(e) + " bei " + Oberflaeche.Du(t.Name) + " ist ab.", "Weiter geht's – " + Oberflaeche.Du(t.Name) + " hat " + Oberflaeche.EtappeName(e) + " auseinander."), false);
                        }
                        gemeldet.Add(e);
                    }
                    if (!st.Fertig.TryGetValue(t.Name, out HashSet<string> zu))
                    {
                        zu = [];
                        st.Fertig[t.Name] = zu;
                    }
                    // Progress is read only while the participant's status is "angenommen"; after
                    // delivery these messages stop.
                    BauRennenFortschritt? f = t.Status == "angenommen" ? t.Stand : null;
                    if (f != null)
                    {
                        foreach (string e in f.EtappenFertig.Where(e => !zu.Contains(e)).ToList())
                        {
                            if (!neu)
                            {
                                meldung(e == "gestrippt" ? Eine(Oberflaeche.Du(t.Name) + " hat die ganze Mechanik wieder drin!", "Vom Gerippe zurück: " + Oberflaeche.Du(t.Name) + " hat alles wieder eingebaut.") : Eine(Oberflaeche.Du(t.Name) + " hat " + Oberflaeche.EtappeName(e) + " wieder zusammengebaut!", Oberflaeche.EtappeName(e) + " bei " + Oberflaeche.Du(t.Name) + " ist wieder komplett – Etappe abgehakt.", "Haken dran: " + Oberflaeche.Du(t.Name) + " hat " + Oberflaeche.EtappeName(e) + " wieder drin."), false);
                            }
                            zu.Add(e);
                        }
                        // Die Schrauben-Schwellen am Block: halbe Sache, volle Sache.
                        if (rennen.Motor && f.TeileSoll > 0 && f.TeileDrin * 2 >= f.TeileSoll && f.TeileDrin < f.TeileSoll && Buch("halb"))
                        {
                            // Example: with 9 parts needed and 5 installed, 10 ≥ 9 fires the half
                            // mark once; at 9 of 9, the "motor" mark fires instead.
                            meldung(Eine(string.Format("{0} hat die Hälfte drin – {1} von {2} Teilen.", Oberflaeche.Du(t.Name), f.TeileDrin, f.TeileSoll), string.Format("Halbzeit am Ständer bei {0}: {1} von {2} Teilen sitzen.", Oberflaeche.Du(t.Name), f.TeileDrin, f.TeileSoll)), false);
                        }
                        if (rennen.Motor && f.TeileSoll > 0 && f.TeileDrin >= f.TeileSoll && Buch("motor"))
                        {
                            meldung(Eine(Oberflaeche.Du(t.Name) + " hat jedes Teil eingebaut!", "Der " + wort + " von " + Oberflaeche.Du(t.Name) + " ist komplett."), false);
                        }
                        // 0.995 and above counts as 100 %.
                        if (f.Mechanik >= 0.995f && Buch("mech"))
                        {
                            meldung(Eine(Oberflaeche.Du(t.Name) + " hat die Mechanik auf 100 %!", "Mechanik 100 % bei " + Oberflaeche.Du(t.Name) + " – das läuft."), false);
                        }
                        if (f.Karosserie >= 0.995f && Buch("karo"))
                        {
                            meldung(Eine(Oberflaeche.Du(t.Name) + " hat die Karosserie auf 100 %!", "Karosserie 100 % bei " + Oberflaeche.Du(t.Name) + " – glänzt schon."), false);
                        }
                        // "alles" fires when every condition is met. Otherwise "fast" fires when
                        // exactly one of at least two is open, and it names the first open item.
                        if (f.Gesamt > 0 && f.Erfuellt >= f.Gesamt)
                        {
                            if (Buch("alles"))
                            {
                                meldung(Eine(Oberflaeche.Du(t.Name) + " hat alles erfüllt – jetzt fehlt nur noch die Abgabe!", "Alles grün bei " + Oberflaeche.Du(t.Name) + "! Kommt jetzt die Abgabe?"), true);
                            }
                        }
                        else if (f.Gesamt > 1 && f.Gesamt - f.Erfuellt == 1 && f.Offen.Count > 0 && Buch("fast"))
                        {
                            meldung("Bei " + Oberflaeche.Du(t.Name) + " fehlt nur noch eins: " + f.Offen[0] + ".", false);
                        }
                    }
                }
                // Der Block steht leer am Ständer – Baustart zum ersten Mal.
                if (rennen.Motor && t.Leer && st.Gesagt.Add(t.Name + "|leer") && !neu)
                {
                    // An empty block goes on the board only if no first find has been recorded, so
                    // in an engine race it can be the first event.
                    meldung(Eine(Oberflaeche.Du(t.Name) + " hat den Block leer auf dem Ständer – jetzt wird gebaut!", "Es geht los bei " + Oberflaeche.Du(t.Name) + ": Block steht, der " + wort + " wächst."), !st.ErsterFund);
                }
                if (rennen.Motor && t.Leer)
                {
                    st.ErsterFund = true;
                }
                // Each kind of violation is reported once per player.
                if (t.Verstoss != null && st.Gesagt.Add(t.Name + "|lager") && !neu)
                {
                    meldung("Oh! " + Oberflaeche.Du(t.Name) + " hat in die Lagerhalle gegriffen – fünf Strafpunkte, und das Preisgeld ist weg.", true);
                }
                if (t.VerstossTausch != null && st.Gesagt.Add(t.Name + "|tausch") && !neu)
                {
                    // " bekommen" is cut from the violation text so it reads as the object that
                    // was accepted.
                    meldung("Halt! " + Oberflaeche.Du(t.Name) + " hat " + t.VerstossTausch.Replace(" bekommen", "") + " angenommen – fünf Strafpunkte, und das Preisgeld ist weg.", true);
                }
                st.Status.TryGetValue(t.Name, out string? alt);
                // Fires only on the change to "abgeliefert", and not for the participant named as
                // the winner.
                if (!neu && alt != t.Status && t.Status == "abgeliefert" && rennen.Sieger != t.Name)
                {
                    meldung(Eine(Oberflaeche.Du(t.Name) + " liefert ab!", "Abgabe! " + Oberflaeche.Du(t.Name) + " ist im Ziel."), true);
                }
                st.Status[t.Name] = t.Status;
            }

            // Die Führung: wer die meisten Katalog-Etappen drin hat, auch ohne Abgabe.
            if (verlangt.Count > 0)
            {
                // Among accepted and delivered participants, counts how many required stages each
                // has listed and sorts by that count, highest first.
                List<(string Name, int Drin)> stand = [.. rennen.Teilnehmer.Where(t => t.Status is "angenommen" or "abgeliefert").Select(t => (t.Name, Drin: t.Etappen.Count(e => verlangt.Contains(e)))).OrderByDescending(x => x.Drin)];
                // A leader needs more than zero stages and must be strictly ahead of second place.
                // Example: 3 to 2 gives a leader; 2 to 2 gives none, and the stored leader stays.
                string? fuehrer = stand.Count > 1 && stand[0].Drin > 0 && stand[0].Drin > stand[1].Drin ? stand[0].Name : null;
                if (fuehrer != null && fuehrer != st.Fuehrer)
                {
                    // A board message only when someone takes the lead from someone else; the
                    // first leader gets a banner.
                    if (!neu && st.Fuehrer != null)
                    {
                        meldung(string.Format("Führungswechsel! {0} zieht vorbei – {1} zu {2} Etappen.", Oberflaeche.Du(fuehrer), stand[0].Drin, stand[1].Drin), true);
                    }
                    else if (!neu)
                    {
                        meldung(string.Format("{0} geht in Führung – {1} von {2} Etappen.", Oberflaeche.Du(fuehrer), stand[0].Drin, verlangt.Count), false);
                    }
                    st.Fuehrer = fuehrer;
                }
            }

            // Die Halbzeitglocke unter der Uhr am Werktor: zur Mitte der Frist und bei der letzten
            // Stunde – danach die Zehn-Minuten-Warnung, wenn es eng wird.
            DateTime start = Tausch.ZeitUtc(rennen.GestartetAm);
            DateTime ende = Tausch.ZeitUtc(rennen.EndetAm);
            // Time marks are skipped when either time is DateTime.MinValue.
            if (start != DateTime.MinValue && ende != DateTime.MinValue)
            {
                TimeSpan rest = ende - DateTime.UtcNow;
                // Each mark fires once, when its condition first holds. Example for a 3-hour race:
                // halftime at 1.5 h, the 1-hour mark at 2 h, and the 10-minute mark at 2 h 50,
                // which is the only one that goes to the board.
                foreach ((string marke, bool an, string text) in new (string, bool, string)[]
                {
                    ("halb", DateTime.UtcNow >= start + TimeSpan.FromTicks((ende - start).Ticks / 2), "Halbzeit im Bau-Rennen!"),
                    ("1h", rest.TotalHours <= 1, "Noch eine Stunde – jetzt zählt jede Schraube!"),
                    ("10m", rest.TotalMinutes <= 10, "Die letzten 10 Minuten laufen!"),
                })
                {
                    if (an && st.Marken.Add(marke) && !neu)
                    {
                        meldung(text, marke == "10m");
                    }
                }
            }

            // The ticker keeps the newest 30 lines per race. Messages are logged even when muted;
            // muting only keeps them out of the queue.
            foreach (Oberflaeche.Meldung m in meldungen)
            {
                st.Ticker.Add($"{DateTime.Now:HH:mm}  {m.Text}");
                if (st.Ticker.Count > 30)
                {
                    st.Ticker.RemoveAt(0);
                }
                MelonLogger.Msg($"Kommentator #{rennen.Id}: {m.Text}");
                if (!Konfig.KommentatorStumm)
                {
                    Oberflaeche.warteschlange.Add(m);
                }
            }
        }
    }

    /// <summary>
    /// Shows at most one message per call. Board messages come first, but only while no
    /// announcement or celebration is set. Banners wait until naechstesBand.
    /// </summary>
    private static void Ausgeben()
    {
        if (Oberflaeche.warteschlange.Count == 0)
        {
            return;
        }
        // The first board message in queue order is chosen.
        Oberflaeche.Meldung? tafel = Oberflaeche.warteschlange.FirstOrDefault(m => m.Tafel);
        if (tafel != null && Oberflaeche.ansage == null && Oberflaeche.feier == null)
        {
            Oberflaeche.warteschlange.Remove(tafel);
            Oberflaeche.ansage = new Oberflaeche.Ansage
            {
                Titel = $"Kommentator  ·  {Oberflaeche.RennenArt(tafel.Rennen)} #{tafel.Rennen}",
                Zeilen = [tafel.Text],
                Ab = Time.unscaledTime,
                Bis = Time.unscaledTime + 12f,
            };
            Stimme.Sagen(tafel.Text);
            // A board message also pushes the next banner back by FeierDauer.
            Oberflaeche.naechstesBand = Time.unscaledTime + Oberflaeche.FeierDauer;
            return;
        }
        if (Time.unscaledTime < Oberflaeche.naechstesBand)
        {
            return;
        }
        // Banners skip over board messages that are still waiting, so a blocked board message does
        // not hold them back.
        Oberflaeche.Meldung? m = Oberflaeche.warteschlange.FirstOrDefault(m => !m.Tafel);
        if (m == null)
        {
            return;
        }
        Oberflaeche.warteschlange.Remove(m);
        Oberflaeche.Band($"Kommentator  ·  {Oberflaeche.RennenArt(m.Rennen)} #{m.Rennen}", m.Text, 10f);
        Stimme.Sagen(m.Text);
        // The banner text is also put in Tausch.Meldung.
        Tausch.Meldung = "Kommentator: " + m.Text;
        Oberflaeche.naechstesBand = Time.unscaledTime + Oberflaeche.FeierDauer;
    }
}
