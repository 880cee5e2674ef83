// Stand-in for the game's trade server: offers, market, post, deliveries, accounts, wishes, auctions, exchange.
using System.Text.Json.Nodes;
using static Server.Program;
using static Server.Speicher;

namespace Server;

public static class Handel
{
    static readonly string[] Laufend = { "offen", "angenommen", "bezahlt" };
    static readonly List<JsonObject> Wuensche = new();
    static readonly Dictionary<string, JsonObject> Auktionen = new();
    static readonly Dictionary<string, long> Boersenkonto = new();

    public static void Muss(bool ok, string warum) { if (!ok) throw new Fehler(403, warum); }
    static void Stand(Tausch t, params string[] erlaubt)
    {
        if (!erlaubt.Contains(t.Status)) throw new Fehler(409, $"Sendung {t.Id} ist '{t.Status}'");
    }

    static JsonArray Tausche(Func<Tausch, bool> wo) => Speicher.Tausche.Values.Where(wo).Select(t => t.J).Liste();

    public static void Karte()
    {
        // --- Tausch ---
        Get("/api/eingang", a => Tausche(t => !t.Intern && t.An == a.Ich && Laufend.Contains(t.Status)));
        Get("/api/ausgang", a => Tausche(t => t.Von == a.Ich && (t.Status == "reserviert" || !t.Intern && Laufend.Contains(t.Status))));
        Get("/api/zustellungen", a => Tausche(t => t.Zu == a.Ich));
        Get("/api/markt", a => Tausche(t => t.Markt && t.Status == "offen"));
        Post("/api/angebote", Anbieten);
        Post("/api/markt/{id}/kaufen", a =>
        {
            var t = TauschVon(a.R("id"));
            if (!t.Markt || t.Status != "offen") throw new Fehler(409, "nicht mehr zu haben");
            if (t.Von == a.Ich) throw new Fehler(409, "eigenes Angebot");
            t.An = a.Ich;
            if (t.Preis > 0) t.Status = "angenommen"; else t.Zustellen(a.Ich, "bezahlt");
            return t.J;
        });
        Post("/api/tausch/{id}/{aktion}", a => Aktion(TauschVon(a.R("id")), a.Ich, a.R("aktion")).J);

        // --- Konten ---
        Get("/api/konten", a => new JsonObject
        {
            ["zins_tag"] = 0,
            ["konten"] = Konten.Values.Where(k => k.Besitzer == a.Ich && !k.Aufgeloest && !Boersenkonto.ContainsValue(k.Id)).Select(k => k.J).Liste(),
        });
        Post("/api/konten", a => KontoNeu(a.Ich, a.P("name"), a.B.L("ziel")).J);
        Patch("/api/konten/{id}", a =>
        {
            var k = KontoVon(a, long.Parse(a.R("id")));
            if (a.B.S("name") is string n && n.Length > 0) k.J["name"] = n;
            if (a.B.B("ziel_setzen") || a.B.L("ziel") != null) k.J["ziel"] = a.B.L("ziel");
            return k.J;
        });
        Delete("/api/konten/{id}", a =>
        {
            var k = KontoVon(a, long.Parse(a.R("id")));
            if (k.Saldo != 0) throw new Fehler(409, "Konto ist nicht leer");
            k.Aufgeloest = true;
            return new JsonObject { ["ok"] = true };
        });
        Post("/api/konten/{id}/aufloesen", a =>
        {
            var k = KontoVon(a, long.Parse(a.R("id")));
            k.Aufgeloest = true;
            if (k.Saldo > 0) Geld(a.Ich, a.Ich, a.Ich, k.Saldo, "aufgeloest", new JsonObject { ["konto_id"] = k.Id, ["name"] = k.J.S("name") });
            k.Buchen("aufloesung", -k.Saldo, a.Ich);
            k.Saldo = 0;
            return k.J;
        });
        Post("/api/konten/{id}/einzahlen", a =>
        {
            var k = KontoVon(a, long.Parse(a.R("id")));
            int betrag = Betrag(a);
            k.Saldo += betrag;
            k.Buchen("einzahlung", betrag, a.Ich);
            var t = Neu(new JsonObject { ["art"] = "money", ["betrag"] = betrag, ["konto_id"] = k.Id, ["save_version"] = a.B.I("save_version") }, a.Ich, a.Ich, "eingezahlt", true);
            return t.J;
        });
        Post("/api/konten/{id}/abheben", a =>
        {
            var k = KontoVon(a, long.Parse(a.R("id")));
            int betrag = Betrag(a);
            if (k.Saldo < betrag) throw new Fehler(409, "nicht genug Guthaben");
            k.Saldo -= betrag;
            k.Buchen("abhebung", -betrag, a.Ich);
            return Geld(a.Ich, a.Ich, a.Ich, betrag, "abgehoben", new JsonObject { ["konto_id"] = k.Id, ["name"] = k.J.S("name") }).J;
        });
        Post("/api/konten/{id}/ueberweisen", a =>
        {
            var k = KontoVon(a, long.Parse(a.R("id")));
            int betrag = Betrag(a);
            string an = a.P("an");
            if (k.Saldo < betrag) throw new Fehler(409, "nicht genug Guthaben");
            k.Saldo -= betrag;
            k.Buchen("ueberweisung", -betrag, an);
            var t = Neu(new JsonObject { ["art"] = "money", ["betrag"] = betrag, ["konto_id"] = k.Id, ["name"] = k.J.S("name") }, a.Ich, an, "offen");
            return t.J;
        });
        Get("/api/konten/{id}/auszug", a =>
        {
            var k = KontoVon(a, long.Parse(a.R("id")));
            int n = int.TryParse(a.Q("anzahl"), out int z) ? z : 30;
            return new JsonObject { ["konto"] = k.J.Kopie(), ["buchungen"] = k.Buchungen.Reverse().Take(n).Select(b => b.DeepClone().AsObject()).Liste() };
        });

        // --- Wuensche ---
        Get("/api/wuensche", WuenscheInfo);
        Post("/api/wuensche", a =>
        {
            // Je Teil (und Auto) ein Eintrag; Menge 0 nimmt ihn heraus.
            foreach (var w in (a.B["wuensche"] as JsonArray ?? throw new Fehler(400, "Feld 'wuensche' fehlt")).OfType<JsonObject>())
            {
                var alt = Wuensche.FirstOrDefault(x => x.S("spieler") == a.Ich && x.S("teil_id") == w.S("teil_id") && x.S("auto") == w.S("auto"));
                long menge = w.L("menge") ?? 1;
                if (alt != null) Wuensche.Remove(alt);
                if (menge > 0)
                    Wuensche.Add(new JsonObject
                    {
                        ["id"] = alt?.L("id") ?? NeueNr(), ["spieler"] = a.Ich, ["teil_id"] = w.S("teil_id") ?? throw new Fehler(400, "Feld 'teil_id' fehlt"),
                        ["name"] = w.S("name") ?? alt?.S("name"), ["menge"] = menge, ["auto"] = w.S("auto"),
                    });
            }
            return WuenscheInfo(a);
        });
        Delete("/api/wuensche/{id}", a =>
        {
            var w = Wuensche.FirstOrDefault(x => x.S("id") == a.R("id")) ?? throw new Fehler(404, "Wunsch unbekannt");
            Muss(w.S("spieler") == a.Ich, "nicht dein Wunsch");
            Wuensche.Remove(w);
            return WuenscheInfo(a);
        });

        // --- Auktionen ---
        Get("/api/auktionen", a => new JsonObject { ["auktionen"] = Auktionen.Values.Where(x => x.S("verkaeufer") == a.Ich).Select(AuktionSicht).Liste() });
        Post("/api/auktionen", a => AuktionSicht(Einstellen(a.Ich, a.B["auto"] ?? a.B, a.B.L("startgebot"), a.B.I("schritt"))));
        Post("/api/auktionen/{id}/zurueckziehen", a =>
        {
            var x = Auktionen.GetValueOrDefault(a.R("id")) ?? throw new Fehler(404, "Auktion unbekannt");
            Muss(x.S("verkaeufer") == a.Ich, "nicht deine Auktion");
            if (x.S("status") != "laufend") throw new Fehler(409, "Auktion ist '" + x.S("status") + "'");
            x["status"] = "zurueckgezogen";
            if (x.S("tausch_id") is string tid) TauschVon(tid).Zustellen(a.Ich, "zurueckgezogen");
            return AuktionSicht(x);
        });

        // --- Boerse: ohne AGs nur das Verrechnungskonto ---
        Get("/api/boerse", a => Boerse(a.Ich));
        Get("/api/boerse/vorschau", a => throw AgUnbekannt(a.Q("kuerzel")));
        foreach (var seite in new[] { "kaufen", "verkaufen", "leerverkaufen", "eindecken", "limit", "beteiligung" })
            Post("/api/boerse/" + seite, a => throw AgUnbekannt(a.P("kuerzel")));
        Delete("/api/boerse/limit/{id}", a => throw new Fehler(404, "Limit " + a.R("id") + " unbekannt"));

        // --- Filialen und Schrotthandel: nur was der Server anbietet, hier nichts ---
        Get("/api/filialen", a => new JsonObject { ["betriebe"] = new JsonArray(), ["lager_max"] = 3 });
        Post("/api/filialen/{betrieb}/kaufen", a => throw new Fehler(404, "Betrieb " + a.R("betrieb") + " unbekannt"));
        Post("/api/filialen/lieferung/{id}/abholen", a => throw new Fehler(404, "Lieferung " + a.R("id") + " unbekannt"));
        Get("/api/schrotthandel", a => new JsonObject { ["angebote"] = new JsonArray(), ["gekauft"] = new JsonArray(), ["max_autos"] = 3 });
        Post("/api/schrotthandel/{id}/{aktion}", a => throw new Fehler(404, "Schrottangebot " + a.R("id") + " unbekannt"));
    }

