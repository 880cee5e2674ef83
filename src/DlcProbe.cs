/*
 * When An is set, Messen runs once and writes a tab-separated report of DLCs and car models to a
 * file named by the time in UserData. It finds the CarBundleLoader and PlatformManager in the
 * scene and writes one "dlc" line per DLC. It then groups GetAllAvailableCars by CarID and writes
 * one "auto" line per model in CarNamesData, including those grouped versions. Most single queries
 * catch their own exceptions and write "?" plus the exception type name, so one failing call does
 * not stop the report.
 */
using System;
using System.Text;
using CMS.Platforms;
using MelonLoader;
using UnhollowerBaseLib;
using UnhollowerRuntimeLib;
using UnityEngine;

namespace CMS21_Multiplayer
{
    // Schreibt DLCs und Modelle mit ihren Versionen in eine Probe-Datei.
    internal static class DlcProbe
    {
        public static bool An;
        private static bool fertig;

        public static void Messen()
        {
            // fertig is set before any work, so a missing loader or an exception also prevents a
            // second run.
            if (!An || fertig) return;
            fertig = true;
            try
            {
                // FindObjectOfType with Il2CppType plus TryCast yields null when no such object
                // exists or the cast fails.
                CarBundleLoader loader = UnityEngine.Object.FindObjectOfType(Il2CppType.Of<CarBundleLoader>())?.TryCast<CarBundleLoader>();
                PlatformManager plattform = UnityEngine.Object.FindObjectOfType(Il2CppType.Of<PlatformManager>())?.TryCast<PlatformManager>();
                if (loader == null) { MelonLogger.Msg("DLC-Probe: kein CarBundleLoader"); return; }

                StringBuilder bericht = new StringBuilder();
                try
                {
                    // Without a platform manager or DLC list the loop is skipped and no "dlc"
                    // lines are written.
                    var liste = plattform?.GetDLCSystem()?.DLCs;
                    for (int i = 0; liste != null && i < liste.Length; i++)
                    {
                        DLC dlc = liste[i];
                        if (dlc == null) continue;
                        string installiert;
                        try { installiert = plattform.IsDLCInstalled((int)dlc.Index).ToString(); }
                        catch (Exception e) { installiert = "?" + e.GetType().Name; }
                        bericht.AppendLine($"dlc\t{dlc.Index}\t{dlc.Name}\tOwned={dlc.Owned}\tInstalled={installiert}\t{dlc.ProductId}");
                    }
                }
                catch (Exception e) { bericht.AppendLine("dlc\t?\t" + e.Message); }

                // Maps CarID to "ConfigVersion/DLC" entries; a car listed several times collects
                // several entries.
                var verfuegbar = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>();
                try
                {
                    var alle = loader.GetAllAvailableCars();
                    for (int i = 0; alle != null && i < alle.Count; i++)
                    {
                        var c = alle[i];
                        if (c == null || string.IsNullOrEmpty(c.CarID)) continue;
                        System.Collections.Generic.List<string> l;
                        if (!verfuegbar.TryGetValue(c.CarID, out l)) verfuegbar[c.CarID] = l = new System.Collections.Generic.List<string>();
                        l.Add(c.ConfigVersion + "/" + c.DLC);
                    }
                }
                catch (Exception e) { bericht.AppendLine("verfuegbar\t?\t" + e.Message); }

                // Failures while reading this list are not caught here; they reach the outer
                // catch, which only logs a warning, and no file is written.
                Il2CppSystem.Collections.Generic.List<CarConfigData> modelle = loader.CarNamesData;
                for (int i = 0; modelle != null && i < modelle.Count; i++)
                {
                    CarConfigData c = modelle[i];
                    if (c == null) continue;
                    string istMod, installiert = "-", dlcOk;
                    try { istMod = loader.IsModCar(c.CarID).ToString(); } catch (Exception e) { istMod = "?" + e.GetType().Name; }
                    try { dlcOk = loader.CheckHaveDLCForCar(c.CarID).ToString(); } catch (Exception e) { dlcOk = "?" + e.GetType().Name; }
                    // Installation is queried only for models with a DLC number above 0 and a
                    // platform manager; otherwise it stays "-".
                    if (c.DLC > 0 && plattform != null) try { installiert = plattform.IsDLCInstalled(c.DLC).ToString(); } catch (Exception e) { installiert = "?" + e.GetType().Name; }
                    // A null CarID looks up "", which is never a key because empty IDs were
                    // skipped, so it shows "-".
                    verfuegbar.TryGetValue(c.CarID ?? "", out var versionen);
                    bericht.AppendLine($"auto\t{c.CarID}\t{c.CarName}\t{c.FileType}\tDLC={c.DLC}\tinstalliert={installiert}\tIsModCar={istMod}\t" +
                                       $"CheckHaveDLC={dlcOk}\tConfigs={c.AmountOfConfigs}\tverfuegbar={(versionen == null ? "-" : string.Join(",", versionen))}\t{c.PathToFile}");
                }

                string pfad = System.IO.Path.Combine(MelonUtils.UserDataDirectory, $"DlcProbe_{DateTime.Now:HHmmss}.txt");
                System.IO.File.WriteAllText(pfad, bericht.ToString());
                // The model count falls back to 0 when CarNamesData is null.
                MelonLogger.Msg($"DLC-Probe: {modelle?.Count ?? 0} Modelle, {verfuegbar.Count} verfuegbar -> {pfad}");
            }
            catch (Exception e)
            {
                MelonLogger.Warning("DLC-Probe: " + e.Message);
            }
        }
    }
}
