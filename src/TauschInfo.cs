/*
 * Holds one exchange record mapped to JSON through snake_case keys and builds its display texts.
 * Art decides the kind: money, scraps points or car, with anything else treated as a part.
 * Anzeige, AutoName and PreisText read that choice together with Betrag, Zustand, Angaben and
 * Preis. Nullable fields stay null when their key is absent, and the texts then fall back to 0 or
 * leave the value out.
 */
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace CMS21_Multiplayer
{
    internal class TauschInfo
    {
        [JsonProperty("id")] public string Id;
        [JsonProperty("art")] public string Art;          // car / money / scraps / sonst ein Teil
        [JsonProperty("teil_id")] public string TeilId;
        [JsonProperty("name")] public string Name;
        [JsonProperty("zustand")] public float? Zustand;
        [JsonProperty("quelle_uid")] public long? QuelleUid;
        [JsonProperty("betrag")] public int? Betrag;
        [JsonProperty("save_version")] public int SaveVersion;
        [JsonProperty("spielversion")] public string Spielversion;
        [JsonProperty("stufe")] public int? Stufe;
        [JsonProperty("config")] public int? Config;
        [JsonProperty("preis")] public int? Preis;
        [JsonProperty("status")] public string Status;
        [JsonProperty("von")] public string Von;
        [JsonProperty("an")] public string An;
        [JsonProperty("daten")] public string Daten;
        [JsonProperty("teile")] public List<string> Teile;
        [JsonProperty("angaben")] public List<List<string>> Angaben;
        [JsonProperty("laeuft_ab_am")] public string LaeuftAbAm;
        [JsonProperty("konto_id")] public long? KontoId;
        [JsonProperty("herausforderung_id")] public long? HerausforderungId;
        [JsonProperty("auftrag_id")] public string AuftragId;

        // Hoechstbetrag einer Geldbuchung; groessere Betraege gehen in Teilen
        public const int MaxGeld = 1000000;

        public bool IstGeld => Art == "money";
        public bool IstPunkte => Art == "scraps";
        public bool IstAuto => Art == "car";
        // Kauf oder geschenkt: Preis größer 0 = Kauf
        public bool Verkauf => Preis.GetValueOrDefault() > 0;
        /// <summary>
        /// True only for a car whose Angaben holds an entry starting with "Teile" then "nur
        /// Karosserie"; null and too-short entries are skipped.
        /// </summary>
        public bool NurKarosserie => IstAuto && Angaben != null && Angaben.Any(a => a != null && a.Count > 1 && a[0] == "Teile" && a[1] == "nur Karosserie");
        public string AutoName => NurKarosserie ? Name + " (Karosserie)" : Name;

        public string Anzeige
        {
            get
            {
                // Geld writes invariant thousands commas and then swaps them for apostrophes, so
                // 1234567 becomes "1'234'567 CR"; a missing Betrag counts as 0.
                if (IstGeld) return Geld(Betrag ?? 0);
                if (IstPunkte) return $"{Betrag ?? 0} Aufwertungspunkte";
                if (IstAuto) return "Auto " + AutoName;
                // Zustand is a fraction: Name "Kolben" with 0.873 gives "Kolben 87%"; without
                // Zustand, Trim drops the trailing space.
                return (Name + " " + (Zustand.HasValue ? $"{Zustand.Value * 100f:0}%" : "")).Trim();
            }
        }
        /// <summary>
        /// Preis.Value is read only when Verkauf holds, which needs Preis above 0, so it is never
        /// null here.
        /// </summary>
        public string PreisText => Verkauf ? $"kostet {Geld(Preis.Value)}" : "geschenkt";
        public static string Ziel(string an) => string.IsNullOrEmpty(an) ? "in den Shop" : "an " + an;
        // Tausender mit Hochkomma (Schweizer Art), nie mit dem Punkt (der Dezimalpunkt bliebe offen)
        public static string Geld(long betrag) => betrag.ToString("#,0", CultureInfo.InvariantCulture).Replace(",", "'") + " CR";
    }
}
