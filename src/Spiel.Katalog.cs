/*
 * Builds a parts catalog from the game's shop listings, gives parts categories and clearer names,
 * and matches a car's missing wheel parts to tire and rim sizes. ShopKarte reads every shop into
 * one map from id to shop and price, cached in a static field; Neupreis, KatalogVorladen and
 * Katalog reuse it. Katalog turns that map into a sorted, priced list and fills the category cache
 * that Kategorie also reads. For wheels, RadmasseAnhaengen sets the size fields that
 * RadBestandNachMass selects on, and PasstMass lets NachMassZaehlen count only stock of a fitting
 * size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MelonLoader;
using CMS.Containers;
using UnityEngine;

namespace CMS21_Multiplayer
{
	internal static partial class Spiel
	{
		/// <summary>
		/// Reads the car's wheels and, for each missing part used as a tire or rim, records every
		/// size it appears in. A part needed in several sizes is then split into one row per size,
		/// so that each row's quantity can be checked against stock separately. Errors are logged
		/// and leave the rows as far as they got.
		/// </summary>
		private static void RadmasseAnhaengen(CarLoader auto, FahrzeugInfo fahrzeug)
		{
			try
			{
				CarWheelsData cwd = auto.WheelsData;
				UnhollowerBaseLib.Il2CppReferenceArray<Wheel> serien = cwd?.Wheels;
				// Falls back to OriginalWheels when the current set is null, empty or made only of
				// null entries.
				if (serien == null || serien.Length == 0 || System.Linq.Enumerable.All(serien, r => r == null))
					serien = cwd?.OriginalWheels;
				if (serien == null || serien.Length == 0) return;
				var raeder = new Rad[serien.Length];
				for (int i = 0; i < serien.Length; i++)
				{
					var ra = serien[i];
					if (ra != null)
						raeder[i] = new Rad { Tire = ra.Tire, Rim = ra.Rim, Size = ra.Size, Width = ra.Width, Profile = ra.Profile, ET = ra.ET };
				}
				foreach (var teil in fahrzeug.Fehlt)
				{
					for (int i = 0; i < raeder.Length; i++)
					{
						var ra = raeder[i];
						if (ra == null) continue;
						bool reifen = ra.Tire == teil.Id, felge = ra.Rim == teil.Id;
						if (!reifen && !felge) continue;
						var mass = new[] { Mathf.RoundToInt(ra.Size), Mathf.RoundToInt(ra.Width), Mathf.RoundToInt(ra.Profile) };
						// Tires count as a new size only if diameter, width and profile all differ
						// from known entries; rims compare diameter alone. Two 225/45 R17 tires
						// therefore add one entry, not two.
						if (!teil.ErlaubteMasse.Any(m => m[0] == mass[0] && (felge || (m[1] == mass[1] && m[2] == mass[2]))))
							teil.ErlaubteMasse.Add(mass);
						// The first matching wheel decides whether the part is a tire or a rim and
						// supplies the single-size label.
						if (!teil.HatMasse)
						{
							teil.IstReifen = reifen; teil.IstFelge = felge;
							teil.Breite = Mathf.RoundToInt(ra.Width); teil.Groesse = Mathf.RoundToInt(ra.Size); teil.Profil = Mathf.RoundToInt(ra.Profile); teil.ET = ra.ET;
							teil.Masse = reifen ? $"{teil.Breite}/{teil.Profil} R{teil.Groesse}"
								: $"{teil.Groesse} Zoll" + (teil.ET != 0 ? $", ET {teil.ET}" : "");
						}
					}
					// With several sizes the label lists them all, for example "225/45 R17 /
					// 255/40 R17 - Grösse prüfen".
					if (teil.ErlaubteMasse.Count > 1)
						teil.Masse = string.Join(" / ", teil.ErlaubteMasse.Select(m =>
							teil.IstReifen ? $"{m[1]}/{m[2]} R{m[0]}" : $"{m[0]} Zoll")) + " - Grösse prüfen";
				}
				var extras = new List<EinkaufInfo>();
				// Works on a snapshot of the rows that have more than one size, so the new rows
				// created below are not split again.
				foreach (var teil in fahrzeug.Fehlt.Where(t => t.ErlaubteMasse.Count > 1).ToList())
				{
					// For each allowed size, N counts the wheels of that size using this part, and
					// ET is taken from the first such wheel, or 0 if none.
					var satz = teil.ErlaubteMasse.Select(m => new
					{
						M = m,
						N = raeder.Count(r => r != null && (teil.IstReifen ? r.Tire : r.Rim) == teil.Id
							&& Mathf.RoundToInt(r.Size) == m[0]
							&& (!teil.IstReifen || (Mathf.RoundToInt(r.Width) == m[1] && Mathf.RoundToInt(r.Profile) == m[2]))),
						ET = raeder.Where(r => r != null && (teil.IstReifen ? r.Tire : r.Rim) == teil.Id
							&& Mathf.RoundToInt(r.Size) == m[0]).Select(r => r.ET).FirstOrDefault()
					}).ToList();
					// The split only happens when the per-size counts add up to the quantity
					// needed; otherwise the row keeps its combined label and the counts are
					// logged.
					if (satz.Sum(x => x.N) != teil.Menge)
					{
						MelonLogger.Msg($"Radmasse {teil.Id}: nicht aufgeteilt - fehlt {teil.Menge}, Raeder {raeder.Length} " +
							$"({string.Join(", ", raeder.Select(r => r == null ? "leer" : $"{r.Rim}/{r.Tire} {r.Width:0}/{r.Profile:0} R{r.Size:0}"))}), " +
							$"je Mass {string.Join(", ", satz.Select(x => $"{x.M[1]}/{x.M[2]} R{x.M[0]}: {x.N}"))}");
						continue;
					}
					for (int i = 0; i < satz.Count; i++)
					{
						var x = satz[i];
						// The first size reuses the existing row, and each further size gets a
						// copy with the same id, name, price, kind and shop. For example, Menge 4
						// with two wheels at 17 inch and two at 18 inch becomes two rows of 2.
						var z = i == 0 ? teil : new EinkaufInfo
						{
							Id = teil.Id, Name = teil.Name, Preis = teil.Preis, Art = teil.Art, Shop = teil.Shop,
							IstReifen = teil.IstReifen, IstFelge = teil.IstFelge
						};
						z.Menge = x.N; z.ErlaubteMasse = new List<int[]> { x.M };
						z.Groesse = x.M[0]; z.Breite = x.M[1]; z.Profil = x.M[2]; z.ET = x.ET;
						z.Masse = z.IstReifen ? $"{z.Breite}/{z.Profil} R{z.Groesse}"
							: $"{z.Groesse} Zoll" + (z.ET != 0 ? $", ET {z.ET}" : "");
						if (i > 0) extras.Add(z);
					}
				}
				// New rows are added only after both loops, because the first loop enumerates
				// fahrzeug.Fehlt directly.
				fahrzeug.Fehlt.AddRange(extras);
			}
			catch (Exception ex) { MelonLogger.Warning("Radmasse nicht zuzuordnen: " + ex.Message); }
		}
		/// <summary>
		/// Returns true, meaning the size does not restrict the match, when either side is null or
		/// the row carries no size. Without an explicit list, the row's own diameter, width and
		/// profile are the only allowed size.
		/// </summary>
		public static bool PasstMass(Lagerstueck st, EinkaufInfo z)
		{
			if (st == null || z == null || !z.HatMasse || z.Groesse <= 0) return true;
			var erlaubt = z.ErlaubteMasse.Count > 0 ? z.ErlaubteMasse : new List<int[]> { new[] { z.Groesse, z.Breite, z.Profil } };
			return erlaubt.Any(e => e[0] == st.G && (!z.IstReifen || (e[1] == st.B && e[2] == st.P)));
		}
		/// <summary>
		/// Same rule as above, using an item's wheel data rounded to whole numbers. Any exception
		/// while reading it counts as a fit.
		/// </summary>
		public static bool PasstMass(Item it, EinkaufInfo z)
		{
			if (it == null || z == null || !z.HatMasse || z.Groesse <= 0) return true;
			try
			{
				WheelData wd = it.WheelData;
				int g = Mathf.RoundToInt(wd.Size), b = Mathf.RoundToInt(wd.Width), p = Mathf.RoundToInt(wd.Profile);
				var erlaubt = z.ErlaubteMasse.Count > 0 ? z.ErlaubteMasse : new List<int[]> { new[] { z.Groesse, z.Breite, z.Profil } };
				return erlaubt.Any(e => e[0] == g && (!z.IstReifen || (e[1] == b && e[2] == p)));
			}
			catch (Exception) { return true; }
		}
		/// <summary>
		/// Recounts inventory, group inventory and warehouse stock for one row, counting only items
		/// of a fitting size.
		/// </summary>
		private static void NachMassZaehlen(EinkaufInfo z, RadVorrat v)
		{
			int inv = v.Inv.Count(it => it.ID == z.Id && PasstMass(it, z));
			int grp = z.ZaehltGruppen ? v.InvGruppe.Count(it => it.ID == z.Id && PasstMass(it, z)) : 0;
			inv += grp;
			int lag = v.Lager.Count(t => t.Id == z.Id && PasstMass(t, z));
			if (inv != z.ImInventar || lag != z.ImLager)
			{
				string zeile = $"Radmass {z.Id} {z.Masse}: Inventar {z.ImInventar} " +
					$"-> {inv}, Lager {z.ImLager} -> {lag} (andere Grössen zählen nicht)";
				// Each distinct change message is logged only once, because radmassGemeldet
				// remembers every line it has accepted.
				if (radmassGemeldet.Add(zeile)) MelonLogger.Msg(zeile);
			}
			int lagerInGruppe = z.ZaehltGruppen ? v.LagerGruppe.Count(t => t.Id == z.Id && PasstMass(t, z)) : 0;
			z.ImInventar = inv; z.ImLager = lag; z.InGruppe = grp;
			// Group stock counts only toward what is still missing: Menge 4, inventory 1 and
			// warehouse 1 cap it at 2, even if 5 are available.
			z.LagerInGruppe = Math.Min(lagerInGruppe, Math.Max(0, z.Menge - inv - lag));
		}
		/// <summary>
		/// Only rows with a known diameter are recounted. Stock for all their ids is collected in
		/// one pass before the rows are counted.
		/// </summary>
		private static void RadBestandNachMass(FahrzeugInfo fahrzeug)
		{
			var zeilen = fahrzeug.Fehlt.Where(z => z.HatMasse && z.Groesse > 0).ToList();
			if (zeilen.Count == 0) return;
			try
			{
				var vorrat = RadVorrat.Sammeln(new HashSet<string>(zeilen.Select(z => z.Id)), true);
				foreach (var z in zeilen)
				{
					// Set before counting so that NachMassZaehlen includes group stock.
					z.ZaehltGruppen = true;
					NachMassZaehlen(z, vorrat);
					z.Eintragen = Math.Max(0, z.Menge - z.Da);
				}
			}
			catch (Exception ex) { MelonLogger.Warning("Radbestand nach Mass: " + ex.Message); }
		}
		/// <summary>
		/// Known shops rank by their number in shopNamen. Unknown names get int.MaxValue - 1 and
		/// empty names int.MaxValue, so unknown shops sort just ahead of rows with no shop.
		/// </summary>
		private static int ShopRang(string shop)
		{
			if (string.IsNullOrEmpty(shop)) return int.MaxValue;
			foreach (var s in shopNamen)
				if (s.Item2 == shop) return s.Item1;
			return int.MaxValue - 1;
		}
		/// <summary>
		/// Reads the language file under StreamingAssets/Localizations. Only lines such as
		/// "!key=Text" are used, keyed by the text between '!' and the first '='. A later line with
		/// the same key overwrites an earlier one, and a missing file gives an empty map.
		/// </summary>
		private static Dictionary<string, string> NamenLesen(string sprache)
		{
			var namen = new Dictionary<string, string>();
			string pfad = Path.Combine(Application.streamingAssetsPath, "Localizations", sprache + ".txt");
			if (!File.Exists(pfad)) return namen;
			foreach (string zeile in File.ReadAllLines(pfad))
			{
				// Needs at least three characters and a leading '!'. An '=' at index 1 would leave
				// the key empty, so it is skipped as well.
				if (zeile.Length < 3 || zeile[0] != '!') continue;
				int gleich = zeile.IndexOf('=');
				if (gleich > 1)
					namen[zeile.Substring(1, gleich - 1)] = zeile.Substring(gleich + 1).Trim();
			}
			return namen;
		}
		/// <summary>
		/// A German name counts as ambiguous when its keys have more than one distinct English
		/// text. For such a name, the English text is appended, or only its trailing parenthesis:
		/// "X (Y)" yields name + " = Y".
		/// </summary>
		public static string NamensZusatz(string id, string name)
		{
			if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(name)) return name;
			if (namenMehrdeutig == null)
			{
				// The set is created before loading, so if loading fails it stays empty and no
				// later call tries again. Every name is then returned unchanged.
				namenMehrdeutig = new HashSet<string>();
				try
				{
					namenDe = NamenLesen("German");
					namenEn = NamenLesen("English");
					foreach (var g in namenDe.GroupBy(kv => kv.Value))
						if (g.Select(kv => namenEn.TryGetValue(kv.Key, out string uebersetzt) ? uebersetzt : "").Distinct().Count() > 1)
							namenMehrdeutig.Add(g.Key);
					MelonLogger.Msg($"Namen: {namenDe.Count} deutsch, {namenMehrdeutig.Count} mehrdeutig");
				}
				catch (Exception ex) { MelonLogger.Warning("Namen nicht lesbar: " + ex.Message); }
			}
			if (!namenMehrdeutig.Contains(name)) return name;
			string schluessel = OhneStelle(id);
			if (!namenDe.TryGetValue(schluessel, out string de) || de != name) return name;
			// English texts containing '^' are not used as a suffix.
			if (!namenEn.TryGetValue(schluessel, out string en) || en.Contains("^")) return name;
			var klammer = Regex.Match(en, @"\(([^()]*)\)\s*$");
			string zusatz = Regex.Replace(klammer.Success ? klammer.Groups[1].Value : en, @"\s+", " ").Trim();
			return zusatz.Length != 0 ? name + " = " + zusatz : name;
		}
		public static bool KatalogGelesen => shopKarte != null && shopKarte.Count > 0;
		/// <summary>
		/// Prefers the game's own part price when positive, and otherwise uses the shop price if
		/// the map is already built. Returns 0 when neither is known; this never builds the map
		/// itself.
		/// </summary>
		public static int Neupreis(string id)
		{
			try
			{
				PartProperty p = Finde<GameInventory>()?.GetItemPropertyCached(id);
				if (p != null && p.Price > 0) return p.Price;
			}
			catch (Exception) { }
			if (shopKarte == null || !shopKarte.TryGetValue(id, out Fundort ort)) return 0;
			return ort.Preis;
		}
		/// <summary>
		/// The GameInventory check matters because ShopKarte assigns its cache before looking for
		/// the inventory. Without the check, a call made too early would leave an empty map that
		/// later calls would return.
		/// </summary>
		public static void KatalogVorladen()
		{
			if (shopKarte == null && Finde<GameInventory>() != null) ShopKarte();
		}
		/// <summary>
		/// Walks the shops in the order of shopNamen, and the first shop that lists an id keeps it.
		/// A shop that cannot be read is logged and skipped.
		/// </summary>
		private static Dictionary<string, Fundort> ShopKarte()
		{
			if (shopKarte != null) return shopKarte;
			shopKarte = new Dictionary<string, Fundort>();
			try
			{
				var gi = Finde<GameInventory>();
				if (gi == null)
				{
					MelonLogger.Warning("Shops: kein GameInventory");
					return shopKarte;
				}
				foreach (var shop in shopNamen)
				{
					try
					{
						var teile = gi.GetItems((CMS.UI.Logic.ShopType)shop.Item1);
						for (int i = 0; teile != null && i < teile.Count; i++)
						{
							PartProperty p = teile[i];
							if (p == null || string.IsNullOrEmpty(p.ID)) continue;
							// For shop types 5, 6 and 8, at most 40 sample ids are collected, no
							// more than 12 per shop. The code also counts, per shop, all ids and
							// those starting with "t_".
							bool tuningShop = shop.Item1 == 5 || shop.Item1 == 6 || shop.Item1 == 8;
							if (tuningShop && tuningProben.Count < 40 && tuningProben.Count(pr => pr.StartsWith(shop.Item2)) < 12)
							{
								bool istTuning = false;
								try { istTuning = Helper.BodyPartIsTuning(p.ID); } catch (Exception) { }
								tuningProben.Add(shop.Item2 + ": " + p.ID + (istTuning ? " [BodyPartIsTuning]" : ""));
							}
							if (tuningShop)
							{
								tuningMitT.TryGetValue(shop.Item2, out var bisher);
								tuningMitT[shop.Item2] = (bisher.Item1 + 1, bisher.Item2 + (p.ID.StartsWith("t_") ? 1 : 0));
							}
							if (!shopKarte.ContainsKey(p.ID))
								shopKarte[p.ID] = new Fundort { Shop = shop.Item2, Preis = p.Price };
						}
					}
					catch (Exception ex) { MelonLogger.Warning("Shop " + shop.Item2 + " nicht lesbar: " + ex.Message); }
				}
				MelonLogger.Msg($"Shops gesamt: {shopKarte.Count} Teile-IDs in zwoelf Shops");
			}
			catch (Exception ex) { MelonLogger.Warning("Shops nicht lesbar: " + ex.Message); }
			return shopKarte;
		}
		/// <summary>
		/// Cars and groups are classified without a lookup, groups by the prefix of their id. A
		/// result for any other part is cached, but not when its property is missing or the lookup
		/// throws.
		/// </summary>
		public static string Kategorie(string art, string teilId, GameInventory gi = null)
		{
			if (art == "car") return "Autos";
			if (string.IsNullOrEmpty(teilId)) return "Sonstiges";
			if (art == "group") // Gruppe: an der ID erkennen
				return teilId.StartsWith("engine_") ? "Motor"
					: (teilId.StartsWith("rim_") || teilId.StartsWith("tire_")) ? "Raeder" : "Gruppen";
			if (kategorien.TryGetValue(teilId, out string gemerkt)) return gemerkt;
			string k = "Sonstiges";
			try
			{
				PartProperty p = (gi ?? Finde<GameInventory>())?.GetItemPropertyCached(teilId);
				if (p == null) return k;
				k = KategorieAus(teilId, p);
			}
			catch (Exception) { return k; }
			kategorien[teilId] = k;
			return k;
		}
		/// <summary>
		/// Wheel prefixes are checked before the body flag, so a tire or rim is never filed under
		/// Karosserie. A null ShopGroup is treated as an empty group name.
		/// </summary>
		private static string KategorieAus(string teilId, PartProperty p)
		{
			string gruppe = p.ShopGroup ?? "";
			if (teilId.StartsWith("tire_") || teilId.StartsWith("rim_")) return "Raeder";
			if (p.IsBody) return "Karosserie";
			if (shopGruppen.TryGetValue(gruppe, out string k)) return k;
			if (unbekannteGruppen.Add(gruppe)) // unbekannte Shop-Gruppe pro Session einmal melden
				MelonLogger.Msg($"Kategorie: ShopGroup '{gruppe}' (z.B. {teilId}, PartGroup={p.PartGroup}) - unter Sonstiges");
			return "Sonstiges";
		}

		/// <summary>
		/// The finished list is cached. Calls made outside the workshop, without GameInventory or
		/// with an empty shop map return a new empty list and leave the cache empty, so a later
		/// call can still build it.
		/// </summary>
		public static List<KatalogTeil> Katalog()
		{
			if (katalog != null) return katalog;
			var gi = Finde<GameInventory>();
			if (gi == null || !InWerkstatt) return new List<KatalogTeil>();
			var sw = System.Diagnostics.Stopwatch.StartNew();
			var shop = ShopKarte();
			if (shop.Count == 0) return new List<KatalogTeil>();
			var alle = new List<KatalogTeil>();
			int dlcFehlt = 0, keinDatensatz = 0;
			foreach (var eintrag in shop)
			{
				string id = eintrag.Key;
				if (katalogOhneShop.Contains(eintrag.Value.Shop)) continue;
				try
				{
					PartProperty p = gi.GetItemPropertyCached(id);
					if (p == null || string.IsNullOrEmpty(p.ID)) { keinDatensatz++; continue; }
					if (!p.HaveDLC) { dlcFehlt++; continue; } // Teil aus einem fehlenden DLC
					string name = null;
					try { name = gi.GetItemLocalizeName(id); } catch (Exception) { }
					// Blank names, names still starting with '!' and names equal to the id all
					// fall back to the id.
					if (string.IsNullOrWhiteSpace(name) || name.StartsWith("!") || name == id) name = id;
					name = NamensZusatz(id, name);
					if (id.StartsWith("t_") && !name.Contains("Tuning")) name += " (Tuning)";
					string kat = KategorieAus(id, p);
					kategorien[id] = kat; // Katalog und "fehlt"-Anzeige nennen ein Teil gleich
					var autos = Kompatibilitaet.AutoNamen(id);
					alle.Add(new KatalogTeil
					{
						Id = id, Name = name, Shop = eintrag.Value.Shop, Kategorie = kat,
						// ohne Preis am Teil gilt der Shop-Listenpreis
						Liste = p.Price > 0 ? p.Price : eintrag.Value.Preis,
						Such = name + " " + id + " " + eintrag.Value.Shop + " " + string.Join(" ", autos),
						Reifen = eintrag.Value.Shop == "Reifen" || id.StartsWith("tire_"),
						Felge = eintrag.Value.Shop == "Felgen" || id.StartsWith("rim_")
					});
				}
				catch (Exception) { keinDatensatz++; }
			}
			// Ohne Listenpreis ist ein Teil im Shop nicht lieferbar.
			katalog = alle.Where(k => k.Liste > 0).OrderBy(k => k.Name, StringComparer.CurrentCulture).ToList();
			// Duplicate names are only logged, at most five groups with their ids; the list keeps
			// all of them.
			var mehrfach = alle.Where(k => k.Liste > 0).GroupBy(k => k.Name).Where(g => g.Count() > 1).ToList();
			if (mehrfach.Count > 0)
				MelonLogger.Msg($"Katalog F5: {mehrfach.Count} Namen mehrfach, z.B. "
					+ string.Join("; ", mehrfach.Take(5).Select(g => g.Key + " = " + string.Join(", ", g.Select(k => k.Id)))));
			MelonLogger.Msg($"Katalog F5: {katalog.Count} Teile in {sw.ElapsedMilliseconds} ms "
				+ $"(ohne DLC {dlcFehlt}, ohne Daten {keinDatensatz}, ohne Preis {alle.Count - katalog.Count})");
			return katalog;
		}
	}
}
