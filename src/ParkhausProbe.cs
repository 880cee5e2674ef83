/*
 * Diagnostic logging of how the game chooses places when cars move between the parking garage and
 * the workshop. Starten does nothing unless An is true. Otherwise it attaches postfixes that log
 * return values, and prefixes that log arguments plus a workshop snapshot, to a list of game
 * methods; methods that are not found are skipped with a warning. Buchten, Werkstatt, LagerUids
 * and AutoWerte are dumps that can also be called directly, and each checks An itself. The patch
 * handlers catch their own exceptions, so logging does not stop the patched game method.
 */
using System;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using UnityEngine;

namespace CMS21_Multiplayer
{
    // Belauscht das Parkhaus: wer nach welchem Platz fragt und womit das Spiel
    // antwortet. Nur wenn An gesetzt ist.
    internal static class ParkhausProbe
    {
        /// <summary>
        /// Starten reads this once, so setting it later adds no patches. The public dump methods
        /// check it on every call.
        /// </summary>
        public static bool An = false;

        public static void Starten(Harmony harmony)
        {
            if (!An) return;
            // These game methods return an int and use NachIndex. Methods returning objects use
            // NachAllgemein.
            Belauschen(harmony, typeof(CMS.Managers.CarPlaceManager),
                "GetFreeCarLoaderIndex", nameof(NachIndex));
            Belauschen(harmony, typeof(CMS.Managers.CarPlaceManager),
                "GetFreeCarLoaderIndexWithReservation", nameof(NachIndex));
            Belauschen(harmony, typeof(CarLoaderPlaces), "GetFreePlace", nameof(NachAllgemein));
            Belauschen(harmony, typeof(CarLoaderPlaces), "GetPlaceForLoadCar", nameof(NachAllgemein));
            Belauschen(harmony, typeof(CarLoaderPlaces), "ChangeGroundPosition",
                nameof(VorAllgemein), vor: true);
            Belauschen(harmony, typeof(NotificationCenter), "MoveCarToGarage",
                nameof(VorHolenHash), vor: true);
            Belauschen(harmony, typeof(NotificationCenter), "ChangeCarPos",
                nameof(VorAllgemein), vor: true);
            Belauschen(harmony, typeof(ParkingManager), "MoveCarToGarage",
                nameof(VorAllgemein), vor: true);
            Belauschen(harmony, typeof(CMS.UI.Windows.ParkingManagementWindow),
                "MoveCarFromParking", nameof(VorFenster), vor: true);
            Belauschen(harmony, typeof(NotificationCenter), "MoveCarToParking",
                nameof(VorUmparken), vor: true);
            Belauschen(harmony, typeof(CMS.Managers.ParkingCarPlaceManager),
                "GetParkingFreePlaceIndex", nameof(NachIndex));
            Belauschen(harmony, typeof(CMS.Managers.ParkingCarPlaceManager),
                "ParkingIsFull", nameof(NachAllgemein));
            MelonLogger.Msg("Parkhaus-Probe: an.");
        }

        /// <summary>
        /// Finds a public static or instance method by name. vor chooses a prefix, which sees the
        /// arguments before the call, or a postfix, which sees the result. Patch failures are
        /// logged and not thrown, so the remaining methods still get patched.
        /// </summary>
        private static void Belauschen(Harmony harmony, Type t, string name,
            string handler, bool vor = false)
        {
            var m = t.GetMethod(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance);
            if (m == null) { MelonLogger.Warning($"Parkhaus-Probe: Methode fuer {handler} nicht gefunden."); return; }
            try
            {
                var h = new HarmonyMethod(typeof(ParkhausProbe)
                    .GetMethod(handler, BindingFlags.Static | BindingFlags.NonPublic));
                if (vor) harmony.Patch(m, prefix: h);
                else harmony.Patch(m, postfix: h);
                MelonLogger.Msg($"Parkhaus-Probe: belauscht {m.DeclaringType?.Name}.{m.Name}");
            }
            catch (Exception e) { MelonLogger.Warning($"Parkhaus-Probe: {m.Name} nicht belauscht - {e.Message}"); }
        }

