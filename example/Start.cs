// The start: does the mod loader's and the game's part. Writes the UserData config, loads the
// stand-in game's state, creates the mod and runs its frames; commands press keys, click
// buttons, type text, load scenes and wait.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using CMS21_Multiplayer;
using MelonLoader;
using UnityEngine;

namespace Beispiel
{
    public partial class Start
    {
        private readonly Mod mod = new Mod();
        private readonly List<string> log = new List<string>();
        private int szenen;
        private JunkyardGenerator schrottplatz;

        public Start(string ordner, string server, string token, string stand, string szene = "garage")
        {
            MelonLogger.Zeile += z => { lock (log) log.Add(z); };
            MelonUtils.UserDataDirectory = Path.Combine(ordner, "UserData");
            MelonUtils.GameDirectory = ordner;
            // Die Spielstaende des Spiels liegen beim Start-Ordner und ueberdauern so den Neustart.
            Application.persistentDataPath = Path.Combine(ordner, "Spieldaten");
            Directory.CreateDirectory(MelonUtils.UserDataDirectory);
            // Die Datei gehoert der Mod: nur server= und profil0= setzen oder anfuegen, der Rest bleibt.
            string cfg = Path.Combine(MelonUtils.UserDataDirectory, "CMS21_Multiplayer.cfg");
            var zeilen = new List<string>(File.Exists(cfg) ? File.ReadAllLines(cfg) : new[] { "# CMS21_Multiplayer" });
            foreach (var (k, v) in new[] { ("server", server), ("profil0", token) })
            {
                int i = zeilen.FindIndex(z => z.Split('=', 2)[0].Trim().Equals(k, StringComparison.OrdinalIgnoreCase));
                if (i < 0) zeilen.Add(k + "=" + v); else zeilen[i] = k + "=" + v;
            }
            File.WriteAllLines(cfg, zeilen);
            Spielstand.Laden(stand);
            mod.OnInitializeMelon();
            Szene(szene);
        }

        public void Szene(string name)
        {
            Steuerung.SzeneLaden(name);
            mod.OnSceneWasLoaded(szenen++, name);
            // Der Schrottplatz des Spiels stellt beim Laden seine Autos auf; beim Verlassen sind sie weg.
            if (schrottplatz != null) UnityEngine.Object.Destroy(schrottplatz.gameObject);
            schrottplatz = name == "Junkyard" ? new GameObject("Schrottplatz").AddComponent<JunkyardGenerator>() : null;
            schrottplatz?.Generate();
            Strecken.Laden(name);
            SzeneDesSpiels(name);
        }

        public void Frame()
        {
            Steuerung.FrameBeginn();
            mod.OnUpdate();
            mod.OnFixedUpdate();
            mod.OnLateUpdate();
            mod.OnGUI();
            Steuerung.FrameEnde();
            Spieluhr();
        }

        /// <summary>Frames in real time, about 30 a second.</summary>
        public void Warten(double sekunden)
        {
            var uhr = Stopwatch.StartNew();
            do { Frame(); Thread.Sleep(33); } while (uhr.Elapsed.TotalSeconds < sekunden);
        }

        /// <summary>Log lines since the last call.</summary>
        public List<string> Log()
        {
            lock (log) { var neu = new List<string>(log); log.Clear(); return neu; }
        }

        /// <summary>One command: taste F6 | taste strg+F8 | klick Text | fokus 0 | tippen Text | szene Name | warte 2
        /// | fahrzeug WS-K 101 | fahren 144 4 6000 0 | runde 10 | neustart | tuning WS-K 101.</summary>
        public void Befehl(string zeile)
        {
            var teile = zeile.Trim().Split(' ', 2);
            string arg = teile.Length > 1 ? teile[1] : "";
            switch (teile[0].ToLowerInvariant())
            {
                case "taste":
                    var k = arg.Split('+');
                    var taste = Enum.Parse<KeyCode>(k[^1], true);
                    Steuerung.Taste(taste, Array.Exists(k, x => x.Equals("strg", StringComparison.OrdinalIgnoreCase)), Array.Exists(k, x => x.Equals("umschalt", StringComparison.OrdinalIgnoreCase)));
                    break;
                case "klick": Steuerung.Klick(arg); break;
                case "fokus": Steuerung.Fokus(int.Parse(arg)); break;
                case "tippen": Steuerung.Tippen(arg); break;
                case "szene": Szene(arg); break;
                case "holen": case "parken": case "abnehmen": case "autokauf": case "auftrag": case "ablehnen": case "erneuern": case "abbauen": case "autoverkauf": case "abgeben": case "absagen":
                case "einkaufen": case "verkaufen": case "lackieren": case "ausrichten": case "scheinwerfer": case "speichern": Spielzug(teile[0].ToLowerInvariant(), arg); break;
                case "warte": Warten(double.Parse(arg, System.Globalization.CultureInfo.InvariantCulture)); return;
                case "fahrzeug": Strecken.Waehlen(arg); break;
                case "fahren": Strecken.Fahren(Zahlen(arg)); break;
                case "runde": Runde(Zahlen(arg)); break;
                case "neustart": Strecken.Neustart(); break;
                case "tuning": Strecken.Tuning(arg); break;
                default: throw new ArgumentException("Unbekannter Befehl: " + zeile);
            }
            Warten(0.3);
        }

        private static float[] Zahlen(string s) => Array.ConvertAll(s.Split(' ', StringSplitOptions.RemoveEmptyEntries), x => float.Parse(x, System.Globalization.CultureInfo.InvariantCulture));

        /// <summary>One lap of the race track in z[0] seconds, past z[1] checkpoints (all where not given); the game's clock times it.</summary>
        private void Runde(float[] z)
        {
            if (!Strecken.UhrLaeuft) { Strecken.Linie(); Warten(0.2); }
            Warten(z[0] / 2);
            Strecken.Checkpoints(z.Length > 1 ? (int)z[1] : -1);
            Warten(z[0] / 2);
            string runde = Strecken.Linie();
            lock (log) log.Add("Spiel: " + runde);
        }
    }

    public static class Programm
    {
        public static void Main(string[] args)
        {
            string stand = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "Spielstand.json");
            string server = Environment.GetEnvironmentVariable("CMS21_SERVER") ?? "http://127.0.0.1:5099";
            string token = Environment.GetEnvironmentVariable("CMS21_TOKEN") ?? "tok-anna";
            string ordner = Path.Combine(Path.GetTempPath(), "cms21-start-" + token);
            var start = new Start(ordner, server, token, stand);
            start.Warten(1);
            Ausgeben(start);
            string zeile;
            while ((zeile = Console.ReadLine()) != null)
            {
                if (zeile.Trim().Length == 0) continue;
                Console.WriteLine("> " + zeile);
                try { start.Befehl(zeile); }
                catch (Exception e) { Console.WriteLine("! " + e.Message); }
                Ausgeben(start);
            }
        }

        private static void Ausgeben(Start start)
        {
            Console.WriteLine("----- Bildschirm -----");
            Console.WriteLine(Steuerung.Bildschirm());
            Console.WriteLine("----- Log -----");
            foreach (var z in start.Log()) Console.WriteLine(z);
        }
    }
}
