/*
 * Holds the JSON shape of one auction entry, with each key mapped onto a field for Newtonsoft.Json
 * deserialization.
 */
using Newtonsoft.Json;

namespace CMS21_Multiplayer
{
    internal class AuktionInfo
    {
        [JsonProperty("id")]
        public string Id;

        [JsonProperty("tausch_id")]
        public string TauschId;

        [JsonProperty("name")]
        public string Name;

        [JsonProperty("teil_id")]
        public string TeilId;

        [JsonProperty("kennzeichen")]
        public string Kennzeichen;

        [JsonProperty("status")]
        public string Status;

        /// <summary>
        /// Stays null when the key is absent or null, unlike the plain int Schritt, which falls
        /// back to 0.
        /// </summary>
        [JsonProperty("startgebot")]
        public int? Startgebot;

        [JsonProperty("schritt")]
        public int Schritt;

        [JsonProperty("erstellt_am")]
        public string ErstelltAm;

        [JsonProperty("gebote_ab")]
        public string GeboteAb;

        [JsonProperty("gebote_laufen")]
        public bool GeboteLaufen;

        [JsonProperty("darf_zurueckziehen")]
        public bool DarfZurueckziehen;

        [JsonProperty("zuschlag_am")]
        public string ZuschlagAm;

        /// <summary>
        /// Nullable, so an auction with no final price comes through as null rather than 0.
        /// </summary>
        [JsonProperty("endpreis")]
        public int? Endpreis;
    }
}
