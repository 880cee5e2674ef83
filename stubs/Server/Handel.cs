// Stand-in for the game's trade server: offers, market, post, deliveries, accounts, wishes, auctions, exchange.
using System.Text.Json.Nodes;
using static Server.Program;
using static Server.Speicher;

namespace Server;

public static class Handel
{
    static readonly string[] Laufend = { "angeboten", "angenommen", "bezahlt" };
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
        Get("/api/zustellungen", a => { AuktionenTakt(); return Tausche(t => t.Zu == a.Ich); });
        Get("/api/markt", a => Tausche(t => t.Markt && t.Status == "angeboten"));
        Post("/api/angebote", Anbieten);
        Post("/api/markt/{id}/kaufen", a =>
        {
            var t = TauschVon(a.R("id"));
            if (!t.Markt || t.Status != "angeboten") throw new Fehler(409, "nicht mehr zu haben");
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
            var t = Neu(new JsonObject { ["art"] = "money", ["betrag"] = betrag, ["konto_id"] = k.Id, ["name"] = k.J.S("name") }, a.Ich, an, "angeboten");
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
        Get("/api/auktionen", a => { AuktionenTakt(); return new JsonObject { ["auktionen"] = Auktionen.Values.Where(x => x.S("verkaeufer") == a.Ich).Select(AuktionSicht).Liste() }; });
        // Das Startgebot liegt knapp unter dem Verkaufswert, den der Mod schickt; ohne ihn gilt ein geschicktes Startgebot.
        Post("/api/auktionen", a => AuktionSicht(Einstellen(a.Ich, a.B["auto"] ?? a.B,
            a.B.L("verkaufswert") is long wert ? wert * 95 / 100 : a.B.L("startgebot"), a.B.I("schritt"))));
        Post("/api/auktionen/{id}/zurueckziehen", a =>
        {
            var x = Auktionen.GetValueOrDefault(a.R("id")) ?? throw new Fehler(404, "Auktion unbekannt");
            Muss(x.S("verkaeufer") == a.Ich, "nicht deine Auktion");
            AuktionenTakt();
            if (x.S("status") != "laufend") throw new Fehler(409, "Auktion ist '" + x.S("status") + "'");
            if (x.B("gebote_laufen")) throw new Fehler(409, "es wird schon geboten");
            x["status"] = "zurueckgezogen";
            if (x.S("tausch_id") is string tid) TauschVon(tid).Zustellen(a.Ich, "zurueckgezogen");
            return AuktionSicht(x);
        });

        // --- Boerse: die AGs des Servers, Kurs fest; gezahlt wird vom Verrechnungskonto ---
        Get("/api/boerse", a => Boerse(a.Ich));
        Get("/api/boerse/vorschau", a => Order(a.Ich, a.Q("seite"), a.Q("kuerzel"), int.TryParse(a.Q("stueck"), out int n) ? n : 0, false));
        Post("/api/boerse/kaufen", a => Order(a.Ich, "kauf", a.P("kuerzel"), a.PI("stueck"), true));
        Post("/api/boerse/verkaufen", a => Order(a.Ich, "verkauf", a.P("kuerzel"), a.PI("stueck"), true));
        foreach (var seite in new[] { "leerverkaufen", "eindecken" })
            Post("/api/boerse/" + seite, a => throw new Fehler(409, "Leerverkauf bietet diese Börse nicht an"));
        Post("/api/boerse/limit", a =>
        {
            string k = a.P("kuerzel"), seite = a.P("seite");
            int stueck = a.PI("stueck");
            double limit = a.B.D("limit");
            double kurs = Ag(k).D("kurs");
            Muss(seite == "kauf" || seite == "verkauf", "Seite kauf oder verkauf");
            var l = new JsonObject { ["id"] = NeueNr(), ["kuerzel"] = k, ["seite"] = seite, ["stueck"] = stueck, ["ausgefuehrt"] = 0, ["limit"] = limit, ["status"] = "offen" };
            if (seite == "kauf" ? kurs <= limit : kurs >= limit)
            {
                Order(a.Ich, seite, k, stueck, true);
                l["ausgefuehrt"] = stueck;
                l["status"] = "ausgefuehrt";
            }
            else Limits.Add((a.Ich, l));
            return new JsonObject { ["limit"] = l.Kopie(), ["boerse"] = Boerse(a.Ich) };
        });
        Delete("/api/boerse/limit/{id}", a =>
        {
            var l = Limits.FirstOrDefault(x => x.Wer == a.Ich && x.L.S("id") == a.R("id"));
            if (l.L == null) throw new Fehler(404, "Limit " + a.R("id") + " unbekannt");
            Limits.Remove(l);
            return Boerse(a.Ich);
        });
        Post("/api/boerse/beteiligung", a =>
        {
            string k = a.P("kuerzel");
            Ag(k);
            var konto = Konten.Values.FirstOrDefault(x => x.Besitzer == a.Ich && !x.Aufgeloest && x.J.S("ag") == k) ?? KontoNeu(a.Ich, "Beteiligung " + k, null, k);
            return new JsonObject { ["konto"] = konto.J.Kopie() };
        });

        // --- Filialen: die Betriebe des Servers; Lieferungen im Takt, hoechstens lager_max ---
        Get("/api/filialen", a => Filialen(a.Ich));
        Post("/api/filialen/{betrieb}/kaufen", a =>
        {
            var b = Betriebe.FirstOrDefault(x => x.S("art") == a.R("betrieb")) ?? throw new Fehler(404, "Betrieb " + a.R("betrieb") + " unbekannt");
            var f = Filiale(a.Ich, b);
            if (f.I("stufe") >= 5) throw new Fehler(409, "hoechste Stufe erreicht");
            int preis = b.I("preis") * (f.I("stufe") + 1);
            f["stufe"] = f.I("stufe") + 1;
            if (f.I("stufe") == 1) f["naechste_am"] = Zeit(DateTime.UtcNow.AddHours(b.I("takt_h")));
            var t = Neu(new JsonObject { ["art"] = "money", ["betrag"] = preis, ["name"] = b.S("name") }, a.Ich, null, "reserviert", true);
            t.Bei = akt => { if (akt == "abbrechen") f["stufe"] = f.I("stufe") - 1; };
            var info = Filialen(a.Ich);
            info["tausch"] = t.J.Kopie();
            return info;
        });
        Post("/api/filialen/lieferung/{id}/abholen", a =>
        {
            Filialen(a.Ich);
            var f = Filialstand.Where(x => x.Key.Wer == a.Ich).Select(x => x.Value)
                .FirstOrDefault(x => (x["lieferungen"] as JsonArray).Any(l => l.S("id") == a.R("id"))) ?? throw new Fehler(404, "Lieferung " + a.R("id") + " unbekannt");
            var liste = (JsonArray)f["lieferungen"];
            var l = liste.First(x => x.S("id") == a.R("id"));
            liste.Remove(l);
            var info = Filialen(a.Ich);
            info["lieferung"] = l;
            return info;
        });

        // --- Schrotthandel: die Ware des Servers fuer alle, wer zuerst kauft ---
        Get("/api/schrotthandel", a => Schrotthandel(a.Ich));
        Post("/api/schrotthandel/{id}/kaufen", a =>
        {
            var x = Schrott.FirstOrDefault(s => s.S("id") == a.R("id")) ?? throw new Fehler(404, "Schrottangebot " + a.R("id") + " unbekannt");
            if (x.S("status") != "offen") throw new Fehler(409, "schon verkauft");
            x["status"] = "gekauft";
            x["kaeufer"] = a.Ich;
            return Schrotthandel(a.Ich);
        });
        Post("/api/schrotthandel/{id}/aufgestellt", a =>
        {
            var x = Schrott.FirstOrDefault(s => s.S("id") == a.R("id") && s.S("kaeufer") == a.Ich && s.S("status") == "gekauft") ?? throw new Fehler(404, "Schrottkauf " + a.R("id") + " unbekannt");
            x["status"] = "aufgestellt";
            return Schrotthandel(a.Ich);
        });
    }

    static readonly JsonObject[] Ags =
    {
        new() { ["kuerzel"] = "WKZ", ["name"] = "Werkzeug AG", ["branche"] = "Werkzeug", ["kurs"] = 50.0 },
        new() { ["kuerzel"] = "RFN", ["name"] = "Reifen AG", ["branche"] = "Reifen", ["kurs"] = 20.0 },
        new() { ["kuerzel"] = "LCK", ["name"] = "Lack AG", ["branche"] = "Lack", ["kurs"] = 80.0 },
    };
    static readonly Dictionary<(string Wer, string Kuerzel), (int Stueck, long Einstand)> Depot = new();
    static readonly List<(string Wer, JsonObject L)> Limits = new();

    static JsonObject Ag(string k) => Ags.FirstOrDefault(x => x.S("kuerzel") == k) ?? throw AgUnbekannt(k);

    // Eine Order zum festen Kurs: Vorschau ohne, Ausfuehren mit Buchung auf dem Verrechnungskonto.
    static JsonNode Order(string ich, string seite, string k, int stueck, bool ausfuehren)
    {
        var ag = Ag(k);
        if (stueck <= 0) throw new Fehler(400, "Stückzahl muss groesser 0 sein");
        if (seite != "kauf" && seite != "verkauf") throw new Fehler(409, "Leerverkauf bietet diese Börse nicht an");
        double kurs = ag.D("kurs");
        long betrag = (long)Math.Round(kurs * stueck);
        var hat = Depot.GetValueOrDefault((ich, k));
        if (seite == "verkauf" && hat.Stueck < stueck) throw new Fehler(409, "nur " + hat.Stueck + " Stück im Depot");
        long einstand = seite == "verkauf" ? hat.Einstand * stueck / hat.Stueck : betrag;
        var o = new JsonObject { ["seite"] = seite, ["kuerzel"] = k, ["stueck"] = stueck, ["betrag"] = betrag, ["courtage"] = 0, ["durchschnitt"] = kurs, ["kurs_vorher"] = kurs, ["kurs_nachher"] = kurs };
        if (seite == "verkauf") o["gewinn"] = betrag - einstand;
        if (!ausfuehren) return o;
        Boerse(ich);
        var konto = Konten[Boersenkonto[ich]];
        if (seite == "kauf" && konto.Saldo < betrag) throw new Fehler(409, "nicht genug Guthaben auf dem Verrechnungskonto");
        konto.Saldo += (int)(seite == "kauf" ? -betrag : betrag);
        konto.Buchen(seite, (int)(seite == "kauf" ? -betrag : betrag), k);
        hat = seite == "kauf" ? (hat.Stueck + stueck, hat.Einstand + betrag) : (hat.Stueck - stueck, hat.Einstand - einstand);
        if (hat.Stueck == 0) Depot.Remove((ich, k)); else Depot[(ich, k)] = hat;
        o["boerse"] = Boerse(ich);
        return o;
    }

    static readonly JsonObject[] Betriebe =
    {
        new() { ["art"] = "teilehandel", ["name"] = "Teilehandel", ["text"] = "Kisten mit Gebrauchtteilen", ["preis"] = 5000, ["takt_h"] = 4,
            ["daten"] = new JsonObject { ["teile"] = 3, ["tuning"] = 0.2, ["zustand_min"] = 0.3 } },
        new() { ["art"] = "abschleppdienst", ["name"] = "Abschleppdienst", ["text"] = "bringt ein bestelltes Wrack auf den Schrottplatz", ["preis"] = 8000, ["takt_h"] = 0,
            ["daten"] = new JsonObject { ["modell"] = "car_coupe", ["name"] = "Coupe 3.0" } },
    };
    static readonly Dictionary<(string Wer, string Art), JsonObject> Filialstand = new();

    static JsonObject Filiale(string ich, JsonObject b)
    {
        if (!Filialstand.TryGetValue((ich, b.S("art")), out var f))
            Filialstand[(ich, b.S("art"))] = f = new JsonObject { ["stufe"] = 0, ["naechste_am"] = null, ["lieferungen"] = new JsonArray() };
        // Faellige Lieferungen ins Lager, je Takt eine
        var liste = (JsonArray)f["lieferungen"];
        while (f.I("stufe") > 0 && liste.Count < 3 && DateTime.Parse(f.S("naechste_am")).ToUniversalTime() <= DateTime.UtcNow)
        {
            var d = b["daten"].DeepClone().AsObject();
            if (b.S("art") == "teilehandel") d["saat"] = NeueNr();
            liste.Add(new JsonObject { ["id"] = NeueId(), ["betrieb"] = b.S("art"), ["ereignis"] = "normal", ["daten"] = d, ["bereit_am"] = f.S("naechste_am"), ["bereit"] = true });
            f["naechste_am"] = Zeit(DateTime.Parse(f.S("naechste_am")).ToUniversalTime().AddHours(Math.Max(b.I("takt_h"), 0)));
        }
        return f;
    }

    static JsonObject Filialen(string ich) => new()
    {
        ["lager_max"] = 3,
        ["betriebe"] = Betriebe.Select(b =>
        {
            var f = Filiale(ich, b);
            return new JsonObject
            {
                ["art"] = b.S("art"), ["name"] = b.S("name"), ["text"] = b.S("text"), ["offen"] = true, ["stufe"] = f.I("stufe"),
                ["preis"] = f.I("stufe") >= 5 ? null : b.I("preis") * (f.I("stufe") + 1), ["takt_h"] = b.I("takt_h"), ["naechste_am"] = f.S("naechste_am"),
                ["zahlt"] = false, ["lieferungen"] = f["lieferungen"].DeepClone(),
            };
        }).Liste(),
    };

    static readonly List<JsonObject> Schrott = new()
    {
        new() { ["id"] = "sh1", ["art"] = "teile", ["preis"] = 150, ["status"] = "offen", ["daten"] = new JsonObject { ["kategorie"] = "Bremsen", ["teile"] = 2, ["zustand_min"] = 0.2, ["zustand_max"] = 0.5, ["saat"] = 3 } },
        new() { ["id"] = "sh2", ["art"] = "teile", ["preis"] = 200, ["status"] = "offen", ["daten"] = new JsonObject { ["teile"] = 3, ["zustand_min"] = 0.1, ["zustand_max"] = 0.45, ["saat"] = 5 } },
        new() { ["id"] = "sh3", ["art"] = "auto", ["preis"] = 2500, ["status"] = "offen", ["daten"] = new JsonObject { ["modell"] = "car_kombi", ["name"] = "Kombi 1.6" } },
        new() { ["id"] = "sh4", ["art"] = "auto", ["preis"] = 3000, ["status"] = "offen", ["daten"] = new JsonObject { ["modell"] = "car_coupe", ["name"] = "Coupe 3.0", ["selten"] = true } },
    };

    static JsonObject Schrotthandel(string ich)
    {
        string bis = Zeit(DateTime.UtcNow.Date.AddHours((DateTime.UtcNow.Hour / 4 + 1) * 4));
        JsonObject Sicht(JsonObject x) { var s = x.Kopie(); s["meins"] = x.S("kaeufer") == ich; s.Remove("kaeufer"); s["verfaellt_am"] = bis; return s; }
        return new JsonObject
        {
            ["naechste_am"] = bis, ["max_autos"] = 3,
            ["angebote"] = Schrott.Where(x => x.S("status") == "offen").Select(Sicht).Liste(),
            ["gekauft"] = Schrott.Where(x => x.S("art") == "auto" && x.S("status") == "gekauft" && x.S("kaeufer") == ich).Select(Sicht).Liste(),
        };
    }

    static int Betrag(Anfrage a) => a.PI("betrag") is int b && b > 0 ? b : throw new Fehler(400, "Betrag muss groesser 0 sein");
    static Fehler AgUnbekannt(string k) => new(404, "AG '" + k + "' unbekannt");

    static JsonNode Anbieten(Anfrage a)
    {
        var j = a.B as JsonObject ?? throw new Fehler(400, "Angebot fehlt");
        string art = a.P("art"), an = j.S("an");
        if (art == "money" && (j.L("betrag") ?? 0) <= 0) throw new Fehler(400, "Feld 'betrag' fehlt");
        // Geld ohne Empfaenger geht an den Laden (Schrotthandel), nie in den Markt.
        var t = Neu(j.Kopie(), a.Ich, an, "reserviert", art == "money" && string.IsNullOrEmpty(an));
        t.Markt = string.IsNullOrEmpty(an) && art != "money";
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
                t.Status = aktion == "abbrechen" ? "abgebrochen" : t.Intern ? "gehalten" : "angeboten";
                break;
            case "annehmen":
                Muss(t.An == ich, "nicht an dich");
                Stand(t, "angeboten");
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
                Stand(t, "angeboten", "angenommen");
                if (t.Markt) { t.An = null; t.Status = "angeboten"; }
                else t.Zustellen(t.Von, "abgelehnt");
                break;
            case "zurueckziehen":
                Muss(t.Von == ich, "nicht deine Sendung");
                Stand(t, "angeboten");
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
        if (auto.S("daten") == null && auto["auto"] == null) { Laufen(x); return x; }
        var t = Neu(AutoSendung(auto), ich, null, "reserviert", true);
        t.J["auftrag_id"] = x.S("id");
        x["tausch_id"] = t.Id;
        t.Bei = akt =>
        {
            if (akt == "abgegeben") Laufen(x);
            if (akt == "abbrechen") x["status"] = "abgebrochen";
        };
        return x;
    }

    // Die Dauer einer Auktion (Aufruf --auktion=SEKUNDEN); geboten wird ab der Haelfte, der Zuschlag faellt am Ende.
    public static TimeSpan AuktionDauer = TimeSpan.FromMinutes(15);

    static void Laufen(JsonObject x)
    {
        x["status"] = "laufend";
        x["gebote_ab"] = Zeit(DateTime.UtcNow + AuktionDauer / 2);
        x["zuschlag_am"] = Zeit(DateTime.UtcNow + AuktionDauer);
    }

    // NPCs bieten ab gebote_ab je Zehntel der Dauer einen Schritt mehr; am Ende bekommt das hoechste
    // Gebot den Zuschlag, der Erloes geht als Zustellung an den Verkaeufer.
    static void AuktionenTakt()
    {
        foreach (var x in Auktionen.Values.Where(x => x.S("status") == "laufend" && x["gebote_ab"] != null))
        {
            DateTime ab = DateTime.Parse(x.S("gebote_ab")).ToUniversalTime(), ende = DateTime.Parse(x.S("zuschlag_am")).ToUniversalTime();
            x["gebote_laufen"] = DateTime.UtcNow >= ab;
            if (DateTime.UtcNow < ende) continue;
            long schritt = x.I("schritt") > 0 ? x.I("schritt") : 500, gebote = 1 + (long)((ende - ab) / (AuktionDauer / 10));
            long preis = x.L("startgebot") is long start ? start + (gebote - 1) * schritt : gebote * schritt;
            x["status"] = "verkauft";
            x["endpreis"] = preis;
            if (x.S("tausch_id") is string tid) { var t = TauschVon(tid); t.Zu = null; t.Status = "verkauft"; }
            Geld("Auktionshaus", x.S("verkaeufer"), x.S("verkaeufer"), preis, "verkauft",
                new JsonObject { ["teil_id"] = "auktion", ["name"] = x.S("name"), ["preis"] = preis });
        }
    }

    static JsonObject AuktionSicht(JsonObject x)
    {
        var s = x.Kopie();
        s.Remove("verkaeufer");
        s["darf_zurueckziehen"] = x.S("status") == "laufend" && !x.B("gebote_laufen");
        return s;
    }

    static JsonNode Boerse(string ich)
    {
        if (!Boersenkonto.TryGetValue(ich, out long id)) Boersenkonto[ich] = id = KontoNeu(ich, "Börse", null).Id;
        return new JsonObject
        {
            ["ags"] = Ags.Select(x => { var g = x.Kopie(); g["geld"] = x.D("kurs"); g["brief"] = x.D("kurs"); g["veraenderung"] = 0; return g; }).Liste(),
            ["depotwert"] = Depot.Where(d => d.Key.Wer == ich).Sum(d => (long)Math.Round(Ag(d.Key.Kuerzel).D("kurs") * d.Value.Stueck)),
            ["depot"] = Depot.Where(d => d.Key.Wer == ich).Select(d =>
            {
                long wert = (long)Math.Round(Ag(d.Key.Kuerzel).D("kurs") * d.Value.Stueck);
                return new JsonObject { ["kuerzel"] = d.Key.Kuerzel, ["name"] = Ag(d.Key.Kuerzel).S("name"), ["stueck"] = d.Value.Stueck, ["einstand"] = d.Value.Einstand,
                    ["wert"] = wert, ["gewinn"] = wert - d.Value.Einstand, ["gewinn_prozent"] = d.Value.Einstand == 0 ? 0 : 100.0 * (wert - d.Value.Einstand) / d.Value.Einstand };
            }).Liste(),
            ["konto"] = Konten[id].J.Kopie(),
            ["regeln"] = new JsonObject { ["courtage"] = 0, ["courtage_min"] = 0, ["spread"] = 0 }, ["stichtag"] = DateTime.UtcNow.ToString("yyyy-MM-dd"),
            ["limits"] = Limits.Where(l => l.Wer == ich).Select(l => l.L).Liste(), ["ausgefuehrt"] = new JsonArray(), ["meldungen"] = new JsonArray(), ["dividenden"] = new JsonArray(),
            ["shorts"] = new JsonArray(), ["sicherheit"] = 0, ["zins_tag"] = 0, ["hinweise"] = new JsonArray(), ["beteiligungen"] = new JsonArray(),
        };
    }
}
