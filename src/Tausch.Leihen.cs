/*
 * Handles this player's side of car loans between players, the shared car pool, auctions,
 * build-order notices and the reporting of a pending case result. Public entry points start a
 * background task, usually wrapped in Einzeln, log in through Anmeldung, and reach game state only
 * inside Mod.AufHaupt calls on the main thread; user-facing text goes into the shared Meldung
 * field. Returning a loan runs in a fixed order: find the car, move it into the parking garage,
 * read its data, compare it with the state remembered in Leihstand, tell the server, hand the car
 * off, confirm or cancel the trade step, then settle missing or worse parts through
 * LeiheAusgleichen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace CMS21_Multiplayer
{
    internal static partial class Tausch
    {
        /// <summary>
        /// Reports the pending case result only when it belongs to the profile of the current
        /// login; otherwise it returns and the entry stays pending.
        /// </summary>
        private static async Task FallErgebnisMelden(Login login)
        {
            var e = Autodoktor.Ausstehend();
            if (e == null || e.Profil != login.Profil) return;
            try
            {
                // Only the "abgeben" action carries a body, the recorded states as daten; every
                // other action sends null.
                var fall = await Api.FallAktion(login.Token!, e.FallId, e.Aktion,
                    e.Aktion == "abgeben" ? new { daten = e.Zustaende } : null);
                // Giving up gets a fixed text; otherwise "bestanden" picks a success text, with
                // the wage only when Lohn is above zero, and any other status reports how many
                // parts are still defective.
                Meldung = e.Aktion == "aufgeben" ? "Fall aufgegeben - er steht wieder auf dem Brett."
                        : fall.Status == "bestanden" ? (fall.Lohn > 0 ? $"Fall gelöst: {fall.Modell}! Der Lohn von {TauschInfo.Geld(fall.Lohn)} kommt gleich." : $"Fall gelöst: {fall.Modell}!")
                        : $"Fall nicht bestanden: {fall.Modell} - noch {fall.NochDefekt} Teil(e) defekt.";
                MelonLoader.MelonLogger.Msg($"Autodoktor: {e.Aktion} Fall {e.FallId} gemeldet -> {fall.Status}");
                // Gemeldet - erst jetzt loeschen: ein Fehlschlag vorher wuerde den Lohn kosten.
                Autodoktor.AusstehendLoeschen();
                // Aktuell is cleared only after a successful report; in the exception branches it
                // keeps its value.
                Autodoktor.Aktuell = null;
            }
            catch (ApiFehler f) when (f.Status is 404 or 409)
            {
                // Der Server kennt den Versuch nicht (verworfen oder schon gemeldet) - weitermelden ginge nie.
                MelonLoader.MelonLogger.Warning($"Autodoktor: {e.Aktion} Fall {e.FallId} abgelehnt ({f.Status}: {f.Message}) - verworfen.");
                // Only 404 and 409 discard the pending entry; any other exception leaves it
                // pending for another attempt.
                Autodoktor.AusstehendLoeschen();
            }
            catch (Exception ex) { MelonLoader.MelonLogger.Warning($"Autodoktor: Ergebnis nicht gemeldet - {ex.Message}"); }
        }

        // ---------------------------------------------------------------- Leihen

        /// <summary>Leihantwort des Besitzers (annehmen/ablehnen/zurueckziehen/zurueckfordern/zurueckholen).</summary>
        public static void LeiheAktion(LeiheInfo l, string aktion)
        {
            // Fire and forget: the caller returns at once, and the action name doubles as the
            // label for Einzeln.
            _ = Task.Run(() => Einzeln(aktion, async () =>
            {
                var login = await Anmeldung();
                if (login.Token == null) { Meldung = login.Fehlt; return; }
                // The server answers with the updated loan, whose names fill the message below.
                var neu = await Api.LeiheAktion(login.Token, l.Id, aktion);
                // Das Tauschobjekt der Leihe ist erledigt - die Spur ist weg.
                if (neu.AutoTausch != null && Stockt.ContainsKey(neu.AutoTausch))
                {
                    // Stockt is replaced by a changed copy instead of being edited in place, so
                    // code that already holds the old dictionary does not see it change.
                    var spur = new Dictionary<string, string>(Stockt);
                    spur.Remove(neu.AutoTausch);
                    Stockt = spur;
                }
                // Actions without their own text, such as "annehmen", fall through to the generic
                // "action: car" message.
                Meldung = aktion == "ablehnen" ? $"Abgelehnt - {neu.Autoname} geht an {neu.Verleiher} zurück."
                    : aktion == "zurueckziehen" ? $"Zurückgezogen - {neu.Autoname} kommt zu dir zurück."
                    : aktion == "zurueckfordern" ? $"Zurückgefordert - {neu.Empfaenger} gibt {neu.Autoname} beim nächsten Spielen zurück."
                    : aktion == "zurueckholen" ? $"Zurückgeholt - {neu.Autoname} kommt zu dir, bei {neu.Empfaenger} verschwindet es."
                    : $"{aktion}: {neu.Autoname}";
                // Resynchronises local lists with the server after the action.
                await AbgleichIntern(login);
            }));
        }

        /// <summary>
        /// Manual return by the borrower; unlike the due path it requires being in the workshop and
        /// passes faellig as false.
        /// </summary>
        public static void LeiheZurueckgeben(LeiheInfo l)
        {
            _ = Task.Run(() => Einzeln("Zurueckgeben", async () =>
            {
                var login = await Anmeldung();
                if (login.Token == null) { Meldung = login.Fehlt; return; }
                if (!await Mod.AufHaupt(() => Spiel.InWerkstatt)) { Meldung = "Das geht nur in der Werkstatt."; return; }
                await LeiheZurueckAblauf(login.Token, l, false);
                await AbgleichIntern(login);
            }));
        }

        /// <summary>Gibt faellige Leihgaben zurueck; sonst zeigt sie einmal am Tag ihre Restzeit.</summary>
        private static async Task<bool> FaelligeZurueckgeben(Login login)
        {
            bool etwas = false;
            // ToList takes a snapshot first, since the loop awaits main-thread and server calls.
            // Loans that already have a pending Schritt are skipped.
            foreach (var l in Leihen.Geliehen.Where(x => x.Status == "verliehen" && string.IsNullOrEmpty(x.Schritt)).ToList())
            {
                // A due loan that may be returned now is returned; otherwise, if the car is with
                // this player, its remaining time is shown.
                if (l.Faellig && l.DarfJetzt("zurueckgeben"))
                {
                    MelonLoader.MelonLogger.Msg($"Leihgabe {l.Autoname} von {l.Verleiher} faellig - gebe zurueck.");
                    if (await LeiheZurueckAblauf(login.Token!, l, true)) etwas = true;
                }
                else if (l.AutoBei == Spielername && leihBandGezeigt.Add($"{l.Id}|{DateTime.Now:yyyyMMdd}"))
                {
                    var text = $"{l.Autoname} von {l.Verleiher} - {l.Restzeit}";
                    // Am Haupt-Thread - vom Job-Thread wirkt der Hinweis nicht.
                    await Mod.AufHaupt(() => { Spiel.Hinweis("Leihgabe", text); return 0; });
                }
            }
            // True only if at least one return actually handed the car off.
            return etwas;
        }

        /// <summary>Gibt eine geliehene Leihgabe an den Verleiher zurueck.</summary>
        private static async Task<bool> LeiheZurueckAblauf(string token, LeiheInfo l, bool faellig)
        {
            // A car matches only if its part id and a non-empty plate both equal the loan's car;
            // garage and workshop lists are searched together.
            var auto = await Mod.AufHaupt(() => Spiel.Autos().Concat(Spiel.WerkstattAutos())
                .FirstOrDefault(t => t.Id == l.Auto?.TeilId && !string.IsNullOrEmpty(t.Kennzeichen) && t.Kennzeichen == l.Auto?.Kennzeichen));
            if (auto == null)
            {
                Meldung = $"{l.Autoname} ({l.Auto?.Kennzeichen}) nicht gefunden - steht es im Parkhaus oder in der Werkstatt?";
                // For a due loan the missing car also gets an in-game hint that the lender can
                // take it back.
                if (faellig)
                {
                    var text = $"{l.Autoname} ist fällig, aber nicht mehr da - {l.Verleiher} kann es zurückholen.";
                    await Mod.AufHaupt(() => { Spiel.Hinweis("Leihgabe", text); return 0; });
                }
                return false;
            }
            // A car on a stall is first moved into the parking garage; InsParkhaus yields a
            // negative value on failure, otherwise the slot used by all later calls.
            var platz = auto.AufStellplatz ? await InsParkhaus(auto.Stellplatz, auto.Id, "nichts zurückgegeben") : (int)auto.Uid;
            if (platz < 0) return false;
            var daten = await Mod.AufHaupt(() => AutoDaten(platz));
            if (daten == null) { Meldung = "Auto nicht lesbar - nichts zurückgegeben."; return false; }
            // Am Haupt-Thread: der Teil-Bestand und die bei der Leihe gestellten Stand-Posten liegen im Spiel.
            var posten = await Mod.AufHaupt(() => Leihstand.Pruefen(l.Id, Spiel.EingebautImParkhaus(platz), Spiel.ZustaendeImParkhaus(platz)));
            if (posten == null) MelonLoader.MelonLogger.Msg($"Leihgabe {l.Autoname}: kein gemerkter Stand - Fehlteile unbekannt.");
            var fehlt = posten == null ? new List<string>() : await Mod.AufHaupt(() => Leihstand.Text(posten));
            if (posten != null)
                MelonLoader.MelonLogger.Msg($"Leihgabe {l.Autoname}: {posten.Count} Posten" + (fehlt.Count > 0 ? ": " + string.Join(", ", fehlt) : "."));
            // The server receives at most 200 missing-part entries; the log line above still lists
            // them all.
            fehlt = fehlt.Take(200).ToList();
            var neu = await Api.LeiheAktion(token, l.Id, "zurueckgeben", new Dictionary<string, object?> { ["auto"] = daten, ["fehlteile"] = fehlt });
            var tauschId = neu.SchrittTausch;
            // No trade step in the answer means the loan has already moved to another status, so
            // nothing is handed off.
            if (tauschId == null) { Meldung = $"Leihgabe ist schon '{neu.Status}'."; return false; }
            // Der Ausgleich merkt sich die Posten - was er nicht liefern kann, wird Geld.
            if (posten != null && posten.Count > 0) Leihstand.AusgleichVormerken(l.Id, posten, l.Verleiher!);
            // Das Geliehene geht - laesst es sich nicht speichern, geht es nicht weg.
            var weg = await AutoAbgeben(tauschId, platz, "leihe-zurueck-vor-speichern");
            // The server hears "abgegeben" or "abbrechen" depending on the handoff, and the open
            // trade is dropped locally in both cases.
            await Api.Aktion(token, tauschId, weg ? "abgegeben" : "abbrechen");
            Offen.Entfernen(tauschId);
            if (weg)
            {
                Leihstand.Zurueckgegeben(l.Id);
                // FehltText starts with " - es fehlen:", which the Replace turns into ": es
                // fehlen:"; for missing A and B this gives " Gemeldet an X: es fehlen: A, B".
                var kosten = fehlt.Count > 0 ? $" Gemeldet an {l.Verleiher}{FehltText(fehlt).Replace(" - es", ": es")}" : "";
                Meldung = (faellig ? $"Fällig: {l.Autoname} geht an {l.Verleiher} zurück." : $"Zurückgegeben: {l.Autoname} geht an {l.Verleiher}.") + kosten;
            }
            else
            {
                // A failed save cancels the return in Leihstand, leaving the car and its
                // remembered state in place.
                Leihstand.RueckgabeAbgebrochen(l.Id);
                Meldung = "Speichern ging nicht - das Auto bleibt hier.";
            }
            if (weg)
            {
                // The hint repeats the Meldung set just above.
                await Mod.AufHaupt(() => { Spiel.Hinweis("Leihgabe zurück", Meldung!); return 0; });
                // Settlement runs right away only after a successful handoff with at least one
                // post.
                if (posten != null && posten.Count > 0) await LeiheAusgleichen(token);
            }
            return weg;
        }

        /// <summary>Gleicht die gemerkten Posten zurueckgegebener Leihgaben und Auftraege aus: Ersatzteile an den Verleiher, der Rest in Geld.</summary>
        private static async Task<bool> LeiheAusgleichen(string token)
        {
            // Until loans have been loaded, the filter rejects every id, so nothing is settled
            // against incomplete lists.
            bool geladen = leihenGeladen;
            // An id qualifies only when no matching loan is still "verliehen" and no matching
            // order is "in_arbeit" without a pending step.
            var ids = Leihstand.MitAusgleich(id =>
                // Erst nach dem Laden: weder die Leihe laeuft noch der Auftrag ist in Arbeit.
                geladen
                && !Leihen.Geliehen.Any(l => l.Id == id && l.Status == "verliehen") && !Auftraege.Angenommen.Any(x => x.Id == id && x.Status == "in_arbeit" && string.IsNullOrEmpty(x.Schritt)));
            foreach (var id in ids)
            {
                var stand = Leihstand.Von(id);
                var aussteller = stand?.Verleiher;
                // Ohne Empfaenger geht kein Ausgleich - den Stand vergessen, sonst steht der Beleg ewig offen.
                if (string.IsNullOrEmpty(aussteller)) { Leihstand.Vergessen(id); continue; }
                // The display name falls back to the loan's car name, then to "Leihgabe".
                var name = stand!.Name ?? Leihen.Geliehen.FirstOrDefault(l => l.Id == id)?.Autoname ?? "Leihgabe";
                // Counts parts actually sent, for the closing message.
                int teile = 0;
                // Zuerst die Gruppen: ein Teil deckt mehrere Posten auf einmal.
                foreach (var (uid, gedeckt) in await Mod.AufHaupt(() => Abrechnung.Gruppen(Leihstand.Von(id)?.Ausgleich ?? new List<Abrechnung.Posten>())))
                {
                    // Erst vormerken - kommt das Ersatzteil nie an, faellt es zurueck ins Geld.
                    Leihstand.PostenNehmen(id, gedeckt);
                    // A thrown send counts like a refused one: ok stays false.
                    var ok = false;
                    try { ok = await AnbietenAblauf(token, uid, true, aussteller, 0); }
                    catch (Exception ex) { MelonLoader.MelonLogger.Warning($"Ausgleich Gruppe an {aussteller} nicht gesendet: {ex.Message}"); }
                    // A failed group send turns every covered post into money; two posts worth 300
                    // and 200 without replacement give 500 CR.
                    int entgeht = ok ? 0 : gedeckt.Sum(Abrechnung.OhneErsatz);
                    if (ok) teile += gedeckt.Count;
                    if (entgeht > 0) Leihstand.GeldVormerken(id, entgeht);
                    MelonLoader.MelonLogger.Msg($"Ausgleich {name} an {aussteller}: Gruppe {string.Join("+", gedeckt.Select(x => x.Id))} {(ok ? "geschenkt." : $"nicht sendbar, {entgeht} CR.")}");
                }
                // Je Posten ein passendes Teil, jedes hoechstens einmal vergeben; was fehlt, wird Geld.
                var vergeben = new HashSet<long>();
                Abrechnung.Posten? naechster;
                // Loops while Leihstand still returns a post for this id.
                while ((naechster = Leihstand.NaechsterPosten(id)) != null)
                {
                    var posten = naechster;
                    // Money is the default; only a missing post that gets a part sent is reduced
                    // to the difference between the post and the sent part's condition.
                    int geld = Abrechnung.OhneErsatz(posten);
                    // Posts for worse rather than missing parts never get a part and are paid in
                    // money.
                    if (posten.Fehlt)
                    {
                        // Das beste passende Teil aus dem Bestand.
                        var (uid, zustand) = await Mod.AufHaupt(() => Abrechnung.BestesTeil(posten.Id, vergeben));
                        // A uid of 0 means no fitting part was found, so the full money amount
                        // stays.
                        if (uid != 0)
                        {
                            // The part is marked before sending, so even after a failed send
                            // BestesTeil will not offer it for a later post.
                            vergeben.Add(uid);
                            var ok = false;
                            try { ok = await AnbietenAblauf(token, uid, false, aussteller, 0); }
                            catch (Exception ex) { MelonLoader.MelonLogger.Warning($"Ausgleich {posten.Id} an {aussteller} nicht gesendet: {ex.Message}"); }
                            if (ok) { teile++; geld = Abrechnung.Differenz(posten, zustand); }
                        }
                    }
                    if (geld > 0) Leihstand.GeldVormerken(id, geld);
                    MelonLoader.MelonLogger.Msg($"Ausgleich {name} an {aussteller}: {posten.Id} {(posten.Fehlt ? "fehlt" : "schlechter")}, {geld} CR.");
                }
                // GeldNehmen returns the total money noted for this id, from groups and single
                // posts together.
                var betrag = Leihstand.GeldNehmen(id);
                string extra = "";
                if (betrag > 0)
                {
                    var ok = false;
                    try { ok = await GeldSendenAblauf(token, betrag, aussteller, "Ausgleich " + name); }
                    catch (Exception ex) { MelonLoader.MelonLogger.Warning($"Ausgleich-Geld an {aussteller} nicht gesendet: {ex.Message}"); }
                    // Nicht gesendet: der Betrag wird hier im Spiel abgezogen.
                    if (!ok) await Mod.AufHaupt(() => { Spiel.GeldBuchen(-betrag, "tausch", "Ausgleich " + name); Spiel.Speichern(); return 0; });
                    extra = (ok ? TauschInfo.Geld(betrag) + " an " + aussteller : TauschInfo.Geld(betrag) + " abgezogen");
                }
                // Ends settlement for the id whether money was sent or deducted.
                Leihstand.AusgleichFertig(id);
                // With 2 parts sent and money sent the text reads "Ausgleich N: 2 Ersatzteile an
                // Y, 500 CR an Y."; the comma appears only when both parts are present.
                var text = $"Ausgleich {name}: " + (teile > 0 ? $"{teile} Ersatzteile an {aussteller}" : "") + (teile > 0 && extra != "" ? ", " : "") + extra + ".";
                Meldung = text;
                MelonLoader.MelonLogger.Msg(text);
                await Mod.AufHaupt(() => { Spiel.Hinweis("Ausgeglichen", text); return 0; });
            }
            // True when at least one id was settled.
            return ids.Count > 0;
        }

        /// <summary>
        /// Takes loans flagged Entfernen, rejected or taken back by the lender, out of this game,
        /// tells the server, and charges for cars that are already gone.
        /// </summary>
        private static async Task LeihgabenEntfernen(string token)
        {
            foreach (var l in Leihen.Geliehen.Where(x => x.Entfernen).ToList())
            {
                var auto = await Mod.AufHaupt(() => Spiel.Autos().Concat(Spiel.WerkstattAutos())
                    .FirstOrDefault(t => t.Id == l.Auto?.TeilId && !string.IsNullOrEmpty(t.Kennzeichen) && t.Kennzeichen == l.Auto?.Kennzeichen));
                if (auto != null)
                {
                    // When moving into the garage fails, the loan is skipped without telling the
                    // server, so a later call tries again.
                    var platz = auto.AufStellplatz ? await InsParkhaus(auto.Stellplatz, auto.Id, "später nochmals") : (int)auto.Uid;
                    if (platz < 0) continue;
                    // Laesst es sich nicht speichern, kommt das Auto zurueck - spaeter nochmals.
                    if (!await Mod.AufHaupt(() => {
                        // Runs on the main thread: take the car out, then save; on a failed save
                        // AutoSetzen puts it back and the loan is skipped.
                        var daten = Spiel.AutoNehmen(platz);
                        if (daten == null) return false;
                        // Abgerechnet is set only once the game has saved without the car.
                        if (Spiel.Speichern()) { Leihstand.Abgerechnet(l.Id); return true; }
                        Spiel.AutoSetzen(platz, daten);
                        return false;
                    })) continue;
                }
                else
                {
                    // Nicht mehr da: war es verkauft oder hatte es einen Wert, das Hoehere davon abziehen.
                    var posten = Leihstand.Von(l.Id);
                    // The charge happens once: Abgerechnet blocks a second deduction when the
                    // server call below fails and the loan comes back.
                    if (posten != null && !posten.Abgerechnet && (posten.Verkauft != null || posten.Wert > 0))
                    {
                        // The higher of sale price and value is deducted; sold for 8000 with a
                        // value of 10000 costs 10000, no sale and a value of 5000 costs 5000.
                        var betrag = Math.Max(posten.Verkauft ?? 0, posten.Wert);
                        await Mod.AufHaupt(() => {
                            Spiel.GeldBuchen(-betrag, "tausch", "Leihgabe " + l.Autoname + " verkauft");
                            Leihstand.Abgerechnet(l.Id);
                            Spiel.Speichern();
                            return 0;
                        });
                        MelonLoader.MelonLogger.Msg($"Leihgabe {l.Autoname} verkauft (Erloes {posten.Verkauft?.ToString() ?? "?"}, Wert {posten.Wert}) - {betrag} CR abgezogen.");
                    }
                }
                // The server is told first; the remembered state is dropped only when that call
                // returns without throwing.
                await Api.LeiheAktion(token, l.Id, "entfernt");
                Leihstand.Vergessen(l.Id);
                // Any status other than "abgelehnt" is treated as taken back by the lender.
                var abgelehnt = l.Status == "abgelehnt";
                MelonLoader.MelonLogger.Msg($"Leihgabe {(abgelehnt ? "abgelehnt" : "zurueckgeholt")}: {l.Autoname} ({l.Auto?.Kennzeichen}) {(auto != null ? "entfernt" : "war nicht mehr da")}.");
                // Abgelehnt und nicht im Spiel: nichts zu melden.
                if (abgelehnt && auto == null) continue;
                // A taken-back car that was still present says it is gone from the game; one
                // already missing gets the shorter text.
                var text = abgelehnt ? $"{l.Autoname} geht an {l.Verleiher} zurück - aus deinem Spiel genommen." : $"{l.Verleiher} hat {l.Autoname} zurückgeholt" + (auto != null ? " - es ist nicht mehr in deinem Spiel." : ".");
                Meldung = text;
                await Mod.AufHaupt(() => { Spiel.Hinweis(abgelehnt ? "Leihgabe abgelehnt" : "Leihgabe zurückgeholt", text); return 0; });
            }
        }

        public static string FehltText(List<string> fehlt)
        {
            // Null or empty gives an empty string, so callers can append it unchecked.
            if (fehlt == null || fehlt.Count == 0) return "";
            var kurz = " - es fehlen: " + string.Join(", ", fehlt.Take(3));
            // Up to three names are listed in full; with five, three are named followed by "und 2
            // weitere (F8 Leihen)".
            return fehlt.Count <= 3 ? kurz : kurz + $" und {fehlt.Count - 3} weitere (F8 Leihen)";
        }

        // ---------------------------------------------------------------- Pool

        /// <summary>Das Pool-Auto zu einem Auto im Spiel: mit mir unterwegs oder zum Entfernen vorgemerkt.</summary>
        public static PoolAutoInfo? PoolAuto(TeilInfo? t)
        {
            // Only cars with a plate can match a pool car; anything else yields null.
            if (t == null || !t.IstAuto || string.IsNullOrEmpty(t.Kennzeichen)) return null;
            // Reads Pool once, so both lookups work on the same instance.
            var p = Pool;
            // A car this player is currently driving comes first; otherwise a car marked for
            // removal matches regardless of status or driver.
            return p.Autos.FirstOrDefault(a => a.Auto != null && a.Auto.TeilId == t.Id && a.Auto.Kennzeichen == t.Kennzeichen && a.Status == "unterwegs" && a.Fahrer == Spielername)
                ?? p.Entfernen.FirstOrDefault(a => a.Auto != null && a.Auto.TeilId == t.Id && a.Auto.Kennzeichen == t.Kennzeichen);
        }

        /// <summary>Auto aus der Werkstatt in den Pool einstellen.</summary>
        public static void PoolEinstellen(TeilInfo auto)
        {
            // Same order as a loan return: workshop and plate checks, garage move, read data,
            // server call, handoff, then confirm or cancel.
            _ = Task.Run(() => Einzeln("In den Pool", async () =>
            {
                var login = await Anmeldung(); var token = login.Token;
                if (token == null) { Meldung = login.Fehlt; return; }
                if (!await Mod.AufHaupt(() => Spiel.InWerkstatt)) { Meldung = "Das geht nur in der Werkstatt."; return; }
                // The plate is needed because pool cars are later matched by part id and plate
                // together.
                if (string.IsNullOrEmpty(auto.Kennzeichen)) { Meldung = "Das Auto hat kein Werkskennzeichen - in den Pool geht es nicht."; return; }
                var platz = auto.AufStellplatz ? await InsParkhaus(auto.Stellplatz, auto.Id, "nichts eingestellt") : (int)auto.Uid;
                if (platz < 0) return;
                var daten = await Mod.AufHaupt(() => AutoDaten(platz));
                if (daten == null) { Meldung = "Auto nicht gefunden (nur in der Werkstatt möglich)."; return; }
                // The server's answer carries the trade step used for the handoff below.
                var neu = await Api.PoolEinstellen(token, daten);
                var autoname = (string)daten["name"]!;
                // Laesst es sich nicht speichern, geht es nicht in den Pool.
                var weg = await AutoAbgeben(neu.VorlageTausch, platz, "pool-vor-speichern");
                await Api.Aktion(token, neu.VorlageTausch, weg ? "abgegeben" : "abbrechen");
                Offen.Entfernen(neu.VorlageTausch);
                Meldung = weg ? $"{autoname} steht im Pool - die Mitspieler können damit fahren. Zurückziehen: F8, Rennen, Pool." : "Speichern ging nicht - nichts eingestellt.";
                if (weg) await Mod.AufHaupt(() => { Spiel.Hinweis("In den Pool", autoname); return 0; });
                // Refreshes local state whether or not the car went into the pool.
                await Aktualisieren(token);
            }));
        }

        // ---------------------------------------------------------------- Auktionen

        /// <summary>Einstieg: Schritt waehlen, Auto festhalten, Einreichen.</summary>
        public static void Versteigern(TeilInfo auto, int schritt)
        {
            // Preparation runs outside Einzeln; only the submission itself is queued there.
            _ = Task.Run(async () =>
            {
                var login = await Anmeldung(); var token = login.Token;
                if (token == null) { Meldung = login.Fehlt; return; }
                // Filled in below before Einreichen runs; the local function reads it through its
                // closure.
                int? wert = null;
                // Das Fenster laeuft laenger als der Login - bei Ablauf kurz neu anmelden und noch einmal einreichen.
                bool Abgelehnt(string m) => m.Contains("401") || m.Contains("eingeloggt");
                async Task Einreichen()
                {
                    // On an expired login it logs in again once and resubmits with the new token.
                    try { if (await AuktionEinreichen(token, auto, schritt, wert)) Meldung = $"{auto.Name} geht mit Bietschritt {TauschInfo.Geld(schritt)} in die Auktion."; await AbgleichIntern(login); }
                    catch (ApiFehler af) when (Abgelehnt(af.Message))
                    { login = await Anmeldung(); if (login.Token == null) { Meldung = login.Fehlt; } else await AuktionEinreichen(login.Token, auto, schritt, wert); }
                    catch (Exception ex) { Meldung = "Einreichen: " + ex.Message; }
                }
                if (!await Mod.AufHaupt(() => Spiel.InWerkstatt)) { Meldung = "Das geht nur in der Werkstatt."; return; }
                if (string.IsNullOrEmpty(auto.Kennzeichen)) { Meldung = "Das Auto hat kein Werkskennzeichen - versteigern geht nicht."; return; }
                // Den Verkaufswert kennt der Mod nur auf dem Stellplatz - lesen, bevor das Auto ins Parkhaus geht.
                wert = auto.AufStellplatz ? await Mod.AufHaupt(() => Spiel.VerkaufswertLesen(auto.Stellplatz)?.Wert) : null;
                if (wert == null) { Meldung = "Den Verkaufswert konnte der Mod nicht lesen - nichts eingereicht."; return; }
                // The value is read before this move because afterwards the car is no longer on
                // the stall.
                var platz = auto.AufStellplatz ? await InsParkhaus(auto.Stellplatz, auto.Id, "nichts eingereicht") : (int)auto.Uid;
                if (platz < 0) return;
                var daten = await Mod.AufHaupt(() => AutoDaten(platz));
                if (daten == null) { Meldung = "Auto nicht gefunden."; return; }
                // The plate from the freshly read data replaces the one on the passed car when
                // present.
                auto.Kennzeichen = daten["kennzeichen"]?.ToString() ?? auto.Kennzeichen;
                // Bietschritt und "Ja, versteigern" kommen schon aus dem Tauschfenster - einreichen wie jeder Tausch, einer nach dem anderen.
                await Einzeln("Versteigern", Einreichen);
            });
        }

        /// <summary>Auto aus der Auktion zurueckziehen.</summary>
        public static void AuktionZurueckziehen(AuktionInfo a)
        {
            // Withdraws through the server, then resynchronises so the returned car shows up
            // locally.
            _ = Task.Run(() => Einzeln("Zurueckziehen", async () =>
            {
                var login = await Anmeldung();
                if (login.Token == null) { Meldung = login.Fehlt; return; }
                await Api.AuktionZurueckziehen(login.Token, a.Id);
                Meldung = $"{a.Name} kommt aus der Auktion zu dir zurück.";
                await AbgleichIntern(login);
            }));
        }

        /// <summary>
        /// Shows at most one notice per auction and event, using "zuschlag:" and "gebote:" keys in
        /// auktionGemeldet, then stores the new list.
        /// </summary>
        private static void AuktionenMelden(AuktionenInfo neu)
        {
            // Der erste Lauf nach dem Spielstart meldet nichts aus der Vergangenheit.
            bool ersterLauf = auktionGemeldet.Count == 0 && Auktionen.Auktionen.Count == 0;
            foreach (var a in neu.Auktionen)
            {
                // Zuschlag: einmal melden.
                if (a.Status == "verkauft" && a.Endpreis != null && auktionGemeldet.Add("zuschlag:" + a.Id))
                {
                    // Was ich da einstelle, ist weg - der Parkhaus-Zustand darf es nicht als parkend auferstehen lassen.
                    var gone = a.Kennzeichen;
                    // The car is removed from the garage state even on the first run; the
                    // main-thread call is queued and not awaited.
                    Mod.AufHaupt(() => { ParkhausReserve.AutoWeg(gone, "versteigert"); return 0; });
                    // Beim ersten Lauf nur Zuschlaege der letzten 30 Minuten.
                    if (ersterLauf && (a.ZuschlagAm == null || ZeitUtc(a.ZuschlagAm) <= DateTime.UtcNow.AddMinutes(-30))) continue;
                    BandAufHaupt("Auktion", $"Zuschlag: {a.Name} für {TauschInfo.Geld(a.Endpreis.Value)} - das Geld kommt mit dem Abgleich.");
                }
                else if (a.Status == "laufend" && a.GeboteLaufen && auktionGemeldet.Add("gebote:" + a.Id) && !ersterLauf)
                    BandAufHaupt("Auktion", $"{a.Name}: Die ersten Gebote sind da.");
            }
            // Replaced only after the loop, so the first-run check above sees the previous list.
            Auktionen = neu;
        }

        // ---------------------------------------------------------------- Bauauftraege

        private static void BauauftraegeMelden(BauauftraegeInfo neu)
        {
            // Every board entry is recorded; a notice appears only for new ids once a first call
            // has completed.
            foreach (var b in neu.Brett)
            {
                if (bauGemeldet.Add(b.Id) && bauGeladen)
                    BandAufHaupt("Neuer Bauauftrag", $"{b.Titel} für {b.Auftraggeber} - F8, Bauaufträge.");
            }
            // Set after the loop, so the first call records ids silently.
            bauGeladen = true;
            Bauauftraege = neu;
        }
    }
}
