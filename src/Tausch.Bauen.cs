/*
 * Runs the client side of build races, build orders and the car pool. Each public action starts a
 * background task, gets a login, checks game state through Mod.AufHaupt, calls Api, then writes
 * the user message into Meldung and refreshes. BauRennenMelden compares each new race list with
 * the keys already in rennenGemeldet and shows start, winner and end notices once per race.
 * BauWerte collects a workshop car's sale and build values for the check and delivery paths. Pool
 * returns go through PoolKopieWeg, which parks the copy, compares it with the remembered
 * Poolstand, removes it with a save and bills what is missing or sold.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelonLoader;

namespace CMS21_Multiplayer;

internal static partial class Tausch
{
    /// <summary>
    /// Announces changes in a freshly fetched race list, then stores that list as BauRennenStand.
    /// Only races the player takes part in are looked at. Each event kind (start, sieger, ende) has
    /// its own key per race id, so one race can trigger all three notices, but each one at most
    /// once.
    /// </summary>
    private static void BauRennenMelden(BauRennenListe neu)
    {
        // Races without the Dabei flag are skipped entirely, so they never get keys in
        // rennenGemeldet and can still be announced if the player joins later.
        foreach (BauRennenInfo r in neu.Rennen.Where((BauRennenInfo x) => x.Dabei))
        {
            // Add is called before rennenGeladen is tested, so on the very first list every
            // running race is recorded as seen without a banner. Only races that start after that
            // first load are announced.
            if (r.Status == "laeuft" && rennenGemeldet.Add($"start:{r.Id}") && rennenGeladen)
            {
                // Motor-Rennen werden nicht im Schrottplatz gebraucht -
                // der Hinweis sagt, wo man sucht.
                BandAufHaupt(r.Motor ? "Motor-Rennen gestartet" : "Bau-Rennen gestartet",
                    r.Motor
                        ? "Gebaut wird: " + r.ModellName + " – Block kaufen, leer auf den Ständer, komplett aufbauen, alles 100 %. Die Lagerhalle bleibt zu. Abgabe in F8 › Rennen. " + BauRennenSperreText(r)
                        : "Gesucht: " + r.ModellName + " – nur vom Schrottplatz. Mechanik und Karosserie 100 %, dann F8 › Bauaufträge › Meine. " + BauRennenSperreText(r));
            }
            // The winner notice depends only on Sieger being set, not on Status, so it can come
            // before the race reaches "fertig".
            if (r.Sieger != null && rennenGemeldet.Add($"sieger:{r.Id}") && rennenGeladen)
            {
                // The winner is matched to this player by exact name comparison with Spielername.
                bool ich = r.Sieger == Spielername;
                BauRennenTeilnehmer t = r.Teilnehmer.FirstOrDefault((BauRennenTeilnehmer t) => t.Name == r.Sieger);
                // For a build race with a known payout, e.g. Lohn 1500 and Startgeld 200, this
                // gives the formatted 1500 plus " inkl. 50 % Bonus und alle Startgelder". Without
                // a winner entry or payout, it falls back to the plain "50 % Bonus".
                string geld = (t != null && t.Lohn.HasValue ? (TauschInfo.Geld(t.Lohn.Value) + " inkl. 50 % Bonus") : "50 % Bonus")
                              + (r.Startgeld > 0 ? " und alle Startgelder" : "");
                if (r.Motor)
                {
                    // Engine races replace the build-race wording: the payout is described as half
                    // the new price, with the entry fees inside the brackets.
                    geld = (t != null && t.Lohn.HasValue ? (TauschInfo.Geld(t.Lohn.Value)
                                + " (50 % des Neupreises" + (r.Startgeld > 0 ? " und alle Startgelder" : "") + ")") : "50 % des Neupreises");
                }
                string ueber = ich ? "★  DU HAST GEWONNEN!  ★" : "★  " + r.Sieger.ToUpperInvariant() + " GEWINNT!  ★";
                string art = r.Motor ? "Motor-Rennen" : "Bau-Rennen";
                string text = ich
                    ? $"Dein {r.ModellName} war als Erster fertig – {art} #{r.Id} gehört dir."
                    : $"{r.Sieger} hat den {r.ModellName} als Erster abgeliefert – {art} #{r.Id}.";
                // noch is true when this player still has an accepted entry. Losers are then told
                // they may still deliver, and engine races add that the engine stays with them.
                bool noch = r.Teilnehmer.Any((BauRennenTeilnehmer t) => t.Name == Spielername && t.Status == "angenommen");
                string unten = ich
                    ? "Lohn: " + geld + "."
                    : "Lohn für " + r.Sieger + ": " + geld + "." + (noch ? r.Motor ? " Du kannst trotzdem noch abliefern – der Motor bleibt bei dir." : " Du kannst trotzdem noch abliefern – zum normalen Verkaufswert." : "");
                MelonLogger.Msg($"Bau-Rennen #{r.Id}: Sieger {r.Sieger}");
                // Feier-Popup auf dem Haupt-Thread.
                Mod.AufHaupt<int>(() => { Oberflaeche.Feier(ueber, text, unten); return 0; });
            }
            // The end notice's text depends on whether a winner exists. With no winner the message
            // says the entry fee comes back; that refund is not done here.
            if (r.Status == "fertig" && rennenGemeldet.Add($"ende:{r.Id}") && rennenGeladen)
            {
                string text = r.Sieger == null ? "Niemand hat abgeliefert – das Startgeld kommt zurück." : $"Gewonnen hat {r.Sieger}.";
                BandAufHaupt("Bau-Rennen vorbei", text);
            }
        }
        // Set only after the first full pass, which is what silences the initial list above.
        // BauRennenStand is replaced as a whole, not merged.
        rennenGeladen = true;
        BauRennenStand = neu;
    }

    /// <summary>Welche Bauteil-Sorten in diesem Rennen nicht zählen.</summary>
    public static string BauRennenSperreText(BauRennenInfo r)
    {
        // With no blocked part kinds the text is empty, so the callers' sentences simply end after
        // their own text.
        if (r.Gesperrt.Count == 0) return "";
        return "Gesperrt: " + string.Join(", ", r.Gesperrt) + ".";
    }

    /// <summary>
    /// Startgeld vorab pruefen: nur in der Werkstatt und nur, wenn das Geld
    /// reicht. null, wenn alles passt.
    /// </summary>
    private static async Task<string> StartgeldPruefen(int startgeld)
    {
        // A zero or negative fee needs no check and always passes. The workshop and money checks
        // run on the main thread, where the Spiel values are read.
        if (startgeld <= 0) return null;
        return await Mod.AufHaupt<string>(() =>
        {
            // The workshop check comes before the money check, so outside the workshop the player
            // sees the location message even when the money would not be enough.
            if (!Spiel.InWerkstatt) return "Mit Startgeld geht das nur in der Werkstatt (dort wird gespeichert).";
            if (Spiel.Geld >= startgeld) return null;
            return "Nicht genug Geld (" + TauschInfo.Geld(Spiel.Geld) + ").";
        });
    }

    /// <summary>Bau- oder Motor-Rennen anlegen, das Startgeld wird gleich abgebucht.</summary>
    public static void BauRennenAnlegen(string stufe, int fristStunden, int startgeld, List<Dictionary<string, object>> bedingungen, List<string> handicaps, string art = "auto")
    {
        // The work runs on a pool thread, wrapped by Einzeln with a label. Every failure path ends
        // by setting Meldung and returning early.
        System.Threading.Tasks.Task.Run((() => Einzeln("Rennen anlegen", async delegate
        {
            Login login = await Anmeldung();
            if (login.Token == null) { Meldung = login.Fehlt; return; }
            // The fee is checked locally before the server is asked, so a race is not created when
            // the player could not pay the fee.
            string fehler = await StartgeldPruefen(startgeld);
            if (fehler != null) { Meldung = fehler; return; }
            // The game's save version is read on the main thread and sent along with the race
            // request.
            byte version = await Mod.AufHaupt((() => Spiel.SaveVersion));
            BauRennenAntwort antwort;
            try
            {
                // Only ApiFehler is caught here. Its message becomes the tab message and nothing
                // further happens.
                antwort = await Api.BauRennenAnlegen(login.Token, stufe, fristStunden, startgeld, version, bedingungen, handicaps, art);
            }
            catch (ApiFehler e)
            {
                Meldung = e.Message;
                return;
            }
            // Payment is attempted only when the server returned a trade (Tausch). If
            // EinsatzBezahlen reports failure, the player is told the race is aborted; without a
            // trade, nothing is charged.
            bool nichtBezahlt = antwort.Tausch != null
                && !await EinsatzBezahlen(login, antwort.Tausch, $"Startgeld Bau-Rennen #{antwort.Rennen.Id}", "rennen");
            if (nichtBezahlt)
            {
                Meldung = "Startgeld nicht abgebucht - das Rennen ist abgebrochen.";
            }
            else
            {
                // The success text depends on art: "motor" asks everyone to empty their inventory
                // before starting, and any other value gets the plain build-race text.
                Meldung = art == "motor"
                    ? $"Motor-Rennen #{antwort.Rennen.Id} steht – alle leeren ihr Inventar (F7 › Lager), dann \"Starten\"."
                    : $"Bau-Rennen #{antwort.Rennen.Id} steht – warte auf Mitspieler, dann \"Starten\".";
            }
            // Each condition is logged as its "art" entry plus its "wert" when present. Empty
            // condition or handicap lists are logged as "-".
            MelonLogger.Msg($"Bau-Rennen #{antwort.Rennen.Id} angelegt: {art}, {stufe}, {fristStunden} h, Startgeld {startgeld}, "
                + "Zusatz: " + (bedingungen.Count == 0 ? "-" : string.Join(", ", bedingungen.Select((Dictionary<string, object> b) => b["art"]?.ToString() + (b.ContainsKey("wert") ? " " + b["wert"]?.ToString() : ""))))
                + ", Handicap: " + (handicaps.Count == 0 ? "-" : string.Join(", ", handicaps)));
            // Refresh runs after every outcome that reaches this point, including a failed
            // payment, so the list shows the server's current state.
            await Aktualisieren(login.Token);
        })));
    }

    /// <summary>Rennen beitreten, austreten oder starten.</summary>
    public static void BauRennenAktion(BauRennenInfo r, string aktion)
    {
        // One handler for "beitreten", "austreten" and "starten". Only joining checks the fee
        // first, because only joining charges one.
        System.Threading.Tasks.Task.Run((() => Einzeln("Rennen " + aktion, async delegate
        {
            Login login = await Anmeldung();
            if (login.Token == null) { Meldung = login.Fehlt; return; }
            if (aktion == "beitreten")
            {
                string fehler = await StartgeldPruefen(r.Startgeld);
                if (fehler != null) { Meldung = fehler; return; }
            }
            byte version = await Mod.AufHaupt((() => Spiel.SaveVersion));
            BauRennenAntwort antwort;
            try
            {
                // The action name is passed straight to the server together with the race id and
                // the save version.
                antwort = await Api.BauRennenAktion(login.Token, r.Id, aktion, version);
            }
            catch (ApiFehler e)
            {
                Meldung = e.Message;
                return;
            }
            // A fee payment can come back for any action that returns a trade. A failed payment
            // overrides the action-specific message below.
            bool nichtBezahlt = antwort.Tausch != null
                && !await EinsatzBezahlen(login, antwort.Tausch, $"Startgeld Bau-Rennen #{r.Id}", "rennen");
            if (nichtBezahlt)
            {
                Meldung = "Startgeld nicht abgebucht - nicht beigetreten.";
            }
            else if (aktion == "beitreten")
            {
                Meldung = $"Dabei bei Bau-Rennen #{r.Id} – es geht los, wenn {r.Ersteller} startet.";
            }
            else if (aktion == "austreten")
            {
                // When the race creator leaves, the message treats it as cancelling the whole race
                // with fees returned. Anyone else just leaves with their own fee returned.
                Meldung = r.Ersteller == Spielername ? "Rennen abgebrochen – Startgelder gehen zurück." : "Ausgetreten – das Startgeld kommt zurück.";
            }
            else if (aktion == "starten")
            {
                // The start message uses the race the server returned, not the passed-in one, so
                // model and engine flag match what was actually started.
                Meldung = antwort.Rennen.Motor
                    ? "Los! Gebaut wird ein " + antwort.Rennen.ModellName + " auf dem Motorständer."
                    : "Los! Gesucht: " + antwort.Rennen.ModellName + " – nur vom Schrottplatz.";
            }
            MelonLogger.Msg($"Bau-Rennen #{r.Id}: {aktion}");
            await Aktualisieren(login.Token);
        })));
    }

    /// <summary>Fund fuer ein Bau-Rennen melden (im Hintergrund).</summary>
    public static void BauRennenFundMelden(long id, string kennzeichen, string modell, string name)
    {
        // Runs without Einzeln and catches every exception, so a failed report only logs a warning
        // and shows no tab message. Without a token it returns silently.
        System.Threading.Tasks.Task.Run((async () =>
        {
            try
            {
                Login login = await Anmeldung();
                if (login.Token == null) return;
                await Api.BauRennenFund(login.Token, id, kennzeichen, modell);
                MelonLogger.Msg($"Bau-Rennen #{id}: Fund {modell} {kennzeichen} gemeldet");
                // The banner is shown only after the server accepted the find, so the player is
                // told the car counts only once it was registered.
                BandAufHaupt("Bau-Rennen", name + " (" + kennzeichen + ") zählt für das Rennen – restaurieren und abliefern.");
            }
            catch (Exception e)
            {
                MelonLogger.Warning($"Bau-Rennen #{id}: Fund nicht gemeldet - {e.Message}");
            }
        }));
    }

    /// <summary>Geschaffte Etappe melden; das Ergebnis geht immer an die Etappen zurueck.</summary>
    public static void BauRennenEtappeMelden(long id, string kennzeichen, string etappe, string schluessel)
    {
        System.Threading.Tasks.Task.Run((async () =>
        {
            // ok starts false and becomes true only after the server call returns. An early return
            // or an exception therefore reports failure.
            bool ok = false;
            try
            {
                Login login = await Anmeldung();
                if (login.Token == null) return;
                await Api.BauRennenEtappe(login.Token, id, kennzeichen, etappe);
                ok = true;
                MelonLogger.Msg($"Bau-Rennen #{id}: Etappe {etappe} an {kennzeichen} gemeldet");
                BandAufHaupt("Bau-Rennen – Etappe geschafft", Etappen.Name(etappe) + " zerlegt ✓ – jetzt wieder zusammenbauen.");
            }
            catch (Exception e)
            {
                MelonLogger.Warning($"Bau-Rennen #{id}: Etappe {etappe} nicht gemeldet - {e.Message}");
            }
            finally
            {
                // The finally block always tells Etappen the result for this key, even when no
                // login was available, so the stage tracker never waits for an answer that never
                // comes.
                Mod.AufHaupt((() => { Etappen.Melden(schluessel, ok); return 0; }));
            }
        }));
    }

    /// <summary>
    /// Bauauftrag aus der Liste annehmen: bauen, in die Werkstatt stellen,
    /// dann Pruefen.
    /// </summary>
    public static void BauauftragAnnehmen(BauauftragInfo b)
    {
        // Accepting has no local check beyond the login. The server call's result is not
        // inspected, and the message and refresh follow once it completes.
        System.Threading.Tasks.Task.Run((() => Einzeln("Annehmen", async delegate
        {
            Login login = await Anmeldung();
            if (login.Token == null)
            {
                Meldung = login.Fehlt;
            }
            else
            {
                await Api.BauauftragAnnehmen(login.Token, b.Id);
                Meldung = "Bauauftrag angenommen: " + b.Titel + " für " + b.Auftraggeber + ". Bauen, in die Werkstatt stellen, dann \"Prüfen\".";
                await Aktualisieren(login.Token);
            }
        })));
    }

    /// <summary>Bauauftrag zurueckgeben.</summary>
    public static void BauauftragZurueckgeben(BauauftragInfo b)
    {
        // Same flow as accepting: login, server call, message, then refresh so the order
        // disappears from the player's list.
        System.Threading.Tasks.Task.Run((() => Einzeln("Zurueckgeben", async delegate
        {
            Login login = await Anmeldung();
            if (login.Token == null)
            {
                Meldung = login.Fehlt;
            }
            else
            {
                await Api.BauauftragZurueckgeben(login.Token, b.Id);
                Meldung = "Bauauftrag zurückgegeben: " + b.Titel + ".";
                await Aktualisieren(login.Token);
            }
        })));
    }

    /// <summary>
    /// Bauwerte des Autos aus dem Spiel - nur aus der Werkstatt: dort kennt
    /// der Mod den Verkaufswert.
    /// null bei Fehler - dann steht die Meldung im Tab.
    /// </summary>
    private static async Task<Dictionary<string, object>> BauWerte(TeilInfo auto, bool still = false)
    {
        // Every failure returns null and leaves its reason in Meldung, which the visible callers
        // show. The silent check discards it. The order matters: workshop first, then the bay,
        // then the sale value, then the build values.
        if (!(await Mod.AufHaupt((() => Spiel.InWerkstatt)))) { Meldung = "Das geht nur in der Werkstatt."; return null; }
        // Only a car on a workshop bay is accepted, because the sale value is read from its bay
        // (Stellplatz).
        if (!auto.AufStellplatz)
        {
            Meldung = "Das Auto muss in der Werkstatt stehen - nur dort kennt der Mod den Verkaufswert.";
            return null;
        }
        // The still flag is passed through to VerkaufswertLesen; the silent check sets it.
        Spiel.Verkaufswert wert = await Mod.AufHaupt(() => Spiel.VerkaufswertLesen(auto.Stellplatz, still));
        if (wert == null) { Meldung = "Den Verkaufswert konnte der Mod nicht lesen."; return null; }
        Spiel.BauWerte bw = await Mod.AufHaupt(() => Spiel.BauWerteLesen(auto.Stellplatz));
        if (bw.Fehler != null) { Meldung = bw.Fehler; return null; }

        // The car data is merged last and overwrites equal keys from the values above.
        // AutoDaten reads car-park slots; a car on a workshop bay (its Uid is the bay) adds none.
        Dictionary<string, object> daten = await Mod.AufHaupt((() => auto.AufStellplatz ? new Dictionary<string, object>() : AutoDaten((int)auto.Uid)));
        // Both condition values are clamped to 0..1 and rounded to four places, e.g. 1.03 becomes
        // 1 and 0.87654 becomes 0.8765. Area values are rounded the same way but not clamped.
        var werte = new Dictionary<string, object>
        {
            ["teil_id"] = auto.Id,
            ["wert"] = wert.Wert,
            ["zustand_mechanik"] = Math.Round(Math.Max(0f, Math.Min(1f, wert.Mechanik)), 4),
            ["zustand_karosserie"] = Math.Round(Math.Max(0f, Math.Min(1f, wert.Karosserie)), 4),
            ["bereiche"] = bw.Bereiche.ToDictionary((KeyValuePair<string, float> x) => x.Key,
                                                    (KeyValuePair<string, float> x) => Math.Round(x.Value, 4)),
            ["teile_aus"] = bw.TeileAus,
            ["tuning"] = wert.Tuning,
            ["motor"] = bw.Motor ?? "",
            ["kennzeichen"] = auto.Kennzeichen ?? "",
        };
        // Car-data entries are written last, so any key they share with the values above replaces
        // it.
        foreach (KeyValuePair<string, object> d in daten)
            werte[d.Key] = d.Value;
        return werte;
    }

    /// <summary>Bauauftrag pruefen: Wunsch-Liste abgleichen.</summary>
    public static void BauauftragPruefen(BauauftragInfo b, TeilInfo auto)
    {
        System.Threading.Tasks.Task.Run((() => Einzeln("Pruefen", async delegate
        {
            Login login = await Anmeldung();
            if (login.Token == null) { Meldung = login.Fehlt; }
            else
            {
                // A null result means BauWerte already wrote the reason into Meldung, so nothing
                // more is done.
                Dictionary<string, object> werte = await BauWerte(auto);
                if (werte != null)
                {
                    BauPruefung p = await Api.BauauftragPruefen(login.Token, b.Id, werte);
                    // A new dictionary is built and the reference swapped instead of changing the
                    // shared one, so code still reading the old instance never sees it change
                    // mid-read. The result is stored under the order id together with a text for
                    // the checked car.
                    BauPruefungen = new Dictionary<string, BauPruefung>(BauPruefungen) { [b.Id] = p };
                    BauGeprueftesAuto = new Dictionary<string, string>(BauGeprueftesAuto) { [b.Id] = BauAutoText(auto) };
                    // Wishes whose Erfuellt is null count as open, just like false; only an
                    // explicit true counts as met.
                    int offen = p.Wuensche.Count((BauWunsch w) => w.Erfuellt != true);
                    Meldung = p.Erfuellt ? auto.Name + ": alle Wünsche erfüllt - du kannst abliefern."
                        : auto.Name + ": " + offen + " " + (offen == 1 ? "Wunsch" : "Wünsche") + " noch nicht erfüllt.";
                }
            }
        })));
    }

    /// <summary>Stille Pruefung im Aufgaben-Tab.</summary>
    public static void BauauftragStillPruefen(BauauftragInfo b, TeilInfo auto)
    {
        // Skips when a silent check is already running or Beschaeftigt is set, so repeated calls
        // from the task tab do not pile up requests. The flag is cleared in finally, even on early
        // returns and errors.
        if (stillPrueft || Beschaeftigt) return;
        stillPrueft = true;
        System.Threading.Tasks.Task.Run((async () =>
        {
            try
            {
                Login login = await Anmeldung();
                if (login.Token == null) return;
                // Runs with still set. A failure reason BauWerte writes to Meldung is not shown,
                // because this path returns without a message.
                Dictionary<string, object> werte = await BauWerte(auto, still: true);
                if (werte == null) return;
                BauPruefung p = await Api.BauauftragPruefen(login.Token, b.Id, werte);
                BauPruefungen = new Dictionary<string, BauPruefung>(BauPruefungen) { [b.Id] = p };
                BauGeprueftesAuto = new Dictionary<string, string>(BauGeprueftesAuto) { [b.Id] = BauAutoText(auto) };
                // Tells the task tab the check for this order id is done. This happens only on
                // success; errors are only logged.
                Oberflaeche.AufgabenGeprueft(b.Id);
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Aufgabenliste: Prüfen ging nicht - " + e.Message);
            }
            finally
            {
                stillPrueft = false;
            }
        }));
    }

    /// <summary>
    /// Bauauftrag abliefern: erst pruefen, dann ins Parkhaus stellen, beim
    /// Server abliefern und das Auto abgeben.
    /// </summary>
    public static void BauauftragAbliefern(BauauftragInfo b, TeilInfo auto)
    {
        // Delivery runs in strict order: a fresh check, a move to the car park, reading the car
        // data, the server delivery, handing the car over with a save, and finally the trade
        // result. Any step that fails stops before the car is handed over.
        System.Threading.Tasks.Task.Run((() => Einzeln("Abliefern", async delegate
        {
            Login login = await Anmeldung();
            string token = login.Token;
            if (token == null) { Meldung = login.Fehlt; }
            else if (string.IsNullOrEmpty(auto.Kennzeichen))
            {
                // A car without a factory plate is refused up front, because the plate is later
                // used to release the car-park reservation.
                Meldung = "Das Auto hat kein Werkskennzeichen - abliefern geht nicht.";
            }
            else
            {
                Dictionary<string, object> werte = await BauWerte(auto);
                if (werte != null)
                {
                    // The server is asked again even if an earlier check passed, so a delivery is
                    // never sent on a stale result. This check result is also stored for the tab.
                    BauPruefung probe = await Api.BauauftragPruefen(token, b.Id, werte);
                    BauPruefungen = new Dictionary<string, BauPruefung>(BauPruefungen) { [b.Id] = probe };
                    BauGeprueftesAuto = new Dictionary<string, string>(BauGeprueftesAuto) { [b.Id] = BauAutoText(auto) };
                    if (!probe.Erfuellt)
                    {
                        Meldung = auto.Name + ": noch nicht alle Wünsche erfüllt - nichts abgeliefert."; }
                    else
                    {
                        // InsParkhaus moves the car from the bay to the car park. A negative slot
                        // means it failed, and the given text is used for that case.
                        int platz = await InsParkhaus(auto.Stellplatz, auto.Id, "nichts abgeliefert");
                        if (platz >= 0)
                        {
                        Dictionary<string, object> daten = await Mod.AufHaupt((() => AutoDaten(platz)));
                        if (daten == null) { Meldung = "Auto nicht gefunden - nichts abgeliefert."; }
                        else
                        {
                            // Counts the parts still removed on the car in its new car-park slot.
                            // If the slot is not in the overview, this is 0.
                            int nochTeile = await Mod.AufHaupt((() => Spiel.ParkhausUebersicht().FirstOrDefault((Spiel.ParkhausAuto e) => e.Platz == platz)?.TeileAus ?? 0));
                            // Build values overwrite the matching car-data keys, except teil_id,
                            // which stays as AutoDaten gave it. The parts-off count is then
                            // replaced with the car-park figure.
                            foreach (KeyValuePair<string, object> w in werte)
                                if (w.Key != "teil_id") daten[w.Key] = w.Value;
                            daten["teile_aus"] = nochTeile;
                            BauauftragInfo geliefert;
                            try
                            {
                                geliefert = await Api.BauauftragAbliefern(token, b.Id, daten);
                            }
                            catch (ApiFehler e) when (e.Status == 422)
                            {
                                Meldung = e.Message + " - nichts abgeliefert, " + auto.Name + " steht jetzt im Parkhaus.";
                                return;
                            }
                            // Name and plate are taken into locals before the car is handed over,
                            // for use in the main-thread block below.
                            string autoname = (string)daten["name"]; string kz = auto.Kennzeichen;
                            bool weg = await AutoAbgeben(geliefert.TauschId, platz, "bauauftrag-vor-speichern");
                            // The trade is closed as "abgegeben" when the hand-over worked and as
                            // "abbrechen" otherwise. Either way it is then removed from Offen.
                            await Api.Aktion(token, geliefert.TauschId, weg ? "abgegeben" : "abbrechen");
                            Offen.Entfernen(geliefert.TauschId);
                            if (weg)
                            {
                                // Runs on the main thread: it releases the car-park reservation
                                // for the plate, shows the game hint and stops the race clock for
                                // this order id.
                                await Mod.AufHaupt((() => { ParkhausReserve.AutoWeg(kz, "abgeliefert"); Spiel.Hinweis("Abgeliefert", autoname); Oberflaeche.RennuhrAnhalten(b.Id); return 0; }));
                                Meldung = autoname + " an " + b.Auftraggeber + " abgeliefert - der Lohn kommt gleich.";
                                await AbgleichIntern(login);
                            }
                            else Meldung = "Speichern ging nicht - nichts abgeliefert, das Auto steht im Parkhaus.";
                            }
                        }
                    }
                }
            }
        })));
    }

    private static void BandAufHaupt(string titel, string text)
    {
        // Queues the banner onto the main thread without waiting, so background tasks can call it
        // directly.
        Mod.AufHaupt((() => { Oberflaeche.Band(titel, text, 8.0f); return 0; }));
    }
    public static DateTime ZeitUtc(string s)
    {
        // Parses with invariant culture, treats values without a zone as UTC and returns UTC. Text
        // that cannot be parsed gives DateTime.MinValue instead of throwing.
        return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime t) ? t : DateTime.MinValue;
    }

    /// <summary>Pool-Auto nehmen.</summary>
    public static void PoolNehmen(PoolAutoInfo p)
    {
        // Taking a pool car is a single server action. Its message says the car is reserved and
        // paid, and then the full sync runs.
        System.Threading.Tasks.Task.Run((() => Einzeln("Nehmen", async delegate
        {
            Login login = await Anmeldung();
            if (login.Token == null)
            {
                Meldung = login.Fehlt;
            }
            else
            {
                await Api.PoolAktion(login.Token, p.Id, "nehmen");
                Meldung = p.Autoname + " reserviert und abgebucht.";
                await AbgleichIntern(login);
            }
        })));
    }

    /// <summary>
    /// zurueckziehen: das Auto kommt aus dem Pool zurueck. zurueckholen: das
    /// Auto wird wieder frei, die Kopie beim Fahrer verschwindet.
    /// </summary>
    public static void PoolAktion(PoolAutoInfo p, string aktion)
    {
        // The action name is passed unchanged to the server. Any name other than the two known
        // ones gets a generic "aktion: name" message.
        System.Threading.Tasks.Task.Run((() => Einzeln(aktion, async delegate
        {
            Login login = await Anmeldung();
            if (login.Token == null)
            {
                Meldung = login.Fehlt;
            }
            else
            {
                await Api.PoolAktion(login.Token, p.Id, aktion);
                string text = aktion == "zurueckziehen" ? p.Autoname + " kommt aus dem Pool zu dir zurück."
                    : aktion == "zurueckholen" ? p.Autoname + " ist wieder frei - bei " + p.Fahrer + " verschwindet die Kopie."
                    : aktion + ": " + p.Autoname;
                Meldung = text;
                await AbgleichIntern(login);
            }
        })));
    }

    /// <summary>
    /// Pool-Auto zurueckgeben: nur in der Werkstatt. Erst die Kopie aus dem
    /// Spiel holen, dann beim Server melden.
    /// </summary>
    public static void PoolZurueckgeben(PoolAutoInfo p)
    {
        // Requires the workshop. The server is told about the return only when PoolKopieWeg
        // succeeded, but the sync runs in every case that gets past the workshop check.
        System.Threading.Tasks.Task.Run((() => Einzeln("Zurueckgeben", async delegate
        {
            Login login = await Anmeldung();
            if (login.Token == null)
            {
                Meldung = login.Fehlt;
                return;
            }
            if (!(await Mod.AufHaupt((() => Spiel.InWerkstatt))))
            {
                Meldung = "Das geht nur in der Werkstatt.";
                return;
            }
            if (await PoolKopieWeg(p, "Zurueckgegeben"))
            {
                await Api.PoolAktion(login.Token, p.Id, "zurueckgeben");
            }
            await AbgleichIntern(login);
        })));
    }

    /// <summary>
    /// Die Pool-Kopie aus dem Spiel holen und abrechnen. Gilt fuers
    /// Zurueckgeben und fuer die Rueckgabe nach der Strecke.
    /// </summary>
    private static async Task<bool> PoolKopieWeg(PoolAutoInfo p, string was)
    {
        // The car is matched by part id and factory plate against the pool car.
        TeilInfo auto = await Mod.AufHaupt((() => Spiel.Teile().FirstOrDefault((TeilInfo a) => a.Art == "car"
                                   && a.Id == p.Auto?.TeilId && !string.IsNullOrEmpty(a.Kennzeichen) && a.Kennzeichen == p.Auto?.Kennzeichen)));
        // The remembered state for this pool id; it may be null, which is logged below as unknown
        // missing parts.
        Poolstand.Eintrag stand = Poolstand.Von(p.Id);
        string hinweis = "";
        // Three cases: the copy is still in the game, a return was already begun earlier, or the
        // car is gone but unbilled (for example sold). A null stand with no car falls through with
        // nothing billed.
        if (auto != null)
        {
            int platz;
            // A car on a workshop bay is moved to the car park first. A car already in the car
            // park uses its Uid as the slot.
            if (auto.AufStellplatz)
            {
                platz = await InsParkhaus(auto.Stellplatz, auto.Id, "später nochmals");
            }
            else
            {
                platz = (int)auto.Uid;
            }
            if (platz < 0)
            {
                return false;
            }
            // Compares installed parts and conditions in the slot with the remembered state,
            // giving the missing items to bill.
            List<Abrechnung.Posten> fehlt = await Mod.AufHaupt((() => Poolstand.Pruefen(p.Id, Spiel.EingebautImParkhaus(platz), Spiel.ZustaendeImParkhaus(platz))));
            if (stand == null) MelonLogger.Msg("Pool: " + p.Autoname + " - kein gemerkter Stand, Fehlteile unbekannt.");
            // The missing list is recorded before the car is removed, so a return interrupted
            // after this point can be finished later by the "Begonnen" branch.
            Poolstand.RueckgabeBeginnt(p.Id, fehlt);
            // Removes the car and saves at once. If no car comes back, this fails; if saving
            // fails, the car is put back into the same slot, so the game never loses the car
            // without a save.
            bool gesichert = await Mod.AufHaupt((() => { NewCarData g = Spiel.AutoNehmen(platz); if (g == null) return false; if (Spiel.Speichern()) return true; Spiel.AutoSetzen(platz, g); return false; }));
            if (!gesichert)
            {
                // Undoes the started return so the next attempt starts fresh.
                Poolstand.RueckgabeAbgebrochen(p.Id);
                Meldung = "Speichern ging nicht - das Pool-Auto bleibt noch hier.";
                return false;
            }
            Spiel.Absturzpunkt("pool-nach-herausnehmen");
            hinweis = await AbrechnenPool(fehlt);
            Poolstand.Abgerechnet(p.Id);
        }
        else if (stand?.Begonnen != null)
        {
            // Eine Rueckgabe war schon begonnen: sie wird hier abgeschlossen.
            MelonLogger.Msg("Pool: " + p.Autoname + " - Rueckgabe war schon begonnen, wird abgeschlossen.");
            // Finishes a begun return using the recorded missing list. It bills only if billing
            // had not been marked done yet, so the bill is not charged twice.
            if (!stand.Abgerechnet) { hinweis = await AbrechnenPool(stand.Begonnen); Poolstand.Abgerechnet(p.Id); }
        }
        else if (stand != null && !stand.Abgerechnet)
        {
            if (stand.Verkauft.HasValue || stand.Wert > 0)
            {
                // Charges the larger of sale price and stored value, e.g. sold for 12000 with
                // value 9000 gives 12000, and not sold with value 9000 gives 9000. The main-thread
                // block marks it billed and saves.
                long betrag = Math.Max(stand.Verkauft.GetValueOrDefault(), stand.Wert);
                hinweis = await Mod.AufHaupt((() => { Spiel.GeldBuchen(-(int)betrag, "tausch", "Pool-Auto " + p.Autoname + " verkauft"); Poolstand.Abgerechnet(p.Id); Spiel.Speichern(); return " " + TauschInfo.Geld(betrag) + " abgezogen."; }));
                MelonLogger.Msg($"Pool: {p.Autoname} verkauft (Erloes {stand.Verkauft?.ToString() ?? "?"}, Wert {stand.Wert}) - {betrag} CR abgezogen.");
            }
        }
        // The remembered state is dropped on every path that gets here, including one with neither
        // a car nor a state.
        Poolstand.Vergessen(p.Id);
        string text = was + ": " + p.Autoname + " ist wieder im Pool." + hinweis;
        Meldung = text;
        MelonLogger.Msg("Pool: " + p.Autoname + " (" + p.Auto?.Kennzeichen + ") " + (auto != null ? "aus dem Spiel genommen" : "war nicht mehr da") + ".");
        // Save once more on the main thread, so the bill and the dropped state are in the save.
        await Mod.AufHaupt((() => { Spiel.Speichern(); return 0; }));
        // true means the copy is handled on this side. Callers use it to tell the server the car
        // is back.
        return true;
    }

    /// <summary>
    /// Eigene Pool-Autos unterwegs zurueckgeben: nach der Strecke, wenn der
    /// Tag um ist oder wenn sie verkauft sind. true, wenn eines zurueckging.
    /// </summary>
    private static async Task<bool> PoolNachDerStrecke(string token)
    {
        bool etwas = false;
        // Only the player's own cars that are out driving and whose copy has arrived are looked
        // at. ToList takes a snapshot, because returns can change the pool during the loop.
        foreach (PoolAutoInfo p in Pool.Autos.Where((PoolAutoInfo a) => a.Status == "unterwegs" && a.Fahrer == Spielername && a.KopieAngekommen).ToList())
        {
            bool verkauft = Poolstand.IstVerkauft(p.Id);
            if (StreckeBefahren || p.Faellig || verkauft)
            {
                // A sale wins for the message, then a driven track, then the day ending; e.g. a
                // car both sold and past due is reported as "Verkauft".
                if (await PoolKopieWeg(p, verkauft ? "Verkauft" : StreckeBefahren ? "Nach der Strecke" : "Der Tag ist um"))
                {
                    await Api.PoolAktion(token, p.Id, "zurueckgeben");
                    etwas = true;
                }
            }
        }
        // The track flag is cleared after one pass, whether or not any car went back, so a later
        // call needs a new drive to trigger track returns.
        StreckeBefahren = false;
        return etwas;
    }
}
