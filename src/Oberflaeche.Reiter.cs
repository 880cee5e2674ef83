/*
 * Declares two enumerations inside the partial static class Oberflaeche: a public Fenster and a
 * private Reiter.
 */
using System.Net.Http;
using MelonLoader;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

namespace CMS21_Multiplayer
{
    internal static partial class Oberflaeche
    {
        /// <summary>
        /// Public, so code outside Oberflaeche can use it; values are implicitly numbered, Tausch 0
        /// through Finanzen 6.
        /// </summary>
        public enum Fenster { Tausch, Werkstatt, Einstellungen, Auftraege, Shop, Schnell, Finanzen }


        /// <summary>
        /// Private to Oberflaeche; its 26 values are implicitly numbered 0–25 in order, so
        /// reordering changes their integers.
        /// </summary>
        private enum Reiter { Anbieten, Shop, Eingang, Ausgang, Geld, Einkauf, Motorbau, Lager, Kosten, Brett, Erteilen, MeineAuftraege, InArbeit, Rennen, Regal, Leihen, Gesucht, Faelle, Verwerten, Schilder, Reparieren, Parkhaus, Auktion, Bauauftraege, Invest, Boerse }
    }
}
