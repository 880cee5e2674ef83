/*
 * Lets customer orders prefer a configured brand. Harmony puts a prefix and a postfix around
 * OrderGenerator.GenerateNewJob to set and clear a per-thread flag. A postfix on
 * CarBundleLoader.GetAllAvailableCars acts only while that flag is set, and only on the first
 * call. With a one-in-five chance it replaces the returned list with free cars of the chosen
 * brand. If either method is not found, nothing is patched.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using MelonLoader;

namespace CMS21_Multiplayer
{
    /// <summary>
    /// Kundenauftraege: bei etwa jedem fuenften neuen Auftrag wird die Liste der angebotenen Autos
    /// (CarBundleLoader.GetAllAvailableCars) auf freie Autos der Wunschmarke eingeschraenkt; gibt es
    /// keine, bleibt der Auftrag wie vom Spiel gewuerfelt.
    /// </summary>
    static class Wunschauftraege
    {
        /// <summary>Jeder wievielte Auftrag bekommt die Wunschmarke.</summary>
        const int JederWievielte = 5;
        static readonly System.Random zufall = new System.Random();
        /// <summary>
        /// Per-thread flag, so list requests on other threads or outside order generation pass
        /// through unchanged.
        /// </summary>
        [ThreadStatic] static bool inErzeugung;

        public static void Starten(Harmony harmony)
        {
            // Both lookups match only the public, parameterless instance overload.
            var gen = typeof(OrderGenerator).GetMethod("GenerateNewJob", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
            var liste = typeof(CarBundleLoader).GetMethod("GetAllAvailableCars", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
            if (gen == null || liste == null)
            {
                MelonLogger.Warning("Kundenaufträge: GenerateNewJob/GetAllAvailableCars nicht gefunden - Wunschmarke aus.");
                return;
            }
            // die Liste wird nur innerhalb von GenerateNewJob und nur beim ersten Abruf eingeschraenkt
            harmony.Patch(gen, prefix: new HarmonyMethod(typeof(Wunschauftraege).GetMethod("VorErzeugen", BindingFlags.Static | BindingFlags.NonPublic)),
                          postfix: new HarmonyMethod(typeof(Wunschauftraege).GetMethod("NachErzeugen", BindingFlags.Static | BindingFlags.NonPublic)));
            harmony.Patch(liste, postfix: new HarmonyMethod(typeof(Wunschauftraege).GetMethod("NachListe", BindingFlags.Static | BindingFlags.NonPublic)));
            MelonLogger.Msg($"Kundenaufträge: Wunschmarke bereit{(Konfig.WunschAuftraege ? $" ({Konfig.Wunschmarke})." : " (aus).")}");
        }

        static void VorErzeugen() => inErzeugung = true;
        /// <summary>
        /// Clears the flag even when the generator never asked for the list.
        /// </summary>
        static void NachErzeugen() => inErzeugung = false;

        static void NachListe(ref Il2CppSystem.Collections.Generic.List<CarsIdWithConfig> __result)
        {
            if (!inErzeugung) return;
            // Cleared before any check, so a second request within the same order gets the game's
            // full list.
            inErzeugung = false;
            try
            {
                string marke = Konfig.Wunschmarke;
                // An empty brand turns the feature off, just like the config switch.
                if (!Konfig.WunschAuftraege || marke.Length == 0 || __result == null || __result.Count == 0) return;
                if (BauRennen.Gesperrt("F9")) return;
                // Next(5) returns 0 to 4, so only about one order in five is affected.
                if (zufall.Next(JederWievielte) != 0) return;
                // Autos, die schon in Auftraegen stehen, kommen nicht in Frage
                var belegt = new HashSet<string>();
                // Collects the carFile of every job in both lists; null lists and null jobs are
                // skipped.
                void merken(Il2CppSystem.Collections.Generic.List<Job> jobs)
                {
                    for (int i = 0; jobs != null && i < jobs.Count; i++)
                        if (jobs[i] != null) belegt.Add(jobs[i].carFile);
                }
                var gen0 = Spiel.AuftragsGenerator();
                merken(gen0?.Jobs);
                merken(gen0?.selectedJobs);
                var passend = new Il2CppSystem.Collections.Generic.List<CarsIdWithConfig>();
                for (int i = 0; i < __result.Count; i++)
                {
                    var c = __result[i];
                    // A car qualifies only if it is not already in an order, matches the brand and
                    // passes Schrottplatz.Zaehlt against the full list.
                    if (c != null && !belegt.Contains(c.CarID) && Schrottplatz.Marke(c.CarID) == marke && Schrottplatz.Zaehlt(c.CarID, __result)) passend.Add(c);
                }
                if (passend.Count == 0)
                {
                    MelonLogger.Msg($"Kundenaufträge: keine freie {marke} in der Liste ({__result.Count}) - Auftrag wie vom Spiel.");
                    return;
                }
                MelonLogger.Msg($"Kundenaufträge: dieser Auftrag aus {passend.Count} {marke} (statt {__result.Count} Autos).");
                // Assigning through the ref parameter makes the game use the filtered list; on an
                // exception the original list stays.
                __result = passend;
            }
            catch (Exception e) { MelonLogger.Warning("Kundenaufträge: " + e.Message); }
        }
    }
}
