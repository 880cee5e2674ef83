/*
 * Answers which cars and engines a part fits, using two JSON resources embedded in the assembly.
 * It also keeps a line-based key=value settings file in the MelonLoader UserData folder, and
 * stores open trade ids with a numeric uid in a second text file there. Kompatibilitaet loads its
 * data on first use, builds three reverse indexes (engine, part and rim to car names) and caches
 * every text list it builds. Konfig.Laden fills the Konfig properties from the file; each setter
 * updates its property and then rewrites only its own line through Schreiben. Offen reads and
 * rewrites its whole file under one lock on every change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MelonLoader;
using Newtonsoft.Json;

namespace CMS21_Multiplayer
{
    /// <summary>
    /// Welche Autos und Motoren zu einem Teil passen, aus den mitgelieferten Fahrzeug- und Teiledaten.
    /// </summary>
    internal static class Kompatibilitaet
    {

        /// <summary>
        /// One car record from the vehicle resource: its display name, the engine ids it ships
        /// with, the part-set ids it uses, and its rim ids mapped to a diameter.
        /// </summary>
        private class Auto
        {
            [JsonProperty("name")]
            public string Name;
            [JsonProperty("motoren")]
            public List<string> Motoren;
            [JsonProperty("saetze")]
            public List<string> Saetze;
            /// <summary>
            /// Rim id to diameter in inches. A value of 0 or less adds the plain car name to the
            /// rim index, without a size suffix.
            /// </summary>
            [JsonProperty("felgen")]
            public Dictionary<string, int> Felgen;
        }

        /// <summary>
        /// Car id to record. It stays null until Laden runs, and Laden uses that null to detect its
        /// first call.
        /// </summary>
        private static Dictionary<string, Auto> autos;
        /// <summary>
        /// Engine id to the distinct names of cars that have that engine, filled by Laden.
        /// </summary>
        private static Dictionary<string, List<string>> autosJeMotor;
        /// <summary>
        /// Part id to car names. It is built indirectly: each car's part-set ids are resolved
        /// through the part-set resource.
        /// </summary>
        private static Dictionary<string, List<string>> autosJeTeil;
        /// <summary>
        /// Rim id to car labels, where each label carries the diameter when it is positive, e.g.
        /// "Foo (17 Zoll)".
        /// </summary>
        private static Dictionary<string, List<string>> autosJeFelge;
        /// <summary>
        /// Cache of Zu results, keyed by kind, base part id and a tuning marker. It is never
        /// cleared, and callers receive the cached list instance itself.
        /// </summary>
        private static readonly Dictionary<string, List<string>> zeilen = new Dictionary<string, List<string>>();

        /// <summary>
        /// Builds all lookup tables once; every public method calls this before reading them.
        /// </summary>
        private static void Laden()
        {
            // Appends a car name under key u, creating the list on first use and skipping names
            // already present, so every index list holds distinct entries.
            void Dazu(Dictionary<string, List<string>> t, string u, string auto)
            {
                List<string> v;
                if (!t.TryGetValue(u, out v))
                {
                    t[u] = v = new List<string>();
                }
                if (!v.Contains(auto))
                {
                    v.Add(auto);
                }
            }
            if (autos != null)
            {
                return;
            }
            // The empty table is assigned before reading. A failing read therefore still leaves
            // autos non-null, so no retry happens and every lookup just finds nothing.
            autos = new Dictionary<string, Auto>();
            try
            {
                // A missing resource makes the StreamReader constructor throw; the catch below
                // logs that and continues with the empty table.
                using var strom = typeof(Kompatibilitaet).Assembly.GetManifestResourceStream("Fahrzeugmotoren.json");
                using var leser = new StreamReader(strom);
                autos = JsonConvert.DeserializeObject<Dictionary<string, Auto>>(leser.ReadToEnd());
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Fahrzeugmotoren nicht lesbar: " + ex.Message);
            }
            // Part-set id to part ids. It stays empty if its resource cannot be read, and then the
            // part index gets no entries.
            var saetze = new Dictionary<string, List<string>>();
            try
            {
                using var strom = typeof(Kompatibilitaet).Assembly.GetManifestResourceStream("Teilesaetze.json");
                using var leser = new StreamReader(strom);
                saetze = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(leser.ReadToEnd());
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Teilesaetze nicht lesbar: " + ex.Message);
            }
            autosJeMotor = new Dictionary<string, List<string>>();
            autosJeTeil = new Dictionary<string, List<string>>();
            autosJeFelge = new Dictionary<string, List<string>>();
            // The indexes store auto.Name, the display name, not the dictionary key, so they
            // return names ready for display.
            foreach (KeyValuePair<string, Auto> eintrag in autos)
            {
                var auto = eintrag.Value;
                // Null lists in the JSON are treated as empty, so cars with missing fields are
                // still indexed for the fields they do have.
                foreach (var m in auto.Motoren ?? new List<string>())
                {
                    Dazu(autosJeMotor, m, auto.Name);
                }
                foreach (var ts in auto.Saetze ?? new List<string>())
                {
                    // Part-set ids that the part-set resource does not define are skipped
                    // silently.
                    if (!saetze.TryGetValue(ts, out var z))
                    {
                        continue;
                    }
                    foreach (var t in z)
                    {
                        Dazu(autosJeTeil, t, auto.Name);
                    }
                }
                foreach (KeyValuePair<string, int> felge in auto.Felgen ?? new Dictionary<string, int>())
                {
                    // Example: car "Foo" with Felgen {"rim_5": 17} stores "Foo (17 Zoll)" under
                    // rim_5; with 0 it stores just "Foo".
                    Dazu(autosJeFelge, felge.Key, felge.Value > 0 ? $"{auto.Name} ({felge.Value} Zoll)" : auto.Name);
                }
            }
        }

        /// <summary>
        /// Maps a car id to its display name, returning null for a null or unknown id.
        /// </summary>
        public static string AutoName(string carId)
        {
            Laden();
            return carId == null || !autos.TryGetValue(carId, out Auto a) ? null : a.Name;
        }

        /// <summary>
        /// Removes duplicates, sorts by the current culture and caps the count. Example: 9 names
        /// with hoechstens 6 give the first 6 joined by ", " plus " und 3 weitere".
        /// </summary>
        private static string Aufzaehlen(IEnumerable<string> namen, int hoechstens)
        {
            List<string> l = namen.Distinct().OrderBy(n => n, StringComparer.CurrentCulture).ToList();
            return l.Count > hoechstens ? string.Join(", ", l.Take(hoechstens)) + $" und {l.Count - hoechstens} weitere" : string.Join(", ", l);
        }

        /// <summary>
        /// Returns raw car display names for a part, with no text around them. It follows the same
        /// branch order as Zu, minus the rim and tire cases.
        /// </summary>
        public static List<string> AutoNamen(string teilId)
        {
            var namen = new List<string>();
            if (string.IsNullOrEmpty(teilId))
            {
                return namen;
            }
            // The tuning flag is read from the original id before teilId is replaced by
            // Spiel.TuningGrund.
            var tuning = Spiel.IstTuningVariante(teilId);
            teilId = Spiel.TuningGrund(teilId);
            Laden();
            // "car_" ids name their car before the first dash. For example "car_abc-hood" resolves
            // through AutoName("car_abc"); i > 0 excludes a dash at position 0.
            int i = teilId.IndexOf('-');
            if (teilId.StartsWith("car_") && i > 0)
            {
                var n = AutoName(teilId.Substring(0, i));
                if (n != null)
                {
                    namen.Add(n);
                }
                return namen;
            }
            if (teilId.StartsWith("engine_"))
            {
                if (autosJeMotor.TryGetValue(teilId, out var m))
                {
                    namen.AddRange(m);
                }
                return namen.Distinct().ToList();
            }
            // For ordinary parts, cars come first from every engine that Motorvorlagen.MotorenMit
            // lists for the part, then from the part-set index.
            foreach (var v in Motorvorlagen.MotorenMit(teilId))
            {
                if (autosJeMotor.TryGetValue(v, out var m))
                {
                    namen.AddRange(m);
                }
            }
            if (autosJeTeil.TryGetValue(teilId, out var l))
            {
                namen.AddRange(l);
            }
            // Tuning variants also pick up every car listed under the fixed key
            // "tarczaHamulcowa_1".
            if (tuning && autosJeTeil.TryGetValue("tarczaHamulcowa_1", out var b))
            {
                namen.AddRange(b);
            }
            return namen.Distinct().ToList();
        }

        /// <summary>
        /// Builds the German display lines for a part of kind art. Kinds "car" and "money" get a
        /// fresh empty list that is not cached.
        /// </summary>
        public static List<string> Zu(string art, string teilId)
        {
            if (string.IsNullOrEmpty(teilId) || art == "car" || art == "money")
            {
                return new List<string>();
            }
            var tuning = Spiel.IstTuningVariante(teilId);
            teilId = Spiel.TuningGrund(teilId);
            // Example key: art "part" with a tuning variant gives "part|<base id>|tuning", so a
            // variant and its base part are cached separately.
            string schluessel = art + "|" + teilId + (tuning ? "|tuning" : "");
            // A cache hit returns before Laden, so the tables are read only when a key is new.
            if (zeilen.TryGetValue(schluessel, out List<string> alt))
            {
                return alt;
            }
            Laden();
            var passt = new List<string>();
            int i = teilId.IndexOf('-');
            if (teilId.StartsWith("car_") && i > 0)
            {
                var n = AutoName(teilId.Substring(0, i));
                if (n != null)
                {
                    passt.Add("Passt an: " + n);
                }
            }
            else if (teilId.StartsWith("engine_"))
            {
                if (autosJeMotor.TryGetValue(teilId, out var l))
                {
                    // Shows the count of distinct cars and at most 8 names.
                    passt.Add(string.Format("Serienmässig in {0} Auto(s): ", l.Distinct().Count()) + Aufzaehlen(l, 8));
                }
            }
            else if (teilId.StartsWith("rim_"))
            {
                if (autosJeFelge.TryGetValue(teilId, out var l))
                {
                    // l.Count can be used directly because Dazu already removed duplicate labels;
                    // at most 6 labels are shown.
                    passt.Add(string.Format("Serienfelge an {0} Auto(s): ", l.Count) + Aufzaehlen(l, 6));
                }
                else
                {
                    // A rim without an index entry gets a generic line instead of an empty result.
                    passt.Add("Keine Serienfelge - passt an jedes Auto mit gleichem Durchmesser.");
                }
            }
            else if (teilId.StartsWith("tire_"))
            {
                passt.Add("Reifen passen auf jede Felge mit gleichem Durchmesser.");
            }
            else
            {
                var m = Motorvorlagen.MotorenMit(teilId);
                if (m.Count > 0)
                {
                    // Engine ids are turned into display names with Spiel.Teilname before being
                    // listed, at most 6.
                    passt.Add($"Passt in {m.Count} Motor(en): " + Aufzaehlen(m.Select(Spiel.Teilname), 6));
                }
                // Cars are gathered from all matching engines. One car can appear under several
                // engines, hence the Distinct count below.
                var l = m.SelectMany(x => autosJeMotor.TryGetValue(x, out var ml) ? ml : new List<string>()).ToList();
                if (autosJeTeil.TryGetValue(teilId, out var tl))
                {
                    l.AddRange(tl);
                }
                if (tuning && autosJeTeil.TryGetValue("tarczaHamulcowa_1", out var bl))
                {
                    l.AddRange(bl);
                }
                if (l.Count > 0)
                {
                    passt.Add(string.Format("Serienmässig in {0} Auto(s): ", l.Distinct().Count()) + Aufzaehlen(l, 6));
                }
            }
            // Empty results are cached too, so parts with nothing to show are not recomputed.
            zeilen[schluessel] = passt;
            return passt;
        }
    }

    internal static class Konfig
    {
        /// <summary>
        /// These four test values come straight from the file. Each matching ...Entfernen method
        /// clears the field and deletes its line.
        /// </summary>
        public static string KaufProbe;
        public static string TeilProbe;
        public static string RadProbe;
        public static string AuftragProbe;

        private static string Pfad
        {
            get
            {
                // The settings file sits in the MelonLoader UserData folder; every read and write
                // goes through this path.
                return Path.Combine(MelonUtils.UserDataDirectory, "CMS21_Multiplayer.cfg");
            }
        }

        /// <summary>
        /// Overwritten by the "server" key, with trailing slashes removed so paths can be appended
        /// directly.
        /// </summary>
        public static string Server { get; private set; } = "https://server.example";
        public static string Absturztest { get; private set; }
        /// <summary>
        /// Taken from the file only when strictly between 0.3 and 4.0; otherwise 1 stays.
        /// </summary>
        public static float Groesse { get; private set; } = 1f;
        // Richtpreise duerfen um diesen Anteil ueberschritten oder unterschritten werden.
        // 0 schreibt den Richtpreis fest vor.
        public static readonly int[] Margen = { 0, 10, 20, 25 };
        /// <summary>
        /// Read from the file as any whole number from 0 to 100, not only the values in Margen.
        /// </summary>
        public static int Marge { get; private set; }
        public static bool EigeneAusblenden { get; private set; }
        public static bool Unterwegs { get; private set; }
        public static bool SchriftGross { get; private set; }
        public static bool StimmeAus { get; private set; }
        public static bool KommentatorStumm { get; private set; }
        public static bool AufgabenAus { get; private set; }
        public static bool PanelAus { get; private set; }
        public static bool WunschAuftraege { get; private set; }
        public static string ShopQuelle { get; private set; } = "mitspieler";
        public static float GeraetGroesse { get; private set; }
        /// <summary>
        /// File values are clamped to 50..200. For example 300 becomes 200 and 10 becomes 50; a
        /// non-numeric value leaves 100.
        /// </summary>
        public static int StimmeLaut { get; private set; } = 100;
        public static string Wunschmarke { get; private set; } = "";
        /// <summary>
        /// Null until Laden. It is accepted from the file only at 8 to 64 characters; otherwise
        /// Laden generates and saves a new one.
        /// </summary>
        public static string GeraetId { get; private set; }
        public static string GeraetName { get; private set; } = "";
        /// <summary>Einlagerung: alle Teile vom Zusammenbau an, in Prozent.</summary>
        public static readonly int[] LagerZustaende = { 0, 50, 70, 90, 100 };
        public static int LagerZustand { get; private set; }

        public static void KaufProbeEntfernen()
        {
            // Clears the field, then removes every line whose trimmed, lowercased text starts with
            // "kaufprobe=", and rewrites the file.
            KaufProbe = null;
            var z = File.ReadAllLines(Pfad).Where(z => !z.Trim().ToLowerInvariant().StartsWith("kaufprobe=")).ToArray();
            File.WriteAllLines(Pfad, z);
        }

        public static void AuftragProbeEntfernen()
        {
            AuftragProbe = null;
            var z = File.ReadAllLines(Pfad).Where(z => !z.Trim().ToLowerInvariant().StartsWith("auftragprobe=")).ToArray();
            File.WriteAllLines(Pfad, z);
        }

        public static void RadProbeEntfernen()
        {
            RadProbe = null;
            var z = File.ReadAllLines(Pfad).Where(z => !z.Trim().ToLowerInvariant().StartsWith("radprobe=")).ToArray();
            File.WriteAllLines(Pfad, z);
        }

        public static void TeilProbeEntfernen()
        {
            TeilProbe = null;
            var z = File.ReadAllLines(Pfad).Where(z => !z.Trim().ToLowerInvariant().StartsWith("teilprobe=")).ToArray();
            File.WriteAllLines(Pfad, z);
        }

        /// <summary>Legt die Datei an, falls sie fehlt, und liest alle Schluessel.</summary>
        public static void Laden()
        {
            // Only these two tables are reset. Properties whose key was removed from the file keep
            // the value they had before.
            tokens.Clear();
            regale.Clear();
            if (!File.Exists(Pfad))
            {
                // A missing file gets a starter template. The method then returns without parsing,
                // so the device id and name are set only on a later call.
                File.WriteAllText(Pfad,
                    "# CMS21_Multiplayer\n" +
                    "server=https://server.example\n" +
                    "# Token je Spielstand-Profil (0, 1, 2 ...), z. B.:\n" +
                    "# profil0=<token>\n" +
                    "# Fenstergroesse (1.0 = passend zur Bildschirmhoehe):\n" +
                    "# groesse=1.0\n");
                MelonLogger.Warning($"Neue Konfiguration angelegt: {Pfad} - Token eintragen.");
                return;
            }
            foreach (var zeile in File.ReadAllLines(Pfad))
            {
                var z = zeile.Trim();
                // Blank lines and lines starting with "#" are ignored, which is why the template's
                // examples are inert.
                if (z.Length == 0 || z.StartsWith("#"))
                {
                    continue;
                }
                // Splits only at the first '=', so values may contain '='; lines without '=' are
                // skipped.
                var t = z.Split(new[] { '=' }, 2);
                if (t.Length != 2)
                {
                    continue;
                }
                // Keys are compared lowercased; values are trimmed but keep their case unless a
                // branch lowers them.
                var k = t[0].Trim().ToLowerInvariant();
                var v = t[1].Trim();
                if (k == "server")
                {
                    // Only the first matching branch runs per line. A key whose value fails a
                    // branch's checks falls through, and the line is then ignored.
                    Server = v.TrimEnd('/');
                }
                else if (k == "groesse"
                    && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float m)
                    && m > 0.3f && m < 4.0f)
                {
                    Groesse = m;
                }
                else if (k == "absturztest" && v.Length > 0)
                {
                    Absturztest = v;
                }
                else if (k == "marge"
                    && int.TryParse(v, out int mg) && mg >= 0 && mg <= 100)
                {
                    Marge = mg;
                }
                else if (k == "eigene")
                {
                    // Only "aus" hides own entries; any other value shows them.
                    EigeneAusblenden = v.ToLowerInvariant() == "aus";
                }
                else if (k == "shopquelle" && (v == "mitspieler" || v == "spiel" || v == "alle" || v == "schrott"))
                {
                    ShopQuelle = v;
                }
                else if (k == "unterwegs")
                {
                    Unterwegs = v.ToLowerInvariant() == "an";
                }
                else if (k == "kommentator")
                {
                    KommentatorStumm = v.ToLowerInvariant() == "aus";
                }
                else if (k == "kommentatorstimme")
                {
                    StimmeAus = v.ToLowerInvariant() == "aus";
                }
                else if (k == "schrift")
                {
                    SchriftGross = v.ToLowerInvariant() == "gross";
                }
                else if (k == "stimmlautstaerke" && int.TryParse(v, out int sl))
                {
                    // Clamping happens only here, on reading.
                    StimmeLaut = Math.Max(50, Math.Min(200, sl));
                }
                else if (k == "aufgabenliste")
                {
                    AufgabenAus = v.ToLowerInvariant() == "aus";
                }
                else if (k == "seitenpanel")
                {
                    PanelAus = v.ToLowerInvariant() == "aus";
                }
                else if (k == "wunschmarke")
                {
                    // The raw value is passed through Schrottplatz.MarkeAusAlterCfg before it is
                    // stored.
                    Wunschmarke = Schrottplatz.MarkeAusAlterCfg(v);
                }
                else if (k == "wunschauftraege")
                {
                    WunschAuftraege = v.ToLowerInvariant() == "an";
                }
                else if (k == "lagerzustand" && int.TryParse(v, out int lz) && lz >= 0 && lz <= 100)
                {
                    LagerZustand = lz;
                }
                else if (k == "geraetgroesse"
                    && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float gg)
                    && gg > 0.3f && gg < 4.0f)
                {
                    GeraetGroesse = gg;
                }
                else if (k == "geraet" && v.Length >= 8 && v.Length <= 64)
                {
                    GeraetId = v;
                }
                else if (k == "geraetname" && v.Length > 0)
                {
                    GeraetName = v.Length > 60 ? v.Substring(0, 60) : v;
                }
                else if (k == "haushalt")
                {
                    // Unlike the test switches, this one stays on unless the value is "aus".
                    Haushalt.An = v.ToLowerInvariant() != "aus";
                }
                else if (k == "tuningprobe")
                {
                    Tuninghilfe.Probe = v.ToLowerInvariant() == "an";
                }
                else if (k =="parkhausprobe") {
                ParkhausProbe.An = v.ToLowerInvariant() == "an";
            } else if (k =="parkhauswache") {
                Parkhauswache.An = v.ToLowerInvariant() == "an";
            } else if (k == "dlcprobe") {
                DlcProbe.An = v.ToLowerInvariant() == "an";
            } else if (k =="rostprobe") {
                Rostprobe.An = v.ToLowerInvariant() == "an";
            } else if (k == "ausrichtprobe") {
                Ausrichtprobe.An = v.ToLowerInvariant() == "an";
            } else if (k == "motortauschprobe")
                {
                    Motortauschprobe.An = v.ToLowerInvariant() == "an";
                }
                else if (k == "messprobe")
                {
                    // Stores the lowercased text itself rather than an on/off flag.
                    Messprobe.Bereich = v.Trim().ToLowerInvariant();
                }
                else if (k == "motortauschtest" && v.Trim().Length > 0)
                {
                    Motortauschprobe.Test = v.Trim();
                }
                else if (k == "lackierprobe")
                {
                    Lackierprobe.An = v.ToLowerInvariant() == "an";
                }
                else if (k == "gruppe2probe")
                {
                    Gruppe2probe.An = v.ToLowerInvariant() == "an";
                }
                else if (k == "etappenprobe")
                {
                    Etappenprobe.An = v.ToLowerInvariant() == "an";
                }
                else if (k == "toenprobe")
                {
                    Toenprobe.An = v.ToLowerInvariant() == "an";
                }
                else if (k == "karosserieprobe")
                {
                    Karosserieprobe.An = v.ToLowerInvariant() == "an";
                }
                else if (k == "schweissprobe")
                {
                    Schweissprobe.An = v.ToLowerInvariant() == "an";
                }
                else if (k == "abschleppprobe")
                {
                    Schrottplatz.AbschleppProbe = v.Trim();
                }
                else if (k == "handicapprobe")
                {
                    Handicapprobe.An = v.ToLowerInvariant() == "an";
                }
                else if (k == "handicaptest")
                {
                    Handicapprobe.Test = v.Trim().ToLowerInvariant();
                }
                else if (k == "siegerprobe")
                {
                    Oberflaeche.SiegerProbe = v.ToLowerInvariant() == "an";
                }
                else if (k == "schildanbauprobe")
                {
                    Schildanbauprobe.An = v.ToLowerInvariant() == "an";
                }
                else if (k == "waschprobe")
                {
                    Waschprobe.An = v.ToLowerInvariant() == "an";
                }
                else if (k == "zerlegeprobe")
                {
                    Zerlegeprobe.An = v.ToLowerInvariant() == "an";
                }
                else if (k == "strippprobe")
                {
                    Strippprobe.An = v.ToLowerInvariant() == "an";
                }
                else if (k == "aufwertprobe")
                {
                    Aufwertprobe.An = v.ToLowerInvariant() == "an";
                }
                else if (k == "lebenslauf")
                {
                    // Any value except "aus" turns the log on, and "messen" also makes it
                    // detailed.
                    Lebenslauf.An = v.ToLowerInvariant() != "aus";
                    Lebenslauf.Ausfuehrlich = v.ToLowerInvariant() == "messen";
                }
                else if (k.StartsWith("regal") && int.TryParse(k.Substring(5), out int rp)
                    && int.TryParse(v, out int rn))
                {
                    // Example: "regal3=7" stores 7 for profile 3; the number after "regal" is the
                    // profile.
                    regale[rp] = rn;
                }
                else if (k == "kaufprobe" && v.Length > 0)
                {
                    KaufProbe = v;
                }
                else if (k == "teilprobe" && v.Length > 0)
                {
                    TeilProbe = v;
                }
                else if (k == "radprobe" && v.Length > 0)
                {
                    RadProbe = v;
                }
                else if (k == "auftragprobe" && v.Length > 0)
                {
                    AuftragProbe = v;
                }
                else if (k.StartsWith("profil") && int.TryParse(k.Substring(6), out int n))
                {
                    // Example: "profil0=abc" stores token "abc" for save profile 0.
                    tokens[n] = v;
                }
            }
            if (GeraetId == null)
            {
                // Format "N" gives 32 hex digits, which lies inside the 8–64 range Laden accepts.
                // Writing it back keeps the same id on later runs.
                GeraetId = Guid.NewGuid().ToString("N");
                Schreiben("geraet", GeraetId);
            }
            if (GeraetName.Length == 0)
            {
                try
                {
                    // Falls back to the machine name; any exception there is ignored and handled
                    // by the check below.
                    GeraetName = Environment.MachineName;
                }
                catch (Exception)
                {
                }
                if (string.IsNullOrEmpty(GeraetName))
                {
                    // Last fallback: "Geraet " plus the first four characters of the device id.
                    GeraetName = "Geraet " + GeraetId.Substring(0, 4);
                }
            }
            // Logs only the profile numbers, sorted, not the token values.
            MelonLogger.Msg($"Server {Server}, Tokens fuer Profil {string.Join(", ", tokens.Keys.OrderBy(k => k))}");
            if (Absturztest != null)
            {
                MelonLogger.Warning($"ABSTURZTEST aktiv: {Absturztest}");
            }
        }

        public static void AbsturztestEntfernen()
        {
            // Matches the prefix without "=", so it drops any line beginning with "absturztest".
            var z = File.ReadAllLines(Pfad)
                .Where(z => !z.Trim().ToLowerInvariant().StartsWith("absturztest"))
                .ToArray();
            File.WriteAllLines(Pfad, z);
            Absturztest = null;
        }

        public static void MargeSetzen(int prozent)
        {
            // Each setter changes memory first and then persists one key via Schreiben.
            Marge = prozent;
            Schreiben("marge", prozent.ToString());
        }

        public static void EigeneSetzen(bool ausblenden)
        {
            EigeneAusblenden = ausblenden;
            Schreiben("eigene", ausblenden ? "aus" : "an");
        }

        public static void ShopQuelleSetzen(string quelle)
        {
            ShopQuelle = quelle;
            Schreiben("shopquelle", quelle);
        }

        public static void AufgabenSetzen(bool an)
        {
            AufgabenAus = !an;
            Schreiben("aufgabenliste", an ? "an" : "aus");
        }

        public static void PanelSetzen(bool an)
        {
            PanelAus = !an;
            Schreiben("seitenpanel", an ? "an" : "aus");
        }

        public static void KommentatorSetzen(bool an)
        {
            KommentatorStumm = !an;
            Schreiben("kommentator", an ? "an" : "aus");
        }

        public static void SchriftSetzen(bool gross)
        {
            SchriftGross = gross;
            Schreiben("schrift", gross ? "gross" : "kompakt");
        }

        public static void StimmeSetzen(bool an)
        {
            StimmeAus = !an;
            Schreiben("kommentatorstimme", an ? "an" : "aus");
        }

        public static void StimmeLautSetzen(int prozent)
        {
            StimmeLaut = prozent;
            Schreiben("stimmlautstaerke", prozent.ToString());
        }

        public static void UnterwegsSetzen(bool an)
        {
            Unterwegs = an;
            Schreiben("unterwegs", an ? "an" : "aus");
        }

        public static void GeraetGroesseSetzen(float g)
        {
            GeraetGroesse = g;
            // Values of 0 or less are written as "0", which Laden's range check rejects on the
            // next read. Otherwise 1 is written as "1.0" and 1.25 as "1.25".
            Schreiben("geraetgroesse",
                g > 0 ? g.ToString("0.0#", CultureInfo.InvariantCulture) : "0");
        }

        public static void LagerZustandSetzen(int prozent)
        {
            LagerZustand = prozent;
            Schreiben("lagerzustand", prozent.ToString());
        }

        public static void WunschAuftraegeSetzen(bool an)
        {
            WunschAuftraege = an;
            Schreiben("wunschauftraege", an ? "an" : "aus");
        }

        public static void WunschmarkeSetzen(string marke)
        {
            // Null is stored and written as an empty string.
            Wunschmarke = marke ?? "";
            Schreiben("wunschmarke", Wunschmarke);
        }

        /// <summary>setzt einen Schluessel in der Datei; ersetzt eine vorhandene Zeile, fuegt sonst eine an</summary>
        private static void Schreiben(string schluessel, string wert)
        {
            try
            {
                // Starts from an empty list when the file is missing, so the first write creates
                // it.
                var z = File.Exists(Pfad) ? File.ReadAllLines(Pfad).ToList() : new List<string>();
                // Finds the first line whose trimmed, lowercased text starts with key plus "=".
                // Callers must therefore pass lowercase keys.
                int i = z.FindIndex(z => z.Trim().ToLowerInvariant().StartsWith(schluessel + "="));
                if (i >= 0)
                {
                    z[i] = schluessel + "=" + wert;
                }
                else
                {
                    z.Add(schluessel + "=" + wert);
                }
                File.WriteAllLines(Pfad, z.ToArray());
            }
            catch (Exception e)
            {
                // Write failures are logged and not thrown, so the in-memory value stays changed
                // even if saving failed.
                MelonLogger.Warning($"{schluessel} nicht gespeichert: {e.Message}");
            }
        }

        /// <summary>Gespeichertes Regal je Profil; -1, wenn keins eingetragen ist.</summary>
        public static int Regal(int profil)
        {
            // Returns -1 when no shelf is stored for the profile.
            return !regale.TryGetValue(profil, out int r) ? -1 : r;
        }

        public static void RegalSetzen(int profil, int einheit)
        {
            // Negative profile numbers are ignored and not saved.
            if (profil < 0)
            {
                return;
            }
            regale[profil] = einheit;
            Schreiben("regal" + profil, einheit.ToString());
        }

        private static readonly Dictionary<int, string> tokens = new Dictionary<int, string>();

        private static readonly Dictionary<int, int> regale = new Dictionary<int, int>();

        public static string TokenFuer(int profil)
        {
            // A missing or empty token both give null.
            return !tokens.TryGetValue(profil, out string t) || t.Length <= 0 ? null : t;
        }

        // Das Token, mit dem der Server den laufenden Spielstand kennt: wie bei der Anmeldung
        // null ohne Profil, in der Sandbox oder ohne Eintrag.
        public static async System.Threading.Tasks.Task<string> TokenBeimServer()
        {
            return (await Tausch.Anmeldung()).Token;
        }
    }

    /// <summary>
    /// Offene Tauschangebote mit ihrer Uid, je Zeile "tauschId uid" in einer Datei im UserData-Ordner.
    /// </summary>
    internal static class Offen
    {
        private static string Pfad
        {
            get
            {
                // Separate from the settings file, so Konfig's rewrites never touch these entries.
                return Path.Combine(MelonUtils.UserDataDirectory, "CMS21_Multiplayer_offen.txt");
            }
        }

        /// <summary>
        /// Reads the file fresh on every call. Only lines with exactly one space and a numeric
        /// second part count, and a later line with the same id overwrites an earlier one.
        /// </summary>
        private static Dictionary<string, long> Lesen()
        {
            var eintraege = new Dictionary<string, long>();
            if (!File.Exists(Pfad))
            {
                return eintraege;
            }
            foreach (var z in File.ReadAllLines(Pfad))
            {
                var t = z.Split(' ');
                if (t.Length == 2 && long.TryParse(t[1], out long uid))
                {
                    eintraege[t[0]] = uid;
                }
            }
            return eintraege;
        }

        private static void Schreiben(Dictionary<string, long> eintraege)
        {
            // Rewrites the whole file, one "id uid" line per entry.
            File.WriteAllLines(Pfad, eintraege.Select(e => $"{e.Key} {e.Value}").ToArray());
        }

        public static long? Uid(string tauschId)
        {
            lock (sperre)
            {
                // Returns null for an unknown trade id.
                return !Lesen().TryGetValue(tauschId, out long uid) ? (long?)null : uid;
            }
        }


        public static void Setzen(string tauschId, long uid)
        {
            // The read, change and write happen under one lock, so concurrent Setzen and Entfernen
            // calls in this process do not overwrite each other's entries.
            lock (sperre)
            {
                var e = Lesen();
                e[tauschId] = uid;
                Schreiben(e);
            }
        }

        public static void Entfernen(string tauschId)
        {
            lock (sperre)
            {
                var e = Lesen();
                // The file is rewritten only when an entry was actually removed.
                if (e.Remove(tauschId))
                {
                    Schreiben(e);
                }
            }
        }

        /// <summary>
        /// The one lock shared by every Offen method that touches the file.
        /// </summary>
        private static readonly object sperre = new();
    }
}
