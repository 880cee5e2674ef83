using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using UnityEngine;

namespace CMS21_Multiplayer
{
    // Wunschmarke auf dem Schrottplatz: während JunkyardGenerator.Generate sind die Autos von
    // CarBundleLoader.GetCarsForScene(Scrapyard) die für seine Plätze. Darin setzt erst der
    // Abschleppdienst die bestellten Wagen ein, dann sorgt die Wunschmarke für mindestens ein Auto
    // dieser Marke auf einem der übrigen Plätze. Die Marke ist das erste Wort der Modell-Kennung
    // ("car_porsche_911" -> "Porsche").
    internal static class Schrottplatz
    {
        static readonly System.Random zufall = new System.Random();
        /// <summary>Ein Modell (car_...), das der Abschleppdienst zum Ausprobieren vormerkt.</summary>
        public static string AbschleppProbe = "";
        static List<string> marken;
        static float pruefenAb = -1f;
        /// <summary>
        /// ThreadStatic wie in Wunschauftraege: nur die Abfrage aus Generate wird verändert.
        /// </summary>
        [ThreadStatic] static bool imAufbau;

        public static void Starten(Harmony harmony)
        {
            var aufbau = typeof(JunkyardGenerator).GetMethod("Generate", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
            var liste = typeof(CarBundleLoader).GetMethod("GetCarsForScene", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(SceneType) }, null);
            if (aufbau == null || liste == null)
            {
                MelonLogger.Warning("Schrottplatz: Generate/GetCarsForScene nicht gefunden - Wunschmarke und Abschleppdienst aus.");
                return;
            }
            harmony.Patch(aufbau, prefix: new HarmonyMethod(typeof(Schrottplatz).GetMethod("VorAufbau", BindingFlags.Static | BindingFlags.NonPublic)),
                          postfix: new HarmonyMethod(typeof(Schrottplatz).GetMethod("NachAufbau", BindingFlags.Static | BindingFlags.NonPublic)));
            harmony.Patch(liste, postfix: new HarmonyMethod(typeof(Schrottplatz).GetMethod("NachListe", BindingFlags.Static | BindingFlags.NonPublic)));
            if (AbschleppProbe.StartsWith("car_")) Abschleppdienst.Vormerken(AbschleppProbe, null, "probe-" + AbschleppProbe);
            MelonLogger.Msg($"Schrottplatz: bereit ({(Konfig.Wunschmarke == "" ? "keine Wunschmarke" : "Wunschmarke " + Konfig.Wunschmarke)}).");
        }

        static void VorAufbau() => imAufbau = true;
        static void NachAufbau() => imAufbau = false;

        static void NachListe(CarBundleLoader __instance, SceneType __0, ref Il2CppSystem.Collections.Generic.List<CarsIdWithConfig> __result)
        {
            if (!imAufbau || __0 != SceneType.Scrapyard) return;
            try
            {
                if (__result == null || __result.Count == 0) return;
                // Eine eigene Liste, damit die des Spiels unverändert bleibt.
                var plaetze = new Il2CppSystem.Collections.Generic.List<CarsIdWithConfig>();
                for (int i = 0; i < __result.Count; i++) plaetze.Add(__result[i]);
                __result = plaetze;
                // Alle Autos, die das Spiel anbietet: daraus kommen die Fassungen der bestellten und der Wunschmarke.
                var alle = __instance.GetAllAvailableCars();
                if (alle == null) return;
                var belegt = Abschleppdienst.Einsetzen(alle, plaetze);
                string marke = Funktionen.An("schrottplatz") ? Konfig.Wunschmarke : "";
                if (marke.Length == 0 || BauRennen.Gesperrt("F9")) return;
                for (int i = 0; i < plaetze.Count; i++) if (plaetze[i] != null && Marke(plaetze[i].CarID) == marke) return;
                var passend = new List<CarsIdWithConfig>();
                for (int i = 0; i < alle.Count; i++)
                    if (alle[i] != null && Marke(alle[i].CarID) == marke && Zaehlt(alle[i].CarID, alle)) passend.Add(alle[i]);
                var frei = Enumerable.Range(0, plaetze.Count).Where(i => !belegt.Contains(i)).ToList();
                if (passend.Count == 0 || frei.Count == 0)
                {
                    MelonLogger.Msg($"Schrottplatz: kein {marke} möglich ({passend.Count} Modelle, {frei.Count} freie Plätze).");
                    return;
                }
                int platz = frei[zufall.Next(frei.Count)];
                var auto = passend[zufall.Next(passend.Count)];
                MelonLogger.Msg($"Schrottplatz: {plaetze[platz].CarID} -> {auto.CarID} (Wunschmarke {marke})");
                plaetze[platz] = auto;
            }
            catch (Exception e) { MelonLogger.Warning("Schrottplatz: " + e.Message); }
        }

