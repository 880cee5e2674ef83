// Stand-in for the game's trade server: player info, settings, quick menu, employee, devices and plain reports.
using System.Text.Json.Nodes;
using static Server.Program;
using static Server.Speicher;

namespace Server;

public static class SpielerWege
{
    static readonly string[] Zusatz = { "angestellte", "auktion", "bauauftraege", "parkhaus", "schrotthandel", "schrotthaufen", "tuninghilfe" };
    public static readonly Dictionary<string, JsonNode> Teilelisten = new();
    static readonly Dictionary<string, JsonNode> Verschleiss = new();

    public static void Karte()
    {
        Get("/api/ich", a => new JsonObject
        {
            ["name"] = a.Ich,
            ["mitspieler"] = Andere(a).Select(s => s.Name).Texte(),
            ["online"] = Andere(a).Where(s => DateTime.UtcNow - s.Zuletzt < TimeSpan.FromMinutes(2)).Select(s => s.Name).Texte(),
            ["ohne"] = new JsonObject(),
            ["selten"] = new JsonArray(),
        });
        Get("/api/einstellungen", a => new JsonObject
        {
            ["funktionen"] = new JsonObject(Zusatz.Select(z => KeyValuePair.Create(z, (JsonNode)true))),
            ["geld_heute"] = Tausche.Values.Where(t => t.Von == a.Ich && !t.Intern && t.J.S("art") == "money" && t.Status != "reserviert" && t.Status != "abgebrochen"
                && t.J.S("erstellt_am").StartsWith(DateTime.UtcNow.ToString("yyyy-MM-dd"))).Sum(t => t.J.I("betrag")),
            ["verschleiss"] = Verschleiss.GetValueOrDefault(a.Ich).B("an"),
            ["schnellmenue"] = Schnellmenue(Ich(a)),
        });
        Put("/api/schnellmenue/favorit", a =>
        {
            var s = Ich(a);
            string k = a.P("schluessel");
            s.Favoriten.Remove(k);
            if (a.B.B("an")) s.Favoriten.Add(k);
            return Schnellmenue(s);
        });
        // Webportal: Vorlagen und Schripts fuer F4 festlegen.
        Put("/api/schnellmenue", a =>
        {
            var s = Ich(a);
            if (a.B["vorlagen"] is JsonArray v) s.Vorlagen = (JsonArray)v.DeepClone();
            if (a.B["schripts"] is JsonArray x) s.Schripts = (JsonArray)x.DeepClone();
            return Schnellmenue(s);
        });
        Delete("/api/schripts/{id}", a =>
        {
            var s = Ich(a);
            var x = s.Schripts.FirstOrDefault(x => x.S("id") == a.R("id")) ?? throw new Fehler(404, "Schript " + a.R("id") + " unbekannt");
            s.Schripts.Remove(x);
            return new JsonObject { ["ok"] = true };
        });

        // --- Angestellter ---
        Get("/api/angestellter", a => Stand(Ich(a)));
        Post("/api/angestellter", a =>
        {
            var s = Ich(a);
            if (s.Angestellter != null) throw new Fehler(409, "schon ein Angestellter da");
            s.Angestellter = new JsonObject
            {
                // The first day's wage is due when he first starts work.
                ["name"] = a.P("name"), ["stufe"] = 1, ["lohn"] = 250, ["fehler_prozent"] = 0, ["handgriffe"] = 0, ["schript_id"] = null,
                ["lohn_tag"] = null, ["takt_s"] = 6, ["platz"] = 3,
            };
            return Stand(s);
        });
        Delete("/api/angestellter", a =>
        {
            var s = Ich(a);
            if (s.Angestellter == null) throw new Fehler(404, "kein Angestellter");
            s.Angestellter = null;
            return Stand(s);
        });
        Put("/api/angestellter/arbeit", a =>
        {
            var an = Ich(a).Angestellter ?? throw new Fehler(404, "kein Angestellter");
            an["platz"] = a.PI("platz");
            an["schript_id"] = a.B.L("schript_id");
            return Stand(Ich(a));
        });
        Post("/api/angestellter/lohn", a =>
        {
            var an = Ich(a).Angestellter ?? throw new Fehler(404, "kein Angestellter");
            bool faellig = an.S("lohn_tag") != Heute();
            an["lohn_tag"] = Heute();
            return new JsonObject { ["buchen"] = faellig && an.I("lohn") > 0, ["betrag"] = faellig ? an.I("lohn") : 0, ["tag"] = Heute() };
        });
        Post("/api/angestellter/handgriffe", a =>
        {
            var s = Ich(a);
            var an = s.Angestellter ?? throw new Fehler(404, "kein Angestellter");
            an["handgriffe"] = an.I("handgriffe") + a.PI("anzahl");
            foreach (var m in (a.B["meldungen"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                s.Protokoll.Add(new JsonObject { ["art"] = m.S("art"), ["text"] = m.S("text"), ["am"] = Jetzt() });
            return Stand(s);
        });

        // --- Schilder, Geraete, Meldungen ---
        Get("/api/schilder", a => new JsonObject { ["schilder"] = Ich(a).Schilder.DeepClone() });
        Post("/api/schilder", a => { var j = new JsonObject { ["id"] = NeueNr(), ["vorlage"] = a.P("vorlage"), ["text"] = a.P("text") }; Ich(a).Schilder.Add(j); return j.DeepClone(); });
        Post("/api/schilder/vorlagen", a => { Ich(a).Schildvorlagen = a.B["vorlagen"]?.DeepClone() ?? throw new Fehler(400, "Feld 'vorlagen' fehlt"); return null; });
        Post("/api/geraet", a =>
        {
            var s = Ich(a);
            string id = a.P("geraet_id");
            s.Geraete[id] = new JsonObject { ["name"] = a.B.S("name"), ["gespeichert"] = a.B.L("gespeichert"), ["am"] = Ms() };
            return new JsonObject
            {
                ["andere"] = s.Geraete.Where(g => g.Key != id).Select(g => new JsonObject
                {
                    ["name"] = g.Value.S("name"), ["vor_s"] = (Ms() - g.Value.L("am").Value) / 1000, ["gespeichert"] = g.Value.L("gespeichert"),
                }).Liste(),
            };
        });
        Post("/api/diagnose", a => { Ich(a).Diagnosen.Add(a.B.DeepClone()); return null; });
        Post("/api/modelle/teile", a => { Teilelisten[a.B.S("CarFile") + "#" + a.B.S("Config")] = a.B.DeepClone(); return null; });
        // Sprachausgabe: eine stille WAV (16 bit mono, 22050 Hz), so lang, wie man den Text spricht (15 Zeichen je Sekunde).
        PostRoh("/api/stimme", "audio/wav", a =>
        {
            int daten = (int)(a.P("text").Length / 15.0 * 22050) * 2;
            var w = new BinaryWriter(new MemoryStream());
            w.Write("RIFF"u8); w.Write(36 + daten); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
            w.Write(22050); w.Write(22050 * 2); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(daten); w.Write(new byte[daten]);
            return ((MemoryStream)w.BaseStream).ToArray();
        });
        Post("/api/haushalt/buchungen", a => { Ich(a).Buchungen.AddRange((a.B["buchungen"] as JsonArray ?? throw new Fehler(400, "Feld 'buchungen' fehlt")).Select(b => b?.DeepClone())); return null; });
        Post("/api/haushalt/vermoegen", a => { Ich(a).Vermoegen = a.B.DeepClone(); return null; });
        Get("/api/verschleiss", a => Verschleiss.GetValueOrDefault(a.Ich)?.DeepClone() ?? new JsonObject { ["an"] = false, ["faktoren"] = new JsonObject(), ["treffer"] = 2, ["panne_runden"] = 0, ["panne_start"] = 0 });
        // Der Verschleiss wird im Webportal eingestellt; hier haelt der Server ihn je Spieler.
        Put("/api/verschleiss", a => Verschleiss[a.Ich] = a.B?.DeepClone() ?? throw new Fehler(400, "Einstellung fehlt"));

        // --- Faehigkeiten und Workshop-Abos aller Spieler ---
        Post("/api/faehigkeiten", a =>
        {
            Ich(a).Faehigkeit = new JsonObject { ["stufe"] = a.B.L("stufe"), ["autos"] = a.B.K("autos"), ["schrottplatz"] = a.B.K("schrottplatz"), ["motoren"] = a.B.K("motoren"), ["gemeldet_am"] = Jetzt() };
            return null;
        });
        Get("/api/faehigkeiten", a => Speicher.Spieler.Values.Where(s => s.Faehigkeit != null).Select(s => new JsonObject
        {
            ["name"] = s.Name, ["stufe"] = s.Faehigkeit.L("stufe"), ["autos"] = s.Faehigkeit.K("autos"), ["gemeldet_am"] = s.Faehigkeit.S("gemeldet_am"),
        }).Liste());
        Post("/api/workshop/abos", a =>
        {
            Ich(a).Abos = (a.B as JsonArray ?? (a.B as JsonObject)?.Select(p => p.Value).OfType<JsonArray>().FirstOrDefault()
                ?? throw new Fehler(400, "Abos fehlen")).DeepClone();
            return null;
        });
        Get("/api/workshop", a =>
        {
            var alle = Speicher.Spieler.Values.Where(s => s.Abos != null)
                .SelectMany(s => s.Abos.AsArray().OfType<JsonObject>().Select(x => (s.Name, x))).GroupBy(p => p.x.S("id")).ToList();
            bool Meins(IGrouping<string, (string Name, JsonObject x)> g) => g.Any(p => p.Name == a.Ich);
            return new JsonObject
            {
                ["meine"] = alle.Count(Meins), ["fehlen"] = alle.Count(g => !Meins(g)),
                ["inhalte"] = alle.Select(g => new JsonObject
                {
                    ["id"] = g.Key, ["art"] = g.First().x.S("art") ?? "", ["titel"] = g.First().x.S("name") ?? "",
                    ["spieler"] = g.Select(p => p.Name).Distinct().Texte(), ["groesse"] = g.First().x.L("groesse") ?? 0,
                    ["abonnenten"] = g.Select(p => p.Name).Distinct().Count(), ["ich_habe"] = Meins(g),
                }).Liste(),
            };
        });
    }

    static IEnumerable<Spieler> Andere(Anfrage a) => Speicher.Spieler.Values.Where(s => s.Name != a.Ich).OrderBy(s => s.Name);
    static string Heute() => DateTime.UtcNow.ToString("yyyy-MM-dd");

    static JsonObject Schnellmenue(Spieler s) => new()
    {
        ["favoriten"] = s.Favoriten.Texte(), ["vorlagen"] = s.Vorlagen.DeepClone(), ["schripts"] = s.Schripts.DeepClone(),
    };

    static JsonNode Stand(Spieler s) => new JsonObject
    {
        ["angestellter"] = s.Angestellter?.DeepClone(), ["schripts"] = s.Schripts.DeepClone(), ["protokoll"] = s.Protokoll.DeepClone(),
        ["heute"] = Heute(), ["lohn_faellig"] = s.Angestellter != null && s.Angestellter.S("lohn_tag") != Heute(), ["namen"] = new JsonArray(),
    };
}
