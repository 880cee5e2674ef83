/*
 * Reads and changes the game world: it rates the condition of parked cars, lists the cars in the
 * scene and the parking garage, moves a car from a workshop lift into the garage, and checks
 * whether cars, parts and part groups can be loaded here or by another player. It also fetches
 * thumbnails, pauses the player's controls, books money and tracks when save files were written.
 * Several checks cache their answers in shared dictionaries (abStufe, teileHinweise, bilder), so a
 * repeated query returns the first result. Moving a car takes two calls: InsParkhausFahren
 * snapshots the occupied garage slots and starts the game's move, and NeuerParkhausPlatz is later
 * polled with that snapshot to find where the car landed. Pausing controls shares the angehalten
 * list: SteuerungAnhalten fills it, SteuerungNachhalten switches off entries the game re-enabled,
 * and SteuerungFreigeben turns them back on and empties it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelonLoader;
using UnhollowerBaseLib;
using UnhollowerRuntimeLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace CMS21_Multiplayer
{
    static partial class Spiel
    {
        // ---------- die Welt ----------

        /// <summary>
        /// Zustand eines Autos im Parkhaus: Mechanik und Karosserie gesondert
        /// gemittelt, dazu das schlechteste Teil beim Namen.
        /// </summary>
        public static List<ZustandZeile> ParkhausZustand(TeilInfo t)
        {
            // Every exit, including the catch, returns this list, so callers get an empty list
            // rather than null when nothing can be read.
            var zeilen = new List<ZustandZeile>();
            // Only cars off the lifts are looked up here, because the car's Uid is then read as an
            // index into the parking garage array.
            if (t == null || !t.IstAuto || t.AufStellplatz)
            {
                return zeilen;
            }
            try
            {
                var parkhaus = Parkhaus();
                // The bounds and occupancy checks run before indexing, so a stale or negative Uid
                // ends in an empty result instead of an exception.
                int idx = (int)t.Uid;
                if (parkhaus == null || idx < 0 || idx >= parkhaus.Length || !Belegt(parkhaus[idx]))
                {
                    return zeilen;
                }
                var d = parkhaus[idx];
                // Keys starting with "P:" carry an object path of a mechanical part, and keys
                // starting with "K:" name a body spot. The values are condition fractions, where
                // 0.995 and above counts as full.
                var zustaende = Zustaende(d);
                if (zustaende.Count == 0)
                {
                    return zeilen;
                }
                // Keys with neither prefix are left out of both averages but still compete for the
                // worst entry below, where they are named like body spots.
                var mech = zustaende.Where(x => x.Key.StartsWith("P:")).Select(x => x.Value).ToList();
                var kaross = zustaende.Where(x => x.Key.StartsWith("K:")).Select(x => x.Value).ToList();
                // A group row appears only when that group has entries, so a car with only body
                // entries gets no Mechanik row.
                if (mech.Count > 0)
                {
                    zeilen.Add(new ZustandZeile { Titel = "Mechanik", Anteil = mech.Average() });
                }
                if (kaross.Count > 0)
                {
                    zeilen.Add(new ZustandZeile { Titel = "Karosserie", Anteil = kaross.Average() });
                }
                // The list is known to be non-empty here, so First cannot throw. OrderBy is
                // stable, so on equal values the earlier entry from Zustaende wins.
                var schlechtestes = zustaende.OrderBy(x => x.Value).First();
                // Mechanical keys are reduced to a part id through TeilAusPfad. Other keys get the
                // model id and a dash prefixed, so model "m1" with key "K:hood" asks Teilname for
                // "m1-hood".
                string name = schlechtestes.Key.StartsWith("P:")
                    ? Teilname(TeilAusPfad(schlechtestes.Key.Substring(2)))
                    : Teilname(d.carToLoad + "-" + schlechtestes.Key.Substring(2));
                // K:<stelle>: ohne eigenen Teilnamen wird die Karosseriestelle genannt
                if (name.StartsWith(d.carToLoad + "-"))
                {
                    // If the name from Teilname still begins with the model id and a dash, it is
                    // replaced by a readable label for the body spot.
                    name = KarosserieName(schlechtestes.Key.Substring(2));
                }
                // Because the chosen entry is the minimum, "alle 100 %" appears only when every
                // entry is at least 0.995.
                zeilen.Add(new ZustandZeile
                {
                    Titel = "Schlechtestes",
                    Anteil = schlechtestes.Value,
                    Text = schlechtestes.Value >= 0.995f ? "alle 100 %" : name
                });
            }
            catch (Exception e)
            {
                // Rows added before the failure stay in the list, so a partial result can be
                // returned.
                MelonLogger.Warning("Zustand im Parkhaus nicht lesbar: " + e.Message);
            }
            return zeilen;
        }

        /// <summary>
        /// Maps a body spot name to a label by its prefix. Front and back licence plates get fixed
        /// names, and any other spot is returned with " (Karosserie)" appended, so "hood" becomes
        /// "hood (Karosserie)".
        /// </summary>
        static string KarosserieName(string stelle)
        {
            if (stelle.StartsWith("license_plate_front"))
            {
                return "Nummernschild vorne";
            }
            // Both "back" and "rear" spellings lead to the same rear plate label.
            if (stelle.StartsWith("license_plate_back") || stelle.StartsWith("license_plate_rear"))
            {
                return "Nummernschild hinten";
            }
            return stelle + " (Karosserie)";
        }

        /// <summary>
        /// Aus einem Objektpfad wird der Teilname: der letzte Pfadteil ohne
        /// Klon-Zusatz und ohne Zaehler hinter '#'.
        /// </summary>
        static string TeilAusPfad(string pfad)
        {
            // Backslashes are turned into slashes so both separator styles split the same way.
            // Example: "a\b/filter#1 (Clone)" becomes "a/b/filter#1 (Clone)".
            string s = pfad.Replace('\\', '/');
            int letzter = s.LastIndexOf('/');
            if (letzter >= 0)
            {
                // The example keeps "filter#1 (Clone)" after the last slash.
                s = s.Substring(letzter + 1);
            }
            int klon = s.IndexOf('(');
            // The test is > 0, not >= 0, so a '(' in the first position is kept and the cut never
            // leaves an empty name. In the example "filter#1 (Clone)" is cut to "filter#1 ".
            if (klon > 0)
            {
                s = s.Substring(0, klon);
            }
            int zaehler = s.IndexOf('#');
            if (zaehler > 0)
            {
                // In the example "filter#1 " is cut to "filter".
                s = s.Substring(0, zaehler);
            }
            // Trim removes the space that was left in front of the cut-off clone suffix.
            return s.Trim();
        }

        /// <summary>
        /// Alle Autos einmal: die geladenen CarLoader der Szene und die belegten
        /// Plaetze im Parkhaus, nach Werkskennzeichen oder sonst nach Stelle.
        /// </summary>
        public static Dictionary<string, AutoKennung> AutoBestand()
        {
            // Keys are "K:" plus the factory plate when there is one, and otherwise
            // "S:model@placeNo" for scene loaders or "P:model@index" for garage slots. A car with
            // a plate therefore appears once even if seen in both places.
            var ergebnis = new Dictionary<string, AutoKennung>();
            try
            {
                // Scene loaders are gathered first, so for the same plate the garage loop below
                // overwrites the scene entry.
                foreach (var o in Object.FindObjectsOfType(Il2CppType.Of<CarLoader>()))
                {
                    var standort = o.TryCast<CarLoader>();
                    if (standort == null || string.IsNullOrEmpty(standort.carToLoad))
                    {
                        continue;
                    }
                    string werk = Werkskennzeichen(standort.LicensePlatesData);
                    int preis = 0;
                    // The price is read in its own try, so a missing CarInfoData leaves the price
                    // at 0 instead of dropping the car or aborting the scan.
                    try { preis = standort.CarInfoData.BuyPrice; } catch (Exception) { }
                    ergebnis[string.IsNullOrEmpty(werk)
                        ? string.Format("S:{0}@{1}", standort.carToLoad, standort.placeNo) : "K:" + werk] =
                        new AutoKennung
                        {
                            Id = standort.carToLoad,
                            Name = SpielAutoname(standort.carToLoad),
                            Kunde = standort.customerCar,
                            Kaufpreis = preis
                        };
                }
                // Parkhaus: auch die Kundenautos, die dort stehen
                var parkhaus = Parkhaus();
                // A null garage skips this loop and leaves only the scene cars in the result.
                for (int i = 0; parkhaus != null && i < parkhaus.Length; i++)
                {
                    if (!Belegt(parkhaus[i]))
                    {
                        continue;
                    }
                    string werk = Werkskennzeichen(parkhaus[i].LicensePlatesData);
                    int preis = 0;
                    try { preis = parkhaus[i].CarInfoData.BuyPrice; } catch (Exception) { }
                    ergebnis[string.IsNullOrEmpty(werk)
                        ? string.Format("P:{0}@{1}", parkhaus[i].carToLoad, i) : "K:" + werk] =
                        new AutoKennung
                        {
                            Id = parkhaus[i].carToLoad,
                            Name = SpielAutoname(parkhaus[i].carToLoad),
                            Kunde = parkhaus[i].customerCar,
                            Kaufpreis = preis
                        };
                }
            }
            catch (Exception e)
            {
                // A failure stops the scan, and whatever was gathered until then is still
                // returned.
                MelonLogger.Warning("Autobestand nicht lesbar: " + e.Message);
            }
            return ergebnis;
        }

        /// <summary>
        /// Die eigenen Autos, die jetzt an den Stellplaetzen der Werkstatt
        /// geladen sind, nach Stellplatz geordnet; Kundenautos nicht.
        /// </summary>
        public static List<TeilInfo> WerkstattAutos()
        {
            // Cars owned by the player on the lifts, one entry per non-empty CarLoader. Uid and
            // Stellplatz are both the lift number here.
            var liste = new List<TeilInfo>();
            try
            {
                foreach (var o in Object.FindObjectsOfType(Il2CppType.Of<CarLoader>()))
                {
                    var standort = o.TryCast<CarLoader>();
                    if (standort == null || string.IsNullOrEmpty(standort.carToLoad))
                    {
                        continue;
                    }
                    // Customer cars are left out, so only the player's own cars can become offers.
                    if (standort.customerCar)
                    {
                        // Kundenautos gehoeren nicht zu den lokalen Angeboten.
                        continue;
                    }
                    var info = new TeilInfo
                    {
                        Art = "car",
                        Uid = standort.placeNo,
                        Stellplatz = standort.placeNo,
                        Id = standort.carToLoad,
                        Name = SpielAutoname(standort.carToLoad),
                        Config = standort.ConfigVersion
                    };
                    // GetName runs in its own try. If it throws or returns an empty name, the name
                    // from SpielAutoname stays.
                    try
                    {
                        var offizielleName = standort.GetName();
                        if (!string.IsNullOrEmpty(offizielleName))
                        {
                            info.Name = offizielleName;
                        }
                    }
                    catch (Exception)
                    {
                    }
                    // Null or empty when the loader has no factory plate, which matches the "S:"
                    // fallback in AutoBestand.
                    info.Kennzeichen = Werkskennzeichen(standort.LicensePlatesData);
                    liste.Add(info);
                }
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Autos in der Werkstatt nicht lesbar: " + e.Message);
            }
            // The sort runs after the catch too, so a partial list is still ordered by lift
            // number, lowest first.
            liste.Sort((a, b) => a.Stellplatz - b.Stellplatz);
            return liste;
        }

        // ---------- die Welt aufbauen ----------

        /// <summary>
        /// Vorher festhalten, welche Plaetze im Parkhaus belegt sind, DANN das
        /// Auto vom Stellplatz ins Parkhaus fahren lassen.
        /// </summary>
        public static string InsParkhausFahren(int stellplatz, string modell, out HashSet<int> vorher)
        {
            // The out set is assigned before any check, so callers get an empty set on every early
            // failure. The method returns null on success and a user message otherwise.
            vorher = new HashSet<int>();
            if (!InWerkstatt)
            {
                return "Nur in der Werkstatt möglich.";
            }
            var auto = AutoAufStellplatz(stellplatz);
            // The model is compared again so that a car swapped on the lift since the offer is not
            // moved.
            if (auto == null || auto.carToLoad != modell)
            {
                return "Das Auto steht nicht mehr dort.";
            }
            // Customer cars are refused here as well as being filtered out in WerkstattAutos.
            if (auto.customerCar)
            {
                return "Kundenautos können nicht weitergegeben werden.";
            }
            var parkhaus = Parkhaus();
            if (parkhaus == null)
            {
                return "Parkhaus nicht lesbar.";
            }
            // The snapshot is taken before the move starts, so afterwards the slot the car lands
            // in is the one occupied index missing from the set.
            for (int i = 0; i < parkhaus.Length; i++)
            {
                if (Belegt(parkhaus[i]))
                {
                    vorher.Add(i);
                }
            }
            // A negative result from FreierPlatz means the garage is full.
            if (FreierPlatz() < 0)
            {
                return "Das Parkhaus ist voll.";
            }
            var zentrale = Finde<NotificationCenter>();
            if (zentrale == null)
            {
                return "Umparken nicht möglich (NotificationCenter fehlt).";
            }
            try
            {
                // StartCoroutine only starts the game's move routine, which can finish over later
                // frames. The new slot is found by polling NeuerParkhausPlatz with the same
                // snapshot.
                zentrale.StartCoroutine(zentrale.MoveCarToParking(auto));
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Umparken fehlgeschlagen: " + e.Message);
                return "Umparken ging nicht: " + e.Message;
            }
            // Null signals success to the caller.
            return null;
        }

        /// <summary>Neuer Index im Parkhaus seit der Abfrage - oder -1.</summary>
        public static int NeuerParkhausPlatz(HashSet<int> vorher, int stellplatz, string modell)
        {
            // While the same model still sits on the lift, the move has not finished, so -1 is
            // returned without looking at the garage.
            var nach = AutoAufStellplatz(stellplatz);
            if (nach != null && nach.carToLoad == modell)
            {
                return -1; // noch nicht da
            }
            var parkhaus = Parkhaus();
            for (int i = 0; parkhaus != null && i < parkhaus.Length; i++)
            {
                // The first slot that is not in the snapshot, is occupied and holds the model
                // wins. Example: vorher {0,2}, and after the move slots 0, 1 and 2 are occupied
                // with slot 1 holding the model, so 1 is returned.
                if (!vorher.Contains(i) && Belegt(parkhaus[i]) && parkhaus[i].carToLoad == modell)
                {
                    return i;
                }
            }
            // Also -1 when the car has left the lift but no new matching slot is occupied yet, so
            // callers keep polling.
            return -1;
        }

        /// <summary>Welche Automodelle das Spiel anbieten kann.</summary>
        public static List<string> VerfuegbareAutos()
        {
            // Null means the list could not be read (no loader, null list or an exception), while
            // an empty list means the game offers no models.
            var lader = Object.FindObjectOfType(Il2CppType.Of<CarBundleLoader>());
            var cbl = lader == null ? null : lader.TryCast<CarBundleLoader>();
            if (cbl == null)
            {
                return null;
            }
            try
            {
                Il2CppSystem.Collections.Generic.List<CarsIdWithConfig> autos = cbl.GetAllAvailableCars();
                if (autos == null)
                {
                    return null;
                }
                var ids = new List<string>();
                for (int i = 0; i < autos.Count; i++)
                {
                    // Only empty ids are skipped here, so a model listed with several configs can
                    // appear more than once, unlike in SchrottplatzAutos.
                    if (!string.IsNullOrEmpty(autos[i].CarID))
                    {
                        ids.Add(autos[i].CarID);
                    }
                }
                return ids;
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Automodelle nicht lesbar: " + e.Message);
                return null;
            }
        }

        /// <summary>Die Automodelle, die der Schrottplatz kennt, jedes einmal.</summary>
        public static List<string> SchrottplatzAutos()
        {
            var lader = Object.FindObjectOfType(Il2CppType.Of<CarBundleLoader>());
            var cbl = lader == null ? null : lader.TryCast<CarBundleLoader>();
            if (cbl == null)
            {
                return null;
            }
            try
            {
                Il2CppSystem.Collections.Generic.List<CarsIdWithConfig> autos = cbl.GetCarsForScene(SceneType.Scrapyard);
                if (autos == null)
                {
                    return null;
                }
                var ids = new List<string>();
                for (int i = 0; i < autos.Count; i++)
                {
                    // Contains keeps the first occurrence of each id and their order in the game's
                    // list.
                    if (!string.IsNullOrEmpty(autos[i].CarID) && !ids.Contains(autos[i].CarID))
                    {
                        ids.Add(autos[i].CarID);
                    }
                }
                return ids;
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Schrottplatz-Modelle nicht lesbar: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Ab welcher Stufe das Auto in diesem Konfigurationsstand verfuegbar ist,
        /// -1 wenn bis Stufe 200 nie; das Ergebnis wird gemerkt.
        /// </summary>
        static int AbStufe(CarBundleLoader cbl, string modell, int config)
        {
            // The cache key joins model and config, so model "m1" with config 2 is stored as
            // "m1|2".
            string schluessel = modell + "|" + config;
            int gefunden;
            if (abStufe.TryGetValue(schluessel, out gefunden))
            {
                return gefunden;
            }
            gefunden = -1;
            // Levels 0 to 200 are probed in order, and the loop stops at the first level that
            // allows the car.
            for (int stufe = 0; stufe <= 200 && gefunden < 0; stufe++)
            {
                if (cbl.CarIsAvailableOnLevel(modell, config, stufe))
                {
                    gefunden = stufe;
                }
            }
            // A -1 result is cached too, so a car that is never available costs the 201 probes
            // only once per key.
            abStufe[schluessel] = gefunden;
            return gefunden;
        }

        /// <summary>
        /// Ob ein MITSPIELER mit seiner Stufe und seinen Autos dieses Auto laden
        /// kann. Leer, wenn ja, sonst der Grund.
        /// </summary>
        public static string AutoLadbarFuer(string modell, int config, int stufe, List<string> autos)
        {
            // Returns null when the car is loadable or when it cannot be judged, and otherwise a
            // short reason for the other player.
            var lader = Object.FindObjectOfType(Il2CppType.Of<CarBundleLoader>());
            var cbl = lader == null ? null : lader.TryCast<CarBundleLoader>();
            // A null model list skips the DLC test. A list without the model gives "DLC fehlt"
            // even when no loader is present.
            if (autos != null && !autos.Contains(modell))
            {
                return "DLC fehlt";
            }
            if (cbl == null)
            {
                return null; // kann ich nicht pruefen: nichts versprechen
            }
            try
            {
                if (cbl.CarIsAvailableOnLevel(modell, config, stufe))
                {
                    return null;
                }
                // Reached only when the car is not available at the given level. AbStufe then
                // finds from which level it is.
                int ab = AbStufe(cbl, modell, config);
                if (ab < 0)
                {
                    // A car never available up to level 200 gives no reason, so nothing is
                    // blocked.
                    return null;
                }
                // When the first allowed level is above 0 that level is named. When it is 0 but
                // the given level still fails, the general text is used.
                return ab > 0
                    ? string.Format("erst ab Stufe {0}", Anzeige(ab))
                    : "Stufe zu tief";
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Auto-Pruefung fuer Mitspieler fehlgeschlagen: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Leer, wenn das Auto bei MIR laden kann, sonst der Grund fuer die
        /// Nachricht - genau wie TeilLadbar.
        /// </summary>
        public static string AutoLadbar(string modell, int config)
        {
            var lader = Object.FindObjectOfType(Il2CppType.Of<CarBundleLoader>());
            var cbl = lader == null ? null : lader.TryCast<CarBundleLoader>();
            if (cbl == null)
            {
                return null; // kann ich nicht pruefen: nichts versprechen
            }
            try
            {
                // An unknown model is reported before the DLC and level checks.
                if (!cbl.CarConfigExists(modell))
                {
                    return "Dieses Auto kennt dein Spiel nicht.";
                }
                Il2CppSystem.Collections.Generic.List<CarsIdWithConfig> autos = cbl.GetAllAvailableCars();
                bool erlaubt = false;
                // The loop stops at the first matching id.
                for (int i = 0; autos != null && i < autos.Count && !erlaubt; i++)
                {
                    if (autos[i].CarID == modell)
                    {
                        erlaubt = true;
                    }
                }
                // A null model list skips the DLC check instead of blocking.
                if (autos != null && !erlaubt)
                {
                    return "Dafür fehlt dir das passende DLC.";
                }
                // A negative level from Stufe skips the level check, so the car counts as
                // loadable.
                int stufe = Stufe();
                if (stufe >= 0 && !cbl.CarIsAvailableOnLevel(modell, config, stufe))
                {
                    int ab = AbStufe(cbl, modell, config);
                    if (ab < 0)
                    {
                        return null; // nie verfuegbar: kein Grund zu nennen
                    }
                    // Example: first allowed level 5 while the player is level 3 gives the "Erst
                    // ab Stufe" text with both levels passed through Anzeige.
                    return ab > 0
                        ? string.Format("Erst ab Stufe {0} - du bist Stufe {1}.", Anzeige(ab), Anzeige(stufe))
                        : string.Format("Dieses Auto ist auf Stufe {0} noch nicht freigeschaltet.", Anzeige(stufe));
                }
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Auto-Pruefung fehlgeschlagen: " + e.Message);
                return null;
            }
            return null;
        }

        /// <summary>
        /// Leer, wenn mein Spiel das Teil kennt, sonst der Grund fuer die
        /// Nachricht.
        /// </summary>
        public static string TeilLadbar(string id)
        {
            // Convenience form that throws away the DLC hint and keeps only the blocking reason.
            string hinweis;
            return TeilLadbar(id, out hinweis);
        }

        /// <summary>
        /// Wie TeilLadbar; gehoert das Teil zu einem fehlenden DLC, steht das im
        /// Hinweis.
        /// </summary>
        public static string TeilLadbar(string id, out string hinweis)
        {
            hinweis = null;
            // An empty id is not treated as blocking.
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            // schon geprueft
            if (teileHinweise.TryGetValue(id, out hinweis))
            {
                return null;
            }
            try
            {
                var lager = Finde<GameInventory>();
                if (lager == null)
                {
                    return null; // kann ich nicht pruefen: nichts versprechen
                }
                PartProperty prop = lager.GetItemPropertyCached(id);
                // Unknown parts are reported but not cached, so they are checked again on the next
                // call.
                if (prop == null)
                {
                    return "Dieses Teil kennt dein Spiel nicht (" + id + ").";
                }
                // fehlt das DLC zum Teil, gibt es nur einen Hinweis
                int dlc = prop.DLC != null && prop.DLC.Length > 0 ? prop.DLC[0] : 0;
                // A missing DLC only produces a hint; the part still counts as loadable, so this
                // path returns null.
                if (dlc != 0 && !prop.HaveDLC)
                {
                    hinweis = string.Format("{0} gehört zu DLC {1}", id, dlc);
                }
                // The hint, even when null, is stored so that later calls skip the inventory
                // lookup.
                teileHinweise[id] = hinweis;
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Teil-Pruefung fehlgeschlagen: " + e.Message);
                return null;
            }
            return null;
        }

        /// <summary>Eine ganze Satztasche: leer, wenn alles da ist.</summary>
        public static string GruppeLadbar(GroupItem gruppe)
        {
            string hinweis;
            return GruppeLadbar(gruppe, out hinweis);
        }

        public static string GruppeLadbar(GroupItem gruppe, out string hinweis)
        {
            hinweis = null;
            // A null group counts as loadable with no hint.
            return gruppe == null ? null : TeileLadbar(TeileIds(gruppe), out hinweis);
        }

        /// <summary>Die Teile im Inhalt, in ihrer Reihenfolge.</summary>
        public static List<string> TeileIds(GroupItem gruppe)
        {
            var ids = new List<string>();
            var liste = gruppe == null ? null : gruppe.ItemList;
            for (int i = 0; liste != null && i < liste.Count; i++)
            {
                // Null entries and empty ids are skipped. Repeated ids keep their first position.
                string id = liste[i] == null ? null : liste[i].ID;
                if (!string.IsNullOrEmpty(id) && !ids.Contains(id))
                {
                    ids.Add(id);
                }
            }
            return ids;
        }

        public static string TeileLadbar(IEnumerable<string> ids, out string hinweis)
        {
            hinweis = null;
            if (ids == null)
            {
                return null;
            }
            var fehlende = new List<string>();
            // The first blocking reason returns at once, so later ids are not checked. Hints from
            // non-blocking ids are collected.
            foreach (string id in ids)
            {
                string grund;
                string h;
                grund = TeilLadbar(id, out h);
                if (grund != null)
                {
                    return grund;
                }
                if (h != null)
                {
                    fehlende.Add(h);
                }
            }
            if (fehlende.Count > 0)
            {
                // One hint is used as it is with the suffix added. Several are summed up, so three
                // hints give "3 Teile gehören zu einem DLC, das dir fehlt - haben ja, einbauen
                // erst mit dem DLC."
                hinweis = fehlende.Count == 1
                    ? fehlende[0] + " - haben ja, einbauen erst mit dem DLC."
                    : string.Format("{0} Teile gehören zu einem DLC, das dir fehlt - ", fehlende.Count) +
                      "haben ja, einbauen erst mit dem DLC.";
            }
            return null;
        }

        /// <summary>Prueft ein Angebot je nach Art: Auto, Teil oder Gruppe.</summary>
        public static string AngebotLadbar(TauschInfo t, out string hinweis)
        {
            hinweis = null;
            if (t == null)
            {
                return null;
            }
            if (t.IstAuto)
            {
                // A missing config is checked as config 0.
                return AutoLadbar(t.TeilId, t.Config ?? 0);
            }
            if (t.Art == "item")
            {
                return TeilLadbar(t.TeilId, out hinweis);
            }
            if (t.Art == "group")
            {
                // Groups are checked through the id list carried in the offer.
                return TeileLadbar(t.Teile, out hinweis);
            }
            // andere Arten sind nicht pruefbar, also nicht blockieren
            return null;
        }

        /// <summary>Die Konfiguration des Autos auf einem Parkhausplatz, sonst 0.</summary>
        public static int AutoConfig(int platz)
        {
            var parkhaus = Parkhaus();
            if (parkhaus == null || platz < 0 || platz >= parkhaus.Length || !Belegt(parkhaus[platz]))
            {
                return 0;
            }
            // Empty, out-of-range and unreadable slots also give 0, which cannot be told apart
            // from a real config 0.
            return parkhaus[platz].configVersion;
        }

        /// <summary>Vorschaubild eines Automodells.</summary>
        public static Sprite AutoBild(string modell)
        {
            return Bild(modell, true);
        }

        /// <summary>Teilbild: ueber GameInventory.</summary>
        public static Sprite TeilBild(string id)
        {
            return Bild(id, false);
        }

        /// <summary>
        /// Shared by AutoBild and TeilBild. Results are cached per kind and name, so each lookup
        /// reaches the game's inventory at most once.
        /// </summary>
        static Sprite Bild(string name, bool istAuto)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            // In den Schluessel gehoert die ART: derselbe Name kann Auto und
            // Teil zugleich sein.
            string schluessel = (istAuto ? "car:" : "teil:") + name;
            Sprite zwischen;
            // A stored null is returned as well, so a name without an image is not looked up
            // again.
            if (bilder.TryGetValue(schluessel, out zwischen))
            {
                return zwischen; // null von eben bleibt null
            }
            Sprite ergebnis = null;
            try
            {
                GameInventory lager = Finde<GameInventory>();
                if (lager != null)
                {
                    ergebnis = istAuto ? lager.GetCarThumb(name) : lager.GetThumb(name, false);
                }
                // Kein Teilbild: mit dem Namen hinter dem ersten Bindestrich versuchen.
                if (ergebnis == null && !istAuto && lager != null && name.Contains("-"))
                {
                    // The part of the name after the first dash is tried, so "m1-disc" is retried
                    // as "disc". A failure here is ignored and leaves the image null.
                    string basis = name.Substring(name.IndexOf('-') + 1);
                    try { ergebnis = lager.GetThumb(basis, false); }
                    catch (Exception) { }
                }
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Kein Bild fuer " + name + ": " + e.Message);
            }
            if (ergebnis == null)
            {
                // Logged once per key, because the null result is cached right after this.
                MelonLogger.Msg("Kein Bild fuer " + schluessel);
            }
            bilder[schluessel] = ergebnis;
            return ergebnis;
        }

        /// <summary>
        /// Haelt Kamera (FPSCamera), Umschauen (FPSInputController) und Bewegung
        /// (CharacterMotor) der Spielfigur an oder gibt sie wieder frei.
        /// </summary>
        public static void SteuerungAnhalten(bool anhalten)
        {
            // Passing false only re-enables what an earlier pause switched off.
            if (!anhalten)
            {
                SteuerungFreigeben();
                return;
            }
            // Releasing first means the list afterwards holds exactly what this call switched off.
            // Without this, repeated pauses would find the components already disabled and leave
            // the list out of step.
            SteuerungFreigeben();
            try
            {
                foreach (var typ in new[]
                {
                    Il2CppType.Of<FPSCamera>(),
                    Il2CppType.Of<FPSInputController>(),
                    Il2CppType.Of<CharacterMotor>()
                })
                {
                    var liste = Object.FindObjectsOfType(typ);
                    for (int i = 0; liste != null && i < liste.Length; i++)
                    {
                        var b = liste[i].TryCast<Behaviour>();
                        // Only components that are on are disabled and recorded, so the release
                        // never turns on something that was off before the pause.
                        if (b != null && b.enabled)
                        {
                            b.enabled = false;
                            angehalten.Add(b);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Steuerung nicht anzuhalten: " + e.Message);
            }
            MelonLogger.Msg(string.Format("Steuerung angehalten: {0} Komponenten", angehalten.Count));
            // When nothing could be paused the camera setup is logged, but only once, because
            // durchleuchtet is never reset here.
            if (angehalten.Count == 0 && !durchleuchtet)
            {
                durchleuchtet = true;
                KameraDurchleuchten();
            }
        }

        /// <summary>
        /// Einmal ins Protokoll: welche Komponenten an der Kamera und bis zu drei
        /// Ebenen darueber haengen und ob sie an sind.
        /// </summary>
        static void KameraDurchleuchten()
        {
            try
            {
                var kamera = Camera.main;
                if (kamera == null)
                {
                    MelonLogger.Msg("  Keine Camera.main gefunden.");
                    return;
                }
                var umfang = kamera.transform;
                // Walks from the camera up through at most three parents, four levels in all,
                // stopping early at the root.
                for (int ebene = 0; umfang != null && ebene < 4; umfang = umfang.parent, ebene++)
                {
                    var teile = new List<string>();
                    var stuecke = umfang.gameObject.GetComponents<Component>();
                    for (int s = 0; stuecke != null && s < stuecke.Length; s++)
                    {
                        var stueck = stuecke[s];
                        if (stueck == null)
                        {
                            continue;
                        }
                        var b = stueck.TryCast<Behaviour>();
                        // Each entry is the component's type name, followed by " [an]" or " [aus]"
                        // for Behaviours. Other components get no suffix.
                        teile.Add(stueck.GetIl2CppType().Name +
                            (b != null ? (b.enabled ? " [an]" : " [aus]") : ""));
                    }
                    MelonLogger.Msg(string.Format("  Ebene {0} \"{1}\": {2}",
                        ebene, umfang.gameObject.name, string.Join(", ", teile.ToArray())));
                }
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Kamera nicht durchleuchtbar: " + e.Message);
            }
        }

        /// <summary>
        /// Haelt die Maussperre und schaltet Steuerung, die das Spiel selbst
        /// wieder eingeschaltet hat, erneut ab.
        /// </summary>
        public static void SteuerungNachhalten()
        {
            // A saved cursor state means the mouse lock belongs to the current pause, so it is
            // applied again.
            if (mausVorher.HasValue)
            {
                MausSperre(true);
            }
            for (int i = 0; i < angehalten.Count; i++)
            {
                var b = angehalten[i];
                try
                {
                    // Entries that are gone or still off are skipped. Only components the game
                    // turned back on are switched off again.
                    if (b == null || !b.enabled)
                    {
                        continue;
                    }
                    b.enabled = false;
                    // einmal laut, sonst ist nicht zu unterscheiden, zwischen
                    // "hat nie angeschlagen" und "schlaegt jede Runde zu recht an"
                    if (!nachgehaltenGemeldet)
                    {
                        nachgehaltenGemeldet = true;
                        MelonLogger.Msg("Steuerung vom Spiel wieder eingeschaltet (" +
                            b.GetIl2CppType().Name + ") - erneut angehalten");
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        static void SteuerungFreigeben()
        {
            // Resetting the flag lets the next pause report a re-enable again.
            nachgehaltenGemeldet = false;
            foreach (var b in angehalten)
            {
                try
                {
                    if (b != null)
                    {
                        // Every recorded component is switched back on. Errors from destroyed
                        // objects are swallowed so the rest are still released.
                        b.enabled = true;
                    }
                }
                catch (Exception)
                {
                }
            }
            // Clearing makes a second release do nothing.
            angehalten.Clear();
        }

        public static int Geld
        {
            get { return GlobalData.PlayerMoney; }
        }

        public static void GeldBuchen(int betrag, string art = "tausch", string gegenstand = "")
        {
            // The reason is recorded before the booking. A negative amount takes money away.
            Haushalt.Grund(art, gegenstand);
            int vorher = GlobalData.PlayerMoney;
            GlobalData.AddPlayerMoney(betrag);
            // Example: booking -500 from 2000 logs "Geld -500: 2000 -> 1500"; a positive amount
            // gets a leading "+".
            MelonLogger.Msg(string.Format("Geld {0}{1}: {2} -> {3} (Profil {4})",
                betrag >= 0 ? "+" : "", betrag, vorher, GlobalData.PlayerMoney, Profil()));
        }

        /// <summary>Beendet das Spiel hart, wenn der eingestellte Absturztest diese Stelle nennt.</summary>
        public static void Absturzpunkt(string stelle)
        {
            // Does nothing unless the configured test names exactly this spot.
            if (Konfig.Absturztest != stelle)
            {
                return;
            }
            // The setting is removed before the kill, so the next start does not end at the same
            // spot again.
            Konfig.AbsturztestEntfernen();
            MelonLogger.Warning(string.Format("ABSTURZTEST: Spiel wird bei '{0}' hart beendet (Konto {1}).",
                stelle, GlobalData.PlayerMoney));
            // Kill ends the process at once, with no save and no cleanup.
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }

        /// <summary>Merkt die Schreibzeiten der Spielstaende beim Start.</summary>
        public static void DateizeitenMerken()
        {
            // Must run before the other file time methods, because Dateizeit builds its paths from
            // saveOrdner.
            saveOrdner = Path.Combine(Application.persistentDataPath, "Save");
            // Profiles 0 to 9 are checked. Profiles without a save file get no entry, and
            // DateizeitBeimStartUnix then returns null for them.
            for (int profil = 0; profil < 10; profil++)
            {
                long zeit = Dateizeit(profil);
                if (zeit > 0)
                {
                    dateizeitBeimStart[profil] = zeit;
                }
            }
        }

        static long Dateizeit(int profil)
        {
            // Before DateizeitenMerken has run, saveOrdner is null and the file name is resolved
            // as a relative path.
            string pfad = Path.Combine(saveOrdner ?? "", string.Format("profile{0}.cms21b", profil));
            if (!File.Exists(pfad))
            {
                // 0 stands for a missing file, and UnixAus turns it into null.
                return 0;
            }
            // UTC ticks, the unit GespeichertSeit compares against.
            return File.GetLastWriteTimeUtc(pfad).Ticks;
        }

        public static long? DateizeitUnix(int profil)
        {
            return UnixAus(Dateizeit(profil));
        }

        public static long? DateizeitBeimStartUnix(int profil)
        {
            long zeit;
            if (!dateizeitBeimStart.TryGetValue(profil, out zeit))
            {
                return null;
            }
            return UnixAus(zeit);
        }

        static long? UnixAus(long ticks)
        {
            // Zero or negative ticks mean there is no file, so null is returned.
            if (ticks <= 0)
            {
                return null;
            }
            // Ticks since the Unix epoch divided into whole seconds, with the remainder dropped.
            // Example: 90.5 seconds after the epoch gives 90.
            return (ticks - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks) / TimeSpan.TicksPerSecond;
        }

        /// <summary>Ob der Spielstand seit dem notierten Zeitpunkt gespeichert wurde.</summary>
        public static bool GespeichertSeit(int profil, long notiert)
        {
            // notiert must be in UTC ticks like Dateizeit. A time from this session is compared
            // with the current file time; an older time is compared with the time the file had at
            // start.
            if (notiert >= SitzungStart)
            {
                return Dateizeit(profil) > notiert;
            }
            long beimStart;
            // With no recorded start time for the profile the result is false.
            return dateizeitBeimStart.TryGetValue(profil, out beimStart) && beimStart > notiert;
        }

        public static bool Speichern()
        {
            // False when there is no GarageLoader or Save throws; otherwise the result of Save is
            // passed on.
            var garage = GarageLoader.instance;
            if (garage == null)
            {
                return false;
            }
            try
            {
                return garage.Save(false);
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Speichern fehlgeschlagen: " + e.Message);
                return false;
            }
        }

        public static void Hinweis(string titel, string text)
        {
            // Only the log line is folded to ASCII, and the banner shows the text unchanged.
            MelonLogger.Msg(Ascii(titel + ": " + text));
            Oberflaeche.Band(titel, text, 8f);
        }

        // Eine Nachricht wie eine SMS aufs Handy: Absender mit Nummer. Darf vom Job-Thread
        // kommen - der Hinweis selbst laeuft am Hauptthread.
        public static void SmsEmpfangen(string art, string absender, string nummer, string text)
        {
            // The title is built as "<art> <absender> (<nummer>)", and the message text is shown
            // beneath it.
            Mod.AufHaupt(() => { Hinweis($"{art} {absender} ({nummer})", text); return 0; });
        }

        public static string Ascii(string s)
        {
            // Only the six umlauts are replaced, so "Zurück" becomes "Zurueck" while ß and other
            // characters stay as they are.
            return s.Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue")
                .Replace("Ä", "Ae").Replace("Ö", "Oe").Replace("Ü", "Ue");
        }
    }
}
