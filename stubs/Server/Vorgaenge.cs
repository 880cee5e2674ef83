// Stand-in for the game's trade server: repair orders, car loans, the car pool, cases and build orders.
using System.Text.Json.Nodes;
using static Server.Program;
using static Server.Speicher;

namespace Server;

// Auftrag, Leihe oder Pool-Auto: ein Datensatz mit den Sendungen, die an ihm haengen.
public class Vorgang
{
    public string Art;
    public JsonObject J;
    public JsonNode Daten;
    public int Offen;
    public readonly HashSet<string> Entfernen = new();
    public readonly List<Tausch> Sendungen = new();
    public string Id => J.S("id");
    public string F(string k) => J.S(k);
    public string Status { get => J.S("status"); set => J["status"] = value; }
}

public static class Vorgaenge
{
    static readonly Dictionary<string, Vorgang> Alle = new();

    public static void Karte()
    {
        Get("/api/auftraege", a => new JsonObject
        {
            ["brett"] = Liste(a, "auftrag", v => v.Status == "offen" && v.F("auftraggeber") != a.Ich),
            ["meine"] = Liste(a, "auftrag", v => v.F("auftraggeber") == a.Ich && v.Status != "abgebrochen"),
            ["angenommen"] = Liste(a, "auftrag", v => v.F("reparierer") == a.Ich && (v.Status is "in_arbeit" or "zur_abnahme" || v.Entfernen.Contains(a.Ich))),
        });
        Post("/api/auftraege", a =>
        {
            var b = a.B as JsonObject ?? throw new Fehler(400, "Auftrag fehlt");
            var v = Neu("auftrag", a.Ich, new JsonObject
            {
                ["auftraggeber"] = a.Ich, ["preis"] = b.I("preis"), ["aufgaben"] = b.K("aufgaben") ?? new JsonArray(), ["notiz"] = b.S("notiz"), ["reklamationen"] = 0,
            }, b["auto"], "offen");
            if (b.I("preis") > 0) v.J["geld_tausch"] = Haengen(v, Speicher.Neu(new JsonObject { ["art"] = "money", ["betrag"] = b.I("preis") }, a.Ich, null, "reserviert", true), "offen").Id;
            return Sicht(v, a.Ich);
        });
        Get("/api/leihen", a => new JsonObject
        {
            ["verliehen"] = Liste(a, "leihe", v => v.F("verleiher") == a.Ich && v.Status != "abgebrochen"),
            ["geliehen"] = Liste(a, "leihe", v => v.F("empfaenger") == a.Ich && v.Status is not ("entwurf" or "abgebrochen")),
        });
        Post("/api/leihen", a =>
        {
            string an = a.P("an");
            var auto = a.B["auto"] as JsonObject ?? throw new Fehler(400, "Feld 'auto' fehlt");
            var v = Neu("leihe", a.Ich, new JsonObject
            {
                ["auftraggeber"] = a.Ich, ["verleiher"] = a.Ich, ["empfaenger"] = an, ["leih_tage"] = a.B.I("tage"), ["auto_bei"] = a.Ich,
            }, auto, "angeboten");
            return Sicht(v, a.Ich);
        });
        Get("/api/pool", a => new JsonObject
        {
            ["autos"] = Liste(a, "pool", v => v.Status is "frei" or "unterwegs" || v.Status == "entwurf" && v.F("besitzer") == a.Ich),
            ["entfernen"] = Liste(a, "pool", v => v.Entfernen.Contains(a.Ich)),
        });
        Post("/api/pool", a =>
        {
            var auto = a.B["auto"] as JsonObject ?? throw new Fehler(400, "Feld 'auto' fehlt");
            var v = Neu("pool", a.Ich, new JsonObject { ["auftraggeber"] = a.Ich, ["besitzer"] = a.Ich }, auto, "frei");
            v.J["vorlage_tausch"] = v.J["auto_tausch"]?.DeepClone();
            return Sicht(v, a.Ich);
        });
        // Faelle reichen Spieler im Webportal ein; hier steht je Spieler einer fest bereit.
        Get("/api/faelle", a => new JsonObject
        {
            ["brett"] = new JsonArray(Fall(a.Ich).Where(f => f.S("status") == "offen").Select(f => (JsonNode)f.Kopie()).ToArray()),
            ["meine"] = new JsonArray(),
            ["angenommen"] = new JsonArray(Fall(a.Ich).Where(f => f.S("status") != "offen").Select(f => (JsonNode)f.Kopie()).ToArray()),
        });
        Post("/api/faelle/{id}/{aktion}", a =>
        {
            var f = Fall(a.Ich).FirstOrDefault(x => x.S("id") == a.R("id")) ?? throw new Fehler(404, "Fall " + a.R("id") + " unbekannt");
            string aktion = a.R("aktion"), status = f.S("status");
            void Muss(params string[] st) { if (!st.Contains(status)) throw new Fehler(409, $"Fall {f.S("id")} ist '{status}'"); }
            switch (aktion)
            {
                case "annehmen": Muss("offen"); f["status"] = "in_arbeit"; f["rolle"] = "loeser"; f["loeser"] = a.Ich; break;
                case "ablehnen": Muss("offen"); break;
                case "aufgeben": Muss("in_arbeit"); f["status"] = "offen"; f["rolle"] = "offen"; f["loeser"] = null; break;
                case "abgeben":
                    Muss("in_arbeit");
                    var z = a.B["daten"];
                    int defekt = f["teile"].Texte().Count(t => z.D(t) < 0.9);
                    f["noch_defekt"] = defekt;
                    f["status"] = defekt == 0 ? "bestanden" : "nicht_bestanden";
                    if (defekt == 0 && f.I("lohn") > 0) Geld(f.S("einreicher"), a.Ich, a.Ich, f.I("lohn"), "bezahlt", new JsonObject { ["teil_id"] = "fall", ["name"] = "Fall: " + f.S("modell") });
                    break;
                default: throw new Fehler(400, "unbekannte Aktion '" + aktion + "'");
            }
            return f.Kopie();
        });
        foreach (var (bereich, art) in new[] { ("auftraege", ""), ("leihen", "leihe"), ("pool", "pool") })
            Post("/api/" + bereich + "/{id}/{aktion}", a => Sicht(Aktion(Holen(a.R("id"), art), a.Ich, a.R("aktion"), a.B), a.Ich));
        foreach (var vor in new[] { "/api", "/api/v21" })
        {
            Get(vor + "/leihen/{id}/daten", a =>
            {
                var v = Holen(a.R("id"), "leihe");
                Handel.Muss(v.F("empfaenger") == a.Ich || v.F("verleiher") == a.Ich, "nicht deine Leihe");
                return v.Daten?.DeepClone() ?? new JsonObject();
            });
            // Die Angaben des Fall-Autos, wie der Fall sie traegt: Modell, Konfiguration, Zustand, die kaputten Teile.
            Get(vor + "/faelle/{id}/daten", a =>
            {
                var f = Fall(a.Ich).FirstOrDefault(x => x.S("id") == a.R("id")) ?? throw new Fehler(404, "Fall " + a.R("id") + " unbekannt");
                var d = new JsonObject();
                foreach (var k in new[] { "car_file", "config", "modell", "zustand", "teile" }) d[k] = f.K(k);
                return d;
            });
        }

        // Bauauftraege stellt der Server selbst aus: je Spieler zwei feste, schlichte Auftraege.
        Get("/api/bauauftraege", a => new JsonObject
        {
            ["brett"] = Bau(a.Ich).Where(b => b.S("status") == "offen").Liste(),
            ["meine"] = Bau(a.Ich).Where(b => b.S("status") != "offen").Liste(), ["max_angenommen"] = 2,
        });
        Post("/api/bauauftraege/{id}/{aktion}", a =>
        {
            var b = Bau(a.Ich).FirstOrDefault(x => x.S("id") == a.R("id")) ?? throw new Fehler(404, "Bauauftrag " + a.R("id") + " unbekannt");
            string aktion = a.R("aktion"), status = b.S("status");
            switch (aktion)
            {
                case "annehmen":
                    if (status != "offen") throw new Fehler(409, $"Bauauftrag {b.S("id")} ist '{status}'");
                    if (Bau(a.Ich).Count(x => x.S("status") == "angenommen") >= 2) throw new Fehler(409, "schon 2 Bauauftraege angenommen");
                    b["status"] = "angenommen"; b["angenommen_am"] = Jetzt(); b["frist"] = Zeit(DateTime.UtcNow.AddDays(3));
                    return b.Kopie();
                case "zurueckgeben":
                    if (status != "angenommen") throw new Fehler(409, $"Bauauftrag {b.S("id")} ist '{status}'");
                    if (RennFolgen.TryGetValue(b.S("id"), out var folge)) { b["status"] = "zurueckgegeben"; folge(aktion); return b.Kopie(); }
                    b["status"] = "offen"; b["angenommen_am"] = null; b["frist"] = null;
                    return b.Kopie();
                case "pruefen":
                    if (status != "angenommen") throw new Fehler(409, $"Bauauftrag {b.S("id")} ist '{status}'");
                    return BauPruefen(b, a.B);
                case "abliefern":
                    if (status != "angenommen") throw new Fehler(409, $"Bauauftrag {b.S("id")} ist '{status}'");
                    if (!BauPruefen(b, a.B).B("erfuellt")) throw new Fehler(422, "nicht alle Wuensche erfuellt");
                    var t = Speicher.Neu(AutoSendung(a.B), a.Ich, null, "reserviert", true);
                    b["tausch_id"] = t.Id;
                    t.Bei = akt =>
                    {
                        if (akt != "abgegeben") return;
                        b["status"] = "abgeliefert"; b["lohn"] = (int)(b.D("praemie") * a.B.D("wert"));
                        if (RennFolgen.TryGetValue(b.S("id"), out var folge)) folge("abgeliefert");
                        Geld(b.S("auftraggeber"), a.Ich, a.Ich, b.I("lohn"), "bezahlt", new JsonObject { ["teil_id"] = "bauauftrag", ["name"] = "Bauauftrag: " + b.S("titel") });
                    };
                    return b.Kopie();
            }
            throw new Fehler(400, "unbekannte Aktion '" + aktion + "'");
        });
    }

