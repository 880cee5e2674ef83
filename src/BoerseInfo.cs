/*
 * Holds the JSON shape of the stock exchange view that Newtonsoft.Json deserializes. BoerseInfo is
 * the root object and gathers the index, the companies with their order books, the player's depot,
 * any open limit orders with their executions, news items, dividends and short positions. Each
 * list field starts as an empty list, so a key missing from the JSON leaves an empty collection
 * rather than null. Plain object fields such as Index, Konto and Regeln have no initializer and
 * stay null when their key is absent. BoerseLimitAntwort and BoerseBeteiligungAntwort wrap the
 * result of a single request, and the first of them carries a fresh BoerseInfo alongside.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace CMS21_Multiplayer
{
    internal class BoerseInfo
    {
        /// <summary>
        /// Null when the key is absent, because no initializer is given.
        /// </summary>
        [JsonProperty("index")]
        public BoerseIndex Index;

        [JsonProperty("ags")]
        public List<BoerseAg> Ags = new List<BoerseAg>();

        /// <summary>
        /// Money amounts in these types are read as long, while prices and rates are read as
        /// double.
        /// </summary>
        [JsonProperty("depotwert")]
        public long Depotwert;

        [JsonProperty("depot")]
        public List<BoersePosten> Depot = new List<BoersePosten>();

        /// <summary>
        /// KontoInfo is defined elsewhere, and this field stays null when the key is absent.
        /// </summary>
        [JsonProperty("konto")]
        public KontoInfo Konto;

        [JsonProperty("regeln")]
        public BoerseRegeln Regeln;

        [JsonProperty("stichtag")]
        public string Stichtag;

        [JsonProperty("limits")]
        public List<BoerseLimit> Limits = new List<BoerseLimit>();

        [JsonProperty("ausgefuehrt")]
        public List<BoerseAusfuehrung> Ausgefuehrt = new List<BoerseAusfuehrung>();

        [JsonProperty("meldungen")]
        public List<BoerseMeldung> Meldungen = new List<BoerseMeldung>();

        [JsonProperty("dividenden")]
        public List<BoerseDividende> Dividenden = new List<BoerseDividende>();

        [JsonProperty("shorts")]
        public List<BoerseShort> Shorts = new List<BoerseShort>();

        [JsonProperty("sicherheit")]
        public long Sicherheit;

        [JsonProperty("zins_tag")]
        public double ZinsTag;

        [JsonProperty("hinweise")]
        public List<BoerseHinweis> Hinweise = new List<BoerseHinweis>();

        [JsonProperty("beteiligungen")]
        public List<BoerseBeteiligung> Beteiligungen = new List<BoerseBeteiligung>();
    }

    internal class BoerseBeteiligung
    {
        [JsonProperty("kuerzel")]
        public string Kuerzel;

        [JsonProperty("konto")]
        public KontoInfo Konto;

        [JsonProperty("zins_tag")]
        public double ZinsTag;
    }

    /// <summary>
    /// Wraps only an account object as the answer to one request; the full exchange snapshot is not
    /// included.
    /// </summary>
    internal class BoerseBeteiligungAntwort
    {
        [JsonProperty("konto")]
        public KontoInfo Konto;
    }

    /// <summary>
    /// Each entry reads share count and money amounts for one short position, listed by ticker
    /// symbol.
    /// </summary>
    internal class BoerseShort
    {
        [JsonProperty("kuerzel")]
        public string Kuerzel;

        [JsonProperty("stueck")]
        public int Stueck;

        [JsonProperty("erloes")]
        public long Erloes;

        [JsonProperty("rueckkauf")]
        public long Rueckkauf;

        [JsonProperty("gewinn")]
        public long Gewinn;
    }

    internal class BoerseHinweis
    {
        [JsonProperty("id")]
        public long Id;

        [JsonProperty("text")]
        public string Text;
    }

    internal class BoerseDividende
    {
        [JsonProperty("id")]
        public long Id;

        [JsonProperty("monat")]
        public string Monat;

        [JsonProperty("kuerzel")]
        public string Kuerzel;

        [JsonProperty("stueck")]
        public int Stueck;

        [JsonProperty("betrag")]
        public long Betrag;
    }

    /// <summary>
    /// Stueck and Ausgefuehrt are separate counts read as they arrive; the code does not derive one
    /// from the other.
    /// </summary>
    internal class BoerseLimit
    {
        [JsonProperty("id")]
        public long Id;

        [JsonProperty("kuerzel")]
        public string Kuerzel;

        [JsonProperty("seite")]
        public string Seite;

        [JsonProperty("stueck")]
        public int Stueck;

        [JsonProperty("ausgefuehrt")]
        public int Ausgefuehrt;

        [JsonProperty("limit")]
        public double Limit;

        [JsonProperty("status")]
        public string Status;

        [JsonProperty("grund")]
        public string Grund;
    }

    internal class BoerseAusfuehrung
    {
        [JsonProperty("id")]
        public long Id;

        [JsonProperty("limit_id")]
        public long LimitId;

        [JsonProperty("kuerzel")]
        public string Kuerzel;

        [JsonProperty("seite")]
        public string Seite;

        [JsonProperty("stueck")]
        public int Stueck;

        [JsonProperty("durchschnitt")]
        public double Durchschnitt;

        [JsonProperty("betrag")]
        public long Betrag;
    }

    internal class BoerseMeldung
    {
        [JsonProperty("id")]
        public long Id;

        [JsonProperty("kuerzel")]
        public string Kuerzel;

        [JsonProperty("stunde")]
        public string Stunde;

        [JsonProperty("text")]
        public string Text;

        [JsonProperty("wirkung")]
        public double Wirkung;
    }

    /// <summary>
    /// Both sides are lists of price levels that default to empty, so a stock without an order book
    /// entry still iterates safely.
    /// </summary>
    internal class BoerseOrderbuch
    {
        [JsonProperty("kauf")]
        public List<BoerseStufe> Kauf = new List<BoerseStufe>();

        [JsonProperty("verkauf")]
        public List<BoerseStufe> Verkauf = new List<BoerseStufe>();
    }

    /// <summary>
    /// One aggregated price level: its limit price, the total shares at that level and how many
    /// orders make it up.
    /// </summary>
    internal class BoerseStufe
    {
        [JsonProperty("limit")]
        public double Limit;

        [JsonProperty("stueck")]
        public int Stueck;

        [JsonProperty("orders")]
        public int Orders;
    }

    /// <summary>
    /// Pairs the affected limit order with a complete exchange snapshot, so a caller can replace
    /// its whole view in one step.
    /// </summary>
    internal class BoerseLimitAntwort
    {
        [JsonProperty("limit")]
        public BoerseLimit Limit;

        [JsonProperty("boerse")]
        public BoerseInfo Boerse;
    }

    internal class BoerseAg
    {
        [JsonProperty("kuerzel")]
        public string Kuerzel;

        [JsonProperty("name")]
        public string Name;

        [JsonProperty("branche")]
        public string Branche;

        [JsonProperty("kurs")]
        public double Kurs;

        [JsonProperty("geld")]
        public double Geld;

        [JsonProperty("brief")]
        public double Brief;

        [JsonProperty("veraenderung")]
        public double Veraenderung;

        [JsonProperty("hoch")]
        public double Hoch;

        [JsonProperty("tief")]
        public double Tief;

        [JsonProperty("fair")]
        public double Fair;

        /// <summary>
        /// Nullable, so a missing turnover figure arrives as null and not as 0.
        /// </summary>
        [JsonProperty("umsatz_30")]
        public long? Umsatz30;

        [JsonProperty("umsatz_vergleich")]
        public long? UmsatzVergleich;

        [JsonProperty("orderbuch")]
        public BoerseOrderbuch Orderbuch;

        [JsonProperty("dividende_erwartet")]
        public double DividendeErwartet;

        [JsonProperty("beteiligung_zins")]
        public double BeteiligungZins;

        [JsonProperty("marken")]
        public List<string> Marken = new List<string>();
    }

    internal class BoerseIndex
    {
        [JsonProperty("name")]
        public string Name;

        [JsonProperty("stand")]
        public double Stand;
    }

    internal class BoersePosten
    {
        [JsonProperty("kuerzel")]
        public string Kuerzel;

        [JsonProperty("name")]
        public string Name;

        [JsonProperty("stueck")]
        public int Stueck;

        [JsonProperty("einstand")]
        public long Einstand;

        [JsonProperty("wert")]
        public long Wert;

        [JsonProperty("gewinn")]
        public long Gewinn;

        [JsonProperty("gewinn_prozent")]
        public double GewinnProzent;
    }

    /// <summary>
    /// Fee and spread parameters read from the JSON; nothing in these types applies them.
    /// </summary>
    internal class BoerseRegeln
    {
        [JsonProperty("courtage")]
        public double Courtage;

        [JsonProperty("courtage_min")]
        public int CourtageMin;

        [JsonProperty("spread")]
        public double Spread;
    }
}
