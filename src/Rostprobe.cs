/*
 * Diagnostic dumps that only act while the static switch An is true. Starten attaches a Harmony
 * postfix to two fill methods of the bench window; the postfix logs the item's values and the
 * window's currentItemInfo each time they run. Auto, Inventar and Werkstatt turn cars and
 * inventory items into tab-separated lines, and Schreiben saves each dump as a text file in
 * MelonLoader's UserData folder. The shared helper F reads every value through a delegate, so one
 * unreadable property becomes a marker instead of ending the dump.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using MelonLoader;
using UnhollowerRuntimeLib;
using CMS.UI.Windows;

namespace CMS21_Multiplayer
{
    // Die Probe fuer Rost, Delle und Zustand: schreibt Autos und Inventar in
    // Dateien unter UserData und belauscht die Werkbank. Schalter An, Standard aus.
    internal static class Rostprobe
    {
        /// <summary>
        /// Starten checks this only when it is called, while the dump methods check it on every
        /// call.
        /// </summary>
        public static bool An;

        // Haengt einen lesenden Postfix an FillItemData und
        // FillItemDataWithAnimation der Werkbank.
        public static void Starten(Harmony harmony)
        {
            if (!An) return;
            foreach (string name in new[] { "FillItemData", "FillItemDataWithAnimation" })
            {
                // Searches public and non-public instance methods; a name that is not found is
                // logged and skipped, and a failed patch does not stop the other one.
                var methode = typeof(RepairPartWindow).GetMethod(name,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (methode == null) { MelonLogger.Warning("Rost-Probe: RepairPartWindow." + name + " nicht gefunden."); continue; }
                try
                {
                    // Harmony fills the postfix parameters by name, so item must match the
                    // parameter name of the patched method.
                    harmony.Patch(methode, postfix: new HarmonyMethod(typeof(Rostprobe)
                        .GetMethod(nameof(NachWerkbank), BindingFlags.Static | BindingFlags.NonPublic)));
                    MelonLogger.Msg("Rost-Probe: belauscht RepairPartWindow." + name);
                }
                catch (Exception e) { MelonLogger.Warning("Rost-Probe: " + name + " nicht belauscht - " + e.Message); }
            }
        }

        /// <summary>
        /// The outer catch swallows everything, so a logging failure never reaches the game's call.
        /// </summary>
        private static void NachWerkbank(MethodBase __originalMethod, RepairPartWindow __instance, Item item)
        {
            try
            {
                string satz = "Rost-Probe Werkbank " + __originalMethod.Name + ": " + F(() => item.ID)
                    + " Zustand " + F(() => item.Condition) + " Delle " + F(() => item.Dent)
                    + " Reparaturen " + F(() => item.RepairAmount)
                    + " | useCondition " + F(() => __instance.useCondition)
                    + " Typ " + F(() => __instance.currentRepairType);
                try
                {
                    // Read separately, so a failure here only appends ? and the exception type
                    // while the item values are still logged.
                    var info = __instance.currentItemInfo;
                    satz += " | Info Zustand " + info.CurrentCondition.ToString("0.000") + " ok " + info.SuccessCondition.ToString("0.000") + " daneben " + info.FailCondition.ToString("0.000")
                        + " Delle " + info.DentCurrentCondition.ToString("0.000") + " ok " + info.DentSuccessCondition.ToString("0.000") + " daneben " + info.DentFailCondition.ToString("0.000")
                        + " Preis " + info.RepairCost + " sofort " + info.InstantRepair;
                }
                catch (Exception e) { satz += " | Info ?" + e.GetType().Name; }
                MelonLogger.Msg(satz);
            }
            catch (Exception) { }
        }

        private static string F(Func<object> wert)
        {
            // Runs the delegate inside try: floats get three decimals (0.5f becomes 0.500), null
            // becomes null, and an exception becomes ? plus its type name.
            try { var v = wert(); return v is float ? ((float)v).ToString("0.000") : (v?.ToString() ?? "null"); }
            catch (Exception e) { return "?" + e.GetType().Name; }
        }

        // Ein geladenes Auto: je Karosserieteil, Rad und Mechanikteil eine Zeile.
        public static void Auto(CarLoader car, string anlass)
        {
            if (!An || car == null) return;
            try
            {
                var sb = new StringBuilder();
                // Header first, then one tab-separated line per body part, wheel slot and
                // mechanical part.
                sb.AppendLine("# " + car.carToLoad + " placeNo " + car.placeNo + " - " + anlass);
                var teile = car.GetCarParts();
                for (int i = 0; teile != null && i < teile.Count; i++)
                {
                    var p = teile[i]; if (p == null) continue;
                    sb.AppendLine("karo\t" + p.name
                        + "\tTunedID=" + F(() => p.TunedID)
                        + "\tUnmounted=" + F(() => p.Unmounted)
                        + "\tCondition=" + F(() => p.Condition)
                        + "\tStructure=" + F(() => p.StructureCondition)
                        + "\tPaint=" + F(() => p.ConditionPaint)
                        + "\tToShow=" + F(() => p.ConditionToShow)
                        + "\tRust=" + F(() => p.OutsideRustEnabled)
                        + "\tDent=" + F(() => p.Dent)
                        + "\tQuality=" + F(() => p.Quality)
                        + "\tDust=" + F(() => p.Dust)
                        + "\tWash=" + F(() => p.WashFactor));
                }
                try
                {
                    var satz = car.WheelsData;
                    // Current and original wheel sets share one loop. An empty slot prints leer,
                    // and width 225, profile 45, size 17 print as 225/45 R17.
                    foreach (var (name, reifen) in new[] { ("rad", satz?.Wheels), ("werk", satz?.OriginalWheels) })
                    {
                        for (int i = 0; reifen != null && i < reifen.Length; i++)
                        {
                            var w = reifen[i];
                            sb.AppendLine(w == null ? name + "\t" + i + "\tleer"
                                : name + "\t" + i + "\t" + w.Rim + "\t" + w.Tire + "\t" + w.Width.ToString("0")
                                + "/" + w.Profile.ToString("0") + " R" + w.Size.ToString("0") + " ET " + w.ET);
                        }
                    }
                }
                catch (Exception e) { sb.AppendLine("rad\t?\t" + e.Message); }
                car.CachePartScripts();
                var scripts = car.GetPartScriptCache();
                for (int i = 0; scripts != null && i < scripts.Length; i++)
                {
                    var s = scripts[i]; if (s == null) continue;
                    sb.AppendLine("mech\t" + s.id
                        + "\tUnmounted=" + F(() => s.IsUnmounted)
                        + "\tCondition=" + F(() => s.Condition)
                        + "\tDust=" + F(() => s.Dust)
                        + "\tExamined=" + F(() => s.IsExamined));
                }
                Schreiben(sb, anlass);
            }
            catch (Exception e) { MelonLogger.Warning("Rost-Probe [" + anlass + "]: " + e.Message); }
        }

        public static void Inventar(string anlass)
        {
            if (!An) return;
            try
            {
                var sb = new StringBuilder();
                // Loose items come first as item lines, then group items as gruppe lines with the
                // group ID; rims and tires add width, profile and size.
                var liste = Spiel.Inventar()?.GetItems();
                for (int i = 0; liste != null && i < liste.Count; i++)
                {
                    var it = liste[i]; if (it == null) continue;
                    sb.AppendLine("item\t" + it.ID + "\tUID=" + it.UID + "\tCondition=" + F(() => it.Condition)
                        + "\tRust=" + F(() => it.OutsideRustEnabled) + "\t"
                        + "Dent=" + F(() => it.Dent) + "\tQuality=" + F(() => it.Quality)
                        + "\tWash=" + F(() => it.WashFactor) + "\tPainted=" + F(() => it.IsPainted)
                        + (Zusammenbau.IstFelge(it) || Zusammenbau.IstReifen(it)
                            ? "\tRad=" + F(() => it.WheelData.Width) + "/" + F(() => it.WheelData.Profile) + " R" + F(() => it.WheelData.Size) : ""));
                }
                var gruppen = Spiel.Inventar()?.GetGroups();
                for (int i = 0; gruppen != null && i < gruppen.Count; i++)
                {
                    var g = gruppen[i];
                    for (int j = 0; g?.ItemList != null && j < g.ItemList.Count; j++)
                    {
                        var it = g.ItemList[j]; if (it == null) continue;
                        sb.AppendLine("gruppe\t" + g.ID + "\t" + it.ID + "\tCondition=" + F(() => it.Condition) + "\tRust=" + F(() => it.OutsideRustEnabled)
                            + "\tDent=" + F(() => it.Dent)
                            + (Zusammenbau.IstFelge(it) || Zusammenbau.IstReifen(it)
                                ? "\tRad=" + F(() => it.WheelData.Width) + "/" + F(() => it.WheelData.Profile) + " R" + F(() => it.WheelData.Size) : ""));
                    }
                }
                Schreiben(sb, anlass);
            }
            catch (Exception e) { MelonLogger.Warning("Rost-Probe [" + anlass + "]: " + e.Message); }
        }

        public static void Werkstatt()
        {
            if (!An) return;
            // FindObjectsOfType returns only active loaders; loaders without carToLoad and
            // customer cars are skipped.
            foreach (var c in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<CarLoader>()))
            {
                var cl = c.TryCast<CarLoader>();
                if (cl != null && !string.IsNullOrEmpty(cl.carToLoad) && !cl.customerCar)
                    Auto(cl, "Werkstatt betreten");
            }
        }

        private static void Schreiben(StringBuilder sb, string anlass)
        {
            // Spaces become underscores, so Werkstatt betreten gives the tag Werkstatt_betreten.
            string tag = anlass.Replace(' ', '_');
            // The name holds only hour, minute and second, so two dumps with the same occasion in
            // one second share a file and the second dump is appended.
            string datei = Path.Combine(MelonUtils.UserDataDirectory, "Rostprobe_" + DateTime.Now.ToString("HHmmss") + "_" + tag + ".txt");
            if (File.Exists(datei)) File.AppendAllText(datei, sb.ToString()); else File.WriteAllText(datei, sb.ToString());
            MelonLogger.Msg("Rost-Probe [" + anlass + "]: -> " + datei);
        }
    }
}
