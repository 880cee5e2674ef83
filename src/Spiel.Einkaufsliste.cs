/*
 * Reads shop data from the running game and writes parts onto the game's own shopping list.
 * RadBereich drives the game's buy window to learn the wheel limits for a part and size.
 * SpielRabatt and Listenpreis read the game's discount and part prices. The tuning helpers map
 * tuning ids to their base part and build a hint line from the shop map. Karosseriename picks a
 * display name, and AufEinkaufsliste adds an entry to the visible list window and saves it only
 * after checking how much the list grew. Results are kept in static caches shared by all these
 * methods.
 */
using CMS.Containers;
using CMS.UI.Helpers;
using CMS.UI.Logic;
using CMS.UI.Logic.Shop;
using CMS.UI.Windows;
using MelonLoader;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnhollowerBaseLib;
using UnhollowerRuntimeLib;
using UnityEngine;

namespace CMS21_Multiplayer
{
    internal static partial class Spiel
    {
        // Was Einstellungen erlauben, liest das Spiel selbst aus dem
        // Fenster: Größe, Breite, Profil, ET jedes Rads mit Schrittweite.
        public static RadGrenzen RadBereich(KatalogTeil k, int groesse)
        {
            // The cache key joins part id and size, so part "x" at size 17 is stored under "x|17".
            // A cache hit returns the stored RadGrenzen object itself.
            string schluessel = k.Id + "|" + groesse;
            RadGrenzen bekannt;
            if (radGrenzen.TryGetValue(schluessel, out bekannt)) return bekannt;
            // These default limits are what the method returns when a game object is missing or a
            // step throws. Only a read that gets through to the end is cached, so a failed read is
            // tried again on the next call.
            RadGrenzen grenzen = new RadGrenzen();
            try
            {
                PartProperty teil = Finde<GameInventory>()?.GetItemPropertyCached(k.Id);
                ShopBuyWindow fenster = FindeAuch<ShopBuyWindow>();
                ShopItem zeile = Regalzeile(FindeAuch<PartsPageManager>(), fenster);
                // All three game objects are needed. If any one is missing, the empty limits come
                // back uncached.
                if (teil == null || fenster == null || zeile == null) return grenzen;
                ItemHelper.FillShopItem(teil, zeile);
                // The numeric shop type is looked up in shopNamen by shop name. A shop name that
                // is not found falls back to 0.
                int shopTyp = shopNamen.Where(n => n.Item2 == k.Shop).Select(n => n.Item1).DefaultIfEmpty(0).First();
                fenster.PrepareForItem(zeile, (ShopType)shopTyp);
                // The size is written into the window before any option is read, so the ranges
                // read afterwards are the ones the window shows for this size.
                fenster.OptionValueChanged((ShopOptionType)RadTyp("Size"), groesse);
                ShopOption groessenWahl = RadOption(fenster, "Size");
                if (groessenWahl != null)
                {
                    // The size range is taken whenever the option exists. Width, profile and ET
                    // are taken only when their option is also enabled.
                    grenzen.GMin = groessenWahl.minAmount;
                    grenzen.GMax = groessenWahl.maxAmount;
                }
                ShopOption breitenWahl = RadOption(fenster, "Width");
                if (breitenWahl != null && breitenWahl.isEnabled)
                {
                    grenzen.BMin = breitenWahl.minAmount;
                    grenzen.BMax = breitenWahl.maxAmount;
                    // The step is cut down to a whole number and kept at least 1, so a step of 0.5
                    // becomes 1 rather than 0.
                    grenzen.BSchritt = Math.Max(1, (int)breitenWahl.stepValue);
                }
                ShopOption profilWahl = RadOption(fenster, "Profile");
                if (profilWahl != null && profilWahl.isEnabled)
                {
                    grenzen.PMin = profilWahl.minAmount;
                    grenzen.PMax = profilWahl.maxAmount;
                    grenzen.PSchritt = Math.Max(1, (int)profilWahl.stepValue);
                }
                ShopOption etWahl = RadOption(fenster, "ET");
                if (etWahl != null && etWahl.isEnabled)
                {
                    grenzen.EtMin = etWahl.minAmount;
                    grenzen.EtMax = etWahl.maxAmount;
                    grenzen.EtSchritt = Math.Max(1, (int)etWahl.stepValue);
                }
                // Parts that are not tyres lose their width and profile range, and parts that are
                // not rims lose their ET range. A rim-only part therefore keeps just size and ET.
                if (!k.Reifen) grenzen.BMin = grenzen.BMax = grenzen.PMin = grenzen.PMax = 0;
                if (!k.Felge) grenzen.EtMin = grenzen.EtMax = 0;
                radGrenzen[schluessel] = grenzen;
            }
            catch (Exception e) { MelonLogger.Warning($"Radmasse {k.Id} R{groesse}: {e.Message}"); }
            return grenzen;
        }
        public static string ShopVon(string teilId)
        {
            Fundort fundort;
            // Returns null for an empty id, for a shop map that has not been built yet, and for an
            // id the map does not contain.
            if (string.IsNullOrEmpty(teilId) || shopKarte == null || !shopKarte.TryGetValue(teilId, out fundort)) return null;
            return fundort.Shop;
        }