        /// <summary>
        /// Turns a value into readable log text. A CarLoader shows its index, car and place number.
        /// A Transform shows the CarPlace it maps to. An exception becomes "?" plus its message
        /// instead of escaping into the caller.
        /// </summary>
        private static string Text(object o)
        {
            try
            {
                if (o == null) return "null";
                if (o is CarLoader cl) return $"CarLoader#{Index(cl)}({cl.carToLoad}, placeNo {cl.placeNo})";
                if (o is Transform tr) return $"Transform({tr.name} -> {CarLoaderPlaces.Get()?.TransformToCarPlace(tr)})";
                return o.ToString();
            }
            catch (Exception e) { return "?" + e.Message; }
        }

        private static int Index(CarLoader cl)
        {
            // -9 marks that no index could be obtained, either because there is no CarLoaderPlaces
            // or because the lookup threw.
            try { return CarLoaderPlaces.Get()?.GetCarLoaderIndex(cl) ?? -9; }
            catch { return -9; }
        }

        /// <summary>
        /// Harmony fills __originalMethod and __result by parameter name. That is how one handler
        /// serves several patched methods.
        /// </summary>
        private static void NachIndex(System.Reflection.MethodBase __originalMethod, int __result)
        {
            try { MelonLogger.Msg($"Parkhaus-Probe: {__originalMethod.Name} -> {__result}"); } catch { }
        }

        private static void NachAllgemein(System.Reflection.MethodBase __originalMethod, object __result)
        {
            try { MelonLogger.Msg($"Parkhaus-Probe: {__originalMethod.Name} -> {Text(__result)}"); } catch { }
        }

        /// <summary>
        /// Logs the call with every argument formatted by Text, then dumps the workshop state.
        /// Being a prefix, this shows the state before the game method changes anything.
        /// </summary>
        private static void VorAllgemein(System.Reflection.MethodBase __originalMethod, object[] __args)
        {
            try
            {
                MelonLogger.Msg($"Parkhaus-Probe: {__originalMethod.DeclaringType?.Name}.{__originalMethod.Name}("
                    + string.Join(", ", Array.ConvertAll(__args ?? new object[0], Text)) + ")");
                Werkstatt("vorher");
            }
            catch (Exception e) { MelonLogger.Warning($"Parkhaus-Probe: {e.Message}"); }
        }

        // Vor dem Umparken: Aufruf und Stand der Parkhaus-Buchten.
        private static void VorUmparken(System.Reflection.MethodBase __originalMethod, object[] __args)
        {
            try
            {
                MelonLogger.Msg($"Parkhaus-Probe: {__originalMethod.DeclaringType?.Name}.{__originalMethod.Name}("
                    + string.Join(", ", Array.ConvertAll(__args ?? new object[0], Text)) + ")");
                // Logs the parking bays rather than the workshop, because this call moves a car
                // into the garage.
                Buchten("vor Umparken");
            }
            catch (Exception e) { MelonLogger.Warning($"Parkhaus-Probe: {e.Message}"); }
        }

