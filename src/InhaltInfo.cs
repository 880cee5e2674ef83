namespace CMS21_Multiplayer
{
    /// <summary>Ein Teil im Inhalt einer Gruppe: Anzahl und Spanne des Zustands.</summary>
    public class InhaltInfo
    {
        public string Id;
        public string Name;
        public int Anzahl;
        public float Min;
        public float Max;
    }
}
