/*
 * Records per-car driving runs, keyed by a setup signature, and persists them as JSON in the
 * MelonLoader user-data folder. Tick runs every frame on the race track or in the SpeedTrack
 * scene. It finds the vehicle controller, reads the setup once through SetupLesen, then samples
 * speed, pedals, rpm and limiter to track top speed, minimum speed, driven axles and the best
 * 0-100 and 100-200 km/h times. RundeZuEnde and VMaxZuEnde turn these values into a Lauf, file it
 * via Eintragen and reset with LaufNeu. SzeneGeladen must run on each scene change to drop the
 * cached vehicle.
 */
using MelonLoader;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using UnityEngine;
using VehiclePhysics;

namespace CMS21_Multiplayer
{
    // Zeiten von verschiedenen Einstellungen, je Auto, zum Spaeter-vergleichen:
    // Rundenzeit auf der Rennstrecke, Hoechsttempo auf der V-Max-Autobahn und die
    // Beschleunigung 0-100 und 100-200 km/h je Fahrt.
    //
    // Je Auto (Werkskennzeichen) eine Sammlung; je Einstellung ein Schluessel aus Achsuebersetzung,
    // Gaengen, Reifen, Leistung und Schaltung.
    internal static class Vergleich
    {
        /// <summary>
        /// One recorded run as stored in the JSON file; Datum is display text and Zeitpunkt holds
        /// DateTime ticks for ordering.
        /// </summary>
        public class Lauf
        {
            public string Datum = "";
            public long Zeitpunkt;
            public string Strecke = "";
            public long RundeMs;                  // 0 auf der V-Max-Autobahn
            public bool Stehend;                  // von der Startampel, nicht vergleichbar
            public bool Zwischenfall;             // Tempo fiel unter 15 km/h, nicht vergleichbar
            /// <summary>
            /// Only laps with a time, no standing start and no incident are comparable; JsonIgnore
            /// keeps this derived flag out of the file.
            /// </summary>
            [JsonIgnore] public bool Fliegend => RundeMs > 0 && !Stehend && !Zwischenfall;
            public float MaxKmh;
            public float B0_100;                  // Sekunden, 0 = auf der Fahrt nicht gemessen
            public float B100_200;
            // Grenze der V-Max-Fahrt: Begrenzer, ausgedreht oder zuletzt noch steigend
            public string Grenze = "";
            public float MaxRpm;
        }

        /// <summary>
        /// One distinct configuration of a car with its runs; Schluessel is built in SetupLesen and
        /// is what Eintragen matches on.
        /// </summary>
        public class Setup
        {
            public float Achse;
            public string Gaenge = "";            // Uebersetzungen: "2.76/1.86/..."
            public string Reifen = "";
            public float Ps;                      // aus der Leistung gerundet
            // "Automatik <Schaltdrehzahl>" oder "manuell"
            public string Schaltung = "";
            public List<Lauf> Laeufe = new List<Lauf>();
            public string Schluessel = "";        // Achse | Gaenge | Reifen | Ps | Schaltung
        }

        /// <summary>
        /// Per-car record, stored in the akten dictionary under the plate; the manual tyre choices
        /// here override the material detection in SetupLesen.
        /// </summary>
        public class Akte
        {
            public string Autoname = "";
            public string Modell = "";            // geladenes Modell, fuer die Setups vom Server
            public string Antrieb = "";           // Front, Heck oder Allrad
            public List<Setup> Setups = new List<Setup>();
            public string ReifenVorn = "";        // an diesem Auto gewaehlte Reifenart, leer = automatisch
            public string ReifenHinten = "";
        }

        /// <summary>
        /// Loaded lazily by Akten(); Speichern always writes the whole dictionary back.
        /// </summary>
        private static Dictionary<string, Akte> akten;   // Schluessel: Kennzeichen
        private static VPVehicleController auto;
        /// <summary>
        /// Unscaled time before which Tick will not search for the car again, so lookups happen at
        /// most once per second.
        /// </summary>
        private static float suchen;
        /// <summary>
        /// Set in Tick as soon as a steerable or non-steerable wheel shows drive torque; cleared
        /// only on scene load, not between runs.
        /// </summary>
        private static bool treibtVorn, treibtHinten;
        /// <summary>
        /// Setup of the car being measured; null after a read error or scene change, which blocks
        /// both Eintragen and MeldeSetup.
        /// </summary>
        private static Setup aktuell;
        private static float laufHoechst;
        private static string kennzeichen = "";
        private static string autoname = "";
        /// <summary>
        /// Kept so ReifenWaehlen can re-run SetupLesen with the same track label.
        /// </summary>
        private static string letzteStrecke = "";
        private static string modell = "";
        private static string reifenVornName = "";
        private static string reifenHintenName = "";