    static readonly Dictionary<string, List<JsonObject>> FallListen = new();

    static List<JsonObject> Fall(string ich) => FallListen.TryGetValue(ich, out var l) ? l : FallListen[ich] = new List<JsonObject>
    {
        new()
        {
            ["id"] = NeueId(), ["status"] = "offen", ["rolle"] = "offen", ["einreicher"] = "Werkstattkunde", ["car_file"] = "car_kombi", ["config"] = 0,
            ["modell"] = "Kombi 1.6", ["zustand"] = 0.6, ["beschreibung"] = "Quietscht beim Bremsen.", ["lohn"] = 500, ["frist"] = 0,
            ["teile"] = new JsonArray("suspension/klocki_1"), ["erstellt_am"] = Jetzt(),
        },
    };

    static readonly Dictionary<string, List<JsonObject>> BauListen = new();
    static readonly Dictionary<string, Action<string>> RennFolgen = new();
    static readonly Dictionary<string, Func<JsonNode, IEnumerable<JsonObject>>> RennBedingungen = new();

    // Der Bauauftrag eines Teilnehmers am Bau-Rennen: gleich angenommen; zurueckgeben heisst
    // aussteigen, abliefern heisst ins Ziel. folge erfaehrt beides; bedingungen prueft die
    // gemeldeten Werte gegen die Bedingungen des Rennens.
    public static string RennAuftrag(string ich, JsonObject r, Action<string> folge, Func<JsonNode, IEnumerable<JsonObject>> bedingungen)
    {
        var b = new JsonObject
        {
            ["id"] = NeueId(), ["stufe"] = r.S("stufe"), ["auftraggeber"] = r.S("ersteller"), ["titel"] = "Bau-Rennen #" + r.S("id"), ["text"] = "Bau-Rennen #" + r.S("id"),
            ["praemie"] = 1.5, ["art"] = r.S("art") == "motor" ? "motorrennen" : "rennen", ["modelle"] = new JsonArray(r["modell"]?.DeepClone()), ["status"] = "angenommen", ["angenommen_am"] = Jetzt(), ["frist"] = r.S("endet_am"),
            ["wuensche"] = new JsonArray(new JsonObject { ["art"] = "mechanik_min", ["wert"] = 1.0 }, new JsonObject { ["art"] = "karosserie_min", ["wert"] = 1.0 }),
        };
        Bau(ich).Add(b);
        RennFolgen[b.S("id")] = folge;
        RennBedingungen[b.S("id")] = bedingungen;
        return b.S("id");
    }