    static int Betrag(Anfrage a) => a.PI("betrag") is int b && b > 0 ? b : throw new Fehler(400, "Betrag muss groesser 0 sein");
    static Fehler AgUnbekannt(string k) => new(404, "AG '" + k + "' unbekannt");

    static JsonNode Anbieten(Anfrage a)
    {
        var j = a.B as JsonObject ?? throw new Fehler(400, "Angebot fehlt");
        string art = a.P("art"), an = j.S("an");
        if (art == "money" && (j.L("betrag") ?? 0) <= 0) throw new Fehler(400, "Feld 'betrag' fehlt");
        if (art == "money" && string.IsNullOrEmpty(an)) throw new Fehler(400, "Feld 'an' fehlt");
        var t = Neu(j.Kopie(), a.Ich, an, "reserviert");
        t.Markt = string.IsNullOrEmpty(an);
        return t.J;
    }

    public static Tausch Aktion(Tausch t, string ich, string aktion)
    {
        switch (aktion)
        {
            case "abgegeben":
            case "abbrechen":
                Muss(t.Von == ich, "nicht deine Sendung");
                Stand(t, "reserviert");
                t.Status = aktion == "abbrechen" ? "abgebrochen" : t.Intern ? "gehalten" : "offen";
                break;
            case "annehmen":
                Muss(t.An == ich, "nicht an dich");
                Stand(t, "offen");
                if (t.Preis > 0) t.Status = "angenommen"; else t.Zustellen(ich, "bezahlt");
                break;
            case "bezahlt":
                Muss(t.An == ich, "nicht an dich");
                Stand(t, "angenommen");
                t.Zustellen(ich, "bezahlt");
                Geld(t.Von, ich, t.Von, t.Preis, "verkauft", new JsonObject { ["preis"] = t.Preis, ["name"] = t.J.S("name"), ["teil_id"] = t.J.S("teil_id") });
                break;
            case "ablehnen":
                Muss(t.An == ich, "nicht an dich");
                Stand(t, "offen", "angenommen");
                if (t.Markt) { t.An = null; t.Status = "offen"; }
                else t.Zustellen(t.Von, "abgelehnt");
                break;
            case "zurueckziehen":
                Muss(t.Von == ich, "nicht deine Sendung");
                Stand(t, "offen");
                t.Zustellen(t.Von, "zurueckgezogen");
                break;
            case "aufgeben":
                Muss(t.An == ich && t.Zu == ich, "nicht an dich unterwegs");
                t.Zustellen(t.Von, "aufgegeben");
                if (t.Preis > 0)
                {
                    var was = new JsonObject { ["name"] = t.J.S("name"), ["teil_id"] = t.J.S("teil_id") };
                    Geld(t.Von, ich, ich, t.Preis, "erstattet", was);
                    Geld(t.Von, ich, t.Von, -t.Preis, "erstattet", was.Kopie());
                }
                break;
            case "zugestellt":
                Muss(t.Zu == ich, "nicht an dich unterwegs");
                t.Zu = null;
                t.Status = "zugestellt";
                break;
            default:
                throw new Fehler(400, "unbekannte Aktion '" + aktion + "'");
        }
        t.Bei?.Invoke(aktion);
        return t;
    }

