/*
 * Draws, with Unity's immediate-mode GUI, the setup comparison for the player's own car, the
 * shared comparison across players, and the paged top-speed list, plus small helpers for track
 * names, part locations and the in-progress order list. VergleichAnsicht picks a car record from
 * Vergleich and either builds its own table or, once the player switches over, hands drawing to
 * AlleAnsicht. The static fields vergleichAlle, vergleichNurModell, autoFilter and seite keep the
 * chosen view, filter and page between calls. Each view moves a running y coordinate down row by
 * row and stops before crossing inhaltUnten.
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
        /// Shows the server comparison held in Vergleich.Alle. The table is drawn only when
        /// AlleStand is empty and data is present. An empty AlleStand with no data, or the value
        /// "laedt", shows a loading label. Any other AlleStand text is shown as it stands.
        /// </summary>
        private static void AlleAnsicht(float x, float y, float b, Vergleich.Akte akte)
        {
            SetupVergleichInfo alle = Vergleich.Alle;
            if (Vergleich.AlleStand != "" || alle == null)
            {
                GUI.Label(new Rect(x + 10f, y, b, 48f), Vergleich.AlleStand == "laedt" || Vergleich.AlleStand == "" ? "Lädt ..." : Vergleich.AlleStand, mittel);
                return;
            }
            if (alle.Einstellungen.Count == 0)
            {
                GUI.Label(new Rect(x + 10f, y, b, 48f), "Noch keine Einstellungen gemeldet. Jede Runde auf der Rennstrecke und jeder V-Max-Anlauf ab Mod v0.134.0 zählt.", mittel);
                return;
            }
            // Column x positions. They pair by index with koepfe, and Wert also uses them to size
            // each cell.
            float[] sp =
                { x + 10f, x + 220f, x + 400f, x + 470f, x + 560f, x + 650f, x + 740f, x + 830f, x + 910f };
            string[] koepfe = { "Auto", "Spieler", "Achse", "Runden", "beste", "Median", "0-100", "V-Max", "PS" };
            for (int i = 0; i < koepfe.Length; i++) GUI.Label(new Rect(sp[i], y, 160f, 24f), koepfe[i], mittelGrau);
            y += 28f;
            // Fastest best lap over all entries, ignoring zero (no lap). It falls back to 0 when
            // none has a lap, and the check in column 4 requires BesteMs > 0, so no cell is marked
            // then.
            long bestesGesamt = alle.Einstellungen.Where(e => e.BesteMs > 0).Select(e => e.BesteMs).DefaultIfEmpty(0L).Min();
            Color alt = GUI.contentColor;
            // Tints one cell yellow when bester is set and then restores the saved colour, so
            // later labels are not tinted. The width reaches to the next column; the last column
            // gets 100.
            void Wert(int spalte, string text, bool bester)
            {
                GUI.contentColor = bester ? Gelb : alt;
                GUI.Label(new Rect(sp[spalte] + (spalte == 0 ? 6 : 0), y + 1f, (spalte + 1 < sp.Length ? sp[spalte + 1] - sp[spalte] : 100f) - 4f, 24f), text, mittel);
                GUI.contentColor = alt;
            }
            foreach (SetupEintrag e in alle.Einstellungen)
            {
                // Each row is 52 high plus a margin. Rows that would cross inhaltUnten are dropped
                // rather than clipped.
                if (y + 54f > inhaltUnten) break;
                // Rows for the same model as the local car record get a blue tint.
                bool zeile = e.Modell == akte.Modell;
                GUI.DrawTexture(new Rect(x + 10f, y, Math.Max(850f, b - 10f), 48f), Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0f, zeile ? new Color(0.25f, 0.45f, 0.85f, 0.1f) : new Color(1f, 1f, 1f, 0.04f), 0f, 4f);
                Wert(0, e.Autoname, false);
                Wert(1, string.Join(", ", e.Spieler), false);
                Wert(2, e.Achse.ToString("0.00"), false);
                Wert(3, e.Runden.ToString() + (e.Andere > 0 ? $" +{e.Andere}" : ""), false);
                Wert(4, e.BesteMs > 0 ? Rennstrecke.Zeit(e.BesteMs) : "-", e.BesteMs > 0 && e.BesteMs == bestesGesamt);
                Wert(5, e.MedianMs > 0 ? Rennstrecke.Zeit(e.MedianMs) : "-", false);
                Wert(6, Vergleich.Sek(e.B0_100), false);
                Wert(7, e.VMax > 0 ? $"{e.VMax} km/h" : "-", false);
                Wert(8, e.Ps.ToString(), false);
                // Gear ratios are '/'-separated. Several are shortened to count, first and last,
                // so "3.1/2.0/1.4/1.0" becomes "4 Gänge 3.1 … 1.0". A single value is shown
                // unchanged.
                string[] g = e.Gaenge.Split('/');
                string gaenge = g.Length > 1 ? $"{g.Length} Gänge {g[0]} … {g[g.Length - 1]}" : e.Gaenge;
                string reif = e.ReifenVorn == e.ReifenHinten ? $"Reifen {e.ReifenVorn}" : $"vorne {e.ReifenVorn}, hinten {e.ReifenHinten}";
                GUI.Label(new Rect(sp[0] + 6f, y + 24f, b - 16f, 22f), $"{reif}  -  {gaenge}  -  {e.Schaltung}  -  {e.Antrieb}" + (e.VMaxGrenze != "" ? $"  -  V-Max {e.VMaxGrenze}" : ""), mittelGrau);
                y += 52f;
            }
            if (y + 26f <= inhaltUnten)
                GUI.Label(new Rect(x + 10f, y + 2f, b, 24f), $"{alle.Gesamt} Einstellungen, sortiert nach Median der fliegenden Runden. Blau = dein Modell. " +
                    "Ohne Namen: im Webportal unter Konto auf anonym gestellt.", mittelGrau);
        }

        /// <summary>
        /// Picks a car record, draws the view toggle, and either delegates to AlleAnsicht or draws
        /// the local setup table.
        /// </summary>
        private static void VergleichAnsicht(float x, float y)
        {
            float b = Mathf.Min(FensterBreite - 20f, 1100f);
            // Uses the last car if one is set. Otherwise it takes the record whose newest run has
            // the largest Zeitpunkt; records without runs count as 0.
            string schl = !string.IsNullOrEmpty(Vergleich.LetztesAuto) ? Vergleich.LetztesAuto
                : Vergleich.Akten().OrderByDescending(p => p.Value.Setups.SelectMany(s => s.Laeufe).Select(l => l.Zeitpunkt).DefaultIfEmpty(0L).Max()).Select(p => p.Key).FirstOrDefault();
            Vergleich.Akte akte;
            // An empty key, a missing record, or a record with no setups all end in the same hint
            // text.
            if (string.IsNullOrEmpty(schl) || !Vergleich.Akten().TryGetValue(schl, out akte) || akte.Setups.Count == 0)
            {
                GUI.Label(new Rect(x + 10f, y, b, 48f), "Noch nichts gemessen - eine Runde auf der Rennstrecke oder einen Anlauf " +
                    "auf der V-Max Teststrecke fahren. Gemessen wird die Beschleunigung bei Vollgas (0-100 aus dem Stand, 100-200 km/h).", mittel);
                return;
            }
            GUI.Label(new Rect(x + 10f, y, b, 24f), akte.Autoname + " (" + schl + ") - neueste Einstellung oben, die aktuelle blau", mittelKnapp);
            y += 30f;
            // The two buttons switch vergleichAlle. Only the "alle Spieler" button also requests
            // data, using the current model-only setting.
            if (Knopf(new Rect(x + 10f, y, 110f, 30f), "meine", vergleichAlle ? Grau : Blau)) vergleichAlle = false;
            if (Knopf(new Rect(x + 124f, y, 130f, 30f), "alle Spieler", vergleichAlle ? Blau : Grau))
            {
                vergleichAlle = true;
                // The last argument is false here and for the filter buttons. Only "neu laden"
                // passes true.
                Vergleich.AlleLaden(schl, vergleichNurModell, false);
            }
            if (vergleichAlle)
            {
                // The filter label names the drive type when the record has one. The text "±15 %"
                // is fixed in the label.
                string bez = string.IsNullOrEmpty(akte.Antrieb) ? "ähnliche Autos" : $"ähnliche: {akte.Antrieb}, ±15 % Leistung";
                if (Knopf(new Rect(x + 270f, y, 250f, 30f), bez, vergleichNurModell ? Grau : Blau))
                {
                    vergleichNurModell = false;
                    Vergleich.AlleLaden(schl, false, false);
                }
                if (Knopf(new Rect(x + 524f, y, 170f, 30f), "nur dieses Modell", vergleichNurModell ? Blau : Grau))
                {
                    vergleichNurModell = true;
                    Vergleich.AlleLaden(schl, true, false);
                }
                if (Knopf(new Rect(x + 698f, y, 110f, 30f), "neu laden", Grau)) Vergleich.AlleLaden(schl, vergleichNurModell, true);
                AlleAnsicht(x, y + 38f, b, akte);
                return;
            }
            y += 38f;
            // Reifensatz: automatisch erkannt, von Hand einstellbar.
            GUI.Label(new Rect(x + 10f, y + 5f, 70f, 24f), "Reifen", mittelGrau);
            // The tyre buttons turn yellow once a tyre name is set. Clicking passes the car key
            // and whether the front (true) or rear (false) axle is meant.
            if (Knopf(new Rect(x + 80f, y, 250f, 30f), "vorne: " + Vergleich.ReifenName(akte.ReifenVorn), akte.ReifenVorn == "" ? Grau : Gelb))
                Vergleich.ReifenWaehlen(schl, true);
            if (Knopf(new Rect(x + 336f, y, 250f, 30f), "hinten: " + Vergleich.ReifenName(akte.ReifenHinten), akte.ReifenHinten == "" ? Grau : Gelb))
                Vergleich.ReifenWaehlen(schl, false);
            GUI.Label(new Rect(x + 596f, y + 5f, b - 600f, 24f), "Automatisch erkannt - von Hand nur, wenn's falsch ist.", mittelGrau);
            y += 38f;
            float[] sp =
                { x + 10f, x + 70f, x + 260f, x + 330f, x + 400f, x + 490f, x + 580f, x + 670f, x + 760f };
            string[] koepfe = { "Achse", "Gänge", "PS", "Runden", "beste", "Median", "0-100", "100-200", "V-Max" };
            for (int i = 0; i < koepfe.Length; i++) GUI.Label(new Rect(sp[i], y, 120f, 24f), koepfe[i], mittelGrau);
            y += 28f;
            // Reversed copy so the last stored setup is drawn first; the record's own list stays
            // as it is.
            List<Vergleich.Setup> setups = akte.Setups.AsEnumerable().Reverse().ToList();
            List<Vergleich.Lauf> alle = setups.SelectMany(s => s.Laeufe).ToList();
            // Best flying lap over every setup of this car. It is the reference that turns a row's
            // best lap yellow.
            long bestMs = alle.Where(l => l.Fliegend).Select(l => l.RundeMs).DefaultIfEmpty(0L).Min();
            // Smallest positive value of the chosen acceleration time across all runs, or 0 when
            // none is positive.
            float Bestes(Func<Vergleich.Lauf, float> cf) => alle.Select(cf).Where(v => v > 0).DefaultIfEmpty(0f).Min();
            float bestB0 = Bestes(l => l.B0_100), bestB1 = Bestes(l => l.B100_200);
            // Runs with RundeMs == 0 are treated as standalone runs rather than laps. Their
            // highest speed is the reference for column 8.
            float bestVMax = alle.Where(l => l.RundeMs == 0).Select(l => l.MaxKmh).DefaultIfEmpty(0f).Max();
            Color alt = GUI.contentColor;
            void Wert(int spalte, string text, bool bester)
            {
                GUI.contentColor = bester ? Gelb : alt;
                GUI.Label(new Rect(sp[spalte] + (spalte == 0 ? 6 : 0), y + 1f, spalte + 1 < sp.Length ? sp[spalte + 1] - sp[spalte] : 100f, 24f), text, mittel);
                GUI.contentColor = alt;
            }
            foreach (Vergleich.Setup s in setups)
            {
                // Same row budget as AlleAnsicht: 48 drawn plus spacing, stopping before
                // inhaltUnten.
                if (y + 54f > inhaltUnten) break;
                // Flying lap times in ascending order, so ft[0] is this setup's best lap and ft is
                // ready for the median.
                List<long> ft = s.Laeufe.Where(l => l.Fliegend).Select(l => l.RundeMs).OrderBy(v => v).ToList();
                // Laps that have a time but are not flying. They appear as the "+n" after the
                // flying count, e.g. 3 flying and 1 other give "3 +1".
                int stehend = s.Laeufe.Count(l => l.RundeMs > 0 && !l.Fliegend);
                List<Vergleich.Lauf> acc = s.Laeufe.Where(l => l.RundeMs == 0).ToList();
                float ab0 = s.Laeufe.Select(l => l.B0_100).Where(v => v > 0).DefaultIfEmpty(0f).Min();
                float ab1 = s.Laeufe.Select(l => l.B100_200).Where(v => v > 0).DefaultIfEmpty(0f).Min();
                // The setup whose key equals Vergleich.AktuellerSchluessel gets a stronger blue
                // tint.
                bool zeile = s.Schluessel == Vergleich.AktuellerSchluessel;
                GUI.DrawTexture(new Rect(x + 10f, y, Math.Max(850f, b - 10f), 48f), Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0f, zeile ? new Color(0.25f, 0.45f, 0.85f, 0.18f) : new Color(1f, 1f, 1f, 0.04f), 0f, 4f);
                string[] g = s.Gaenge.Split('/');
                string gaenge = g.Length > 1 ? $"{g.Length}: {g[0]} … {g[g.Length - 1]}" : s.Gaenge;
                Wert(0, s.Achse.ToString("0.00"), false);
                Wert(1, gaenge, false);
                Wert(2, s.Ps.ToString("0"), false);
                Wert(3, ft.Count + (stehend > 0 ? $" +{stehend}" : ""), false);
                Wert(4, ft.Count > 0 ? Rennstrecke.Zeit(ft[0]) : "-", ft.Count > 0 && ft[0] == bestMs);
                Wert(5, ft.Count > 0 ? Rennstrecke.Zeit(Vergleich.Median(ft)) : "-", false);
                // Exact float comparison works here because bestB0 and bestB1 are taken from the
                // same run values the row reads.
                Wert(6, Vergleich.Sek(ab0), ab0 > 0 && ab0 == bestB0);
                Wert(7, Vergleich.Sek(ab1), ab1 > 0 && ab1 == bestB1);
                float amax = acc.Select(l => l.MaxKmh).DefaultIfEmpty(0f).Max();
                Wert(8, amax > 0 ? $"{amax:0} km/h" : "-", amax > 0 && amax == bestVMax);
                // The fastest standalone run, with ties going to the later one. Its Grenze text
                // picks the note added to the second line.
                Vergleich.Lauf letzterAnlauf = acc.OrderByDescending(l => l.MaxKmh).ThenByDescending(l => l.Zeitpunkt).FirstOrDefault();
                // A null run or a null or unknown Grenze falls to the discard arm, which adds
                // nothing.
                string grenze = letzterAnlauf?.Grenze switch
                {
                    "Begrenzer" => $"  -  V-Max am Begrenzer ({letzterAnlauf.MaxRpm:0} U/min)",
                    "steigend" => "  -  V-Max noch steigend",
                    "ausgedreht" => $"  -  V-Max ausgedreht ({letzterAnlauf.MaxRpm:0} U/min)",
                    _ => ""
                };
                GUI.Label(new Rect(sp[0] + 6f, y + 24f, b - 16f, 22f), $"Reifen: {s.Reifen}  -  {s.Schaltung}  -  zuletzt {s.Laeufe.LastOrDefault()?.Datum}" + grenze, mittelGrau);
                y += 52f;
            }
            if (y + 26f <= inhaltUnten) GUI.Label(new Rect(x + 10f, y + 2f, b, 24f), "Gelb = bester Wert. Beschleunigung zählt nur bei Vollgas ohne Bremse " +
                "- am saubersten auf der V-Max Teststrecke.", mittelGrau);
            // y advances even when a hint line was skipped for lack of space. A skipped line then
            // only pushes the next checks further down.
            y += 24f;
            if (y + 26f <= inhaltUnten) GUI.Label(new Rect(x + 10f, y + 2f, b, 24f), "Runden \"3 +1\": 3 fliegende, dazu 1 mit stehendem Start oder Stillstand (Dreher) " +
                "- beste und Median zählen nur fliegende.", mittelGrau);
            y += 24f;
            if (y + 26f <= inhaltUnten) GUI.Label(new Rect(x + 10f, y + 2f, b, 24f), "V-Max am Begrenzer: ein längerer letzter Gang bringt mehr.  Ausgedreht: der Luftwiderstand bremst.  " +
                "Noch steigend: die Strecke war zu Ende.", mittelGrau);
        }

        /// <summary>
        /// Filter nach Auto, Vorschläge nur die, zu denen schon Einträge
        /// vorliegen. Rückgabe ist das Modell, null zeigt alle.
        /// </summary>
        private static string AutoFilter(float x, ref float y, IEnumerable<(string Modell, string Autoname)> eintraege)
        {
            // One entry per model, keeping the first name seen, sorted by display name with the
            // model as fallback.
            List<(string Modell, string Autoname)> alle = eintraege.GroupBy(e => e.Modell).Select(g => g.First()).OrderBy(e => e.Autoname ?? e.Modell).ToList();
            // Index -1 means "all". A stored filter whose model is no longer in the list is
            // cleared.
            int index = alle.FindIndex(a => a.Modell == autoFilter);
            if (index < 0) autoFilter = null;
            GUI.Label(new Rect(x + 10f, y + 6f, 120f, 24f), "Auto:", mittel);
            int auswahl = index;
            // Positions cycle through count+1 slots. Slot 0 is "all" and slot k is car k-1, so
            // index+1 maps the current choice onto a slot.
            int alternativen = alle.Count + 1;
            if (alle.Count > 1 && Knopf(new Rect(x + 130f, y, 40f, 32f), "<", Grau))
                auswahl = ((index + 1) + alternativen - 1) % alternativen - 1;
            GUI.Label(new Rect(x + 180f, y + 6f, 360f, 24f), index >= 0 ? (alle[index].Autoname ?? alle[index].Modell) : $"alle ({alle.Count} Autos)", mittelKnapp);
            if (alle.Count > 1 && Knopf(new Rect(x + 540f, y, 40f, 32f), ">", Grau))
                auswahl = ((index + 1) + 1) % alternativen - 1;
            if (index >= 0 && Knopf(new Rect(x + 594f, y, 110f, 32f), "alle", Grau)) auswahl = -1;
            // A change of filter also resets the page to 0, so the list does not open on a page
            // that no longer exists.
            if (auswahl != index)
            {
                autoFilter = auswahl < 0 ? null : alle[auswahl].Modell;
                seite = 0;
            }
            y += 38f;
            return autoFilter;
        }

        /// <summary>
        /// Shows the hints, the trophy holder for "SpeedTrack", then a filtered and paged list of
        /// reported top speeds.
        /// </summary>
        private static void VMaxListe(float x, float y)
        {
            GUI.Label(new Rect(x + 10f, y, FensterBreite - 20f, 24f), "Voll beschleunigen - gewertet wird die Höchstgeschwindigkeit oben in der Mitte.", mittel);
            y += 26f;
            GUI.Label(new Rect(x + 10f, y, FensterBreite - 20f, 24f), "Gemeldet wird dein Höchstwert, wenn du die Strecke verlässt.", mittel);
            y += 32f;
            TrophaeeInfo pokal = Pokal.Von("SpeedTrack");
            if (pokal != null)
            {
                Color alt = GUI.contentColor;
                GUI.contentColor = Gelb;
                GUI.Label(new Rect(x + 10f, y + 4f, 70f, 26f), "Pokal:", mittel);
                GUI.contentColor = alt;
                GUI.Label(new Rect(x + 80f, y + 4f, FensterBreite - 320f, 26f), $"{pokal.Spieler}, {pokal.Autoname}, {pokal.Kmh} km/h", mittelKnapp);
                // The place button appears only when Pokal reports that the local player holds the
                // trophy and the game is in the workshop. Its result text goes to Tausch.Meldung.
                if (Pokal.IchHalteIhn("SpeedTrack") && Spiel.InWerkstatt &&
                    Knopf(new Rect(x + FensterBreite - 230f, y, 220f, 30f), "Pokal hier aufstellen", Gelb))
                    Tausch.Meldung = Pokal.Aufstellen();
                y += 34f;
            }
            List<VMaxEintrag> liste = Tausch.VMaxListe;
            if (liste.Count == 0)
            {
                GUI.Label(new Rect(x + 10f, y, FensterBreite - 20f, 28f), "Noch kein Anlauf gemeldet.", mittel);
                return;
            }
            string auto = AutoFilter(x, ref y, liste.Select(e => (e.Modell, e.Autoname)));
            // The filtered list cannot be empty: the filter model comes from this same list. That
            // keeps liste[0] below valid.
            if (auto != null) liste = liste.Where(e => e.Modell == auto).ToList();
            // Rows of 34 that fit below the 40-high pager, never fewer than 3. For example,
            // inhaltUnten 700 and y 200 give (700-240)/34 = 13.
            int zeilenJeSeite = Mathf.Max(3, (int)((inhaltUnten - (y + 40f)) / 34f));
            Blaettern(x + 280f, y, liste.Count, zeilenJeSeite);
            y += 40f;
            // Ceiling division for the page count, at least 1. seite is then clamped in case the
            // list shrank since the last page change.
            int seiten = Mathf.Max(1, (liste.Count + zeilenJeSeite - 1) / zeilenJeSeite);
            if (seite >= seiten) seite = seiten - 1;
            // The first entry's speed is the reference for the gaps. Filtering keeps the list's
            // order, so the gaps follow whatever ranking Tausch.VMaxListe arrives in.
            int bestes = liste[0].Kmh;
            float breite = Mathf.Min(FensterBreite - 20f, 900f);
            // Rank numbers use i, so they continue across pages (page 2 with 13 rows starts at
            // 14.).
            for (int i = seite * zeilenJeSeite; i < liste.Count && i < (seite + 1) * zeilenJeSeite; i++)
            {
                VMaxEintrag e = liste[i];
                Color farbe = new Color(1f, 1f, 1f, 0.04f);
                GUI.DrawTexture(new Rect(x + 10f, y, breite, 31f), Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0f, farbe, 0f, 4f);
                MarkeIn(new Rect(x + 12f, y + 1f, 56f, 29f), "car", e.Modell);
                GUI.Label(new Rect(x + 76f, y + 5f, 30f, 24f), $"{i + 1}.", mittel);
                GUI.Label(new Rect(x + 106f, y + 5f, 150f, 24f), e.Spieler, mittelKnapp);
                GUI.Label(new Rect(x + 256f, y + 5f, 260f, 24f), e.Autoname, mittelKnapp);
                GUI.Label(new Rect(x + 520f, y + 5f, 100f, 24f), $"{e.Kmh} km/h", mittel);
                // The trophy run shows "Pokal" instead of a gap. The first row shows neither.
                if (pokal != null && e.Id == pokal.RundeId)
                {
                    Color alt = GUI.contentColor;
                    GUI.contentColor = Gelb;
                    GUI.Label(new Rect(x + 630f, y + 5f, 110f, 24f), "Pokal", mittel);
                    GUI.contentColor = alt;
                }
                else if (i > 0) GUI.Label(new Rect(x + 630f, y + 5f, 110f, 24f), $"-{bestes - e.Kmh} km/h", mittel);
                y += 34f;
            }
        }

        /// <summary>
        /// Maps a track id to a display name. It checks two fixed ids, then the names known in
        /// Tausch.Strecken, and finally Rennstrecke.GemerkterName.
        /// </summary>
        private static string StreckeAnzeige(string strecke)
        {
            if (strecke == "Race_track_1") return "Rennstrecke";
            if (strecke == "SpeedTrack") return "V-Max Teststrecke";
            string name = Tausch.Strecken.FirstOrDefault(t => t.Strecke == strecke)?.Name;
            if (!string.IsNullOrEmpty(name)) return name;
            return Rennstrecke.GemerkterName(strecke);
        }

        /// <summary>
        /// A part not on a stand is labelled by its Uid. Otherwise the stand's name comes from
        /// Spiel.PlatzName.
        /// </summary>
        private static string Kurzort(TeilInfo t)
        {
            if (!t.AufStellplatz) return $"Parkhaus {t.Uid}";
            return Spiel.PlatzName(t.Stellplatz);
        }

        private static void InArbeit(float x, float y)
        {
            // Status codes are shown through the auftragStatus table when it has them; otherwise
            // the raw code is shown.
            AuftragsListe(x, y, Tausch.Auftraege.Angenommen, ref inArbeitAuswahl,
                a => auftragStatus.TryGetValue(a.Status, out var s) ? s : a.Status,
                InArbeitRahmen,
                "Du arbeitest an keinem Auftrag. Einen annehmen kannst du auf dem \"Brett\".",
                "Links einen Auftrag anklicken.");
        }
    }
}