        // die auswaehlbaren Reifenarten: Schluessel im Setup-Text, Anzeige mit Faktor
        public static readonly (string key, string name, float faktor)[] ReifenArten =
        {
            ("", "automatisch", 0f),
            ("slick", "SLICK", 1.7f),
            ("race", "RACING", 1.3f),
            ("sport", "SPORT ULTRA", 1.2f),
            ("vintage_race", "CLASSIC RACE", 1.15f),
            ("standard", "SUMMER / ALL WEATHER", 1f),
            ("einfach", "ALL TERRAIN / CLASSIC", 0.95f),
        };

        /// <summary>
        /// A key that is not found gives the default tuple with a null name, so unknown keys and
        /// the empty key both return "automatisch"; "race" gives "RACING (1.30)" with an invariant
        /// decimal point.
        /// </summary>
        public static string ReifenName(string art)
        {
            var m = ReifenArten.FirstOrDefault(x => x.key == art);
            return m.name != null && m.key != "" ? FormattableString.Invariant($"{m.name} ({m.faktor:0.00})") : "automatisch";
        }

        // Reifen erkennen: die Oberflaeche folgt dem Material der Reifen-Objekte
        // (tire_slick, tire_race, tire_sport, tire_standard, ...), vorne und hinten getrennt.
        public static (string vorn, string hinten, string rohdaten) ReifenErkennen(VPVehicleController a)
        {
            var vorn = new List<string>();
            var hinten = new List<string>();
            var artRoh = new List<string>();
            try
            {
                // Searches the whole root hierarchy, including inactive objects, for objects named
                // exactly "tire".
                foreach (var n in a.transform.root.GetComponentsInChildren<Transform>(true))
                {
                    if (n.name != "tire") continue;
                    var mat = n.GetComponent<Renderer>()?.sharedMaterial?.name
                        ?? "";
                    // Strips the " (Instance)" suffix Unity adds to material copies and maps
                    // "tire_tread_" to "tire_", so both naming forms hit the same prefixes.
                    var k = mat.Replace(" (Instance)", "").ToLowerInvariant().Replace("tire_tread_", "tire_");
                    // "tire_vintage_race" must be tested before the plain "tire_vintage" branch,
                    // which would also match it; unrecognised materials give "".
                    var art = k.StartsWith("tire_slick") ? "slick"
                        : k.StartsWith("tire_vintage_race") ? "vintage_race" : k.StartsWith("tire_race") ? "race" : k.StartsWith("tire_sport") ? "sport"
                        : k.StartsWith("tire_standard") ? "standard"
                        : k.StartsWith("tire_4x4") || k.StartsWith("tire_vintage") ? "einfach" : "";
                    // Front or rear is decided by the tyre's local z relative to the car; z of
                    // exactly 0 counts as front.
                    var vorder = a.transform.InverseTransformPoint(n.position).z >= 0;
                    (vorder ? vorn : hinten).Add(art);
                    artRoh.Add(mat);   // Material-Rohname (Rohdaten)
                }
            }
            catch (Exception e) { artRoh.Add("Fehler " + e.Message); }
            // An axle gets a type only if all its tyres agree on a known one: ["race","race"]
            // gives "race", while ["race","sport"] or any "" gives "".
            string Eine(List<string> l) => l.Count > 0 && l.All(x => x != "" && x == l[0]) ? l[0] : "";
            return (Eine(vorn), Eine(hinten), string.Join(", ", artRoh.Distinct()));
        }

        // Reifenart am Auto waehlen: vorn oder hinten, zyklisch weiter
        public static void ReifenWaehlen(string kz, bool vorn)
        {
            // Plates without a record are ignored, so a car needs at least one recorded run before
            // its tyres can be chosen.
            if (string.IsNullOrEmpty(kz) || !Akten().TryGetValue(kz, out var akte)) return;
            string jetzt = vorn ? akte.ReifenVorn : akte.ReifenHinten;
            // Cycles through ReifenArten: "standard" at index 5 moves to "einfach", and "einfach"
            // wraps via 7 % 7 to "automatisch"; an unknown current key gives -1 and also lands on
            // index 0.
            int i = Array.FindIndex(ReifenArten, x => x.key == jetzt);
            string weiter = ReifenArten[(i + 1) % ReifenArten.Length].key;
            if (vorn) akte.ReifenVorn = weiter; else akte.ReifenHinten = weiter;
            Speichern();
            MelonLogger.Msg($"Vergleich: Reifen {(vorn ? "vorne" : "hinten")} fuer {kz} -> {ReifenName(weiter)}");
            // Only when the changed plate is the car being measured is the setup re-read, so its
            // key and tyre names reflect the new choice.
            if (kz == kennzeichen && auto != null) SetupLesen(letzteStrecke);   // Schluessel neu rechnen
        }

        private const string Datei = "CMS21_Multiplayer_vergleich.json";   // im UserData-Ordner
        private static string Pfad => Path.Combine(MelonUtils.UserDataDirectory, Datei);

