/*
 * Carries out single script steps on the car at a parking place: rebuild, take off body parts,
 * weld, paint, tint windows, fit number plates and upgrade inventory parts. Each step looks up the
 * car, checks its preconditions and the account, then either runs the paid work at once or, if the
 * script budget would be exceeded, parks it in lauf.Ja with a question in lauf.Frage and a waiting
 * message in Tausch.Meldung. A step closes with SchrittErledigt or stops the script with
 * SchriptEnde. A return without either leaves the step open. SchrittAufbauen and SchrittAufwerten
 * use lauf.Stufe to spread their work over several calls. Paid work books money with
 * Spiel.GeldBuchen and adds it to lauf.Ausgegeben.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Newtonsoft.Json;

namespace CMS21_Multiplayer;

internal static partial class Oberflaeche
{
    /// <summary>
    /// Works in stages. In Stufe 0 it checks the car, fetches the employee's parts and prices the
    /// job. In Stufe 1 it continues the mechanics until MechanikWeiter reports done, then fits the
    /// body. was != 1 runs the mechanics and was != 0 runs the body, so 0 means mechanics only, 1
    /// means body only and any other value means both. lauf.Zaehler counts the fitted parts, which
    /// are billed at the end.
    /// </summary>
    private static void SchrittAufbauen(int platz, int was, string bereich = null, int karo = 2)
    {
        var L = lauf;
        var nr = L.Schritt + 1;
        string ort = Spiel.PlatzName(platz).Replace("Hebebuehne", "Hebebühne");
        var auto = Spiel.AutoAufStellplatz(platz);
        if (auto == null) { SchriptEnde($"Schritt {nr}: Auf {ort} steht kein Auto."); return; }
        // Ist der Lauf des Angestellten weg oder beendet, hält sein Aufbauen nichts mehr auf.
        if (L.Stufe == 0 && !angModus && AutoAufbauen.Laeuft && AutoAufbauen.VomAngestellten)
        {
            // If the employee's run is missing or has ended, its rebuild is discarded, so the
            // following check no longer blocks this script.
            if (angLauf == null || angLauf.Ende != null)
                AutoAufbauen.AngestelltenLaufVerwerfen();
        }
        // The same test is repeated after the possible discard. If the employee's rebuild still
        // runs, this call only sets the message and lauf.Naechster 2 s ahead and returns, staying
        // in Stufe 0.
        if (L.Stufe == 0 && !angModus && AutoAufbauen.Laeuft && AutoAufbauen.VomAngestellten)
        { Tausch.Meldung = $"Schript {L.S.Name}: Auto aufbauen wartet, bis der Angestellte mit seinem Einbau fertig ist …"; L.Naechster = Time.unscaledTime + 2f; return; }
        if (L.Stufe == 0)
        {
            string gesperrt = AutoZerlegen.Gesperrt(auto);
            if (gesperrt != null) { SchriptEnde($"Schritt {nr}: Auf {ort} steht {gesperrt} – daran wird nichts eingebaut."); return; }
            // Der Angestellte holt sich, was am Auto fehlt, einmal aus seiner Kiste.
            if (angModus && L.Zaehler == 0)
            {
                // Setting -1 marks the fetch as done, so the block runs once. This call then
                // returns, and the next call in Stufe 0 goes on to the pricing; eben later resets
                // the counter to 0.
                L.Zaehler = -1;
                // FehlendeTeile may list several places; only the entry for this place is used.
                var fehl = Spiel.FehlendeTeile(platz).FirstOrDefault(x => x.Platz == platz);
                if (fehl != null)
                {
                    int lager; string meldung;
                    // The ids of missing and tuning parts are joined, empty ids dropped and
                    // duplicates removed by the HashSet before the crate is asked. lager receives
                    // the count of assemblies left in storage, and a non-null meldung ends the
                    // script.
                    int holt = AngKiste.FuerEinbauHolen(fehl.Fehlt.Concat(fehl.Tuning).Select(e => e.Id)
                        .Where(id => !string.IsNullOrEmpty(id)).ToHashSet(), out lager, out meldung);
                    if (meldung != null) { SchriptEnde($"Schritt {nr}, Kiste: {meldung}"); return; }
                    angKisteGeholt += holt;
                    if (holt > 0) L.Notiz.Add($"{holt} aus seiner Kiste geholt");
                    if (lager > 0) L.Notiz.Add($"{lager} Baugruppen liegen in seiner Kiste im Lager – im Lagerfenster holen");
                    MelonLogger.Msg($"Angestellter aufbauen {ort}: {holt} aus der Kiste ins Inventar, {lager} Baugruppen im Lager");
                }
                return;
            }
            int teile = AutoAufbauen.LeereStellen(auto, was, bereich, karo);
            if (teile == 0) { SchrittErledigt("nichts einzubauen – alles ist dran."); return; }
            // Worst case, 100 CR per empty spot: 12 empty spots give 1200 CR. This maximum, not
            // the real cost, is checked against the account and the budget.
            int hoechstens = teile * 100;
            if (hoechstens > Spiel.Geld) { SchriptEnde($"Schritt {nr}: Auto aufbauen kann bis {TauschInfo.Geld(hoechstens)} kosten ({teile} leere Stellen × " + $"100 CR), auf dem Konto sind {TauschInfo.Geld(Spiel.Geld)}."); return; }
            Rostprobe.Auto(auto, "vor aufbauen"); Rostprobe.Inventar("vor aufbauen");
            // Moves to Stufe 1 and resets the part counter. Mechanics are started only when was is
            // not 1, and VomAngestellten records whether employee mode started them. When the
            // budget is exceeded, this runs only once the question is answered yes.
            Action eben = () => { L.Stufe = 1; L.Zaehler = 0; if (was != 1) { AutoAufbauen.MechanikStarten(auto, bereich); AutoAufbauen.VomAngestellten = angModus; } };
            if (L.Ausgegeben + hoechstens <= L.S.Budget) eben.Invoke();
            else { L.Frage = $"Auto aufbauen auf {ort}: {teile} leere Stellen, kostet bis {TauschInfo.Geld(hoechstens)} (100 CR je eingebautem Teil). Das geht über das Budget (" + $"{TauschInfo.Geld(L.Ausgegeben)} von {TauschInfo.Geld(L.S.Budget)} schon ausgegeben) – trotzdem aufbauen?"; L.Ja = eben; Tausch.Meldung = "Schript " + L.S.Name + " wartet: Budget erreicht – in F4 „Ja“ oder „Nein“."; return; }
        }
        var fehlt = new List<string>();
        if (was != 1)
        {
            // In employee mode each call is limited to 1 step. The finally resets the limit to 0
            // even if MechanikWeiter throws.
            AutoAufbauen.HoechstensJeAufruf = angModus ? 1 : 0;
            bool fertig;
            try
            {
                fertig = AutoAufbauen.MechanikWeiter(out int neue, out var fehlendjetzt);
                // Newly fitted parts and missing entries are taken only on the call that reports
                // the mechanics finished.
                L.Zaehler += fertig ? neue : 0;
                if (fertig) fehlt.AddRange(fehlendjetzt);
            }
            finally { AutoAufbauen.HoechstensJeAufruf = 0; }
            // While the mechanics are not finished, the step stays in Stufe 1 and returns here on
            // every call.
            if (!fertig) { Tausch.Meldung = "Schript " + L.S.Name + ": Auto aufbauen läuft …"; return; }
            L.Notiz.AddRange(AutoAufbauen.Hinweise);
        }
        if (was != 0)
        {
            // Ein frisch abgenommenes oder noch in Arbeit befindliches Auto wird bis zu 15 s abgewartet.
            bool frisch = Time.unscaledTime - AutoZerlegen.AbgenommenAm < 3f;
            bool laeuft = AutoZerlegen.AbbauLaeuft(auto);
            if (frisch || laeuft)
            {
                // A negative AbbauWartenAb means no wait has begun, so the first waiting call
                // stores the start time. Calls within 15 s of it return and wait. After that the
                // body is fitted anyway.
                if (L.AbbauWartenAb < 0) { L.AbbauWartenAb = Time.unscaledTime; MelonLogger.Msg($"Auto aufbauen {auto.carToLoad}: wartet auf den Abbau des Spiels (frisch {frisch}, in Arbeit {laeuft})"); }
                if (Time.unscaledTime - L.AbbauWartenAb < 15f) { Tausch.Meldung = "Schript " + L.S.Name + ": Auto aufbauen wartet, bis der Abbau fertig ist …"; return; }
                MelonLogger.Msg($"Auto aufbauen {auto.carToLoad}: nach 15 s noch in Arbeit {laeuft} - baue trotzdem an");
            }
            else if (L.AbbauWartenAb >= 0) MelonLogger.Msg($"Auto aufbauen {auto.carToLoad}: Abbau fertig nach {Time.unscaledTime - L.AbbauWartenAb:0.0} s");
            // Reset so that a later rebuild starts its own 15 s wait.
            L.AbbauWartenAb = -1f;
            // Body parts fitted are added to the mechanics count, and parts missing from the
            // inventory are appended to fehlt.
            L.Zaehler += AutoAufbauen.Karosserie(auto, karo, fehlt);
        }
        // Aufbauen kostet 100 CR je gesetzter Stelle.
        int kosten = L.Zaehler * 100;
        // A rebuild that fitted nothing books no money.
        if (kosten > 0)
        {
            if (Lebenslauf.An) Akten.SelbstGebucht(-kosten);
            Spiel.GeldBuchen(-kosten, "dienstleistung", "Auto aufbauen " + auto.carToLoad);
            L.Ausgegeben += kosten;
        }
        // The game is saved only if at least one part was fitted.
        if (L.Zaehler > 0 && !Spiel.Speichern()) { SchriptEnde($"Schritt {nr}: Speichern ging nicht – bitte im Spiel speichern."); return; }
        MelonLogger.Msg($"Auto aufbauen {auto.carToLoad} ({ort}, was {was}, bereich {bereich ?? "-"}, karo {karo}): {L.Zaehler} Teile, {kosten} CR, fehlt {fehlt.Count}");
        Rostprobe.Auto(auto, "nach aufbauen");
        var einzeiler = new List<string> { L.Zaehler == 0 ? "nichts eingebaut" : $"{L.Zaehler} Teile eingebaut, {TauschInfo.Geld(kosten)}" };
        einzeiler.AddRange(L.Notiz);
        if (fehlt.Count > 0)
        {
            // Equal names are grouped: ["door", "door", "hood"] gives "door ×2", "hood". The list
            // shows up to 8 groups plus "…", while the number in brackets counts every entry, here
            // 3.
            var weg = fehlt.GroupBy(f => f).Select(gr => gr.Count() > 1 ? $"{gr.Key} ×{gr.Count()}" : gr.Key).ToList();
            einzeiler.Add($"fehlt im Inventar ({fehlt.Count}): {string.Join(", ", weg.Take(8))}" + (weg.Count > 8 ? " …" : ""));
        }
        SchrittErledigt(string.Join(", ", einzeiler) + ".");
    }

    /// <summary>
    /// Takes off body parts in one call at no charge. teil 0 means body parts, 1 means interior and
    /// any other value means both. unter above 0 limits removal to parts below that percent. dran
    /// returns how many stay on, and sperren returns the blocking reasons. A "LightsOn" reason
    /// makes the result ask to switch the lights off first.
    /// </summary>
    private static void SchrittKarosserieAb(int platz, int teil, int unter)
    {
        int nr = lauf.Schritt + 1;
        string ort = Spiel.PlatzName(platz).Replace("Hebebuehne", "Hebebühne");
        var auto = Spiel.AutoAufStellplatz(platz);
        if (auto == null) { SchriptEnde($"Schritt {nr}: Auf {ort} steht kein Auto."); return; }
        string gesperrt = AutoZerlegen.Gesperrt(auto);
        if (gesperrt != null) { SchriptEnde($"Schritt {nr}: Auf {ort} steht {gesperrt} – das wird nicht zerlegt."); return; }
        int weg = AutoZerlegen.KarosserieAb(auto, teil, out int dran, out var sperren, unter);
        // The game is saved only if something was taken off.
        if (weg > 0 && !Spiel.Speichern()) { SchriptEnde($"Schritt {nr}: Speichern ging nicht – bitte im Spiel speichern."); return; }
        MelonLogger.Msg($"Karosserie abnehmen {auto.carToLoad} ({ort}, teil {teil}, unter {unter}): {weg} abgenommen, noch {dran} dran{(sperren.Count > 0 ? ", gesperrt " + string.Join("/", sperren) : "")}");
        string teilName = teil switch { 0 => "Karosserieteile", 1 => "Innenraumteile", _ => "Karosserie- und Innenraumteile" };
        var ergebnis = new List<string> { weg == 0 ? (unter > 0 ? $"nichts unter {unter} %" : "nichts mehr abzunehmen") : $"{weg} {teilName} abgenommen" + (unter > 0 ? $" (unter {unter} %)" : "") };
        if (dran > 0) ergebnis.Add(sperren.Contains("LightsOn") ? $"{dran} bleiben dran – erst das Licht ausschalten" : $"{dran} bleiben dran");
        SchrittErledigt(string.Join(", ", ergebnis) + ".");
    }

    /// <summary>
    /// Welds the bare body to full condition at the game's welder price. A missing or unmounted
    /// body, or one with both Condition and Dent at 0.999 or above, finishes the step without cost.
    /// The price is checked first against the account and then against the script budget.
    /// </summary>
    private static void SchrittSchweissen(int platz)
    {
        var L = lauf;
        int nr = L.Schritt + 1;
        string ort = Spiel.PlatzName(platz).Replace("Hebebuehne", "Hebebühne");
        var auto = Spiel.AutoAufStellplatz(platz);
        if (auto == null) { SchriptEnde($"Schritt {nr}: Auf {ort} steht kein Auto."); return; }
        var body = auto.GetCarPart("body");
        if (body == null || body.Unmounted) { SchrittErledigt("keine Rohkarosse zum Schweissen."); return; }
        if (body.Condition >= 0.999f && body.Dent >= 0.999f) { SchrittErledigt("Karosserie ist schon in Ordnung."); return; }
        int kosten = auto.GetWelderCost();
        if (kosten > Spiel.Geld) { SchriptEnde($"Schritt {nr}: Schweissen kostet {TauschInfo.Geld(kosten)}, auf dem Konto sind {TauschInfo.Geld(Spiel.Geld)}."); return; }
        Action eben = () =>
        {
            // The old values are kept for the log and the result. The result reports the lower
            // one: Condition 0.8 and Dent 0.65 read as 65 %.
            float zust = body.Condition, delle = body.Dent;
            // The dent is set to full before the welder is used.
            auto.SetDent(body, 1f);
            auto.UseWelder();
            if (Lebenslauf.An) Akten.SelbstGebucht(-kosten);
            Spiel.GeldBuchen(-kosten, "dienstleistung", "Schweissen " + auto.carToLoad);
            L.Ausgegeben += kosten;
            // Money is booked and counted before the save, so a failed save ends the script with
            // the cost already charged.
            if (!Spiel.Speichern()) { SchriptEnde($"Schritt {nr}: Speichern ging nicht – bitte im Spiel speichern."); return; }
            MelonLogger.Msg($"Schweissen {auto.carToLoad} ({ort}): Zustand {zust:0.000} -> {body.Condition:0.000}, Delle {delle:0.000} -> {body.Dent:0.000}, {kosten} CR");
            SchrittErledigt($"Karosserie von {Mathf.RoundToInt(Mathf.Min(zust, delle) * 100f)} % auf 100 % geschweisst, {TauschInfo.Geld(kosten)}.");
        };
        if (L.Ausgegeben + kosten <= L.S.Budget) eben.Invoke();
        else { L.Frage = "Schweissen auf " + ort + " kostet " + TauschInfo.Geld(kosten) + ". Das geht über das Budget (" + TauschInfo.Geld(L.Ausgegeben) + " von " + TauschInfo.Geld(L.S.Budget) + " schon ausgegeben) – trotzdem schweissen?"; L.Ja = eben; Tausch.Meldung = "Schript " + L.S.Name + " wartet: Budget erreicht – in F4 „Ja“ oder „Nein“."; }
    }

    /// <summary>
    /// Paints every mounted part except number plates in the factory colour and paint type for the
    /// flat GlobalData.CostPaintCar, whatever the number of parts. It skips the step when the game
    /// already reports factory colour. The price is checked against the account and the budget like
    /// the other paid steps.
    /// </summary>
    private static void SchrittLackieren(int platz)
    {
        var L = lauf;
        int nr = L.Schritt + 1;
        string ort = Spiel.PlatzName(platz).Replace("Hebebuehne", "Hebebühne");
        var auto = Spiel.AutoAufStellplatz(platz);
        if (auto == null) { SchriptEnde($"Schritt {nr}: Auf {ort} steht kein Auto."); return; }
        if (auto.CarIsInFactoryColor()) { SchrittErledigt("ist schon in Originalfarbe."); return; }
        int kosten = GlobalData.CostPaintCar;
        if (kosten > Spiel.Geld) { SchriptEnde($"Schritt {nr}: Lackieren kostet {TauschInfo.Geld(kosten)}, auf dem Konto sind {TauschInfo.Geld(Spiel.Geld)}."); return; }
        Action eben = () =>
        {
        var farbe  = auto.GetFactoryColor();
        var anstrich = auto.GetFactoryPaintType();
        if (Lackierprobe.An) MelonLogger.Msg("Lackieren vorher: " + Lackierprobe.Auto(auto));
        int getan = 0;
        var inv = Spiel.SpielInventar();
        var teile = auto.GetCarParts();
        for (int i = 0; teile != null && i < teile.Count; i++)
        {
            var p = teile[i];
            if (p == null || p.Unmounted || p.name.StartsWith("license_plate")) continue;
            try
            {
                // Lackieren darf, wer das Teil unter seiner Tuning-Kennung oder seinem Namen lackieren kann.
                string kennung = auto.carToLoad + "-" + (string.IsNullOrEmpty(p.TunedID) ? p.name : p.TunedID);
                bool darf;
                // The part is first checked under the car id plus its TunedID, or its name when no
                // TunedID is set. If a TunedID was used, the plain name is tried as well. A car
                // "x" with part "door" tuned as "door_t" checks "x-door_t", then "x-door". A
                // missing inventory or an exception means the part is skipped.
                try { darf = inv != null && (inv.CanPaint(kennung) || kennung != auto.carToLoad + "-" + p.name && inv.CanPaint(auto.carToLoad + "-" + p.name)); }
                catch (Exception) { darf = false; }
                if (!darf) continue;
                // Parts the game refuses to colour are not counted in getan and keep their paint
                // condition.
                if (!auto.SetCarColor(p, farbe)) continue;
                // The paint type is changed only when the factory type is not AllSurface.
                if (anstrich != PaintType.AllSurface) auto.SetCarPaintType(p, anstrich);
                p.ConditionPaint = 1f;
                auto.UpdateCarBodyPart(p);
                getan++;
            }
            catch (Exception ex) { MelonLogger.Warning("Lackieren " + auto.carToLoad + " " + p.name + ": " + ex.Message); }
        }
        try { auto.color = farbe; } catch (Exception) { }
        // The factory-colour check runs after painting. The price is booked even if getan is 0 or
        // the check fails, in which case the result asks the player to check.
        bool inwerk = auto.CarIsInFactoryColor();
        if (Lebenslauf.An) Akten.SelbstGebucht(-kosten);
        Spiel.GeldBuchen(-kosten, "dienstleistung", "Lackieren " + auto.carToLoad);
        L.Ausgegeben += kosten;
        if (!Spiel.Speichern()) { SchriptEnde($"Schritt {nr}: Speichern ging nicht – bitte im Spiel speichern."); return; }
        MelonLogger.Msg($"Lackieren {auto.carToLoad} ({ort}): {getan} Teile, Werksfarbe ({farbe.r:0.000},{farbe.g:0.000},{farbe.b:0.000}) {anstrich}, " + $"in Werksfarbe {inwerk}, {kosten} CR");
        if (Lackierprobe.An) MelonLogger.Msg("Lackieren nachher: " + Lackierprobe.Auto(auto));
        SchrittErledigt(inwerk ? $"{getan} Teile in Originalfarbe lackiert, {TauschInfo.Geld(kosten)}." : $"{getan} Teile lackiert, {TauschInfo.Geld(kosten)} – das Spiel meldet aber noch nicht „Originalfarbe“, bitte prüfen.");
        };
        if (L.Ausgegeben + kosten <= L.S.Budget) eben.Invoke();
        else { L.Frage = "Lackieren auf " + ort + " kostet " + TauschInfo.Geld(kosten) + ". Das geht über das Budget (" + TauschInfo.Geld(L.Ausgegeben) + " von " + TauschInfo.Geld(L.S.Budget) + " schon ausgegeben) – trotzdem lackieren?"; L.Ja = eben; Tausch.Meldung = "Schript " + L.S.Name + " wartet: Budget erreicht – in F4 „Ja“ oder „Nein“."; }
    }

    /// <summary>
    /// An index outside ToenFarbNamen reads as "Schwarz".
    /// </summary>
    private static string ToenFarbName(int f) => f >= 0 && f < ToenFarbNamen.Length ? ToenFarbNamen[f] : "Schwarz";

    /// <summary>
    /// Tints or untints windows. scheiben 0 covers all windows, 1 every window except window_front
    /// and 2 only window_front. farbNr selects from ToenFarben, where an out-of-range index falls
    /// back to entry 0, and prozent sets coverage, where 0 removes the film. Only windows not
    /// already in the wanted state are charged, at GlobalData.CostTintWindow each.
    /// </summary>
    private static void SchrittToenen(int platz, int scheiben, int farbNr, int prozent)
    {
        var L = lauf; int nr = L.Schritt + 1; string ort = Spiel.PlatzName(platz).Replace("Hebebuehne", "Hebebühne");
        var auto = Spiel.AutoAufStellplatz(platz);
        if (auto == null) { SchriptEnde($"Schritt {nr}: Auf {ort} steht kein Auto."); return; }
        var farbe = ToenFarben[(farbNr >= 0 && farbNr < ToenFarben.Length) ? farbNr : 0];
        // Deckung von 0 (keine Tönung) bis 255 aus dem Prozentwert
        int deck = Mathf.Clamp(Mathf.FloorToInt(prozent / 100f * 255f + 0.001f), 0, 255);
        float alpha = deck / 255f;
        var ziel = new List<CarPart>();
        int parts = 0;
        // With coverage 0, a window counts as done when its film condition is below 0.05.
        // Otherwise it needs a film of at least 0.05 with the same colour index and the same cover
        // percent.
        Func<CarPart, bool> schonSo = s => deck == 0
            ? Toenfolie.GetCondition(s) < 0.05f
            : Toenfolie.GetCondition(s) >= 0.05f && Toenfolie.GetColorIndex(s) == farbNr && Toenfolie.GetCoverRatio(s) == prozent;
        var teile = auto.GetCarParts();
        for (int i = 0; teile != null && i < teile.Count; i++)
        {
            var p = teile[i];
            if (p == null || p.Unmounted) continue;
            bool fenster;
            try { fenster = Helper.IsWindow(p.name); } catch (Exception) { fenster = false; }
            if (!fenster) continue;
            bool fr = p.name == "window_front";
            if (scheiben == 1 && fr) continue; // nur Seitenscheiben
            if (scheiben == 2 && !fr) continue; // nur Frontscheibe
            // parts counts every matching window, ziel only those needing change. With 4 windows
            // of which 1 is already right, 3 × CostTintWindow is charged.
            parts++;
            if (!schonSo(p)) ziel.Add(p);
        }
        if (parts == 0) { SchrittErledigt("keine " + (scheiben == 2 ? "Frontscheibe" : scheiben == 1 ? "Seiten- und Heckscheiben" : "Scheiben") + " eingebaut."); return; }
        if (ziel.Count == 0) { SchrittErledigt(deck == 0 ? "keine Tönung zu entfernen." : "schon so getönt."); return; }
        int kosten = ziel.Count * GlobalData.CostTintWindow;
        if (kosten > Spiel.Geld) { SchriptEnde($"Schritt {nr}: Tönen kostet {TauschInfo.Geld(kosten)}, auf dem Konto sind {TauschInfo.Geld(Spiel.Geld)}."); return; }
        Action eben = () =>
        {
            // Coverage 0 removes the film. Otherwise new film is applied with the old film
            // stripped first, and prozent is passed as a 0–1 fraction.
            if (deck == 0) Toenfolie.RemoveFilm(ziel);
            else Toenfolienwerkzeug.Aufbringen(auto, ziel, farbNr, prozent / 100f, alteAbziehen: true);
            if (Lebenslauf.An) Akten.SelbstGebucht(-kosten);
            Spiel.GeldBuchen(-kosten, "dienstleistung", "Tönen " + auto.carToLoad);
            Eigentum.AutoNeuZeichnen(auto, "getönt");
            L.Ausgegeben += kosten;
            if (!Spiel.Speichern()) { SchriptEnde($"Schritt {nr}: Speichern ging nicht – bitte im Spiel speichern."); return; }
            MelonLogger.Msg($"Starten auf {ort}: {auto.carToLoad} {string.Join(", ", ziel.Select(c => Tasche.TeilText(c)))}, {kosten} CR abgebucht (Budget {L.Ausgegeben} von {L.S.Budget})");
            SchrittErledigt($"{ziel.Count} Scheiben {ToenFarbName(farbNr)} getönt auf {prozent} %, {TauschInfo.Geld(kosten)}.");
        };
        if (L.Ausgegeben + kosten <= L.S.Budget) eben.Invoke();
        else { L.Frage = $"Tönen auf {ort} kostet {TauschInfo.Geld(kosten)}. Das geht über das Budget (" + $"{TauschInfo.Geld(L.Ausgegeben)} von {TauschInfo.Geld(L.S.Budget)} schon ausgegeben) – trotzdem tönen?"; L.Ja = eben; Tausch.Meldung = "Schript " + L.S.Name + " wartet: Budget erreicht – in F4 „Ja“ oder „Nein“."; }
    }

    /// <summary>
    /// Fits number plates on every license_plate part. schildId 0 uses the car's factory number
    /// with the templates from Schilder.OriginalVorlagen. Any other id uses the player's own plate
    /// from Schilder.Meine, with one template for front and rear. Only plates that differ are
    /// bought, at Schilder.Preis each.
    /// </summary>
    private static void SchrittSchilder(int platz, int schildId)
    {
        var L = lauf; int nr = L.Schritt + 1; string ort = Spiel.PlatzName(platz).Replace("Hebebuehne", "Hebebühne");
        var auto = Spiel.AutoAufStellplatz(platz);
        if (auto == null) { SchriptEnde($"Schritt {nr}: Auf {ort} steht kein Auto."); return; }
        var stellen = new List<CarPart>();
        var teile = auto.GetCarParts();
        for (int i = 0; teile != null && i < teile.Count; i++) if (teile[i] != null && teile[i].name.StartsWith("license_plate")) stellen.Add(teile[i]);
        if (stellen.Count == 0) { SchrittErledigt(ort + ": das Auto hat keine Schildstellen."); return; }
        // Werksschild
        var d = auto.LicensePlatesData;
        string kz = (d.FactoryLicensePlateNumber ?? "").Trim();
        string text, vVorne, vHinten;
        if (schildId == 0)
        {
            // A factory number that is empty after trimming ends the script.
            if (kz.Length == 0) { SchriptEnde($"Schritt {nr}: Das Auto hat kein Werkskennzeichen – kein Originalschild."); return; }
            var v = Schilder.OriginalVorlagen(new SchildAuto { Platz = auto.placeNo, Modell = auto.carToLoad, Werk = kz,
                Vorne = d.LicensePlateNumberFront, Hinten = d.LicensePlateNumberRear,
                VorlageVorne = d.LicensePlateFrontTex ?? "", VorlageHinten = d.LicensePlateRearTex ?? "" }, out _);
            // The first template returned is used for the front and the second for the rear.
            text = kz.ToUpperInvariant(); vVorne = v[0]; vHinten = v[1];
        }
        else
        {
            // Eigenes Schild: an allen Stellen des Autos dasselbe
            var mein = Schilder.Meine.FirstOrDefault(x => x.Id == schildId);
            if (mein == null) { SchriptEnde($"Schritt {nr}: Dein Schild {schildId} gibt es nicht mehr – im Webportal ein anderes wählen."); return; }
            text = (mein.Text ?? "").Trim().ToUpperInvariant();
            vVorne = vHinten = mein.Vorlage ?? "Standard";
        }
        // A plate is bought if its text or either template differs. Two of three plates differing
        // costs 2 × Preis.
        var neu = stellen.Where(s => s.licenseplateText != text || s.licensePlateTemplateTextureFront != vVorne
            || s.licensePlateTemplateTextureRear != vHinten).ToList();
        if (neu.Count == 0) { SchrittErledigt(ort + ": trägt schon die gewählten Schilder."); return; }
        int preis = Schilder.Preis;
        // A price of 0 or less ends the script, so plates are never fitted for free.
        if (preis <= 0) { SchriptEnde($"Schritt {nr}: Den Preis eines Schilds kennt der Mod noch nicht – einmal F7 öffnen, dann nochmals."); return; }
        int ges = preis * neu.Count;
        if (ges > Spiel.Geld) { SchriptEnde($"Schritt {nr}: {neu.Count} Schilder kosten {TauschInfo.Geld(ges)}, auf dem Konto sind {TauschInfo.Geld(Spiel.Geld)}."); return; }
        // Each plate is changed with gesetzt false, then UpdateCarLicensePlates runs once for all
        // of them before the car is redrawn and charged.
        Action eben = () => { foreach (var p in neu) { auto.SetLicensePlateText(p, text, gesetzt: false); auto.SetLicensePlateTemplateTextureFront(p, vVorne, gesetzt: false); auto.SetLicensePlateTemplateTextureRear(p, vHinten, gesetzt: false); } auto.UpdateCarLicensePlates(); Eigentum.AutoNeuZeichnen(auto, "Nummernschild"); Spiel.GeldBuchen(-ges, "dienstleistung", "Nummernschilder " + auto.carToLoad); L.Ausgegeben += ges; MelonLogger.Msg($"Starten auf {ort}: {auto.carToLoad} {string.Join(", ", neu.Select(c => Tasche.TeilText(c)))}, {ges} CR abgebucht (Budget {L.Ausgegeben} von {L.S.Budget})"); SchrittErledigt($"{neu.Count} Schilder »{text}« {(schildId == 0 ? "Original" : "Eigen " + schildId)}, {TauschInfo.Geld(ges)}."); };
        if (L.Ausgegeben + ges <= L.S.Budget) eben.Invoke();
        else { L.Frage = $"Nummernschilder auf {ort}: {neu.Count} Schilder kosten {TauschInfo.Geld(ges)}. Das geht über das Budget " + $"({TauschInfo.Geld(L.Ausgegeben)} von {TauschInfo.Geld(L.S.Budget)} schon ausgegeben) – trotzdem kaufen?"; L.Ja = eben; Tausch.Meldung = "Schript " + L.S.Name + " wartet: Budget erreicht – in F4 „Ja“ oder „Nein“."; }
    }

    /// <summary>
    /// Upgrades inventory parts over several calls. Stufe 0 runs only in the workshop: it builds
    /// the list with Aufwerten.Starten, where a negative count means no inventory and 0 means
    /// nothing to do. It also finishes at once if the scrap points do not exceed reserve, so 10
    /// points with reserve 10 upgrade nothing. Stufe 1 calls Aufwerten.Weiter until it returns
    /// true.
    /// </summary>
    private static void SchrittAufwerten(int reserve)
    {
        var L = lauf;
        int nr = L.Schritt + 1;
        // Stufe 0: Liste anlegen, nur in der Werkstatt.
        if (L.Stufe == 0)
        {
            if (!Spiel.InWerkstatt) { SchriptEnde($"Schritt {nr}: Das geht nur in der Werkstatt."); return; }
            int n = Aufwerten.Starten();
            if (n < 0) { SchriptEnde($"Schritt {nr}: Das Inventar ist nicht da."); return; }
            if (n == 0) { SchrittErledigt("kein Teil zum Aufwerten."); return; }
            if (GlobalData.PlayerScraps <= reserve) { SchrittErledigt($"nur {GlobalData.PlayerScraps} Punkte – die Reserve ist {reserve}."); return; }
            MelonLogger.Msg($"Aufwerten: {n} Teile in der Liste, {GlobalData.PlayerScraps} Punkte, Reserve {reserve}");
            L.Stufe = 1;
            return;
        }
        // Stufe 1: weiterlaufen lassen, bis alles aufgewertet ist oder angehalten wurde.
        if (!Aufwerten.Weiter(reserve))
        { Tausch.Meldung = $"Schript {L.S.Name}: Teile aufwerten läuft … {Aufwerten.Sterne} Sterne"; return; }
        // The game is saved only if at least one star was awarded.
        if (Aufwerten.Sterne > 0 && !Spiel.Speichern()) { SchriptEnde($"Schritt {nr}: Speichern ging nicht – bitte im Spiel speichern."); return; }
        MelonLogger.Msg($"Aufwerten: {Aufwerten.Teile} Teile, {Aufwerten.Sterne} Sterne, {Aufwerten.Punkte} Punkte, jetzt {GlobalData.PlayerScraps}{(Aufwerten.Grund != null ? " - " + Aufwerten.Grund : "")}");
        string w = Aufwerten.Sterne == 0 ? "nichts aufgewertet" : $"{Aufwerten.Sterne} Sterne für {Aufwerten.Punkte} Punkte vergeben";
        // A stop reason starting with "Reserve" finishes the step normally. Any other reason ends
        // the script, and no reason means every part reached 3 stars.
        if (Aufwerten.Grund != null && Aufwerten.Grund.StartsWith("Reserve")) SchrittErledigt(w + " – " + Aufwerten.Grund);
        else if (Aufwerten.Grund != null) SchriptEnde($"Schritt {nr}: {w}, dann angehalten: {Aufwerten.Grund}");
        else SchrittErledigt(w + ", alle Teile auf 3 Sternen.");
    }

}
