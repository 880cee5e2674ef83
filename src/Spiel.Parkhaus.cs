/*
 * Reads the selected profile's parking garage and the cars standing in the workshop to build car
 * lists, detail rows, condition summaries and lists of missing or tunable parts, and it can switch
 * the game's own keyboard and mouse input off and back on. Garage reads go through ProfilDaten and
 * Parkhaus, and Belegt decides which array slots hold a car; the slot index then serves as the
 * car's identifier. FehlendeTeile drives the workshop path: it walks the CarLoader objects in the
 * scene, groups unmounted parts, then passes the partly filled FahrzeugInfo to Karosserieteile,
 * RadmasseAnhaengen, TuningDeckt, RadBestandNachMass, KarosserieTuning and UnterteileMessen in
 * that order. Shared static state caches looked-up car names and remembers what was already
 * logged, so repeated calls log only on first sight or on a change. Each input lock stores the
 * device's previous enabled flag, and turning the lock off restores that flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CMS;
using HarmonyLib;
using MelonLoader;
using Rewired;
using UnhollowerBaseLib;
using UnityEngine;

namespace CMS21_Multiplayer
{
    internal static partial class Spiel
    {
        // die Tastatur des Spiels sperren, solange ein anderer am Zug ist.
        // Merken, WAS vorher an war.
        public static void TastenSperre(bool an)
        {
            // The saved flag in tastaturVorher doubles as the lock state: a value means locked. A
            // second lock call keeps the first saved flag, so it cannot record "disabled" as the
            // state to restore later.
            try
            {
                // Unlocking without a saved flag returns at once, so an unlock never enables a
                // keyboard that this method did not disable.
                if (!an && !tastaturVorher.HasValue) return; // war nie gesperrt
                // When Rewired is not ready the request is dropped without a trace; a lock asked
                // for at that moment is not remembered and has to be requested again.
                if (!Rewired.ReInput.isReady) return;
                var tasten = Rewired.ReInput.controllers.Keyboard;
                if (tasten == null) return;
                if (an)
                {
                    // Example: keyboard on, first lock saves true and disables it; a second lock
                    // finds the saved true and leaves it alone.
                    if (!tastaturVorher.HasValue)
                    {
                        tastaturVorher = tasten.enabled;
                        MelonLogger.Msg("Tastensperre an (Tastatur des Spiels war " +
                            (tasten.enabled ? "an" : "aus") + ")");
                    }
                    // Disabling runs on every lock call, so if the game re-enabled the keyboard in
                    // between, the next lock call turns it off again.
                    if (tasten.enabled) tasten.enabled = false;
                }
                else
                {
                    // Restores the saved flag rather than forcing true, so a keyboard that was
                    // already off before the lock stays off.
                    tasten.enabled = tastaturVorher.Value;
                    tastaturVorher = null;
                    MelonLogger.Msg("Tastensperre aus");
                }
            }
            catch (Exception e)
            {
                // Clearing the saved flag on any error makes TastenGesperrt read false, and a
                // later unlock then returns at the first check.
                tastaturVorher = null; // lieber nichts sperren als nie wieder freigeben
                MelonLogger.Warning("Tastensperre: " + e.Message);
            }
        }

        // die Maus des Spiels abstellen
        public static bool TastenGesperrt { get { return tastaturVorher.HasValue; } }
        /// <summary>
        /// Both lock properties depend only on whether a previous flag is stored, not on the
        /// device's current enabled value.
        /// </summary>
        public static bool MausGesperrt { get { return mausVorher.HasValue; } }

        /// <summary>
        /// Same pattern as TastenSperre, but for the mouse and with its own saved flag in
        /// mausVorher, so keyboard and mouse locks are independent of each other.
        /// </summary>
        public static void MausSperre(bool an)
        {
            try
            {
                if (!an && !mausVorher.HasValue) return;
                if (!Rewired.ReInput.isReady) return;
                var maus = Rewired.ReInput.controllers.Mouse;
                if (maus == null) return;
                if (an)
                {
                    if (!mausVorher.HasValue)
                    {
                        mausVorher = maus.enabled;
                        MelonLogger.Msg("Maussperre an (Maus des Spiels war " +
                            (maus.enabled ? "an" : "aus") + ")");
                    }
                    if (maus.enabled) maus.enabled = false;
                }
                else
                {
                    // Puts back whatever enabled value the mouse had at the first lock call, then
                    // clears the lock state.
                    maus.enabled = mausVorher.Value;
                    mausVorher = null;
                    MelonLogger.Msg("Maussperre aus");
                }
            }
            catch (Exception e)
            {
                // On an error the lock state is dropped, so MausGesperrt reports false from then
                // on.
                mausVorher = null;
                MelonLogger.Warning("Maussperre: " + e.Message);
            }
        }

        /// <summary>
        /// Public access to the private profile lookup and to the GameInventory found through
        /// Finde.
        /// </summary>
        public static ProfileData ProfilDatenOeffentlich() { return ProfilDaten(); }
        public static GameInventory SpielInventar() { return Finde<GameInventory>(); }

        /// <summary>
        /// Returns null when no ProfileManager is found; every caller in this file checks for null
        /// before use.
        /// </summary>
        private static ProfileData ProfilDaten()
        {
            var v = Finde<ProfileManager>();
            return v == null ? null : v.GetSelectedProfileData(false);
        }

        /// <summary>
        /// The index into this array is the slot number that Autos stores as Uid and
        /// ParkhausUebersicht as Platz; entries may be empty or null.
        /// </summary>
        internal static Il2CppReferenceArray<NewCarData> Parkhaus()
        {
            var p = ProfilDaten();
            return p == null ? null : p.carsOnParking;
        }
        /// <summary>
        /// A slot counts as occupied only when the entry exists and names a model to load; an empty
        /// carToLoad marks a free slot.
        /// </summary>
        internal static bool Belegt(NewCarData d) { return d != null && !String.IsNullOrEmpty(d.carToLoad); }

        /// <summary>
        /// Fallback name built from the model id: "car_" is removed and the first letter
        /// upper-cased, e.g. "car_gauntlet" gives "Gauntlet". A model that is exactly "car_" leaves
        /// nothing, so the raw id is returned; null or empty gives "Auto".
        /// </summary>
        public static string Autoname(string modell)
        {
            if (String.IsNullOrEmpty(modell)) return "Auto";
            string n = modell.StartsWith("car_") ? modell.Substring(4) : modell;
            return n.Length == 0 ? modell : char.ToUpperInvariant(n[0]) + n.Substring(1);
        }

        /// <summary>
        /// Looks in the name cache first, then asks CarBundleLoader. Only non-blank answers are
        /// cached, so a failed or empty lookup is tried again on the next call.
        /// </summary>
        public static string SpielAutoname(string modell)
        {
            if (String.IsNullOrEmpty(modell)) return Autoname(modell);
            string v;
            if (spielAutonamen.TryGetValue(modell, out v)) return v;
            string gefunden = null;
            try {
            var cb = Finde<CarBundleLoader>();
            if (cb != null) gefunden = cb.GetCarName(modell);
            }
            catch (Exception) { }
            // leerer Name: den eigenen nehmen und nicht merken
            return string.IsNullOrWhiteSpace(gefunden) ? Autoname(modell) : (spielAutonamen[modell] = gefunden);
        }

        /// <summary>
        /// Builds label/value rows for one car from one of two sources: a car on a workshop stand
        /// is read live through AutoAufStellplatz, otherwise Uid is taken as a garage slot index.
        /// Rows appear only when known: mileage when not negative, origin when herkunft has a
        /// label, engine when not empty, parts count only for garage cars. On an exception the rows
        /// gathered so far are returned.
        /// </summary>
        public static List<KeyValuePair<string, string>> AutoAngaben(TeilInfo t)
        {
            var liste = new List<KeyValuePair<string, string>>();
            try
            {
                // -1 marks the mileage as unread so its row is left out.
                int kilometer = -1;
                // The zero enum value is only listed if herkunft holds a label for it.
                CarFrom woher = 0;
                string motor = null, teile = null;
                if (t.AufStellplatz)
                {
                    var auto = AutoAufStellplatz(t.Stellplatz);
                    if (auto == null) return liste;
                    kilometer = auto.CarInfoData.Mileage;
                    woher = auto.CarInfoData.CarFrom;
                    motor = auto.EngineParams.EngineSwap;
                    // An engine swap wins; without one the car's stock engine type is shown.
                    if (String.IsNullOrEmpty(motor)) motor = auto.EngineParams.Type;
                }
                else
                {
                    var fahrzeuge = Parkhaus();
                    // Uid is checked against the array bounds and the slot's occupancy before use;
                    // any failure returns the empty list.
                    int uid = (int)t.Uid;
                    if (fahrzeuge == null || uid < 0 || uid >= fahrzeuge.Length || !Belegt(fahrzeuge[uid])) return liste;
                    var mein = fahrzeuge[uid];
                    int teileAnzahl = mein.PartData == null ? 0 : mein.PartData.Count;
                    int teileVerbaut = 0;
                    var zahlTeile = new System.Collections.Generic.List<string>();
                    // Counts mounted entries; only the first 30 mounted paths are kept for the log
                    // line.
                    for (int k = 0; k < teileAnzahl; k++)
                    {
                        if (mein.PartData[k].Unmounted) continue;
                        teileVerbaut++;
                        if (zahlTeile.Count < 30) zahlTeile.Add(mein.PartData[k].Path);
                    }

                    // The path list is logged only when at most 30 parts are mounted, that is,
                    // only when it is complete.
                    MelonLogger.Msg("Angaben Auto " + mein.carToLoad + " (Parkhaus " + uid + "): " +
                        teileAnzahl + " Teile-Eintraege, " + teileVerbaut + " verbaut" +
                        (teileVerbaut <= 30 ? ": " + string.Join(", ", zahlTeile) : ""));
                    // At most a tenth mounted means body only: 200 entries with 15 mounted gives
                    // 150 <= 200 and NurKarosserie; 25 mounted gives 250 > 200 and "25 verbaut".
                    // With no entries the label is "0 verbaut".
                    teile = teileAnzahl > 0 && teileVerbaut * 10 <= teileAnzahl
                        ? NurKarosserie : teileVerbaut + " verbaut";
                    kilometer = mein.CarInfoData.Mileage;
                    woher = mein.CarInfoData.CarFrom;
                    motor = mein.engineSwap;
                    // Garage data hold only the swap; without one the stock engine is asked of
                    // CarBundleLoader for this model and config version.
                    if (String.IsNullOrEmpty(motor))
                    {
                        var cb = Finde<CarBundleLoader>();
                        if (cb != null) motor = cb.GetCarEngine(mein.carToLoad, mein.configVersion);
                    }
                }
                // Formats with invariant thousands commas, then swaps them for apostrophes: 123456
                // becomes "123,456" and then "123'456".
                if (kilometer >= 0) liste.Add(new KeyValuePair<string, string>("Kilometer", kilometer.ToString("#,0", CultureInfo.InvariantCulture).Replace(",", "'")));
                string h;
                if (herkunft.TryGetValue(woher, out h)) liste.Add(new KeyValuePair<string, string>("Herkunft", h));

                // The engine id is shown through Teilname so it reads as a localized or tidied
                // name.
                if (!String.IsNullOrEmpty(motor)) liste.Add(new KeyValuePair<string, string>("Motor", Teilname(motor)));
                if (teile != null) liste.Add(new KeyValuePair<string, string>("Teile", teile));
            }
            catch (Exception e) { MelonLogger.Warning("Angaben zum Auto nicht lesbar: " + e.Message); }
            return liste;
        }

        /// <summary>
        /// Turns each pair into a two-element list [label, value], the same shape that
        /// GruppenAngabenFuersAngebot and RadAngaben return.
        /// </summary>
        public static List<List<string>> AutoAngabenFuersAngebot(TeilInfo t)
        {
            return AutoAngaben(t).Select(a => new List<string> { a.Key, a.Value }).ToList();
        }

        /// <summary>
        /// Wheel sizes of the group come first, then one row naming the worst parts; an error while
        /// reading wheels is swallowed so the condition row still follows.
        /// </summary>
        public static List<List<string>> GruppenAngabenFuersAngebot(long uid)
        {
            var inhalt = GruppenInhalt(uid);
            List<List<string>> liste = new List<List<string>>();
            try
            {
                liste.AddRange(RadAngaben(Inventar() == null ? null : Inventar().GetGroup(uid)));
            }
            catch (Exception) { }
            // An empty group yields only the wheel rows, possibly none.
            if (inhalt.Count == 0) return liste;
            // Parts below 99.5% count as worn and are taken in GruppenInhalt order, first six
            // only. The percent is rounded: Min 0.874 prints "87%". With none below the limit the
            // row says "alle 100%".
            var schlechteste = inhalt.Where(i => i.Min < 0.995f).Take(6)
                .Select(i => i.Name + " " + (i.Min * 100f).ToString("0") + "%").ToList();
            liste.Add(new List<string> { "Schlechteste Teile",
                schlechteste.Count == 0 ? "alle 100%" : string.Join(", ", schlechteste) });
            return liste;
        }

        // die Masse eines Rades: Felge mit Zoll und ET, Reifen mit Breite/Flanke und Durchmesser.
        // null, wenn das Rad nichts weiss - den Hinweis laesst man dann weg
        public static string Radmass(Item it)
        {
            // Only ids starting with rim_ or tire_ are measured; a size of zero or below means no
            // size is known and gives null.
            if (it == null || string.IsNullOrEmpty(it.ID)) return null;
            var wd = it.WheelData;
            if (it.ID.StartsWith("rim_"))
            {
                if (wd.Size <= 0) return null;
                // Example: Size 17, ET 35 gives "17 Zoll, ET 35"; an ET of 0 is left out.
                return wd.Size + " Zoll" + (wd.ET != 0 ? ", ET " + wd.ET : "");
            }
            if (it.ID.StartsWith("tire_"))
            {
                if (wd.Size <= 0) return null;
                // Example: Width 225, Profile 45, Size 17 gives "225/45 R17".
                return wd.Width + "/" + wd.Profile + " R" + wd.Size;
            }
            return null;
        }

        // die Raeder eines Lagerteils
        public static List<List<string>> RadAngaben(Item it)
        {
            // Yields at most one row, labelled by the id prefix; no row when Radmass returns null.
            var l = new List<List<string>>();
            string m = Radmass(it);
            if (m != null) l.Add(new List<string> { it.ID.StartsWith("rim_") ? "Felge" : "Reifen", m });
            return l;
        }

        // ... und aus einer Gruppe - jede Sorte einmal
        static List<List<string>> RadAngaben(GroupItem g)
        {
            // At most one rim row and one tire row. A kind is taken from the first item of that
            // kind with a known size, because an item without size adds no row and leaves the next
            // one a chance.
            var liste = new List<List<string>>();
            var items = g == null ? null : g.ItemList;
            for (int k = 0; items != null && k < items.Count; k++)
            {
                Item teil = items[k];
                if (teil == null) continue;
                bool rim = teil.ID.StartsWith("rim_");
                if (!rim && !teil.ID.StartsWith("tire_")) continue;
                string art = rim ? "Felge" : "Reifen";
                if (liste.Any(a => a[0] == art)) continue;
                string m = Radmass(teil);
                if (m != null) liste.Add(new List<string> { art, m });
            }
            return liste;
        }

        /// <summary>
        /// Prefers the game's localized name; a blank result, one starting with "!" or one equal to
        /// the id counts as untranslated. Engine ids then fall back to a tidied form, e.g.
        /// "engine_v8_big" gives "V8 Big"; any other id is returned unchanged.
        /// </summary>
        public static string Teilname(string id)
        {
            try
            {
                string n = SpielInventar() == null ? null : SpielInventar().GetItemLocalizeName(id);
                if (!string.IsNullOrWhiteSpace(n) && !n.StartsWith("!") && n != id) return n;
            }
            catch (Exception) { }
            if (id != null && id.StartsWith("engine_"))
            {
                var w = id.Substring(7).Split(new[] {'_'}).Where(x => x.Length > 0)
                    .Select(x => char.ToUpperInvariant(x[0]) + x.Substring(1));
                return string.Join(" ", w);
            }
            return id;
        }

        /// <summary>
        /// One entry per occupied, non-customer slot with Uid set to the slot index, so AutoAngaben
        /// and SerialisierenAuto find the same car again by that index. Anzahl counts all part
        /// entries, mounted or not.
        /// </summary>
        public static List<TeilInfo> Autos()
        {
            var liste = new List<TeilInfo>();
            var fahrzeuge = Parkhaus();
            for (int i = 0; fahrzeuge != null && i < fahrzeuge.Length; i++)
            {
                if (!Belegt(fahrzeuge[i]) || fahrzeuge[i].customerCar) continue; // Kundenauftraege sind kein Kaufteil
                liste.Add(new TeilInfo { Art = "car", Uid = i, Id = fahrzeuge[i].carToLoad,
                    Name = SpielAutoname(fahrzeuge[i].carToLoad),
                    Anzahl = fahrzeuge[i].PartData == null ? 0 : fahrzeuge[i].PartData.Count,
                    Config = fahrzeuge[i].configVersion,
                    Kennzeichen = Werkskennzeichen(fahrzeuge[i].LicensePlatesData) });
            }
            return liste;
        }

        // Ueberblick ueber das Parkhaus mit Zustand: Teile da/aus, Karosserie, schlechtestes Teil. Nur lesen.
        public static List<ParkhausAuto> ParkhausUebersicht()
        {
            // Read only: builds one ParkhausAuto per occupied non-customer slot, counting mounted
            // and unmounted mechanical and body parts and averaging the mounted conditions.
            var ergebnis = new List<ParkhausAuto>();
            var fahrzeuge = Parkhaus();
            for (int i = 0; fahrzeuge != null && i < fahrzeuge.Length; i++)
            {
                NewCarData d = fahrzeuge[i];
                if (!Belegt(d) || d.customerCar) continue;
                var e = new ParkhausAuto { Platz = i, Id = d.carToLoad, Name = SpielAutoname(d.carToLoad),
                    Kennzeichen = Werkskennzeichen(d.LicensePlatesData),
                    Schild = SichtbaresSchild(d.LicensePlatesData) };
                // The try is per car, so an unreadable car keeps whatever counts it reached and is
                // still added.
                try
                {
                    float summeTeile = 0f, summeKaro = 0f;
                    // 2 sits above any clamped condition; if nothing is mounted it stays 2 and
                    // Schlechtestes is not set.
                    float schlechtestes = 2f;
                    var parts = d.PartData;
                    for (int i2 = 0; parts != null && i2 < parts.Count; i2++)
                    {
                        PartData p = parts[i2];
                        if (p == null || string.IsNullOrEmpty(p.Path)) continue;
                        if (p.Unmounted) { e.TeileAus++; continue; }
                        // Conditions are clamped to 0..1 before summing, so out-of-range values
                        // cannot push an average beyond that range.
                        float zustand = Mathf.Clamp01(p.Condition);
                        e.TeileDa++;
                        summeTeile += zustand;
                        schlechtestes = Mathf.Min(schlechtestes, zustand);
                    }
                    var body = d.BodyPartsData;
                    for (int i2 = 0; body != null && i2 < body.Count; i2++)
                    {
                        BodyPartData b = body[i2];
                        if (b == null || string.IsNullOrEmpty(b.Id)) continue;
                        if (b.Unmounted) { e.KaroAus++; continue; }
                        float zustand = Mathf.Clamp01(b.Condition);
                        e.KaroDa++;
                        summeKaro += zustand;
                        schlechtestes = Mathf.Min(schlechtestes, zustand);
                    }
                    // Averages only over mounted parts: conditions 0.8, 0.6 and 1.0 give 0.8; with
                    // none mounted the field keeps its default.
                    if (e.TeileDa > 0) e.Mechanik = summeTeile / e.TeileDa;
                    if (e.KaroDa > 0) e.Karosserie = summeKaro / e.KaroDa;
                    if (schlechtestes <= 1f) e.Schlechtestes = schlechtestes;
                }
                catch (Exception x) { MelonLogger.Warning("Parkhaus " + i + " nicht lesbar: " + x.Message); }
                ergebnis.Add(e);
            }
            // Spuraufnahme: einmal melden, was das Parkhaus hergibt
            if (!uebersichtGemeldet && ergebnis.Count > 0)
            {
                // The flag is never reset here, so only the first call that finds cars logs,
                // covering up to 40 of them.
                uebersichtGemeldet = true;
                MelonLogger.Msg("Parkhaus-Uebersicht: " + ergebnis.Count + " Autos; " +
                    string.Join("; ", ergebnis.Take(40).Select(a =>
                        a.Platz + ":" + a.Id + " " + a.Kennzeichen + "/" + a.Schild + " Teile " +
                        a.TeileDa + "+" + a.TeileAus + "aus Karo " + a.KaroDa + "+" + a.KaroAus + "aus Mech " +
                        a.Mechanik.ToString("0.00") + " Karo " + a.Karosserie.ToString("0.00"))));
            }
            return ergebnis;
        }

        // Die Motorwahl eines Autos (MotorTausch) gilt je Modell und Stellplatz.
        public static string MotorSchluessel(string modell, int platz) => modell + "|" + platz;

        // Was den Autos an den Stellplaetzen fehlt (platz -1: allen): ausgebaute Mechanik-,
        // Karosserie- und Innenraumteile mit Radmassen, dazu die Tuningvarianten, die die Shops
        // fuehren, und der eingebaute Motor. Nur am Hauptthread.
        public static List<FahrzeugInfo> FehlendeTeile(int platz)
        {
            var ergebnis = new List<FahrzeugInfo>();
            // Outside the workshop the result is an empty list.
            if (!InWerkstatt) return ergebnis;
            // Stock counts and the shop map are gathered once per call and shared by every car
            // handled below.
            GameInventory gi = Finde<GameInventory>();
            Dictionary<string, int> imInventar = BestandZaehlen(false);
            Dictionary<string, int> imLager = BestandZaehlen(true);
            Dictionary<string, Fundort> karte = ShopKarte();
            // A platz of -1 or lower keeps every car; otherwise only the car whose placeNo
            // matches.
            foreach (var o in UnityEngine.Object.FindObjectsOfType(UnhollowerRuntimeLib.Il2CppType.Of<CarLoader>()))
            {
                var auto = o.TryCast<CarLoader>();
                if (auto == null || string.IsNullOrEmpty(auto.carToLoad)) continue;
                if (platz >= 0 && auto.placeNo != platz) continue;
                var fahrzeug = new FahrzeugInfo { Modell = auto.carToLoad, Name = SpielAutoname(auto.carToLoad) ?? auto.carToLoad, Platz = auto.placeNo };
                var teile = new List<PartScript>();
                try
                {
                    // The part cache is built right before it is read.
                    auto.CachePartScripts();
                    var arr = auto.GetPartScriptCache();
                    for (int i = 0; arr != null && i < arr.Length; i++) if (arr[i] != null && !string.IsNullOrEmpty(arr[i].id)) teile.Add(arr[i]);
                }
                catch (Exception e) { MelonLogger.Warning("Teile des Autos nicht lesbar: " + e.Message); }

                // Ausgebaute Teile je Art; ohne Eintrag im Spiel laesst es sich nicht kaufen.
                foreach (var g in teile.Where(t => t.IsUnmounted).GroupBy(t => OhneStelle(t.id)))
                {
                    // The item property is looked up per group key; a failing lookup leaves it
                    // null.
                    PartProperty pr = null;
                    try { pr = gi?.GetItemPropertyCached(g.Key); } catch (Exception) { }
                    // A group is skipped when the game has no property for the id and no shop
                    // offers it.
                    if ((pr == null || string.IsNullOrEmpty(pr.ID)) && !karte.ContainsKey(g.Key)) continue;
                    // Parts whose ids map to one key through OhneStelle merge into one row, with
                    // Menge equal to their count and the price taken from the item property, or 0
                    // without one.
                    var zeile = new EinkaufInfo
                    {
                        Id = g.Key,
                        Name = Teilname(g.Key),
                        Menge = g.Count(),
                        Preis = pr?.Price ?? 0,
                        ImInventar = imInventar.TryGetValue(g.Key, out int inv) ? inv : 0,
                        ImLager = imLager.TryGetValue(g.Key, out int lag) ? lag : 0
                    };
                    FundortAnhaengen(zeile);
                    fahrzeug.Fehlt.Add(zeile);
                }
                // Body part and wheel size rows join Fehlt before TuningDeckt runs, and Eintragen
                // is only computed once all rows exist.
                Karosserieteile(auto, fahrzeug, gi, imInventar, imLager);
                RadmasseAnhaengen(auto, fahrzeug);
                TuningDeckt(fahrzeug, imInventar);
                // Eintragen is the amount still to buy, never negative: Menge 4 with Da 1 gives 3;
                // Da 6 gives 0.
                foreach (EinkaufInfo k in fahrzeug.Fehlt)
                    k.Eintragen = Math.Max(0, k.Menge - k.Da);
                // Nach den Massen gezaehlt gilt fuer Reifen und Felgen der Bestand in dieser Groesse.
                RadBestandNachMass(fahrzeug);
                // Sorted by name in the current culture only after the wheel stock pass, so that
                // pass sees the unsorted list.
                fahrzeug.Fehlt.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCulture));

                // Tuning: jedes noch nicht getunte Teil, dessen Tuningfassung ein Shop fuehrt.
                foreach (var g in teile.Where(t => !Getunt(t)).GroupBy(t => OhneStelle(t.id)))
                {
                    // The tuned variant id is "t_" plus the key; it is listed only if the shop map
                    // has it, and its price comes from that shop entry.
                    string tid = "t_" + g.Key;
                    if (!karte.TryGetValue(tid, out Fundort ort)) continue;
                    var zeile = new EinkaufInfo
                    {
                        Id = tid,
                        Name = Teilname(tid),
                        Menge = g.Count(),
                        Preis = ort.Preis,
                        ImInventar = imInventar.TryGetValue(tid, out int inv) ? inv : 0,
                        ImLager = imLager.TryGetValue(tid, out int lag) ? lag : 0
                    };
                    FundortAnhaengen(zeile);
                    zeile.Eintragen = Math.Max(0, zeile.Menge - zeile.Da);
                    fahrzeug.Tuning.Add(zeile);
                }
                // Body tuning variants are appended after the mechanical tuning rows.
                KarosserieTuning(auto, fahrzeug, gi, imInventar, imLager);

                // Der eingebaute Motor; eine andere Wahl steht in MotorTausch.
                try { fahrzeug.Motor = string.IsNullOrEmpty(auto.EngineParams.EngineSwap) ? auto.EngineParams.Type : auto.EngineParams.EngineSwap; }
                catch (Exception) { }
                // Motoren starts with just the installed engine.
                if (!string.IsNullOrEmpty(fahrzeug.Motor))
                    fahrzeug.Motoren.Add(new MotorWahl { Id = fahrzeug.Motor, Name = Teilname(fahrzeug.Motor), Leistung = "", Drehmoment = "" });
                // The stored choice is looked up by model and slot; null means no other engine was
                // chosen.
                fahrzeug.MotorGewaehlt = MotorTausch.TryGetValue(MotorSchluessel(fahrzeug.Modell, fahrzeug.Platz), out string gewaehlt) ? gewaehlt : null;

                // Runs last because its log compares and reports the finished Fehlt list.
                UnterteileMessen(auto, fahrzeug, teile, gi);
                ergebnis.Add(fahrzeug);
            }
            // Result ordered by slot number.
            ergebnis.Sort((a, b) => a.Platz.CompareTo(b.Platz));
            return ergebnis;
        }

        // der Karosserie-Tuning-Baum: die Shop-Positionen "<auto>-<teil><n>" sind Varianten
        // des Unterteils "<teil>". Sie werden als WAHL angeboten (kein Zaehler): die Varianten
        // einer Gruppe sind Geschwister, nicht Duplikate. Schon getunte Teile werden nur gemeldet.
        private static void KarosserieTuning(CarLoader auto, FahrzeugInfo fahrzeug,
                                             GameInventory gi, Dictionary<string, int> imInventar,
                                             Dictionary<string, int> imLager)
        {
            // Any exception ends the whole method with one warning; rows already added to
            // fahrzeug.Tuning stay.
            try
            {
                var shopTeile = ShopKarte();
                string vorn = auto.carToLoad + "-";
                // Only entries of the "Karosserie-Tuning" shop whose key starts with "<model>-"
                // are considered.
                var sichtbar = shopTeile.Where(k => k.Value.Shop == "Karosserie-Tuning" && k.Key.StartsWith(vorn))
                    .Select(k => k.Key).ToList();
                if (sichtbar.Count == 0) return;
                var alleTeile = auto.GetCarParts();
                if (alleTeile == null) return;
                var getunt = new List<string>();
                var gesehen = new HashSet<string>();
                for (int k = 0; k < alleTeile.Count; k++)
                {
                    CarPart teil = alleTeile[k];
                    // HashSet.Add returns false for a name already handled, so each part name is
                    // processed once.
                    if (teil == null || String.IsNullOrEmpty(teil.name) || !gesehen.Add(teil.name)) continue;
                    bool getuntJetzt = false;
                    try { getuntJetzt = teil.IsTuned(false); } catch (Exception) { }
                    // Tuned parts get no offers and are only kept as "name=TunedID" for the log
                    // line.
                    if (getuntJetzt) { getunt.Add(teil.name + "=" + teil.TunedID); continue; }
                    // "car_gauntlet-cone" trifft auch "cone2" (Shop-Praefix "cone", Nummer 2) -
                    // daher ueber das Endmuster: nur Zahlen dahinter
                    string grundId = vorn + teil.name;
                    // Only digits may follow the base id: "car_x-hood" matches "car_x-hood3" as
                    // variant 3 but not "car_x-hoodscoop1".
                    var endmuster = new Regex("^" + Regex.Escape(grundId) + "([0-9]+)$");
                    foreach (string eintrag in sichtbar)
                    {
                        var m = endmuster.Match(eintrag);
                        if (!m.Success) continue;
                        PartProperty preisteil = null, postenteil = null;
                        try { preisteil = gi == null ? null : gi.GetItemPropertyCached(eintrag);
                             postenteil = gi == null ? null : gi.GetItemPropertyCached(grundId); }
                        catch (Exception) { }
                        // The display name comes from Karosseriename when the base id has a
                        // property, otherwise from the raw part name.
                        string anzeige = postenteil != null && !String.IsNullOrEmpty(postenteil.ID)
                            ? Karosseriename(gi, postenteil, grundId) : teil.name;
                        // Gruppe is the display name, so all variants of one part share a group;
                        // Menge is fixed at 1.
                        var tun = new EinkaufInfo { Id = eintrag, Name = anzeige + " - Variante " + m.Groups[1].Value,
                            Menge = 1, Preis = preisteil == null ? 0 : preisteil.Price,
                            Art = "body", Wahl = true, Gruppe = anzeige,
                            ImInventar = imInventar.TryGetValue(eintrag, out int invn) ? invn : 0,
                            ImLager = imLager.TryGetValue(eintrag, out int lagn) ? lagn : 0 };
                        FundortAnhaengen(tun);
                        tun.Eintragen = (tun.Da <= 0) ? 1 : 0; // installiert: nur zaehlen
                        fahrzeug.Tuning.Add(tun);
                    }
                }
                string meldung = auto.carToLoad + "|" + string.Join(",", getunt);
                // Logs only when this model together with its set of tuned parts has not been
                // logged before.
                if (karoTuningGemeldet.Add(meldung))
                    MelonLogger.Msg("Karosserie-Tuning " + auto.carToLoad + ": " +
                        sichtbar.Count + " Varianten im Shop, " +
                        fahrzeug.Tuning.Count(z => z.Wahl) + " angeboten, getunt: " +
                        (getunt.Count > 0 ? string.Join(", ", getunt) : "-"));
            }
            catch (Exception e) { MelonLogger.Warning("Karosserie-Tuning nicht lesbar: " + e.Message); }
        }

        // die ausgebauten Unterteile melden (nur lesen): je Platz nur beim ersten Mal
        // und bei einer Aenderung
        static void UnterteileMessen(CarLoader auto, FahrzeugInfo fahrzeug,
                                     List<PartScript> teile, GameInventory gi)
        {
            // Read only and logging only; nothing in fahrzeug is changed.
            try
            {
                if (teile == null) teile = new List<PartScript>();
                var ausgebaut = teile.Where(t => t.IsUnmounted).ToList();
                // Spuraufnahme NUR einmal je Auto-Platz, und nur wenn sich der Stand aendert
                string platz = auto.carToLoad + "|" + auto.placeNo;
                // The signature holds part count, unmounted count and Fehlt rows, e.g. "320|12|5";
                // only a change in one of them logs again for this model and slot.
                string sig = teile.Count + "|" + ausgebaut.Count + "|" + fahrzeug.Fehlt.Count;
                string alt;
                if (unterteileStand.TryGetValue(platz, out alt) && alt == sig) return;
                unterteileStand[platz] = sig;
                MelonLogger.Msg("Unterteile " + fahrzeug.Name + " (Platz " + auto.placeNo + "): " +
                    teile.Count + " Teile im Modell, " + ausgebaut.Count + " ausgebaut; " +
                    "F7 findet " + fahrzeug.Fehlt.Sum(f => f.Menge) + " Stück in " + fahrzeug.Fehlt.Count + " Zeilen");
                // welches ausgebaute Teil welche anderen mitnimmt
                var ausMit = new Dictionary<string, int>();
                // Identical lines are merged and counted instead of being logged once per part.
                foreach (PartScript t in ausgebaut)
                {
                    var mit = t.unmountWith;
                    if (mit == null || mit.Count == 0) continue;
                    var namen = new List<string>();
                    for (int m = 0; m < mit.Count; m++)
                        namen.Add(TeilZustand(mit[m]));
                    string zeile = t.id + " (" + Klarname(t.id) + ") nimmt mit: " +
                        string.Join(", ", namen);
                    int v;
                    ausMit[zeile] = (ausMit.TryGetValue(zeile, out v) ? v : 0) + 1;
                }
                foreach (var z in ausMit.OrderBy(k => k.Key))
                    MelonLogger.Msg("  " + z.Value + "x " + z.Key);
                // Teile, die an einem ausgebauten Teil haengen, selbst aber nicht ausgebaut sind
                var haengt = new Dictionary<string, int>();
                foreach (PartScript t in teile)
                {
                    PartScript vater = null;
                    try { vater = t.unmountWithMainObject; } catch (Exception) { }
                    // Only mounted parts whose parent part is unmounted are listed; a failing
                    // parent read leaves the part out.
                    if (vater == null || t.IsUnmounted || !vater.IsUnmounted) continue;
                    string zeile = t.id + " (" + Klarname(t.id) + ") hängt an ausgebautem " + vater.id + " (" + Klarname(vater.id) + ")";
                    int v;
                    haengt[zeile] = (haengt.TryGetValue(zeile, out v) ? v : 0) + 1;
                }
                foreach (var z in haengt.OrderBy(k => k.Key))
                    MelonLogger.Msg("  nicht gezaehlt " + z.Value + "x " + z.Key);
                // Small unmounted parts are grouped by their condition text and logged with their
                // counts.
                foreach (var g in teile.Where(KleinteilOhneModell).GroupBy(t => TeilZustand(t)).OrderBy(x => x.Key))
                    MelonLogger.Msg("  Kolbenring-Teil " + g.Count() + "x " + g.Key + " (" + Klarname(g.First().id) + ")");
            }
            catch (Exception e) { MelonLogger.Warning("Unterteile nicht lesbar: " + e.Message); }
        }
        /// <summary>
        /// True only for unmounted parts without models, not engine parts, without a special name
        /// and whose id does not start with "T_"; any exception gives false.
        /// </summary>
        static bool KleinteilOhneModell(PartScript t)
        {
            try { return t.IsUnmounted && !t.hasModels && !t.enginePart && !t.useSpecialName &&
                         (string.IsNullOrEmpty(t.id) || !t.id.StartsWith("T_"));
            } catch (Exception) { return false; }
        }
        /// <summary>
        /// "?" when no name different from the id is found or the lookup throws.
        /// </summary>
        static string Klarname(string id) { try { string h = Teilname(id); return h == null || h == id ? "?" : h; } catch (Exception) { return "?"; } }

        /// <summary>
        /// Returns null for an index outside the array or an empty slot; otherwise the car's data
        /// are written through Serialisieren with SaveVersion.
        /// </summary>
        public static string SerialisierenAuto(int platz)
        {
            var fahrzeuge = Parkhaus();
            if (fahrzeuge == null || platz < 0 || platz >= fahrzeuge.Length || !Belegt(fahrzeuge[platz])) return null;
            return Serialisieren(bw => fahrzeuge[platz].Serialize(bw, SaveVersion));
        }

        // einen leeren NewCarData-Platz im Parkhaus finden
        private static NewCarData LeereVorlage()
        {
            // Returns the first entry that exists but holds no car; null entries are skipped, and
            // null comes back when the garage is full or unreadable.
            var fahrzeuge = Parkhaus();
            for (int i = 0; fahrzeuge != null && i < fahrzeuge.Length; i++)
                if (!Belegt(fahrzeuge[i]) && fahrzeuge[i] != null) return fahrzeuge[i];
            return null;
        }

    }
}
