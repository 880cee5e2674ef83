/*
 * Gathers what one vehicle still lacks (missing parts, tuning parts and engine choices) and
 * derives a total cost and a short label from them.
 */
using System.Collections.Generic;

namespace CMS21_Multiplayer
{
    /// <summary>
    /// Was einem Fahrzeug noch fehlt, samt Tuningteilen und Motorwahl.
    /// </summary>
    class FahrzeugInfo
    {
        public string Modell, Name;
        public int Platz;
        public List<EinkaufInfo> Fehlt = new List<EinkaufInfo>();
        public List<EinkaufInfo> Tuning = new List<EinkaufInfo>();
        public string Motor, MotorGewaehlt;
        public List<MotorWahl> Motoren = new List<MotorWahl>();

        /// <summary>
        /// Adds each missing entry's Summe (Preis times Menge); entries in Tuning are not counted.
        /// </summary>
        public int Summe { get { int s = 0; foreach (var f in Fehlt) s += f.Summe; return s; } }
        /// <summary>
        /// A name longer than 12 characters is cut to its first 12; a null Name falls back to
        /// Modell.
        /// </summary>
        public string Kurz { get { return (Name != null && Name.Length > 12) ? Name.Substring(0, 12) : Name ?? Modell; } }
    }

    class MotorWahl
    {
        public string Id, Name, Leistung, Drehmoment;
        public int Teile, Kosten;
    }
}
