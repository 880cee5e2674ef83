// Stand-in for the game's trade server: laps, top speeds, leaderboards, challenges, build races and live rooms.
using System.Text.Json.Nodes;
using static Server.Program;
using static Server.Speicher;

namespace Server;

public static class Rennen
{
    static readonly List<JsonObject> Runden = new(), VMax = new();
    static readonly Dictionary<long, JsonObject> Forderungen = new(), BauRennen = new(), Raeume = new();

    public static void Karte()
    {
        // --- Runden, V-Max, Bestenlisten ---
        Post("/api/runden", RundeMelden);
        Get("/api/runden/bestenliste", a =>
        {
            int runden = int.TryParse(a.Q("runden"), out int r) ? r : 0;
            return Beste(Runden.Where(x => x.S("strecke") == a.Q("strecke") && x.I("runden") == runden), "zeit_ms", false)
                .Select(x => new JsonObject
                {
                    ["id"] = x.L("id"), ["spieler"] = x.S("spieler"), ["modell"] = x.S("modell"), ["autoname"] = x.S("autoname"),
                    ["kennzeichen"] = x.S("kennzeichen"), ["zeit_ms"] = x.I("zeit_ms"), ["geist"] = string.IsNullOrEmpty(x.S("spur")) ? 0 : 1, ["runden"] = runden,
                }).Liste();
        });
        Get("/api/runden/trophaeen", a => Runden.Where(x => x.I("runden") == 0).GroupBy(x => x.S("strecke"))
            .Select(g => Beste(g, "zeit_ms", false).First()).Select(x => Trophaee(x, "runde"))
            .Concat(VMax.GroupBy(x => x.S("strecke")).Select(g => Trophaee(Beste(g, "kmh", true).First(), "vmax"))).Liste());
        Get("/api/runden/strecken", a => Runden.GroupBy(x => x.S("strecke")).Select(g => Strecke(g, "runde"))
            .Concat(VMax.GroupBy(x => x.S("strecke")).Select(g => Strecke(g, "vmax"))).Liste());
        Get("/api/runden/{id}/geist", a =>
        {
            var x = Runden.FirstOrDefault(r => r.S("id") == a.R("id")) ?? throw new Fehler(404, "Runde " + a.R("id") + " unbekannt");
            var g = new JsonObject();
            foreach (var k in new[] { "id", "spieler", "modell", "autoname", "zeit_ms", "auto_daten", "spur", "save_version", "runden", "strecke" }) g[k] = x.K(k);
            return g;
        });
        Post("/api/vmax", a =>
        {
            var x = Ablegen(VMax, a, "kmh");
            var vorher = VMax.Where(v => v != x && v.S("spieler") == a.Ich && v.S("strecke") == x.S("strecke")).Select(v => (int?)v.I("kmh")).Max();
            var beste = Beste(VMax.Where(v => v.S("strecke") == x.S("strecke")), "kmh", true);
            return new JsonObject
            {
                ["persoenliche_bestleistung"] = vorher == null || x.I("kmh") > vorher, ["vorher_kmh"] = vorher,
                ["platz"] = beste.FindIndex(v => v.S("spieler") == a.Ich) + 1,
            };
        });
        Get("/api/vmax/bestenliste", a => Beste(VMax.Where(x => x.S("strecke") == a.Q("strecke")), "kmh", true)
            .Select(x => new JsonObject
            {
                ["id"] = x.L("id"), ["spieler"] = x.S("spieler"), ["modell"] = x.S("modell"), ["autoname"] = x.S("autoname"),
                ["kennzeichen"] = x.S("kennzeichen"), ["kmh"] = x.I("kmh"),
            }).Liste());
        Get("/api/setups", a =>
        {
            // Je Modell und Einstellung eine Zeile, sortiert nach dem Median der fliegenden Runden; ohne
            // nur_modell die aehnlichen Autos: gleicher Antrieb, Leistung +-15 %.
            bool nurModell = a.Q("nur_modell") == "true";
            int ps = int.TryParse(a.Q("ps"), out int p) ? p : 0;
            string antrieb = a.Q("antrieb") ?? "";
            bool Passt(JsonObject x) => nurModell ? x.S("modell") == a.Q("modell")
                : (antrieb == "" || x["setup"].S("antrieb") == antrieb) && (ps <= 0 || Math.Abs(x["setup"].I("ps") - ps) <= ps * 0.15);
            var l = Runden.Concat(VMax).Where(x => x["setup"] is JsonObject && x.S("strecke") == a.Q("strecke") && Passt(x))
                .GroupBy(x => x.S("modell") + "|" + x["setup"].S("schluessel"))
                .Select(g =>
                {
                    var s = (JsonObject)g.Last()["setup"].DeepClone();
                    var fliegend = g.Where(x => x["zeit_ms"] != null && x["setup"].S("art") == "fliegend").Select(x => x.L("zeit_ms").Value).OrderBy(z => z).ToList();
                    s["vmax_grenze"] = g.Where(x => x["kmh"] != null).Select(x => x["setup"].S("grenze")).LastOrDefault() ?? "";
                    foreach (var k in new[] { "schluessel", "art", "grenze", "max_rpm" }) s.Remove(k);
                    s["modell"] = g.First().S("modell") ?? "";
                    s["autoname"] = g.First().S("autoname") ?? "";
                    s["spieler"] = g.Select(x => x.S("spieler")).Distinct().Texte();
                    s["runden"] = fliegend.Count;
                    s["andere"] = g.Count(x => x["zeit_ms"] != null) - fliegend.Count;
                    s["beste_ms"] = fliegend.FirstOrDefault();
                    s["median_ms"] = fliegend.Count == 0 ? 0 : fliegend.Count % 2 == 1 ? fliegend[fliegend.Count / 2] : (fliegend[fliegend.Count / 2 - 1] + fliegend[fliegend.Count / 2]) / 2;
                    s["vmax"] = g.Select(x => x.I("kmh")).Max();
                    return s;
                }).OrderBy(s => s.L("median_ms") > 0 ? s.L("median_ms") : long.MaxValue).ToList();
            return new JsonObject { ["nur_modell"] = nurModell, ["gesamt"] = l.Count, ["einstellungen"] = l.Liste() };
        });

        // --- Herausforderungen ---
        Get("/api/herausforderungen", a => Forderungen.Values
            .Where(h => h.S("von") == a.Ich || h.S("an") == a.Ich || h.S("an") == null || h.S("angenommen_von") == a.Ich)
            .Select(h => Forderung(h, a.Ich)).Liste());
        Post("/api/herausforderungen", a =>
        {
            string an = a.B.S("an");
            var h = new JsonObject
            {
                ["id"] = NeueNr(), ["von"] = a.Ich, ["an"] = an, ["strecke"] = a.P("strecke"), ["streckenname"] = a.B.S("streckenname"),
                ["runden"] = a.B.I("runden"), ["einsatz"] = a.B.I("einsatz"), ["status"] = "neu",
                ["einsatz_a_ok"] = a.B.I("einsatz") <= 0, ["einsatz_b_ok"] = a.B.I("einsatz") <= 0, ["gestartet"] = false,
            };
            Forderungen[h.L("id").Value] = h;
            return new JsonObject { ["herausforderung"] = Forderung(h, a.Ich), ["tausch"] = Einsatz(h, a.Ich, "einsatz_a_ok") };
        });
        Post("/api/herausforderungen/{id}/{aktion}", ForderungAktion);

        // --- Bau-Rennen ---
        Get("/api/bau_rennen", a => new JsonObject
        {
            ["saison"] = new JsonObject { ["monat"] = DateTime.UtcNow.ToString("yyyy-MM"), ["tabelle"] = new JsonArray(), ["pokale"] = new JsonArray() },
            ["rennen"] = BauRennen.Values.Select(r => Bau(r, a.Ich)).Liste(),
        });
        Post("/api/bau_rennen", a =>
        {
            var r = new JsonObject
            {
                ["id"] = NeueNr(), ["art"] = a.B.S("art") ?? "auto", ["ersteller"] = a.Ich, ["stufe"] = a.P("stufe"),
                ["frist_stunden"] = a.B.I("frist_stunden"), ["startgeld"] = a.B.I("startgeld"), ["status"] = "offen",
                ["bedingungen"] = (a.B["bedingungen"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                    .Select(b => new JsonObject { ["art"] = b.S("art"), ["wert"] = b.L("wert"), ["text"] = BedingungText(b.S("art"), b.L("wert")) }).Liste(),
                ["handicaps"] = a.B["handicaps"].Texte().Select(h => new JsonObject { ["art"] = h, ["text"] = HandicapNamen.GetValueOrDefault(h, h) }).Liste(),
                ["teilnehmer"] = new JsonArray(), ["kennzeichen"] = new JsonArray(), ["etappen"] = new JsonObject(), ["gesperrt"] = new JsonArray(),
            };
            BauRennen[r.L("id").Value] = r;
            var tausch = Beitreten(r, a.Ich);
            return new JsonObject { ["rennen"] = Bau(r, a.Ich), ["tausch"] = tausch };
        });
        Post("/api/bau_rennen/{id}/{aktion}", BauAktion);
        Post("/api/bau_rennen/{id}/motor/abliefern", a =>
        {
            var (r, t) = Teilnehmer(a);
            if (r.S("status") != "laeuft") throw new Fehler(409, "Rennen ist '" + r.S("status") + "'");
            if (!MotorPruefen(r, t, a.B).B("erfuellt")) throw new Fehler(422, "nicht alle Wuensche erfuellt");
            t["stand"] = a.B.DeepClone();
            t["status"] = "abgeliefert";
            r["status"] = "fertig";
            r["sieger"] ??= a.Ich;
            // Der Sieger bekommt 50 % des gemeldeten Neupreises und alle Startgelder.
            long lohn = (a.B.L("preis") ?? 0) / 2 + Startgelder(r);
            t["lohn"] = lohn;
            if (lohn > 0) Geld(a.Ich, a.Ich, a.Ich, lohn, "gewonnen", new JsonObject { ["name"] = "Bau-Rennen #" + r.S("id") });
            return new JsonObject { ["rennen"] = Bau(r, a.Ich), ["lohn"] = lohn, ["sieger"] = true };
        });

        // --- Live-Rennen ---
        Get("/api/live", a => new JsonObject
        {
            ["serverzeit_ms"] = Ms(),
            ["raeume"] = Raeume.Values.Select(Takt).Where(r => r.S("zustand") != "geschlossen" && (r["eingeladen"] is not JsonArray e || e.Count == 0
                || e.Texte().Contains(a.Ich) || r.S("anleger") == a.Ich)).Select(r => Raum(r, a.Ich)).Liste(),
        });
        Post("/api/live", a =>
        {
            var r = new JsonObject
            {
                ["id"] = NeueNr(), ["anleger"] = a.Ich, ["strecke"] = a.P("strecke"), ["streckenname"] = a.B.S("streckenname"),
                ["runden"] = a.B.I("runden"), ["plaetze"] = a.B.I("plaetze"), ["eingeladen"] = a.B.K("an"), ["fahrer"] = new JsonArray(),
                ["ergebnis"] = null, ["zustand"] = "lobby",
            };
            Raeume[r.L("id").Value] = r;
            Einsteigen(r, a.Ich);
            return Raum(r, a.Ich);
        });
        Post("/api/live/{id}/{aktion}", LiveAktion);
        Get("/api/live/{id}/auto/{name}", a =>
        {
            var f = Fahrer(RaumVon(a), a.R("name")) ?? throw new Fehler(404, "Fahrer " + a.R("name") + " nicht im Raum");
            if (f["auto_daten"] == null) throw new Fehler(404, a.R("name") + " hat noch kein Auto gemeldet");
            return new JsonObject
            {
                ["name"] = f.S("name"), ["modell"] = f.S("modell"), ["autoname"] = f.S("autoname"), ["auto_nr"] = f.I("auto_nr"),
                ["save_version"] = f.L("save_version"), ["auto_daten"] = f.S("auto_daten"),
            };
        });
    }

    static JsonObject Ablegen(List<JsonObject> l, Anfrage a, string pflicht)
    {
        var x = a.B as JsonObject ?? throw new Fehler(400, "Meldung fehlt");
        a.PI(pflicht);
        a.P("strecke");
        x = x.Kopie();
        x["id"] = NeueNr();
        x["spieler"] = a.Ich;
        x["am"] = Jetzt();
        l.Add(x);
        return x;
    }

    // Die beste Meldung je Spieler, sortiert.
    static List<JsonObject> Beste(IEnumerable<JsonObject> l, string wert, bool hoch) =>
        l.GroupBy(x => x.S("spieler")).Select(g => hoch ? g.MaxBy(x => x.I(wert)) : g.MinBy(x => x.I(wert)))
            .OrderBy(x => hoch ? -x.I(wert) : x.I(wert)).ToList();

    static JsonObject Trophaee(JsonObject x, string art) => new()
    {
        ["runde_id"] = x.L("id"), ["spieler"] = x.S("spieler"), ["modell"] = x.S("modell"), ["autoname"] = x.S("autoname"),
        ["zeit_ms"] = x.I("zeit_ms"), ["strecke"] = x.S("strecke"), ["streckenname"] = x.S("streckenname"), ["art"] = art, ["kmh"] = x.I("kmh"),
    };

    static JsonObject Strecke(IGrouping<string, JsonObject> g, string art) =>
        new() { ["strecke"] = g.Key, ["name"] = g.First().S("streckenname"), ["anzahl"] = g.Count(), ["art"] = art };

    static JsonNode RundeMelden(Anfrage a)
    {
        var x = Ablegen(Runden, a, "zeit_ms");
        var meine = Runden.Where(r => r != x && r.S("spieler") == a.Ich && r.S("strecke") == x.S("strecke") && r.I("runden") == x.I("runden"));
        int? vorher = meine.Select(r => (int?)r.I("zeit_ms")).Min();
        var antwort = new JsonObject
        {
            ["id"] = x.L("id"), ["zeit_ms"] = x.I("zeit_ms"), ["persoenliche_bestzeit"] = vorher == null || x.I("zeit_ms") < vorher, ["vorher_ms"] = vorher,
            ["platz"] = Beste(Runden.Where(r => r.S("strecke") == x.S("strecke") && r.I("runden") == x.I("runden")), "zeit_ms", false).FindIndex(r => r.S("spieler") == a.Ich) + 1,
        };
        if (x.L("herausforderung_id") is long hid)
        {
            try { antwort["herausforderung"] = Forderung(Gefahren(hid, x, a.Ich), a.Ich); }
            catch (Fehler f) { antwort["herausforderung_fehler"] = f.Message; }
        }
        return antwort;
    }

    // --- Herausforderungen ---
    static JsonObject ForderungVon(long id) => Forderungen.GetValueOrDefault(id) ?? throw new Fehler(404, "Herausforderung " + id + " unbekannt");

    static JsonObject Forderung(JsonObject h, string ich)
    {
        var s = h.Kopie();
        s["rolle"] = h.S("von") == ich ? "a" : h.S("an") == ich || h.S("angenommen_von") == ich ? "b" : null;
        return s;
    }

    // Der Einsatz als eigene Sendung; abgegeben gilt er als bezahlt.
    static JsonNode Einsatz(JsonObject h, string ich, string ok)
    {
        if (h.I("einsatz") <= 0) return null;
        var t = Neu(new JsonObject { ["art"] = "money", ["betrag"] = h.I("einsatz"), ["herausforderung_id"] = h.L("id"), ["name"] = "Einsatz" }, ich, null, "reserviert", true);
        t.Bei = akt => { if (akt == "abgegeben") h[ok] = true; };
        return t.J.Kopie();
    }

    static void EinsaetzeZurueck(JsonObject h)
    {
        var mehr = () => new JsonObject { ["herausforderung_id"] = h.L("id"), ["name"] = "Einsatz zurück" };
        if (h.B("einsatz_a_ok") && h.I("einsatz") > 0) Geld(h.S("von"), h.S("von"), h.S("von"), h.I("einsatz"), "zurueck", mehr());
        if (h.B("einsatz_b_ok") && h.I("einsatz") > 0 && h.S("angenommen_von") is string b) Geld(b, b, b, h.I("einsatz"), "zurueck", mehr());
    }

    static JsonNode ForderungAktion(Anfrage a)
    {
        var h = ForderungVon(long.Parse(a.R("id")));
        string ich = a.Ich, status = h.S("status"), aktion = a.R("aktion");
        bool a_ = h.S("von") == ich, b_ = h.S("angenommen_von") == ich;
        JsonNode tausch = null;
        switch (aktion)
        {
            case "annehmen":
                Handel.Muss(!a_ && (h.S("an") == null || h.S("an") == ich), "nicht an dich");
                if (status != "offen") throw new Fehler(409, "Herausforderung ist '" + status + "'");
                h["status"] = "angenommen";
                h["angenommen_von"] = ich;
                tausch = Einsatz(h, ich, "einsatz_b_ok");
                break;
            case "ablehnen":
                Handel.Muss(h.S("an") == ich, "nicht an dich");
                if (status is not ("neu" or "offen")) throw new Fehler(409, "Herausforderung ist '" + status + "'");
                h["status"] = "abgelehnt";
                EinsaetzeZurueck(h);
                break;
            case "abbrechen":
            case "zurueckziehen":
                Handel.Muss(a_, "nicht deine Herausforderung");
                if (status is "entschieden" or "abgebrochen" or "zurueckgezogen") throw new Fehler(409, "Herausforderung ist '" + status + "'");
                h["status"] = aktion == "zurueckziehen" ? "zurueckgezogen" : "abgebrochen";
                EinsaetzeZurueck(h);
                break;
            case "start":
                Handel.Muss(a_ || b_, "nicht deine Herausforderung");
                h["gestartet"] = true;
                break;
            case "revanche":
                Handel.Muss(a_ || b_, "nicht deine Herausforderung");
                if (status != "entschieden") throw new Fehler(409, "Herausforderung ist '" + status + "'");
                var n = new JsonObject
                {
                    ["id"] = NeueNr(), ["von"] = ich, ["an"] = a_ ? h.S("angenommen_von") : h.S("von"), ["strecke"] = h.S("strecke"),
                    ["streckenname"] = h.S("streckenname"), ["runden"] = h.I("runden"), ["einsatz"] = h.I("einsatz"), ["status"] = "neu",
                    ["einsatz_a_ok"] = h.I("einsatz") <= 0, ["einsatz_b_ok"] = h.I("einsatz") <= 0, ["gestartet"] = false,
                };
                Forderungen[n.L("id").Value] = n;
                h["revanche_id"] = n.L("id");
                return new JsonObject { ["herausforderung"] = Forderung(n, ich), ["tausch"] = Einsatz(n, ich, "einsatz_a_ok") };
            default:
                throw new Fehler(400, "unbekannte Aktion '" + aktion + "'");
        }
        return new JsonObject { ["herausforderung"] = Forderung(h, ich), ["tausch"] = tausch };
    }

    // Eine gefahrene Runde zur Herausforderung: A legt vor (dann offen), B faehrt dagegen (dann entschieden).
    static JsonObject Gefahren(long id, JsonObject runde, string ich)
    {
        var h = ForderungVon(id);
        string s = h.S("von") == ich ? "a" : h.S("angenommen_von") == ich ? "b" : throw new Fehler(403, "nicht deine Herausforderung");
        if (h.S("status") != (s == "a" ? "neu" : "angenommen")) throw new Fehler(409, "Herausforderung ist '" + h.S("status") + "'");
        if (h["zeit_" + s] != null) throw new Fehler(409, "Zeit schon gefahren");
        h["zeit_" + s] = runde.I("zeit_ms");
        h["auto_" + s] = runde.S("autoname");
        if (s == "a") { h["runde_a"] = runde.L("id"); h["status"] = "offen"; h["gestartet"] = false; }
        if (h["zeit_a"] != null && h["zeit_b"] != null)
        {
            string sieger = h.I("zeit_a") <= h.I("zeit_b") ? h.S("von") : h.S("angenommen_von");
            h["status"] = "entschieden";
            h["gewinner"] = sieger;
            long topf = (h.B("einsatz_a_ok") ? h.I("einsatz") : 0) + (h.B("einsatz_b_ok") ? h.I("einsatz") : 0);
            if (topf > 0) Geld(sieger, sieger, sieger, topf, "gewonnen", new JsonObject { ["herausforderung_id"] = id, ["name"] = "Herausforderung" });
        }
        return h;
    }

    // --- Bau-Rennen ---
    static JsonObject Bau(JsonObject r, string ich)
    {
        var s = r.Kopie();
        var mein = r["teilnehmer"].AsArray().FirstOrDefault(t => t.S("name") == ich);
        s["dabei"] = mein != null;
        s["bezahlt"] = mein?.B("bezahlt") ?? false;
        s["sperre"] = mein != null && r.S("status") == "laeuft";
        s["bauauftrag_id"] = mein?["bauauftrag_id"]?.DeepClone();
        return s;
    }

    static JsonNode Beitreten(JsonObject r, string ich)
    {
        var t = new JsonObject { ["name"] = ich, ["bezahlt"] = r.I("startgeld") <= 0, ["status"] = "dabei", ["funde"] = 0, ["etappen"] = new JsonArray() };
        r["teilnehmer"].AsArray().Add(t);
        if (r.I("startgeld") <= 0) return null;
        var s = Neu(new JsonObject { ["art"] = "money", ["betrag"] = r.I("startgeld"), ["name"] = "Startgeld Bau-Rennen #" + r.S("id") }, ich, null, "reserviert", true);
        s.Bei = akt => { if (akt == "abgegeben") t["bezahlt"] = true; if (akt == "abbrechen") r["teilnehmer"].AsArray().Remove(t); };
        return s.J.Kopie();
    }

    // Die Bedingungen des Rennens, wie seine Karte sie bei der Abgabe nennt, gegen das Gemeldete: der Fund
    // und die Etappen des Teilnehmers, die ausgebauten Teile und das Tuning des abgelieferten Autos.
    // Was der Mod nicht meldet (ausgerichtet, gewaschen ...), kann hier niemand beurteilen: es bleibt ungeprueft.
    static IEnumerable<JsonObject> Bedingungen(JsonObject r, JsonObject t, JsonNode w)
    {
        var liste = r["bedingungen"].AsArray().Select(b => b.AsObject().Kopie());
        if (r.S("art") == "auto") liste = liste.Prepend(new JsonObject { ["art"] = "fund", ["text"] = "Fund gemeldet", ["ist"] = w.S("kennzeichen") });
        foreach (var b in liste)
        {
            string art = b.S("art");
            bool? erfuellt = art switch
            {
                "fund" => r["kennzeichen"].Texte().Contains(w.S("kennzeichen")),
                "vollstaendig" => w.I("teile_aus") == 0,
                "original" => w.I("tuning") == 0,
                "tuning_min" => w.I("tuning") >= b.L("wert"),
                _ when art?.StartsWith("etappe_") == true => t["etappen"].Texte().Contains(art[7..]),
                _ => null,
            };
            if (erfuellt == null) continue;
            if (art == "vollstaendig") b["ist"] = w.I("teile_aus");
            if (art is "original" or "tuning_min") b["ist"] = w.I("tuning");
            b["erfuellt"] = erfuellt;
            yield return b;
        }
    }

    // Alle Startgelder des Rennens: was die zahlenden Teilnehmer eingesetzt haben, für den Sieger.
    static long Startgelder(JsonObject r) => r["teilnehmer"].AsArray().Count(x => x.B("bezahlt")) * (long)r.I("startgeld");

    // Der gemeldete Stand gegen das Motor-Rennen: der gesuchte Motor, nach dem Start einmal leer gesehen,
    // nichts fehlt, alles 100 %.
    static JsonObject MotorPruefen(JsonObject r, JsonObject t, JsonNode w)
    {
        var l = new JsonArray(
            new JsonObject { ["art"] = "modell", ["ist"] = w.S("motor"), ["erfuellt"] = w.S("motor") == r.S("modell") },
            new JsonObject { ["art"] = "leer", ["text"] = "Leer auf dem Ständer (nach dem Start)", ["erfuellt"] = t.B("leer") },
            new JsonObject { ["art"] = "vollstaendig", ["ist"] = w.I("eingebaut"), ["erfuellt"] = w.I("soll") > 0 && !w["fehlt"].Texte().Any() },
            new JsonObject { ["art"] = "mechanik_min", ["wert"] = 1.0, ["ist"] = w.D("zustand_min"), ["erfuellt"] = w.D("zustand_min") >= 1.0 });
        return new JsonObject { ["id"] = r.S("id"), ["erfuellt"] = l.All(x => x.B("erfuellt")), ["wuensche"] = l };
    }

    static void Austreten(JsonObject r, JsonObject t)
    {
        if (t.B("bezahlt") && r.I("startgeld") > 0) Geld(t.S("name"), t.S("name"), t.S("name"), r.I("startgeld"), "zurueck", new JsonObject { ["name"] = "Startgeld zurück" });
        r["teilnehmer"].AsArray().Remove(t);
    }

    static (JsonObject, JsonObject) Teilnehmer(Anfrage a)
    {
        var r = BauRennen.GetValueOrDefault(long.Parse(a.R("id"))) ?? throw new Fehler(404, "Bau-Rennen " + a.R("id") + " unbekannt");
        var t = r["teilnehmer"].AsArray().OfType<JsonObject>().FirstOrDefault(x => x.S("name") == a.Ich) ?? throw new Fehler(403, "nicht dabei");
        return (r, t);
    }

    static JsonNode BauAktion(Anfrage a)
    {
        string aktion = a.R("aktion");
        if (aktion == "beitreten")
        {
            var r = BauRennen.GetValueOrDefault(long.Parse(a.R("id"))) ?? throw new Fehler(404, "Bau-Rennen " + a.R("id") + " unbekannt");
            if (r.S("status") != "offen") throw new Fehler(409, "Rennen ist '" + r.S("status") + "'");
            if (r["teilnehmer"].AsArray().Any(x => x.S("name") == a.Ich)) throw new Fehler(409, "schon dabei");
            var tausch = Beitreten(r, a.Ich);
            return new JsonObject { ["rennen"] = Bau(r, a.Ich), ["tausch"] = tausch };
        }
        var (rr, t) = Teilnehmer(a);
        switch (aktion)
        {
            case "starten":
                Handel.Muss(rr.S("ersteller") == a.Ich, "nur der Ersteller startet");
                if (rr.S("status") != "offen") throw new Fehler(409, "Rennen ist '" + rr.S("status") + "'");
                rr["status"] = "laeuft";
                rr["gestartet_am"] = Jetzt();
                rr["endet_am"] = Zeit(DateTime.UtcNow.AddHours(rr.I("frist_stunden")));
                // Gesucht wird ein Auto vom Schrottplatz des Erstellers, wie er es gemeldet hat.
                if (rr.S("art") == "auto") rr["modell"] = Speicher.Spieler[rr.S("ersteller")].Faehigkeit?["schrottplatz"]?.AsArray().FirstOrDefault()?.DeepClone();
                if (rr.S("art") == "auto") rr["modell_name"] = rr["modell"]?.DeepClone();
                // Beim Motor-Rennen ein Motor, den der Ersteller bauen kann.
                if (rr.S("art") == "motor" && Speicher.Spieler[rr.S("ersteller")].Faehigkeit?["motoren"] is JsonObject motoren && motoren.Count > 0)
                { rr["modell"] = motoren.First().Key; rr["modell_name"] = motoren.First().Value?.ToString() is string n && n.Length > 0 ? n : motoren.First().Key; }
                // Gesperrt ist, was die Karte des Mods je Stufe nennt: leicht F4, mittel F3 F4 F6 F7, hard alles ausser F8.
                rr["gesperrt"] = (rr.S("stufe") == "leicht" ? new[] { "F4" } : rr.S("stufe") == "mittel" && rr.S("art") != "motor" ? new[] { "F3", "F4", "F6", "F7" }
                    : new[] { "F3", "F4", "F5", "F6", "F7", "F9" }).Texte();
                foreach (var x in rr["teilnehmer"].AsArray().OfType<JsonObject>().ToList())
                        x["bauauftrag_id"] = Vorgaenge.RennAuftrag(x.S("name"), rr, akt =>
                        {
                            if (akt != "abgeliefert") { Austreten(rr, x); return; }
                            x["status"] = "abgeliefert";
                            x["lohn"] = Vorgaenge.BauVon(x.S("name"), x.S("bauauftrag_id")).I("lohn");
                            if (rr.S("sieger") != null) return;
                            // Wer zuerst abliefert, gewinnt: 50 % Bonus und alle Startgelder; die anderen liefern zum Verkaufswert.
                            rr["status"] = "fertig"; rr["sieger"] = x.S("name");
                            long topf = Startgelder(rr);
                            x["lohn"] = x.I("lohn") + topf;
                            if (topf > 0) Geld(x.S("name"), x.S("name"), x.S("name"), topf, "gewonnen", new JsonObject { ["name"] = "Bau-Rennen #" + rr.S("id") });
                            foreach (var y in rr["teilnehmer"].AsArray().OfType<JsonObject>().Where(y => y != x && y.S("bauauftrag_id") != null))
                                Vorgaenge.BauVon(y.S("name"), y.S("bauauftrag_id"))["praemie"] = 1.0;
                        }, w => Bedingungen(rr, x, w));
                break;
            case "austreten":
                if (rr.S("ersteller") == a.Ich && rr.S("status") == "offen")
                {
                    rr["status"] = "abgebrochen";
                    foreach (var x in rr["teilnehmer"].AsArray().OfType<JsonObject>().ToList()) Austreten(rr, x);
                }
                else Austreten(rr, t);
                break;
            case "fund":
                t["funde"] = t.I("funde") + 1;
                if (!rr["kennzeichen"].Texte().Contains(a.P("kennzeichen"))) rr["kennzeichen"].AsArray().Add(a.P("kennzeichen"));
                break;
            case "etappe":
                string etappe = a.P("etappe");
                t["etappen"].AsArray().Add(etappe);
                var e = rr["etappen"].AsObject();
                if (e[etappe] == null) e[etappe] = new JsonObject { ["um"] = Jetzt(), ["kennzeichen"] = new JsonArray() };
                if (a.B.S("kennzeichen") is string kz) e[etappe]["kennzeichen"].AsArray().Add(kz);
                break;
            case "bereit":
                // Gemeldet wird das Inventar: leer heisst hier Inventar leer, nicht der Staender.
                t["bereit"] = a.B.B("leer");
                t["inventar"] = a.B.L("inventar");
                break;
            case "motor":
                t["stand"] = a.B.DeepClone();
                // Einmal nach dem Start leer auf dem Staender gesehen, bleibt es gesehen.
                if (a.B.B("leer") && rr.S("status") == "laeuft") t["leer"] = true;
                return MotorPruefen(rr, t, a.B);
            case "verstoss":
                t["verstoss"] = a.P("text");
                break;
            default:
                throw new Fehler(400, "unbekannte Aktion '" + aktion + "'");
        }
        return new JsonObject { ["rennen"] = Bau(rr, a.Ich) };
    }

    // Die Texte der Bedingungen und Handicaps, wie die Karte des Mods sie zeigt.
    static readonly Dictionary<string, string> HandicapNamen = new()
    {
        ["fast_movement"] = "Bewegung", ["fast_mount"] = "Schrauben", ["fast_partremove"] = "Montage", ["fix"] = "Reparaturchance",
        ["fast_examine"] = "Untersuchen", ["shop_discount"] = "Rabatt",
    };
    static readonly Dictionary<string, string> BedingungNamen = new()
    {
        ["vollstaendig"] = "vollständig", ["original"] = "Original (kein Tuning)", ["ausgerichtet"] = "Ausgerichtet", ["originalfarbe"] = "Originalfarbe",
        ["fluessigkeiten"] = "Flüssigkeiten", ["schilder"] = "Schilder", ["gewaschen"] = "Gewaschen", ["motor"] = "Motor", ["getriebe"] = "Getriebe",
        ["abgas"] = "Abgas", ["bremsen"] = "Bremsen", ["raeder"] = "Räder", ["fahrwerk"] = "Fahrwerk", ["karosserie"] = "Karosserie",
        ["innenraum"] = "Innenraum", ["gestrippt"] = "Gestrippt",
    };
    static string BedingungText(string art, long? wert) => art switch
    {
        "tuning_min" => "Tuning mind. " + (wert ?? 0).ToString("#,0", System.Globalization.CultureInfo.InvariantCulture).Replace(",", "'") + " CR",
        string e when e.StartsWith("etappe_") => "Etappe: " + BedingungNamen.GetValueOrDefault(e[7..], e[7..]),
        _ => BedingungNamen.GetValueOrDefault(art ?? "", art),
    };

    // --- Live ---
    static JsonObject RaumVon(Anfrage a) => Takt(Raeume.GetValueOrDefault(long.Parse(a.R("id"))) ?? throw new Fehler(404, "Raum " + a.R("id") + " unbekannt"));

    // Zur Startzeit faehrt der Raum los.
    static JsonObject Takt(JsonObject r)
    {
        if (r.S("zustand") == "start" && Ms() >= r.L("start_ms")) r["zustand"] = "laeuft";
        return r;
    }

    static void Starten(JsonObject r)
    {
        r["zustand"] = "start";
        r["start_ms"] = Ms() + 3000;
        foreach (var x in r["fahrer"].AsArray()) x["auf_strecke"] = true;
    }
    // Das Ergebnis steht, sobald alle im Ziel oder raus sind.
    static void Abschluss(JsonObject r)
    {
        var alle = r["fahrer"].AsArray().OfType<JsonObject>().ToList();
        if (!alle.All(x => x["ziel_ms"] != null || x.S("raus") != null)) return;
        r["ergebnis"] = alle.Where(x => x["ziel_ms"] != null).OrderBy(x => x.L("ziel_ms"))
            .Select((x, i) => new JsonObject { ["platz"] = i + 1, ["name"] = x.S("name"), ["zeit_ms"] = x.L("ziel_ms") })
            .Concat(alle.Where(x => x["ziel_ms"] == null).Select(x => new JsonObject { ["platz"] = null, ["name"] = x.S("name"), ["raus"] = x.S("raus") })).Liste();
        r["zustand"] = "fertig";
    }

    static JsonObject Fahrer(JsonObject r, string name) => r["fahrer"].AsArray().OfType<JsonObject>().FirstOrDefault(f => f.S("name") == name);

    static JsonObject Raum(JsonObject r, string ich)
    {
        var s = r.Kopie();
        foreach (var f in s["fahrer"].AsArray().OfType<JsonObject>()) { f.Remove("auto_daten"); f.Remove("pos"); }
        s["ich_drin"] = Fahrer(r, ich) != null;
        return s;
    }

    static void Einsteigen(JsonObject r, string ich)
    {
        var f = r["fahrer"].AsArray();
        if (r.S("zustand") != "lobby") throw new Fehler(409, "Raum ist '" + r.S("zustand") + "'");
        if (r.I("plaetze") > 0 && f.Count >= r.I("plaetze")) throw new Fehler(409, "Raum ist voll");
        f.Add(new JsonObject { ["name"] = ich, ["bereit"] = false, ["auto_nr"] = f.Count + 1, ["runde"] = 0, ["auf_strecke"] = false });
    }

    static JsonNode LiveAktion(Anfrage a)
    {
        var r = RaumVon(a);
        string aktion = a.R("aktion");
        if (aktion == "beitreten")
        {
            if (Fahrer(r, a.Ich) == null) Einsteigen(r, a.Ich);
            return Raum(r, a.Ich);
        }
        var f = Fahrer(r, a.Ich) ?? throw new Fehler(403, "nicht im Raum");
        switch (aktion)
        {
            case "verlassen":
                if (r.S("zustand") == "laeuft" && f["ziel_ms"] == null) f["raus"] = "verlassen";
                else r["fahrer"].AsArray().Remove(f);
                if (r["fahrer"].AsArray().All(x => x.S("raus") != null)) r["zustand"] = "geschlossen";
                else if (r.S("zustand") == "laeuft") Abschluss(r);
                break;
            case "starten":
                Handel.Muss(r.S("anleger") == a.Ich, "nur der Anleger startet");
                if (r.S("zustand") != "lobby") throw new Fehler(409, "Raum ist '" + r.S("zustand") + "'");
                Starten(r);
                break;
            case "bereit":
                f["bereit"] = a.B.B("bereit");
                var alle = r["fahrer"].AsArray();
                if (r.S("zustand") == "lobby" && alle.Count >= Math.Max(2, r.I("plaetze")) && alle.All(x => x.B("bereit"))) Starten(r);
                break;
            case "auto":
                f["modell"] = a.B.S("modell");
                f["autoname"] = a.B.S("auto_name");
                f["auto_daten"] = a.B.S("auto_daten");
                f["save_version"] = a.B.L("save_version");
                return new JsonObject { ["ok"] = true };
            case "pos":
                f["pos"] = new JsonObject { ["p"] = a.B.K("mit"), ["r"] = a.B.K("rot"), ["t"] = a.B.L("t"), ["am"] = Ms() };
                f["runde"] = a.B.I("runde");
                return new JsonObject
                {
                    ["zustand"] = r.S("zustand"), ["serverzeit_ms"] = Ms(), ["start_ms"] = r.L("start_ms"), ["raus"] = f.S("raus"), ["ergebnis"] = r.K("ergebnis"),
                    ["andere"] = r["fahrer"].AsArray().OfType<JsonObject>().Where(x => x != f && x["pos"] != null).Select(x => new JsonObject
                    {
                        ["name"] = x.S("name"), ["p"] = x["pos"].K("p"), ["r"] = x["pos"].K("r"), ["t"] = x["pos"].L("t"), ["runde"] = x.I("runde"),
                        ["alter_ms"] = Ms() - x["pos"].L("am"), ["haengt"] = false, ["auto_nr"] = x.I("auto_nr"), ["ziel_ms"] = x.L("ziel_ms"), ["raus"] = x.S("raus"),
                    }).Liste(),
                };
            case "ziel":
                if (r.S("zustand") != "laeuft") throw new Fehler(409, "Raum ist '" + r.S("zustand") + "'");
                f["ziel_ms"] = a.PI("zeitMs");
                f["auf_strecke"] = false;
                Abschluss(r);
                break;
            default:
                throw new Fehler(400, "unbekannte Aktion '" + aktion + "'");
        }
        return Raum(r, a.Ich);
    }
}
