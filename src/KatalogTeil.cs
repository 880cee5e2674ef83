namespace CMS21_Multiplayer
{
    /// <summary>Ein Teil aus dem Katalog der Spiel-Shops (Spiel.Katalog).</summary>
    public class KatalogTeil
    {
        public string Id;
        public string Name;
        public string Shop;
        public string Kategorie;
        public int Liste;                 // Listenpreis
        public string Such;               // Name, ID, Shop und passende Autos fuer die Suche
        public bool Reifen;
        public bool Felge;

        // Reifen und Felgen gibt es in Groessen - die Radwahl gilt fuer beide
        public bool Rad => Reifen || Felge;
    }
}
