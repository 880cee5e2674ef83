/*
 * When the switch An is set, Starten hooks every declared instance overload of PaintshopManager's
 * TryGetMoneyForPaint and SubmitColor through Harmony, with Vor as prefix and Nach as postfix. Vor
 * logs the money and paintshop state before the call, and Nach logs the money afterwards plus the
 * car's colors from Auto. Werkstatt logs the same summary, with every part, for each loaded car. F
 * wraps every single read, so one failing getter shows up as "?" plus its exception type instead
 * of losing the whole line.
 */
using System;
using System.Reflection;
using System.Text;
using CMS.Managers;
using HarmonyLib;
using MelonLoader;

namespace CMS21_Multiplayer {
    // Beobachtet, was der Lackierkram beim Kauf und beim Anlegen am Auto tut:
    // Geld vor und nach dem Anlegen und was das Auto danach an Farben trägt.
    internal static class Lackierprobe
    {
        /// <summary>Protokolliert den PaintshopManager.</summary>
        public static bool An = false;

        public static void Starten(HarmonyLib.Harmony harmony)
        {
            // An must already be true when Starten runs; setting it later patches nothing, because
            // patching happens only here.
            if (!An) return;
            string[] namen = { "TryGetMoneyForPaint", "SubmitColor" };
            for (int i = 0; i < namen.Length; i++) {
                string name = namen[i];
                // DeclaredOnly skips inherited methods, and a name without any match is passed
                // over silently, without a warning.
                MethodInfo[] alle = Array.FindAll(typeof(PaintshopManager).GetMethods(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                    m => m.Name == name);
                foreach (MethodInfo m in alle) {
                    try {
                        // Each overload is patched on its own, so a failure on one is only logged
                        // and the loop moves on to the next.
                        harmony.Patch(m,
                            prefix: new HarmonyMethod(typeof(Lackierprobe).GetMethod("Vor",
                                BindingFlags.NonPublic | BindingFlags.Static)),
                            postfix: new HarmonyMethod(typeof(Lackierprobe).GetMethod("Nach",
                                BindingFlags.NonPublic | BindingFlags.Static)));
                        MelonLogger.Msg("Lackier-Probe: belauscht PaintshopManager." + m.Name);
                    } catch (Exception e) {
                        MelonLogger.Warning("Lackier-Probe: " + name + " nicht belauscht - " + e.Message);
                    }
                }
            }
            MelonLogger.Msg("Lackier-Probe: an.");
        }

        /// <summary>Liest einen Wert als Text; eine Ausnahme beim Lesen wird als Typname gemeldet.</summary>
        private static string F(Func<object> wert) {
            try {
                object o = wert();
                // A float prints with three decimals, so 0.5f becomes "0.500"; a null value, or a
                // null from ToString, becomes "null".
                return o is float ? ((float)o).ToString("0.000") : ((o != null ? o.ToString() : null) ?? "null");
            } catch (Exception e) {
                // A null car loader, for example, yields "?NullReferenceException".
                return "?" + e.GetType().Name;
            }
        }

        /// <summary>
        /// Only red, green and blue are printed; alpha is left out.
        /// </summary>
        private static string Farbe(UnityEngine.Color c) { return string.Format("({0:0.000},{1:0.000},{2:0.000})", c.r, c.g, c.b); }

        /// <summary>
        /// Harmony fills __originalMethod and __instance by parameter name, so renaming them breaks
        /// the injection; swallowing exceptions keeps the log from disturbing the patched call.
        /// </summary>
        private static void Vor(MethodBase __originalMethod, PaintshopManager __instance) {
            try {
                MelonLogger.Msg(string.Format(
                    "Lackier-Probe vor {0}: Geld {1}, Typ {2}, ",
                    __originalMethod.Name, Spiel.Geld,
                    F(() => __instance.PaintshopType))
                    + "Lack " + F(() => __instance.GetPaintType())
                    + ", Teil " + F(() => __instance.itemPropertyID)
                    + " Karosserie " + F(() => __instance.bodyPart)
                    + ", Auto " + F(() => __instance.carLoader?.carToLoad));
            } catch (Exception) { }
        }

        private static void Nach(MethodBase __originalMethod, PaintshopManager __instance) {
            try {
                // Without a car loader only the money is logged.
                CarLoader cl = __instance.carLoader;
                MelonLogger.Msg(string.Format("Lackier-Probe nach {0}: Geld {1}",
                    __originalMethod.Name, Spiel.Geld)
                    + (cl == null ? "" : " | " + Auto(cl, false)));
            } catch (Exception) { }
        }

        /// <summary>Was das Auto an Farben trägt - auf Wunsch jedes Teil einzeln.</summary>
        public static string Auto(CarLoader c, bool teile = false) {
            StringBuilder s = new StringBuilder();
            // c itself is not guarded, so a null c throws here; both callers catch this.
            s.Append(c.carToLoad + ": Werk " + F(() => Farbe(c.GetFactoryColor())) + " " + F(() => c.GetFactoryPaintType())
                + ", Auto " + F(() => Farbe(c.GetCarColor()))
                + ", in Werksfarbe " + F(() => c.CarIsInFactoryColor()));
            // With the default false the result stays on a single line.
            if (!teile) return s.ToString();
            Il2CppSystem.Collections.Generic.List<CarPart> parts = c.GetCarParts();
            // A null parts list ends the loop at once.
            for (int i = 0; parts != null && i < parts.Count; i++) {
                CarPart p = parts[i];
                if (p != null) {
                    s.Append("\n    " + p.name + ": aus " + F(() => p.Unmounted)
                        + " Farbe " + F(() => Farbe(p.Color))
                        + " Lack " + F(() => p.PaintType)
                        + " Lackzustand " + F(() => p.ConditionPaint));
                }
            }
            return s.ToString();
        }

        /// <summary>Protokolliert die Farben aller geladenen Autos samt ihrer Teile.</summary>
        public static void Werkstatt() {
            if (!An) return;
            // Loaders with an empty car name are skipped, and a failure on one car is swallowed so
            // the others are still logged.
            foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(UnhollowerRuntimeLib.Il2CppType.Of<CarLoader>() )) {
                CarLoader cl = o.TryCast<CarLoader>();
                if (cl != null && !string.IsNullOrEmpty(cl.carToLoad)) {
                    try {
                        MelonLogger.Msg("Lackier-Probe Werkstatt: " + Auto(cl, true));
                    } catch (Exception) { }
                }
            }
        }
    }
}
