/*
 * Draws the race tab of an IMGUI window with raw GUI calls, laying out each row by advancing a y
 * coordinate from top to bottom. A row of sub-tabs picks one of these views: ghost leaderboards
 * (or the Vmax list on SpeedTrack), challenges, live races, tuning analysis (grip, gearbox,
 * comparison) or the pool. Track and lap choices are written straight into Rennstrecke's static
 * state, and any change starts a background leaderboard reload that needs a profile token.
 * Live-race rows turn each room's state into action buttons whose keys are dispatched to Live
 * calls, and every button goes inert while Live.AktionLaeuft is set. Static fields such as seite,
 * rennMenue and the zeige toggles persist between frames, and seite is reset to 0 whenever the
 * visible list changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace CMS21_Multiplayer
{
    /// <summary>Die Registerkarte „Rennen": Strecke (auch Vmax), Runden (1/3/5), die Bestenlisten
    /// mit Geist-Wahl je Zeile und der Pokal; dazu Herausforderungen, Live-Rennen, Pool und die
    /// Grip- und Getriebe-Auswertung. Rohe IMGUI-Zeichnung.</summary>
    internal static partial class Oberflaeche
    {
        // --- Das Rennen
        private static void LiveListe(float x, float y)
        {
            // Pushes Live.SchnellBis one second past the current unscaled time on every frame this
            // list is drawn, so the value stays in the future only while the view is shown.
            Live.SchnellBis = UnityEngine.Time.unscaledTime + 1f;
            float breite = FensterBreite - 20f;
            string ich = Tausch.Spielername;
            // The empty string at index 0 stands for "all"; the names from MitspielerMit("rennen")
            // follow it.
            List<string> an = new List<string> { "" }; an.AddRange(Funktionen.MitspielerMit("rennen"));
            // The mate list can shrink between frames, so an index that is now out of range falls
            // back to 0, meaning all.
            if (liveAn >= an.Count) liveAn = 0;
            string wen = an[liveAn];
            // Each click moves to the next recipient and wraps back to "all" after the last one.
            if (Knopf(new Rect(x + 10f, y, 200f, 32f), wen == "" ? "An: alle" : "An: " + wen + (Tausch.IstOnline(wen) ? " (online)" : ""), Blau))
                liveAn = (liveAn + 1) % an.Count;
            if (Knopf(new Rect(x + 214f, y, 130f, 32f), $"{livePlaetze} Fahrer", Blau))
                livePlaetze = livePlaetze >= 4 ? 2 : livePlaetze + 1;
            string runden = $"{Rennstrecke.RennRunden} Runde{(Rennstrecke.RennRunden > 1 ? "n" : "")}";
            // The create button starts at x + 348, to the right of the seat button, and stretches
            // to the window's right edge at x + breite + 10, with a minimum width of 220.
            float ax = x + 348f, ab = Mathf.Max(220f, x + breite + 10f - ax);
            // If fewer than 220 px remain, the button moves to its own line at full width.
            // Example: with FensterBreite 500 the right edge is x + 490, and x + 348 + 220 = x +
            // 568 exceeds it, so it wraps.
            if (ax + 220f > x + breite + 10f) { ax = x + 10f; y += 38f; ab = breite; }
            bool gesperrt = Live.AktionLaeuft || Live.SchonDrin;
            // The button is still drawn while locked, only in grey, and the trailing !gesperrt
            // check discards its click.
            if (Knopf(new Rect(ax, y, ab, 32f), Live.AktionLaeuft ? "..." : Live.SchonDrin ? "Du bist schon in einem Live-Rennen - erst verlassen" : $"Live-Rennen anlegen: {runden}", gesperrt ? Grau : Gruen) && !gesperrt)
                Live.Anlegen(wen, livePlaetze, Rennstrecke.Strecke, StreckeAnzeige(Rennstrecke.Strecke), Rennstrecke.RennRunden);
            y += 38f;
            GUI.Label(new Rect(x + 10f, y, breite, 24f), "Strecke und Runden wie oben. Bereit geht nur an der Startlinie (Strecke betreten, kein Gas) - zum Start gibt der Mod für alle gleichzeitig Gas.", mittelKnapp);
            y += 30f;
            List<LiveRaumInfo> liste = Live.Raeume;
            // An empty room list ends the view here, before any paging.
            if (liste.Count == 0) { GUI.Label(new Rect(x + 10f, y, breite, 28f), "Keine Live-Rennen offen.", mittel); return; }
            // Rows per page come from the height left down to inhaltUnten at 34 px each, with at
            // least 3. Example: 350 px free below y + 40 gives 10 rows.
            int zeilen = Mathf.Max(3, (int)((inhaltUnten - (y + 40f)) / 34f));
            Blaettern(x + 10f, y, liste.Count, zeilen);
            y += 40f;
            // Ceiling division gives the page count. seite is clamped because rooms can close and
            // shrink the list between frames.
            int seiten = Mathf.Max(1, (liste.Count + zeilen - 1) / zeilen);
            if (seite >= seiten) seite = seiten - 1;
            foreach (LiveRaumInfo r in liste.Skip(seite * zeilen).Take(zeilen))
            {
                // Null when the local player is not a driver in this room, which turns off the
                // ready buttons below.
                LiveFahrerInfo meinFahrer = r.Fahrer.FirstOrDefault(f => f.Name == ich);
                int bereitZahl = r.Fahrer.Count(f => f.Bereit);
                // The ready reason is only asked for rooms the player is in. A non-null reason
                // hides the Bereit button and is appended to the row text instead.
                string bereitGrund = r.IchDrin ? Live.BereitGrund(r) : null;
                List<KeyValuePair<string, string>> knoepfe = new List<KeyValuePair<string, string>>();
                // Joining needs a lobby, not being in it already, and a free seat.
                if (r.Zustand == "lobby" && !r.IchDrin && r.Fahrer.Count < r.Plaetze) knoepfe.Add(new KeyValuePair<string, string>("beitreten", "Beitreten"));
                if (r.Zustand == "lobby" && r.IchDrin && meinFahrer != null)
                {
                    if (meinFahrer.Bereit) knoepfe.Add(new KeyValuePair<string, string>("nichtbereit", "Nicht bereit"));
                    else if (bereitGrund == null) knoepfe.Add(new KeyValuePair<string, string>("bereit", "Bereit"));
                    // An early start is offered only to the creator, only while they are ready
                    // themselves, with at least two drivers ready and fewer ready than seats.
                    // Example: 4 seats and 3 ready shows "Start mit 3".
                    if (r.Anleger == ich && meinFahrer.Bereit && bereitZahl >= 2 && bereitZahl < r.Plaetze) knoepfe.Add(new KeyValuePair<string, string>("starten", $"Start mit {bereitZahl}"));
                }
                // Leave is offered in every state except fertig.
                if (r.IchDrin && r.Zustand != "fertig") knoepfe.Add(new KeyValuePair<string, string>("verlassen", "Verlassen"));
                // Rooms the player is in get a brighter backdrop, alpha 0.12 against 0.04.
                GUI.DrawTexture(new Rect(x + 10f, y, breite, 31f), Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0f, new Color(1, 1, 1, r.IchDrin ? 0.12f : 0.04f), 0f, 4f);
                // Driver tags depend on the phase: in the lobby only readiness is shown; later a
                // finish time marks "im Ziel" and a non-empty Raus marks "raus".
                string leute = string.Join(", ", r.Fahrer.Select(f => (f.Name == ich ? "du" : f.Name) + (r.Zustand == "lobby" ? (f.Bereit ? " (bereit)" : "") : (f.ZielMs.HasValue ? " (im Ziel)" : (f.Raus != null && f.Raus.Length > 0 ? " (raus)" : "")))));
                string text;
                // A finished room with a result lists places. A null Platz means that driver
                // dropped out, and a missing time is formatted as 0.
                if (r.Zustand == "fertig" && r.Ergebnis != null) text = $"{r.Streckenname ?? r.Strecke}, {r.Runden} R.: " + string.Join(", ", r.Ergebnis.Select(e => e.Platz == null ? ((e.Name == ich ? "du" : e.Name) + " raus") : $"{e.Platz}. {(e.Name == ich ? "du" : e.Name)} {Rennstrecke.Zeit(e.ZeitMs ?? 0)}"));
                else text = $"{r.Anleger}: {r.Streckenname ?? r.Strecke}, {r.Runden} R. - {leute} ({r.Fahrer.Count}/{r.Plaetze}) - " + (LiveZustand.TryGetValue(r.Zustand, out string lz) ? lz : r.Zustand)
                            + (r.Zustand == "lobby" && r.IchDrin && meinFahrer != null && !meinFahrer.Bereit && bereitGrund != null ? " - Bereit: " + bereitGrund : "");
                const float Bb = 120f;
                // The text label narrows by 124 px for each button so it does not run under them.
                GUI.Label(new Rect(x + 16f, y + 5f, breite - 12f - knoepfe.Count * (Bb + 4f), 24f), text, mittelKnapp);
                // Buttons are right-aligned. Example: two buttons start 248 px left of the row's
                // right edge at x + 10 + breite.
                float kx = x + 10f + breite - knoepfe.Count * (Bb + 4f);
                foreach (KeyValuePair<string, string> k in knoepfe)
                {
                    // Constructive actions are green; leaving and un-readying are grey.
                    Color f = k.Key == "beitreten" || k.Key == "bereit" || k.Key == "starten" ? Gruen : Grau;
                    // While an action is running, every button shows "..." and its clicks are
                    // ignored, so only one request is made at a time.
                    if (Knopf(new Rect(kx, y + 1f, Bb, 29f), Live.AktionLaeuft ? "..." : k.Value, Live.AktionLaeuft ? Grau : f) && !Live.AktionLaeuft)
                    {
                        switch (k.Key)
                        {
                            case "beitreten": Live.Beitreten(r.Id); break;
                            case "bereit": Live.Bereit(r.Id, true); break;
                            case "nichtbereit": Live.Bereit(r.Id, false); break;
                            case "starten": Live.Starten(r.Id); break;
                            case "verlassen": Live.RaumVerlassen(r.Id); break;
                        }
                    }
                    kx += Bb + 4f;
                }
                y += 34f;
            }
        }

        // --- Das Rennen
        private static void Rennen(float x, float y)
        {
            // These counts feed the tab labels. Item2 true paints an inactive tab yellow, which
            // happens for challenges and live; the pool count changes only the label.
            int herausforderungen = Tausch.Herausforderungen.Count(HerausforderungZuTun);
            int liveZahl = Live.Raeume.Count(r => r.Zustand == "lobby" || (r.IchDrin && r.Zustand != "fertig"));
            int poolFrei = Tausch.Pool.Autos.Count(a => a.Status == "frei");
            bool gripDa = Grip.Zusammenfassung.Length > 0;
            (string, bool)[] register =
            {
                ("Geist", false), (herausforderungen > 0 ? $"Herausforderungen ({herausforderungen})" : "Herausforderungen", herausforderungen > 0),
                (liveZahl > 0 ? $"Live ({liveZahl})" : "Live", liveZahl > 0),
                ("Tuning", false), (poolFrei > 0 ? $"Pool ({poolFrei})" : "Pool", false),
            };
            float rx = x + 10f;
            for (int i = 0; i < register.Length; i++)
            {
                // Tab width is the text width plus 28, plus 40 more when Symbole has an icon for
                // the label, and at least 110.
                float sb = Mathf.Max(110f, mittel.CalcSize(new GUIContent(register[i].Item1)).x + 28f + (Symbole.Fuer(register[i].Item1) != null ? 40f : 0f));
                // A tab that would pass the right window edge starts a new 38 px line.
                if (rx + sb > x + FensterBreite - 10f) { rx = x + 10f; y += 38f; }
                // Clicking the active tab does nothing. Switching tabs resets the page, and
                // opening challenges sets herausforderungBestaetigen to -2L.
                if (Knopf(new Rect(rx, y, sb, 32f), register[i].Item1, rennMenue == i ? Blau : (register[i].Item2 ? Gelb : Grau)) && rennMenue != i)
                { rennMenue = i; seite = 0; if (i == 1) herausforderungBestaetigen = -2L; }
                rx += sb + 4f;
            }
            y += 38f;
            GUI.DrawTexture(new Rect(x + 10f, y, FensterBreite - 20f, 1f), Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0f, new Color(1, 1, 1, 0.12f), 0f, 0f);
            y += 8f;
            float nach;
            // Cases 1 to 4 draw their view and return. Tab 0 (Geist), or any other value, falls
            // through to the leaderboard code below.
            switch (rennMenue)
            {
                case 1: // Herausforderungen
                    // Challenges and live pass mitVMax false, which also moves a SpeedTrack
                    // selection back to Race_track_1.
                    StreckeZeile(x, ref y, false);
                    RundenZeile(x, ref y);
                    HerausforderungenListe(x, y);
                    return;
                case 2: // Live
                    StreckeZeile(x, ref y, false);
                    RundenZeile(x, ref y);
                    LiveListe(x, y);
                    return;
                case 3: // Tuning: Grip, Getriebe, Vergleich
                    // Grip is the default view whenever both toggles are false; each button leaves
                    // at most one toggle set.
                    if (Knopf(new Rect(x + 10f, y, 120f, 32f), "Grip", (!zeigeGetriebe && !zeigeVergleich) ? Blau : (gripDa ? Gelb : Grau))) { zeigeGetriebe = zeigeVergleich = false; seite = 0; }
                    if (Knopf(new Rect(x + 134f, y, 130f, 32f), "Getriebe", zeigeGetriebe ? Blau : (Getriebe.Jetzt.Length > 0 ? Gelb : Grau))) { zeigeGetriebe = true; zeigeVergleich = false; seite = 0; }
                    if (Knopf(new Rect(x + 268f, y, 130f, 32f), "Vergleich", zeigeVergleich ? Blau : Grau)) { zeigeVergleich = true; zeigeGetriebe = false; seite = 0; }
                    GUI.Label(new Rect(x + 414f, y + 5f, FensterBreite - 424f, 24f), zeigeVergleich ? "Jede Einstellung dieses Autos: Runden und Beschleunigung bei Vollgas." : "Ausgewertet wird die letzte Runde auf der Rennstrecke.", mittelGrau);
                    y += 40f;
                    if (zeigeVergleich) VergleichAnsicht(x, y);
                    else if (zeigeGetriebe) GetriebeAnsicht(x, y);
                    else GripAnsicht(x, y);
                    return;
                case 4: // Pool
                    PoolListe(x, y);
                    return;
            }
            StreckeZeile(x, ref y, true);
            // SpeedTrack has no lap leaderboard here and shows the Vmax list instead.
            if (Rennstrecke.Strecke == "SpeedTrack")
            {
                VMaxListe(x, y);
                return;
            }
            // Die Listenschalter neben die Rundenwahl, oder darunter, falls sie nicht passen.
            nach = RundenZeile(x, ref y, false);
            // If the two toggles (324 px together, plus 20 px of spacing) would overflow the
            // window, they move to a new line at x + 130.
            if (nach + 20f + 324f > x + FensterBreite - 10f) { nach = x + 130f; y += 38f; }
            else nach += 20f;
            // Both toggles pick which list is drawn below and reset paging, because the lists
            // differ in length.
            if (Knopf(new Rect(nach, y, 150f, 32f), "Liste: Rennen", zeigeRennen ? Blau : Grau)) { zeigeRennen = true; seite = 0; }
            if (Knopf(new Rect(nach + 154f, y, 170f, 32f), "Liste: beste Runden", zeigeRennen ? Grau : Blau)) { zeigeRennen = false; seite = 0; }
            y += 40f;
            // The race status, if there is one, comes first, followed by the ghost status or a
            // prompt to choose one.
            string geiststand = (Rennstrecke.RennStand.Length > 0 ? Rennstrecke.RennStand + "   " : "") + (Rennstrecke.GeistWahl >= 0 ? "Geist: " + Rennstrecke.GeistStand : "Kein Geist gewählt - unten \"Als Geist\" anklicken.");
            GUI.Label(new Rect(x + 10f, y + 4f, FensterBreite - 200f, 26f), geiststand, mittelKnapp);
            // Ohne Geist appears only while a ghost is selected.
            if (Rennstrecke.GeistWahl >= 0 && Knopf(new Rect(x + FensterBreite - 180f, y, 170f, 30f), "Ohne Geist", Grau)) Rennstrecke.GeistEntfernen();
            y += 32f;
            // With no trophy holder for the track, the trophy line is skipped and no row gets the
            // trophy marker.
            TrophaeeInfo pokal = Pokal.Von(Rennstrecke.Strecke);
            if (pokal != null)
            {
                Color alt = GUI.contentColor;
                GUI.contentColor = Gelb;
                GUI.Label(new Rect(x + 10f, y + 4f, 70f, 26f), "Pokal:", mittel);
                GUI.contentColor = alt;
                GUI.Label(new Rect(x + 80f, y + 4f, FensterBreite - 320f, 26f), $"{pokal.Spieler}, {pokal.Autoname}, {Rennstrecke.Zeit(pokal.ZeitMs)}", mittelKnapp);
                // Placing is offered only to the holder while in the workshop, and its result
                // message goes to Tausch.Meldung.
                if (Pokal.IchHalteIhn(Rennstrecke.Strecke) && Spiel.InWerkstatt && Knopf(new Rect(x + FensterBreite - 230f, y, 220f, 30f), "Pokal hier aufstellen", Gelb))
                    Tausch.Meldung = Pokal.Aufstellen();
                y += 32f;
            }
            List<BestenlistenEintrag> liste = zeigeRennen ? Tausch.BestenlisteRennen : Tausch.Bestenliste;
            if (liste.Count == 0)
            {
                GUI.Label(new Rect(x + 10f, y, FensterBreite - 20f, 28f), zeigeRennen ? $"Noch kein Rennen über {Rennstrecke.RennRunden} Runden gefahren." : "Noch keine Runde gefahren.", mittel);
                return;
            }
            // AutoFilter may use vertical space and moves y. A null result means no car filter;
            // otherwise only entries of that model are kept.
            string auto = AutoFilter(x, ref y, liste.Select(e => (e.Modell, e.Autoname)));
            if (auto != null) liste = liste.Where(e => e.Modell == auto).ToList();
            int zeilen = Mathf.Max(3, (int)((inhaltUnten - (y + 40f)) / 34f));
            Blaettern(x + 280f, y, liste.Count, zeilen);
            y += 40f;
            int seiten = Mathf.Max(1, (liste.Count + zeilen - 1) / zeilen);
            if (seite >= seiten) seite = seiten - 1;
            // Gaps below are measured against the first entry of the list as shown, so they are
            // relative to the filtered list.
            int beste = liste[0].ZeitMs;
            float breite = Mathf.Min(FensterBreite - 20f, 900f);
            // Draws only the slice for the current page, e.g. page 2 with 10 rows covers indices
            // 20 to 29.
            for (int i = seite * zeilen; i < liste.Count && i < (seite + 1) * zeilen; i++)
            {
                BestenlistenEintrag e = liste[i];
                bool gewaehlt = e.Id == Rennstrecke.GeistWahl;
                GUI.DrawTexture(new Rect(x + 10f, y, breite, 31), Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0f, new Color(1, 1, 1, gewaehlt ? 0.12f : 0.04f), 0f, 4f);
                MarkeIn(new Rect(x + 12f, y + 1f, 56f, 29f), "car", e.Modell);
                // The rank is the position in the shown list, so filtering by car renumbers from
                // 1.
                GUI.Label(new Rect(x + 76f, y + 5f, 30f, 24f), $"{i + 1}.", mittel);
                GUI.Label(new Rect(x + 106f, y + 5f, 150f, 24f), e.Spieler, mittelKnapp);
                GUI.Label(new Rect(x + 256f, y + 5f, 260f, 24f), e.Autoname, mittelKnapp);
                GUI.Label(new Rect(x + 520f, y + 5f, 100f, 24f), Rennstrecke.Zeit(e.ZeitMs), mittel);
                // The trophy marker applies only to the best-lap list, on the entry whose Id
                // matches pokal.RundeId. Other rows below the first show their gap, e.g. 83456 ms
                // against 82100 ms gives +1.356 s.
                if (!zeigeRennen && pokal != null && e.Id == pokal.RundeId)
                {
                    Color alt = GUI.contentColor;
                    GUI.contentColor = Gelb;
                    GUI.Label(new Rect(x + 620f, y + 5f, 110f, 24f), "Pokal", mittel);
                    GUI.contentColor = alt;
                }
                else if (i > 0) GUI.Label(new Rect(x + 620f, y + 5f, 110f, 24f), $"+{(e.ZeitMs - beste) / 1000.0:0.000} s", mittel);
                // The ghost button sits at the right end of the row, whose width is capped at 900
                // px.
                Rect rb = new Rect(x + 10f + breite - 150f, y + 2f, 145f, 27f);
                // An entry without ghost data cannot be chosen, the chosen entry shows an inert
                // blue button, and any other entry offers Als Geist.
                if (!e.HatGeist) GUI.Label(new Rect(rb.x + 10f, y + 5f, 135f, 24f), "kein Geist", mittel);
                else if (gewaehlt) Knopf(rb, "gewaehlt", Blau);
                else if (Knopf(rb, "Als Geist", Gruen)) Rennstrecke.GeistWaehlen(e);
                y += 34f;
            }
        }

        // --- Das Rennen
        private static void StreckeZeile(float x, ref float y, bool mitVMax)
        {
            // The track list comes from Tausch.Strecken, Race_track_1 is always present, and
            // SpeedTrack is kept only when mitVMax is true.
            List<string> s = Tausch.Strecken.Select(t => t.Strecke).ToList();
            if (!s.Contains("Race_track_1")) s.Add("Race_track_1");
            if (mitVMax && !s.Contains("SpeedTrack")) s.Add("SpeedTrack");
            if (!mitVMax) s.Remove("SpeedTrack");
            // This writes state while drawing: a view without Vmax moves a SpeedTrack selection to
            // Race_track_1 before the index is looked up.
            if (!mitVMax && Rennstrecke.Strecke == "SpeedTrack") Rennstrecke.Strecke = "Race_track_1";
            // A current track missing from the list is put in front so IndexOf never returns -1.
            if (!s.Contains(Rennstrecke.Strecke)) s.Insert(0, Rennstrecke.Strecke);
            int i = s.IndexOf(Rennstrecke.Strecke);
            GUI.Label(new Rect(x + 10f, y + 6f, 120f, 24f), "Strecke:", mittel);
            int ziel = i;
            // Arrows wrap around. Example: with 3 tracks at index 0, "<" gives (0 + 3 - 1) % 3 =
            // 2.
            if (s.Count > 1 && Knopf(new Rect(x + 130f, y, 40f, 32f), "<", Grau)) ziel = (i + s.Count - 1) % s.Count;
            GUI.Label(new Rect(x + 180f, y + 6f, 340f, 24f), StreckeAnzeige(Rennstrecke.Strecke), mittelKnapp);
            if (s.Count > 1 && Knopf(new Rect(x + 520f, y, 40f, 32f), ">", Grau)) ziel = (i + 1) % s.Count;
            GUI.Label(new Rect(x + 574f, y + 6f, 200f, 24f), $"{i + 1} von {s.Count}", mittelGrau);
            // A changed track resets paging and reloads the leaderboards for the new track.
            if (ziel != i) { Rennstrecke.Strecke = s[ziel]; seite = 0; BestenlistenNeu(); }
            y += 38f;
        }

        // --- Das Rennen
        /// <summary>Die Rundenwahl (1/3/5) als eigene Zeile des Rennen-Menues; bei jeder Aenderung
        /// wird die Bestenliste neu geholt.</summary>
        private static float RundenZeile(float x, ref float y, bool weiter = true)
        {
            GUI.Label(new Rect(x + 10f, y + 6f, 120f, 24f), "Runden:", mittel);
            float bx = x + 130f;
            foreach (int n in new[] { 1, 3, 5 })
            {
                // Clicking the already active count is ignored, so no needless reload is started.
                if (Knopf(new Rect(bx, y, 90f, 32f), $"{n} Runde{(n > 1 ? "n" : "")}", Rennstrecke.RennRunden == n ? Blau : Grau) && Rennstrecke.RennRunden != n)
                {
                    Rennstrecke.RennRunden = n;
                    seite = 0;
                    BestenlistenNeu();
                }
                bx += 94f;
            }
            if (weiter) y += 40f;
            // Callers use the returned x to place further buttons on the same line.
            return bx;
        }

        // --- Runden
        /// <summary>Die Bestenliste des aktiven Rennens neu holen (nach Strecken- oder Rundenwahl).</summary>
        private static void BestenlistenNeu()
        {
            // Without a valid profile index there is no token and no reload. Loading runs on a
            // background task so the GUI frame does not wait for it.
            int pos = Spiel.Profil(); string token = pos >= 0 ? Konfig.TokenFuer(pos) : null;
            if (token != null) Task.Run(() => Tausch.BestenlistenLaden(token));
        }

        // --- Der Grip
        /// <summary>Das Ergebnis der Grip-Erfassung: die Rundenzeit, die Anteile der vier Faelle
        /// als Balken mit ihrer Hinweisgrenze und die Hinweise als Text darunter.</summary>
        private static void GripAnsicht(float x, float y)
        {
            float breite = Mathf.Min(FensterBreite - 20f, 1100f);
            // The live line appears only while on the track and while Grip.Live has text.
            if (Rennstrecke.AufStrecke && Grip.Live.Length > 0)
            {
                GUI.Label(new Rect(x + 10f, y, breite, 24f), "Jetzt: " + Grip.Live, mittelKnapp);
                y += 30f;
            }
            // An empty summary means no lap has been analysed yet.
            if (Grip.Zusammenfassung.Length == 0)
            {
                GUI.Label(new Rect(x + 10f, y, breite, 48f), "Noch keine Runde ausgewertet - eine Runde auf der Rennstrecke fahren. Der Mod misst, wie oft die Reifen über ihrer Haftgrenze rutschen, und greift nicht ein.", mittel);
                return;
            }
            GUI.Label(new Rect(x + 10f, y, breite, 26f), "Runde " + Grip.RundeZeit, gross);
            GUI.Label(new Rect(x + 200f, y + 3f, breite - 190f, 24f), Grip.Hilfen, mittelKnapp);
            y += 36f;
            // sp is the case label width, sr the offset where bars start, and zb the width of the
            // number column.
            const float sp = 320f, sr = 330f, zb = 190f;
            float lx = x + 10f, bx = x + sr;
            // The bar takes the width left after the label and a 200 px reserve, at least 120 px,
            // and the number column follows it with a 14 px gap.
            float bb = Mathf.Max(120f, breite - sr - 200f), rx = bx + bb + 14f;
            float[] schw = Grip.Schwellen;
            // Anteil, Schwellen and Faelle are read with the same index for each of the four
            // cases.
            for (int i = 0; i < 4; i++)
            {
                float a = Grip.Anteil[i];
                float grenze = schw[i];
                // Reaching the threshold turns the bar yellow instead of green.
                bool ueber = a >= grenze;
                GUI.Label(new Rect(lx, y + 3f, sp, 24f), Grip.Faelle[i], mittel);
                GUI.DrawTexture(new Rect(bx, y + 6f, bb, 18f), Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0f, new Color(1, 1, 1, 0.08f), 0f, 4f);
                const float kap = 0.2f;     // der Balken dehnt sich bis hier, darueber nur noch die Zahl
                // The fill is the share divided by kap, clamped to 0..1. Example: 0.05 fills a
                // quarter of the bar, and 0.3 fills all of it.
                GUI.DrawTexture(new Rect(bx, y + 6f, bb * Mathf.Clamp01(a / kap), 18f), Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0f, ueber ? Gelb : Gruen, 0f, 4f);
                // The 2 px threshold mark uses the same scale, so a threshold of 0.1 sits at half
                // the bar width.
                GUI.DrawTexture(new Rect(bx + bb * Mathf.Clamp01(grenze / kap) - 1f, y + 2f, 2f, 26f), Texture2D.whiteTexture);
                // The first case also names Grip.MeistGang, but only when its share is above 0.5
                // %.
                GUI.Label(new Rect(rx, y + 3f, zb, 24f), $"{a * 100f:0} %" + (i == 0 && Grip.MeistGang.Length > 0 && a > 0.005f ? $" ({Grip.MeistGang})" : ""), mittel);
                y += 32f;
            }
            GUI.Label(new Rect(lx, y, breite, 22f), $"Anteil der Fahrzeit mit deutlichem Rutschen. Der weisse Strich ist die Grenze für einen Hinweis.", mittelGrau);
            y += 28f;
            Color alt = GUI.contentColor; GUI.contentColor = Gelb;
            // Iterates a ToList copy of the hints, and the loop stops once the next line would
            // pass inhaltUnten.
            List<string> texte = Grip.Hinweise.ToList();
            foreach (string t in texte)
            {
                if (y + 26f > inhaltUnten) break;
                GUI.Label(new Rect(lx, y, breite, 26f), "- " + t, mittelKnapp);
                y += 26f;
            }
            GUI.contentColor = alt;
        }

        // --- Der Grip
        /// <summary>Der Getriebe-Vorschlag: eine Tabelle für Achse und Gänge (jetzt und Vorschlag,
        /// je mit der Geschwindigkeit), dann die Hinweise.</summary>
        private static void GetriebeAnsicht(float x, float y)
        {
            // FaktorStand holds the layout position and the column x values, and is passed by ref
            // to FaktorZeile with each row's values.
            FaktorStand E = new FaktorStand { x = x, y = y };
            float breite = Mathf.Min(FensterBreite - 20f, 1100f);
            // An empty Jetzt array means no lap has been analysed, so there is no table.
            if (Getriebe.Jetzt.Length == 0)
            {
                GUI.Label(new Rect(E.x + 10f, E.y, breite, 48f), "Noch keine Runde ausgewertet - eine Runde auf der Rennstrecke fahren. Danach steht hier ein Vorschlag für Achse und Gänge.", mittel);
                return;
            }
            GUI.Label(new Rect(E.x + 10f, E.y, breite, 24f), Getriebe.Kopf, mittelKnapp); E.y += 32f;
            // Five column positions that match the five header captions below.
            E.sp = new[] { E.x + 10f, E.x + 170f, E.x + 300f, E.x + 450f, E.x + 600f };
            string[] kopf = { "", "jetzt", "bis km/h jetzt", "Vorschlag", "bis km/h neu" };
            for (int i = 0; i < kopf.Length; i++) GUI.Label(new Rect(E.sp[i], E.y, 150f, 24f), kopf[i], mittelGrau);
            E.y += 28f;
            // The axle row passes 0 for both speeds. Gear rows read Neu, TempoJetzt and TempoNeu
            // at the same index as Jetzt, so those arrays must be at least as long.
            FaktorZeile("Achse (Getriebe)", Getriebe.Achse, Getriebe.AchseNeu, 0f, 0f, ref E);
            for (int i = 0; i < Getriebe.Jetzt.Length; i++) FaktorZeile($"{i + 1}. Gang", Getriebe.Jetzt[i], Getriebe.Neu[i], Getriebe.TempoJetzt[i], Getriebe.TempoNeu[i], ref E);
            E.y += 8f;
            Color alt = GUI.contentColor; GUI.contentColor = Gelb;
            foreach (string t in Getriebe.Hinweise.ToList())
            {
                if (E.y + 26f > inhaltUnten) break;
                GUI.Label(new Rect(E.x + 10f, E.y, breite, 26f), "- " + t, mittelKnapp); E.y += 26f;
            }
            GUI.contentColor = alt;
            // The footer is drawn only if it still fits above inhaltUnten after the hints.
            if (E.y + 26f <= inhaltUnten) GUI.Label(new Rect(E.x + 10f, E.y + 2f, breite, 24f), "Einstellen: Prüfstand-Laptop > Tuning > Getriebe (braucht ein Tuning-Getriebe), mit Enter übernehmen. Der Mod stellt nichts selbst ein.", mittelGrau);
        }
    }
}
