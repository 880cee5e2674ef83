/*
 * Lets a car fetched from the parking garage go into a chosen workshop bay. Starten puts a prefix
 * that records the fetch time on the game's fetch methods, and a postfix on the game's free-place
 * lookup. If that lookup runs within 30 seconds of a fetch while Wunsch is set and the "parkhaus"
 * addon is on, the postfix replaces the returned transform with the wished bay's transform. The
 * wish is used up on that attempt whether or not the bay is free. Weiter and Belegt let callers
 * step through the nine bays and offer only free ones.
 */
using System;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using UnityEngine;

namespace CMS21_Multiplayer
{
    // Parkhaus: ein geholtes Auto kann in eine gewünschte Bucht der Werkstatt.
    internal static class ParkhausBucht
    {
        // Die neun Buchten der Werkstatt, in fester Reihenfolge.
        public static readonly CarPlace[] Alle = new CarPlace[]
        {
            CarPlace.GARAGE_PLACE1, CarPlace.GARAGE_PLACE2, CarPlace.GARAGE_PLACE3,
            CarPlace.FLOOR_1, CarPlace.FLOOR_2,
            CarPlace.PAINT_PLACE, CarPlace.ENGINE_BENCH, CarPlace.DIAG, CarPlace.WASH
        };
        // Bucht, in die das nächste geholte Auto soll.
        public static CarPlace? Wunsch = null;
        /// <summary>
        /// Seconds after a fetch during which a free-place lookup still counts as part of that
        /// fetch. It is measured against Time.unscaledTime.
        /// </summary>
        private const float HolenFenster = 30f;
        /// <summary>
        /// Starts at -100 so that near game start the gap is at least 100 seconds, which is more
        /// than the window. No lookup can then be mistaken for a fetch.
        /// </summary>
        private static float holtSeit = -100f;

        /// <summary>
        /// Display name used in log text and on-screen messages. Values outside the nine bays fall
        /// back to the enum name.
        /// </summary>
        public static string Name(CarPlace b)
        {
            switch (b)
            {
                case CarPlace.GARAGE_PLACE1: return "Einfahrt 1";
                case CarPlace.GARAGE_PLACE2: return "Einfahrt 2";
                case CarPlace.GARAGE_PLACE3: return "Einfahrt 3";
                case CarPlace.FLOOR_1: return "Hebebühne 1";
                case CarPlace.FLOOR_2: return "Hebebühne 2";
                case CarPlace.PAINT_PLACE: return "Lackiererei";
                case CarPlace.ENGINE_BENCH: return "Prüfstand";
                case CarPlace.DIAG: return "Diagnosestrecke";
                case CarPlace.WASH: return "Waschanlage";
                default: return b.ToString();
            }
        }
        public static bool Belegt(CarPlace b)
        {
            // If there is no CarLoaderPlaces instance, or the query throws, the bay counts as
            // occupied. Weiter then skips a bay whose state cannot be read.
            try { return CarLoaderPlaces.Get()?.GetOccupied(b) ?? true; } catch { return true; }
        }

        // Die nächste freie Bucht nach der angegebenen (ohne Angabe: ab der ersten).
        public static CarPlace? Weiter(CarPlace? jetzt)
        {
            // Example: with jetzt set to FLOOR_1 (index 3), the search starts at FLOOR_2 (index
            // 4). A value not in Alle gives IndexOf -1, so the search starts at 0. There is no
            // wrap-around: past the last free bay the result is null.
            int von = jetzt == null ? 0 : Array.IndexOf(Alle, jetzt.Value) + 1;
            for (int i = von; i < Alle.Length; i++)
                if (!Belegt(Alle[i])) return Alle[i];
            return null;
        }

        // Beim Holen aus dem Parkhaus wird der Zeitpunkt gemerkt; fragt das
        // Spiel kurz danach nach einem freien Platz, bekommt es die Wunschbucht.
        public static void Starten(Harmony harmony)
        {
            // Both the static and instance flags are given, so the lookup finds the method either
            // way. If either required method is missing, nothing is patched and the feature stays
            // off.
            var frei = typeof(CarLoaderPlaces).GetMethod("GetFreePlace",
                BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance);
            var holen = typeof(CMS.UI.Windows.ParkingManagementWindow)
                .GetMethod("MoveCarFromParking",
                    BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance);
            if (frei == null || holen == null)
            {
                MelonLogger.Warning("Parkhaus-Bucht: Spielfunktion fehlt - aus.");
                return;
            }
            harmony.Patch(holen, prefix: new HarmonyMethod(typeof(ParkhausBucht)
                .GetMethod(nameof(VorHolen), BindingFlags.Static | BindingFlags.NonPublic)));
            // A second fetch path gets the same prefix. This one is optional: if it is missing, it
            // is simply not patched.
            var holenHash = typeof(ParkingManager).GetMethod("MoveCarToGarage",
                BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance);
            if (holenHash != null)
                harmony.Patch(holenHash, prefix: new HarmonyMethod(typeof(ParkhausBucht)
                    .GetMethod(nameof(VorHolen), BindingFlags.Static | BindingFlags.NonPublic)));
            // It has to be a postfix so it runs after the game chose a place and can overwrite
            // that choice.
            harmony.Patch(frei, postfix: new HarmonyMethod(typeof(ParkhausBucht)
                .GetMethod(nameof(NachFreieBucht), BindingFlags.Static | BindingFlags.NonPublic)));
            MelonLogger.Msg("Parkhaus-Bucht: bereit.");
        }

        private static void VorHolen()
        {
            try { holtSeit = Time.unscaledTime; } catch { }
        }

        /// <summary>
        /// __result is the transform the game picked; assigning it changes where the fetched car is
        /// placed.
        /// </summary>
        private static void NachFreieBucht(ref Transform __result)
        {
            try
            {
                // Example: a fetch at 100 s and a lookup at 125 s gives a gap of 25, which goes
                // on. A lookup at 131 s gives 31 and returns early, keeping the game's choice and
                // leaving Wunsch set.
                if (Wunsch == null || Time.unscaledTime - holtSeit > HolenFenster
                    || !Funktionen.AddonAn("parkhaus")) return;
                CarPlace b = Wunsch.Value;
                // Both are reset before the occupancy check. A wish that fails here is not applied
                // to a later car.
                Wunsch = null;
                holtSeit = -100f;
                var places = CarLoaderPlaces.Get();
                Transform ziel = (places == null || places.GetOccupied(b))
                    ? null : places.GetPlaceTransform(b);
                // In this case __result stays untouched, so the game's own free place is used.
                if (ziel == null)
                {
                    MelonLogger.Msg($"Parkhaus-Bucht: {b} belegt - erste freie Bucht.");
                    Oberflaeche.Band("Parkhaus",
                        $"{Name(b)} ist belegt – das Auto kommt in die erste freie Bucht.", 8f);
                    return;
                }
                __result = ziel;
                MelonLogger.Msg($"Parkhaus-Bucht: geholtes Auto nach {b}.");
                Oberflaeche.Band("Parkhaus", $"Das Auto kommt auf {Name(b)}.", 8f);
            }
            catch (Exception e) { MelonLogger.Warning($"Parkhaus-Bucht: {e.Message}"); }
        }
    }
}
