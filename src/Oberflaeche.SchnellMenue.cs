/*
 * Draws the F4 quick menu of the partial Oberflaeche class, plus a small race clock banner at the
 * top of the screen. SchnellMenue shows exactly one view per frame: the employee view, a running
 * or previewed script, an open template preview, or else a tile grid. That grid holds favourites,
 * templates, script buttons and optional probe sections, and each part stops once it would pass
 * inhaltUnten. Favourites are string keys kept in Tausch.Einstellungen; FavoritZiel turns a key
 * into a window and tab, and FavoritStern toggles the key of the current tab. VorlageStarten fills
 * the shared vorlage* fields, VorlageVorschau asks for confirmation, and VorlageSchliessen clears
 * them again.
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
        /// Draws a 240-pixel banner centred horizontally, 6 pixels from the top. It shows either
        /// the held text in uhrHalt or, when UhrRennen returns a race and Konfig.AufgabenAus is
        /// off, the time since the race started with a second line for kind, id and remaining time.
        /// In every other case it returns before drawing anything.
        /// </summary>
        private static void RennuhrZeichnen(float flaecheBreite)
        {
            string w;
            string zeile2 = null;
            BauRennenInfo r = UhrRennen();
            if (uhrHalt != null)
            {
                // A negative Bis marks a hold whose countdown has not begun, so the first frame
                // sets its end to now plus UhrHaltDauer. Once that moment has passed, the hold is
                // dropped and nothing is drawn in that frame.
                if (uhrHalt.Bis < 0f) uhrHalt.Bis = Time.unscaledTime + UhrHaltDauer;
                else if (Time.unscaledTime > uhrHalt.Bis) { uhrHalt = null; return; }
                w = uhrHalt.Text;
            }
            else if (r != null && !Konfig.AufgabenAus)
            {
                DateTime jetzt = DateTime.UtcNow;
                w = Dauer(jetzt - Tausch.ZeitUtc(r.GestartetAm));
                DateTime endet = Tausch.ZeitUtc(r.EndetAm);
                // The remaining-time part is left off when the converted end time equals
                // DateTime.MinValue, so only kind and id are shown.
                zeile2 = (r.Motor ? "Motor-Rennen" : "Bau-Rennen") + $" #{r.Id}" + (endet == DateTime.MinValue ? "" : " · " + Rest(endet - jetzt));
            }
            else return;
            StileAnlegen();
            // Both styles are built once and then reused; uhrKlein is always created together with
            // uhrGross, so checking uhrGross alone is enough.
            if (uhrGross == null)
            {
                uhrGross = new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                uhrGross.normal.textColor = Color.white;
                uhrKlein = new GUIStyle(GUI.skin.label) { fontSize = 12, alignment = TextAnchor.MiddleCenter };
                uhrKlein.normal.textColor = new Color(0.8f, 0.82f, 0.86f);
            }
            // 34 pixels fit the single large line; 50 pixels leave room for the second line, which
            // is drawn at y + 27.
            float breite = 240f, hoehe = zeile2 == null ? 34f : 50f;
            float x = (flaecheBreite - breite) / 2f, y = 6f;
            // A hold fades out over its last second: 0.4 s left gives alpha 0.4, and more than 1 s
            // left clamps to 1. The race clock is always fully opaque.
            float helligkeit = uhrHalt != null ? Mathf.Clamp01(uhrHalt.Bis - Time.unscaledTime) : 1f;
            // The previous GUI.color is restored in the finally block, so the fade cannot tint
            // later GUI drawing, even if a draw call throws.
            Color vorher = GUI.color;
            try
            {
                GUI.color = new Color(1f, 1f, 1f, helligkeit);
                GUI.DrawTexture(new Rect(x, y, breite, hoehe), Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0f,
                    new Color(Hintergrund.r, Hintergrund.g, Hintergrund.b, 0.72f), 0f, 6f);
                // A 3-pixel stripe along the bottom edge: green for a held message, yellow for a
                // running race.
                GUI.DrawTexture(new Rect(x, y + hoehe - 3f, breite, 3f), Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0f, uhrHalt != null ? Gruen : Gelb, 0f, 1.5f);
                Texture2D symbol = Symbole.Bild(uhrHalt != null ? "check" : "timer");
                float symbolGroesse = 20f;
                float breiteZeile = uhrGross.CalcSize(new GUIContent(w)).x;
                // Centres icon, gap and text as one group. With width 240, text 100 and an icon
                // taking 20 + 6, the group starts (240 - 100 - 26) / 2 = 57 pixels in. Without an
                // icon only the text is centred.
                float xZeile = x + (breite - breiteZeile - (symbol != null ? symbolGroesse + 6f : 0f)) / 2f;
                if (symbol != null)
                {
                    GUI.DrawTexture(new Rect(xZeile, y + 6f, symbolGroesse, symbolGroesse), symbol);
                    xZeile += symbolGroesse + 6f;
                }
                GUI.Label(new Rect(xZeile, y + 3f, breiteZeile + 4f, 26f), w, uhrGross);
                if (zeile2 != null) GUI.Label(new Rect(x, y + 27f, breite, 18f), zeile2, uhrKlein);
            }
            finally { GUI.color = vorher; }
        }
        // Der Favorit des aktuellen Reiters als Schlüssel: der Reiter-Name, "Shop",
        // "Einstellungen". null, wo F4 selbst schon offen ist.
        private static string FavoritSchluessel()
            => Aktuell == Fenster.Shop ? "Shop"
             : Aktuell == Fenster.Einstellungen ? "Einstellungen"
             : Aktuell == Fenster.Schnell ? null
             : reiter.ToString();
        /// <summary>
        /// When settings or the menu section are missing, this returns a new empty list, so
        /// Contains still works but nothing added to it is kept. Changes go through
        /// Tausch.FavoritSetzen.
        /// </summary>
        private static List<string> Favoriten => Tausch.Einstellungen?.Schnellmenue?.Favoriten ?? new List<string>();
        // Schlüssel → Fenster + Reiter. Kaputte Einträge (umbenannte Reiter, von
        // Hand verändert) bleiben stehen, zeigen aber keinen Knopf.
        private static bool FavoritZiel(string schluessel, out Fenster f, out Reiter r)
        {
            // These defaults are the out values whenever false is returned. "Einstellungen" keeps
            // the default tab because that window uses none.
            r = Reiter.Anbieten; f = Fenster.Tausch;
            if (schluessel == "Shop") { f = Fenster.Shop; r = Reiter.Shop; return true; }
            if (schluessel == "Einstellungen") { f = Fenster.Einstellungen; return true; }
            // Any other key must parse as a Reiter name, must not be Reiter.Shop (that is only
            // reachable through the "Shop" key), and must pass ReiterAn. The window then follows
            // from which group contains the tab, with Tausch as the fallback.
            if (!Enum.TryParse(schluessel, out r) || r == Reiter.Shop || !ReiterAn(r)) return false;
            f = WerkstattReiter.Contains(r) ? Fenster.Werkstatt
              : AuftragReiter.Contains(r) ? Fenster.Auftraege
              : FinanzReiter.Contains(r) ? Fenster.Finanzen
              : Fenster.Tausch;
            return true;
        }
        /// <summary>
        /// Keys not listed here, such as "Shop" or "Einstellungen", are shown unchanged.
        /// </summary>
        private static string FavoritName(string schluessel) => schluessel switch
        {
            "Anbieten" => "Anbieten", "Auktion" => "Versteigerungen", "Leihen" => "Leihgaben",
            "Eingang" => "Post", "Ausgang" => "Unterwegs",
            "MeineAuftraege" => "Meine Aufträge", "InArbeit" => "In Arbeit",
            "Faelle" => "Fälle", "Bauauftraege" => "Bauaufträge", _ => schluessel,
        };
        // Die Taste, die das Fenster öffnet – zur Anzeige.
        private static string FensterTaste(Fenster f) => f switch
        {
            Fenster.Tausch => "F6", Fenster.Werkstatt => "F7", Fenster.Auftraege => "F8", Fenster.Finanzen => "F3",
            Fenster.Shop => "F5", _ => "F9",
        };
        /// <summary>
        /// Draws the toggle for the current tab. Inside F4 itself the key is null, so no button
        /// appears. The message is chosen from the state before the click: an entry that was in F4
        /// reports its removal.
        /// </summary>
        private static void FavoritStern(Rect feld)
        {
            string schluessel = FavoritSchluessel();
            if (schluessel == null) return;
            bool an = Favoriten.Contains(schluessel);
            if (Knopf(feld, an ? "★ in F4 ✓" : "★ in F4", an ? Gelb : Grau))
            {
                Tausch.FavoritSetzen(schluessel, !an);
                Tausch.Meldung = an ? FavoritName(schluessel) + " ist nicht mehr in F4." : FavoritName(schluessel) + " ist jetzt in F4.";
            }
        }
        /// <summary>
        /// The order of checks sets priority: employee view, then a script run, script preview and
        /// template preview. Only when none of these is open is the tile grid drawn.
        /// </summary>
        private static void SchnellMenue(float x, float y)
        {
            if (angOffenAnsicht)
            {
                AngestellterAnsicht(x, y);
                return;
            }
            if (lauf != null) { SchriptLaufZeigen(x, y); return; }
            if (schriptOffen != null) { SchriptVorschau(x, y); return; }
            if (vorlageOffen != null) { VorlageVorschau(x, y); return; }
            // Tiles per row, assuming each tile plus its 6-pixel gap takes 178 pixels. With
            // FensterBreite 560 this is 546 / 178 = 3.06, which gives 3. It is never below 1, even
            // for narrow windows.
            int je = Mathf.Max(1, (int)((FensterBreite - 20f + 6f) / 178f));
            // Kachel i in Reihen zu je Stueck; KachelY ist die Hoehe unter n Kacheln.
            Rect KachelFeld(int i, float oben) => new Rect(x + 10f + i % je * (FavoritBreite + 6f), oben + i / je * (FavoritHoehe + 6f), FavoritBreite, FavoritHoehe);
            // Rows are rounded up: 4 tiles with je = 3 give (4 + 2) / 3 = 2 rows, so the result is
            // oben + 2 * (FavoritHoehe + 6).
            float KachelY(int n, float oben) => oben + (n + je - 1) / je * (FavoritHoehe + 6f);
            // Drawing continues below whatever AngestellterKnopf placed; it returns the next free
            // y.
            y = AngestellterKnopf(x, y);
            GUI.Label(new Rect(x + 10f, y, 300f, 28f), "Favoriten", gross);
            y += 34f;
            // Only keys that resolve are listed, so broken entries stay in the settings unseen,
            // and tile index i counts only valid entries.
            List<string> favoriten = Favoriten.Where(s => FavoritZiel(s, out _, out _)).ToList();
            if (favoriten.Count == 0)
            {
                GUI.Label(new Rect(x + 10f, y, FensterBreite - 20f, 30f), "Noch keine. Öffne einen Reiter (F5 bis F9) und klicke oben auf „★ in F4“ – dann steht er hier.", mittelUmbruchGrau);
                y += 36f;
            }
            else
            {
                for (int i = 0; i < favoriten.Count; i++)
                {
                    FavoritZiel(favoriten[i], out Fenster fenster, out Reiter ziel);
                    Rect knopf = KachelFeld(i, y);
                    // Tiles that would reach below inhaltUnten end the loop, so later favourites
                    // are not shown. y is still advanced by the full count afterwards.
                    if (knopf.yMax > inhaltUnten) break;
                    bool geklickt = Knopf(knopf, FavoritName(favoriten[i]), Blau);
                    // Returning right after the click stops drawing the now outdated menu for this
                    // frame.
                    if (geklickt) { FavoritOeffnen(fenster, ziel); return; }
                    // Die Taste steht unten rechts am Knopf.
                    GUI.Label(new Rect(knopf.xMax - 30f, knopf.yMax - 22f, 28f, 20f), FensterTaste(fenster), mittelGrau);
                }
                y = KachelY(favoriten.Count, y) + 4f;
            }
            y += 10f;
            // The templates section and everything after it are skipped when even its 28-pixel
            // header would not fit.
            if (y + 28f > inhaltUnten) return;
            GUI.Label(new Rect(x + 10f, y, 300f, 28f), "Vorlagen", gross);
            y += 34f;
            List<VorlageInfo> vorl = Vorlagen;
            if (vorl.Count == 0)
            {
                GUI.Label(new Rect(x + 10f, y, FensterBreite - 20f, 30f), "Noch keine. Vorlagen wählst du im Webportal unter Funktionen › Schnellmenü F4.", mittelUmbruchGrau);
                y += 36f;
            }
            else
            {
                for (int i = 0; i < vorl.Count; i++)
                {
                    Rect knopf = KachelFeld(i, y);
                    if (knopf.yMax > inhaltUnten) break;
                    // Knopf is evaluated first, so the button is still drawn while
                    // Tausch.Beschaeftigt is set; only its click is ignored.
                    if (Knopf(knopf, vorl[i].Titel, Gruen) && !Tausch.Beschaeftigt) { VorlageStarten(vorl[i]); return; }
                    string zusatz = VorlageZusatz(vorl[i]);
                    if (zusatz != null) GUI.Label(new Rect(knopf.xMax - 80f, knopf.yMax - 22f, 78f, 20f), zusatz, mittelGrau);
                }
                y = KachelY(vorl.Count, y) + 4f;
            }
            y += 10f;
            // Script buttons reuse the same tile layout, through the two local functions, and
            // return the next free y.
            y = SchriptKnoepfe(x, y, KachelFeld, KachelY);
            // Each probe section needs 80 free pixels. Buttons sit at x + 10, x + 14 + drittel and
            // x + 18 + 2 * drittel, leaving 4-pixel gaps. The right button is drawn before the
            // middle one.
            if (Strippprobe.An && y + 80f < inhaltUnten)
            {
                y += 10f;
                GUI.Label(new Rect(x + 10f, y, 400f, 28f), "Probe Auto aufbauen (Hebebühne 1)", gross);
                y += 34f;
                float drittel = (FensterBreite - 28f) / 3f;
                if (Knopf(new Rect(x + 10f, y, drittel, 40f), "Z: Einbau-Runde Mechanik", Rot)) Strippprobe.EinbauRunde();
                if (Knopf(new Rect(x + 18f + 2f * drittel, y, drittel, 40f), "A: Baustein-Code (alles)", Rot)) Strippprobe.BausteinTest();
                if (Knopf(new Rect(x + 14f + drittel, y, drittel, 40f), "K: Karosserie-Runde", Rot)) Karosserieprobe.RundeAnbauen();
                y += 46f;
            }
            if (Karosserieprobe.An && y + 80f < inhaltUnten)
            {
                y += 10f;
                GUI.Label(new Rect(x + 10f, y, 400f, 28f), "Probe Karosserie (Hebebühne 1)", gross);
                y += 34f;
                float haelfte = (FensterBreite - 24f) / 2f;
                if (Knopf(new Rect(x + 10f, y, haelfte, 40f), "K: Tür vorne rechts – TakeOffCarPart", Rot)) Karosserieprobe.Abnehmen("door_front_right");
                if (Knopf(new Rect(x + 14f + haelfte, y, haelfte, 40f), "L: eine Runde – alles aus der Teileliste ab", Rot)) Karosserieprobe.Runde();
                y += 46f;
            }
            if (Zerlegeprobe.An && y + 80f < inhaltUnten)
            {
                y += 10f;
                GUI.Label(new Rect(x + 10f, y, 400f, 28f), "Probe Zusammenbau (Inventar)", gross);
                y += 34f;
                float drittel = (FensterBreite - 28f) / 3f;
                if (Knopf(new Rect(x + 10f, y, drittel, 40f), "V: ein Federbein bauen", Rot)) Zerlegeprobe.Knopf('V');
                if (Knopf(new Rect(x + 14f + drittel, y, drittel, 40f), "W: ein Rad bauen", Rot)) Zerlegeprobe.Knopf('W');
                if (Knopf(new Rect(x + 18f + 2f * drittel, y, drittel, 40f), "X: ein Rad auswuchten", Rot)) Zerlegeprobe.Knopf('X');
                y += 46f;
            }
            if (Schweissprobe.An && y + 80f < inhaltUnten)
            {
                y += 10f;
                GUI.Label(new Rect(x + 10f, y, 400f, 28f), "Probe Schweissen (Hebebühne 1)", gross);
                y += 34f;
                float haelfte = (FensterBreite - 24f) / 2f;
                if (Knopf(new Rect(x + 10f, y, haelfte, 40f), "S: UseWelder – Karosserie schweissen", Rot)) Schweissprobe.Schweissen(false);
                if (Knopf(new Rect(x + 14f + haelfte, y, haelfte, 40f), "T: Delle richten + UseWelder", Rot)) Schweissprobe.Schweissen(true);
                y += 46f;
            }
        }

        /// <summary>
        /// Entries that are null or whose Aktion is not in BekannteAktionen are dropped before any
        /// tile is drawn.
        /// </summary>
        private static List<VorlageInfo> Vorlagen => (Tausch.Einstellungen?.Schnellmenue?.Vorlagen ?? new List<VorlageInfo>())
            .Where(v => v != null && BekannteAktionen.Contains(v.Aktion)).ToList();
        // Was die Vorlage tut, als kurze Zugabe am Knopf.
        private static string VorlageZusatz(VorlageInfo v) => v.Aktion switch
        {
            "reparieren" => $"ab {v.Wert("ab", 50)} %",
            "verwerten" => $"bis {v.Wert("bis", 15)} %",
            _ => null,
        };
        /// <summary>
        /// Clears every piece of preview state. The purchase plan is dropped only when it was made
        /// for "F4", so a plan opened from another window survives.
        /// </summary>
        private static void VorlageSchliessen()
        {
            vorlageOffen = null; vorlageRepar = null; vorlageVerwert = null; vorlageText = null;
            if (kaufPlanFuer == "F4") kaufPlan = null;
        }
        /// <summary>
        /// Any earlier preview is closed first, and everything requires Spiel.InWerkstatt.
        /// "einlagern" acts at once and never opens a preview. The other cases either return early
        /// with a message when there is nothing to do, or break so that the preview opens. An
        /// Aktion matching no case also reaches the end and opens a preview.
        /// </summary>
        private static void VorlageStarten(VorlageInfo v)
        {
            VorlageSchliessen();
            if (!Spiel.InWerkstatt) { Tausch.Meldung = "Das geht nur in der Werkstatt."; return; }
            switch (v.Aktion)
            {
                case "einlagern":
                    {
                        string ziel = Spiel.LagerZiel();
                        if (ziel == null) { Tausch.Meldung = "Kein Lager gefunden. Einmal das Lager im Spiel öffnen, dann nochmal."; return; }
                        // Only inventory parts that are neither cars nor already stored are moved.
                        List<TeilInfo> rohe = teile.Where(t => !t.IstAuto && !t.ImLager).ToList();
                        if (rohe.Count == 0) { Tausch.Meldung = "Im Inventar liegt nichts zum Einlagern."; return; }
                        int legte = Spiel.InsLager(rohe, out string grund);
                        // A non-null grund replaces the count message.
                        Tausch.Meldung = grund ?? $"{legte} Stück nach {ziel} gelegt.";
                        teileStand = 0f;   // so folgt die Anzeige bei der naechsten Seite
                        return;
                    }
                case "einkaufsliste":
                    {
                        List<EinkaufInfo> liste = Spiel.Einkaufsliste();
                        if (liste.Count == 0) { Tausch.Meldung = "Die Einkaufsliste des Spiels ist leer."; return; }
                        // Each entry is planned with at least quantity 1, even when Menge is 0 or
                        // negative.
                        kaufPlan = KaufPlanMachen(liste.Select(z => (z, Math.Max(1, z.Menge))).ToList(), true);
                        kaufPlanFuer = "F4";
                        vorlageText = $"{liste.Count} Einträge, {liste.Sum(z => z.Menge)} Teile auf der Einkaufsliste - je Teil das Günstigste (Mitspieler oder Spiel-Shop).";
                        break;
                    }
                case "reparieren":
                    {
                        int ab = v.Wert("ab", 50);
                        List<ReparTeil> alle = Reparatur.Teile();
                        // Condition is rounded to whole percent, so 0.495 counts at ab 50. Parts
                        // at 0.999 or above are left out, while 0.995 still counts even though it
                        // rounds to 100.
                        vorlageRepar = alle.Where(t => Mathf.RoundToInt(t.Zustand * 100) >= ab && t.Zustand < 0.999f && !t.Gesperrt).ToList();
                        int gesperrt = alle.Count(t => t.Gesperrt);
                        if (vorlageRepar.Count == 0)
                        {
                            Tausch.Meldung = $"Nichts zwischen {ab} und 99 % im Inventar zu reparieren."
                                + (gesperrt > 0 ? $" {gesperrt} Teile sind gesperrt – dafür fehlen noch Fähigkeiten." : "");
                            return;
                        }
                        int teils = vorlageRepar.Count(t => t.Karosserie);
                        vorlageText = $"{vorlageRepar.Count} Teile ab {ab} % bis 100 % reparieren"
                            + (teils > 0 ? $" (davon {teils} Karosserie)" : "")
                            + ", solange das Geld reicht – erster Schritt zusammen " + TauschInfo.Geld(vorlageRepar.Sum(t => Math.Max(0, t.Preis))) + ". " + ReparRegel();
                        break;
                    }
                case "verwerten":
                    {
                        int bis = v.Wert("bis", 15);
                        // Parts with negative Zustand are excluded. Rounding means 0.154 still
                        // counts at bis 15.
                        vorlageVerwert = Verwertung.Teile(true).Where(t => t.Zustand >= 0 && Mathf.RoundToInt(t.Zustand * 100) <= bis && !t.Gesperrt).ToList();
                        if (vorlageVerwert.Count == 0) { Tausch.Meldung = $"Nichts bis {bis} % im Inventar oder Lager."; return; }
                        int lager = vorlageVerwert.Count(t => t.ImLager);
                        vorlageText = $"{vorlageVerwert.Count} Teile bis {bis} % verwerten" + (lager > 0 ? $" ({lager} aus dem Lager)" : "")
                            + $" – etwa {Mathf.RoundToInt(Verwertung.Erwartet(vorlageVerwert))} Schrottpunkte. " + VerwertRegel();
                        break;
                    }
            }
            // Reached only through a break, so the preview opens only when there is something to
            // show.
            vorlageOffen = v;
            Tausch.Meldung = "";
        }
        /// <summary>
        /// Shows title and prepared text. Shopping lists are handed to KaufPlanZeigen. PlanFuer is
        /// checked again afterwards, so a plan that is dropped or taken over while being shown
        /// closes the preview in the same frame.
        /// </summary>
        private static void VorlageVorschau(float x, float y)
        {
            VorlageInfo v = vorlageOffen;
            float breite = FensterBreite - 20f;
            GUI.Label(new Rect(x + 10f, y, breite, 28f), v.Titel, gross);
            y += 36f;
            GUI.Label(new Rect(x + 10f, y, breite, 72f), vorlageText ?? "", mittelUmbruchHell);
            y += 80f;
            if (v.Aktion == "einkaufsliste")
            {
                if (PlanFuer("F4")) KaufPlanZeigen(x, y);
                if (!PlanFuer("F4")) { vorlageOffen = null; vorlageText = null; }
                return;
            }
            // No confirmation buttons are drawn while Tausch.Beschaeftigt is set.
            if (Tausch.Beschaeftigt) return;
            float knopfBreite = (breite - 4f) / 2f;
            // Any action other than "reparieren" is labelled and carried out as recycling.
            string ja = v.Aktion == "reparieren" ? "Ja, reparieren" : "Ja, verwerten";
            if (Knopf(new Rect(x + 10f, y, knopfBreite, 40f), ja, Gruen))
            {
                Tausch.Meldung = v.Aktion == "reparieren"
                    ? ReparMeldung(Reparatur.Reparieren(vorlageRepar, int.MaxValue))
                    : VerwertMeldung(vorlageVerwert);
                string bleibt = Tausch.Meldung;
                VorlageSchliessen();
                Tausch.Meldung = bleibt;
                teileStand = 0f;      // abgebautes steht sofort nicht mehr in der Liste
                reparStand = verwertStand = -10f;   // und jedes Sofort-Fenster wird frisch gelesen
            }
            else if (Knopf(new Rect(x + 14f + knopfBreite, y, knopfBreite, 40f), "Nein", Rot)) { VorlageSchliessen(); Tausch.Meldung = ""; }
        }
        /// <summary>
        /// The tab is set only for windows that use one; Shop and Einstellungen keep reiter
        /// unchanged. Tausch.Abgleich starts only for Tausch, Auftraege, Shop and Finanzen, and
        /// never while Tausch.Beschaeftigt is set.
        /// </summary>
        private static void FavoritOeffnen(Fenster f, Reiter r)
        {
            Wechseln(f);
            if (f != Fenster.Shop && f != Fenster.Einstellungen) reiter = r;
            teileStand = 0f;
            if (f == Fenster.Tausch || f == Fenster.Auftraege || f == Fenster.Shop || f == Fenster.Finanzen)
            {
                if (!Tausch.Beschaeftigt) Tausch.Abgleich();
            }
        }

        // Die Schripts aus den Einstellungen, ohne leere Einträge.
        private static List<SchriptInfo> Schripts => (Tausch.Einstellungen?.Schnellmenue?.Schripts ?? new List<SchriptInfo>())
            .Where(s => s != null).ToList();
        /// <summary>
        /// True only while a run exists and has no Ende. A finished run stays in lauf, so
        /// SchnellMenue keeps showing its result.
        /// </summary>
        public static bool SchriptLaeuft => lauf != null && lauf.Ende == null;
        // Ein unbekannter Baustein macht das ganze Schript ungültig.
        private static bool SchriptBekannt(SchriptInfo s)
            => s.Schritte.Count > 0 && s.Schritte.All(x => BekannteBausteine.Contains(x.Art));
    }
}