    public static JsonObject BauVon(string ich, string id) => Bau(ich).First(b => b.S("id") == id);

    static List<JsonObject> Bau(string ich)
    {
        if (BauListen.TryGetValue(ich, out var l)) return l;
        JsonObject Auftrag(string modell, string titel, string art, double wert, double praemie) => new()
        {
            ["id"] = NeueId(), ["stufe"] = "leicht", ["auftraggeber"] = "Werkstattkunde", ["titel"] = titel, ["text"] = titel, ["praemie"] = praemie,
            ["art"] = "auftrag", ["modelle"] = new JsonArray(modell), ["status"] = "offen", ["verfaellt_am"] = Zeit(DateTime.UtcNow.AddDays(7)),
            ["wuensche"] = new JsonArray(new JsonObject { ["art"] = art, ["wert"] = wert }),
        };
        return BauListen[ich] = new List<JsonObject> { Auftrag("car_kombi", "Kombi fuer die Familie", "mechanik_min", 0.1, 1.2), Auftrag("car_coupe", "Coupe wie neu", "karosserie_min", 0.99, 1.5) };
    }

    // Die Wuensche gegen die gemeldeten Werte: Modell, Mechanik, Karosserie, Bereiche, beim Bau-Rennen dessen Bedingungen.
    static JsonObject BauPruefen(JsonObject b, JsonNode w)
    {
        var wuensche = new JsonArray();
        bool alle = b["modelle"].Texte().Contains(w.S("teil_id"));
        wuensche.Add(new JsonObject { ["art"] = "modell", ["ist"] = w.S("teil_id"), ["erfuellt"] = alle });
        foreach (var x in b["wuensche"].AsArray())
        {
            double ist = x.S("art") switch { "mechanik_min" => w.D("zustand_mechanik"), "karosserie_min" => w.D("zustand_karosserie"), _ => w["bereiche"].D(x.S("bereich") ?? "") };
            bool ok = ist >= x.D("wert");
            alle &= ok;
            var y = x.DeepClone().AsObject();
            y["ist"] = ist; y["erfuellt"] = ok;
            wuensche.Add(y);
        }
        foreach (var y in RennBedingungen.TryGetValue(b.S("id"), out var bedingungen) ? bedingungen(w) : [])
        {
            alle &= y.B("erfuellt");
            wuensche.Add(y);
        }
        return new JsonObject { ["id"] = b.S("id"), ["erfuellt"] = alle, ["wuensche"] = wuensche };
    }

