/*
 * When An is set, Starten attaches logging postfixes to named methods of the wheel and headlamp
 * alignment windows. Each postfix logs the window's CarLoader through Werte. Werkstatt is called
 * separately and logs every loaded car that has a car to load. Werte reads each value through F
 * inside a lambda, so a null alignment object or a throwing getter shows up as "?ExceptionName"
 * for that one field instead of losing the line.
 */
using System;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using UnhollowerRuntimeLib;
using UnityEngine;
using CMS.UI.Windows;

namespace CMS21_Multiplayer
{
    /// <summary>
    /// Eine Schaltmarke: ist An gesetzt, meldet der Start jeden Aufruf der
    /// Ausricht-Funktionen der beiden Tafeln und je Werkstattaufruf den Stand
    /// der Räder und der Lampen. Aus werden nicht einmal die Methoden
    /// belauscht.
    /// </summary>
    internal static class Ausrichtprobe
    {
        /// <summary>
        /// Starten reads it once, but Werkstatt checks it on every call, so switching it at runtime
        /// still turns the workshop log on or off.
        /// </summary>
        public static bool An;

        public static void Starten(Harmony harmony)
        {
            if (!An) return;
            foreach (string name in new[] { "Show", "Hide", "ApplyCurrentMeasure", "UpdateCarWheelAlignment" })
                foreach (MethodInfo m in Methoden(typeof(WheelsAlignmentWindow), name))
                    Belauschen(harmony, m, nameof(NachRaeder));
            foreach (string name in new[] { "Show", "Hide", "AlignmentCheck" })
                foreach (MethodInfo m in Methoden(typeof(LampAlignmentWindow), name))
                    Belauschen(harmony, m, nameof(NachLampen));
            MelonLogger.Msg("Ausricht-Probe: an.");
        }

        /// <summary>
        /// Returns every overload with that name, public or not, that is declared on the type
        /// itself. When none exist it warns and returns an empty array, so Starten simply patches
        /// nothing for that name.
        /// </summary>
        private static MethodInfo[] Methoden(Type typ, string name)
        {
            MethodInfo[] m = Array.FindAll(typ.GetMethods(BindingFlags.Instance | BindingFlags.Public
                | BindingFlags.DeclaredOnly | BindingFlags.NonPublic), x => x.Name == name);
            if (m.Length == 0) MelonLogger.Warning("Ausricht-Probe: " + typ.Name + "." + name + " nicht gefunden.");
            return m;
        }

        private static void Belauschen(Harmony harmony, MethodInfo m, string name)
        {
            if (m == null) { MelonLogger.Warning("Ausricht-Probe: Methode fuer " + name + " nicht gefunden."); return; }
            try
            {
                // The postfix is looked up among this class's private static methods by the name
                // passed in, which Starten supplies with nameof.
                harmony.Patch(m, postfix: new HarmonyMethod(typeof(Ausrichtprobe)
                    .GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic)));
                MelonLogger.Msg("Ausricht-Probe: belauscht " + m.DeclaringType?.Name + "." + m.Name);
            }
            catch (Exception e) { MelonLogger.Warning("Ausricht-Probe: " + m.Name + " nicht belauscht - " + e.Message); }
        }

        /// <summary>
        /// Example: a float 0.5f becomes "0.5000", a null becomes "null", and a getter on a null
        /// object becomes "?NullReferenceException".
        /// </summary>
        private static string F(Func<object> wert)
        {
            try { object v = wert(); return v is float f ? f.ToString("0.0000") : (v?.ToString() ?? "null"); }
            catch (Exception e) { return "?" + e.GetType().Name; }
        }

        public static string Werte(CarLoader c)
        {
            if (c == null) return "kein Auto";
            // r, l and h are only dereferenced inside the lambdas below, so any of them may be
            // null here.
            WheelsAlignment r = c.WheelsAlignment;
            HeadlampAlignment l = c.HeadlampLeftAlignment, h = c.HeadlampRightAlignment;
            return $"{c.carToLoad} placeNo {c.placeNo} | Raeder FL {F(() => r.FL)} FR {F(() => r.FR)} RL {F(() => r.RL)} RR {F(() => r.RR)} " +
                $"korrekt {F(() => r.IsCorrect())} Lenkung {F(() => r.GetExternalSteer())} | " +
                $"Lampe L H {F(() => l.Horizontal)} V {F(() => l.Vertical)} korrekt {F(() => l.IsCorrect())} | " +
                $"Lampe R H {F(() => h.Horizontal)} V {F(() => h.Vertical)} korrekt {F(() => h.IsCorrect())}";
        }

        private static void NachRaeder(System.Reflection.MethodBase __originalMethod, WheelsAlignmentWindow __instance)
        {
            try { MelonLogger.Msg("Ausricht-Probe Raeder " + __originalMethod.Name + ": " + Werte(__instance.carLoader)); } catch (Exception) { }
        }

        private static void NachLampen(System.Reflection.MethodBase __originalMethod, LampAlignmentWindow __instance)
        {
            try { MelonLogger.Msg("Ausricht-Probe Lampen " + __originalMethod.Name + ": " + Werte(__instance.carLoader)); } catch (Exception) { }
        }

        public static void Werkstatt()
        {
            if (!An) return;
            // Unity's FindObjectsOfType only returns active loaded objects, so inactive loaders
            // are not logged.
            foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<CarLoader>()))
            {
                CarLoader c = o.TryCast<CarLoader>();
                // Loaders with an empty carToLoad hold no car and are skipped.
                if (c == null || string.IsNullOrEmpty(c.carToLoad)) continue;
                try { MelonLogger.Msg("Ausricht-Probe Werkstatt: " + Werte(c) + (c.customerCar ? " (Kunde)" : "")); } catch (Exception) { }
            }
        }
    }
}
