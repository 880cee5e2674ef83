/*
 * Holds the JSON shape of a branch: its state, its price and its interval. The branch holds a list
 * of FilialeLieferung deliveries, each of which keeps its payload as an untyped JObject.
 */
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CMS21_Multiplayer
{
    internal class FilialeLieferung
    {
        [JsonProperty("id")]
        public string Id;

        [JsonProperty("betrieb")]
        public string Betrieb;

        [JsonProperty("ereignis")]
        public string Ereignis;

        /// <summary>
        /// Kept as a raw JObject, so its keys are not checked during deserialization and callers
        /// read them by name.
        /// </summary>
        [JsonProperty("daten")]
        public JObject Daten;

        [JsonProperty("bereit_am")]
        public string BereitAm;

        [JsonProperty("bereit")]
        public bool Bereit;
    }

    internal class FilialeInfo
    {
        [JsonProperty("art")]
        public string Art;

        [JsonProperty("name")]
        public string Name;

        [JsonProperty("text")]
        public string Text;

        [JsonProperty("offen")]
        public bool Offen;

        [JsonProperty("stufe")]
        public int Stufe;

        /// <summary>
        /// Nullable long, so an absent price is null rather than 0.
        /// </summary>
        [JsonProperty("preis")]
        public long? Preis;

        [JsonProperty("takt_h")]
        public int TaktH;

        [JsonProperty("naechste_am")]
        public string NaechsteAm;

        [JsonProperty("zahlt")]
        public bool Zahlt;

        /// <summary>
        /// Defaults to an empty list, so a branch without deliveries in the JSON still enumerates
        /// safely.
        /// </summary>
        [JsonProperty("lieferungen")]
        public List<FilialeLieferung> Lieferungen = new List<FilialeLieferung>();
    }
}
