/*
 * Diagnostic logger for window tinting that runs from Tick while An is set and the player is in
 * the workshop. It polls at most once per second. Each poll walks every loaded car's parts and
 * logs only what changed since the last poll: tint state, visibility, transform and material
 * details of parts, and the open tinting window. Earlier values are kept in string dictionaries
 * keyed "placeNo/car/part". SzeneGeladen clears them so a new scene starts fresh. A periodic
 * "lebt" line shows the probe is still running even when nothing changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CMS.Managers;
using CMS.UI.Windows;
using MelonLoader;
using UnityEngine;

namespace CMS21_Multiplayer
{
    /// Nur zum Untersuchen des Toenens von Scheiben.
    /// Solange An gesetzt ist, protokolliert sie jede Sekunde, was sich geaendert hat.
    internal static class Toenprobe
    {
        public static bool An;
        /// <summary>
        /// unscaledTime of the next allowed poll.
        /// </summary>
        static float naechste;
        /// <summary>
        /// unscaledTime at which the next heartbeat line is due, at the latest.
        /// </summary>
        static float lebtAb;
        static int runden;
        static int autosZuletzt, teileZuletzt, unsichtbarZuletzt;
        /// <summary>
        /// Set after the one-time setup summary; SzeneGeladen resets it, so the summary repeats per
        /// scene.
        /// </summary>
        static bool einmal;
        static string fensterZuletzt;
        /// <summary>
        /// Remembers which cars, and which cars' "#baum" parent dumps, have already been listed, so
        /// those lines appear once per scene.
        /// </summary>
        static readonly HashSet<string> gelistet = new HashSet<string>();
        static readonly Dictionary<string, string> zuletzt = new Dictionary<string, string>();
        static readonly Dictionary<string, string> sichtZuletzt = new Dictionary<string, string>();
        static readonly Dictionary<string, string> lageZuletzt = new Dictionary<string, string>();

        /// <summary>
        /// Clears per-scene change tracking so parts of a reloaded scene are reported as new. The
        /// poll timer, round counter and heartbeat counts are kept.
        /// </summary>
        public static void SzeneGeladen()
        {
            zuletzt.Clear();
            sichtZuletzt.Clear();
            lageZuletzt.Clear();
            gelistet.Clear();
            einmal = false;
            fensterZuletzt = null;
        }

        static string Farbe(Color c)
            => string.Format("rgba({0:0.000},{1:0.000},{2:0.000},{3:0.000})", c.r, c.g, c.b, c.a);

        public static void Tick()
        {
            if (!An || !Spiel.InWerkstatt || Time.unscaledTime < naechste) return;
            // Using unscaledTime keeps the one-second pace independent of Time.timeScale.
            naechste = Time.unscaledTime + 1f;
            try
            {
                if (!einmal)
                {
                    einmal = true;
                    string art;
                    try { art = GlobalData.CostTintWindow.ToString(); }
                    catch (Exception e) { art = "? " + e.Message; }
                    var tint = UnityEngine.Object.FindObjectOfType<WindowTintManager>();
                    var werkzeug = UnityEngine.Object.FindObjectOfType<ToolsMoveManager>();
                    var wagen = werkzeug?.WindowTintingToolkit;
                    MelonLogger.Msg($"Toenprobe: CostTintWindow {art}, WindowTintManager {(tint != null ? "da" : "-")}, " +
                        $"Toenungswagen {(wagen != null ? wagen.name + " @ " + wagen.position : "-")}, Konto {Spiel.Geld}");
                }
                Fenster();
                runden++;
                int autos = 0, teile = 0, unsichtbar = 0;
                // Cars without a carToLoad or without parts are skipped and do not count toward
                // autos or teile.
                foreach (var o in UnityEngine.Object.FindObjectsOfType(UnhollowerRuntimeLib.Il2CppType.Of<CarLoader>()))
                {
                    var loader = o.TryCast<CarLoader>();
                    if (loader == null || string.IsNullOrEmpty(loader.carToLoad)) continue;
                    var liste = loader.GetCarParts();
                    if (liste == null || liste.Count == 0) continue;
                    string wer = $"Toenprobe: placeNo {loader.placeNo} {loader.carToLoad}";
                    autos++;
                    teile += liste.Count;
                    var scheiben = new List<CarPart>();
                    for (int i = 0; i < liste.Count; i++)
                    {
                        var p = liste[i];
                        if (p == null) continue;
                        bool window = false;
                        try { window = Helper.IsWindow(p.name); } catch (Exception) { }
                        // A part counts as a window if Helper.IsWindow accepts its name or it is
                        // already tinted. A throwing IsWindow is treated as false.
                        if (window || p.IsTinted) scheiben.Add(p);
                    }
                    int placeNo = loader.placeNo;
                    string wagenId = placeNo + "/" + loader.carToLoad;
                    if (gelistet.Add(wagenId))
                    {
                        var glasaehnlich = new List<string>();
                        for (int i = 0; i < liste.Count; i++)
                        {
                            var p = liste[i];
                            if (p == null || scheiben.Contains(p)) continue;
                            string n = p.name.ToLowerInvariant();
                            // For the first listing only: parts whose names look like glass but
                            // were not classed as windows, to spot parts the check misses.
                            if (n.Contains("window") || n.Contains("glass") || n.Contains("szyb") || n.Contains("shield"))
                                glasaehnlich.Add(p.name);
                        }
                        MelonLogger.Msg($"{wer}: {scheiben.Count} Scheiben ({string.Join(", ", scheiben.Select(p => p.name))}); glasaehnlich ohne IsWindow: {(glasaehnlich.Count == 0 ? "-" : string.Join(", ", glasaehnlich))}");
                    }
                    for (int i = 0; i < liste.Count; i++)
                    {
                        var p = liste[i];
                        if (p == null) continue;
                        string key = wagenId + "/" + p.name;
                        // Unmounted parts get "ab". Mounted parts get "sichtbar" or "UNSICHTBAR"
                        // followed by the details from Sicht; only the latter count toward
                        // unsichtbar.
                        string status = p.Unmounted ? "ab"
                            : Sicht(p, out bool zuSehen) is string s && (wer + " " + p.name).Length > 0
                            ? (zuSehen ? "sichtbar" : "UNSICHTBAR " + s) : "";
                        if (status.StartsWith("UNSICHTBAR")) unsichtbar++;
                        if (!p.Unmounted && p.handle != null)
                        {
                            string lage = Lage(p.handle);
                            // The first sighting is logged with "(erstmals)". After that, a line
                            // is written only when the formatted transform and material string
                            // differs.
                            if (!lageZuletzt.TryGetValue(key, out var alteLage)) MelonLogger.Msg($"Toenprobe Lage: {wer} {p.name}: {lage} (erstmals)");
                            else if (alteLage != lage) MelonLogger.Msg($"Toenprobe Lage: {wer} {p.name}: {lage} (vorher {alteLage})");
                            lageZuletzt[key] = lage;
                        }
                        if (!sichtZuletzt.TryGetValue(key, out var altesSicht) || altesSicht != status)
                        {
                            sichtZuletzt[key] = status;
                            // Logging rule: a part seen for the first time is reported only if it
                            // is invisible. A later change is reported unless it is a change to
                            // "ab" from a non-invisible state, so ordinary removals stay quiet.
                            if (altesSicht == null ? status.StartsWith("UNSICHTBAR") : (status != "ab" || altesSicht.StartsWith("UNSICHTBAR")))
                                MelonLogger.Msg($"Toenprobe Sicht: {wer} {p.name}: {status}" + (altesSicht != null ? $" (vorher {altesSicht})" : ""));
                        }
                    }
                    if (gelistet.Add(wagenId + "#baum"))
                        foreach (var p in scheiben)
                            MelonLogger.Msg($"Toenprobe Sicht: {wer} {p.name} haengt an {Pfad(p.handle)}; {Sicht(p, out _)}");
                    foreach (var p in scheiben)
                    {
                        string wert = $"getoent {p.IsTinted}, {Farbe(p.TintColor)}, ab {p.Unmounted}";
                        string key = wagenId + "/" + p.name;
                        // Any change in tint flag, colour or unmount state is logged with the old
                        // value. On first sight, only already-tinted windows are logged.
                        if (!zuletzt.TryGetValue(key, out var alt) || alt != wert)
                        {
                            zuletzt[key] = wert;
                            if (alt != null) MelonLogger.Msg($"{wer} {p.name}: {wert} (vorher {alt}), Konto {Spiel.Geld}");
                            else if (p.IsTinted) MelonLogger.Msg($"{wer} {p.name}: schon {wert}");
                        }
                    }
                }
                // Heartbeat fires every 10 seconds, or at once when the number of cars, parts or
                // invisible parts changes.
                if (Time.unscaledTime >= lebtAb || autos != autosZuletzt || teile != teileZuletzt || unsichtbar != unsichtbarZuletzt)
                {
                    lebtAb = Time.unscaledTime + 10f;
                    autosZuletzt = autos;
                    teileZuletzt = teile;
                    unsichtbarZuletzt = unsichtbar;
                    MelonLogger.Msg($"Toenprobe lebt: Runde {runden}, {autos} Autos, {teile} Karosserieteile, {unsichtbar} angebaut aber unsichtbar");
                }
            }
            catch (Exception e) { MelonLogger.Warning("Toenprobe: " + e.Message); An = false; }
        }

        /// <summary>
        /// Counts renderers below the handle, including inactive ones. A part counts as visible
        /// only if the handle is active in the hierarchy and at least one renderer is enabled and
        /// active. Example: 3 renderers with one enabled and active gives "Renderer 1/3" and
        /// zuSehen true.
        /// </summary>
        static string Sicht(CarPart p, out bool zuSehen)
        {
            zuSehen = false;
            var h = p.handle;
            if (h == null) return "kein handle";
            int sicht = 0, insgesamt = 0;
            var renderer = h.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; renderer != null && i < renderer.Length; i++)
            {
                insgesamt++;
                if (renderer[i] != null && renderer[i].enabled && renderer[i].gameObject.activeInHierarchy) sicht++;
            }
            zuSehen = h.activeInHierarchy && sicht > 0;
            return $"handle {h.name} aktiv {h.activeSelf}/{h.activeInHierarchy}, Renderer {sicht}/{insgesamt}";
        }

        /// <summary>
        /// Formats the handle's local position, rotation and scale. It adds the first renderer's
        /// bounds centre in the car root's space, and up to three renderers with up to three
        /// materials each. The string is compared as a whole, so any change in these details
        /// produces a log line.
        /// </summary>
        static string Lage(GameObject h)
        {
            var t = h.transform;
            var ort = t.localPosition;
            var skala = t.localScale;
            var dreh = t.localEulerAngles;
            var alle = h.GetComponentsInChildren<Renderer>(true);
            string mitte = "-";
            if (alle != null && alle.Length > 0 && alle[0] != null)
            {
                var m = h.transform.root.InverseTransformPoint(alle[0].bounds.center);
                mitte = $"({m.x:0.00},{m.y:0.00},{m.z:0.00}) aus {alle[0].forceRenderingOff}";
            }
            var farben = new List<string>();
            for (int i = 0; alle != null && i < alle.Length && i < 3; i++)
            {
                var r = alle[i];
                if (r == null) continue;
                var m = r.sharedMaterials;
                var mats = new List<string>();
                for (int j = 0; m != null && j < m.Length && j < 3; j++)
                {
                    var mat = m[j];
                    if (mat == null) { mats.Add("null"); continue; }
                    string a = "";
                    // Alpha is read only from materials that have _Color; shaders without it, or a
                    // throwing read, leave the entry without an alpha.
                    try { if (mat.HasProperty("_Color")) { var c = mat.color; a = string.Format(" a={0:0.00}", c.a); } } catch (Exception) { }
                    mats.Add(mat.name + "/" + (mat.shader != null ? mat.shader.name : "-") + a);
                }
                string block = "";
                try { block = r.HasPropertyBlock() ? " block" : ""; } catch (Exception) { }
                farben.Add($"{r.gameObject.name}[{r.gameObject.layer}{(r.enabled ? "" : " aus")}{block}]: " + string.Join(" + ", mats));
            }
            return $"pos ({ort.x:0.00},{ort.y:0.00},{ort.z:0.00}) dreh ({dreh.x:0},{dreh.y:0},{dreh.z:0}) gr ({skala.x:0.00},{skala.y:0.00},{skala.z:0.00}) ebene {h.layer} mitte {mitte}; " + string.Join("; ", farben);
        }

        /// <summary>
        /// Lists up to four ancestors, nearest first, joined by " &lt; ", marking ones inactive
        /// themselves with "(aus)". An object without a parent gives an empty string.
        /// </summary>
        static string Pfad(GameObject g)
        {
            if (g == null) return "-";
            var eltern = new List<string>();
            for (var t = g.transform.parent; t != null && eltern.Count < 4; t = t.parent)
                eltern.Add(t.name + (t.gameObject.activeSelf ? "" : "(aus)"));
            return string.Join(" < ", eltern);
        }

        static void Fenster()
        {
            // Each getter is wrapped so one failing or null value shows as "? Type" or "null"
            // without losing the rest of the line.
            string z(Func<object> f) { try { return f()?.ToString() ?? "null"; } catch (Exception e) { return "? " + e.GetType().Name; } }
            var offen = UnityEngine.Object.FindObjectOfType<TintingWindow>();
            // "-" stands for no tinting window, or one that is not active in the hierarchy.
            string jetzt = "-";
            if (offen != null && offen.gameObject.activeInHierarchy)
            {
                var t = offen.tintManager;
                jetzt = "offen, Auto " + z(() => t?.carLoader?.carToLoad) + " placeNo " + z(() => t?.carLoader?.placeNo)
                    + ", Scheiben " + z(() => t?.GetWindowsCount()) + ", gewaehlt " + z(() => t?.GetSelectedWindow())
                    + ", Deckkraft " + z(() => t?.GetSelectedOpacity()) + ", Farbe " + z(() => Farbe(t.selectedColor))
                    + ", getoent " + z(() => offen.GetTintedWindowsCount()) + ", Kosten " + z(() => offen.GetTintCost());
            }
            // Logs only when the summary differs from the previous poll, so an unchanged open
            // window stays silent.
            if (jetzt == fensterZuletzt) return;
            fensterZuletzt = jetzt;
            MelonLogger.Msg($"Toenprobe: Toenungsfenster {jetzt}, Konto {Spiel.Geld}");
        }
    }
}