        // Belegung des Parkhauses, wie der Mod und wie das Spiel sie zählen.
        public static void Buchten(string anlass)
        {
            if (!An) return;
            try
            {
                // The same list is counted two ways: by the mod's Spiel.Belegt, and by the game's
                // own queries further down. This lets the two be compared in one line.
                var list = Spiel.Parkhaus();
                int gesamt = list?.Length ?? -1;
                // letzter is the highest occupied index, or -1 if no entry is occupied.
                int belegt = 0, letzter = -1;
                if (list != null) for (int i = 0; i < list.Length; i++)
                    if (Spiel.Belegt(list[i]))
                    { belegt++; letzter = i; }
                string zeile = $"Parkhaus-Probe Buchten [{anlass}]: Liste {gesamt}, belegt {belegt}, " +
                    $"hoechster belegter Platz {letzter}, " +
                    $"Mod-FreierPlatz {Spiel.FreierPlatz()}";
                int amts = -1;
                // Each game query has its own try. One that throws adds its exception type to the
                // line, and the rest are still logged.
                try { zeile += $", Etagen gekauft {GlobalData.UnlockedParkingLevels}"; }
                catch (Exception e) { zeile += $", Etagen ?{e.GetType().Name}"; }
                // amts stays -1 if this call fails, which turns off the loop below. Example: 20
                // places with a list of 30 makes the loop check entries 20 to 29.
                try { amts = GlobalData.GetMaxParkingPlacesAmount(); zeile += $", Plaetze laut Spiel {amts}"; }
                catch (Exception e) { zeile += $", Plaetze ?{e.GetType().Name}"; }
                try { zeile += $", Spiel zaehlt {CMS.Managers.ParkingCarPlaceManager.GetParkingStoredCarsAmount()} Autos"; }
                catch (Exception e) { zeile += $", Spiel zaehlt ?{e.GetType().Name}"; }
                try { zeile += $", Spiel voll {CMS.Managers.ParkingCarPlaceManager.ParkingIsFull()}"; }
                catch (Exception e) { zeile += $", voll ?{e.GetType().Name}"; }
                try { zeile += $", Spiel freier Platz {CMS.Managers.ParkingCarPlaceManager.GetParkingFreePlaceIndex()}"; }
                catch (Exception e) { zeile += $", freier Platz ?{e.GetType().Name}"; }
                MelonLogger.Msg(zeile);
                // Belegte Buchten hinter den gekauften Etagen.
                for (int i = amts; amts >= 0 && list != null && i < list.Length; i++)
                    if (Spiel.Belegt(list[i]))
                        MelonLogger.Msg($"Parkhaus-Probe Buchten [{anlass}]: Platz {i} hinter den gekauften: {list[i].carToLoad}");
            }
            catch (Exception e) { MelonLogger.Warning($"Parkhaus-Probe Buchten [{anlass}]: {e.Message}"); }
        }

        // Zeigt den Inhalt des NewHash, mit dem MoveCarToGarage ein Auto holt.
        private static void VorHolenHash(System.Reflection.MethodBase __originalMethod, object[] __args)
        {
            VorAllgemein(__originalMethod, __args);
            try
            {
                // Only a first argument of type NewHash is dumped. Anything else has already been
                // logged by VorAllgemein.
                if (__args == null || __args.Length == 0 || !(__args[0] is NewHash hash)) return;
                var tab = hash.GetHashTable();
                // The IL2CPP hashtable's key collection is cast to an Il2Cpp IEnumerable before it
                // can be walked. A null anywhere in this chain means no keys are logged.
                var keys = tab?.Keys?.TryCast<Il2CppSystem.Collections.IEnumerable>()?.GetEnumerator();
                while (keys != null && keys.MoveNext())
                {
                    var k = keys.Current;
                    MelonLogger.Msg($"Parkhaus-Probe:   hash {k?.ToString()} = {tab[k]?.ToString()}");
                }
            }
            catch (Exception e) { MelonLogger.Warning($"Parkhaus-Probe: Hash nicht lesbar - {e.Message}"); }
        }

        /// <summary>
        /// Harmony passes the window as __instance. Its selected-source fields describe which
        /// parked car the fetch is about to move.
        /// </summary>
        private static void VorFenster(CMS.UI.Windows.ParkingManagementWindow __instance)
        {
            try
            {
                MelonLogger.Msg($"Parkhaus-Probe: Fenster holt '{__instance.currentSelectedSourceCar}' " +
                    $"saveIndex {__instance.currentSelectedSourceSaveIndex} " +
                    $"index {__instance.currentSelectedSourceIndex} " +
                    $"Ebene {__instance.currentSelectedSourceParkingLevel}");
                Werkstatt("vorher");
            }
            catch (Exception e) { MelonLogger.Warning($"Parkhaus-Probe: {e.Message}"); }
        }

