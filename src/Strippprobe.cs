/*
 * A diagnostic probe for the car on workshop slot Platz, which the messages call Hebebühne 1. When
 * An is set, Starten hooks chosen game methods with a Harmony prefix that logs each call. Tick
 * compares every part's state with the last snapshot once per second and logs the differences. On
 * every call, Tick also advances the background jobs through EinbauNachpruefen: the screw test,
 * the multi-pass mount round and the build-block test. The public test entry points act on the
 * slot's car and report to Tausch.Meldung and the log. They share state only through the static
 * fields, and SzeneGeladen resets the watcher part of that state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnhollowerRuntimeLib;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace CMS21_Multiplayer
{
    // Strippprobe: schreibt fuer alle Teile auf Hebebuehne 1 ins Log, was das Spiel mit ihnen tut.
    // alles nur mit An, Log mit "Strippprobe "
    internal static class Strippprobe
    {
        /// <summary>
        /// Master switch. When false, Starten patches nothing and Tick returns at once. Tick sets
        /// it false after any exception, which stops the watcher and every job that Tick drives.
        /// </summary>
        public static bool An;
        /// <summary>
        /// Slot index passed to every Spiel.AutoAufStellplatz call in this class.
        /// </summary>
        private const int Platz = 3;
        /// <summary>
        /// Unscaled time at which Tick may run its next comparison. Tick moves it one second ahead
        /// each time it passes.
        /// </summary>
        private static float naechste;
        /// <summary>
        /// carToLoad of the car last reported. Null means nothing has been reported yet, so the
        /// next report is a full listing rather than a diff.
        /// </summary>
        private static string auto;
        // Auto auf der Bank ist noch nicht fertig kopiert: erst eine Weile beobachten, dann melden
        private static string gesehen;
        /// <summary>
        /// gesehen holds the carToLoad first noticed, and gesehenAb is that moment plus 8 s. Tick
        /// waits until then before treating the car as new.
        /// </summary>
        private static float gesehenAb;
        /// <summary>
        /// A single pending re-check. A newer mount test overwrites an older one that has not yet
        /// come due, so only the latest part gets its delayed log line.
        /// </summary>
        private static PartScript einbauNach;
        private static float einbauNachAb;
        /// <summary>
        /// Screw test state. schraubAb is the start (1.5 s after the mount) and schraubBis the
        /// deadline (15 s after it). schraubPs being non-null means the test is running.
        /// </summary>
        private static PartScript schraubPs;
        private static string schraubArt;
        private static float schraubAb;
        private static float schraubBis;
        /// <summary>
        /// Car of the running build-block test. BausteinWeiter polls only while this is set.
        /// </summary>
        private static CarLoader bausteinAuto;
        /// <summary>
        /// Per-call budget for EinbauSchritt: at most 40 attempted parts, or stop once 30 ms have
        /// passed. The check runs before each part, so a single slow part can still push one call
        /// past 30 ms.
        /// </summary>
        private const int ProBild = 40;
        private const long MsProBild = 30L;
        /// <summary>
        /// GameInventory found once per mount round. EinbauRunde clears it so each round does a
        /// fresh lookup.
        /// </summary>
        private static GameInventory rGi;
        /// <summary>
        /// Last logged fluid text. Tick logs fluids only when this text changes.
        /// </summary>
        private static string fluessigStand;

        // ---- Belauschen ----------------------------------------------------------------------
        // Jeder Aufruf der unten genannten Funktionen wird belauscht: mit dem Namen der Stelle
        // und den Zutaten. Halten tun die Funktionen nichts an.
        public static void Starten(Harmony harmony)
        {
            // Without An, no method is patched, and later enabling An does not patch anything by
            // itself.
            if (!An) return;
            // Ruf is private and static, hence the NonPublic | Static lookup. This one
            // HarmonyMethod serves as the prefix for every matched method.
            var vor = new HarmonyMethod(typeof(Strippprobe).GetMethod(nameof(Ruf),
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic));
            // Counts successful patches for the summary line; failed attempts are not counted.
            int n = 0;
            void Belauschen(Type typ, string[] namen)
            {
                // nur die eigenen Funktionen einer Klasse - geerbte (z.B. MonoBehaviour.Hide,
                // GameObject.Find) schreibt man an allen Klassen mehrmals ins Log
                foreach (var m in typ.GetMethods(System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    // Matching is by name only, so every declared overload with a listed name is
                    // considered. Only the parameter filter below narrows them down.
                    if (Array.IndexOf(namen, m.Name) < 0) continue;
                    // Funktionen mit string- oder Struct-Parametern werden ausgelassen
                    if (m.GetParameters().Any(p => p.ParameterType == typeof(string)
                        || (p.ParameterType.IsValueType && !p.ParameterType.IsPrimitive && !p.ParameterType.IsEnum))) continue;
                    // A patch failure is logged and skipped, so one bad method does not stop the
                    // rest from being hooked.
                    try { harmony.Patch(m, prefix: vor); n++; }
                    catch (Exception ex) { MelonLogger.Warning($"Strippprobe: {typ.Name}.{m.Name} nicht belauscht - {ex.Message}"); }
                }
            }
            // Each class is paired with its name list from the end of the class. A name that a
            // class does not declare simply matches nothing.
            Belauschen(typeof(PartScript), TeilFunktionen);
            Belauschen(typeof(MountObject), SchraubenFunktionen);
            Belauschen(typeof(Inventory), InventarFunktionen);
            Belauschen(typeof(CarLoader), AutoFunktionen);
            MelonLogger.Msg($"Strippprobe: Mitschreiber an, {n} Funktionen belauscht.");
        }

        /// <summary>
        /// Harmony fills __originalMethod, __instance and __args by parameter name. Because this
        /// prefix returns void, the original method always runs after it.
        /// </summary>
        private static void Ruf(System.Reflection.MethodBase __originalMethod, object __instance, object[] __args)
        {
            // Items are shown as ID#UID with their condition to three decimals, so a condition of
            // 0.5 prints as "0.500". Any other argument uses its own ToString.
            string Arg(object o)
            {
                if (o == null) return "null";
                if (o is Item it) return $"Item {it.ID}#{it.UID} {it.Condition:0.000}";
                if (o is CarPart cp) return $"CarPart {cp.name} zust {cp.Condition:0.000}";
                return o.ToString();
            }
            try
            {
                // "?" remains for calls on Inventory or CarLoader, and for any instance that is
                // neither a PartScript nor a MountObject.
                string welches = "?";
                if (__instance is PartScript ps) welches = $"{Pfad(ps)} {(ps.IsUnmounted ? "AUS" : "ein")}";
                else if (__instance is MountObject mo)
                {
                    var teile = new List<string>();
                    // Walks upward at most four transforms, then reverses the names so the path
                    // reads from the outermost level down. This is the same scheme as Pfad,
                    // applied to a screw.
                    for (Transform t = mo.transform; t != null && teile.Count < 4; t = t.parent) teile.Add(t.name);
                    teile.Reverse();
                    welches = $"{string.Join("/", teile)} unmounted={mo.unmounted} state={mo.mountState:0.00}";
                }
                // Calls without arguments get no parentheses at all.
                string zutaten = __args == null || __args.Length == 0 ? "" : " (" + string.Join(", ", __args.Select(Arg)) + ")";
                MelonLogger.Msg($"Strippprobe Ruf {Time.frameCount}: {__originalMethod.DeclaringType?.Name}.{__originalMethod.Name}{zutaten} {welches}");
            }
            catch { } // Mitschreiben darf den Spielablauf nie anfassen
        }

        // ---- Normale Anzeige -----------------------------------------------------------------
        public static void SzeneGeladen() { fluessigStand = null; gesehen = null; auto = null; stand.Clear(); }

        // Ausbau wie beim Knopf ueber Hebebuehne 1 "Teile ausbauen" - nur an einem gewaehlten Teil
        public static void Ausbauen(string endung, string art)
        {
            // Every failure ends up in the catch, which logs the full exception and puts its
            // message into Tausch.Meldung.
            try
            {
                var car = Spiel.AutoAufStellplatz(Platz);
                if (car == null) { Tausch.Meldung = "Probe: kein Auto auf Hebebühne 1."; return; }
                // The cache is rebuilt before it is read, so parts changed since the last rebuild
                // are included.
                car.CachePartScripts();
                var teile = car.GetPartScriptCache();
                // Returns the first part in cache order whose Pfad ends with endung. Since Pfad
                // holds at most four levels, endung can only match within those four levels.
                PartScript T() => Enumerable.Range(0, teile?.Length ?? 0).Select(i => teile[i])
                    .FirstOrDefault(x => x != null && Pfad(x).EndsWith(endung));
                var t = T();
                if (t == null) { Tausch.Meldung = $"Probe: {endung} nicht gefunden."; return; }
                MelonLogger.Msg($"Strippprobe {art}: vorher {Pfad(t)} {Zustand(t)} | {Angaben(t)}");
                // Any art other than these two names changes nothing, so the "after" line then
                // repeats the "before" state.
                if (art == "ActionUnMount") t.ActionUnMount();
                else if (art == "FastUnmount") t.FastUnmount();
                MelonLogger.Msg($"Strippprobe {art}: gleich danach {Zustand(t)} | {Angaben(t)}");
                Tausch.Meldung = $"Probe {art}: {endung} – Ergebnis im Log.";
            }
            catch (Exception ex) { MelonLogger.Warning($"Strippprobe {art}: {ex}"); Tausch.Meldung = $"Probe {art}: Fehler {ex.Message}"; }
        }

        // Einbau wie beim Knopf: passende Teile aus dem Inventar, das beste mit der gewaehlten Art einbauen
        public static void Einbauen(string endung, string art = "DoMount")
        {
            try
            {
                var car = Spiel.AutoAufStellplatz(Platz);
                if (car == null) { Tausch.Meldung = "Probe: kein Auto auf Hebebühne 1."; return; }
                car.CachePartScripts();
                var teile = car.GetPartScriptCache();
                // Same suffix lookup as in Ausbauen: the first match in cache order wins.
                PartScript ziel = Enumerable.Range(0, teile?.Length ?? 0).Select(i => teile[i])
                    .FirstOrDefault(x => x != null && Pfad(x).EndsWith(endung));
                if (ziel == null) { Tausch.Meldung = $"Probe: {endung} nicht gefunden."; return; }
                // Only a removed part can be a target. An already mounted one ends the test with a
                // message.
                if (!ziel.IsUnmounted) { Tausch.Meldung = $"Probe: {ziel.id} ist schon eingebaut."; return; }

                var inv = Spiel.Inventar();
                var gi = UnityEngine.Object.FindObjectOfType<GameInventory>();
                var items = inv?.GetItems();
                Item best = null;
                var passend = new List<string>();
                for (int j = 0; items != null && j < items.Count; j++)
                {
                    Item it = items[j];
                    // Items that AngKiste.FremdImInventar flags by UID are never candidates.
                    if (it == null || AngKiste.FremdImInventar(it.UID)) continue;
                    bool same = it.ID == ziel.id;
                    bool a = false, b = false;
                    // For a different ID, IsTuning is tried in both argument orders. A call that
                    // throws counts as false.
                    if (!same && gi != null)
                    {
                        try { a = gi.IsTuning(ziel.id, it.ID, false); } catch { }
                        try { b = gi.IsTuning(it.ID, ziel.id, false); } catch { }
                    }
                    if (same || a || b)
                    {
                        passend.Add($"{it.ID}#{it.UID} {it.Condition:0.000}{(same ? "" : (a ? " tuning" : " tuning(umgekehrt)"))}");
                        // The highest condition wins, and ties keep the earlier item. For
                        // conditions 0.4, 0.9 and 0.9, the first 0.9 item is chosen.
                        if (best == null || it.Condition > best.Condition) best = it;
                    }
                }
                // All candidates are counted, but at most twelve are written out.
                MelonLogger.Msg($"Strippprobe Einbau: {Pfad(ziel)} {Zustand(ziel)} | passend {passend.Count}: {string.Join("; ", passend.Take(12))}");
                if (best == null) { Tausch.Meldung = $"Probe Einbau: kein passendes Teil für {ziel.id} im Inventar."; return; }
                MelonLogger.Msg($"Strippprobe Einbau: vorher {Angaben(ziel)} | {Sichtbar(ziel)} | {Schrauben(ziel)}");

                // Variante setzen, Teil vorwaehlen, dann mit der gewaehlten Art einbauen
                var gscript = GameScript.Get();
                // The tuned ID is set only when the chosen item is a variant, so the target
                // carries the item's ID before mounting.
                if (best.ID != ziel.id) ziel.SetTunedID(best.ID);
                // SelectedToMount is the item the mount calls below take the part from.
                gscript.SelectedToMount = best;
                // Recognised forms are "FastMount", "FastMount+Undo", "FastMount+Anim", "DoMount",
                // "DoMount+drehen" and "DoMount+fest". Any other art falls through to
                // ActionMount(false).
                if (art.StartsWith("FastMount"))
                {
                    ziel.FastMount();
                    // The selection is cleared right after FastMount, and the condition is then
                    // set explicitly from the chosen item.
                    gscript.SelectedToMount = null;
                    ziel.SetCondition(best.Condition, true);
                    // Schrauben fest setzen
                    var ms = ziel.MountObjects;
                    // Each screw is forced into its fully mounted, visible, non-removable,
                    // inactive state, with unmounted cleared.
                    for (int s = 0; ms != null && s < ms.Length; s++)
                    {
                        MountObject m = ms[s];
                        if (m == null) continue;
                        m.SetFullMountPosition();
                        m.ShowRenderers(true);
                        m.SetCanBeUnmount(false);
                        m.SetAlive(false);
                        m.unmounted = false;
                    }
                    if (art == "FastMount+Undo") ziel.UndoUnMounting();
                    else if (art == "FastMount+Anim") { ziel.ShowMountAnimation(); ziel.SetCondition(best.Condition, true); }
                    // liegt das Item danach noch im Inventar, selbst loeschen (sonst doppelt)
                    bool noch = false;
                    // Scans the inventory again by UID. If FastMount left the item there, it is
                    // deleted so the part does not exist twice.
                    var nachher = inv.GetItems();
                    for (int j = 0; nachher != null && j < nachher.Count && !noch; j++)
                        if (nachher[j] != null && nachher[j].UID == best.UID) noch = true;
                    if (noch)
                    {
                        inv.Delete(best);
                        MelonLogger.Msg($"Strippprobe Einbau: {best.ID}#{best.UID} lag noch im Inventar - selbst geloescht");
                    }
                }
                else if (art.StartsWith("DoMount")) ziel.StartCoroutine(ziel.DoMount());
                else ziel.ActionMount(false);
                MelonLogger.Msg($"Strippprobe Einbau: nach {art} mit {best.ID}#{best.UID} {best.Condition:0.000}: {Zustand(ziel)} | {Angaben(ziel)} | {Sichtbar(ziel)} | {Schrauben(ziel)} | vorgewaehlt danach {(gscript.SelectedToMount == null ? "leer" : "noch gesetzt")}");
                Tausch.Meldung = $"Probe Einbau {art}: {ziel.id} mit {best.ID} – Ergebnis im Log. Bitte anschauen.";
                // The delayed check fires 3 s from now through EinbauNachpruefen.
                einbauNach = ziel; einbauNachAb = Time.unscaledTime + 3f;
                // Schraub-Test: die Schrauben danach selbst nachziehen
                if (art == "DoMount+drehen" || art == "DoMount+fest") { schraubPs = ziel; schraubArt = art; schraubAb = Time.unscaledTime + 1.5f; schraubBis = Time.unscaledTime + 15f; einbauNachAb = Time.unscaledTime + 16f; }
            }
            catch (Exception ex) { MelonLogger.Warning($"Strippprobe Einbau: {ex}"); Tausch.Meldung = $"Probe Einbau: Fehler {ex.Message}"; }
        }

        // Schraub-Test: bis alle Schrauben des Teils fest sind oder 15 s um - bei "drehen" pro
        // Bild einmal Action an der ersten losen Schraube, sonst alle losen fest setzen und ActionFinish.
        private static void SchraubenWeiter()
        {
            // Runs on every EinbauNachpruefen call, but does nothing until the start time set by
            // Einbauen has passed.
            if (schraubPs == null || Time.unscaledTime < schraubAb) return;
            var ps = schraubPs;
            try
            {
                var schr = ps.MountObjects;
                MountObject sr = null;
                // Finds the first screw that is still unmounted, in array order.
                for (int i = 0; schr != null && i < schr.Length && sr == null; i++) if (schr[i] != null && schr[i].unmounted) sr = schr[i];
                // The test ends either when no screw is loose or when the deadline has passed.
                // Either way schraubPs is cleared, so the summary is written exactly once.
                if (sr == null || Time.unscaledTime > schraubBis) { MelonLogger.Msg($"Strippprobe Einbau {schraubArt}: {(sr == null ? "alle Muttern fest" : "ABBRUCH nach 15 s")} | {Zustand(ps)} | {Schrauben(ps)}"); schraubPs = null; return; }
                // In "drehen" mode, each call triggers one Action on the first loose screw and
                // leaves the next step to the following call.
                if (schraubArt == "DoMount+drehen") { sr.Action(); return; }
                // In the other mode, every loose screw is forced mounted at once, so the next call
                // finds none loose and ends the test.
                for (int i = 0; i < schr.Length; i++)
                {
                    MountObject m = schr[i];
                    if (m == null || !m.unmounted) continue;
                    m.SetFullMountPosition();
                    m.ShowRenderers(true);
                    m.SetCanBeUnmount(false);
                    m.SetAlive(false);
                    m.unmounted = false;
                    bool done = false;
                    // A failing ActionFinish is logged and leaves done false, but the loop
                    // continues with the next screw.
                    try { done = m.ActionFinish(); } catch (Exception ex) { MelonLogger.Warning("Strippprobe ActionFinish: " + ex.Message); }
                    MelonLogger.Msg($"Strippprobe Einbau fest: {m.name} state={m.mountState:0.00} ActionFinish={done}");
                }
            }
            catch (Exception ex) { MelonLogger.Warning($"Strippprobe Schrauben: {ex}"); schraubPs = null; }
        }

        // ---- Einbau-Baustein ----------------------------------------------------------------
        // AutoAufbauen baut auf: erst die Mechanik, wenn die fertig ist, die Karosserie.
        public static void BausteinTest()
        {
            var car = Spiel.AutoAufStellplatz(Platz);
            if (car == null) { Tausch.Meldung = "Probe: kein Auto auf Hebebühne 1."; return; }
            // Only the mechanical stage starts here. BausteinWeiter polls for its end and then
            // adds the body.
            AutoAufbauen.MechanikStarten(car, null);
            bausteinAuto = car;
            Tausch.Meldung = "Baustein-Test läuft …";
        }

        /// <summary>
        /// Polled on each EinbauNachpruefen call. As long as MechanikWeiter returns false, the test
        /// keeps waiting and bausteinAuto stays set.
        /// </summary>
        private static void BausteinWeiter()
        {
            if (bausteinAuto == null) return;
            try
            {
                int mech; List<string> fehlt;
                // Once MechanikWeiter returns true, it reports the mechanical parts mounted and
                // the list of missing parts. Karosserie then adds the body parts and may append to
                // that list.
                if (!AutoAufbauen.MechanikWeiter(out mech, out fehlt)) return;
                int kr = AutoAufbauen.Karosserie(bausteinAuto, 2, fehlt);
                string hinw = AutoAufbauen.Hinweise.Count > 0 ? " | " + string.Join(", ", AutoAufbauen.Hinweise) : "";
                Tausch.Meldung = $"Baustein-Test: {mech} Mechanik + {kr} Karosserie eingebaut, fehlt {fehlt.Count}: {string.Join(", ", fehlt.Take(6))}{hinw}";
                MelonLogger.Msg("Baustein-Test: " + Tausch.Meldung);
            }
            catch (Exception ex) { MelonLogger.Warning($"Baustein-Test: {ex}"); Tausch.Meldung = "Baustein-Test: Fehler " + ex.Message; }
            // Cleared after both success and error, so each BausteinTest call produces exactly one
            // result.
            bausteinAuto = null;
        }

        /// <summary>
        /// Driver for the background jobs. It runs on every Tick call before Tick's one-second
        /// gate, in this order: screw test, one mount-round step, build test, then the due
        /// re-check.
        /// </summary>
        private static void EinbauNachpruefen()
        {
            SchraubenWeiter();
            EinbauSchritt();
            BausteinWeiter();
            if (einbauNach == null || Time.unscaledTime < einbauNachAb) return;
            // The field is cleared before logging, so the re-check line appears once even if the
            // logging throws.
            var ps = einbauNach; einbauNach = null;
            try
            {
                var gs = GameScript.Get();
                MelonLogger.Msg($"Strippprobe Einbau: 3 s danach {Zustand(ps)} | {Angaben(ps)} | {Sichtbar(ps)} | {Schrauben(ps)} | vorgewaehlt {(gs.SelectedToMount == null ? "leer" : "noch gesetzt")}");
            }
            catch (Exception ex) { MelonLogger.Warning("Strippprobe Einbau nachpruefen: " + ex.Message); }
        }

        // Eintopf-Einbau: eine Baugruppe als Paket ans Auto mit FastMount - die Zustaende der
        // Kind-Teile kommen aus der Baugruppe.
        public static void EinbauenGruppe(string endung)
        {
            try
            {
                var car = Spiel.AutoAufStellplatz(Platz);
                if (car == null) { Tausch.Meldung = "Probe: kein Auto auf Hebebühne 1."; return; }
                car.CachePartScripts();
                var teile = car.GetPartScriptCache();
                PartScript ziel = Enumerable.Range(0, teile?.Length ?? 0).Select(i => teile[i])
                    .FirstOrDefault(x => x != null && Pfad(x).EndsWith(endung));
                if (ziel == null) { Tausch.Meldung = $"Probe: {endung} nicht gefunden."; return; }
                var inv = Spiel.Inventar();
                var groups = inv?.GetGroups();
                GroupItem best = null;
                var passend = new List<string>();
                for (int j = 0; groups != null && j < groups.Count; j++)
                {
                    GroupItem g = groups[j];
                    // Only groups whose ID equals the target's id count, with no tuning variants.
                    // The first match is taken, not the best condition.
                    if (g == null || g.ID != ziel.id) continue;
                    passend.Add(Zusammenbau.GruppeText(g));
                    if (best == null) best = g;
                }
                // Kind-Teile dieses Teils am Auto, in Auto-Reihenfolge
                var kinder = new List<PartScript>();
                // Children are parts whose path extends the target's path by a "/" level: for
                // target "A/B", "A/B/C" qualifies. Pfad keeps only four levels, so a target whose
                // path already has four levels finds no children.
                for (int i = 0; teile != null && i < teile.Length; i++)
                {
                    var t = teile[i];
                    if (t != null && t != ziel && Pfad(t).StartsWith(Pfad(ziel) + "/")) kinder.Add(t);
                }
                // Each child shows only the part of Angaben before its first comma.
                string KinderText() => string.Join("; ", kinder.Select(t => t.id + " " + Zustand(t) + " " + Angaben(t).Split(',')[0]));
                MelonLogger.Msg($"Strippprobe Gruppe: {Pfad(ziel)} id {ziel.id} {Zustand(ziel)} | Kinder: {KinderText()} | {Schrauben(ziel)} | Gruppen passend {passend.Count}: {string.Join(" || ", passend.Take(4))}");
                // Group availability is checked and logged before the mounted test, so the
                // candidate list appears even for a target that is already mounted.
                if (best == null) { Tausch.Meldung = $"Probe Gruppe: keine Baugruppe {ziel.id} im Inventar."; return; }
                if (!ziel.IsUnmounted) { Tausch.Meldung = $"Probe: {ziel.id} ist schon eingebaut."; return; }

                // Die Baugruppe vorwaehlen, FastMount, dann Schrauben und Zustaende nachsetzen
                var gscript = GameScript.Get();
                // The group is selected so that FastMount takes the part from it, and the
                // selection is cleared immediately afterwards.
                gscript.SelectedToMount = best;
                ziel.FastMount();
                gscript.SelectedToMount = null;
                var schrauben = ziel.MountObjects;
                for (int s = 0; schrauben != null && s < schrauben.Length; s++)
                {
                    MountObject m = schrauben[s];
                    if (m == null) continue;
                    m.SetFullMountPosition();
                    m.ShowRenderers(true);
                    m.SetCanBeUnmount(false);
                    m.SetAlive(false);
                    m.unmounted = false;
                }
                ziel.ShowMountAnimation();
                // Zustaende wie beim normalen Einbau: SetCondition(item.Condition, true)
                var baugr = best.ItemList;
                for (int i = 0; baugr != null && i < baugr.Count; i++)
                {
                    var it = baugr[i];
                    if (it == null) continue;
                    if (i == 0) { ziel.SetCondition(it.Condition, true); continue; }
                    var kind = kinder.FirstOrDefault(x => x.id == it.ID && !x.IsUnmounted);
                    if (kind != null) kind.SetCondition(it.Condition, true);
                    else MelonLogger.Msg($"Strippprobe Gruppe: kein Unterteil {it.ID} am Auto - Ids: {string.Join(", ", kinder.Select(x => x.id))}");
                }
                // Gruppe noch im Inventar?
                bool rest = false;
                var gruppenNachher = inv.GetGroups();
                // Here a leftover group is only reported, not deleted.
                for (int j = 0; gruppenNachher != null && j < gruppenNachher.Count && !rest; j++) if (gruppenNachher[j] != null && gruppenNachher[j].UID == best.UID) rest = true;
                MelonLogger.Msg($"Strippprobe Gruppe: nach FastMount {Zustand(ziel)} {Angaben(ziel).Split(',')[0]} | Kinder: {KinderText()} | {Schrauben(ziel)} | Gruppe #{best.UID} {(rest ? "NOCH im Inventar" : "weg")}");
                Tausch.Meldung = $"Probe Gruppe: {ziel.id} – Ergebnis im Log. Bitte anschauen.";
                // Queues the same 3 s re-check as the single-part mount.
                einbauNach = ziel; einbauNachAb = Time.unscaledTime + 3f;
            }
            catch (Exception ex) { MelonLogger.Warning($"Strippprobe Gruppe: {ex}"); Tausch.Meldung = "Probe Gruppe: Fehler " + ex.Message; }
        }

        // Passt das Inventarteil id an die Stelle? gleich, sonst Tuning-Variante in einer der beiden Richtungen (gemerkt)
        private static bool Passt(GameInventory gi, string stelle, string id)
        {
            // An identical ID always fits, and nothing is cached for it. Without a GameInventory,
            // nothing else fits, and that result is not cached either.
            if (id == stelle) return true;
            if (gi == null) return false;
            // The key is ordered, so "x|y" and "y|x" are stored separately even though PasstSpiel
            // checks both directions. Entries are only ever added and persist across rounds and
            // scenes.
            string schluessel = stelle + "|" + id;
            if (passtMerk.TryGetValue(schluessel, out bool merk)) return merk;
            return passtMerk[schluessel] = PasstSpiel(gi, stelle, id);
        }

        private static bool PasstSpiel(GameInventory gi, string stelle, string id)
        {
            // Either IsTuning order is enough. A call that throws counts as no match.
            try { if (gi.IsTuning(stelle, id, false)) return true; } catch { }
            try { if (gi.IsTuning(id, stelle, false)) return true; } catch { }
            return false;
        }

        // Kennung des Inventarteils am Teil setzen: TunePart, sonst SetTunedID
        private static void Kennung(PartScript ps, string id)
        {
            // Nothing changes when the part already reports this ID through GetIDWithTuned.
            if (ps == null || id == null || id == ps.GetIDWithTuned()) return;
            bool ok = false;
            try { ok = ps.TunePart(id, true); } catch (Exception ex) { MelonLogger.Warning($"Einbau TunePart {ps.id} -> {id}: {ex.Message}"); }
            // SetTunedID is the fallback when TunePart returns false or throws.
            if (!ok) ps.SetTunedID(id);
        }

        /// <summary>
        /// Forces every screw of the part into the mounted state, the same steps Einbauen uses
        /// after FastMount.
        /// </summary>
        private static void SchraubenFest(PartScript ps)
        {
            var mounts = ps.MountObjects;
            for (int i = 0; mounts != null && i < mounts.Length; i++)
            {
                MountObject m = mounts[i];
                if (m == null) continue;
                m.SetFullMountPosition();
                m.ShowRenderers(true);
                m.SetCanBeUnmount(false);
                m.SetAlive(false);
                m.unmounted = false;
            }
        }

        // ---- Einbau-Runde ---------------------------------------------------------------------
        // Wiederholt alle ausgebauten Teile einbauen, fuer die etwas Passendes im Inventar liegt:
        // Durchgang um Durchgang, bis keines mehr geht. Pro Bild hoechstens ProBild Teile und
        // MsProBild Millisekunden, damit das Spiel nicht einfriert.
        private static List<PartScript> rTeile;
        /// <summary>
        /// Path per part, computed once at round start. It is used as the key for rFehlt and for
        /// the ancestor comparisons.
        /// </summary>
        private static System.Collections.Generic.Dictionary<PartScript, string> rPfad;
        // direktes Eltern-Bauteil je Teil (laengster Vorfahr-Pfad im selben Lauf); ein Kind-Teil
        // kommt erst, wenn sein Eltern-Bauteil eingebaut ist
        private static System.Collections.Generic.Dictionary<PartScript, PartScript> rEltern;
        // je Teil die Teile, die es laut blockedBy sperren und vorher eingebaut sein muessen
        private static System.Collections.Generic.Dictionary<PartScript, List<PartScript>> rSitztAuf;
        // Teile, fuer die nichts im Inventar liegt
        private static System.Collections.Generic.HashSet<string> rFehlt;
        /// <summary>
        /// rRein counts the parts mounted in this round, rDurchgang is the current pass starting at
        /// 1, and rWeiter records whether the current pass mounted anything. rTeile being non-null
        /// means a round is in progress.
        /// </summary>
        private static int rRein;
        private static int rDurchgang;
        private static bool rWeiter;
        private static System.Diagnostics.Stopwatch rUhr;

        /// <summary>
        /// Only prepares the round. The mounting happens in EinbauSchritt, a budgeted slice per
        /// Tick call.
        /// </summary>
        public static void EinbauRunde()
        {
            try
            {
                var car = Spiel.AutoAufStellplatz(Platz);
                if (car == null) { Tausch.Meldung = "Probe: kein Auto auf Hebebühne 1."; return; }
                car.CachePartScripts();
                var teile = car.GetPartScriptCache();
                rTeile = new List<PartScript>();
                // Null cache entries are dropped here, so later lookups in rPfad and rEltern find
                // every part.
                for (int i = 0; teile != null && i < teile.Length; i++) if (teile[i] != null) rTeile.Add(teile[i]);
                // If the cache listed the same part twice, ToDictionary would throw, and the catch
                // would end the round before its first step.
                rPfad = rTeile.ToDictionary(t => t, t => Pfad(t));
                rSitztAuf = new System.Collections.Generic.Dictionary<PartScript, List<PartScript>>();
                foreach (var t in rTeile)
                {
                    try
                    {
                        // Inverts blockedBy. If part B lists A, then rSitztAuf[A] gets B, and
                        // EinbauSchritt holds back A until B is mounted. A blockedBy read that
                        // throws only skips that part.
                        var bl = t.blockedBy;
                        for (int i = 0; bl != null && i < bl.Count; i++)
                        {
                            var obj = bl[i];
                            if (obj == null) continue;
                            if (!rSitztAuf.TryGetValue(obj, out var liste)) rSitztAuf[obj] = liste = new List<PartScript>();
                            liste.Add(t);
                        }
                    }
                    catch { }
                }
                // direktes Eltern-Bauteil: das Vorfahr-Teil mit dem laengsten Pfad im selben Lauf
                rEltern = new System.Collections.Generic.Dictionary<PartScript, PartScript>();
                // Quadratic search for the longest strict path prefix among the parts. Of "A/B",
                // "A/B/C" and "A/B/C/D", the parent of "A/B/C/D" is "A/B/C". A part without any
                // ancestor in the set gets null.
                foreach (var t in rTeile)
                {
                    PartScript vater = null;
                    foreach (var v in rTeile)
                    {
                        if (v == t) continue;
                        if (rPfad[t].StartsWith(rPfad[v] + "/"))
                        { if (vater == null || rPfad[v].Length > rPfad[vater].Length) vater = v; }
                    }
                    rEltern[t] = vater;
                }
                rFehlt = new System.Collections.Generic.HashSet<string>();
                rGi = null;
                // Counters restart, and the missing-parts set is fresh, so each round retries
                // every part.
                rRein = 0; rDurchgang = 1; rWeiter = false;
                rUhr = System.Diagnostics.Stopwatch.StartNew();
                Tausch.Meldung = "Einbau-Runde läuft …";
            }
            catch (Exception ex) { MelonLogger.Warning($"Einbau-Runde: {ex}"); Tausch.Meldung = $"Einbau-Runde: Fehler {ex.Message}"; rTeile = null; }
        }

        // Bereich nach dem Pfad: die ersten beiden Stufen
        private static string Bereich(PartScript t)
        {
            // Keeps the first two levels: "A/B/C/D" gives "A/B", while "A" and "A/B" stay
            // unchanged. The part must be one of this round's parts, or the lookup throws.
            string pfad = rPfad[t];
            int i = pfad.IndexOf('/');
            if (i < 0) return pfad;
            int j = pfad.IndexOf('/', i + 1);
            return j >= 0 ? pfad.Substring(0, j) : pfad;
        }

        // Ein Bild der Einbau-Runde: Baugruppe aus dem Inventar, sonst Felge mit passenden Reifen
        // zur Baugruppe bauen, sonst ein Einzelteil
        private static void EinbauSchritt()
        {
            // Does nothing without a running round. A call that exhausts the budget returns
            // without advancing the pass, so the next call walks rTeile from the start again and
            // skips parts already done.
            if (rTeile == null) return;
            try
            {
                var inv = Spiel.Inventar();
                // Looked up only on the first step of a round, then reused.
                if (rGi == null) rGi = UnityEngine.Object.FindObjectOfType<GameInventory>();
                var gi = rGi;
                var gscript = GameScript.Get();
                int gemacht = 0;
                var sw = System.Diagnostics.Stopwatch.StartNew();
                foreach (var t in rTeile)
                {
                    // The budget is checked before each part. gemacht counts every attempted part,
                    // including ones that turn out to be missing.
                    if (gemacht >= ProBild || sw.ElapsedMilliseconds > MsProBild) return;
                    // Mounted parts and parts already found missing are skipped. A part recorded
                    // in rFehlt is not retried for the rest of this round.
                    if (t == null || !t.IsUnmounted || rFehlt.Contains(rPfad[t])) continue;
                    // erst wenn das Eltern-Teil eingebaut ist
                    var vater = rEltern[t];
                    // A part whose parent is still out is skipped without counting against the
                    // budget. It gets another chance in a later pass.
                    if (vater != null && vater.IsUnmounted) continue;
                    // erst wenn die Teile, die dieses hier sperren, eingebaut sind
                    if (rSitztAuf.TryGetValue(t, out var drauf) && drauf.Any(x => x.IsUnmounted)) continue;
                    // From here on the part counts as attempted.
                    gemacht++;
                    // Baugruppe im Inventar suchen, passend zu diesem Teil (IsTuning -> Varianten)
                    GroupItem best = null;
                    var groups = inv.GetGroups();
                    for (int j = 0; groups != null && j < groups.Count; j++)
                    {
                        GroupItem g = groups[j];
                        if (g == null || g.ItemList == null || g.ItemList.Count == 0 || AngKiste.FremdImInventar(g.UID)) continue;
                        // A rim position accepts any group whose first item is a rim, without
                        // asking Passt. The group whose first item has the highest condition wins.
                        if (t.id != null && (t.id.StartsWith("rim_") || t.id.StartsWith("t_rim_")) && Zusammenbau.IstFelge(g.ItemList[0])) { if (best == null || g.ItemList[0].Condition > best.ItemList[0].Condition) best = g; continue; }
                        // Any other position takes a group whose ID fits by identity or tuning,
                        // again choosing the highest first-item condition.
                        if (Passt(gi, t.id, g.ID)) { if (best == null || g.ItemList[0].Condition > best.ItemList[0].Condition) best = g; }
                    }
                    // These are the part's direct children still out. Although named wheels, this
                    // applies to any part with unmounted children.
                    var raeder = rTeile.Where(x => rEltern[x] == t && x.IsUnmounted).ToList();
                    // With no fitting group in the inventory but children still out, the code
                    // tries to assemble a group from loose items.
                    if (best == null && raeder.Count > 0)
                    {
                        // aus Einzelteilen im Inventar eine Baugruppe bauen (Felge + Reifen gleicher Groesse)
                        var genommen = new HashSet<long>();
                        // Picks the best-condition item that fits stelle and is neither already
                        // taken nor foreign, then marks it as taken.
                        Item Nimm(string stelle) { Item erg = null; var liste = inv.GetItems(); for (int i = 0; liste != null && i < liste.Count; i++) { Item x = liste[i]; if (x == null || genommen.Contains(x.UID) || AngKiste.FremdImInventar(x.UID) || !Passt(gi, stelle, x.ID)) continue; if (erg == null || x.Condition > erg.Condition) erg = x; } if (erg != null) genommen.Add(erg.UID); return erg; }
                        var haupt = Nimm(t.id);
                        if (haupt != null)
                        {
                            var teile = new List<Item> { haupt };
                            foreach (var r in raeder)
                            {
                                Item ri = Nimm(r.id);
                                // If the main item is a rim and the chosen tire differs in
                                // WheelData.Size, that tire is released. The best tire of the
                                // rim's size is searched instead, ignoring Passt. Example: for a
                                // size-16 rim with a size-15 tire picked, size-16 tires at 0.3 and
                                // 0.7 give the 0.7 one.
                                if (ri != null && Zusammenbau.IstFelge(haupt) && Zusammenbau.IstReifen(ri) && ri.WheelData.Size != haupt.WheelData.Size)
                                { genommen.Remove(ri.UID); ri = null; var alle = inv.GetItems(); for (int i = 0; alle != null && i < alle.Count; i++) { Item x = alle[i]; if (x == null || genommen.Contains(x.UID) || AngKiste.FremdImInventar(x.UID) || !Zusammenbau.IstReifen(x) || x.WheelData.Size != haupt.WheelData.Size || (ri != null && x.Condition <= ri.Condition)) continue; ri = x; } if (ri != null) genommen.Add(ri.UID); }
                                if (ri != null) teile.Add(ri);
                            }
                            // A group is built only if at least one child item was found.
                            // Otherwise best stays null, and the part goes to the single-item path
                            // below.
                            if (teile.Count > 1) { best = Zusammenbau.Bauen(haupt.ID, teile, out string warum); if (best == null) MelonLogger.Warning($"Einbau-Runde: Gruppe {haupt.ID} nicht gebaut - {warum}"); }
                        }
                    }
                    if (best != null)
                    {
                        // Snapshot of the parts still out, so the children that FastMount puts in
                        // can be recognised afterwards.
                        var vor = rTeile.Where(x => x.IsUnmounted).ToList();
                        // je Unterteil der Baugruppe (ItemList[1..n]) das passende Kind-Teil vorbelegen
                        var belegt = new Dictionary<int, PartScript>();
                        var freieRaeder = raeder.ToList();
                        // Each sub-item from index 1 onward is assigned a free child. The child is
                        // chosen by Passt, or for a tire by an id starting with "tire_" or
                        // "t_tire_". The assigned child gets the item's ID and is not used twice.
                        for (int n = 1; best.ItemList != null && n < best.ItemList.Count; n++)
                        {
                            var it = best.ItemList[n];
                            if (it == null) continue;
                            var pass = freieRaeder.FirstOrDefault(x => Passt(gi, x.id, it.ID))
                                ?? (Zusammenbau.IstReifen(it) ? freieRaeder.FirstOrDefault(x => x.id != null && (x.id.StartsWith("tire_") || x.id.StartsWith("t_tire_"))) : null);
                            if (pass != null) { freieRaeder.Remove(pass); belegt[n] = pass; Kennung(pass, it.ID); }
                        }
                        // The target takes the ID of the group's main item before mounting.
                        if (best.ItemList != null && best.ItemList.Count > 0 && best.ItemList[0] != null) Kennung(t, best.ItemList[0].ID);
                        gscript.SelectedToMount = best;
                        t.FastMount();
                        gscript.SelectedToMount = null;
                        SchraubenFest(t);
                        t.ShowMountAnimation();
                        var baugruppe = best.ItemList;
                        var text = new List<string>();
                        for (int n = 0; baugruppe != null && n < baugruppe.Count; n++)
                        {
                            var it = baugruppe[n];
                            if (it == null) continue;
                            // The main item gives the target its condition and its examined flag.
                            if (n == 0) { t.SetCondition(it.Condition, true); t.IsExamined = it.IsExamined; continue; }
                            // Kind: zuerst das vorbelegte Teil, sonst ein passendes aus den vorher ausgebauten
                            var kind = belegt.TryGetValue(n, out var kp) && !kp.IsUnmounted ? kp : null;
                            kind ??= rTeile.FirstOrDefault(x => rEltern[x] == t && !x.IsUnmounted && vor.Contains(x) && Passt(gi, x.id, it.ID))
                                ?? vor.FirstOrDefault(x => x.id == it.ID && !x.IsUnmounted && Bereich(x) == Bereich(t));
                            // A matched child leaves the snapshot so no later sub-item can claim
                            // it.
                            if (kind != null) vor.Remove(kind);
                            if (kind != null) { kind.SetCondition(it.Condition, true); kind.IsExamined = it.IsExamined; text.Add(it.ID + " ein"); }
                            else text.Add(it.ID + " NICHT eingebaut");
                        }
                        // liegt die Gruppe danach noch im Inventar, selbst loeschen (sonst doppelt)
                        bool gruppeNoch = false;
                        var gruppenNachher = inv.GetGroups();
                        for (int j = 0; gruppenNachher != null && j < gruppenNachher.Count && !gruppeNoch; j++) if (gruppenNachher[j] != null && gruppenNachher[j].UID == best.UID) gruppeNoch = true;
                        // A group still in the inventory after the mount is deleted by UID, so it
                        // does not exist twice.
                        if (gruppeNoch) inv.DeleteGroup(best.UID);
                        MelonLogger.Msg($"Einbau-Runde {rDurchgang}: {rPfad[t]} Gruppe {Zusammenbau.GruppeText(best)} -> {Zustand(t)} | {string.Join(", ", text)}");
                        rRein++;
                        // Any mount marks the pass productive, which earns another pass.
                        rWeiter = true;
                        continue;
                    }
                    // Einzelteil: bestes passendes Inventarteil (auch Tuning-Variante)
                    Item einzelteil = null;
                    var its = inv.GetItems();
                    for (int j = 0; its != null && j < its.Count; j++)
                    {
                        Item x = its[j];
                        if (x == null || AngKiste.FremdImInventar(x.UID)) continue;
                        if (!Passt(gi, t.id, x.ID)) continue;
                        if (einzelteil == null || x.Condition > einzelteil.Condition) einzelteil = x;
                    }
                    // Without a fitting item, the part is recorded as missing by its path and
                    // skipped for the rest of the round.
                    if (einzelteil == null) { rFehlt.Add(rPfad[t]); continue; }
                    Kennung(t, einzelteil.ID);
                    gscript.SelectedToMount = einzelteil;
                    t.FastMount();
                    gscript.SelectedToMount = null;
                    SchraubenFest(t);
                    t.ShowMountAnimation();
                    // The condition and examined flag are set after FastMount, from the chosen
                    // item.
                    t.SetCondition(einzelteil.Condition, true);
                    t.IsExamined = einzelteil.IsExamined;
                    // liegt das Item danach noch im Inventar, selbst loeschen (sonst doppelt)
                    bool noch = false;
                    var nachher = inv.GetItems();
                    for (int j = 0; nachher != null && j < nachher.Count && !noch; j++) if (nachher[j] != null && nachher[j].UID == einzelteil.UID) noch = true;
                    // Same leftover removal as for groups, but by item. The log line marks when it
                    // happened.
                    if (noch) inv.Delete(einzelteil);
                    MelonLogger.Msg($"Einbau-Runde {rDurchgang}: {rPfad[t]} mit {einzelteil.ID}#{einzelteil.UID} {einzelteil.Condition:0.000}{(noch ? " (selbst geloescht)" : "")} -> {Zustand(t)}");
                    rRein++;
                    rWeiter = true;
                }
                // Each pass walks every part once; after a pass that mounted something another
                // pass starts, capped at 40 passes, so a chain of parents and blockers
                // deeper than 40 levels stops with parts still out.
                if (rWeiter && rDurchgang < 40) { rDurchgang++; rWeiter = false; return; }
                // Reached after a pass that mounted nothing, or after the last allowed pass.
                int nochAus = rTeile.Count(t => t.IsUnmounted);
                // Distinct, sorted ids of the parts that are still out because the inventory had
                // nothing for them.
                var ids = rTeile.Where(t => t.IsUnmounted && rFehlt.Contains(rPfad[t])).Select(t => t.id).Distinct().OrderBy(x => x).ToList();
                MelonLogger.Msg($"Einbau-Runde fertig: {rRein} eingebaut in {rDurchgang} Durchgaengen, {rUhr.ElapsedMilliseconds} ms, noch AUS {nochAus}, fehlt im Inventar {ids.Count}: {string.Join(", ", ids)}");
                // Parts still out but not missing were waiting. Each is logged with its parent's
                // id and the parts in its rSitztAuf list that are still out.
                foreach (var t in rTeile.Where(t => t.IsUnmounted && !rFehlt.Contains(rPfad[t]))) MelonLogger.Msg($"Einbau-Runde: wartet {rPfad[t]} (Eltern {(rEltern[t] == null ? "-" : rEltern[t].id)}, sitzt auf {string.Join(", ", rSitztAuf.TryGetValue(t, out var s) ? s.Where(x => x.IsUnmounted).Select(x => x.id) : new string[0])})");
                Tausch.Meldung = $"Einbau-Runde: {rRein} Teile eingebaut, {ids.Count} fehlen im Inventar, noch {nochAus} AUS – Details im Log.";
                // Ends the round. The other r fields keep their values until the next EinbauRunde
                // overwrites them.
                rTeile = null;
            }
            catch (Exception ex) { MelonLogger.Warning($"Einbau-Runde: {ex}"); Tausch.Meldung = $"Einbau-Runde: Fehler {ex.Message}"; rTeile = null; }
        }

        /// <summary>
        /// The count includes null slots, but only non-null screws are described. A read that
        /// throws is reported by its exception type.
        /// </summary>
        private static string Schrauben(PartScript ps)
        {
            try
            {
                var arr = ps.MountObjects;
                if (arr == null || arr.Length == 0) return "keine Schrauben";
                var teile = new List<string>();
                for (int i = 0; i < arr.Length; i++)
                    if (arr[i] != null) teile.Add($"{arr[i].name} unmounted={arr[i].unmounted} state={arr[i].mountState:0.00}");
                return $"Schrauben {arr.Length}: {string.Join(", ", teile)}";
            }
            catch (Exception ex) { return "Schrauben ? " + ex.GetType().Name; }
        }

        // Pfad eines Teils in der Szene: bis zu vier Stufen der uebergeordneten Objekte
        private static string Pfad(PartScript ps)
        {
            // Collects the nearest four levels from the part upward and joins them outermost
            // first. For the chain R/A/B/C/P this gives "A/B/C/P", so parts in different subtrees
            // can share a path.
            var teile = new List<string>();
            for (Transform t = ps.transform; t != null && teile.Count < 4; t = t.parent) teile.Add(t.name);
            teile.Reverse();
            return string.Join("/", teile);
        }

        /// <summary>
        /// Produces "AUS" or "ein" followed by "gesperrt", "frei" or "?". Tick's counts rely on
        /// this exact text format.
        /// </summary>
        private static string Zustand(PartScript ps)
        {
            string bl;
            try { bl = ps.IsBlocked() ? "gesperrt" : "frei"; }
            catch (Exception) { bl = "?"; }
            return (ps.IsUnmounted ? "AUS" : "ein") + " " + bl;
        }

        /// <summary>
        /// Shows the total number of blockers but the ids of at most the first six.
        /// </summary>
        private static string Angaben(PartScript ps)
        {
            string block = "";
            try
            {
                var bl = ps.blockedBy;
                var ids = new List<string>();
                for (int i = 0; bl != null && i < bl.Count && i < 6; i++)
                    if (bl[i] != null) ids.Add(bl[i].id);
                if (bl != null && bl.Count > 0) block = $" von {bl.Count} [{string.Join(", ", ids)}]";
            }
            catch (Exception) { block = " von ?"; }
            // -1 means GetUnmountWith threw, and 0 means it returned null.
            int abb = -1;
            try { abb = ps.GetUnmountWith()?.Count ?? 0; } catch (Exception) { }
            string fluid = "";
            try
            {
                int fid = ps.GetFluidId();
                bool hat = ps.IsFluidContainer();
                var sperre = ps.FluidRefillLockType.ToString();
                // The fluid section appears only when some value differs from its default: a fluid
                // id other than -1, a container, a lock other than "None", or a set message.
                if (fid != -1 || hat || sperre != "None" || !string.IsNullOrEmpty(ps.sendMessage) || !string.IsNullOrEmpty(ps.sendMessageOnHide))
                    fluid = $", fluid {fid} behaelter {hat} lock {sperre} msg '{ps.sendMessage}'/'{ps.sendMessageOnHide}'";
            }
            catch (Exception ex) { fluid = ", fluid ? " + ex.GetType().Name; }
            return $"{ps.id}{(string.IsNullOrEmpty(ps.tunedID) ? "" : " tuned " + ps.tunedID)} {ps.Condition:0.000}{block}, " +
                $"oneClick {ps.oneClickUnmount}, einzeln {ps.canUnmountSingle}, mit {abb}, kannAus {ps.canBeUnmount}{fluid}";
        }

        // Eine Runde: alle freien, einzeln ausbaubaren Teile auf Hebebuehne 1 per FastUnmount ausbauen
        public static void Runde()
        {
            // Parts are collected first and removed afterwards, and the loop skips any that an
            // earlier removal already took along.
            try
            {
                var car = Spiel.AutoAufStellplatz(Platz);
                if (car == null) { Tausch.Meldung = "Probe: kein Auto auf Hebebühne 1."; return; }
                car.CachePartScripts();
                var teile = car.GetPartScriptCache();
                var frei = new List<PartScript>();
                for (int i = 0; teile != null && i < teile.Length; i++)
                {
                    var t = teile[i];
                    if (t == null || t.IsUnmounted || !t.canUnmountSingle) continue;
                    // An IsBlocked call that throws counts as blocked, so the part is left alone.
                    try { if (t.IsBlocked()) continue; } catch (Exception) { continue; }
                    frei.Add(t);
                }
                // -1 stands for an inventory or list that was not available.
                int itemsVor = Spiel.Inventar()?.GetItems()?.Count ?? -1;
                int gruppenVor = Spiel.Inventar()?.GetGroups()?.Count ?? -1;
                int gemacht = 0, blieb = 0;
                float t0 = Time.realtimeSinceStartup;
                foreach (var t in frei)
                {
                    if (t.IsUnmounted) continue; // schon mit einem anderen Teil mit ausgebaut
                    try { t.FastUnmount(); } catch (Exception ex) { MelonLogger.Warning($"Strippprobe Runde {Pfad(t)}: {ex.Message}"); }
                    if (t.IsUnmounted) gemacht++; else { blieb++; MelonLogger.Msg($"Strippprobe Runde: blieb drin {Pfad(t)} | {Angaben(t)}"); }
                }
                int itemsNach = Spiel.Inventar()?.GetItems()?.Count ?? -1;
                int gruppenNach = Spiel.Inventar()?.GetGroups()?.Count ?? -1;
                int nochEingebaut = 0;
                // Counts the parts still mounted.
                for (int i = 0; teile != null && i < teile.Length; i++) if (teile[i] != null && !teile[i].IsUnmounted) nochEingebaut++;
                var text = $"{frei.Count} frei, {gemacht} ausgebaut, {blieb} blieben drin; noch {nochEingebaut} eingebaut; " +
                    $"Inventar {itemsVor}->{itemsNach} Teile, {gruppenVor}->{gruppenNach} Gruppen; {(Time.realtimeSinceStartup - t0) * 1000:0} ms";
                MelonLogger.Msg("Strippprobe Runde: " + text);
                Tausch.Meldung = "Probe Runde: " + text;
            }
            catch (Exception ex) { MelonLogger.Warning($"Strippprobe Runde: {ex}"); Tausch.Meldung = "Probe Runde: Fehler " + ex.Message; }
        }

        /// <summary>
        /// A null list prints "-", and otherwise each entry shows level/condition with two
        /// decimals, as in "[0.50/1.00 0.20/0.80]".
        /// </summary>
        private static string Liste(Il2CppSystem.Collections.Generic.List<FluidData> l)
        {
            var teile = new List<string>();
            for (int i = 0; l != null && i < l.Count; i++)
                if (l[i] != null) teile.Add($"{l[i].Level:0.00}/{l[i].Condition:0.00}");
            return l == null ? "-" : "[" + string.Join(" ", teile) + "]";
        }

        /// <summary>
        /// Builds one line of text per car. Tick compares it with the previous line to decide
        /// whether to log.
        /// </summary>
        private static string Fluessigkeiten(CarLoader car)
        {
            var f = car.FluidsData;
            if (f == null) return "keine FluidsData";
            return "Oel " + (f.Oil != null ? $"{f.Oil.Level:0.00}/{f.Oil.Condition:0.00}" : "-") +
                ", Bremse " + Liste(f.Brake) +
                ", Kuehlmittel " + Liste(f.EngineCoolant) +
                ", Servo " + Liste(f.PowerSteering) +
                ", Scheibenwasser " + Liste(f.WindscreenWash);
        }

        // Sichtbarkeit des Teils und seiner Schrauben: unmounted sagt nichts ueber das Rendern
        private static string Sichtbar(PartScript ps)
        {
            // Each read has its own try, so a failing property leaves out only its piece. A screw
            // counts as visible when its first renderer is enabled.
            var teile = new List<string>();
            try { teile.Add($"aktiv {ps.gameObject.activeSelf}/{ps.gameObject.activeInHierarchy}"); } catch { }
            try
            {
                var schrauben = ps.MountObjects;
                for (int i = 0; schrauben != null && i < schrauben.Length; i++)
                {
                    var m = schrauben[i];
                    if (m == null) continue;
                    bool sichtbar = false;
                    try
                    {
                        var rs = m.renderers;
                        sichtbar = rs != null && rs.Length > 0 && rs[0] != null && rs[0].enabled;
                    }
                    catch { }
                    teile.Add($"S{i} aus={m.unmounted} st={m.mountState:0.00} sicht={sichtbar} aktion={m.canAction}");
                }
            }
            catch (Exception ex) { teile.Add("Schrauben ? " + ex.Message); }
            return string.Join(", ", teile);
        }

        // Aufraeumprobe an einem freien Teil mit Schrauben: FastUnmount, bei "F" zusaetzlich die
        // Schrauben selbst ausblenden, dann HideBySavegame - jeder Schritt ins Log.
        public static void Aufraeumprobe(bool schraubenSelbst)
        {
            // "F" marks the variant that hides the screws manually, "E" the one that does not.
            var art = schraubenSelbst ? "F" : "E";
            try
            {
                var car = Spiel.AutoAufStellplatz(Platz);
                if (car == null) { Tausch.Meldung = "Probe: kein Auto auf Hebebühne 1."; return; }
                car.CachePartScripts();
                var teile = car.GetPartScriptCache();
                PartScript ziel = null;
                // Takes the first part in cache order that is mounted, removable on its own, not
                // blocked, and has at least one MountObject.
                for (int i = 0; teile != null && ziel == null && i < teile.Length; i++)
                {
                    var t = teile[i];
                    if (t == null || t.IsUnmounted || !t.canUnmountSingle) continue;
                    try { if (t.IsBlocked()) continue; } catch (Exception) { continue; }
                    int sch = 0;
                    try { sch = t.MountObjects?.Length ?? 0; } catch (Exception) { }
                    // nur Teile mit Schrauben
                    if (sch > 0) ziel = t;
                }
                if (ziel == null) { Tausch.Meldung = "Probe " + art + ": kein freies Teil mit Schrauben auf Hebebühne 1."; return; }
                MelonLogger.Msg($"Strippprobe {art}: vorher {Pfad(ziel)} {Zustand(ziel)} | {Sichtbar(ziel)}");
                ziel.FastUnmount();
                MelonLogger.Msg($"Strippprobe {art}: nach FastUnmount {Zustand(ziel)} | {Sichtbar(ziel)}");
                if (schraubenSelbst)
                {
                    var schrauben = ziel.MountObjects;
                    for (int i = 0; schrauben != null && i < schrauben.Length; i++)
                        if (schrauben[i] != null) { schrauben[i].ShowRenderers(false); schrauben[i].SetAlive(false); }
                    MelonLogger.Msg($"Strippprobe {art}: nach Schrauben {Zustand(ziel)} | {Sichtbar(ziel)}");
                }
                // Runs after FastUnmount, and in the "F" variant also after the manual screw
                // hiding, so the log shows the state after each step.
                ziel.HideBySavegame(false, car);
                MelonLogger.Msg($"Strippprobe {art}: nach HideBySavegame {Zustand(ziel)} | {Sichtbar(ziel)}");
                Tausch.Meldung = $"Probe {art}: {ziel.id} – Ergebnis im Log. Jetzt auf die Stelle klicken.";
            }
            catch (Exception ex) { MelonLogger.Warning($"Strippprobe {art}: {ex}"); Tausch.Meldung = $"Probe {art}: Fehler {ex.Message}"; }
        }

        // Jede Sekunde: Zustand aller Teile auf Hebebuehne 1 mit dem letzten vergleichen, Aenderungen ins Log
        public static void Tick()
        {
            // EinbauNachpruefen runs before the one-second gate, so the jobs advance on every Tick
            // call, not once per second.
            if (!An || !Spiel.InWerkstatt) return;
            EinbauNachpruefen();
            if (Time.unscaledTime < naechste) return;
            naechste = Time.unscaledTime + 1f;
            try
            {
                var car = Spiel.AutoAufStellplatz(Platz);
                // The "gone" line appears only if a car had been reported, and the snapshot is
                // cleared so a returning car is listed in full.
                if (car == null)
                {
                    if (auto != null) MelonLogger.Msg("Strippprobe: kein Auto mehr auf Hebebuehne 1");
                    auto = null; stand.Clear();
                    return;
                }
                if (auto != car.carToLoad)
                {
                    // neues Auto auf der Bank: ein paar Sekunden warten, bis es fertig geladen ist, erst dann melden
                    if (gesehen != car.carToLoad) { gesehen = car.carToLoad; gesehenAb = Time.unscaledTime + 8f; }
                    if (Time.unscaledTime < gesehenAb) return;
                }
                bool neu = (auto != car.carToLoad);
                // The cache is rebuilt only for a new car. Later ticks read the existing cache.
                if (neu) car.CachePartScripts();
                var teile = car.GetPartScriptCache();
                var jetzt = new Dictionary<string, string>();
                var teilNachPfad = new Dictionary<string, PartScript>();
                for (int i = 0; teile != null && i < teile.Length; i++)
                {
                    var ps = teile[i];
                    if (ps == null) continue;
                    string p = Pfad(ps);
                    // For example, a second part at path p from cache index 7 is stored as "p#7".
                    if (teilNachPfad.ContainsKey(p)) p += "#" + i; // gleiche Stelle doppelt: Zaehler dran, sonst ist der aeltere Eintrag weg
                    jetzt[p] = Zustand(ps);
                    teilNachPfad[p] = ps;
                }
                if (neu)
                {
                    auto = car.carToLoad;
                    // Mounted means the state text starts with "ein", and free means mounted and
                    // ending with "frei".
                    MelonLogger.Msg($"Strippprobe: {auto} auf Hebebuehne 1, {jetzt.Count} Teile " +
                        $"({jetzt.Values.Count(v => v.StartsWith("ein"))} eingebaut, {jetzt.Values.Count(v => v.EndsWith("frei") && v.StartsWith("ein"))} frei)");
                    foreach (var kv in jetzt.OrderBy(x => x.Key))
                        MelonLogger.Msg($"Strippprobe:   {kv.Key} | {kv.Value} | {Angaben(teilNachPfad[kv.Key])}");
                }
                else
                {
                    // Three separate diffs follow: changed state, keys that are new, and keys that
                    // are gone. Keys carrying "#i" depend on cache order.
                    foreach (var kv in jetzt.Where(x => stand.TryGetValue(x.Key, out var a) && a != x.Value))
                        MelonLogger.Msg($"Strippprobe: {kv.Key} {stand[kv.Key]} -> {kv.Value} | {Angaben(teilNachPfad[kv.Key])}");
                    foreach (var kv in jetzt.Where(x => !stand.ContainsKey(x.Key)))
                        MelonLogger.Msg($"Strippprobe: neu {kv.Key} {kv.Value} | {Angaben(teilNachPfad[kv.Key])}");
                    foreach (var kv in stand.Where(x => !jetzt.ContainsKey(x.Key)))
                        MelonLogger.Msg($"Strippprobe: weg {kv.Key} ({kv.Value})");
                }
                // The old snapshot is replaced, not merged.
                stand = jetzt;
                string f;
                try { f = Fluessigkeiten(car); }
                catch (Exception ex) { f = "? " + ex.Message; }
                // After a reset fluessigStand is null, so the first text is always logged.
                if (f != fluessigStand) { MelonLogger.Msg("Strippprobe Fluessigkeiten: " + f); fluessigStand = f; }
            }
            catch (Exception ex) { MelonLogger.Warning("Strippprobe: " + ex); An = false; }
        }

        /// <summary>
        /// Last snapshot: path key (with "#i" for duplicates) mapped to the Zustand text.
        /// </summary>
        private static Dictionary<string, string> stand = new Dictionary<string, string>();

        // ---- Die belauschten Funktionen ----
        private static readonly string[] TeilFunktionen = new string[]
        {
            "ActionUnMount", "FastUnmount", "UnMountByGroup", "ActionAutomatic", "CancelUnmountAnim", "UndoUnMounting",
            "UndoMounting", "Hide", "Show", "HideBySavegame", "ShowBySaveGame", "HideTest", "CheckMessageOnHide",
            "SwitchActive", "SetForInventory", "ActionMount", "FastMount", "DoMount", "MountByGroup", "ShowMounted",
            "ShowMountAnimation", "BlockPart", "UnBlockPart", "UnblockBlockParts", "AddToBlockedBy", "CalcUnmountDir",
            "SetCondition", "SetConditionNormal"
        };
        /// <summary>
        /// Method names that Starten hooks on Inventory. CarLoader and MountObject use the lists
        /// below, and PartScript uses the one above.
        /// </summary>
        private static readonly string[] InventarFunktionen = new string[] { "Delete", "DeleteGroup" };
        private static readonly string[] AutoFunktionen = new string[]
        {
            "TakeOnCarPartFromSave", "SwitchCarPart", "TakeOffCarPart", "TakeOnCarPart", "MountCarPart", "SetCarPart", "UpdateCarBodyPart"
        };
        private static readonly string[] SchraubenFunktionen = new string[]
        {
            "Action", "ActionFinish", "ShowRenderers", "SetAlive", "SetCanAction", "SetCanBeUnmount",
            "SetFullUnmountPosition", "SetFullMountPosition", "PrepareToMount", "CalcUnmountPos", "SetPosition"
        };
        /// <summary>
        /// Cache for Passt, shared by all rounds and never cleared in this class.
        /// </summary>
        private static readonly Dictionary<string, bool> passtMerk = new Dictionary<string, bool>();
    }
}