        // Rabatt des Spielstands. Er liegt als currentDiscount im ShopBuyWindow
        // und wird einmal am vorbereiteten Kauffenster gelesen.
        public static bool RabattGelesen { get { return spielRabatt != null; } }
        public static float SpielRabatt(KatalogTeil probe)
        {
            // Once read, the discount is never read again. A failed read leaves it null, so the
            // next call tries again and 0 is returned for now.
            if (spielRabatt != null) return spielRabatt.Value;
            try
            {
                ShopBuyWindow fenster;
                string fehler;
                // The buy window is prepared for the sample part with quantity 1. The discount is
                // read from it only if that preparation succeeds.
                if (KaufVorbereiten(new EinkaufInfo { Id = probe.Id, Name = probe.Name, Shop = probe.Shop },
                                    1, out fenster, out fehler))
                {
                    // The value is held to the range 0 to 1, so a read of 1.3 is stored as 1.
                    spielRabatt = Mathf.Clamp01(fenster.currentDiscount);
                    MelonLogger.Msg($"Katalog F5: Rabatt des Spiel-Shops {spielRabatt.Value:0.00} (gelesen an {probe.Id})");
                }
            }
            catch (Exception e) { MelonLogger.Warning("Rabatt nicht lesbar: " + e.Message); }
            return spielRabatt ?? 0f;
        }
        public static int Listenpreis(string teilId)
        {
            if (string.IsNullOrEmpty(teilId)) return 0;
            int wert;
            // Prices are cached per id. A price of 0 after an exception is cached as well, but a
            // missing inventory returns 0 without caching.
            if (listenpreise.TryGetValue(teilId, out wert)) return wert;
            try
            {
                GameInventory gi = Finde<GameInventory>();
                if (gi == null) return 0;
                PartProperty teil = gi.GetItemPropertyCached(teilId);
                wert = teil != null ? teil.Price : 0;
            }
            catch (Exception) { wert = 0; }
            listenpreise[teilId] = wert;
            return wert;
        }
        public static bool IstBremsscheibe(string id)
        {
            return id == BremsscheibeGrund || id == BremsscheibeEinfach;
        }
        // Tuningteile decken dieselbe Zeile wie das Original.
        public static bool DecktTuning(string tuningId, string grund)
        {
            // True only when both ids are present and tuningId is one of the variants
            // TuningFassungen lists for grund.
            return tuningId != null && grund != null &&
                   TuningFassungen(grund).Contains(tuningId);
        }
        public static bool IstTuningVariante(string id)
        {
            return id != null && Array.IndexOf(BremsscheibenTuning, id) >= 0;
        }
        public static IEnumerable<string> TuningFassungen(string grund)
        {
            // For base "x" this yields "t_x", then "t_x_stage1" to "t_x_stage3", and for a brake
            // disc also every entry of BremsscheibenTuning.
            yield return "t_" + grund;
            for (int n = 1; n <= 3; n++) yield return $"t_{grund}_stage{n}";
            if (IstBremsscheibe(grund)) foreach (string v in BremsscheibenTuning) yield return v;
        }
        public static string TuningGrund(string id)
        {
            if (id == null) return null;
            // Only the "t_" prefix is removed, so "t_x_stage2" gives "x_stage2". TuningHinweis
            // strips the stage suffix itself. Brake disc variants map to BremsscheibeGrund, and
            // any other id comes back unchanged.
            if (id.StartsWith("t_") && id.Length > 2) return id.Substring(2);
            return IstTuningVariante(id) ? BremsscheibeGrund : id;
        }
        // Kurze Zweitzeile unter einem markierten Ersatzteil.
        public static string TuningHinweis(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            string hinweis;
            // Null results are cached too, so a part without a hint is not worked out again.
            if (tuningHinweise.TryGetValue(id, out hinweis)) return hinweis;
            // Nothing is cached while there is no shop map and the game is not in the workshop, so
            // the hint can still be worked out later.
            if (shopKarte == null && !InWerkstatt) return null;   // noch nichts zu prüfen
            Dictionary<string, Fundort> karte = ShopKarte();
            if (karte.Count == 0) return null;   // noch nichts zu prüfen - nicht speichern

            string ergebnis = null;
            if (id.StartsWith("t_") || IstTuningVariante(id))
            {
                // The regex removes only a single-digit stage suffix at the end of the id, so
                // "x_stage2" becomes "x".
                string grund = Regex.Replace(TuningGrund(id), "_stage[0-9]$", "");
                Fundort gr; string g = null;
                // A tuning part is hinted with the price of its base part, and only when that
                // price is positive. Otherwise the cached result is null.
                if (karte.TryGetValue(grund, out gr) && gr.Preis > 0) g = "normal " + TauschInfo.Geld(gr.Preis);
                ergebnis = g;
            }
            else
            {
                // The shop map is checked for the same variant ids that TuningFassungen yields,
                // keeping only those the shop sells.
                List<Fundort> tuningStufen = new List<Fundort>();
                Fundort ti;
                if (karte.TryGetValue("t_" + id, out ti)) tuningStufen.Add(ti);
                for (int s = 1; s <= 3; s++)
                {
                    Fundort tv;
                    if (karte.TryGetValue($"t_{id}_stage{s}", out tv)) tuningStufen.Add(tv);
                }
                bool brems = IstBremsscheibe(id);
                if (brems) foreach (string tv in BremsscheibenTuning)
                {
                    Fundort tf; if (karte.TryGetValue(tv, out tf)) tuningStufen.Add(tf);
                }
                // Variants with prices 500, 800 and 0 give "Tuning 3 Stufen ab" with Geld(500),
                // because 0 is left out of the minimum. A single variant with no price gives just
                // "Tuning", and no variants leaves the result null.
                List<int> tuningPreise = tuningStufen.Where(f => f.Preis > 0).Select(f => f.Preis).ToList();
                if (tuningStufen.Count > 1 && tuningPreise.Count > 0)
                    ergebnis = $"Tuning {tuningStufen.Count} " + (brems ? "Varianten" : "Stufen") +
                               " ab " + TauschInfo.Geld(tuningPreise.Min());
                else if (tuningStufen.Count == 1)
                    ergebnis = tuningPreise.Count > 0 ? "Tuning " + TauschInfo.Geld(tuningPreise[0]) : "Tuning";
            }
            tuningHinweise[id] = ergebnis;
            return ergebnis;
        }
        /// <summary>
        /// Groups every id in the shop map by PartGroup, with body parts under -1, in ascending key
        /// order. It logs each group's count and up to three samples spread over the group: for 10
        /// ids the step is 3, so indices 0, 3 and 6 are shown.
        /// </summary>
        private static void KategorienMessen(GameInventory gi)
        {
            try
            {
                SortedDictionary<int, List<string>> nachGruppe = new SortedDictionary<int, List<string>>();
                foreach (string id in shopKarte.Keys)
                {
                    PartProperty teil = gi.GetItemPropertyCached(id);
                    if (teil == null) continue;
                    int g = teil.IsBody ? -1 : teil.PartGroup;
                    List<string> liste;
                    if (!nachGruppe.TryGetValue(g, out liste)) nachGruppe[g] = liste = new List<string>();
                    liste.Add(id);
                }
                foreach (KeyValuePair<int, List<string>> g in nachGruppe)
                    MelonLogger.Msg($"Kategorien: PartGroup {(g.Key < 0 ? "Karosserie(IsBody)" : g.Key.ToString())}: {g.Value.Count} " +
                        "z.B. " + string.Join(", ", g.Value.Where((_, i) => i % Math.Max(1, g.Value.Count / 3) == 0).Take(3).Select(Teilname)));
            }
            catch (Exception e) { MelonLogger.Warning("Kategorien: " + e.Message); }
        }
        // Herkunft an einer Listenzeile setzen: der Shop aus der Teilekarte,
        // der Preis nur, falls die Zeile noch keinen hat.
        private static void FundortAnhaengen(EinkaufInfo zeile)
        {
            // The shop is always overwritten from the map. The price is filled in only when the
            // row has none yet and the map has a positive price.
            if (zeile == null || string.IsNullOrEmpty(zeile.Id)) return;
            Fundort fundort;
            if (!ShopKarte().TryGetValue(zeile.Id, out fundort)) return;
            zeile.Shop = fundort.Shop;
            if (zeile.Preis <= 0 && fundort.Preis > 0) zeile.Preis = fundort.Preis;
        }

