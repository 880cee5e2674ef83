using System.Collections.Generic;

namespace CMS21_Multiplayer
{
    /// <summary>
    /// Eine Zeile der Tauschlisten: ein Teil oder eine Gruppe aus Inventar oder Lager, oder ein
    /// Auto im Parkhaus oder auf einem Stellplatz der Werkstatt.
    /// </summary>
    public class TeilInfo
    {
        public long Uid;                  // Teile und Gruppen: UID im Spiel; Autos: Parkhaus- bzw. Stellplatznummer
        public string Id;                 // Teile-ID, bei Autos das Modell
        public string Art = "item";       // item / group / car
        public string Name;
        public float Zustand;
        public int Wert;
        public int Anzahl;                // Teile in der Gruppe oder im Auto
        public string Radmass;
        public int Config;
        public string Kennzeichen;        // Werkskennzeichen der Autos
        public int Stellplatz = -1;       // Stellplatz in der Werkstatt, sonst -1
        public int Lager = -1;            // Lagereinheit, sonst -1
        public List<long> Gleiche;        // Uids gebuendelter gleicher Teile, erste zuerst

        public bool IstAuto => Art == "car";
        public bool IstGruppe => Art == "group";
        public bool AufStellplatz => Stellplatz >= 0;
        public bool ImLager => Lager >= 0;
        public int Stueck => Gleiche?.Count ?? 1;

        // Eindeutig in einer Liste: Autos zaehlen ihre Plaetze ab 0, dafuer ein eigener Bereich
        // unter null, getrennt nach Parkhaus und Werkstatt.
        public long Schluessel => !IstAuto ? Uid : AufStellplatz ? -2000L - Stellplatz : -1000L - Uid;
    }
}
