/*
 * Runs single steps of a script against the car or shelf in the workshop, keeps track of junk
 * piles and junkyard cars outside the workshop, and draws the scrap trade offer list. Each step
 * reads the shared run `lauf` and ends through SchrittErledigt or SchriptEnde. When a cost, budget
 * or item count is over its limit, a step stores a question in `Frage` and the deferred work in
 * `Ja`, and does not act until the F4 answer comes. HaufenTick resets all pile state on a scene
 * change and rescans piles and cars at most every three seconds. It also records which piles had
 * their exchange window opened, and Durchsucht reads that record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using CMS.UI;
using CMS.UI.Windows;
using MelonLoader;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnhollowerBaseLib;
using UnhollowerRuntimeLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
#pragma warning disable 618,168

namespace CMS21_Multiplayer;

internal static partial class Oberflaeche
{
    /// <summary>
    /// `&amp;&amp;` binds tighter than `||`, so this is true either in the workshop with the
    /// employee field visible, or anywhere while at least one junk pile is known.
    /// </summary>
    static bool SeitenpanelMoeglich => Spiel.InWerkstatt && AngestellterFeldSichtbar || haufen.Count > 0;

    /// <summary>Schript-Schritt: alle Flüssigkeiten des Autos auf dem Platz auffüllen.</summary>
    static void SchrittFluessigkeiten(int platz)
    {
        // The lambda below uses `l`, the run captured here. If the user answers the budget
        // question later, the spending is still added to this run.
        var l = lauf;
        // The step number is 1-based for messages: internal step 0 is reported as "Schritt 1".
        var nr = l.Schritt + 1;
        var ort = Spiel.PlatzName(platz).Replace("Hebebuehne", "Hebebühne");
        var auto = Spiel.AutoAufStellplatz(platz);
        if (auto == null) { SchriptEnde($"Schritt {nr}: Auf {ort} steht kein Auto.", false); return; }
        // Aufzufuellen returns only fluids that still need filling. An empty list finishes the
        // step without money, saving or a question.
        var liste = AutoZerlegen.Aufzufuellen(auto);
        if (liste.Count == 0) { SchrittErledigt("alle Flüssigkeiten sind voll."); return; }
        // The account is checked before the budget. With three fluids at 20 each, kosten is 60,
        // and an account of 50 ends the script without asking.
        var kosten = liste.Sum(f => f.Preis);
        if (kosten > Spiel.Geld)
        {
            SchriptEnde($"Schritt {nr}: Auffüllen kostet {TauschInfo.Geld(kosten)}, auf dem Konto sind {TauschInfo.Geld(Spiel.Geld)}.", false);
            return;
        }
        // The work is wrapped in an Action so the same code runs either at once or later through
        // `l.Ja` after a "Ja" in F4.
        Action auffuellen = () =>
        {
            // The levels and conditions are captured before filling so the log can show the before
            // and after state.
            var vorher = string.Join(", ", liste.Select(f => $"{f.Name} {f.Daten.Level:0.00}/{f.Daten.Condition:0.00}"));
            AutoZerlegen.Auffuellen(liste);
            if (kosten > 0)
            {
                if (Lebenslauf.An) Akten.SelbstGebucht(-kosten);
                Spiel.GeldBuchen(-kosten, "dienstleistung", "Fluessigkeiten " + auto.carToLoad);
                l.Ausgegeben += kosten;
            }
            if (!Spiel.Speichern()) { SchriptEnde($"Schritt {nr}: Speichern ging nicht – bitte im Spiel speichern.", false); return; }
            MelonLogger.Msg($"Fluessigkeiten {auto.carToLoad} ({ort}): {vorher} -> voll, {kosten} CR (20 je voll)");
            SchrittErledigt(string.Join(", ", liste.Select(f => f.Name).Distinct()) + " aufgefüllt, " + TauschInfo.Geld(kosten) + ".");
        };
        // This is the budget rule. With 100 already spent, a cost of 60 and a budget of 150, 160
        // exceeds 150, so the step asks instead of filling.
        if (l.Ausgegeben + kosten <= l.S.Budget) { auffuellen(); return; }
        l.Frage = "Flüssigkeiten auffüllen auf " + ort + " kostet " + TauschInfo.Geld(kosten) + ". Das geht über das Budget ("
            + TauschInfo.Geld(l.Ausgegeben) + " von " + TauschInfo.Geld(l.S.Budget) + " schon ausgegeben) – trotzdem auffüllen?";
        // Storing the question does not finish the step. The run stays on this step until the
        // answer runs `Ja` or declines.
        l.Ja = auffuellen;
        Tausch.Meldung = "Schript " + l.S.Name + " wartet: Budget erreicht – in F4 „Ja“ oder „Nein“.";
    }

    /// <summary>Schript-Schritt: Räder (was != 1) und Scheinwerfer (was != 0) auf 0 stellen.</summary>
    static void SchrittAusrichten(int platz, int was)
    {
        var nr = lauf.Schritt + 1;
        var ort = Spiel.PlatzName(platz).Replace("Hebebuehne", "Hebebühne");
        var c = Spiel.AutoAufStellplatz(platz);
        if (c == null) { SchriptEnde($"Schritt {nr}: Auf {ort} steht kein Auto.", false); return; }
        var notiz = new List<string>();
        var geaendert = false;
        // `was` chooses the scope: 0 aligns only the wheels, 1 only the headlamps, and any other
        // value both.
        if (was != 1)
        {
            var f = c.WheelsAlignment;
            if (f.IsCorrect()) notiz.Add("Räder stimmten schon");
            else
            {
                var vorher = $"{f.FL:0.00}/{f.FR:0.00}/{f.RL:0.00}/{f.RR:0.00}";
                f.fl = 0f;
                f.fr = 0f;
                f.rl = 0f;
                f.rr = 0f;
                // The edited alignment is written back to the car and read again, so IsCorrect
                // below reports what the car now holds.
                c.WheelsAlignment = f;
                f = c.WheelsAlignment;
                geaendert = true;
                MelonLogger.Msg($"Ausrichten {c.carToLoad} ({ort}): Raeder {vorher} -> 0, korrekt {f.IsCorrect()}");
                notiz.Add(f.IsCorrect() ? "Räder ausgerichtet" : "Räder auf 0 gestellt, das Spiel meldet aber noch nicht korrekt – bitte auf dem Messplatz prüfen");
            }
        }
        if (was != 0)
        {
            var ausgerichtet = 0;
            var stimmten = 0;
            // Each side is handled the same way: left first, then right, choosing the matching
            // property for reading and writing.
            foreach (var links in new[] { true, false })
            {
                var seiteName = links ? "links" : "rechts";
                var n = links ? c.HeadlampLeftAlignment : c.HeadlampRightAlignment;
                // A lamp that is already correct only counts towards `stimmten` and is not
                // written, so it does not force a save.
                if (n.IsCorrect()) { stimmten++; continue; }
                var vorher = $"{n.Horizontal:0.00}/{n.Vertical:0.00}";
                n.horizontal = 0f;
                n.vertical = 0f;
                if (links) c.HeadlampLeftAlignment = n;
                else c.HeadlampRightAlignment = n;
                n = links ? c.HeadlampLeftAlignment : c.HeadlampRightAlignment;
                geaendert = true;
                ausgerichtet++;
                MelonLogger.Msg($"Ausrichten {c.carToLoad} ({ort}): Scheinwerfer {seiteName} {vorher} -> 0, korrekt {n.IsCorrect()}");
                if (!n.IsCorrect()) notiz.Add("Scheinwerfer " + seiteName + " auf 0 gestellt, das Spiel meldet aber noch nicht korrekt");
            }
            // One summary note is added for the lamps. An aligned count wins over "already
            // correct", and "nothing to align" appears only when neither case occurred.
            notiz.Add(ausgerichtet > 0 ? $"{ausgerichtet} Scheinwerfer ausgerichtet"
                : stimmten > 0 ? "Scheinwerfer stimmten schon" : "keine Scheinwerfer zum Ausrichten");
        }
        // The game is saved only if at least one value was changed, so a car that was already
        // aligned finishes without saving.
        if (geaendert && !Spiel.Speichern()) { SchriptEnde($"Schritt {nr}: Speichern ging nicht – bitte im Spiel speichern.", false); return; }
        SchrittErledigt(ort + ": " + string.Join(", ", notiz) + ".");
    }

    /// <summary>Schript-Schritt: aussen waschen (art != 1) und innen reinigen (art != 0), in zwei Stufen.</summary>
    static void SchrittWaschen(int platz, int art)
    {
        var l = lauf;
        var nr = l.Schritt + 1;
        var ort = Spiel.PlatzName(platz).Replace("Hebebuehne", "Hebebühne");
        var auto = Spiel.AutoAufStellplatz(platz);
        // The local function reads the car each time it is called, so the "before" and "after"
        // logs show live values. It is only called after the null check below.
        string Stand() =>
            $"Staub {auto.GetDustValue():0.000}, Glanz {auto.GetWashFactorValue():0.000}, "
            + $"Details {auto.GetDetailsCondition():0.000}, innen {auto.GetInteriorCondition():0.000}, Konto {Spiel.Geld}";
        if (auto == null) { SchriptEnde($"Schritt {nr}: Auf {ort} steht kein Auto.", false); return; }
        var innen = art != 0;
        // Stage 0 starts the wash animations. The run is then called again at `Naechster` in stage
        // 1, which logs, saves and finishes.
        if (l.Stufe == 0)
        {
            MelonLogger.Msg("Waschen " + auto.carToLoad + " (" + ort + ") vorher: " + Stand());
            // The outside is washed only if `art` is not 1 and there is dust above 0.001 or shine
            // below 0.999. A clean car adds no note.
            if (art != 1 && (auto.GetDustValue() > 0.001f || auto.GetWashFactorValue() < 0.999f))
            {
                auto.TweenExteriorDustWash(0f, 1f, 5f);
                l.Notiz.Add("aussen gewaschen");
            }
            if (innen && auto.GetDetailsCondition() < 0.999f)
            {
                auto.TweenInteriorConditionAndDust(1f, 0f, 5f);
                l.Notiz.Add("innen gereinigt");
            }
            // The stage is set before the possible early return, so the next call skips the
            // animations. With no notes, control falls straight through to stage 1 in this same
            // call.
            l.Stufe = 1;
            if (l.Notiz.Count > 0)
            {
                // The tweens last 5 seconds, so the run waits 6 seconds before reading the result.
                l.Naechster = Time.unscaledTime + 5f + 1f;   // warten, bis die Animation fertig ist
                return;
            }
        }
        MelonLogger.Msg("Waschen " + auto.carToLoad + " (" + ort + ") nachher: " + Stand());
        if (l.Notiz.Count > 0 && !Spiel.Speichern()) { SchriptEnde($"Schritt {nr}: Speichern ging nicht – bitte im Spiel speichern.", false); return; }
        // The interior is checked again after the animation. If it is still below 0.999, the
        // reached percentage is added, for example 0.87 gives "innen erst 87 %".
        if (innen && auto.GetDetailsCondition() < 0.999f)
            l.Notiz.Add($"innen erst {auto.GetDetailsCondition() * 100f:0} %");
        SchrittErledigt(l.Notiz.Count == 0 ? ort + ": schon sauber." : ort + ": " + string.Join(", ", l.Notiz) + ".");
    }

    /// <summary>Schript-Schritt: alles mit Preis aus einem Regal in den Shop stellen; über „bis“ Teilen wird gefragt.</summary>
    static void SchrittRegal(int lager, int bis)
    {
        var l = lauf;
        var nr = l.Schritt + 1;
        // A positive `lager` is a 1-based shelf number (3 gives unit index 2). Zero or less falls
        // back to the shelf configured for the current profile, where a negative value means none
        // is chosen.
        var einheit = lager > 0 ? lager - 1 : Konfig.Regal(Spiel.Profil());
        if (einheit < 0) { SchriptEnde($"Schritt {nr}: In F6 › Regal ist kein Regal gewählt.", false); return; }
        if (einheit >= Spiel.LagerEinheitenFrei) { SchriptEnde($"Schritt {nr}: Lager {einheit + 1} ist noch nicht freigeschaltet.", false); return; }
        // Only an explicit true result blocks the step.
        if (Spiel.LagerFensterOffen(true) == true)
        {
            SchriptEnde($"Schritt {nr}: das Lagerfenster des Spiels ist offen – bitte erst schliessen.", false);
            return;
        }
        var name = Spiel.LagerName(einheit);
        var plan = new Dictionary<long, int>();
        var ohnePreis = 0;
        foreach (var t in Spiel.RegalInhalt(einheit))
        {
            // A fixed price for the part is tried first, then an automatic price from the fifth
            // tuple value. Parts still at 0 or below are counted as unpriced and left on the
            // shelf.
            var preis = Festpreise.Fuer(t.Item2, t.Item3);
            if (preis <= 0) preis = Festpreise.Automatisch(t.Item5);
            // The plan is keyed by the part id in Item1, so a repeated id keeps only the last
            // price.
            if (preis > 0) plan[t.Item1] = preis;
            else ohnePreis++;
        }
        // Only the assembly count is used here, to tell the user that assemblies stay on the
        // shelf.
        Spiel.RegalZaehlen(einheit, out _, out var baugruppen);
        var rest = (ohnePreis > 0 ? $" {ohnePreis} ohne Preis bleiben liegen." : "")
            + (baugruppen > 0 ? $" {baugruppen} Baugruppen bleiben liegen." : "");
        if (plan.Count == 0) { SchrittErledigt(name + ": nichts einzustellen." + rest); return; }
        var summe = plan.Values.Sum();
        Action einstellen = () =>
        {
            // Only ids from the plan are requested. The fetched list may be shorter than the plan,
            // so the offer and the message use only `geholt` with prices looked up in `plan`.
            var geholt = Spiel.RegalInsInventar(einheit, out var hinweis, new HashSet<long>(plan.Keys));
            if (geholt.Count == 0) { SchriptEnde($"Fehler bei Schritt {nr}: {hinweis ?? "nichts aus dem Regal geholt."}", false); return; }
            Tausch.AnbietenMehrere(geholt.Select(u => (u, plan[u])).ToList(), "");
            regalStand = -10f;
            SchrittErledigt($"{name}: {geholt.Count} Teile für zusammen {TauschInfo.Geld(geholt.Sum(u => plan[u]))} in den Shop gestellt."
                + (hinweis != null ? " " + hinweis : "") + rest);
            // `lauf` is read again rather than `l`, because SchrittErledigt may have ended or
            // replaced the run. The wait is only set on a run that still exists.
            if (lauf != null)
            {
                lauf.Wartet = true;
                lauf.WartenAb = Time.unscaledTime;
            }
        };
        // Up to `bis` parts go to the shop at once. Above that, for example 12 parts with `bis`
        // 10, the user is asked first.
        if (plan.Count <= bis) { einstellen(); return; }
        l.Frage = $"In {name} liegen {plan.Count} Teile für zusammen {TauschInfo.Geld(summe)} – mehr als {bis}. Alle in den Shop stellen?";
        l.Ja = einstellen;
        Tausch.Meldung = $"Schript {l.S.Name} wartet: {plan.Count} Teile im Regal – in F4 „Ja“ oder „Nein“.";
    }

    /// <summary>Den Fehlteile-Schritt abschliessen; ein laufendes Warten bleibt erhalten.</summary>
    static void FehlteileFertig(string wer, string kauf, string rest)
    {
        var l = lauf;
        // The trailing full stop is removed because the notes are joined with commas and the
        // sentence gets one closing stop.
        if (kauf != null) l.Notiz.Add(kauf.TrimEnd('.'));
        var text = l.Notiz.Count == 0 ? wer + ": nichts zu besorgen." : wer + ": " + string.Join(", ", l.Notiz) + ".";
        // The waiting flag is read before SchrittErledigt. If it was set, it is set again
        // afterwards with a fresh start time, as long as a run still exists.
        var wartete = l.Wartet;
        SchrittErledigt(text + rest);
        if (wartete && lauf != null)
        {
            lauf.Wartet = true;
            lauf.WartenAb = Time.unscaledTime;
        }
    }

    /// <summary>Im Schrotthauf-Reich zählen und den Inhalt der aufgebrochenen Haufen merken.</summary>
    public static void HaufenTick()
    {
        var szene = SceneManager.GetActiveScene().name;
        // Piles belong to a scene, so a scene change clears every pile list and the searched set.
        // It also delays the first search by 3 seconds.
        if (szene != haufenSzene)                    // neue Szene: die alten Haufen sind weg
        {
            haufenSzene = szene;
            haufen.Clear();
            haufenDurchsucht.Clear();
            tauschFenster = null;
            haufenGemeldet = false;
            haufenGesucht = Time.unscaledTime + 3f;   // etwas warten, bis die Szene steht
        }
        // Nothing is tracked in the workshop or while the junk pile add-on is off, and any piles
        // that are left are dropped.
        if (Spiel.InWerkstatt || !Funktionen.AddonAn("schrotthaufen")) { if (haufen.Count > 0) haufen.Clear(); return; }

        var now = Time.unscaledTime;
        // Piles are searched at most every 3 seconds of unscaled time. Objects that fail the cast
        // or are inactive in the hierarchy are skipped.
        if (now >= haufenGesucht)
        {
            haufenGesucht = now + 3f;
            var gefunden = new List<Haufen>();
            foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<Junk>()))
            {
                var j = o?.TryCast<Junk>();
                if (j == null || !j.gameObject.activeInHierarchy) continue;
                gefunden.Add(new Haufen { J = j, Ptr = j.Pointer, Pos = HaufenMitte(j) });
            }
            // The pile count and contents are logged only once per scene, at the first scan that
            // finds any piles.
            if (!haufenGemeldet && gefunden.Count > 0)
            {
                haufenGemeldet = true;
                MelonLogger.Msg($"Schrotthaufen in {szene}: {gefunden.Count} (Teile darin: {string.Join(", ", gefunden.Select(h => AnzahlDrin(h.J)))})");
            }
            // Hier nur neu bauen; was vorher schon offen war, bleibt als durchsucht stehen.
            haufen.Clear();
            // The list is rebuilt from the fresh scan. `haufenDurchsucht` holds pointers and is
            // not touched here, so piles opened earlier still count as searched. Junkyard cars are
            // collected after every rebuild.
            haufen.AddRange(gefunden);
            AutosSuchen();
        }
        if (haufen.Count == 0) return;

        // The exchange window is searched at most once per second while no window is cached.
        if (tauschFenster == null && now >= fensterGesucht)
        {
            fensterGesucht = now + 1f;             // nur einmal je Sekunde suchen, nicht jedes Bild
            tauschFenster = UnityEngine.Object.FindObjectOfType(Il2CppType.Of<ItemsExchangeWindow>())?.TryCast<ItemsExchangeWindow>();
        }
        try
        {
            var info = tauschFenster != null && tauschFenster.gameObject.activeInHierarchy ? tauschFenster.junk : null;
            // HashSet.Add returns false for a pointer already present, so each opened pile is
            // logged only once.
            if (info != null && haufenDurchsucht.Add(info.Pointer))  // jeden Haufen nur einmal melden
                MelonLogger.Msg($"Schrotthaufen durchsucht ({haufenDurchsucht.Count}/{haufen.Count}), {AnzahlDrin(info)} Teile drin");
        }
        catch (Exception) { tauschFenster = null; }   // Haufen weg – das Fenster neu suchen
    }

    /// <summary>Die Autos auf dem Schrottplatz sammeln; markiert werden die beim Abschleppdienst
    /// bestellten und die der Wunschmarke.</summary>
    static void AutosSuchen()
    {
        autoKreise.Clear();
        // With no piles, the cars list stays empty.
        if (haufen.Count == 0) return;                        // ohne Haufen kein Schrottplatz
        // The brand match is used only while the junkyard feature is on. An empty brand never
        // matches because of the length check.
        var marke = Funktionen.An("schrottplatz") ? Konfig.Wunschmarke : "";
        foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<CarLoader>()))
        {
            var c = o?.TryCast<CarLoader>();
            if (c == null || string.IsNullOrEmpty(c.carToLoad)) continue;
            try
            {
                var anlage = Schrottplatz.AutoVon(c);
                if (anlage == null || !anlage.gameObject.activeInHierarchy) continue;
                // The marker is placed 1.7 units above the car's position.
                var pos = anlage.position + Vector3.up * 1.7f;
                var wunsch = Abschleppdienst.Bestellt.Contains(c.carToLoad)
                    || (marke.Length > 0 && Schrottplatz.Marke(c.carToLoad) == marke);
                autoKreise.Add(new AutoKreis { C = c, Pos = pos, Wunsch = wunsch, Name = Spiel.SpielAutoname(c.carToLoad) ?? c.carToLoad });
            }
            catch (Exception) { }
        }
    }

    /// <summary>Die Oberkante über der Mitte des Haufens, sonst seine Position.</summary>
    static Vector3 HaufenMitte(Junk j)
    {
        try
        {
            var koerper = j.GetComponentInChildren<Collider>();
            // The top of the bounds is the centre raised by half the height. A collider with
            // centre y 1.0 and extent 0.5 gives y 1.5. The renderer is used only when there is no
            // collider.
            if (koerper != null) { var b = koerper.bounds; return b.center + Vector3.up * b.extents.y; }
            var netz = j.GetComponentInChildren<Renderer>();
            if (netz != null) { var b = netz.bounds; return b.center + Vector3.up * b.extents.y; }
        }
        catch (Exception) { }
        return j.transform.position;
    }

    /// <summary>Seite, Abstand und Richtung des Haufens, vom eigenen Körper aus gesehen.</summary>
    internal static string HaufenWo(Vector3 ziel, Transform ich)
    {
        // Height is removed from the difference, so only the distance on the ground counts.
        var d = ziel - ich.position;
        d.y = 0f;
        var abstand = d.magnitude;                            // wie hoch er über dem Boden liegt, ist egal
        if (abstand < 1.5f) return "direkt vor dir";
        var vorn = ich.forward;
        vorn.y = 0f;
        // The signed angle around the up axis is positive to the right.
        var winkel = Vector3.SignedAngle(vorn, d, Vector3.up);   // + = rechts
        // The angle picks the wording. Within ±30° is ahead and beyond ±150° is behind. 45° gives
        // "rechts vorne", 100° gives "rechts von dir" and -130° gives "links hinten".
        var seite = Mathf.Abs(winkel) <= 30f ? "vor dir"
            : Mathf.Abs(winkel) >= 150f ? "hinter dir"
            : winkel > 0f ? winkel < 60f ? "rechts vorne" : winkel > 120f ? "rechts hinten" : "rechts von dir"
            : winkel > -60f ? "links vorne" : winkel < -120f ? "links hinten" : "links von dir";
        // Below 20 m the whole metre is shown. Farther away the distance is rounded to 5 m, so 37
        // m gives round(7.4)·5 = "etwa 35 m".
        return abstand < 20f ? $"{abstand:0} m {seite}" : $"etwa {Mathf.Round(abstand / 5f) * 5f:0} m {seite}";
    }

    /// <summary>Ist der Mauszeiger sichtbar oder ein Spielfenster offen?</summary>
    static bool MenueOffen()
    {
        // A visible cursor counts as an open menu. If the window manager cannot be read, the
        // result is false.
        if (Cursor.visible) return true;
        try
        {
            var wm = WindowManager.Instance;
            return wm != null && wm.activeWindows != null && wm.activeWindows.Count > 0;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Returns 0 when the item list is null and -1 when reading it throws. Because of that,
    /// Durchsucht does not treat a pile it cannot read as empty.
    /// </summary>
    static int AnzahlDrin(Junk j) { try { return j.ItemsInTrash?.Count ?? 0; } catch (Exception) { return -1; } }

    /// <summary>Gilt der Haufen als durchsucht: gemerkt, oder er liegt leer.</summary>
    static bool Durchsucht(Haufen h) => haufenDurchsucht.Contains(h.Ptr) || AnzahlDrin(h.J) == 0;

    /// <summary>Die Angebote des Schrotthandels: für alle, wer zuerst kauft, bekommt es.</summary>
    static void SchrotthandelListe(float x, float y)
    {
        var info = Tausch.Schrott;
        var breit = FensterBreite - 20f;
        GUI.Label(new Rect(x + 10f, y + 6f, breit, 24f),
            "Schrotthandel – für alle, wer zuerst kauft. Neue Ware alle 4 Stunden"
            + (info.NaechsteAm != null ? ", die nächste in " + BauRest(info.NaechsteAm) + "." : "."), mittelGrau);
        y += 36f;

        QuellenReihe(x, y);
        y += 40f;

        if (info.Gekauft.Count > 0)
        {
            GUI.Label(new Rect(x + 10f, y, breit, 24f),
                $"Wartet auf dem Schrottplatz ({info.Gekauft.Count}/{info.MaxAutos}): " + string.Join(", ", info.Gekauft.Select(g => g.Name)), mittelKnapp);
            y += 30f;
        }

        // Ordering by a bool puts false first, so car offers come before part lots.
        var offene = info.Angebote.OrderBy(a => a.Art != "auto").ToList();
        if (offene.Count == 0)
        {
            GUI.Label(new Rect(x + 10f, y, breit, 28f), "Gerade nichts im Angebot – oder der Server kennt den Schrotthandel noch nicht.", mittel);
            return;
        }
        // Each row takes 56 px. With `inhaltUnten` at 600 and y at 200, (600 − 240) / 56 = 6.4, so
        // 6 rows fit. At least 2 rows are always shown.
        var je = Mathf.Max(2, (int)((inhaltUnten - (y + 40f)) / 56f));   // je 56 px, Untertitel mit drin
        Blaettern(x + 10f, y, offene.Count, je); y += 40f;

        // The prices of part lots are only known in the workshop with a loaded catalog.
        var inWerkstatt = Spiel.InWerkstatt && Spiel.Katalog().Count > 0;
        foreach (var a in offene.Skip(seite * je).Take(je))
        {
            var auto = a.Art == "auto";
            var einKauf = !Tausch.Beschaeftigt && a.Status == "offen";
            // Inhalt und Preis eines Teilepostens kennt nur die Werkstatt (Katalog);
            // den einmal ausgerechneten Posten merkt man sich nach Id.
            string detail, inhalt; int preis;
            if (auto)
            {
                detail = (a.Selten ? "★ " : "") + a.Name + (a.Selten ? " – selten, steht sonst nie auf dem Schrottplatz" : "");
                inhalt = a.DlcFehlt ? "DLC fehlt – dein Spiel kann dieses Auto nicht laden" : "Vermittlung, Zustand würfelt das Spiel · auf dem Schrottplatz noch der Spielpreis · noch " + BauRest(a.VerfaelltAm);
                preis = a.Preis;
                // A car can be bought only if its DLC is present and there is still room on the
                // junkyard, meaning fewer bought cars than `MaxAutos`.
                einKauf &= !a.DlcFehlt && info.Gekauft.Count < info.MaxAutos;
            }
            else
            {
                // The lot fields are read from optional JSON. Missing values become an empty
                // category, 0 parts and 0 %.
                var kategorie = (string)a.Daten?["kategorie"]; var teilezahl = (int?)a.Daten?["teile"] ?? 0;
                detail = $"Teileposten {(string.IsNullOrEmpty(kategorie) ? "gemischt" : MitUmlaut(kategorie))}: {teilezahl} Teile, "
                    + $"{Mathf.RoundToInt((float)((double?)a.Daten?["zustand_min"] ?? 0) * 100f)}–{Mathf.RoundToInt((float)((double?)a.Daten?["zustand_max"] ?? 0) * 100f)} %";
                if (inWerkstatt)
                {
                    // The computed contents and price are cached by offer id. The whole cache is
                    // cleared once it holds more than 200 entries.
                    if (!schrottInhalt.TryGetValue(a.Id, out var ausgerechnet))
                    {
                        var einzeln = Tausch.SchrottPostenVon(a);
                        ausgerechnet = new(einzeln, Spiel.SchrottPreis(einzeln));
                        if (schrottInhalt.Count > 200) schrottInhalt.Clear();
                        schrottInhalt[a.Id] = ausgerechnet;
                    }
                    inhalt = string.Join(", ", ausgerechnet.Key.Select(t => $"{t.Key.Name} {Mathf.RoundToInt(t.Value * 100f)} %"));
                    preis = ausgerechnet.Value;
                }
                else { inhalt = "Inhalt und Preis erst in der Werkstatt (Katalog der Spiel-Shops: dort F5 › Spiel-Shops einmal öffnen)"; preis = 0; einKauf = false; }
            }
            GUI.DrawTexture(new Rect(x + 10f, y, breit, 52f), Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0f, new Color(1f, 1f, 1f, auto ? 0.10f : 0.05f), 0f, 4f);
            GUI.Label(new Rect(x + 18f, y + 3f, breit - 180f, 24f), detail, (a.DlcFehlt ? mittelGrau : mittelKnapp));
            GUI.Label(new Rect(x + 18f, y + 26f, breit - 180f, 24f), inhalt, mittelGrau);
            var r = new Rect(x + breit - 158f, y + 10f, 150f, 32f);
            // A reserved offer shows only the payment note and no button.
            if (a.Status == "reserviert") GUI.Label(r, "Bezahlung läuft …", mittelGrau);
            else if (preis > 0)
            {
                var bestaetigt = schrottBestaetigen == a.Id;
                var beschr = bestaetigt ? "Ja – " + TauschInfo.Geld(preis) : TauschInfo.Geld(preis);
                // Buying takes two clicks. The first stores the offer id and relabels the button
                // "Ja – price", and the second buys and clears the confirmation. A grey button
                // still draws, but its click is ignored when `einKauf` is false.
                if (Knopf(r, beschr, !einKauf ? Grau : bestaetigt ? Gelb : Gruen) && einKauf)
                { if (!bestaetigt) schrottBestaetigen = a.Id; else { schrottBestaetigen = null; Tausch.SchrottKaufen(a); } }
            }
            y += 56f;
        }
    }
}
