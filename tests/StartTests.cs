/*
 * Offers a part from the state's inventory to the shop through the F6 window, then checks the
 * confirmation on screen and asks the server, as ben, whether anna's offer shows in the market at
 * 100.
 */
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
        // The state's inventory holds a fan belt at 33 %.
        w.Fenster("F6", "Handel");
        w.Bis("Suchen", 5, "klick Anbieten", "fokus 0", "tippen Keilriemen");
        string bild = w.Bis("Keilriemen", 5);
        Assert.Contains("33%", bild);
        w.Start.Befehl("klick Keilriemen");
        w.Start.Befehl("klick +100");
        // The sell button is clicked first, and then the screen is watched for up to eight seconds
        // for the confirmation.
        bild = w.Bis("angeboten", 8, "klick Verkaufen für");
        Assert.True(bild.Contains("Keilriemen 33% in den Shop angeboten."), bild);
        var markt = w.Als("ben", HttpMethod.Get, "/api/markt");
        Assert.Contains(markt, a => (string)a["teil_id"] == "fanbelt_1" && (string)a["von"] == "anna" && (int)a["preis"] == 100);
        w.Start.Befehl("fokus 0");
        w.Start.Befehl("tippen  ");
    }
}