        /// <summary>
        /// Reads the file once. A missing file, unreadable JSON or a JSON null leaves an empty
        /// dictionary, and later calls return the cached instance.
        /// </summary>
        public static Dictionary<string, Akte> Akten()
        {
            if (akten != null) return akten;
            try { akten = File.Exists(Pfad) ? JsonConvert.DeserializeObject<Dictionary<string, Akte>>(File.ReadAllText(Pfad)) : null; }
            catch (Exception e) { MelonLogger.Warning("Vergleich lesen: " + e.Message); }
            return akten ??= new Dictionary<string, Akte>();
        }

        /// <summary>
        /// Callers reach this only after Akten() has loaded the dictionary; write errors are logged
        /// and otherwise ignored.
        /// </summary>
        private static void Speichern()
        {
            try { File.WriteAllText(Pfad, JsonConvert.SerializeObject(akten, Formatting.Indented)); }
            catch (Exception e) { MelonLogger.Warning("Vergleich speichern: " + e.Message); }
        }

        // ---- Messung ----

        public static string Antrieb
            => treibtVorn && treibtHinten ? "Allrad" : treibtVorn ? "Front" : treibtHinten ? "Heck" : "";

        private static string szene = "";
        /// <summary>
        /// Clearing the car and the search time makes the next Tick look for the new vehicle at
        /// once; szene later decides V-Max mode.
        /// </summary>
        public static void SzeneGeladen(string name)
        {
            auto = null; suchen = 0;
            szene = name;
            aktuell = null; treibtVorn = treibtHinten = false;
            LaufNeu();
        }

        /// <summary>
        /// Resets only the per-run measurements; setup, plate and detected drivetrain stay, so
        /// several runs of one car share them.
        /// </summary>
        public static void LaufNeu()
        {
            // A best time of 0 means "not measured on this run".
            for (int i = 0; i < Baender.Length; i++) { misst[i] = false; beste[i] = 0f; }
            vorher = -1f; laufHoechst = 0f; laufMin = -1f;
            hoechstRpm = 0f; hoechstZunahme = 0f; hoechstImBegrenzer = false;
            // Starting at -10 s keeps the "limiter within the last 0.5 s" test false until the
            // limiter really fires.
            begrenzerZuletzt = -10f;
            verlauf.Clear();
        }

        // Baender (von, bis) in km/h; das Band ab 0 beginnt bei 1 km/h
        private static readonly (float unten, float oben)[] Baender = { (0, 100), (100, 200) };
        /// <summary>
        /// start holds each band's interpolated start time, beste the shortest completed duration
        /// per band.
        /// </summary>
        private static readonly float[] start = new float[2], beste = new float[2];
        private static readonly bool[] misst = new bool[2];
        /// <summary>
        /// vorher at -1 means no earlier sample, so the first frame cannot count as a band
        /// crossing.
        /// </summary>
        private static float vorher = -1f, laufMax = 0f;     // laufMax: hoechstes Tempo im laufenden Band

        private static float laufMin = -1f;                  // tiefstes Tempo der Fahrt
        private const float ZwischenfallV = 15f;             // darunter gilt die Runde als Zwischenfall
        /// <summary>
        /// Time at which the next speed sample is added to the history.
        /// </summary>
        private static float probeZeit = 0f;
        // Hoechstes Tempo mit Begrenzer-Angabe: Drehzahl und Zunahme am schnellsten Punkt
        private static float hoechstRpm = 0f, hoechstZunahme = 0f, abbruchZeit = 0f;
        private static float begrenzerZuletzt = -10f;   // Zeit, an der der Begrenzer zuletzt griff
        private static bool hoechstImBegrenzer = false;   // am schnellsten Punkt vor weniger als 0,5 s im/am Begrenzer
        /// <summary>
        /// Samples taken every 0.25 s; anything older than 2 s is dropped. Used for the speed gain
        /// at the top-speed point.
        /// </summary>
        private static readonly Queue<(float zeit, float kmh)> verlauf = new Queue<(float, float)>();   // letzte zwei Sekunden