    public static Konto KontoNeu(string besitzer, string name, long? ziel, string ag = null)
    {
        var k = new Konto { Besitzer = besitzer, J = new JsonObject { ["id"] = NeueNr(), ["name"] = name, ["saldo"] = 0, ["ziel"] = ziel, ["ag"] = ag } };
        Konten[k.Id] = k;
        return k;
    }

    static JsonNode WuenscheInfo(Anfrage a) => new JsonObject
    {
        ["meine"] = Wuensche.Where(w => w.S("spieler") == a.Ich).Select(w => w.Kopie()).Liste(),
        ["andere"] = Wuensche.Where(w => w.S("spieler") != a.Ich).Select(w => w.Kopie()).Liste(),
    };

    // Ein Auto in die Auktion: haengt an einer eigenen Sendung, laeuft, sobald sie abgegeben ist.
    public static JsonObject Einstellen(string ich, JsonNode auto, long? startgebot, int schritt)
    {
        var x = new JsonObject
        {
            ["id"] = NeueId(), ["verkaeufer"] = ich, ["name"] = auto.S("name"), ["teil_id"] = auto.S("teil_id") ?? auto.S("id"),
            ["kennzeichen"] = auto.S("kennzeichen"), ["status"] = "entwurf", ["startgebot"] = startgebot, ["schritt"] = schritt,
            ["erstellt_am"] = Jetzt(), ["gebote_laufen"] = false,
        };
        Auktionen[x.S("id")] = x;
        if (auto.S("daten") == null && auto["auto"] == null) { x["status"] = "laufend"; return x; }
        var t = Neu(AutoSendung(auto), ich, null, "reserviert", true);
        t.J["auftrag_id"] = x.S("id");
        x["tausch_id"] = t.Id;
        t.Bei = akt =>
        {
            if (akt == "abgegeben") x["status"] = "laufend";
            if (akt == "abbrechen") x["status"] = "abgebrochen";
        };
        return x;
    }

    static JsonObject AuktionSicht(JsonObject x)
    {
        var s = x.Kopie();
        s.Remove("verkaeufer");
        s["darf_zurueckziehen"] = x.S("status") == "laufend";
        return s;
    }

    static JsonNode Boerse(string ich)
    {
        if (!Boersenkonto.TryGetValue(ich, out long id)) Boersenkonto[ich] = id = KontoNeu(ich, "Börse", null).Id;
        return new JsonObject
        {
            ["ags"] = new JsonArray(), ["depotwert"] = 0, ["depot"] = new JsonArray(), ["konto"] = Konten[id].J.Kopie(),
            ["regeln"] = new JsonObject { ["courtage"] = 0, ["courtage_min"] = 0, ["spread"] = 0 }, ["stichtag"] = DateTime.UtcNow.ToString("yyyy-MM-dd"),
            ["limits"] = new JsonArray(), ["ausgefuehrt"] = new JsonArray(), ["meldungen"] = new JsonArray(), ["dividenden"] = new JsonArray(),
            ["shorts"] = new JsonArray(), ["sicherheit"] = 0, ["zins_tag"] = 0, ["hinweise"] = new JsonArray(), ["beteiligungen"] = new JsonArray(),
        };
    }
}
