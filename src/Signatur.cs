namespace CMS21_Multiplayer
{
    // Signatur: prueft die Unterschrift einer geladenen DLL gegen den oeffentlichen Schluessel des Machers.
    internal static class Signatur
    {
        // Kein Schluessel in diesem Stand - ohne ihn passt keine Unterschrift, das Update bleibt abgelehnt.
        public static bool Gueltig(byte[] dll, byte[] sig) => false;
    }
}