        public static void Tick()
        {
            // The SpeedTrack scene is treated as the V-Max run; elsewhere measuring needs
            // Rennstrecke.AufStrecke.
            bool vmax = szene == "SpeedTrack";
            if (!Rennstrecke.AufStrecke && !vmax) return;
            if (auto == null)
            {
                if (Time.unscaledTime < suchen) return;
                suchen = Time.unscaledTime + 1f;
                // Auf der V-Max wird das Auto in der Szene gesucht, sonst am Fahrer-Auto
                auto = vmax
                    ? UnityEngine.Object.FindObjectOfType(UnhollowerRuntimeLib.Il2CppType.Of<VPVehicleController>())?.TryCast<VPVehicleController>()
                    : Rennstrecke.Auto?.GetComponent<VPVehicleController>();
                // With no car found, the next attempt waits for the one-second interval.
                if (auto == null) return;
                // The setup is read once per found car, labelled by the mode.
                SetupLesen(vmax ? "V-Max" : "Rennstrecke");
            }
            var data = auto.data;
            if (data == null) return;
            // VehicleData.Speed ist m/s * 1000
            float kmh = Mathf.Abs(data.Get(Channel.Vehicle, VehicleData.Speed) / 1000f * 3.6f);
            // Pedal inputs are divided by 10000, so the checks below compare them to fractions
            // such as 0.9 and 0.1.
            float gas = data.Get(Channel.Input, InputData.Throttle) / 10000f;
            float bremse = data.Get(Channel.Input, InputData.Brake) / 10000f;
            float zeit = Time.time;
            // VehicleData.EngineRpm ist 1/min * 1000
            float begrenzer = data.Get(Channel.Vehicle, VehicleData.EngineLimiter);
            float rpm = data.Get(Channel.Vehicle, VehicleData.EngineRpm) / 1000f;
            // Any non-zero limiter reading stamps the time for the 0.5 s window below.
            if (begrenzer != 0) begrenzerZuletzt = zeit;
            // Verlauf: je Viertelsekunde ein Wert, die letzten zwei Sekunden
            if (zeit >= probeZeit)
            {
                probeZeit = zeit + 0.25f;
                verlauf.Enqueue((zeit, kmh));
                while (verlauf.Count > 0 && verlauf.Peek().zeit < zeit - 2f) verlauf.Dequeue();
            }
            // The first sample initialises the minimum, which later decides the under-15-km/h
            // incident.
            laufMin = laufMin < 0 ? kmh : Mathf.Min(laufMin, kmh);
            // Tempo-Hoechstwert der Fahrt
            if (kmh > laufHoechst)
            {
                // Engine data is captured only when a new top speed is reached, so it describes
                // the fastest point of the run.
                laufHoechst = kmh;
                // Motordaten zu diesem Tempo festhalten fuer die Grenze: Drehzahl, Begrenzer, Zunahme
                hoechstRpm = rpm;
                var motor = auto.engine;
                // The limit is the limiter's maximum if it is active and positive, otherwise
                // maxRpm, otherwise 0 with no engine.
                float begrenzt = motor != null && motor.rpmLimiter && motor.rpmLimiterMax > 0
                               ? motor.rpmLimiterMax
                               : (motor?.maxRpm ?? 0f);
                // Counts as limited if the limiter fired in the last 0.5 s or rpm reached 98.5% of
                // the limit; at 7000 rpm that threshold is 6895.
                hoechstImBegrenzer = zeit - begrenzerZuletzt < 0.5f || (begrenzt > 0 && rpm >= begrenzt * 0.985f);
                // Speed gain per second against the oldest sample in the queue, only when it is
                // over 0.5 s old: 246 km/h 1.6 s ago and 250 now gives 2.5 km/h per s, which
                // reports "steigend".
                if (verlauf.Count > 0 && zeit - verlauf.Peek().zeit > 0.5f)
                    hoechstZunahme = (kmh - verlauf.Peek().kmh) / (zeit - verlauf.Peek().zeit);
            }

            // Full throttle means at least 0.9 with brake under 0.1; only then are driven wheels
            // and band starts checked.
            bool wirdAngetrieben = gas >= 0.9f && bremse < 0.1f;   // nur bei durchgetretenem Gas auf Antrieb pruefen
            // Above 5 km/h, a wheel with over 1 of drive torque marks its axle as driven;
            // steerable wheels count as front.
            if (wirdAngetrieben && kmh > 5f && auto.wheelState != null)
                for (int i = 0; i < auto.wheelState.Length; i++)
                    if (auto.wheelState[i] != null && auto.wheelState[i].driveTorque > 1f)
                    {
                        if (auto.wheelState[i].steerable) treibtVorn = true; else treibtHinten = true;
                    }
            // Abbruch: Fuss vom Gas, Bremse oder das Tempo faellt unter das bisherige Hoechsttempo des Bandes
            bool fliegend = wirdAngetrieben;
            // Accumulates time off full throttle and drops back to 0 on any driven frame.
            abbruchZeit = fliegend ? 0f : abbruchZeit + Time.deltaTime;
            // A measurement aborts after 0.3 s off full throttle, on braking, or when speed falls
            // more than 3 km/h below the band's top: a top of 150 and 146.9 now aborts.
            bool abgebrochen = abbruchZeit > 0.3f || bremse >= 0.1f || kmh < laufMax - 3f;
            // A crossing needs the previous frame's speed.
            if (vorher >= 0)
            {
                for (int i = 0; i < Baender.Length; i++)
                {
                    var (unten, oben) = Baender[i];
                    // An aborted measurement ends without keeping a time.
                    if (misst[i] && abgebrochen) { misst[i] = false; }
                    // The 0-100 band starts on crossing 1 km/h (for example 0.4 then 1.3), the
                    // other band on crossing its lower limit.
                    bool war = unten <= 0 ? vorher < 1f && kmh >= 1f : vorher < unten && kmh >= unten;
                    if (!misst[i] && war && fliegend)
                    {
                        float g = unten <= 0 ? 1f : unten;
                        // The start is interpolated between the previous frame and this one, not
                        // taken at frame time.
                        start[i] = Zwischen(vorher, kmh, g, zeit - Time.deltaTime, zeit);
                        // laufMax restarts at the current speed, so the drop test is relative to
                        // this band.
                        misst[i] = true; laufMax = kmh;
                    }
                    else if (misst[i] && vorher < oben && kmh >= oben)
                    {
                        // Duration is the interpolated time of crossing the upper limit minus the
                        // interpolated start.
                        float sek = Zwischen(vorher, kmh, oben, zeit - Time.deltaTime, zeit) - start[i];
                        misst[i] = false;
                        // Times of 0.5 s or less are discarded, and a time replaces the best only
                        // if it is shorter.
                        if (sek > 0.5f && (beste[i] <= 0 || sek < beste[i])) beste[i] = sek;   // zu kurze Werte zaehlen nicht, bester Wert bleibt
                    }
                }
            }
            // laufMax is shared by both bands and only rises while at least one band is measuring.
            if (misst.Any(m => m)) laufMax = Mathf.Max(laufMax, kmh);
            vorher = kmh;
        }

