/*
 * Logs a one-line snapshot of each loaded car in the workshop scene: wheel and headlamp alignment,
 * factory colour, dust and condition values, missing fluids, oil, unmounted mechanical and body
 * parts, and license plates. Messen is the entry point. It does nothing unless An is set and
 * Spiel.InWerkstatt holds, skips loaders whose carToLoad is empty, and passes each remaining
 * CarLoader to Werte for formatting. Every single read inside Werte goes through F, so a getter
 * that throws only spoils its own field and the rest of the line is still logged.
 */
using MelonLoader;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CMS21_Multiplayer
{
    // Ausrichtung von Raedern und Scheinwerfern, Waschzustand, Werksfarbe, Schilder,
    // Fluessigkeiten und ausgebaute Teile - in jeder Werkstattszene, also auch beim Kunden.
    internal static class Gruppe2probe
    {
        /// <summary>
        /// Switch for the probe; while false, Messen returns at once.
        /// </summary>
        public static bool An;

        /// <summary>
        /// Runs the delegate inside try. Floats get three decimals (0.5f gives "0.500"), null gives
        /// "null", and a thrown exception gives "?" plus its type name, such as
        /// "?NullReferenceException".
        /// </summary>
        private static string F(Func<object> wert)
        {
            try
            {
                object o = wert();
                return o is float f ? f.ToString("0.000") : o?.ToString() ?? "null";
            }
            catch (Exception e) { return "?" + e.GetType().Name; }
        }

        // alle CarLoader - an denen, die gerade geladen sind, wird geschraubt
        public static void Messen(string anlass)
        {
            if (!An || !Spiel.InWerkstatt) return;
            foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(UnhollowerRuntimeLib.Il2CppType.Of<CarLoader>()))
            {
                CarLoader c = o.TryCast<CarLoader>();
                // A loader with an empty carToLoad has no car to report and is skipped.
                if (c == null || string.IsNullOrEmpty(c.carToLoad)) continue;
                try
                {
                    MelonLogger.Msg($"Gruppe2-Probe ({anlass}) {c.carToLoad} placeNo {c.placeNo}{(c.customerCar ? " (Kunde)" : "")}: {Werte(c)}");
                }
                catch (Exception e)
                {
                    // This catch only covers the log call itself, because Werte already turns each
                    // failing field into text.
                    MelonLogger.Warning($"Gruppe2-Probe {c.carToLoad}: {e.Message}");
                }
            }
        }

        private static string Werte(CarLoader c)
        {
            List<string> zeilen = new List<string>();
            zeilen.Add("Raeder korrekt " + F(() => c.WheelsAlignment.IsCorrect())
                + " (FL " + F(() => c.WheelsAlignment.FL) + " FR " + F(() => c.WheelsAlignment.FR)
                + " RL " + F(() => c.WheelsAlignment.RL) + " RR " + F(() => c.WheelsAlignment.RR) + ")");
            zeilen.Add("Lampe L korrekt " + F(() => c.HeadlampLeftAlignment.IsCorrect()) + " R korrekt "
                + F(() => c.HeadlampRightAlignment.IsCorrect()));
            zeilen.Add("Werksfarbe " + F(() => c.CarIsInFactoryColor()));
            zeilen.Add("Staub " + F(() => c.GetDustValue()) + " Glanz " + F(() => c.GetWashFactorValue())
                + " Details " + F(() => c.GetDetailsCondition()) + " innen " + F(() => c.GetInteriorCondition()));
            zeilen.Add("Fluessigkeiten " + F(() =>
            {
                List<AutoZerlegen.Fuellung> aufzu = AutoZerlegen.Aufzufuellen(c);
                // Each pending fluid is printed as 1 minus its Dazu value, so a Dazu of 0.25
                // appears as 0.75; an empty list prints "alle voll".
                return aufzu.Count == 0 ? "alle voll" : string.Join(", ", aufzu.Select(x => $"{x.Name} {1f - x.Dazu:0.00}"));
            }));
            zeilen.Add("Oel Stand " + F(() => c.FluidsData.Oil.Level) + " Zustand " + F(() => c.FluidsData.Oil.Condition));
            zeilen.Add("Mechanik aus " + F(() =>
            {
                // The part script cache is built first and then read. Entries flagged IsUnmounted
                // are counted, while null entries or a null cache add nothing.
                c.CachePartScripts();
                var ps = c.GetPartScriptCache();
                int z = 0;
                for (int i = 0; ps != null && i < ps.Length; i++)
                    if (ps[i] != null && ps[i].IsUnmounted) z++;
                return z;
            }));
            zeilen.Add("Karosserie aus " + F(() =>
            {
                List<string> aus = new List<string>();
                var ls = c.GetCarParts();
                for (int i = 0; ls != null && i < ls.Count; i++)
                {
                    var p = ls[i];
                    // License plates are left out here because the Schilder segment reports them.
                    // Only parts that AutoZerlegen.InTeileliste accepts are counted.
                    if (p != null && p.Unmounted && !p.name.StartsWith("license_plate")
                        && AutoZerlegen.InTeileliste(c, p, out _))
                        aus.Add(p.name);
                }
                // At most eight names are listed. With ten unmounted parts the text is "10 (" plus
                // the first eight names plus ", …)".
                return aus.Count == 0 ? "0" : $"{aus.Count} ({string.Join(", ", aus.Take(8))}{(aus.Count > 8 ? ", …" : "")})";
            }));
            zeilen.Add("Schilder " + F(() =>
            {
                List<string> stellen = new List<string>();
                var ls = c.GetCarParts();
                for (int i = 0; ls != null && i < ls.Count; i++)
                    if (ls[i] != null && ls[i].name.StartsWith("license_plate"))
                        stellen.Add(ls[i].name + " " + (ls[i].Unmounted ? "AUS" : "dran"));
                var d = c.LicensePlatesData;
                return (stellen.Count == 0 ? "keine Stellen" : string.Join(", ", stellen))
                    + $" | vorne '{d.LicensePlateNumberFront}' ({d.LicensePlateFrontTex}) hinten '"
                    + $"{d.LicensePlateNumberRear}' ({d.LicensePlateRearTex}) Werk '"
                    + $"{(d.FactoryLicensePlateNumber ?? "").Trim()}'";
            }));
            // The segments are joined with " | " into one log line.
            return string.Join(" | ", zeilen);
        }
    }
}
