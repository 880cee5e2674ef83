/*
 * Draws the crate view for one employee in the immediate-mode GUI and handles the task-list
 * hotkey, the periodic build-order check and a few text helpers. In the crate view, one mode lists
 * what AngKiste holds, with buttons to take items out or put them away into a storage unit. The
 * other mode lists the player's own inventory and storage pieces so they can be put into the
 * crate. Paging, search text and a cache timestamp live in shared static fields (angKisteSeite,
 * angKisteSuche, angKisteMeineStand) that carry over between frames. A mode switch or an item move
 * adjusts these fields so the next frame redraws correctly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using Newtonsoft.Json;
using UnityEngine;

namespace CMS21_Multiplayer
{
    internal static partial class Oberflaeche
    {
        /// <summary>
        /// True only when the task list is not switched off and UhrRennen returns a race;
        /// AufgabenRand reserves screen space from this.
        /// </summary>
        private static bool AufgabenSichtbar
        {
            get { return !Konfig.AufgabenAus && UhrRennen() != null; }
        }

        /// <summary>
        /// Called every frame. The early returns after Zurück, Heraus or Hinein stop drawing a list
        /// that has just changed, and the next frame draws it fresh.
        /// </summary>
        private static void AngKisteAnsichtZeigen(float x, float y, AngestellterInfo a)
        {
            float breite = FensterBreite - 20f;
            // Runs before Liste is read, so the rows below come from the synced state.
            AngKiste.Abgleichen(5f);
            GUI.Label(new Rect(x + 10f, y, breite - 110f, 28f), "Kiste von " + a.Name, gross);
            if (Knopf(new Rect(x + breite - 90f, y, 100f, 30f), "Zurück", Grau))
            {
                angKisteAnsicht = false;
                // Ends a search only when its focus is in this view's field, so focus does not
                // stay on a field that is no longer drawn.
                if (aktivesSuchfeld == AngKisteSuchfeld)
                    SucheBeenden();
                return;
            }
            y += 38f;
            var liste = AngKiste.Liste;
            // Counts only loose parts still in the inventory; groups are left out, and the count
            // labels the Einräumen button.
            int steht = liste.Count(r => r.Ort == "Inventar" && !r.Gruppe);
            GUI.Label(new Rect(x + 10f, y + 8f, 190f, 24f), "Seine Teile liegen in:", mittel);
            // With only one free storage unit there is nothing to cycle through, so the unit name
            // is shown as plain text.
            if (Spiel.LagerEinheitenFrei > 1)
            {
                if (Knopf(new Rect(x + 200f, y, 260f, 34f), AngKiste.EinheitName + "  ›", Blau))
                    AngKiste.EinheitWeiter();
            }
            else
                GUI.Label(new Rect(x + 200f, y + 8f, 260f, 24f), AngKiste.EinheitName + " (nur markiert)", mittel);
            // Einräumen is offered only when loose parts are waiting and the employee is not
            // working.
            if (steht > 0 && !AngestellterArbeitet)
            {
                if (Knopf(new Rect(x + 470f, y, 240f, 34f), "Einräumen (" + steht + ")", Gruen))
                {
                    int geraeumt = AngKiste.Einraeumen(out string fehler);
                    Tausch.Meldung = fehler ?? geraeumt + " Teile nach " + AngKiste.EinheitName + " geräumt.";
                }
            }
            y += 42f;
            // A negative result means no click. On an actual mode change, the page goes back to 0
            // and a stamp of -100 makes the 30-second check at the cache rebuild pass on this
            // frame.
            int um = Umschalter(x + 10f, y, 200f, angKisteHinein ? 1 : 0, Blau, "Seine Teile (" + liste.Count + ")", "Hineinlegen");
            if (um >= 0 && (um == 1) != angKisteHinein)
            {
                angKisteHinein = um == 1;
                angKisteSeite = 0;
                angKisteMeineStand = -100f;
            }
            string ts = SuchFeld(new Rect(x + 430f, y + 4f, 240f, 30f), AngKisteSuchfeld, angKisteSuche, out bool im);
            // New search text restarts at the first page so the first matches are visible.
            if (ts != angKisteSuche)
            {
                angKisteSuche = ts;
                angKisteSeite = 0;
            }
            if (!im && angKisteSuche.Length == 0)
                GUI.Label(new Rect(x + 438f, y + 8f, 230f, 24f), "Suchen ...", mittelGrau);
            y += 44f;
            var pin = angKisteSuche.Trim();
            // Rows per page fit the space down to inhaltUnten, less 50 px, at 32 px per row, with
            // at least 3. Example: 370 px free gives (370-50)/32 = 10 rows.
            int zeilen = Mathf.Max(3, (int)((inhaltUnten - y - 50f) / 32f));
            if (!angKisteHinein)
            {
                // The search is split at commas, and a row matches if any non-empty term matches
                // its name plus place. "Öl, Filter" therefore shows rows matching either term.
                // Rows are sorted by name without regard to case, then best condition first.
                var sicht = liste
                    .Where(r => pin.Length == 0 || pin.Split(',').Any(b => b.Trim().Length > 0 && Muster.Trifft(r.Name + " " + r.Ort, b.Trim())))
                    .OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ThenByDescending(r => r.Zustand)
                    .ToList();
                if (sicht.Count == 0)
                    GUI.Label(new Rect(x + 10f, y, breite, 48f),
                        liste.Count == 0 ? "Die Kiste ist leer. Was " + a.Name + " ausbaut oder aus dem Lager nimmt, kommt hinein – oder du legst ihm etwas hinein (Hineinlegen, F7 Einkauf „Für " + a.Name + "“)." : "Nichts gefunden.",
                        mittelUmbruchGrau);
                y = AngKisteSeiteZeigen(x, y, breite, sicht.Count, zeilen);
                foreach (var r in sicht.Skip(angKisteSeite * zeilen).Take(zeilen))
                {
                    // Groups show their part count and single parts their condition, so 0.856
                    // displays as "86 %".
                    string z = r.Gruppe ? r.Teile + " Teile" : (r.Zustand * 100f).ToString("0") + " %";
                    GUI.Label(new Rect(x + 10f, y + 5f, breite - 420f, 24f), Gekuerzt(r.Name, breite - 420f), mittelKnapp);
                    GUI.Label(new Rect(x + breite - 400f, y + 5f, 90f, 24f), z, mittelKnapp);
                    GUI.Label(new Rect(x + breite - 300f, y + 5f, 150f, 24f), r.Ort, mittelGrau);
                    if (Knopf(new Rect(x + breite - 140f, y, 150f, 30f), "Heraus", Grau))
                    {
                        // After a successful take-out, a group stored outside the inventory only
                        // changes owner, and the message says so. Otherwise fehler wins over the
                        // default text, and on failure fehler alone is shown.
                        Tausch.Meldung = AngKiste.Heraus(r, out string fehler)
                            ? (r.Gruppe && r.Ort != "Inventar" ? r.Name + " gehört wieder dir – die Baugruppe bleibt in " + r.Ort + "." : fehler ?? r.Name + " liegt in deinem Inventar und gehört wieder dir.")
                            : fehler;
                        angKisteMeineStand = -10f;
                        // Stops the loop because the list just changed under it.
                        break;
                    }
                    y += 32f;
                }
                return;
            }
            // The put-in lists are rebuilt at most every 30 s of unscaled time. Writing a negative
            // stamp moves the next rebuild forward.
            if (Time.unscaledTime - angKisteMeineStand > 30f)
            {
                angKisteMeineStand = Time.unscaledTime;
                // Keeps own bundled parts that are neither car parts nor already in storage.
                angKisteMeine = Buendeln(Spiel.Teile()).Where(t => !t.IstAuto && !t.ImLager).ToList();
                // Storage pieces for which FremdImLager is true are left out. The rest are grouped
                // by group flag, Id, part count or rounded condition percent, and unit. Two pieces
                // of one Id at 0.874 and 0.866 both round to 87 and share a row.
                angKisteLager = ParkhausReserve.Bestand(false, true)
                    .Where(s => !AngKiste.FremdImLager(s.Uid))
                    .GroupBy(s => s.Gruppe + "|" + s.Id + "|" + (s.Gruppe ? s.Teile : Mathf.RoundToInt(s.Zustand * 100)) + "|" + s.Einheit)
                    .Select(g => g.ToList()).OrderBy(b => b[0].Name, StringComparer.CurrentCultureIgnoreCase)
                    .ThenByDescending(b => b[0].Zustand)
                    .ToList();
            }
            // Inventory rows carry Uids with Teile null, and storage rows carry Teile with Uids
            // null. The code below uses whichever is set.
            var sicht2 = new List<(string Name, string Z, string Ort, List<long> Uids, List<ParkhausReserve.Lagerstueck> Teile)>();
            foreach (var t in angKisteMeine ?? new List<TeilInfo>())
                if (pin.Length == 0 || pin.Split(',').Any(b => b.Trim().Length > 0 && Muster.Trifft(t.Name, b.Trim())))
                    sicht2.Add((t.Name, t.IstGruppe ? t.Anzahl + " Teile" : (t.Zustand * 100f).ToString("0") + " %",
                        "Inventar", t.Gleiche ?? new List<long> { t.Uid }, null));
            foreach (var b in angKisteLager ?? new List<List<ParkhausReserve.Lagerstueck>>())
                if (pin.Length == 0 || pin.Split(',').Any(w => w.Trim().Length > 0 && Muster.Trifft(b[0].Name, w.Trim())))
                    sicht2.Add((b[0].Name, b[0].Gruppe ? b[0].Teile + " Teile" : (b[0].Zustand * 100f).ToString("0") + " %",
                        b[0].Ort, null, b));
            if (sicht2.Count == 0)
                GUI.Label(new Rect(x + 10f, y, breite, 28f), pin.Length > 0 ? "Nichts gefunden." : "Dein Inventar und dein Lager sind leer.", mittelGrau);
            else if (pin.Length == 0)
                GUI.Label(new Rect(x + 690f, y - 36f, breite - 690f, 24f), "Tipp: suchen, dann „Alle … hineinlegen“", mittelGrau);
            // Total number of pieces across all visible rows, used on the bulk button.
            int gesamt = sicht2.Sum(z => z.Uids?.Count ?? z.Teile.Count);
            // The bulk button appears only while searching and when more than one row matches, so
            // it acts on a filtered selection.
            if (pin.Length > 0 && sicht2.Count > 1)
            {
                if (Knopf(new Rect(x + breite - 270f, y - 44f, 280f, 34f), "Alle " + gesamt + " hineinlegen", Gruen))
                {
                    // Inventory uids and storage pieces go to Hinein in a single call.
                    int nr = AngKiste.Hinein(sicht2.Where(z => z.Uids != null).SelectMany(z => z.Uids).ToList(), out string fw,
                        sicht2.Where(z => z.Teile != null).SelectMany(z => z.Teile).ToList());
                    Tausch.Meldung = fw ?? nr + " Teile in die Kiste von " + a.Name + " gelegt.";
                    angKisteMeineStand = -10f;
                    return;
                }
            }
            y = AngKisteSeiteZeigen(x, y, breite, sicht2.Count, zeilen);
            foreach (var r in sicht2.Skip(angKisteSeite * zeilen).Take(zeilen))
            {
                // Pieces in this row; the "1 Stück" button is offered only when there is more than
                // one.
                int da = r.Uids?.Count ?? r.Teile.Count;
                GUI.Label(new Rect(x + 10f, y + 5f, breite - 560f, 24f), Gekuerzt((da > 1 ? da + "× " : "") + r.Name, breite - 560f), mittelKnapp);
                GUI.Label(new Rect(x + breite - 540f, y + 5f, 90f, 24f), r.Z, mittelKnapp);
                GUI.Label(new Rect(x + breite - 440f, y + 5f, 130f, 24f), r.Ort, mittelGrau);
                int mehrfach = 0;
                if (da > 1 && Knopf(new Rect(x + breite - 300f, y, 150f, 30f), "1 Stück", Grau))
                    mehrfach = 1;
                if (Knopf(new Rect(x + breite - 140f, y, 150f, 30f), da > 1 ? "Alle " + da : "Hinein", Gruen))
                    mehrfach = da;
                if (mehrfach > 0)
                {
                    // Takes the first mehrfach entries. Storage rows pass an empty uid list, and
                    // inventory rows pass null for the pieces.
                    var uids = r.Uids?.Take(mehrfach).ToList() ?? new List<long>();
                    var stuecke = r.Teile?.Take(mehrfach).ToList();
                    int nr = AngKiste.Hinein(uids, out string fw, stuecke);
                    Tausch.Meldung = fw ?? nr + " Stück in die Kiste von " + a.Name + " gelegt"
                        + (AngestellterArbeitet ? " – er räumt sie nach dem Lauf ein" : "") + ".";
                    angKisteMeineStand = -10f;
                    return;
                }
                y += 32f;
            }
        }

        /// <summary>
        /// The page count is a ceiling, so 25 rows at 10 per page give (25+9)/10 = 3. A page left
        /// past the end after the list shrank is clamped back. Returns y unchanged for a single
        /// page, otherwise y plus the 38 px of the bar. This relies on proSeite being positive,
        /// which zeilen guarantees.
        /// </summary>
        private static float AngKisteSeiteZeigen(float x, float y, float breite, int anzahl, int proSeite)
        {
            int seiten = Mathf.Max(1, (anzahl + proSeite - 1) / proSeite);
            if (angKisteSeite >= seiten)
                angKisteSeite = seiten - 1;
            if (seiten <= 1)
                return y;
            if (Knopf(new Rect(x + 10f, y, 50f, 30f), "‹", Grau) && angKisteSeite > 0)
                angKisteSeite--;
            GUI.Label(new Rect(x + 70f, y + 5f, 160f, 24f), "Seite " + (angKisteSeite + 1) + " von " + seiten, mittel);
            if (Knopf(new Rect(x + 230f, y, 50f, 30f), "›", Grau) && angKisteSeite < seiten - 1)
                angKisteSeite++;
            return y + 38f;
        }

        /// <summary>
        /// Runs the callback with the employee's lauf in place and angModus set. Whatever lauf the
        /// callback leaves behind is saved back to angLauf, and the player's lauf is restored in
        /// finally. Exceptions are logged, not passed on.
        /// </summary>
        private static void AngJa(System.Action ja)
        {
            if (ja == null)
                return;
            SchriptLauf sichern = lauf;
            lauf = angLauf;
            angModus = true;
            try
            {
                ja();
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Angestellter Ja: " + e);
            }
            finally
            {
                angLauf = lauf;
                lauf = sichern;
                angModus = false;
            }
        }

        public static void AufgabenGeprueft(string bauauftragId)
        {
            // The lock guards the dictionary, and a repeated id just overwrites its check time.
            lock (aufgabenGeprueft)
                aufgabenGeprueft[bauauftragId] = DateTime.Now;
        }

        /// <summary>
        /// Does nothing while Offen. Without a race the H key acts on the side panel if one is
        /// possible, otherwise on the task list. Each message is picked from the flag as read after
        /// its setter call.
        /// </summary>
        public static void AufgabenTaste()
        {
            if (Offen)
                return;
            if (UhrRennen() == null)
            {
                if (!SeitenpanelMoeglich)
                    return;
                Konfig.PanelSetzen(Konfig.PanelAus);
                Tausch.Meldung = Konfig.PanelAus
                    ? "Seitenpanel ausgeblendet – H blendet es wieder ein."
                    : "Seitenpanel eingeblendet – H blendet es aus.";
                return;
            }
            Konfig.AufgabenSetzen(Konfig.AufgabenAus);
            Tausch.Meldung = Konfig.AufgabenAus
                ? "Aufgabenliste und Rennuhr ausgeblendet – H blendet sie wieder ein."
                : "Aufgabenliste und Rennuhr eingeblendet – H blendet sie aus.";
        }

        public static void AufgabenTick()
        {
            BauRennenInfo rennen = UhrRennen();
            // The check runs only for a running race in the workshop whose Motor flag is not set,
            // and only for one of the player's own build orders with the race's id.
            if (rennen == null || !Spiel.InWerkstatt || rennen.Motor)
                return;
            BauauftragInfo auftrag = Tausch.Bauauftraege?.Meine?.FirstOrDefault(b => b.Id == rennen.BauauftragId);
            if (auftrag == null)
                return;
            float jetzt = Time.unscaledTime;
            // The car lookup repeats at most every 10 s. On any exception, both the car and its
            // text are cleared so no stale car is checked.
            if (jetzt >= aufgabenAutoGesucht)
            {
                aufgabenAutoGesucht = jetzt + 10f;
                try
                {
                    var autos = Spiel.WerkstattAutos().Where(a => a.Id == rennen.Modell).ToList();
                    // Prefers a car of the race's model whose non-empty plate is contained in the
                    // race's Kennzeichen, else the first car of that model. Empty plates are
                    // skipped because every string contains "".
                    aufgabenAuto = autos.FirstOrDefault(a => !string.IsNullOrEmpty(a.Kennzeichen) && rennen.Kennzeichen.Contains(a.Kennzeichen))
                        ?? autos.FirstOrDefault();
                    aufgabenAutoText = aufgabenAuto == null ? null : Tausch.BauAutoText(aufgabenAuto);
                }
                catch (Exception e)
                {
                    MelonLogger.Warning("Aufgabenliste: " + e.Message);
                    aufgabenAuto = null;
                    aufgabenAutoText = null;
                }
            }
            if (aufgabenAuto == null || jetzt < aufgabenNaechste)
                return;
            // After a car is found, the silent check runs at most once per AufgabenTakt seconds.
            aufgabenNaechste = jetzt + AufgabenTakt;
            Tausch.BauauftragStillPruefen(auftrag, aufgabenAuto);
        }

        private static float AufgabenRand(bool fensterOffen)
        {
            // The negated comparison also yields 0 for NaN widths. Otherwise the margin is the
            // panel width plus a 12 px gap.
            if (fensterOffen || !AufgabenSichtbar || !(aufgabenBreite > 0f))
                return 0f;
            return 12f + aufgabenBreite;
        }

        private static void Ersetzen(List<(string Zeile, int Art)> zeilen, string anfang, (string Zeile, int Art) neu)
        {
            // Replaces the first line starting with anfang, or appends neu if none does.
            // StartsWith here compares by the current culture.
            int gefunden = zeilen.FindIndex(z => z.Zeile.StartsWith(anfang));
            if (gefunden >= 0)
                zeilen[gefunden] = neu;
            else
                zeilen.Add(neu);
        }

        private static string IstText(BauWunsch w)
        {
            // Builds the " – value" suffix for a wish's current value, or "" when there is nothing
            // to show.
            if (w.Ist == null || w.Ist.Type == Newtonsoft.Json.Linq.JTokenType.Null)
                return "";
            if (w.Art == "mechanik_min" || w.Art == "karosserie_min" || w.Art == "bereich_min")
            {
                // For the three minimum kinds the value is a fraction floored to a tenth of a
                // percent. 0.8567 becomes floor(856.7)/10 = 85.6, shown as "85.6 %" in the current
                // culture. A failed conversion falls through to the general case.
                try { return " – " + (Mathf.FloorToInt((float)w.Ist * 1000f) / 10f).ToString("0.#") + " %"; }
                catch (Exception) { }
            }
            if (w.Ist.Type == Newtonsoft.Json.Linq.JTokenType.Boolean)
                return "";
            // Strings are used raw and other tokens as compact JSON. They are shown only if
            // non-empty, not "–", at most 60 characters long, and the kind is not modell.
            string s = w.Ist.Type == Newtonsoft.Json.Linq.JTokenType.String ? (string)w.Ist : w.Ist.ToString(Formatting.None);
            return !string.IsNullOrEmpty(s) && s != "–" && s.Length <= 60 && w.Art != "modell"
                ? " – " + s : "";
        }
    }
}
