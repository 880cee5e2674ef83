/*
 * Slips an outside repair case into the game's order list and follows it until the car is handed
 * in or the job is cancelled. Einspeisen rewrites an offered job so that it carries the case
 * marker and the case's part slots. After the game prepares that job, the Nach postfix rolls the
 * other parts and forces the case parts to Defekt; Nachholen repeats this for a case that was
 * already accepted. At EndJob, VorEnde writes the worst condition per case slot to a JSON file,
 * and the CancelJob prefix/postfix pair writes an "aufgeben" result instead. Every step reads the
 * shared Aktuell case, and Starten must run first so the Harmony patches exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using Newtonsoft.Json;
using UnityEngine;
using UnhollowerBaseLib;
using UnhollowerRuntimeLib;

namespace CMS21_Multiplayer
{
    internal static class Autodoktor
    {
        /// <summary>
        /// IstFall recognises a case job only by this prefix on the first task's description, so
        /// changing it stops jobs rewritten earlier from being recognised.
        /// </summary>
        public const string Marke = "Autodoktor-Fall: ";
        /// <summary>
        /// Condition given to every copy of each case slot, both when the job is prepared and when
        /// the parts are set again later.
        /// </summary>
        public const float Defekt = 0.1f;

        /// <summary>
        /// Each method reads this field once into a local, so a case swapped in midway cannot mix
        /// the parts of one case with the id of another.
        /// </summary>
        public static volatile FallInfo Aktuell;

        /// <summary>
        /// Nach dem Abschleppen, aber bevor das Spiel den Auftrag annimmt? Das Spiel würfelt jedes Teil erst,
        /// wenn der Auftrag angenommen wird - so waren nur wenige Teile kaputt. Also vorher würfeln und die
        /// Fehlteile nachsetzen; das Spiel zieht sie danach selbst vom Auto.
        /// </summary>
        private static void Nach(CarLoader carLoader, Job job)
        {
            try
            {
                var fall = Aktuell;
                // Ordinary jobs leave here before anything is logged or changed.
                if (!IstFall(job)) return;
                if (carLoader == null)
                {
                    // No car yet: the job keeps its rolled parts, and Nachholen later calls this
                    // method again with a CarLoader it has found.
                    MelonLogger.Msg($"Autodoktor: PrepareJob Job {job.id} ohne Auto - Teile kommen beim Abgleich.");
                    return;
                }
                if (fall?.Teile == null || fall.Teile.Count == 0)
                {
                    MelonLogger.Warning($"Autodoktor: Job {job.id} ist ein Fall, aber keiner ist in Arbeit - Auftrag bleibt wie gewuerfelt.");
                    return;
                }
                var fehlend = fall.Teile;
                // The cache is filled first and then read; null entries are dropped, so the count
                // below is of real parts only.
                carLoader.CachePartScripts();
                var cache = carLoader.GetPartScriptCache();
                var teile = new List<PartScript>();
                for (int i = 0; cache != null && i < cache.Length; i++)
                    if (cache[i] != null) teile.Add(cache[i]);
                MelonLogger.Msg($"Autodoktor: PrepareJob Job {job.id} {job.carFile} Platz {carLoader.placeNo}, {teile.Count} Teile am Auto");
                if (teile.Count == 0)
                {
                    EinmalMelden("Autodoktor: keine Teile am Auto - Auftrag bleibt vorerst wie gewürfelt.");
                    return;
                }
                // Several PartScripts can share one slot ("parent/name"), and every copy in a slot
                // later gets the same condition.
                var nachPlatz = new Dictionary<string, List<PartScript>>();
                foreach (var x in teile)
                {
                    string platz = Platz(x);
                    if (!nachPlatz.TryGetValue(platz, out var liste)) nachPlatz[platz] = liste = new List<PartScript>();
                    liste.Add(x);
                }
                // All or nothing: if any case slot is missing on this car, nothing is changed and
                // the message is logged only once.
                var fehl = fehlend.Where(p => !nachPlatz.ContainsKey(p)).ToList();
                if (fehl.Count > 0)
                {
                    EinmalMelden("Autodoktor: Plätze fehlen am Auto: " + string.Join(", ", fehl) + " - Auftrag bleibt vorerst wie gewürfelt.");
                    return;
                }

                // Lower bound for the other parts, e.g. globalCondition 0.1 clamps to 0.3, so
                // those parts roll between 0.3 and 1, while 0.8 gives a range of 0.8 to 1.
                float min = Mathf.Clamp(job.globalCondition, 0.3f, 1f);
                foreach (var task in job.jobTasks)                          // alle Teile vom Fall nicht anfassen
                    for (int j = 0; task?.Parts != null && j < task.Parts.Count; j++)
                    {
                        string id = task.Parts[j]?.ID;
                        // Only parts named in some task, present on the car and not part of the
                        // case are rolled; any other part keeps its condition.
                        if (id != null && !fehlend.Contains(id) && nachPlatz.TryGetValue(id, out var kopien))
                        {
                            float w = UnityEngine.Random.Range(min, 1f);
                            foreach (var k in kopien) k.SetCondition(w, false);
                            MelonLogger.Msg($"Autodoktor:   gewuerfelt {id} -> {w:0.000}");
                        }
                    }

                var vorgabe = new Il2CppSystem.Collections.Generic.List<JobPart>();
                foreach (var p in fehlend)
                {
                    // Indexing without a check is fine here because the check above proved that
                    // every case slot is a key of nachPlatz.
                    foreach (var k in nachPlatz[p]) k.SetCondition(Defekt, false);
                    vorgabe.Add(new JobPart { ID = p, Name = "", Done = false, Found = false });
                    MelonLogger.Msg($"Autodoktor:   vorgegeben {p} -> {Defekt:0.000}");
                }
                // jobTasks[0] exists because IstFall returned true, and that needs a non-null
                // first task whose description starts with Marke.
                var t0 = job.jobTasks[0];
                t0.Parts = vorgabe;
                t0.partsCount = vorgabe.Count;
                // Later tasks are emptied, so only the first task lists parts and jobPartsCount
                // equals the number of case slots.
                for (int t = 1; t < job.jobTasks.Length; t++)          // Fehlteile nur im ersten Task fordern
                    if (job.jobTasks[t] != null) { job.jobTasks[t].Parts = new Il2CppSystem.Collections.Generic.List<JobPart>(); job.jobTasks[t].partsCount = 0; }
                job.jobPartsCount = vorgabe.Count;
                MelonLogger.Msg($"Autodoktor: Job {job.id} hat jetzt {vorgabe.Count} vorgegebene Teile.");
            }
            catch (Exception e) { MelonLogger.Warning($"Autodoktor: {e}"); }
        }

        /// <summary>
        /// Deduplicates by exact text, for as long as the process runs; messages that include a job
        /// id are counted apart for each job.
        /// </summary>
        private static readonly HashSet<string> nachholGemeldet = new HashSet<string>();
        private static void EinmalMelden(string text) { if (nachholGemeldet.Add(text)) MelonLogger.Msg(text); }

        /// <summary>
        /// Anstecken eines Falls im laufenden Spiel (PrepareJob kommt nur bei der Auftragserstellung):
        /// der richtige Job hat schon seinen Wurf - die Fehlteile werden nachgesetzt.
        /// </summary>
        private static void Nachholen(OrderGenerator og, Job job)
        {
            var fall = Aktuell;
            // Gathers the part IDs of all tasks; SetEquals ignores order and duplicates, so a job
            // that already lists exactly the case slots is left alone.
            if (fall?.Teile == null || fall.Teile.Count == 0 || job?.jobTasks == null) return;
            var plaetze = new HashSet<string>();
            foreach (var t in job.jobTasks)
                for (int i = 0; t?.Parts != null && i < t.Parts.Count; i++)
                    if (t.Parts[i] != null) plaetze.Add(t.Parts[i].ID);
            if (plaetze.SetEquals(fall.Teile)) return;                              // schon der Fall
            CarLoader carLoader = null;
            // Only loaders with a car to load are candidates.
            var kandidaten = UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<CarLoader>())
                .Select(o => o.TryCast<CarLoader>()).Where(c => c != null && !string.IsNullOrEmpty(c.carToLoad)).ToList();
            foreach (var c in kandidaten)
            {
                try
                {
                    // Preferred match: ask the generator which job belongs to each place; a loader
                    // whose lookup throws is skipped.
                    var j = og.GetJobForCarLoader(c.placeNo);
                    if (j != null && j.id == job.id) { carLoader = c; break; }
                }
                catch (Exception) { }
            }
            if (carLoader == null)          // sonst nur ein eindeutiges Auto nehmen - sonst nicht anfassen
            {
                // Fallback by car file only when exactly one car matches; with 0 or 2+ matches
                // nothing is touched, and a later Einspeisen call tries again.
                var treffer = kandidaten.Where(c => c.carToLoad == job.carFile).ToList();
                if (treffer.Count == 1) carLoader = treffer[0];
                else { EinmalMelden($"Autodoktor: Job {job.id} - Fall-Auto nicht eindeutig gefunden ({treffer.Count}x {job.carFile}), später."); return; }
            }
            EinmalMelden($"Autodoktor: Job {job.id} hat nicht die Fall-Teile ({plaetze.Count} Auftragsteile) - setze sie nach, Platz {carLoader.placeNo}.");
            // Nach passes its IstFall check here, because this job was picked from selectedJobs by
            // IstFall.
            Nach(carLoader, job);
        }

        /// <summary>Bereich des Auftrags nach dem ersten Platz ("#Trail_Engine/EngineBlock").</summary>
        private static string Bereich(string platz)
        {
            // Example: "#Trail_Engine/EngineBlock" gives "Trail_Engine", which matches none of the
            // tests and so returns "Engine"; the tests run in order, so "Susp" wins over "Brakes"
            // when both fit.
            string t = platz.Split('/')[0].TrimStart('#');
            if (t.Contains("Susp") || t.StartsWith("rim_") || t.Contains("Steering") || t.StartsWith("wahacz")) return "Susp";
            if (t.Contains("Brake") || t.StartsWith("ABS") || t.StartsWith("zacisk")) return "Brakes";
            if (t.Contains("Gearbox")) return "Gearbox";
            return "Engine";
        }

        // ---------- Ergebnis nach der Abgabe ----------

        public sealed class Ergebnis
        {
            public int Profil;
            public string FallId;
            public string Aktion;                                                             // "abgeben" oder "aufgeben"
            /// <summary>
            /// Slot to condition from 0 to 1, where a missing or unmounted part counts as 0; it
            /// stays empty for "aufgeben".
            /// </summary>
            public Dictionary<string, float> Zustaende = new Dictionary<string, float>();
        }

        /// <summary>
        /// Holds at most one pending result, because Merken overwrites the file.
        /// </summary>
        private static string Datei =>
            Path.Combine(MelonUtils.UserDataDirectory, "CMS21_Multiplayer_fall.json");

        public static Ergebnis Ausstehend()
        {
            // A missing file gives null; an unreadable one logs a warning and also gives null, but
            // stays on disk.
            try { return File.Exists(Datei) ? JsonConvert.DeserializeObject<Ergebnis>(File.ReadAllText(Datei)) : null; }
            catch (Exception e) { MelonLogger.Warning($"Autodoktor: Ergebnis-Datei unlesbar - {e.Message}"); return null; }
        }

        public static void AusstehendLoeschen()
        {
            // Failures to delete are ignored, so the same result can be read again.
            try { if (File.Exists(Datei)) File.Delete(Datei); } catch (Exception) { }
        }

        private static void Merken(Ergebnis e)
        {
            try { File.WriteAllText(Datei, JsonConvert.SerializeObject(e)); }
            catch (Exception ex) { MelonLogger.Warning($"Autodoktor: Ergebnis nicht gespeichert - {ex.Message}"); }
        }

        /// <summary>Auto noch am Platz - danach setzt das Spiel die Auto-Objekte fremder Fahrzeuge zurück.</summary>
        private static void VorEnde(Job __0, CarLoader __1)
        {
            try
            {
                // Harmony binds __0 and __1 to EndJob's first and second argument by position.
                var job = __0;
                var carLoader = __1;
                var fall = Aktuell;
                if (!IstFall(job) || fall?.Teile == null || carLoader == null) return;
                carLoader.CachePartScripts();
                var cache = carLoader.GetPartScriptCache();
                var ergebnis = new Ergebnis { Profil = Spiel.Profil(), FallId = fall.Id, Aktion = "abgeben" };
                foreach (var platz in fall.Teile)
                {
                    // -1 means no copy has been seen yet; after that the minimum over copies is
                    // kept, e.g. 0.8 and 0.6 give 0.6, 0.8 plus an unmounted copy gives 0, and no
                    // copy at all is recorded as 0.
                    float z = -1f;
                    for (int i = 0; cache != null && i < cache.Length; i++)
                    {
                        var x = cache[i];
                        if (x == null || Platz(x) != platz) continue;
                        float w = x.IsUnmounted ? 0f : x.Condition;
                        z = z < 0 ? w : Mathf.Min(z, w);
                    }
                    ergebnis.Zustaende[platz] = z < 0 ? 0f : z;     // fehlt am Auto = ab damit
                    MelonLogger.Msg($"Autodoktor: Abgabe {platz} -> {(z < 0 ? "fehlt" : z.ToString("0.000"))}");
                }
                // Written at once, because the game resets the car objects after EndJob.
                Merken(ergebnis);
                MelonLogger.Msg($"Autodoktor: Fall {fall.Id} abgegeben (Job {job.id}) - wird beim naechsten Abgleich gemeldet.");
            }
            catch (Exception e) { MelonLogger.Warning($"Autodoktor: Abgabe - {e}"); }
        }

        // ---- Abbruch im Spiel (OrderGenerator.CancelJob) ----

        private static bool FallAngenommen(OrderGenerator og, int id)
        {
            // selectedJobs holds the accepted jobs; true only for a case job with exactly this id.
            var liste = og.selectedJobs;
            for (int i = 0; liste != null && i < liste.Count; i++)
                if (liste[i] != null && liste[i].id == id && IstFall(liste[i])) return true;
            return false;
        }

        /// <summary>
        /// Harmony hands __state from this prefix to NachAbbruch: true if the cancelled id was an
        /// accepted case before CancelJob ran.
        /// </summary>
        private static void VorAbbruch(OrderGenerator __instance, int __0, out bool __state)
        {
            __state = false;
            try { __state = Aktuell != null && FallAngenommen(__instance, __0); }
            catch (Exception e) { MelonLogger.Warning($"Autodoktor: Abbruch - {e.Message}"); }
        }

        private static void NachAbbruch(OrderGenerator __instance, int __0, bool __state)
        {
            try
            {
                var fall = Aktuell;
                // Acts only when the case was accepted before the call and is gone after it.
                if (!__state || fall == null || FallAngenommen(__instance, __0)) return;
                // Nach der Abgabe nimmt das Spiel den Job selbst aus der Liste - kein Abbruch
                var noch = Ausstehend();
                // A pending "abgeben" for the same case means VorEnde already ran, so the removal
                // is the game's own cleanup after delivery.
                if (noch != null && noch.FallId == fall.Id && noch.Aktion == "abgeben")
                {
                    MelonLogger.Msg($"Autodoktor: Job {__0} nach der Abgabe aus der Liste genommen - kein Abbruch.");
                    return;
                }
                // Overwrites any earlier pending result for this case with a cancellation.
                Merken(new Ergebnis { Profil = Spiel.Profil(), FallId = fall.Id, Aktion = "aufgeben" });
                MelonLogger.Msg($"Autodoktor: Fall {fall.Id} im Spiel abgebrochen (Job {__0}) - wird als aufgegeben gemeldet.");
            }
            catch (Exception e) { MelonLogger.Warning($"Autodoktor: Abbruch - {e.Message}"); }
        }

        // ---------- Teilelisten der eigenen Autos ----------

        public sealed class Teileliste
        {
            public string CarFile;
            public int Config;
            public string Modell;
            /// <summary>
            /// One dictionary per slot, with keys "platz" and "name".
            /// </summary>
            public List<Dictionary<string, string>> Teile;   // Platz + Ersatzteil-Name, wie das Spiel sie kennt
        }

        /// <summary>
        /// Keys are "carFile#config"; a reported car and config is skipped for the rest of the
        /// process.
        /// </summary>
        private static readonly HashSet<string> gemeldet = new HashSet<string>();
        /// <summary>
        /// Cars with fewer part scripts are skipped without being marked, so the next call checks
        /// them again.
        /// </summary>
        private const int MindestTeile = 20;

        /// <summary>
        /// Teilelisten der Autos in der Werkstatt, je Auto und Konfiguration nur einmal gemeldet.
        /// </summary>
        public static List<Teileliste> TeilelistenSammeln()
        {
            var alle = new List<Teileliste>();
            // Outside the workshop nothing is collected and nothing is marked.
            if (!Spiel.InWerkstatt) return alle;
            var lager = UnityEngine.Object.FindObjectOfType<GameInventory>();
            foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<CarLoader>()))
            {
                try
                {
                    var carLoader = o.TryCast<CarLoader>();
                    if (carLoader == null || string.IsNullOrEmpty(carLoader.carToLoad)) continue;
                    int config = carLoader.ConfigVersion;
                    string schluessel = carLoader.carToLoad + "#" + config;
                    if (gemeldet.Contains(schluessel)) continue;
                    carLoader.CachePartScripts();
                    var cache = carLoader.GetPartScriptCache();
                    if (cache == null || cache.Length < MindestTeile) continue;
                    var teile = new List<Dictionary<string, string>>();
                    var plaetze = new HashSet<string>();
                    for (int i = 0; i < cache.Length; i++)
                    {
                        var p = cache[i];
                        if (p == null || string.IsNullOrEmpty(p.id)) continue;
                        string platz = Platz(p);
                        // The first part seen in a slot wins, and later copies are ignored.
                        if (!plaetze.Add(platz)) continue;          // ein Eintrag je Platz
                        string name = null;
                        try { name = lager?.GetItemLocalizeName(p.id); } catch (Exception) { }
                        // An empty name, one that starts with "!" or one equal to the id falls
                        // back to the id; only a real name goes through NamensZusatz.
                        if (string.IsNullOrWhiteSpace(name) || name.StartsWith("!") || name == p.id) name = p.id;
                        else name = Spiel.NamensZusatz(p.id, name);
                        teile.Add(new Dictionary<string, string> { ["platz"] = platz, ["name"] = name });
                    }
                    // Marked only after the list is built; an exception skips the car unmarked,
                    // and a NullReferenceException does so without logging.
                    gemeldet.Add(schluessel);
                    alle.Add(new Teileliste
                    {
                        CarFile = carLoader.carToLoad, Config = config,
                        Modell = Kompatibilitaet.AutoName(carLoader.carToLoad) ?? carLoader.carToLoad,
                        Teile = teile
                    });
                }
                catch (NullReferenceException) { }
                catch (Exception e) { MelonLogger.Warning($"Autodoktor: Teileliste - {e.Message}"); }
            }
            return alle;
        }

        // ---------- eigener Auftragserzeuger ----------

        public static bool IstFall(Job j)
        {
            // Any exception while reading the job counts as "not a case".
            try { return j != null && j.jobTasks != null && j.jobTasks.Length > 0 && (j.jobTasks[0]?.desc ?? "").StartsWith(Marke); }
            catch (Exception) { return false; }
        }

        /// <summary>Platz eines Teils am Auto: "Elternobjekt/Teil", ohne Elternobjekt nur der Name.</summary>
        private static string Platz(PartScript x)
        {
            // Example: part "EngineBlock" under "#Trail_Engine" gives "#Trail_Engine/EngineBlock";
            // case slots and JobPart IDs are compared against this exact string.
            return x.transform.parent != null ? x.transform.parent.name + "/" + x.transform.name : x.transform.name;
        }

        public static string Einspeisen()
        {
            var fall = Aktuell;
            // Returns null when there is nothing new to tell the player, and a message only when a
            // job was rewritten just now.
            if (fall == null || fall.Teile == null || fall.Teile.Count == 0) return null;
            var og = Spiel.AuftragsGenerator();
            if (og == null) return null;
            try
            {
                var liste = og.Jobs;
                if (liste == null || liste.Count == 0) return null;
                for (int i = 0; i < liste.Count; i++)                 // schon als Auftrag da? nicht zweimal
                {
                    if (!IstFall(liste[i])) continue;
                    // The case is already on offer: its time is raised from below 100 to 600 so it
                    // does not run out, and the method returns.
                    if (liste[i].timeToEnd < 100f) liste[i].timeToEnd = 600f;
                    return null;
                }
                // schon angenommen: nicht neu einspeisen, nur die Teile nachsetzen
                var angenommen = og.selectedJobs;
                // An accepted case is never injected twice; only its parts are set again.
                for (int i = 0; angenommen != null && i < angenommen.Count; i++)
                {
                    if (!IstFall(angenommen[i])) continue;
                    Nachholen(og, angenommen[i]);
                    return null;
                }

                // Picks the non-mission offer that has tasks and the most time left, e.g. offers
                // with 200 and 450 give the 450 one.
                Job umzuschreiben = null;
                for (int i = 0; i < liste.Count; i++)
                    if (liste[i] != null && !liste[i].IsMission && liste[i].jobTasks != null && liste[i].jobTasks.Length > 0)
                        if (umzuschreiben == null || liste[i].timeToEnd > umzuschreiben.timeToEnd) umzuschreiben = liste[i];
                if (umzuschreiben == null) { MelonLogger.Msg("Autodoktor: kein Angebot zum Umschreiben - spaeter."); return null; }

                var teile = new Il2CppSystem.Collections.Generic.List<JobPart>();      // nur ID, der Name bleibt leer
                foreach (var platz in fall.Teile)
                    teile.Add(new JobPart { ID = platz, Name = "", Done = false, Found = false });
                string altesAuto = umzuschreiben.carFile;
                var aufgabe = umzuschreiben.jobTasks[0];
                // The task type is taken only from the first case slot.
                aufgabe.type = Bereich(fall.Teile[0]); aufgabe.subtype = "General";
                aufgabe.desc = Marke + fall.Beschreibung;
                aufgabe.Parts = teile; aufgabe.partsCount = teile.Count;
                var neu = new Il2CppReferenceArray<JobTask>(1); neu[0] = aufgabe;
                // The one-element array drops every other task of the original job.
                umzuschreiben.jobTasks = neu;                          // nur noch der erste Task mit allen Teilen
                umzuschreiben.carFile = fall.CarFile; umzuschreiben.configVersion = fall.Config;
                // Same 0.3 to 1 range that Nach later uses as the lower bound for rolling.
                umzuschreiben.globalCondition = Mathf.Clamp(fall.Zustand, 0.3f, 1f);
                umzuschreiben.jobPartsCount = teile.Count;
                // At least 600, so a short-lived offer is lengthened and a longer one is kept.
                umzuschreiben.timeToEnd = Mathf.Max(umzuschreiben.timeToEnd, 600f);
                MelonLogger.Msg($"Autodoktor: Fall {fall.Id} eingespeist - Job {umzuschreiben.id} war {altesAuto}, jetzt {fall.CarFile}#{fall.Config}, {teile.Count} Teile");
                return $"Fall {fall.Modell} steht jetzt in der Auftragsliste des Spiels - dort annehmen.";
            }
            catch (Exception e) { MelonLogger.Warning($"Autodoktor: Einspeisen - {e}"); return null; }
        }

        public static void Starten(Harmony harmony)
        {
            var methode = typeof(OrderGenerator).GetMethod("PrepareJob", BindingFlags.Public | BindingFlags.Instance);
            // Without PrepareJob the method returns before any patch is installed, so EndJob and
            // CancelJob stay unpatched too.
            if (methode == null) { MelonLogger.Warning("Autodoktor: OrderGenerator.PrepareJob nicht gefunden - aus."); return; }
            harmony.Patch(methode, postfix: new HarmonyMethod(typeof(Autodoktor).GetMethod(nameof(Nach), BindingFlags.Static | BindingFlags.NonPublic)));

            // Auftragsende: Zustände festhalten, solange das Auto noch am Platz steht.
            MethodInfo ende = null;
            try
            {
                // EndJob(Job, CarLoader) is searched for in every type of the game assembly, and
                // the first type that declares it wins.
                foreach (var typ in typeof(OrderGenerator).Assembly.GetTypes())
                {
                    var m = typ.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                               .FirstOrDefault(x => x.Name == "EndJob" && x.GetParameters().Length == 2
                                   && x.GetParameters()[0].ParameterType == typeof(Job) && x.GetParameters()[1].ParameterType == typeof(CarLoader));
                    if (m != null) { ende = m; break; }
                }
            }
            catch (ReflectionTypeLoadException e) { MelonLogger.Warning($"Autodoktor: Typen nicht ganz lesbar - {e.Message}"); }
            // Without this prefix no delivery result is ever written.
            if (ende != null)
            {
                harmony.Patch(ende, prefix: new HarmonyMethod(typeof(Autodoktor).GetMethod(nameof(VorEnde), BindingFlags.Static | BindingFlags.NonPublic)));
                MelonLogger.Msg($"Autodoktor: Auftragsende ueber {ende.DeclaringType?.FullName}.EndJob.");
            }
            else MelonLogger.Warning("Autodoktor: EndJob(Job, CarLoader) nicht gefunden - Faelle werden nicht geprueft.");

            // Prefix and postfix together let NachAbbruch compare the accepted list before and
            // after the cancel.
            var abbruch = typeof(OrderGenerator).GetMethod("CancelJob", BindingFlags.Public | BindingFlags.Instance);
            if (abbruch != null)
                harmony.Patch(abbruch,
                    prefix: new HarmonyMethod(typeof(Autodoktor).GetMethod(nameof(VorAbbruch), BindingFlags.Static | BindingFlags.NonPublic)),
                    postfix: new HarmonyMethod(typeof(Autodoktor).GetMethod(nameof(NachAbbruch), BindingFlags.Static | BindingFlags.NonPublic)));
            else MelonLogger.Warning("Autodoktor: OrderGenerator.CancelJob nicht gefunden - Abbruch im Spiel wird nicht gemeldet.");
            MelonLogger.Msg("Autodoktor: bereit.");
        }

        private const float Restzeit = 600f;
        private const float RestzeitAuffrischen = 100f;
    }
}