    static Vorgang Holen(string id, string art = "") =>
        Alle.TryGetValue(id ?? "", out var v) && (art == "" || v.Art == art) ? v : throw new Fehler(404, "Vorgang " + id + " unbekannt");

    static JsonArray Liste(Anfrage a, string art, Func<Vorgang, bool> wo) =>
        Alle.Values.Where(v => v.Art == art && wo(v)).Select(v => Sicht(v, a.Ich)).Liste();

    // Neuer Vorgang; mit Auto haengt eine Sendung daran, die erst abgegeben sein muss.
    static Vorgang Neu(string art, string ich, JsonObject j, JsonNode auto, string bereit)
    {
        j["id"] = NeueId();
        j["status"] = "entwurf";
        j["erstellt_am"] = Jetzt();
        var v = new Vorgang { Art = art, J = j, Daten = auto?.DeepClone() };
        Alle[v.Id] = v;
        if (auto is JsonObject d)
        {
            j["auto"] = AutoKurz(d);
            j["auto_tausch"] = Haengen(v, Speicher.Neu(AutoSendung(d), ich, null, "reserviert", true), bereit).Id;
        }
        else v.Status = bereit;
        return v;
    }

    static Tausch Haengen(Vorgang v, Tausch t, string bereit)
    {
        v.Offen++;
        v.Sendungen.Add(t);
        t.J["auftrag_id"] = v.Id;
        t.Bei = akt =>
        {
            if (akt == "abgegeben" && --v.Offen == 0 && v.Status == "entwurf") v.Status = bereit;
            if (akt != "abbrechen" || v.Status != "entwurf") return;
            v.Status = "abgebrochen";
            Zurueck(v, v.F("auftraggeber"), "abgebrochen");
        };
        return t;
    }