        /// <summary>
        /// karosserieGemeldet.Add returns false for an id it already holds, so each id is logged at
        /// most once per session.
        /// </summary>
        private static void KarosserieMelden(GameInventory gi, string id, string kurz)
        {
            // Jede Id einmal ins Protokoll: was die Namenslisten des Spiels zu ihr sagen.
            if (gi == null || !karosserieGemeldet.Add(id)) return;
            MelonLogger.Msg($"Karosseriename {id}: Body {Zitat(() => gi.GetBodyLocalizedName(id))}/{Zitat(() => gi.GetBodyLocalizedName(kurz))}, " +
                $"Item {Zitat(() => gi.GetItemLocalizeName(id))}/{Zitat(() => gi.GetItemLocalizeName(kurz))}, " +
                $"Teil {TeilAngaben(Ruf2(() => gi.GetItemPropertyCached(id)))}");
        }

        private static string Karosseriename(GameInventory gi, PartProperty teil, string id)
        {
            // The short id is everything after the first hyphen, so "abc-def-g" gives "def-g". An
            // id without a hyphen is used as it is.
            string kurz = id.Contains("-") ? id.Substring(id.IndexOf('-') + 1) : id;
            // A name is rejected if it is empty, starts with "!", starts with "car_", or is just
            // the id or the short id.
            bool Taugt(string t)
            {
                if (string.IsNullOrEmpty(t) || t.StartsWith("!")) return false;
                return t != id && t != kurz && !t.StartsWith("car_");
            }
            KarosserieMelden(gi, id, kurz);
            string platz;
            // Names are tried in this order: the table of interior places, then the game's name
            // lookups, then the part's LocalizedName, and finally the short id.
            if (innenraumPlaetze.TryGetValue(kurz, out platz)) return platz;
            foreach (string n in SpielNamen(gi, id, kurz)) if (Taugt(n)) return n;
            string anzeige = teil?.LocalizedName;
            if (Taugt(anzeige)) return anzeige;
            return kurz;
        }
        // Teilenummer eines Innenraumplatzes am Fahrzeug aus dessen InteriorParams.
        private static string InnenraumTeilId(CarLoader auto, string platz)
        {
            // Only the five place names in the switch map to an id. Any other place, an empty
            // value, or a "#" placeholder gives null.
            if (auto == null || string.IsNullOrEmpty(platz)) return null;
            try
            {
                InteriorParams p = auto.InteriorParams;
                if (p == null) return null;
                string id;
                switch (platz)
                {
                    case "seatLeft":     id = p.SeatLeft; break;
                    case "seatRight":    id = p.SeatRight; break;
                    case "steeringWheel":id = p.Wheel; break;
                    case "bench":        id = p.Bench; break;
                    case "benchFront":   id = p.Bench_front; break;
                    default:             return null;
                }
                if (string.IsNullOrEmpty(id)) return null;
                // Platzhalter wie "#not_used#" heißen nichts
                if (id.StartsWith("#")) return null;
                return id;
            }
            catch (Exception e)
            {
                MelonLogger.Warning("InteriorParams fuer " + platz + " nicht lesbar: " + e.Message);
                return null;
            }
        }
        // Sitz-/Innenraumplatz aus den Spiellisten
        public static bool IstInnenraumPlatz(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            // Uses the same short id as Karosseriename, so "abc-seatLeft" is checked as
            // "seatLeft".
            string kurz = id.Contains("-") ? id.Substring(id.IndexOf('-') + 1) : id;
            return innenraumPlaetze.ContainsKey(kurz);
        }
        // Amtliche Spielnamen - bei Karosserien die Karosserienamen zuerst.
        private static IEnumerable<string> SpielNamen(GameInventory gi, string id, string kurz)
        {
            // Names are produced lazily. The caller stops at the first one that passes its test,
            // so later lookups never run once a name is found.
            if (gi == null) yield break;
            bool istKarosserie = false;
            // If IsBody throws, the id is treated as not a body, and the item names are tried
            // before the body names.
            try { istKarosserie = gi.IsBody(id) || gi.IsBody(kurz); } catch { }
            if (istKarosserie)
            {
                yield return OhneFehler(() => gi.GetBodyLocalizedName(id));
                yield return OhneFehler(() => gi.GetBodyLocalizedName(kurz));
            }
            yield return OhneFehler(() => gi.GetItemLocalizeName(id));
            yield return OhneFehler(() => gi.GetItemLocalizeName(kurz));
            if (!istKarosserie)
            {
                yield return OhneFehler(() => gi.GetBodyLocalizedName(id));
                yield return OhneFehler(() => gi.GetBodyLocalizedName(kurz));
            }
            yield return OhneFehler(() => gi.GetLocalizedName(id));
            yield return OhneFehler(() => gi.GetLocalizedName(kurz));
            Localization ls = Ruf2(() => gi.localization);
            // The localization table is asked for the short id first, then the full id. A value
            // equal to its key means nothing was found and is skipped.
            if (ls != null)
                foreach (string schl in new[] { kurz, id })
                {
                    string wert = null;
                    try { wert = ls.GetLocalizedValue(schl); } catch { }
                    if (!string.IsNullOrEmpty(wert) && wert != schl) yield return wert;
                }
        }
        /// <summary>
        /// Any exception from the call becomes null. This works only for reference types.
        /// </summary>
        private static T Ruf2<T>(Func<T> f) where T : class
        {
            try { return f(); } catch { return null; }
        }
        // ---------- Einkaufsliste ----------
        private static int Gefuellt(ShopListWindow fenster)
        {
            if (fenster == null) return 0;
            // Gives 0 for a missing window, a null item list, or a failed read.
            try { return fenster.items?.Count ?? 0; } catch { return 0; }
        }
        // Sucht unter allen Listenfenstern im Speicher das in der Szene und
        // sichtbare; auf Wunsch werden alle gefundenen ins Protokoll geschrieben.
        private static ShopListWindow ListenFenster(bool melden = false)
        {
            // Each window gets a score: 2 if it is in a valid scene, plus 1 if it is active. Only
            // a strictly higher score replaces the current pick, so the first window with the top
            // score wins. An inactive window in the scene (2) therefore beats an active one
            // outside it (1).
            ShopListWindow sichtbar = null; int gewicht = -1;
            List<string> gesehen = new List<string>();
            try
            {
                Il2CppReferenceArray<UnityEngine.Object> alle =
                    Resources.FindObjectsOfTypeAll(Il2CppType.Of<ShopListWindow>());
                for (int i = 0; alle != null && i < alle.Length; i++)
                {
                    ShopListWindow f = alle[i]?.TryCast<ShopListWindow>();
                    if (f == null) continue;
                    bool inSzene = false, sichtbarDa = false; int vorrat = -1;
                    try { inSzene = f.gameObject.scene.IsValid(); } catch { }
                    try { sichtbarDa = f.gameObject.activeInHierarchy; } catch { }
                    try { vorrat = f.items?.Count ?? -1; } catch { }
                    gesehen.Add($"#{i} {f.gameObject.name} Szene={(inSzene ? f.gameObject.scene.name : "-")} aktiv={sichtbarDa} Vorrat={vorrat}");
                    int wert = (inSzene ? 2 : 0) + (sichtbarDa ? 1 : 0);
                    if (wert > gewicht) { gewicht = wert; sichtbar = f; }
                }
            }
            catch (Exception e) { MelonLogger.Warning("Listenfenster: " + e.Message); }
            // Null is returned only when no ShopListWindow could be found or cast.
            if (melden) MelonLogger.Msg($"Listenfenster: {gesehen.Count} gefunden - " + string.Join(" | ", gesehen));
            return sichtbar;
        }
        /// <summary>
        /// Logs the window's item count, its filled count, the number of entries in the save data
        /// and at most the first eight entries written as "IDxAmount". imStand is printed as the
        /// earlier count.
        /// </summary>
        private static void ListeMelden(ShopListWindow fenster, string wann, int imStand)
        {
            try
            {
                int vorrat = -1, gefuellt = -1;
                try { vorrat = fenster.items?.Count ?? -1; } catch { }
                try { gefuellt = fenster.filledItemsCount; } catch { }
                Il2CppReferenceArray<ShopListItemData> dar = ProfilDaten()?.ShopListItemsData;
                List<string> zeilen = new List<string>();
                for (int i = 0; dar != null && i < dar.Length && i < 8; i++)
                    if (dar[i] != null) zeilen.Add($"{dar[i].ID}x{dar[i].Amount}");
                MelonLogger.Msg($"Einkaufsliste {wann}: Vorrat {vorrat}, gefuellt {gefuellt}, " +
                                $"Spielstand {dar?.Length ?? 0} (war {imStand}) " +
                                "[" + string.Join(", ", zeilen) + "]");
            }
            catch (Exception e) { MelonLogger.Warning("Listendiagnose: " + e.Message); }
        }

