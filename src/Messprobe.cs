/*
 * Records, for one chosen area of the game, which methods ran, with what arguments and return
 * values, and a periodic snapshot of related game state, writing both to the MelonLoader log and
 * to a per-run file. Starten runs once: it picks the method list for the area from Ziele and
 * patches each method with Harmony so that Vor runs before it and Nach or NachWert after it. Tick
 * must then be called repeatedly; it throttles itself to once a second and calls the area's state
 * routine. Zaehlen caps full call lines at 25 per method, and Melden drops state lines that have
 * not changed. Shared static dictionaries keep the previous state of each car, inventory entry or
 * job so that only differences are written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Reflection.Emit;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using UnhollowerRuntimeLib;
using CMS.UI.Logic;
using CMS.UI.Windows;
using CMS.UI.Logic.Auction;
using CMS.Helpers;

namespace CMS21_Multiplayer
{
    /// <summary>Misst, welche Methode wann gelaufen ist und was sie zurückgegeben hat.</summary>
    internal static class Messprobe
    {
        /// <summary>Welcher Bereich gemessen wird; leer oder "aus" schaltet aus.</summary>
        public static string Bereich;
        /// <summary>
        /// Full path of the log file for this run, or null when the folder or path could not be set
        /// up; in that case Schreiben writes to the console only.
        /// </summary>
        private static string datei;

        /// <summary>
        /// Must run before Tick does anything useful: it clears an empty or "aus" area to null,
        /// which makes Tick return at once, and it installs every patch for the chosen area.
        /// </summary>
        public static void Starten(Harmony harmony)
        {
            // Setting Bereich to null here is what turns the whole probe off, because Tick and
            // Schreiben both read it.
            if (string.IsNullOrEmpty(Bereich) || Bereich == "aus") { Bereich = null; return; }
            try
            {
                // The folder is created under the MelonLoader user data directory; CreateDirectory
                // does nothing if it already exists.
                string ordner = Path.Combine(MelonUtils.UserDataDirectory, "Messproben");
                Directory.CreateDirectory(ordner);
                // The file name joins the current local time, down to the minute, with the area
                // name, so runs in different minutes get separate files and two starts in the same
                // minute append to one file.
                datei = Path.Combine(ordner, string.Format("{0:yyyy-MM-dd_HHmm}_{1}.log", DateTime.Now, Bereich));
            }
            catch (Exception e) { MelonLogger.Warning("Messprobe: keine Datei - " + e.Message); }
            // This first line goes to the file only because datei is assigned just above; written
            // earlier, it would reach the console only.
            Schreiben("an, Spiel " + Spiel.Spielversion);

            // An area with no entry in Ziele installs no patches, but Tick still writes the player
            // line and runs the area's state routine if one is defined for that name.
            if (!Ziele.TryGetValue(Bereich, out var ziele))
            {
                // The message says only state is recorded, because no method is patched for this
                // area.
                Schreiben("kein Ziel für diesen Bereich hinterlegt - nur Zustand");
                return;
            }
            // Das Fenster zur Motorwahl wird über seinen Namen gesucht; belauscht werden seine eigenen Methoden.
            if (Bereich == "motor")
            {
                // The window type is found by its simple name among all types in the assembly that
                // holds CarLoader, so a missing type gives null instead of a compile error.
                var fenster = typeof(CarLoader).Assembly.GetTypes()
                    .FirstOrDefault(t => t.Name == "ChooseEngineWindow");
                // Logs the full type name, or "nicht gefunden", so a run shows whether the
                // window's methods were added.
                Schreiben("Fenster-Typ " + (fenster?.FullName ?? "nicht gefunden"));
                // Only when the window type exists is it added as one more (type, names) target.
                if (fenster != null)
                {
                    // The window's own declared methods are added by name, leaving out Unity frame
                    // callbacks, property accessors, names starting with an underscore and
                    // Finalize; Distinct folds overloads into one name, because the loop below
                    // patches every overload with that name anyway.
                    ziele = ziele.Append((fenster, fenster.GetMethods(BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)
                        .Select(x => x.Name)
                        .Where(x => x != "Update" && x != "LateUpdate" && x != "FixedUpdate" && x != "OnGUI"
                            && !x.StartsWith("get_") && !x.StartsWith("set_") && !x.StartsWith("_")
                            && x != "Finalize").Distinct().ToArray())).ToArray();
                }
            }
            // The three patch methods are private static, so they are looked up by name with
            // NonPublic and Static flags; renaming Vor, Nach or NachWert breaks this lookup.
            var vor = new HarmonyMethod(typeof(Messprobe).GetMethod("Vor", BindingFlags.NonPublic | BindingFlags.Static));
            // Nach is the postfix used for void methods; it takes no __result parameter.
            var nachV = new HarmonyMethod(typeof(Messprobe).GetMethod("Nach", BindingFlags.NonPublic | BindingFlags.Static));
            // NachWert is the postfix for methods that return a value; Harmony fills its __result
            // parameter.
            var nachW = new HarmonyMethod(typeof(Messprobe).GetMethod("NachWert", BindingFlags.NonPublic | BindingFlags.Static));
            // Targets whose type is null are skipped, so a missing type cannot stop the rest from
            // being patched.
            foreach (var (typ, liste) in ziele.Where(z => z.Item1 != null))
                foreach (var name in liste)
                {
                    // All overloads with the given name that the type itself declares, public or
                    // not, static or instance, become candidates; inherited methods are not
                    // included.
                    var kandidaten = Array.FindAll(typ.GetMethods(BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly), x => x.Name == name);
                    // A name with no match is logged as missing and patching goes on with the next
                    // name.
                    if (kandidaten.Length == 0) Schreiben(typ.Name + "." + name + " gibt es nicht");
                    // Each overload is patched separately, so one name can produce several
                    // "belauscht" lines.
                    foreach (var m in kandidaten)
                    {
                        // Methods with any string, by-ref or non-primitive value-type parameter
                        // are not patched; the skip is logged with the full signature and
                        // "(string/struct/ref)".
                        if (m.GetParameters().Any(p => p.ParameterType == typeof(string)
                            || p.ParameterType.IsByRef || (p.ParameterType.IsValueType && !p.ParameterType.IsPrimitive)))
                        { Schreiben("ausgelassen " + Sig(m) + " (string/struct/ref)"); continue; }
                        // A failed patch only writes a "nicht belauscht" line with the exception
                        // message, so one bad method leaves the other patches in place.
                        try
                        {
                            // The postfix is picked by return type: void methods get Nach,
                            // everything else, constructors included, gets NachWert.
                            harmony.Patch(m, prefix: vor, postfix: m != null && m is MethodInfo mi && mi.ReturnType == typeof(void)
                                ? nachV : nachW);
                            // Success is logged with the signature from Sig, so overloads can be
                            // told apart in the file.
                            Schreiben("belauscht " + Sig(m));
                        }
                        catch (Exception e) { Schreiben("nicht belauscht " + Sig(m) + " - " + e.Message); }
                    }
                }
        }

        /// <summary>
        /// Builds "Type.Method(ParamType, ...)" from the declaring type's simple name and the
        /// parameter type names, for example "CarLoader.SetEngine(Int32)".
        /// </summary>
        private static string Sig(MethodBase m) => m.DeclaringType?.Name + "." + m.Name + "("
            + string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name)) + ")";

        /// <summary>
        /// Every line goes to the MelonLoader console with the area as prefix, and also, with a
        /// time stamp, to the file when one was set up.
        /// </summary>
        private static void Schreiben(string text)
        {
            // The console line is written first, so a failure to write the file never hides the
            // message.
            MelonLogger.Msg("Messprobe " + Bereich + ": " + text);
            // Without a file path the method stops after the console line.
            if (datei == null) return;
            // Each line is appended with a "HH:mm:ss" time and a "\n" line end; any file exception
            // is swallowed so logging can never throw into a patched game method.
            try { File.AppendAllText(datei, string.Format("{0:HH:mm:ss} {1}\n", DateTime.Now, text)); }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs the getter lazily so that a throwing game property gives "?" plus the exception
        /// type name, for example "?NullReferenceException", instead of breaking the whole line; a
        /// null value or null ToString gives "null".
        /// </summary>
        private static string F(Func<object> wert) { try { return wert()?.ToString() ?? "null"; } catch (Exception e) { return "?" + e.GetType().Name; } }

        /// <summary>Was ein Argument ausmacht.</summary>
        private static string Arg(object a)
        {
            // Null arguments print as "null" before any type test.
            if (a == null) return "null";
            // Type tests run in order and the first match wins; an exception inside any of them
            // returns "?" with its message instead of reaching the patch.
            try
            {
                // Jobs, groups, items, parts, fluids, mount objects, body parts, car loaders and
                // tasks each get a short summary; all other values fall through to ToString.
                if (a is Job j) return JobKurz(j);
                // A group prints its ID, UID and every item inside, each through ItemKurz; a null
                // item list counts as zero items.
                if (a is GroupItem g) return string.Format("Gruppe {0} #{1} [{2}]", g.ID, g.UID,
                    string.Join(", ", Enumerable.Range(0, g.ItemList?.Count ?? 0).Select(k => ItemKurz(g.ItemList[k]))));
                if (a is Item t) return ItemKurz(t);
                // Each part field goes through F so a single failing getter shows as "?" while the
                // rest of the line is still written; the root object name shows which car the part
                // sits on.
                if (a is PartScript p) return "Teil " + F(() => p.id) + " z=" + F(() => p.Condition) + " untersucht=" + F(() => p.IsExamined)
                    + " aus=" + F(() => p.IsUnmounted) + " auf " + F(() => p.transform.root.name);
                if (a is CarFluid cf) return "Flüssigkeit " + F(() => cf.name) + " auf " + F(() => cf.transform.root.name);
                // A mount object is named by the last three transform names from Pfad, since the
                // object's own name alone is ambiguous.
                if (a is MountObject mo) return "Mutter " + Pfad(mo.transform) + " z=" + F(() => mo.Condition) + " fest=" + F(() => mo.IsStuck)
                    + " aus=" + F(() => mo.unmounted) + " stand=" + F(() => mo.mountState);
                if (a is CarPart cp) return "Karosserieteil " + F(() => cp.name) + " aus=" + F(() => cp.Unmounted) + " z=" + F(() => cp.Condition)
                    + " delle=" + F(() => cp.Dent);
                // A car loader is shown as its car name and place number.
                if (a is CarLoader l) return string.Format("Auto {0} Platz {1}", l.carToLoad, l.placeNo);
                if (a is JobTask ta) return string.Format("Aufgabe {0}/{1} easy={2} anzahl={3}", ta.type, ta.subtype, ta.easyMode, ta.partsCount);
                // A car list gets the brand summary from AutoListe instead of the list's ToString.
                if (a is Il2CppSystem.Collections.Generic.List<CarsIdWithConfig> lc) return AutoListe(lc);
                // For the remaining list and array types only the element count is printed, which
                // keeps long collections to one short token.
                if (a is Il2CppSystem.Collections.Generic.List<UnhollowerBaseLib.Il2CppStringArray> su) return string.Format("Unterarten[{0}]", su.Count);
                if (a is UnhollowerBaseLib.Il2CppReferenceArray<PartScript> ts) return string.Format("Teile[{0}]", ts.Length);
                if (a is Il2CppSystem.Collections.Generic.List<PartScript> tl) return string.Format("Teile[{0}]", tl.Count);
                if (a is Il2CppSystem.Collections.Generic.List<CMS.UI.Logic.CarInfo.CarInfoPart> il) return string.Format("Infoteile[{0}]", il.Count);
            }
            catch (Exception e) { return "?" + e.Message; }
            // Reached only when no type test matched.
            return a.ToString();
        }

        /// <summary>
        /// Summarises a car list: total count, how many have a non-zero DLC value, the IDs
        /// containing one fixed make name with their config versions, and a count per first word of
        /// the ID.
        /// </summary>
        private static string AutoListe(Il2CppSystem.Collections.Generic.List<CarsIdWithConfig> l)
        {
            // A null list returns a fixed marker and leaves letzteMarken as it was.
            if (l == null) return "Autos null";
            var marken = new Dictionary<string, int>();
            var porsche = new List<string>();
            int dlc = 0;
            for (int i = 0; i < l.Count; i++)
            {
                var c = l[i];
                // Null entries are skipped but still counted in the total printed from l.Count.
                if (c == null) continue;
                // A null CarID is treated as empty, so it groups under an empty brand key.
                string id = c.CarID ?? "";
                if (c.DLC != 0) dlc++;
                // The brand is the first underscore-separated word after removing "car_"; for
                // example "car_abc_xyz_2" becomes "abc", and an ID without "car_" still uses its
                // first word.
                string[] Wörter = id.Replace("car_", "").Split('_');
                string marke = Wörter.Length > 0 ? Wörter[0] : id;
                // Counts per brand: the first ID gives 1, each later one adds 1.
                marken[marke] = marken.TryGetValue(marke, out int z) ? z + 1 : 1;
                // The make match ignores case because the ID is lowercased first.
                if (id.ToLowerInvariant().Contains("porsche")) porsche.Add(string.Format("{0}/{1}", id, c.ConfigVersion));
            }
            // Brands are sorted by count, highest first, so the text is the same whenever the
            // counts are the same.
            string markenText = string.Join(", ", marken.OrderByDescending(m => m.Value).Select(m => string.Format("{0} {1}", m.Key, m.Value)));
            string text = string.Format("Autos[{0}, DLC {1}] Porsche {2} ({3})", l.Count, dlc, porsche.Count, string.Join(", ", porsche));
            // When the brand text equals the previous one, only a short "wie zuvor" note is added,
            // which keeps repeated calls from writing the same long list again.
            if (markenText == letzteMarken) return text + " | Modelle wie zuvor";
            // Remembered across all calls, whichever patched method passed the list.
            letzteMarken = markenText;
            return text + " | Modelle: " + markenText;
        }

        /// <summary>
        /// Formats an item as ID, UID, condition, dent and quality, plus wheel data and, in the
        /// optik area, paint data.
        /// </summary>
        private static string ItemKurz(Item it)
        {
            if (it == null) return "null";
            string rad = "";
            // Wheel size, width, profile and balance are added only when Size is above zero;
            // reading WheelData on items that are not wheels may throw, and that is ignored.
            try { var w = it.WheelData; if (w.Size > 0) rad = string.Format(" Rad {0}/{1} R{2} gewuchtet={3}", w.Width, w.Profile, w.Size, w.IsBalanced); }
            catch (Exception) { }
            // Paint, colour, paint type and livery are added only in the optik area, which keeps
            // item lines short elsewhere.
            string zusatz = Bereich == "optik"
                ? " lack=" + F(() => it.IsPainted) + " farbe=" + F(() => Rgba(it.Color.GetColor())) + " art=" + F(() => it.PaintType)
                    + " liv=" + F(() => it.Livery)
                : "";
            // The format puts the optional wheel and paint parts last, each already starting with
            // a space, so they join cleanly when empty.
            return string.Format("{0} #{1} z={2} delle={3} q={4}{5}{6}", it.ID, it.UID, F(() => it.Condition), F(() => it.Dent), F(() => it.Quality), rad, zusatz);
        }

        /// <summary>Der ganze Bestand, mit Gruppeninhalt.</summary>
        private static void Inventar()
        {
            // Nothing is recorded while no inventory object is available.
            var inv = Spiel.Inventar();
            if (inv == null) return;
            // The snapshot maps a key to the item's text; item keys start with "T" and group keys
            // with "G", so an item and a group with the same UID never collide.
            var jetzt = new Dictionary<string, string>();
            var teile = inv.GetItems();
            // The null check sits in the loop condition, so a null list just gives no entries.
            for (int i = 0; teile != null && i < teile.Count; i++)
                if (teile[i] != null) jetzt["T" + teile[i].UID] = ItemKurz(teile[i]);
            var gruppen = inv.GetGroups();
            for (int i = 0; gruppen != null && i < gruppen.Count; i++)
            {
                var g = gruppen[i];
                if (g == null) continue;
                // A group's text includes every item inside it, so a change to any item in the
                // group shows as a change of the group.
                jetzt["G" + g.UID] = "Gruppe " + g.ID + " [" + string.Join(", ",
                    Enumerable.Range(0, g.ItemList?.Count ?? 0).Select(k => ItemKurz(g.ItemList[k]))) + "]";
            }
            // The first call only stores a baseline and writes the counts of items and groups, so
            // the inventory present at start is not reported as new.
            if (inventar == null) { inventar = jetzt; Schreiben(string.Format("Inventar vorhanden: {0} Teile, {1} Gruppen", teile?.Count ?? 0, gruppen?.Count ?? 0)); return; }
            // Counts every change, but only the first 40 are written; for example 45 changes write
            // 40 lines and then "5 weitere".
            int änd = 0;
            foreach (var eintrag in jetzt)
                if (!inventar.TryGetValue(eintrag.Key, out var z) || z != eintrag.Value) { if (änd++ < 40) Schreiben(z == null ? "Inventar neu: " + eintrag.Value : "Inventar geändert: " + z + "  ->  " + eintrag.Value); }
            foreach (var eintrag in inventar)
                if (!jetzt.ContainsKey(eintrag.Key)) { if (änd++ < 40) Schreiben("Inventar weg: " + eintrag.Value); }
            if (änd > 40) Schreiben(string.Format("Inventar: {0} weitere Änderungen nicht geschrieben", änd - 40));
            // The new snapshot replaces the old one, so the next call compares against this state.
            inventar = jetzt;
        }

        /// <summary>
        /// Every job field is read through F, so one field whose getter throws does not lose the
        /// others.
        /// </summary>
        private static string JobKurz(Job j) => "Job " + F(() => j.id) + " " + F(() => j.carFile) + "/" + F(() => j.configVersion)
            + " loc=" + F(() => j.LocalizationID) + " mission=" + F(() => j.IsMission) + "/" + F(() => j.MissionID)
            + " lohn=" + F(() => j.TotalPayout) + " xp=" + F(() => j.XP) + " forXP=" + F(() => j.forXP)
            + " global=" + F(() => j.globalCondition) + " andere=" + F(() => j.otherPartsCondition)
            + " km=" + F(() => j.Mileage) + " zeit=" + F(() => j.timeToEnd) + " lader=" + F(() => j.carLoaderID);

        /// <summary>
        /// Extends the short job text with each task's type, subtype, easy mode, part count and
        /// tune value, and the IDs of that task's parts.
        /// </summary>
        private static string JobLang(Job j)
        {
            var s = new System.Text.StringBuilder(JobKurz(j));
            // An exception while walking the tasks is appended as text, keeping what was built so
            // far.
            try
            {
                var aufgaben = j.jobTasks;
                for (int i = 0; aufgaben != null && i < aufgaben.Length; i++)
                {
                    var task = aufgaben[i];
                    // Null tasks are skipped; other tasks are appended in array order.
                    if (task == null) continue;
                    s.Append(string.Format(" | {0}/{1} easy={2} anzahl={3} tune={4}", task.type, task.subtype,
                        task.easyMode, task.partsCount, task.IncreaseTuneValue));
                    var teile = task.Parts;
                    // Part IDs are listed only for tasks with at least one part; a null part shows
                    // as "null".
                    if (teile != null && teile.Count > 0) s.Append(" [" + string.Join(", ",
                        Enumerable.Range(0, teile.Count).Select(k => teile[k]?.ID ?? "null")) + "]");
                }
            }
            catch (Exception e) { s.Append(" | Aufgaben ?" + e.Message); }
            return s.ToString();
        }

        /// <summary>
        /// The counter key is "Type.Method", so all overloads of one method share a single count.
        /// </summary>
        private static bool Zaehlen(MethodBase m)
        {
            string name = m.DeclaringType?.Name + "." + m.Name;
            // The first call sets 1 and each later call adds 1, so the value is the total number
            // of calls so far.
            aufrufe[name] = aufrufe.TryGetValue(name, out int z) ? z + 1 : 1;
            // True for the first 25 calls of a method; from the 26th call on, Vor writes nothing
            // and Tick reports only the count.
            return aufrufe[name] <= VolleZeilenJeMethode;
        }

        /// <summary>
        /// Harmony prefix: writes the method name and all arguments through Arg, and in the
        /// zerlegen and optik areas also the object the method was called on.
        /// </summary>
        private static void Vor(MethodBase __originalMethod, object __instance, object[] __args)
        {
            try
            {
                // Counting happens here only, so NachWert can rely on the count already including
                // the current call.
                if (!Zaehlen(__originalMethod)) return;
                // Static calls or methods without arguments give an empty argument list.
                string argumente = __args == null ? "" : string.Join(" | ", __args.Select(Arg));
                // Inventory instances are never described, even in these two areas.
                string an = (Bereich == "zerlegen" || Bereich == "optik") && __instance != null && !(__instance is Inventory)
                    ? " an " + Arg(__instance) : "";
                Schreiben("vor " + __originalMethod.DeclaringType?.Name + "." + __originalMethod.Name + "(" + argumente + ")" + an);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Void methods have no result, so NachWert is called with null; mitWert is false for them,
        /// so no value is printed.
        /// </summary>
        private static void Nach(MethodBase __originalMethod) => NachWert(__originalMethod, null);

        /// <summary>
        /// Harmony postfix: writes "nach Type.Method" and, for methods returning a value, the
        /// result through Arg.
        /// </summary>
        private static void NachWert(MethodBase __originalMethod, object __result)
        {
            try
            {
                string name = __originalMethod.DeclaringType?.Name + "." + __originalMethod.Name;
                // Reads the count Vor already raised for this call, so a method past 25 calls
                // writes neither a "vor" nor a "nach" line.
                if (aufrufe.TryGetValue(name, out int z) && z > VolleZeilenJeMethode) return;
                // No value is printed for void methods or for those returning an Il2Cpp
                // IEnumerator.
                bool mitWert = __originalMethod is MethodInfo mi && mi.ReturnType != typeof(void)
                    && !typeof(Il2CppSystem.Collections.IEnumerator).IsAssignableFrom(mi.ReturnType);
                Schreiben("nach " + name + (mitWert ? " = " + Arg(__result) : ""));
            }
            catch (Exception) { }
        }

        /// <summary>Nur festhalten, was am letzten Stand anders ist.</summary>
        private static void Melden(string schluessel, string text)
        {
            // A line is written only when the text for this key differs from the last one written
            // for it, so a state that stays the same is logged once.
            if (zuletzt.TryGetValue(schluessel, out var alt) && alt == text) return;
            // The first text for a key is always stored and written.
            zuletzt[schluessel] = text;
            Schreiben(schluessel + ": " + text);
        }

        /// <summary>
        /// Last text written per Melden key; it is never cleared, so a state seen again after a
        /// change is written again.
        /// </summary>
        private static readonly Dictionary<string, string> zuletzt = new();
        /// <summary>
        /// Calls per "Type.Method" since Starten, raised in Zaehlen.
        /// </summary>
        private static readonly Dictionary<string, int> aufrufe = new();
        /// <summary>
        /// The count last reported for each method past 25 calls, so Tick writes a count only after
        /// it has changed.
        /// </summary>
        private static readonly Dictionary<string, int> gemeldet = new();
        /// <summary>
        /// For each area name, the types and method names Starten patches; the area name is the key
        /// that Bereich must match.
        /// </summary>
        private static readonly Dictionary<string, (Type, string[])[]> Ziele = new()
        {
            ["auftraege"] = new[]
            {
                (typeof(OrderGenerator), new[] { "Prepare", "GenerateNewJob", "AddJob", "TakeJob",
                    "TakeMission", "GenerateMission", "GetChanceToEasyMode", "GetMaxJobSubTypes", "GetTasksAmount",
                    "GetExperience", "GetChanceMod", "PreparePart", "PrepareBodyParts",
                    "CheckHowMuchJobsForMyXP", "CheckHowMuchJobsOverMyXP", "GetRandomIncreaseTuneValue" }),
                (typeof(CarBundleLoader), new[] { "GetCarsForLevel", "GetCarsForDLC", "GetAllAvailableCars", "CarNamesWithCheckDLC" }),
            },
            ["maschinen"] = new[]
            {
                (typeof(RepairPartWindow), new[] { "CalculateRepairPrice", "CalculateFailCondition", "StartMiniGame",
                    "StopMiniGame", "RepairItem", "BreakItem", "JustTakeMyMoney", "UpdateItemCondition", "SetInstantRepairActive" }),
                (typeof(TireChangerLogic), new[] { "SetGroupOnTireChanger", "Clear" }),
                (typeof(WheelBalancerLogic), new[] { "SetGroupOnWheelBalancer", "Balance", "OpenWheelBalanceWindow",
                    "FinishBalance", "FinishBalanceInternal", "CancelBalance", "ResetWheel", "Clear" }),
                (typeof(WheelBalanceWindow), new[] { "StartMiniGame", "StopMiniGame", "IsSuccess", "ProcessGameResult", "ResetGame" }),
                (typeof(SpringClampLogic), new[] { "SetGroupOnSpringClamp", "ConnectSpring", "SeparateSpring", "ClearSpringClamp" }),
                (typeof(BrakeLatheLogic), new[] { "SetItem", "Clear" }),
                (typeof(BatteryChargerLogic), new[] { "SetItemOnBatteryCharger", "BatteryChargerActivate", "ClearBatteryCharger" }),
                (typeof(CarFluid), new[] { "SetLevel", "SetCondition" }),
            },
            ["diagnose"] = new[]
            {
                (typeof(PartScript), new[] { "Examine" }),
                (typeof(InteractiveObject), new[] { "ExamineRandomPart" }),
                (typeof(CarLoader), new[] { "ExamineAllParts" }),
                (typeof(CarDebug), new[] { "ExamineAll" }),
                (typeof(GameScript), new[] { "ExamineMode" }),
                (typeof(CMS.UI.Helpers.CarInfoPartsHelper), new[] { "GetExaminedCarParts", "GetNotExaminedCarParts" }),
                (typeof(ExamineTool), new[] { "Use", "Hide", "ShowSummary" }),
                (typeof(ObdScanner), new[] { "Use", "Hide" }),
                (typeof(CompressionTester), new[] { "Use", "Hide" }),
                (typeof(TireTreadDepthTester), new[] { "Use", "Hide" }),
                (typeof(LeanTester), new[] { "Start" }),
                (typeof(ExamineReportWindow), new[] { "Show", "PrepareFirstPage", "GetExaminedParts" }),
                (typeof(PartInspectorWindow), new[] { "Show", "Prepare" }),
                (typeof(DynoManager), new[] { "PrepareDyno", "SetCarInDyno", "RunDyno", "StartDyno", "FinalThrottle", "EndDyno", "CloseDyno" }),
                (typeof(DynoWindow), new[] { "ConnectCarLoader", "UpdateData", "ShowData", "DrawChart" }),
                (typeof(PathTestManager), new[] { "Prepare", "ConnectCarLoader", "DoTests", "GetResultFrontBrakes",
                    "GetResultFrontSusp", "GetResultRearBrakes", "GetResultRearSusp", "AbortBrakeTest", "EndAllTests" }),
                (typeof(PathTestWindow), new[] { "Show", "Reset" }),
            },
            ["motor"] = new[]
            {
                (typeof(CarLoader), new[] { "SwapEngine", "UseEngineCrane", "UseEngineCraneMount", "SetEngine" }),
                (typeof(NotificationCenter), new[] { "InsertEngineToCar", "ActionInsertEngineToCar",
                    "TakeOffEngineFromStand", "ActionHangOn" }),
                (typeof(ToolsManager), new[] { "UseEngineCrane", "UseEngineCraneMount" }),
                (typeof(EngineStandLogic), new[] { "SetGroupOnEngineStand", "SetEngineOnEngineStand", "ClearEngineStand" }),
                (typeof(PartScript), new[] { "ActionUnMount", "FastUnmount", "UnMountByGroup", "UndoUnMounting",
                    "ActionMount", "FastMount", "DoMount", "MountByGroup", "UndoMounting" }),
            },
            ["zerlegen"] = new[]
            {
                (typeof(PartScript), new[] { "ActionUnMount", "FastUnmount", "UnMountByGroup", "ActionAutomatic",
                    "CancelUnmountAnim", "UndoUnMounting", "UndoMounting", "HideBySavegame", "ShowBySaveGame",
                    "CheckMessageOnHide", "SetForInventory", "ActionMount", "FastMount", "DoMount", "MountByGroup",
                    "ShowMounted", "BlockPart", "UnBlockPart", "UnblockBlockParts", "AddToBlockedBy",
                    "SetCondition", "SetConditionNormal" }),
                (typeof(MountObject), new[] { "UpdateCondition", "PlayStuckAnimation", "SetCanBeUnmount",
                    "SetFullUnmountPosition", "SetFullMountPosition", "PrepareToMount", "CalcUnmountPos" }),
                (typeof(Inventory), new[] { "Delete", "DeleteGroup" }),
                (typeof(CarLoader), new[] { "TakeOffCarPart", "TakeOnCarPart", "MountCarPart", "SwitchCarPart",
                    "SetCarPart", "UpdateCarBodyPart", "TakeOnCarPartFromSave", "ShowHideInteriorToMount",
                    "CreateInterior", "SetInterior" }),
            },
            ["raeder"] = new[]
            {
                (typeof(PartScript), new[] { "ActionUnMount", "UnMountByGroup", "ActionMount", "DoMount", "MountByGroup", "FastMount" }),
                (typeof(CarLoader), new[] { "SetRandomHeadlampAlignment", "SetRandomWheelsAlignment", "SetWheelSizes",
                    "DoWheelMath", "CreateWheels" }),
                (typeof(WheelsAlignmentWindow), new[] { "Show", "Hide", "PrepareCarLoader", "OnMeasureClick", "ActivateMeasure",
                    "ApplyCurrentMeasure", "UpdateCarWheelAlignment", "ApplyValueAction", "SelectWheelAction", "OnItemSelect" }),
                (typeof(LampAlignmentWindow), new[] { "Show", "Hide", "PrepareCarLoader", "CanStartAlignment", "OnLampChange",
                    "ChangeLamp", "AlignmentCheck", "OnUpArrowClick", "OnDownArrowClick", "OnLeftArrowClick", "OnRightArrowClick" }),
                (typeof(CMS.UI.Logic.Map.Info.CarInfoPanel), new[] { "HaveWheelAlignmentIssue" }),
                (typeof(CMS.UI.Logic.Map.SideCarsPanel), new[] { "HaveWheelAlignmentIssue" }),
            },
            ["orte"] = new[]
            {
                (typeof(JunkyardGenerator), new[] { "Generate", "CreateCar" }),
                (typeof(CarBundleLoader), new[] { "GetCarsForLevel", "GetAllAvailableCars" }),
                (typeof(CMS.SceneLoaders.AuctionManager), new[] { "Generate", "OpenSalvageAuctions", "OpenNormalAuctions",
                    "ReturnToCarsSelect", "LoadNormalCar", "LoadSalvageCar", "LoadAdditionalCars" }),
                (typeof(CMS.Helpers.AuctionHelper), new[] { "GetBidAmount", "GenerateSalvageCar", "GenerateAuctionCar" }),
                (typeof(CMS.SceneLoaders.SalonManager), new[] { "Generate", "LoadCars", "LoadCar" }),
            },
            ["optik"] = new[]
            {
                (typeof(CarWashLogic), new[] { "Use", "DoWorkAnim" }),
                (typeof(InteriorDetailingToolkitLogic), new[] { "StartAnim", "FinishAnim" }),
                (typeof(WelderLogic), new[] { "StartAnim", "FinishAnim" }),
                (typeof(CarLoader), new[] { "UseWelder", "UseInteriorDetailingToolkit", "SetConditionOnDetails",
                    "TweenExteriorDustWash", "TweenInteriorConditionAndDust" }),
            },
        };
        /// <summary>
        /// Next unscaled time at which Tick runs again; it is set one second ahead on each run.
        /// </summary>
        private static float naechste;
        /// <summary>
        /// Number of calls per method that get full "vor" and "nach" lines.
        /// </summary>
        private const int VolleZeilenJeMethode = 25;
        /// <summary>
        /// Next unscaled time for the call-count report, ten seconds apart.
        /// </summary>
        private static float naechsteZaehlung;
        /// <summary>
        /// Brand text from the last AutoListe call, used to drop repeats.
        /// </summary>
        private static string letzteMarken;
        /// <summary>
        /// Previous inventory snapshot; null until the first Inventar call stores one.
        /// </summary>
        private static Dictionary<string, string> inventar;
        private static float naechsteAutos;
        private static float naechsterMotor;
        private static float naechstesZerlegen;
        private static float naechsteRaeder;
        private static float naechsteOptik;

        /// <summary>
        /// Job IDs offered at the last check, compared in Auftraege to find new and gone jobs.
        /// </summary>
        private static readonly HashSet<int> angeboten = new();
        /// <summary>
        /// Job IDs accepted at the last check, kept in the same way as the offered ones.
        /// </summary>
        private static readonly HashSet<int> angenommen = new();
        /// <summary>
        /// True until the first Auftraege call has compared both lists, so jobs present at start
        /// are written as "vorhanden" instead of "neu".
        /// </summary>
        private static bool ersteRunde = true;
        /// <summary>
        /// Per car name and place, the keys of parts that were examined at the last check.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> untersucht = new();

        /// <summary>Bereich auftraege: Takt des Auftragsgenerators und welche Aufträge angeboten
        /// oder angenommen hinzukommen oder wegfallen.</summary>
        private static void Auftraege()
        {
            // Without an order generator nothing is recorded for this tick.
            var og = Spiel.AuftragsGenerator();
            if (og == null) return;
            // The generator's timer, last UID and both list sizes go through Melden, so this line
            // appears only when one of them changes.
            Melden("Takt", "nextOrderTime=" + F(() => og.nextOrderTime) + " LastUId=" + F(() => og.LastUId)
                + " angeboten=" + F(() => og.Jobs?.Count) + " angenommen=" + F(() => og.selectedJobs?.Count));

            // Compares a job list with the IDs seen last time: writes each job not seen before in
            // full, each known ID now missing as "weg", then replaces the known set with the
            // current IDs.
            void Abgleich(string titel, Il2CppSystem.Collections.Generic.List<Job> jobs, HashSet<int> bekannt)
            {
                var jetzt = new HashSet<int>();
                for (int i = 0; jobs != null && i < jobs.Count; i++)
                {
                    var job = jobs[i];
                    // Null jobs are skipped and do not affect the ID set.
                    if (job == null) continue;
                    jetzt.Add(job.id);
                    if (!bekannt.Contains(job.id))
                        Schreiben(titel + " " + (ersteRunde ? "vorhanden" : "neu") + " (orderTimer=" + F(() => og.orderTimer) + "): " + JobLang(job));
                }
                // IDs are collected into a list before writing; the set itself is replaced only
                // afterwards.
                foreach (int id in bekannt.Where(x => !jetzt.Contains(x)).ToList())
                    Schreiben(string.Format("{0} weg: Job {1}", titel, id));
                // Clear followed by UnionWith keeps the same set object, which the caller passed
                // in and reuses next tick.
                bekannt.Clear();
                bekannt.UnionWith(jetzt);
            }

            // Each list is compared in its own try, so an error on the offered list still lets the
            // accepted list be checked.
            try { Abgleich("angeboten", og.Jobs, angeboten); } catch (Exception e) { Melden("Fehler angeboten", e.Message); }
            try { Abgleich("angenommen", og.selectedJobs, angenommen); } catch (Exception e) { Melden("Fehler angenommen", e.Message); }
            // Cleared only after both comparisons, so the first pass labels both lists
            // "vorhanden".
            ersteRunde = false;
        }

        /// <summary>Bereich diagnose: Untersuchungsart, Prüfstand, Testpfad und welche Teile je Auto untersucht sind.</summary>
        private static void Diagnose()
        {
            // The current examine type is reported through Melden, so it is written only when it
            // changes.
            Melden("Untersuchen-Art", F(() => GameScript.Get()?.GetCurrentExamineType()));
            try
            {
                // The dyno and path test state are checked every tick, separately from the
                // three-second throttle below.
                var d = DynoManager.Get();
                if (d != null) Melden("Prüfstand", "Auto " + F(() => d.CarLoader?.carToLoad) + " kannLaufen=" + F(() => d.canRunDyno)
                    + " kannSchliessen=" + F(() => d.canCloseDyno) + " gemessen=" + F(() => d.DynoMeasured)
                    + " kurve=" + F(() => d.startDynoChart) + " gang=" + F(() => d.gear) + " rpmMax=" + F(() => d.rpmMax)
                    + " begrenzer=" + F(() => d.limiterRpm) + " auftrag=" + F(() => d.haveJob)
                    + " drag=" + F(() => d.measuredDragIndexBackup));
            }
            catch (Exception e) { Melden("Fehler Prüfstand", e.Message); }
            try
            {
                var p = PathTestManager.Get();
                if (p != null) Melden("Testpfad", "Auto " + F(() => p.carLoader?.carToLoad) + " läuft=" + F(() => p.inProgress)
                    + "/" + F(() => p.InProgress) + " test=" + F(() => p.numberOfTest)
                    + " fertig=" + F(() => p.firstDone) + "/" + F(() => p.secondDone) + "/" + F(() => p.thirdDone)
                    + "/" + F(() => p.fourthDone) + " komplett=" + F(() => p.testIsComplete) + " rütteln=" + F(() => p.isShaking));
            }
            catch (Exception e) { Melden("Fehler Testpfad", e.Message); }
            // The per-car part check runs only in the workshop and at most every three seconds.
            if (!Spiel.InWerkstatt || Time.unscaledTime < naechsteAutos) return;
            naechsteAutos = Time.unscaledTime + 3f;
            foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<CarLoader>()))
            {
                // Objects found through Il2Cpp are cast back to CarLoader; loaders without a car
                // name are skipped.
                var auto = o.TryCast<CarLoader>();
                if (auto == null || string.IsNullOrEmpty(auto.carToLoad)) continue;
                var teile = auto.GetPartScriptCache();
                // An empty part cache is filled once with CachePartScripts before being read
                // again.
                if (teile == null || teile.Length == 0) { auto.CachePartScripts(); teile = auto.GetPartScriptCache(); }
                string name = string.Format("{0} Platz {1}", auto.carToLoad, auto.placeNo);
                var jetzt = new HashSet<string>();
                var neu = new List<string>();
                // True when this car and place have not been seen before; vorher is then null and
                // no part counts as newly examined.
                bool erstes = !untersucht.TryGetValue(name, out var vorher);
                int anzahl = 0;
                for (int k = 0; teile != null && k < teile.Length; k++)
                {
                    var ps = teile[k];
                    if (ps == null) continue;
                    anzahl++;
                    // Only examined parts go into the current set; every non-null part still
                    // counts toward the total.
                    if (!ps.IsExamined) continue;
                    // The key is the part ID plus its index in the cache, so two parts sharing an
                    // ID, such as left and right copies, are tracked apart.
                    string schluessel = string.Format("{0}#{1}", ps.id, k);
                    jetzt.Add(schluessel);
                    // At most 40 newly examined parts per car are described with condition and
                    // mount state.
                    if (vorher != null && !vorher.Contains(schluessel) && neu.Count < 40)
                        neu.Add(ps.id + " z=" + F(() => ps.Condition) + " aus=" + F(() => ps.IsUnmounted));
                }
                // The examined count goes through Melden, so it is written only when the numbers
                // change, for example from "12/240" to "13/240".
                Melden("Auto " + name, string.Format("{0}/{1} Teile untersucht", jetzt.Count, anzahl));
                // On the first sight of a car, parts already examined are listed once, up to 40
                // keys.
                if (erstes && jetzt.Count > 0)
                    Schreiben("Auto " + name + " vorhanden untersucht: " + string.Join(", ", jetzt.Take(40)));
                if (neu.Count > 0)
                    Schreiben(string.Format("Auto {0} neu untersucht ({1}): {2}", name, neu.Count, string.Join(", ", neu)));
                // Parts that were examined last time but are not now are listed, up to 40.
                if (vorher != null && vorher.Any(x => !jetzt.Contains(x)))
                    Schreiben("Auto " + name + " nicht mehr untersucht: " + string.Join(", ", vorher.Where(x => !jetzt.Contains(x)).Take(40)));
                // Stored after all comparisons so the next pass compares against this one.
                untersucht[name] = jetzt;
            }
        }

        /// <summary>
        /// Must be called repeatedly; does nothing while the probe is off and otherwise runs at
        /// most once per second of unscaled time, so game pause or time scale does not change the
        /// rate.
        /// </summary>
        public static void Tick()
        {
            if (Bereich == null || Time.unscaledTime < naechste) return;
            naechste = Time.unscaledTime + 1f;
            // The player line goes through Melden, so level, XP, money, scrap or workshop state
            // must change for it to be written again.
            Melden("Spieler", string.Format("Stufe {0} XP {1} Geld {2} Schrott {3} Werkstatt {4}",
                F(() => GlobalData.PlayerLevel), F(() => GlobalData.PlayerExp), F(() => GlobalData.PlayerMoney),
                F(() => GlobalData.PlayerScraps), Spiel.InWerkstatt));
            // Alle 10 s die Aufrufzahl der Methoden, die über die vollen Zeilen hinaus gelaufen sind.
            if (Time.unscaledTime >= naechsteZaehlung)
            {
                // Only methods past 25 calls are reported, and each only when its count changed
                // since its last report; for example a method at 30 calls, then still 30, then 42
                // writes "30" once and then "42".
                naechsteZaehlung = Time.unscaledTime + 10f;
                foreach (var eintrag in aufrufe.Where(a => a.Value > VolleZeilenJeMethode).ToList())
                    if (!gemeldet.TryGetValue(eintrag.Key, out int alt) || alt != eintrag.Value)
                    {
                        gemeldet[eintrag.Key] = eintrag.Value;
                        Schreiben(string.Format("Aufrufe {0}: {1}", eintrag.Key, eintrag.Value));
                    }
            }
            // Each area routine runs in its own try, and its error goes through Melden, so the
            // same error is written once until its text changes.
            if (Bereich == "auftraege") { try { Auftraege(); } catch (Exception e) { Melden("Fehler Aufträge", e.Message); } }
            // The inventory is compared only in the workshop; areas that need it call Inventar
            // before their own routine.
            if (Bereich == "maschinen" && Spiel.InWerkstatt) { try { Inventar(); } catch (Exception e) { Melden("Fehler Inventar", e.Message); } }
            if (Bereich == "diagnose") { try { Diagnose(); } catch (Exception e) { Melden("Fehler Diagnose", e.Message); } }
            // Inventar and Zerlegen have separate try blocks so an inventory error does not stop
            // the parts check.
            if (Bereich == "zerlegen" && Spiel.InWerkstatt) { try { Inventar(); } catch (Exception e) { Melden("Fehler Inventar", e.Message); } try { Zerlegen(); } catch (Exception e) { Melden("Fehler Zerlegen", e.Message); } }
            if (Bereich == "raeder" && Spiel.InWerkstatt) { try { Inventar(); } catch (Exception e) { Melden("Fehler Inventar", e.Message); } try { Raeder(); } catch (Exception e) { Melden("Fehler Räder", e.Message); } }
            if (Bereich == "orte") { try { Orte(); } catch (Exception e) { Melden("Fehler Orte", e.Message); } }
            if (Bereich == "optik" && Spiel.InWerkstatt) { try { Inventar(); } catch (Exception e) { Melden("Fehler Inventar", e.Message); } try { Optik(); } catch (Exception e) { Melden("Fehler Optik", e.Message); } }
            if (Bereich == "motor" && Spiel.InWerkstatt) { try { Inventar(); } catch (Exception e) { Melden("Fehler Inventar", e.Message); } try { Motor(); } catch (Exception e) { Melden("Fehler Motor", e.Message); } }
        }

        /// <summary>Bereich motor: Motorstand je Auto, am Ständer und in den Motorgruppen.</summary>
        private static void Motor()
        {
            // Runs at most every three seconds on top of Tick's one-second rate.
            if (Time.unscaledTime < naechsterMotor) return;
            naechsterMotor = Time.unscaledTime + 3f;
            foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<CarLoader>()))
            {
                var auto = o.TryCast<CarLoader>();
                if (auto == null || string.IsNullOrEmpty(auto.carToLoad)) continue;
                // One Melden key per car name, so the text for each car is written only when it
                // changes.
                Melden("Motor " + auto.carToLoad, Motortauschprobe.AutoStand(auto));
            }
            // The stand text and the count of parts on the stand are joined into a single line.
            Melden("Motorständer", Motortauschprobe.Staender() + " | " + StaenderTeile());
            Melden("Motorgruppen", Motortauschprobe.MotorGruppen());
        }

        /// <summary>Die letzten drei Namen im Pfad eines Objekts.</summary>
        private static string Pfad(Transform t)
        {
            // Walks up the parents from the object itself and stops after three names or at the
            // root.
            var namen = new List<string>();
            for (; t != null && namen.Count < 3; t = t.parent) namen.Add(t.name);
            // Reversed so the farthest ancestor comes first; for a hierarchy A/B/C/D starting at D
            // the result is "B/C/D".
            namen.Reverse();
            return string.Join("/", namen);
        }

        /// <summary>Bereich zerlegen: Ein- und Ausbaustand der Teile, ihrer Muttern und der
        /// Karosserie-/Innenraumteile je Auto, mit den Änderungen zum letzten Stand.</summary>
        private static void Zerlegen()
        {
            // Runs at most every three seconds.
            if (Time.unscaledTime < naechstesZerlegen) return;
            naechstesZerlegen = Time.unscaledTime + 3f;
            foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<CarLoader>()))
            {
                var auto = o.TryCast<CarLoader>();
                if (auto == null || string.IsNullOrEmpty(auto.carToLoad)) continue;
                string name = string.Format("{0} Platz {1}", auto.carToLoad, auto.placeNo);
                // ein neu gesehenes Auto erst nach 8 s erfassen
                float ab;
                // A car seen for the first time only records the time it was seen and is skipped;
                // it is checked from eight seconds after that.
                if (!gesehenAb.TryGetValue(name, out ab)) { gesehenAb[name] = Time.unscaledTime; continue; }
                else if (Time.unscaledTime - ab < 8f) continue;
                var teile = auto.GetPartScriptCache();
                // An empty part cache is filled once before reading, as in Diagnose.
                if (teile == null || teile.Length == 0) { auto.CachePartScripts(); teile = auto.GetPartScriptCache(); }
                var zustand = new Dictionary<string, string>();
                // Totals for the whole car: mounted and unmounted parts, mount objects, stuck ones
                // and those with condition below 0.3.
                int ein = 0, aus = 0, schrauben = 0, fest = 0, rost = 0;
                for (int k = 0; teile != null && k < teile.Length; k++)
                {
                    var ps = teile[k];
                    if (ps == null) continue;
                    // A part counts as either unmounted or mounted, never both.
                    if (ps.IsUnmounted) aus++; else ein++;
                    int festTeil = 0, rostTeil = 0, schraubenTeil = 0;
                    var muttern = ps.MountObjects;
                    for (int j = 0; muttern != null && j < muttern.Length; j++)
                    {
                        var m = muttern[j];
                        if (m == null) continue;
                        schraubenTeil++;
                        if (m.IsStuck) festTeil++;
                        // The rust count uses a fixed threshold of 0.3; for example a condition of
                        // 0.29 counts and 0.30 does not.
                        if (m.Condition < 0.3f) rostTeil++;
                    }
                    schrauben += schraubenTeil; fest += festTeil; rost += rostTeil;
                    // Part keys are "T" plus ID plus cache index, and body part keys below are "K"
                    // plus name, so both kinds live in one map without clashing.
                    zustand["T" + ps.id + "#" + k] = string.Format("{0} z={1:0.000} muttern {2} fest {3} rostig {4}",
                        ps.IsUnmounted ? "AUS" : "ein", ps.Condition, schraubenTeil, festTeil, rostTeil);
                }
                // Body and interior parts come from a separate list and are tracked by name.
                var koerper = auto.GetCarParts();
                int koerperAus = 0;
                for (int j = 0; koerper != null && j < koerper.Count; j++)
                {
                    var cp = koerper[j];
                    if (cp == null) continue;
                    if (cp.Unmounted) koerperAus++;
                    zustand["K" + cp.name] = string.Format("{0} z={1:0.000} delle={2:0.000} lack={3:0.000}",
                        cp.Unmounted ? "AUS" : "ein", cp.Condition, cp.Dent, cp.ConditionPaint);
                }
                // The summary line for the car goes through Melden, so it is written only when a
                // total changes.
                Melden("Zerlegen " + name, string.Format("Teile {0} ein / {1} aus, Muttern {2} (fest {3}, unter 30 % {4}), ",
                    ein, aus, schrauben, fest, rost)
                    + string.Format("Karosserie/Innenraum {0} ({1} ab), Karosserie {2} Innenraum {3}",
                        koerper?.Count ?? 0, koerperAus, F(() => auto.GetBodyCondition()), F(() => auto.GetInteriorCondition())));
                // The first full pass for a car stores the state as a baseline and writes only the
                // keys that are unmounted, up to 40.
                if (!teilStand.TryGetValue(name, out var alt))
                {
                    teilStand[name] = zustand;
                    Schreiben(string.Format("Auto {0} vorhanden: {1} Stellen aus: ", name,
                        zustand.Count(e => e.Value.StartsWith("AUS"))) + string.Join(", ",
                        zustand.Where(e => e.Value.StartsWith("AUS")).Take(40).Select(e => e.Key)));
                    continue;
                }
                // Later passes write each new or changed key, then each vanished key, together
                // limited to 40 lines, and then the number left out.
                int änd = 0;
                foreach (var eintrag in zustand)
                    if (!alt.TryGetValue(eintrag.Key, out var z) || z != eintrag.Value) { if (änd++ < 40) Schreiben("Auto " + name + " " + eintrag.Key + ": " + (z ?? "neu") + "  ->  " + eintrag.Value); }
                foreach (var eintrag in alt)
                    if (!zustand.ContainsKey(eintrag.Key)) { if (änd++ < 40) Schreiben("Auto " + name + " " + eintrag.Key + " weg (war " + eintrag.Value + ")"); }
                if (änd > 40) Schreiben(string.Format("Auto {0}: {1} weitere Änderungen nicht geschrieben", name, änd - 40));
                // The current map replaces the old one for the next comparison.
                teilStand[name] = zustand;
            }
        }

        /// <summary>Bereich raeder: Ausrichtung und je Rad Felge, Reifen und Maße.</summary>
        private static void Raeder()
        {
            if (Time.unscaledTime < naechsteRaeder) return;
            // Runs at most every two seconds, and each car waits eight seconds after it was first
            // seen, as in Zerlegen.
            naechsteRaeder = Time.unscaledTime + 2f;
            foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<CarLoader>()))
            {
                var auto = o.TryCast<CarLoader>();
                if (auto == null || string.IsNullOrEmpty(auto.carToLoad)) continue;
                string name = string.Format("{0} Platz {1}", auto.carToLoad, auto.placeNo);
                // ein neu gesehenes Auto erst nach 8 s erfassen
                float ab;
                if (!gesehenAb.TryGetValue(name, out ab)) { gesehenAb[name] = Time.unscaledTime; continue; }
                else if (Time.unscaledTime - ab < 8f) continue;
                // Alignment values come from another probe class and are written only when their
                // text changes.
                Melden("Ausrichtung " + name, Ausrichtprobe.Werte(auto));
                var s = new System.Text.StringBuilder();
                try
                {
                    var räder = auto.GetWheels();
                    // Labels for the first four wheels in array order; wheels from index 4 on are
                    // shown as "#" plus index, for example "#5".
                    string[] seiten = { "VL", "VR", "HL", "HR" };
                    for (int i = 0; räder != null && i < räder.Length; i++)
                    {
                        var rad = räder[i];
                        if (rad == null) continue;
                        s.Append(string.Format("{0} {1}/{2} {3}/{4} R{5} ET{6}; ", i < 4 ? seiten[i] : "#" + i,
                            rad.Rim, rad.Tire, rad.Width, rad.Profile, rad.Size, rad.ET));
                    }
                }
                catch (Exception e) { s.Append("Räder ?" + e.Message + "; "); }
                s.Append("vorn gleich " + F(() => auto.FrontWheelsHaveThisSameSize()) + " hinten gleich "
                    + F(() => auto.RearWheelsHaveThisSameSize()));
                // The whole wheel line goes through Melden, so it appears only when a wheel or
                // size result changes.
                Melden("Räder " + name, s.ToString());
            }
        }

        /// <summary>Farbwert als Text, damit ein Unterschied les- und aufhebbar ist.</summary>
        private static string Rgba(Color c) => string.Format("({0:0.00},{1:0.00},{2:0.00},{3:0.00})", c.r, c.g, c.b, c.a);

        /// <summary>
        /// Next unscaled time for Orte, three seconds apart.
        /// </summary>
        private static float naechsteOrte;
        /// <summary>
        /// Name of the active scene at the last Orte call, used to notice a scene change.
        /// </summary>
        private static string ortSzene;
        /// <summary>
        /// Set on the first Orte call so the GlobalData listing is written once per run.
        /// </summary>
        private static bool ortWerteGelistet;

        /// <summary>Bereich orte: Einstellungen des Schrottplatzes, Stand der Auktion und Preis,
        /// Wert und Zustand jedes Autos am Ort.</summary>
        private static void Orte()
        {
            // Runs at most every three seconds.
            if (Time.unscaledTime < naechsteOrte) return;
            naechsteOrte = Time.unscaledTime + 3f;
            // Die Ortswerte aus GlobalData einmal je Lauf
            if (!ortWerteGelistet)
            {
                ortWerteGelistet = true;
                var namen = new System.Collections.Generic.List<string>();
                // Only GlobalData members whose names contain one of these words are listed.
                var ortsBegriff = new System.Text.RegularExpressions.Regex(
                    "Barn|Junkyard|Auction|Salon|Travel|Salvage|Negot|Commission");
                // Constant fields are read with GetRawConstantValue, other static fields with
                // GetValue(null), each through F so one failure shows as "?".
                foreach (var f in typeof(GlobalData).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                    if (ortsBegriff.IsMatch(f.Name))
                        namen.Add(f.Name + "=" + F(() => f.IsLiteral ? f.GetRawConstantValue() : f.GetValue(null)));
                foreach (var pr in typeof(GlobalData).GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                    if (ortsBegriff.IsMatch(pr.Name))
                        namen.Add(pr.Name + "=" + F(() => { var w = pr.GetValue(null);
                            // A Vector2 value is printed as a range "(x..y)"; other values keep
                            // their ToString.
                            return w is Vector2 v ? string.Format("({0}..{1})", v.x, v.y) : w; }));
                Schreiben("GlobalData Orte: " + string.Join(", ", namen));
            }
            // Neue Szene - andere Orte sind andere Märkte
            string szene = F(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            // A new scene clears the stored car lines, so every car at the new place is written
            // again.
            if (szene != ortSzene) { ortSzene = szene; ortAutos.Clear(); Schreiben("Szene " + szene); }
            // The junkyard settings line is written only when a junkyard generator is found and
            // its values change.
            var sg = Spiel.Finde<JunkyardGenerator>();
            if (sg != null) Melden("Schrottplatz-Einstellung", "Plätze " + F(() => sg.CarSpawnPositions?.Length)
                + " Anteil " + F(() => sg.CarsPercentage) + " neu=" + F(() => sg.GenerateNewJunkyard)
                + " Flüssigkeit " + F(() => sg.FluidsLevel) + "/" + F(() => sg.FluidsCondition)
                + " Farbteile " + F(() => sg.percRandomPartsColor) + "% ausgebaut " + F(() => sg.percRangeUnmountIO)
                + " Bleche fehlen " + F(() => sg.percMissingPanels) + "% Karosserie " + F(() => sg.rangeBodyPartsCondition)
                + " Teile " + F(() => sg.rangePartsCondition) + " Lack " + F(() => sg.rangeColorPartsCondition)
                + " Schrott " + F(() => sg.rangeJunkCondition) + " Verhandeln " + F(() => sg.rangeNegotationMod));
            // The auction state is written through Melden; the timer is cut to whole seconds so it
            // does not change the line on every small step.
            var ab = Spiel.Finde<AuctionBidding>();
            if (ab != null) Melden("Auktion", "aktiv " + F(() => ab.isActive) + " Zustand " + F(() => ab.state)
                + " Wert " + F(() => ab.carValue) + " Gebot " + F(() => ab.currentBid) + " KI-Max " + F(() => ab.AIMaxBid)
                + " Schritt " + F(() => ab.bidAmount) + " gestartet " + F(() => ab.startedAuction)
                + " zuletzt Spieler " + F(() => ab.lastBidByPlayer) + " fertig " + F(() => ab.auctionFinished)
                + " Uhr " + F(() => (int)ab.auctionTimer));
            foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<CarLoader>()))
            {
                var auto = o.TryCast<CarLoader>();
                if (auto == null || string.IsNullOrEmpty(auto.carToLoad)) continue;
                // Cars here are keyed by name and Unity instance ID, so two loaders with the same
                // car are tracked apart.
                string name = string.Format("{0} #{1}", auto.carToLoad, auto.GetInstanceID());
                float ab2;
                // Each car waits eight seconds after it is first seen before its values are read.
                if (!gesehenAb.TryGetValue(name, out ab2)) { gesehenAb[name] = Time.unscaledTime; continue; }
                else if (Time.unscaledTime - ab2 < 8f) continue;
                string stand = string.Format("Platz {0} Preis {1} Wert {2} Zustand {3} ",
                    auto.placeNo, F(() => auto.GetCarPrice()), F(() => auto.CalcCarValue()),
                    F(() => auto.CalcGlobalCondition()))
                    + "Karosserie " + F(() => auto.GetBodyCondition()) + " Teile " + F(() => auto.GetPartsGlobalCondition())
                    + " Innen " + F(() => auto.GetInteriorCondition()) + " Verhandeln " + F(() => auto.GetNegotationPriceMod())
                    + " Einzigartig " + F(() => auto.GetUniqueCarValueMod()) + " Version " + F(() => auto.ConfigVersion);
                // A car line is written when the car is new for this scene or any of its values
                // changed.
                if (!ortAutos.TryGetValue(name, out var alt) || alt != stand)
                {
                    ortAutos[name] = stand;
                    Schreiben("Auto " + auto.carToLoad + " (" + F(() => Spiel.Autoname(auto.carToLoad)) + "): " + stand);
                }
            }
        }

        /// <summary>
        /// Lists once which parts can be painted, grouped by shop group, with how many parts in
        /// each group cannot be painted.
        /// </summary>
        private static void Lackierbar()
        {
            // Returns early after one listing; the flag is set only once the game inventory
            // exists, so the listing waits until then.
            if (lackierbarGelistet) return;
            var sinv = Spiel.Finde<GameInventory>();
            if (sinv == null) return;
            lackierbarGelistet = true;
            var teile = new List<PartProperty>();
            var ausliste = new HashSet<string>();
            string quelle = "PartPropertyList";
            try
            {
                // The full property list is read through reflection and cast to an Il2Cpp
                // dictionary; errors are logged and the shop lists below are used instead.
                var w = typeof(GameInventory).GetProperty("PartPropertyList", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?
                    .GetValue(sinv) as UnhollowerBaseLib.Il2CppObjectBase;
                var liste = w?.TryCast<Il2CppSystem.Collections.Generic.Dictionary<string, PartProperty>>();
                if (liste != null)
                {
                    var it = liste.GetEnumerator();
                    // Parts are added only once per ID, because the HashSet Add returns false for
                    // an ID already present.
                    while (it.MoveNext()) { var e = it.Current; if (e.Value != null && ausliste.Add(e.Value.ID)) teile.Add(e.Value); }
                }
            }
            catch (Exception e) { Schreiben("Lackierbar: Gesamtliste - " + e.Message); }
            // When the full list gave nothing, every shop type's items are collected instead,
            // again once per ID.
            if (teile.Count == 0)
            {
                quelle = "Shops";
                foreach (ShopType art in Enum.GetValues(typeof(ShopType)))
                {
                    // A shop type that throws is skipped without a message.
                    try { var it = sinv.GetItems(art).GetEnumerator();
                        while (it.MoveNext()) { var p = it.Current; if (p != null && ausliste.Add(p.ID)) teile.Add(p); } }
                    catch (Exception) { }
                }
            }
            // Writes which source supplied the parts, "PartPropertyList" or "Shops".
            Schreiben("Lackierbar: Quelle " + quelle);
            var ja = new List<(string Gruppe, string ID, string BKL)>();
            var nein = new Dictionary<string, int>();
            foreach (var tp in teile)
            {
                // Parts without a shop group are put under "-".
                string g = string.IsNullOrEmpty(tp.ShopGroup) ? "-" : tp.ShopGroup;
                // Paintable parts keep group, ID and the name from Spiel.Teilname; non-paintable
                // ones are only counted per group.
                if (tp.CanPaint) ja.Add((g, tp.ID, F(() => Spiel.Teilname(tp.ID))));
                else nein[g] = nein.TryGetValue(g, out int z) ? z + 1 : 1;
            }
            Schreiben(string.Format("Lackierbar: {0} von {1} Teilen", ja.Count, teile.Count));
            // One line per group in name order, with the paintable IDs and the group's count of
            // non-paintable parts.
            foreach (var g in ja.GroupBy(x => x.Gruppe).OrderBy(x => x.Key))
                Schreiben(string.Format("Lackierbar {0} ({1}, nicht lackierbar {2}): ", g.Key, g.Count(),
                    nein.TryGetValue(g.Key, out int na) ? na : 0) + string.Join(", ", g.Select(x => x.ID + "=" + x.BKL)));
            // Groups that have no paintable part at all are listed last with their counts.
            Schreiben("Nicht lackierbar je Gruppe (ohne lackierbare): " + string.Join(", ",
                nein.Where(e => !ja.Any(x => x.Gruppe == e.Key)).Select(e => string.Format("{0} {1}", e.Key, e.Value))));
        }
        /// <summary>
        /// Set by Lackierbar once the inventory was found, so the listing runs once per run.
        /// </summary>
        private static bool lackierbarGelistet;

        /// <summary>Bereich optik: Farbe, Lack, Staub, Glanz und Zustand des Autos und seiner
        /// Karosserie-/Innenraumteile, dazu einmal die lackierbaren Teile.</summary>
        private static void Optik()
        {
            // Runs at most every two seconds.
            if (Time.unscaledTime < naechsteOptik) return;
            naechsteOptik = Time.unscaledTime + 2f;
            // The paintable list is attempted on each run until it has been written once; its
            // error does not stop the car checks.
            try { Lackierbar(); } catch (Exception e) { Schreiben("Lackierbar: Fehler " + e.Message); }
            foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<CarLoader>()))
            {
                var auto = o.TryCast<CarLoader>();
                if (auto == null || string.IsNullOrEmpty(auto.carToLoad)) continue;
                string name = string.Format("{0} Platz {1}", auto.carToLoad, auto.placeNo);
                float ab;
                // As in the other car routines, a car is read only from eight seconds after it was
                // first seen.
                if (!gesehenAb.TryGetValue(name, out ab)) { gesehenAb[name] = Time.unscaledTime; continue; }
                else if (Time.unscaledTime - ab < 8f) continue;
                // The car-wide paint, dust, wash and cost values go through Melden and are written
                // only when one of them changes.
                Melden("Optik " + name, "Werk " + F(() => Rgba(auto.GetFactoryColor())) + " " + F(() => auto.GetFactoryPaintType())
                    + " Auto " + F(() => Rgba(auto.GetCarColor())) + " inWerksfarbe " + F(() => auto.CarIsInFactoryColor())
                    + " Staub " + F(() => auto.GetDustValue()) + " Glanz " + F(() => auto.GetWashFactorValue())
                    + " waschen " + F(() => auto.NeedToWashCar()) + " Innen " + F(() => auto.GetInteriorCondition())
                    + " Details " + F(() => auto.GetDetailsCondition()) + " Karosserie " + F(() => auto.GetBodyCondition())
                    + " Kosten Schweissen " + F(() => auto.GetWelderCost()) + " Innenreinigung " + F(() => auto.GetInteriorDetailingCost()));
                // Per body or interior part name, a text of mount state, colour, paint, livery,
                // tint, dust, wash and condition values.
                var stand = new Dictionary<string, string>();
                var teile = auto.GetCarParts();
                for (int k = 0; teile != null && k < teile.Count; k++)
                {
                    var cp = teile[k];
                    if (cp == null) continue;
                    // The tint colour is included only when the part is tinted, so untinted parts
                    // do not show a colour.
                    stand[cp.name] = (cp.Unmounted ? "AUS" : "ein") + " farbe=" + F(() => Rgba(cp.Color)) + " art=" + F(() => cp.PaintType)
                        + " lack=" + cp.ConditionPaint.ToString("0.000") + " "
                        + "liv=" + F(() => cp.Livery) + "/" + cp.LiveryStrength.ToString("0.00") + " toen=" + cp.IsTinted
                        + (cp.IsTinted ? " " + F(() => Rgba(cp.TintColor)) : "") + " "
                        + "staub=" + cp.Dust.ToString("0.000") + " glanz=" + cp.WashFactor.ToString("0.000")
                        + " z=" + cp.Condition.ToString("0.000") + " delle=" + cp.Dent.ToString("0.000")
                        + " struktur=" + cp.StructureCondition.ToString("0.000");
                }
                // The first pass for a car writes the part count and up to 80 part lines, then
                // stores the state.
                if (!optikStand.TryGetValue(name, out var alt))
                {
                    optikStand[name] = stand;
                    Schreiben(string.Format("Auto {0} vorhanden: {1} Karosserie-/Innenraumteile", name, stand.Count));
                    foreach (var e in stand.Take(80)) Schreiben("  " + e.Key + ": " + e.Value);
                    continue;
                }
                // Later passes write each part whose text is new or changed, up to 40, and then
                // the number left out.
                int änd = 0;
                foreach (var eintrag in stand)
                    if (!alt.TryGetValue(eintrag.Key, out var z) || z != eintrag.Value) { if (änd++ < 40) Schreiben("Auto " + name + " " + eintrag.Key + ": " + (z ?? "neu") + "  ->  " + eintrag.Value); }
                if (änd > 40) Schreiben(string.Format("Auto {0}: {1} weitere Änderungen nicht geschrieben", name, änd - 40));
                // Stored so the next pass compares against this state.
                optikStand[name] = stand;
            }
        }

        /// <summary>
        /// Last parts-and-body state per car name and place, for Zerlegen.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> teilStand = new();
        /// <summary>
        /// Last body and interior paint state per car name and place, for Optik.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> optikStand = new();
        /// <summary>
        /// Last value line per car at the current place, cleared on each scene change.
        /// </summary>
        private static readonly Dictionary<string, string> ortAutos = new();
        /// <summary>
        /// Unscaled time each car was first seen, keyed by the name each routine builds; a car is
        /// read only eight seconds after this time.
        /// </summary>
        private static readonly Dictionary<string, float> gesehenAb = new();

        /// <summary>Wie viele Teile am Motorständer ein- und ausgebaut sind.</summary>
        private static string StaenderTeile()
        {
            // Null when either the stand logic or its stand object is missing.
            var s = Spiel.Finde<EngineStandLogic>()?.GetEngineStand();
            if (s == null) return "kein Ständer-Objekt";
            // The true argument includes inactive children, so parts that are hidden still count.
            var teile = s.GetComponentsInChildren(Il2CppType.Of<PartScript>(), true);
            int ein = 0, aus = 0;
            for (int i = 0; teile != null && i < teile.Length; i++)
            {
                // Each component is cast to PartScript; results that are null are skipped.
                var p = teile[i]?.TryCast<PartScript>();
                if (p == null) continue;
                if (p.IsUnmounted) aus++; else ein++;
            }
            // Gives the two counts, for example "am Ständer 30 ein, 4 aus".
            return string.Format("am Ständer {0} ein, {1} aus", ein, aus);
        }
    }
}
