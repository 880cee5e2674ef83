using System.Net.Http;
using UnityEngine;
using Xunit;

[Collection("Werkstatt")]
public class StartTests
{
    private readonly Werkstatt w;
    public StartTests(Werkstatt w) { this.w = w; }

    [Fact]
    public void F6ZeigtInventarUndAngebotErreichtAndereSpieler()
    {
        string bild = w.Fenster("F6", "Handel");
        bild = w.Bis("Oelwanne", 5);
        Assert.Contains("Stossdaempfer", bild);
        w.Start.Befehl("klick Oelwanne");
        w.Start.Befehl("klick +100");
        bild = w.Bis("angeboten", 5, "klick Verkaufen für");
        Assert.Contains("Oelwanne 85% in den Shop angeboten.", bild);
        var markt = w.Als("ben", HttpMethod.Get, "/api/markt");
        Assert.Contains(markt, a => (string)a["teil_id"] == "oilpan_1" && (string)a["von"] == "anna" && (int)a["preis"] == 100);
    }
}
