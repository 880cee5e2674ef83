/*
 * Draws several pages of the mod window with Unity's immediate-mode GUI: the settings page with
 * its workshop switch, the tab row, a search field that locks the game's keys only while typing,
 * the parts filter, the recipient picker, the money page with server accounts, and stepped amount
 * buttons. Each method lays out its rows by moving a running y downward, so the order of the calls
 * inside a method sets the visual order. The methods share static fields of the partial class,
 * such as reiter, seite, bestaetigen, suche, artFilter, aktivesSuchfeld, kontoAuswahl and
 * empfaengerIndex. Switching tabs, recipients or accounts resets the pending confirmations and the
 * page index held in those fields.
 */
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
        /// Draws two switch buttons, then either the workshop view or the settings rows;
        /// zeigeWorkshop keeps the choice between passes.
        /// </summary>
        private static void Einstellungen(float x, float y)
        {
            EinstellungenInfo e = Tausch.Einstellungen;

            if (Knopf(new Rect(x + 10, y, 150, 32), "Einstellungen", !zeigeWorkshop ? Blau : Grau))
                zeigeWorkshop = false;
            if (Knopf(new Rect(x + 164, y, 150, 32), "Workshop", zeigeWorkshop ? Blau : Grau))
            {
                zeigeWorkshop = true;
                // Every click on "Workshop" resets the page to 0 and calls Workshop.Laden, even
                // when the workshop is already shown, because the click is not checked against
                // zeigeWorkshop.
                workshopSeite = 0;
                Workshop.Laden();
            }
            y += 42;

            if (zeigeWorkshop)
            {
                WorkshopAnsicht(x, y);
                // Returning here keeps the settings rows from being drawn beneath the workshop
                // view.
                return;
            }

            // Each entry is a label and a value. A null value marks the window-size row, which
            // GroesseZeile draws instead. In the "Abgleich" row, AbgleichTakt is clamped to
            // 10..600, so 5 shows as "alle 10 s" and 900 as "alle 600 s". The daily money limit
            // appears only when GeldLimitTag has a value.
            var zeile = new (string, string)[]
            {
                ("Mod", "v" + Update.EigeneVersion + (Update.Bereit ? "  - Update beim Neustart" :
                    Update.Verfuegbar != null ? "  - v" + Update.Verfuegbar + " bereit" : "")),
                ("Server", Konfig.Server),
                ("Spieler", Tausch.Spielername ?? "nicht verbunden"),
                ("Online", Tausch.Online == null ? "unbekannt (kein Abgleich)" :
                    Tausch.Online.Count == 0 ? "niemand ausser dir" : string.Join(", ", Tausch.Online)),
                ("Profil", $"{profil}  - Token {(Konfig.TokenFuer(profil) != null ? "vorhanden" : "fehlt")}"),
                ("Kontostand", TauschInfo.Geld(Spiel.Geld)),
                ("Fenstergrösse", null),
                ("Abgleich", Konfig.Unterwegs ? "nur beim Öffnen von F5, F6, F8 (unterwegs)"
                    : $"alle {Mathf.Clamp(e.AbgleichTakt, 10, 600)} s"),
                ("Autos / Geld", (e.DarfAutos ? "erlaubt" : "gesperrt") + " / " +
                    (e.DarfGeld ? "erlaubt" : "gesperrt") +
                    (e.GeldLimitTag is int l ? $", heute {e.GeldHeute}/{l}" : "")),
                ("Rennen", (e.RennenEinsatzMax > 0
                    ? "Einsatz höchstens " + TauschInfo.Geld(e.RennenEinsatzMax)
                    : "ohne Einsatz") + ", Verschleiss " + (e.Verschleiss ? "an" : "aus")),
                ("Haushaltsbuch", Haushalt.An ? "an" : "aus"),
            };
            foreach (var (k, w) in zeile)
            {
                // The window-size row takes 34 px of height, while ordinary rows take 26.
                if (w == null) { GroesseZeile(x, y); y += 34; continue; }
                GUI.Label(new Rect(x + 10, y, 150, 26), k, mittel);
                GUI.Label(new Rect(x + 160, y, FensterBreite - 170, 26), w, mittel);
                y += 26;
            }

            y += 12;
            GUI.Label(new Rect(x + 10, y + 6, 150, 26), "Marge (Geben)", mittel);
            // One button per configured margin, 64 px apart; with three margins they start at
            // x+160, x+224 and x+288.
            for (int i = 0; i < Konfig.Margen.Length; i++)
            {
                int m = Konfig.Margen[i];
                // The highlighted colour marks the current margin. The extra check means clicking
                // the active margin changes nothing and posts no message.
                if (Knopf(new Rect(x + 160 + i * 64, y, 60, 32), $"+{m}%",
                        Konfig.Marge == m ? Blau : Grau) && Konfig.Marge != m)
                {
                    Konfig.MargeSetzen(m);
                    margeFuer = Keine;
                    Tausch.Meldung = $"Marge {m}% - gilt für jedes neue Angebot, im Geben-Rahmen je Angebot änderbar.";
                }
            }

            y += 40;
            GUI.Label(new Rect(x + 10, y + 6, 150, 26), "Unterwegs", mittel);
            // As with every on/off pair below, a click acts only when it changes the state, so
            // clicking the highlighted button again writes no configuration and posts no message.
            if (Knopf(new Rect(x + 160, y, 60, 32), "an", Konfig.Unterwegs ? Blau : Grau) && !Konfig.Unterwegs)
            {
                Konfig.UnterwegsSetzen(true);
                Tausch.Meldung = "Unterwegs: Abgleich nur noch beim Öffnen von F5, F6 oder F8.";
            }
            if (Knopf(new Rect(x + 224, y, 60, 32), "aus", Konfig.Unterwegs ? Grau : Blau) && Konfig.Unterwegs)
            {
                Konfig.UnterwegsSetzen(false);
                Tausch.Meldung = "Unterwegs aus: Abgleich wieder regelmässig.";
            }

            y += 40;
            GUI.Label(new Rect(x + 10, y + 6, 150, 26), "Kommentator", mittel);
            // The flag is inverted here: KommentatorStumm true means off, so "an" is highlighted
            // when it is false, and KommentatorSetzen(true) switches the commentator on.
            if (Knopf(new Rect(x + 160, y, 60, 32), "an", Konfig.KommentatorStumm ? Grau : Blau) && Konfig.KommentatorStumm)
            {
                Konfig.KommentatorSetzen(true);
                Tausch.Meldung = "Kommentator an: Er begleitet Bau-Rennen mit mindestens zwei Teilnehmern.";
            }
            if (Knopf(new Rect(x + 224, y, 60, 32), "aus", Konfig.KommentatorStumm ? Blau : Grau) && !Konfig.KommentatorStumm)
            {
                Konfig.KommentatorSetzen(false);
                Tausch.Meldung = "Kommentator aus – die Regel-Tafel beim Start und der Ticker in F8 bleiben.";
            }
            GUI.Label(new Rect(x + 310, y + 6, 70, 26), "Stimme", mittel);
            // StimmeAus is inverted the same way; StimmeSetzen(true) turns the voice on.
            if (Knopf(new Rect(x + 380, y, 60, 32), "an", Konfig.StimmeAus ? Grau : Blau) && Konfig.StimmeAus)
            {
                Konfig.StimmeSetzen(true);
                Tausch.Meldung = "Kommentator-Stimme an – so laut wie das Spiel (Gesamtlautstärke).";
            }
            if (Knopf(new Rect(x + 444, y, 60, 32), "aus", Konfig.StimmeAus ? Blau : Grau) && !Konfig.StimmeAus)
            {
                Konfig.StimmeSetzen(false);
                Tausch.Meldung = "Kommentator-Stimme aus – Tafeln und Bänder bleiben.";
            }
            if (Knopf(new Rect(x + 512, y, 130, 32), $"Laut {Konfig.StimmeLaut} %", Grau))
            {
                // Each click cycles the volume in steps of 50, and any value of 200 or more falls
                // back to 100. For example, 100 goes to 150, 150 to 200, and 200 back to 100.
                Konfig.StimmeLautSetzen(Konfig.StimmeLaut >= 200 ? 100 : Konfig.StimmeLaut + 50);
                Tausch.Meldung = $"Kommentator-Stimme {Konfig.StimmeLaut} % – gilt ab dem nächsten Satz.";
            }

            // The scrap-yard and customer-order rows appear only when the "schrottplatz" feature
            // is on.
            if (!Funktionen.An("schrottplatz")) return;
            y += 40;
            GUI.Label(new Rect(x + 10, y + 6, 150, 26), "Schrottplatz", mittel);

            // Index 0, the empty string, stands for no preferred brand. If the stored brand is no
            // longer in the list, IndexOf returns -1, and Max turns that into 0.
            var marken = new List<string> { "" };
            marken.AddRange(Schrottplatz.Marken());
            int wo = Mathf.Max(0, marken.IndexOf(Konfig.Wunschmarke));
            int soll = wo;
            // The arrows wrap around. With four entries, "<" from 0 goes to 3, and ">" from 3 goes
            // to 0.
            if (Knopf(new Rect(x + 160, y, 40, 32), "<", Grau)) soll = (wo - 1 + marken.Count) % marken.Count;
            GUI.Label(new Rect(x + 210, y + 6, 190, 26), marken[wo] == "" ? "keine Wunschmarke" : "mind. 1 " + marken[wo], mittel);
            if (Knopf(new Rect(x + 400, y, 40, 32), ">", Grau)) soll = (wo + 1) % marken.Count;
            // The configuration is written only when an arrow actually moved the selection.
            if (soll != wo)
            {
                Konfig.WunschmarkeSetzen(marken[soll]);
                Tausch.Meldung = marken[soll] == ""
                    ? "Schrottplatz wie vom Spiel gewürfelt."
                    : "Schrottplatz: bei jedem Besuch mindestens ein " + marken[soll] + " - gilt ab dem nächsten Besuch.";
            }

            y += 40;
            GUI.Label(new Rect(x + 10, y + 6, 150, 26), "Kundenaufträge", mittel);
            if (Knopf(new Rect(x + 160, y, 60, 32), "an", Konfig.WunschAuftraege ? Blau : Grau) && !Konfig.WunschAuftraege)
            {
                Konfig.WunschAuftraegeSetzen(true);
                // Orders can be switched on without a preferred brand; the message then asks for
                // one, and the label below keeps showing "wie vom Spiel" until both are set.
                Tausch.Meldung = Konfig.Wunschmarke == ""
                    ? "Kundenaufträge: erst oben eine Wunschmarke wählen."
                    : "Kundenaufträge: etwa jeder fünfte neue Auftrag ist ein " + Konfig.Wunschmarke + ".";
            }
            if (Knopf(new Rect(x + 224, y, 60, 32), "aus", Konfig.WunschAuftraege ? Grau : Blau) && Konfig.WunschAuftraege)
            {
                Konfig.WunschAuftraegeSetzen(false);
                Tausch.Meldung = "Kundenaufträge wie vom Spiel gewürfelt.";
            }
            GUI.Label(new Rect(x + 296, y + 6, 260, 26), Konfig.WunschAuftraege && Konfig.Wunschmarke != ""
                ? "jeder 5. ein " + Konfig.Wunschmarke : "wie vom Spiel", mittel);


        }

        /// <summary>
        /// Die Registerleiste: passen alle sichtbaren Register in eine Reihe, ist jedes so breit
        /// wie seine Aufschrift, aber nie schmaler als <c>breite</c>; sonst stehen sie im festen Abstand.
        /// </summary>
        private static void ReiterReihe(float x, float y, float abstand, int breite,
                                        params (Reiter, string)[] alle)
        {
            // Width per visible tab is the larger of breite and the measured caption width plus 40
            // px when the caption has a symbol, or plus 4 px otherwise. For example, with breite
            // 84, a 60 px caption gets 84, and a 100 px caption with a symbol gets 140.
            var sichtbar = alle.Where(a => ReiterSichtbar(a.Item1)).ToList();
            var breiten = sichtbar.Select(a => Mathf.Max((float)breite, Mathf.Ceil(GUI.skin.button
                .CalcSize(new GUIContent(a.Item2)).x + (Symbole.Fuer(a.Item2) != null ? 40 : 4)))).ToList();
            // The row counts as fitting when x plus all widths plus 4 px gap per tab stays within
            // reiterGrenze; otherwise every tab is placed abstand apart with the fixed width
            // breite.
            if (x + breiten.Sum() + 4 * breiten.Count <= reiterGrenze)
            {
                float zeigerX = x;
                for (int i = 0; i < sichtbar.Count; i++)
                {
                    ReiterKnopf(zeigerX, y, sichtbar[i].Item1, sichtbar[i].Item2, (int)breiten[i]);
                    zeigerX += breiten[i] + 4;
                }
            }
            else
                for (int i = 0; i < sichtbar.Count; i++)
                    ReiterKnopf(x + i * abstand, y, sichtbar[i].Item1, sichtbar[i].Item2, breite);

            // When the current tab is not among the visible ones, the selection moves to the first
            // visible tab, the search ends and paging and confirmation reset. With no visible
            // tabs, nothing changes.
            if (sichtbar.Count > 0 && !sichtbar.Any(a => GleicherReiter(a.Item1, reiter)))
            {
                SucheBeenden();
                reiter = Ziel(sichtbar[0].Item1);
                seite = 0;
                bestaetigen = Keine;
            }

            var gruppe = GruppeVon(reiter);
            // A grouped tab that is currently switched off is replaced by the group's target from
            // Ziel.
            if (gruppe != null && !ReiterAn(reiter)) reiter = Ziel(gruppe[0]);
        }

        /// <returns>
        /// Das Register, in dem man zuletzt in der Gruppe war - oder das erste,
        /// das gerade ueberhaupt auswaehlbar ist.
        /// </returns>
        private static Reiter Ziel(Reiter r)
        {
            // Ungrouped tabs come back unchanged. gruppeZuletzt is keyed by the group's first
            // member; the last-used tab wins if it is still on, otherwise the first tab in the
            // group that is on.
            var gruppe = GruppeVon(r);
            if (gruppe == null) return r;
            if (gruppeZuletzt.TryGetValue(gruppe[0], out var zuletzt) && ReiterAn(zuletzt)) return zuletzt;
            return gruppe.FirstOrDefault(ReiterAn);
        }

        private static void ReiterKnopf(float x, float y, Reiter r, string text, int breite = 84)
        {
            // Only a click on a different tab acts. It clears every pending confirmation and the
            // paging, so a confirmation started on one tab cannot carry over to another.
            if (Knopf(new Rect(x, y, breite, 34), text, GleicherReiter(reiter, r) ? Blau : Grau)
                && !GleicherReiter(reiter, r))
            {
                SucheBeenden();
                reiter = Ziel(r);
                teileStand = 0;
                seite = 0;
                bestaetigen = Keine;
                angenommenBestaetigen = null;
                kaufenBestaetigen = null;
                teilKaufenBestaetigen = null;
                geldBestaetigen = false;
                lagerBestaetigen = verwertBestaetigen = false;
                // verwertStand and reparStand are both set to -10 on every tab switch.
                verwertStand = -10;
                reparBestaetigen = false;
                reparStand = -10;
            }
        }

        /// <summary>
        /// Returns the teile list itself when no filter is active. A part with a null Art counts as
        /// "item".
        /// </summary>
        private static List<TeilInfo> Gefiltert()
        {
            var t = teile;
            if (artFilter.Length > 0)
                t = t.Where(x => (x.Art ?? "item") == artFilter).ToList();
            if (suche.Trim().Length > 0)
            {
                string s = suche.Trim();
                // The trimmed search text matches Name case-insensitively under the current
                // culture, or Id case-insensitively by ordinal comparison. For example, " bmw "
                // finds any name containing "BMW".
                t = t.Where(x => (x.Name ?? "").IndexOf(s, StringComparison.CurrentCultureIgnoreCase) >= 0
                    || (x.Id ?? "").IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            }
            return t;
        }

        /// <summary>
        /// Gibt das Suchfeld wieder frei und die Tasten dem Spiel zurueck.
        /// </summary>
        private static void SucheBeenden()
        {
            aktivesSuchfeld = null;
            // Any exception from clearing the focus is swallowed, so the key lock below is still
            // released.
            try { GUI.FocusControl(null); } catch (Exception) { }
            Spiel.TastenSperre(false);
        }

        /// <summary>
        /// Ein Textfeld, das die Tasten des Spiels nur sperrt, solange man in ihm tippt.
        /// </summary>
        private static string SuchFeld(Rect r, string name, string text, out bool tippt)
        {
            // A mouse press inside the field makes it the active one. A press elsewhere ends the
            // search only if this field was the active one.
            var e = Event.current;
            if (e.type == EventType.MouseDown)
            {
                if (r.Contains(e.mousePosition)) aktivesSuchfeld = name;
                else if (aktivesSuchfeld == name) SucheBeenden();
            }
            tippt = aktivesSuchfeld == name;
            // Escape, Return and keypad Enter end typing, and e.Use consumes the key so nothing
            // else in this pass reacts to it.
            if (tippt && e.type == EventType.KeyDown
                && (e.keyCode == KeyCode.Escape || e.keyCode == KeyCode.Return
                    || e.keyCode == KeyCode.KeypadEnter))
            {
                SucheBeenden();
                e.Use();
                tippt = false;
            }
            // The lock is set on every pass from tippt, so it stays on only while this field is
            // active.
            Spiel.TastenSperre(tippt);
            GUI.SetNextControlName(name);
            string neu = GUI.TextField(r, text, 40, suchStil);
            // Die Tastatur geht dorthin, wo der Mausklick war.
            string fokus = GUI.GetNameOfFocusedControl();
            if (tippt && fokus != name) GUI.FocusControl(name);
            else if (!tippt && fokus == name) GUI.FocusControl(null);
            // While the field is not active, the TextField's result is discarded, so only the
            // field that got the click can change its text.
            return tippt ? neu : text;
        }

        private static void SuchZeile(float x, float y, int treffer)
        {
            bool tippt;
            string neu = SuchFeld(new Rect(x + 10, y + 4, 200, 30), Suchfeld, suche, out tippt);
            // Any change to the search text returns to page 0, so the view does not sit on a page
            // past the end of the shorter result.
            if (neu != suche)
            {
                suche = neu;
                seite = 0;
            }
            // The placeholder is drawn only while the field is empty and not active.
            if (!tippt && suche.Length == 0)
                GUI.Label(new Rect(x + 18, y + 8, 190, 26), "Suchen ...", mittel);
            if (suche.Length > 0 && Knopf(new Rect(x + 214, y + 4, 40, 30), "X", Grau))
            {
                suche = "";
                seite = 0;
            }

            float fx = x + 262;
            // The first entry, an empty key, shows everything; the other keys are compared with
            // Art in Gefiltert.
            foreach (string[] filter in new[] { new[] { "", "Alles" }, new[] { "car", "Autos" }, new[] { "group", "Gruppen" }, new[] { "item", "Teile" } })
            {
                bool an = artFilter == filter[0];
                if (Knopf(new Rect(fx, y + 4, 70, 30), filter[1], an ? Blau : Grau))
                {
                    artFilter = filter[0];
                    seite = 0;
                }
                fx += 74;
            }
        }

        /// <summary>
        /// Nichts von "2/2" im Suchtext.
        /// </summary>
        private static void Treffer(float x, float y, int treffer)
        {
            // The count label is hidden when the filtered count equals the full parts count.
            if (treffer != teile.Count)
                GUI.Label(new Rect(x, y + 6, 160, 24), $"{treffer} von {teile.Count}", mittel);
        }

        /// <summary>
        /// Wer die Sendung bekommt: ein Spieler oder alle.
        /// </summary>
        private static string Empfaenger(float x, float y, string funktion = null)
        {
            // The list is rebuilt on every call, with "" meaning everyone, followed by all fellow
            // players or only those with the given feature. If the list shrank, the index falls
            // back to 0.
            var wen = new List<string> { "" };
            wen.AddRange(funktion == null ? Tausch.Mitspieler : Funktionen.MitspielerMit(funktion));
            if (empfaengerIndex >= wen.Count) empfaengerIndex = 0;
            string gewaehlt = wen[empfaengerIndex];
            string anAlle = funktion == "geld" ? "An alle …" : "In den Shop (alle)";
            if (Knopf(new Rect(x + 10, y, 250, 34), gewaehlt == "" ? anAlle : "An: " + gewaehlt
                + (Tausch.IstOnline(gewaehlt) ? " (online)" : ""), Blau))
            {
                // Each click cycles to the next recipient, for example "" to A to B and back to
                // "". It also clears the pending confirmations so one never applies to a different
                // recipient.
                empfaengerIndex = (empfaengerIndex + 1) % wen.Count;
                bestaetigen = Keine;
                geldBestaetigen = false;
            }
            return gewaehlt;
        }

        private static void Geld(float x, float y)
        {
            float oben = y;
            // The recipient button is drawn before the workshop check, so it stays visible outside
            // the workshop.
            string wem = Empfaenger(x, y, "geld");
            y += 44;
            if (!Spiel.InWerkstatt)
            {
                GUI.Label(new Rect(x + 10, y, 540, 28), "Das geht nur in der Werkstatt.", mittel);
                return;
            }

            GeldZeile(x, y, wem);
            y += 42;
            // An alle: wer wie viel bekommt - das Feld sagt vorher, wen es trifft, und der Betrag
            // ist einer je Kopf, der zweite Empfaenger kriegt also nicht die Haelfte der Summe.
            if (wem == "") y = AnAlleAuswahl(x, y);
            GUI.Label(new Rect(x + 10, y, 540, 26),
                wem == ""
                    ? $"Spielkonto: {TauschInfo.Geld(Spiel.Geld)}   - an {AnAlle().Count}: zusammen "
                        + TauschInfo.Geld((long)betrag * AnAlle().Count) + "."
                    : $"Spielkonto: {TauschInfo.Geld(Spiel.Geld)}   - senden bucht sofort ab.",
                mittel);

            y += 38;
            KontenInfo kt = Tausch.Konten;
            List<KontoInfo> ks = kt.Konten ?? new List<KontoInfo>();
            var offen = ks.FirstOrDefault(k => k.Id == kontoAuswahl);
            // Ein geloeschtes Konto bleibt nicht ausgewaehlt, sonst wuerde spaeter etwas
            // in ein nicht mehr vorhandenes Konto buchen.
            if (offen == null) kontoAuswahl = 0;

            // With one column and an open account, only that account's frame is shown, with a
            // button back to the list; KontoWaehlen(0) deselects.
            if (spalten == 1 && offen != null)
            {
                if (Knopf(new Rect(x + 10, y, 160, 34), "< Konten", Grau)) KontoWaehlen(0);
                KontoRahmen(x + 10, y + 40, offen, kt.ZinsTag);
                return;
            }

            GUI.Label(new Rect(x + 10, y, 260, 28), "Deine Konten", gross);
            if (kt.ZinsTag > 0)
                GUI.Label(new Rect(x + 270, y + 4, 280, 24), $"Zinsen {kt.ZinsTag:0.##} % pro Tag", mittel);
            y += 36;
            foreach (var k in ks)
            {
                bool an = k.Id == kontoAuswahl;
                if (Knopf(new Rect(x + 10, y, 540, 31), "", an ? Blau : Grau) && !an) KontoWaehlen(k.Id);
                ZeileMarke(x + 12, y - 5, "money");
                GUI.Label(new Rect(x + 70 + 16, y + 5, 310, 24), k.Name, mittelKnapp);
                GUI.Label(new Rect(x + 560 - 150, y + 5, 140, 24), TauschInfo.Geld(k.Saldo), mittel);
                // The bar appears only when an account has a positive target. For example, a
                // balance of 2,500 against a target of 10,000 gives 0.25, so 112.5 of the 450 px
                // are filled.
                if (k.Ziel is int z && z > 0)
                {
                    float f = Mathf.Clamp01((float) k.Saldo / z);
                    GUI.DrawTexture(new Rect(x + 70 + 16, y + 34 - 8, 450, 3), Texture2D.whiteTexture,
                        ScaleMode.StretchToFill, false, 0, new Color(1, 1, 1, 0.15f), 0, 1);
                    GUI.DrawTexture(new Rect(x + 70 + 16, y + 34 - 8, 450 * f, 3), Texture2D.whiteTexture,
                        ScaleMode.StretchToFill, false, 0, new Color(0.45f, 0.85f, 0.45f), 0, 1);
                }
                y += 34;
            }
            if (ks.Count == 0)
            {
                GUI.Label(new Rect(x + 10, y, 540, 26), "Noch kein Konto - unten einen Namen eingeben.", mittel);
                y += 30;
            }

            y += 6;
            // Konto anlegen: der Name liegt auf dem Server beim Spieler.
            string neu = SuchFeld(new Rect(x + 10, y, 300, 32), NeuesKontoFeld, neuesKonto, out bool tippt);
            // The name is cut to 40 characters, the same limit SuchFeld gives its TextField.
            if (neu != neuesKonto) neuesKonto = neu.Length > 40 ? neu.Substring(0, 40) : neu;
            if (!tippt && neuesKonto.Length == 0)
                GUI.Label(new Rect(x + 18, y + 4, 290, 24), "Name für ein neues Konto ...", mittel);
            // Creating an account needs a non-blank name and no request in progress; afterwards
            // the field is emptied and the search focus released.
            if (Knopf(new Rect(x + 316, y, 234, 32), "Konto anlegen", neuesKonto.Trim().Length > 0 ? Gruen : Grau)
                && neuesKonto.Trim().Length > 0 && !Tausch.Beschaeftigt)
            {
                Tausch.KontoAnlegen(neuesKonto.Trim(), null);
                neuesKonto = "";
                SucheBeenden();
            }

            // With more than one column, the right panel starts at x+560 on the page's top line
            // oben, next to the list.
            if (spalten > 1)
            {
                float bx = x + 560;
                if (offen != null) KontoRahmen(bx, oben, offen, kt.ZinsTag);
                else
                {
                    RahmenHintergrund(bx, oben);
                    GUI.Label(new Rect(bx + 12, oben + 12, 516, 76),
                        "Links ein Konto anklicken - oder unten eins anlegen.\nDas Geld auf den Konten" +
                        " liegt auf dem Server und lässt sich im Spiel nicht aus Versehen ausgeben.",
                        mittelUmbruch);
                }
            }
        }

        /// <summary>
        /// Klick auf ein Konto: umschalten und das Konto vom Server neu laden.
        /// </summary>
        /// <param name="id">Konto-Id auf dem Server.</param>
        private static void KontoWaehlen(long id)
        {
            // Resets the transfer and delete confirmations, the rename text, and the loaded
            // statement before switching.
            kontoAuswahl = id;
            ueberweisenBestaetigen = kontoLoeschenBestaetigen = false;
            kontoNeuName = "";
            // The target is read from the cached account list, and is 0 when the account or its
            // target is missing.
            kontoZiel = (int) (Tausch.Konten.Konten?.FirstOrDefault(x => x.Id == id)?.Ziel ?? 0);
            Tausch.Auszug = null;
            SucheBeenden();
            int p = Spiel.Profil();
            string t = p >= 0 ? Konfig.TokenFuer(p) : null;
            // The account is loaded only with a valid profile that has a token, and an id above 0;
            // id 0 means no account is selected.
            if (t != null && id > 0) Tausch.KontenLaden(t, id);
        }

        /// <summary>
        /// Beträge mit Knöpfen statt eines Textfelds.
        /// </summary>
        /// <param name="schritte">Negative Schritte fuer die `-`-, positive fuer die `+`-Taste.</param>
        private static void BetragKnoepfe(float x, float y, ref int wert, int[] schritte, int min, int max)
        {
            // Negative steps become buttons left of the value and positive steps become buttons
            // right of it, in array order. Every click clamps the result; for example, with min 0
            // and wert 50, a "-100" click gives 0, not -50.
            float px = x;
            foreach (int e in schritte.Where(s => s < 0))
            {
                if (Knopf(new Rect(px, y, 50, 30), "-" + Kurz(-e), Grau))
                    wert = Mathf.Clamp(wert + e, min, max);
                px += 54;
            }
            GUI.Label(new Rect(px + 4, y, 120, 30), TauschInfo.Geld(wert), gross);
            px += 128;
                foreach (int e in schritte.Where(s => s > 0))
            {
                if (Knopf(new Rect(px, y, 50, 30), "+" + Kurz(e), Grau))
                    wert = Mathf.Clamp(wert + e, min, max);
                px += 54;
            }
        }
    }
}
