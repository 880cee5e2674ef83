/*
 * When An is already set at the time Starten runs, a prefix and a postfix are attached to the
 * parameterless public instance methods of ScrapUpgrade whose names are listed. Each of these logs
 * a snapshot of the window before and after the call: its item, the new values it computed, the
 * texts it shows, a cost recomputed by the game and the player's scrap points. Starten must get
 * the Harmony instance after An is set. Each part of the snapshot is read in its own try, so a
 * failing read only blanks that part.
 */
using System;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using CMS.UI.Logic.Scrap;

namespace CMS21_Multiplayer
{
    /// <summary>
    /// Eine Schaltmarke: ist An gesetzt, meldet der Start jeden Aufruf der
    /// Aufwert-Funktionen mit dem Stand vorher und nachher. Aus werden nicht
    /// einmal die Methoden belauscht.
    /// </summary>
    internal static class Aufwertprobe
    {
        /// <summary>
        /// Read only once, in Starten. Changing it later neither adds nor removes patches.
        /// </summary>
        public static bool An;

        private static readonly string[] Funktionen = { "CalculateUpgrade", "UpgradeItem", "UpgradeAction", "UpgradeFromOutside" };

        public static void Starten(Harmony harmony)
        {
            if (!An) return;
            HarmonyMethod vor = new HarmonyMethod(typeof(Aufwertprobe).GetMethod("Vor",
                BindingFlags.Static | BindingFlags.NonPublic));
            HarmonyMethod nach = new HarmonyMethod(typeof(Aufwertprobe).GetMethod("Nach",
                BindingFlags.Static | BindingFlags.NonPublic));
            int belauscht = 0;
            foreach (MethodInfo m in typeof(ScrapUpgrade).GetMethods(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
            {
                // Only exact name matches declared on ScrapUpgrade itself with no parameters are
                // patched, so overloads that take arguments are left alone.
                if (Array.IndexOf(Funktionen, m.Name) < 0 || m.GetParameters().Length != 0) continue;
                // A failed patch is logged and not counted, and the loop goes on with the other
                // names.
                try { harmony.Patch(m, prefix: vor, postfix: nach); belauscht++; }
                catch (Exception e) { MelonLogger.Warning("Aufwertprobe: " + m.Name + " nicht belauscht - " + e.Message); }
            }
            MelonLogger.Msg($"Aufwertprobe: an, {belauscht} Funktionen belauscht.");
        }

        /// <summary>
        /// Builds five parts joined by " | ". If a getter throws, only its part keeps its default
        /// ("kein Teil", "-" for tuning, or empty) instead of losing the whole line.
        /// </summary>
        private static string Stand(ScrapUpgrade s)
        {
            string teil = "kein Teil";
            try
            {
                Item t = s.currentItem;
                if (t != null)
                {
                    string tuning = "-";
                    try { tuning = t.tuningData == null ? "null" : t.tuningData.ToString(); } catch (Exception) { }
                    teil = $"{t.ID}#{t.UID} q {t.Quality} zust {t.Condition:0.000} delle {t.Dent:0.000} rep {t.RepairAmount} tuningData {tuning}";
                }
            }
            catch (Exception e) { teil = "? " + e.Message; }
            string neu = "";
            try { neu = $"neu q {s.newQuality} tuning {s.newTuning:0.000} wert {s.newValue} kosten {s.upgradeCost}"; } catch (Exception) { }
            string anzeige = "";
            try { anzeige = "Anzeige wert '" + s.currentValue?.text + "'->'" + s.upgradedValue?.text + "' tuning '" + s.currentTuning?.text + "'->'" + s.upgradedTuning?.text + "' kosten '" + s.cost?.text + "'"; } catch (Exception) { }
            string festpreis = "";
            // Asks the game's cost function for the computed new quality and value, so the log
            // shows its answer next to upgradeCost.
            try { festpreis = $"GetCostForScrapUpgrade(q{s.newQuality}, {s.newValue}) = {GlobalData.GetCostForScrapUpgrade(s.newQuality, s.newValue)}"; } catch (Exception) { }
            return $"{teil} | {neu} | {anzeige} | {festpreis} | Punkte {GlobalData.PlayerScraps}";
        }

        /// <summary>
        /// Harmony fills __originalMethod and __instance by parameter name. The outer catch
        /// swallows everything, so logging can never break the game's own call.
        /// </summary>
        private static void Vor(System.Reflection.MethodBase __originalMethod, ScrapUpgrade __instance)
        {
            try { MelonLogger.Msg("Aufwertprobe vor  " + __originalMethod.Name + ": " + Stand(__instance)); } catch (Exception) { }
        }

        private static void Nach(System.Reflection.MethodBase __originalMethod, ScrapUpgrade __instance)
        {
            try { MelonLogger.Msg("Aufwertprobe nach " + __originalMethod.Name + ": " + Stand(__instance)); } catch (Exception) { }
        }
    }
}
