/*
 * Reads the running game's state for the multiplayer mod: it finds game objects such as Inventory,
 * ProfileManager and EngineStandLogic through a per-type cache that lasts one second, and reads
 * profile level, difficulty and inventory and warehouse contents. It also compares the engine on
 * the stand with the target part list from Motorvorlagen. Warehouse lookups go through
 * LagerEinheiten, which reads the units from the profile data; LagerSuchen, LagerTeil, LagerRoh
 * and the block scans are built on it. Most readers catch exceptions and answer -1, null or an
 * empty result instead of throwing. Static flags keep diagnostic logging to a single time or to
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnityEngine;

namespace CMS21_Multiplayer
{
    internal static partial class Spiel
    {
        /// <summary>
        /// How long, in seconds of unscaled time, Finde trusts a cached lookup before it searches
        /// the scene again.
        /// </summary>
        private const float FindeAlle = 1f;
        /// <summary>
        /// Last engine-stand message that was logged; MotorAufStaender logs again only when the
        /// text differs.
        /// </summary>
        private static string staenderGemeldet;
        /// <summary>
        /// Set on the first call of BloeckeMelden, so every later call returns at once.
        /// </summary>
        private static bool bloeckeGemeldet;
        /// <summary>
        /// Set the first time LagerEinheiten runs, so the warehouse layout (or the read error) is
        /// logged only once.
        /// </summary>
        private static bool lagerGemeldet;
        private static LagerBild lagerBild;
        private static Warehouse lagerhaus;
        private static CMS.UI.Windows.WarehouseWindow lagerFenster;
        private static CMS.UI.Windows.WarehouseChangeWindow lagerWahl;
        private static bool nurNeu;
        private static Dictionary<string, Fundort> shopKarte;
        private static bool uebersichtGemeldet;
        private const float VerkaufFaktor = 0.5f;
        private static bool wertGemessen;
        private static bool pfadeGemeldet;
        private static Dictionary<string, string> namenDe;
        private static Dictionary<string, string> namenEn;
        private static HashSet<string> namenMehrdeutig;
        private static bool tunedGemeldet;
        public const string BremsscheibeGrund = "tarczaWentylowana_1";
        public const string BremsscheibeEinfach = "tarczaHamulcowa_1";
        public const string NurKarosserie = "nur Karosserie";
        private static bool scheibeGemeldet;
        private const bool KarosserieProbe = false;
        private static bool durchleuchtet;
        private static bool nachgehaltenGemeldet;
        private static bool? lagerFensterOffen;
        private const int LagerFensterHoechstens = 6;
        private static int lagerKnoepfe;
        private static List<KatalogTeil> katalog;
        private static float? spielRabatt;
        private static string saveOrdner;
        private static bool? tastaturVorher;
        private static bool? mausVorher;

        /// <summary>
        /// Returns the first scene object of type T, and caches the result per type together with
        /// the time it was looked up. Example: with a lookup at 10.2 s, a call at 10.9 s gets the
        /// cached object and a call at 11.3 s searches again.
        /// </summary>
        internal static T Finde<T>() where T : UnityEngine.Object
        {
            float jetzt = Time.unscaledTime;
            // gefunden is locked for every read and write, so the cache can be shared across
            // threads.
            lock (gefunden)
            {
                if (gefunden.TryGetValue(typeof(T), out KeyValuePair<UnityEngine.Object, float> alt) && jetzt - alt.Value < FindeAlle)
                {
                    UnityEngine.Object ding = alt.Key;
                    // A cached managed null means the last search found nothing, and that miss is
                    // also trusted for the cache lifetime.
                    if ((object)ding == null) { return null; }
                    // Unity's overloaded inequality is false for a destroyed object, so such an
                    // entry falls through to a fresh search.
                    if (ding != null) { return ding.TryCast<T>(); }
                }
            }
            // The IL2CPP runtime type is needed here, and TryCast turns the untyped result into
            // the T wrapper.
            UnityEngine.Object f = UnityEngine.Object.FindObjectOfType(UnhollowerRuntimeLib.Il2CppType.Of<T>());
            T ergebnis = f != null ? f.TryCast<T>() : null;
            // Null results are stored as well, so repeated misses within one second do not search
            // the scene again.
            lock (gefunden) { gefunden[typeof(T)] = new KeyValuePair<UnityEngine.Object, float>(ergebnis, jetzt); }
            return ergebnis;
        }

        /// <summary>
        /// Empties the cache, so the next Finde of every type searches the scene.
        /// </summary>
        public static void FindeVergessen()
        {
            lock (gefunden) { gefunden.Clear(); }
        }

        public static Inventory Inventar()
        {
            return Finde<Inventory>();
        }

        public static OrderGenerator AuftragsGenerator()
        {
            return FindeAuch<OrderGenerator>();
        }

        /// <summary>
        /// Builds a diagnostic line: how many Inventory and GameInventory objects the scene holds,
        /// and the item and group counts of the one that Finde returns.
        /// </summary>
        public static string Inventarstand()
        {
            try
            {
                UnhollowerBaseLib.Il2CppReferenceArray<UnityEngine.Object> inv =
                    UnityEngine.Object.FindObjectsOfType(UnhollowerRuntimeLib.Il2CppType.Of<Inventory>());
                UnhollowerBaseLib.Il2CppReferenceArray<UnityEngine.Object> spielInv =
                    UnityEngine.Object.FindObjectsOfType(UnhollowerRuntimeLib.Il2CppType.Of<GameInventory>());
                Inventory fuehrend = Inventar();
                // -1 in both counts means that no inventory was found or that its list came back
                // null.
                int teile = fuehrend?.GetItems()?.Count ?? -1;
                int grup = fuehrend?.GetGroups()?.Count ?? -1;
                return string.Format("Inventory {0}x, GameInventory {1}x, ", inv?.Length ?? 0, spielInv?.Length ?? 0)
                     + string.Format("darin {0} Teile und {1} Baugruppen", teile, grup);
            }
            catch (Exception e) { return "nicht lesbar: " + e.Message; }
        }

        /// <summary>
        /// Items plus groups of the found inventory. A null list counts as 0; a missing inventory
        /// or an exception gives -1.
        /// </summary>
        public static int InventarGroesse()
        {
            try
            {
                Inventory inv = Inventar();
                if (inv == null) return -1;
                return (inv.GetItems()?.Count ?? 0) + (inv.GetGroups()?.Count ?? 0);
            }
            catch (Exception) { return -1; }
        }

        public static bool InWerkstatt
        {
            // Both a GarageLoader instance and an Inventory in the scene are required.
            get { return GarageLoader.instance != null && Inventar() != null; }
        }

        public static int Profil()
        {
            ProfileManager pm = Finde<ProfileManager>();
            // -1 means no ProfileManager exists yet.
            if (pm == null) return -1;
            return pm.GetSelectedProfile();
        }

        /// <summary>Ist das Profil im Sandbox-Modus?</summary>
        public static bool IstSandbox()
        {
            // Only DifficultyLevel.High counts as true. If reading the profile throws, a warning
            // is logged and the answer is true.
            try
            {
                ProfileManager pm = Finde<ProfileManager>();
                ProfileData pd = pm?.GetSelectedProfileData(false);
                return pd != null && pd.Difficulty == DifficultyLevel.High;
            }
            catch (Exception e) { MelonLogger.Warning("Schwierigkeit nicht lesbar: " + e.Message); return true; }
        }

        public static byte SaveVersion
        {
            get { return GlobalData.CurrentSaveVersion; }
        }

        /// <summary>
        /// Stufe zur Anzeige: das Spiel rechnet intern von 0, also Stufe + 1.
        /// </summary>
        public static int Anzeige(int stufe)
        {
            return stufe + 1;
        }

        public static int Stufe()
        {
            ProfileManager pm = Finde<ProfileManager>();
            if (pm == null) return -1;
            // -1 when there is no manager or the level query throws.
            try { return pm.GetProfileLevel(pm.GetSelectedProfile()); }
            catch (Exception) { return -1; }
        }

        public static string Spielversion
        {
            get
            {
                // Falls back to an empty string if the version cannot be read.
                try { return Application.version; }
                catch (Exception) { return ""; }
            }
        }

        public static string OhneStelle(string id)
        {
            // Removes every match of the stelle pattern from the id, so that numbered variants
            // share one key; null gives an empty string.
            return id == null ? "" : stelle.Replace(id, "");
        }

        /// <summary>
        /// Der Motorstand und was darauf steht, als Namen samt der Anzahl pro
        /// Bezeichner.
        /// </summary>
        public static string MotorAufStaender(out Dictionary<string, int> eingebaut)
        {
            // The out dictionary is always a new one, even when the method returns null.
            eingebaut = new Dictionary<string, int>();
            try
            {
                EngineStandLogic ebene = Finde<EngineStandLogic>();
                GameObject motor = ebene?.engineGameObject;
                if (motor == null) return null;
                string motorId = ebene.GroupOnEngineStand?.ID;
                // Without a group id, the object's name with "(Clone)" removed serves as the
                // engine id.
                if (string.IsNullOrEmpty(motorId)) motorId = motor.name.Replace("(Clone)", "").Trim();
                int alle = 0, tragen = 0;
                // Inactive children are included (true), so parts that are switched off are still
                // counted.
                foreach (var teil in motor.GetComponentsInChildren<PartScript>(true))
                {
                    if (teil == null || string.IsNullOrEmpty(teil.id)) continue;
                    alle++;
                    // Unmounted parts count toward alle but are left out of the dictionary and of
                    // tragen.
                    if (teil.IsUnmounted) continue;
                    tragen++;
                    string nackt = OhneStelle(teil.id);
                    // Keys are the ids after OhneStelle, so parts that differ only in the stripped
                    // part add to one count.
                    eingebaut[nackt] = eingebaut.TryGetValue(nackt, out int z) ? z + 1 : 1;
                    // A tuned part is counted a second time under its "t_" key, so it appears
                    // under both keys.
                    if (Getunt(teil)) eingebaut["t_" + nackt] = eingebaut.TryGetValue("t_" + nackt, out int gz) ? gz + 1 : 1;
                }
                string meldung = string.Format("{0} (Objekt {1}, Gruppe {2}): {3} PartScripts, {4} eingebaut",
                    motorId, motor.name, ebene.GroupOnEngineStand?.ID ?? "-",
                    alle, tragen);
                // Logs only when the summary changes, because this runs on every poll.
                if (meldung != staenderGemeldet)
                {
                    staenderGemeldet = meldung;
                    MelonLogger.Msg("Motorstaender: " + meldung);
                }
                return motorId;
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Motorstaender nicht lesbar: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Die Motoren, deren Sollteile alle im Shop zu haben sind, mit ihrem Namen.
        /// </summary>
        public static Dictionary<string, string> BaubareMotoren()
        {
            // Without a read catalog there is no shop map to check against, so the answer is null.
            if (!KatalogGelesen) return null;
            Dictionary<string, string> ergebnis = new Dictionary<string, string>();
            foreach (string mId in Motorvorlagen.Alle_Ids())
            {
                List<KeyValuePair<string, int>> soll = Motorvorlagen.Soll(mId);
                if (soll == null || soll.Count == 0) continue;
                // An engine counts as buildable when every target id is a shop key; the quantities
                // are not checked.
                if (soll.All(paar => shopKarte.ContainsKey(paar.Key))) ergebnis[mId] = Teilname(mId);
            }
            return ergebnis;
        }

        /// <summary>
        /// Was am Motorstand steht, gegen den Katalog gelegt: welche Sollteile
        /// fehlen, was die Sollteile eingekauft kosten wuerden, und wie viel
        /// davon getunt ist. Ohne Motor null.
        /// </summary>
        public static Dictionary<string, object> MotorRennenStand(bool getuntPreis)
        {
            // Fills eingebaut with the mounted counts, including the "t_" tuned counts, which the
            // loop below reads.
            string id = MotorAufStaender(out Dictionary<string, int> eingebaut);
            if (id == null) return null;
            List<KeyValuePair<string, int>> soll = Motorvorlagen.Soll(id);
            Dictionary<string, object> bericht = new Dictionary<string, object>()
            {
                ["motor"] = id,
            };
            // With no template for this engine, the report holds only the engine id.
            if (soll == null) return bericht;
            Dictionary<string, Fundort> karte = ShopKarte();
            int eingebautMenge = 0, sollMenge = 0, tunebar = 0, getunt = 0;
            int preis = 0;
            List<string> fehlt = new List<string>();
            foreach (var paar in soll)
            {
                int da = eingebaut.TryGetValue(paar.Key, out int z) ? z : 0;
                sollMenge += paar.Value;
                // Surplus parts are capped, so soll 4 and da 6 add 4, not 6.
                eingebautMenge += Math.Min(da, paar.Value);
                // Missing rows get a count prefix only when more than one is short: soll 4 and da
                // 1 give "3× " plus the name.
                if (da < paar.Value) fehlt.Add((paar.Value - da > 1 ? (paar.Value - da) + "\u00d7 " : "") + Teilname(paar.Key));
                bool hatGetunt = karte.ContainsKey("t_" + paar.Key);
                // Rows whose tuned version is in the shop add their full target quantity to
                // tunebar; getunt adds the mounted tuned count, capped at that quantity.
                if (hatGetunt) { tunebar += paar.Value; getunt += Math.Min(paar.Value, eingebaut.TryGetValue("t_" + paar.Key, out int gz) ? gz : 0); }
                // The unit price is the tuned shop price when requested and available, otherwise
                // the shop price, otherwise Neupreis.
                int e = getuntPreis && hatGetunt ? karte["t_" + paar.Key].Preis
                      : karte.TryGetValue(paar.Key, out Fundort f) ? f.Preis : Neupreis(paar.Key);
                // The price covers the full target quantity, not only the missing pieces.
                preis += e * paar.Value;
            }
            // 2 lies above any real condition; if it stays above 1.5, no matching mounted part was
            // seen and zustand_min becomes null.
            float minZustand = 2f;
            EngineStandLogic staender = Finde<EngineStandLogic>();
            HashSet<string> sollIds = new HashSet<string>(soll.Select(p => p.Key));
            foreach (var teil in staender.engineGameObject.GetComponentsInChildren<PartScript>(true))
            {
                // Only mounted parts whose stripped id is in the template affect the minimum
                // condition.
                if (teil == null || string.IsNullOrEmpty(teil.id) || teil.IsUnmounted || !sollIds.Contains(OhneStelle(teil.id))) continue;
                minZustand = Math.Min(minZustand, teil.Condition);
            }
            // Sums every "t_" entry, including tuned parts that are not in the template.
            int ueberzaehlig = eingebaut.Where(x => x.Key.StartsWith("t_")).Sum(x => x.Value);
            bericht["eingebaut"] = eingebautMenge;
            bericht["soll"] = sollMenge;
            // At most 40 missing names are reported.
            bericht["fehlt"] = fehlt.Take(40).ToList();
            // The minimum is clamped to 0..1 and rounded to four places.
            bericht["zustand_min"] = minZustand > 1.5f ? null : (object)Math.Round((double)Math.Max(0f, Math.Min(1f, minZustand)), 4);
            bericht["tunebar"] = tunebar;
            bericht["getunt"] = getunt;
            bericht["tuning_teile"] = ueberzaehlig;
            bericht["preis"] = preis;
            return bericht;
        }

        /// <summary>
        /// Die Lagerplaetze, je Stelle die Anzahl der Teile und Baugruppen.
        /// </summary>
        public static int[] LagerZahlen()
        {
            try
            {
                Warehouse wh = Lagerhaus();
                if (wh == null || wh.warehouseList == null) return null;
                // One count per warehouse slot, with the groups at the same index added to it.
                int n = wh.warehouseList.Count;
                int[] z = new int[n];
                for (int i = 0; i < n; i++)
                {
                    z[i] = wh.warehouseList[i]?.Count ?? 0;
                    // If the group list fails, the slot keeps only its item count.
                    try
                    {
                        var m = wh.warehouseGroupList?.Count > i ? wh.warehouseGroupList[i] : null;
                        z[i] += m?.Count ?? 0;
                    }
                    catch (Exception) { }
                }
                return z;
            }
            catch (Exception e) { MelonLogger.Warning("Lager zaehlen: " + e.Message); return null; }
        }

        public static List<Il2CppSystem.Collections.Generic.List<Item>>
            LagerListen()
        {
            List<Il2CppSystem.Collections.Generic.List<Item>> alle = new List<Il2CppSystem.Collections.Generic.List<Item>>();
            try
            {
                // The lists of the Warehouse component are preferred; when they are null or empty,
                // or throw, the profile-data units are used instead.
                Il2CppSystem.Collections.Generic.List<Il2CppSystem.Collections.Generic.List<Item>> roh = Lagerhaus()?.warehouseList;
                if (roh != null && roh.Count > 0)
                {
                    int m = roh.Count;
                    for (int i = 0; i < m; i++) alle.Add(roh[i]);
                    return alle;
                }
            }
            catch (Exception) { alle.Clear(); }
            // The fallback adds each unit's myList, which may be null.
            var einheiten = LagerEinheiten();
            for (int i = 0; einheiten != null && i < einheiten.Count; i++)
            {
                alle.Add(einheiten[i]?.myList);
            }
            return alle;
        }

        public static void BloeckeMelden()
        {
            if (bloeckeGemeldet) return;
            // The flag is set before the scan, so a scan that fails is not tried again.
            bloeckeGemeldet = true;
            try
            {
                var liste = Inventar()?.GetItems();
                for (int i = 0; liste != null && i < liste.Count; i++)
                {
                    // Plain Contains here is case-sensitive, unlike the check in Bloecke.
                    if (liste[i]?.ID != null && liste[i].ID.Contains("blok"))
                    {
                        MelonLogger.Msg($"Block im Inventar: {liste[i].ID} UID {liste[i].UID} {liste[i].Condition:0.00}");
                    }
                }
                var einheiten = LagerEinheiten();
                for (int i = 0; einheiten != null && i < einheiten.Count; i++)
                {
                    var l = einheiten[i]?.myList;
                    MelonLogger.Msg($"Lagereinheit {i}: {l?.Count ?? -1} Teile");
                    for (int k = 0; l != null && k < l.Count; k++)
                    {
                        if (l[k]?.ID != null && l[k].ID.Contains("blok"))
                        {
                            MelonLogger.Msg($"Block im Lager {i}: {l[k].ID} UID {l[k].UID} {l[k].Condition:0.00}");
                        }
                    }
                }
            }
            catch (Exception e) { MelonLogger.Warning("Bloecke melden: " + e.Message); }
        }

        /// <summary>
        /// Alle Bloecke, die gerade da sind, im Inventar oder im Lager, je
        /// mit dem besten Stand.
        /// </summary>
        public static Dictionary<string, BlockInfo> Bloecke()
        {
            var w = new Dictionary<string, BlockInfo>();
            // Keeps one entry per block id: an inventory piece beats a warehouse piece, and within
            // the same place the higher condition wins. Example: warehouse 0.9 then inventory 0.4
            // keeps inventory 0.4; inventory 0.4 then inventory 0.7 keeps 0.7.
            void Merken(string id, bool inv, float zustand)
            {
                // Only ids containing "blok" in any case are kept.
                if (string.IsNullOrEmpty(id) || id.IndexOf("blok", StringComparison.OrdinalIgnoreCase) < 0) return;
                if (w.TryGetValue(id, out BlockInfo a) && ((a.ImInventar && !inv) || (a.ImInventar == inv && a.Zustand >= zustand))) return;
                w[id] = new BlockInfo() { ImInventar = inv, Zustand = zustand };
            }
            try
            {
                var liste = Inventar()?.GetItems();
                for (int i = 0; liste != null && i < liste.Count; i++) if (liste[i] != null) Merken(liste[i].ID, true, liste[i].Condition);
                // Inventory is read first, so the warehouse pieces only fill ids that have no
                // inventory piece yet.
                foreach (var l in LagerTeile()) Merken(l.Id, false, l.Zustand);
            }
            catch (Exception e) { MelonLogger.Warning("Bloecke nicht lesbar: " + e.Message); }
            // After an exception, whatever was collected before it is still returned.
            return w;
        }

        /// <summary>
        /// Was an Teilen gerade greifbar ist: Inventar und Lager zusammen, je
        /// Spielbezeichner gezählt.
        /// </summary>
        public static Dictionary<string, int> Bestand()
        {
            var bestand = BestandZaehlen(false);
            // Adds the counts of BestandZaehlen(true) to those of BestandZaehlen(false), per id.
            foreach (var x in BestandZaehlen(true)) bestand[x.Key] = (bestand.TryGetValue(x.Key, out int bz) ? bz : 0) + x.Value;
            return bestand;
        }

        /// <summary>
        /// Stueckliste des Motormodells, gegen das da liegt, plus was fehlt und
        /// der Neupreis des Fehlenden.
        /// </summary>
        public static FahrzeugInfo MotorStueckliste(string motorId, Dictionary<string, int> eingebaut, bool nurTuning = false)
        {
            FahrzeugInfo info = new FahrzeugInfo();
            // Platz -1 marks an entry that is not tied to a place.
            info.Modell = motorId; info.Name = Teilname(motorId); info.Platz = -1;
            List<KeyValuePair<string, int>> soll = Motorvorlagen.Soll(motorId);
            if (soll == null) return info;
            // In tuning mode, only rows with a tuned shop version remain, renamed to their "t_"
            // id, so the eingebaut lookups hit the tuned counts from MotorAufStaender.
            if (nurTuning)
            {
                Dictionary<string, Fundort> karte = ShopKarte();
                soll = soll.Where(paar => karte.ContainsKey("t_" + paar.Key))
                           .Select(paar => new KeyValuePair<string, int>("t_" + paar.Key, paar.Value)).ToList();
            }
            GameInventory spielInv = Finde<GameInventory>();
            Dictionary<string, int> bestaende = BestandZaehlen(false);
            Dictionary<string, int> lager = BestandZaehlen(true);
            foreach (var paar in soll)
            {
                int da = eingebaut != null && eingebaut.TryGetValue(paar.Key, out int z) ? z : 0;
                int fehlt = paar.Value - da;
                // Rows that are already fully mounted are skipped.
                if (fehlt <= 0) continue;
                PartProperty pr = null;
                // A failed property lookup leaves the price at 0.
                try { pr = spielInv?.GetItemPropertyCached(paar.Key); } catch (Exception) { }
                info.Fehlt.Add(new EinkaufInfo
                {
                    Id = paar.Key,
                    Name = Teilname(paar.Key),
                    Menge = fehlt,
                    Preis = pr?.Price ?? 0,
                    ImInventar = bestaende.TryGetValue(paar.Key, out int inv) ? inv : 0,
                    ImLager = lager.TryGetValue(paar.Key, out int lg) ? lg : 0
                });
                // The shop location is attached only when the shop map exists or the player is in
                // the workshop.
                if (shopKarte != null || InWerkstatt) FundortAnhaengen(info.Fehlt[info.Fehlt.Count-1]);
            }
            // Tuned stock covers original rows only in normal mode.
            if (!nurTuning) TuningDeckt(info, bestaende);
            foreach (EinkaufInfo k in info.Fehlt)
                k.Eintragen = Math.Max(0, k.Menge - k.Da);
            info.Fehlt.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCulture));
            return info;
        }

        // Ein Tuningteil im Inventar deckt die Zeile seines Originals; jedes Stück zählt nur einmal.
        private static void TuningDeckt(FahrzeugInfo info, Dictionary<string, int> bestaende)
        {
            // Works on a copy, so tuned pieces used up by one row are no longer free for later
            // rows, while the caller's counts stay untouched.
            var frei = new Dictionary<string, int>(bestaende);
            foreach (EinkaufInfo k in info.Fehlt)
            {
                foreach (string t in TuningFassungen(k.Id))
                {
                    // Recomputed on each pass. Example: Menge 2, ImInventar 0 and 3 free tuned
                    // pieces: it takes 2, and 1 stays free for other rows.
                    int offen = k.Menge - k.ImInventar;
                    if (offen <= 0) break;
                    if (!frei.TryGetValue(t, out int n) || n <= 0) continue;
                    int nimmt = Math.Min(n, offen);
                    frei[t] = n - nimmt;
                    k.DurchTuning += nimmt;
                    k.ImInventar += nimmt;
                }
            }
        }

        private static bool Getunt(PartScript teil)
        {
            // If IsTuned throws, the part is treated as not tuned.
            try { return teil.IsTuned(); } catch (Exception) { return false; }
        }

        /// <summary>
        /// Der Inhalt einer Baugruppe: je Artikel, wie viele da sind, mit dem
        /// besten und dem schlechtesten Zustand.
        /// </summary>
        public static List<InhaltInfo> GruppenInhalt(long uid)
        {
            // An unknown uid or an empty group gives an empty list.
            var ergebnis = new List<InhaltInfo>();
            Il2CppSystem.Collections.Generic.List<Item> teile = Inventar()?.GetGroup(uid)?.ItemList;
            if (teile == null) return ergebnis;
            var je = new Dictionary<string, InhaltInfo>();
            for (int k = 0; k < teile.Count; k++)
            {
                Item x = teile[k];
                if (x == null) continue;
                string id = OhneStelle(x.ID);
                if (!je.TryGetValue(id, out InhaltInfo w))
                {
                    // Min starts at 1 and Max at 0, so the first condition read sets both.
                    w = new InhaltInfo { Id = id, Name = x.GetLocalizedName(), Min = 1f, Max = 0f };
                    je[id] = w;
                    ergebnis.Add(w);
                }
                w.Anzahl++; w.Min = Math.Min(w.Min, x.Condition); w.Max = Math.Max(w.Max, x.Condition);
            }
            // Worst condition first, then by name.
            ergebnis.Sort((a, b) => a.Min != b.Min ? a.Min.CompareTo(b.Min)
                : string.Compare(a.Name, b.Name, StringComparison.CurrentCulture));
            return ergebnis;
        }

        private static int Rang(TeilInfo t)
        {
            /// Autos vor Gruppen vor Einzelteilen.
            return t.IstAuto ? 0 : (t.IstGruppe ? 1 : 2);
        }

        public static List<TeilInfo> Teile()
        {
            // Cars from Autos and WerkstattAutos come first; without an inventory, only they are
            // returned.
            List<TeilInfo> ergebnis = Autos();
            ergebnis.AddRange(WerkstattAutos());
            Inventory inv = Inventar();
            if (inv == null) return ergebnis;
            Il2CppSystem.Collections.Generic.List<Item> teile = inv.GetItems();
            for (int k = 0; k < teile.Count; k++)
            {
                Item x = teile[k];
                // Items that AngKiste.FremdImInventar flags are left out.
                if (AngKiste.FremdImInventar(x.UID)) continue;
                ergebnis.Add(new TeilInfo { Uid = x.UID, Id = x.ID, Name = x.GetLocalizedName(),
                    Zustand = Angezeigt(x), Wert = Wert(x), Radmass = Radmass(x) });
            }
            Il2CppSystem.Collections.Generic.List<GroupItem> grup = inv.GetGroups();
            for (int k = 0; k < grup.Count; k++)
            {
                GroupItem x = grup[k];
                if (AngKiste.FremdImInventar(x.UID)) continue;
                ergebnis.Add(new TeilInfo { Uid = x.UID, Id = x.ID, Name = x.GetLocalizedName(),
                    Zustand = x.GetCondition(), Art = "group", Anzahl = x.ItemList?.Count ?? 0, Wert = Wert(x),
                    Radmass = RadAngaben(x).Select(a => a[1]).FirstOrDefault() });
            }
            // WertMessen gets the raw item list after the entries are built.
            WertMessen(teile);
            // Sorted by Rang (cars, then groups, then single parts) and then by name.
            ergebnis.Sort((a, b) => Rang(a) != Rang(b)
                ? Rang(a) - Rang(b)
                : string.Compare(a.Name, b.Name, StringComparison.CurrentCulture));
            return ergebnis;
        }

        /// <summary>
        /// Gibt es das Teil? Inventar oder Lager.
        /// </summary>
        public static bool Hat(long uid)
        {
            Inventory inv = Inventar();
            if (inv != null)
            {
                if (inv.GetItem(uid) != null || inv.GetGroup(uid) != null) return true;
            }
            // The warehouse is searched through the profile-data units, not through the Warehouse
            // component.
            return LagerSuchen(uid, out int _, out int _);
        }

        /// <summary>
        /// Die Lagereinheiten aus den Profildaten.
        /// </summary>
        private static Il2CppSystem.Collections.Generic.List<NewListInventoryItemWrapper> LagerEinheiten()
        {
            try
            {
                ProfileData pd = ProfilDaten();
                NewWarehouseData wd = pd?.warehouseData;
                var liste = wd?.warehouseList;
                // The first call logs whether the profile, the warehouse data and each unit's list
                // exist, with their counts.
                if (!lagerGemeldet)
                {
                    lagerGemeldet = true;
                    MelonLogger.Msg("Lager: Profil " + (pd != null ? "da" : "FEHLT") + ", warehouseData " + (wd != null ? "da" : "FEHLT") + ", Einheiten " + (liste != null ? liste.Count.ToString() : "FEHLT"));
                    for (int i = 0; liste != null && i < liste.Count; i++)
                    {
                        var l = liste[i]?.myList;
                        MelonLogger.Msg($"  Lagereinheit {i}: {(l != null ? l.Count + " Teile" : "myList FEHLT")}");
                    }
                }
                return liste;
            }
            catch (Exception e)
            {
                // The full exception is logged only when nothing was logged before; the answer is
                // null.
                if (!lagerGemeldet) { lagerGemeldet = true; MelonLogger.Warning("Lager nicht lesbar: " + e); }
                return null;
            }
        }

        /// <summary>Stelle eines Teils im Lager nach uid.</summary>
        private static bool LagerSuchen(long uid, out int einheit, out int platz)
        {
            // Both indexes stay -1 when nothing matches; the first match in unit order wins.
            einheit = -1; platz = -1;
            var einheiten = LagerEinheiten();
            if (einheiten == null) return false;
            for (int i = 0; i < einheiten.Count; i++)
            {
                var l = einheiten[i]?.myList;
                for (int k = 0; l != null && k < l.Count; k++)
                {
                    if (l[k] != null && l[k].UID == uid) { einheit = i; platz = k; return true; }
                }
            }
            return false;
        }

        /// <summary>Lagerstück nach uid.</summary>
        public static Item LagerTeil(long uid)
        {
            // LagerEinheiten is read a second time, and the indexes found by the first read are
            // applied to it.
            return LagerSuchen(uid, out int e, out int p) ? LagerEinheiten()[e].myList[p] : null;
        }

        /// <summary>Alle Lagerstücke mit dem Index ihrer Lagereinheit.</summary>
        public static List<System.ValueTuple<Item, int>> LagerRoh()
        {
            var roh = new List<System.ValueTuple<Item, int>>();
            var einheiten = LagerEinheiten();
            for (int i = 0; einheiten != null && i < einheiten.Count; i++)
            {
                var l = einheiten[i]?.myList;
                for (int k = 0; l != null && k < l.Count; k++)
                {
                    // Null entries are skipped; i is the index of the unit the piece came from.
                    if (l[k] != null) roh.Add((l[k], i));
                }
            }
            return roh;
        }

        /// <summary>Das gemerkte Lagerbild verwerfen.</summary>
        public static void LagerBildVerwerfen()
        {
            lagerBild = null;
        }

        private static bool IstRadId(string id)
        {
            // Rim and tire ids count, as do their tuned "t_" variants.
            return id != null && (id.StartsWith("rim_") || id.StartsWith("t_rim_") || id.StartsWith("tire_") || id.StartsWith("t_tire_"));
        }

        /// <summary>
        /// Ein Lagerstück als Zeile; bei Raedern mit den Massen aus dem WheelData.
        /// </summary>
        private static Spiel.Lagerstueck Abschreiben(Item it, int einheit)
        {
            Spiel.Lagerstueck s = new Spiel.Lagerstueck
            {
                Uid = it.UID,
                Id = it.ID,
                Zustand = Angezeigt(it),
                Einheit = einheit
            };
            // Only wheel parts get sizes; if reading WheelData throws, G, B and P keep their
            // default values.
            if (IstRadId(s.Id))
            {
                try
                {
                    WheelData wd = it.WheelData;
                    // Size, width and profile are each rounded to the nearest whole number.
                    s.G = Mathf.RoundToInt((float)wd.Size);
                    s.B = Mathf.RoundToInt((float)wd.Width);
                    s.P = Mathf.RoundToInt((float)wd.Profile);
                }
                catch (Exception) { }
            }
            return s;
        }
    }
}
