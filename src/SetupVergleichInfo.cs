/*
 * Two data classes that Newtonsoft.Json fills from JSON using the snake_case keys in their
 * JsonProperty attributes. The outer class is a comparison summary with a flag, a total and a list
 * of setup entries, and each entry holds numbers, texts and a player list.
 */
using HarmonyLib;
using Newtonsoft.Json;
using System.Collections.Generic;
using UnityEngine;

namespace CMS21_Multiplayer
{
    internal class SetupEintrag
    {
        [JsonProperty("achse")] public float Achse;
        [JsonProperty("ps")] public int Ps;
        [JsonProperty("runden")] public int Runden;
        [JsonProperty("andere")] public int Andere;
        [JsonProperty("beste_ms")] public long BesteMs;
        [JsonProperty("median_ms")] public long MedianMs;
        [JsonProperty("b0_100")] public float B0_100;
        [JsonProperty("b100_200")] public float B100_200;
        [JsonProperty("vmax")] public int VMax;
        /// <summary>
        /// The string and list fields start as empty values, so a key absent from the JSON leaves
        /// them empty instead of null.
        /// </summary>
        [JsonProperty("modell")] public string Modell = "";
        [JsonProperty("autoname")] public string Autoname = "";
        [JsonProperty("spieler")] public List<string> Spieler = new List<string>();
        [JsonProperty("gaenge")] public string Gaenge = "";
        [JsonProperty("reifen_vorn")] public string ReifenVorn = "";
        [JsonProperty("reifen_hinten")] public string ReifenHinten = "";
        [JsonProperty("schaltung")] public string Schaltung = "";
        [JsonProperty("antrieb")] public string Antrieb = "";
        [JsonProperty("vmax_grenze")] public string VMaxGrenze = "";
    }
    internal class SetupVergleichInfo
    {
        [JsonProperty("nur_modell")] public bool NurModell;
        [JsonProperty("gesamt")] public int Gesamt;
        /// <summary>
        /// Starts empty, so code walking the list needs no null check when the key is missing.
        /// </summary>
        [JsonProperty("einstellungen")] public List<SetupEintrag> Einstellungen = new List<SetupEintrag>();
    }
}
