/*
 * Draws the employee's detail page in the IMGUI overlay and keeps the employee's parts box in step
 * with the game inventory. AngestellterAnsicht shows the status lines, the box row, the current
 * run's step list scrolled around the active step, any yes/no question, missing parts, the start
 * or stop button and recent log entries, and it switches to the box view when angKisteAnsicht is
 * set. AngKisteNachhalten is a periodic pass. It first checks expected dismantled parts through
 * AngErwartetPruefen. Only in the workshop does it then stow parts once the scheduled time has
 * passed, and it reconciles the box every 60 seconds.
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
        // ---- der Angestellte ---------------------------------------------------

        private static void AngestellterAnsicht(float x, float y)
        {
            float breite = FensterBreite - 20f;
            var stand = Tausch.Angestellter;
            var a = stand?.Angestellter;
            // The box view replaces the whole page only when an employee exists; without one the
            // flag has no effect.
            if (a != null && angKisteAnsicht)
            {
                AngKisteAnsichtZeigen(x, y, a);
                return;
            }
            GUI.Label(new Rect(x + 10f, y, breite - 110, 28f),
                a == null ? "Angestellter" : $"{a.Name} · {a.StufeName}", gross);
            // Returning right after the click keeps the rest of the page from being drawn in this
            // frame.
            if (Knopf(new Rect(x + breite - 90, y, 100, 30), "Zurück", Grau)) { angOffenAnsicht = false; return; }
            y += 38;
            if (a == null)
            {
                GUI.Label(new Rect(x + 10f, y, breite, 60),
                    "Noch keiner eingestellt. Einstellen, Arbeitsplatz und Schript zuweisen: Webportal › Funktionen › Angestellter. Angestellten-Schripts legst du dort bei den Schripts an (Häkchen „Für den Angestellten“).", mittelUmbruchGrau);
                return;
            }
            // This is null when no script is assigned or its id is not in the list, and then the
            // start button is hidden.
            var schript = stand.Schripts.FirstOrDefault(x2 => x2.Id == a.SchriptId);
            // Without NaechsteStufeAb no promotion text appears; otherwise the remainder is
            // NaechsteStufeAb minus Handgriffe, e.g. 120 - 85 = 35.
            GUI.Label(new Rect(x + 10f, y, breite, 24),
                $"{a.Handgriffe} Handgriffe{(a.NaechsteStufeAb.HasValue ? $", noch {a.NaechsteStufeAb.Value - a.Handgriffe} bis zum Aufstieg" : "")} · ~{a.TaktS} s je Handgriff · Fehler {a.FehlerProzent} % · " +
                "Lohn " + TauschInfo.Geld(a.Lohn) + " je Spieltag", mittel);
            y += 28f;
            GUI.Label(new Rect(x + 10f, y, breite, 24),
                "Arbeitsplatz " + PlatzText(a.Platz) + " · Schript " + (schript == null ? "– keins zugewiesen –" : $"„{schript.Name}“"), mittel);
            y += 30;
            // Returns the y below the box row, or y unchanged when the row would not fit.
            y = AngKisteZeile(x, y, breite, a);
            if (angLauf != null)
            {
                var lauf = angLauf;
                // Ende null means the run is still going, so the pause reason takes precedence
                // over the progress text.
                if (lauf.Ende == null)
                {
                    GUI.Label(new Rect(x + 10f, y, breite, 48),
                        angPause == null ? (angText ?? "arbeitet …") : $"Pause: {angPause}", mittelUmbruchHell);
                    y += 52;
                }
                else GUI.Label(new Rect(x + 10f, y, breite, 24), lauf.Ende, mittel);
                if (lauf.Ende != null) y += 28f;
                // Schrittliste mit Scrollfenster: der aktuelle Schritt bleibt im Blick.
                int n = lauf.S.Schritte.Count;
                float[] zeile = new float[n];
                // Finished steps get full row height because they draw a second line with their
                // result; open steps get half.
                for (int i = 0; i < n; i++) zeile[i] = lauf.Ergebnis[i] == null ? Zeile / 2 : Zeile;
                // Space left for the list after reserving 56 for the button area, another 96 when
                // a question is shown and 52 for the missing-parts block.
                float sichtbar = inhaltUnten - y - (lauf.Frage != null ? 56 + 96 : 56) - (angFehlteile.Count > 0 ? 52 : 0);
                int anfang = 0, ende = n - 1;
                // A window is chosen only when not all rows fit.
                if (zeile.Sum() > sichtbar)
                {
                    sichtbar -= 44;     // Platz für die „… davor"- und „… noch"-Zeile
                    // The window starts at the clamped current step and grows greedily, later
                    // steps first, then earlier ones, until neither fits. With ten 22-high steps,
                    // step 4 current and 88 left, it takes 4, 5, 6, 7 and stops.
                    anfang = ende = Mathf.Clamp(lauf.Schritt, 0, n - 1);
                    float summe = zeile[anfang];
                    while (true)
                    {
                        if (ende + 1 < n && summe + zeile[ende + 1] <= sichtbar) summe += zeile[++ende];
                        else if (anfang > 0 && summe + zeile[anfang - 1] <= sichtbar) summe += zeile[--anfang];
                        else break;
                    }
                }
                // Counts the steps hidden above the window.
                if (anfang > 0)
                {
                    GUI.Label(new Rect(x + 10f, y, breite, 22), $"…  {anfang} Schritte davor erledigt", mittelGrau);
                    y += 22;
                }
                for (int i = anfang; i <= ende; i++)
                {
                    var s = lauf.S.Schritte[i];
                    string e = lauf.Ergebnis[i];
                    GUI.Label(new Rect(x + 10f, y, breite, 22),
                        $"{(e != null ? "✓" : (i == lauf.Schritt ? "▶" : " "))} {i + 1}. {SchrittText(s)}", mittel);
                    y += 22;
                    if (e != null) { GUI.Label(new Rect(x + 30, y, breite - 20f, 22), e, mittelGrau); y += 22; }
                }
                if (ende < n - 1)
                {
                    GUI.Label(new Rect(x + 10f, y, breite, 22), $"…  noch {n - 1 - ende} Schritte", mittelGrau);
                    y += 22;
                }
                y += 6;
                if (lauf.Frage != null)
                {
                    GUI.Label(new Rect(x + 10f, y, breite, 48), lauf.Frage, mittelUmbruchHell);
                    y += 52;
                    // "Ja" passes the pending action to JaWartet and clears the question; "Nein"
                    // clears it and stops the run.
                    if (Knopf(new Rect(x + 10f, y, 120, 36), "Ja", Gruen)) { lauf.JaWartet = lauf.Ja; lauf.Frage = null; lauf.Ja = null; }
                    if (Knopf(new Rect(x + 10f + 130, y, 120, 36), "Nein", Rot))
                    { lauf.Frage = null; lauf.Ja = null; AngAnhalten("Budget – du hast „Nein“ gesagt"); }
                    y += 44;
                }
            }
            if (angFehlteile.Count > 0)
            {
                // At most 12 names are listed; with 15 the rest shows as "… und 3 weitere".
                GUI.Label(new Rect(x + 10f, y, breite, 48),
                    "Fehlt in Kiste und Lager (besorgen musst du): " + string.Join(", ", angFehlteile.Take(12))
                    + (angFehlteile.Count > 12 ? $" … und {angFehlteile.Count - 12} weitere" : ""), mittelUmbruchHell);
                y += 52;
            }
            if (AngestellterArbeitet)
            {
                if (Knopf(new Rect(x + 10f, y, 200, 40), "■ Anhalten", Rot)) AngAnhalten("von dir angehalten");
            }
            else if (schript != null && Knopf(new Rect(x + 10f, y, 300, 40), $"▶ Starten: {schript.Name}", Gruen) && !Tausch.Beschaeftigt)
                AngStarten();
            y += 50;
            // Up to 8 log entries, stopping before one would pass inhaltUnten; the "T" in the
            // timestamp becomes a space.
            foreach (var z in stand.Protokoll.Take(8))
            {
                if (y + 22 > inhaltUnten) break;
                GUI.Label(new Rect(x + 10f, y, breite, 22), (z.Am ?? "").Replace("T", " ") + "  " + z.Text, mittelGrau);
                y += 22;
            }
        }
        // ---- die Teilekiste des Angestellten ----------------------------------

        private static void AngKisteNachhalten()
        {
            AngErwartetPruefen(false);
            if (!Spiel.InWerkstatt) return;
            // Stowing waits until it is scheduled, its time has come, no run is active and no
            // dismantled parts are still expected.
            if (angEinraeumenUm > 0 && Time.unscaledTime >= angEinraeumenUm && !AngestellterArbeitet && angErwartet.Count == 0)
            {
                int n = AngKiste.Einraeumen(out string warum);
                // If a reason comes back, it is logged and the attempt is retried in 30 seconds.
                if (warum != null) { MelonLogger.Msg("Kiste einraeumen spaeter: " + warum); angEinraeumenUm = Time.unscaledTime + 30; return; }
                else
                {
                    // -1 switches stowing off until it is scheduled again.
                    angEinraeumenUm = -1;
                    var a = Tausch.Angestellter?.Angestellter;
                    if (n > 0 && a != null)
                        Band(a.Name, $"{a.Name} hat {n} Teile in seine Kiste geräumt ({AngKiste.EinheitName}).", 8f);
                }
            }
            if (Time.unscaledTime >= angAbgleichUm)
            {
                // The next time is set before the call, so it is not retried every frame.
                angAbgleichUm = Time.unscaledTime + 60;
                AngKiste.Abgleichen(60f);
            }
        }

        /// <summary>
        /// Prüft, ob erwartete ausgebaute Teile im Inventar angekommen sind, nimmt sie in die Kiste
        /// auf und verwirft Erwartungen, deren Frist abgelaufen ist.
        /// </summary>
        private static void AngErwartetPruefen(bool jetzt)
        {
            if (angErwartet.Count == 0) return;
            // Checks run at most once per second unless jetzt forces them.
            if (!jetzt && Time.unscaledTime < angErwartetPruefen) return;
            angErwartetPruefen = Time.unscaledTime + 1;
            var inv = Spiel.Inventar();
            // Without an inventory all expectations are dropped.
            if (inv == null) { angErwartet.Clear(); return; }   // ohne Inventar keine Prüfung
            var jetztDa = AngKiste.InventarUids();
            // Ankommen zählt nach Bauteil-ID, nicht nach uid.
            var neu = new List<long>();   // Composition-Uid (= was in der Kiste steht)
            // Only uids not present in the last pass count as new. Each one settles at most one
            // expectation via its item or group ID, so two identical parts need two arrivals.
            foreach (long u in jetztDa)
                if (!angBekannt.Contains(u))
                {
                    string id = inv.GetItem(u)?.ID ?? inv.GetGroup(u)?.ID;
                    int idx = id == null ? -1 : angErwartet.FindIndex(e => e.bauteile.Contains(id));
                    if (idx >= 0) { angErwartet.RemoveAt(idx); neu.Add(u); }
                }
            // Storing the current set makes the next pass see only later arrivals.
            angBekannt = jetztDa;
            AngKiste.Aufnehmen(neu, "nach dem Ausbau");
            // Frist abgelaufen: melden und verwerfen.
            var weg = angErwartet.Where(e => e.bis < Time.unscaledTime)
                .Select(e => e.bauteile.OrderBy(x => x.Length).First()).ToList();
            if (weg.Count > 0)
                MelonLogger.Msg($"Kiste: {weg.Count} ausgebaut, nicht einzeln angekommen (meist in einer Baugruppe): " + string.Join(", ", weg.Take(8)) + (weg.Count > 8 ? " …" : ""));
            angErwartet.RemoveAll(e => e.bis < Time.unscaledTime);
        }

        /// <summary>Die Kiste auf der Detailseite: wie viel drin ist, was davon gerade im Inventar liegt,
        /// ein Knopf zum Öffnen und die Übernahme der Fehlteile.</summary>
        private static float AngKisteZeile(float x, float y, float breite, AngestellterInfo a)
        {
            // Returns y unchanged when the row would not fit.
            if (y + Zeile > inhaltUnten) return y;
            int stueck = AngKiste.Anzahl;
            // Counts single parts, not groups, whose location is the inventory.
            int beiDir = AngKiste.Liste.Count(r => r.Ort == "Inventar" && !r.Gruppe);
            GUI.Label(new Rect(x + 10, y + 8, breite - 450, 24),
                $"Kiste: {stueck} Teile · {AngKiste.EinheitName}{(beiDir > 0 ? $" · {beiDir} gerade im Inventar" : "")}", mittelKnapp);
            if (Knopf(new Rect(x + breite - 440, y, 200, 36), "Kiste öffnen ›", Blau))
            { angKisteAnsicht = true; angKisteSeite = 0; angKisteMeineStand = -10f; AngKiste.AbgleichNoetig(); }
            // The button appears only when the rows still need at least one part.
            int noetig = angFehlteileZeilen.Sum(z => z.NochNoetig);
            if (noetig > 0 && Knopf(new Rect(x + breite - 234, y, 244, 36), $"Fehlteile übernehmen ({noetig})", Gruen))
            {
                int n = AngKiste.FehlteileUebernehmen(angFehlteileZeilen, out string warum);
                // The lists are cleared only when at least one part was moved.
                if (n > 0) { angFehlteile.Clear(); angFehlteileZeilen.Clear(); }
                // A returned reason takes priority; otherwise the message depends on whether
                // anything was moved.
                Tausch.Meldung = warum ?? (n == 0 ? "Davon liegt nichts in deinem Inventar – erst kaufen (F7 Einkauf, Knopf „Für " + a.Name + "“)."
                    : $"{n} Teile aus deinem Inventar in die Kiste von {a.Name} gelegt. Was noch fehlt, meldet er beim nächsten Lauf.");
            }
            return y + Zeile;
        }
    }
}
