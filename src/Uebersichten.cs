/*
 * Holds plain data classes that Newtonsoft.Json fills from the server's JSON. Each [JsonProperty]
 * maps one snake_case key to a field, and nested types are filled recursively: for example, a
 * BauRennenListe holds a RennSaison and BauRennenInfo entries, and each of those carries
 * Teilnehmer, Bedingungen and Etappen. A field with an initializer keeps that value when its key
 * is absent, so those lists start empty, and LagerMax, MaxAngenommen, Treffer and Art start at 3,
 * 2, 2 and "auto". Nullable fields keep a missing value apart from zero. The computed properties
 * read only fields of their own object, and FallInfo copies its car fields into the inherited Auto
 * once deserialization is complete.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CMS21_Multiplayer
{
    /// <summary>Ein Börsenauftrag.</summary>
    internal class BoerseOrderInfo
    {
        [JsonProperty("seite")] public string Seite;
        [JsonProperty("kuerzel")] public string Kuerzel;
        [JsonProperty("stueck")] public int Stueck;
        /// <summary>
        /// Amounts and the fee are whole numbers held in long, while the average and the prices
        /// before and after the order are doubles.
        /// </summary>
        [JsonProperty("betrag")] public long Betrag;
        [JsonProperty("courtage")] public long Courtage;
        [JsonProperty("durchschnitt")] public double Durchschnitt;
        [JsonProperty("kurs_vorher")] public double KursVorher;
        [JsonProperty("kurs_nachher")] public double KursNachher;
        /// <summary>
        /// Nullable, so an order that reports no profit stays null instead of reading as a profit
        /// of zero.
        /// </summary>
        [JsonProperty("gewinn")] public long? Gewinn;
        [JsonProperty("boerse")] public BoerseInfo Boerse;
    }

    /// <summary>
    /// Groups the Betriebe list with an optional Tausch, Lieferung, note and linked Bauauftrag id.
    /// Fields without initializers stay null when their key is missing.
    /// </summary>
    internal class FilialenInfo
    {
        [JsonProperty("tausch")] public TauschInfo Tausch;
        [JsonProperty("betriebe")] public List<FilialeInfo> Betriebe = new List<FilialeInfo>();
        [JsonProperty("bauauftrag_id")] public string BauauftragId;
        [JsonProperty("hinweis")] public string Hinweis;
        /// <summary>
        /// The value 3 survives only when lager_max is absent from the JSON. A value that is
        /// present overwrites it.
        /// </summary>
        [JsonProperty("lager_max")] public int LagerMax = 3;
        [JsonProperty("lieferung")] public FilialeLieferung Lieferung;
    }

    internal class AuktionenInfo
    {
        /// <summary>
        /// The only field of a wrapper for the auktionen array. It stays an empty list when the key
        /// is missing.
        /// </summary>
        [JsonProperty("auktionen")] public List<AuktionInfo> Auktionen = new List<AuktionInfo>();
    }

    /// <summary>Ein Wunsch eines Bauauftrags.</summary>
    internal class BauWunsch
    {
        [JsonProperty("art")] public string Art;
        /// <summary>
        /// JToken accepts any JSON value (number, string, array or object), so the wanted value and
        /// the actual value in Ist need no fixed C# type and must be inspected by kind before use.
        /// </summary>
        [JsonProperty("wert")] public JToken Wert;
        [JsonProperty("bereich")] public string Bereich;
        [JsonProperty("text")] public string Text;
        [JsonProperty("ist")] public JToken Ist;
        /// <summary>
        /// Nullable bool: null when the key is missing or null, which keeps a wish that was never
        /// evaluated apart from one that is not met.
        /// </summary>
        [JsonProperty("erfuellt")] public bool? Erfuellt;
    }

    /// <summary>Ein Bauauftrag.</summary>
    internal class BauauftragInfo
    {
        [JsonProperty("id")] public string Id;
        [JsonProperty("stufe")] public string Stufe;
        [JsonProperty("auftraggeber")] public string Auftraggeber;
        [JsonProperty("ort")] public string Ort;
        [JsonProperty("titel")] public string Titel;
        [JsonProperty("text")] public string Text;
        [JsonProperty("praemie")] public double Praemie;
        [JsonProperty("art")] public string Art;        // auftrag | budget
        /// <summary>
        /// Nullable, so a missing betrag stays null instead of 0.
        /// </summary>
        [JsonProperty("betrag")] public int? Betrag;
        [JsonProperty("fahrzeugart_name")] public string FahrzeugartName;
        [JsonProperty("modelle")] public List<string> Modelle = new List<string>();
        [JsonProperty("wuensche")] public List<BauWunsch> Wuensche = new List<BauWunsch>();
        [JsonProperty("status")] public string Status;
        [JsonProperty("verfaellt_am")] public string VerfaelltAm;
        [JsonProperty("angenommen_am")] public string AngenommenAm;
        [JsonProperty("frist")] public string Frist;
        [JsonProperty("lohn")] public int? Lohn;
        [JsonProperty("tausch_id")] public string TauschId;

        /// <summary>
        /// Exact, case-sensitive comparison. Any other Art, including null or "auftrag", yields
        /// false.
        /// </summary>
        public bool IstBudget { get { return Art == "budget"; } }
    }

    /// <summary>Sammeltabelle: brett + meine + max_angenommen.</summary>
    internal class BauauftraegeInfo
    {
        [JsonProperty("brett")] public List<BauauftragInfo> Brett = new List<BauauftragInfo>();
        [JsonProperty("meine")] public List<BauauftragInfo> Meine = new List<BauauftragInfo>();
        /// <summary>
        /// Stays 2 unless the JSON supplies max_angenommen.
        /// </summary>
        [JsonProperty("max_angenommen")] public int MaxAngenommen = 2;
    }

    /// <summary>
    /// One entry of BauRennenInfo.Teilnehmer. Stand nests the progress numbers, and Lohn and
    /// Inventar are nullable, so they stay null when not sent.
    /// </summary>
    internal class BauRennenTeilnehmer
    {
        [JsonProperty("name")] public string Name;
        [JsonProperty("bezahlt")] public bool Bezahlt;
        [JsonProperty("status")] public string Status;
        [JsonProperty("lohn")] public int? Lohn;
        [JsonProperty("funde")] public int Funde;
        [JsonProperty("stand")] public BauRennenFortschritt Stand;
        [JsonProperty("bereit")] public bool Bereit;
        [JsonProperty("inventar")] public int? Inventar;
        [JsonProperty("leer")] public bool Leer;
        [JsonProperty("verstoss")] public string Verstoss;
        [JsonProperty("verstoss_tausch")] public string VerstossTausch;
        [JsonProperty("etappen")] public List<string> Etappen = new List<string>();
    }

    internal class BauRennenFortschritt
    {
        [JsonProperty("erfuellt")] public int Erfuellt;
        [JsonProperty("gesamt")] public int Gesamt;
        [JsonProperty("etappen_fertig")] public List<string> EtappenFertig = new List<string>();
        [JsonProperty("offen")] public List<string> Offen = new List<string>();
        /// <summary>
        /// Nullable floats stay null when the server sends no value, unlike the int counts below,
        /// which default to 0.
        /// </summary>
        [JsonProperty("mechanik")] public float? Mechanik;
        [JsonProperty("karosserie")] public float? Karosserie;
        [JsonProperty("teile_drin")] public int TeileDrin;
        [JsonProperty("teile_soll")] public int TeileSoll;
    }

    /// <summary>Ein BauRennen.</summary>
    internal class BauRennenInfo
    {
        [JsonProperty("id")] public long Id;
        [JsonProperty("art")] public string Art = "auto";   // auto | motor
        [JsonProperty("motor_tuning")] public string MotorTuning;
        [JsonProperty("motor_tuning_text")] public string MotorTuningText;
        [JsonProperty("ersteller")] public string Ersteller;
        [JsonProperty("stufe")] public string Stufe;
        [JsonProperty("frist_tage")] public int FristTage;
        [JsonProperty("frist_stunden")] public int FristStunden;  // 0 = alte Serverversion (Tage)
        [JsonProperty("startgeld")] public int Startgeld;
        [JsonProperty("status")] public string Status;
        [JsonProperty("modell")] public string Modell;
        [JsonProperty("modell_name")] public string ModellName;
        [JsonProperty("gestartet_am")] public string GestartetAm;
        [JsonProperty("endet_am")] public string EndetAm;
        [JsonProperty("sieger")] public string Sieger;
        [JsonProperty("dabei")] public bool Dabei;
        [JsonProperty("bezahlt")] public bool Bezahlt;
        [JsonProperty("bauauftrag_id")] public string BauauftragId;
        [JsonProperty("sperre")] public bool Sperre;
        [JsonProperty("kennzeichen")] public List<string> Kennzeichen = new List<string>();
        [JsonProperty("bedingungen")] public List<BauRennenBedingung> Bedingungen =
            new List<BauRennenBedingung>();
        /// <summary>
        /// JSON object keys become dictionary keys, and each value is a BauRennenEtappe. The
        /// dictionary stays empty when the key is missing.
        /// </summary>
        [JsonProperty("etappen")] public Dictionary<string, BauRennenEtappe> Etappen =
            new Dictionary<string, BauRennenEtappe>();
        [JsonProperty("handicaps")] public List<BauRennenBedingung> Handicaps =
            new List<BauRennenBedingung>();
        [JsonProperty("teilnehmer")] public List<BauRennenTeilnehmer> Teilnehmer =
            new List<BauRennenTeilnehmer>();
        [JsonProperty("gesperrt")] public List<string> Gesperrt = new List<string>();
        /// <summary>
        /// Unlike the other lists here, Wertung has no initializer. It is null whenever the JSON
        /// omits it, so readers must check for null before iterating.
        /// </summary>
        [JsonProperty("wertung")] public List<RennWertung> Wertung;

        /// <summary>
        /// True only for the exact string "motor". The default Art "auto" and any other value give
        /// false.
        /// </summary>
        public bool Motor { get { return Art == "motor"; } }
        /// <summary>
        /// Yields the deadline in hours. A positive FristStunden wins outright: 36 stays 36 even if
        /// FristTage is 2. Otherwise FristTage is scaled, so FristTage 3 with FristStunden 0 gives
        /// 72. A negative FristStunden also falls back to the days.
        /// </summary>
        public int Stunden
        {
            get
            {
                if (FristStunden > 0) return FristStunden;
                // alte Serverversion ohne Stundenfrist: Tage · 24
                return FristTage * 24;
            }
        }
    }

    internal class BauRennenEtappe
    {
        /// <summary>
        /// Kept as the raw string. No date parsing happens here.
        /// </summary>
        [JsonProperty("um")] public string Um;
        [JsonProperty("kennzeichen")] public List<string> Kennzeichen =
            new List<string>();
    }

    /// <summary>
    /// Shared by BauRennenInfo.Bedingungen and BauRennenInfo.Handicaps. Wert is nullable long, so a
    /// condition may carry text only.
    /// </summary>
    internal class BauRennenBedingung
    {
        [JsonProperty("art")] public string Art;
        [JsonProperty("wert")] public long? Wert;
        [JsonProperty("text")] public string Text;
    }

    /// <summary>Die BauRennen samt Saisonstand.</summary>
    internal class BauRennenListe
    {
        /// <summary>
        /// No initializer: null when the response has no saison key.
        /// </summary>
        [JsonProperty("saison")] public RennSaison Saison;
        [JsonProperty("rennen")] public List<BauRennenInfo> Rennen = new List<BauRennenInfo>();
    }

    /// <summary>Tabellenstand und Pokale eines Monats.</summary>
    internal class RennSaison
    {
        [JsonProperty("monat")] public string Monat;
        [JsonProperty("tabelle")] public List<RennTabellenZeile> Tabelle =
            new List<RennTabellenZeile>();
        [JsonProperty("pokale")] public List<RennPokal> Pokale =
            new List<RennPokal>();
    }

    internal class RennTabellenZeile
    {
        /// <summary>
        /// One row of RennSaison.Tabelle. Rang comes from the server and is not recomputed from
        /// Punkte here.
        /// </summary>
        [JsonProperty("rang")] public int Rang;
        [JsonProperty("name")] public string Name;
        [JsonProperty("punkte")] public int Punkte;
        [JsonProperty("siege")] public int Siege;
        [JsonProperty("rennen")] public int Rennen;
        [JsonProperty("strafen")] public int Strafen;
    }

    internal class RennPokal
    {
        [JsonProperty("monat")] public string Monat;
        [JsonProperty("name")] public string Name;
        [JsonProperty("punkte")] public int Punkte;
    }

    /// <summary>Wertung im BauRennen-Detail.</summary>
    internal class RennWertung
    {
        [JsonProperty("name")] public string Name;
        /// <summary>
        /// Nullable: a participant without a placing keeps null, while Punkte, Strafe and Gesamt
        /// default to 0.
        /// </summary>
        [JsonProperty("platz")] public int? Platz;
        [JsonProperty("punkte")] public int Punkte;
        [JsonProperty("strafe")] public int Strafe;
        [JsonProperty("gesamt")] public int Gesamt;
    }

    /// <summary>
    /// Pairs the race with a TauschInfo. Either reference is null if its key is absent.
    /// </summary>
    internal class BauRennenAntwort
    {
        [JsonProperty("rennen")] public BauRennenInfo Rennen;
        [JsonProperty("tausch")] public TauschInfo Tausch;
    }

    internal class BauPruefung
    {
        [JsonProperty("id")] public string Id;
        /// <summary>
        /// A plain bool, unlike BauWunsch.Erfuellt. A missing key therefore reads as false, and the
        /// per-wish results sit in Wuensche.
        /// </summary>
        [JsonProperty("erfuellt")] public bool Erfuellt;
        [JsonProperty("wuensche")] public List<BauWunsch> Wuensche = new List<BauWunsch>();
    }

    internal class MotorAbgabe
    {
        [JsonProperty("rennen")] public BauRennenInfo Rennen;
        [JsonProperty("lohn")] public int Lohn;
        /// <summary>
        /// A bool here, whereas BauRennenInfo.Sieger holds a name string.
        /// </summary>
        [JsonProperty("sieger")] public bool Sieger;
    }

    /// <summary>CarPool: eigene Autos + zu entfernende.</summary>
    internal class PoolInfo
    {
        [JsonProperty("autos")] public List<PoolAutoInfo> Autos = new List<PoolAutoInfo>();
        /// <summary>
        /// A second list of the same PoolAutoInfo type, kept apart from Autos and empty when
        /// entfernen is missing.
        /// </summary>
        [JsonProperty("entfernen")] public List<PoolAutoInfo> Entfernen =
            new List<PoolAutoInfo>();
    }

    /// <summary>Ein Fall – Kopf wie ein Auftrag.</summary>
    internal class FallInfo : AuftragInfo
    {
        /// <summary>
        /// Extra fields on top of the inherited AuftragInfo head. Einreicher, Loeser and Rolle stay
        /// null when not sent.
        /// </summary>
        [JsonProperty("einreicher")] public string Einreicher;
        [JsonProperty("loeser")] public string Loeser;
        [JsonProperty("rolle")] public string Rolle;
        // Zielauto
        [JsonProperty("car_file")] public string CarFile;
        [JsonProperty("config")] public int Config;
        [JsonProperty("modell")] public string Modell;
        /// <summary>
        /// Float, defaulting to 0 when zustand is absent.
        /// </summary>
        [JsonProperty("zustand")] public float Zustand;
        [JsonProperty("beschreibung")] public string Beschreibung;
        [JsonProperty("lohn")] public int Lohn;
        /// <summary>
        /// Days to answer; 0 means by the end of the working day.
        /// </summary>
        [JsonProperty("frist")] public int Frist;
        /// <summary>
        /// Nullable, so "not reported" stays null instead of 0.
        /// </summary>
        [JsonProperty("noch_defekt")] public int? NochDefekt;
        /// <summary>
        /// No initializer: null when the JSON has no teile key.
        /// </summary>
        [JsonProperty("teile")] public List<string> Teile;

        // Die Serverfelder car_file/config/modell auf AuftragInfo.Auto umsetzen.
        [System.Runtime.Serialization.OnDeserialized]
        private void Nachher(System.Runtime.Serialization.StreamingContext context)
        {
            // Runs after Newtonsoft has set this object's fields, so CarFile, Modell and Config
            // are already read. It always assigns a new AuftragAuto, replacing whatever Auto held
            // before. If car_file or modell is missing, TeilId or Name becomes null and Config
            // stays 0. Objects created with new rather than deserialized never pass through this
            // hook.
            Auto = new AuftragAuto
            {
                TeilId = CarFile,
                Name = Modell,
                Config = Config
            };
        }
    }

    internal class FaelleInfo
    {
        /// <summary>
        /// Same brett/meine/angenommen shape as AuftraegeInfo, but typed as FallInfo, so each entry
        /// gets its Auto filled by the hook above.
        /// </summary>
        [JsonProperty("brett")] public List<FallInfo> Brett = new List<FallInfo>();
        [JsonProperty("meine")] public List<FallInfo> Meine = new List<FallInfo>();
        [JsonProperty("angenommen")] public List<FallInfo> Angenommen =
            new List<FallInfo>();
    }

    /// <summary>Eigene Leihen: verliehen und geliehen.</summary>
    internal class LeihenInfo
    {
        /// <summary>
        /// Two separate lists of LeiheInfo. Each stays empty when its key is missing.
        /// </summary>
        [JsonProperty("verliehen")] public List<LeiheInfo> Verliehen =
            new List<LeiheInfo>();
        [JsonProperty("geliehen")] public List<LeiheInfo> Geliehen =
            new List<LeiheInfo>();
    }

    internal class AuftraegeInfo
    {
        /// <summary>
        /// Same three-list shape as FaelleInfo, but with plain AuftragInfo entries.
        /// </summary>
        [JsonProperty("brett")] public List<AuftragInfo> Brett = new List<AuftragInfo>();
        [JsonProperty("meine")] public List<AuftragInfo> Meine = new List<AuftragInfo>();
        [JsonProperty("angenommen")] public List<AuftragInfo> Angenommen =
            new List<AuftragInfo>();
    }

    /// <summary>Eine besondere Fähigkeit.</summary>
    internal class FaehigkeitInfo
    {
        [JsonProperty("name")] public string Name;
        /// <summary>
        /// Stufe is nullable, and Autos has no initializer, so both are null when not sent.
        /// </summary>
        [JsonProperty("stufe")] public int? Stufe;
        [JsonProperty("autos")] public List<string> Autos;
        [JsonProperty("gemeldet_am")] public string GemeldetAm;
    }

    /// <summary>Ein Bestenlisten-Eintrag.</summary>
    internal class BestenlistenEintrag
    {
        [JsonProperty("id")] public long Id;
        [JsonProperty("spieler")] public string Spieler;
        [JsonProperty("modell")] public string Modell;
        [JsonProperty("autoname")] public string Autoname;
        [JsonProperty("kennzeichen")] public string Kennzeichen;
        [JsonProperty("zeit_ms")] public int ZeitMs;
        /// <summary>
        /// An int and not a bool. HatGeist below turns it into a flag.
        /// </summary>
        [JsonProperty("geist")] public int Geist;
        [JsonProperty("runden")] public int Runden;

        /// <summary>
        /// Any non-zero value counts, negatives included. Only 0, which is also the value when
        /// geist is missing, gives false.
        /// </summary>
        public bool HatGeist { get { return Geist != 0; } }
    }

    internal class TrophaeeInfo
    {
        [JsonProperty("runde_id")] public long RundeId;
        [JsonProperty("spieler")] public string Spieler;
        [JsonProperty("modell")] public string Modell;
        [JsonProperty("autoname")] public string Autoname;
        [JsonProperty("zeit_ms")] public int ZeitMs;
        /// <summary>
        /// Null when the JSON carries no vorher object.
        /// </summary>
        [JsonProperty("vorher")] public TrophaeeVorher Vorher;
        [JsonProperty("strecke")] public string Strecke;
        [JsonProperty("streckenname")] public string StreckenName;
        [JsonProperty("art")] public string Art;
        [JsonProperty("kmh")] public int Kmh;
        /// <summary>
        /// True only for the exact string "vmax". The class carries both ZeitMs and Kmh alongside
        /// this flag.
        /// </summary>
        public bool IstVMax { get { return Art == "vmax"; } }
    }

    /// <summary>Geisterauto eines Gegners (Bestenliste).</summary>
    internal class GeistInfo
    {
        [JsonProperty("id")] public long Id;
        [JsonProperty("spieler")] public string Spieler;
        [JsonProperty("modell")] public string Modell;
        [JsonProperty("autoname")] public string Autoname;
        [JsonProperty("zeit_ms")] public int ZeitMs;
        /// <summary>
        /// AutoDaten and Spur are passed on as opaque strings and are not parsed here.
        /// </summary>
        [JsonProperty("auto_daten")] public string AutoDaten;
        [JsonProperty("spur")] public string Spur;
        /// <summary>
        /// Nullable, so entries without save_version stay null instead of 0.
        /// </summary>
        [JsonProperty("save_version")] public int? SaveVersion;
        [JsonProperty("runden")] public int Runden;
        [JsonProperty("strecke")] public string Strecke;
    }

    /// <summary>Verschleiß-Regeln.</summary>
    internal class VerschleissInfo
    {
        [JsonProperty("an")] public bool An;
        /// <summary>
        /// String keys map to float factors. The dictionary stays empty when faktoren is missing.
        /// </summary>
        [JsonProperty("faktoren")] public Dictionary<string, float> Faktoren =
            new Dictionary<string, float>();
        /// <summary>
        /// Stays 2 unless the JSON supplies treffer.
        /// </summary>
        [JsonProperty("treffer")] public int Treffer = 2;
        [JsonProperty("panne_runden")] public int PanneRunden;
        [JsonProperty("panne_start")] public float PanneStart;
    }

    /// <summary>Ergebnis einer gemeldeten Runde.</summary>
    internal class RundeInfo
    {
        [JsonProperty("id")] public long Id;
        [JsonProperty("zeit_ms")] public int ZeitMs;
        [JsonProperty("persoenliche_bestzeit")] public bool PersoenlicheBestzeit;
        /// <summary>
        /// Null when the server reports no earlier time. Otherwise it holds the previous value in
        /// the same unit as ZeitMs.
        /// </summary>
        [JsonProperty("vorher_ms")] public int? VorherMs;
        [JsonProperty("platz")] public int Platz;
        [JsonProperty("herausforderung")] public HerausforderungInfo Herausforderung;
        /// <summary>
        /// Both a Herausforderung object and an error string can be carried. Each stays null if its
        /// key is absent.
        /// </summary>
        [JsonProperty("herausforderung_fehler")] public string HerausforderungFehler;
    }

    /// <summary>Herausforderung auf einer Strecke mit Einsatz.</summary>
    internal class HerausforderungInfo
    {
        [JsonProperty("id")] public long Id;
        [JsonProperty("von")] public string Von;
        [JsonProperty("an")] public string An;
        [JsonProperty("angenommen_von")] public string AngenommenVon;
        [JsonProperty("strecke")] public string Strecke;
        [JsonProperty("streckenname")] public string Streckenname;
        [JsonProperty("runden")] public int Runden;
        [JsonProperty("einsatz")] public int Einsatz;
        [JsonProperty("status")] public string Status;
        [JsonProperty("gewinner")] public string Gewinner;
        /// <summary>
        /// RundeA, ZeitA and ZeitB are nullable, so times not yet reported stay null rather than 0.
        /// </summary>
        [JsonProperty("runde_a")] public long? RundeA;
        [JsonProperty("zeit_a")] public int? ZeitA;
        [JsonProperty("auto_a")] public string AutoA;
        [JsonProperty("zeit_b")] public int? ZeitB;
        [JsonProperty("auto_b")] public string AutoB;
        [JsonProperty("einsatz_a_ok")] public bool EinsatzAOk;
        [JsonProperty("einsatz_b_ok")] public bool EinsatzBOk;
        [JsonProperty("gestartet")] public bool Gestartet;
        // abgefragter Spieler: "a" = erstellt ("von")
        [JsonProperty("rolle")] public string Rolle;
        [JsonProperty("revanche_id")] public long? RevancheId;

        /// <summary>
        /// For Rolle "a", returns AngenommenVon if set, else An, else "alle". For example,
        /// AngenommenVon null and An "X" give "X", and both null give "alle". For any other Rolle,
        /// including null, it returns Von, which may itself be null.
        /// </summary>
        public string Gegner
        {
            get { return Rolle == "a" ? (AngenommenVon ?? An ?? "alle") : Von; }
        }
        /// <summary>
        /// Falls back to Strecke when Streckenname is null or an empty string.
        /// </summary>
        public string StreckeAnzeige
        {
            get { return !string.IsNullOrEmpty(Streckenname) ? Streckenname : Strecke; }
        }
    }

    internal class HerausforderungAntwort
    {
        [JsonProperty("herausforderung")] public HerausforderungInfo Herausforderung;
        [JsonProperty("tausch")] public TauschInfo Tausch;
    }

    /// <summary>Ein Konto.</summary>
    internal class KontoInfo
    {
        [JsonProperty("id")] public long Id;
        [JsonProperty("name")] public string Name;
        [JsonProperty("saldo")] public int Saldo;
        /// <summary>
        /// Nullable: null when the account has no target amount.
        /// </summary>
        [JsonProperty("ziel")] public int? Ziel;
        [JsonProperty("ag")] public string Ag;
    }

    /// <summary>Konten-Übersicht mit Tageszins.</summary>
    internal class KontenInfo
    {
        /// <summary>
        /// Float, defaulting to 0 when zins_tag is absent.
        /// </summary>
        [JsonProperty("zins_tag")] public float ZinsTag;
        [JsonProperty("konten")] public List<KontoInfo> Konten = new List<KontoInfo>();
    }

    internal class KontoBuchung
    {
        [JsonProperty("art")] public string Art;
        [JsonProperty("betrag")] public int Betrag;
        [JsonProperty("gegen")] public string Gegen;
        /// <summary>
        /// Kept as the raw string from the server. No date parsing happens here.
        /// </summary>
        [JsonProperty("zeit")] public string Zeit;
    }

    internal class KontoAuszug
    {
        /// <summary>
        /// Null when the response omits konto. Buchungen stays an empty list in that case.
        /// </summary>
        [JsonProperty("konto")] public KontoInfo Konto;
        [JsonProperty("buchungen")] public List<KontoBuchung> Buchungen =
            new List<KontoBuchung>();
    }

    internal class StreckeInfo
    {
        [JsonProperty("strecke")] public string Strecke;
        [JsonProperty("name")] public string Name;
        [JsonProperty("anzahl")] public int Anzahl;
        /// <summary>
        /// Art is kept as the raw string. TrophaeeInfo compares its own Art against "vmax".
        /// </summary>
        [JsonProperty("art")] public string Art;
    }

    // ---------------- V-Max ----------------

    /// <summary>Bestenlisten-Eintrag V-Max.</summary>
    internal class VMaxEintrag
    {
        [JsonProperty("id")] public long Id;
        [JsonProperty("spieler")] public string Spieler;
        [JsonProperty("modell")] public string Modell;
        [JsonProperty("autoname")] public string Autoname;
        [JsonProperty("kennzeichen")] public string Kennzeichen;
        /// <summary>
        /// Km/h as a whole number, compared with VMaxAntwort.VorherKmh.
        /// </summary>
        [JsonProperty("kmh")] public int Kmh;
    }

    /// <summary>Ergebnis einer V-Max-Fahrt.</summary>
    internal class VMaxAntwort
    {
        [JsonProperty("persoenliche_bestleistung")] public bool PersoenlicheBestleistung;
        /// <summary>
        /// Nullable: null when there was no earlier value to compare against.
        /// </summary>
        [JsonProperty("vorher_kmh")] public int? VorherKmh;
        [JsonProperty("platz")] public int Platz;
    }

    /// <summary>Vorheriger Bestwert zu einer Trophäe.</summary>
    internal class TrophaeeVorher
    {
        /// <summary>
        /// Carries both kmh and zeit_ms, so one shape serves either kind of trophy. The field that
        /// is not sent stays 0.
        /// </summary>
        [JsonProperty("kmh")] public int Kmh;
        [JsonProperty("spieler")] public string Spieler;
        [JsonProperty("autoname")] public string Autoname;
        [JsonProperty("zeit_ms")] public int ZeitMs;
    }
}
