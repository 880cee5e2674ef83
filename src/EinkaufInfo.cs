using System;
using System.Collections.Generic;

namespace CMS21_Multiplayer
{
    class EinkaufInfo
    {
        public string Art = "item", Id, Name;
        public int Menge, Preis, ImInventar, ImLager, Breite, Groesse, Profil;
        public List<int[]> ErlaubteMasse = new List<int[]>();

        /// <summary>
        /// True only for body or interior entries with no shop set and a price of zero or less.
        /// </summary>
        public bool IstPlatz { get { return (Art == "body" || Art == "interior") && string.IsNullOrEmpty(Shop) && Preis <= 0; } }
        public string Masse, Shop;
        public bool Wahl;
        public string Gruppe;
        public List<EinkaufInfo> Wahlen;
        public bool IstReifen, IstFelge, ZaehltGruppen;
        public int ET;

        public bool HatMasse { get { return IstReifen || IstFelge; } }
        public int Summe { get { return Preis * Menge; } }
        /// <summary>
        /// ImInventar already includes DurchTuning and InGruppe, so those two are not added again
        /// here.
        /// </summary>
        public int Da { get { return ImInventar + ImLager + LagerInGruppe + TuningAufListe + ImMeinShop; } }
        /// <summary>*Eintragen*: Anzahl, die auf die Liste soll (nur den Überhang über MeinShop hinaus).</summary>
        public int? Eintragen;
        /// <summary>*MeinShop*: Anzahl in deinem Shop.</summary>
        public int ImMeinShop;
        public List<string> MeinShopIds;
        /// <summary>Wie viel davon als Tuningteil vorhanden ist.</summary>
        public int DurchTuning;

        /// <summary>Der Shop-Listeneintrag des Spiels (ShopListItemDataEx).</summary>
        public CMS.Containers.ShopListItemDataEx ListenZusatz;
        public int InGruppe, LagerInGruppe, TuningAufListe;

        /// <summary>Die Menge, die wirklich auf der Liste landet. Kein *Eintragen* gewählt: die Menge, mindestens 1.</summary>
        public int ListenMenge { get { return Eintragen.HasValue ? Math.Max(0, Eintragen.Value - ImMeinShop) : Math.Max(1, Menge); } }
        /// <summary>Wie viel fehlt - so, wie es die Liste hernimmt: das im Inventar und die Tuningteile zählen nicht mehr mit.</summary>
        public int NochNoetig { get { return Math.Max(0, Menge - ImInventar - TuningAufListe); } }

        /// <summary>*Da* aufgeschlüsselt, damit klar ist, wo es herkommt.</summary>
        public string Herkunft
        {
            get
            {
                var teile = new List<string>();
                if (DurchTuning > 0) teile.Add(DurchTuning + " als Tuningteil");
                if (InGruppe > 0) teile.Add(InGruppe + " in Baugruppe");
                // Only the rest of ImInventar counts as loose inventory. ImInventar 5, DurchTuning
                // 2 and InGruppe 1 give "3 im Inventar".
                if (ImInventar - DurchTuning - InGruppe > 0) teile.Add((ImInventar - DurchTuning - InGruppe) + " im Inventar");
                if (ImLager > 0) teile.Add(ImLager + " im Lager");
                if (LagerInGruppe > 0) teile.Add(LagerInGruppe + " im Lager in Baugruppe");
                if (TuningAufListe > 0) teile.Add(TuningAufListe + " als Tuningteil auf der Liste");
                if (ImMeinShop > 0) teile.Add(ImMeinShop + " in deinem Shop");
                // Null rather than an empty string when nothing is present.
                return teile.Count > 0 ? string.Join(", ", teile) : null;
            }
        }
    }
}