        /// <summary>Die Marke eines Modells: "car_porsche_911" -> "Porsche".</summary>
        public static string Marke(string modell)
        {
            if (string.IsNullOrEmpty(modell)) return "";
            return Spiel.Autoname(modell).Split('_')[0];
        }

        /// <summary>Die Marken der Schrottplatz-Modelle, sortiert; gemerkt, sobald das Spiel sie kennt.</summary>
        public static List<string> Marken()
        {
            if (marken != null) return marken;
            var modelle = Spiel.SchrottplatzAutos();
            if (modelle == null) return new List<string>();
            return marken = modelle.Select(Marke).Where(m => m.Length > 0).Distinct().OrderBy(m => m).ToList();
        }

        // Früher stand die Marke klein oder als Modell-Kennung in der cfg.
        public static string MarkeAusAlterCfg(string wert)
        {
            string w = wert.Trim();
            if (w.Length == 0) return "";
            return Marke(w.StartsWith("car_") ? w : "car_" + w);
        }

        /// <summary>Zählt das Modell für die Wunschmarke: es steht in der Liste und ist nicht gerade das gesperrte Rennauto.</summary>
        public static bool Zaehlt(string modell, Il2CppSystem.Collections.Generic.List<CarsIdWithConfig> liste)
        {
            if ((Tausch.BauRennenStand?.Rennen ?? new List<BauRennenInfo>()).Any(r => r.Sperre && r.Modell == modell)) return false;
            for (int i = 0; i < liste.Count; i++) if (liste[i] != null && liste[i].CarID == modell) return true;
            return false;
        }

        /// <summary>Das Auto, das ein Lader aufgestellt hat: die Wurzel mit dem Modellnamen, die ihm am nächsten steht.</summary>
        public static Transform AutoVon(CarLoader lader)
        {
            Transform auto = null;
            float weit = float.MaxValue;
            foreach (var w in Rennstrecke.Wurzeln())
            {
                if (w.name != lader.carToLoad) continue;
                float d = Vector3.Distance(w.transform.position, lader.transform.position);
                if (d < weit) { weit = d; auto = w.transform; }
            }
            return auto;
        }

        /// <summary>Wo das Auto vom Spieler aus steht, z. B. "etwa 25 m links vorne".</summary>
        public static string WoAuto(CarLoader lader)
        {
            var kamera = Camera.main;
            var auto = AutoVon(lader);
            return kamera == null || auto == null ? "auf dem Schrottplatz" : Oberflaeche.HaufenWo(auto.position, kamera.transform);
        }

        public static void SzeneGeladen(string name)
        {
            // Nach dem Aufstellen einmal nachsehen, ob die Wunschmarke dasteht.
            pruefenAb = name == "Junkyard" ? Time.unscaledTime + 8f : -1f;
        }

        public static void Tick()
        {
            if (pruefenAb < 0 || Time.unscaledTime < pruefenAb) return;
            pruefenAb = -1f;
            string marke = Funktionen.An("schrottplatz") ? Konfig.Wunschmarke : "";
            if (marke.Length == 0) return;
            CarLoader da = null;
            foreach (var o in UnityEngine.Object.FindObjectsOfType(UnhollowerRuntimeLib.Il2CppType.Of<CarLoader>()))
            {
                var l = o?.TryCast<CarLoader>();
                if (l != null && Marke(l.carToLoad) == marke) { da = l; break; }
            }
            if (da == null) { MelonLogger.Msg($"Schrottplatz: kein {marke} aufgestellt."); return; }
            Oberflaeche.Band("Schrottplatz", "Ein " + Spiel.SpielAutoname(da.carToLoad) + " steht " + WoAuto(da) + ".", 12f);
        }
    }
}
