/*
 * Holds the JSON shape of the scrap market. Each SchrottAngebot keeps its car description as a raw
 * JObject and exposes model, name and rarity through computed properties. SchrotthandelInfo groups
 * the open offers and the bought offers together with a car cap.
 */
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CMS21_Multiplayer
{
    internal class SchrottAngebot
    {
        [JsonProperty("id")]
        public string Id;

        [JsonProperty("art")]
        public string Art;

        /// <summary>
        /// Left untyped; the model, name and rarity properties below read keys from it on demand.
        /// </summary>
        [JsonProperty("daten")]
        public JObject Daten;

        [JsonProperty("preis")]
        public int Preis;

        [JsonProperty("verfaellt_am")]
        public string VerfaelltAm;

        [JsonProperty("status")]
        public string Status;

        [JsonProperty("meins")]
        public bool Meins;

        [JsonProperty("dlc_fehlt")]
        public bool DlcFehlt;

        /// <summary>
        /// Who receives the price; null sends it to nobody in particular (the shop).
        /// </summary>
        [JsonProperty("anbieter")]
        public string Anbieter;

        /// <summary>
        /// Gives null when Daten is null or has no "modell" key.
        /// </summary>
        public string Modell => (string)Daten?["modell"];
        /// <summary>
        /// Falls back to the model when "name" is missing or null.
        /// </summary>
        public string Name => (string)Daten?["name"] ?? Modell;
        /// <summary>
        /// True only when "selten" holds true; a missing key, a null value or a null Daten all give
        /// false.
        /// </summary>
        public bool Selten => (bool?)Daten?["selten"] == true;
    }

    internal class SchrotthandelInfo
    {
        [JsonProperty("naechste_am")]
        public string NaechsteAm;

        [JsonProperty("angebote")]
        public List<SchrottAngebot> Angebote = new List<SchrottAngebot>();

        [JsonProperty("gekauft")]
        public List<SchrottAngebot> Gekauft = new List<SchrottAngebot>();

        /// <summary>
        /// Defaults to 3 when the key is absent.
        /// </summary>
        [JsonProperty("max_autos")]
        public int MaxAutos = 3;

        /// <summary>
        /// TauschInfo is defined elsewhere, and this field stays null when the key is absent.
        /// </summary>
        [JsonProperty("tausch")]
        public TauschInfo Tausch;
    }
}
