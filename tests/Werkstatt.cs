using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Beispiel;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

// One game, one mod and one server stand-in for the whole run: the mod keeps its state in statics,
// as inside the game, so every test shares them and runs one after the other.
[CollectionDefinition("Werkstatt")]
public class WerkstattSammlung : ICollectionFixture<Werkstatt> { }

public class Werkstatt
{
    public readonly Start Start;
    public readonly string Server;
    private readonly HttpClient http = new HttpClient();

    public Werkstatt()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        Server = "http://127.0.0.1:" + port;
        new Thread(() => global::Server.Program.Main(new[] { port.ToString(), "--auktion=30" })) { IsBackground = true }.Start();
        for (int i = 0; i < 100 && !Erreichbar(); i++) Thread.Sleep(100);
        string ordner = Path.Combine(Path.GetTempPath(), "cms21-test-" + Guid.NewGuid().ToString("N"));
        Start = new Start(ordner, Server, "tok-anna", Path.Combine(AppContext.BaseDirectory, "Spielstand.json"));
        Start.Warten(2);
    }

    private bool Erreichbar()
    {
        try { return http.GetAsync(Server + "/mod/version.txt").Result.IsSuccessStatusCode; }
        catch (Exception) { return false; }
    }

    /// <summary>Runs the commands, then frames until the screen holds the text (or the time is up).</summary>
    public string Bis(string text, double sekunden, params string[] befehle)
    {
        foreach (var b in befehle) Start.Befehl(b);
        var ende = DateTime.UtcNow.AddSeconds(sekunden);
        while (!Steuerung.Bildschirm().Contains(text) && DateTime.UtcNow < ende) Start.Warten(0.2);
        return Steuerung.Bildschirm();
    }

    /// <summary>Opens a window by its key: presses it again where it was open already (the key toggles).</summary>
    public string Fenster(string taste, string titel)
    {
        Start.Befehl("taste " + taste);
        if (!Steuerung.Bildschirm().Contains(titel)) Start.Befehl("taste " + taste);
        return Bis(titel, 3);
    }

    /// <summary>
    /// The start as its own program for player NAME (tok-NAME), its start folder under ordner (kept
    /// for the next start): the commands, then the end. Gives back what it printed.
    /// </summary>
    public string Programm(string ordner, string spieler, params string[] befehle) => ProgrammAn(Server, ordner, spieler, befehle);

    /// <summary>The same against the server at the address given.</summary>
    public string ProgrammAn(string server, string ordner, string spieler, params string[] befehle)
    {
        var p = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Example.dll") + "\"") { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (var v in new[] { "TMPDIR", "TMP", "TEMP" }) p.Environment[v] = ordner;
        p.Environment["CMS21_SERVER"] = server;
        p.Environment["CMS21_TOKEN"] = "tok-" + spieler;
        using var prozess = Process.Start(p);
        var aus = prozess.StandardOutput.ReadToEndAsync();
        foreach (var b in befehle) prozess.StandardInput.WriteLine(b);
        prozess.StandardInput.Close();
        prozess.WaitForExit();
        return aus.Result;
    }

    /// <summary>A request to the server stand-in as another player (tok-NAME names the player).</summary>
    public JToken Als(string spieler, HttpMethod methode, string pfad, string json = null)
    {
        var anfrage = new HttpRequestMessage(methode, Server + pfad);
        anfrage.Headers.Add("Authorization", "Bearer tok-" + spieler);
        if (json != null) anfrage.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
        var antwort = http.SendAsync(anfrage).Result;
        return JToken.Parse(antwort.Content.ReadAsStringAsync().Result);
    }
}