        /// <summary>
        /// Linear interpolation of the crossing time: 98 to 102 km/h between 10.0 and 10.1 s
        /// crosses 100 at 10.05 s; a gain under 0.01 gives t1, and the clamp keeps the result
        /// inside the frame.
        /// </summary>
        private static float Zwischen(float v0, float v1, float grenze, float t0, float t1)
            => v1 - v0 < 0.01f ? t1 : t0 + (t1 - t0) * Mathf.Clamp01((grenze - v0) / (v1 - v0));

        // Setup-Schluessel, Reifen und Protokollzeile fuellen - bei Fehlern kein aktuelles Setup
        private static void SetupLesen(string strecke)
        {
            // Any exception in the block clears aktuell, so no runs are filed under a half-read
            // setup.
            try
            {
            var loader = Rennstrecke.FahrerLader();
            // The plate comes from the loader's licence data and becomes "" when it is missing.
            kennzeichen = Spiel.Werkskennzeichen(loader?.LicensePlatesData) ?? "";
            autoname = Spiel.SpielAutoname(loader?.carToLoad ?? "");

            var boxen = auto.gearbox;
            var diff = auto.differential;
            // With no gearbox the gear list is empty, giving an empty gear string in the key.
            var gaenge = boxen?.forwardGearRatios?.ToArray() ?? Array.Empty<float>();
            var achse = diff?.gearRatio ?? 0f;
            var rad = loader?.WheelsData?.Wheels;
            string reifen = "";
            if (rad != null)
            {
                var tv = new List<string>();
                for (int i = 0; i < rad.Length; i++)
                    if (rad[i] != null) tv.Add($"{Spiel.Teilname(rad[i].Tire ?? "")} {rad[i].Width}/{rad[i].Profile} R{rad[i].Size}");
                // Identical tyre descriptions are grouped with a count prefix, such as four equal
                // wheels becoming "4x <name> <width>/<profile> R<size>".
                reifen = string.Join(", ", tv.GroupBy(x => x).Select(x => $"{x.Count()}x {x.Key}"));
            }

            letzteStrecke = strecke;   // fuer ReifenWaehlen
            var r = ReifenErkennen(auto);
            string[] art = new string[2];
            // On a car's first run there is no record yet, so only detection applies.
            Akten().TryGetValue(kennzeichen ?? "", out var akte);
            // von Hand gewaehlte Reifenart hat Vorrang vor der Erkennung
            string gewaehlt (string erkannt, string hand) => akte != null && hand != "" ? hand : erkannt;
            art[0] = gewaehlt(r.vorn, akte?.ReifenVorn); art[1] = gewaehlt(r.hinten, akte?.ReifenHinten);
            // When either axle has a type, the tyre text is replaced by a front/rear description;
            // an axle without a type falls back to the first wheel's part name marked "laut
            // Spiel".
            if (art[0] != "" || art[1] != "")
            {
                var teil = rad != null && rad.Length > 0 && rad[0] != null ? Spiel.Teilname(rad[0].Tire ?? "") : "?";
                reifen = $"vorne {(art[0] == "" ? $"{teil} laut Spiel" : ReifenName(art[0]))}, hinten {(art[1] == "" ? $"{teil} laut Spiel" : ReifenName(art[1]))}";
            }
            MelonLogger.Msg($"Vergleich: Reifen erkannt vorne '{r.vorn}', hinten '{r.hinten}' (Material {r.rohdaten})" + (akte != null && (akte.ReifenVorn != "" || akte.ReifenHinten != "") ? $", von Hand vorne '{akte.ReifenVorn}', hinten '{akte.ReifenHinten}'" : ""));

            // Counts as automatic for a gearbox of type Automatic or one with autoShift; the shift
            // rpm is read from the matching field.
            bool automat = boxen != null && (boxen.type == Gearbox.Type.Automatic || boxen.autoShift);
            float drehzahl = boxen == null ? 0f : boxen.type == Gearbox.Type.Automatic ? boxen.automaticGearUpRevs : boxen.autoShiftUpRevs;
            // Power is rounded to the nearest 5 for the key: 243 becomes 245.
            float ps = Getriebe.LeistungsSpitze(auto).Item1;

            var neu = new Setup
            {
                Achse = achse,
                Gaenge = string.Join("/", gaenge.Select(x => x.ToString("0.00", CultureInfo.InvariantCulture))),
                Reifen  = reifen, Ps = Mathf.Round(ps / 5f) * 5f,
                Schaltung = automat ? $"Automatik {drehzahl:0}" : "manuell",
            };
            // Built with invariant culture; any difference in axle, gears, tyre text, power or
            // shifting gives a new key and so a new Setup entry.
            neu.Schluessel = FormattableString.Invariant($"{neu.Achse:0.00}|{neu.Gaenge}|{neu.Reifen}|{neu.Ps:0}|{neu.Schaltung}");
            aktuell = neu;
            string reifenDaten = rad != null && rad.Length > 0 && rad[0] != null ? Spiel.Teilname(rad[0].Tire ?? "") : "";
            // Names sent with MeldeSetup: the chosen type's name, or the game's part name when
            // none is set.
            reifenVornName = art[0] == "" ? reifenDaten : ReifenName(art[0]);
            reifenHintenName = art[1] == "" ? reifenDaten : ReifenName(art[1]);
            modell = loader?.carToLoad ?? "";
            // Public copies of plate and key for code outside this class.
            LetztesAuto = kennzeichen;
            AktuellerSchluessel = neu.Schluessel;
            MelonLogger.Msg($"Vergleich: {autoname} ({kennzeichen}) auf {strecke} - Achse {achse:0.00}, Gaenge {neu.Gaenge}, Reifen {neu.Reifen}, {ps:0} PS, {neu.Schaltung}");
            }
            catch (Exception e) { MelonLogger.Warning($"Vergleich Setup: {e.Message}"); aktuell = null; }
        }

