// Stand-in harness for the engine's frame loop: the start and the tests press keys, click, type and read what was drawn.
using System;
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine
{
    public static class Steuerung
    {
        public record Zeichnung(Rect Rect, string Art, string Text);
        record Eingabe(string Art, KeyCode Taste = KeyCode.None, bool Strg = false, bool Umschalt = false, string Text = null, int N = 0);

        static readonly Queue<Eingabe> warteschlange = new();
        static List<Zeichnung> jetzt = new(), letzte = new();
        static float letzterFrame = -1f;
        internal static KeyCode? taste;
        internal static bool strg, umschalt;
        internal static Event ereignis = new();
        static string klickText, tippText;
        static int klickNummer = -1;
        static Vector2? klickPunkt;
        static Rect? fokus;
        static bool fokusKlick;
        static readonly List<(MonoBehaviour Wer, Stack<System.Collections.IEnumerator> Stapel)> ablaeufe = new();

        public static IReadOnlyList<Zeichnung> Gezeichnet => letzte;

        static void Einreihen(Eingabe e) { lock (warteschlange) warteschlange.Enqueue(e); }
        public static void Taste(KeyCode key, bool strg = false, bool umschalt = false) => Einreihen(new Eingabe("Taste", key, strg, umschalt));
        public static void Klick(string text) => Einreihen(new Eingabe("Klick", Text: text));
        public static void Fokus(int n) => Einreihen(new Eingabe("Fokus", N: n));
        public static void Tippen(string text) => Einreihen(new Eingabe("Tippen", Text: text ?? ""));
        public static void SzeneLaden(string name) { SceneManagement.SceneManager.Laden(name); Time.szeneAb = Time.realtimeSinceStartup; }

        public static void FrameBeginn()
        {
            float jetztZeit = Time.realtimeSinceStartup;
            // Raw wall-clock gap between frames with no cap, unlike Unity, which limits deltaTime
            // to Time.maximumDeltaTime; the first frame gives 0.
            Time.deltaTime = letzterFrame < 0 ? 0f : jetztZeit - letzterFrame;
            letzterFrame = jetztZeit;
            Time.frameCount++;
            jetzt = new List<Zeichnung>();
            EingabeLeeren();
            foreach (var a in ablaeufe.ToList()) if (a.Wer == null || !Schritt(a.Stapel)) ablaeufe.Remove(a);
            Eingabe e;
            lock (warteschlange) if (!warteschlange.TryDequeue(out e)) return;
            switch (e.Art)
            {
                case "Taste":
                    // EingabeLeeren clears the key at the end of this frame, so Input.GetKey
                    // reports it for this one frame only, unlike Unity, where GetKey stays true
                    // while the key is held.
                    taste = e.Taste; strg = e.Strg; umschalt = e.Umschalt;
                    ereignis = new Event { type = EventType.KeyDown, keyCode = e.Taste };
                    break;
                case "Klick":
                    fokus = null;
                    var knoepfe = letzte.Where(z => z.Art == "Knopf").ToList();
                    var ziel = knoepfe.FirstOrDefault(z => z.Text.Trim() == e.Text.Trim()) ?? knoepfe.FirstOrDefault(z => z.Text.Contains(e.Text));
                    // "TEXT#2" (where no button has that text): the second button with the text TEXT.
                    var nte = System.Text.RegularExpressions.Regex.Match(e.Text, @"^(.*)#(\d+)$");
                    if (ziel == null && nte.Success) ziel = knoepfe.Where(z => z.Text.Trim() == nte.Groups[1].Value.Trim()).Skip(int.Parse(nte.Groups[2].Value) - 1).FirstOrDefault();
                    if (ziel == null)
                    {
                        // No button with that text: a click on the drawn text hits the button under it.
                        var texte = letzte.Where(z => z.Art != "Textfeld").ToList();
                        var stelle = texte.FirstOrDefault(z => z.Text.Trim() == e.Text.Trim()) ?? texte.FirstOrDefault(z => z.Text.Contains(e.Text));
                        if (stelle == null) { klickText = e.Text; klickNummer = -1; break; }
                        klickPunkt = stelle.Rect.center;
                        ereignis = new Event { type = EventType.MouseDown, bildschirmMaus = stelle.Rect.center };
                        break;
                    }
                    klickText = ziel.Text;
                    klickNummer = knoepfe.TakeWhile(z => !ReferenceEquals(z, ziel)).Count(z => z.Text == ziel.Text);
                    ereignis = new Event { type = EventType.MouseDown, bildschirmMaus = ziel.Rect.center };
                    break;
                case "Fokus":
                    var felder = letzte.Where(z => z.Art == "Textfeld").OrderBy(z => z.Rect.y).ThenBy(z => z.Rect.x).ToList();
                    fokus = e.N >= 0 && e.N < felder.Count ? felder[e.N].Rect : null;
                    if (fokus is Rect f) { fokusKlick = true; ereignis = new Event { type = EventType.MouseDown, bildschirmMaus = f.center }; }
                    break;
                case "Tippen":
                    tippText = e.Text;
                    break;
            }
        }

        public static void FrameEnde()
        {
            letzte = jetzt;
            jetzt = new List<Zeichnung>();
            EingabeLeeren();
        }

        internal static void Starten(MonoBehaviour wer, System.Collections.IEnumerator ablauf)
        {
            var stapel = new Stack<System.Collections.IEnumerator>();
            stapel.Push(ablauf);
            if (Schritt(stapel)) ablaeufe.Add((wer, stapel));
        }

        static bool Schritt(Stack<System.Collections.IEnumerator> stapel)
        {
            try
            {
                while (stapel.Count > 0)
                {
                    if (!stapel.Peek().MoveNext()) { stapel.Pop(); continue; }
                    if (stapel.Peek().Current is System.Collections.IEnumerator innen) { stapel.Push(innen); continue; }
                    return true;
                }
            }
            catch (Exception e) { Console.WriteLine(e); }
            return false;
        }

        static void EingabeLeeren()
        {
            taste = null; strg = umschalt = false;
            klickText = null; klickNummer = -1; klickPunkt = null; tippText = null; fokusKlick = false;
            ereignis = new Event();
        }

        public static string Bildschirm()
        {
            var zeilen = new List<string>();
            float? y = null;
            var zeile = new List<string>();
            foreach (var z in letzte.Where(z => z.Art == "Textfeld" || !string.IsNullOrWhiteSpace(z.Text)).OrderBy(z => MathF.Round(z.Rect.y)).ThenBy(z => z.Rect.x))
            {
                if (y != MathF.Round(z.Rect.y) && zeile.Count > 0) { zeilen.Add(string.Join("  ", zeile)); zeile.Clear(); }
                y = MathF.Round(z.Rect.y);
                zeile.Add(z.Art switch { "Knopf" => "[" + z.Text.Trim() + "]", "Textfeld" => "{" + z.Text + "}", _ => z.Text });
            }
            if (zeile.Count > 0) zeilen.Add(string.Join("  ", zeile));
            return string.Join("\n", zeilen);
        }

        static Rect AufBildschirm(Rect r)
        {
            var a = GUI.matrix.MultiplyPoint(new Vector3(r.x, r.y, 0));
            var b = GUI.matrix.MultiplyPoint(new Vector3(r.xMax, r.yMax, 0));
            return new Rect(a.x, a.y, b.x - a.x, b.y - a.y);
        }

        internal static void Zeichnen(Rect r, string art, string text) => jetzt.Add(new Zeichnung(AufBildschirm(r), art, text ?? ""));

        internal static bool Knopf(Rect r, string text)
        {
            text ??= "";
            Zeichnen(r, "Knopf", text);
            if (klickPunkt is Vector2 p && jetzt[^1].Rect.Contains(p)) { klickPunkt = null; return true; }
            if (klickText == null) return false;
            bool treffer = klickNummer >= 0
                ? text == klickText && jetzt.Count(z => z.Art == "Knopf" && z.Text == text) - 1 == klickNummer
                : text.Trim() == klickText.Trim() || text.Contains(klickText);
            if (treffer) klickText = null;
            return treffer;
        }

        internal static string Feld(Rect r, string text, int maxLength, out bool angeklickt)
        {
            var s = AufBildschirm(r);
            bool gemeint = fokus is Rect f && MathF.Abs(f.x - s.x) < 0.5f && MathF.Abs(f.y - s.y) < 0.5f && MathF.Abs(f.width - s.width) < 0.5f;
            angeklickt = gemeint && fokusKlick;
            if (gemeint && tippText != null)
            {
                text = maxLength > 0 && tippText.Length > maxLength ? tippText.Substring(0, maxLength) : tippText;
                tippText = null;
            }
            jetzt.Add(new Zeichnung(s, "Textfeld", text));
            return text;
        }
    }
}