    // Was der Server von einem Vorgang haelt, geht an wer zurueck.
    static void Zurueck(Vorgang v, string wer, string status, string art = null)
    {
        foreach (var t in v.Sendungen.Where(t => t.Status == "gehalten" && (art == null || t.J.S("art") == art)))
            t.Zustellen(wer, status);
    }

    // Eine Kopie des gehaltenen Autos an wer zustellen.
    static Tausch Kopie(Vorgang v, string wer)
    {
        var j = AutoSendung(v.Daten ?? new JsonObject());
        j["auftrag_id"] = v.Id;
        var t = Speicher.Neu(j, v.F("auftraggeber"), wer, "bezahlt", true);
        t.Zu = wer;
        return t;
    }

    // Ein Schritt mit Auto: der Handelnde gibt es ab, erst dann gilt der Schritt.
    static void Schritt(Vorgang v, string ich, string aktion, JsonNode auto, string an, Action fertig)
    {
        var t = Speicher.Neu(AutoSendung(auto), ich, an, "reserviert", true);
        t.J["auftrag_id"] = v.Id;
        v.J["schritt"] = aktion;
        v.J["schritt_tausch"] = t.Id;
        t.Bei = akt =>
        {
            if (akt is not ("abgegeben" or "abbrechen")) return;
            v.J["schritt"] = null;
            v.J["schritt_tausch"] = null;
            if (akt != "abgegeben") return;
            fertig();
            t.Zustellen(an, v.Status);
        };
    }

    static void Stand(Vorgang v, params string[] erlaubt)
    {
        if (!erlaubt.Contains(v.Status)) throw new Fehler(409, $"{v.Art} {v.Id} ist '{v.Status}'");
    }