        public static string LetztesAuto = "";
        public static string AktuellerSchluessel = "";   // Setup des laufenden Autos

        private static void Eintragen(Lauf lauf)
        {
            // Nothing is filed without a read setup and a plate.
            if (aktuell == null || string.IsNullOrEmpty(kennzeichen)) return;
            var akten = Akten();
            // The car's record is created on its first filed run.
            if (!akten.TryGetValue(kennzeichen, out var akte)) akten[kennzeichen] = akte = new Akte();
            akte.Autoname = autoname;
            if (modell != "") akte.Modell = modell;   // ohne geladenes Modell bleibt der Altwert
            if (Antrieb != "") akte.Antrieb = Antrieb;   // ohne erkannten Antrieb bleibt der Altwert

            // A setup with an equal key is reused; otherwise the current Setup object itself is
            // stored.
            var zugehoerig = akte.Setups.FirstOrDefault(s => s.Schluessel == aktuell.Schluessel);
            if (zugehoerig == null) akte.Setups.Add(zugehoerig = aktuell);
            zugehoerig.Laeufe.Add(lauf);
            // At most 30 runs are kept per setup, the oldest dropped first.
            if (zugehoerig.Laeufe.Count > 30) zugehoerig.Laeufe.RemoveAt(0);
            // Moving the setup to the end keeps the list in order of last use; AlleLaden takes its
            // power from the last entry.
            akte.Setups.Remove(zugehoerig); akte.Setups.Add(zugehoerig);   // nach hinten = zuletzt genutzt
            Speichern();
            // The lap text appears only for race-track runs, which have a lap time.
            string zeile = lauf.RundeMs > 0
                ? $"Runde {Rennstrecke.Zeit(lauf.RundeMs)}" + (lauf.Stehend ? " (stehender Start)" : lauf.Zwischenfall ? $" (Zwischenfall: Tempo fiel auf {laufMin:0} km/h)" : "") + ", "
                : "";
            MelonLogger.Msg($"Vergleich: {autoname} {lauf.Strecke} {zeile}max {lauf.MaxKmh:0} km/h" + (lauf.RundeMs > 0 ? "" : $" ({lauf.Grenze}, {lauf.MaxRpm:0} U/min, zuletzt +{hoechstZunahme:0.0} km/h je s)") + $", 0-100 {Sek(lauf.B0_100)}, 100-200 {Sek(lauf.B100_200)} - Einstellung {zugehoerig.Schluessel}");
        }

