// Stand-in for the game's trade server: start, login by bearer token, routing, {"detail"} errors.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Server;

public class Fehler : Exception
{
    public readonly int Status;
    public Fehler(int status, string meldung) : base(meldung) { Status = status; }
}

// Eine Anfrage: wer fragt, was er schickt, Pfad- und Abfragewerte.
public class Anfrage
{
    public string Ich;
    public JsonNode B;
    public HttpContext H;
    public string R(string k) => H.Request.RouteValues[k]?.ToString();
    public string Q(string k) => H.Request.Query[k].FirstOrDefault();
    public string P(string k) => B.S(k) is string s && s.Length > 0 ? s : throw new Fehler(400, $"Feld '{k}' fehlt");
    public int PI(string k) => B.L(k) is long l ? (int)l : throw new Fehler(400, $"Feld '{k}' fehlt");
}

public static class Program
{
    public static string Version = "1.0.0";
    public static readonly Dictionary<string, byte[]> ModDateien = new();
    static readonly JsonSerializerOptions Aus = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static WebApplication app;

    public static void Main(string[] args)
    {
        // Aufruf: [PORT] [TOKEN=NAME ...] [--update VERSION DLL SIG] oder die ueblichen --urls/--port; Standard 5099.
        string port = args.FirstOrDefault(a => int.TryParse(a, out _)) ?? "5099";
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--port" && i + 1 < args.Length) port = args[i + 1];
            else if (args[i] == "--update" && i + 3 < args.Length)
            {
                // Eine neuere Version veroeffentlichen: DLL und Unterschrift aus den zwei Dateien.
                Version = args[++i];
                ModDateien["CMS21_Multiplayer.dll"] = File.ReadAllBytes(args[++i]);
                ModDateien["CMS21_Multiplayer.dll.sig"] = File.ReadAllBytes(args[++i]);
            }
            else if (args[i].StartsWith("--port=")) port = args[i][7..];
            else if (args[i].StartsWith("--auktion=")) Handel.AuktionDauer = TimeSpan.FromSeconds(double.Parse(args[i][10..], System.Globalization.CultureInfo.InvariantCulture));
            else if (!args[i].StartsWith("-") && args[i].Contains('=')) { var t = args[i].Split('=', 2); Speicher.Anmelden(t[0], t[1]); }
        }
        var urls = args.SkipWhile(a => a != "--urls").Skip(1).FirstOrDefault()
            ?? args.FirstOrDefault(a => a.StartsWith("--urls="))?[7..] ?? "http://127.0.0.1:" + port;
        if (!urls.Split(';').All(u => new Uri(u).Host == "127.0.0.1"))
            throw new ArgumentException("Nur 127.0.0.1: " + urls);
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = Array.Empty<string>() });
        builder.WebHost.UseUrls(urls);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        app = builder.Build();
        app.Use(async (h, next) =>
        {
            try { await next(); }
            catch (Fehler f) { await Detail(h, f.Status, f.Message); }
            catch (JsonException e) { await Detail(h, 400, "kein gueltiges JSON: " + e.Message); }
            catch (FormatException) { await Detail(h, 404, "unbekannte Nummer in " + h.Request.Path); }
            catch (InvalidOperationException e) { await Detail(h, 400, e.Message); }
        });

        // Update.cs: Version melden; eine DLL mit Unterschrift nur, wenn eine hinterlegt ist.
        app.MapGet("/mod/version.txt", () => Results.Text(Version));
        app.MapGet("/mod/{datei}", (string datei) => ModDateien.TryGetValue(datei, out var b) ? Results.Bytes(b) : Results.Json(new { detail = "keine neuere Version" }, statusCode: 404));

        SpielerWege.Karte();
        Handel.Karte();
        Vorgaenge.Karte();
        Rennen.Karte();
        app.MapFallback((HttpContext h) => Detail(h, 404, "unbekannter Pfad " + h.Request.Path));
        Console.WriteLine("Server-Stand-in auf " + urls);
        app.Run();
    }

    static Task Detail(HttpContext h, int status, string meldung)
    {
        h.Response.StatusCode = status;
        h.Response.ContentType = "application/json";
        return h.Response.WriteAsync(new JsonObject { ["detail"] = meldung }.ToJsonString(Aus), h.RequestAborted);
    }

    public static void Get(string muster, Func<Anfrage, JsonNode> f) => Weg("GET", muster, f);
    public static void Post(string muster, Func<Anfrage, JsonNode> f) => Weg("POST", muster, f);
    public static void Put(string muster, Func<Anfrage, JsonNode> f) => Weg("PUT", muster, f);
    public static void Patch(string muster, Func<Anfrage, JsonNode> f) => Weg("PATCH", muster, f);
    public static void Delete(string muster, Func<Anfrage, JsonNode> f) => Weg("DELETE", muster, f);

    // Ein Weg, der rohe Bytes (z.B. Audio) statt JSON antwortet.
    public static void PostRoh(string muster, string typ, Func<Anfrage, byte[]> f) =>
        app.MapPost(muster, async (HttpContext h) =>
        {
            var a = await Lesen(h);
            return Results.Bytes(f(a), typ);
        });

    static void Weg(string methode, string muster, Func<Anfrage, JsonNode> f) =>
        app.MapMethods(muster, new[] { methode }, async (HttpContext h) =>
        {
            var a = await Lesen(h);
            JsonNode antwort;
            lock (Speicher.Sperre) antwort = f(a);
            return Results.Text((antwort ?? new JsonObject()).ToJsonString(Aus), "application/json");
        });

    // Wer fragt und was er schickt (leer: ein leeres Objekt).
    static async Task<Anfrage> Lesen(HttpContext h)
    {
        var a = new Anfrage { H = h, Ich = Speicher.Wer(h.Request.Headers.Authorization.ToString()) };
        string text = await new StreamReader(h.Request.Body).ReadToEndAsync();
        a.B = string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text) ?? new JsonObject();
        return a;
    }
}
