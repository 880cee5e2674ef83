/*
 * Debug probe for the car wash. When switched on and in the workshop, it runs at most once per
 * unscaled second. Once per scene it logs how many wash and detailing tools exist. For every
 * CarLoader holding a car, it logs a status line only when that line differs from the last one
 * logged for the same place and car. SzeneGeladen clears this memory so everything is logged
 * afresh, and any exception switches the probe off.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnhollowerRuntimeLib;
using UnityEngine;

namespace CMS21_Multiplayer
{
    /// <summary>
    /// Zustandsanzeige fuer den Waschplatz: einmal je Sekunde, nur wenn sich im Anzeigewert
    /// etwas geaendert hat. Nur schauen.
    /// </summary>
    static class Waschprobe
    {
        /// <summary>
        /// Switch for the probe; set back to false when a tick throws.
        /// </summary>
        public static bool An;
        static float naechste;
        /// <summary>
        /// Key "placeNo/carToLoad" mapped to the last logged status text.
        /// </summary>
        static readonly Dictionary<string, string> zuletzt = new Dictionary<string, string>();
        static bool werkzeugeGemeldet;

        public static void SzeneGeladen()
        {
            zuletzt.Clear();
            werkzeugeGemeldet = false;
        }

        /// <summary>
        /// Returns the object count, 0 when the lookup gives null, and -1 when it throws, so the
        /// log tells these cases apart.
        /// </summary>
        static int Anzahl<T>() where T : UnityEngine.Object
        {
            try { return UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<T>())?.Length ?? 0; }
            catch (Exception) { return -1; }
        }

        public static void Tick()
        {
            // The 1-second throttle uses unscaled time, so it keeps running while the game is
            // paused.
            if (!An || !Spiel.InWerkstatt || Time.unscaledTime < naechste) return;
            naechste = Time.unscaledTime + 1f;
            try
            {
                if (!werkzeugeGemeldet)
                {
                    werkzeugeGemeldet = true;
                    MelonLogger.Msg($"Waschprobe: Werkzeuge - CarWashLogic {Anzahl<CarWashLogic>()}x, " +
                                    $"InteriorDetailingToolkitLogic {Anzahl<InteriorDetailingToolkitLogic>()}x");
                }
                var cars = UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<CarLoader>());
                foreach (var o in cars)
                {
                    var cl = o.TryCast<CarLoader>();
                    // Empty places are skipped.
                    if (cl == null || string.IsNullOrEmpty(cl.carToLoad)) continue;
                    string schluessel = $"{cl.placeNo}/{cl.carToLoad}";
                    // drei Nachkommastellen, damit kleine Schwankungen nicht als Aenderung gelten
                    string was = $"Staub {cl.GetDustValue():0.000}, Glanz {cl.GetWashFactorValue():0.000}, " +
                                 $"waschen noetig {cl.NeedToWashCar()}, " +
                                 $"innen {cl.GetInteriorCondition():0.000}, Details {cl.GetDetailsCondition():0.000}, " +
                                 $"Innenreinigung kostet {cl.GetInteriorDetailingCost()}";
                    // On the first sighting vorher is null, and the log shows "-" for it.
                    if (zuletzt.TryGetValue(schluessel, out string vorher) && vorher == was) continue;
                    zuletzt[schluessel] = was;
                    MelonLogger.Msg($"Waschprobe: placeNo {cl.placeNo} {cl.carToLoad}: {was} (vorher {vorher ?? "-"}), " +
                                    $"Konto {Spiel.Geld}");
                }
            }
            catch (Exception e) { MelonLogger.Warning($"Waschprobe: {e.Message}"); An = false; }
        }
    }
}
