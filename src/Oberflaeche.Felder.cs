/*
 * Holds the shared static state of the partial class Oberflaeche, which draws its windows with
 * Unity's immediate-mode GUI: the active window and tabs, search and filter texts, cached lists
 * with their float refresh marks, lookup tables that turn status keys into German display text,
 * fixed option arrays and colours. A few small drawing helpers sit at the end. Each helper takes
 * one of the layout structs by ref, draws labels at its x/y and, except SpaltenZeile, moves y down
 * by its own row height, so a caller can chain rows by passing the same struct again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using UnityEngine;
namespace CMS21_Multiplayer;
internal static partial class Oberflaeche
{
	/// <summary>
	/// Bundles an integer, a set of native-sized integer handles, a set of strings and a map from
	/// long ids to float values into one reference object.
	/// </summary>
	private sealed class AngStand
	{
		public int Inventar;

		public HashSet<nint> MechAus = new HashSet<nint>();

		public HashSet<string> KaroAus = new HashSet<string>();

		public Dictionary<long, float> Zustand = new Dictionary<long, float>();
	}

	private static readonly List<Dictionary<string, string>> angMeldungen = new List<Dictionary<string, string>>();

	private static readonly List<string> angFehlteile = new List<string>();

	private static readonly System.Random angWuerfel = new System.Random();

	private static readonly List<PartScript> angNeuEingebaut = new List<PartScript>();

	private static readonly List<EinkaufInfo> angFehlteileZeilen = new List<EinkaufInfo>();

	/// <summary>
	/// Each entry pairs a set of strings with a float bound named bis.
	/// </summary>
	private static readonly List<(HashSet<string> bauteile, float bis)> angErwartet = new List<(HashSet<string>, float)>();

	private static HashSet<long> angBekannt = new HashSet<long>();

	private static float angEinraeumenUm = -1f;

	private static float angEndeAm = -1f;

	/// <summary>
	/// Starts as an empty array; the element type is nullable, so a slot can exist without a time
	/// in it.
	/// </summary>
	private static DateTime?[] angSchrittFertig = new DateTime?[0];

	private static string angKisteSuche = "";

	private static float angKisteMeineStand = -10f;

	private static readonly Dictionary<string, DateTime> aufgabenGeprueft = new Dictionary<string, DateTime>();

	/// <summary>
	/// Only code inside Oberflaeche can change the active window, because the setter is private;
	/// the first window is Tausch.
	/// </summary>
	public static Fenster Aktuell { get; private set; } = Fenster.Tausch;

	/// <summary>
	/// reiter and the four fields after it each keep their own Reiter value, each with its own
	/// start tab.
	/// </summary>
	private static Reiter reiter = Reiter.Anbieten;

	private static Reiter tauschReiter = Reiter.Anbieten;

	private static Reiter werkstattReiter = Reiter.Einkauf;

	private static Reiter auftragReiter = Reiter.Brett;

	private static Reiter finanzReiter = Reiter.Geld;

	private static string suche = "";

	private static string artFilter = "";

	private static long bestaetigen = long.MinValue;

	private static int betrag = 1000;

	private static float regalStand = -10f;

	private static Dictionary<long, int> regalPlan = new Dictionary<long, int>();

	private static Dictionary<long, int> regalAutoPlan = new Dictionary<long, int>();

	private static List<TeilInfo> teile = new List<TeilInfo>();

	private static List<EinkaufInfo> einkauf = new List<EinkaufInfo>();

	private static List<FahrzeugInfo> fahrzeuge = new List<FahrzeugInfo>();

	private static string fehlteileSchluessel = "";

	private static float fehlteileStand = -100f;

	private static bool nurFehlende = true;

	private static int profil = -1;

	private static int proSeite = 7;

	private static int spalten = 1;

	private static readonly Dictionary<string, int> bauAutoWahl = new Dictionary<string, int>();

	private static List<TeilInfo> bauWerkstatt = new List<TeilInfo>();

	private static float bauWerkstattStand = -100f;

	/// <summary>
	/// Maps lowercase keys to display names, including the umlaut in Aufhängung.
	/// </summary>
	private static readonly Dictionary<string, string> bauBereichName = new Dictionary<string, string>
	{
		["motor"] = "Motor",
		["getriebe"] = "Getriebe",
		["aufhaengung"] = "Aufhängung",
		["abgas"] = "Abgas"
	};

	/// <summary>
	/// Ten hour counts in ascending order, from 1 to 72.
	/// </summary>
	private static readonly int[] RennenStunden = new int[10] { 1, 2, 3, 4, 6, 8, 12, 24, 48, 72 };

	private static int rennenStufe = 2;

	private static int rennenFrist = 1;

	/// <summary>
	/// Three entries, so the valid indices are 0 to 2; rennenStufe starts at 2, the last of them.
	/// </summary>
	private static readonly string[] RennenStufen = new string[3] { "leicht", "mittel", "hard" };

	private static readonly int[] RennenGelder = new int[7] { 0, 1000, 5000, 10000, 25000, 50000, 100000 };

	private static long rennenBestaetigen = -1L;

	/// <summary>
	/// RennenFertigArten, RennenFertigNamen and rennenFertig are parallel: five keys, five labels
	/// and five flags in the same order, so index i means the same item in all three.
	/// </summary>
	private static readonly string[] RennenFertigArten = new string[5] { "ausgerichtet", "originalfarbe", "fluessigkeiten", "schilder", "gewaschen" };

	private static readonly string[] RennenFertigNamen = new string[5] { "Ausgerichtet", "Originalfarbe", "Flüssigkeiten", "Schilder", "Gewaschen" };

	private static readonly bool[] rennenFertig = new bool[5];

	/// <summary>
	/// Sized from Etappen.Namen.Length, so there is one flag per name and the array length follows
	/// that list.
	/// </summary>
	private static readonly bool[] rennenEtappen = new bool[Etappen.Namen.Length];

	private static readonly int[] RennenTuning = new int[4] { 10000, 25000, 50000, 100000 };

	/// <summary>
	/// Six keys, matched index by index with the six flags in rennenHandicap.
	/// </summary>
	private static readonly string[] RennenHandicaps = new string[6] { "fast_movement", "fast_mount", "fast_partremove", "fix", "fast_examine", "shop_discount" };

	private static readonly bool[] rennenHandicap = new bool[6];

	/// <summary>
	/// Twelve month names with index 0 for Januar, so a 1-based month number needs 1 subtracted.
	/// </summary>
	private static readonly string[] Monate = new string[12]
	{
		"Januar", "Februar", "März", "April", "Mai", "Juni", "Juli", "August", "September", "Oktober",
		"November", "Dezember"
	};

	private static string boerseStueck = "";

	private static string boerseBetrag = "";

	private static string boerseLimit = "";

	private static string boerseBetBetrag = "";

	private static string boerseFilter = "alle";

	/// <summary>
	/// Groups per-race data, several maps from string keys to counts, sets or texts, plus a set of
	/// already used keys and a ticker list; rennStand keeps one of these per long race id.
	/// </summary>
	private class RennStand
	{
		public string Fuehrer;

		public bool ErsterFund;

		public Dictionary<string, int> Funde = new Dictionary<string, int>();

		public Dictionary<string, HashSet<string>> Etappen = new Dictionary<string, HashSet<string>>();

		public Dictionary<string, string> Status = new Dictionary<string, string>();

		public Dictionary<string, HashSet<string>> Fertig = new Dictionary<string, HashSet<string>>();

		public HashSet<string> Gesagt = new HashSet<string>();

		public HashSet<string> Marken = new HashSet<string>();

		public List<string> Ticker = new List<string>();
	}

	private static readonly Dictionary<long, RennStand> rennStand = new Dictionary<long, RennStand>();

	/// <summary>
	/// A queued message: the text, the race id it belongs to and a Tafel flag; warteschlange keeps
	/// them in insertion order.
	/// </summary>
	private class Meldung
	{
		public long Rennen;

		public string Text;

		public bool Tafel;
	}

	private static readonly List<Meldung> warteschlange = new List<Meldung>();

	private static readonly System.Random wuerfel = new System.Random();

	/// <summary>
	/// A title with several lines and a float window from Ab to Bis.
	/// </summary>
	private class Ansage
	{
		public string Titel;

		public List<string> Zeilen;

		public float Ab;

		public float Bis;
	}

	/// <summary>
	/// One line of the band list, with a title, a text and a float end value Bis.
	/// </summary>
	private class BandZeile
	{
		public string Titel;

		public string Text;

		public float Bis;
	}

	private static readonly List<BandZeile> band = new List<BandZeile>();

	private static int kontoBetrag = 1000;

	private static string neuesKonto = "";

	private static string kontoNeuName = "";

	private static long auswahl = long.MinValue;

	private static int anzahl = 1;

	private static long inhaltVon = long.MinValue;

	private static List<InhaltInfo> inhalt = new List<InhaltInfo>();

	private static List<KeyValuePair<string, string>> angaben = new List<KeyValuePair<string, string>>();

	private static List<Spiel.ZustandZeile> zustand = new List<Spiel.ZustandZeile>();

	private static Dictionary<string, int> meineWuensche = new Dictionary<string, int>();

	private static Dictionary<string, List<WunschInfo>> gesucht = new Dictionary<string, List<WunschInfo>>();

	private static int gesuchtAuswahl = -1;

	private static long leihFuer = long.MinValue;

	private static int auktionSchritt = 1000;

	private static int leihTage = 3;

	/// <summary>
	/// Four day counts, with 0 as the last choice; leihTage starts at 3, the second entry.
	/// </summary>
	private static readonly int[] LeihFristen = new int[4] { 1, 3, 7, 0 };

	/// <summary>
	/// Powers of ten from 1 to 10000; the auktionSchritt start value of 1000 is one of them.
	/// </summary>
	private static readonly int[] Schritte = new int[5] { 1, 10, 100, 1000, 10000 };

	private static long margeFuer = long.MinValue;

	/// <summary>
	/// Stueck is computed from Ids on each read, so the piece count always equals the number of ids
	/// held; adding or removing an id changes it directly.
	/// </summary>
	private class MarktZeile
	{
		public TauschInfo T;

		public List<string> Ids = new List<string>();

		public string Sorte;

		public KatalogTeil Katalog;

		public int Stueck => Ids.Count;
	}

	private partial class Produkt
	{
		/// <summary>
		/// Returns the first element of Varianten, so Varianten must not be empty or the indexing
		/// throws.
		/// </summary>
		public MarktZeile Billigste => Varianten[0];
	}

	private static readonly HashSet<string> anAlleAus = new HashSet<string>();

	private static readonly HashSet<string> anAlleGesehen = new HashSet<string>();

	private static int shopStandKatalog = -1;

	private static List<MarktZeile> shopAlle = new List<MarktZeile>();

	private static List<Produkt> shopProdukte = new List<Produkt>();

	private static Dictionary<string, MarktZeile> shopNachSorte = new Dictionary<string, MarktZeile>();

	private static Dictionary<string, Produkt> shopProduktVon = new Dictionary<string, Produkt>();

	private static Dictionary<string, int> shopZahlKategorie = new Dictionary<string, int>();

	private static Dictionary<string, int> shopZahlShop = new Dictionary<string, int>();

	private static List<Produkt> shopGefiltert = new List<Produkt>();

	private static string shopShopFilter = "Alle";

	/// <summary>
	/// Maps a string key to a pair of an integer and a string.
	/// </summary>
	private static readonly Dictionary<string, KeyValuePair<int, string>> spielPreise = new Dictionary<string, KeyValuePair<int, string>>();

	private static readonly RadMass radWahl = new RadMass();

	private static int shopAnzahl = 1;

	private static List<InhaltInfo> shopInhalt = new List<InhaltInfo>();

	private static string shopKategorie = "Alle";

	private static string shopSuche = "";

	private static readonly List<string> korb = new List<string>();

	private static readonly List<SpielKorbZeile> spielKorb = new List<SpielKorbZeile>();

	private static int knopfSchriftSpiel = -1;

	private static float reiterGrenze = float.MaxValue;

	/// <summary>
	/// Hintergrund is the only colour here given an alpha (0.94). The three-argument Color
	/// constructor used by the others sets alpha to 1.
	/// </summary>
	private static readonly Color Hintergrund = new Color(0.07f, 0.08f, 0.1f, 0.94f);

	private static readonly Color StatusGrund = new Color(0.16f, 0.18f, 0.22f);

	private static readonly Color Gruen = new Color(0.2f, 0.6f, 0.25f);

	private static readonly Color Rot = new Color(0.75f, 0.15f, 0.15f);

	private static readonly Color Gelb = new Color(0.85f, 0.7f, 0.15f);

	private static readonly Color Blau = new Color(0.2f, 0.45f, 0.75f);

	private static readonly Color Grau = new Color(0.45f, 0.45f, 0.48f);

	private static readonly Color Aus = new Color(0.25f, 0.26f, 0.29f);

	/// <summary>
	/// The Werkstatt window offers these eight tabs in this order.
	/// </summary>
	private static readonly Reiter[] WerkstattReiter = new Reiter[8]
	{
		Reiter.Einkauf,
		Reiter.Motorbau,
		Reiter.Lager,
		Reiter.Reparieren,
		Reiter.Verwerten,
		Reiter.Schilder,
		Reiter.Kosten,
		Reiter.Parkhaus
	};

	/// <summary>
	/// Seven tabs; the first four are the same tabs, in the same order, as ReparaturGruppe below.
	/// </summary>
	private static readonly Reiter[] AuftragReiter = new Reiter[7]
	{
		Reiter.Brett,
		Reiter.Erteilen,
		Reiter.MeineAuftraege,
		Reiter.InArbeit,
		Reiter.Bauauftraege,
		Reiter.Faelle,
		Reiter.Rennen
	};

	private static readonly Reiter[] FinanzReiter = new Reiter[3]
	{
		Reiter.Geld,
		Reiter.Invest,
		Reiter.Boerse
	};

	/// <summary>
	/// ReparaturGruppe is made of the first four AuftragReiter entries; LaufendGruppe holds two
	/// tabs that appear in none of the three tab arrays above.
	/// </summary>
	private static readonly Reiter[] ReparaturGruppe = new Reiter[4]
	{
		Reiter.Brett,
		Reiter.Erteilen,
		Reiter.MeineAuftraege,
		Reiter.InArbeit
	};

	private static readonly Reiter[] LaufendGruppe = new Reiter[2]
	{
		Reiter.Auktion,
		Reiter.Leihen
	};

	private static readonly Dictionary<Reiter, Reiter> gruppeZuletzt = new Dictionary<Reiter, Reiter>();

	/// <summary>
	/// Nine pairs, each an internal key followed by its display label.
	/// </summary>
	private static readonly string[][] AufgabenNamen = new string[9][]
	{
		new string[2] { "motor", "Motor" },
		new string[2] { "steuerung", "Steuerung" },
		new string[2] { "fahrwerk", "Fahrwerk" },
		new string[2] { "bremsen", "Bremsen" },
		new string[2] { "abgas", "Abgas" },
		new string[2] { "getriebe", "Getriebe" },
		new string[2] { "oel", "Öl" },
		new string[2] { "karosserie", "Karosserie" },
		new string[2] { "tuning", "Tuning" }
	};

	/// <summary>
	/// Maps status keys to German display phrases; the keys are fixed strings, so a status without
	/// an entry has no phrase.
	/// </summary>
	private static readonly Dictionary<string, string> auftragStatus = new Dictionary<string, string>
	{
		["entwurf"] = "wird abgegeben",
		["offen"] = "auf dem Brett",
		["in_arbeit"] = "in Arbeit",
		["zur_abnahme"] = "zur Abnahme",
		["abgeschlossen"] = "erledigt",
		["zurueckgezogen"] = "zurueckgezogen",
		["aufgegeben"] = "aufgegeben",
		["abgebrochen"] = "abgebrochen",
		["aufgeloest"] = "aufgeloest"
	};

	private static long erteilenAuswahl = long.MinValue;

	private static List<KeyValuePair<string, string>> wer = new List<KeyValuePair<string, string>>();

	private static readonly HashSet<string> aufgabenGewaehlt = new HashSet<string>();

	private static Dictionary<string, string> brettHindernis = new Dictionary<string, string>();

	private static bool zeigeRennen = true;

	private static long herausforderungBestaetigen = -2L;

	private static string herausforderungAktion = "";

	private static int livePlaetze = 2;

	private static readonly Dictionary<string, string> LiveZustand = new Dictionary<string, string>
	{
		["lobby"] = "wartet",
		["start"] = "Start gleich",
		["laeuft"] = "faehrt",
		["fertig"] = "vorbei"
	};

	private static readonly Dictionary<string, string> fallStatus = new Dictionary<string, string>
	{
		["offen"] = "offen",
		["in_arbeit"] = "in Arbeit",
		["bestanden"] = "bestanden",
		["nicht_bestanden"] = "nicht bestanden",
		["zurueckgezogen"] = "zurueckgezogen"
	};

	/// <summary>
	/// Several keys map to the same word as their own text, while entwurf is shown as "wird
	/// abgegeben".
	/// </summary>
	private static readonly Dictionary<string, string> leiheStatus = new Dictionary<string, string>
	{
		["entwurf"] = "wird abgegeben",
		["angeboten"] = "wartet auf Annahme",
		["verliehen"] = "verliehen",
		["zurueck"] = "zurueck",
		["abgelehnt"] = "abgelehnt",
		["zurueckgezogen"] = "zurueckgezogen",
		["abgebrochen"] = "abgebrochen",
		["zurueckgeholt"] = "zurueckgeholt"
	};

	private static readonly HashSet<string> reklamiert = new HashSet<string>();

	private static Dictionary<string, Vorrat> motorVorrat = new Dictionary<string, Vorrat>();

	private static List<Akten.AutoUebersicht> kostenAutos = new List<Akten.AutoUebersicht>();

	private static string lagerSuche = "";

	private static string lagerKategorie = "Alle";

	/// <summary>
	/// Five thresholds; verwertGrenze starts at 15, the second entry.
	/// </summary>
	private static readonly int[] VerwertGrenzen = new int[5] { 10, 15, 30, 50, 99 };

	private static int verwertGrenze = 15;

	private static bool verwertLager = true;

	private static string verwertSuche = "";

	private static string verwertKategorie = "Alle";

	private static List<VerwertTeil> verwertTeile = new List<VerwertTeil>();

	private static float verwertStand = -10f;

	private static List<VerwertTeil> verwertAlle = new List<VerwertTeil>();

	private static List<VerwertTeil> verwertGezeigt = new List<VerwertTeil>();

	private static Dictionary<string, int> verwertZahl = new Dictionary<string, int>();

	private static List<VerwertSorte> verwertSorten = new List<VerwertSorte>();

	/// <summary>
	/// Five thresholds; reparGrenze starts at 99, the last entry.
	/// </summary>
	private static readonly int[] ReparGrenzen = new int[5] { 30, 50, 70, 90, 99 };

	private static int reparGrenze = 99;

	/// <summary>
	/// Three choice labels: both kinds, parts only, body only.
	/// </summary>
	private static readonly string[] ReparArten = new string[3] { "Teile + Karosserie", "nur Teile", "nur Karosserie" };

	private static string reparSuche = "";

	private static string reparKategorie = "Alle";

	private static List<ReparTeil> reparTeile = new List<ReparTeil>();

	private static float reparStand = -10f;

	private static List<ReparTeil> reparAlle = new List<ReparTeil>();

	private static List<ReparTeil> reparGezeigt = new List<ReparTeil>();

	private static Dictionary<string, int> reparZahl = new Dictionary<string, int>();

	private static List<ReparSorte> reparSorten = new List<ReparSorte>();

	private static List<SchildAuto> schildAutos = new List<SchildAuto>();

	private static float schildStand = -10f;

	private static readonly Dictionary<string, string> preisNamen = new Dictionary<string, string>();

	private static string preisSuche = "";

	private static List<(long uid, string id, float zustand, string name, int verkauf)> preisRegal = new List<(long, string, float, string, int)>();

	private static float preisRegalStand = -10f;

	/// <summary>
	/// reserviert is shown as "wird abgegeben" and angeboten as "offen".
	/// </summary>
	private static readonly Dictionary<string, string> statusText = new Dictionary<string, string>
	{
		["reserviert"] = "wird abgegeben",
		["angeboten"] = "offen",
		["angenommen"] = "angenommen",
		["abgeschlossen"] = "erledigt",
		["abgelehnt"] = "abgelehnt",
		["zurueckgezogen"] = "zurueckgezogen",
		["abgelaufen"] = "abgelaufen",
		["zurueckgegeben"] = "zurueck erhalten",
		["abgebrochen"] = "abgebrochen"
	};

	/// <summary>
	/// Per key, the tuple carries a count, a lowest price and a condition value, named Anzahl,
	/// Günstigster and Zustand.
	/// </summary>
	private static Dictionary<string, (int Anzahl, int Günstigster, float Zustand)> marktNachTeil = new Dictionary<string, (int, int, float)>();

	private static Dictionary<string, List<TauschInfo>> meinShopNachTeil = new Dictionary<string, List<TauschInfo>>();

	private static List<Spiel.ParkhausAuto> parkhaus = new List<Spiel.ParkhausAuto>();

	private static float parkhausStand = -100f;

	private static int parkhausAuswahl = -1;

	private static int parkhausZeilenVon = -1;

	private static List<Spiel.ZustandZeile> parkhausZeilen = new List<Spiel.ZustandZeile>();

	private static string parkhausSuche = "";

	private static string parkhausSort = "Gasse";

	private static string zubehoerFuer = null;

	private static string zubehoerAutoName = "";

	private static string zubehoerSuche = "";

	private static List<List<ParkhausReserve.Lagerstueck>> zubehoerBuendel = new List<List<ParkhausReserve.Lagerstueck>>();

	private static List<SchildAuto> werkstattAutos = new List<SchildAuto>();

	private static string zubehoerMeldung = "";

	private static readonly Color KarosserieFarbe = new Color(0.1f, 0.55f, 0.62f);

	private static readonly string[] BekannteAktionen = new string[4] { "einkaufsliste", "reparieren", "verwerten", "einlagern" };

	/// <summary>
	/// Built once in static initialisation. It starts with the 22 fixed names, then adds
	/// "aufbauen_" plus each AutoZerlegen.Bereiche entry and the extra karosserie and innenraum,
	/// then "autozerlegen_" plus each Bereiche entry. With n Bereiche entries the array has 22 + (n
	/// + 2) + n = 24 + 2n names; for example, n = 4 gives 32.
	/// </summary>
	private static readonly string[] BekannteBausteine = new string[22]
	{
		"reparieren", "verwerten", "einlagern", "konfiguration", "fehlteile", "motor", "regal", "waschen", "zerlegen", "motorzerlegen",
		"autozerlegen", "karosserieab", "schweissen", "zusammenbauen", "auswuchten", "aufbauen", "fluessigkeiten", "aufwerten", "ausrichten", "lackieren",
		"toenen", "schilder"
	}.Concat(from b in AutoZerlegen.Bereiche.Concat<string>(new string[2] { "karosserie", "innenraum" })
			select "aufbauen_" + b).Concat(from b in AutoZerlegen.Bereiche
			select "autozerlegen_" + b)
		.ToArray();

	/// <summary>
	/// Matches ids that begin with "t_", have at least one character, and end in "_stage" plus 1, 2
	/// or 3; group 1 captures that digit. For example, "t_abc_stage2" captures "2", while
	/// "t_abc_stage4" and "t__stage1" do not match, because .+ needs a character before "_stage".
	/// </summary>
	private static readonly Regex StufenId = new Regex("^t_.+_stage([1-3])$");

	/// <summary>
	/// ToenFarbNamen and ToenFarben are parallel: six names and six colours in the same order.
	/// </summary>
	private static readonly string[] ToenFarbNamen = new string[6] { "Schwarz", "Grau", "Blau", "Grün", "Rot", "Bronze" };

	private static readonly Color[] ToenFarben = new Color[6]
	{
		new Color(0f, 0f, 0f),
		new Color(0.5f, 0.5f, 0.5f),
		new Color(0f, 0f, 1f),
		new Color(0f, 0.5f, 0.067f),
		new Color(1f, 0f, 0f),
		new Color(0.55f, 0.35f, 0.15f)
	};

	private static readonly Dictionary<string, KeyValuePair<List<KeyValuePair<KatalogTeil, float>>, int>> schrottInhalt = new Dictionary<string, KeyValuePair<List<KeyValuePair<KatalogTeil, float>>, int>>();

	private static readonly List<AutoKreis> autoKreise = new List<AutoKreis>();

	private static readonly List<Haufen> haufen = new List<Haufen>();

	private static readonly HashSet<nint> haufenDurchsucht = new HashSet<nint>();

	private static readonly Color Gold = new Color(1f, 0.8f, 0.22f);

	/// <summary>
	/// Six confetti colours; the first has the same RGB values as Gold.
	/// </summary>
	private static readonly Color[] KonfettiFarben = new Color[6]
	{
		new Color(1f, 0.8f, 0.22f),
		new Color(0.95f, 0.3f, 0.3f),
		new Color(0.3f, 0.75f, 0.4f),
		new Color(0.3f, 0.6f, 0.95f),
		new Color(0.9f, 0.5f, 0.9f),
		Color.white
	};

	/// <summary>
	/// Returns a suffix with a leading space so it can be appended straight to a name. The payment
	/// check comes first, then readiness. For example, Bezahlt true, Bereit false and Inventar 3
	/// give " (Inventar 3)"; a missing Inventar gives " (Inventar ?)".
	/// </summary>
	internal static string TeilnehmerHinweis(BauRennenTeilnehmer t)
	{
		if (!t.Bezahlt)
		{
			return " (zahlt noch)";
		}
		if (!t.Bereit)
		{
			if (!t.Inventar.HasValue)
			{
				return " (Inventar ?)";
			}
			return $" (Inventar {t.Inventar.Value})";
		}
		return " ✓ leer";
	}

	/// <summary>
	/// Draws one 27-pixel row on a faint background and reads a.sp[0] to a.sp[4] as column x
	/// positions, so sp needs at least five entries. The new value counts as changed when the
	/// relative difference is at least 3%. The current value is floored at 0.01 so a zero value
	/// does not divide by zero. For example, jetzt 1.00 and neu 1.02 give 0.02, shown as "bleibt";
	/// neu 1.05 gives 0.05, shown in yellow as "1.05". The previous content colour is restored
	/// after that one label. The two extra values are drawn, without decimals, only when they are
	/// above zero.
	/// </summary>
	private static void FaktorZeile(string name, float jetzt, float neu, float vJetzt, float vNeu, ref FaktorStand a)
	{
		bool geaendert = Mathf.Abs(neu - jetzt) / Mathf.Max(0.01f, jetzt) >= 0.03f;
		GUI.DrawTexture(new Rect(a.x + 10f, a.y, 720f, 25f), Texture2D.whiteTexture, ScaleMode.StretchToFill, alphaBlend: false, 0f, new Color(1f, 1f, 1f, 0.04f), 0f, 4f);
		GUI.Label(new Rect(a.sp[0] + 6f, a.y + 1f, 150f, 24f), name, mittel);
		GUI.Label(new Rect(a.sp[1], a.y + 1f, 120f, 24f), jetzt.ToString("0.00"), mittel);
		Color contentColor = GUI.contentColor;
		if (geaendert)
		{
			GUI.contentColor = Gelb;
		}
		GUI.Label(new Rect(a.sp[3], a.y + 1f, 140f, 24f), geaendert ? neu.ToString("0.00") : "bleibt", mittel);
		GUI.contentColor = contentColor;
		if (vJetzt > 0f)
		{
			GUI.Label(new Rect(a.sp[2], a.y + 1f, 140f, 24f), $"{vJetzt:0}", mittel);
		}
		if (vNeu > 0f)
		{
			GUI.Label(new Rect(a.sp[4], a.y + 1f, 140f, 24f), $"{vNeu:0}", mittel);
		}
		a.y += 27f;
	}

	/// <summary>
	/// A null style falls back to mittel for both labels. The sign text is put in front of the
	/// formatted amount, and the amount is placed at a.wx. The cursor then moves down 26 pixels.
	/// </summary>
	private static void BetragZeile(string text, int betrag, [Optional][DefaultParameterValue(null)] GUIStyle stil, [Optional][DefaultParameterValue("")] string vorzeichen, ref BetragStand a)
	{
		GUI.Label(new Rect(a.x + 10f, a.y, 390f, 24f), text, stil ?? mittel);
		GUI.Label(new Rect(a.wx, a.y, 140f, 24f), vorzeichen + TauschInfo.Geld(betrag), stil ?? mittel);
		a.y += 26f;
	}

	/// <summary>
	/// The title's measured width plus a 14-pixel gap decides where the optional grey right-hand
	/// text starts, and that text gets the remaining width. Drawing moves y down 30 pixels, draws a
	/// one-pixel divider at 12% white, then moves down 6 more, so a section head uses 36 pixels.
	/// </summary>
	private static void Abschnitt(string titel, string? rechts, ref SpaltenStand a)
	{
		GUI.Label(new Rect(a.x + 10f, a.y, a.spalteText, 26f), titel, gross);
		float titelBreite = gross.CalcSize(new GUIContent(titel)).x;
		if (rechts != null)
		{
			GUI.Label(new Rect(a.x + 10f + titelBreite + 14f, a.y + 3f, a.breite - titelBreite - 14f, 24f), rechts, mittelGrau);
		}
		a.y += 30f;
		GUI.DrawTexture(new Rect(a.x + 10f, a.y, a.breite, 1f), Texture2D.whiteTexture, ScaleMode.StretchToFill, alphaBlend: false, 0f, new Color(1f, 1f, 1f, 0.12f), 0f, 0f);
		a.y += 6f;
	}

	/// <summary>
	/// Each column's first tuple item is its share of a.spalteText. For example, shares 0.5, 0.25
	/// and 0.25 with spalteText 400 give columns 200, 100 and 100 wide, with labels 8 pixels
	/// narrower and texts shortened by Gekuerzt to fit. Rows are drawn at the given yy; a.y is not
	/// changed, so the caller moves down itself.
	/// </summary>
	private static void SpaltenZeile(float yy, (float, string, GUIStyle)[] sp, ref SpaltenStand a)
	{
		float links = a.x + 10f;
		for (int i = 0; i < sp.Length; i++)
		{
			var (anteil, text, stil) = sp[i];
			float spaltenBreite = a.spalteText * anteil;
			GUI.Label(new Rect(links, yy + 4f, spaltenBreite - 8f, 24f), Gekuerzt(text, spaltenBreite - 8f), stil);
			links += spaltenBreite;
		}
	}

	/// <summary>
	/// An unknown id gets a new Vorrat that is not added to motorVorrat, so changes made to it are
	/// not kept in the map.
	/// </summary>
	private static Vorrat VorratVon(string id)
	{
		if (!motorVorrat.TryGetValue(id, out var value))
		{
			return new Vorrat();
		}
		return value;
	}

	/// <summary>
	/// string.Contains here is ordinal and case-sensitive, so a name holding "Front" but not
	/// "front" counts as not front.
	/// </summary>
	internal static bool IstVorne(CarPart p)
	{
		return p.name.Contains("front");
	}

	/// <summary>
	/// Row cursor for FaktorZeile; sp holds the column x positions it reads.
	/// </summary>
	private struct FaktorStand
	{
		public float x;

		public float y;

		public float[] sp;
	}

	/// <summary>
	/// Row cursor for BetragZeile; wx is the x position of the amount column.
	/// </summary>
	private struct BetragStand
	{
		public float x;

		public float y;

		public float wx;
	}

	/// <summary>
	/// Cursor for Abschnitt and SpaltenZeile: breite is the divider width, and spalteText is the
	/// width that column shares are multiplied by.
	/// </summary>
	private struct SpaltenStand
	{
		public float x;

		public float y;

		public float breite;

		public float spalteText;
	}
}
