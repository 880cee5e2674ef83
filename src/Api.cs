/*
 * Plain data classes whose fields Newtonsoft.Json maps to lowercase or snake_case JSON keys
 * through JsonProperty attributes: a player's own info, race rooms with their drivers and results,
 * position updates of other drivers and the player's car data. LiveListe holds LiveRaumInfo
 * entries, which hold LiveFahrerInfo and LiveErgebnis, and LivePosAntwort holds LiveAnderer and
 * LiveErgebnis. ApiFehler is an exception that pairs a message with an integer status.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CMS21_Multiplayer
{
    // Info des eigenen Spielers.
    internal class Ich
    {
        [JsonProperty("name")] public string Name;
        [JsonProperty("mitspieler")] public List<string> Mitspieler;
        [JsonProperty("online")] public List<string> Online;
        /// <summary>
        /// Maps each string key to its own list of names; a missing key leaves the field null.
        /// </summary>
        [JsonProperty("ohne")] public Dictionary<string, List<string>> Ohne;
        [JsonProperty("selten")] public List<string> Selten;
    }

    internal class LiveFahrerInfo
    {
        [JsonProperty("name")] public string Name;
        [JsonProperty("bereit")] public bool Bereit;
        [JsonProperty("modell")] public string Modell;
        [JsonProperty("autoname")] public string Autoname;
        [JsonProperty("auto_nr")] public int AutoNr;
        [JsonProperty("runde")] public int Runde;
        /// <summary>
        /// Nullable so that a missing or null JSON value reads as null and stays distinct from 0.
        /// </summary>
        [JsonProperty("ziel_ms")] public long? ZielMs;
        [JsonProperty("raus")] public string Raus;
        [JsonProperty("auf_strecke")] public bool AufStrecke;
    }

    internal class LiveErgebnis
    {
        [JsonProperty("platz")] public int? Platz;
        [JsonProperty("name")] public string Name;
        [JsonProperty("zeit_ms")] public long? ZeitMs;
        [JsonProperty("raus")] public string Raus;
    }

    // Ein Raum aus der Raumliste.
    internal class LiveRaumInfo
    {
        [JsonProperty("id")] public long Id;
        [JsonProperty("anleger")] public string Anleger;
        [JsonProperty("strecke")] public string Strecke;
        [JsonProperty("streckenname")] public string Streckenname;
        [JsonProperty("runden")] public int Runden;
        [JsonProperty("plaetze")] public int Plaetze;
        [JsonProperty("eingeladen")] public List<string> Eingeladen;
        /// <summary>
        /// Starts as an empty list, so a room whose JSON lacks "fahrer" still has a non-null list,
        /// unlike Eingeladen and Ergebnis, which stay null when absent.
        /// </summary>
        [JsonProperty("fahrer")] public List<LiveFahrerInfo> Fahrer = new List<LiveFahrerInfo>();
        [JsonProperty("ergebnis")] public List<LiveErgebnis> Ergebnis;
        [JsonProperty("zustand")] public string Zustand;
        /// <summary>
        /// Nullable, unlike the non-nullable Id and Runden, which read as 0 when their keys are
        /// missing.
        /// </summary>
        [JsonProperty("start_ms")] public long? StartMs;
        [JsonProperty("ich_drin")] public bool IchDrin;
    }

    internal class LiveListe
    {
        [JsonProperty("serverzeit_ms")] public long ServerzeitMs;
        [JsonProperty("raeume")] public List<LiveRaumInfo> Raeume = new List<LiveRaumInfo>();
    }

    // Ein anderer Fahrer der laufenden Runde.
    internal class LiveAnderer
    {
        [JsonProperty("name")] public string Name;
        /// <summary>
        /// The array length is not fixed by the type, so a reader must check it before indexing.
        /// </summary>
        [JsonProperty("p")] public float[] P; // Position
        [JsonProperty("r")] public float[] R; // Rotation
        [JsonProperty("t")] public long T;
        [JsonProperty("runde")] public int Runde;
        [JsonProperty("alter_ms")] public long AlterMs;
        [JsonProperty("haengt")] public bool Haengt;
        [JsonProperty("auto_nr")] public int AutoNr;
        [JsonProperty("ziel_ms")] public long? ZielMs;
        [JsonProperty("raus")] public string Raus;
    }

    internal class LivePosAntwort
    {
        [JsonProperty("zustand")] public string Zustand;
        [JsonProperty("serverzeit_ms")] public long ServerzeitMs;
        [JsonProperty("start_ms")] public long? StartMs;
        [JsonProperty("raus")] public string Raus;
        [JsonProperty("ergebnis")] public List<LiveErgebnis> Ergebnis;
        /// <summary>
        /// Initialized like Fahrer, so a reply without "andere" gives an empty list instead of
        /// null.
        /// </summary>
        [JsonProperty("andere")] public List<LiveAnderer> Andere = new List<LiveAnderer>();
    }

    // Die eigenen Autodaten.
    internal class LiveAutoInfo
    {
        [JsonProperty("name")] public string Name;
        [JsonProperty("modell")] public string Modell;
        [JsonProperty("autoname")] public string Autoname;
        [JsonProperty("auto_nr")] public int AutoNr;
        [JsonProperty("save_version")] public int? SaveVersion;
        [JsonProperty("auto_daten")] public string AutoDaten;
    }

    /// <summary>
    /// Fehler einer API-Anfrage mit ihrem <see cref="Status"/>.
    /// </summary>
    internal class ApiFehler : Exception
    {
        /// <summary>
        /// Readonly, so it can only be set by the constructor.
        /// </summary>
        public readonly int Status;

        /// <summary>
        /// The message goes to the Exception base and becomes Message, while the status is kept
        /// separately in Status.
        /// </summary>
        public ApiFehler(int status, string meldung) : base(meldung)
        {
            Status = status;
        }
    }
}
