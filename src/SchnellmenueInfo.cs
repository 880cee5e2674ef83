/*
 * Holds the JSON shapes behind the quick menu and the employee feature: favourites, templates and
 * scripts of steps, plus the employee's status, log and wage booking. Lists and dictionaries start
 * out empty, and several numeric fields have defaults, so keys missing from the JSON fall back to
 * usable values. SchrittInfo and VorlageInfo each offer a Wert lookup that returns a
 * caller-supplied default instead of throwing.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace CMS21_Multiplayer
{
    internal class SchnellmenueInfo
    {
        [JsonProperty("favoriten")]
        public List<string> Favoriten = new List<string>();

        [JsonProperty("vorlagen")]
        public List<VorlageInfo> Vorlagen = new List<VorlageInfo>();

        /// <summary>
        /// The JSON key is spelled "schripts", and it must match exactly for the list to be filled.
        /// </summary>
        [JsonProperty("schripts")]
        public List<SchriptInfo> Schripts = new List<SchriptInfo>();
    }

    internal class SchriptInfo
    {
        [JsonProperty("id")]
        public int Id;

        [JsonProperty("name")]
        public string Name;

        [JsonProperty("budget")]
        public int Budget;

        /// <summary>
        /// Defaults to empty, so a script with no steps enumerates as zero steps.
        /// </summary>
        [JsonProperty("schritte")]
        public List<SchrittInfo> Schritte = new List<SchrittInfo>();
    }

    internal class AngestellterStand
    {
        [JsonProperty("angestellter")]
        public AngestellterInfo Angestellter;

        [JsonProperty("schripts")]
        public List<SchriptInfo> Schripts = new List<SchriptInfo>();

        [JsonProperty("protokoll")]
        public List<AngestelltenZeile> Protokoll = new List<AngestelltenZeile>();

        [JsonProperty("heute")]
        public string Heute;

        [JsonProperty("lohn_faellig")]
        public bool LohnFaellig;

        [JsonProperty("aufgestiegen")]
        public string Aufgestiegen;

        [JsonProperty("namen")]
        public List<string> Namen = new List<string>();
    }

    internal class AngestellterInfo
    {
        [JsonProperty("name")]
        public string Name;

        [JsonProperty("stufe")]
        public int Stufe;

        [JsonProperty("stufe_name")]
        public string StufeName;

        [JsonProperty("lohn")]
        public int Lohn;

        [JsonProperty("fehler_prozent")]
        public int FehlerProzent;

        [JsonProperty("handgriffe")]
        public int Handgriffe;

        /// <summary>
        /// Nullable, so an absent value for the next level or for the assigned script stays null
        /// instead of becoming 0.
        /// </summary>
        [JsonProperty("naechste_stufe_ab")]
        public int? NaechsteStufeAb;

        [JsonProperty("schript_id")]
        public int? SchriptId;

        [JsonProperty("lohn_tag")]
        public string LohnTag;

        /// <summary>
        /// Used when the JSON omits these keys: an interval of 6 and a slot of 3.
        /// </summary>
        [JsonProperty("takt_s")]
        public int TaktS = 6;

        [JsonProperty("platz")]
        public int Platz = 3;
    }

    internal class AngestelltenZeile
    {
        [JsonProperty("art")]
        public string Art;

        [JsonProperty("text")]
        public string Text;

        [JsonProperty("am")]
        public string Am;
    }

    internal class LohnInfo
    {
        [JsonProperty("buchen")]
        public bool Buchen;

        [JsonProperty("betrag")]
        public int Betrag;

        [JsonProperty("tag")]
        public string Tag;
    }

    internal class SchrittInfo
    {
        [JsonProperty("art")]
        public string Art;

        [JsonProperty("werte")]
        public Dictionary<string, int> Werte = new Dictionary<string, int>();

        /// <summary>
        /// Returns the stored value when Werte holds the exact key and falls back to vorgabe
        /// otherwise; with Werte {"menge":5}, Wert("menge",1) gives 5 and Wert("preis",1) gives 1.
        /// </summary>
        public int Wert(string name, int vorgabe)
        {
            // The null check covers a JSON "werte" of null, which would replace the initialized
            // dictionary.
            return Werte != null && Werte.TryGetValue(name, out int wert) ? wert : vorgabe;
        }
    }

    internal class VorlageInfo
    {
        [JsonProperty("id")]
        public string Id;

        [JsonProperty("aktion")]
        public string Aktion;

        [JsonProperty("titel")]
        public string Titel;

        [JsonProperty("werte")]
        public Dictionary<string, int> Werte = new Dictionary<string, int>();

        /// <summary>
        /// Behaves the same way as SchrittInfo.Wert: a missing key or a null dictionary yields
        /// vorgabe.
        /// </summary>
        public int Wert(string name, int vorgabe)
        {
            return Werte != null && Werte.TryGetValue(name, out int wert) ? wert : vorgabe;
        }
    }

    internal class ReparaturRegel
    {
        /// <summary>
        /// Defaults to 80 when the key is absent.
        /// </summary>
        [JsonProperty("treffer")]
        public float Treffer = 80f;
    }

    internal class VerwertungAnteile
    {
        /// <summary>
        /// Defaults to a bonus of 10 and a gross share of 5 when the keys are absent.
        /// </summary>
        [JsonProperty("bonus")]
        public float Bonus = 10f;

        [JsonProperty("gross")]
        public float Gross = 5f;
    }
}
