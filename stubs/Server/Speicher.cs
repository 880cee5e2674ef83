// Stand-in for the game's trade server: the in-memory store, shared records and JSON helpers.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Server;

public static class J
{
    public static string S(this JsonNode n, string k) => n is JsonObject o && o[k] is JsonValue v
        ? (v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString()) : null;

    public static long? L(this JsonNode n, string k)
    {
        if (n is not JsonObject o || o[k] is not JsonValue v) return null;
        string s = v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString();
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? (long)d : null;
    }

    public static double D(this JsonNode n, string k) =>
        n is JsonObject o && o[k] is JsonValue v && double.TryParse(v.ToJsonString().Trim('"'), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0;

    public static int I(this JsonNode n, string k) => (int)(n.L(k) ?? 0);
    public static bool B(this JsonNode n, string k) => n is JsonObject o && o[k] is JsonValue v && v.GetValueKind() == JsonValueKind.True;
    public static JsonNode K(this JsonNode n, string k) => n is JsonObject o ? o[k]?.DeepClone() : null;
    public static JsonObject Kopie(this JsonObject o) => (JsonObject)o.DeepClone();
    public static JsonArray Liste<T>(this IEnumerable<T> l) where T : JsonNode => new JsonArray(l.Select(x => x?.DeepClone()).ToArray());
    public static JsonArray Texte(this IEnumerable<string> l) => new JsonArray(l.Select(x => (JsonNode)x).ToArray());
    public static IEnumerable<string> Texte(this JsonNode n) => n is JsonArray a ? a.Select(x => x?.ToString()) : Enumerable.Empty<string>();
}

public class Spieler
{
    public string Name;
    public DateTime Zuletzt;
    public List<string> Favoriten = new();
    public JsonObject Angestellter;
    public JsonArray Protokoll = new();
    public JsonArray Schripts = new();
    public JsonArray Vorlagen = new();
    public Dictionary<string, JsonObject> Geraete = new();
    public JsonNode Schildvorlagen, Faehigkeit, Abos, Vermoegen;
    public JsonArray Schilder = new();
    public List<JsonNode> Buchungen = new(), Diagnosen = new();
}

// Eine Sendung (TauschInfo). Zu: wem sie gerade zugestellt wird. Intern: haengt an einem Vorgang
// (Leihe, Auftrag, Einsatz ...) und steht weder im Markt noch in der Post.
public class Tausch
{
    public JsonObject J;
    public string Zu;
    public bool Markt, Intern;
    public Action<string> Bei;
    public string Id => J.S("id");
    public string Von => J.S("von");
    public string An { get => J.S("an"); set => J["an"] = value; }
    public string Status { get => J.S("status"); set => J["status"] = value; }
    public int Preis => J.I("preis");
    public void Zustellen(string an, string status) { Zu = an; Status = status; An ??= an; }
}

public class Konto
{
    public JsonObject J;
    public string Besitzer;
    public bool Aufgeloest;
    public JsonArray Buchungen = new();
    public long Id => J.L("id").Value;
    public int Saldo { get => J.I("saldo"); set => J["saldo"] = value; }
    public void Buchen(string art, int betrag, string gegen) =>
        Buchungen.Add(new JsonObject { ["art"] = art, ["betrag"] = betrag, ["gegen"] = gegen, ["zeit"] = Speicher.Jetzt() });
}

public static class Speicher
{
    public static readonly object Sperre = new();
    static long nr = 1000;
    public static readonly Dictionary<string, string> Tokens = new();
    public static readonly Dictionary<string, Spieler> Spieler = new();
    public static readonly Dictionary<string, Tausch> Tausche = new();
    public static readonly Dictionary<long, Konto> Konten = new();

    public static long NeueNr() => ++nr;
    public static string NeueId() => (++nr).ToString();
    public static string Jetzt() => Zeit(DateTime.UtcNow);
    public static string Zeit(DateTime t) => t.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
    public static long Ms() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public static void Anmelden(string token, string name)
    {
        lock (Sperre)
        {
            Tokens[token] = name;
            if (!Spieler.ContainsKey(name)) Spieler[name] = new Spieler { Name = name };
        }
    }

    // Bearer-Token -> Spielername. Unbekannte Tokens der Form tok-NAME melden sich beim ersten
    // Aufruf als NAME an; alle anderen sind nicht angemeldet.
    public static string Wer(string kopf)
    {
        string token = kopf.StartsWith("Bearer ") ? kopf[7..].Trim() : "";
        lock (Sperre)
        {
            if (!Tokens.ContainsKey(token) && token.StartsWith("tok-") && token.Length > 4) Anmelden(token, token[4..]);
            if (!Tokens.TryGetValue(token, out string name)) throw new Fehler(401, "nicht eingeloggt (Token unbekannt)");
            Spieler[name].Zuletzt = DateTime.UtcNow;
            return name;
        }
    }

    public static Spieler Ich(Anfrage a) => Spieler[a.Ich];

    public static Tausch Neu(JsonObject j, string von, string an, string status, bool intern = false)
    {
        j["id"] = NeueId();
        j["von"] = von;
        j["an"] = string.IsNullOrEmpty(an) ? null : an;
        j["status"] = status;
        j["erstellt_am"] = Jetzt();
        var t = new Tausch { J = j, Intern = intern };
        Tausche[t.Id] = t;
        return t;
    }

    // Geld, das jemandem zugestellt wird (Erloes, Rueckzahlung, Gewinn).
    public static Tausch Geld(string von, string an, string zu, long betrag, string status, JsonObject mehr = null)
    {
        var j = mehr ?? new JsonObject();
        j["art"] = "money";
        j["betrag"] = betrag;
        var t = Neu(j, von, an, status, true);
        t.Zustellen(zu, status);
        return t;
    }

    public static Tausch TauschVon(string id) =>
        id != null && Tausche.TryGetValue(id, out var t) ? t : throw new Fehler(404, "Tausch " + id + " unbekannt");

    public static Konto KontoVon(Anfrage a, long id) =>
        Konten.TryGetValue(id, out var k) && !k.Aufgeloest ? k.Besitzer == a.Ich ? k : throw new Fehler(403, "nicht dein Konto")
            : throw new Fehler(404, "Konto " + id + " unbekannt");

    // Die Angaben eines gemeldeten Autos (AuftragAuto) und die Sendung, die es traegt.
    public static JsonObject AutoKurz(JsonNode d) => new()
    {
        ["teil_id"] = d.S("teil_id") ?? d.S("carToLoad") ?? d.S("modell"), ["name"] = d.S("name"), ["angaben"] = d.K("angaben"),
        ["stufe"] = d.L("stufe"), ["config"] = d.L("config"), ["save_version"] = d.I("save_version"), ["kennzeichen"] = d.S("kennzeichen"),
    };

    public static JsonObject AutoSendung(JsonNode d)
    {
        var k = AutoKurz(d);
        k.Remove("kennzeichen");
        k["art"] = "car";
        k["daten"] = d is JsonObject o && o["daten"] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : d?.ToJsonString();
        return k;
    }
}
