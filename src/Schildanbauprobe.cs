/*
 * Logs the licence-plate state of every loaded car, and the plate items in the inventory, while
 * the probe is on and the player is in the workshop. Shift+F3 mounts the first inventory plate
 * onto the first empty plate slot of the car at place 3. Tick drives everything: it handles the
 * key, writes a forced full dump two seconds after a successful test mount, and once per second
 * logs only the lines whose text differs from the last one logged. The last logged text is kept in
 * the shared dictionary zuletzt, under "model@place" for each car and "inventar" for the
 * inventory. Auto and Inventar build the one-line descriptions and guard each game access, so a
 * failing property shows "?" instead of dropping the whole line.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace CMS21_Multiplayer
{
    /// <summary>
    /// Schreibt ins Log, wie die Kennzeichen der Autos und die Schilder im Inventar stehen,
    /// sobald sich etwas ändert. Der Testanbau benutzt die echten Funktionen:
    ///  CarLoader.SetNewLicensePlateNumber + CarLoader.ChangeLicencePlateTexture +
    ///  CarLoader.SetCondition, dann CarLoader.TakeOnCarPartFromSave und
    ///  CarLoader.UpdateCarBodyPart.
    /// Steuerung: Shift+F3.
    /// </summary>
    internal static class Schildanbauprobe
    {
        /// <summary>
        /// Master switch; Tick returns at once while it is false.
        /// </summary>
        public static bool An;

        /// <summary>
        /// Unscaled time at which the next change check is due; it starts at 0, so the first tick
        /// checks at once.
        /// </summary>
        private static float naechste;
        /// <summary>
        /// Entries are never removed, so a car that leaves keeps its old line here, and it is
        /// logged again only if its text changes.
        /// </summary>
        private static readonly Dictionary<string, string> zuletzt = new Dictionary<string, string>();

        /// <summary>
        /// Set only after a mount that really took; Tick logs this car once in the delayed dump and
        /// then clears it.
        /// </summary>
        private static CarLoader testAuto;
        private static CarPart testStelle;
        private static string testVorlage;
        private static string testText;
        private static bool testVorne;
        /// <summary>
        /// -1 means no delayed dump is pending; a positive value is the unscaled time when Tick
        /// writes it.
        /// </summary>
        private static float nachTestUm = -1f;

        /// <summary>
        /// Builds one line per car: the plate data record, then every part whose name starts with
        /// "license_plate", with its unmounted flag, its condition to two decimals, its TunedID and
        /// whether its handle is active.
        /// </summary>
        private static string Auto(CarLoader c)
        {
            var zeile = new System.Text.StringBuilder();
            try
            {
                var d = c.LicensePlatesData;
                // Reading the data record is guarded, so an exception here becomes "Daten ?" plus
                // the message and the parts are still listed.
                zeile.Append("Daten vorne '" + d.LicensePlateNumberFront + "'/" + d.LicensePlateFrontTex
                    + " hinten '" + d.LicensePlateNumberRear + "'/" + d.LicensePlateRearTex
                    + " werk " + d.FactoryLicensePlateNumber);
            }
            catch (Exception x) { zeile.Append("Daten ?" + x.Message); }

            var teile = c.GetCarParts();
            // A null part list leaves only the data part in the line.
            for (int i = 0; teile != null && i < teile.Count; i++)
            {
                var p = teile[i];
                if (p == null || !p.name.StartsWith("license_plate")) continue;
                string sichtbar;
                try { sichtbar = p.handle == null ? "kein handle" : p.handle.activeSelf.ToString(); }
                catch (Exception) { sichtbar = "?"; }
                zeile.Append(string.Format(" | {0}: aus {1} Zustand {2:0.00} TunedID '{3}' sichtbar {4}",
                    p.name, p.Unmounted, p.Condition, p.TunedID, sichtbar));
            }
            return zeile.ToString();
        }

        /// <summary>
        /// Returns the plate items as "#UID template/'text' condition" joined by commas, or "keine"
        /// when there is no inventory or it holds no plate.
        /// </summary>
        private static string Inventar()
        {
            var liste = Spiel.Inventar()?.GetItems();
            var teile = new List<string>();
            for (int i = 0; liste != null && i < liste.Count; i++)
            {
                var e = liste[i];
                if (e == null || e.ID != Schilder.TeilId) continue;
                string daten;
                try
                {
                    var lp = e.LPData;
                    daten = lp == null ? "ohne LPData" : lp.Name + "/'" + lp.Custom + "'";
                }
                catch (Exception x) { daten = "?" + x.Message; }
                teile.Add(string.Format("#{0} {1} {2:0.00}", e.UID, daten, e.Condition));
            }
            return teile.Count == 0 ? "keine" : string.Join(", ", teile);
        }

        public static void Tick()
        {
            if (!An || !Spiel.InWerkstatt) return;
            // GetKeyDown is true only in the frame of the press, so holding the keys starts one
            // test, not one per frame.
            if (Input.GetKeyDown(KeyCode.F3) && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)))
                Testanbau();

            // Checked before the one-second throttle, so the delayed dump is not held back by it.
            if (nachTestUm > 0f && Time.unscaledTime >= nachTestUm)
            {
                nachTestUm = -1f;
                Alles("2 s nach Testanbau", true);
                // The car may have been destroyed in the two seconds, so a failure is only logged
                // as a warning.
                try { MelonLogger.Msg("Schild-Probe 2 s danach: " + Auto(testAuto)); }
                catch (Exception x) { MelonLogger.Warning("Schild-Probe nachher: " + x.Message); }
                testAuto = null;
            }

            if (Time.unscaledTime < naechste) return;
            // For example, a check at 10.3 s sets the next one to 11.3 s.
            naechste = Time.unscaledTime + 1f;
            Alles("Aenderung", false);
        }

        /// <summary>
        /// With immer false, a line is written only if its text differs from the stored one; with
        /// immer true, every line is written.
        /// </summary>
        private static void Alles(string anlass, bool immer)
        {
            try
            {
                foreach (var x in UnityEngine.Object.FindObjectsOfType(UnhollowerRuntimeLib.Il2CppType.Of<CarLoader>()))
                {
                    var c = x.TryCast<CarLoader>();
                    // Loaders with no car to load are empty places and are skipped.
                    if (c == null || string.IsNullOrEmpty(c.carToLoad)) continue;
                    string kennung = string.Format("{0}@{1}", c.carToLoad, c.placeNo);
                    string text = Auto(c);
                    string alt;
                    if (!immer && zuletzt.TryGetValue(kennung, out alt) && alt == text) continue;
                    // Stored even when immer forced the log, so the next change check compares
                    // against this text.
                    zuletzt[kennung] = text;
                    MelonLogger.Msg("Schild-Probe [" + anlass + "] " + kennung + ": " + text);
                }
                string inv = Inventar();
                string altInv;
                if (immer || !zuletzt.TryGetValue("inventar", out altInv) || altInv != inv)
                {
                    MelonLogger.Msg("Schild-Probe [" + anlass + "] Inventar: " + inv);
                    zuletzt["inventar"] = inv;
                }
            }
            catch (Exception e) { MelonLogger.Warning("Schild-Probe: " + e.Message); }
        }

        /// <summary>
        /// Baut das erste Inventarschild an die erste leere Schildstelle des Autos auf der
        /// Hebebühne, mit den echten Funktionen. Sitzt es, wird es aus dem Inventar genommen
        /// und 2 s später noch einmal alles ins Log geschrieben.
        /// </summary>
        private static void Testanbau()
        {
            try
            {
                // Without a car at place 3, the test stops with a log line and changes nothing.
                var a = Spiel.AutoAufStellplatz(3);
                if (a == null) { MelonLogger.Msg("Schild-Probe Testanbau: kein Auto auf Hebebuehne 1"); return; }
                var teile = a.GetCarParts();
                CarPart stelle = null;
                // Stops at the first unmounted plate part in list order.
                for (int i = 0; teile != null && i < teile.Count && stelle == null; i++)
                    if (teile[i] != null && teile[i].name.StartsWith("license_plate") && teile[i].Unmounted) stelle = teile[i];
                if (stelle == null) { MelonLogger.Msg("Schild-Probe Testanbau: keine leere Schildstelle"); return; }

                var inv = Spiel.Inventar();
                var liste = inv?.GetItems();
                Item schild = null;
                // Takes the first plate item in inventory order.
                for (int i = 0; liste != null && i < liste.Count && schild == null; i++)
                    if (liste[i] != null && liste[i].ID == Schilder.TeilId) schild = liste[i];
                if (schild == null) { MelonLogger.Msg("Schild-Probe Testanbau: kein Schild im Inventar"); return; }

                // Only slots whose name contains "front" count as front; every other plate slot is
                // treated as rear.
                bool vorne = stelle.name.Contains("front");
                var lp = schild.LPData;
                // An item without LPData gives an empty text and an empty template name.
                string text = lp == null ? "" : (lp.Custom ?? "").Trim();
                string vorlage = lp == null ? "" : (lp.Name ?? "");
                MelonLogger.Msg(string.Format("Schild-Probe Testanbau: {0} <- #{1} '{2}' {3} - vorher: {4}",
                    stelle.name, schild.UID, text, vorlage, Auto(a)));

                // An empty custom text falls back to the car's factory number.
                if (text.Length == 0) text = a.LicensePlatesData.FactoryLicensePlateNumber ?? "";
                a.SetNewLicensePlateNumber(text, vorne);
                // The log is written after each call, so it shows which call changed the data or
                // the parts.
                MelonLogger.Msg("Schild-Probe Testanbau: nach SetNewLicensePlateNumber: " + Auto(a));
                a.ChangeLicencePlateTexture(stelle, vorlage);
                MelonLogger.Msg("Schild-Probe Testanbau: nach ChangeLicencePlateTexture: " + Auto(a));
                a.SetCondition(stelle, schild.Condition);
                // The part is mounted by name only if the earlier calls did not already mount it.
                if (stelle.Unmounted)
                {
                    a.TakeOnCarPartFromSave(stelle.name);
                    a.UpdateCarBodyPart(stelle);
                    MelonLogger.Msg("Schild-Probe Testanbau: nach TakeOnCarPartFromSave: " + Auto(a));
                }
                // If the slot is still empty, the item stays in the inventory and no delayed dump
                // is scheduled.
                if (stelle.Unmounted) { MelonLogger.Msg("Schild-Probe Testanbau: Stelle noch leer - Schild bleibt im Inventar"); return; }
                // The item is deleted only after the mount is confirmed, so a failed attempt does
                // not lose the plate.
                inv.Delete(schild);
                testAuto = a; testStelle = stelle; testVorlage = vorlage; testText = text; testVorne = vorne;
                nachTestUm = Time.unscaledTime + 2f;
            }
            catch (Exception e) { MelonLogger.Warning("Schild-Probe Testanbau: " + e); }
        }
    }
}
