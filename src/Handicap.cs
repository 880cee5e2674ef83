/*
 * Switches off the purchased skill levels named by any build race with Sperre in
 * Tausch.BauRennenStand, and restores them when no such race asks for them any more. Tick runs at
 * most once a second. It compares the sorted set from Gewuenscht with the set already applied,
 * then either rescans for newly bought levels or restores everything and applies the new set. The
 * list aus records each switched-off level and is the only record of the real state. The Harmony
 * hooks installed by Starten use it to write the real levels during UpgradeSystem.Save and to drop
 * it after Load or LoadSave. Handicapprobe is a separate diagnostic class that logs points, skills
 * and workshop objects, and can switch skills off for a test.
 */
using HarmonyLib;
using MelonLoader;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace CMS21_Multiplayer
{
    // Fuer ein Bau-Rennen mit Sperre werden dem Fahrer die gekauften Stufen der
    // genannten Kompetenzen im Speicher abgeschaltet, bis er abgeliefert hat.
    // Beim Speichern gelten kurz wieder die echten Stufen, damit der Spielstand
    // sie behaelt.
    internal static class Handicap
    {
        /// <summary>
        /// Unscaled time before which Tick does nothing, which limits it to one pass per second.
        /// </summary>
        private static float naechste;
        /// <summary>
        /// Unscaled time of the next rescan for levels bought while the same set stays applied;
        /// rescans happen every five seconds.
        /// </summary>
        private static float nachkaufen;

        // was jetzt gelten soll
        public static List<string> Gewuenscht()
        {
            // Takes the Art values of races with Sperre, then drops empty ones, removes duplicates
            // and sorts. This keeps the joined string stable for comparison: races asking for
            // [fix, fast_mount] and [fix] give "fast_mount,fix". With no race state the result is
            // an empty list.
            return Tausch.BauRennenStand?.Rennen?
                .Where(r => r.Sperre)
                .SelectMany(r => r.Handicaps.Select(h => h.Art))
                .Where(h => !string.IsNullOrEmpty(h))
                .Distinct()
                .OrderBy(h => h)
                .ToList() ?? new List<string>();
        }

        public static void Tick()
        {
            if (Time.unscaledTime < naechste) return;
            naechste = Time.unscaledTime + 1f;
            try
            {
                List<string> gewuenschte = Gewuenscht();
                string satz = string.Join(",", gewuenschte);
                // Returns early when the set is unchanged and either nothing is wanted or the
                // rescan is not due yet. So with nothing wanted and nothing applied, the
                // UpgradeSystem is never looked up.
                if (satz == angewandt && (gewuenschte.Count == 0 || Time.unscaledTime < nachkaufen)) return;

                UpgradeSystem us = UnityEngine.Object.FindObjectOfType<GameManager>()?.UpgradeSystem;
                if (us == null) return;

                // Same set as before, rescan due: no restore, only newly unlocked levels are
                // handled.
                if (satz == angewandt)
                {
                    // gleicher Stand: alle paar Sekunden inzwischen gekaufte
                    // Stufen ebenfalls ausschalten und merken
                    nachkaufen = Time.unscaledTime + 5f;
                    // Any level of a recorded upgrade that is now true gets switched off and added
                    // to its index list once, so a later restore also covers it.
                    foreach (var e in aus)
                        for (int i = 0; e.Key.Unlocked != null && i < e.Key.Unlocked.Length; i++)
                            if (e.Key.Unlocked[i])
                            {
                                e.Key.Unlocked[i] = false;
                                if (!e.Value.Contains(i)) e.Value.Add(i);
                            }
                    return;
                }

                // Restoring first means that moving from one set to another leaves no level of the
                // old set switched off. An empty set is lifted this way.
                Zurueck();

                var defs = us.UpgradesForPoints;
                List<string> ausgeschaltet = new List<string>();
                foreach (string id in gewuenschte)
                {
                    Upgrade def = null;
                    // When several definitions share the ID, the last one wins.
                    for (int i = 0; defs != null && i < defs.Count; i++)
                        if (defs[i] != null && defs[i].ID == id) def = defs[i];
                    if (def == null || def.Unlocked == null) continue;
                    var stufen = new List<int>();
                    for (int s = 0; s < def.Unlocked.Length; s++)
                        if (def.Unlocked[s]) { stufen.Add(s); def.Unlocked[s] = false; }
                    // The entry is recorded even when no level was unlocked, so the rescan branch
                    // still watches this skill for purchases.
                    aus.Add(new KeyValuePair<Upgrade, List<int>>(def, stufen));
                    if (stufen.Count > 0) ausgeschaltet.Add($"{id} ({stufen.Count})");
                }
                // True only if a non-empty set was applied before. The "lifted" message is then
                // shown only when a handicap was actually active.
                bool warAktiv = angewandt.Length > 0;
                angewandt = satz;
                // Called after every change of the applied set so walking speed reflects the
                // switched levels.
                Neurechnen();
                MelonLogger.Msg("Handicap: " + (gewuenschte.Count == 0
                    ? "aufgehoben - alle Kompetenzen wieder an"
                    : "aus: " + (ausgeschaltet.Count == 0 ? "(nichts gekauft)" : string.Join(", ", ausgeschaltet))));
                if (gewuenschte.Count > 0)
                    Tausch.Meldung = "Bau-Rennen – Handicap aktiv: "
                        + string.Join(", ", gewuenschte.Select(Name)) + " (bis du abgeliefert hast).";
                else if (warAktiv)
                    Tausch.Meldung = "Bau-Rennen – Handicap aufgehoben, deine Kompetenzen sind wieder da.";
            }
            catch (Exception e) { MelonLogger.Warning("Handicap: " + e.Message); }
        }

        // Laufgeschwindigkeit nach dem Umschalten neu berechnen lassen
        private static void Neurechnen()
        {
            try
            {
                // Without an FPSInputController nothing is recalculated. Otherwise speedAdd is
                // logged before and after UpdateSpeed.
                FPSInputController fpp = UnityEngine.Object.FindObjectOfType<FPSInputController>();
                if (fpp == null) return;
                float vorher = fpp.speedAdd;
                fpp.UpdateSpeed();
                MelonLogger.Msg($"Handicap: Laufgeschwindigkeit neu berechnet, speedAdd {vorher:0.000} -> {fpp.speedAdd:0.000}");
            }
            catch (Exception e) { MelonLogger.Warning("Handicap: UpdateSpeed - " + e.Message); }
        }

        /// <summary>
        /// Display names for the known skill IDs; an unknown ID is returned unchanged.
        /// </summary>
        public static string Name(string id)
        {
            switch (id)
            {
                case "fast_movement": return "Bewegung";
                case "fast_mount": return "Schrauben";
                case "fast_partremove": return "Montage";
                case "fix": return "Reparaturchance";
                case "fast_examine": return "Untersuchen";
                case "shop_discount": return "Rabatt";
                default: return id;
            }
        }

        // ausgeschaltete Stufen je Kompetenz
        private static readonly List<KeyValuePair<Upgrade, List<int>>> aus = new List<KeyValuePair<Upgrade, List<int>>>();
        /// <summary>
        /// Joined set currently applied; "" means none. Resetting it to "" makes the next Tick see
        /// a change and apply the set again.
        /// </summary>
        private static string angewandt = "";

        /// <summary>
        /// Writes echt into every recorded index. An exception at one index is swallowed so the
        /// remaining indices are still written.
        /// </summary>
        private static void Setzen(bool echt)
        {
            foreach (var e in aus)
                foreach (int s in e.Value)
                {
                    try { e.Key.Unlocked[s] = echt; }
                    catch (Exception) { }
                }
        }

        /// <summary>
        /// Puts the real levels back and forgets them. Clearing afterwards keeps a later
        /// Setzen(false) from touching them again.
        /// </summary>
        private static void Zurueck()
        {
            Setzen(true);
            aus.Clear();
        }

        // vor dem Speichern die echten Stufen an, danach wieder aus;
        // nach Load/LoadSave gilt der geladene Stand und die Liste verfaellt
        private static void Vor(MethodBase __originalMethod)
        {
            // Prefix: before Save only, and only if something is recorded, the real levels are
            // switched on so the saved game keeps them.
            try { if (__originalMethod.Name == "Save" && aus.Count > 0) Setzen(true); }
            catch (Exception) { }
        }

        private static void Nach(MethodBase __originalMethod)
        {
            try
            {
                // Postfix: after Save the recorded levels go off again. After Load or LoadSave the
                // loaded data has replaced them, so the list is dropped without restoring, and the
                // cleared applied set makes the next Tick switch them off again in the loaded
                // data.
                if (__originalMethod.Name == "Save") { if (aus.Count > 0) Setzen(false); }
                else { aus.Clear(); angewandt = ""; }
            }
            catch (Exception) { }
        }

        public static void Starten(HarmonyLib.Harmony harmony)
        {
            foreach (string n in new[] { "Save", "Load", "LoadSave" })
            {
                // Only the public parameterless instance overloads are hooked. A missing one is
                // warned about and skipped, and the others are still patched.
                MethodInfo m = typeof(UpgradeSystem).GetMethod(n, BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (m == null) { MelonLogger.Warning("Handicap: UpgradeSystem." + n + "() nicht gefunden"); continue; }
                // Harmony injects __originalMethod, which lets one prefix/postfix pair tell Save,
                // Load and LoadSave apart.
                harmony.Patch(m, new HarmonyMethod(typeof(Handicap).GetMethod("Vor", BindingFlags.Static | BindingFlags.NonPublic)),
                              new HarmonyMethod(typeof(Handicap).GetMethod("Nach", BindingFlags.Static | BindingFlags.NonPublic)));
            }
        }
    }

    // Beleg des Handicap-Weges: Punkte und Kompetenzen des Spielstandes im Spiel,
    // vor und nach Save/Load.
    internal static class Handicapprobe
    {
        /// <summary>
        /// Gate for both Starten and Tick; it must already be set when Starten runs, or nothing is
        /// hooked.
        /// </summary>
        public static bool An;
        /// <summary>
        /// Running count of Save calls, shown in the log.
        /// </summary>
        private static int saveAufrufe;
        /// <summary>
        /// einmal and ab make Lesen run once per scene, no earlier than three seconds after
        /// SzeneGeladen.
        /// </summary>
        private static bool einmal;
        private static float ab;

        // Kompetenzen oder Objekte, die der Test ausschaltet (kommagetrennt)
        public static string Test = "";
        /// <summary>
        /// Separate from Handicap's list; it holds only the levels switched off by Testen.
        /// </summary>
        private static readonly List<KeyValuePair<Upgrade, List<int>>> aus = new List<KeyValuePair<Upgrade, List<int>>>();

        public static void Starten(HarmonyLib.Harmony harmony)
        {
            if (!An) return;
            foreach (string n in new[] { "Save", "Load", "LoadSave" })
            {
                MethodInfo m = typeof(UpgradeSystem).GetMethod(n, BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (m == null) { MelonLogger.Msg("Handicapprobe: UpgradeSystem." + n + "() nicht gefunden"); continue; }
                try
                {
                    // A failed patch is logged and the loop goes on with the next method.
                    harmony.Patch(m, new HarmonyMethod(typeof(Handicapprobe).GetMethod("VorSpeichern", BindingFlags.Static | BindingFlags.NonPublic)), new HarmonyMethod(typeof(Handicapprobe).GetMethod("NachSpeichern", BindingFlags.Static | BindingFlags.NonPublic)));
                }
                catch (Exception e) { MelonLogger.Warning("Handicapprobe: UpgradeSystem." + n + " nicht eingehaengt - " + e.Message); }
            }
            MelonLogger.Msg("Handicapprobe: UpgradeSystem.Save/Load/LoadSave belauscht.");
        }

        private static void Setzen(bool echt)
        {
            foreach (var e in aus)
            {
                foreach (int s in e.Value)
                {
                    try { e.Key.Unlocked[s] = echt; }
                    catch (Exception) { }
                }
            }
        }

        // Feld und Eigenschaft im UpgradeSystem, dazu die Punkte im Profil
        private static string Punkte(UpgradeSystem us)
        {
            string profil = "-";
            try
            {
                // Reads the points of the selected profile; a missing manager or profile leaves
                // "-".
                var pd = UnityEngine.Object.FindObjectOfType<ProfileManager>()?.GetSelectedProfileData(false)?.upgradeForPointsData;
                if (pd != null)
                    profil = $"profil.points {pd.points}, unlocked {Z(() => pd.unlocked?.Count)}, "
                        + $"ids {Z(() => pd.id?.Length)}";
            }
            catch (Exception e) { profil = "? " + e.Message; }
            // Reads the availablePoints field and the AvailablePoints property separately, so the
            // two can be compared in the log.
            return $"feld {Z(() => us.availablePoints)}, eigen {Z(() => us.AvailablePoints)}; {profil}";
        }

        private static void VorSpeichern(System.Reflection.MethodBase __originalMethod, UpgradeSystem __instance)
        {
            try { MelonLogger.Msg("Handicapprobe: Punkte vor " + __originalMethod.Name + ": " + Punkte(__instance)); } catch (Exception) { }
            try
            {
                // Mirrors Handicap.Vor for this class's own list and also counts the Save calls.
                if (__originalMethod.Name == "Save") saveAufrufe++;
                if (__originalMethod.Name == "Save" && aus.Count > 0) Setzen(true);
                MelonLogger.Msg("Handicapprobe: UpgradeSystem." + __originalMethod.Name + "() vor"
                    + (__originalMethod.Name == "Save" ? $" (Nr. {saveAufrufe}, {aus.Count} Kompetenzen zurueckgestellt)" : ""));
            }
            catch (Exception) { }
        }

        private static void NachSpeichern(System.Reflection.MethodBase __originalMethod, UpgradeSystem __instance)
        {
            try { MelonLogger.Msg("Handicapprobe: Punkte nach " + __originalMethod.Name + ": " + Punkte(__instance)); } catch (Exception) { }
            try
            {
                if (__originalMethod.Name == "Save" && aus.Count > 0) Setzen(false);
                // After Load or LoadSave the test list is dropped without restoring, the same as
                // in Handicap.Nach.
                if (__originalMethod.Name != "Save") aus.Clear();
                MelonLogger.Msg("Handicapprobe: UpgradeSystem." + __originalMethod.Name + "() nach"
                    + (__originalMethod.Name == "Save" && aus.Count > 0 ? " - wieder aus" : ""));
            }
            catch (Exception) { }
        }

        public static void SzeneGeladen()
        {
            // Rearms the single read and delays it by three seconds of unscaled time.
            einmal = false;
            ab = Time.unscaledTime + 3f;
        }

        public static void Tick()
        {
            if (!An || einmal) return;
            if (!Spiel.InWerkstatt || Time.unscaledTime < ab) return;
            einmal = true;
            try { Lesen(); }
            catch (Exception e) { MelonLogger.Warning("Handicapprobe: " + e); }
        }

        /// <summary>
        /// Like F in Gruppe2probe, but without float formatting.
        /// </summary>
        private static string Z(Func<object> f)
        {
            try { return f()?.ToString() ?? "null"; }
            catch (Exception e) { return "? " + e.GetType().Name; }
        }

        private static void Lesen()
        {
            ProfileManager pm = UnityEngine.Object.FindObjectOfType<ProfileManager>();
            MelonLogger.Msg("Handicapprobe: Profil " + Z(() => pm.GetSelectedProfile()) + " '"
                + Z(() => pm.GetSelectedProfileName()) + "', Stufe " + Z(() => GlobalData.PlayerLevel));

            UpgradeSystem us = UnityEngine.Object.FindObjectOfType<GameManager>()?.UpgradeSystem;
            if (us == null) { MelonLogger.Msg("Handicapprobe: kein UpgradeSystem gefunden"); return; }
            MelonLogger.Msg("Handicapprobe: Punkte " + Punkte(us));

            // Point-bought skills are read with UpgradeType.Bar and money-bought workshop upgrades
            // with UpgradeType.Garage.
            Liste("Kompetenz", us.UpgradesForPoints, us, UpgradeType.Bar);
            Liste("Werkstatt", us.UpgradesForMoney, us, UpgradeType.Garage);

            foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(UnhollowerRuntimeLib.Il2CppType.Of<CMS.UI.Logic.Upgrades.GarageAndToolsTab>()))
            {
                var t = o.TryCast<CMS.UI.Logic.Upgrades.GarageAndToolsTab>();
                var li = t?.upgradeObjectsData;
                if (li == null) continue;
                MelonLogger.Msg($"Handicapprobe: Werkstatt-Objekte aus {t.name}: {li.Count} Eintraege");
                for (int i = 0; i < li.Count; i++)
                {
                    UpgradeObjectsData d = li[i];
                    if (d == null) continue;
                    MelonLogger.Msg($"Handicapprobe: Objekte {d.ID} Stufe {d.level}: an [{Namen(d.objectsToTurnOn)}] "
                        + $"aus [{Namen(d.objectsToTurnOff)}] verwandt an [{Namen(d.relatedObjectsToTurnOn)}] aus [{Namen(d.relatedObjectsToTurnOff)}] "
                        + "interaktiv [" + Z(() => d.interactiveObjects?.Count) + "]");
                }
                // Only the first tab with object data is logged.
                break;
            }
            MelonLogger.Msg("Handicapprobe: fertig.");
            // The test runs only after the full read and only when Test is not blank.
            if (!string.IsNullOrWhiteSpace(Test)) Testen(us, pm);
        }

        private static void Testen(UpgradeSystem us, ProfileManager pm)
        {
            int prof = -1;
            try { prof = pm.GetSelectedProfile(); } catch (Exception) { }
            // Any profile index other than 2, including a failed lookup (-1), makes the test do
            // nothing.
            if (prof != 2)
            {
                MelonLogger.Msg($"Handicapprobe Test: nur auf Profil 2 (morpheus-test), hier Profil {prof} - nichts getan");
                return;
            }
            foreach (string rohT in Test.Split(','))
            {
                string was = rohT.Trim();
                if (was.Length == 0) continue;
                if (was == "lager") { Objekte("warehouse"); continue; }
                if (was == "hebebuehne") { Objekte("lifter"); continue; }
                Upgrade def = null;
                var defs = us.UpgradesForPoints;
                for (int i = 0; defs != null && i < defs.Count; i++)
                    if (defs[i] != null && defs[i].ID == was) def = defs[i];
                if (def == null) { MelonLogger.Msg("Handicapprobe Test: Kompetenz '" + was + "' unbekannt"); continue; }
                string vorher = Z(() => us.GetUpgradeValue(was));
                var stufen = new List<int>();
                for (int s = 0; def.Unlocked != null && s < def.Unlocked.Length; s++)
                    if (def.Unlocked[s]) { stufen.Add(s); def.Unlocked[s] = false; }
                // Unlike Handicap, an entry is recorded only when at least one level was switched
                // off.
                if (stufen.Count > 0)
                    aus.Add(new KeyValuePair<Upgrade, List<int>>(def, stufen));
                MelonLogger.Msg("Handicapprobe Test: Punkte nach Ausschalten " + Punkte(us));
                MelonLogger.Msg("Handicapprobe Test: Kompetenz " + was + " im Speicher aus (Stufen "
                    + string.Join(",", stufen) + "), Wert " + vorher + " -> "
                    + Z(() => us.GetUpgradeValue(was)) + ", IsUnlocked(0) " + Z(() => us.IsUnlocked(was, 0, UpgradeType.Bar)));
                // bewusst nicht zurueckgestellt
            }
        }

        // wie ungekauft: was beim Kauf angeht, aus; was beim Kauf ausgeht, an
        private static void Objekte(string id)
        {
            // Only the first tab object found is searched, because the return follows its loop
            // even when that tab has no data.
            foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(UnhollowerRuntimeLib.Il2CppType.Of<CMS.UI.Logic.Upgrades.GarageAndToolsTab>()))
            {
                var li = o.TryCast<CMS.UI.Logic.Upgrades.GarageAndToolsTab>()?.upgradeObjectsData;
                for (int i = 0; li != null && i < li.Count; i++)
                {
                    UpgradeObjectsData d = li[i];
                    if (d == null || d.ID != id) continue;
                    void Ausschalten(Il2CppSystem.Collections.Generic.List<UnityEngine.GameObject> l)
                    {
                        for (int k = 0; l != null && k < l.Count; k++) l[k]?.SetActive(false);
                    }
                    void Einschalten(Il2CppSystem.Collections.Generic.List<UnityEngine.GameObject> l)
                    {
                        for (int k = 0; l != null && k < l.Count; k++) l[k]?.SetActive(true);
                    }
                    // Objects that a purchase turns on are switched off and those it turns off are
                    // switched on, as if the upgrade were not bought.
                    Ausschalten(d.objectsToTurnOn);
                    Einschalten(d.objectsToTurnOff);
                    MelonLogger.Msg($"Handicapprobe Test: Objekte {id} wie ungekauft - an jetzt [{Namen(d.objectsToTurnOn)}], Sperre [{Namen(d.objectsToTurnOff)}]");
                }
                return;
            }
        }

        private static void Liste(string art, Il2CppSystem.Collections.Generic.List<Upgrade> liste, UpgradeSystem us, UpgradeType typ)
        {
            if (liste == null) { MelonLogger.Msg("Handicapprobe: " + art + ": keine Liste"); return; }
            MelonLogger.Msg($"Handicapprobe: {art}: {liste.Count} Eintraege");
            for (int i = 0; i < liste.Count; i++)
            {
                Upgrade u = liste[i];
                if (u == null) continue;
                string id = u.ID;
                var stufen = new List<string>();
                int n = 0;
                // The level count is the longer of Unlocked and Cost. With 3 and 4, level 3 shows
                // "? IndexOutOfRangeException" for its unlocked state.
                try { n = Math.Max(u.Unlocked?.Length ?? 0, u.Cost?.Length ?? 0); } catch (Exception) { }
                for (int s = 0; s < n; s++)
                {
                    string offen = Z(() => u.Unlocked[s]), kosten = Z(() => u.Cost[s]);
                    // True and False become "ja" and "nein"; any other text, such as an error, is
                    // shown as is.
                    stufen.Add($"{s}:{(offen == "True" ? "ja" : offen == "False" ? "nein" : offen)}/{kosten}");
                }
                MelonLogger.Msg($"Handicapprobe: {art} {i} '{id}': {string.Join(" ", stufen)}; "
                    + $"Wert {Z(() => us.GetUpgradeValue(id))}, voll {Z(() => u.IsFullUnlocked())}");
            }
        }

        private static string Namen(Il2CppSystem.Collections.Generic.List<UnityEngine.GameObject> l)
        {
            // A null list prints "-", a null entry prints "null", and an inactive object gets
            // "(aus)" after its name.
            if (l == null) return "-";
            var s = new List<string>();
            for (int i = 0; i < l.Count; i++)
                s.Add(l[i] == null ? "null" : l[i].name + (l[i].activeSelf ? "" : "(aus)"));
            return string.Join(", ", s);
        }
    }
}
