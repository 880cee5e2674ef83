/*
 * Draws IMGUI overlays: markers over scrap heaps and car target points, a corner info panel for
 * the heaps or for the running employee script, and a timed celebration banner with confetti.
 * HaufenZeichnen and AngestelltenPanelZeichnen each gather their lines as text plus optional
 * colour and hand them to PanelZeichnen, which measures and draws the box. Feier only records a
 * FeierStand with start and end times, and FeierZeichnen reads it every GUI pass until it expires
 * or is closed. All timing uses unscaled time. Every drawing routine saves GUI.color and restores
 * it, because the colour tint is shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CMS21_Multiplayer
{
    internal static partial class Oberflaeche
    {

        private static void HaufenZeichnen(float flaecheBreite, float flaecheHoehe, float skala)
        {
            // Nothing is drawn while there are no heaps, so car target markers also only appear
            // when at least one heap exists.
            if (haufen.Count == 0 || Spiel.InWerkstatt) return;
            Camera? kamera = Camera.main;
            // Counted before the marker loop so the panel below uses the same count.
            int durch = haufen.Count(Durchsucht);

            // The world markers need a camera and are suppressed while a menu is open, but the
            // panel further down can still be drawn without a camera.
            if (kamera != null && !Konfig.PanelAus && !MenueOffen())
            {
                StileAnlegen();
                Color alt = GUI.color;

                foreach (Haufen h in haufen)
                {
                    Vector3 welt = h.Pos + Vector3.up * 0.6f;
                    float abstand = Vector3.Distance(kamera.transform.position, welt);
                    // Heaps more than 60 units away get no marker.
                    if (abstand > 60f) continue;

                    Vector3 psb = kamera.WorldToScreenPoint(welt);
                    // A non-positive z means the point is behind the camera, where the projected
                    // x/y would be mirrored.
                    if (psb.z <= 0f) continue;

                    float x = psb.x / skala;
                    // Screen space has its origin bottom-left while GUI space is top-left, so y is
                    // flipped; dividing by skala converts pixels to the scaled GUI units.
                    float y = (Screen.height - psb.y) / skala;
                    bool fertig = Durchsucht(h);
                    // Marker size shrinks linearly from 34 at the camera to 14 at 60 units; at 30
                    // units it is 24.
                    float groesse = Mathf.Lerp(34f, 14f, Mathf.Clamp01(abstand / 60f));

                    Color farbe = fertig ? new Color(0.25f, 0.75f, 0.3f, 0.9f) : new Color(1f, 0.62f, 0.15f, 0.9f);
                    // A corner radius of half the size turns the square texture into a filled
                    // circle.
                    GUI.DrawTexture(new Rect(x - groesse / 2, y - groesse / 2, groesse, groesse),
                                    Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0f, farbe, 0f, groesse / 2);
                    GUI.color = Color.white;
                    // The tick appears only on markers at least 20 wide, which by the lerp above
                    // means done heaps within 42 units; the style is built once on first use.
                    if (fertig && groesse >= 20f)
                        GUI.Label(new Rect(x - groesse / 2, y - groesse / 2, groesse, groesse), "✓", haufenHaken ??= new GUIStyle(GUI.skin.label)
                        { alignment = TextAnchor.MiddleCenter, fontSize = 18, fontStyle = FontStyle.Bold });
                }

                // Auto-Zielpunkte (blau, Wunsch rot)
                foreach (AutoKreis a in autoKreise)
                {
                    float abstand = Vector3.Distance(kamera.transform.position, a.Pos);
                    // Cars use a longer range than heaps (150 units) and a size range of 38 down
                    // to 16.
                    if (abstand > 150f) continue;
                    Vector3 psb = kamera.WorldToScreenPoint(a.Pos);
                    if (psb.z <= 0f) continue;
                    float x = psb.x / skala, y = (Screen.height - psb.y) / skala;
                    float g = Mathf.Lerp(38f, 16f, Mathf.Clamp01(abstand / 150f));
                    Color farbe = a.Wunsch ? new Color(0.92f, 0.18f, 0.18f, 0.9f) : new Color(0.25f, 0.55f, 1f, 0.9f);
                    GUI.DrawTexture(new Rect(x - g / 2, y - g / 2, g, g), Texture2D.whiteTexture,
                                    ScaleMode.StretchToFill, false, 0f, farbe, 0f, g / 2);
                }
                GUI.color = alt;
            }

            // The panel has its own check because the marker block above may have been skipped for
            // other reasons.
            if (Konfig.PanelAus) return;

            var zeilen = new List<(string Text, Color? Farbe)>();
            // The line turns green once every heap is searched; null means the default line colour
            // in PanelZeichnen.
            zeilen.Add(($"Durchsucht: {durch} von {haufen.Count}", durch == haufen.Count ? new Color(0.55f, 0.95f, 0.55f) : (Color?)null));
            if (durch < haufen.Count && kamera != null)
            {
                // First cannot fail here because durch < haufen.Count guarantees at least one
                // unsearched heap.
                Haufen? naechster = haufen.Where(h => !Durchsucht(h))
                    .OrderBy(h => Vector3.Distance(kamera.transform.position, h.Pos)).First();
                zeilen.Add(("Nächster offener: " + HaufenWo(naechster.Pos, kamera.transform), null));
            }
            else if (durch == haufen.Count)
                zeilen.Add(("Alle Haufen durchsucht.", new Color(0.55f, 0.95f, 0.55f)));

            if (autoKreise.Count > 0 && kamera != null)
            {
                // Only wished-for cars with a non-empty carToLoad qualify; FirstOrDefault yields
                // null when none do, and then the line shows just the count.
                AutoKreis? ziel = autoKreise.Where(k => k.Wunsch && k.C != null && !string.IsNullOrEmpty(k.C.carToLoad))
                    .OrderBy(k => Vector3.Distance(kamera.transform.position, k.Pos)).FirstOrDefault();
                zeilen.Add(($"Autos: {autoKreise.Count}" +
                            (ziel != null ? " · " + ziel.Name + ": " + HaufenWo(ziel.Pos, kamera.transform) : ""),
                            ziel != null ? new Color(1f, 0.55f, 0.5f) : (Color?)null));
            }
            string fuss = autoKreise.Count > 0 ? "orange Haufen  ·  blau Auto  ·  rot Wunsch  ·  H: ausblenden"
                                               : "✓ durchsucht  ·  ● offen  ·  H: ausblenden";
            PanelZeichnen(flaecheBreite, flaecheHoehe, "Schrotthaufen", zeilen, fuss);
        }

        private static void AngestelltenPanelZeichnen(float flaecheBreite, float flaecheHoehe)
        {
            // The employee panel yields to the task view and stays hidden unless its field is
            // visible.
            if (Konfig.PanelAus || AufgabenSichtbar || !AngestellterFeldSichtbar) return;
            AngestellterInfo? a = Tausch.Angestellter?.Angestellter;
            SchriptLauf? l = angLauf;
            if (a == null || l == null) return;

            var zeilen = new List<(string, Color?)>();
            zeilen.Add(($"„{l.S.Name}“ auf {PlatzText(a.Platz)} · seit {angStartAm:HH:mm}", null));
            for (int i = 0; i < l.S.Schritte.Count; i++)
            {
                // A step counts as done only if it has a result and is either before the current
                // step or the whole run has ended.
                bool fertig = l.Ergebnis[i] != null && (i < l.Schritt || l.Ende != null);
                bool laeuft = i == l.Schritt && l.Ende == null;
                // The finish time is shown only when the array is long enough for this step and
                // holds a value for it.
                string zeit = angSchrittFertig != null && i < angSchrittFertig.Length && angSchrittFertig[i] is { } t
                              ? $" · {t:HH:mm}" : "";
                zeilen.Add(((fertig ? "✓" : laeuft ? "▶" : "·") + "  " + SchrittText(l.S.Schritte[i]) + zeit,
                            fertig ? new Color(0.55f, 0.95f, 0.55f) : laeuft ? new Color(1f, 0.85f, 0.45f) : null));
            }
            Color? fussFarbe = null;
            string fuss;
            // Footer priority: an ended run, then an open question, then a pause reason, then the
            // current status text, else a generic working note.
            if (l.Ende != null)
            {
                // On a failed run the end reason is appended after the optional end time.
                fuss = (l.Gut ? "Fertig" : "Angehalten") + (angEndeZeit is { } ez ? $" um {ez:HH:mm}" : "") + (l.Gut ? "" : ": " + l.Ende);
                fussFarbe = l.Gut ? new Color(0.55f, 0.95f, 0.55f) : new Color(1f, 0.55f, 0.5f);
            }
            else if (l.Frage != null) { fuss = "Wartet auf dich – F4 › Angestellter"; fussFarbe = new Color(1f, 0.8f, 0.4f); }
            else if (angPause != null) fuss = "Pause: " + angPause;
            else fuss = angText ?? "arbeitet …";
            zeilen.Add((fuss, fussFarbe));

            PanelZeichnen(flaecheBreite, flaecheHoehe, a.Name + " · " + a.StufeName, zeilen, "H: ausblenden  ·  F4 › Angestellter");
        }

        /// <summary>Ein Textblock oben links – Titel, Zeilen, Fuß.</summary>
        private static void PanelZeichnen(float flaecheBreite, float flaecheHoehe, string titel,
                                          List<(string Text, Color? Farbe)> zeilen, string fuss)
        {
            StileAnlegen();
            // All three styles are created together, so checking the title style alone is enough;
            // the line style is then known to be set, hence the null-forgiving uses.
            if (aufgabenTitel == null)
            {
                aufgabenTitel = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold, wordWrap = true };
                aufgabenTitel.normal.textColor = new Color(0.55f, 0.8f, 1f);
                aufgabenZeile = new GUIStyle(GUI.skin.label) { fontSize = 14, wordWrap = true };
                aufgabenZeile.normal.textColor = Color.white;
                aufgabenKlein = new GUIStyle(GUI.skin.label) { fontSize = 12, wordWrap = true };
                aufgabenKlein.normal.textColor = new Color(0.75f, 0.77f, 0.82f);
            }
            // Width is 30 % of the area, capped at 360; at 1000 wide the box is 300 and the text
            // width tb is 276, leaving 12 padding per side.
            float breite = Mathf.Min(360f, flaecheBreite * 0.3f);
            float tb = breite - 24f;
            // The height must match the layout below: 12 top, the title plus 6, each line plus 2,
            // and 36 for the gap and footer.
            float hoehe = 12f;
            hoehe += aufgabenTitel.CalcHeight(new GUIContent(titel), tb) + 6f;
            foreach (var (text, _) in zeilen) hoehe += aufgabenZeile!.CalcHeight(new GUIContent(text), tb) + 2f;
            hoehe += 36f;

            float x = 12f;
            // Placed at 12 % of the height but never above 70, keeping it below the top edge.
            float y = Mathf.Max(70f, flaecheHoehe * 0.12f);
            GUI.DrawTexture(new Rect(x, y, breite, hoehe), Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0f,
                            new Color(0.07f, 0.08f, 0.11f, 0.82f), 0f, 8f);

            float zy = y + 10f;
            float th = aufgabenTitel.CalcHeight(new GUIContent(titel), tb);
            GUI.Label(new Rect(x + 12f, zy, tb, th), titel, aufgabenTitel);
            zy += th + 6f;

            Color alt = GUI.color;
            foreach (var (text, farbe) in zeilen)
            {
                // Line colours are applied through GUI.color as a tint over the white style text;
                // lines without a colour get a light grey.
                GUI.color = farbe ?? new Color(0.88f, 0.89f, 0.92f);
                float h = aufgabenZeile!.CalcHeight(new GUIContent(text), tb);
                GUI.Label(new Rect(x + 12f, zy, tb, h), text, aufgabenZeile);
                zy += h + 2f;
            }
            GUI.color = alt;
            GUI.Label(new Rect(x + 12f, zy + 8f, tb, 18f), fuss, aufgabenKlein);
        }

        // ══════════════════  Feier-Animation  ══════════════════

        /// <summary>20 Sekunden lang Konfetti rund um ein Banner in der Mitte.</summary>
        public static void Feier(string titel, string text, string unten)
        {
            // Unscaled time keeps the celebration running while the game's time scale is changed
            // or zero.
            float jetzt = Time.unscaledTime;
            // Starting a new celebration replaces any current one.
            feier = new FeierStand { Titel = titel, Text = text, Unten = unten, Ab = jetzt, Bis = jetzt + FeierDauer };
        }

        private static bool FeierAktiv => feier != null && feier.Bis >= Time.unscaledTime;

        private static void FeierZeichnen(float flaecheBreite, float flaecheHoehe, bool klickbar)
        {
            if (feier == null) return;
            float t = Time.unscaledTime;
            // Expired state is cleared here, so FeierAktiv turns false at the same point.
            if (t > feier.Bis) { feier = null; return; }

            StileAnlegen();
            if (feierTitel == null)
            {
                feierTitel = new GUIStyle(GUI.skin.label) { fontSize = 34, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                feierTitel.normal.textColor = Gold;
                feierText = new GUIStyle(GUI.skin.label) { fontSize = 19, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true };
                feierText.normal.textColor = Color.white;
                feierUnten = new GUIStyle(GUI.skin.label) { fontSize = 15, alignment = TextAnchor.MiddleCenter, wordWrap = true };
                feierUnten.normal.textColor = new Color(0.85f, 0.86f, 0.9f);
            }

            float b = t - feier.Ab;
            // Fades in over the first 0.4 s and out over the last second; at 0.2 s after start the
            // opacity is 0.5.
            float deckkraft = Mathf.Clamp01(b / 0.4f) * Mathf.Clamp01(feier.Bis - t);
            float bw = Mathf.Min(820f, flaecheBreite - 40f);
            float bh = 196f;
            float bx = (flaecheBreite - bw) / 2f;
            // During the first 0.6 s the banner lifts by up to 14 units in a single sine arc,
            // peaking at 0.3 s, then settles.
            float by = Mathf.Max(90f, flaecheHoehe * 0.2f) - (b < .6f ? Mathf.Sin(b / .6f * 3.14159f) * 14f : 0f);

            Color alt = GUI.color;
            try
            {
                GUI.color = new Color(1, 1, 1, deckkraft);
                // The confetti area extends 80 around the banner so particles also fall beside and
                // behind it.
                Konfetti(new Rect(bx - 80, by - 80, bw + 160, bh + 180), b);

                // Frame alpha oscillates between 0.3 and 1.0.
                float puls = 0.65f + 0.35f * Mathf.Sin(b * 4f);   // sanfter Puls am Rahmen
                GUI.DrawTexture(new Rect(bx - 5, by - 5, bw + 10, bh + 10), Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0f,
                                new Color(Gold.r, Gold.g, Gold.b, puls), 0f, 12f);
                GUI.DrawTexture(new Rect(bx, by, bw, bh), Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0f,
                                new Color(0.07f, 0.08f, 0.1f, 0.97f), 0f, 9f);

                GUI.Label(new Rect(bx + 16, by + 14, bw - 32, 48), feier.Titel, feierTitel);
                GUI.Label(new Rect(bx + 24, by + 66, bw - 48, 56), feier.Text, feierText);
                GUI.Label(new Rect(bx + 24, by + 122, bw - 48, 40), feier.Unten, feierUnten);

                // The close button is only offered when the caller allows clicks; closing clears
                // the state immediately.
                if (klickbar && Knopf(new Rect(bx + bw - 136, by + bh - 40, 124, 30), "Schliessen", Grau))
                    feier = null;
            }
            finally { GUI.color = alt; }
        }

        /// <summary>Konfetti-Regen: deterministische Zufalls-Partikel hinter dem Banner.</summary>
        private static void Konfetti(Rect feld, float t)
        {
            Color alt = GUI.color;
            for (int i = 0; i < 70; i++)
            {
                // jeder Partikel hat feste Startwerte + Fallgeschwindigkeit; Position folgt aus der Zeit
                float x0     = Zufall(i, 1);
                // Each particle falls at 60 to 150 units per second, fixed by its index.
                float vy     = 60f + 90f * Zufall(i, 2);
                float drift  = 6.28f * Zufall(i, 3);
                // The modulo wraps particles back to the top, so the rain loops endlessly.
                float y      = (Zufall(i, 4) * feld.height + t * vy) % feld.height;
                float xx     = x0 * feld.width + Mathf.Sin(t * 2.2f + drift) * 14f;
                float taumel = Mathf.Abs(Mathf.Sin(t * 5f + drift));   // „rotiert"

                Color c = KonfettiFarben[i % KonfettiFarben.Length];
                // Alpha follows the banner's fade via the incoming GUI.color and drops to 40 % at
                // the bottom of the field.
                GUI.color = new Color(c.r, c.g, c.b, alt.a * (1f - y / feld.height * .6f));
                // Width swings between 3 and 9 to fake a tumbling flake.
                GUI.DrawTexture(new Rect(feld.x + xx, feld.y + y, 3f + 6f * taumel, 10f), Texture2D.whiteTexture);
            }
            GUI.color = alt;
        }

        private static float Zufall(int i, int k)
        {
            // A sine-based hash: the same index and channel always give the same value, so
            // particles keep their identity from frame to frame without stored state.
            float s = Mathf.Sin(i * 12.9898f + k * 78.233f) * 43758.5453f;
            // Keeping only the fractional part maps the result into 0 up to but excluding 1.
            return s - Mathf.Floor(s);
        }
    }
}
