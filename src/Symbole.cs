/*
 * Maps German button captions to Material Symbols icon names and supplies those icons as textures.
 * Fuer turns a caption into an icon name, caching each answer, and Suchen does the matching. Bild
 * turns the name into a Texture2D. On its first call, Bild loads every embedded resource under
 * "Symbol/" in one pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using MelonLoader;
using UnhollowerBaseLib;
using UnityEngine;

namespace CMS21_Multiplayer
{
    /// Passende Materialsymbole zu den Schaltern.
    /// Heisst ein Schalter etwa "Auktion starten", steht "gavel" da.
    internal static class Symbole
    {
        /// <summary>
        /// Two-word phrases, checked before the single-word table, so "neu laden" gives refresh
        /// rather than the add that "neu" alone would give.
        /// </summary>
        static readonly Dictionary<string, string> ZweiWorte = new Dictionary<string, string>
        {
            ["in arbeit"] = "hourglass_top", ["in den"] = "local_offer", ["ins inventar"] = "inventory_2",
            ["neu laden"] = "refresh", ["korb leeren"] = "remove_shopping_cart", ["konto anlegen"] = "account_balance",
        };

        /// <summary>
        /// Keyed by the first word of the lowercased caption only; later words are not looked up
        /// here.
        /// </summary>
        static readonly Dictionary<string, string> Wort = new Dictionary<string, string>
        {
            ["geben"] = "local_offer", ["anbieten"] = "local_offer", ["laufend"] = "timer", ["versteigerungen"] = "gavel",
            ["leihgaben"] = "handshake", ["reparatur"] = "build", ["invest"] = "account_balance", ["börse"] = "dashboard",
            ["weggeben"] = "local_offer", ["post"] = "mail", ["unterwegs"] = "outbox", ["geld"] = "attach_money",
            ["regal"] = "shelves", ["gesucht"] = "search", ["suche"] = "search", ["einkauf"] = "shopping_cart",
            ["einkaufsliste"] = "list_alt", ["motorbau"] = "construction", ["lager"] = "warehouse", ["reparieren"] = "build",
            ["verwerten"] = "recycling", ["schilder"] = "badge", ["kosten"] = "receipt_long", ["parkhaus"] = "local_parking",
            ["brett"] = "dashboard", ["erteilen"] = "post_add", ["meine"] = "person", ["rennen"] = "flag", ["leihen"] = "handshake",
            ["verleihen"] = "handshake", ["fälle"] = "medical_services", ["auktion"] = "gavel", ["versteigern"] = "gavel",
            ["bau"] = "precision_manufacturing", ["geist"] = "history", ["herausforderungen"] = "emoji_events",
            ["herausfordern"] = "emoji_events", ["pokal"] = "emoji_events", ["live"] = "sensors", ["tuning"] = "tune",
            ["pool"] = "directions_car", ["grip"] = "tire_repair", ["getriebe"] = "speed", ["vergleich"] = "compare_arrows",
            ["einstellungen"] = "settings", ["workshop"] = "download", ["abonnieren"] = "download", ["löschen"] = "delete",
            ["zurück"] = "arrow_back", ["nein"] = "close", ["schliessen"] = "close", ["senden"] = "send",
            ["prüfen"] = "fact_check", ["umbenennen"] = "edit", ["hinzufügen"] = "add", ["neu"] = "add",
            ["fertig"] = "done_all", ["abliefern"] = "done_all", ["aufgeben"] = "cancel", ["zurückholen"] = "undo",
            ["zuruecksetzen"] = "undo", ["einzahlen"] = "savings", ["abheben"] = "savings", ["überweisen"] = "savings",
        };

        /// Zu einem Schalter: der Name eines Materialsymbols, oder null.
        public static string Fuer(string text)
        {
            // Null or empty captions are not cached and give no icon.
            if (string.IsNullOrEmpty(text)) return null;
            // Misses are cached as null too, so a caption without an icon is also only searched
            // once.
            if (gemerkt.TryGetValue(text, out var s)) return s;
            // Crude size cap: once more than 2000 captions are cached, the whole cache is dropped
            // and refilled from scratch.
            if (gemerkt.Count > 2000) gemerkt.Clear();
            return gemerkt[text] = Suchen(text);
        }

        static string Suchen(string text)
        {
            // Example: "Auktion starten" becomes "auktion starten", splits into ["auktion",
            // "starten"], misses ZweiWorte, and hits Wort["auktion"], giving gavel.
            string k = text.Trim().ToLowerInvariant();
            if (k.StartsWith("<")) return "arrow_back";  // Zurueck
            if (k == "ja" || k.StartsWith("ja,")) return "check";
            // Splitting on '(' ':' ',' as well makes "Post (3)" or "Geld: 500" match on their
            // first word.
            var w = k.Split(new[] { ' ', '(', ':', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return null;
            if (w.Length > 1 && ZweiWorte.TryGetValue(w[0] + " " + w[1], out var z)) return z;
            if (Wort.TryGetValue(w[0], out var s)) return s;
            // Substring fallbacks for captions whose first word is unknown; for example, "Teile
            // kaufen" gives shopping_cart.
            if (k.Contains("kaufen")) return "shopping_cart";
            if (k.Contains("einlagern")) return "warehouse";
            return null;
        }

        /// <summary>
        /// Stays null until the first Bild call. After that it is never reloaded, even if loading
        /// found nothing.
        /// </summary>
        static Dictionary<string, Texture2D> bilder;

        /// Das Materialsymbol als Bild, oder null.
        public static Texture2D Bild(string name)
        {
            if (name == null) return null;
            if (bilder == null) bilder = Lade();
            return bilder.TryGetValue(name, out var b) ? b : null;
        }

        /// <summary>
        /// Builds the name-to-texture table from the executing assembly's embedded resources. A
        /// resource that fails to read or decode is logged or skipped, and the rest still load.
        /// </summary>
        static Dictionary<string, Texture2D> Lade()
        {
            var alle = new Dictionary<string, Texture2D>();
            var roh = Assembly.GetExecutingAssembly();
            foreach (var name in roh.GetManifestResourceNames())
            {
                if (!name.StartsWith("Symbol/")) continue;
                try
                {
                    byte[] daten;
                    using (var quelle = roh.GetManifestResourceStream(name))
                    using (var speicher = new MemoryStream())
                    {
                        quelle.CopyTo(speicher);
                        daten = speicher.ToArray();
                    }
                    // The 2x2 size is only a placeholder; LoadImage resizes the texture to the
                    // decoded image.
                    var tex = new Texture2D(2, 2);
                    if (!Il2CppImageConversionManager.LoadImage(tex, daten)) continue;
                    // Keeps Unity's unused-asset cleanup from destroying textures held only in
                    // this dictionary.
                    tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    // The key is the bare file name, so "Symbol/gavel.png" is stored as "gavel",
                    // matching the names Fuer returns.
                    alle[Path.GetFileNameWithoutExtension(name.Substring("Symbol/".Length))] = tex;
                }
                catch (Exception e) { MelonLogger.Warning("Symbol " + name + ": " + e.Message); }
            }
            MelonLogger.Msg($"Symbole: {alle.Count} geladen");
            return alle;
        }

        static readonly Dictionary<string, string> gemerkt = new Dictionary<string, string>();
    }
}
