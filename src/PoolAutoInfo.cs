/*
 * Extends the job record with the fields of a pooled car: its owner, its driver, the due state and
 * the markers for the copy and template exchange.
 */
using Newtonsoft.Json;

namespace CMS21_Multiplayer
{
    /// <summary>
    /// Because it derives from AuftragInfo, every job key is read into the same object along with
    /// these fields.
    /// </summary>
    internal class PoolAutoInfo : AuftragInfo
    {
        [JsonProperty("besitzer")]
        public string Besitzer;

        [JsonProperty("fahrer")]
        public string Fahrer;

        /// <summary>
        /// These keys repeat the names in LeiheInfo, but they are declared separately on this class
        /// and have no local-time helpers.
        /// </summary>
        [JsonProperty("faellig_am")]
        public string FaelligAm;

        [JsonProperty("faellig")]
        public bool Faellig;

        [JsonProperty("kopie_angekommen")]
        public bool KopieAngekommen;

        [JsonProperty("kopie_tausch")]
        public string KopieTausch;

        [JsonProperty("vorlage_tausch")]
        public string VorlageTausch;
    }
}
