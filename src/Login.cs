namespace CMS21_Multiplayer
{
    /// <summary>
    /// Profil, Sandbox-Flag und Token des laufenden Spielstands (Tausch.Anmeldung). Ohne Token
    /// sagt Fehlt, warum.
    /// </summary>
    public class Login
    {
        public string Token;
        public int Profil;
        public bool Sandbox;

        // Kein Spielstand, Sandbox oder kein Token in der cfg - in dieser Reihenfolge
        public string Fehlt => Profil < 0 ? "Kein Spielstand geladen."
            : Sandbox ? "Im Sandbox-Spielstand gibt es keinen Tausch."
            : $"Kein Token für Profil {Profil} in CMS21_Multiplayer.cfg.";
    }
}
