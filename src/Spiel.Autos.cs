/*
 * Reads and changes the game's car data: it builds a car record from serialized text by using
 * parking-garage slots as templates, moves cars into and out of parking slots through the game's
 * data manager, and reads values off cars standing in the workshop. Parking access goes through
 * Parkhaus() and Belegt(). Workshop cars are found as CarLoader objects by placeNo through
 * AutoAufStellplatz, which BauWerteLesen, FertigWerteLesen and VerkaufswertLesen all start from.
 * The reflection helpers Wert, Alles and Kennungen turn objects into log text for the identifier
 * dump. Eingebaut and Zustaende use the same keys ("P:" plus path, "K:" plus id), and several
 * one-time log messages are guarded by static flags that persist across calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CMS.UI.Logic.Tabs.CarInfo;
using MelonLoader;
using UnhollowerBaseLib;
using UnhollowerRuntimeLib;
using UnityEngine;

namespace CMS21_Multiplayer
{
    /// <summary>
    /// Alles, was am Spiel selbst stattfindet: Autos bauen, ins Parkhaus
    /// stellen und wieder herausnehmen, Werte der Autos auslesen.
    /// </summary>
    internal static partial class Spiel
    {
        /// <summary>
        /// Baut einen Datensatz aus Rohdaten. Als Vorlage dienen zuerst leere
        /// Parkhausplätze, dann belegte. Jede aufgebaute Vorlage wird wieder
        /// gespeichert und der Text mit den Rohdaten verglichen; stimmt er,
        /// ist das Auto fertig. Stimmt keine, kommt die erste leere Vorlage
        /// ohne exakte Gegenprobe zurück.
        /// </summary>
        public static NewCarData ErzeugenAuto(string daten)
        {
            // When the parking array cannot be obtained, the caller gets null instead of an
            // exception.
            var park = Parkhaus();
            if (park == null) return null;

            // Leere Plätze zuerst (höchstens 5), dann belegte (höchstens 3).
            var leere = new List<int>();
            var belegte = new List<int>();
            // The loop ends early once both lists are full. For example, with 20 slots where 0–4
            // are empty and 5–7 are occupied, it stops after i = 7. Null entries are skipped and
            // count toward neither list.
            for (int i = 0; i < park.Length && (leere.Count < 5 || belegte.Count < 3); i++)
            {
                if (park[i] == null) continue;
                // The braces around the inner if matter. Without them, the else would bind to the
                // inner if, and a sixth empty slot would be added to belegte.
                if (!Belegt(park[i])) { if (leere.Count < 5) leere.Add(i); }
                else if (belegte.Count < 3) belegte.Add(i);
            }
            // Gives all chosen empty indices in ascending order, followed by the occupied ones.
            var reihenfolge = leere.Concat(belegte);

            // Holds the first empty-slot template whose round trip differed, which is the fallback
            // result. nummer keeps its slot index for the final log line.
            NewCarData vorlage = null;
            int nummer = -1;
            foreach (int nr in reihenfolge)
            {
                // Recomputed here because the sequence carries only indices, not the
                // empty/occupied flag.
                bool leer = !Belegt(park[nr]);
                try
                {
                    // Deserialize runs on the result of Clone(), not on the parking entry held in
                    // park[nr].
                    var auto = park[nr].Clone();
                    // The same SaveVersion is used for reading and writing, so the echo is
                    // comparable with the input text.
                    auto.Deserialize(Leser(daten), SaveVersion);
                    string echo = Serialisieren(bw => auto.Serialize(bw, SaveVersion));
                    // The comparison is exact string equality, so a difference of a single
                    // character counts as a mismatch.
                    if (echo == daten)
                    {
                        // When the very first empty template already matches, nothing is logged,
                        // because that is the expected case. When leere is empty, FirstOrDefault
                        // gives 0, and slot 0 is then occupied, so !leer still makes it log.
                        if (nr != leere.FirstOrDefault() || !leer)
                            MelonLogger.Msg($"Auto aufgebaut mit Vorlage Parkhaus {nr} " +
                                            $"({(leer ? "leer" : "belegt")}), Gegenprobe gleich.");
                        return auto;
                    }
                    // Only the lengths are logged, for example "1200 statt 1250 Zeichen", not the
                    // differing content.
                    MelonLogger.Warning($"Auto-Vorlage Parkhaus {nr} ({(leer ? "leer" : "belegt")}): " +
                                        $"Gegenprobe weicht ab ({echo.Length} statt {daten.Length} Zeichen).");
                    // Only an empty-slot template can become the fallback, and only the first one
                    // that mismatches. Mismatching occupied templates are dropped.
                    if (leer && vorlage == null) { vorlage = auto; nummer = nr; }
                }
                catch (Exception e)
                {
                    // A template that throws, for example inside Deserialize, is skipped and never
                    // becomes the fallback.
                    MelonLogger.Warning($"Auto-Vorlage Parkhaus {nr} ({(leer ? "leer" : "belegt")}) " +
                                        $"taugt nicht: {e.Message}");
                }
            }
            if (vorlage != null)
                MelonLogger.Msg($"Auto aufgebaut mit Vorlage Parkhaus {nummer} (leer), " +
                                "ohne exakte Gegenprobe.");
            // Null when there were no usable slots, every template threw, or only occupied
            // templates mismatched.
            return vorlage;
        }

        // --- Kennungen: Reflektion über Werkstatt und Parkhaus ----

        private static string Wert(object v, int tiefe)
        {
            // Turns a reflected value into short log text. tiefe limits how far nested objects
            // whose type names end in "Data" or contain "Plate" are expanded.
            if (v == null) return "null";
            Type typ = v.GetType();
            if (v is string || typ.IsPrimitive || typ.IsEnum) return v.ToString();
            // Matched by type name, so any type called Guid qualifies, and it is formatted with
            // the "D" format through reflection. If no ToString(string) exists, the checks below
            // apply.
            if (typ.Name == "Guid")
            {
                try
                {
                    var toString = typ.GetMethod("ToString", new Type[] { typeof(string) });
                    if (toString != null) return toString.Invoke(v, new object[] { "D" })?.ToString();
                }
                catch (Exception e) { return "!" + e.GetType().Name; }
            }
            // zusammengesetzte Inhalte kurz aufmachen
            if (tiefe > 0 && (typ.Name.EndsWith("Data") || typ.Name.Contains("Plate")))
                return "{" + Alles(v, tiefe - 1) + "}";
            // Every other object yields only its type name. With tiefe 1, as Kennungen passes, a
            // Data object is expanded once, and Data objects inside it print just their type names
            // because tiefe has reached 0.
            return typ.Name;
        }

        /// <summary>
        /// Lists only the properties declared on the object's own type, not inherited ones. A
        /// property whose getter throws is silently left out.
        /// </summary>
        private static string Alles(object o, int tiefe)
        {
            var Bits = new List<string>();
            foreach (var eigenschaft in o.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly))
            {
                // Indexers are skipped because GetValue without index arguments would fail for
                // them.
                if (eigenschaft.GetIndexParameters().Length != 0) continue;
                if (eigenschaft.Name == "Pointer" || eigenschaft.Name == "ObjectClass") continue;
                try { Bits.Add(eigenschaft.Name + "=" + Wert(eigenschaft.GetValue(o), tiefe)); }
                catch (Exception) { }
            }
            return string.Join(" ", Bits);
        }

        // ex_licensePlate... bleiben außen vor.
        private static string Kennungen(object o)
        {
            // Returns "-" for null. Otherwise it gathers name=value pairs for public members whose
            // names match kennungsName: properties first, then fields, separated by two spaces.
            if (o == null) return "-";
            var Bits = new List<string>();
            var typ = o.GetType();
            foreach (var eigenschaft in typ.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                if (!kennungsName.IsMatch(eigenschaft.Name)) continue;
                if (eigenschaft.GetIndexParameters().Length != 0) continue;
                // Any property whose name starts with ex_licensePlate is excluded even when the
                // pattern matches.
                if (eigenschaft.Name.StartsWith("ex_licensePlate")) continue;
                try { Bits.Add(eigenschaft.Name + "=" + Wert(eigenschaft.GetValue(o), 1)); }
                catch (Exception e) { Bits.Add(eigenschaft.Name + "=!" + e.GetType().Name); }
            }
            foreach (var feld in typ.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                if (!kennungsName.IsMatch(feld.Name)) continue;
                try { Bits.Add(feld.Name + "=" + Wert(feld.GetValue(o), 1)); }
                catch (Exception e) { Bits.Add(feld.Name + "=!" + e.GetType().Name); }
            }
            return string.Join("  ", Bits);
        }

        /// <summary>
        /// Logs identifiers for every occupied parking slot, then for every workshop CarLoader that
        /// has a model set.
        /// </summary>
        public static void KennungenMessen()
        {
            MelonLogger.Msg("── Kennungen (Shift+F8) ──");
            var park = Parkhaus();
            for (int i = 0; park != null && i < park.Length; i++)
            {
                if (!Belegt(park[i])) continue;
                string km = "?";
                string info = "-";
                // If reading CarInfoData throws before Mileage is read, km stays "?" and info
                // stays "-".
                try { var ci = park[i].CarInfoData; km = ci.Mileage.ToString(); info = Kennungen(park[i].CarInfoData); }
                catch (Exception) { }
                MelonLogger.Msg($"Parkhaus {i}: {park[i].carToLoad} km={km}  " +
                                $"{Kennungen(park[i])}  | Info: {info}");
            }
            // Werkstatt: Autos stehen als CarLoader auf den Stellplätzen
            try
            {
                // FindObjectsOfType with an Il2Cpp type returns base objects, so each one must be
                // TryCast to CarLoader before its fields can be read.
                var autos = UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<CarLoader>());
                foreach (var x in autos)
                {
                    var cl = x.TryCast<CarLoader>();
                    if (cl == null || string.IsNullOrEmpty(cl.carToLoad)) continue;
                    MelonLogger.Msg($"Stellplatz {cl.placeNo}: {cl.carToLoad} kunde={cl.customerCar}  " +
                                    Kennungen(cl));
                }
            }
            catch (Exception e) { MelonLogger.Warning("Kennungen Werkstatt: " + e.Message); }
        }

        /// <summary>Werkskennzeichen des Autos, leer wenn nicht lesbar.</summary>
        public static string Werkskennzeichen(LicensePlatesData d)
        {
            // The ?? covers both a null d and a null number, and the catch covers a getter that
            // throws. Either way the caller gets "".
            try { return d?.FactoryLicensePlateNumber ?? ""; }
            catch (Exception) { return ""; }
        }

        /// <summary>Was draufsteht: die Vorderseite, sonst die Rückseite.</summary>
        public static string SichtbaresSchild(LicensePlatesData d)
        {
            try
            {
                // The front text is trimmed first, so a front plate of only spaces falls back to
                // the rear plate.
                string vorn = (d?.LicensePlateNumberFront ?? "").Trim();
                return vorn.Length > 0 ? vorn : (d?.LicensePlateNumberRear ?? "").Trim();
            }
            catch (Exception) { return ""; }
        }

        /// <summary>Erster freier Parkhausplatz - nur innerhalb der GEKAUFTEN Plätze.</summary>
        public static int FreierPlatz()
        {
            // Searches only below both the array length and the purchased count. For example, with
            // 20 slots, 8 purchased and slots 0–7 occupied, it returns -1 even though slots 8–19
            // are empty.
            var park = Parkhaus();
            int gekauft;
            // If the purchased count cannot be read, the garage is treated as full and -1 is
            // returned.
            try { gekauft = GlobalData.GetMaxParkingPlacesAmount(); }
            catch (Exception e)
            {
                MelonLogger.Warning("Parkhaus: gekaufte Plaetze nicht lesbar - gilt als voll. " + e.Message);
                return -1;
            }
            for (int i = 0; park != null && i < park.Length && i < gekauft; i++)
                if (!Belegt(park[i])) return i;
            return -1;
        }

        /// <summary>Steht auf diesem Parkhausplatz wirklich das erwartete Auto?</summary>
        public static bool AutoStehtAuf(int platz, string modell)
        {
            var park = Parkhaus();
            // The slot must be in range, occupied and hold the same model name. Only the model
            // name is compared, not the full record.
            return park != null && platz >= 0 && platz < park.Length && Belegt(park[platz]) && park[platz].carToLoad == modell;
        }

        /// <summary>
        /// Null when no GameManager is found or it has no GameDataManager.
        /// </summary>
        private static GameDataManager DatenVerwalter() =>
            Finde<GameManager>()?.GameDataManager;

        /// <summary>Auto aus dem Parkhaus nehmen, der Platz wird leer.</summary>
        public static NewCarData AutoNehmen(int platz)
        {
            // Empties a parking slot and returns its car. It returns null for an out-of-range or
            // empty slot, when the data manager or empty template is missing, or when the slot
            // still reads as occupied afterwards.
            var park = Parkhaus();
            if (park == null || platz < 0 || platz >= park.Length || !Belegt(park[platz])) return null;

            var datenVerwalter = DatenVerwalter();
            var leer = LeereVorlage();
            if (datenVerwalter == null || leer == null) return null;

            // The car is taken before SaveCarInParking writes the empty template into this slot.
            var auto = park[platz].Clone();
            // A Clone() of the empty template is passed, not the template object that
            // LeereVorlage() returned.
            datenVerwalter.SaveCarInParking(leer.Clone(), platz);

            // Parkhaus() is called again instead of reusing park, so the check sees the array as
            // it is after the save.
            if (Belegt(Parkhaus()[platz]))
            {
                MelonLogger.Warning($"Parkhausplatz {platz} liess sich nicht leeren.");
                return null;
            }
            return auto;
        }

        /// <summary>Auto auf einen Parkhausplatz stellen - steht es danach wirklich dort?</summary>
        public static bool AutoSetzen(int platz, NewCarData auto)
        {
            // Writes the car into the slot whatever is there now. The slot's current occupancy is
            // not checked.
            var park = Parkhaus();
            if (park == null || platz < 0 || platz >= park.Length || auto == null) return false;

            var datenVerwalter = DatenVerwalter();
            if (datenVerwalter == null)
            {
                MelonLogger.Warning("GameDataManager fehlt - Auto nicht ins Parkhaus gestellt.");
                return false;
            }
            datenVerwalter.SaveCarInParking(auto, platz);

            var neu = Parkhaus()[platz];
            // Success means the slot now reads as occupied and its model name equals the car's.
            // Other contents are not compared.
            bool steht = Belegt(neu) && neu.carToLoad == auto.carToLoad;
            if (!steht)
                MelonLogger.Warning($"Parkhausplatz {platz}: {auto.carToLoad} steht nach SaveCarInParking nicht dort.");
            return steht;
        }

        /// <summary>
        /// Price of one item through Helper.GetPrice with factor 0.5. Any exception gives 0.
        /// </summary>
        private static int Wert(Item it)
        {
            try { return Helper.GetPrice(it, 0.5f); }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Sums Helper.GetPrice(item, 0.5) over ItemList and skips null entries. One exception
        /// turns the whole result into 0, not a partial sum.
        /// </summary>
        private static int Wert(GroupItem g)
        {
            try
            {
                int summe = 0;
                var items = g.ItemList;
                for (int i = 0; items != null && i < items.Count; i++)
                    if (items[i] != null) summe += Helper.GetPrice(items[i], 0.5f);
                return summe;
            }
            catch (Exception) { return 0; }
        }

        /// <summary>Einmalig: Preise einiger abgenutzter Teile auf alle Arten ins Log.</summary>
        private static void WertMessen(Il2CppSystem.Collections.Generic.List<Item> items)
        {
            // wertGemessen is set before measuring, so only the first call with a non-empty list
            // logs, even if every measurement throws.
            if (wertGemessen || items == null || items.Count == 0) return;
            wertGemessen = true;
            int gemessen = 0;
            for (int i = 0; i < items.Count && gemessen < 8; i++)
            {
                var it = items[i];
                // Items with Condition above 0.95 are skipped, and at most 8 are logged. For
                // example, if the first 3 items are pristine, items 4 to 11 are measured.
                if (it == null || it.Condition > 0.95f) continue;
                gemessen++;
                try
                {
                    MelonLogger.Msg($"Wert {it.ID} \"{it.GetLocalizedName()}\" Zustand {it.Condition:0.000} Quality {it.Quality}: " +
                                    $"GetPrice(it,1)={Helper.GetPrice(it, 1f)} GetPrice(it,0.5)={Helper.GetPrice(it, 0.5f)} " +
                                    $"GetPrice(it,Zustand)={Helper.GetPrice(it, it.Condition)} " +
                                    $"GetPrice(id,Zustand,Quality)={Helper.GetPrice(it.ID, it.Condition, it.Quality)} " +
                                    $"GetPrice(id,1,Quality)={Helper.GetPrice(it.ID, 1f, it.Quality)}");
                }
                catch (Exception e) { MelonLogger.Warning("Wert messen: " + e.Message); }
            }
            if (gemessen == 0)
                MelonLogger.Msg("Wert messen: kein abgenutztes Teil im Inventar.");
        }

        /// <summary>
        /// Out-of-range numbers get generated text, so -1 gives "Platz -1". Valid numbers use the
        /// name from Plaetze.
        /// </summary>
        public static string PlatzName(int nr) =>
            nr < 0 || nr >= Plaetze.Length ? "Platz " + nr : Plaetze[nr];

        /// <summary>
        /// Returns the first CarLoader with this placeNo and a non-empty model. Unity gives
        /// FindObjectsOfType no guaranteed order, so if two match, whichever is found first wins.
        /// </summary>
        internal static CarLoader AutoAufStellplatz(int stellplatz)
        {
            foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<CarLoader>()))
            {
                var cl = o.TryCast<CarLoader>();
                if (cl != null && cl.placeNo == stellplatz && !string.IsNullOrEmpty(cl.carToLoad)) return cl;
            }
            return null;
        }

        /// <summary>Was der Werkstatt-Platz an Bauwerten liefert.</summary>
        public sealed class BauWerte
        {
            /// <summary>
            /// Engine name, or "" when it cannot be read.
            /// </summary>
            public string Motor = "";
            /// <summary>
            /// Number of unmounted parts, which are left out of the averages in Bereiche.
            /// </summary>
            public int TeileAus;
            /// <summary>
            /// Maps each region name from Verschleiss.Bereich to the mean clamped condition of the
            /// mounted parts in that region.
            /// </summary>
            public readonly Dictionary<string, float> Bereiche = new Dictionary<string, float>();
            /// <summary>Gesetzt, wenn nicht gemessen werden konnte.</summary>
            public string Fehler;
        }

        /// <summary>
        /// Motor, Zahl der ausgebauten Teile und mittlerer Zustand je Bereich
        /// des Autos auf diesem Stellplatz. Die Teile hängen unter dem Auto -
        /// darum der ganze Pfad.
        /// </summary>
        public static BauWerte BauWerteLesen(int stellplatz)
        {
            // Never returns null. On any failure the caller gets a BauWerte with Fehler set and
            // must check it before using the other fields.
            var b = new BauWerte();
            var auto = AutoAufStellplatz(stellplatz);
            if (auto == null) { b.Fehler = "Auto nicht gefunden."; return b; }

            try
            {
                // EngineSwap is preferred. When it is empty, EngineParams.Type is used. An
                // exception leaves Motor at whatever was assigned before it.
                b.Motor = auto.EngineParams.EngineSwap;
                if (string.IsNullOrEmpty(b.Motor)) b.Motor = auto.EngineParams.Type ?? "";
            }
            catch (Exception e) { MelonLogger.Warning("Bauwerte Motor: " + e.Message); }

            var jeWurzel = new Dictionary<int, List<PartScript>>();
            // FindObjectsOfTypeAll also returns objects that are not in a scene. The
            // scene.IsValid() check below keeps only those in a loaded scene.
            var alle = UnityEngine.Resources.FindObjectsOfTypeAll(Il2CppType.Of<PartScript>());
            for (int i = 0; alle != null && i < alle.Length; i++)
            {
                var p = alle[i]?.TryCast<PartScript>();
                if (p == null) continue;
                if (!p.gameObject.scene.IsValid()) continue;            // nur Instanzen des Spiels
                // Parts are matched to the car only by their root object's name equalling the
                // model name. The grouping by root instance ID below separates two cars of the
                // same model.
                if (p.transform.root.name != auto.carToLoad) continue;

                int x = p.transform.root.gameObject.GetInstanceID();
                if (!jeWurzel.ContainsKey(x)) jeWurzel[x] = new List<PartScript>();
                jeWurzel[x].Add(p);
            }
            // Exactly one matching root is required. Zero means no parts were found, and more than
            // one means the model stands in the workshop several times.
            if (jeWurzel.Count != 1)
            {
                b.Fehler = jeWurzel.Count == 0
                    ? "Teile des Autos nicht gefunden."
                    : "Dieses Modell steht mehrmals in der Werkstatt - die anderen bitte ins Parkhaus.";
                return b;
            }

            var summen = new Dictionary<string, float>();
            var zahl = new Dictionary<string, int>();
            foreach (var p in jeWurzel.Values.First())
            {
                // Unmounted parts are only counted and get no region.
                if (p.IsUnmounted) { b.TeileAus++; continue; }

                string pfad = "";
                // Builds the path from the part up to the root, excluding the root, with a
                // trailing slash. For a part "disc" under root/front/disc, the result is
                // "front/disc/".
                for (var t = p.transform; t != null && t.parent != null; t = t.parent)
                    pfad = t.name + "/" + pfad;
                string bereich = Verschleiss.Bereich(pfad, p.id);
                // Condition is clamped to 0..1 before it is summed, so out-of-range values cannot
                // push a mean past those bounds.
                summen[bereich] = (summen.TryGetValue(bereich, out float gesamt) ? gesamt : 0f)
                                  + Mathf.Clamp01(p.Condition);
                zahl[bereich] = (zahl.TryGetValue(bereich, out int anzahl) ? anzahl : 0) + 1;
            }
            // Mean per region. For example, conditions 0.8 and 0.6 in one region give 0.7.
            foreach (var schluessel in summen.Keys)
                b.Bereiche[schluessel] = summen[schluessel] / zahl[schluessel];

            MelonLogger.Msg($"Bauwerte {auto.carToLoad} Platz {stellplatz}: Motor {b.Motor}, " +
                            $"ausgebaut {b.TeileAus}, " +
                            string.Join(", ", b.Bereiche.Select(x => $"{x.Key} {x.Value:0.000}")));
            return b;
        }

        /// <summary>
        /// Was am fertigen Auto auf diesem Stellplatz abzulesen ist. Jede
        /// Frage ist für sich abgesichert: bricht eine weg, bleiben die anderen.
        /// </summary>
        public static Dictionary<string, object> FertigWerteLesen(int stellplatz)
        {
            // Returns an empty dictionary when no car stands on the place. A key is missing when
            // its question threw.
            var w = new Dictionary<string, object>();
            var auto = AutoAufStellplatz(stellplatz);
            if (auto == null) return w;

            // Runs one question and turns any exception into a warning, so the remaining questions
            // still run.
            void Frage(string was, Action tues)
            {
                try { tues(); }
                catch (Exception e) { MelonLogger.Warning($"Fertig-Werte {was}: {e.Message}"); }
            }

            Frage("Ausrichtung", () =>
            {
                // When DamageRotationData is null, none of the four damage keys are set.
                var dd = auto.DamageRotationData;
                if (dd == null) return;
                w["Unterseite"] = dd.baseDamage;
                w["Griffstueck"] = dd.handleDamage;
                w["Interieurteile"] = dd.interiorDamage;
                w["Deckel"] = dd.lidDamage;
            });

            Frage("Farbe", () => w["Nachlackierung"] = new List<string> { "metallic", "unifarben" });

            Frage("Etappen", () =>
            {
                var zuege = new Dictionary<string, int>();
                // Tries the sources in order: the car's own list, the saved-game lookup by car
                // numbers, a reflective LoadCustomerCarData call, and finally DummyCarData's list.
                // Each exception moves on to the next source.
                Il2CppSystem.Collections.Generic.List<RoadTripData> Liste()
                {
                    try { return auto.RoadTripData; } catch (Exception) { }
                    var sg = Finde<GameManager>()?.GameDataManager?.SavedGameData;
                    // The lookup runs only when at least one car number is 0 or more. If
                    // GetCarDataByNr returns null, null is returned at once and the later sources
                    // are not tried.
                    if (sg != null && (auto.ex_savedCarDataNr >= 0 || auto.ex_customerCarDataNr >= 0))
                        try { return sg.GetCarDataByNr(auto.ex_savedCarDataNr, auto.ex_customerCarDataNr)?.RoadTripData; }
                        catch (Exception e) { MelonLogger.Warning("Fertig-Werte Etappen (Slot): " + e.Message); }
                    if (sg != null && (auto.ex_savedCarDataNr >= 0 || auto.ex_customerCarDataNr >= 0))
                        try
                        {
                            var v = Activator.CreateInstance(sg.GetType());
                            var nr = v.GetType().GetProperty("Nr", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                            if (nr != null) nr.SetValue(v, auto.ex_customerCarDataNr);
                            return (Il2CppSystem.Collections.Generic.List<RoadTripData>)sg.GetType()
                                .GetMethod("LoadCustomerCarData")
                                .Invoke(sg, new object[] { auto.ex_savedCarDataNr, v });
                        }
                        catch (Exception e) { MelonLogger.Warning("Fertig-Werte Etappen (Laden): " + e.Message); }
                    var basis = DatenVerwalter()?.DummyCarData;
                    return basis == null ? null : basis.RoadTripData;
                }
                var liste = Liste();
                if (liste != null)
                    for (int i = 0; i < liste.Count; i++)
                    {
                        var zug = liste[i]; if (zug == null) continue;
                        // The type name is the class's roadTripTypesName, or the class name when
                        // that text is empty.
                        string art = zug.Class == null ? (zug.ID >= 26510 ? "Spiegel" : "?")
                                  : zug.Class.roadTripTypesName != "" ? zug.Class.roadTripTypesName
                                  : zug.Class.name;
                        // Counts entries per type, so three entries of the same type give
                        // zuege[type] = 3.
                        zuege[art] = (zuege.TryGetValue(art, out int v) ? v : 0) + 1;
                    }
                else Frage("Etappen", () => { throw new InvalidOperationException("keiner der Pfade liefert eine Liste"); });
                w["Etappen"] = zuege;
            });

            Frage("Fluessigkeiten", () =>
            {
                // Only Full and Empty levels produce entries, and any other level adds nothing.
                // The order is oil, coolant max, washer max, coolant min, washer min.
                var fl = auto.Fluids;
                if (fl == null) return;
                var lr = new List<string>();
                if (fl.EngineOilLevel == MaxFluidsLevel.Full) lr.Add("MotoroelMax");
                else if (fl.EngineOilLevel == MaxFluidsLevel.Empty) lr.Add("MotoroelMin");
                if (fl.CoolantLevel == MaxFluidsLevel.Full) lr.Add("KuehlfluessigkeitMax");
                if (fl.WindshieldWasherFluidLevel == MaxFluidsLevel.Full) lr.Add("ScheibenwischwasserMax");
                if (fl.CoolantLevel == MaxFluidsLevel.Empty) lr.Add("KuehlfluessigkeitMin");
                if (fl.WindshieldWasherFluidLevel == MaxFluidsLevel.Empty) lr.Add("ScheibenwischwasserMin");
                w["Fluessigkeiten"] = lr;
            });

            Frage("Karosserie/Schilder", () =>
            {
                // Throwing here makes Frage log a warning and leaves the whole Automarkantenzahl
                // key out.
                if (auto.BodyData == null)
                    throw new InvalidOperationException("der Datensatz hat keinen Lackblock");
                var bm = auto.BodyData.BodyMarkings;
                int Anzahl(Il2CppSystem.Collections.Generic.List<ZazuStickerData> liste)
                    => liste == null ? 0 : liste.Count;
                var texten = new List<ZazuStickerData>();
                if (bm != null)
                    foreach (var x in bm.OW_FrameDataList)
                        if (x.WithText) texten.Add(x);
                // Each count is the length of one marking list, and null lists count 0. In
                // OWRahmen, text frames count twice: 5 frames with 2 carrying text give 5 - 2 + 4
                // = 7.
                var r = new Dictionary<string, object>
                {
                    { "PanzerplatteOben", bm == null ? 0 : Anzahl(bm.ArmorPlatesListTop) },
                    { "PanzerplatteUnten", bm == null ? 0 : Anzahl(bm.ArmorPlatesListBottom) },
                    { "PanzerplatteVorn", bm == null ? 0 : Anzahl(bm.ArmorPlatesListFront) + Anzahl(bm.ArmorPlatesListFronRhs) },
                    { "PanzerplatteListe", bm == null ? 0 : Anzahl(bm.ArmorPlatesListSide_LHS) + Anzahl(bm.ArmorPlatesListSide_RHS) },
                    { "Scheibenmarkierung", bm == null ? 0 : Anzahl(bm.ZIP_Lists) },
                    { "RennserieBlatt", bm == null ? 0 : Anzahl(bm.ZAL_Lists) },
                    { "SponsorOben", bm == null ? 0 : Anzahl(bm.BSC_TopDANList) },
                    { "Sammelschild", bm == null ? 0 : Anzahl(bm.RDP_ListDataList) },
                    { "OWRahmen", bm == null ? 0 : Anzahl(bm.OW_FrameDataList) - texten.Count + 2 * texten.Count },
                    { "ZIPRahmen", bm == null ? 0 : Anzahl(bm.ZIP_FrameList) },
                    { "ZALRahmen", bm == null ? 0 : Anzahl(bm.ZAL_FrameList) },
                    { "EditionabzeichenTop", bm == null ? 0 : Anzahl(bm.BSC_TopHDANList) },
                    { "SpecialEditionSeite", auto.SpecialEdition == SpecialEditionState.Normal ? ""
                        : (7 * (auto.SideLHS ? 1 : 0) + 7 * (auto.SideRHS ? 1 : 0)) + "" },
                    { "SoederVorn", bm == null || bm.OW_FrameDataList.Count == 0 ? "" : "Tuer" },
                    { "SoederMitte", bm == null || bm.OW_FrameDataList.Count == 0 ? "" : "Heckklappe" },
                    { "SoederChassis", bm == null || bm.OW_FrameDataList.Count == 0 ? "" : "Schweller" },
                    { "RisszaehlerRest", Risszaehler(auto, bm) },
                    { "TQKMittel", "" },
                    { "TQKHinten", "" },
                    { "TQKVorn", "" },
                    { "VKKHinten", "" },
                };
                // The key is added only after the call, so the sum of squares covers just the
                // earlier int entries. For example, OWRahmen 7 and RisszaehlerRest 3 with all else
                // 0 gives 49 + 9 = 58.
                r["BonusQuadraturRest"] = Bonusquadratur(auto, r);
                // Then the number of frames with text is added, so the example above with 2 text
                // frames becomes 60. The (int) cast holds because Bonusquadratur returns int.
                r["BonusQuadraturRest"] = (int)r["BonusQuadraturRest"]
                    + HinGeklebt(auto, bm);
                w["Automarkantenzahl"] = r;

                // Adds to a static set that lives across calls and only grows. Repeated adds of
                // the same name change nothing.
                if (IstFlockencarbon(auto.BodyData))
                    foreach (string frei in new[] { "VKKHinten", "TQKHinten", "TQKVorn" })
                        NebenwertNichtImSchema.Add(frei);
            });

            Frage("Waschen", () =>
            {
                string stufe;
                // Clean states 2, 3 and 4 have names. Every other value, including unknown ones,
                // counts as unwashed.
                switch ((int)auto.GeneralCleanState)
                {
                    case 2: stufe = "Matsch"; break;
                    case 3: stufe = "sauber"; break;
                    case 4: stufe = "sehr sauber"; break;
                    default: stufe = "ungewaschen"; break;
                }
                w["WaschglanzJumboStufe"] = stufe;
            });

            // Lists of strings and string-to-int dictionaries are printed in brackets, joined with
            // "/". Every other value uses its ToString.
            MelonLogger.Msg($"Fertig-Werte {auto.carToLoad} Platz {stellplatz}: " +
                string.Join(", ", w.Select(x => x.Key + " " +
                    (x.Value is List<string> ? "[" + string.Join("/", (List<string>)x.Value) + "]"
                     : x.Value is Dictionary<string, int> ? "[" + string.Join("/", ((Dictionary<string, int>)x.Value).Select(e => e.Key + " " + e.Value)) + "]"
                     : x.Value))));
            return w;
        }

        // Nebenwerte, die ein Karosserietyp nicht kennt.
        private static readonly HashSet<string> NebenwertNichtImSchema = new HashSet<string>();

        // Rahmen ohne Text: was nach den Textrahmen übrig bleibt.
        private static int Risszaehler(CarLoader auto, CarBodyMarkings bm) => bm == null ? 0 : bm.OW_FrameDataList.Count(x => !x.WithText);

        // Die gezählten Markierungen, jede zum Quadrat.
        private static int Bonusquadratur(CarLoader auto, Dictionary<string, object> r) => r.Values.OfType<int>().Sum(n => n * n);

        // Aufgeklebt: die Rahmen mit Text.
        private static int HinGeklebt(CarLoader auto, CarBodyMarkings bm) => bm == null ? 0 : bm.OW_FrameDataList.Count(x => x.WithText);

        // Flockencarbon hat keinen Markierungsblock.
        private static bool IstFlockencarbon(CarBodyData d) => d.BodyMarkings == null;

        // --- Verkaufswert: was die Werkstatt für das Auto berechnet --------
        //
        // Ausgelesen wird das Datenblatt des Verkaufsbildschirms selbst
        // (CarSummaryTab.SetupForSell), nicht nachgerechnet.


        /// <summary>Was das Auto laut Spiel beim Verkauf wert ist.</summary>
        public static Verkaufswert VerkaufswertLesen(int stellplatz, bool still = false)
        {
            // Customer cars and empty places give null.
            var cl = AutoAufStellplatz(stellplatz);
            if (cl == null || cl.customerCar) return null;
            CarSummaryTab datenblatt = null;
            // Uses the first CarSummaryTab found in a loaded scene, the game's own sale sheet.
            var alle = UnityEngine.Resources.FindObjectsOfTypeAll(Il2CppType.Of<CarSummaryTab>());
            for (int i = 0; alle != null && i < alle.Length; i++)
            {
                var t = alle[i]?.TryCast<CarSummaryTab>();
                if (t != null && t.gameObject.scene.IsValid()) { datenblatt = t; break; }
            }
            if (datenblatt == null)
            {
                MelonLogger.Warning("Verkaufswert: Datenblatt nicht gefunden");
                return null;
            }
            try
            {
                // SetupForSell fills the game's sheet for this car, and sellPrice and
                // restorationBonus are then read back from it. The sheet keeps this car's data
                // afterwards.
                datenblatt.SetupForSell(cl);
                var w = new Verkaufswert
                {
                    Wert = datenblatt.sellPrice,
                    Bonus = datenblatt.restorationBonus,
                    Grundpreis = cl.GetCarPrice(),
                    Mechanik = cl.GetPartsGlobalCondition(),
                    Karosserie = cl.GetBodyCondition(),
                };
                // still suppresses only the log line, not the calculation.
                if (!still)
                    MelonLogger.Msg($"Verkaufswert {cl.carToLoad} Platz {stellplatz}: {w.Wert} (Grund {w.Grundpreis}, Tuning {w.Tuning}, " +
                                    $"Bonus {w.Bonus}, Mechanik {w.Mechanik:0.000}, Karosserie {w.Karosserie:0.000})");
                // A price of 0 or less is returned as null, the same as a failure.
                return w.Wert > 0 ? w : null;
            }
            catch (Exception e) { MelonLogger.Warning("Verkaufswert: " + e.Message); return null; }
        }

        /// <summary>Eingebaute Teile: "P:" + Pfad ergibt die Teil-ID, "K:" + Id das Karosserieteil.</summary>
        public static Dictionary<string, string> Eingebaut(NewCarData d)
        {
            // Returns an empty dictionary for an unoccupied record.
            var teile = new Dictionary<string, string>();
            if (!Belegt(d)) return teile;
            try
            {
                var partData = d.PartData;
                for (int i = 0; partData != null && i < partData.Count; i++)
                {
                    var p = partData[i];
                    // Unmounted parts and parts without a path are skipped.
                    if (p == null || p.Unmounted || string.IsNullOrEmpty(p.Path)) continue;
                    string id = TeilAusPfad(p.Path);
                    string tuned = p.TunedID;
                    if (!string.IsNullOrEmpty(tuned))
                    {
                        if (!tunedGemeldet)
                        {
                            tunedGemeldet = true;
                            MelonLogger.Msg("Eingebaut " + d.carToLoad + ": getunt " + id + ", TunedID '" + tuned + "'");
                        }
                        // The tuned ID replaces the ID derived from the path only when it starts
                        // with "t_" or IstTuningVariante accepts it. Otherwise the derived ID
                        // stays.
                        if (tuned.StartsWith("t_") || IstTuningVariante(tuned)) id = tuned;
                    }
                    // Logged once per session for the first part where either ID is a tuning
                    // variant, using the scheibeGemeldet flag.
                    if (!scheibeGemeldet && (IstTuningVariante(id) || IstTuningVariante(tuned)))
                    {
                        scheibeGemeldet = true;
                        MelonLogger.Msg("Eingebaut " + d.carToLoad + ": Bremsscheibe " + p.Path + ", ID " + id + ", TunedID '" + tuned + "'");
                    }
                    // If two entries share a path, the later one overwrites the earlier.
                    teile["P:" + p.Path] = id;
                }
                var karosserie = d.BodyPartsData;
                for (int i = 0; karosserie != null && i < karosserie.Count; i++)
                {
                    var k = karosserie[i];
                    if (k == null || k.Unmounted || string.IsNullOrEmpty(k.Id)) continue;
                    // The value is the model name, a dash and the body part id, so model "m1" with
                    // id "door" gives "m1-door".
                    teile["K:" + k.Id] = d.carToLoad + "-" + k.Id;
                }
                // Once per session, logs the entry count and up to four sample entries.
                if (!pfadeGemeldet)
                {
                    pfadeGemeldet = true;
                    MelonLogger.Msg($"Eingebaut {d.carToLoad}: {teile.Count} Stellen, z.B. " +
                                    string.Join(" | ", teile.Take(4).Select(x => x.Key + " = " + x.Value)));
                }
            }
            catch (Exception e) { MelonLogger.Warning("Eingebaute Teile nicht lesbar: " + e.Message); }
            // If an exception interrupts reading, the entries gathered before it are still
            // returned.
            return teile;
        }

        public static Dictionary<string, string> EingebautImParkhaus(int platz)
        {
            var park = Parkhaus();
            // An out-of-range slot gives an empty dictionary. An empty slot is handled inside
            // Eingebaut.
            if (park == null || platz < 0 || platz >= park.Length) return new Dictionary<string, string>();
            return Eingebaut(park[platz]);
        }

        /// <summary>Zustand je eingebautem Teil, Schlüssel wie bei <see cref="Eingebaut"/>.</summary>
        public static Dictionary<string, float> Zustaende(NewCarData d)
        {
            // Uses the same filters and key scheme as Eingebaut, so keys line up even where
            // Eingebaut substituted a tuned ID as the value.
            var zustaende = new Dictionary<string, float>();
            if (!Belegt(d)) return zustaende;
            try
            {
                var partData = d.PartData;
                for (int i = 0; partData != null && i < partData.Count; i++)
                {
                    var p = partData[i];
                    if (p == null || p.Unmounted || string.IsNullOrEmpty(p.Path)) continue;
                    // Clamped to 0..1, so 1.2 becomes 1 and -0.1 becomes 0.
                    zustaende["P:" + p.Path] = Mathf.Clamp01(p.Condition);
                }
                var karosserie = d.BodyPartsData;
                for (int i = 0; karosserie != null && i < karosserie.Count; i++)
                {
                    var k = karosserie[i];
                    if (k == null || k.Unmounted || string.IsNullOrEmpty(k.Id)) continue;
                    zustaende["K:" + k.Id] = Mathf.Clamp01(k.Condition);
                }
            }
            catch (Exception e) { MelonLogger.Warning("Zustaende nicht lesbar: " + e.Message); }
            return zustaende;
        }

        /// <summary>
        /// Same bounds rule as EingebautImParkhaus, and Zustaende handles an empty slot.
        /// </summary>
        public static Dictionary<string, float> ZustaendeImParkhaus(int platz)
        {
            var park = Parkhaus();
            if (park == null || platz < 0 || platz >= park.Length) return new Dictionary<string, float>();
            return Zustaende(park[platz]);
        }
    }
}
