/*
 * Logs the dismantling state of every car present while the probe is on and the player is in the
 * workshop. Tick runs every five seconds and keys each car by its plate, or by a model-and-place
 * fallback. After an eight-second settling period it calls Lesen, which keeps per-car state in
 * AutoStand. Lesen logs the group listing once, then only changes: a new place, a new part count,
 * each part going off or on, and the per-area summary when it differs. SzeneGeladen empties the
 * state so the next scene starts fresh.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using MelonLoader;
using UnhollowerRuntimeLib;
using UnityEngine;

namespace CMS21_Multiplayer
{
    /// <summary>
    /// Etappenprobe: beobachtet die PartScripts und Karosserie-/Innenraumteile der Fahrzeuge
    /// in der Werkstatt, mehrere gleichzeitig, und loggt Baugruppen, Stand und jeden Aus-/Einbau.
    /// </summary>
    internal static class Etappenprobe
    {
        public static bool An;
        private static float naechstes;

        private static readonly Dictionary<string, AutoStand> autos = new Dictionary<string, AutoStand>();

        private class AutoStand
        {
            /// <summary>
            /// Reading starts no earlier than eight seconds after the car is first seen.
            /// </summary>
            public float Ab = Time.unscaledTime + 8.0f;
            public bool Gelistet;
            /// <summary>
            /// -1 means not yet recorded, so the first reading logs no change.
            /// </summary>
            public int Platz = -1, Gesamt = -1;
            public string Bereiche;
            /// <summary>
            /// Last seen removed state per PartScript instance id; body parts are tracked by name
            /// instead.
            /// </summary>
            public readonly Dictionary<int, bool> Aus = new Dictionary<int, bool>();
            public readonly Dictionary<string, bool> KaroAus = new Dictionary<string, bool>();
        }

        public static void SzeneGeladen() => autos.Clear();

        public static void Tick()
        {
            if (!An || !Spiel.InWerkstatt || Time.unscaledTime < naechstes) return;
            naechstes = Time.unscaledTime + 5f;
            Spiel.MotorAufStaender(out var staender);

            foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<CarLoader>()))
            {
                var c = o.TryCast<CarLoader>();
                if (c == null || string.IsNullOrEmpty(c.carToLoad)) continue;

                string kz;
                try { kz = Spiel.Werkskennzeichen(c.LicensePlatesData); }
                catch (Exception) { kz = null; }
                // Fallback key when no plate is readable: "?" plus model plus "@" plus place
                // number.
                if (string.IsNullOrEmpty(kz)) kz = "?" + c.carToLoad + "@" + c.placeNo;

                // A newly seen car only gets its state here; reading begins on a later tick.
                if (!autos.TryGetValue(kz, out var s)) { autos[kz] = new AutoStand(); continue; }
                if (Time.unscaledTime < s.Ab) continue;

                try { Lesen(c, kz, s); }
                catch (Exception e) { MelonLogger.Warning($"Etappenprobe {c.carToLoad} {kz}: {e.Message}"); }
            }
        }

        /// <summary>Pfad vom Wurzel-Kind des Fahrzeug-Prefabs, `stufen` Ebenen tief.</summary>
        private static string Pfad(PartScript ps, int stufen)
        {
            var t = new List<string>();
            for (var tr = ps.transform; tr != null && tr.parent != null; tr = tr.parent) t.Add(tr.name);
            t.Reverse();
            // A stufen of 0 or less gives the full path; a stufen of 2 turns "engine_x/block/bolt"
            // into "engine_x/block".
            return string.Join("/", stufen <= 0 ? t : t.Take(stufen));
        }

        private static void Lesen(CarLoader c, string kz, AutoStand s)
        {
            var sw = Stopwatch.StartNew();
            c.CachePartScripts();
            var arr = c.GetPartScriptCache();
            var teile = new List<PartScript>();
            for (int i = 0; arr != null && i < arr.Length; i++) if (arr[i] != null) teile.Add(arr[i]);
            // Karosserie und Innenraum sind keine PartScripts.
            var koerper = new List<CarPart>();
            var karoTeile = c.GetCarParts();
            for (int i = 0; karoTeile != null && i < karoTeile.Count; i++)
            {
                var teil = karoTeile[i];
                if (teil == null || teil.name.StartsWith("license_plate")) continue;
                if (!AutoZerlegen.InTeileliste(c, teil, out _)) continue;
                koerper.Add(teil);
            }
            // The logged time covers only collecting the parts.
            var ms = sw.ElapsedMilliseconds;

            var kopf = $"Etappenprobe {c.carToLoad} {kz} Platz {c.placeNo}";
            if (!s.Gelistet)
            {
                s.Gelistet = true;
                // One-time listing of parts grouped by their first two path segments, each with
                // its distinct areas and removed/total count.
                var baugruppen = teile.GroupBy(ps => Pfad(ps, 2)).Select(g => $"{g.Key} [{string.Join("/", g.Select(ps => Verschleiss.Bereich(Pfad(ps, 0), ps.id)).Distinct())}] {g.Count(ps => ps.IsUnmounted)}/{g.Count()}");
                MelonLogger.Msg($"{kopf}: Liste {teile.Count} Teile, {koerper.Count} Karosserie/Innenraum, {ms} ms. Baugruppen (aus/gesamt): {string.Join(" | ", baugruppen)}");
                MelonLogger.Msg($"{kopf}: Karosserie/Innenraum: " + string.Join(", ", koerper.Select(p => (AutoZerlegen.IstInnenraum(p) ? "I:" : "K:") + p.name + (p.Unmounted ? " AUS" : ""))));
            }
            if (s.Platz != c.placeNo)
            {
                if (s.Platz >= 0) MelonLogger.Msg($"{kopf}: umgeparkt von Platz {s.Platz}");
                s.Platz = c.placeNo;
            }
            if (s.Gesamt != teile.Count)
            {
                if (s.Gesamt >= 0) MelonLogger.Msg($"{kopf}: Teilezahl {s.Gesamt} -> {teile.Count}");
                s.Gesamt = teile.Count;
            }

            var wechsel = new List<string>();
            foreach (var ps in teile)
            {
                int id = ps.GetInstanceID();
                bool aus = ps.IsUnmounted;
                // A part seen for the first time is recorded without a change entry; only a flip
                // against the previous state is logged.
                if (s.Aus.TryGetValue(id, out var vorher) && vorher != aus)
                    wechsel.Add((aus ? "AUS" : "ein") + " " + Pfad(ps, 0) + " (" + ps.id + ")");
                s.Aus[id] = aus;
            }
            foreach (var teil in koerper)
            {
                // Body parts with equal names share one entry.
                if (s.KaroAus.TryGetValue(teil.name, out var vorher) && vorher != teil.Unmounted)
                    wechsel.Add((teil.Unmounted ? "AUS" : "ein") + " " + (AutoZerlegen.IstInnenraum(teil) ? "Innenraum" : "Karosserie") + " " + teil.name);
                s.KaroAus[teil.name] = teil.Unmounted;
            }

            var teilGruppen = teile.GroupBy(ps => Verschleiss.Bereich(Pfad(ps, 0), ps.id)).OrderBy(g => g.Key)
                .Select(g => $"{g.Key} {g.Count(ps => ps.IsUnmounted)}/{g.Count()}").ToList();
            // Body and interior totals are appended after the sorted PartScript areas.
            teilGruppen.Add($"karosserie {koerper.Count(p => p.Unmounted && !AutoZerlegen.IstInnenraum(p))}/{koerper.Count(p => !AutoZerlegen.IstInnenraum(p))}");
            teilGruppen.Add($"innenraum {koerper.Count(p => p.Unmounted && AutoZerlegen.IstInnenraum(p))}/{koerper.Count(p => AutoZerlegen.IstInnenraum(p))}");
            var bereiche = string.Join(", ", teilGruppen);
            if (wechsel.Count > 0)
            {
                // At most 40 changes are listed and the rest only counted, e.g. 45 changes end
                // with "… +5".
                MelonLogger.Msg($"{kopf}: {wechsel.Count} Wechsel ({ms} ms): {string.Join("; ", wechsel.Take(40))}{(wechsel.Count > 40 ? $"; … +{wechsel.Count - 40}" : "")}");
            }
            // The summary is logged only when it differs from the previous one.
            if (bereiche != s.Bereiche) { MelonLogger.Msg($"{kopf}: Stand {bereiche}"); s.Bereiche = bereiche; }
        }
    }
}
