/*
 * Holds the JSON shape of the part wish lists: WunschInfo is one requested part with its quantity
 * and car, and WuenscheInfo splits the wishes into the player's own and everyone else's.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace CMS21_Multiplayer
{
    internal class WunschInfo
    {
        [JsonProperty("id")]
        public long Id;

        [JsonProperty("spieler")]
        public string Spieler;

        [JsonProperty("teil_id")]
        public string TeilId;

        [JsonProperty("name")]
        public string Name;

        [JsonProperty("menge")]
        public int Menge;

        [JsonProperty("auto")]
        public string Auto;
    }

    internal class WuenscheInfo
    {
        /// <summary>
        /// Both lists default to empty, so a missing key still yields a list that is safe to
        /// enumerate.
        /// </summary>
        [JsonProperty("meine")]
        public List<WunschInfo> Meine = new List<WunschInfo>();

        [JsonProperty("andere")]
        public List<WunschInfo> Andere = new List<WunschInfo>();
    }
}
