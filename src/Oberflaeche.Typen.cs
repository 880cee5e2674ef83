/*
 * Nested data types of Oberflaeche that carry market, cart, stock, script-run and display state
 * between its other methods. Produkt groups MarktZeile variants and derives a piece count and a
 * game-shop row from them. SpielKorbZeile names itself through MassText and matches catalog parts
 * together with optional RadMass values. Vorrat turns its counts into a fraction. The remaining
 * classes are plain field holders with defaults set here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace CMS21_Multiplayer
{
    // ============================================================================================
    //  Oberflaeche
    // ============================================================================================
    internal static partial class Oberflaeche
    {
        private partial class Produkt
        {
            public List<MarktZeile> Varianten = new List<MarktZeile>();
            /// <summary>
            /// Only rows with a null Katalog are summed, so the game-shop row never counts. For
            /// example, rows of 2 and 3 pieces plus one catalog row give 5.
            /// </summary>
            public int Stueck { get { return Varianten.Where(v => v.Katalog == null).Sum(v => v.Stueck); } }
            /// <summary>
            /// This is the first variant that has a Katalog, or null when none has one.
            /// </summary>
            public MarktZeile SpielShop { get { return Varianten.FirstOrDefault(v => v.Katalog != null); } }
        }

        /// <summary>
        /// A new instance starts with G 16, B 205, P 55 and ET 0.
        /// </summary>
        private sealed class RadMass
        {
            public int ET;
            public int G = 16;
            public int B = 205;
            public int P = 55;
        }

        private class SpielKorbZeile
        {
            public KatalogTeil K;
            public int Menge;
            public int Preis;
            public RadMass Mass;
            /// <summary>
            /// MassText is appended only when Mass is set. Otherwise the catalog name stands alone.
            /// </summary>
            public string Name { get { return Mass == null ? K.Name : K.Name + " " + MassText(K, Mass); } }
            /// <summary>
            /// The part Id must always match. A null m matches this part whatever Mass holds. A
            /// non-null m also needs this row's Mass to be set with all four fields equal.
            /// </summary>
            public bool Gleich(KatalogTeil k, RadMass m)
            {
                return K.Id == k.Id
                    && (m == null || (Mass != null && Mass.G == m.G && Mass.B == m.B && Mass.P == m.P && Mass.ET == m.ET));
            }
        }

        private class Vorrat
        {
            public int Da;
            public int Gesamt;
            public int? Block;
            public float BlockZustand = 1f;
            /// <summary>
            /// When Gesamt is zero or negative the result is 0 rather than a division by zero. For
            /// example, Da 3 and Gesamt 4 give 0.75.
            /// </summary>
            public float Anteil { get { return Gesamt <= 0 ? 0f : (float)Da / Gesamt; } }
        }

        private sealed class VerwertSorte
        {
            public VerwertTeil T;
            public int Stueck;
            public int Lager;
            public int E;
            public int B;
            public int G;
            public float Min;
            public float Max;
        }

        private sealed class ReparSorte
        {
            public ReparTeil T;
            public int Stueck;
            public int Preis;
            public float Min;
            public float Max;
        }

        private sealed class PlanZeile
        {
            public EinkaufInfo Z;
            public int SpielStueck;
            public int SpielPreis;
            public int MarktPreis;
            public int MarktGebraucht;
            public string Grund;
            public bool VonListe;
            public List<string> MarktIds = new List<string>();
        }

        private class UhrHalt
        {
            public string Text;
            /// <summary>
            /// Bis starts at -1 before any time is set.
            /// </summary>
            public float Bis = -1f;
        }

        private sealed class SchriptLauf
        {
            public SchriptInfo S;
            public int Schritt;
            public int Ausgegeben;
            public float Naechster;
            public string[] Ergebnis;
            public string Frage;
            public Action Ja;
            public Action JaWartet;
            public string Ende;
            public bool Gut;
            public int Stufe;
            public bool Wartet;
            public float WartenAb;
            public readonly List<string> Bericht = new List<string>();
            public readonly List<string> Notiz = new List<string>();
            /// <summary>
            /// AbbauWartenAb starts at -1 before any time is recorded.
            /// </summary>
            public float AbbauWartenAb = -1f;
            public int Zaehler;
            public int Leer;
            public bool OhneBudget;
            /// <summary>
            /// Being a HashSet, Angefasst holds each long only once, however often it is added.
            /// </summary>
            public readonly HashSet<long> Angefasst = new HashSet<long>();
        }

        private sealed class AutoKreis
        {
            public CarLoader C;
            public Vector3 Pos;
            public bool Wunsch;
            public string Name;
        }

        private sealed class Haufen
        {
            public Junk J;
            public IntPtr Ptr;
            public Vector3 Pos;
        }

        private class FeierStand
        {
            public string Titel;
            public string Text;
            public string Unten;
            public float Ab;
            public float Bis;
        }
    }
}
