/*
 * Draws the panel for one savings account, plus the lists used to offer parts and to browse trade
 * wishes, with Unity's immediate-mode GUI. Every method here runs again on each GUI pass. Each
 * pass reads and writes static fields shared across the partial class, such as kontoBetrag,
 * kontoZiel, auswahl, seite and the confirmation flags, so a click in one pass changes what the
 * next pass draws. Account and wish actions go through Tausch calls, which most buttons block
 * while Tausch.Beschaeftigt is set. Messages to the player go into Tausch.Meldung. Gesucht can
 * switch to the offer tab and preselect a part through the same selection state that Anbieten and
 * Auswaehlen use.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace CMS21_Multiplayer
{
    internal static partial class Oberflaeche
    {
        /// <summary>
        /// Lays the rows out top to bottom with a running y cursor, zeile, that each block
        /// advances. zins is shown in the bookings header only when it is positive. The method
        /// returns early, before the booking list, until the loaded statement belongs to this
        /// account.
        /// </summary>
        private static void KontoRahmen(float rx, float ry, KontoInfo k, float zins)
        {
            RahmenHintergrund(rx, ry);
            float x = rx + 12, breite = 516;
            float zeile = ry + 10;

            GUI.Label(new Rect(x, zeile, breite - 170, 30), k.Name, gross);
            GUI.Label(new Rect(x + breite - 170, zeile, 170, 30), TauschInfo.Geld(k.Saldo), gross);
            zeile += 36;

            // The progress block appears only for a set, positive goal. For example, Saldo 2500
            // and Ziel 10000 give anteil 0.25, a filled bar of 129 of 516 pixels, "25%" and a
            // missing 7500.
            if (k.Ziel != null && k.Ziel.Value > 0)
            {
                // The float cast avoids integer division. Clamp01 keeps the bar inside its track
                // when the balance is above the goal or below zero.
                float anteil = Mathf.Clamp01((float)k.Saldo / k.Ziel.Value);
                GUI.DrawTexture(new Rect(x, zeile + 6, breite, 12), Texture2D.whiteTexture,
                                ScaleMode.StretchToFill, false, 0, new Color(1, 1, 1, 0.12f),
                                0, 4);
                GUI.DrawTexture(new Rect(x, zeile + 6, breite * anteil, 12), Texture2D.whiteTexture,
                                ScaleMode.StretchToFill, false, 0, new Color(0.45f, 0.85f, 0.45f),
                                0, 4);
                zeile += 22;
                GUI.Label(new Rect(x, zeile, breite, 24),
                    $"Sparziel {TauschInfo.Geld(k.Ziel.Value)} - {anteil * 100:0}%"
                        + (k.Saldo < k.Ziel.Value ? $", es fehlen {TauschInfo.Geld(k.Ziel.Value - k.Saldo)}" : " erreicht!"),
                    mittel);
                zeile += 28f;
            }

            GUI.Label(new Rect(x, zeile + 4, 70, 24), "Betrag:", mittel);
            // Edits a local copy so a change can be detected. Any change of amount clears a
            // pending transfer confirmation, so the player can't confirm an amount that differs
            // from the one in the prompt.
            int neuB = kontoBetrag;
            // Step buttons for the working amount, passed the bounds 1 and 10,000,000.
            BetragKnoepfe(x + 70, zeile, ref neuB, new[] { -10000, -1000, -100, 100, 1000, 10000 },
                          1, 10000000);
            if (neuB != kontoBetrag) { kontoBetrag = neuB; ueberweisenBestaetigen = false; }
            zeile += 36;
            // Mathf.Max(1, ...) keeps the amount at least 1 even when the source balance is zero
            // or negative.
            if (Knopf(new Rect(x, zeile, 160, 28f), "= Spielkonto",
                      Grau)) { kontoBetrag = Mathf.Max(1, Spiel.Geld); ueberweisenBestaetigen = false; }
            if (Knopf(new Rect(x + 166, zeile, 160, 28f), "= Kontostand",
                      Grau)) { kontoBetrag = Mathf.Max(1, k.Saldo); ueberweisenBestaetigen = false; }
            zeile += 36;

            float haelfte = (breite - 6) / 2;
            // Knopf comes first in the condition so the button is still drawn while Tausch is
            // busy. Only the click is ignored then. The grey colour only hints that the amount is
            // too high; a click then explains why instead of calling Tausch.
            if (Knopf(new Rect(x, zeile, haelfte, 36), "Einzahlen",
                      kontoBetrag <= Spiel.Geld ? Gruen : Grau)
                && !Tausch.Beschaeftigt)
            {
                if (kontoBetrag > Spiel.Geld)
                    Tausch.Meldung = "Auf dem Spielkonto sind nur " + TauschInfo.Geld(Spiel.Geld) + ".";
                else
                    Tausch.KontoEinzahlen(k.Id, k.Name, kontoBetrag);
            }
            // Same pattern as deposit, checked against the account balance instead of the game
            // money.
            if (Knopf(new Rect(x + haelfte + 6, zeile, haelfte, 36), "Abheben",
                      kontoBetrag <= k.Saldo ? Blau : Grau)
                && !Tausch.Beschaeftigt)
            {
                if (kontoBetrag > k.Saldo)
                    Tausch.Meldung = "Auf \"" + k.Name + "\" liegen nur " + TauschInfo.Geld(k.Saldo) + ".";
                else
                    Tausch.KontoAbheben(k.Id, k.Name, kontoBetrag);
            }
            zeile += 42;

            // The transfer row appears only when MitspielerMit("geld") returns at least one
            // player.
            var leute = Funktionen.MitspielerMit("geld");
            if (leute.Count > 0)
            {
                // The list can shrink between passes, so a stale index falls back to the first
                // player.
                if (kontoAnIndex >= leute.Count) kontoAnIndex = 0;
                string empf = leute[kontoAnIndex];
                if (Knopf(new Rect(x, zeile, haelfte, 36), "An: " + empf,
                          Grau))
                {
                    // Each click moves to the next recipient and wraps around. With 3 players,
                    // index 2 goes back to 0. Changing the recipient cancels a pending
                    // confirmation.
                    kontoAnIndex = (kontoAnIndex + 1) % leute.Count;
                    ueberweisenBestaetigen = false;
                }
                // A transfer takes two clicks. The first sets ueberweisenBestaetigen, and only
                // "Ja, überweisen" sends it.
                if (ueberweisenBestaetigen)
                {
                    if (Knopf(new Rect(x + haelfte + 6, zeile, haelfte - 70, 36), "Ja, überweisen",
                              Gruen) && !Tausch.Beschaeftigt)
                    {
                        Tausch.KontoUeberweisen(k.Id, k.Name, empf, kontoBetrag);
                        ueberweisenBestaetigen = false;
                    }
                    // "Nein" is not blocked by Beschaeftigt, so a confirmation can be dropped at
                    // any time.
                    if (Knopf(new Rect(x + breite - 64, zeile, 64, 36), "Nein", Rot))
                        ueberweisenBestaetigen = false;
                }
                else if (Knopf(new Rect(x + haelfte + 6, zeile, haelfte, 36), "Überweisen",
                               kontoBetrag <= k.Saldo ? Gelb
                                                      : Grau)
                         && !Tausch.Beschaeftigt)
                {
                    // Checks run in order: balance first, then the DarfGeld setting, and only then
                    // the confirmation prompt is armed.
                    if (kontoBetrag > k.Saldo)
                        Tausch.Meldung = "Auf \"" + k.Name + "\" liegen nur " + TauschInfo.Geld(k.Saldo) + ".";
                    else if (!Tausch.Einstellungen.DarfGeld)
                        Tausch.Meldung = "Geld weggeben ist für dich gesperrt.";
                    else
                    {
                        ueberweisenBestaetigen = true;
                        Tausch.Meldung = TauschInfo.Geld(kontoBetrag) + " von \"" + k.Name
                            + "\" an " + empf + " überweisen? Lehnt er ab, kommt es aufs"
                            + " Konto zurück.";
                    }
                }
                zeile += 42;
            }

            GUI.Label(new Rect(x, zeile + 4, 70, 24), "Ziel:", mittel);
            // Goal steps within 0 to 100,000,000. A goal of 0 turns the button into "Ziel
            // entfernen".
            BetragKnoepfe(x + 70, zeile, ref kontoZiel,
                          new[] { -100000, -10000, -1000, 1000, 10000, 100000 }, 0, 100000000);
            zeile += 28f + 6;
            if (Knopf(new Rect(x, zeile, haelfte, 28f),
                      kontoZiel > 0 ? "Ziel setzen" : "Ziel entfernen",
                      Grau) && !Tausch.Beschaeftigt)
            {
                // No new name is sent. A goal of 0 goes out as null to clear it. The last argument
                // is true here and false in the rename call.
                Tausch.KontoAendern(k.Id, null, kontoZiel > 0 ? kontoZiel : (int?)null, true);
            }

            // With money on the account the action dissolves it, and the prompt says balance plus
            // interest go to the game account. With no balance it is a plain delete.
            if (kontoLoeschenBestaetigen)
            {
                if (Knopf(new Rect(x + haelfte + 6, zeile, haelfte - 70, 28f),
                          k.Saldo > 0 ? "Ja, auflösen" : "Ja, löschen", Rot)
                    && !Tausch.Beschaeftigt)
                {
                    if (k.Saldo > 0) Tausch.KontoAufloesen(k.Id, k.Name);
                    else Tausch.KontoLoeschen(k.Id);
                    kontoLoeschenBestaetigen = false;
                    // The account is gone, so the selection resets to 0.
                    kontoAuswahl = 0;
                }
                if (Knopf(new Rect(x + breite - 64, zeile, 64, 28f), "Nein",
                          Grau))
                    kontoLoeschenBestaetigen = false;
            }
            else if (Knopf(new Rect(x + haelfte + 6, zeile, haelfte, 28f),
                           k.Saldo > 0 ? "Konto auflösen" : "Konto löschen",
                           Grau))
            {
                kontoLoeschenBestaetigen = true;
                string was = k.Saldo > 0
                    ? $"Konto \"{k.Name}\" auflösen? Alles ({TauschInfo.Geld(k.Saldo)} plus Zinsen) kommt aufs Spielkonto."
                    : $"Konto \"{k.Name}\" löschen?";
                Tausch.Meldung = was;
            }

            zeile += 34;
            string neu = SuchFeld(new Rect(x, zeile, haelfte, 30), UmbenennenFeld, kontoNeuName, out bool fokus);
            // Input is cut to 40 characters.
            if (neu != kontoNeuName) kontoNeuName = neu.Length > 40 ? neu.Substring(0, 40) : neu;
            // The placeholder is drawn over the field only when it is empty and has no focus.
            if (!fokus && kontoNeuName.Length == 0)
                GUI.Label(new Rect(x + 8, zeile + 3, haelfte - 10, 24), "Neuer Name ...", mittel);
            if (Knopf(new Rect(x + haelfte + 6, zeile, haelfte, 30), "Umbenennen",
                      kontoNeuName.Trim().Length > 0 ? Blau : Grau)
                && kontoNeuName.Trim().Length > 0 && !Tausch.Beschaeftigt)
            {
                // Sends the trimmed name. The goal argument is null and the flag is false, then
                // the field is cleared.
                Tausch.KontoAendern(k.Id, kontoNeuName.Trim(), null, false);
                kontoNeuName = "";
                SucheBeenden();
            }

            zeile += 40;
            GUI.Label(new Rect(x, zeile, breite, 24),
                "Letzte Buchungen" + (zins > 0 ? $" - Zinsen {zins:0.##} % pro Tag" : ""), mittel);
            zeile += 26;
            KontoAuszug auszug = Tausch.Auszug;
            // Tausch.Auszug can still hold another account's statement after switching accounts.
            // Until the Id matches, only a loading note is shown.
            if (auszug == null || auszug.Konto == null || auszug.Konto.Id != k.Id)
            {
                GUI.Label(new Rect(x, zeile, breite, 22), "wird geladen ...", mittel);
                return;
            }
            if (auszug.Buchungen.Count == 0)
                GUI.Label(new Rect(x, zeile, breite, 22), "noch keine", mittel);
            foreach (var b in auszug.Buchungen)
            {
                // Bookings that would run below inhaltUnten are not drawn, so the list is cut
                // instead of scrolled.
                if (zeile > inhaltUnten - 28f) break;
                // Maps booking kind codes to labels, adding the counterparty where there is one.
                // An unknown code is shown as it is.
                string art = b.Art == "einzahlung" ? "Einzahlung"
                           : b.Art == "abhebung" ? "Abhebung"
                           : b.Art == "ueberweisung" ? "an " + b.Gegen
                           : b.Art == "rueckbuchung" ? "zurück von " + b.Gegen
                           : b.Art == "zins" ? "Zinsen"
                           : b.Art == "fall" ? "Treuhand " + b.Gegen
                           : b.Art == "fall_zurueck" ? "Treuhand zurück (" + b.Gegen + ")"
                           : b.Art;
                string zeit = b.Zeit ?? "";
                // Times parse with invariant culture and count as UTC when no zone is given, then
                // show in local time as "dd.MM. HH:mm". An unparsable time stays as raw text, and
                // null becomes empty.
                if (System.DateTime.TryParse(b.Zeit, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal, out System.DateTime dt))
                    zeit = dt.ToLocalTime().ToString("dd.MM. HH:mm");

                GUI.Label(new Rect(x, zeile, 110, 22), zeit, mittel);
                GUI.Label(new Rect(x + 110, zeile, breite - 260, 22), art, mittelKnapp);
                // The text colour is saved and restored so the green tint stays on this one
                // amount.
                Color alt = GUI.contentColor;
                // Positive amounts are green and get an explicit "+".
                if (b.Betrag > 0) GUI.contentColor = new Color(0.45f, 0.85f, 0.45f);
                GUI.Label(new Rect(x + breite - 150, zeile, 150, 22),
                          (b.Betrag > 0 ? "+" : "") + TauschInfo.Geld(b.Betrag), mittel);
                GUI.contentColor = alt;
                zeile += 22;
            }
        }

        /// <summary>
        /// Verbaute Einzelteile gleicher Art und gleichen Zustands zu einem Eintrag
        /// zusammenlegen, wie eine Kiste im Lager. Verschiedener Zustand ist unterschiedliche Ware.
        /// </summary>
        private static List<TeilInfo> Buendeln(List<TeilInfo> liste)
        {
            // Only items not in storage are merged. Other entries pass through in their place. The
            // first entry of each group stays in the result and collects every matching Uid in
            // Gleiche, so the input objects are changed.
            var fertig = new List<TeilInfo>();
            var wo = new Dictionary<string, TeilInfo>();
            foreach (var t in liste)
            {
                if (t.Art == "item" && !t.ImLager)
                {
                    // Condition is rounded to whole percent for the key. Part "X" at 0.874 gives
                    // "X|87", so 0.871 merges with it but 0.866 does not.
                    string schluessel = t.Id + "|" + Mathf.RoundToInt(t.Zustand * 100);
                    if (wo.TryGetValue(schluessel, out var da))
                    {
                        da.Gleiche.Add(t.Uid);
                        continue;
                    }
                    t.Gleiche = new List<long> { t.Uid };
                    wo[schluessel] = t;
                }
                fertig.Add(t);
            }
            return fertig;
        }

        /// <summary>Wie viel von einem Bündel bewegt wird.</summary>
        private static int AnzahlZeile(float x, float y, int wert, int max)
        {
            GUI.Label(new Rect(x, y + 6, 80, 24), "Anzahl:", mittel);
            // The value may step outside 1..max here. It is clamped for display and on return.
            // With max 5, "+" at 5 returns 5, and "-" at 1 returns 1.
            if (Knopf(new Rect(x + 80, y, 40, 34), "-", Grau)) wert--;
            GUI.Label(new Rect(x + 128, y + 6, 110, 24), $"{Mathf.Clamp(wert, 1, max)} von {max}", mittel);
            if (Knopf(new Rect(x + 236, y, 40, 34), "+", Grau)) wert++;
            if (Knopf(new Rect(x + 282, y, 70, 34), "alle", Grau)) wert = max;
            return Mathf.Clamp(wert, 1, max);
        }

        /// <summary>
        /// Four bands: 0.8 is green, 0.6 yellow, 0.3 orange and anything below 0.25 red.
        /// </summary>
        private static Color ZustandFarbe(float anteil)
        {
            if (anteil >= 0.75f) return Gruen;
            if (anteil >= 0.50f) return Gelb;
            if (anteil >= 0.25f) return new Color(0.9f, 0.48f, 0.12f);
            return Rot;
        }

        private static void Anbieten(float x, float y)
        {
            // Offering works only inside the workshop. Elsewhere only a note is drawn.
            if (!Spiel.InWerkstatt)
            {
                GUI.Label(new Rect(x + 10, y, 540, 28f),
                          "Das geht nur in der Werkstatt.", mittel);
                return;
            }

            var liste = Gefiltert();
            var offen = liste.FirstOrDefault(t => t.Schluessel == auswahl);
            // If the selected entry no longer matches the filter, the selection and its
            // confirmation are dropped.
            if (offen == null && auswahl != Keine) { auswahl = Keine; bestaetigen = Keine; }
            bool zweispaltig = spalten > 1;
            // In one column, an open entry replaces the list and gets a back button.
            if (!zweispaltig && offen != null)
            {
                if (Knopf(new Rect(x + 10, y, 160, 34), "< Zurück",
                          Grau))
                {
                    auswahl = Keine;
                    bestaetigen = Keine;
                }
                GebenRahmen(x + 10, y + 40, offen);
                return;
            }

            SuchZeile(x, y, liste.Count);
            // Rows per page come from the height left below the header, at least 3. For example,
            // inhaltUnten 700 and y 100 give (700-140)/34, so 16 rows.
            int je = Mathf.Max(3, (int)((inhaltUnten - (y + 40)) / 34));
            if (zweispaltig)
            {
                Blaettern(x + 570, y, liste.Count, je);
                Treffer(x + 770, y, liste.Count);
            }
            else
            {
                y += 40;
                // In one column the paging controls take their own row, so the page holds one
                // entry fewer.
                je--;
                Blaettern(x + 280, y, liste.Count, je);
                Treffer(x + 10, y, liste.Count);
            }
            y += 40;
            // Saved for Gesucht, which uses it to work out the page of a part it jumps to.
            y0Rahmen = y;

            // Rounds the page count up. For example, 35 entries at 16 per page make 3 pages. If
            // the list has shrunk, seite is pulled back to the last page.
            int seiten = Mathf.Max(1, (liste.Count + je - 1) / je);
            if (seite >= seiten) seite = seiten - 1;

            foreach (var t in liste.Skip(seite * je).Take(je))
            {
                var feld = new Rect(x + 10, y, 540, 31);
                bool gewaehlt = t.Schluessel == auswahl;
                // Cars are never looked up among the wishes.
                var sucher = t.IstAuto ? null : Sucher(t.Id);
                // The row button is drawn empty as a background. Clicking the already selected row
                // does nothing.
                if (Knopf(feld, "", gewaehlt ? Blau : Grau) && !gewaehlt)
                    Auswaehlen(t, sucher);
                MarkeIn(new Rect(x + 12, y + 1, 56, 29), t.Art, t.Id);
                GUI.Label(new Rect(x + 76, y + 5, 300, 24),
                          (t.Stueck > 1 ? $"{t.Stueck}x " : "") + t.Name, mittel);
                if (sucher != null)
                {
                    Color alt = GUI.contentColor;
                    GUI.contentColor = new Color(0.45f, 0.9f, 0.45f);
                    GUI.Label(new Rect(x + 380, y + 5, 165, 24), $"gesucht {sucher.Menge}x", mittelKnapp);
                    GUI.contentColor = alt;
                }
                else
                    GUI.Label(new Rect(x + 380, y + 5, 165, 24),
                              Kurzinfo(t), mittel);
                y += 34;
            }

            // In two columns the detail panel sits right of the list, aligned with the top of its
            // first row.
            if (zweispaltig)
            {
                float px = x + 560;
                float ty = y0Rahmen;
                if (offen != null)
                {
                    GebenRahmen(px, ty, offen);
                    return;
                }
                RahmenHintergrund(px, ty);
                GUI.Label(new Rect(px + 12, ty + 12, 516, 52),
                          "Links ein Auto oder Teil anklicken.\nHier erscheinen dann Preis und Knopf.",
                          mittel);
            }
        }

        /// <summary>
        /// Selecting resets price, count, confirmation and inhaltVon, so nothing carries over from
        /// the last part.
        /// </summary>
        private static void Auswaehlen(TeilInfo t, WunschInfo sucher)
        {
            auswahl = t.Schluessel;
            bestaetigen = Keine;
            preis = 0;
            anzahl = 1;
            inhaltVon = Keine;
            if (sucher != null)
            {
                // If a player wants this part, they become the preselected recipient.
                // empfaengerIndex is one higher than the position in Tausch.Mitspieler, and a
                // player not found leaves it unchanged.
                int i = Tausch.Mitspieler.IndexOf(sucher.Spieler);
                if (i >= 0) empfaengerIndex = i + 1;
                // The count starts at the wanted amount capped by the stack. Wanting 4 with 2 in
                // stock gives 2.
                anzahl = Mathf.Clamp(sucher.Menge, 1, t.Stueck);
            }
        }

        /// <summary>
        /// Die offenen Tauschwünsche je Teil zusammenfassen: die eigenen als Gesamtmenge,
        /// die fremden nach Menge absteigend.
        /// </summary>
        private static void WuenscheLesen()
        {
            // Own wishes are summed per part. Other players' wishes are grouped per part, largest
            // request first, which is the one Sucher returns.
            var w = Tausch.Wuensche;
            meineWuensche = w.Meine.GroupBy(x => x.TeilId)
                              .ToDictionary(g => g.Key, g => g.Sum(x => x.Menge));
            gesucht = w.Andere.GroupBy(x => x.TeilId)
                        .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.Menge).ToList());
        }

        private static WunschInfo Sucher(string teilId)
        {
            // A null id, an unknown part or an empty group gives null.
            return teilId != null && gesucht.TryGetValue(teilId, out var da) && da.Count > 0
                ? da[0] : null;
        }

        /// <summary>Ein Tauschwunsch als Eintrag mit Teil, Name, Menge und Auto.</summary>
        private static Dictionary<string, object> WunschEintrag(
            string teilId, string name, int menge, string auto)
            => new Dictionary<string, object>
            {
                ["teil_id"] = teilId,
                ["name"] = name,
                ["menge"] = menge,
                ["auto"] = auto ?? "",
            };

        /// <summary>
        /// Alle offenen Tauschwünsche, die eigenen zuerst, in Spalten und zum Blättern.
        /// </summary>
        private static void Gesucht(float x, float y)
        {
            var w = Tausch.Wuensche;
            // Own wishes come before the others, which sets the draw order and paging.
            var alle = w.Meine.Select(m => (eigen: true, i: m))
                .Concat(w.Andere.Select(a => (eigen: false, i: a))).ToList();

            if (alle.Count == 0)
            {
                GUI.Label(new Rect(x + 10, y, FensterBreite - 20, 52),
                    "Niemand sucht gerade etwas. Eigene Wünsche trägst du in F7 \"Einkauf\""
                    + " ein: \"Wunsch\" neben einem Teil, oder je Auto \"alle -> Wunschliste\".",
                    mittelUmbruchHell);
                return;
            }

            // Rows per column follow the same rule as Anbieten, at least 3. One page holds rows
            // times columns.
            int zeilen = Mathf.Max(3, (int)((inhaltUnten - (y + 40)) / 34));
            GUI.Label(new Rect(x + 10, y + 6, 270, 24),
                $"{w.Meine.Count} eigene, {w.Andere.Count} von anderen", mittel);
            Blaettern(x + 280, y, alle.Count, zeilen * spalten);
            y += 40;

            int spalte = 0;
            float x0 = x, y0 = y;
            foreach (var (eigen, wunsch) in alle.Skip(seite * zeilen * spalten).Take(zeilen * spalten))
            {
                // The grid fills column by column. With 10 rows, entry 13 goes to column 1, row 3.
                x = x0 + spalte / zeilen * SpaltenAbstand;
                y = y0 + spalte % zeilen * 34;
                spalte++;
                GUI.DrawTexture(new Rect(x + 10, y, 540, 31), Texture2D.whiteTexture,
                                ScaleMode.StretchToFill, false, 0,
                                new Color(1, 1, 1, eigen ? 0.08f : 0.04f), 0, 4);
                MarkeIn(new Rect(x + 12, y + 1, 56, 29), "item", wunsch.TeilId);
                string wer = eigen ? "du" : wunsch.Spieler;
                GUI.Label(new Rect(x + 76, y + 5, 196, 24),
                          $"{wunsch.Menge}x {wunsch.Name}", mittelKnapp);
                if (eigen) {
                    GUI.Label(new Rect(x + 276, y + 5, 174, 24),
                        string.IsNullOrEmpty(wunsch.Auto) ? "dein Wunsch" : wunsch.Auto, mittelKnapp);
                    if (Knopf(new Rect(x + 454, y + 2, 86, 27), "Löschen", Grau)
                        && !Tausch.Beschaeftigt)
                        { Tausch.WunschLoeschen(wunsch); }
                } else {
                    // Counts what the player holds of the wanted part, summed over all bundles and
                    // excluding cars.
                    var von = teile.Where(t => t.Id == wunsch.TeilId && !t.IstAuto).ToList();
                    int besitz = von.Sum(t => t.Stueck);
                    GUI.Label(new Rect(x + 276, y + 5, 174, 24), besitz > 0 ? $"{wer}, du hast {besitz}" : wer, mittelKnapp);
                    if (besitz > 0 && Knopf(new Rect(x + 454, y + 2, 86, 27), "Geben", Gruen))
                    {
                        // Clears search and filter so the part can be found in Anbieten's filtered
                        // list, then switches both tabs to Anbieten.
                        SucheBeenden(); suche = ""; artFilter = "";
                        // Picks the largest bundle of the part.
                        var best = von.OrderByDescending(t => t.Stueck).First();
                        reiter = Reiter.Anbieten; tauschReiter = Reiter.Anbieten;
                        int i = Gefiltert().FindIndex(t => t.Schluessel == best.Schluessel);
                        // Works out the page of that bundle. It uses the list top saved by
                        // Anbieten, or this list's top if Anbieten has not drawn yet.
                        int je = Mathf.Max(3, (int)((inhaltUnten - (y0Rahmen > 0 ? y0Rahmen : y0)) / 34));
                        seite = i >= 0 ? i / je : 0;
                        Auswaehlen(best, wunsch);
                        Tausch.Meldung = $"{wunsch.Spieler} sucht {wunsch.Menge}x {wunsch.Name}."
                            + " Schenken oder Preis setzen, dann Knopf unten.";
                    }
                }
            }
        }
    }
}
