/*
 * Draws the parking-garage tab of the IMGUI overlay each frame. It shows a filtered, sorted and
 * paged list of the player's own stored cars, a detail panel for the chosen car, and a picker that
 * reserves stock items for that car. ParkhausReiter re-reads the garage and workshop data at most
 * every 30 seconds and keeps the selection in parkhausAuswahl. It hands the detail drawing to
 * ParkhausRahmen, which switches to ZubehoerWahl while zubehoerFuer holds that car's Kennzeichen.
 * Static fields keep the search text, sort key, page numbers and cached detail rows between
 * frames, so each call redraws from state that earlier frames set. The race-clock helpers at the
 * end turn a build race's start time into elapsed and remaining-time text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using MelonLoader;
using UnhollowerBaseLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace CMS21_Multiplayer
{
    internal static partial class Oberflaeche
    {
        /// <summary>
        /// Runs every frame and redraws the tab from top to bottom, adding to y after each band of
        /// controls. An early return leaves the rest of the tab undrawn for that frame.
        /// </summary>
        private static void ParkhausReiter(float x, float y)
        {
            if (!Spiel.InWerkstatt)
            {
                GUI.Label(new Rect(x + 10f, y, 540f, 28f), "Das geht nur in der Werkstatt.", mittel);
                return;
            }
            // Reloads only after 30 s of unscaled time have passed since the last load, so the
            // data is read once per interval rather than every frame.
            if (Time.unscaledTime - parkhausStand > 30f)
            {
                parkhausStand = Time.unscaledTime;
                // Setting this to -1 makes ParkhausRahmen recompute the detail rows of the
                // selected car against the fresh data.
                parkhausZeilenVon = -1;
                // If the read fails, the warning is logged and the previous garage list stays in
                // use.
                try { parkhaus = Spiel.ParkhausUebersicht(); }
                catch (Exception ex) { MelonLogger.Warning("Parkhaus lesen: " + ex.Message); }
                // If the plate read fails, the workshop list is emptied, so no reservation rows
                // are drawn.
                try { werkstattAutos = Schilder.Autos(); }
                catch (Exception) { werkstattAutos = new List<SchildAuto>(); }
            }
            ParkhausReserve.Abgleichen(10f);

            float suchBreite = Mathf.Min(200f, SuchBreite);
            bool tippt;
            string neu = SuchFeld(new Rect(x + 10f, y + 2f, suchBreite, 32f), ParkhausSuchfeld, parkhausSuche, out tippt);
            // Any change of the search text or sort key resets the page to 0, so the page index
            // cannot point past a shorter result list.
            if (neu != parkhausSuche) { parkhausSuche = neu; seite = 0; }
            // The placeholder appears only while the field is empty and not being typed into.
            if (!tippt && parkhausSuche.Length == 0)
                GUI.Label(new Rect(x + 18f, y + 6f, suchBreite - 10f, 24f), "Suchen ...", mittel);
            float kx = x + 16f + suchBreite;
            if (parkhausSuche.Length > 0)
            {
                if (Knopf(new Rect(kx, y + 2f, 34f, 32f), "X", Grau)) { parkhausSuche = ""; seite = 0; }
                kx += 38f;
            }
            foreach (string sort in new[] { "Gasse", "Name", "Zustand", "Markierung" })
            {
                if (Knopf(new Rect(kx, y + 2f, 86f, 32f), sort, parkhausSort == sort ? Blau : Grau))
                {
                    parkhausSort = sort;
                    seite = 0;
                }
                kx += 90f;
            }
            if (Knopf(new Rect(kx, y + 2f, 70f, 32f), "Neu", Grau))
            {
                // A timestamp of -100 makes the 30-second test true on the next frame, so the
                // reload happens then rather than here.
                parkhausStand = -100f;
                parkhausZeilenVon = -1;
                ParkhausProbe.Werkstatt("Neu");
                ParkhausProbe.AutoWerte();
                ParkhausProbe.Buchten("Neu");
            }
            y += 40f;

            CarPlace? wunsch = ParkhausBucht.Wunsch;
            GUI.Label(new Rect(x + 16f, y + 6f, 190f, 24f), "Nächstes Auto nach:", mittel);
            // Each click moves the wish to the bay returned by ParkhausBucht.Weiter. While no bay
            // is set, the button reads "automatisch".
            if (Knopf(new Rect(x + 206f, y + 2f, 170f, 32f),
                    wunsch.HasValue ? ParkhausBucht.Name(wunsch.Value) : "automatisch", wunsch.HasValue ? Blau : Grau))
                ParkhausBucht.Wunsch = ParkhausBucht.Weiter(wunsch);
            if (wunsch.HasValue)
            {
                if (Knopf(new Rect(x + 380f, y + 2f, 34f, 32f), "X", Grau)) ParkhausBucht.Wunsch = null;
                GUI.Label(new Rect(x + 420f, y + 6f, 130f, 24f),
                    "einmal, Holen mit M am Eingang", mittelGrau);
            }
            y += 40f;

            foreach (var werkAuto in werkstattAutos)
            {
                // Counts this workshop car's reservations whose Ort is not "Inventar". A car with
                // none gets no row.
                int imLager = ParkhausReserve.Fuer(werkAuto.Werk).Count(r => r.Ort != "Inventar");
                if (imLager == 0) continue;
                GUI.Label(new Rect(x + 16f, y + 6f, 330f, 24f), werkAuto.Name + ": " + imLager + " im Lager reserviert", mittel);
                if (Knopf(new Rect(x + 560f - 210f, y + 2f, 190f, 32f), "Ins Inventar", Blau))
                {
                    int baugruppen;
                    string fehler;
                    // A non-null fehler replaces the success message. Baugruppen are counted
                    // separately, and the message tells the player to fetch them from the storage
                    // window.
                    int teileZahl = ParkhausReserve.InsInventar(werkAuto.Werk, out baugruppen, out fehler);
                    zubehoerMeldung = fehler ?? teileZahl + " Teile für " + werkAuto.Name + " im Inventar"
                        + (baugruppen > 0 ? ", " + baugruppen + " Baugruppen bitte im Lagerfenster holen." : ".");
                    Band("Parkhaus", zubehoerMeldung, 8f);
                }
                y += 40f;
            }

            IEnumerable<Spiel.ParkhausAuto> liste = parkhaus;
            string s = parkhausSuche.Trim();
            // Name and marker match culture-aware and plate matches ordinal, all ignoring case. A
            // null name or plate counts as an empty string.
            if (s.Length > 0)
                liste = liste.Where(a => (a.Name ?? "").IndexOf(s, StringComparison.CurrentCultureIgnoreCase) >= 0
                                         || (a.Schild ?? "").IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0
                                         || ParkhausMarken.Von(a.Kennzeichen).IndexOf(s, StringComparison.CurrentCultureIgnoreCase) >= 0);
            // For Markierung, the key is the marker's index in ParkhausMarken.Alle. Index 0 and
            // not-found (-1) both become 99 and sort last, so markers at index 2, 5 and none come
            // out in that order. Ties are broken by name. The default sort is by name, then by
            // bay.
            liste = parkhausSort == "Gasse" ? liste.OrderBy(a => a.Platz)
                : parkhausSort == "Zustand" ? liste.OrderByDescending(a => a.Mechanik).ThenBy(a => a.Name)
                : parkhausSort == "Markierung" ? liste.OrderBy(a =>
                    {
                        int m = Array.IndexOf(ParkhausMarken.Alle, ParkhausMarken.Von(a.Kennzeichen));
                        return m > 0 ? m : 99;
                    }).ThenBy(a => a.Name)
                : liste.OrderBy(a => a.Name).ThenBy(a => a.Platz);
            var sichtbar = liste.ToList();

            // The selection is looked up in the full garage list, not the filtered one, so a car
            // hidden by the search stays open. A car that has left the garage clears the
            // selection.
            var gewaehlt = parkhaus.FirstOrDefault(a => a.Platz == parkhausAuswahl);
            if (gewaehlt == null) parkhausAuswahl = -1;
            bool nebeneinander = spalten > 1;
            // With one column, the detail panel replaces the list and "< Zurück" brings the list
            // back. With more columns, the panel sits to the right of the list.
            if (!nebeneinander && gewaehlt != null)
            {
                if (Knopf(new Rect(x + 10f, y, 160f, 34f), "< Zurück", Grau)) parkhausAuswahl = -1;
                ParkhausRahmen(x + 10f, y + 40f, gewaehlt);
                return;
            }

            // Gives the number of 34 px rows that fit between the pager line and inhaltUnten, with
            // a minimum of 3. For example, 400 px of free height gives 11 rows.
            int zeilen = Mathf.Max(3, (int)((inhaltUnten - (y + 40f)) / 34f));
            Blaettern(x + 10f, y, sichtbar.Count, zeilen);
            GUI.Label(new Rect(x + 200f, y + 6f, 340f, 24f), sichtbar.Count == parkhaus.Count
                ? parkhaus.Count + " Autos im Parkhaus"
                : sichtbar.Count + " von " + parkhaus.Count + " Autos", mittel);
            y += 40f;
            float listeOben = y;
            foreach (var auto in sichtbar.Skip(seite * zeilen).Take(zeilen))
            {
                bool an = auto.Platz == parkhausAuswahl;
                // The whole row is a blank button under the labels. Clicking the already selected
                // row does nothing, so only "< Zurück" or the car's disappearance clears the
                // selection.
                if (Knopf(new Rect(x + 10f, y, 540f, 31f), "", an ? Blau : Grau) && !an) parkhausAuswahl = auto.Platz;
                string marke = ParkhausMarken.Von(auto.Kennzeichen);
                GUI.Label(new Rect(x + 16f, y + 5f, 40f, 24f), GasseKurz(auto.Platz), mittelGrau);
                GUI.Label(new Rect(x + 58f, y + 5f, 188f, 24f), auto.Name, mittelKnapp);
                if (marke.Length > 0)
                    ParkMarke(new Rect(x + 250f, y + 3f, 92f, 25f), marke, ParkhausMarken.Farbe(marke));
                if (auto.NurKarosserie)
                {
                    MiniBalken(x + 348f, y + 6f, "K", auto.Karosserie);
                    ParkMarke(new Rect(x + 410f, y + 3f, 138f, 25f), "KAROSSERIE", KarosserieFarbe);
                }
                else
                {
                    MiniBalken(x + 348f, y + 6f, "M", auto.Mechanik);
                    MiniBalken(x + 410f, y + 6f, "K", auto.Karosserie);
                    GUI.Label(new Rect(x + 472f, y + 5f, 80f, 24f), Vollstaendig(auto), mittelKnapp);
                }
                y += 34f;
            }
            // Tells an empty garage apart from a search with no hits.
            if (sichtbar.Count == 0)
                GUI.Label(new Rect(x + 16f, y + 4f, 530f, 24f),
                    parkhaus.Count == 0 ? "Keine eigenen Autos im Parkhaus." : "Nichts gefunden.", mittel);

            if (nebeneinander)
            {
                float rx = x + 560f;
                if (gewaehlt != null)
                {
                    ParkhausRahmen(rx, listeOben, gewaehlt);
                    return;
                }
                // With no car selected, the right-hand panel shows only usage hints.
                RahmenHintergrund(rx, listeOben);
                GUI.Label(new Rect(rx + 12f, listeOben + 12f, 516f, 76f),
                    "Links ein Auto anklicken.\nM = Mechanik, K = Karosserie (Durchschnitt).\nHier erscheinen Zustand, fehlende Teile und die Markierung.", mittel);
            }
        }

        /// <summary>
        /// Draws a letter, then a faint 42 px track. A negative anteil leaves only the track.
        /// Otherwise the fill is clamped to 0..1 with a minimum width of 3 px, so 0.5 gives 21 px
        /// and 0.01 still shows 3 px.
        /// </summary>
        private static void MiniBalken(float x, float y, string buchstabe, float anteil)
        {
            GUI.Label(new Rect(x, y - 1f, 14f, 22f), buchstabe, mittelKnapp);
            float bx = x + 14f, bw = 42f;
            GUI.DrawTexture(new Rect(bx, y + 5f, bw, 12f), Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0f,
                new Color(1f, 1f, 1f, 0.12f), 0f, 3f);
            if (anteil >= 0f)
                GUI.DrawTexture(new Rect(bx, y + 5f, Mathf.Max(3f, bw * Mathf.Clamp01(anteil)), 12f),
                    Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0f, ZustandFarbe(anteil), 0f, 3f);
        }

        /// <summary>
        /// A filled rounded rectangle in the given colour with the text on top. It is used for
        /// markers and the body-only tag.
        /// </summary>
        private static void ParkMarke(Rect r, string text, Color farbe)
        {
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0f, farbe, 0f, 4f);
            GUI.Label(r, text, markeStil);
        }

        /// <summary>
        /// Stacks the detail sections downward, adding each section's height to oben.
        /// </summary>
        private static void ParkhausRahmen(float rx, float ry, Spiel.ParkhausAuto a)
        {
            RahmenHintergrund(rx, ry);
            float innen = rx + 12f, breite = 516f, oben = ry + 10f;

            // While the accessory picker is open for this car, it takes over the whole panel. A
            // picker left open for a different car is closed instead.
            if (zubehoerFuer != null && zubehoerFuer == a.Kennzeichen)
            {
                ZubehoerWahl(innen, oben, breite, a);
                return;
            }
            if (zubehoerFuer != null) zubehoerFuer = null;

            GUI.Label(new Rect(innen, oben, breite, 28f), a.Name, gross);
            oben += 32f;
            if (a.NurKarosserie)
            {
                ParkMarke(new Rect(innen, oben, breite, 30f), "NUR KAROSSERIE - kein fahrbereites Auto", KarosserieFarbe);
                oben += 38f;
            }
            GUI.Label(new Rect(innen, oben, breite, 24f), a.Schild.Length > 0
                ? GassePlatz(a.Platz) + "  -  Kennzeichen " + a.Schild : GassePlatz(a.Platz), mittel);
            oben += 32f;

            // The rows are cached per bay. Spiel.ParkhausZustand runs only when the selected bay
            // changes or the 30-second reload has reset parkhausZeilenVon to -1.
            if (parkhausZeilenVon != a.Platz)
            {
                parkhausZeilenVon = a.Platz;
                parkhausZeilen = Spiel.ParkhausZustand(new TeilInfo { Art = "car", Uid = a.Platz, Id = a.Id });
            }
            foreach (var z in parkhausZeilen)
            {
                GUI.Label(new Rect(innen, oben, 140f, 24f), z.Titel, mittel);
                // A row without text gets a wide bar that ends 64 px before the panel edge,
                // leaving room for the percentage. A row with text gets a 160 px bar, leaving room
                // for the text.
                float x = innen + 140f, w = z.Text == null ? breite - 140f - 64f : 160f;
                GUI.DrawTexture(new Rect(x, oben + 5f, w, 14f), Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0f,
                    new Color(1f, 1f, 1f, 0.12f), 0f, 4f);
                GUI.DrawTexture(new Rect(x, oben + 5f, Mathf.Max(4f, w * Mathf.Clamp01(z.Anteil)), 14f),
                    Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0f, ZustandFarbe(z.Anteil), 0f, 4f);
                // From 0.995 upward the percentage would round to 100, so only the text is shown.
                // For example, 0.73 with text gives "73 % " followed by the text.
                GUI.Label(new Rect(x + w + 8f, oben, breite - 140f - w - 8f, 24f),
                    z.Text == null ? (z.Anteil * 100f).ToString("0") + " %"
                    : z.Anteil >= 0.995f ? z.Text : (z.Anteil * 100f).ToString("0") + " % " + z.Text, mittelKnapp);
                oben += 26f;
            }

            oben += 6f;
            GUI.Label(new Rect(innen, oben, 140f, 24f), "Mechanik", mittel);
            // For example, 37 parts present and 3 missing gives "3 von 40 Teilen fehlen". A
            // body-only car shows its present count in the red style instead.
            string teile = a.NurKarosserie
                ? "nur Karosserie - " + a.TeileDa + " von " + (a.TeileDa + a.TeileAus) + " Teilen drin"
                : (a.TeileAus == 0 ? "komplett (" + a.TeileDa + " Teile)"
                     : (a.TeileAus) + " von " + (a.TeileDa + a.TeileAus) + " Teilen fehlen");
            GUI.Label(new Rect(innen + 140f, oben, breite - 140f, 24f), teile, a.NurKarosserie ? mittelRot : mittel);
            oben += 26f;
            GUI.Label(new Rect(innen, oben, 140f, 24f), "Karosserie", mittel);
            // The accessory hint is appended only when at most 3 body spots are empty and no
            // mechanical part is missing.
            GUI.Label(new Rect(innen + 140f, oben, breite - 140f, 24f),
                a.KaroAus == 0 ? a.KaroDa + " Teile, alle dran"
                : a.KaroDa + " dran, " + a.KaroAus + " " + (a.KaroAus == 1 ? "Stelle" : "Stellen") + " leer"
                  + (a.KaroAus <= 3 && a.TeileAus == 0 ? " (oft nur Zubehör wie Spoiler)" : ""), mittel);
            oben += 36f;

            GUI.Label(new Rect(innen, oben, breite, 24f), "Markierung", mittel);
            oben += 28f;
            string k = ParkhausMarken.Von(a.Kennzeichen);
            float x2 = innen;
            // Draws one 80 px button per marker at 84 px steps, wrapping 38 px lower when the next
            // button would overflow breite. The active marker is coloured, and the empty marker
            // asks Farbe for "x". Clicking the active marker sets nothing.
            foreach (string m in ParkhausMarken.Alle)
            {
                string beschriftung = m.Length == 0 ? "keine" : m;
                if (x2 + 84f > innen + breite) { x2 = innen; oben += 38f; }
                if (Knopf(new Rect(x2, oben, 80f, 32f), beschriftung,
                    k == m ? ParkhausMarken.Farbe(m == "" ? "x" : m) : new Color(0.3f, 0.3f, 0.32f)) && k != m)
                    ParkhausMarken.Setzen(a.Kennzeichen, m);
                x2 += 84f;
            }
            oben += 44f;

            var res = ParkhausReserve.Fuer(a.Kennzeichen);
            GUI.Label(new Rect(innen, oben + 4f, breite - 150f, 24f),
                res.Count == 0 ? "Zubehör: nichts reserviert" : "Zubehör (" + res.Count + ")", mittel);
            if (Knopf(new Rect(innen + breite - 140f, oben, 140f, 32f), "Hinzufügen", Grau))
                ZubehoerOeffnen(a);
            oben += 38f;
            // Gives the number of 28 px reservation rows that fit above inhaltUnten minus 8 px.
            // This can be 0, in which case no row is drawn.
            int zeilen = Mathf.Max(0, (int)((inhaltUnten - 8f - oben) / 28f));
            for (int i = 0; i < res.Count && i < zeilen; i++)
            {
                var r = res[i];
                // When there are more reservations than rows, the last row becomes a summary. For
                // example, 10 reservations and 4 rows show 3 entries, then "... und 7 weitere".
                if (i == zeilen - 1 && res.Count > zeilen)
                {
                    GUI.Label(new Rect(innen, oben, breite, 24f), "... und " + (res.Count - i) + " weitere", mittelGrau);
                    break;
                }
                // Drawing stops after a release, and the remaining rows are drawn again on the
                // next frame.
                if (Knopf(new Rect(innen, oben, 30f, 26f), "X", Grau)) { ParkhausReserve.Freigeben(r.Uid); break; }
                // Groups show no percentage, and an empty Ort is shown as "?".
                string wert = r.Gruppe ? "" : (r.Zustand * 100f).ToString("0") + " %  ";
                GUI.Label(new Rect(innen + 36f, oben + 1f, breite - 36f, 24f),
                    r.Name + "  -  " + wert + (r.Ort.Length > 0 ? r.Ort : "?"), mittelKnapp);
                oben += 28f;
            }
        }

        /// <summary>
        /// Binds the picker to this car, clears its search and page, and reads the stock once. That
        /// list is reused until the picker is opened again.
        /// </summary>
        private static void ZubehoerOeffnen(Spiel.ParkhausAuto a)
        {
            zubehoerFuer = a.Kennzeichen;
            zubehoerAutoName = a.Name;
            zubehoerSuche = "";
            zubehoerSeite = 0;
            ZubehoerLesen();
        }

        private static void ZubehoerLesen()
        {
            // Bundles identical stock items by group flag, Id, and either part count (for groups)
            // or condition rounded to a whole percent. For example, 0.831 and 0.834 both give 83
            // and share a bundle. Items for which AngKiste.FremdImLager is true are left out. Each
            // bundle is sorted by Einheit, so element 0 is the one reserved next. Bundles are
            // ordered by name, then by best condition first.
            zubehoerBuendel = ParkhausReserve.Bestand(false, true)
                .Where(s => !AngKiste.FremdImLager(s.Uid))
                .GroupBy(s => s.Gruppe + "|" + s.Id + "|" + (s.Gruppe ? s.Teile : Mathf.RoundToInt(s.Zustand * 100)))
                .Select(g => g.OrderBy(s => s.Einheit).ToList())
                .OrderBy(b => b[0].Name, StringComparer.CurrentCultureIgnoreCase)
                .ThenByDescending(b => b[0].Zustand).ToList();
        }

        private static void ZubehoerWahl(float innen, float oben, float breite, Spiel.ParkhausAuto a)
        {
            GUI.Label(new Rect(innen, oben, breite - 110f, 28f), "Zubehör für " + a.Name, gross);
            // Closes the picker, and the detail view returns on the next frame.
            if (Knopf(new Rect(innen + breite - 100f, oben, 100f, 32f), "Fertig", Blau)) { zubehoerFuer = null; return; }
            oben += 38f;
            bool tippt;
            string neu = SuchFeld(new Rect(innen, oben, breite, 32f), ZubehoerSuchfeld, zubehoerSuche, out tippt);
            if (neu != zubehoerSuche) { zubehoerSuche = neu; zubehoerSeite = 0; }
            if (!tippt && zubehoerSuche.Length == 0)
                GUI.Label(new Rect(innen + 8f, oben + 4f, breite - 16f, 24f), "Im Lager suchen ...", mittel);
            oben += 40f;
            string s = zubehoerSuche.Trim();
            var sichtbar = s.Length == 0 ? zubehoerBuendel
                : zubehoerBuendel.Where(b => b[0].Name.IndexOf(s, StringComparison.CurrentCultureIgnoreCase) >= 0
                                             || b[0].Id.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            int n = sichtbar.Count;
            // Rows are 30 px high, and the page count is a ceiling division with a minimum of 1.
            // For example, 25 bundles with 10 rows give 3 pages, and 0 bundles give 1. The clamp
            // keeps the page valid after a search shrinks the list.
            int zeilen = Mathf.Max(3, (int)((inhaltUnten - 8f - (oben + 40f)) / 30f));
            int seitenzahl = Mathf.Max(1, (n + zeilen - 1) / zeilen);
            zubehoerSeite = Mathf.Clamp(zubehoerSeite, 0, seitenzahl - 1);
            if (Knopf(new Rect(innen, oben, 40f, 30f), "<", Grau) && zubehoerSeite > 0) zubehoerSeite--;
            if (Knopf(new Rect(innen + 44f, oben, 40f, 30f), ">", Grau) && zubehoerSeite < seitenzahl - 1) zubehoerSeite++;
            GUI.Label(new Rect(innen + 92f, oben + 3f, breite - 92f, 24f),
                "Seite " + (zubehoerSeite + 1) + "/" + seitenzahl + "  -  " + n + " Sorten  -  "
                + ParkhausReserve.Anzahl(a.Kennzeichen) + " reserviert", mittelGrau);
            oben += 38f;
            foreach (var buendel in sichtbar.Skip(zubehoerSeite * zeilen).Take(zeilen))
            {
                var st = buendel[0];
                string wert = st.Gruppe ? "" : (st.Zustand * 100f).ToString("0") + " %";
                // Reserves the bundle's first item and removes it from the cached bundle, so the
                // count drops without re-reading the stock. An emptied bundle is removed as well.
                // The break is needed because, with no search, the list being enumerated is
                // zubehoerBuendel itself, which has just changed.
                if (Knopf(new Rect(innen, oben, breite, 28f), "", Grau))
                {
                    ParkhausReserve.Reservieren(st, a.Kennzeichen, a.Name);
                    buendel.RemoveAt(0);
                    if (buendel.Count == 0) zubehoerBuendel.Remove(buendel);
                    Band("Parkhaus", st.Name + " für " + a.Name + " reserviert.", 8f);
                    break;
                }
                GUI.Label(new Rect(innen + 6f, oben + 2f, breite - 170f, 24f), st.Name, mittelKnapp);
                GUI.Label(new Rect(innen + breite - 160f, oben + 2f, 60f, 24f), wert, mittelKnapp);
                // A count prefix such as "3x" appears only when the bundle holds more than one
                // item.
                GUI.Label(new Rect(innen + breite - 96f, oben + 2f, 90f, 24f), buendel.Count > 1
                    ? buendel.Count + "x  " + st.Ort : st.Ort, mittelGrau);
                oben += 30f;
            }
            // Tells an empty stock apart from a search with no hits.
            if (n == 0)
                GUI.Label(new Rect(innen, oben, breite, 24f), zubehoerBuendel.Count == 0
                    ? "Das Lager ist leer." : "Nichts gefunden.", mittel);
        }

        /// <summary>
        /// Picks the locked race with a usable start time (ZeitUtc not MinValue) and the lowest Id.
        /// Returns null when there is no race state or no race qualifies.
        /// </summary>
        private static BauRennenInfo UhrRennen()
        {
            var rennen = Tausch.BauRennenStand?.Rennen;
            return rennen?.Where(r => r.Sperre && Tausch.ZeitUtc(r.GestartetAm) != DateTime.MinValue)
                .OrderBy(r => r.Id).FirstOrDefault();
        }
        /// <summary>
        /// &amp;&amp; binds before ||, so a halted clock stays visible even with Konfig.AufgabenAus
        /// set, while a running clock shows only when tasks are enabled.
        /// </summary>
        private static bool RennuhrSichtbar => UhrRennen() != null && !Konfig.AufgabenAus || uhrHalt != null;

        /// <summary>
        /// Freezes the clock text as the time from start to now plus "abgeliefert". An unknown
        /// order id or a missing start time leaves uhrHalt unchanged.
        /// </summary>
        public static void RennuhrAnhalten(string bauauftragId)
        {
            var r = Tausch.BauRennenStand?.Rennen?.FirstOrDefault(x => x.BauauftragId == bauauftragId);
            if (r == null) return;
            var start = Tausch.ZeitUtc(r.GestartetAm);
            if (start == DateTime.MinValue) return;
            uhrHalt = new UhrHalt { Text = Dauer(DateTime.UtcNow - start) + "  ·  abgeliefert" };
        }

        private static string Dauer(TimeSpan d)
        {
            if (d < TimeSpan.Zero) d = TimeSpan.Zero;
            // stunden holds whole hours. For example, 5 h 7 m 9 s gives "5:07:09", and 27 h
            // 5 m 3 s gives "1 T 03:05:03". A negative span shows as 0:00:00.
            int stunden = (int)d.TotalHours;
            return stunden < 24 ? $"{stunden}:{d.Minutes:00}:{d.Seconds:00}"
                : $"{stunden / 24} T {stunden % 24:00}:{d.Minutes:00}:{d.Seconds:00}";
        }

        private static string Rest(TimeSpan d)
        {
            // As in Dauer, stunden holds hours. For example, 50 minutes gives "noch 50 min", 3 h 4 m
            // gives "noch 3 h 04 min", and 26 h gives "noch 1 T 02 h".
            if (d <= TimeSpan.Zero) return "Frist vorbei";
            int stunden = (int)d.TotalHours;
            if (stunden < 24)
                return stunden < 1 ? "noch " + d.Minutes + " min"
                    : "noch " + stunden + " h " + d.Minutes.ToString("00") + " min";
            // From a full day on, minutes are dropped. For example, 49 h 30 m gives "noch 2 T 01
            // h".
            return "noch " + (stunden / 24) + " T " + (stunden % 24).ToString("00") + " h";
        }
    }
}