        /// <summary>
        /// Zero or negative values show as "-".
        /// </summary>
        public static string Sek(float s) => s > 0 ? $"{s:0.00} s" : "-";

        // Zeiten der anderen Einstellungen des Autos (vom Server, zum Vergleich).
        public static volatile SetupVergleichInfo Alle;        // Antwort des Servers
        public static volatile string AlleStand = "";          // Fehlermeldung, "laedt"

        // einmal holen je Auto + Modus; neu = true nach einem gemeldeten Lauf (Zeiten sind neu)
        private static string alleFuer = "";
        public static void AlleLaden(string kz, bool nurModell, bool neu)
        {
            // The model is only known after Eintragen has filed a run that had one.
            if (!Akten().TryGetValue(kz ?? "", out var akte) || string.IsNullOrEmpty(akte.Modell))
            { AlleStand = "Erst eine Runde mit diesem Auto fahren (Modell noch unbekannt)."; return; }
            // Power of the most recently used setup, 0 if there is none.
            int ps = (int)(akte.Setups.LastOrDefault()?.Ps ?? 0);
            // Same car, mode, drive and power are not fetched again unless neu is set and a result
            // exists or a load is running; after an error it retries.
            string suche = $"{kz}|{nurModell}|{akte.Antrieb}|{ps}";
            if (!neu && suche == alleFuer && (Alle != null || AlleStand == "laedt")) return;
            // The state is set before the task starts, so repeated calls during loading return
            // early.
            alleFuer = suche; AlleStand = "laedt";
            int profil = Spiel.Profil();
            // A negative profile means no token is looked up.
            var token = profil >= 0 ? Konfig.TokenFuer(profil) : null;
            if (token == null) { AlleStand = "Ohne Token keine Verbindung zum Server."; return; }
            // Copied into locals so the task does not read the record later.
            var modell = akte.Modell; var antrieb = akte.Antrieb;
            Task.Run(async () => {
                // Always asks for the track "Race_track_1"; on failure the previous Alle is kept
                // and only the status shows the error.
                try { Alle = await Api.Setups(token, "Race_track_1", modell, antrieb, ps, nurModell); AlleStand = ""; }
                catch (Exception ex) { AlleStand = $"Server: {ex.Message}"; MelonLogger.Warning($"Setups laden: {ex.Message}"); }
            });
        }

        // Setup und Messwerte der laufenden Fahrt zum Mitschicken: Schluessel, Reifen,
        // Leistung, Art der Runde, 0-100/100-200 und auf der V-Max die Grenze am schnellsten Punkt.
        public static Dictionary<string, object> MeldeSetup(bool vmax)
        {
            // Kein Setup ohne Messung (aktuell == null nach Lesefehler)
            if (aktuell == null) return null;
            // A standing start applies only off the V-Max track.
            bool stehend = !vmax && Rennstrecke.StehenderStart;
            // Incident means the run's minimum speed fell below 15 km/h without a standing start;
            // a minimum of -1 means no sample yet.
            bool zwischenfall = !vmax && !stehend && laufMin >= 0f && laufMin < ZwischenfallV;
            var daten = new Dictionary<string, object>
            {
                ["schluessel"] = aktuell.Schluessel,
                ["achse"] = Math.Round(aktuell.Achse, 3), ["gaenge"] = aktuell.Gaenge,
                ["reifen_vorn"] = reifenVornName, ["reifen_hinten"] = reifenHintenName,
                ["ps"] = (int)aktuell.Ps, ["schaltung"] = aktuell.Schaltung, ["antrieb"] = Antrieb,
                ["art"] = stehend ? "start" : zwischenfall ? "zwischenfall" : "fliegend",
                ["b0_100"] = Math.Round(beste[0], 2), ["b100_200"] = Math.Round(beste[1], 2),
            };
            if (vmax)
            {
                // "steigend" needs a gain of at least 1 km/h per second at the top-speed point;
                // otherwise it is "ausgedreht" unless the limiter applied.
                daten["grenze"] = hoechstImBegrenzer ? "Begrenzer"
                                : hoechstZunahme >= 1f ? "steigend" : "ausgedreht";
                daten["max_rpm"] = Math.Round(hoechstRpm);
            }
            return daten;
        }

