/*
 * Keeps the local game and the server in step during one sync pass. Aktualisieren loads the server
 * state into the shared static fields of Tausch; most optional sections fall back to an empty
 * object on a 404 and keep their previous value on any other error. AbgleichKern first calls it,
 * then, only while in the workshop, settles the offers and purchases that Offen still tracks
 * against the save state. It also delivers pending items, removes resolved orders, loans and pool
 * cars, reports Autodoktor data and runs the probes set in Konfig, then reloads once more if
 * anything changed. Game calls go through Mod.AufHaupt, and AbgleichIntern times each pass for
 * Diagnose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using MelonLoader;
using UnityEngine;

namespace CMS21_Multiplayer
{
    static partial class Tausch
    {
        /// <summary>
        /// Reloads every server section in a fixed order and writes the results into the shared
        /// fields used by the rest of the sync. The settings, identity, inbox, outbox and market
        /// come first because later steps depend on them: the Funktionen checks gate sections, and
        /// Spielername filters pool cars. Failures from Ich, Eingang, Ausgang, Markt and
        /// Zustellungen-free calls like these four have no handler here, so they abort the whole
        /// refresh and reach the caller.
        /// </summary>
        private static async Task Aktualisieren(string token)
        {
            // A leftover start message is cleared so a newer status can take its place; any other
            // message is kept.
            if (IstStartmeldung(Meldung))
                Meldung = "";

            try
            {
                var b = await Api.Einstellungen(token);
                if (b != null)
                {
                    Einstellungen = b;
                    // Lists only the functions that are switched off (value false), so a log line
                    // with no "aus=" part means none are disabled or the map was null.
                    string aus = b.Funktionen == null
                        ? ""
                        : " aus=" + string.Join(",", b.Funktionen.Where(f => !f.Value).Select(f => f.Key));
                    MelonLogger.Msg(
                        $"Einstellungen: Autos={b.DarfAutos} Geld={b.DarfGeld} " +
                        "Limit=" + (b.GeldLimitTag.HasValue ? b.GeldLimitTag.Value.ToString() : "-") + " " +
                        $"heute={b.GeldHeute} Grösse={b.FensterGroesse} Takt={b.AbgleichTakt} " +
                        $"Einsatz={b.RennenEinsatzMax} Verschleiss={b.Verschleiss}" + aus);
                }
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Einstellungen nicht lesbar: " + e.Message);
            }

            var ich = await Api.Ich(token);
            Spielername = ich.Name;
            Mitspieler = ich.Mitspieler ?? new List<string>();
            Selten = ich.Selten ?? new List<string>();
            Ohne = ich.Ohne;
            await OnlineMelden(ich.Online);

            // These three calls have no try block, so one failing call stops the refresh before
            // any later section is loaded.
            Eingang = await Api.Eingang(token);
            Ausgang = await Api.Ausgang(token);
            Markt = await Api.Markt(token);

            try
            {
                // A 404 is treated as the server not offering this section and yields an empty
                // object; other exceptions propagate.
                Auftraege = await Api.Auftraege(token) ?? new AuftraegeInfo();
            }
            catch (ApiFehler e) when (e.Status == 404)
            {
                Auftraege = new AuftraegeInfo();
            }

            // leihenGeladen becomes true only after a successful load, so both a 404 and any other
            // error leave it false even though a 404 still sets an empty LeihenInfo.
            leihenGeladen = false;
            try
            {
                Leihen = await Api.Leihen(token) ?? new LeihenInfo();
                leihenGeladen = true;
            }
            catch (ApiFehler e) when (e.Status == 404)
            {
                Leihen = new LeihenInfo();
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Leihgaben: " + e.Message);
            }

            try
            {
                Faelle = await Api.Faelle(token) ?? new FaelleInfo();
                // The current Autodoktor case is the first accepted case whose status is
                // "in_arbeit", or null when there is none.
                Autodoktor.Aktuell = Faelle.Angenommen.FirstOrDefault(f => f.Status == "in_arbeit");
            }
            catch (ApiFehler e) when (e.Status == 404)
            {
                Faelle = new FaelleInfo();
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Faelle: " + e.Message);
            }

            // With the add-on off the section is replaced by an empty object instead of keeping
            // stale data from an earlier refresh.
            if (!Funktionen.AddonAn("auktion"))
            {
                Auktionen = new AuktionenInfo();
            }
            else
            {
                try
                {
                    AuktionenMelden(await Api.Auktionen(token) ?? new AuktionenInfo());
                }
                catch (ApiFehler e) when (e.Status == 404)
                {
                    Auktionen = new AuktionenInfo();
                }
                catch (Exception e)
                {
                    MelonLogger.Warning("Auktionen: " + e.Message);
                }
            }

            if (!Funktionen.AddonAn("bauauftraege"))
            {
                Bauauftraege = new BauauftraegeInfo();
            }
            else
            {
                try
                {
                    BauauftraegeMelden(await Api.Bauauftraege(token) ?? new BauauftraegeInfo());
                }
                catch (ApiFehler e) when (e.Status == 404)
                {
                    Bauauftraege = new BauauftraegeInfo();
                }
                catch (Exception e)
                {
                    MelonLogger.Warning("Bauauftraege: " + e.Message);
                }
            }

            try
            {
                FilialenMelden(await Api.Filialen(token) ?? new FilialenInfo());
            }
            catch (ApiFehler e) when (e.Status == 404)
            {
                Filialen = new FilialenInfo();
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Filialen: " + e.Message);
            }

            await BoerseLaden(token);
            await SchrottLaden(token);

            if (!Funktionen.AddonAn("bauauftraege"))
            {
                BauRennenStand = new BauRennenListe();
            }
            else
            {
                try
                {
                    BauRennenMelden(await Api.BauRennen(token) ?? new BauRennenListe());
                }
                catch (ApiFehler e) when (e.Status == 404)
                {
                    BauRennenStand = new BauRennenListe();
                }
                catch (Exception e)
                {
                    MelonLogger.Warning("Bau-Rennen: " + e.Message);
                }
            }

            try
            {
                Pool = await Api.Pool(token) ?? new PoolInfo();
                // Ids are only added, never removed here, so meinePoolIds keeps ids of own pool
                // cars gathered over every refresh.
                foreach (var auto in Pool.Autos.Where(a => a.Besitzer == Spielername))
                    meinePoolIds.Add(auto.Id);
            }
            catch (ApiFehler e) when (e.Status == 404)
            {
                Pool = new PoolInfo();
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Pool: " + e.Message);
            }

            if (!Funktionen.An("regal"))
            {
                Wuensche = new WuenscheInfo();
            }
            else
            {
                try
                {
                    Wuensche = await Api.Wuensche(token) ?? new WuenscheInfo();
                }
                catch (ApiFehler e) when (e.Status == 404)
                {
                    Wuensche = new WuenscheInfo();
                }
                catch (Exception e)
                {
                    MelonLogger.Warning("Wunschliste: " + e.Message);
                }
            }

            if (!Funktionen.An("schilder"))
            {
                Schilder.Meine = new List<SchildInfo>();
            }
            else
            {
                try
                {
                    // A null response or a null Schilder list both become an empty list.
                    Schilder.Meine = (await Api.Schilder(token))?.Schilder ?? new List<SchildInfo>();
                }
                catch (ApiFehler e) when (e.Status == 404)
                {
                    Schilder.Meine = new List<SchildInfo>();
                }
                catch (Exception e)
                {
                    MelonLogger.Warning("Schilder: " + e.Message);
                }

                try
                {
                    // The templates are read on the main thread; a null result means there is
                    // nothing to report and the call is skipped.
                    var vorlagen = await Mod.AufHaupt<List<Dictionary<string, string>>>(() => Schilder.VorlagenLesen());
                    if (vorlagen != null)
                    {
                        await Api.SchildVorlagen(token, vorlagen);
                        Schilder.VorlagenGemeldet();
                        MelonLogger.Msg($"Schilder: {vorlagen.Count} Vorlagen ans Web gemeldet");
                    }
                }
                catch (ApiFehler e) when (e.Status == 404)
                {
                    // A 404 still marks the templates as reported, so a server without this
                    // endpoint is not asked again by code that checks that state.
                    Schilder.VorlagenGemeldet();
                }
                catch (Exception e)
                {
                    MelonLogger.Warning("Schild-Vorlagen: " + e.Message);
                }
            }

            await Tick(token);

            if (Funktionen.An("rennen"))
            {
                await BestenlistenLaden(token);
                await Pokal.Laden(token);
                await HerausforderungenLaden(token);
            }

            if (Funktionen.An("geld"))
            {
                try
                {
                    // Unlike most sections, a 404 here leaves the previous Konten value in place
                    // instead of resetting it.
                    Konten = await Api.Konten(token) ?? new KontenInfo();
                }
                catch (ApiFehler e) when (e.Status == 404)
                {
                }
                catch (Exception e)
                {
                    MelonLogger.Warning("Konten: " + e.Message);
                }
            }

            try
            {
                // As with Konten, a 404 keeps the previous wear state; only a successful call
                // replaces it.
                Verschleiss.Stand = await Api.Verschleiss(token) ?? new VerschleissInfo();
            }
            catch (ApiFehler e) when (e.Status == 404)
            {
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Verschleiss: " + e.Message);
            }
        }

        /// <summary>
        /// Loads the track list and the leaderboards for the current track: rounds 0 selects one
        /// board, and Rennstrecke.RennRunden selects the race board. A 404 on the track list or the
        /// VMax board is ignored, while any other error ends the whole method with one warning,
        /// leaving the boards that were not reached at their old values.
        /// </summary>
        public static async Task BestenlistenLaden(string token)
        {
            try
            {
                try
                {
                    Strecken = await Api.Strecken(token) ?? new List<StreckeInfo>();
                }
                catch (ApiFehler e) when (e.Status == 404)
                {
                }

                Bestenliste = await Api.Bestenliste(token, Rennstrecke.Strecke, 0) ?? new List<BestenlistenEintrag>();
                BestenlisteRennen = await Api.Bestenliste(token, Rennstrecke.Strecke, Rennstrecke.RennRunden) ?? new List<BestenlistenEintrag>();

                if (Rennstrecke.Strecke == "SpeedTrack")
                {
                    try
                    {
                        // Only the SpeedTrack has a VMax board; on other tracks VMaxListe is not
                        // touched.
                        VMaxListe = await Api.VMaxBestenliste(token, "SpeedTrack") ?? new List<VMaxEintrag>();
                    }
                    catch (ApiFehler e) when (e.Status == 404)
                    {
                    }
                }
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Bestenliste: " + e.Message);
            }
        }

        /// <summary>
        /// Measures one sync pass and reports its duration in milliseconds and whether it
        /// completed; the finally block reports even when AbgleichKern throws, and the exception
        /// still propagates.
        /// </summary>
        private static async Task AbgleichIntern(Login login)
        {
            var uhr = System.Diagnostics.Stopwatch.StartNew();
            bool ok = false;
            try
            {
                await AbgleichKern(login);
                ok = true;
            }
            finally
            {
                Diagnose.Abgleich(uhr.Elapsed.TotalMilliseconds, ok);
            }
        }

        /// <summary>
        /// Runs one full sync pass, as described in the overview; geaendert collects whether any
        /// step changed server or game state, so the refresh at the end runs at most once per pass.
        /// </summary>
        private static async Task AbgleichKern(Login login)
        {
            string token = login.Token;
            await Aktualisieren(token);
            // Outside the workshop only the refresh happens; none of the settling steps below
            // touch the game.
            if (!await Mod.AufHaupt<bool>(() => Spiel.InWerkstatt))
                return;

            bool geaendert = false;

            // An outgoing offer still "reserviert" after a refresh is hanging; it is closed as
            // handed over when the item is provably gone, otherwise it is cancelled.
            foreach (var t in Ausgang.Where(x => x.Status == "reserviert"))
            {
                bool weg;
                if (t.IstGeld)
                {
                    // For money, the offer counts as handed over only if Offen noted a uid and the
                    // game was saved since that uid, so an unsaved payout is cancelled.
                    var uid = Offen.Uid(t.Id);
                    weg = uid.HasValue && Spiel.GespeichertSeit(login.Profil, uid.Value);
                }
                else if (t.IstAuto)
                {
                    // For a car, Offen stores the slot number; the car is gone when a slot was
                    // noted and the car with the offer's TeilId no longer stands on it.
                    var platz = Offen.Uid(t.Id);
                    weg = platz.HasValue
                          && !await Mod.AufHaupt<bool>(() => Spiel.AutoStehtAuf((int)platz.Value, t.TeilId));
                }
                else
                {
                    // Part offers without a source uid cannot be checked and stay untouched for a
                    // later pass.
                    if (!t.QuelleUid.HasValue)
                        continue;
                    var notiert = Offen.Uid(t.Id);
                    bool da = await Mod.AufHaupt<bool>(() => Spiel.Hat(t.QuelleUid.Value));
                    // A part counts as handed over only when it is missing from the game and a
                    // save happened after the noted uid; missing but unsaved still means cancel.
                    weg = !da && notiert.HasValue && Spiel.GespeichertSeit(login.Profil, notiert.Value);
                }

                // Each processed offer is removed from Offen after reporting, so it is not
                // evaluated again.
                await Api.Aktion(token, t.Id, weg ? "abgegeben" : "abbrechen");
                Offen.Entfernen(t.Id);
                geaendert = true;
                MelonLogger.Msg("Haengendes Angebot " + t.Anzeige + ": " + (weg ? "abgegeben" : "abgebrochen"));
            }

            // The snapshot via ToList keeps the loop independent of Eingang while payments are
            // retried.
            foreach (var t in Eingang.Where(x => x.Status == "angenommen" && x.Verkauf).ToList())
            {
                var uid = Offen.Uid(t.Id);
                // Same rule as for money offers: paid means a uid was noted and the game was saved
                // after it.
                bool bezahlt = uid.HasValue && Spiel.GespeichertSeit(login.Profil, uid.Value);
                geaendert = true;
                if (bezahlt)
                {
                    await Api.Aktion(token, t.Id, "bezahlt");
                    Offen.Entfernen(t.Id);
                    MelonLogger.Msg("Haengender Kauf " + t.Anzeige + ": war bezahlt, nachgemeldet.");
                }
                else
                {
                    // The stale Offen entry is dropped before Bezahlen so the retry starts without
                    // the old uid.
                    Offen.Entfernen(t.Id);
                    MelonLogger.Msg("Haengender Kauf " + t.Anzeige + ": nicht bezahlt, neuer Versuch.");
                    await Bezahlen(login, t);
                }
            }

            // With deliveries waiting they are handed to Zustellen; with none left, Stockt is
            // reset, and that reset alone does not mark the pass as changed.
            var zustellungen = await Api.Zustellungen(token);
            if (zustellungen.Count > 0)
            {
                await Zustellen(login, zustellungen);
                geaendert = true;
            }
            else if (Stockt.Count > 0)
            {
                Stockt = new Dictionary<string, string>();
            }

            // The flag is taken before AufgeloesteAbgeben runs, because that call works through
            // the same Entfernen entries.
            if (Auftraege.Angenommen.Any(x => x.Entfernen))
                geaendert = true;
            await AufgeloesteAbgeben(token);

            if (Leihen.Geliehen.Any(x => x.Entfernen))
                geaendert = true;
            await LeihgabenEntfernen(token);

            if (Spiel.InWerkstatt && await LeiheAusgleichen(token))
                geaendert = true;

            if (Pool.Entfernen.Count > 0)
            {
                await PoolEntfernen(token);
                geaendert = true;
            }

            if (Spiel.InWerkstatt && Funktionen.An("autodoktoren"))
            {
                // Parts lists are gathered on the main thread and reported one by one, so one
                // failed report is logged and does not stop the others.
                var listen = await Mod.AufHaupt<List<Autodoktor.Teileliste>>(Autodoktor.TeilelistenSammeln);
                foreach (var liste in listen)
                {
                    try
                    {
                        await Api.TeilelisteMelden(token, liste);
                        MelonLogger.Msg($"Autodoktor: Teileliste {liste.Modell} ({liste.CarFile}#{liste.Config}) gemeldet, {liste.Teile.Count} Plaetze.");
                    }
                    catch (Exception e)
                    {
                        MelonLogger.Warning("Autodoktor: Teileliste " + liste.CarFile + " nicht gemeldet - " + e.Message);
                    }
                }
            }

            await FallErgebnisMelden(login);

            // New case data is fed in only while a case is in progress and nothing is still
            // pending from Autodoktor.
            if (Spiel.InWerkstatt && Autodoktor.Aktuell != null && Autodoktor.Ausstehend() == null)
            {
                var meldung = await Mod.AufHaupt<string>(Autodoktor.Einspeisen);
                if (meldung != null)
                    Meldung = meldung;
            }

            if (Konfig.AuftragProbe != null && Spiel.InWerkstatt)
            {
                string probe = Konfig.AuftragProbe;
                var ergebnis = await Mod.AufHaupt<string>(() => Spiel.AuftragProbe(probe.Trim().ToLowerInvariant()));
                if (ergebnis != null)
                {
                    // The order probe stays in Konfig until it yields a result, so a null answer
                    // is retried on the next pass.
                    Konfig.AuftragProbeEntfernen();
                    Meldung = ergebnis;
                }
            }

            // A sold pool car triggers the return check, and leihgabenPruefen may also have been
            // set elsewhere.
            if (Poolstand.EinerVerkauft && Spiel.InWerkstatt)
                leihgabenPruefen = true;

            if (leihgabenPruefen)
            {
                // The flag is cleared before the checks, so they run once per trigger even if one
                // of them throws.
                leihgabenPruefen = false;
                if (await FaelligeZurueckgeben(login))
                    geaendert = true;
                if (await PoolNachDerStrecke(token))
                    geaendert = true;

                if (Konfig.KaufProbe != null && Spiel.InWerkstatt)
                {
                    string probe = Konfig.KaufProbe;
                    // The purchase probe is removed before it runs, so it is tried only once
                    // whatever the outcome.
                    Konfig.KaufProbeEntfernen();
                    Meldung = await Mod.AufHaupt<string>(() => Spiel.KaufProbe(probe));
                }

                if (Konfig.TeilProbe != null && Spiel.InWerkstatt)
                {
                    string probe = Konfig.TeilProbe;
                    Meldung = await Mod.AufHaupt<string>(() => Spiel.TeilProbe(probe));
                    // The parts probe stays configured while the result reports ": 0 im Inventar"
                    // or is null, so it repeats until a stock is found.
                    if (Meldung != null && !Meldung.Contains(": 0 im Inventar"))
                        Konfig.TeilProbeEntfernen();
                }

                if (Konfig.RadProbe != null && Spiel.InWerkstatt)
                {
                    string probe = Konfig.RadProbe;
                    Konfig.RadProbeEntfernen();
                    Meldung = await Mod.AufHaupt<string>(() => Spiel.RadProbe(probe));
                }
            }

            // A second refresh pulls the server state that the actions above changed.
            if (geaendert)
                await Aktualisieren(token);
        }

        /// <summary>
        /// Handles accepted orders flagged Entfernen: if the car is still in the game it is taken
        /// out and saved; if it is gone, its recorded sale or value is charged once. Then the order
        /// is reported as removed and its local Leihstand entry is dropped. An order whose car
        /// cannot be taken out yet is skipped and comes back on the next pass.
        /// </summary>
        private static async Task AufgeloesteAbgeben(string token)
        {
            foreach (var a in Auftraege.Angenommen.Where(x => x.Entfernen).ToList())
            {
                // The car is found among own and workshop cars by TeilId plus a non-empty matching
                // plate, so a car without a plate never matches.
                var auto = await Mod.AufHaupt<TeilInfo>(() =>
                    Spiel.Autos().Concat(Spiel.WerkstattAutos()).FirstOrDefault(t =>
                        t.Id == a.Auto?.TeilId
                        && !string.IsNullOrEmpty(t.Kennzeichen)
                        && t.Kennzeichen == a.Auto?.Kennzeichen));

                if (auto != null)
                {
                    // A car on a parking spot must first go to the parking garage; a negative
                    // result means that failed and the order waits for a later pass.
                    int platz = auto.AufStellplatz
                        ? await InsParkhaus(auto.Stellplatz, auto.Id, "später nochmals")
                        : (int)auto.Uid;
                    if (platz < 0)
                        continue;

                    // The car is taken and the game saved on the main thread as one step; if
                    // saving fails the car is put back on the same place, so game and server stay
                    // unchanged.
                    bool genommen = await Mod.AufHaupt<bool>(() =>
                    {
                        var c = Spiel.AutoNehmen(platz);
                        if (c is null)
                            return false;
                        if (Spiel.Speichern())
                        {
                            // Marking the order as settled here stops the missing-car branch from
                            // charging for it later.
                            Leihstand.Abgerechnet(a.Id);
                            return true;
                        }
                        Spiel.AutoSetzen(platz, c);
                        return false;
                    });
                    if (!genommen)
                        continue;
                }
                else
                {
                    var stand = Leihstand.Von(a.Id);
                    // Charges only when an entry exists, was not settled yet and has a sale price
                    // or a positive value.
                    if (stand != null && !stand.Abgerechnet && (stand.Verkauft.HasValue || stand.Wert > 0))
                    {
                        // The higher of sale price and value is charged, for example a sale of
                        // 12000 with value 15000 deducts 15000, and no sale with value 8000
                        // deducts 8000.
                        int betrag = Math.Max(stand.Verkauft.GetValueOrDefault(), stand.Wert);
                        await Mod.AufHaupt<int>(() =>
                        {
                            Spiel.GeldBuchen(-betrag, "tausch", "Auftragsauto " + a.Autoname + " verkauft");
                            Leihstand.Abgerechnet(a.Id);
                            Spiel.Speichern();
                            return 0;
                        });
                        MelonLogger.Msg(string.Format("Auftragsauto {0} verkauft (Erloes {1}, Wert {2}) - {3} CR abgezogen.",
                            a.Autoname, stand.Verkauft?.ToString() ?? "?", stand.Wert, betrag));
                    }
                }

                // Reported to the server only after the car is gone or the charge is booked, and
                // then the local entry is forgotten.
                await Api.AuftragAktion(token, a.Id, "entfernt", null);
                Leihstand.Vergessen(a.Id);

                bool aufgegeben = a.Status == "aufgegeben";
                MelonLogger.Msg((aufgegeben ? "Aufgegeben" : "Aufgeloest") + ": " + a.Autoname + " (" + a.Auto?.Kennzeichen + ") "
                                + (auto != null ? "entfernt" : "war nicht mehr da") + ".");

                // No notice is shown for an order the player gave up whose car was already gone;
                // every other case gets a text and an in-game hint.
                if (!aufgegeben || auto != null)
                {
                    string text = aufgegeben
                        ? a.Autoname + " geht an " + a.Auftraggeber + " zurück - aus deinem Spiel genommen."
                        : auto != null
                            ? a.Autoname + " geht an " + a.Auftraggeber + " zurück - der Verwalter hat den Auftrag aufgelöst."
                            : "Auftrag " + a.Autoname + " vom Verwalter aufgelöst.";
                    Meldung = text;
                    await Mod.AufHaupt<int>(() =>
                    {
                        Spiel.Hinweis(aufgegeben ? "Auftrag aufgegeben" : "Auftrag aufgelöst", text);
                        return 0;
                    });
                }
            }
        }
    }
}
