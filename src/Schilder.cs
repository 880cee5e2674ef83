/*
 * Handles the players' licence plates in four ways. It loads template images embedded in the mod
 * assembly and appends them, once per game inventory, to the game's plate template list, whose
 * names and colours VorlagenLesen reports until VorlagenGemeldet is called. Every five seconds
 * Tick retries that insertion and, in the workshop with the "schilder" feature on, saves the
 * templates of cars whose plate still shows the factory number to a tab-separated file in the user
 * data folder. Autos, EineVorlage and OriginalVorlagen read the current and saved templates to
 * choose the template for a car. Preis and Kaufen price plate items from the game's discount, add
 * them to the inventory, charge the money and save the game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelonLoader;
using Newtonsoft.Json;
using UnityEngine;

namespace CMS21_Multiplayer
{
    /// <summary>
    /// Die Kennzeichen der Spieler.
    /// JSON: {"schilder":[{"id":88000123,"vorlage":"Ruhrgebiet","text":"PO-MP 21"}]}.
    /// </summary>
    internal class SchildInfo
    {
        /// <summary>
        /// Serialized under the short keys shown in the summary; Id is a 64-bit number.
        /// </summary>
        [JsonProperty("id")] public long Id;
        [JsonProperty("vorlage")] public string Vorlage;
        [JsonProperty("text")] public string Text;
    }

    internal class SchilderInfo
    {
        /// <summary>
        /// Starts as an empty list, so a new instance never holds null here.
        /// </summary>
        [JsonProperty("schilder")] public List<SchildInfo> Schilder = new List<SchildInfo>();
    }

    /// <summary>Ein Kennzeichen an einem der Autos auf den Stellplätzen.</summary>
    internal sealed class SchildAuto
    {
        /// <summary>
        /// Place number of the car, used by Autos to sort the cars.
        /// </summary>
        public int Platz;
        public string Modell;
        public string Name;
        /// <summary>
        /// Factory number, trimmed; Vorne and Hinten are stored as read and may be null.
        /// </summary>
        public string Werk;
        public string Vorne;
        public string Hinten;
        public string VorlageVorne;
        public string VorlageHinten;
    }

    internal static class Schilder
    {
        /// <summary>
        /// Item ID used both to create plate items and to recognise them in the inventory.
        /// </summary>
        public const string TeilId = "LicensePlate";
        public const int Stellen = 8;                           // acht Stellplätze
        /// <summary>
        /// Set by VorlagenGemeldet; after that, VorlagenLesen always returns null.
        /// </summary>
        private static bool vorlagenGemeldet;
        public static List<SchildInfo> Meine = new List<SchildInfo>();

        /// <summary>
        /// Filled once by EigeneBilder and then reused, even when it stays empty.
        /// </summary>
        private static List<KeyValuePair<string, Texture2D>> eigene;   // PNGs aus dem Mod, im Spiel geladen
        /// <summary>
        /// When the game returns a different inventory, the templates are appended again for that
        /// inventory.
        /// </summary>
        private static GameInventory eingefuegtIn;                      // in welchem Inventar sie stehen

        /// <summary>
        /// Only resources whose names start with "Schildvorlage/" are loaded, in name order; the
        /// template name is the rest without its extension, so "Schildvorlage/Ruhrgebiet.png" gives
        /// "Ruhrgebiet".
        /// </summary>
        private static List<KeyValuePair<string, Texture2D>> EigeneBilder()
        {
            if (eigene != null) return eigene;
            eigene = new List<KeyValuePair<string, Texture2D>>();
            var asm = typeof(Schilder).Assembly;
            foreach (var res in asm.GetManifestResourceNames().Where(r => r.StartsWith("Schildvorlage/")).OrderBy(r => r))
            {
                try
                {
                    byte[] daten;
                    using (var s = asm.GetManifestResourceStream(res))
                    using (var m = new MemoryStream()) { s.CopyTo(m); daten = m.ToArray(); }
                    string name = Path.GetFileNameWithoutExtension(res.Substring("Schildvorlage/".Length));
                    // The 2x2 size is only a start; LoadImage sets the real size, and an image
                    // that fails to load is skipped without a message.
                    var v = new Texture2D(2, 2);
                    if (!UnityEngine.Il2CppImageConversionManager.LoadImage(v, daten)) continue;
                    v.name = name;
                    // Keeps Unity's unused-asset cleanup from unloading a texture that only this
                    // list references.
                    v.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    eigene.Add(new KeyValuePair<string, Texture2D>(name, v));
                }
                catch (Exception e) { MelonLogger.Warning("Schild-Vorlage " + res + ": " + e.Message); }
            }
            return eigene;
        }

        /// <summary>
        /// Hängt die Mod-Vorlagen an die Schildliste des Spiels, einmal je Inventar.
        /// </summary>
        private static void EigeneEinfuegen()
        {
            var inv = Spiel.SpielInventar();
            if (inv == null || inv == eingefuegtIn) return;
            var liste = inv.GetAllLicensePlates();
            // An empty list means the game has not filled it yet; eingefuegtIn stays unset, so the
            // next call tries again.
            if (liste == null || liste.Count == 0) return;
            var bilder = EigeneBilder();
            int neu = 0;
            foreach (var b in bilder)
            {
                // Names the game already knows are skipped, so a second run adds no duplicates.
                if (inv.IsLicensePlate(b.Key)) continue;
                liste.Add(new LicensePlate
                {
                    name = b.Key,
                    texture = b.Value,
                    color = UnityEngine.Color.black,
                });
                neu++;
            }
            // Set even when nothing new was added, so this inventory is not processed again.
            eingefuegtIn = inv;
            MelonLogger.Msg(string.Format("Schilder: {0} eigene Vorlagen eingefuegt ({1} im Mod), jetzt {2}",
                neu, bilder.Count, liste.Count));
        }

        /// <summary>Vorlagenliste des Spiels, bis sie einmal gemeldet wurde.</summary>
        public static List<Dictionary<string, string>> VorlagenLesen()
        {
            if (vorlagenGemeldet) return null;
            var inv = Spiel.SpielInventar();
            if (inv == null) return null;
            EigeneEinfuegen();
            // Returns null until the mod templates sit in the current inventory, so the caller has
            // to ask again later.
            if (eingefuegtIn != inv) return null;                 // eigene Vorlagen fehlen noch - erneut versuchen
            var liste = inv.GetAllLicensePlates();
            if (liste == null || liste.Count == 0) return null;
            var ergebnis = new List<Dictionary<string, string>>();
            for (int i = 0; i < liste.Count; i++)
            {
                // The colour is sent as "#RRGGBB"; the mod's own templates are black, giving
                // "#000000".
                Color c = liste[i].color;
                ergebnis.Add(new Dictionary<string, string>
                {
                    ["name"] = liste[i].name,
                    ["farbe"] = "#" + UnityEngine.ColorUtility.ToHtmlStringRGB(c),
                });
            }
            return ergebnis;
        }

        public static void VorlagenGemeldet() { vorlagenGemeldet = true; }

        /// <summary>
        /// Datei im User-Data-Ordner, in der die Original-Vorlagen je Profil und Werksnummer stehen.
        /// </summary>
        private static string Pfad { get { return Path.Combine(MelonUtils.UserDataDirectory, "CMS21_Multiplayer_schilder.txt"); } }
        /// <summary>
        /// Key "profile|factory number"; value holds the front template and the rear template,
        /// either of which may be empty.
        /// </summary>
        private static Dictionary<string, string[]> original;                 // Profil|Werk -> Vorlagen vorne, hinten

        private static Dictionary<string, string[]> Original()
        {
            if (original != null) return original;
            original = new Dictionary<string, string[]>();
            try
            {
                if (File.Exists(Pfad))
                    foreach (var z in File.ReadAllLines(Pfad))
                    {
                        var f = z.Split('\t');
                        // A line must have exactly four tab-separated fields and a non-empty
                        // factory number; a later line with the same key overrides an earlier one.
                        // For example, "2\tAB123\tRuhrgebiet\t" gives key "2|AB123" with front
                        // "Ruhrgebiet" and an empty rear.
                        if (f.Length == 4 && f[1].Length > 0) original[f[0] + "|" + f[1]] = new[] { f[2], f[3] };
                    }
            }
            catch (Exception e) { MelonLogger.Warning("Schild-Vorlagen nicht lesbar: " + e.Message); }
            // If reading fails, the empty dictionary stays cached and the file is not read again
            // in this run.
            return original;
        }

        private static float naechste;

        public static void Tick()
        {
            if (Time.realtimeSinceStartup < naechste) return;
            // Runs at most every 5 s of real time.
            naechste = Time.realtimeSinceStartup + 5f;
            try { EigeneEinfuegen(); }
            catch (Exception e) { MelonLogger.Warning("Schild-Vorlagen einfuegen: " + e.Message); eingefuegtIn = Spiel.SpielInventar(); }

            if (!Spiel.InWerkstatt || !Funktionen.An("schilder")) return;
            var vorlagen = Original();
            int profil = Spiel.Profil();
            var merken = new List<string>();
            foreach (var a in Autos())
            {
                if (string.IsNullOrEmpty(a.Werk)) continue;
                string kennung = profil + "|" + a.Werk;
                // A car that already has an entry is skipped, so the first templates recorded for
                // it are kept.
                if (vorlagen.ContainsKey(kennung)) continue;
                // A side's template counts only while that side still shows the factory number; if
                // neither side does, nothing is saved and the car is checked again next time.
                string vorne = Gleich(a.Vorne, a.Werk) ? a.VorlageVorne : "";
                string hinten = Gleich(a.Hinten, a.Werk) ? a.VorlageHinten : "";
                if (vorne.Length == 0 && hinten.Length == 0) continue;
                vorlagen[kennung] = new[] { vorne, hinten };
                merken.Add(profil + "\t" + a.Werk + "\t" + vorne + "\t" + hinten);
                MelonLogger.Msg("Schilder: Original von " + a.Modell + " (" + a.Werk + ") gemerkt: vorne " + vorne + ", hinten " + hinten);
            }
            // The dictionary is already updated, so lines that fail to write are not retried in
            // this run.
            if (merken.Count > 0)
                try { File.AppendAllLines(Pfad, merken); }
                catch (Exception e) { MelonLogger.Warning("Schild-Vorlagen nicht gespeichert: " + e.Message); }
        }

        /// <summary>Vergleicht zwei Kennzeichen ohne Leerraum am Rand und ohne Groß-/Kleinschreibung.</summary>
        private static bool Gleich(string a, string b)
        {
            // Null counts as an empty string, so null equals "" and "  ".
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Die Kennzeichen aller geladenen Autos, nach Stellplatz sortiert.
        /// </summary>
        public static List<SchildAuto> Autos()
        {
            var gefunden = new List<SchildAuto>();
            foreach (var x in UnityEngine.Object.FindObjectsOfType(UnhollowerRuntimeLib.Il2CppType.Of<CarLoader>()))
            {
                var c = x.TryCast<CarLoader>();
                if (c == null || string.IsNullOrEmpty(c.carToLoad)) continue;
                var d = c.LicensePlatesData;
                // Cars without plate data are left out.
                if (d == null) continue;
                gefunden.Add(new SchildAuto
                {
                    Platz = c.placeNo,
                    Modell = c.carToLoad,
                    Name = Spiel.SpielAutoname(c.carToLoad),
                    Werk = (d.FactoryLicensePlateNumber ?? "").Trim(),
                    Vorne = d.LicensePlateNumberFront,
                    Hinten = d.LicensePlateNumberRear,
                    VorlageVorne = d.LicensePlateFrontTex ?? "",
                    VorlageHinten = d.LicensePlateRearTex ?? "",
                });
            }
            // Sorts by place; cars on the same place keep the order in which they were found.
            return gefunden.OrderBy(a => a.Platz).ToList();
        }

        /// <summary>
        /// Welche der beiden Vorlagen gilt: die vordere, wenn nur vorne das Werksschild steht,
        /// sonst die hintere.
        /// </summary>
        public static string EineVorlage(SchildAuto a, string[] v)
        {
            // v must have two elements; only "front shows the factory number and rear does not"
            // picks the front template, and every other case, including both sides matching, picks
            // the rear one.
            if (Gleich(a.Vorne, a.Werk) && !Gleich(a.Hinten, a.Werk)) return v[0];
            return v[1];
        }

        /// <summary>
        /// Die Original-Vorlagen eines Autos aus der Datei, sonst die aktuellen Vorlagen der
        /// Seiten mit Werksschild. Fehlt eine Seite, füllt die andere sie mit; fehlen beide,
        /// kommt die Standardvorlage.
        /// </summary>
        public static string[] OriginalVorlagen(SchildAuto a, out bool sicher)
        {
            string[] gemerkt;
            // Without a saved entry, both sides start empty.
            string[] v = Original().TryGetValue(Spiel.Profil() + "|" + a.Werk, out gemerkt) ? gemerkt : new[] { "", "" };
            // The saved template comes first; otherwise the current one is used, but only while
            // that side shows the factory number.
            string vorne = v[0].Length > 0 ? v[0] : (Gleich(a.Vorne, a.Werk) ? a.VorlageVorne : "");
            string hinten = v[1].Length > 0 ? v[1] : (Gleich(a.Hinten, a.Werk) ? a.VorlageHinten : "");
            // sicher is true only when both sides were found before any filling. For example,
            // saved ["", "Ruhrgebiet"] with a non-factory front gives sicher false and
            // "Ruhrgebiet" on both sides.
            sicher = vorne.Length > 0 && hinten.Length > 0;
            if (vorne.Length == 0) vorne = hinten;
            if (hinten.Length == 0) hinten = vorne;
            if (vorne.Length == 0) vorne = hinten = "Standard";
            return new[] { vorne, hinten };
        }

        /// <summary>
        /// Base price of one plate in CR.
        /// </summary>
        public const int GrundpreisEigenerText = 1000;

        /// <summary>
        /// Earliest unscaled time for the next attempt to read the discount.
        /// </summary>
        private static float rabattVersuchUm;

        /// <summary>
        /// 1.000 CR je Schild, minus dem Rabatt des Spiels. 0, solange der Rabatt nicht gelesen
        /// ist; dann wird höchstens alle 5 s ein neuer Versuch gemacht.
        /// </summary>
        public static int Preis
        {
            get
            {
                if (!Spiel.RabattGelesen)
                {
                    if (Time.unscaledTime < rabattVersuchUm) return 0;
                    rabattVersuchUm = Time.unscaledTime + 5f;
                    var k = Spiel.Katalog();
                    // An empty catalogue leaves the discount unread, and the price stays 0.
                    if (k.Count == 0) return 0;
                    // Reading the discount through the first catalogue entry is what sets
                    // RabattGelesen.
                    Spiel.SpielRabatt(k[0]);
                    if (!Spiel.RabattGelesen) return 0;
                }
                float f = Spiel.SpielRabatt(null);
                // f is used as a fraction, so f = 0.2 gives RoundToInt(1000 × 0.8) = 800.
                return UnityEngine.Mathf.RoundToInt(GrundpreisEigenerText * (1f - f));
            }
        }

        /// <summary>Fügt ein Schild je Vorlage ins Inventar. Nur in der Werkstatt.
        /// Rückgabe: Fehlertext oder null.</summary>
        public static string Kaufen(string text, params string[] vorlagen) { return Kaufen(text, 8, vorlagen); }
        /// <summary>Das Fertigungsschild: bis zu 20 Stellen.</summary>
        public static string KaufenOriginal(string werk, params string[] vorlagen) { return Kaufen(werk, 20, vorlagen); }

        /// <summary>
        /// max is 8 for a custom text and 20 for a factory number; one item is created for each
        /// template given.
        /// </summary>
        private static string Kaufen(string text, int max, string[] vorlagen)
        {
            int einzeln = Preis;
            // While the price is 0, buying is refused, so no plate can be had for free.
            if (einzeln <= 0) return "Den Preis eines Schilds kennt der Mod nicht - kaufen geht nicht.";
            // The whole order must be affordable up front, e.g. 800 × 2 templates = 1600.
            int preis = einzeln * vorlagen.Length;
            if (GlobalData.PlayerMoney < preis) return "Zu wenig Geld (" + TauschInfo.Geld(preis) + ").";
            var inv = Spiel.Inventar();
            if (inv == null) return "Kein Inventar - das geht nur in der Werkstatt.";
            string t = (text ?? "").Trim().ToUpperInvariant();
            // The text is trimmed and uppercased first, and its length is checked afterwards.
            if (t.Length == 0 || t.Length > max) return string.Format("Der Text muss 1 bis {0} Zeichen haben.", max);
            // Shorter texts are padded with spaces to 8, so "AB 1" becomes "AB 1    "; longer
            // factory numbers stay as they are.
            t = t.PadRight(8);
            int gekauft = 0;
            try   // ein Aufruf je Vorlage - jedes Schild traegt genau die Vorlage des Autos, an das es kommt
            {
                foreach (string vorlage in vorlagen)
                {
                    var i = new Item(TeilId);
                    i.MakeNewUID();
                    i.Condition = 1f;
                    // Uses the new item's own LPData if it has one, otherwise a fresh record.
                    var lp = i.LPData ?? new LPData();
                    lp.Name = vorlage;
                    lp.Custom = t;
                    i.LPData = lp;
                    inv.Add(i, false);
                    gekauft++;
                }
            }
            catch (Exception e) { MelonLogger.Warning("Schild kaufen: " + e); }
            // Charges only for the items actually added, e.g. 2 of 3 at 800 CR books -1600, with
            // the plural "Schilder".
            if (gekauft > 0) Spiel.GeldBuchen(-einzeln * gekauft, "kauf_teil", string.Format("{0} Schild{1} {2}", gekauft, gekauft > 1 ? "er" : "", t.Trim()));
            MelonLogger.Msg(string.Format("Schilder: {0} gekauft, '{1}' ({2}), je {3} CR", gekauft, t.Trim(), string.Join(", ", vorlagen), einzeln));
            // Saves only when something was bought; a failed save is reported even though the
            // items and the charge stay.
            if (gekauft > 0 && !Spiel.Speichern()) return "Gekauft, aber Speichern ging nicht - bitte im Spiel speichern.";
            // Returns null only when every template produced an item.
            return gekauft != vorlagen.Length ? string.Format("Nur {0} von {1} Schildern ins Inventar gekommen - siehe Log.", gekauft, vorlagen.Length) : null;
        }
    }
}
