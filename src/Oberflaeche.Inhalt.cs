/*
 * Draws the mod's main in-game window with Unity's immediate-mode GUI, so Inhalt runs on every GUI
 * pass and rebuilds the whole window each time. Roughly every two seconds it first re-reads game
 * data into the class's static caches (parts, shopping list, market, wishes and whatever the open
 * tab needs), logging the timings when a refresh is slow. It then lays out the frame from the
 * available area and draws, top to bottom, the title bar, an optional wear banner, the tab row and
 * window buttons, the tab body and the status line. FensterKnopf switches windows, GroesseWunsch
 * and GroesseZeile handle the window scale, and WorkshopAnsicht pages through workshop items.
 * WorkshopAnsicht reads inhaltUnten, which Inhalt sets during its layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CMS21_Multiplayer;

internal static partial class Oberflaeche
{
    /// <summary>
    /// Takes the width and height of the area the window may fill; everything else comes from
    /// static fields of the partial class and from the game and exchange state.
    /// </summary>
    private static void Inhalt(float flaecheBreite, float flaecheHoehe)
    {
        // Set on every pass rather than once, so the pointer stays free and visible for as long as
        // the window is drawn.
        UnityEngine.Cursor.lockState = UnityEngine.CursorLockMode.None;
        UnityEngine.Cursor.visible = true;
        Spiel.SteuerungNachhalten();

        // unscaledTime ignores Time.timeScale, so the refresh keeps running while the game is
        // paused; for example, with teileStand at 10.0 a pass at 11.5 skips the block and a pass
        // at 12.1 runs it.
        if (UnityEngine.Time.unscaledTime - teileStand > 2f)
        {
            var uhr = System.Diagnostics.Stopwatch.StartNew();
            var mess = new System.Collections.Generic.List<string>();
            // Each call records the milliseconds since the previous checkpoint as "name ms" and
            // restarts the stopwatch, so each entry times one step; the sum below parses the
            // number after the last space back out.
            void M(string name) { mess.Add($"{name} {uhr.Elapsed.TotalMilliseconds:0}"); uhr.Restart(); }
            teile = Buendeln(Spiel.Teile());
            M("Teile");
            // The full shopping list is read only when the workshop window shows the purchase or
            // engine-build tab; otherwise only its count is fetched and einkauf keeps its earlier
            // contents, which the keys below still use.
            if (Aktuell == Oberflaeche.Fenster.Werkstatt && (reiter == Oberflaeche.Reiter.Einkauf || reiter == Oberflaeche.Reiter.Motorbau))
            {
                // A using over a null value skips disposal, so the scope object is created and
                // disposed only when F7FuerIhn is set, and it spans just the one read.
                using (var af = F7FuerIhn ? AngKiste.FuerIhn() : null)
                    einkauf = Spiel.Einkaufsliste();
                einkaufAnzahl = einkauf.Count;
            }
            else einkaufAnzahl = Spiel.AufDerEinkaufsliste();
            M("Einkaufsliste");
            MarktNachTeilLesen();
            M("Markt");
            WuenscheLesen();
            M("Wuensche");

            if (reiter == Oberflaeche.Reiter.Einkauf)
            {
                // The missing-parts scan reruns only when parts, shopping list or money change, or
                // after 15 seconds. teileStand is still 0 on the first pass, which forces a
                // read.
                var schluessel = $"{teile.Count}/{teile.Sum(z => z.Anzahl)}/{einkauf.Count}/{einkauf.Sum(z => z.Menge)}/{Spiel.Geld}";
                // Example: if the key was "12/40/3/5/1500" and a purchase changes the money, the
                // key no longer matches and the scan reruns at once instead of waiting out the 15
                // seconds.
                if (teileStand == 0f || schluessel != fehlteileSchluessel || UnityEngine.Time.unscaledTime - fehlteileStand > 15f)
                {
                    using (var af = F7FuerIhn ? AngKiste.FuerIhn() : null)
                        fahrzeuge = Spiel.FehlendeTeile(-1);
                    M("FehlendeTeile");
                    fehlteileSchluessel = schluessel;
                    fehlteileStand = UnityEngine.Time.unscaledTime;
                }
            }
            if (reiter == Oberflaeche.Reiter.Motorbau)
            {
                // Both tabs share fehlteileSchluessel and fehlteileStand; the "m/" prefix keeps
                // this key from ever matching an Einkauf key, so switching between the two tabs
                // always forces a fresh read.
                var schluessel = $"m/{teile.Count}/{teile.Sum(z => z.Anzahl)}/{einkauf.Count}/{einkauf.Sum(z => z.Menge)}/{Spiel.Geld}";
                if (teileStand == 0f || schluessel != fehlteileSchluessel || UnityEngine.Time.unscaledTime - fehlteileStand > 15f)
                {
                    using (var af = F7FuerIhn ? AngKiste.FuerIhn() : null)
                        MotorLesen();
                    M("Motor");
                    fehlteileSchluessel = schluessel;
                    fehlteileStand = UnityEngine.Time.unscaledTime;
                }
            }
            if (reiter == Oberflaeche.Reiter.Kosten)
            {
                kostenAutos = Akten.Uebersicht();
                M("Kosten");
            }
            if (reiter == Oberflaeche.Reiter.Einkauf || reiter == Oberflaeche.Reiter.Motorbau)
            {
                // kaufGrund is filled through the out parameter alongside the flag, so the two
                // cached values always come from the same check.
                kaufMoeglich = Spiel.KaufMoeglich(out kaufGrund);
                M("KaufMoeglich");
            }
            if (Aktuell == Oberflaeche.Fenster.Einstellungen)
            {
                profil = Spiel.Profil();
                M("Profil");
            }
            if (Aktuell == Oberflaeche.Fenster.Auftraege)
            {
                BrettPruefen();
                M("Brett");
            }
            // Sums the per-step times by parsing the text after each entry's last space; they were
            // formatted with "0", so each is a whole number of milliseconds.
            var neuSumme = System.Linq.Enumerable.Sum(mess, z => double.Parse(z.Substring(z.LastIndexOf(' ') + 1)));
            // Only slow refreshes of at least 100 ms reach the log, tagged with the window and tab
            // that were open.
            if (neuSumme >= 100) MelonLoader.MelonLogger.Msg($"Nachlesen {Aktuell}/{reiter}: {neuSumme:0} ms ({string.Join(", ", mess)})");
            // Stamped after all reads, so the next refresh comes two seconds after this one ends,
            // not after it began.
            teileStand = UnityEngine.Time.unscaledTime;
        }
        StileAnlegen();

        // Höhe passend zum Bildschirm, Zeilenzahl passend zur Höhe.
        var bannerHoehe = Verschleiss.Stand.An ? VerschleissBand : 0f;
        // 280 px is taken by the fixed parts of the window plus the banner; the rest is split into
        // rows of height Zeile and clamped to between 3 and HoechstZeilen, and the window height
        // below is recomputed from that count, so it is always a whole number of rows.
        proSeite = UnityEngine.Mathf.Clamp((int)((flaecheHoehe - 280f - bannerHoehe) / Zeile), 3, HoechstZeilen);
        var fensterHoehe = 280f + bannerHoehe + proSeite * Zeile;
        // Two columns are used from 1150 px of available width upwards; the tab widths and the
        // shop offset depend on this.
        spalten = flaecheBreite >= 1150f ? 2 : 1;
        // Centres the window; Max(0) pins it to the left or top edge when the area is smaller than
        // the window.
        var fensterLinks = UnityEngine.Mathf.Max(0f, (flaecheBreite - FensterBreite) / 2f);
        var fensterObenWo = UnityEngine.Mathf.Max(0f, (flaecheHoehe - fensterHoehe) / 2f);
        var fensterOben = fensterObenWo;
        // The bottom of the content area sits 42 px above the window bottom, just above the status
        // line at -38; list views such as WorkshopAnsicht size their pages against it.
        inhaltUnten = fensterObenWo + fensterHoehe - 42f;
        // A white texture tinted Hintergrund with corner radius 6 gives the rounded background,
        // and the skin's box frame is then drawn over it.
        UnityEngine.GUI.DrawTexture(new UnityEngine.Rect(fensterLinks, fensterOben, FensterBreite, fensterHoehe), UnityEngine.Texture2D.whiteTexture, UnityEngine.ScaleMode.StretchToFill, false, 0, Hintergrund, 0, 6);
        UnityEngine.GUI.Box(new UnityEngine.Rect(fensterLinks, fensterOben, FensterBreite, fensterHoehe), "");

        // rechts anchors the window buttons 560 px from the right edge; reiterGrenze ends 6 px
        // before the first of them at rechts + 369.
        var rechts = fensterLinks + FensterBreite - 560f;
        reiterGrenze = rechts + 369f - 6f;

        // Titelzeile
        var titel = new UnityEngine.Rect(fensterLinks + 6, fensterOben + 4, FensterBreite - 12, 32);
        UnityEngine.GUI.DrawTexture(titel, UnityEngine.Texture2D.whiteTexture, UnityEngine.ScaleMode.StretchToFill, false, 0, StatusGrund, 0, 5);
        UnityEngine.GUI.DrawTexture(new UnityEngine.Rect(titel.x, titel.y, 4, titel.height), UnityEngine.Texture2D.whiteTexture, UnityEngine.ScaleMode.StretchToFill, false, 0, Blau, 0, 2);
        var titelName = Aktuell == Oberflaeche.Fenster.Auftraege ? "Aufträge"
            : Aktuell == Oberflaeche.Fenster.Schnell ? "Schnellmenü"
            : Aktuell == Oberflaeche.Fenster.Tausch ? "Handel" : Aktuell.ToString();

        var kontoBreite = 240f;
        // The title is never wider than its text and is capped so that the 240 px money area, a 50
        // px margin and the 120 px favourite star still fit.
        var titelBreite = UnityEngine.Mathf.Min(titelStil.CalcSize(new UnityEngine.GUIContent(titelName)).x + 4, titel.width - kontoBreite - 50 - 120f);
        UnityEngine.GUI.Label(new UnityEngine.Rect(titel.x + 14, titel.y, titelBreite, titel.height), titelName, titelStil);
        FavoritStern(new UnityEngine.Rect(titel.x + 14 + titelBreite + 10, titel.y + 3, 120f, titel.height - 6));

        var einst = Tausch.Einstellungen;
        var geldTitel = TauschInfo.Geld(Spiel.Geld);
        if (einst.GeldLimitTag.HasValue)
            geldTitel += $"   heute {einst.GeldHeute}/{einst.GeldLimitTag.Value}";
        var kontoRahmen = new UnityEngine.Rect(titel.xMax - kontoBreite - 10, titel.y, kontoBreite, titel.height);
        // The right of the title shows exactly one thing: the pending-restart note, else an update
        // button, else the money line with the optional daily limit.
        if (Update.Bereit)
            UnityEngine.GUI.Label(kontoRahmen, "Update beim Neustart", kontoStil);
        else if (Update.Verfuegbar != null)
        {
            if (Knopf(new UnityEngine.Rect(kontoRahmen.xMax - 220, titel.y + 2, 220, titel.height - 4), Update.Laedt ? "Lade ..." : "Update v" + Update.Verfuegbar, Gelb)) Update.Installieren();
        }
        else
        {
            // contentColor is global GUI state, so it is saved and restored to keep the yellow off
            // every later label.
            var farbe = UnityEngine.GUI.contentColor;
            UnityEngine.GUI.contentColor = Gelb;
            UnityEngine.GUI.Label(kontoRahmen, geldTitel, kontoStil);
            UnityEngine.GUI.contentColor = farbe;
        }

        fensterOben += 40f;
        if (bannerHoehe > 0f)
        {
            // The band starts 2 px above the shifted top and is 6 px shorter than bannerHoehe,
            // leaving a gap before the tab row.
            var bandRahmen = new UnityEngine.Rect(titel.x, fensterOben - 2, titel.width, bannerHoehe - 6);
            UnityEngine.GUI.DrawTexture(bandRahmen, UnityEngine.Texture2D.whiteTexture, UnityEngine.ScaleMode.StretchToFill, false, 0, Rot, 0, 4);
            var stand = Verschleiss.Stand;
            var panne = stand.PanneRunden > 0
                ? $", Panne etwa alle {stand.PanneRunden} Runden"
                : ", keine Panne";
            UnityEngine.GUI.Label(bandRahmen, "Verschleiss ist AN – Rennrunden nutzen Teile ab" + panne + ". Ausschalten im Webportal unter Einstellungen.", bandStil);
            fensterOben += bannerHoehe;
        }

        // Falls back to the exchange window when the current one is switched off; the title above
        // still shows the old window for this one pass.
        if (!FensterAn(Aktuell)) Wechseln(Oberflaeche.Fenster.Tausch);

        var eingang = Tausch.Eingang;
        // Only outgoing items not tied to an order (AuftragId null) are passed to the outgoing
        // tab.
        var ausgang = Tausch.Ausgang.Where(t => t.AuftragId == null).ToList();

        if (Aktuell == Oberflaeche.Fenster.Tausch)
        {
            // Two columns use ReiterBreite; one column uses a fixed narrower width, and each tab
            // takes its width plus 4 px spacing.
            var breite = spalten > 1 ? ReiterBreite : 55;
            ReiterReihe(fensterLinks + 10, fensterOben, breite + 4, breite, new[]
            {
                (Oberflaeche.Reiter.Anbieten, "Anbieten"),
                (Oberflaeche.Reiter.Eingang, $"Post ({eingang.Count})"),
                (Oberflaeche.Reiter.Ausgang, "Unterwegs"),
                (Oberflaeche.Reiter.Regal, "Regal"),
                (Oberflaeche.Reiter.Gesucht, $"Gesucht ({Tausch.Wuensche.Andere.Count})"),
                (Oberflaeche.Reiter.Auktion, $"Laufend ({Tausch.Auktionen.Auktionen.Count(a => a.Status == "laufend" || a.Status == "entwurf") + LeihenOffen()})"),
            });
        }
        else if (Aktuell == Oberflaeche.Fenster.Finanzen)
        {
            var breite = spalten > 1 ? ReiterBreite : 66;
            ReiterReihe(fensterLinks + 10, fensterOben, breite + 4, breite, new[]
            {
                (Oberflaeche.Reiter.Geld, "Geld"),
                (Oberflaeche.Reiter.Invest, $"Invest ({Tausch.Filialen.Betriebe.Sum(b => b.Lieferungen.Count(l => l.Bereit))})"),
                (Oberflaeche.Reiter.Boerse, "Börse"),
            });
        }
        else if (Aktuell == Oberflaeche.Fenster.Werkstatt)
        {
            var anzahl = WerkstattReiter.Count(ReiterAn);
            // In one column, 384 px is shared among the enabled tabs and capped at 66 using
            // integer division: 8 tabs give 384 / 8 - 4 = 44, while 4 tabs give 92, capped to 66.
            // Max(1) guards against dividing by zero.
            var breite = spalten > 1 ? ReiterBreite : UnityEngine.Mathf.Min(66, 384 / UnityEngine.Mathf.Max(1, anzahl) - 4);
            ReiterReihe(fensterLinks + 10, fensterOben, breite + 4, breite, new[]
            {
                (Oberflaeche.Reiter.Einkauf, $"Einkauf ({einkaufAnzahl})"),
                (Oberflaeche.Reiter.Motorbau, "Motorbau"),
                (Oberflaeche.Reiter.Lager, "Lager"),
                (Oberflaeche.Reiter.Reparieren, "Reparieren"),
                (Oberflaeche.Reiter.Verwerten, "Verwerten"),
                (Oberflaeche.Reiter.Schilder, "Schilder"),
                (Oberflaeche.Reiter.Kosten, "Kosten"),
                (Oberflaeche.Reiter.Parkhaus, "Parkhaus"),
            });
        }
        else if (Aktuell == Oberflaeche.Fenster.Auftraege)
        {
            var anzahl = AuftragReiter.Count(ReiterAn);
            var breite = spalten > 1 ? ReiterBreite : UnityEngine.Mathf.Min(66, 384 / UnityEngine.Mathf.Max(1, anzahl) - 4);
            ReiterReihe(fensterLinks + 10, fensterOben, breite + 4, breite, new[]
            {
                (Oberflaeche.Reiter.Brett, $"Reparatur ({Tausch.Auftraege.Brett.Count(a => BrettGrund(a) == null) + Tausch.Auftraege.Angenommen.Count})"),
                (Oberflaeche.Reiter.Bauauftraege, $"Bau ({Tausch.Bauauftraege.Brett.Count})"),
                (Oberflaeche.Reiter.Faelle, $"Fälle ({Tausch.Faelle.Brett.Count})"),
                (Oberflaeche.Reiter.Rennen, "Rennen"),
            });
        }

        // The window buttons are 25 px wide at 26 px steps; F7 and F8 keep fixed slots, so a
        // disabled window leaves a gap instead of shifting the others.
        FensterKnopf(rechts + 369, fensterOben, Oberflaeche.Fenster.Finanzen, "F3");
        FensterKnopf(rechts + 395, fensterOben, Oberflaeche.Fenster.Schnell, "F4");
        FensterKnopf(rechts + 421, fensterOben, Oberflaeche.Fenster.Shop, "F5");
        FensterKnopf(rechts + 447, fensterOben, Oberflaeche.Fenster.Tausch, "F6");
        if (FensterAn(Oberflaeche.Fenster.Werkstatt))
            FensterKnopf(rechts + 473, fensterOben, Oberflaeche.Fenster.Werkstatt, "F7");
        if (FensterAn(Oberflaeche.Fenster.Auftraege))
            FensterKnopf(rechts + 499, fensterOben, Oberflaeche.Fenster.Auftraege, "F8");
        FensterKnopf(rechts + 525, fensterOben, Oberflaeche.Fenster.Einstellungen, "F9");
        // Another 40 px for the tab row; the exchange and order windows also get a sub-row, and
        // UnterReihe returns the y at which the body starts.
        fensterOben += 40f;
        if (Aktuell == Oberflaeche.Fenster.Tausch || Aktuell == Oberflaeche.Fenster.Auftraege)
            fensterOben = UnterReihe(fensterLinks, fensterOben);

        if (Aktuell == Oberflaeche.Fenster.Einstellungen)
            Einstellungen(fensterLinks, fensterOben);
        else if (Aktuell == Oberflaeche.Fenster.Schnell)
            SchnellMenue(fensterLinks, fensterOben);
        else
        {
            // A tab with no matching case draws no body, but the frame, tabs and status line are
            // still drawn.
            switch (reiter)
            {
                case Oberflaeche.Reiter.Anbieten: Anbieten(fensterLinks, fensterOben); break;
                // In the two-column layout the shop body starts 40 px higher, over the space the
                // other tabs leave below their tab row.
                case Oberflaeche.Reiter.Shop: Shop(fensterLinks, spalten > 1 ? fensterOben - 40f : fensterOben); break;
                case Oberflaeche.Reiter.Eingang: Eingang(fensterLinks, fensterOben, eingang); break;
                case Oberflaeche.Reiter.Ausgang: Ausgang(fensterLinks, fensterOben, ausgang); break;
                case Oberflaeche.Reiter.Geld: Geld(fensterLinks, fensterOben); break;
                case Oberflaeche.Reiter.Einkauf: Einkauf(fensterLinks, fensterOben); break;
                case Oberflaeche.Reiter.Motorbau: Motorbau(fensterLinks, fensterOben); break;
                case Oberflaeche.Reiter.Lager: Lager(fensterLinks, fensterOben); break;
                case Oberflaeche.Reiter.Verwerten: Verwerten(fensterLinks, fensterOben); break;
                case Oberflaeche.Reiter.Reparieren: Reparieren(fensterLinks, fensterOben); break;
                case Oberflaeche.Reiter.Schilder: SchilderReiter(fensterLinks, fensterOben); break;
                case Oberflaeche.Reiter.Kosten: Kosten(fensterLinks, fensterOben); break;
                case Oberflaeche.Reiter.Parkhaus: ParkhausReiter(fensterLinks, fensterOben); break;
                case Oberflaeche.Reiter.Auktion: AuktionReiter(fensterLinks, fensterOben); break;
                case Oberflaeche.Reiter.Bauauftraege: BauauftraegeReiter(fensterLinks, fensterOben); break;
                case Oberflaeche.Reiter.Invest: InvestReiter(fensterLinks, fensterOben); break;
                case Oberflaeche.Reiter.Boerse: BoerseReiter(fensterLinks, fensterOben); break;
                case Oberflaeche.Reiter.Brett: Brett(fensterLinks, fensterOben); break;
                case Oberflaeche.Reiter.Erteilen: Erteilen(fensterLinks, fensterOben); break;
                case Oberflaeche.Reiter.MeineAuftraege: MeineAuftraege(fensterLinks, fensterOben); break;
                case Oberflaeche.Reiter.InArbeit: InArbeit(fensterLinks, fensterOben); break;
                case Oberflaeche.Reiter.Rennen: Rennen(fensterLinks, fensterOben); break;
                case Oberflaeche.Reiter.Regal: Regal(fensterLinks, fensterOben); break;
                case Oberflaeche.Reiter.Leihen: Leihen(fensterLinks, fensterOben); break;
                case Oberflaeche.Reiter.Faelle: Faelle(fensterLinks, fensterOben); break;
                case Oberflaeche.Reiter.Gesucht: Gesucht(fensterLinks, fensterOben); break;
            }
        }

        // Statuszeile
        var beschaeftigt = Tausch.Beschaeftigt;
        // While the exchange is busy, "Moment ..." replaces the message and the accent turns blue;
        // otherwise the bar is yellow with a message and Aus without one.
        var meldung = beschaeftigt ? "Moment ..." : Tausch.Meldung;
        // Placed from fensterObenWo rather than the shifted fensterOben, so the status line stays
        // at the window bottom however far the body moved down.
        var statusRahmen = new UnityEngine.Rect(fensterLinks + 6, fensterObenWo + fensterHoehe - 38, FensterBreite - 12, 32);
        UnityEngine.GUI.DrawTexture(statusRahmen, UnityEngine.Texture2D.whiteTexture, UnityEngine.ScaleMode.StretchToFill, false, 0, StatusGrund, 0, 5);
        UnityEngine.GUI.DrawTexture(new UnityEngine.Rect(statusRahmen.x, statusRahmen.y, 4, statusRahmen.height), UnityEngine.Texture2D.whiteTexture, UnityEngine.ScaleMode.StretchToFill, false, 0, beschaeftigt ? Blau : string.IsNullOrEmpty(meldung) ? Aus : Gelb, 0, 2);
        var altFarbe = UnityEngine.GUI.contentColor;
        UnityEngine.GUI.contentColor = beschaeftigt ? Blau : Gelb;
        UnityEngine.GUI.Label(new UnityEngine.Rect(statusRahmen.x + 14, statusRahmen.y + 4, 100, 24), beschaeftigt ? "Status" : "Meldung", mittelKnapp);
        UnityEngine.GUI.contentColor = altFarbe;
        // A null message draws as an empty label.
        UnityEngine.GUI.Label(new UnityEngine.Rect(statusRahmen.x + 110, statusRahmen.y + 4, statusRahmen.width - 120f, 24), meldung ?? "", mittelKnapp);
    }

    /// <summary>
    /// The current window's button is tinted blue. A click does nothing if that window is already
    /// open or RennenSperrt refuses it, and a server sync starts only for the four server-backed
    /// windows and only when the exchange is not busy.
    /// </summary>
    private static void FensterKnopf(float x, float y, Oberflaeche.Fenster f, string text)
    {
        var alt = UnityEngine.GUI.backgroundColor;
        UnityEngine.GUI.backgroundColor = Aktuell == f ? Blau : Grau;
        var geklickt = UnityEngine.GUI.Button(new UnityEngine.Rect(x, y, 25, 34), text, fKnopfStil);
        UnityEngine.GUI.backgroundColor = alt;
        if (!geklickt || Aktuell == f || RennenSperrt(f)) return;
        Wechseln(f);
        // Fenster mit Serverdaten gleichen beim Öffnen ab.
        if ((f == Oberflaeche.Fenster.Tausch || f == Oberflaeche.Fenster.Auftraege || f == Oberflaeche.Fenster.Shop || f == Oberflaeche.Fenster.Finanzen) && !Tausch.Beschaeftigt)
            Tausch.Abgleich();
    }

    /// <summary>Fenstergrösse: zuerst die geräteeigene, dann die der Weboberfläche, sonst die aus der Konfig.</summary>
    private static float GroesseWunsch()
    {
        // A device-specific size above 0 wins; the web value is used only strictly between 0.3 and
        // 4, so 0.3 itself falls through to the config value.
        if (Konfig.GeraetGroesse > 0f) return Konfig.GeraetGroesse;
        var web = Tausch.Einstellungen.FensterGroesse;
        return web > 0.3f && web < 4f ? web : Konfig.Groesse;
    }

    private static void GroesseZeile(float x, float y)
    {
        UnityEngine.GUI.Label(new UnityEngine.Rect(x + 10, y + 4, 150, 26), "Fenstergrösse", mittel);
        // The shown value is capped at GroesseHoechst. "-" and "+" step by 0.1 within 0.6 and
        // GroesseHoechst and only record the new value in neu; it is saved further down.
        var jetzt = UnityEngine.Mathf.Min(GroesseWunsch(), GroesseHoechst);
        var neu = jetzt;
        if (Knopf(new UnityEngine.Rect(x + 160, y, 40, 30), "-", Grau)) neu = UnityEngine.Mathf.Max(0.6f, jetzt - 0.1f);
        if (Knopf(new UnityEngine.Rect(x + 204, y, 40, 30), "+", Grau)) neu = UnityEngine.Mathf.Min(GroesseHoechst, jetzt + 0.1f);
        var geraet = Konfig.GeraetGroesse > 0f;
        var web = Tausch.Einstellungen.FensterGroesse;
        // The suffix names the source with the same rules as GroesseWunsch, so the label matches
        // the value actually in use.
        UnityEngine.GUI.Label(new UnityEngine.Rect(x + 252, y + 4, 200, 26), $"{jetzt:0.0#} " + (geraet ? "(dieses Gerät)" : web > 0.3f && web < 4f ? "(Weboberfläche)" : "(cfg)"), mittel);
        // Clearing the device size to 0 hands control back to GroesseWunsch's web or config
        // branch; the early return skips the save below, so a pending step cannot write a device
        // size again in the same pass.
        if (geraet && Knopf(new UnityEngine.Rect(x + 450, y, 90, 30), "wie Web", Grau))
        {
            Konfig.GeraetGroesseSetzen(0f);
            Tausch.Meldung = "Fenstergrösse wieder wie auf der Weboberfläche.";
            return;
        }
        if (Knopf(new UnityEngine.Rect(x + 550, y, 140, 30), Konfig.SchriftGross ? "Schrift: gross" : "Schrift: kompakt", Grau))
        {
            Konfig.SchriftSetzen(!Konfig.SchriftGross);
            Tausch.Meldung = Konfig.SchriftGross ? "Schrift gross – wie vor v0.169.0, gut lesbar." : "Schrift kompakt – mehr Platz im Fenster.";
        }
        // Saved only when a button changed the value. It is rounded to one decimal: a web size of
        // 1.23 with "-" becomes 1.13 and is stored as 1.1, which then sets the device size for all
        // later passes.
        if (UnityEngine.Mathf.Abs(neu - jetzt) > 0.001f)
        {
            Konfig.GeraetGroesseSetzen(UnityEngine.Mathf.Round(neu * 10f) / 10f);
            Tausch.Meldung = $"Fenstergrösse {Konfig.GeraetGroesse:0.0} - gilt nur auf diesem Gerät.";
        }
    }

    /// <summary>Workshop: false = nur was fehlt, true = alles der anderen.</summary>
    private static void WorkshopAnsicht(float x, float y)
    {
        var breite = FensterBreite - 20f;
        var liste = Workshop.Liste;
        // A non-empty Stand is a status text: "laedt" is shown as "Lädt ...", any other text is
        // shown as it is, and a missing list with an empty Stand also shows "Lädt ...".
        if (Workshop.Stand != "" || liste == null)
        {
            UnityEngine.GUI.Label(new UnityEngine.Rect(x + 10, y, breite, 48), Workshop.Stand == "laedt" || Workshop.Stand == "" ? "Lädt ..." : Workshop.Stand, mittel);
            return;
        }
        // Each filter button returns to the first page, because the page count changes with the
        // filter.
        if (Knopf(new UnityEngine.Rect(x + 10, y, 200, 30), $"fehlen mir ({liste.Fehlen})", workshopAlle ? Grau : Blau))
        {
            workshopAlle = false;
            workshopSeite = 0;
        }
        if (Knopf(new UnityEngine.Rect(x + 214, y, 200, 30), $"alle der Mitspieler ({liste.Inhalte.Count})", workshopAlle ? Blau : Grau))
        {
            workshopAlle = true;
            workshopSeite = 0;
        }
        if (Knopf(new UnityEngine.Rect(x + 418, y, 110, 30), "neu laden", Grau)) Workshop.Laden();
        UnityEngine.GUI.Label(new UnityEngine.Rect(x + 540, y + 5, breite - 540, 24), "Steam lädt beim Abonnieren selbst - im Spiel nach dem nächsten Neustart.", mittelGrau);
        y += 40;

        // Without "all", items the player already has (IchHabe) are hidden.
        var inhalte = liste.Inhalte.Where(w => workshopAlle || !w.IchHabe).ToList();
        // The two empty messages tell apart "nothing reported at all" and "everything reported is
        // already owned".
        if (inhalte.Count == 0)
        {
            UnityEngine.GUI.Label(new UnityEngine.Rect(x + 10, y, breite, 48), liste.Inhalte.Count == 0
                ? "Noch keine Workshop-Inhalte von Mitspielern gemeldet (der Mod meldet sie beim Spielstart)."
                : "Du hast schon alles, was die Mitspieler im Workshop haben.", mittel);
            return;
        }

        // Column x positions shared by the headers and the rows; the last header is empty over the
        // subscribe column.
        var spaltenX = new[] { x + 10, x + 470, x + 560, x + 650, x + 930 };
        var koepfe = new[] { "Inhalt", "Art", "Grösse", "bei", "" };
        for (var i = 0; i < koepfe.Length; i++)
            UnityEngine.GUI.Label(new UnityEngine.Rect(spaltenX[i], y, 200, 24), koepfe[i], mittelGrau);
        y += 28f;

        // Rows are 36 px high and fill the space down to inhaltUnten, with 40 px kept free for the
        // pager; at least one row always fits. The page count is a ceiling division: 10 items at 4
        // per page give 3 pages.
        var jeSeite = Math.Max(1, (int)((inhaltUnten - y - 40) / 36));
        var seiten = (inhalte.Count + jeSeite - 1) / jeSeite;
        // Clamping each pass pulls the page back into range after the list shrinks or a pager
        // button goes past either end, such as to -1.
        workshopSeite = UnityEngine.Mathf.Clamp(workshopSeite, 0, Math.Max(0, seiten - 1));
        foreach (var inhalt in inhalte.Skip(workshopSeite * jeSeite).Take(jeSeite))
        {
            UnityEngine.GUI.Label(new UnityEngine.Rect(spaltenX[0], y + 4, spaltenX[1] - spaltenX[0] - 8, 26), inhalt.Titel, mittel);
            UnityEngine.GUI.Label(new UnityEngine.Rect(spaltenX[1], y + 4, 90, 26), inhalt.Art, mittel);
            // Bytes are divided by 1048576 with integer division, so sizes are rounded down to
            // whole MB; sizes of 0 or less show "-".
            UnityEngine.GUI.Label(new UnityEngine.Rect(spaltenX[2], y + 4, 90, 26), inhalt.Groesse > 0 ? $"{inhalt.Groesse / 1048576L} MB" : "-", mittel);
            UnityEngine.GUI.Label(new UnityEngine.Rect(spaltenX[3], y + 4, spaltenX[4] - spaltenX[3] - 8, 26), string.Join(", ", inhalt.Spieler), mittelGrau);
            // The last column shows "abonniert" first, then "angefordert" for an item already
            // requested, and offers the button only when neither applies.
            if (inhalt.IchHabe)
                UnityEngine.GUI.Label(new UnityEngine.Rect(spaltenX[4], y + 4, 160, 26), "abonniert", mittelGrau);
            else if (Workshop.Angefordert.Contains(inhalt.Id))
                UnityEngine.GUI.Label(new UnityEngine.Rect(spaltenX[4], y + 4, 160, 26), "angefordert", mittelGrau);
            else if (Knopf(new UnityEngine.Rect(spaltenX[4], y, 150, 30), "Abonnieren", Blau))
                Workshop.Abonnieren(inhalt);
            y += 36;
        }

        if (seiten > 1)
        {
            // The pager buttons move the page without bounds checks; the clamp above corrects the
            // value on the next pass.
            if (Knopf(new UnityEngine.Rect(x + 10, y + 4, 90, 30), "<", Grau)) workshopSeite--;
            UnityEngine.GUI.Label(new UnityEngine.Rect(x + 110, y + 9, 160, 24), $"Seite {workshopSeite + 1} von {seiten}", mittelGrau);
            if (Knopf(new UnityEngine.Rect(x + 270, y + 4, 90, 30), ">", Grau)) workshopSeite++;
        }
    }
}
