/*
 * Holds the JSON shape of the shared settings. Defaults on several fields take effect whenever the
 * JSON leaves that key out.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace CMS21_Multiplayer
{
    internal class EinstellungenInfo
    {
        [JsonProperty("funktionen")]
        public Dictionary<string, bool> Funktionen;

        [JsonProperty("verwertung")]
        public VerwertungAnteile Verwertung;

        [JsonProperty("reparatur")]
        public ReparaturRegel Reparatur;

        /// <summary>
        /// Nullable, so an absent or null limit stays distinguishable from a limit of 0.
        /// </summary>
        [JsonProperty("geld_limit_tag")]
        public int? GeldLimitTag;

        [JsonProperty("geld_heute")]
        public int GeldHeute;

        [JsonProperty("verschleiss")]
        public bool Verschleiss;

        [JsonProperty("schnellmenue")]
        public SchnellmenueInfo Schnellmenue;

        /// <summary>
        /// When the key is missing these initializers stay in place: a window size of 1, a sync
        /// interval of 30, both permissions true and a race stake cap of 10000.
        /// </summary>
        [JsonProperty("fenster_groesse")]
        public float FensterGroesse = 1f;

        [JsonProperty("abgleich_takt")]
        public int AbgleichTakt = 30;

        [JsonProperty("darf_autos")]
        public bool DarfAutos = true;

        [JsonProperty("darf_geld")]
        public bool DarfGeld = true;

        [JsonProperty("rennen_einsatz_max")]
        public int RennenEinsatzMax = 10000;
    }
}