        // Runde auf der Rennstrecke mit Setup und Messwerten ins Protokoll aufnehmen
        public static void RundeZuEnde(long zeitMs, float maxTempo)
        {
            // maxTempo arrives in m/s and is stored in km/h; the incident rule matches MeldeSetup.
            Eintragen(new Lauf
            {
                Datum = DateTime.Now.ToString("dd.MM. HH:mm"), Zeitpunkt = DateTime.Now.Ticks, Strecke = "Rennstrecke", RundeMs = zeitMs,
                Stehend = Rennstrecke.StehenderStart,
                Zwischenfall = !Rennstrecke.StehenderStart && laufMin >= 0f && laufMin < ZwischenfallV,
                MaxKmh = maxTempo * 3.6f, B0_100 = beste[0], B100_200 = beste[1],
            });
            // Resetting after filing makes every lap measured from scratch.
            LaufNeu();
        }

        public static void VMaxZuEnde(int kmh)
        {
            // Returns only when neither on SpeedTrack nor holding a setup; Eintragen still needs
            // aktuell to file anything.
            if (szene != "SpeedTrack" && aktuell == null) return;
            Eintragen(new Lauf
            {
                Datum = DateTime.Now.ToString("dd.MM. HH:mm"), Zeitpunkt = DateTime.Now.Ticks,
                Strecke = "V-Max", MaxKmh = kmh,
                B0_100 = beste[0], B100_200 = beste[1],
                // Grenze der Fahrt: am schnellsten Punkt im/am Begrenzer, noch steigend oder ausgedreht
                Grenze = hoechstImBegrenzer ? "Begrenzer" : hoechstZunahme >= 1f ? "steigend" : "ausgedreht", MaxRpm = hoechstRpm,
            });
            LaufNeu();
        }

        // Hoechstes Tempo (m/s) der letzten fuenf Runden dieses Autos, mindestens das dieser Runde
        public static float HoechstesTempo(float dieseRunde)
        {
            // Without a record the given speed is returned unchanged.
            if (string.IsNullOrEmpty(kennzeichen) || !Akten().TryGetValue(kennzeichen, out var akte)) return dieseRunde;
            // Only laps (with a lap time) from all setups, ordered by their tick timestamps.
            var letzt = akte.Setups.SelectMany(s => s.Laeufe).Where(l => l.RundeMs > 0)
                                   .OrderBy(l => l.Zeitpunkt).ToList();
            // Takes the last five laps, converts km/h back to m/s and returns at least dieseRunde;
            // with no laps the maximum is 0.
            return Math.Max(letzt.Skip(Math.Max(0, letzt.Count - 5)).Select(l => l.MaxKmh / 3.6f)
                                 .DefaultIfEmpty(0f).Max(), dieseRunde);
        }

        // Runden von Einstellungen mit gleichen Reifen und gleicher Leistung und aehnlicher
        // Gesamtuebersetzung im ersten und letzten Gang: Median der fliegend gefahrenen Runden
        private static bool Nah(float a, float b) => Math.Abs(a - b) / b <= 0.04f;
        /// <summary>
        /// Nah accepts a difference of up to 4% of b: with an axle of 3.5 and a first gear of 3.0
        /// the overall ratio is 10.5, and a stored 10.8 differs by 2.9% and matches.
        /// </summary>
        public static (long ms, int anzahl) GefahreneRunden(float achse, float[] gaenge)
        {
            // At least two gears and a current setup are needed to compare first and last gear.
            if (aktuell == null || gaenge.Length < 2 || string.IsNullOrEmpty(kennzeichen)
                || !Akten().TryGetValue(kennzeichen, out var akte)) return (0, 0);
            var fliegend = new System.Collections.Generic.List<long>();
            foreach (var s in akte.Setups)
            {
                if (s.Reifen != aktuell.Reifen || s.Ps != aktuell.Ps) continue;
                // Stored gear text is split and parsed with a dot as the decimal separator; parts
                // that fail to parse become 0.
                var g = s.Gaenge.Split('/').Select(x => float.TryParse(x.Replace(',', '.'),
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : 0f).ToArray();
                if (g.Length != gaenge.Length || !Nah(s.Achse * g[0], achse * gaenge[0])
                                              || !Nah(s.Achse * g[g.Length - 1], achse * gaenge[gaenge.Length - 1])) continue;
                // Only comparable laps (fliegend) enter the median.
                fliegend.AddRange(s.Laeufe.Where(l => l.Fliegend).Select(l => l.RundeMs));
            }
            fliegend.Sort();
            // Returns the median lap time in ms and the number of laps behind it, or (0, 0).
            return fliegend.Count == 0 ? (0, 0) : (Median(fliegend), fliegend.Count);
        }

        /// <summary>
        /// Expects sorted input; an even count averages the two middle values with integer
        /// division, so 61000 and 62000 give 61500.
        /// </summary>
        public static long Median(List<long> sortiert)
        {
            int n = sortiert.Count;
            if (n == 0) return 0;
            return n % 2 == 1 ? sortiert[n / 2] : (sortiert[n / 2 - 1] + sortiert[n / 2]) / 2;
        }
    }
}
