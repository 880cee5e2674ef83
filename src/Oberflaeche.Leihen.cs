/*
 * Draws the loan pages of the in-game window with Unity IMGUI, and also computes engine stock,
 * reads the chosen engine and draws the cost record. Leihen orders the loans and hands them to
 * AuftragsListe, which calls LeiheRechts for each row and LeiheRahmen for the selected one. In
 * LeiheRahmen a button calls Aktion, which stores "action:id" in auftragBestaetigen. On the next
 * frame Bestaetigung finds that key and shows Yes/No instead of the buttons, and Yes runs
 * LeiheAusfuehren, which hands the action to Tausch. MotorLesen may call VorratRechnen to refill
 * motorVorrat before it sets motorInfo, motorGesamt and motorEingebaut, and Kosten pages through
 * the selected record using the shared seite.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CMS21_Multiplayer
{
    internal static partial class Oberflaeche
    {

        private static void Leihen(float x, float y)
        {
            var leihen = Tausch.Leihen;
            // The list is built in display order: received offers first, then received cars on
            // loan, then running loans of own cars, and last every loan from either list for which
            // Laeuft is false.
            var liste = leihen.Geliehen.Where(a => a.Status == "angeboten").Concat(leihen.Geliehen.Where(a => a.Status == "verliehen")).Concat(leihen.Verliehen.Where(Laeuft)).Concat(leihen.Geliehen.Concat(leihen.Verliehen).Where(a => !Laeuft(a))).Cast<AuftragInfo>().ToList();
            // The callbacks cast each entry back to LeiheInfo, and the selection lives in
            // leiheAuswahl by ref. The two texts are shown for an empty list and for no selection.
            AuftragsListe(x, y, liste, ref leiheAuswahl, a => LeiheRechts((LeiheInfo)a), (rx, ry, a) => LeiheRahmen(rx, ry, (LeiheInfo)a), "Keine Leihgaben. Ein eigenes Auto verleihst du in F6 \"Anbieten\": Auto wählen, \"Verleihen\", Mitspieler und Frist.", "Links eine Leihgabe anklicken.");
        }
        private static string LeiheRechts(LeiheInfo l)
        {
            // The short right-hand text depends on the point of view. The lender sees the
            // recipient, the borrower sees the lender, and any other status falls back to
            // LeiheStatusText.
            if (l.Verleiher == Tausch.Spielername)
                return l.Status == "verliehen" ? "bei " + l.Empfaenger : l.Status == "angeboten" ? "an " + l.Empfaenger + "?" : LeiheStatusText(l);
            return l.Status == "angeboten" ? "Angebot " + l.Verleiher : l.Status == "verliehen" ? "von " + l.Verleiher : LeiheStatusText(l);
        }
        private static void LeiheRahmen(float rx, float ry, LeiheInfo l)
        {
            RahmenHintergrund(rx, ry);
            // The content is 516 pixels wide. The button row sits at inhaltUnten - 50, and the car
            // status line sits 32 pixels above it.
            var x = rx + 12; var breite = 516f; var unten = inhaltUnten - 50;
            var eigenes = l.Verleiher == Tausch.Spielername;
            MarkeIn(new Rect(x, ry + 10, 150, 80), "car", l.Auto?.TeilId);
            GUI.Label(new Rect(x + 164, ry + 10, breite - 164, 28), l.Autoname, gross);
            GUI.Label(new Rect(x + 164, ry + 38, breite - 164, 24), eigenes ? "verliehen an " + l.Empfaenger : "Leihgabe von " + l.Verleiher, mittel);
            // While the car is lent out this shows the remaining time; for an open offer it shows
            // the term, which only starts on accepting. It turns red once the loan is due and
            // still lent out.
            var zeit = l.Status == "verliehen" ? l.Restzeit : l.Status == "angeboten" ? "Frist " + l.FristText + " ab dem Annehmen" : LeiheStatusText(l);
            GUI.Label(new Rect(x + 164, ry + 62, breite - 164, 24), zeit, l.Faellig && l.Status == "verliehen" ? mittelRot : mittel);
            var z = ry + 100;
            // Hinweis fuer eine ankommende Leihgabe, solange sie noch angenommen werden kann
            if (!eigenes && l.DarfJetzt("annehmen"))
            {
                // A LeihTage of zero or less means no fixed term. Otherwise the return date is now
                // plus LeihTage, so 3 gives the moment three days from now, formatted by
                // Zeit.Wann.
                var frist = l.LeihTage <= 0 ? "geht zurück, wenn " + l.Verleiher + " es zurückfordert" : "geht am " + Zeit.Wann(DateTime.Now.AddDays(l.LeihTage)) + " zurück";
                GUI.Label(new Rect(x, z, breite, 72), "Leihgabe von " + l.Verleiher + " - " + frist + ". Verkaufen und Weitergeben gehen nicht. Fahren und reparieren darfst du; was du einbaust, geht mit zurück.", mittelUmbruch);
                z += 76;
            }
            if (l.Fehlteile != null && l.Fehlteile.Count > 0)
            {
                GUI.Label(new Rect(x, z, 140, 24), "Fehlte", mittelRot);
                GUI.Label(new Rect(x + 140, z, breite - 140, 46), string.Join(", ", l.Fehlteile), mittelUmbruch);
                z += 50;
            }
            // Die Angaben zum Auto, soweit Platz ist
            foreach (var a in l.Auto?.Angaben ?? new List<List<string>>())
            {
                // Entries with fewer than two strings are skipped. Once z passes unten - 70 the
                // rest are skipped too, because z no longer grows and so no row can overlap the
                // status line.
                if (a == null || a.Count < 2 || z > unten - 70) continue;
                GUI.Label(new Rect(x, z, 140, 24), a[0], mittel);
                GUI.Label(new Rect(x + 140, z, breite - 140, 24), a[1], mittelKnapp);
                z += 26;
            }
            var beiMir = l.AutoBei == Tausch.Spielername;
            string stockt = null;
            // stockt stays null unless Tausch.Stockt holds a message for this car transfer. It
            // serves as the borrower's status text, turns that line red and enables the "it does
            // not arrive" reject button.
            if (l.AutoTausch != null) Tausch.Stockt.TryGetValue(l.AutoTausch, out stockt);
            // The local part list is only searched for a borrowed car that is with me. The model
            // match ignores case; the plate must match as well, as LeiheZurueckAblauf checks it.
            var geliehenerWagen = eigenes || !beiMir ? null : teile.FirstOrDefault(teil => string.Equals(teil.Id, l.Auto?.TeilId, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(teil.Kennzeichen) && teil.Kennzeichen == l.Auto?.Kennzeichen);
            string zeile;
            // A status line is only shown for cars on loan: the borrower learns where the car is,
            // the lender whether it has reached the recipient.
            if (l.Status != "verliehen") zeile = null;
            else if (!eigenes) zeile = geliehenerWagen != null ? "Das Auto steht bei dir: " + Kurzort(geliehenerWagen) + "." : beiMir ? "Das Auto ist bei dir, aber nicht im Parkhaus oder vor der Werkstatt." : stockt ?? "Das Auto ist unterwegs zu dir ...";
            else zeile = l.AutoBei == l.Empfaenger ? "Das Auto steht bei " + l.Empfaenger + "." : "Das Auto ist unterwegs ...";
            // Red only for the borrower, while the transfer is stuck and the car is not with them
            // yet.
            if (zeile != null) GUI.Label(new Rect(x, unten - 32, breite, 26), zeile, stockt != null && !beiMir && !eigenes ? mittelRot : mittel);
            var zeile2 = new Rect(x, unten, breite, 40);
            // The wide field leaves 130 pixels on the right; the small 120-pixel field fills that
            // space except for a 10-pixel gap.
            var grossFeld = new Rect(zeile2.x, zeile2.y, zeile2.width - 130, zeile2.height);
            var klein = new Rect(zeile2.xMax - 120f, zeile2.y, 120f, zeile2.height);
            // While a return step is running, no buttons and no pending confirmation are drawn, so
            // no second action can start.
            if (!string.IsNullOrEmpty(l.Schritt))
            {
                GUI.Label(new Rect(x, unten + 8, breite, 26), "Wird gerade zurückgegeben ...", mittel);
                return;
            }
            // A pending confirmation for this loan replaces all action buttons. The chain stops at
            // the first match, and the bodies are empty because Bestaetigung draws its own
            // buttons.
            if (Bestaetigung("annehmen", "Ja, annehmen", () => LeiheAusfuehren(l, "annehmen"))) { }
            else if (Bestaetigung("ablehnen", "Ja, ablehnen", () => LeiheAusfuehren(l, "ablehnen"))) { }
            else if (Bestaetigung("zurueckgeben", "Ja, zurückgeben", () => LeiheAusfuehren(l, "zurueckgeben"))) { }
            else if (Bestaetigung("zurueckziehen", "Ja, zurückziehen", () => LeiheAusfuehren(l, "zurueckziehen"))) { }
            else if (Bestaetigung("zurueckfordern", "Ja, zurückfordern", () => LeiheAusfuehren(l, "zurueckfordern"))) { }
            else if (Bestaetigung("zurueckholen", "Ja, zurückholen", () => LeiheAusfuehren(l, "zurueckholen"))) { }
            else if (l.DarfJetzt("annehmen"))
            {
                // The buttons only store the question; the real action waits for Yes on a later
                // frame.
                if (Knopf(grossFeld, "Annehmen", Gruen)) Aktion("annehmen", l.Autoname + " von " + l.Verleiher + " leihen (" + l.FristText + ")? Es kommt ins Parkhaus und geht danach zurück.");
                if (Knopf(klein, "Ablehnen", Grau)) Aktion("ablehnen", "Leihgabe ablehnen? " + l.Autoname + " geht an " + l.Verleiher + " zurück.");
            }
            else if (l.DarfJetzt("zurueckgeben"))
            {
                // Returning needs the car in the local part list, matched by model and plate, so a
                // car that cannot be found offers no button.
                if (geliehenerWagen == null)
                    GUI.Label(new Rect(x, unten + 8, breite, 26), "Auto nicht gefunden - steht es im Parkhaus oder in der Werkstatt?", mittelRot);
                else if (Knopf(zeile2, "Zurückgeben", Gruen)) Aktion("zurueckgeben", l.Autoname + " jetzt an " + l.Verleiher + " zurückgeben - im Zustand, den es gerade hat?");
            }
            else if (l.DarfJetzt("ablehnen"))
            {
                // A borrower may only reject here while the transfer is reported stuck.
                if (stockt != null && Knopf(zeile2, "Ablehnen - es kommt nicht an", Grau)) Aktion("ablehnen", "Leihgabe ablehnen? " + l.Autoname + " geht an " + l.Verleiher + " zurück.");
            }
            else if (l.DarfJetzt("zurueckziehen"))
            {
                if (Knopf(zeile2, "Angebot zurückziehen", Grau)) Aktion("zurueckziehen", "Angebot an " + l.Empfaenger + " zurückziehen? " + l.Autoname + " kommt zu dir zurück.");
            }
            else if (l.DarfJetzt("zurueckholen"))
            {
                if (Knopf(zeile2, "Zurückholen", Gelb)) Aktion("zurueckholen", l.Autoname + " zurückholen? Du bekommst den Stand, den der Server kennt (in der Regel wie beim Verleihen) - was " + l.Empfaenger + " daran gemacht hat, geht verloren. Bei " + l.Empfaenger + " verschwindet es.");
            }
            else if (l.DarfJetzt("zurueckfordern"))
            {
                if (Knopf(zeile2, "Zurückfordern", Grau)) Aktion("zurueckfordern", l.Autoname + " zurückfordern? " + l.Empfaenger + " gibt es beim nächsten Betreten der Werkstatt zurück - im Zustand, den es dann hat.");
            }
            else
            {
                string hinweis;
                // When no action is allowed, a hint is chosen from the status. A running loan that
                // is not due shows an empty line.
                if      (l.Status == "entwurf")  hinweis = "Wird gerade abgegeben ...";
                else if (l.Status == "angeboten") hinweis = l.Verleiher + " wartet auf deine Antwort.";
                else if (l.Status == "verliehen" && eigenes && l.Faellig) hinweis = "Fällig - " + l.Empfaenger + " gibt es beim nächsten Spielen zurück.";
                else if (l.Status == "verliehen") hinweis = "";
                else if (l.Entfernen) hinweis = "Zurückgeholt - das Auto geht aus deinem Spiel ...";
                else hinweis = "Erledigt (" + LeiheStatusText(l) + ").";
                GUI.Label(new Rect(x, unten + 8, breite, 26), hinweis, mittel);
            }

            // Rueckfrage: Aktion merkt sie vor, Bestaetigung zeigt dann Ja/Nein an Stelle der Knoepfe.
            void Aktion(string aktion, string frage) { auftragBestaetigen = aktion + ":" + l.Id; Tausch.Meldung = frage; }
            // The key joins action and loan id, so a confirmation only shows for the same action
            // on the same loan. Yes is ignored while Tausch.Beschaeftigt but the method still
            // returns true, so the other buttons stay hidden. No just clears the key.
            bool Bestaetigung(string aktion, string ja, Action ausfuehren)
            {
                if (auftragBestaetigen != aktion + ":" + l.Id) return false;
                if (Knopf(grossFeld, ja, Gruen) && !Tausch.Beschaeftigt) { auftragBestaetigen = null; ausfuehren(); }
                if (Knopf(klein, "Nein", Rot)) auftragBestaetigen = null;
                return true;
            }
        }

        /// <summary>
        /// Accepting and returning have their own Tausch methods; every other action goes to
        /// LeiheAktion as its string.
        /// </summary>
        private static void LeiheAusfuehren(LeiheInfo l, string aktion)
        {
            if (aktion == "annehmen") Tausch.LeiheAnnehmen(l);
            else if (aktion == "zurueckgeben") Tausch.LeiheZurueckgeben(l);
            else Tausch.LeiheAktion(l, aktion);
        }

        /// <summary>
        /// Der Grund einer Reklamation: welche gewaehlten Aufgaben nicht erledigt sind, und ob sonst etwas nicht stimmt.
        /// </summary>
        private static string ReklamationsGrund(List<string> wahl)
        {
            // Only chosen tasks that are also in reklamiert count, SonstEtwas excluded. With wahl
            // {A, B, SonstEtwas} and reklamiert {B, SonstEtwas} this gives "Nicht erledigt: " plus
            // the text for B, then " - und sonst stimmt etwas nicht". With nothing reclaimed the
            // result is an empty string.
            var nicht = wahl.Where(k => k != SonstEtwas && reklamiert.Contains(k)).ToList();
            var grund = nicht.Count > 0 ? "Nicht erledigt: " + AufgabenText(nicht) : "";
            if (reklamiert.Contains(SonstEtwas)) grund += (grund.Length > 0 ? " - und " : "") + "sonst stimmt etwas nicht";
            return grund;
        }

        /// <summary>
        /// Der Motorvorrat je Vorlage: aus dem Bestand und den Bloecken des Spielstands.
        /// </summary>
        private static void VorratRechnen()
        {
            var bestand = Spiel.Bestand();
            var bloecke = Spiel.Bloecke();
            var erg = new System.Collections.Generic.Dictionary<string, Vorrat>();
            // Each template's Soll maps a part to its required count; templates without one get no
            // entry.
            foreach (var vorlage in Motorvorlagen.Alle_Ids())
            {
                var soll = Motorvorlagen.Soll(vorlage);
                if (soll == null) continue;
                var v = new Vorrat();
                foreach (var teil in soll)
                {
                    var da = bestand.TryGetValue(teil.Key, out var n) ? n : 0;
                    v.Gesamt += teil.Value;
                    // Stock is capped per part: 6 pistons against a need of 4 count as 4 of 4.
                    v.Da += Mathf.Min(da, teil.Value);
                    // Parts whose key contains "blok" are treated as blocks. Their state is 0 when
                    // the block is missing from the save, 1 when it is there but not in the
                    // inventory, and 2 when it is in the inventory. Block keeps the lowest of
                    // these and stays null for a template without a block part.
                    if (teil.Key.IndexOf("blok", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        var stand = bloecke.TryGetValue(teil.Key, out var b) ? (b.ImInventar ? 2 : 1) : 0;
                        v.Block = Math.Min(v.Block ?? 2, stand);
                        if (b != null) v.BlockZustand = Mathf.Min(v.BlockZustand, b.Zustand);
                    }
                }
                erg[vorlage] = v;
            }
            // The new dictionary replaces motorVorrat only once it is complete.
            motorVorrat = erg;
        }

        /// <summary>
        /// Der gewaehlte Motor und seine Stueckliste: der auf dem Motorenstaender oder einer aus der Vorlagenliste.
        /// </summary>
        private static void MotorLesen()
        {
            Dictionary<string, int> eingebaut;
            // Stock is only recomputed while the engine choice is open or no engine has been read
            // yet.
            if (motorAuswahl || motorInfo == null) VorratRechnen();
            staenderMotor = Spiel.MotorAufStaender(out eingebaut);
            // ein Motor, den die Vorlagen nicht kennen, taugt nicht als gewaehlter Motor
            if (staenderMotor != null && !Motorvorlagen.Bekannt(staenderMotor)) staenderMotor = null;
            // An explicitly chosen template wins over the engine on the stand.
            var vorlage = motorGewaehlt ?? staenderMotor;
            if (vorlage == null) { motorInfo = null; return; }
            var aufStaender = vorlage == staenderMotor;
            // Installed counts are only passed when the chosen template is the engine on the
            // stand.
            motorInfo = Spiel.MotorStueckliste(vorlage, aufStaender ? eingebaut : null, nurTuning);
            var soll = Motorvorlagen.Soll(vorlage);
            motorGesamt = soll != null ? soll.Sum(t => t.Value) : 0;
            // motorEingebaut is -1 when the engine is not on the stand. Otherwise each part adds
            // min(required, installed), so 3 installed against 2 required adds 2.
            motorEingebaut = aufStaender && soll != null ? soll.Sum(t => Mathf.Min(t.Value, eingebaut.TryGetValue(t.Key, out var n) ? n : 0)) : -1;
        }

        /// <summary>
        /// Die Kosten-Akte: wofuer ein Auto oder ein Motor in der Werkstatt bezahlt wurde, je eingebautem Teil.
        /// </summary>
        private static void Kosten(float x, float y)
        {
            if (!Spiel.InWerkstatt) { GUI.Label(new Rect(x + 10, y, 540, 28), "Das geht nur in der Werkstatt.", mittel); return; }
            if (kostenAutos.Count == 0) { GUI.Label(new Rect(x + 10, y, 540, 28), "Kein gekauftes Auto und kein Motor auf dem Ständer in der Werkstatt.", mittel); return; }
            // An unknown key falls back to the first record, and storing its key makes that choice
            // stick.
            var akte = kostenAutos.FirstOrDefault(a => a.Schluessel == kostenAuto) ?? kostenAutos[0];
            kostenAuto = akte.Schluessel;
            var tx = x + 10;
            foreach (var autoN in kostenAutos)
            {
                var breit = Mathf.Max(112, mittel.CalcSize(new GUIContent(autoN.Name)).x + 24);
                // Buttons wrap to a new row when they would pass the window edge, except the first
                // in a row, so an over-wide name still gets drawn.
                if (tx + breit > x + FensterBreite - 10f && tx > x + 10) { tx = x + 10; y += 40; }
                // Picking another record starts its parts list again at the first page.
                if (Knopf(new Rect(tx, y, breit, 34), autoN.Name, autoN == akte ? Blau : Grau)) { kostenAuto = autoN.Schluessel; seite = 0; }
                tx += breit + 6;
            }
            y += 44;
            var kopfZl = y;
            GUI.Label(new Rect(x + 10, y, 540, 30), akte.Name, gross); y += 32;
            if (!string.IsNullOrEmpty(akte.Herkunft)) { GUI.Label(new Rect(x + 10, y, 540, 24), "Herkunft: " + akte.Herkunft, mittel); y += 28f; }
            // Amounts are right-aligned in a 150-pixel column ending at x + 560.
            var wx = x + 560f - 150f; // 150 Pixel Zahlenspalte rechts
            // BetragZeile advances the y of the BetragStand passed by ref, and the helper copies
            // it back into the captured y so the rows stack.
            void KostenZeile(string text, int betrag, GUIStyle stil = null, string vorzeichen = "") { var a = new BetragStand { x = x, y = y, wx = wx }; BetragZeile(text, betrag, stil, vorzeichen, ref a); y = a.y; }
            if (akte.IstMotor)
            {
                // For an engine the list also holds the parts without a record, so the known ones
                // are the count minus OhneAkte.
                KostenZeile($"Teile mit bekannten Kosten ({akte.Liste.Count - akte.OhneAkte})", akte.Teile);
                if (akte.OhneAkte > 0) KostenZeile($"Teile ohne Lebenslauf ({akte.OhneAkte}), zum Neupreis", akte.Geschaetzt);
                GUI.DrawTexture(new Rect(x + 10, y + 2, 540, 1), Texture2D.whiteTexture); y += 6;
                var farbeAlt = GUI.contentColor; GUI.contentColor = Gelb;
                KostenZeile("Total der Kosten aller Teile im Motor", akte.Total, stil: gross, vorzeichen: "");
                GUI.contentColor = farbeAlt; y += 8;
                GUI.Label(new Rect(x + 10, y, 540, 76), "Bezahlt heisst: Kaufpreis, Reparatur und Aufwertung, auch für Teile aus dem Lager. Teile, deren Herkunft der Mod nicht kennt (vor dem Erfassen gekauft, vom Schrottplatz), zählen zum Neupreis des Spiels. Rechts jedes Teil einzeln.", mittelUmbruchGrau);
            }
            else
            {
                KostenZeile("Kaufpreis", akte.Kaufpreis);
                KostenZeile($"Teile mit Lebenslauf ({akte.Liste.Count})", akte.Teile);
                if (akte.Motor > 0) KostenZeile("    davon Motor", akte.Motor, mittelKnapp);
                if (akte.Karosserie > 0) KostenZeile("    davon Karosserie", akte.Karosserie, mittelKnapp);
                if (akte.Rest > 0) KostenZeile("    davon Fahrwerk & Rest", akte.Rest, mittelKnapp);
                KostenZeile("Dienstleistungen", akte.Dienst);
                GUI.DrawTexture(new Rect(x + 10, y + 2, 540, 1), Texture2D.whiteTexture); y += 6;
                KostenZeile("Eingesetzt", akte.Einsatz); KostenZeile("Verkaufswert laut Spiel", akte.Verkaufswert);
                if (akte.DatenblattBekannt && akte.Tuning + akte.Zustandsbonus != 0)
                {
                    if (akte.Tuning != 0) KostenZeile("    davon Tuning-Teile", akte.Tuning, mittelKnapp);
                    if (akte.Zustandsbonus != 0) KostenZeile("    davon Zustandsbonus", akte.Zustandsbonus, mittelKnapp);
                }
                // The margin is the sale value minus the money put in: 12000 - 9500 gives "+2500"
                // in green, while a negative margin shows its absolute value with "-" in red.
                var spanne = akte.Verkaufswert - akte.Einsatz;
                var farbeAlt = GUI.contentColor;
                GUI.contentColor = spanne >= 0 ? new Color(0.45f, 0.85f, 0.45f) : new Color(0.95f, 0.40f, 0.40f);
                KostenZeile(spanne >= 0 ? "Gewinn, wenn jetzt verkauft" : "Verlust, wenn jetzt verkauft", Math.Abs(spanne), stil: gross, vorzeichen: spanne >= 0 ? "+" : "-");
                GUI.contentColor = farbeAlt; y += 8;
                if (!akte.DatenblattBekannt) { GUI.Label(new Rect(x + 10, y, 540, 50), "Ohne Tuning-Teile und Zustandsbonus - für den ganzen Verkaufswert das Datenblatt des Autos (CR) einmal öffnen.", mittelUmbruchGrau); y += 54; }
                if (akte.OhneAkte > 0) { GUI.Label(new Rect(x + 10, y, 540, 50), $"{akte.OhneAkte} eingebaute Teile ohne Lebenslauf (vor dem Erfassen da oder Herkunft unbekannt) - nicht mitgerechnet.", mittelUmbruch); y += 54; }
            }
            // die Teile: bei zwei Spalten rechts neben den Zahlen, sonst darunter, seitenweise
            var rx = spalten > 1 ? x + 560 : x;
            var ry = spalten > 1 ? kopfZl : y;
            if (akte.Liste.Count == 0) return;
            // Rows of 34 pixels fill the space under the 40-pixel paging bar, at least 3: with ry
            // 100 and inhaltUnten 700, (700 - 140) / 34 gives 16.
            var zeilen = Mathf.Max(3, (int)((inhaltUnten - (ry + 40)) / 34f));
            Blaettern(rx + 10, ry, akte.Liste.Count, zeilen); ry += 40;
            // The page count is the ceiling of count over rows, at least 1: 35 parts at 16 rows
            // give 3 pages. seite is clamped in case the list has shrunk.
            var letzte = Mathf.Max(1, (akte.Liste.Count + zeilen - 1) / zeilen);
            if (seite >= letzte) seite = letzte - 1;
            foreach ((string Name, int Wert, string Stand) z in akte.Liste.Skip(seite * zeilen).Take(zeilen))
            {
                // Teile zum Neupreis in Grau
                var geschaetzt = z.Stand == "geschätzt";
                GUI.Label(new Rect(rx + 10, ry + 4, 390, 24), z.Name + (geschaetzt ? "  (Neupreis)" : ""), geschaetzt ? mittelGrau : mittelKnapp);
                // The amount column lines up with the number column on the left.
                GUI.Label(new Rect(rx + 10 + 560f - 150f, ry + 4, 140, 24), TauschInfo.Geld(z.Wert), geschaetzt ? mittelGrau : mittelKnapp);
                ry += 34f;
            }
        }
    }
}
