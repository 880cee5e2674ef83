/*
 * Strips a loaded car in the workshop. It sorts each mountable part into an area, unmounts the
 * parts that are free in that area and clears their bolts, drains and refills fluids, and takes
 * off body or interior panels. Runde only removes parts that are free at the moment of the call,
 * so emptying an area can take several calls. Each call returns how many parts it pulled and
 * reports how many are still mounted. The static ImWeg list and the AbgenommenAm time are shared
 * state, filled by Runde and KarosserieAb. Refilling runs in two steps: Aufzufuellen builds a
 * priced list and Auffuellen applies it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnhollowerBaseLib;
using UnityEngine;

namespace CMS21_Multiplayer
{
    /// Auto zerlegen: Teile bereichsweise ausbauen, Fluessigkeiten ablassen und auffuellen,
    /// Karosserie- und Innenraumteile abnehmen.
    internal static class AutoZerlegen
    {
        /// <summary>
        /// VollPreis is the price of filling one container from empty; Aufzufuellen scales it by
        /// the fraction that is missing.
        /// </summary>
        public const int VollPreis = 20; public const float AbbauDauer = 3f;

        /// <summary>
        /// Returns a text naming why the car must not be stripped, or null when it may be. Customer
        /// cars are checked first. Then the car's model id and plate are looked up as an order car,
        /// a loan car and a pool car, in that order, and the first match decides.
        /// </summary>
        public static string Gesperrt(CarLoader car)
        {
            if (car.customerCar) return "ein Kundenauto (Auftrag)";
            var ti = new TeilInfo { Art = "car", Id = car.carToLoad, Kennzeichen = Spiel.Werkskennzeichen(car.LicensePlatesData) };
            if (Tausch.AuftragsAuto(ti) != null) return "ein Auto aus einem Reparaturauftrag";
            if (Tausch.LeihAuto(ti) != null) return "eine Leihgabe";
            if (Tausch.PoolAuto(ti) != null) return "ein Pool-Auto";
            return null;
        }

        /// <summary>
        /// Maps a part to one of the Bereiche keys from its shop category, and any category not
        /// listed falls to rest. Only the Motor category is split further by id: a leading t_ is
        /// stripped, LenkungIds prefixes give fahrwerk, RestIds prefixes give rest, and everything
        /// else stays motor. Example: t_power_steering_x in Motor becomes power_steering_x and so
        /// fahrwerk.
        /// </summary>
        public static string Bereich(PartScript ps, GameInventory gi)
        {
            string g = Spiel.Kategorie("part", ps?.id, gi);
            switch (g) { case "Motor": break; case "Getriebe": return "getriebe";
                         case "Aufhaengung": return "fahrwerk"; case "Bremsen": return "bremsen";
                         case "Raeder": return "raeder"; case "Abgas": return "auspuff"; default: return "rest"; }
            string id = (ps.id ?? "").ToLowerInvariant();
            if (id.StartsWith("t_")) id = id.Substring(2);
            if (LenkungIds.Any(x => id.StartsWith(x))) return "fahrwerk";
            if (RestIds.Any(x => id.StartsWith(x))) return "rest";
            return "motor";
        }
        /// <summary>
        /// Area keys that Runde accepts as bereich. BereichName also names karosserie and
        /// innenraum, which are not in this list.
        /// </summary>
        public static readonly string[] Bereiche = { "motor", "getriebe", "fahrwerk", "bremsen", "raeder", "auspuff", "rest" };
        /// <summary>
        /// Id prefixes that move a Motor-category part to rest; they are matched with StartsWith
        /// after a t_ prefix is removed.
        /// </summary>
        private static readonly string[] RestIds = {
            "akumulator", "battery", "alternator", "fuse", "relay", "rozrusznik",
            "starter", "cewkazaplonowa", "rozdzielaczzaplonu", "kopulkarozdzielacza",
            "palecrozdzielacza", "chlodnica", "radiator", "wentylator", "zbiorniczek",
            "bak_", "filtr_paliwa", "pompa_paliwa", "fuel" };
        /// <summary>
        /// Prefixes that move a Motor-category part to fahrwerk. They are tested before RestIds, so
        /// a match here wins.
        /// </summary>
        private static readonly string[] LenkungIds = { "pompa_wspomagania", "power_steering" };
        /// <summary>
        /// Car model ids whose per-part area mapping has already been logged, so Runde logs it once
        /// per model while the process runs.
        /// </summary>
        private static readonly HashSet<string> bereichGemessen = new HashSet<string>();
        /// <summary>
        /// Display names of parts found by following blockers that Runde then pulled. This class
        /// only appends to the list and never clears it.
        /// </summary>
        public static readonly List<string> ImWeg = new List<string>();
        /// <summary>
        /// Unscaled time of the last KarosserieAb call that removed something; it starts at -100
        /// before any removal.
        /// </summary>
        public static float AbgenommenAm = -100f;
        /// <summary>
        /// Turns an area key into a German display label; unknown keys come back unchanged.
        /// </summary>
        public static string BereichName(string b) { switch (b)
            { case "motor": return "Motor"; case "getriebe": return "Getriebe & Kupplung";
              case "fahrwerk": return "Fahrwerk & Lenkung"; case "bremsen": return "Bremsen";
              case "raeder": return "Räder"; case "auspuff": return "Auspuff";
              case "rest": return "Elektrik, Kühlung & Kraftstoff"; case "karosserie": return "Karosserie";
              case "innenraum": return "Innenraum"; default: return b; } }

        /// Welche Fluessigkeiten dieser Bereich betrifft.
        private static bool LaesstAb(string bereich, string fluessigkeit)
        {
            // A null area means a full strip, so every fluid is drained.
            if (bereich == null) return true;
            switch (bereich)
            {
                case "motor": return fluessigkeit == "Öl" || fluessigkeit == "Kühlmittel";
                case "bremsen": return fluessigkeit == "Bremsflüssigkeit";
                case "fahrwerk": return fluessigkeit == "Servoöl";
                case "rest": return fluessigkeit == "Kühlmittel" || fluessigkeit == "Scheibenwasser";
                // getriebe, raeder, auspuff and any other key drain nothing.
                default: return false;
            }
        }

        /// <summary>
        /// Drains the fluids that belong to the area and returns the names of those that actually
        /// held something. Oil is handled on its own because it is a single FluidData rather than
        /// one of the Behaelter types. It counts if its level or condition is above 0.001, and both
        /// are then set to zero.
        /// </summary>
        public static List<string> Ablassen(CarLoader car, string bereich = null)
        {
            var gelassen = new List<string>();
            var f = car.FluidsData;
            if (f == null) return gelassen;
            if (LaesstAb(bereich, "Öl") && f.Oil != null && (f.Oil.Level > 0.001f || f.Oil.Condition > 0.001f))
            { f.Oil.SetLevel(0f); f.Oil.SetCondition(0f); gelassen.Add("Öl"); }
            foreach (CarFluidType typ in Behaelter)
            {
                float stand = 0f;
                // A failing average read is treated as empty, so that type is skipped instead of
                // aborting the whole drain.
                try { stand = f.GetAvgLevel(typ, false); } catch (Exception) { }
                if (stand <= 0.001f) continue;
                if (!LaesstAb(bereich, FluessigName(typ))) continue;
                // Zeroes level and condition on every container of the type, not only on the
                // averaged value.
                f.SetLevelAndConditionOnAll(0f, 0f, typ);
                gelassen.Add(FluessigName(typ));
            }
            return gelassen;
        }
        /// <summary>
        /// Container fluid types handled besides oil; their order sets the order of names in the
        /// results.
        /// </summary>
        private static readonly CarFluidType[] Behaelter = { CarFluidType.Brake, CarFluidType.EngineCoolant, CarFluidType.PowerSteering, CarFluidType.WindscreenWash };

        /// <summary>
        /// One pending top-up: the container, its display name, the missing fraction of a full fill
        /// (0 to 1) and its rounded price.
        /// </summary>
        internal class Fuellung { public FluidData Daten; public string Name; public float Dazu; public int Preis; }

        /// <summary>
        /// True if any mounted part's id starts with korekOleju; only then is oil offered for
        /// refilling.
        /// </summary>
        private static bool OeldeckelDa(CarLoader car)
        {
            car.CachePartScripts();
            var t = car.GetPartScriptCache();
            for (int i = 0; t != null && i < t.Length; i++)
            {
                var ps = t[i];
                if (ps == null || ps.IsUnmounted) continue;
                if ((ps.id ?? "").StartsWith("korekOleju")) return true;
            }
            return false;
        }

        /// <summary>
        /// A container counts as present if its CarFluid exists and either has no PartScript above
        /// it or that part is mounted. A failure reading CarFluid counts as absent. A failing
        /// parent lookup leaves ps null and so counts as present.
        /// </summary>
        private static bool BehaelterDa(FluidData d)
        {
            CarFluid cf = null;
            try { cf = d.CarFluid; } catch (Exception) { }
            if (cf == null) return false;
            PartScript ps = null;
            try { ps = cf.GetComponentInParent<PartScript>(); } catch (Exception) { }
            return ps == null || !ps.IsUnmounted;
        }

        public static List<Fuellung> Aufzufuellen(CarLoader car)
        {
            var liste = new List<Fuellung>();
            // Skips null data and containers at 99.5% or more. Example: level 0.3 gives Dazu 0.7
            // and Preis round(0.7 * 20) = 14.
            void Pruefen(FluidData fd, string name)
            {
                if (fd == null || fd.Level >= 0.995f) return;
                float dazu = 1f - Mathf.Clamp01(fd.Level);
                liste.Add(new Fuellung { Daten = fd, Name = name, Dazu = dazu, Preis = Mathf.RoundToInt(dazu * VollPreis) });
            }
            var f = car.FluidsData;
            if (f == null) return liste;
            // Oil is only listed while OeldeckelDa finds its part mounted.
            if (OeldeckelDa(car)) Pruefen(f.Oil, "Öl");
            foreach (CarFluidType typ in Behaelter)
            {
                var behaelter = FluessigListe(f, typ);
                // Each container of a type is checked separately, so one type can give several
                // entries.
                for (int i = 0; behaelter != null && i < behaelter.Count; i++)
                    if (behaelter[i] != null && BehaelterDa(behaelter[i])) Pruefen(behaelter[i], FluessigName(typ));
            }
            return liste;
        }

        /// <summary>
        /// Fills every listed container to level 1 and raises its condition by the amount added,
        /// weighting the old fluid by its level. Example: level 0.4, condition 0.5 and Dazu 0.6
        /// give condition 0.4*0.5+0.6 = 0.8. Daten is used without a null check, which holds for
        /// lists from Aufzufuellen because it never adds null data.
        /// </summary>
        public static void Auffuellen(List<Fuellung> liste)
        {
            foreach (var x in liste)
            {
                float c = Mathf.Clamp01(x.Daten.Level * x.Daten.Condition + x.Dazu);
                x.Daten.SetLevel(1f);
                x.Daten.SetCondition(c);
            }
        }

        /// <summary>
        /// Display name of a container type; any type not listed, including WindscreenWash, maps to
        /// Scheibenwasser. LaesstAb compares against these same names.
        /// </summary>
        private static string FluessigName(CarFluidType typ)
        {
            switch (typ) { case CarFluidType.PowerSteering: return "Servoöl";
                           case CarFluidType.EngineCoolant: return "Kühlmittel";
                           case CarFluidType.Brake: return "Bremsflüssigkeit";
                           default: return "Scheibenwasser"; }
        }

        /// <summary>
        /// Picks the matching container list; unknown types fall back to WindscreenWash, as in
        /// FluessigName.
        /// </summary>
        private static Il2CppSystem.Collections.Generic.List<FluidData> FluessigListe(FluidsData f, CarFluidType typ)
        {
            switch (typ) { case CarFluidType.PowerSteering: return f.PowerSteering;
                           case CarFluidType.EngineCoolant: return f.EngineCoolant;
                           case CarFluidType.Brake: return f.Brake;
                           default: return f.WindscreenWash; }
        }

        /// Nachfuell- und Ablasskappen bleiben drin.
        private static bool Auslassen(PartScript ps)
        {
            // A part is kept if its sendMessage ends with Refill or its id starts with one of
            // three prefixes. An unreadable sendMessage just falls through to the id test.
            string send = null;
            try { send = ps.sendMessage; } catch (Exception) { }
            if (!string.IsNullOrEmpty(send) && send.EndsWith("Refill")) return true;
            var id = ps.id ?? "";
            return id.StartsWith("bagnet") || id.StartsWith("korekOleju") || id.StartsWith("korek_spustowy");
        }

        /// Sperre zuruecksetzen, wenn alle Blockierer schon ausgebaut sind.
        private static bool SperreVeraltet(PartScript ps)
        {
            // Returns true only when the part lists blockers, every listed blocker is null or
            // unmounted, and blockedNo was above zero. In that case blockedNo is forced to 0 so
            // the caller can ask IsBlocked again, and the log notes if IsBlocked still reports
            // true. An empty blocker list or any exception leaves the part untouched and returns
            // false.
            try
            {
                var blocked = ps.blockedBy;
                if (blocked == null || blocked.Count == 0) return false;
                for (int i = 0; i < blocked.Count; i++)
                    if (blocked[i] != null && !blocked[i].IsUnmounted) return false;
                int alt = ps.blockedNo;
                if (alt <= 0) return false;
                ps.blockedNo = 0;
                bool noch = ps.IsBlocked();
                MelonLoader.MelonLogger.Msg(string.Format(
                    "Auto zerlegen: {0} Sperre veraltet (blockedNo {1}, alle {2} Blockierer aus) -> 0{3}",
                    ps.id, alt, blocked.Count, noch ? ", IsBlocked bleibt TRUE" : ""));
                return true;
            }
            catch (Exception e) { MelonLoader.MelonLogger.Msg("Auto zerlegen: Sperre " + ps.id + " nicht pruefbar - " + e.Message); return false; }
        }

        /// Uebrig in einer Zeile: Hauptteile + Anzahl + Unterteile.
        public static string Uebrig(CarLoader car)
        {
            // Builds diagnostic text listing every mounted single-unmount part with its state;
            // parts that cannot be unmounted alone are only counted as Unterteile. frei?! marks a
            // part that is neither kept nor blocked yet still mounted, and n=-1 means blockedNo
            // could not be read.
            var hauptteile = new List<string>();
            int unter = 0;
            try
            {
                car.CachePartScripts();
                var t = car.GetPartScriptCache();
                for (int i = 0; t != null && i < t.Length; i++)
                {
                    var ps = t[i];
                    if (ps == null || ps.IsUnmounted) continue;
                    if (!ps.canUnmountSingle) { unter++; continue; }
                    string was;
                    if (Auslassen(ps)) was = "ausgelassen";
                    else
                    {
                        bool gesperrt = false;
                        try { gesperrt = ps.IsBlocked(); } catch (Exception) { }
                        var von = new List<string>();
                        int n = -1;
                        try
                        {
                            var b = ps.blockedBy;
                            for (int j = 0; b != null && j < b.Count; j++)
                                if (b[j] != null && !b[j].IsUnmounted) von.Add(b[j].id);
                        }
                        catch (Exception) { }
                        try { n = ps.blockedNo; } catch (Exception) { }
                        was = (gesperrt ? "gesperrt durch " + (von.Count > 0 ? string.Join("+", von) : "?") : "frei?!") + string.Format(" n={0}", n);
                    }
                    hauptteile.Add(ps.id + " (" + was + ")");
                }
            }
            catch (Exception e) { return "nicht lesbar: " + e.Message; }
            return hauptteile.Count + " Hauptteile, " + unter + " Unterteile: " + string.Join(", ", hauptteile);
        }

        /// <param name="bereich">Nur Teile dieses Bereichs zerlegen (siehe Bereiche), null = alle.</param>
        public static int Runde(CarLoader car, out int ein, string bereich = null, int hoechstens = 0)
        {
            // Runs one pass. It collects the free parts of the area, removes up to hoechstens of
            // them (0 means no limit) and clears the bolts of everything that came off. ein
            // reports how many parts of the area, or of the whole car, stay mounted, and the
            // return value is the number unmounted in this pass.
            car.CachePartScripts();
            var t = car.GetPartScriptCache();
            var kandidaten = new List<PartScript>();
            // The inventory is only needed to classify parts by area, so it is looked up only when
            // an area is given.
            GameInventory gi = bereich == null ? null : UnityEngine.Object.FindObjectOfType<GameInventory>();
            var blockiert = new List<PartScript>();
            // Pointers of candidates found by following blockers; only those are reported through
            // ImWeg.
            var kandidatenIds = new System.Collections.Generic.HashSet<nint>();
            System.Collections.Generic.HashSet<int> amLeben;
            int gezogen;
            for (int i = 0; t != null && i < t.Length; i++)
            {
                var ps = t[i];
                if (ps == null || ps.IsUnmounted || !ps.canUnmountSingle || Auslassen(ps)) continue;
                if (bereich != null && Bereich(ps, gi) != bereich) continue;
                bool blocked;
                try { blocked = ps.IsBlocked(); }
                catch (Exception) { continue; }
                // A stale lock is reset and the part is checked once more; if that check fails,
                // the part is dropped from this pass.
                if (blocked && SperreVeraltet(ps))
                {
                    try { blocked = ps.IsBlocked(); }
                    catch (Exception) { continue; }
                }
                if (blocked) blockiert.Add(ps); else kandidaten.Add(ps);
            }
            if (bereich != null && kandidaten.Count == 0 && blockiert.Count > 0)
            {
                // Nichts frei im Bereich: den Blockierern nachgehen, bis freie gefunden sind.
                var gesehen = new System.Collections.Generic.HashSet<nint>(blockiert.Select(x => x.Pointer));
                var schlange = new Queue<PartScript>(blockiert);
                while (schlange.Count > 0)
                {
                    var ps = schlange.Dequeue();
                    Il2CppSystem.Collections.Generic.List<PartScript> von = null;
                    try { von = ps.blockedBy; } catch (Exception) { }
                    for (int j = 0; von != null && j < von.Count; j++)
                    {
                        var b = von[j];
                        if (b == null || b.IsUnmounted || !gesehen.Add(b.Pointer)) continue;
                        bool gesperrt;
                        try { gesperrt = b.IsBlocked(); } catch (Exception) { continue; }
                        if (!gesperrt && b.canUnmountSingle && !Auslassen(b)) { kandidaten.Add(b); kandidatenIds.Add(b.Pointer); }
                        else schlange.Enqueue(b);
                    }
                }
            }

            // Snapshot of the indices mounted before unmounting. After the pass, every one of them
            // that is now unmounted gets its bolts cleared, not only the parts pulled in the loop.
            amLeben = new System.Collections.Generic.HashSet<int>();
            for (int i = 0; t != null && i < t.Length; i++)
                if (t[i] != null && !t[i].IsUnmounted) amLeben.Add(i);

            // Logs each part's id, area and shop group the first time an area is used for a car
            // model; HashSet.Add returns false on later calls.
            if (bereich != null && bereichGemessen.Add(car.carToLoad))
            {
                var zeilen = new List<string>();
                for (int i = 0; t != null && i < t.Length; i++)
                {
                    var ps = t[i];
                    if (ps == null) continue;
                    string gruppe = "?";
                    try { gruppe = gi?.GetItemPropertyCached(ps.id)?.ShopGroup ?? "-"; } catch (Exception) { }
                    zeilen.Add(ps.id + "=" + Bereich(ps, gi) + "/" + gruppe + (ps.IsUnmounted ? "(aus)" : "") + (ps.canUnmountSingle ? "" : "(unter)"));
                }
                MelonLoader.MelonLogger.Msg("Bereiche " + car.carToLoad + ": " + string.Join(", ", zeilen));
            }

            gezogen = 0;
            foreach (var ps in kandidaten)
            {
                // The limit counts successful unmounts only, so failed or skipped candidates do
                // not use it up.
                if (hoechstens > 0 && gezogen >= hoechstens) break;
                // A candidate can already be unmounted when it is reached; it is then skipped
                // without counting.
                if (ps.IsUnmounted) continue;
                if (bereich != null) MelonLoader.MelonLogger.Msg("Auto zerlegen [" + bereich + "]: " + ps.id);
                // On an exception the part is skipped here; if it still ended up unmounted, the
                // amLeben pass clears its bolts.
                try { ps.FastUnmount(); } catch (Exception e) { MelonLoader.MelonLogger.Warning("Auto zerlegen " + ps.id + ": " + e.Message); continue; }
                if (ps.IsUnmounted)
                {
                    gezogen++;
                    if (kandidatenIds.Contains(ps.Pointer)) ImWeg.Add(Spiel.Teilname(ps.id));
                }
                else MelonLoader.MelonLogger.Msg("Auto zerlegen: " + ps.id + " blieb drin");
            }
            foreach (int i in amLeben)
                if (t[i] != null && t[i].IsUnmounted) SchraubenWeg(t[i]);

            ein = 0;
            // ein uses the same area test as the candidate search but also counts blocked parts,
            // kept parts and sub-parts still mounted.
            for (int i = 0; t != null && i < t.Length; i++) { var p = t[i]; if (p == null || p.IsUnmounted) continue;
                if (bereich == null || Bereich(p, gi) == bereich) ein++; }
            return gezogen;
        }

        /// <summary>
        /// Unmounts every mounted part whose id the predicate accepts, clears its bolts and returns
        /// the display names of those that came off. Parts that stay mounted are only logged.
        /// Blocking and area are not checked here.
        /// </summary>
        public static List<string> Abbauen(CarLoader car, Func<string, bool> welche)
        {
            var abgebaut = new List<string>();
            car.CachePartScripts();
            var t = car.GetPartScriptCache();
            for (int i = 0; t != null && i < t.Length; i++)
            {
                var ps = t[i];
                if (ps == null || ps.IsUnmounted || string.IsNullOrEmpty(ps.id) || !welche(ps.id)) continue;
                try { ps.FastUnmount(); } catch (Exception e) { MelonLoader.MelonLogger.Warning("Abbauen " + ps.id + ": " + e.Message); continue; }
                if (!ps.IsUnmounted) MelonLoader.MelonLogger.Msg("Abbauen: " + ps.id + " blieb drin");
                else { SchraubenWeg(ps); abgebaut.Add(Spiel.Teilname(ps.id)); }
            }
            return abgebaut;
        }

        /// <summary>
        /// Moves each bolt of a removed part to its unmounted position, hides it and marks it as
        /// neither unmountable nor alive. A failure on one bolt is logged and the rest still run.
        /// </summary>
        private static void SchraubenWeg(PartScript ps)
        {
            Il2CppReferenceArray<MountObject> schrauben = null;
            try { schrauben = ps.MountObjects; } catch (Exception) { }
            for (int i = 0; schrauben != null && i < schrauben.Length; i++)
            {
                var mo = schrauben[i];
                if (mo == null) continue;
                try
                {
                    mo.SetFullUnmountPosition();
                    mo.ShowRenderers(false);
                    mo.SetCanBeUnmount(false);
                    mo.SetAlive(false);
                }
                catch (Exception e) { MelonLoader.MelonLogger.Warning("Auto zerlegen: Schraube an " + ps.id + ": " + e.Message); }
            }
        }

        /// <summary>
        /// Decides whether a car part belongs in the part list and builds its id. body and details
        /// never do, and plates only while the plate handle has children. Interior pieces use their
        /// InteractiveObject id, and other parts use the model id plus the tuned part id. For
        /// plates, id is set even when false is returned.
        /// </summary>
        public static bool InTeileliste(CarLoader car, CarPart p, out string id)
        {
            id = null;
            GameObject h = p.handle;
            if (h == null) return false;
            switch (h.name)
            {
                case "body": case "details": return false;
                case "license_plate_front": case "license_plate_rear":
                    id = car.carToLoad + "-" + p.GetIDWithTuned();
                    return h.transform.childCount > 0;
                case "seatLeft": case "seatRight": case "bench": case "benchFront": case "steeringWheel":
                    var io = h.GetComponent<InteractiveObject>();
                    if (io == null) return false;
                    id = io.id;
                    return true;
                default:
                    id = car.carToLoad + "-" + p.GetIDWithTuned();
                    return true;
            }
        }

        /// <summary>
        /// A part is interior if its handle has one of the five names that InTeileliste handles
        /// through InteractiveObject; a missing handle is not interior.
        /// </summary>
        public static bool IstInnenraum(CarPart p)
        {
            string n = p.handle != null ? p.handle.name : null;
            return n == "seatLeft" || n == "seatRight" || n == "bench" || n == "benchFront" || n == "steeringWheel";
        }

        /// <summary>
        /// Takes off listed car parts: teil 2 selects all, 1 only interior, and any other value
        /// only body parts. With unter above 0, parts whose shown condition in percent is at or
        /// above unter stay on; with unter 30, condition 0.25 gives 25 and comes off, while 0.30
        /// gives 30 and stays. dran counts selected parts still on and below the threshold, and
        /// gesperrt collects each distinct lock reason once.
        /// </summary>
        public static int KarosserieAb(CarLoader car, int teil, out int dran, out List<string> gesperrt, int unter = 0)
        {
            gesperrt = new List<string>();
            var teile = car.GetCarParts();
            var auswahl = new List<CarPart>();
            for (int i = 0; teile != null && i < teile.Count; i++)
                if (teile[i] != null && InTeileliste(car, teile[i], out _))
                    if (teil == 2 || IstInnenraum(teile[i]) == (teil == 1)) auswahl.Add(teile[i]);
            int vorher = auswahl.Count(p => !p.Unmounted);
            var reason = default(TakePartOffLockReason);
            foreach (var p in auswahl)
            {
                if (p.Unmounted || (unter > 0 && Mathf.RoundToInt(Angezeigt(p) * 100f) >= unter)) continue;
                if (!car.CanTakeOffCarPart(p.name, ref reason))
                {
                    MelonLoader.MelonLogger.Msg($"Karosserie abnehmen: {p.name} gesperrt {reason}");
                    if (!gesperrt.Contains(reason.ToString())) gesperrt.Add(reason.ToString());
                    continue;
                }
                try { car.TakeOffCarPart(p.name); } catch (Exception e) { MelonLoader.MelonLogger.Warning($"Karosserie abnehmen {p.name}: {e.Message}"); }
                if (!p.Unmounted) MelonLoader.MelonLogger.Msg($"Karosserie abnehmen: {p.name} blieb dran");
            }
            dran = auswahl.Count(p => !p.Unmounted && (unter <= 0 || Mathf.RoundToInt(Angezeigt(p) * 100f) < unter));
            // Compares mounted counts before and after, so any selected part that came off during
            // the loop counts.
            int gezogen = vorher - auswahl.Count(p => !p.Unmounted);
            if (gezogen > 0) AbgenommenAm = Time.unscaledTime;
            return gezogen;
        }

        /// <summary>
        /// Uses the displayed condition and falls back to the raw one if reading it throws.
        /// </summary>
        private static float Angezeigt(CarPart p)
        {
            try { return p.ConditionToShow; } catch (Exception) { return p.Condition; }
        }

        /// <summary>
        /// True while any car part is taking on or off or otherwise in progress; parts that throw
        /// on reading are ignored.
        /// </summary>
        public static bool AbbauLaeuft(CarLoader car)
        {
            var teile = car.GetCarParts();
            for (int i = 0; teile != null && i < teile.Count; i++)
            {
                var p = teile[i];
                if (p != null) try { if (p.TakeOnOffInProgress || p.InProgress) return true; } catch (Exception) { }
            }
            return false;
        }
    }
}
