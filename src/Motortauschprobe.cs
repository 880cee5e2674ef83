/*
 * Hooks the game's engine-swap, crane and engine-stand methods with Harmony prefix and postfix
 * loggers that record each call, its arguments and the car's engine state before and after. Tick
 * runs every frame: it handles the Shift+F3 engine-swap test on a fixed parking spot and logs
 * cars, the engine stand and inventory engine groups once per second, but only when they change.
 * Starten must run with An already true, or nothing gets patched. Motorvorlagen lazily loads
 * per-engine part templates from an embedded JSON resource and answers lookups about known
 * engines, their blocks and missing parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using MelonLoader;
using UnhollowerRuntimeLib;
using UnityEngine;

namespace CMS21_Multiplayer
{
    /// Motortausch-Probe: belauscht die Motortausch-, Kran- und Motorständer-Aufrufe des Spiels
    /// per Harmony (Aufruf, Parameter, Zustand des Autos vorher/nachher) und schreibt einmal pro
    /// Sekunde ein Zustandslog (Autos, Motorständer, Motorgruppen im Inventar) – nur bei Änderung.
    /// Shift+F3 startet einen Motortausch-Test. Aus: An = false.
    internal static class Motortauschprobe
    {
        /// <summary>
        /// Master switch. Starten checks it only once, so turning it on later enables the
        /// per-second log and the test key but installs no patches.
        /// </summary>
        public static bool An;

        /// <summary>
        /// Unscaled time at which the next state log is due. It starts at 0, so the first Tick in
        /// the workshop logs at once.
        /// </summary>
        private static float naechste;

        public static void Starten(Harmony harmony)
        {
            if (!An) return;

            // der mutmaßliche Fenster-Typ; fehlt er, wird er ausgelassen
            Type fenster = typeof(CarLoader).Assembly.GetTypes().FirstOrDefault(
                t => t.Name == "ChooseEngineWindow");
            // A missing window type still gets an entry in the target list with an empty name
            // array, and the patch loop filters that entry out.
            MelonLogger.Msg("Motortausch-Probe: Fenster-Typ " + (fenster?.FullName ?? "nicht gefunden"));

            (Type, string[])[] ziele = new (Type, string[])[]
            {
                (typeof(CarLoader), new[]{ "SwapEngine", "UseEngineCrane", "UseEngineCraneMount", "SetEngine" }),
                (typeof(NotificationCenter), new[]{ "InsertEngineToCar", "ActionInsertEngineToCar",
                    "TakeOffEngineFromStand", "ActionHangOn" }),
                (typeof(ToolsManager), new[]{ "UseEngineCrane", "UseEngineCraneMount" }),
                (typeof(EngineStandLogic), new[]{ "SetGroupOnEngineStand", "SetEngineOnEngineStand",
                    "ClearEngineStand" }),
                // beim Fenster alle eigenen Methoden außer Unity-Takt, Accessoren und Finalize
                (fenster, fenster == null ? new string[0]
                    : fenster.GetMethods(BindingFlags.Public | BindingFlags.NonPublic
                                         | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                        .Select(x => x.Name)
                        .Where(x => x != "Update" && x != "LateUpdate" && x != "FixedUpdate" && x != "OnGUI"
                            && !x.StartsWith("get_") && !x.StartsWith("set_") && !x.StartsWith("_")
                            && x != "Finalize")
                        .Distinct().ToArray()),
            };

            // Vor and Nach are private static, so they are looked up with NonPublic|Static.
            // Harmony fills their __originalMethod, __instance and __args parameters by name.
            var vorMeldung = new HarmonyMethod(typeof(Motortauschprobe).GetMethod(
                nameof(Vor), BindingFlags.NonPublic | BindingFlags.Static));
            var nachMeldung = new HarmonyMethod(typeof(Motortauschprobe).GetMethod(
                nameof(Nach), BindingFlags.NonPublic | BindingFlags.Static));

            // Null types are skipped. For each name, every overload declared directly on that
            // class is patched, and inherited methods are not matched. A name with no match
            // produces no log line at all.
            foreach ((Type klasse, string[] namen) in ziele.Where(z => z.Item1 != null))
            foreach (string name in namen)
            {
                foreach (MethodInfo m in klasse.GetMethods(BindingFlags.Public | BindingFlags.NonPublic
                                            | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                                        .Where(x => x.Name == name))
                {
                    // auslassen: Methoden mit string- oder struct-Parametern
                    if (m.GetParameters().Any(p => p.ParameterType == typeof(string)
                        || (p.ParameterType.IsValueType && !p.ParameterType.IsPrimitive)))
                    {
                        // The filter skips parameters of type string and any non-primitive value
                        // type. An int parameter passes, while a Vector3 or an enum parameter
                        // causes the whole method to be skipped.
                        MelonLogger.Msg($"Motortausch-Probe: {klasse.Name}.{name} ausgelassen (string/struct)");
                        continue;
                    }
                    try
                    {
                        // Each patch is wrapped on its own, so one failing method only logs a
                        // warning and the remaining targets are still patched.
                        harmony.Patch(m, vorMeldung, nachMeldung);
                        MelonLogger.Msg($"Motortausch-Probe: belauscht {klasse.Name}.{name}");
                    }
                    catch (Exception e)
                    {
                        MelonLogger.Warning($"Motortausch-Probe: {klasse.Name}.{name} nicht belauscht - {e.Message}");
                    }
                }
            }

            MelonLogger.Msg("Motortausch-Probe: an.");
        }

        /// Argumente/Zustände lesbar machen (ohne die Laufzeit zu stören).
        private static string F(Func<object> wert)
        {
            // Fehler beim Lesen werden als "?" plus Ausnahmetyp gemeldet
            try { return wert()?.ToString() ?? "null"; }
            catch (Exception e) { return "?" + e.GetType().Name; }
        }

        /// <summary>
        /// GroupItem is tested before CarLoader and Item. If reading a property throws, the result
        /// is "?" plus the message. Any other type falls back to ToString.
        /// </summary>
        private static string Arg(object a)
        {
            if (a == null) return "null";
            try
            {
                if (a is GroupItem g) return Gruppe(g);
                if (a is CarLoader c) return $"Auto {c.carToLoad} Platz {c.placeNo}";
                if (a is Item it) return $"Item {it.ID} #{it.UID}";
            }
            catch (Exception e) { return "?" + e.Message; }
            return a.ToString();
        }

        /// Eine GroupItem: ID, UID und die Teilliste (auf 60 Einträge gekürzt, mit Zähler).
        internal static string Gruppe(GroupItem g)
        {
            // The count comes from the full list, but at most 60 IDs are collected. With 75 parts
            // the result reads "75 Teile (60 IDs, ...)". If the list throws partway through, the
            // IDs read so far are kept.
            if (g == null) return "keine";
            var teile = new List<string>();
            int anzahl = 0;
            try
            {
                var liste = g.ItemList;
                anzahl = liste?.Count ?? 0;
                for (int i = 0; liste != null && i < liste.Count && i < 60; i++)
                    teile.Add(liste[i]?.ID ?? "null");
            }
            catch (Exception) { }
            return $"Gruppe {F(() => g.ID)} #{F(() => g.UID)}: {anzahl} Teile ({string.Join(", ", teile)}{(anzahl > 60 ? ", ..." : "")})";
        }

        /// Prefix: Aufruf, Parameter, Zustand des Autos.
        private static void Vor(System.Reflection.MethodBase __originalMethod, object __instance,
            object[] __args)
        {
            // The whole prefix is guarded so that a logging failure never propagates into the
            // patched game method.
            try
            {
                string args = __args == null ? ""
                    : string.Join(" | ", __args.Select(Arg));
                // beim Einsetzen: welches Auto kennt das Spiel als letztes (LastCarLoader) bzw.
                // unter der Maus, und wie steht es um dessen Motor?
                string zusatz = "";
                // Only for InsertEngineToCar: the target car is the last car loader, or the
                // mouse-over car if there is none. Both IDs are logged separately, and the state
                // of the chosen car is appended.
                if (__originalMethod.Name == "InsertEngineToCar")
                {
                    var gs = Spiel.Finde<GameScript>();
                    var letzter = gs?.GetLastCarLoader() ?? gs?.GetIOMouseOverCarLoader2();
                    zusatz = " [LastCarLoader " + F(() => gs?.GetLastCarLoader()?.carToLoad)
                        + ", MouseOver " + F(() => gs?.GetIOMouseOverCarLoader2()?.carToLoad) + "]"
                        + (letzter != null ? " | " + AutoStand(letzter) : "");
                }
                // The car state is added only when the patched method runs on a CarLoader
                // instance.
                MelonLogger.Msg($"Motortausch-Probe vor {__originalMethod.DeclaringType?.Name}.{__originalMethod.Name}({args}){zusatz}"
                    + (__instance is CarLoader c ? " | " + AutoStand(c) : ""));
            }
            catch (Exception) { }
        }

        /// Postfix: Zustand nachher.
        private static void Nach(System.Reflection.MethodBase __originalMethod, object __instance)
        {
            // The postfix logs only the name and, for CarLoader instances, the state after the
            // call. Arguments are not repeated here.
            try
            {
                MelonLogger.Msg($"Motortausch-Probe nach {__originalMethod.DeclaringType?.Name}.{__originalMethod.Name}"
                    + (__instance is CarLoader c ? " | " + AutoStand(c) : ""));
            }
            catch (Exception) { }
        }

        /// Zustand eines Autos fürs Log: Motortyp, Tausch, Motor vorhanden, eingebaute/ausgebaute Teile.
        internal static string AutoStand(CarLoader c)
        {
            var s = new StringBuilder();
            // Each game read goes through F, so a getter that throws shows "?ExceptionType"
            // instead of cutting the line short.
            s.Append($"{c.carToLoad} Platz {c.placeNo}: Type {F(() => c.EngineParams.Type)} Swap '{F(() => c.EngineParams.EngineSwap)}' "
                + $"HaveEngine {F(() => c.HaveEngine())} TeileDran {F(() => c.GetEnginePartsAreMounted())}");
            try
            {
                var motor = c.GetEngine();
                // Without an engine object, only the header values are reported.
                if (motor == null) { s.Append(" | kein Motor-Objekt"); return s.ToString(); }
                // Passing true also collects parts on inactive children.
                var teile = motor.GetComponentsInChildren(Il2CppType.Of<PartScript>(), true);
                int ein = 0, aus = 0;
                // The sorted set holds at most 4 distinct non-empty IDs, taken in encounter order
                // but printed alphabetically.
                var gruppen = new SortedSet<string>();   // einige Teil-IDs als Beispiel
                var eingebaut = new List<string>();
                for (int i = 0; teile != null && i < teile.Length; i++)
                {
                    var ps = teile[i]?.TryCast<PartScript>();
                    if (ps == null) continue;
                    // Unmounted parts are only counted. For mounted parts, the first 12 IDs are
                    // also remembered.
                    if (ps.IsUnmounted) aus++; else { ein++; if (eingebaut.Count < 12) eingebaut.Add(ps.id); }
                    if (gruppen.Count < 4 && !string.IsNullOrEmpty(ps.id)) gruppen.Add(ps.id);
                }
                s.Append($" | Motor-Objekt {motor.name} aktiv {motor.activeSelf}: {ein} ein, {aus} aus (z.B. {string.Join(", ", gruppen)})");
                // The ID list is printed only for 1 to 12 mounted parts. With 30 mounted parts,
                // only the counts and the sample set appear.
                if (ein > 0 && ein <= 12) s.Append(" | ein: " + string.Join(", ", eingebaut));
            }
            catch (Exception e) { s.Append(" | Motor-Objekt ?" + e.Message); }
            return s.ToString();
        }

        internal static string Staender()
        {
            try
            {
                // Reports the first EngineStandLogic that Spiel.Finde returns: its empty flag and
                // the group on it, formatted by Gruppe.
                var logik = Spiel.Finde<EngineStandLogic>();
                return logik == null ? "kein Motorständer"
                    : $"leer {F(() => logik.EngineStandIsEmpty())}, {Gruppe(logik.GroupOnEngineStand)}";
            }
            catch (Exception e) { return "?" + e.Message; }
        }

        /// Alle Motorgruppen im Inventar.
        internal static string MotorGruppen()
        {
            var liste = new List<string>();
            try
            {
                var gruppen = Spiel.Inventar()?.GetGroups();
                for (int i = 0; gruppen != null && i < gruppen.Count; i++)
                {
                    var g = gruppen[i];
                    if (g == null || string.IsNullOrEmpty(g.ID)) continue;
                    // A group counts as an engine group if its ID starts with "engine" or is a
                    // known template ID. Entries that are null or have an empty ID are skipped.
                    if (g.ID.StartsWith("engine") || Motorvorlagen.Bekannt(g.ID))
                        liste.Add(Gruppe(g));
                }
            }
            catch (Exception e) { return "?" + e.Message; }
            // Returns "keine" when no engine group was found, and "?" plus the message if reading
            // the inventory fails.
            return liste.Count == 0 ? "keine" : string.Join("; ", liste);
        }

        /// Nur bei Änderung loggen (pro Schlüssel).
        private static readonly Dictionary<string, string> zuletzt = new Dictionary<string, string>();
        private static void Melden(string schluessel, string text)
        {
            // The last text is stored per key. The first report for a key always logs, and repeats
            // of the same text are suppressed until it changes.
            if (zuletzt.TryGetValue(schluessel, out string alt) && alt == text) return;
            zuletzt[schluessel] = text;
            MelonLogger.Msg("Motortausch-Probe " + schluessel + ": " + text);
        }

        /// Shift+F3: hat das Auto auf dem Teststellplatz einen Motor, wird er per Kran ausgebaut;
        /// sonst wird die Motorgruppe Test aus dem Inventar (oder aus einem losen Block gebaut)
        /// eingesetzt. Logbuch vorher und 3 s danach.
        private const int TestPlatz = 4;
        /// <summary>
        /// Engine ID used by the test. While it is null, Shift+F3 does nothing.
        /// </summary>
        public static string Test;           // Motor-ID für den Test
        private static void Testknopf()
        {
            // The test always uses parking spot TestPlatz and aborts with a log line if no car is
            // there.
            var auto = Spiel.AutoAufStellplatz(TestPlatz);
            if (auto == null) { MelonLogger.Msg("Motortausch-Test: kein Auto auf Hebebühne 2"); return; }
            MelonLogger.Msg("Motortausch-Test vorher: " + AutoStand(auto) + " | Inventar: " + MotorGruppen());

            // Motor eingebaut: per Kran ausbauen
            if (auto.HaveEngine())
            {
                // The crane call and its failure are logged, and the method returns. The next
                // press takes the insert branch once HaveEngine reports false.
                try { auto.UseEngineCrane(); MelonLogger.Msg("Motortausch-Test: UseEngineCrane() aufgerufen"); }
                catch (Exception e) { MelonLogger.Warning("Motortausch-Test Kran: " + e); }
                Tausch.Meldung = "Motortausch-Test: Motor raus – nochmal Shift+F3 setzt " + Test + " ein.";
                return;
            }

            // ausgebaut: kleinste passende Motorgruppe aus dem Inventar – gibt es keine, wird sie
            // aus einem losen Block gebaut
            var inv = Spiel.Inventar();
            GroupItem gruppe = null;
            var gruppen = inv?.GetGroups();
            // Picks the inventory group with ID Test that has the fewest parts. Given groups with
            // 40 and 25 parts, the 25-part group is used.
            for (int i = 0; gruppen != null && i < gruppen.Count; i++)
                if (gruppen[i]?.ID == Test && (gruppe == null || gruppen[i].ItemList.Count < gruppe.ItemList.Count))
                    gruppe = gruppen[i];
            if (gruppe == null)
            {
                // The block is the first template key containing "blok" or "block" among the
                // counted parts. An unknown Test makes Soll null, so block stays null.
                var block = Motorvorlagen.Soll(Test)?.Select(e => e.Key).FirstOrDefault(k => k.Contains("blok") || k.Contains("block"));
                Item blockItem = null;
                var items = inv?.GetItems();
                // Takes the first inventory item whose ID equals the block ID.
                for (int i = 0; block != null && items != null && i < items.Count; i++)
                    if (items[i]?.ID == block) { blockItem = items[i]; break; }
                if (blockItem == null)
                {
                    MelonLogger.Msg("Motortausch-Test: keine Gruppe " + Test + " und kein loser Block " + (block ?? "?") + " im Inventar");
                    Tausch.Meldung = "Motortausch-Test: kein Block " + (block ?? "?") + " im Inventar.";
                    return;
                }
                // Builds a group from the single block item. On failure, the reason from Bauen is
                // logged and the test stops.
                gruppe = Zusammenbau.Bauen(Test, new List<Item> { blockItem }, out string grund);
                if (gruppe == null) { MelonLogger.Msg("Motortausch-Test: Gruppe nicht gebaut - " + grund); return; }
                MelonLogger.Msg("Motortausch-Test: Gruppe gebaut " + Gruppe(gruppe));
            }
            var gs = Spiel.Finde<GameScript>();
            var notify = Spiel.Finde<NotificationCenter>();
            // Both the GameScript and the NotificationCenter are needed for the insert. The log
            // shows which one is missing.
            if (gs == null || notify == null) { MelonLogger.Msg($"Motortausch-Test: GameScript {gs != null}, NotificationCenter {notify != null}"); return; }
            MelonLogger.Msg("Motortausch-Test: CanSwapEngineTo(" + Test + ") = " + F(() => auto.CanSwapEngineTo(Test))
                + "; LastCarLoader vorher " + F(() => gs.GetLastCarLoader()?.carToLoad) + ", MouseOver " + F(() => gs.GetIOMouseOverCarLoader2()?.carToLoad)
                + "; InsertEngineToCar mit " + Gruppe(gruppe));
            // The test car is registered as last car loader directly before the insert, so the car
            // Vor reports for this InsertEngineToCar call is the test car.
            try { gs.SetLastCarLoader(auto); notify.InsertEngineToCar(gruppe); }
            catch (Exception e) { MelonLogger.Warning("Motortausch-Test InsertEngineToCar: " + e); }
            // späterer Blick auf den Zustand nach 3 s
            testNachUm = Time.unscaledTime + 3f;
            // Arms the follow-up log three seconds of unscaled time later.
            Tausch.Meldung = "Motortausch-Test: " + Test + " eingesetzt – Log in 3 s.";
        }
        /// <summary>
        /// -1 means no follow-up log is pending.
        /// </summary>
        private static float testNachUm = -1f;

        public static void Tick()
        {
            // The test key requires An, a set Test engine, the workshop, F3 pressed this frame and
            // either Shift key held. Exceptions are logged as warnings.
            if (An && Test != null && Spiel.InWerkstatt && Input.GetKeyDown(KeyCode.F3)
                && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)))
            {
                try { Testknopf(); }
                catch (Exception e) { MelonLogger.Warning("Motortausch-Test: " + e); }
            }
            // The follow-up is reset before logging, so it fires once. It does not check An or the
            // workshop.
            if (testNachUm > 0f && Time.unscaledTime >= testNachUm)
            {
                testNachUm = -1f;
                var auto = Spiel.AutoAufStellplatz(TestPlatz);
                MelonLogger.Msg("Motortausch-Test 3 s danach: " + (auto != null ? AutoStand(auto) : "kein Auto")
                    + " | Inventar: " + MotorGruppen());
            }
            // Throttles the state log to once per second of unscaled time, so a timeScale of 0
            // does not stop it.
            if (!An || !Spiel.InWerkstatt || Time.unscaledTime < naechste) return;
            naechste = Time.unscaledTime + 1f;

            // Cars with an empty carToLoad are skipped. Each remaining car is keyed by its place
            // number.
            foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<CarLoader>()))
            {
                var c = o.TryCast<CarLoader>();
                if (c == null || string.IsNullOrEmpty(c.carToLoad)) continue;
                Melden($"Auto {c.placeNo}", AutoStand(c));
            }
            Melden("Motorständer", Staender());
            Melden("Inventar", MotorGruppen());
        }
    }

    /// Motorvorlagen: Soll-Teillisten je Motor (Teil-ID → Anzahl) aus der eingebetteten
    /// Ressource Motorvorlagen.json.
    internal static class Motorvorlagen
    {
        /// <summary>
        /// Cache for the parsed templates, keyed by engine ID, with part ID to count inside.
        /// </summary>
        private static Dictionary<string, Dictionary<string, int>> vorlagen;
        private static Dictionary<string, Dictionary<string, int>> Alle()
        {
            if (vorlagen != null) return vorlagen;
            // The empty dictionary is set before reading. If reading fails, it stays, and the
            // resource is not retried. A missing resource gives a null stream, and the
            // StreamReader constructor then throws, which is caught.
            vorlagen = new Dictionary<string, Dictionary<string, int>>();
            try
            {
                using (var st = typeof(Motorvorlagen).Assembly.GetManifestResourceStream("Motorvorlagen.json"))
                using (var r = new System.IO.StreamReader(st))
                    vorlagen = Newtonsoft.Json.JsonConvert
                        .DeserializeObject<Dictionary<string, Dictionary<string, int>>>(r.ReadToEnd());
            }
            catch (Exception e) { MelonLogger.Warning("Motorvorlagen nicht lesbar: " + e.Message); }
            return vorlagen;
        }

        /// <summary>
        /// Null-safe: a null ID is never looked up.
        /// </summary>
        public static bool Bekannt(string motorId) => motorId != null && Alle().ContainsKey(motorId);

        /// Teile, die am Motorständer nicht mitgezählt werden (neben *_mounts und bagnet*).
        private static readonly string[] NichtAmStaender = {
            "gearbox", "rozrusznik", "korekoleju", "korek_spustowy", "oslonakolazamachowego", "poczatkowy" };

        private static bool Zaehlt(string teilId)
        {
            // All checks run on the lowercased ID using substring matching, so "gearbox_2" and
            // "Bagnet_x" are both excluded.
            string id = teilId.ToLowerInvariant();
            if (id.EndsWith("_mounts")) return false;
            return !id.StartsWith("bagnet") && !NichtAmStaender.Any(w => id.Contains(w));
        }

        /// In welchen Motoren kommt dieses Teil vor? Leere Liste = unbekannt oder nicht gezählt.
        public static List<string> MotorenMit(string teilId)
        {
            // Excluded or empty part IDs return an empty list. The template lookup itself is
            // case-sensitive.
            if (string.IsNullOrEmpty(teilId) || !Zaehlt(teilId)) return new List<string>();
            return Alle().Where(m => m.Value.ContainsKey(teilId)).Select(m => m.Key).ToList();
        }

        /// Alle bekannten Motor-IDs.
        public static IEnumerable<string> Alle_Ids() => Alle().Keys;

        /// Soll-Bestand des Motors ohne nicht gezählte Teile – null, wenn der Motor unbekannt ist.
        public static List<KeyValuePair<string, int>> Soll(string motorId)
        {
            // A null motorId is replaced before the lookup because Dictionary throws on null keys.
            if (!Alle().TryGetValue(motorId ?? "", out var soll)) return null;
            return soll.Where(e => Zaehlt(e.Key)).ToList();
        }

        /// Alle Teile des Motors außer *_mounts – null, wenn der Motor unbekannt ist.
        public static List<KeyValuePair<string, int>> ImAuto(string motorId)
        {
            // Unlike Soll, this keeps the stand-excluded parts and drops only *_mounts.
            if (!Alle().TryGetValue(motorId ?? "", out var soll)) return null;
            return soll.Where(e => !e.Key.ToLowerInvariant().EndsWith("_mounts")).ToList();
        }

        /// Die Blöcke eines Motors (ohne Abdeckungen und *_mounts).
        public static List<string> Bloecke(string motorId)
        {
            // The block match is case-sensitive and excludes covers ("nakladka") and *_mounts. An
            // unknown engine gives an empty list, not null.
            if (!Alle().TryGetValue(motorId ?? "", out var soll)) return new List<string>();
            return soll.Keys.Where(k => k.Contains("blok") || k.Contains("block"))
                           .Where(k => !k.Contains("nakladka") && !k.EndsWith("_mounts")).ToList();
        }

        /// Was fehlt zum Motor, gemessen am übergebenen Inhalt? null, wenn der Motor unbekannt ist.
        public static List<KeyValuePair<string, int>> Fehlend(string motorId, IEnumerable<InhaltInfo> inhalt)
        {
            if (!Alle().TryGetValue(motorId ?? "", out var soll)) return null;
            // inhalt must not repeat an Id, since ToDictionary throws on duplicate keys.
            var ist = inhalt.ToDictionary(i => i.Id, i => i.Anzahl);
            // Missing means template count minus inventory count. A template count of 4 with 1 in
            // stock gives 3. Zero or surplus counts are dropped, and absent parts count as 0.
            return soll.Where(e => Zaehlt(e.Key))
                .Select(e => new KeyValuePair<string, int>(e.Key, e.Value - (ist.TryGetValue(e.Key, out int i) ? i : 0)))
                .Where(e => e.Value > 0).ToList();
        }
    }
}
