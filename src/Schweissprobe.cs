using System;
using MelonLoader;
using UnityEngine;

namespace CMS21_Multiplayer
{
    /// <summary>
    /// Probe fuer das Schweissgeraet: schweisst die Karosserie des Autos auf Hebebuehne 1 auf
    /// Knopfdruck (UseWelder) und meldet einmal je Sekunde, wenn sich Zustand oder Delle der
    /// Rohkarosse aendern.
    /// </summary>
    internal static class Schweissprobe
    {
        public static bool An;
        private const int Platz = 3;
        private static float naechste;
        private static string zuletzt;

        /// <summary>Frische Probe fuer die neu geladene Werkstatt.</summary>
        public static void SzeneGeladen()
        {
            zuletzt = null;
        }

        private static string Stand(CarLoader car, CarPart body)
        {
            return $"{car.carToLoad}: Zustand {body.Condition:0.000}, Struktur {body.StructureCondition:0.000}, " +
                $"Delle {body.Dent:0.000}, Schweissen kostet {car.GetWelderCost()}, Konto {Spiel.Geld}";
        }

        /// <summary>
        /// Schweisst auf Hebebuehne 1, mit <c>delle</c> wird die Delle vorher auf 1 gesetzt wie im
        /// Schript. Bezahlt wird hier nichts: das Log zeigt, ob das Spiel selbst abbucht.
        /// </summary>
        public static void Schweissen(bool delle)
        {
            try
            {
                CarLoader car = Spiel.AutoAufStellplatz(Platz);
                if (car == null) { Tausch.Meldung = "Probe: kein Auto auf Hebebühne 1."; return; }
                CarPart body = car.GetCarPart("body");
                if (body == null || body.Unmounted) { Tausch.Meldung = "Probe: keine Rohkarosse am Auto."; return; }
                string vorher = Stand(car, body);
                if (delle) car.SetDent(body, 1f);
                car.UseWelder();
                string nachher = Stand(car, body);
                MelonLogger.Msg($"Schweissprobe {(delle ? "Delle + UseWelder" : "UseWelder")}: vorher {vorher} | nachher {nachher}");
                Tausch.Meldung = "Probe Schweissen: " + nachher;
            }
            catch (Exception e) { MelonLogger.Warning($"Schweissprobe: {e.Message}"); }
        }

        public static void Tick()
        {
            // Nur in der Werkstatt und hoechstens einmal je Sekunde.
            if (!An || !Spiel.InWerkstatt || Time.unscaledTime < naechste) return;
            naechste = Time.unscaledTime + 1f;
            try
            {
                CarLoader car = Spiel.AutoAufStellplatz(Platz);
                CarPart body = car?.GetCarPart("body");
                string jetzt = body == null ? "kein Auto mit Rohkarosse" : Stand(car, body);
                if (jetzt == zuletzt) return;
                MelonLogger.Msg($"Schweissprobe: Hebebühne 1 {jetzt} (vorher {zuletzt ?? "-"})");
                zuletzt = jetzt;
            }
            catch (Exception e) { MelonLogger.Warning($"Schweissprobe: {e.Message}"); An = false; }
        }
    }
}
