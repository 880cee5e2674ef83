/*
 * Runs a hired worker who works through an assigned script in the workshop, next to the state
 * fields of the surrounding UI class. AngestellterTakt drives each tick. It stops the worker when
 * the add-on is off and pauses him when AngPauseGrund finds a reason. It settles the daily wage
 * through a server request in AngLohnBezahlt, then swaps the worker's run into the shared lauf
 * field for one SchriptTakt. Snapshots before and after that step (AngSchnappschuss, AngNachher)
 * count the hand moves it cost and may randomly damage repaired or installed parts by the worker's
 * error percentage. Moves and messages are batched and sent by AngMeldenWennFaellig, while
 * AngStarten and AngAnhalten create and drop the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CMS.UI.Windows;
using HarmonyLib;
using MelonLoader;
using UnityEngine;

namespace CMS21_Multiplayer;

internal static partial class Oberflaeche
{
    const int Breite = 560;
    const int Zeile = 44;
    const int ReiterBreite = 84;
    const int Marke = 70;
    const int Rahmen = 280;
    const int MindestZeilen = 3;
    const int HoechstZeilen = 10;
    static float inhaltUnten;              // unterste Stelle des gerade gebauten Inhalts
    const int SpaltenAbstand = 550;

    static GUIStyle? titelStil;
    static GUIStyle? kontoStil;
    static GUIStyle? bandStil;
    const float VerschleissBand = 28;

    // --- moderner Stil ---
    static GUIStyle? gross, mittel, mittelGrau, mittelRot, mittelUmbruch, mittelUmbruchHell, mittelUmbruchGrau, mittelKnapp, markeStil, fKnopfStil;
    static bool stileGross;

    const float SymbolPlatz = 40;
    const float BandDauer = 8;
    const float GroesseHoechst = 1.9417475f;

    // --- Werkstatt ---
    static bool zeigeWorkshop;
    static bool workshopAlle;
    static int workshopSeite;
    static string? aktivesSuchfeld;

    // --- Konten ---
    static long kontoAuswahl;
    static int kontoZiel = -1;
    const string NeuesKontoFeld = "cms21_kontoneu";
    const string UmbenennenFeld = "cms21_kontoname";
    static int kontoAnIndex;
    static bool ueberweisenBestaetigen;
    static bool kontoLoeschenBestaetigen;

    const int ZeileKurz = 34;
    const int RahmenBreite = 540;
    static float inhaltStand;
    static List<KeyValuePair<string, int>>? fehlend;
    static string? wunschAuto;
    static string? alleWunschBestaetigen;
    static float y0Rahmen;
    static bool verleihen;
    static bool inDenPool;
    static bool versteigern;
    static int angebotMarge;
    static string? angenommenBestaetigen;
    static string? aufgebenBestaetigen;
    static string? postAuswahl;

    // --- Spiel-Shop ---
    const string SpielShopName = "Spiel-Shop";
    static List<MarktZeile>? katalogZeilen;
    static float katalogVersuchUm;
    static object? shopStandMarkt;
    static string? shopStandQuelle;
    static bool shopStandEigene;
    static string? shopFilterStand;
    static bool shopWahlOffen;
    static string? shopAuswahl;
    static int varSeite;
    static string? shopInhaltVon;
    static List<KeyValuePair<string, int>>? shopFehlend;
    const string ShopSuchfeld = "cms21_shopsuche";
    static bool korbZeigen;
    static bool korbBestaetigen;
    static string? brettAuswahl;
    static string? meineAuswahl;
    static string? auftragBestaetigen;
    static bool brettAlle;
    static int herausforderungAn;
    static int herausforderungEinsatz;
    static bool zeigeVergleich;
    static bool vergleichAlle;
    static bool vergleichNurModell;
    static bool zeigeGetriebe;
    static string? poolBestaetigen;
    static string? auktionBestaetigen;
    static int liveAn;
    static int rennMenue;
    static string? autoFilter;
    static string? inArbeitAuswahl;
    static string? fallAuswahl;
    static string? leiheAuswahl;
    static string? reklamierenBei;
    const string SonstEtwas = "sonst";

    // --- Motoren ---
    static string? motorGewaehlt;
    static bool motorAuswahl;
    static string? staenderMotor;
    static FahrzeugInfo? motorInfo;
    static int motorEingebaut;
    static int motorGesamt;
    static List<KeyValuePair<string, string>>? alleMotoren;
    static bool motorNachName;
    static bool nurTuning;
    static string? kostenAuto;

    // --- Lager, Verwertung, Reparatur, Preise ---
    static bool lagerBestaetigen;
    const string LagerSuchfeld = "cms21_lagersuche";
    static bool verwertBestaetigen;
    const string VerwertSuchfeld = "cms21_verwertsuche";
    static string? verwertSchluessel;
    static int reparArt;
    static bool reparBestaetigen;
    const string ReparSuchfeld = "cms21_reparsuche";
    static string? reparSchluessel;
    static int reparGesperrt;
    static bool lagerPreise;
    static bool nurMitPreis;
    static string? preisAuswahl;
    const string PreisSuchfeld = "cms21_preissuche";
    static string? kaufenBestaetigen;
    static string? motorWahlOffen;
    const int SchrittHoehe = 34;
    static bool listeLeerenFragen;
    static List<PlanZeile>? kaufPlan;
    static string? kaufPlanFuer;
    static bool f7FuerAngestellten;
    const string ParkhausSuchfeld = "cms21_parkhaussuche";
    static int zubehoerSeite;
    const string ZubehoerSuchfeld = "cms21_zubehoersuche";

    // --- Uhr ---
    static UhrHalt? uhrHalt;
    static GUIStyle? uhrGross;
    static GUIStyle? uhrKlein;
    const float UhrHaltDauer = 15;
    const int FavoritBreite = 172;
    const int FavoritHoehe = 64;

    // --- Vorlagen und Schripts ---
    static VorlageInfo? vorlageOffen;
    static List<ReparTeil>? vorlageRepar;
    static List<VerwertTeil>? vorlageVerwert;
    static string? vorlageText;
    const float SchrittPause = 0.6f;
    static SchriptInfo? schriptOffen;
    static bool loeschenFragen;
    static SchriptLauf? lauf;
    const float RundenPause = 2.5f;
    const int RundenHoechstens = 60;
    const float WaschDauer = 5;
    static string? schrottBestaetigen;
    const int SchrottZeile = 56;
    static string? haufenSzene;
    static float haufenGesucht;
    static float fensterGesucht;
    static ItemsExchangeWindow? tauschFenster;
    static bool haufenGemeldet;
    static GUIStyle? haufenHaken;

    // --- Feier ---
    static FeierStand? feier;
    public static bool SiegerProbe;
    static GUIStyle? feierTitel;
    static GUIStyle? feierText;
    static GUIStyle? feierUnten;
    const float FeierDauer = 20;

    // --- Einkauf / Lager ---
    static int einkaufAnzahl = 1;
    static int ansicht;               // 0 Plan, 1 Einkaufsliste
    static string? teilKaufenBestaetigen; // Doppelklick zum Bestätigen
    static string? alleAufListeBestaetigen;
    static string? ausLagerBestaetigen;
    static string? ausShopBestaetigen;
    static string? fahrzeugJetzt;  // aktuelles Fahrzeug der Plan-Ansicht
    static string? offeneWahl;
    static bool kaufMoeglich;
    static string? kaufGrund;
    static CursorLockMode alterLock;
    static bool alterSichtbar;

    // --- Aufgaben ---
    const float AufgabenTakt = 45;
    static float aufgabenNaechste;
    static float aufgabenAutoGesucht;
    static string? aufgabenAutoText;
    static TeilInfo? aufgabenAuto;
    static GUIStyle? aufgabenTitel;
    static GUIStyle? aufgabenZeile;
    static GUIStyle? aufgabenKlein;
    static float aufgabenBreite;

    // --- Bau-Rennen ---
    static int bauSicht;
    static bool bauSeiteGewaehlt;
    static string? bauZurueckBestaetigen;
    static HashSet<string>? bauModelle;
    static int rennenGeld;
    static bool rennenMotor;
    static bool rennenVollstaendig;
    static int rennenTuningWahl;
    const string RennenRegelText = "Vor dem Start: Inventar leer (F7 › Lager). Im Rennen: Lagerhalle zu (einlagern geht, herausnehmen nicht) und nichts von Mitspielern annehmen – je −5 Punkte, kein Preisgeld.";
    static int rennenVorbeiSeite;
    static bool rennenTabelle;

    // --- Börse ---
    const string BoerseStueckFeld = "BoerseStueck";
    const string BoerseBetragFeld = "BoerseBetrag";
    const string BoerseLimitFeld = "BoerseLimit";
    const string BoerseBeteiligungFeld = "BoerseBeteiligung";
    static string? boerseAuswahl;
    static string? boerseLimitFrage;
    static GUIStyle? boerseGruen;
    static bool boerseNurAg;
    static int boerseSeite;
    static string? investBestaetigen;

    // --- Ansagen ---
    static Ansage? ansage;
    static HashSet<long>? angesagt;
    static float ansageGeprueft;
    const float AnsageDauer = 40;
    static GUIStyle? ansageTitel;
    static GUIStyle? ansageZeile;
    static float naechstesBand;

    // --- Suche und Regal ---
    static int seite;
    static GUIStyle? suchStil;
    const string Suchfeld = "cms21_suche";
    static int empfaengerIndex;
    const long Keine = long.MinValue;
    static int regalPreis;
    static bool regalAbgelehnt;
    static int regalTeile;
    static int regalGruppen;
    static int regalFest;
    static int regalFestSumme;
    static int regalRest;
    static int regalAuto;
    static int regalAutoSumme;
    static bool regalLesbar;
    static int preis;
    static bool geldBestaetigen;
    static float teileStand;

    // --- F7 › Angestellter ---
    static SchriptLauf? angLauf;          // der gerade laufende Handgriff-Plan
    static bool angModus;                 // gerade läuft ein Handgriff des Angestellten
    static float angNaechster;            // wann der nächste Handgriff fällig ist
    /// <summary>
    /// Earliest unscaled time at which AngMeldenWennFaellig may send a non-urgent batch; each send
    /// pushes it AngMeldenTakt seconds ahead.
    /// </summary>
    static float angMeldenUm;
    static string? angPause;              // warum er gerade nicht arbeitet – für die Anzeige
    static string angText = "";           // was gerade getan wurde
    /// <summary>
    /// Day string for which the wage is already settled; while it equals today's day,
    /// AngLohnBezahlt returns true at once without asking the server.
    /// </summary>
    static string angLohnTag = "";
    static bool angLohnAnfrage;           // die Buchung läuft auf dem Server – er arbeitet nicht
    static bool angBuchenFehlt;           // „arbeitet heute nicht" nur einmal melden
    const float AngMeldenTakt = 120;      // Meldungen bündelt er höchstens alle 2 Minuten

    const float AngNaheMeter = 3.5f;      // näher als das an seinem Auto bist du „dabei"
    static float angNeuPruefenUm;         // frisch eingebaute Teile prüft er kurz nach
    static float angErwartetPruefen;
    static float angAbgleichUm;
    /// <summary>
    /// Set when a run starts; angEndeZeit below is cleared at start and set only when the run ends,
    /// so null means still running.
    /// </summary>
    static DateTime angStartAm;
    static DateTime? angEndeZeit;
    /// <summary>
    /// Starts with four empty inner lists, so those four slots exist before anything is filled in.
    /// </summary>
    static List<List<ParkhausReserve.Lagerstueck>> angKisteLager = new()
    {
        new(), new(), new(), new()
    };
    static int angKisteSeite;
    const string AngKisteSuchfeld = "cms21_kiste_suche";
    static List<TeilInfo>? angKisteMeine;
    static int angOffen;                  // seine Handgriffe, die noch nicht gemeldet sind
    static int angKisteGeholt;            // so viele waren aus der Kiste
    static bool angKisteAnsicht;
    static bool angKisteHinein;
    static bool angOffenAnsicht;

    /// <summary>Der Angestellte arbeitet gerade ein Schript ab.</summary>
    public static bool AngestellterArbeitet
        => angLauf != null && angLauf.Ende == null;

    /// <summary>Läuft gerade ein Handgriff des Angestellten?</summary>
    public static bool AngModusAn => angModus;

    /// <summary>Bekommt der Angestellte ein Feld in der Werkstatt?</summary>
    public static bool AngestellterFeldSichtbar
    {
        get
        {
            if (angLauf == null) return false;
            if (!Funktionen.AddonAn("angestellte") || !Spiel.InWerkstatt) return false;
            // A finished run keeps the field for 900 s after angEndeAm, e.g. ended at t = 1000
            // means shown until t = 1900.
            return angLauf.Ende == null || Time.unscaledTime - angEndeAm < 900;
        }
    }

    /// <summary>
    /// Clears the pending-wage flag so a later tick asks the server again instead of waiting for an
    /// answer.
    /// </summary>
    public static void AngLohnNochmals() => angLohnAnfrage = false;

    /// <summary>
    /// Replaces the plain spelling in the place name with the umlaut form for display only.
    /// </summary>
    static string PlatzText(int p) => Spiel.PlatzName(p).Replace("Hebebuehne", "Hebebühne");

    /// <summary>
    /// Beobachtet den Fortschritt, prüft nach, meldet – und arbeitet nur,
    /// wenn nichts ihn bremst.
    /// </summary>
    public static void AngestellterTakt()
    {
        // With the add-on off, an active run is stopped, which also sends pending reports at once.
        if (!Funktionen.AddonAn("angestellte"))
        {
            if (angLauf != null) AngAnhalten("Addon abgeschaltet");
            return;
        }
        // Called first on every tick with the add-on on, before the local state is read.
        Tausch.AngestellterRegelmaessig();

        var stand = Tausch.Angestellter;
        var a = stand?.Angestellter;
        // State is loaded but names no worker: crate items are released, only while no run is
        // active and the crate is not empty.
        if (stand != null && a == null && !AngestellterArbeitet && AngKiste.Anzahl > 0)
            AngKiste.AllesFreigeben("Kein Angestellter mehr");
        AngKisteNachhalten();
        // Parts installed in earlier steps are checked once the delay set in AngNachher has
        // passed, even when the run has ended or is paused.
        if (a != null && angNeuEingebaut.Count > 0 && Time.unscaledTime >= angNeuPruefenUm)
            AngEinbauFehler(a);
        // Without worker or run, only pending reports may still go out.
        if (a == null || angLauf == null) { AngMeldenWennFaellig(false); return; }

        var grund = AngPauseGrund(a);
        // Logs only when the pause reason changes, not on every tick.
        if (grund != angPause)
            MelonLogger.Msg($"Angestellter {a.Name}: {(grund != null ? "Pause – " + grund : "arbeitet weiter")}");
        angPause = grund;
        if (angPause != null) { AngMeldenWennFaellig(false); return; }

        // Erst der Lohn, dann die Arbeit.
        if (!AngLohnBezahlt(stand!, a)) return;

        // Nothing to do while the run has ended, waits on a question, or the next move is not due
        // yet.
        if (angLauf.Ende != null || angLauf.Frage != null || Time.unscaledTime < angNaechster)
        { AngMeldenWennFaellig(false); return; }

        // Vorher/nachher messen: was der Handgriff an Arbeit kostet.
        var auto = Spiel.AutoAufStellplatz(a.Platz);
        // Part conditions, inventory size and unmounted parts are captured so AngNachher can diff
        // against them.
        var vorher = AngSchnappschuss(auto);
        AngErwartetPruefen(true);
        // Inventory UIDs before the step; the difference afterwards is what the worker himself put
        // into the inventory.
        var inv0 = AngKiste.InventarUids();

        // Step and counter are kept to detect progress that changed nothing measurable on the car
        // or inventory.
        var merkSchritt = angLauf.Schritt;
        var merkZaehler = angLauf.Zaehler;
        // Der Handgriff läuft über den normalen Weg.
        var warLauf = lauf;
        // Saved so the step's message can be rewritten for the worker and the player's own message
        // restored afterwards.
        var merkMeldung = Tausch.Meldung;
        // SchriptTakt works on the shared lauf field, so the worker's run is swapped in and
        // angModus marks the call as his.
        lauf = angLauf;
        angModus = true;
        angKisteGeholt = 0;
        // The finally block restores the player's lauf even when SchriptTakt throws; angLauf takes
        // back whatever SchriptTakt left in lauf.
        try { SchriptTakt(); }
        finally
        {
            angLauf = lauf;
            lauf = warLauf;
            angModus = false;
            // Die Meldung beschreibt den Angestellten und seine Handgriffe, nicht das Schript.
            if (Tausch.Meldung != merkMeldung)
                angText = (Tausch.Meldung ?? "")
                    .Replace("Schript " + angLauf.S.Name + " – ", "").Replace("Schript " + angLauf.S.Name + ": ", "")
                    .Replace("Schript " + angLauf.S.Name, a.Name);
            // The player-visible message is reset to its value from before the step.
            Tausch.Meldung = merkMeldung;
        }
        // Each step passed in this move gets its finish time, e.g. step 2 before and 4 after
        // stamps entries 2 and 3; the length check keeps the index inside the array.
        for (var s = merkSchritt; s < angLauf.Schritt && s < angSchrittFertig.Length; s++)
            angSchrittFertig[s] = DateTime.Now; // Zeitleiste: wann jeder Schritt durch war
        // Filled by AngNachher with ID sets of parts just removed, which should show up in the
        // inventory.
        var erwartet = new List<HashSet<string>>();
        var neu = AngNachher(auto, vorher, a, erwartet);
        // Example: neu 30 with 25 parts from the crate gives max(0, 5) + (25 + 9) / 10 = 5 + 3 = 8
        // moves.
        if (angKisteGeholt > 0)
        {
            // Die aus der Kiste zählen je zehn als ein Handgriff.
            neu = Math.Max(0, neu - angKisteGeholt) + (angKisteGeholt + 9) / 10;
        }
        // Was er selbst ins Inventar gelegt hat, nimmt die Kiste auf.
        var inv1 = AngKiste.InventarUids();
        // ExceptWith leaves only UIDs that were not in the inventory before the step.
        inv1.ExceptWith(inv0);
        AngKiste.Aufnehmen(inv1, "sein Handgriff");
        // Each expected ID set gets a window of 5 s from now.
        foreach (var h in erwartet) angErwartet.Add((h, Time.unscaledTime + 5));
        angBekannt = inv0;
        AngErwartetPruefen(true);
        if (neu == 0)
        {
            // Nichts verändert, aber vorangekommen.
            if (angLauf.Schritt != merkSchritt || angLauf.Zaehler != merkZaehler) neu = 1;
        }
        // Unsent moves accumulate here until AngMeldenWennFaellig hands them on.
        angOffen += neu;
        // Wait scales with the moves just made, at least one cycle: 3 moves at TaktS 20 means 60
        // s, 0 moves means 20 s.
        angNaechster = Time.unscaledTime + Mathf.Max(1, neu) * a.TaktS;
        if (neu > 0)
            MelonLogger.Msg($"Angestellter {a.Name}: {neu} Handgriff(e), Schritt {angLauf.Schritt + 1}, naechster in {Mathf.Max(1, neu) * a.TaktS} s");
        // Shown only after the step that raised the question, since later ticks return early while
        // it is open.
        if (angLauf.Frage != null)
            Band(a.Name, $"{a.Name} wartet: {angLauf.Frage} – F4 › Angestellter.");
        // The end text gets up to six missing parts and an ellipsis beyond that, is queued and
        // shown, and the end times are recorded.
        if (angLauf.Ende != null)
        {
            var txt = angLauf.Gut
                ? $"{a.Name} ist fertig mit „{angLauf.S.Name}“."
                : $"{a.Name} hat angehalten: {angLauf.Ende}";
            if (angFehlteile.Count > 0)
                txt += " Fehlt in Kiste und Lager: " + string.Join(", ", angFehlteile.Take(6)) + (angFehlteile.Count > 6 ? " …" : "");
            AngMelden("meldung", txt);
            Band(a.Name, txt);
            angEndeAm = Time.unscaledTime;
            angEinraeumenUm = Time.unscaledTime + 6;
            angEndeZeit = DateTime.Now;
            AngMeldenWennFaellig(true); // wenn er fertig ist, geht die Meldung sofort hinaus
        }
        else AngMeldenWennFaellig(false);
    }

    /// <summary>Was ihn gerade bremst – leer, wenn er arbeiten darf.</summary>
    static string? AngPauseGrund(AngestellterInfo a)
    {
        if (!Spiel.InWerkstatt) return "nicht in der Werkstatt";
        if (BauRennen.Gesperrt("F4")) return "im Bau-Rennen gesperrt";
        // Läuft dein Schript, wartet er – außer der Aufbau läuft für ihn.
        if (lauf != null && lauf.Ende == null)
            if (!AutoAufbauen.Laeuft || !AutoAufbauen.VomAngestellten)
                return "wartet, bis dein Schript fertig ist";
        if (AutoAufbauen.SpielerBautEin) return "du baust gerade ein – er wartet";
        var auto = Spiel.AutoAufStellplatz(a.Platz);
        var cam = Camera.main?.transform;

        // Main camera closer than 3.5 m to the car on his place counts as the player working
        // there; without car or camera this check never pauses him.
        if (auto != null && cam != null && Vector3.Distance(cam.position, auto.transform.position) < AngNaheMeter)
            return $"du arbeitest am Auto auf {PlatzText(a.Platz)} – er wartet";
        // null means no reason: he may work.
        return null;
    }

    /// <summary>
    /// Lohn für den ganzen Tag, einmalig, vor dem ersten Handgriff. Reicht das Geld
    /// nicht, arbeitet er gar nicht.
    /// </summary>
    static bool AngLohnBezahlt(AngestellterStand stand, AngestellterInfo a)
    {
        // The server's day string if given, else the local date as yyyy-MM-dd.
        var heute = stand.Heute ?? DateTime.Now.ToString("yyyy-MM-dd");
        // Paid today locally, or the server says no wage is due and the worker's own pay day is
        // today.
        if (angLohnTag == heute || (!stand.LohnFaellig && a.LohnTag == heute))
        {
            angLohnTag = heute;
            return true;
        }
        // A server answer to an earlier request: money is booked only when Buchen is set and the
        // amount positive, but the day counts as paid either way.
        var ergebnis = Tausch.AngestellterLohnErgebnis;
        if (ergebnis != null)
        {
            Tausch.AngestellterLohnErgebnis = null;
            angLohnAnfrage = false;
            if (ergebnis.Buchen && ergebnis.Betrag > 0)
            {
                if (Lebenslauf.An) Akten.SelbstGebucht(-ergebnis.Betrag);
                // Deducted locally as a negative amount with the answer's value.
                Spiel.GeldBuchen(-ergebnis.Betrag, "dienstleistung", "Lohn " + a.Name);
                Band(a.Name, $"Lohn für {a.Name} ({a.StufeName}): {TauschInfo.Geld(ergebnis.Betrag)} – heute arbeitet er.");
            }
            // The answer's day is preferred so the local and server day agree.
            angLohnTag = ergebnis.Tag ?? heute;
            return true;
        }
        // Waiting for the answer; the pause text set here is what the UI shows.
        if (angLohnAnfrage) { angPause = "Lohn wird gebucht …"; return false; }
        // Local check against the wage before asking the server; the shortfall is announced once,
        // and the flag is reset once a later check passes.
        if (Spiel.Geld < a.Lohn)
        {
            angPause = "kein Geld für den Lohn (" + TauschInfo.Geld(a.Lohn) + ") – heute arbeitet er nicht";
            if (!angBuchenFehlt)
            {
                angBuchenFehlt = true;
                Band(a.Name, $"{a.Name} arbeitet heute nicht: Für den Lohn fehlen {TauschInfo.Geld(a.Lohn - Spiel.Geld)}.");
            }
            return false;
        }
        angBuchenFehlt = false;
        // Die Buchung erledigt ein Auftrag auf dem Server.
        angLohnAnfrage = true;
        Tausch.AngestellterLohnHolen();
        // Returns false now; the answer is picked up on a later tick through
        // AngestellterLohnErgebnis.
        return false;
    }

    /// <summary>Was auf dem Auto liegt, bevor er Hand anlegt – besonders die ausgebauten Teile.</summary>
    static AngStand AngSchnappschuss(CarLoader? auto)
    {
        var stand = new AngStand();
        var inv = Spiel.Inventar();
        var items = inv?.GetItems();
        for (var i = 0; items != null && i < items.Count; i++)
        {
            var item = items[i];
            // Condition per UID of each non-null inventory item.
            if (item != null) stand.Zustand[item.UID] = item.Condition;
        }
        // Inventory size is items plus groups; AngNachher computes the same sum for comparison.
        stand.Inventar = (items?.Count ?? 0) + (inv?.GetGroups()?.Count ?? 0);
        // Without a car only the inventory is captured.
        if (auto == null) return stand;
        // The part cache is built before it is read.
        auto.CachePartScripts();
        var parts = auto.GetPartScriptCache();
        for (var i = 0; parts != null && i < parts.Length; i++)
            if (parts[i] != null && parts[i].IsUnmounted)
                stand.MechAus.Add(parts[i].Pointer);
        var karo = auto.GetCarParts();
        for (var i = 0; karo != null && i < karo.Count; i++)
            if (karo[i] != null && karo[i].Unmounted) stand.KaroAus.Add(karo[i].name);
        return stand;
    }

    /// <summary>
    /// Wie viele Griffe hat der eben ausgeführte Handgriff gekostet?
    /// Außerdem merken, welche Teile er gerade eingebaut hat – für sein Fehlerrisiko.
    /// </summary>
    static int AngNachher(CarLoader? auto, AngStand vorher, AngestellterInfo a, List<HashSet<string>> erwartet)
    {
        var inv = Spiel.Inventar();
        var items = inv?.GetItems();
        var inventarNachher = (items?.Count ?? 0) + (inv?.GetGroups()?.Count ?? 0);
        var griffe = 0;
        var neue = 0;
        for (var i = 0; items != null && i < items.Count; i++)
        {
            var item = items[i];
            // Only items known before the step count, so new items are never taken as repairs.
            if (item == null || !vorher.Zustand.TryGetValue(item.UID, out var alt)) continue;
            // The tolerance of 0.0001 ignores tiny float differences.
            if (item.Condition <= alt + 0.0001f) continue;          // nicht repariert
            griffe++;
            // Items above 90 % before the repair carry no damage risk.
            if (alt > 0.9f) continue;                               // war schon gut – kein Risiko
            if (!AngFehler(a)) continue;
            // Damage removes 10 to 30 % of the current condition: 0.8 with roll 0.5 gives 0.8 × (1
            // − 0.2) = 0.64.
            var kaputt = Mathf.Clamp01(item.Condition * (1 - (float)(0.1 + angWuerfel.NextDouble() * 0.2)));
            AngMelden("fehler", $"{a.Name} hat beim Reparieren {Spiel.Teilname(item.ID)} beschädigt – {item.Condition * 100f:0} % → {kaputt * 100f:0} %");
            item.Condition = kaputt;
        }
        if (auto != null)
        {
            auto.CachePartScripts();
            var parts = auto.GetPartScriptCache();
            for (var i = 0; parts != null && i < parts.Length; i++)
            {
                var s = parts[i];
                if (s == null) continue;
                var war = vorher.MechAus.Contains(s.Pointer);
                // Parts whose mounted state did not change are skipped; each change counts as one
                // move.
                if (war == s.IsUnmounted) continue;
                neue++;
                if (!war)
                {
                    // Ausgebaut: das Teil wird gleich im Inventar erwartet.
                    var ids = new HashSet<string> { s.id };
                    // The tuned ID is added when it can be read; an exception leaves the plain ID
                    // alone in the set.
                    try { ids.Add(s.GetIDWithTuned()); } catch (Exception) { }
                    erwartet.Add(ids);
                }
                // Installed in this step (was unmounted): queued for a check 3 s later, only if
                // the worker has any error chance.
                if (war && a.FehlerProzent > 0)
                {
                    // Erst etwas später prüfen, ob er beim Einbauen etwas beschädigt hat.
                    angNeuEingebaut.Add(s);
                    angNeuPruefenUm = Time.unscaledTime + 3;
                }
            }
            var karo = auto.GetCarParts();
            for (var i = 0; karo != null && i < karo.Count; i++)
            {
                var t = karo[i];
                if (t == null) continue;
                var war = vorher.KaroAus.Contains(t.name);
                if (war == t.Unmounted) continue;
                neue++;
                if (t.Unmounted)
                {
                    // Auch ausgebaute Karosserieteile werden im Inventar erwartet.
                    var ids = new HashSet<string> { auto.carToLoad + "-" + t.name };
                    try
                    {
                        if (!string.IsNullOrEmpty(t.TunedID))
                        {
                            ids.Add(t.TunedID); ids.Add(auto.carToLoad + "-" + t.TunedID);
                        }
                    }
                    catch (Exception) { }
                    erwartet.Add(ids);
                }
            }
        }
        // Moves are the larger of changed parts and inventory change, plus repairs: 2 parts
        // removed, inventory +2, 1 repair gives max(2, 2) + 1 = 3.
        return Mathf.Max(neue, Math.Abs(inventarNachher - vorher.Inventar)) + griffe;
    }

    /// <summary>
    /// Names are added without duplicates; shopping lines replace any earlier line with the same
    /// Id, so the latest one wins.
    /// </summary>
    static void AngFehlteileMerken(IEnumerable<string> namen, IEnumerable<EinkaufInfo> zeilen)
    {
        foreach (var n in namen) if (!angFehlteile.Contains(n)) angFehlteile.Add(n);
        foreach (var z in zeilen)
        {
            angFehlteileZeilen.RemoveAll(x => x.Id == z.Id);
            angFehlteileZeilen.Add(z);
        }
    }

    /// <summary>Seine Prüfung: frisch eingebaute Teile, die er beim Einbauen beschädigt hat.</summary>
    static void AngEinbauFehler(AngestellterInfo a)
    {
        var geaendert = false;
        foreach (var s in angNeuEingebaut)
        {
            try
            {
                // Parts removed again or above 90 % are skipped before any roll; only the rest
                // face the error chance.
                if (s == null || s.IsUnmounted || s.Condition > 0.9f || !AngFehler(a)) continue;       // schon herunter oder gut genug
                var alt = s.Condition;
                // Same 10 to 30 % loss as for repaired items: 0.95 with roll 0 gives 0.95 × 0.9 =
                // 0.855.
                var schlecht = Mathf.Clamp01(alt * (1 - (float)(0.1 + angWuerfel.NextDouble() * 0.2)));
                s.SetCondition(schlecht, true);
                var txt = $"{a.Name} hat {Spiel.Teilname(s.id)} beim Einbauen beschädigt – {alt * 100f:0} % → {schlecht * 100f:0} %";
                AngMelden("fehler", txt);
                Band(a.Name, txt);
                geaendert = true;
            }
            catch (Exception ex) { MelonLogger.Warning("Angestellter Fehler: " + ex.Message); }
        }
        // Cleared after one pass, so each installed part is checked once.
        angNeuEingebaut.Clear();
        // Saves only when damage was applied.
        if (geaendert) Spiel.Speichern();
    }

    /// <summary>
    /// Roll from 0 to 100 below FehlerProzent: at 5 about one call in twenty fails; 0 never rolls.
    /// </summary>
    static bool AngFehler(AngestellterInfo a) => a.FehlerProzent > 0 && angWuerfel.NextDouble() * 100 < a.FehlerProzent;

    /// <summary>Sammelt eine Meldung – gemeldet wird gebündelt.</summary>
    static void AngMelden(string art, string text)
    {
        // Texts over 200 characters are cut to 197 plus an ellipsis, 198 in all.
        if (text.Length > 200) text = text.Substring(0, 197) + "…";
        angMeldungen.Add(new Dictionary<string, string> { ["art"] = art, ["text"] = text });
        MelonLogger.Msg($"Angestellter {art}: {text}");
    }

    static void AngMeldenWennFaellig(bool jetzt)
    {
        // With nothing pending nothing is sent and the timer keeps its value.
        if (angOffen == 0 && angMeldungen.Count == 0) return;
        // Unless forced, a batch goes out at most once per AngMeldenTakt.
        if (!jetzt && Time.unscaledTime < angMeldenUm) return;
        angMeldenUm = Time.unscaledTime + AngMeldenTakt;
        // At most 1000 moves and 20 messages per send, the rest waits: 1500 open sends 1000 and
        // leaves 500.
        var anzahl = Math.Min(angOffen, 1000);
        var liste = angMeldungen.Take(20).ToList();
        angOffen -= anzahl;
        angMeldungen.RemoveRange(0, liste.Count);
        Tausch.AngestellterHandgriffe(anzahl, liste);
    }

    static void AngStarten()
    {
        var a = Tausch.Angestellter?.Angestellter;
        // The worker's script is looked up by his SchriptId among the scripts in the state.
        var s = Tausch.Angestellter?.Schripts?.FirstOrDefault(x => x.Id == a?.SchriptId);
        if (a == null || s == null) { Tausch.Meldung = "Zuerst im Webportal ein Angestellten-Schript zuweisen."; return; }
        if (!SchriptBekannt(s)) { Tausch.Meldung = "Das Schript hat Schritte, die dieser Mod nicht kennt – bitte aktualisieren."; return; }
        // `lauf` bleibt frei: seine Handgriffe laufen über den AngModus.
        angLauf = new SchriptLauf { S = s, Ergebnis = new string[s.Schritte.Count], Naechster = Time.unscaledTime };
        angNaechster = Time.unscaledTime;
        // Missing-part lists, end time and per-step finish times are reset so nothing carries over
        // from the previous run.
        angFehlteile.Clear();
        angFehlteileZeilen.Clear();
        angEinraeumenUm = -1;
        angStartAm = DateTime.Now;
        angEndeZeit = null;
        angSchrittFertig = new DateTime?[s.Schritte.Count];
        angText = a.Name + " beginnt mit „" + s.Name + "“ auf " + PlatzText(a.Platz) + ".";
        MelonLogger.Msg($"Angestellter {a.Name}: startet '{s.Name}' auf {PlatzText(a.Platz)}, {s.Schritte.Count} Schritte, Budget {s.Budget}");
        Band(a.Name, angText);
    }

    static void AngAnhalten(string grund)
    {
        // Only an unfinished run gets this reason; an already ended run keeps its own end text.
        if (angLauf != null && angLauf.Ende == null)
        {
            MelonLogger.Msg("Angestellter angehalten: " + grund);
            angLauf.Ende = grund;
            angEinraeumenUm = Time.unscaledTime + 6;
        }
        // Pending reports go out immediately, before the run is dropped.
        AngMeldenWennFaellig(true);
        angLauf = null;
        AutoAufbauen.AngestelltenLaufVerwerfen();
    }

    /// <summary>Der Knopf zum Angestellten-Reiter – nur, wenn er noch ins Fenster passt.</summary>
    static float AngestellterKnopf(float x, float y)
    {
        // Returns y unchanged when the add-on is off or 70 px more would pass inhaltUnten;
        // otherwise the next y lies 52 px lower.
        if (!Funktionen.AddonAn("angestellte") || y + 70 > inhaltUnten) return y;
        var a = Tausch.Angestellter?.Angestellter;
        string zeile;
        // Status: pause reason or "arbeitet" while working, "fertig" after an end, otherwise
        // "bereit".
        if (a != null) zeile = $"{a.Name} ({a.StufeName}) – {(AngestellterArbeitet ? (angPause ?? "arbeitet") : (angLauf?.Ende != null ? "fertig" : "bereit"))}";
        else zeile = "Angestellter – noch keiner eingestellt";
        // A click opens the worker view and asks for fresh state.
        if (Knopf(new Rect(x + 10, y, FensterBreite - 20, 44), "Angestellter: " + zeile, AngestellterArbeitet ? Gruen : Blau))
        { angOffenAnsicht = true; Tausch.AngestellterAktualisieren(); }
        return y + 52;
    }
}
