/*
 * Two data classes filled from JSON through the snake_case keys in their attributes: a summary
 * with two counts and a list of content entries, each with texts, a size, a subscriber count and a
 * flag.
 */
using HarmonyLib;
using Newtonsoft.Json;
using System.Collections.Generic;
using UnityEngine;

namespace CMS21_Multiplayer
{
    internal class WorkshopInhalt
    {
        [JsonProperty("id")] public string Id = "";
        [JsonProperty("art")] public string Art = "";
        [JsonProperty("titel")] public string Titel = "";
        [JsonProperty("spieler")] public List<string> Spieler = new List<string>();
        [JsonProperty("groesse")] public long Groesse;
        [JsonProperty("abonnenten")] public int Abonnenten;
        [JsonProperty("ich_habe")] public bool IchHabe;
    }
    internal class WorkshopInfo
    {
        [JsonProperty("meine")] public int Meine;
        [JsonProperty("fehlen")] public int Fehlen;
        [JsonProperty("inhalte")] public List<WorkshopInhalt> Inhalte = new List<WorkshopInhalt>();
    }
}
