/*
 * Holds the JSON shape of a job as Newtonsoft.Json reads it, mapping each snake_case key onto a
 * field through its JsonProperty attribute. AuftragInfo carries the job, and its nested
 * AuftragAuto carries the car. Two computed members answer common questions without touching the
 * raw fields: whether an action is allowed right now, and what display name the car has. LeiheInfo
 * and PoolAutoInfo derive from AuftragInfo, so they read these same keys as well.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;

namespace CMS21_Multiplayer
{
    internal class AuftragInfo
    {
        [JsonProperty("id")]
        public string Id;

        [JsonProperty("status")]
        public string Status;

        [JsonProperty("auftraggeber")]
        public string Auftraggeber;

        [JsonProperty("reparierer")]
        public string Reparierer;

        [JsonProperty("preis")]
        public int Preis;

        [JsonProperty("aufgaben")]
        public List<string> Aufgaben;

        [JsonProperty("notiz")]
        public string Notiz;

        [JsonProperty("reklamation")]
        public string Reklamation;

        [JsonProperty("reklamationen")]
        public int Reklamationen;

        [JsonProperty("schritt")]
        public string Schritt;

        [JsonProperty("schritt_tausch")]
        public string SchrittTausch;

        [JsonProperty("auto")]
        public AuftragAuto Auto;

        [JsonProperty("auto_bei")]
        public string AutoBei;

        [JsonProperty("auto_tausch")]
        public string AutoTausch;

        [JsonProperty("geld_tausch")]
        public string GeldTausch;

        /// <summary>
        /// Stays null when the key is absent, because the field has no initializer; DarfJetzt
        /// guards against this.
        /// </summary>
        [JsonProperty("darf")]
        public List<string> Darf;

        [JsonProperty("entfernen")]
        public bool Entfernen;

        [JsonProperty("erstellt_am")]
        public string ErstelltAm;

        /// <summary>
        /// Returns true only when Darf exists and holds exactly this string, compared
        /// case-sensitively by List.Contains; a null list means no action is allowed.
        /// </summary>
        public bool DarfJetzt(string aktion)
        {
            return Darf != null && Darf.Contains(aktion);
        }

        /// <summary>
        /// Takes the first non-null value among Auto.Name, Auto.TeilId and the literal "Auto"; for
        /// example, a null Name with TeilId "x" gives "x", and a missing Auto gives "Auto".
        /// </summary>
        public string Autoname => Auto?.Name ?? Auto?.TeilId ?? "Auto";
    }

    internal class AuftragAuto
    {
        [JsonProperty("teil_id")]
        public string TeilId;

        [JsonProperty("name")]
        public string Name;

        [JsonProperty("angaben")]
        public List<List<string>> Angaben;

        /// <summary>
        /// These are nullable so that an absent or null key can be told apart from an explicit 0.
        /// </summary>
        [JsonProperty("stufe")]
        public int? Stufe;

        [JsonProperty("config")]
        public int? Config;

        [JsonProperty("save_version")]
        public int SaveVersion;

        [JsonProperty("kennzeichen")]
        public string Kennzeichen;

        /// <summary>
        /// Workshop bay the car is to be taken from; 0 when the host sends none.
        /// </summary>
        [JsonProperty("stellplatz")]
        public int Stellplatz;
    }
}
