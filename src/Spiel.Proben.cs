/*
 * Diagnostic probes for the game's order and shop systems that log what they read through
 * MelonLogger and return a short summary string. The order probe lists offered and accepted jobs
 * down to their tasks and parts. It then matches each accepted job's requested part IDs against
 * PartScript objects under that car's root, and with "eingriff" it rewrites one offered job. The
 * wheel probe loads each item into the buy window through a shelf row, steps the Size option and
 * logs prices, then redraws the shelf and calls UiZurueck if UI state changed. KaufMoeglich reuses
 * the same shelf lookup, and Karosserieteile counts unmounted body and interior parts into
 * shopping rows, with FindeAuch as the shared finder that also returns inactive objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CMS;
using UnhollowerBaseLib;
using UnhollowerRuntimeLib;
using HarmonyLib;
using MelonLoader;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Il2C = Il2CppSystem.Collections.Generic;

namespace CMS21_Multiplayer
{
    internal static partial class Spiel
    {
        public static string AuftragProbe(string wert = "an")
        {
            // FindeAuch also finds an inactive OrderGenerator; when none exists the caller gets
            // null instead of a summary.
            OrderGenerator og = FindeAuch<OrderGenerator>();
            if (og == null)
                return null;
            try
            {
                // A null or empty Jobs list is treated as not yet loaded, and an exception while
                // reading it also returns null.
                if (og.Jobs == null || og.Jobs.Count == 0)
                {
                    MelonLogger.Msg("Auftragsprobe: Auftraege noch nicht geladen - spaeter.");
                    return null;
                }
            }
            catch (Exception) { return null; }

            // n counts every non-null job logged by liste across both lists, so a job present in
            // Jobs and selectedJobs is counted once per list.
            int n = 0;
            // Logs one job list: its count, then per job a field line, each task and each task's
            // parts; the try is per job, so a failing job logs a warning with its index and the
            // rest still print.
            Action<string, Il2C.List<Job>> liste = (titel, jobs) =>
            {
                MelonLogger.Msg("Auftragsprobe " + titel + ": " + (jobs == null ? "null" : jobs.Count.ToString()));
                // The null check in the condition makes a null list print "null" as its count and
                // skip the loop.
                for (int i = 0; jobs != null && i < jobs.Count; i++)
                {
                    Job j = jobs[i];
                    if (j == null)
                        continue;
                    n++;
                    try
                    {
                        MelonLoader.MelonLogger.Msg(string.Format("Auftragsprobe  Job {0}: auto={1} cfg={2} lader={3} ",
                            j.id, j.carFile, j.configVersion, j.carLoaderID)
                            + string.Format("global={0:0.000} andere={1:0.000} km={2} oel={3:0.00} ",
                                j.globalCondition, j.otherPartsCondition, j.Mileage, j.oilLevel)
                            + string.Format("teile={0} loc={1} mission={2}/{3} ",
                                j.jobPartsCount, j.LocalizationID, j.IsMission, j.MissionID)
                            + string.Format("lohn={0} xp={1} forXP={2} bonus={3}/{4} zeit={5:0} ",
                                j.TotalPayout, j.XP, j.forXP, j.JobBonus, j.TaskBonus, j.timeToEnd)
                            + string.Format("fertig={0} löschbar={1} farbe={2}",
                                j.IsCompleted, j.CanDelete, j.PaintType));
                        var aufgaben = j.jobTasks;
                        // jobTasks is an array (Length) while a task's Parts is a list (Count);
                        // null entries in both are skipped.
                        for (int t = 0; aufgaben != null && t < aufgaben.Length; t++)
                        {
                            var a = aufgaben[t];
                            if (a == null)
                                continue;
                            MelonLoader.MelonLogger.Msg(string.Format("Auftragsprobe    Aufgabe {0}: type={1} sub={2} easy={3} done={4} ",
                                    t, a.type, a.subtype, a.easyMode, a.Done)
                                + string.Format("anzahl={0} tune={1} desc=\"{2}\"",
                                    a.partsCount, a.IncreaseTuneValue, a.desc));
                            var teile = a.Parts;
                            for (int k = 0; teile != null && k < teile.Count; k++)
                            {
                                var tl = teile[k];
                                if (tl == null)
                                    continue;
                                MelonLoader.MelonLogger.Msg(string.Format("Auftragsprobe      Teil {0} \"{1}\" gefunden={2} erledigt={3}",
                                    tl.ID, tl.Name, tl.Found, tl.Done));
                            }
                        }
                    }
                    catch (Exception z)
                    { MelonLogger.Warning(string.Format("Auftragsprobe Job {0}: {1}", i, z.Message)); }
                }
            };
            // Each list has its own try so a failure on offered jobs still lets accepted jobs be
            // logged.
            try { liste("angeboten (Jobs)", og.Jobs); }
            catch (Exception e) { MelonLogger.Warning("Auftragsprobe Jobs: " + e.Message); }
            try { liste("angenommen (selectedJobs)", og.selectedJobs); }
            catch (Exception e) { MelonLogger.Warning("Auftragsprobe selectedJobs: " + e.Message); }

            // Zustand der verlangten Teile an den Autos.
            try
            {
                // Condition pass over accepted jobs only; offered jobs have no car to inspect
                // here.
                var sjobs = og.selectedJobs;
                // All PartScript objects, including inactive ones, are collected once and then
                // filtered per job by the transform root name equal to the job's carFile.
                var alle = Resources.FindObjectsOfTypeAll(Il2CppType.Of<PartScript>()).Select(o => o.TryCast<PartScript>()).Where(x => x != null).ToList();
                for (int i = 0; sjobs != null && i < sjobs.Count; i++)
                {
                    Job j = sjobs[i];
                    if (j == null || j.jobTasks == null)
                        continue;
                    // The car loader is the first active CarLoader whose carToLoad equals the
                    // job's carFile; "keiner" is logged when none matches and the body lookups
                    // below are skipped.
                    var co = UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<CarLoader>()).Select(o => o.TryCast<CarLoader>()).FirstOrDefault(c => c != null && c.carToLoad == j.carFile);
                    MelonLoader.MelonLogger.Msg(string.Format("Auftragsprobe  Zustand Job {0}: lader={1}", j.id, co == null ? "keiner" : co.placeNo.ToString()));
                    // The set removes duplicate part IDs, so a part requested by two tasks is
                    // reported once.
                    var ids = new HashSet<string>();
                    foreach (var a in j.jobTasks)
                        for (int k = 0; a?.Parts != null && k < a.Parts.Count; k++)
                            if (a.Parts[k] != null)
                                ids.Add(a.Parts[k].ID);
                    foreach (var id in ids)
                    {
                        // A part matches when its root is the job's car and its "parent/name" path
                        // equals the requested ID, e.g. part "b" under parent "A" matches ID
                        // "A/b"; several matches are listed space-separated, "(ab)" marking
                        // unmounted ones.
                        var treffer = alle.Where(x => x.transform.root.name == j.carFile && Platz(x) == id).ToList();
                        string mech = string.Join(" ", treffer.Select(x => string.Format("{0:0.000}{1}", x.Condition, x.IsUnmounted ? "(ab)" : "")));
                        string karo = "";
                        // Body condition comes from the loader's GetCarPart; any failure or
                        // missing loader leaves karo empty.
                        try { var cp = co?.GetCarPart(id); if (cp != null) karo = string.Format(" karo={0:0.000}", cp.Condition); } catch (Exception) { }
                        MelonLoader.MelonLogger.Msg("Auftragsprobe      Zustand " + id + ": mech=[" + mech + "]" + karo);
                    }
                    // Up to 12 parts of the car are listed with their paths so requested IDs can
                    // be compared with real placement names.
                    foreach (var x in alle.Where(x => x.transform.root.name == j.carFile).Take(12))
                        MelonLoader.MelonLogger.Msg(string.Format("Auftragsprobe      Platz {0} id={1} z={2:0.000} gepr={3}", Platz(x), x.id, x.Condition, x.IsExamined));
                    if (co != null)
                    {
                        // The remaining statistic excludes parts whose id is in the requested set
                        // and unmounted parts, and is logged only with a loader and at least one
                        // value.
                        var rest = alle.Where(x => x.transform.root.name == j.carFile && !ids.Contains(x.id) && !x.IsUnmounted).Select(x => x.Condition).ToList();
                        if (rest.Count > 0)
                            MelonLoader.MelonLogger.Msg(string.Format("Auftragsprobe      uebrige {0}: min={1:0.000} mittel={2:0.000} max={3:0.000}", rest.Count, rest.Min(), rest.Average(), rest.Max()));
                    }
                }
            }
            catch (Exception e) { MelonLogger.Warning("Auftragsprobe Zustand: " + e.Message); }

            // Mit "eingriff" einen angebotenen Auftrag auf ein einzelnes Teil umschreiben.
            string eingriff = wert == "eingriff" ? AuftragEingriff(og) : "";

            // n covers both lists; eingriff is empty unless wert was "eingriff", otherwise a
            // suffix starting with a comma.
            return string.Format("Auftragsprobe: {0} Aufträge gelesen{1} - siehe Log.", n, eingriff);
        }

        /// <summary>
        /// Builds "parent/name" for a part, or only the name when the transform has no parent.
        /// </summary>
        private static string Platz(PartScript x)
        {
            return x.transform.parent == null ? x.transform.name : x.transform.parent.name + "/" + x.transform.name;
        }

        /// <summary>
        /// Replaces one offered job's tasks with a single task asking for one part on another car,
        /// and returns a comma-led suffix for the AuftragProbe summary; "fehlgeschlagen" comes only
        /// after an exception.
        /// </summary>
        private static string AuftragEingriff(OrderGenerator og)
        {
            try
            {
                var p = new JobPart();
                p.ID = "FLSusp/koncowkaDrazkaKier_1(0)";
                p.Name = "";
                p.Done = false;
                p.Found = false;
                var teile = new Il2C.List<JobPart>();
                teile.Add(p);
                MelonLoader.MelonLogger.Msg(string.Format("Auftragsprobe Eingriff: Teil angelegt {0} gefunden={1}", teile[0].ID, teile[0].Found));

                Job ziel = null;
                var liste = og.Jobs;
                // Picks among non-mission jobs with at least one task the one with the largest
                // timeToEnd; strict ">" keeps the earlier job on a tie.
                for (int i = 0; liste != null && i < liste.Count; i++)
                    if (liste[i] != null && !liste[i].IsMission && liste[i].jobTasks != null && liste[i].jobTasks.Length > 0)
                        if (ziel == null || liste[i].timeToEnd > ziel.timeToEnd)
                            ziel = liste[i];
                if (ziel == null)
                    return ", Eingriff: kein Auftrag gefunden";

                string altesAuto = ziel.carFile;
                // The first task object is reused, so fields not set here such as easyMode or Done
                // keep their old values.
                var aufgabe = ziel.jobTasks[0];
                aufgabe.type = "Susp";
                aufgabe.subtype = "Control";
                aufgabe.desc = "Autodoktoren-Test: Lenkung klappert vorne links";
                aufgabe.Parts = teile;
                aufgabe.partsCount = 1;
                // A new one-element array replaces jobTasks, dropping every other task of the job.
                var aufgaben = new Il2CppReferenceArray<JobTask>(1);
                aufgaben[0] = aufgabe;
                ziel.jobTasks = aufgaben;
                // carFile, configVersion and jobPartsCount are changed together so the job's car
                // and part count agree with the single new part.
                ziel.carFile = "car_astonmartindbx";
                ziel.configVersion = 0;
                ziel.jobPartsCount = 1;
                MelonLoader.MelonLogger.Msg(string.Format("Auftragsprobe Eingriff: Job {0} war {1}, jetzt car_astonmartindbx mit 1 Aufgabe/1 Teil", ziel.id, altesAuto));
                return string.Format(", Eingriff Job {0} ({1} -> Aston Martin DBX)", ziel.id, altesAuto);
            }
            catch (Exception e) { MelonLogger.Warning("Auftragsprobe Eingriff: " + e); }
            return ", Eingriff fehlgeschlagen";
        }

        // Mit mehreren Ids werden die Optionen und Groessen mit dem Preis aller Groessen aufgelistet.
        // wert: 'an' prueft Reifen und Felgen, sonst die durch ';' getrennten Ids.
        public static string RadProbe(string wert)
        {
            // With "an" the list holds two fixed IDs plus up to two more from "Felgen" and two
            // from "Reifen", skipping IDs already present; otherwise the ';'-separated IDs are
            // trimmed and empty ones dropped.
            var ids = new List<string>();
            if (wert.Trim() == "an")
            {
                ids.Add("rim_25B");
                ids.Add("tire_vintage");
                ids.AddRange(ShopKarte().Where(kv => kv.Value.Shop == "Felgen" && !ids.Contains(kv.Key)).Take(2).Select(kv => kv.Key));
                ids.AddRange(ShopKarte().Where(kv => kv.Value.Shop == "Reifen" && !ids.Contains(kv.Key)).Take(2).Select(kv => kv.Key));
            }
            else
                ids.AddRange(wert.Split(';').Select(w => w.Trim()).Where(w => w.Length > 0));
            var items = new List<string>();

            var shop = FindeAuch<CMS.UI.Windows.ShopBuyWindow>();
            var seiten = FindeAuch<CMS.UI.Logic.Shop.PartsPageManager>();
            // The shelf row serves as the template the buy window is filled from; without the
            // window or a row nothing is probed.
            var tmpl = Regalzeile(seiten, shop);
            if (shop == null || tmpl == null)
                return "Radprobe: Kauffenster nicht in der Szene";
            // UI state is read before probing so it can be compared afterwards.
            var uiVor = UiLesen();
            foreach (string id in ids)
            {
                try
                {
                    // An item without a property or with an empty property ID is reported as
                    // unknown and skipped.
                    PartProperty pp = Finde<GameInventory>()?.GetItemPropertyCached(id);
                    if (pp == null || string.IsNullOrEmpty(pp.ID))
                    {
                        items.Add(id + ": unbekannt");
                        continue;
                    }
                    string shopName = ShopKarte().TryGetValue(id, out var fo) ? fo.Shop : "kein Shop";
                    CMS.UI.Helpers.ItemHelper.FillShopItem(pp, tmpl);
                    // selectedCategory bleibt 0, das Kauffenster wuerde ein Kfz-Teil unter Karosserie anzeigen.
                    int art = shopNamen
                        .Where(n => n.Item2 == shopName).Select(n => n.Item1).DefaultIfEmpty(0).First();
                    // art is the index paired with this shop name in shopNamen, 0 when the name is
                    // absent, cast to ShopType for the window.
                    shop.PrepareForItem(tmpl, (CMS.UI.Logic.ShopType)art);
                    // Amount 1 makes the logged price that of a single item.
                    shop.currentAmount = 1;
                    shop.UpdatePrice();
                    MelonLoader.MelonLogger.Msg(string.Format("Radprobe {0} \"{1}\": Shop {2}, Liste {3}, Fenster {4} Typ {5}, ",
                        id, pp.LocalizedName, shopName, pp.Price, shop.itemID, shop.type)
                        + string.Format("Start {0}/{1} R{2} ET {3}, Preis {4}",
                            shop.currentWidth, shop.currentProfile, shop.currentSize, shop.currentET, shop.currentPrice));
                    MelonLoader.MelonLogger.Msg("Radprobe " + id + " Optionen: " + RadOptionen(shop));
                    // Without a Size option only the start values are logged.
                    var gr = RadOption(shop, "Size");
                    if (gr != null)
                    {
                        short von = gr.minAmount;
                        int bis = gr.maxAmount;
                        // stepValue is cast to int and raised to at least 1, and the loop stops
                        // after 20 sizes; e.g. min 13, max 50, step 1 logs R13 through R32.
                        int step = Math.Max(1, (int)gr.stepValue);
                        for (int r = von, n = 0; r <= bis && n < 20; r += step, n++)
                        {
                            // RadTyp maps the name to the enum value, -1 when no member is called
                            // "Size".
                            shop.OptionValueChanged((CMS.UI.Logic.ShopOptionType)RadTyp("Size"), r);
                            shop.UpdatePrice();
                            MelonLoader.MelonLogger.Msg(string.Format("Radprobe {0} R{1}: Fenster {2}/{3} R{4} ET {5}, Preis {6} | {7}",
                                id, r, shop.currentWidth, shop.currentProfile, shop.currentSize, shop.currentET, shop.currentPrice, RadOptionen(shop)));
                        }
                    }
                    items.Add(id + " ok");
                }
                catch (Exception e)
                {
                    // The full exception goes to the log, while the summary gets only its message
                    // so other IDs are still probed.
                    MelonLogger.Warning("Radprobe " + id + ": " + e);
                    items.Add(id + ": Fehler " + e.Message);
                }
            }
            // PrepareForItem hat das sichtbare Regal entvalert, die Zeilen bleiben bis zum Neuzeichnen stehen.
            RegalNeuZeichnen(seiten);
            // UiZurueck runs only when Block or RaycasterFlag differ from the values read before
            // the loop.
            var danach = UiLesen();
            if (danach.Block != uiVor.Block || danach.RaycasterFlag != uiVor.RaycasterFlag)
                UiZurueck(uiVor, "Radprobe");
            return "Radprobe: " + string.Join(", ", items) + " - siehe Log.";
        }

        /// <summary>
        /// Linear search over ShopOptionType members by name; -1 when none matches.
        /// </summary>
        private static int RadTyp(string name)
        {
            foreach (CMS.UI.Logic.ShopOptionType t in Enum.GetValues(typeof(CMS.UI.Logic.ShopOptionType)))
                if (t.ToString() == name)
                    return (int)t;
            return -1;
        }

        /// <summary>
        /// Returns the first option whose type name matches, or null when none does or the list is
        /// null.
        /// </summary>
        private static CMS.UI.Logic.Shop.ShopOption RadOption(CMS.UI.Windows.ShopBuyWindow shop, string name)
        {
            var opts = shop.shopOptions;
            for (int i = 0; opts != null && i < opts.Count; i++)
                if (opts[i] != null && opts[i].type.ToString() == name)
                    return opts[i];
            return null;
        }

        /// <summary>
        /// Formats each option as "type min-max/step ist current", marking disabled ones "(aus)",
        /// joined by "; ".
        /// </summary>
        private static string RadOptionen(CMS.UI.Windows.ShopBuyWindow shop)
        {
            var teile = new List<string>();
            var opts = shop.shopOptions;
            for (int i = 0; opts != null && i < opts.Count; i++)
            {
                var o = opts[i];
                if (o == null)
                    continue;
                teile.Add(string.Format("{0} {1}-{2}/{3} ist {4}{5}",
                    o.type, o.minAmount, o.maxAmount, o.stepValue, o.currentAmount, o.isEnabled ? "" : " (aus)"));
            }
            return string.Join("; ", teile);
        }

        /// <summary>
        /// Extends ItemBeschreibung with colour, tint, livery, paint type and wash factor; a null
        /// colour prints "-" and one whose GetColor throws prints "?".
        /// </summary>
        private static string TeilprobeBeschreibung(Item it)
        {
            Func<CustomColor, string> farbe = c => { try { return c == null ? "-" : c.GetColor().ToString(); } catch (Exception) { return "?"; } };
            return ItemBeschreibung(it) + string.Format(" Farbe {0} getönt {1} Tönung {2} ", farbe(it.Color), it.IsTinted, farbe(it.TintColor))
                + string.Format("Folie '{0}' {1} Lackart {2} Waschen {3}", it.Livery, it.LiveryStrength, it.PaintType, it.WashFactor);
        }

        /// <summary>
        /// True only when the buy window exists, is active in the hierarchy and a shelf row is
        /// found; otherwise grund holds the reason text.
        /// </summary>
        public static bool KaufMoeglich(out string grund)
        {
            grund = null;
            try
            {
                var shop = FindeAuch<CMS.UI.Windows.ShopBuyWindow>();
                bool offen = false;
                // A failure reading the active state counts as a closed window.
                try { offen = shop != null && shop.gameObject.activeInHierarchy; } catch (Exception) { }
                if (!offen)
                {
                    grund = "Kaufen geht nur im Teileshop, mit offenem Kauffenster.";
                    return false;
                }
                // This check finds the page manager through Finde, not FindeAuch.
                if (Regalzeile(Finde<CMS.UI.Logic.Shop.PartsPageManager>(), shop) == null)
                {
                    grund = "Das Teileregal ist zu.";
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                grund = "Kauf nicht prüfbar: " + e.Message;
                return false;
            }
        }

        // Die Zeile des angesehenen Artikels, sonst der erste belegte Platz im Regal
        private static CMS.UI.Logic.Shop.ShopItem Regalzeile(CMS.UI.Logic.Shop.PartsPageManager seiten, CMS.UI.Windows.ShopBuyWindow shop)
        {
            // A missing page manager or shelf array yields null, which callers treat as a closed
            // shelf.
            var plaetze = seiten?.shopItems;
            if (plaetze == null)
                return null;
            CMS.UI.Logic.Shop.ShopItem erster = null;
            for (int i = 0; i < plaetze.Length; i++)
            {
                var kandidat = plaetze[i]?.TryCast<CMS.UI.Logic.Shop.ShopItem>();
                if (kandidat == null)
                    continue;
                if (erster == null)
                    erster = kandidat;
                // With an empty itemID no row matches, so the first non-null row is returned.
                if (!string.IsNullOrEmpty(shop?.itemID) && kandidat.ID == shop.itemID)
                    return kandidat;
            }
            return erster;
        }

        // Das Regal nach PrepareForItem neu zeichnen, sonst haengt der Wert in der Zeile.
        private static void RegalNeuZeichnen(CMS.UI.Logic.Shop.PartsPageManager seiten)
        {
            // A failed redraw is only logged; the caller continues.
            try { seiten?.DrawPage(); }
            catch (Exception e) { MelonLogger.Warning("Regal nicht neu gezeichnet: " + e.Message); }
        }

        // Findet auch inaktive Objekte
        private static T FindeAuch<T>() where T : UnityEngine.Object
        {
            // Returns the first object that casts to T; any exception is swallowed and gives null.
            try
            {
                var alle = Resources.FindObjectsOfTypeAll(Il2CppType.Of<T>());
                for (int i = 0; alle != null && i < alle.Length; i++)
                {
                    T stueck = alle[i]?.TryCast<T>();
                    if (stueck != null)
                        return stueck;
                }
            }
            catch (Exception) { }
            return null;
        }

        // Karosserie- und Innenraumteile, die abgebaut sind
        private static void Karosserieteile(CarLoader auto, FahrzeugInfo fahrzeug, GameInventory gi,
            Dictionary<string, int> imInventar, Dictionary<string, int> imLager)
        {
            // Counts unmounted parts by key, skipping nameless ones and names starting with
            // "license_plate"; interior slots use the ID from InnenraumTeilId (skipped when null),
            // others "carToLoad-name", e.g. two unmounted "door" on "car_x" give "car_x-door" with
            // count 2.
            try
            {
                var teile = auto.GetCarParts();
                if (teile == null)
                    return;
                var zaehlung = new Dictionary<string, int>();
                for (int i = 0; i < teile.Count; i++)
                {
                    CarPart tl = teile[i];
                    if (tl == null || !tl.Unmounted || string.IsNullOrEmpty(tl.name) || tl.name.StartsWith("license_plate"))
                        continue;
                    string schluessel;
                    if (IstInnenraumPlatz(tl.name))
                    {
                        schluessel = InnenraumTeilId(auto, tl.name);
                        if (schluessel == null)
                            continue;
                    }
                    else
                        schluessel = auto.carToLoad + "-" + tl.name;
                    zaehlung[schluessel] = zaehlung.TryGetValue(schluessel, out int n) ? n + 1 : 1;
                }
                foreach (var eintrag in zaehlung)
                {
                    PartProperty pp = null;
                    // A failing property lookup is treated like a missing shop entry.
                    try { pp = gi?.GetItemPropertyCached(eintrag.Key); } catch (Exception) { }
                    if (pp == null || string.IsNullOrEmpty(pp.ID))
                    {
                        MelonLogger.Msg("Karosserieteil ohne Shop-Eintrag: " + eintrag.Key
                            + " - nicht in der Liste, weil es sich nicht kaufen liesse.");
                        continue;
                    }
                    // Art is decided by IstInnenraumPlatz on the key, not the slot name; inventory
                    // and storage counts default to 0 when the key is absent.
                    var zeile = new EinkaufInfo
                    {
                        Id = eintrag.Key,
                        Name = Karosseriename(gi, pp, eintrag.Key),
                        Menge = eintrag.Value,
                        Preis = pp.Price,
                        Art = IstInnenraumPlatz(eintrag.Key) ? "interior" : "body",
                        ImInventar = imInventar.TryGetValue(eintrag.Key, out int a) ? a : 0,
                        ImLager = imLager.TryGetValue(eintrag.Key, out int b) ? b : 0
                    };
                    // FundortAnhaengen fills the row before it is added to the vehicle's missing
                    // list.
                    FundortAnhaengen(zeile);
                    fahrzeug.Fehlt.Add(zeile);
                }
            }
            catch (Exception e) { MelonLogger.Warning("Karosserieteile nicht lesbar: " + e.Message); }
        }
    }
}