        // Alle Zeilen ins Fenster, nach Shop geordnet.
        public static string AlleAufEinkaufsliste(List<EinkaufInfo> teile)
        {
            // Returns a message rather than null, because callers show the text directly.
            if (teile == null || teile.Count == 0) return "Nichts einzutragen.";
            int eingetragen = 0, nicht = 0;
            string letzterGrund = null;
            // Rows are sorted by ShopRang of their shop, so entries for the same shop go onto the
            // list together.
            foreach (var it in teile.OrderBy(t => ShopRang(t.Shop)))
            {
                string name; int vorher;
                string grund = AufEinkaufsliste(it, out name, out vorher);
                if (grund == null) eingetragen++;
                else { nicht++; letzterGrund = grund; }
            }
            // When nothing was added, only the reason of the last failure is passed on.
            if (eingetragen == 0) return "Nichts eingetragen. " + letzterGrund;
            return $"{eingetragen} Einträge auf der Einkaufsliste des Spiels." +
                   (nicht > 0 ? $" {nicht} gingen nicht - der letzte Grund: {letzterGrund}" : "");
        }
        // Was schon auf der Liste steht: die Einträge im Fenster, sonst die im Spielstand.
        public static int AufDerEinkaufsliste()
        {
            try
            {
                // Uses the window's item count when the window and its list exist, otherwise the
                // length of the save data, and 0 if both are missing or anything throws.
                return ListenFenster(false)?.items?.Count ?? ProfilDaten()?.ShopListItemsData?.Length ?? 0;
            }
            catch (Exception) { return 0; }
        }
        // Im Rückgabewert steckt alles: null heißt eingetragen, sonst
        // der Grund der Nichtausführung.
        public static string AufEinkaufsliste(EinkaufInfo teilInfo, out string name, out int aufDerListe)
        {
            string id = teilInfo.Id;
            name = id; aufDerListe = 0;
            // Places are turned away before the game is touched at all.
            if (teilInfo.IstPlatz)
            {
                name = teilInfo.Name;
                return $"{teilInfo.Name} ist ein Platz am Fahrzeug, kein Teil mit eigener Nummer - " +
                       "die Einkaufsliste kann ihn nicht aufnehmen. Was hinein gehört, suchst du dir " +
                       "im passenden Shop selbst aus.";
            }
            try
            {
                PartProperty teil = Finde<GameInventory>()?.GetItemPropertyCached(id);
                if (teil != null && !string.IsNullOrEmpty(teil.LocalizedName)) name = teil.LocalizedName;

                // The lookup logs every list window it finds, which helps when the wrong one is
                // picked.
                ShopListWindow fenster = ListenFenster(true);
                if (fenster == null)
                    return "Die Einkaufsliste des Spiels ist nicht in der Szene.";
                // vorher stehen
                int anzahlSpiel = ProfilDaten()?.ShopListItemsData?.Length ?? 0;
                int anzahlFenster = Gefuellt(fenster);

                // A window whose item list was never loaded is loaded here and counted again, so
                // the growth check compares against the real starting count.
                if (fenster.items == null)
                {
                    try { fenster.Load(); } catch (Exception e) { MelonLogger.Warning("Liste laden: " + e.Message); }
                    anzahlFenster = Gefuellt(fenster);
                }
                ListeMelden(fenster, "vor dem Eintragen", anzahlSpiel);

                // Größe/Breite/Profil/ET werden beim Anlegen mitgegeben.
                ShopListItemDataEx param = new ShopListItemDataEx();
                // A failed Reset is ignored, and the dimensions below are written onto the object
                // as it is.
                try { param.Reset(); } catch { }
                // Wheel dimensions are set only for rows that carry them. Other parts go in with
                // the reset values.
                if (teilInfo.HatMasse)
                {
                    param.Tire = teilInfo.IstReifen;
                    param.Rim = teilInfo.IstFelge;
                    param.Width = teilInfo.Breite;
                    param.Size = teilInfo.Groesse;
                    param.Profile = teilInfo.Profil;
                    param.ET = teilInfo.ET;
                }

                // A quantity of 0 or less means the part is already there. The method returns
                // before anything is added, though the list has already been logged.
                int menge = teilInfo.ListenMenge;
                if (menge <= 0)
                {
                    name = teilInfo.Name;
                    return $"{teilInfo.Name}: liegt schon bei dir ({teilInfo.Herkunft}) - nichts eingetragen.";
                }
                // The same id and parameters are added once per unit of quantity.
                for (int n = 0; n < menge; n++)
                    fenster.AddToShopList(id, "", param);

                int jetzt = Gefuellt(fenster);
                ListeMelden(fenster, "nach AddToShopList", anzahlSpiel);
                // The list must not have shrunk and may have grown by at most one row. If menge
                // calls to AddToShopList made several new rows, nothing is saved.
                if (jetzt < anzahlFenster)
                    return "Die Liste ist nicht gewachsen - nichts gespeichert.";
                if (jetzt > anzahlFenster + 1)
                {
                    MelonLogger.Warning($"Einkaufsliste: {id} haette {jetzt - anzahlFenster} Eintraege " +
                                        "gebracht statt einem - nicht gespeichert.");
                    return $"Die Liste wäre um {jetzt - anzahlFenster} Einträge gewachsen statt um " +
                           "einen - nichts gespeichert. Der Grund steht im Log.";
                }
                // The list is saved only after both checks pass. Afterwards the amounts of all
                // saved rows with this id are added up, so rows of 1 and 2 give aufDerListe = 3.
                fenster.Save();
                var dar = ProfilDaten()?.ShopListItemsData;
                for (int i = 0; dar != null && i < dar.Length; i++)
                    if (dar[i] != null && dar[i].ID == id) aufDerListe += dar[i].Amount;
                MelonLogger.Msg($"Einkaufsliste: {id} eingetragen, Fensterliste {anzahlFenster} -> {jetzt}, " +
                                $"Spielstand {anzahlSpiel} -> {dar?.Length ?? 0}");
                return null;
            }
            catch (Exception e)
            {
                // Any exception becomes a failure reason, and the full exception is written to the
                // log.
                MelonLogger.Warning("Einkaufsliste nicht beschreibbar: " + e);
                return "Eintragen gescheitert: " + e.Message;
            }
        }
    }
}