        // Lagerhaus- und Inventar-UIDs in eine Datei.
        public static void LagerUids()
        {
            if (!An) return;
            try
            {
                // Each line is tab-separated: kind, floor index or "-", UID, ID, then condition
                // for items or item count for groups. The count is -1 when a group has no list.
                var sb = new System.Text.StringBuilder();
                var W = Spiel.Lagerhaus();
                if (W?.warehouseList != null)
                    for (int f = 0; f < W.warehouseList.Count; f++)
                        if (W.warehouseList[f] != null)
                            for (int i = 0; i < W.warehouseList[f].Count; i++)
                            {
                                // Null floors and null entries are skipped, not logged.
                                var t = W.warehouseList[f][i];
                                if (t != null) sb.AppendLine($"lager\t{f}\t{t.UID}\t{t.ID}\t{t.Condition:0.000}");
                            }
                if (W?.warehouseGroupList != null)
                    for (int f = 0; f < W.warehouseGroupList.Count; f++)
                        if (W.warehouseGroupList[f] != null)
                            for (int i = 0; i < W.warehouseGroupList[f].Count; i++)
                            {
                                var g = W.warehouseGroupList[f][i];
                                if (g != null) sb.AppendLine($"lagergruppe\t{f}\t{g.UID}\t{g.ID}\t{g.ItemList?.Count ?? -1}");
                            }
                var inv = Spiel.Inventar();
                var eigene = inv?.GetItems();
                if (eigene != null)
                    for (int i = 0; i < eigene.Count; i++)
                    {
                        var t = eigene[i];
                        if (t != null) sb.AppendLine($"inventar\t-\t{t.UID}\t{t.ID}\t{t.Condition:0.000}");
                    }
                var gruppen = inv?.GetGroups();
                if (gruppen != null)
                    for (int i = 0; i < gruppen.Count; i++)
                    {
                        var g = gruppen[i];
                        if (g != null) sb.AppendLine($"inventargruppe\t-\t{g.UID}\t{g.ID}\t{g.ItemList?.Count ?? -1}");
                    }
                string pfad = System.IO.Path.Combine(MelonLoader.MelonUtils.UserDataDirectory,
                    $"Parkhausprobe_Lager_{DateTime.Now:HHmmss}.txt");
                System.IO.File.WriteAllText(pfad, sb.ToString());
                MelonLogger.Msg($"Parkhaus-Probe: UIDs nach {pfad}");
            }
            catch (Exception e) { MelonLogger.Warning($"Parkhaus-Probe: UIDs - {e.Message}"); }
        }

        // Wertzeile je eigenem Auto, dazu die Werte des CarSummaryTab.
        public static void AutoWerte()
        {
            if (!An) return;
            // The summary tab is optional. Without it, each car line has only the CarLoader
            // values.
            CMS.UI.Logic.Tabs.CarInfo.CarSummaryTab cs = null;
            try
            {
                var arr = Resources.FindObjectsOfTypeAll(
                    UnhollowerRuntimeLib.Il2CppType.Of<CMS.UI.Logic.Tabs.CarInfo.CarSummaryTab>());
                for (int i = 0; arr != null && i < arr.Length; i++)
                {
                    var d = arr[i]?.TryCast<CMS.UI.Logic.Tabs.CarInfo.CarSummaryTab>();
                    // FindObjectsOfTypeAll also returns objects outside any loaded scene. The
                    // scene check picks the first instance that belongs to a valid scene.
                    if (d != null && d.gameObject.scene.IsValid()) { cs = d; break; }
                }
            }
            catch (Exception e) { MelonLogger.Warning($"Parkhaus-Probe Werte: Datenblatt suchen - {e.Message}"); }
            MelonLogger.Msg($"Parkhaus-Probe Werte: Datenblatt {(cs == null ? "nicht gefunden" : "da")}");
            foreach (var o in UnityEngine.Object.FindObjectsOfType(UnhollowerRuntimeLib.Il2CppType.Of<CarLoader>()))
            {
                var cl = o.TryCast<CarLoader>();
                // Skips loaders without a car and customer cars, so only the player's own cars are
                // logged.
                if (cl == null || string.IsNullOrEmpty(cl.carToLoad) || cl.customerCar) continue;
                string z = $"{cl.carToLoad} Platz {cl.placeNo}:";
                // The first three value calls record the exception type when they fail. The two
                // after them are left out of the line without a note.
                try { z += $" GetCarPrice {cl.GetCarPrice()}"; }
                catch (Exception e) { z += $" GetCarPrice ?{e.GetType().Name}"; }
                try { z += $" CalcTuningValue {cl.CalcTuningValue():0.0}"; }
                catch (Exception e) { z += $" CalcTuningValue ?{e.GetType().Name}"; }
                try { z += $" CalcCarValue {cl.CalcCarValue()}"; }
                catch (Exception e) { z += $" CalcCarValue ?{e.GetType().Name}"; }
                try { z += $" UniqueMod {cl.GetUniqueCarValueMod():0.000}"; } catch { }
                try { z += $" Zustand T {cl.GetPartsGlobalCondition():0.000} K {cl.GetBodyCondition():0.000} G {cl.CalcGlobalCondition():0.000}"; } catch { }
                if (cs != null)
                    try
                    {
                        // SetupForSell is run with this car, and the tab's fields and text labels
                        // are read right afterwards. The line therefore shows what the sell screen
                        // would compute for this car.
                        cs.SetupForSell(cl);
                        z += $" | SetupForSell: sellPrice {cs.sellPrice} restorationBonus {cs.restorationBonus} carValuee {cs.carValuee}"
                           + $" baseCarPrice {cs.baseCarPrice} price {cs.price} globalCondition {cs.globalCondition:0.000}"
                           + $" Texte {cs.tuningValue?.text}/{cs.restorationBonusValue?.text}/{cs.sellValue?.text}";
                    }
                    catch (Exception e) { z += $" | SetupForSell ?{e.Message}"; }
                MelonLogger.Msg($"Parkhaus-Probe Werte: {z}");
            }
        }

