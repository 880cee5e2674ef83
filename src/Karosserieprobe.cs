/*
 * Watches the car parts on the lift slot returned by Spiel.AutoAufStellplatz(Platz) and offers
 * manual probes that take parts off or mount them again. Tick runs about once per second while An
 * is set and the workshop is loaded. It waits until a newly seen car has stood for eight seconds,
 * logs every part once, then logs only the per-part differences against the stored snapshot.
 * Abnehmen and Anbauen hand a list of part names to Tick, which logs those parts once more three
 * seconds later. Runde, Anbauen and RundeAnbauen take parts off or mount them, paying each mount
 * with the least worn matching inventory item and writing a summary to Tausch.Meldung.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnityEngine;

namespace CMS21_Multiplayer
{
    /// <summary>
    /// Beobachtet die Karosserie eines Autos auf Hebebühne 1 und meldet im Log,
    /// wenn sich etwas daran entfernt oder angebaut wird.
    /// </summary>
    internal static class Karosserieprobe
    {
        /// <summary>
        /// Switch for Tick; set from outside and cleared by Tick itself when one of its passes
        /// throws.
        /// </summary>
        public static bool An;
        /// <summary>
        /// Slot index passed to Spiel.AutoAufStellplatz by every method here.
        /// </summary>
        private const int Platz = 3;
        /// <summary>
        /// Unscaled time before which Tick returns at once; Tick moves it one second ahead on each
        /// pass.
        /// </summary>
        private static float naechste;
        /// <summary>
        /// Last snapshot from Tick, mapping part key to the text from Zustand; it is compared
        /// against the next pass.
        /// </summary>
        private static Dictionary<string, string> stand = new Dictionary<string, string>();
        /// <summary>
        /// carToLoad of the car whose full listing has already been logged; null means the next car
        /// counts as new.
        /// </summary>
        private static string auto;
        // Ein auf die Hebebuehne gestelltes Auto wird kurz nach dem Einladen
        // umgestellt – erst melden, wenn es acht Sekunden steht.
        private static string gesehen;
        /// <summary>
        /// Unscaled time at which the car held in gesehen has stood long enough to be logged.
        /// </summary>
        private static float gesehenAb;

        /// <summary>Frische Probe fuer die neu geladene Werkstatt.</summary>
        public static void SzeneGeladen()
        {
            // nachpruefen is not reset here, so a pending three-second recheck still runs in the
            // next workshop once a car is present.
            gesehen = null;
            auto = null;
            stand.Clear();
        }

        /// <summary>
        /// Builds the compact state that Tick compares, e.g. "ein darf ab" or "AUS gesperrt " plus
        /// the lock reason; the first word is always "ein" or "AUS".
        /// </summary>
        private static string Zustand(CarLoader car, CarPart p)
        {
            string darf;
            // CanTakeOffCarPart fills the lock reason through ref, so it needs an initial value.
            TakePartOffLockReason grund = default;
            try
            {
                darf = car.CanTakeOffCarPart(p.name, ref grund)
                    ? "darf ab" : "gesperrt " + grund;
            }
            catch (Exception e) { darf = "? " + e.GetType().Name; }
            return (p.Unmounted ? "AUS" : "ein") + " " + darf;
        }

        /// <summary>
        /// Detail text for the log: wear values formatted to three decimals, quality, variant,
        /// extra text, a missing handle and the connected parts.
        /// </summary>
        private static string Angaben(CarPart p)
        {
            string verbunden = "";
            try
            {
                Il2CppSystem.Collections.Generic.List<string> il = p.ConnectedParts;
                if (il != null && il.Count > 0)
                {
                    var kurz = new List<string>();
                    // Only the first eight connected names are listed, while the full count is
                    // still shown; with twelve connections the text reads "verbunden 12" followed
                    // by eight names.
                    for (int i = 0; i < il.Count && i < 8; i++) kurz.Add(il[i]);
                    verbunden = $", verbunden {il.Count} [{string.Join(", ", kurz)}]";
                }
            }
            catch (Exception) { verbunden = ", verbunden ?"; }
            return $"zust {p.Condition:0.000} struktur {p.StructureCondition:0.000} " +
                $"lack {p.ConditionPaint:0.000} delle {p.Dent:0.000} " +
                $"q {p.Quality}{(string.IsNullOrEmpty(p.TunedID) ? "" : " tuned " + p.TunedID)} " +
                $"geschaltet {p.Switched}{(string.IsNullOrEmpty(p.AdditionalString) ? "" : " zusatz '" + p.AdditionalString + "'")}" +
                (p.handle == null ? " ohne handle" : "") + verbunden;
        }

        /// <summary>Steht das Teil in der Teileliste dieses Autos?</summary>
        public static bool InListe(CarLoader car, CarPart p, out string id)
        {
            // Passes through to AutoZerlegen.InTeileliste; id receives the item ID that the part
            // list expects for this part.
            return AutoZerlegen.InTeileliste(car, p, out id);
        }

        /// <summary>
        /// Log text telling whether the part is in the part list; a throw becomes "Liste ?" plus
        /// the exception type.
        /// </summary>
        private static string Liste(CarLoader car, CarPart p)
        {
            try
            {
                string id;
                return InListe(car, p, out id)
                    ? "Liste ja (" + p.handle.name + ", " + id + ")"
                    : "Liste nein (" + (p.handle?.name ?? "ohne handle") + ")";
            }
            catch (Exception e) { return "Liste ? " + e.GetType().Name; }
        }

        /// <summary>
        /// Probe: nimmt jedes eingebaute Teil aus der Teileliste ab, soweit das
        /// Spiel es erlaubt, und meldet, wie viele abgingen, schon mitgekommen
        /// waren oder dran blieben, samt Inventar vorher und nachher.
        /// </summary>
        public static void Runde()
        {
            try
            {
                // Every probe first needs a car on the slot; without one it only sets the
                // on-screen message.
                CarLoader car = Spiel.AutoAufStellplatz(Platz);
                if (car == null) { Tausch.Meldung = "Probe: kein Auto auf Hebebühne 1."; return; }
                Il2CppSystem.Collections.Generic.List<CarPart> teile = car.GetCarParts();
                // Mounted parts are collected before anything is taken off, because removing one
                // part can unmount others during the loop.
                var dran = new List<CarPart>();
                for (int i = 0; teile != null && i < teile.Count; i++)
                {
                    if (teile[i] == null || teile[i].Unmounted) continue;
                    string id;
                    if (InListe(car, teile[i], out id)) dran.Add(teile[i]);
                }
                // -1 marks an inventory or item list that could not be read, so the before and
                // after counts stay comparable in the message.
                int vorher = Spiel.Inventar()?.GetItems()?.Count ?? -1;
                float beginn = Time.realtimeSinceStartup;
                int abgenommen = 0;
                int mitgekommen = 0;
                // The lock reason is reused across loop passes and only logged when a part is
                // locked.
                TakePartOffLockReason grund = default;
                foreach (CarPart p in dran)
                {
                    // A part in dran that is already unmounted here was taken off together with an
                    // earlier part and counts as mitgekommen.
                    if (p.Unmounted) { mitgekommen++; continue; } // mit einem vorigen Teil abgegangen
                    if (!car.CanTakeOffCarPart(p.name, ref grund))
                    {
                        MelonLogger.Msg($"Karosserieprobe Runde: {p.name} gesperrt {grund}");
                        continue;
                    }
                    // A throwing removal is logged and skipped, so the remaining parts are still
                    // tried.
                    try { car.TakeOffCarPart(p.name); }
                    catch (Exception e)
                    {
                        MelonLogger.Warning($"Karosserieprobe Runde {p.name}: {e.Message}");
                        continue;
                    }
                    // Success is judged by the Unmounted flag after the call, not by the call
                    // returning.
                    if (p.Unmounted) abgenommen++;
                    else MelonLogger.Msg($"Karosserieprobe Runde: {p.name} blieb dran");
                }
                int nachher = Spiel.Inventar()?.GetItems()?.Count ?? -1;
                int starr = 0;
                int nochDran = 0;
                // A second pass over the same part list counts what is still mounted and how many
                // of those are in the part list.
                for (int i = 0; teile != null && i < teile.Count; i++)
                {
                    if (teile[i] == null || teile[i].Unmounted) continue;
                    nochDran++;
                    string id;
                    if (InListe(car, teile[i], out id)) starr++;
                }
                // Example: 40 in the list, 30 taken off and 4 carried along leave 6 of them still
                // mounted, and starr also counts those 6.
                string meldung = $"{dran.Count} in der Liste, {abgenommen} abgenommen, " +
                    $"{mitgekommen} kamen mit; noch {nochDran} dran ({starr} davon in der Liste); " +
                    $"Inventar {vorher}->{nachher}; {(Time.realtimeSinceStartup - beginn) * 1000f:0} ms";
                MelonLogger.Msg("Karosserieprobe Runde: " + meldung);
                Tausch.Meldung = "Probe Runde: " + meldung;
            }
            catch (Exception e)
            {
                MelonLogger.Warning($"Karosserieprobe Runde: {e}");
                Tausch.Meldung = "Probe Runde: Fehler " + e.Message;
            }
        }

        /// <summary>
        /// Wie ein Teil gerade dasteht: aus oder ein und ob sein handle aktiv ist.
        /// </summary>
        private static string Sicht(CarLoader car, string name)
        {
            // Missing names are reported as "fehlt" instead of throwing, so Abnehmen, Anbauen and
            // Tick can list connected parts that do not resolve.
            CarPart p = car.GetCarPart(name);
            if (p == null) return name + " fehlt";
            string handle;
            try
            {
                // Shows activeSelf and activeInHierarchy together, so a handle that is active but
                // sits under an inactive parent can be told apart.
                handle = p.handle == null ? "ohne handle"
                    : $"aktiv {p.handle.activeSelf}/{p.handle.activeInHierarchy}";
            }
            catch (Exception e) { handle = "? " + e.GetType().Name; }
            return $"{name} {(p.Unmounted ? "AUS" : "ein")} {handle}";
        }

        /// <summary>
        /// Nimmt ein einzelnes Teil ab und protokolliert den Zustand von ihm und
        /// seinen verbundenen Teilen sowie die Inventargröße davor, gleich
        /// danach und drei Sekunden später.
        /// </summary>
        public static void Abnehmen(string name)
        {
            try
            {
                CarLoader car = Spiel.AutoAufStellplatz(Platz);
                if (car == null) { Tausch.Meldung = "Probe: kein Auto auf Hebebühne 1."; return; }
                CarPart hauptsache = car.GetCarPart(name);
                if (hauptsache == null) { Tausch.Meldung = "Probe: " + name + " nicht gefunden."; return; }
                // The part itself comes first, followed by every name from its ConnectedParts; a
                // failed read leaves only the part.
                var beteiligt = new List<string> { name };
                try
                {
                    Il2CppSystem.Collections.Generic.List<string> il = hauptsache.ConnectedParts;
                    for (int i = 0; il != null && i < il.Count; i++) beteiligt.Add(il[i]);
                }
                catch (Exception) { }
                int vorher = Spiel.Inventar()?.GetItems()?.Count ?? -1;
                MelonLogger.Msg("Karosserieprobe TakeOffCarPart: vorher " +
                    string.Join("; ", beteiligt.Select(n => Sicht(car, n))) +
                    " | Inventar " + vorher);
                // This call is not caught separately; a throw goes to the outer catch, and then no
                // recheck is scheduled.
                car.TakeOffCarPart(name);
                int nachher = Spiel.Inventar()?.GetItems()?.Count ?? -1;
                // Sofort danach und noch einmal drei Sekunden später.
                MelonLogger.Msg("Karosserieprobe TakeOffCarPart: gleich danach " +
                    string.Join("; ", beteiligt.Select(n => Sicht(car, n))) +
                    " | Inventar " + nachher);
                // Hands the names to Tick, which logs them again once unscaled time reaches
                // nachpruefenAb and a car is on the slot.
                nachpruefen = beteiligt;
                nachpruefenAb = UnityEngine.Time.unscaledTime + 3f;
                Tausch.Meldung = "Probe TakeOffCarPart: " + name + " – Ergebnis im Log (3 s später nochmals).";
            }
            catch (Exception e)
            {
                MelonLogger.Warning($"Karosserieprobe TakeOffCarPart: {e}");
                Tausch.Meldung = "Probe: Fehler " + e.Message;
            }
        }

        private static List<string> nachpruefen;
        private static float nachpruefenAb;

        /// <summary>
        /// Baut ein ausgebautes Teil mit dem besten passenden Item aus dem
        /// Inventar an und protokolliert das Ergebnis. art: "FromSave" (über
        /// das Spiel) oder "direkt" (nur aktivieren).
        /// </summary>
        public static void Anbauen(string name, string art = "FromSave")
        {
            try
            {
                CarLoader car = Spiel.AutoAufStellplatz(Platz);
                if (car == null) { Tausch.Meldung = "Probe: kein Auto auf Hebebühne 1."; return; }
                CarPart teil = car.GetCarPart(name);
                if (teil == null) { Tausch.Meldung = "Probe: " + name + " nicht gefunden."; return; }
                // Only an unmounted part can be mounted; the message reports a part that is
                // already on.
                if (!teil.Unmounted) { Tausch.Meldung = "Probe: " + name + " ist schon dran."; return; }
                // Items dieses Teils tragen Auto- und Teilnamen vorn.
                string vorn = car.carToLoad + "-" + name;
                Inventory inv = Spiel.Inventar();
                // The item list is read once and also used to find the items for the connected
                // parts below.
                Il2CppSystem.Collections.Generic.List<Item> items = inv?.GetItems();
                // Das am wenigsten verschlissene passende Item.
                Item beste = null;
                var passende = new List<string>();
                for (int i = 0; items != null && i < items.Count; i++)
                {
                    Item it = items[i];
                    if (it == null || it.ID == null) continue;
                    // Items reported by AngKiste.FremdImInventar are skipped here and when
                    // choosing items for connected parts.
                    if (AngKiste.FremdImInventar(it.UID)) continue; // gehört einem anderen Teil
                    if (!it.ID.StartsWith(vorn)) continue;
                    string rest = it.ID.Substring(vorn.Length);
                    // Enumerable.All is true for an empty rest, so an ID that is exactly the
                    // prefix also matches.
                    if (!System.Linq.Enumerable.All(rest, char.IsDigit)) continue;
                    passende.Add($"{it.ID}#{it.UID} {it.Condition:0.000} Delle {it.Dent:0.00}");
                    // Keeps the item with the highest Condition; on a tie the one found first
                    // stays.
                    if (beste == null || it.Condition > beste.Condition) beste = it;
                }
                MelonLogger.Msg($"Karosserieprobe Anbau: {name} {Angaben(teil)} | " +
                    $"passend {passende.Count}: {string.Join("; ", passende)}");
                // Nothing is changed on the car when no item matches; the candidate log above has
                // already been written.
                if (beste == null) { Tausch.Meldung = "Probe Anbau: kein " + name + " im Inventar."; return; }
                // Variante, Zustand und Delle des Items übernehmen.
                teil.TunedID = beste.ID.Substring(car.carToLoad.Length + 1);
                car.SetCondition(teil, beste.Condition);
                try { car.SetDent(teil, beste.Dent); } catch (Exception e) { MelonLogger.Warning("Karosserieprobe Anbau SetDent: " + e.Message); }
                // Records which connected parts are unmounted before the mount, so parts mounted
                // along with it can be found afterwards.
                var verbunden = new List<string>();
                try
                {
                    Il2CppSystem.Collections.Generic.List<string> il = teil.ConnectedParts;
                    for (int i = 0; il != null && i < il.Count; i++)
                    {
                        CarPart m = car.GetCarPart(il[i]);
                        if (m != null && m.Unmounted) verbunden.Add(il[i]);
                    }
                }
                catch (Exception) { }
                // "direkt" only clears the flag and shows the handle; any other value uses the
                // game's TakeOnCarPartFromSave.
                if (art == "direkt")
                {
                    teil.Unmounted = false;
                    if (teil.handle != null) teil.handle.SetActive(true);
                }
                else car.TakeOnCarPartFromSave(name);
                // Mitgezogene verbundene Teile werden mit einem Item aus dem
                // Inventar bezahlt, sonst wieder ausgebaut.
                foreach (string m in verbunden)
                {
                    CarPart mp = car.GetCarPart(m);
                    // Connected parts that stayed unmounted need no item and are skipped.
                    if (mp == null || mp.Unmounted) continue;
                    Item mit = null;
                    string mvorn = car.carToLoad + "-" + m;
                    for (int i = 0; items != null && i < items.Count; i++)
                    {
                        Item it = items[i];
                        if (it == null || it.ID == null) continue;
                        if (AngKiste.FremdImInventar(it.UID)) continue;
                        if (!it.ID.StartsWith(mvorn)) continue;
                        string rest = it.ID.Substring(mvorn.Length);
                        if (!System.Linq.Enumerable.All(rest, char.IsDigit)) continue;
                        if (mit == null || it.Condition > mit.Condition) mit = it;
                    }
                    if (mit != null)
                    {
                        // The pulled-in part takes the item's variant, condition and dent, and the
                        // item is deleted as payment.
                        mp.TunedID = mit.ID.Substring(car.carToLoad.Length + 1);
                        car.SetCondition(mp, mit.Condition);
                        try { car.SetDent(mp, mit.Dent); } catch (Exception) { }
                        car.UpdateCarBodyPart(mp);
                        inv.Delete(mit);
                        MelonLogger.Msg($"Karosserieprobe Anbau: verbunden {m} mit {mit.ID}#{mit.UID} {mit.Condition:0.000} bezahlt");
                    }
                    else
                    {
                        // Ohne Item wieder ausbauen.
                        mp.Unmounted = true;
                        if (mp.handle != null) mp.handle.SetActive(false);
                        car.UpdateCarBodyPart(mp);
                        MelonLogger.Msg($"Karosserieprobe Anbau: verbunden {m} kein Teil im Inventar - wieder AUS ({Sicht(car, m)})");
                    }
                }
                // Refreshes the main part after the connected parts are settled, then checks
                // whether the mount took effect.
                car.UpdateCarBodyPart(teil);
                // Nur ein eingebautes Teil verbraucht das Item.
                if (teil.Unmounted)
                    MelonLogger.Msg($"Karosserieprobe Anbau {art}: {name} blieb AUS - Item bleibt im Inventar");
                else
                    inv.Delete(beste);
                // Still reads beste after it may have been deleted, for the log line.
                MelonLogger.Msg($"Karosserieprobe Anbau {art}: gleich danach mit {beste.ID}#{beste.UID}: {Sicht(car, name)} | {Angaben(teil)}");
                // Builds the same recheck list as Abnehmen so Tick logs the part and its
                // connections again three seconds later.
                var beteiligt = new List<string> { name };
                try
                {
                    Il2CppSystem.Collections.Generic.List<string> il = teil.ConnectedParts;
                    for (int i = 0; il != null && i < il.Count; i++) beteiligt.Add(il[i]);
                }
                catch (Exception) { }
                nachpruefen = beteiligt;
                nachpruefenAb = UnityEngine.Time.unscaledTime + 3f;
                Tausch.Meldung = "Probe Anbau: " + name + " – Ergebnis im Log (3 s später nochmals). Bitte anschauen.";
            }
            catch (Exception e)
            {
                MelonLogger.Warning($"Karosserieprobe Anbau: {e}");
                Tausch.Meldung = "Probe Anbau: Fehler " + e.Message;
            }
        }

        /// <summary>
        /// Welches Item zu diesem Einbauplatz gehört. Trägt die erwartete ID
        /// den Namen des Autos, passt jedes Item aus Auto- und Teilnamen mit
        /// Ziffern dahinter, sonst nur genau die erwartete ID; davon das am
        /// wenigsten verschlissene, das noch nicht genommen ist.
        /// </summary>
        private static Item BestesFuer(CarLoader car, CarPart p, Il2CppSystem.Collections.Generic.List<Item> items,
            HashSet<long> genommen)
        {
            // Parts missing from the part list, or with no expected ID, get no item.
            string erwartet;
            if (!AutoZerlegen.InTeileliste(car, p, out erwartet) || erwartet == null)
                return null;
            string vorn = car.carToLoad + "-" + p.name;
            // Decides the matching rule: an expected ID that starts with the car name accepts any
            // digit suffix, otherwise only the exact expected ID.
            bool imAuto = erwartet.StartsWith(car.carToLoad + "-");
            Item beste = null;
            for (int i = 0; items != null && i < items.Count; i++)
            {
                Item it = items[i];
                // genommen excludes items by UID. RundeAnbauen never adds to it, so an item is kept from
                // being picked twice only because inv.Delete removes it from the list fetched
                // next.
                if (it == null || it.ID == null || genommen.Contains(it.UID)) continue;
                if (AngKiste.FremdImInventar(it.UID)) continue;
                bool passt;
                if (imAuto)
                {
                    if (!it.ID.StartsWith(vorn)) continue;
                    string rest = it.ID.Substring(vorn.Length);
                    // Same digit rule as in Anbauen; an empty rest passes.
                    passt = System.Linq.Enumerable.All(rest, char.IsDigit);
                }
                else passt = it.ID == erwartet;
                // Ties keep the first item found.
                if (passt && (beste == null || it.Condition > beste.Condition)) beste = it;
            }
            return beste;
        }

        /// <summary>
        /// Copies an item's wear and variant onto the part before it is mounted or refreshed.
        /// </summary>
        private static void Uebernehmen(CarLoader car, CarPart p, Item it)
        {
            // Die Variante steckt im Item-Namen hinter dem Autonamen.
            if (it.ID.StartsWith(car.carToLoad + "-"))
                p.TunedID = it.ID.Substring(car.carToLoad.Length + 1);
            car.SetCondition(p, it.Condition);
            // A throwing SetDent is ignored, so condition and variant still apply.
            try { car.SetDent(p, it.Dent); } catch (Exception) { }
        }

        /// <summary>
        /// Baut jedes ausgebaute Teil aus der Teileliste mit dem besten
        /// passenden Item aus dem Inventar an; mitgezogene verbundene Teile
        /// werden ebenso bezahlt oder wieder ausgebaut.
        /// </summary>
        public static void RundeAnbauen()
        {
            try
            {
                CarLoader car = Spiel.AutoAufStellplatz(Platz);
                if (car == null) { Tausch.Meldung = "Probe: kein Auto auf Hebebühne 1."; return; }
                Inventory inv = Spiel.Inventar();
                Il2CppSystem.Collections.Generic.List<CarPart> teile = car.GetCarParts();
                var genommen = new HashSet<long>();
                int angebaut = 0;
                int verbunden = 0;
                var fehltNoch = new List<string>();
                for (int i = 0; teile != null && i < teile.Count; i++)
                {
                    CarPart p = teile[i];
                    // Only unmounted parts are worked on.
                    if (p == null || !p.Unmounted) continue;
                    // Kennzeichen bleiben aus.
                    if (p.name.StartsWith("license_plate")) continue;
                    string erwartetId;
                    // Parts outside the part list are neither mounted nor reported as missing.
                    if (!AutoZerlegen.InTeileliste(car, p, out erwartetId)) continue;
                    // The items are read fresh for each part, so items deleted for earlier parts
                    // are no longer offered.
                    Il2CppSystem.Collections.Generic.List<Item> items = inv.GetItems();
                    Item beste = BestesFuer(car, p, items, genommen);
                    // A part without a matching item is recorded in fehltNoch and left unmounted.
                    if (beste == null) { fehltNoch.Add(p.name); continue; }
                    List<string> verbundenAus = new List<string>();
                    try
                    {
                        Il2CppSystem.Collections.Generic.List<string> il = p.ConnectedParts;
                        for (int j = 0; il != null && j < il.Count; j++)
                        {
                            CarPart m = car.GetCarPart(il[j]);
                            // As in Anbauen, only connected parts that are unmounted now can be
                            // pulled in by this mount.
                            if (m != null && m.Unmounted) verbundenAus.Add(il[j]);
                        }
                    }
                    catch (Exception) { }
                    // Item values go onto the part before TakeOnCarPartFromSave, so the mount uses
                    // the chosen variant and wear.
                    Uebernehmen(car, p, beste);
                    car.TakeOnCarPartFromSave(p.name);
                    car.UpdateCarBodyPart(p);
                    // If the part is still unmounted after the mount, the item is kept and the
                    // part is listed as "blieb AUS".
                    if (p.Unmounted)
                    {
                        MelonLogger.Msg($"Karosserie-Runde: {p.name} blieb AUS - Item bleibt");
                        fehltNoch.Add(p.name + " (blieb AUS)");
                        continue;
                    }
                    // The item is deleted only after the mount is confirmed.
                    inv.Delete(beste);
                    angebaut++;
                    MelonLogger.Msg($"Karosserie-Runde: {p.name} mit {beste.ID}#{beste.UID} {beste.Condition:0.000}");
                    // Mitgezogene verbundene Teile bezahlen.
                    foreach (string m in verbundenAus)
                    {
                        CarPart mp = car.GetCarPart(m);
                        if (mp == null || mp.Unmounted) continue;
                        // Each pulled-in part is matched against a freshly read list, which no
                        // longer holds the item just deleted for the main part.
                        Item mbeste = BestesFuer(car, mp, inv.GetItems(), genommen);
                        if (mbeste != null)
                        {
                            // alt holds the variant before the item is applied, so it can be
                            // compared after Uebernehmen.
                            string alt = mp.TunedID;Uebernehmen(car, mp, mbeste);
                            // A changed variant is mounted again so that it takes effect; a throw
                            // is logged and the item is still deleted below.
                            if (mp.TunedID != alt) { try { car.TakeOnCarPartFromSave(m); } catch (Exception e) { MelonLogger.Warning($"Karosserie-Runde TakeOn {m}: {e.Message}"); } }
                            car.UpdateCarBodyPart(mp);
                            inv.Delete(mbeste);
                            verbunden++;
                            MelonLogger.Msg($"Karosserie-Runde: verbunden {m} mit {mbeste.ID}#{mbeste.UID} {mbeste.Condition:0.000}");
                        }
                        else
                        {
                            // Ohne Item wieder ausbauen.
                            mp.Unmounted = true;
                            if (mp.handle != null) mp.handle.SetActive(false);
                            car.UpdateCarBodyPart(mp);
                            fehltNoch.Add(m + " (verbunden, wieder AUS)");
                            MelonLogger.Msg($"Karosserie-Runde: verbunden {m} kein Teil im Inventar - wieder AUS ({Sicht(car, m)})");
                        }
                    }
                }
                // fehltNoch holds missing main parts, parts that stayed unmounted and pulled-in
                // parts that were unmounted again.
                MelonLogger.Msg($"Karosserie-Runde fertig: {angebaut} angebaut, {verbunden} verbunden mit, fehlt {fehltNoch.Count}: {string.Join(", ", fehltNoch)}");
                Tausch.Meldung = $"Karosserie-Runde: {angebaut} angebaut (+{verbunden} verbunden), {fehltNoch.Count} fehlen – Details im Log.";
            }
            catch (Exception e)
            {
                MelonLogger.Warning($"Karosserie-Runde: {e}");
                Tausch.Meldung = "Karosserie-Runde: Fehler " + e.Message;
            }
        }

        // Einmal je Sekunde: ein neu abgestelltes Auto ganz protokollieren,
        // danach nur die Änderungen. Bei einem Fehler schaltet es sich ab.
        public static void Tick()
        {
            // Returns at once when switched off, outside the workshop, or less than a second after
            // the last pass.
            if (!An || !Spiel.InWerkstatt || Time.unscaledTime < naechste) return;
            // The next time is set before the work, so a pass that throws also waits a full second
            // before the next one.
            naechste = Time.unscaledTime + 1f;
            try
            {
                CarLoader car = Spiel.AutoAufStellplatz(Platz);
                // Drei Sekunden nach Abnehmen oder Anbau noch einmal nachsehen.
                if (car != null && nachpruefen != null && Time.unscaledTime >= nachpruefenAb)
                {
                    MelonLogger.Msg("Karosserieprobe TakeOffCarPart: 3 s danach " +
                        string.Join("; ", nachpruefen.Select(n => Sicht(car, n))) +
                        " | Inventar " + (Spiel.Inventar()?.GetItems()?.Count ?? -1));
                    // Clearing the list makes the recheck run once.
                    nachpruefen = null;
                }
                if (car == null)
                {
                    // Logged once when the car disappears; clearing auto makes a later car count
                    // as new.
                    if (auto != null) MelonLogger.Msg("Karosserieprobe: kein Auto mehr auf Hebebuehne 1");
                    auto = null;
                    stand.Clear();
                    return;
                }
                // The wait applies only while a different car is not yet listed. Example: a car
                // first seen at 100 s is skipped until 108 s; if carToLoad changes meanwhile, the
                // wait starts again.
                if (auto != car.carToLoad)
                {
                    if (gesehen != car.carToLoad) { gesehen = car.carToLoad; gesehenAb = Time.unscaledTime + 8f; }
                    if (Time.unscaledTime < gesehenAb) return; // 8 s still stehen
                }

                // Evaluated after the wait, so neu is true only on the first pass once a new car
                // has stood eight seconds.
                bool neu = auto != car.carToLoad;
                Il2CppSystem.Collections.Generic.List<CarPart> teile = car.GetCarParts();
                var jetzt = new Dictionary<string, string>();
                var carpart = new Dictionary<string, CarPart>();
                for (int i = 0; teile != null && i < teile.Count; i++)
                {
                    CarPart p = teile[i];
                    if (p == null) continue;
                    string schluessel = p.name ?? "?";
                    // A repeated part name gets "#" and its list index, e.g. the second "wheel" at
                    // index 7 becomes "wheel#7", so both keep their own entry.
                    if (carpart.ContainsKey(schluessel)) schluessel += "#" + i;
                    jetzt[schluessel] = Zustand(car, p);
                    carpart[schluessel] = p;
                }

                // A new car gets a full listing sorted by key; afterwards only changes are logged.
                if (neu)
                {
                    auto = car.carToLoad;
                    string bedingung;
                    // Reading CanMountUnmountBodyParts can throw; "?" is logged instead.
                    try { bedingung = car.CanMountUnmountBodyParts.ToString(); }
                    catch (Exception) { bedingung = "?"; }
                    MelonLogger.Msg($"Karosserieprobe: {auto} auf Hebebuehne 1, {jetzt.Count} CarParts " +
                        $"({jetzt.Values.Count(v => v.StartsWith("ein"))} eingebaut, {jetzt.Values.Count(v => v.StartsWith("ein darf"))} duerfen ab), " +
                        $"CanMountUnmountBodyParts {bedingung}, Karosserie {car.GetBodyCondition():0.000}, Innenraum {car.GetInteriorCondition():0.000}");
                    foreach (var kv in jetzt.OrderBy(x => x.Key))
                        MelonLogger.Msg($"Karosserieprobe:   {kv.Key} | {kv.Value} | {Liste(car, carpart[kv.Key])} | {Angaben(carpart[kv.Key])}");
                }
                else
                {
                    // Logs parts whose state text changed, with the old and new text.
                    foreach (var kv in jetzt.Where(x => stand.TryGetValue(x.Key, out string v) && v != x.Value))
                        MelonLogger.Msg($"Karosserieprobe: {kv.Key} {stand[kv.Key]} -> {kv.Value} | {Angaben(carpart[kv.Key])}");
                    // Keys not in the old snapshot; duplicate names with an index suffix can show
                    // up here when the list order changes.
                    foreach (var kv in jetzt.Where(x => !stand.ContainsKey(x.Key)))
                        MelonLogger.Msg($"Karosserieprobe: neu {kv.Key} {kv.Value} | {Angaben(carpart[kv.Key])}");
                    // Keys that have disappeared since the last pass.
                    foreach (var kv in stand.Where(x => !jetzt.ContainsKey(x.Key)))
                        MelonLogger.Msg($"Karosserieprobe: weg {kv.Key} ({kv.Value})");
                }
                // The new snapshot fully replaces the old one, both for a new car and for a known
                // one.
                stand = jetzt;
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Karosserieprobe: " + e);
                // Any exception in a pass switches the probe off; An must be set again to resume.
                An = false;
            }
        }
    }
}