    static Vorgang Aktion(Vorgang v, string ich, string aktion, JsonNode b)
    {
        if (aktion == "entfernt") { Handel.Muss(v.Entfernen.Remove(ich), "nichts zu entfernen"); return v; }
        if (!Darf(v, ich).Contains(aktion))
            throw Darf(v, "").Contains(aktion) ? new Fehler(403, $"'{aktion}' darfst du bei {v.Art} {v.Id} nicht")
                : Bekannt[v.Art].Contains(aktion) ? new Fehler(409, $"'{aktion}' geht bei {v.Art} {v.Id} ('{v.Status}') nicht")
                : new Fehler(400, "unbekannte Aktion '" + aktion + "'");
        string geber = v.F("auftraggeber");
        JsonNode auto = b?["auto"];
        if (b?["fehlteile"] is JsonArray fehlt) v.J["fehlteile"] = fehlt.DeepClone();
        switch (v.Art, aktion)
        {
            case ("auftrag", "zurueckziehen"):
            case ("leihe", "zurueckziehen"):
            case ("pool", "zurueckziehen"):
                v.Status = "zurueckgezogen";
                Zurueck(v, geber, "zurueckgezogen");
                break;
            case ("auftrag", "annehmen"):
                v.Status = "in_arbeit";
                v.J["reparierer"] = ich;
                // Das Auto ist beim Reparierer, sobald seine Kopie zugestellt ist; bis dahin traegt
                // der Auftrag diese Sendung als auto_tausch.
                var kopie = Kopie(v, ich);
                v.J["auto_tausch"] = kopie.Id;
                kopie.Bei = akt => { if (akt == "zugestellt" && v.Status == "in_arbeit") v.J["auto_bei"] = ich; };
                break;
            case ("auftrag", "fertig"):
                if (auto != null) Schritt(v, ich, aktion, auto, geber, () => { v.Status = "zur_abnahme"; v.J["auto_bei"] = geber; });
                else v.Status = "zur_abnahme";
                break;
            case ("auftrag", "aufgeben"):
                void Aufgeben() { v.Status = "aufgegeben"; v.J["auto_bei"] = geber; Zurueck(v, geber, "aufgegeben", "money"); }
                if (auto != null) Schritt(v, ich, aktion, auto, geber, Aufgeben);
                else
                {
                    // Ohne Auto: die steckende Kopie kommt nicht mehr an.
                    if (Speicher.Tausche.GetValueOrDefault(v.F("auto_tausch") ?? "") is { Zu: not null } steckt) { steckt.Zu = null; steckt.Status = "abgebrochen"; }
                    Aufgeben(); Zurueck(v, geber, "aufgegeben"); v.Entfernen.Add(ich);
                }
                break;
            case ("auftrag", "reklamieren"):
                void Reklamieren() { v.Status = "in_arbeit"; v.J["auto_bei"] = v.F("reparierer"); v.J["reklamationen"] = v.J.I("reklamationen") + 1; }
                v.J["reklamation"] = b.S("reklamation") ?? b.S("grund");
                if (auto != null) Schritt(v, ich, aktion, auto, v.F("reparierer"), Reklamieren);
                else Reklamieren();
                break;
            case ("auftrag", "abnehmen"):
                v.Status = "abgenommen";
                foreach (var t in v.Sendungen.Where(t => t.Status == "gehalten" && t.J.S("art") == "money")) t.Zustellen(v.F("reparierer"), "bezahlt");
                break;
            case ("leihe", "annehmen"):
                v.Status = "verliehen";
                v.J["auto_bei"] = ich;
                if (v.J.I("leih_tage") > 0) v.J["faellig_am"] = Zeit(DateTime.UtcNow.AddDays(v.J.I("leih_tage")));
                Kopie(v, ich);
                break;
            case ("leihe", "ablehnen"):
                v.Status = "abgelehnt";
                Zurueck(v, geber, "abgelehnt");
                break;
            case ("leihe", "zurueckgeben"):
                Schritt(v, ich, aktion, auto ?? v.Daten, geber, () => { v.Status = "zurueckgegeben"; v.J["auto_bei"] = geber; });
                break;
            case ("leihe", "zurueckfordern"):
                v.J["gefordert"] = true;
                break;
            case ("leihe", "zurueckholen"):
                v.Status = "zurueckgeholt";
                v.J["auto_bei"] = geber;
                Zurueck(v, geber, "zurueckgeholt");
                v.Entfernen.Add(v.F("empfaenger"));
                break;
            case ("pool", "nehmen"):
                v.Status = "unterwegs";
                v.J["fahrer"] = ich;
                v.J["faellig_am"] = Zeit(DateTime.UtcNow.AddDays(1));
                v.J["kopie_angekommen"] = false;
                var k = Kopie(v, ich);
                v.J["kopie_tausch"] = k.Id;
                k.Bei = akt => { if (akt == "zugestellt" && v.F("fahrer") == ich) v.J["kopie_angekommen"] = true; };
                break;
            case ("pool", "zurueckgeben"):
            case ("pool", "zurueckholen"):
                if (aktion == "zurueckholen") v.Entfernen.Add(v.F("fahrer"));
                v.Status = "frei";
                v.J["fahrer"] = null;
                v.J["kopie_angekommen"] = false;
                v.J["faellig_am"] = null;
                break;
        }
        return v;
    }