        /// <summary>
        /// Snapshot of every workshop CarLoader, the places array and each CarPlace's occupancy.
        /// Prefixes call it with "vorher".
        /// </summary>
        public static void Werkstatt(string anlass)
        {
            if (!An) return;
            try
            {
                var p = CarLoaderPlaces.Get();
                if (p == null) { MelonLogger.Msg($"Parkhaus-Probe [{anlass}]: keine CarLoaderPlaces"); return; }
                var loaders = p.carLoaders;
                var grundpos = p.carLoaderGroundPosition;
                for (int i = 0; loaders != null && i < loaders.Length; i++)
                {
                    var cl = loaders[i];
                    // The ground position is shown only when that array has an entry for this
                    // index, otherwise "-".
                    MelonLogger.Msg($"Parkhaus-Probe [{anlass}]: CarLoader {i} '{cl?.name}' auto '{cl?.carToLoad}' placeNo {cl?.placeNo} " +
                        $"boden {(grundpos != null && i < grundpos.Length ? grundpos[i].ToString() : "-")} " +
                        $"belegt {CMS.Managers.CarPlaceManager.GetPlaceIsOccupied(i)}");
                }
                var places = p.places;
                for (int i = 0; places != null && i < places.Length; i++)
                    MelonLogger.Msg($"Parkhaus-Probe [{anlass}]: places[{i}] = {Text(places[i])}");
                // Goes through every CarPlace enum value, not just the nine bays in
                // ParkhausBucht.Alle. A failing GetOccupied ends the rest of the dump through the
                // outer catch.
                foreach (CarPlace b in Enum.GetValues(typeof(CarPlace)))
                {
                    string l; try { l = Text(p.GetCarLoaderForPlace(b)); } catch (Exception e) { l = "?" + e.Message; }
                    MelonLogger.Msg($"Parkhaus-Probe [{anlass}]: Bucht {b} belegt {p.GetOccupied(b)} -> {l}");
                }
                // Finishes with the game's count of free workshop places and the loader index it
                // would hand out next.
                MelonLogger.Msg($"Parkhaus-Probe [{anlass}]: frei {CMS.Managers.CarPlaceManager.GetAmountOfFreePlacesInGarage()}, " +
                    $"naechster CarLoader {CMS.Managers.CarPlaceManager.GetFreeCarLoaderIndex()}");
            }
            catch (Exception e) { MelonLogger.Warning($"Parkhaus-Probe [{anlass}]: {e.Message}"); }
        }
    }
}
