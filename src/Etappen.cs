/*
 * Works out which build-race stages a car in the workshop has reached, and reports each one.
 * Zaehlen walks the car's PartScripts and its body and interior parts. It sorts each part into a
 * stage by its transform path and id, then counts removed against total. Erreicht turns those
 * counts into reached stages and per-stage hints, and checks the engine stand when the block is
 * out of the car. Beobachten runs this every five seconds for cars whose plate and model match an
 * active race with stage conditions. It stores hints for Hinweis and sends each newly reached
 * stage once per race, stage and plate; Melden lets a failed send go again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnhollowerRuntimeLib;
using UnityEngine;

namespace CMS21_Multiplayer
{
    /// <summary>
    /// Etappen des Bau-Rennens an einem Fahrzeug entdecken.
    /// </summary>
    internal static class Etappen
    {
        /// <summary>
        /// Error count from the previous Zaehlen call, shared by all cars; the warning is logged
        /// only when a nonzero count differs from it.
        /// </summary>
        private static int kaputtGemeldet;
        /// <summary>
        /// Last logged hint line, so Beobachten logs only when it changes.
        /// </summary>
        private static string hinweisGeloggt;

        /// <summary>Etappen sind die deutschen Baugruppen-Namen; Anzeige und Vergleich auf Deutsch.</summary>
        public static readonly string[] Namen = {
            "motor", "getriebe", "abgas", "bremsen", "raeder", "fahrwerk", "karosserie", "innenraum", "gestrippt" };
        /// <summary>
        /// Index-aligned with Namen; Name maps between the two arrays by position.
        /// </summary>
        public static readonly string[] Anzeige = {
            "Motor", "Getriebe", "Abgas", "Bremsen", "Räder", "Fahrwerk", "Karosserie", "Innenraum", "Gestrippt" };
        /// <summary>
        /// Das Kriterium für „gestrippt". Nur *Mechanik*: Innenraum und
        /// Karosse zählen dafür nicht.
        /// </summary>
        static readonly string[] Mechanik = { "motor", "getriebe", "abgas", "bremsen", "raeder", "fahrwerk" };

        /// <summary>Was eine Etappe gerade fehlen lässt, für den Hinweis in der Karte.</summary>
        static Dictionary<string, string> hinweisJetzt = new Dictionary<string, string>();

        /// <summary>
        /// Removed and total part counts for one stage, plus the ids or names of parts still
        /// mounted.
        /// </summary>
        public class Zahl
        {
            public int Aus, Gesamt;
            /// <summary>
            /// A stage with no counted parts is never dismantled: Gesamt 0 gives false, while Aus 4
            /// of Gesamt 4 gives true.
            /// </summary>
            public bool Zerlegt => Gesamt > 0 && Aus == Gesamt;
            public readonly List<string> Dran = new List<string>();
        }

        /// <summary>
        /// Ausgenommen: Blöcke, Stopfen, Peilstäbe, Kappen und Muttern.
        /// </summary>
        private static bool Ausgenommen(string id)
        {
            // Matched case-insensitively as substrings anywhere in the id.
            string s = id.ToLowerInvariant();
            return s.Contains("blok") || s.Contains("korek") || s.Contains("bagnet")
                || s.Contains("_cap") || s.Contains("nakretka");
        }

        /// <summary>
        /// Expects an already lower-cased id and tests prefixes only.
        /// </summary>
        private static bool IstBremse(string i)
        {
            return i.StartsWith("klocki") || i.StartsWith("tarcza") || i.StartsWith("zacisk")
                || i.StartsWith("szczeki") || i.StartsWith("pokrywabeben");
        }

        /// <summary>
        /// Joins transform names from the part upward with "/", leaving out the topmost transform,
        /// so the first segment is a child of the car root, e.g. "engine_x/cover".
        /// </summary>
        private static string Pfad(PartScript ps)
        {
            var t = new List<string>();
            for (var tr = ps.transform; tr != null && tr.parent != null; tr = tr.parent) t.Add(tr.name);
            t.Reverse();
            return string.Join("/", t);
        }

        /// <summary>
        /// Returns one of the counted stage keys, or null for parts outside every stage.
        /// </summary>
        private static string Bereich(string pfad, string id)
        {
            var p = pfad.ToLowerInvariant();
            var i = (id ?? "").ToLowerInvariant();
            var explizit = Verschleiss.Bereich(pfad, id);
            // The explicit area wins only for gearbox and exhaust, and it is tested first, so such
            // a part under a suspension path still counts there.
            if (explizit == "getriebe" || explizit == "abgas") return explizit;
            // Under a suspension path, rim and tire prefixes are wheels, brake prefixes are
            // brakes, and everything else is suspension.
            if (p.Contains("susp"))
            {
                if (i.StartsWith("rim") || i.StartsWith("tire")) return "raeder";
                return IstBremse(i) ? "bremsen" : "fahrwerk";
            }
            if (p.StartsWith("engine_")) return "motor";
            return null;
        }

        /// <summary>Zerlegt-Zähler je Etappe, plus die Motor-Baugruppe des Autos und ob der Block noch eingebaut ist.</summary>
        public static Dictionary<string, Zahl> Zaehlen(CarLoader c, out string motorGruppe, out bool blockDrin)
        {
            // One counter per stage except "gestrippt", which Erreicht derives instead of
            // counting.
            var stand = Namen.Where(n => n != "gestrippt").ToDictionary(n => n, n => new Zahl());
            motorGruppe = null;
            blockDrin = false;
            int fehler = 0;
            // The cache is rebuilt on every call before it is read.
            c.CachePartScripts();
            var arr = c.GetPartScriptCache();
            for (int i = 0; arr != null && i < arr.Length; i++)
            {
                try
                {
                    var ps = arr[i];
                    if (ps == null || string.IsNullOrEmpty(ps.id)) continue;
                    var pfad = Pfad(ps);
                    // Engine group and block state are taken before the exclusion test, because
                    // blocks are excluded from counting yet still decide where the engine is
                    // checked.
                    if (pfad.StartsWith("engine_"))
                    {
                        // The first engine part found fixes the group as its first path segment.
                        motorGruppe = motorGruppe ?? pfad.Split('/')[0];
                        // The block counts as in when any mounted engine part's id contains the
                        // block substring.
                        if (ps.id.ToLowerInvariant().Contains("blok") && !ps.IsUnmounted) blockDrin = true;
                    }
                    if (Ausgenommen(ps.id)) continue;
                    var ber = Bereich(pfad, ps.id);
                    if (ber == null) continue;
                    // Bereich only returns keys present in stand, so this lookup cannot miss.
                    stand[ber].Gesamt++;
                    if (ps.IsUnmounted) stand[ber].Aus++;
                    else stand[ber].Dran.Add(ps.id);
                }
                catch (Exception) { fehler++; }
            }
            // A part that throws is skipped and counted here.
            if (fehler > 0 && fehler != kaputtGemeldet)
                MelonLogger.Warning($"Etappen {c.carToLoad}: {fehler} Teile nicht lesbar, uebersprungen");
            // Also stored when zero, so a later failing pass warns again after a clean one.
            kaputtGemeldet = fehler;

            // Karosserie und Innenraum ohne PartScript.
            var karoTeile = c.GetCarParts();
            for (int i = 0; karoTeile != null && i < karoTeile.Count; i++)
            {
                var teil = karoTeile[i];
                // License plates are never counted.
                if (teil == null || teil.name.StartsWith("license_plate")) continue;
                // Only parts that AutoZerlegen accepts into this car's part list are counted.
                if (!AutoZerlegen.InTeileliste(c, teil, out _)) continue;
                // Each counted part goes to interior or body, never both.
                var z = stand[AutoZerlegen.IstInnenraum(teil) ? "innenraum" : "karosserie"];
                z.Gesamt++;
                if (teil.Unmounted) z.Aus++;
                else z.Dran.Add(teil.name);
            }
            return stand;
        }

        /// <summary>Ausgebaute Teile je Etappe.</summary>
        public static Dictionary<string, int> BereicheAus(CarLoader c) =>
            Zaehlen(c, out _, out _).ToDictionary(x => x.Key, x => x.Value.Aus);

        /// <summary>
        /// Teile des Motors auf dem Ständer, die noch dran sind (ohne Kupplung, Getriebe und Ausrücklager);
        /// null, wenn dort nicht diese Motor-Baugruppe steht.
        /// </summary>
        internal static List<string> StaenderDran(string motorGruppe)
        {
            // With no engine stand in the scene, logik is null and the method returns null.
            var logik = UnityEngine.Object.FindObjectOfType<EngineStandLogic>();
            var motorObjekt = logik?.engineGameObject;
            if (motorObjekt == null || motorGruppe == null) return null;
            // Prefers the stand's group id; otherwise uses the engine object's name without the
            // "(Clone)" suffix.
            var gruppe = logik.GroupOnEngineStand?.ID;
            if (string.IsNullOrEmpty(gruppe)) gruppe = motorObjekt.name.Replace("(Clone)", "").Trim();
            // A different engine on the stand gives null, which Erreicht turns into the hint to
            // place the engine.
            if (gruppe != motorGruppe) return null;

            int gesamt = 0;
            var dran = new List<string>();
            foreach (var k in motorObjekt.GetComponentsInChildren(Il2CppType.Of<PartScript>(), true))
            {
                var ps = k.TryCast<PartScript>();
                if (ps == null || string.IsNullOrEmpty(ps.id) || Ausgenommen(ps.id)) continue;
                var id = ps.id.ToLowerInvariant();
                // Clutch, gearbox and release-bearing parts are skipped, so they need not come off
                // for the engine to count.
                if (id.Contains("sprzegl") || id.Contains("gearbox") || id.StartsWith("lozyskodociskowe")) continue;
                gesamt++;
                if (!ps.IsUnmounted) dran.Add(ps.id);
            }
            // An empty list means every counted part is off; null when nothing was counted.
            return gesamt > 0 ? dran : null;
        }

        /// <summary>
        /// Up to two parts are named, more are only counted: three parts give "noch 3 dran" plus
        /// the suffix, two give "noch dran: A, B".
        /// </summary>
        private static string Rest(List<string> dran, string wo = "")
        {
            var teile = dran.Select(i => Spiel.Teilname(Spiel.OhneStelle(i))).ToList();
            return teile.Count > 2
                ? $"noch {teile.Count} dran{wo}"
                : $"noch dran{wo}: " + string.Join(", ", teile);
        }

        /// <summary>
        /// Alle gerade erreichten Etappennamen an diesem Auto, plus – für die offenen – was genau fehlt.
        /// Der Motor gilt als geschafft, wenn seine Teile im Auto alle ab sind und der Block noch drin ist,
        /// oder wenn er auf dem Ständer steht und dort alles ab ist.
        /// </summary>
        public static HashSet<string> Erreicht(CarLoader c, out Dictionary<string, string> hinweise)
        {
            var zaehl = Zaehlen(c, out var motor, out var blockDrin);
            hinweise = new Dictionary<string, string>();
            var ja = new HashSet<string>();

            // Every stage but the engine is reached exactly when Zerlegt; a stage with parts still
            // on gets a hint, a stage without parts gets neither.
            foreach (var kv in zaehl.Where(x => x.Key != "motor"))
            {
                if (kv.Value.Zerlegt) ja.Add(kv.Key);
                else if (kv.Value.Gesamt > 0) hinweise[kv.Key] = Rest(kv.Value.Dran);
            }

            // Removed engine parts are not enough on their own: with the block still in the car it
            // counts, otherwise the stand decides.
            var mz = zaehl["motor"];
            if (!mz.Zerlegt) hinweise["motor"] = Rest(mz.Dran);
            else if (blockDrin) ja.Add("motor");
            else
            {
                // Block nicht im Auto: den Motor auf dem Ständer prüfen.
                var stand = StaenderDran(motor);
                if (stand == null) hinweise["motor"] = "Motor auf den Ständer stellen";
                else if (stand.Count == 0) ja.Add("motor");
                else hinweise["motor"] = Rest(stand, " (Ständer)");
            }

            // Reached only when all six mechanical stages are; otherwise the hint lists the
            // missing ones by display name, e.g. "fehlt: Motor, Bremsen".
            if (Mechanik.All(ja.Contains)) ja.Add("gestrippt");
            else hinweise["gestrippt"] = "fehlt: " + string.Join(", ",
                Mechanik.Where(e => !ja.Contains(e)).Select(Name));
            return ja;
        }

        /// <summary>
        /// Reads the hints stored by the last Beobachten pass; null for a stage without one.
        /// </summary>
        public static string Hinweis(string etappe) =>
			hinweisJetzt.TryGetValue(etappe, out var s) ? s : null;

        /// <summary>
        /// Bereits gemeldete Etappen (Rennen:Etappe:Kennzeichen); schlägt eine Meldung fehl, darf sie erneut gehen.
        /// </summary>
        private static readonly HashSet<string> gemeldet = new HashSet<string>();
        /// <summary>
        /// A successful send keeps its key so it is not repeated; a failed one is removed so a
        /// later pass sends it anew.
        /// </summary>
        public static void Melden(string schluessel, bool ok) { if (!ok) gemeldet.Remove(schluessel); }

        private static float naechstes;

        /// <summary>Alle 5 s: Hinweise zur Karte; aus den gerade offenen Etappen erreichte Etappen an den Server.</summary>
        public static void Beobachten(IEnumerable<BauRennenInfo> aktiv)
        {
            // Unscaled time keeps the five-second rhythm independent of time scaling.
            if (Time.unscaledTime < naechstes) return;
            naechstes = Time.unscaledTime + 5f;
            // Only races with at least one stage condition and at least one plate take part.
            var mitEtappen = aktiv.Where(r => r.Bedingungen.Any(b => b.Art != null && b.Art.StartsWith("etappe_")) && r.Kennzeichen.Count > 0).ToList();
            // With no such race, hints are cleared so the card shows none.
            if (mitEtappen.Count == 0) { hinweisJetzt.Clear(); return; }

            foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<CarLoader>()))
            {
                var c = o.TryCast<CarLoader>();
                if (c == null || string.IsNullOrEmpty(c.carToLoad)) continue;
                string kz;
                // Cars whose plate cannot be read or is empty are skipped.
                try { kz = Spiel.Werkskennzeichen(c.LicensePlatesData); }
                catch (Exception) { continue; }
                if (string.IsNullOrEmpty(kz)) continue;
                // A race applies only when its plate list contains this plate and its model equals
                // the car's.
                var meine = mitEtappen.Where(r => r.Kennzeichen.Contains(kz) && r.Modell == c.carToLoad).ToList();
                if (meine.Count == 0) continue;
                HashSet<string> erreicht;
                Dictionary<string, string> hinweise;
                try { erreicht = Erreicht(c, out hinweise); }
                catch (Exception e) { MelonLogger.Warning($"Etappen {c.carToLoad} {kz}: {e.Message}"); continue; }

                // Keeps stages from the matching races' conditions that the server already lists
                // for this plate, shown as done, or that have a local hint. A stage reached
                // locally but not yet confirmed has neither and is left out. The dictionary is
                // replaced for each matching car.
                hinweisJetzt = new HashSet<string>(meine.SelectMany(r => r.Bedingungen)
                        .Where(b => b.Art != null && b.Art.StartsWith("etappe_"))
                        .Select(b => b.Art.Substring("etappe_".Length)))
                    .Where(e => hinweise.ContainsKey(e) || meine.Any(r => r.Etappen.TryGetValue(e, out var b) && b.Kennzeichen.Contains(kz)))
                    .ToDictionary(e => e, e => meine.Any(r => r.Etappen.TryGetValue(e, out var b) && b.Kennzeichen.Contains(kz)) ? "zerlegt ✓" : hinweise[e]);
                // Sorted "key: value" pairs give a stable string for change detection.
                var info = string.Join("; ", hinweisJetzt.OrderBy(h => h.Key).Select(h => $"{h.Key}: {h.Value}"));
                if (info != hinweisGeloggt)
                {
                    hinweisGeloggt = info;
                    // Umlauts and the check mark are transliterated only for the log; an empty
                    // line logs as "-".
                    var ln = info.Replace("ä","ae").Replace("ö","oe").Replace("ü","ue").Replace("Ä","Ae").Replace("Ö","Oe").Replace("Ü","Ue").Replace("✓","ok");
                    MelonLogger.Msg($"Etappen {kz} offen: {(ln=="" ? "-" : ln)}");
                }

                foreach (var r in meine)
                    foreach (var b in r.Bedingungen.Where(b => b.Art != null && b.Art.StartsWith("etappe_")))
                    {
                        var e = b.Art.Substring("etappe_".Length);
                        // Sent only when reached here, not yet listed by the server for this
                        // plate, and not already sent, since Add returns false for an existing
                        // key.
                        if (!erreicht.Contains(e)) continue;
                        if (r.Etappen.TryGetValue(e, out var a) && a.Kennzeichen.Contains(kz)) continue;
                        var schluessel = $"{r.Id}:{e}:{kz}";
                        if (!gemeldet.Add(schluessel)) continue;
                        MelonLogger.Msg($"Bau-Rennen #{r.Id}: Etappe {e} an {kz} erreicht");
                        Tausch.BauRennenEtappeMelden(r.Id, kz, e, schluessel);
                    }
            }
        }

        /// <summary>Für den Hinweis in der Karte; der Server prüft ohnehin.</summary>
        public static string Name(string etappe)
        {
            // Unknown keys come back unchanged.
            var i = Array.IndexOf(Namen, etappe);
            return i >= 0 ? Anzeige[i] : etappe;
        }
    }
}