    static readonly Dictionary<string, string[]> Bekannt = new()
    {
        ["auftrag"] = new[] { "zurueckziehen", "annehmen", "fertig", "aufgeben", "reklamieren", "abnehmen" },
        ["leihe"] = new[] { "zurueckziehen", "annehmen", "ablehnen", "zurueckgeben", "zurueckfordern", "zurueckholen" },
        ["pool"] = new[] { "zurueckziehen", "zurueckholen", "nehmen", "zurueckgeben" },
    };

    // Was wer gerade darf; ich == "" fragt, was ueberhaupt jemand darf.
    static List<string> Darf(Vorgang v, string ich)
    {
        bool alle = ich == "", geber = alle || v.F("auftraggeber") == ich, fremd = alle || v.F("auftraggeber") != ich;
        var d = new List<string>();
        void Wenn(bool ok, params string[] a) { if (ok) d.AddRange(a); }
        bool schritt = v.F("schritt") != null;
        switch (v.Art)
        {
            case "auftrag":
                Wenn(geber && v.Status is "entwurf" or "offen", "zurueckziehen");
                Wenn(geber && v.Status == "zur_abnahme" && !schritt, "abnehmen", "reklamieren");
                Wenn(fremd && v.Status == "offen", "annehmen");
                Wenn((alle || v.F("reparierer") == ich) && v.Status == "in_arbeit" && !schritt, "fertig", "aufgeben");
                break;
            case "leihe":
                Wenn(geber && v.Status is "entwurf" or "angeboten", "zurueckziehen");
                // The mod offers "zurueckholen" before "zurueckfordern": retrieving only once the loan is due or recalled.
                Wenn(geber && v.Status == "verliehen" && (alle || !Faellig(v)), "zurueckfordern");
                Wenn(geber && v.Status == "verliehen" && (alle || Faellig(v)), "zurueckholen");
                Wenn((alle || v.F("empfaenger") == ich) && v.Status == "angeboten", "annehmen", "ablehnen");
                Wenn((alle || v.F("empfaenger") == ich) && v.Status == "verliehen" && !schritt, "zurueckgeben");
                break;
            case "pool":
                Wenn(geber && v.Status is "entwurf" or "frei", "zurueckziehen");
                Wenn(geber && v.Status == "unterwegs", "zurueckholen");
                Wenn(fremd && v.Status == "frei", "nehmen");
                Wenn((alle || v.F("fahrer") == ich) && v.Status == "unterwegs", "zurueckgeben");
                break;
        }
        return d;
    }

    static bool Faellig(Vorgang v) =>
        v.J.B("gefordert") || DateTime.TryParse(v.F("faellig_am"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var f) && f < DateTime.UtcNow;

    static JsonObject Sicht(Vorgang v, string ich)
    {
        var s = v.J.Kopie();
        s["darf"] = Darf(v, ich).Texte();
        s["entfernen"] = v.Entfernen.Contains(ich);
        if (v.Art is "leihe" or "pool")
            s["faellig"] = Faellig(v);
        s.Remove("gefordert");
        return s;
    }
}
