/*
 * Runs race challenges, bank-account deposits, withdrawals and transfers, and market purchases
 * against the server, while keeping the in-game money and the save file in step with it. The
 * public entry points start work with Task.Run, usually inside Einzeln, log in through Anmeldung,
 * call Api, and report the outcome in Meldung. Anything that reads or changes the game (money,
 * saving, notices) goes through Mod.AufHaupt. Before money leaves the game, the code records the
 * trade id in Offen, books the amount and saves; if the save fails, it reverses the booking and
 * removes the entry, and it tells the server only afterwards. Most actions end by refreshing state
 * with AbgleichIntern or HerausforderungenLaden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelonLoader;

namespace CMS21_Multiplayer
{
    // Tauschplatz, Konten und Geld
    internal static partial class Tausch
    {
        /// <summary>
        /// Fetches the challenge list and turns it into notices. A 404 ends quietly, other errors
        /// are logged as a warning, and a null answer becomes an empty list.
        /// </summary>
        private static async Task HerausforderungenLaden(string token)
        {
            List<HerausforderungInfo> liste;
            try { liste = await Api.Herausforderungen(token) ?? new List<HerausforderungInfo>(); }
            catch (ApiFehler k) when (k.Status == 404) { return; }
            catch (Exception e) { MelonLogger.Warning("Herausforderungen: " + e.Message); return; }

            Herausforderungen = liste;
            // The comparison also replaces the remembered status snapshot, so a notice comes up
            // once per status change and not on every poll.
            List<string[]> meldungen = HerausforderungenVergleichen(liste);
            // Handing the list to Rennstrecke and showing the notices both touch the game, so they
            // run on the main thread. The block returns 0 only because AufHaupt expects a function
            // with a result.
            await Mod.AufHaupt(() =>
            {
                Rennstrecke.HerausforderungSetzen(liste);
                foreach (string[] m in meldungen)
                    Spiel.Hinweis(m[0], m[1]);
                return 0;
            });
        }

        /// <summary>
        /// Builds the short description: 1 round gives "1 Runde …" and 3 rounds give "3 Runden …".
        /// The stake part is appended only when Einsatz is above 0.
        /// </summary>
        public static string HerausforderungWas(HerausforderungInfo h)
            => $"{h.Runden} Runde{(h.Runden > 1 ? "n" : "")} {h.StreckeAnzeige}"
               + (h.Einsatz > 0 ? ", Einsatz " + TauschInfo.Geld(h.Einsatz) : "");

        /// <summary>
        /// Returns a title and a detail line for a decided challenge, seen from the local player.
        /// Role "a" means this player issued the challenge, and counts as b only when this player
        /// is the one who accepted it.
        /// </summary>
        public static string[] HerausforderungErgebnis(HerausforderungInfo h)
        {
            string ich = Spielername;
            bool aIch = h.Rolle == "a";
            bool bIch = !aIch && h.AngenommenVon == ich;
            // Own and opposing times exist only for a participant. For an onlooker both stay null,
            // and the text falls back to both names, with a missing time shown as 0.
            long? mein = aIch ? h.ZeitA : (bIch ? h.ZeitB : null);
            long? dein = aIch ? h.ZeitB : (bIch ? h.ZeitA : null);
            string gegen = mein.HasValue && dein.HasValue
                ? Rennstrecke.Zeit(mein.Value) + " gegen " + Rennstrecke.Zeit(dein.Value)
                : h.Von + " " + Rennstrecke.Zeit(h.ZeitA ?? 0) + " gegen " + h.AngenommenVon + " " + Rennstrecke.Zeit(h.ZeitB ?? 0);
            // A null winner is treated as a draw.
            if (h.Gewinner == null)
                return new[] { "Unentschieden!",
                               gegen + (h.Einsatz > 0 ? " - jeder bekommt seinen Einsatz zurück." : "") };
            bool ichGewinner = h.Gewinner == ich;
            // A null ZeitB means the second driver did not finish. Otherwise the gap is the
            // absolute difference divided by 1000: ZeitA 61234 and ZeitB 60000 give "1.234 s".
            string abstand = h.ZeitB != null
                ? $"{gegen} - {Math.Abs((h.ZeitA ?? 0) - h.ZeitB.Value) / 1000.0:0.000} s"
                : aIch ? h.AngenommenVon + " hat das Rennen nicht zu Ende gefahren"
                  : bIch ? "Du hast das Rennen nicht zu Ende gefahren"
                  : h.AngenommenVon + " hat das Rennen nicht zu Ende gefahren";
            // Only participants see the payout, which is twice the stake: Einsatz 500 shows 1000
            // going to the winner.
            if (h.Einsatz > 0 && (aIch || bIch))
                abstand += ichGewinner
                    ? " - " + TauschInfo.Geld(2 * h.Einsatz) + " kommen zu dir"
                    : " - " + TauschInfo.Geld(2 * h.Einsatz) + " gehen an " + h.Gewinner;
            return new[] { ichGewinner ? "Herausforderung gewonnen!" : h.Gewinner + " gewinnt die Herausforderung", abstand };
        }

        /// <summary>
        /// Returns one notice per challenge whose status is new or has changed since the last call.
        /// On the very first call (no snapshot yet) it shows only open invitations from others and
        /// a pending turn for the player who accepted.
        /// </summary>
        private static List<string[]> HerausforderungenVergleichen(List<HerausforderungInfo> liste)
        {
            var meldung = new List<string[]>();
            var vorher = herausforderungVorher;
            // The snapshot is rebuilt from this list before the loop. Duplicate ids keep the first
            // status, and an id missing from the list is forgotten.
            herausforderungVorher = liste.GroupBy(h => h.Id)
                .ToDictionary(g => g.Key, g => g.First().Status);
            foreach (HerausforderungInfo h in liste)
            {
                string frueher = null;
                // An unchanged status is skipped. An id that was not in the snapshot leaves
                // frueher null, so it counts as changed.
                if (vorher != null && vorher.TryGetValue(h.Id, out frueher) && frueher == h.Status)
                    continue;
                string was = HerausforderungWas(h);
                string vom = $"{h.Von} hat {Rennstrecke.Zeit(h.ZeitA ?? 0)} vorgelegt ({h.AutoA})";
                // At the first poll, status transitions that happened earlier are not announced,
                // so old refusals or expiries do not flood in at startup.
                if (vorher == null)
                {
                    // allererste Abfrage: nur was wirklich offen steht
                    if (h.Status == "offen" && h.Rolle != "a")
                        meldung.Add(new[] { h.Von + " fordert " + (h.An == null ? "alle" : "dich") + " heraus",
                                            was + ". " + vom + ". F8 > Rennen" });
                    else if (h.Status == "angenommen" && h.Rolle == "b" && h.AngenommenVon == Spielername)
                        meldung.Add(new[] { "Herausforderung", "Du bist dran: " + was + " gegen " + h.Von +
                                            ". Der Start an der Ampel zählt." });
                }
                else if (h.Status == "neu" && h.Rolle == "b")
                    meldung.Add(new[] { h.Von + " fordert dich heraus", was + " - " + h.Von + " fährt zuerst." });
                else if (h.Status == "offen" && h.Rolle != "a")
                    meldung.Add(new[] { h.Von + " fordert " + (h.An == null ? "alle" : "dich") + " heraus",
                                        was + ". " + vom + ". F8 > Rennen" });
                else if (h.Status == "angenommen" && h.Rolle == "a")
                    meldung.Add(new[] { "Herausforderung angenommen",
                                        h.AngenommenVon + " fährt gegen dein Rennen (" + was + ")." });
                else if (h.Status == "entschieden" && !ErgebnisGezeigt.ContainsKey(h.Id))
                    meldung.Add(HerausforderungErgebnis(h));
                else if (h.Status == "abgelehnt" && h.Rolle == "a")
                    meldung.Add(new[] { "Herausforderung abgelehnt", h.An + " will nicht" +
                                        (h.Einsatz > 0 ? " - dein Einsatz kommt zurück." : ".") });
                else if (h.Status == "abgelaufen")
                    meldung.Add(new[] { "Herausforderung abgelaufen",
                                        was + (h.Einsatz > 0 ? " - der Einsatz kommt zurück." : "") });
                else if (h.Status == "abgebrochen" && h.Rolle == "a")
                    meldung.Add(new[] { "Herausforderung verfallen", "Das Rennen wurde nicht zu Ende gefahren"
                                        + (h.Einsatz > 0 ? " - dein Einsatz kommt zurück." : ".") });
            }
            return meldung;
        }

        // Einsatz abbuchen, bevor das Rennen losgeht
        private static async Task<bool> EinsatzBezahlen(Login login, TauschInfo t, string was,
                                                         string kategorie = "rennen")
        {
            // A missing Betrag counts as 0.
            int betrag = t.Betrag ?? 0;
            // Checks the funds, marks the trade as pending with a UTC timestamp, books the money
            // and saves. The marker is set before booking, so a stop between booking and saving
            // leaves a trace in Offen. If the save fails, the booking is reversed and the marker
            // removed.
            bool abgegeben = await Mod.AufHaupt(() =>
            {
                if (Spiel.Geld < betrag) return false;
                Offen.Setzen(t.Id, DateTime.UtcNow.Ticks);
                Spiel.GeldBuchen(-betrag, kategorie, was);
                // Absturzpunkt names the stages before and after saving.
                Spiel.Absturzpunkt("abgabe-vor-speichern");
                if (Spiel.Speichern()) { Spiel.Absturzpunkt("abgabe-nach-speichern"); return true; }
                Spiel.GeldBuchen(betrag, kategorie, was);
                Offen.Entfernen(t.Id);
                return false;
            });
            // The server learns the outcome either way, "abgegeben" or "abbrechen", and only then
            // is the pending marker cleared.
            await Api.Aktion(login.Token, t.Id, abgegeben ? "abgegeben" : "abbrechen");
            Offen.Entfernen(t.Id);
            MelonLogger.Msg($"Einsatz {betrag} ({was}) - {(abgegeben ? "abgebucht" : "abgebrochen")}");
            return abgegeben;
        }

        // darf der Einsatz aus der Spielkasse kommen?
        private static async Task<string> EinsatzPruefen(int einsatz)
        {
            // A stake of 0 or less needs no check. Null means allowed; any other value is the
            // reason shown to the player.
            if (einsatz <= 0) return null;
            return await Mod.AufHaupt(() =>
                Spiel.InWerkstatt
                    ? (Spiel.Geld >= einsatz ? null : "Nicht genug Geld (" + TauschInfo.Geld(Spiel.Geld) + ").")
                    : "Mit Einsatz geht das nur in der Werkstatt (dort wird gespeichert).");
        }

        // ---------- Herausforderungen

        public static void HerausforderungAnlegen(string an, string strecke, string streckenname, int runden, int einsatz)
            => Task.Run(() => Einzeln("Herausfordern", async () =>
            {
                // Checks the stake before contacting the server, so a challenge is not created
                // when the money is missing or the player is outside the workshop.
                var login = await Anmeldung();
                if (login.Token == null) { Meldung = login.Fehlt; return; }
                string nein = await EinsatzPruefen(einsatz);
                if (nein != null) { Meldung = nein; return; }
                // The current save version is read on the main thread and sent with the request.
                byte save = await Mod.AufHaupt(() => Spiel.SaveVersion);
                HerausforderungAntwort a;
                try
                {
                    // An empty or null target is sent as null, which the log and the messages
                    // treat as a challenge to everyone.
                    a = await Api.HerausforderungAnlegen(login.Token, string.IsNullOrEmpty(an) ? null : an,
                                                          strecke, streckenname, runden, einsatz, save);
                }
                catch (ApiFehler e) { Meldung = e.Message; return; }
                // zurueck is true only when the server returned a stake trade and paying it
                // failed. Without a Tausch there is nothing to pay, and the challenge counts as
                // set up.
                bool zurueck = a.Tausch != null && !await EinsatzBezahlen(login, a.Tausch,
                    $"Einsatz Rennen #{a.Herausforderung.Id}");
                Meldung = zurueck
                    ? "Einsatz nicht abgebucht - die Herausforderung ist zurückgezogen."
                    : "Herausforderung steht: fahr jetzt " + HerausforderungWas(a.Herausforderung)
                      + " - der Start an der Ampel zählt.";
                MelonLogger.Msg($"Herausforderung #{a.Herausforderung.Id} an {(string.IsNullOrEmpty(an) ? "alle" : an)}: {HerausforderungWas(a.Herausforderung)}");
                // Reloading right away makes the new challenge appear in the list and updates the
                // status snapshot.
                await HerausforderungenLaden(login.Token);
            }));

        /// <summary>
        /// Runs one server-side action on a challenge. Only "annehmen" and "revanche" commit a
        /// stake, so only those two are checked against the player's money first.
        /// </summary>
        public static void HerausforderungAktion(HerausforderungInfo h, string aktion)
            => Task.Run(() => Einzeln(aktion, async () =>
            {
                var login = await Anmeldung();
                if (login.Token == null) { Meldung = login.Fehlt; return; }
                // The is-pattern binds nein only for a non-null reason, so an allowed stake
                // continues.
                if ((aktion == "annehmen" || aktion == "revanche") &&
                    await EinsatzPruefen(h.Einsatz) is string nein) { Meldung = nein; return; }
                byte save = await Mod.AufHaupt(() => Spiel.SaveVersion);
                HerausforderungAntwort a;
                try { a = await Api.HerausforderungAktion(login.Token, h.Id, aktion, save); }
                catch (ApiFehler e) { Meldung = e.Message; return; }
                bool zurueck = a.Tausch != null && !await EinsatzBezahlen(login, a.Tausch,
                    $"Einsatz Rennen #{a.Herausforderung.Id}");
                // The message is picked by action. Any action not listed leaves the previous
                // Meldung in place.
                Meldung = zurueck
                    ? "Einsatz nicht abgebucht - " + (aktion == "annehmen" ? "nicht angenommen." : "Revanche zurückgezogen.")
                    : aktion == "annehmen"
                    ? "Angenommen: fahr " + HerausforderungWas(h) + " gegen den Geist von " + h.Von
                      + " - der Start an der Ampel zählt."
                    : aktion == "revanche"
                    ? "Revanche steht: fahr jetzt " + HerausforderungWas(h) + " - " + h.Gewinner + " fährt danach gegen dich."
                    : aktion == "ablehnen" ? "Abgelehnt."
                    : aktion == "zurueckziehen" ? "Zurueckgezogen" + (h.Einsatz > 0 && h.EinsatzAOk ? " - der Einsatz kommt zurück." : ".")
                    : Meldung;
                MelonLogger.Msg($"Herausforderung #{h.Id}: {aktion}");
                await HerausforderungenLaden(login.Token);
                // bei einem Abbruch des Herausforderers hat der Server den Einsatz zurueckgeholt
                if (h.Einsatz > 0 && (aktion == "ablehnen" || aktion == "zurueckziehen"))
                    await AbgleichIntern(login);
            }));

        // Einzahlung erst hier in der Werkstatt, von dort aus speichern
        public static void KontoEinzahlen(long kontoId, string kontoName, int betrag)
            => Task.Run(async () =>
            {
                var login = await Anmeldung();
                if (login.Token == null) { Meldung = login.Fehlt; return; }
                // Pays in chunks of at most TauschInfo.MaxGeld. Each chunk is checked, booked,
                // saved and then reported to the server. For example, 2.5 times MaxGeld becomes
                // three chunks: MaxGeld, MaxGeld and half of MaxGeld.
                int rest = betrag, insgesamt = 0, teile = 0, saldo = 0;
                while (rest > 0)
                {
                    int hier = Math.Min(rest, TauschInfo.MaxGeld);
                    // The workshop and money check repeats for every chunk, because the previous
                    // chunk has already lowered Spiel.Geld.
                    string grund = await Mod.AufHaupt(() =>
                        Spiel.InWerkstatt
                            ? (Spiel.Geld >= hier ? null : "Nicht genug Geld (" + TauschInfo.Geld(Spiel.Geld) + ").")
                            : "Einzahlen geht nur in der Werkstatt (dort wird gespeichert).");
                    if (grund != null) { Meldung = grund; return; }
                    bool gespeichert = await Mod.AufHaupt(() =>
                    {
                        // A fixed key "0" marks the pending deposit only for the duration of the
                        // save, and it is removed whatever the save result.
                        Offen.Setzen("0", DateTime.UtcNow.Ticks);
                        Spiel.GeldBuchen(-hier, "konto", kontoName);
                        // erst nach dem Speichern geht das Geld auf dem Konto ein
                        bool ok = Spiel.Speichern();
                        if (!ok) Spiel.GeldBuchen(hier, "konto", kontoName);
                        Offen.Entfernen("0");
                        return ok;
                    });
                    // The loop stops at the first failed save. Chunks saved before that stay
                    // deposited.
                    if (!gespeichert) { Meldung = "Speichern ging nicht - nicht eingezahlt."; return; }
                    // Save version and level are read after the save. A negative level is sent as
                    // null.
                    var merk = await Mod.AufHaupt(() => (Save: (int)Spiel.SaveVersion, Stufe: Spiel.Stufe()));
                    await Api.KontoEinzahlen(login.Token, kontoId, hier, merk.Save, merk.Stufe < 0 ? null : merk.Stufe);
                    MelonLogger.Msg($"Konto {kontoId} ({kontoName}): Einzahlung {hier}");
                    insgesamt += hier; rest -= hier; teile++;
                }
                // The balance is looked up once after all chunks. If the account is not in the
                // list, saldo stays 0.
                foreach (var k in (await Api.Konten(login.Token))?.Konten ?? new List<KontoInfo>())
                    if (k.Id == kontoId) { saldo = k.Saldo; break; }
                // The confirmation SMS goes out only when the phone book has a number for this
                // account name.
                string telefon = Telefonbuch.Nummer(kontoName);
                if (telefon != null)
                    Spiel.SmsEmpfangen("Konto", kontoName, telefon,
                        "Hallo! Einzahlung: " + TauschInfo.Geld(insgesamt) + ", Kontostand " + TauschInfo.Geld(saldo));
                Meldung = teile > 1 ? $"{teile} Einzahlungen ({TauschInfo.Geld(insgesamt)}) - die Konten sind groesser als das Geld passt."
                                    : TauschInfo.Geld(insgesamt) + " eingezahlt.";
                await AbgleichIntern(login);
            });

        // Geld aufs Spielgeld - erst wenn der Server es bestaetigt hat
        public static void KontoAbheben(long kontoId, string kontoName, int betrag)
            => Task.Run(() => Einzeln("Abheben", async () =>
            {
                // Withdrawing does not book any game money here. The server handles it, and the
                // money arrives later as a delivery that AbgleichIntern picks up.
                var login = await Anmeldung();
                if (login.Token == null) { Meldung = login.Fehlt; return; }
                try { await Api.KontoAbheben(login.Token, kontoId, betrag); }
                catch (ApiFehler e) { Meldung = e.Message; return; }
                MelonLogger.Msg($"Konto {kontoId} ({kontoName}): Abhebung {betrag} - kommt als Zustellung");
                await AbgleichIntern(login);
                // The success text is set after the sync, so it is what the player sees last
                // before KontoFertig.
                Meldung = TauschInfo.Geld(betrag) + " von \"" + kontoName + "\" abgehoben.";
                await KontoFertig(login, kontoId);
            }));

        // Konto loeschen, solange es noch leer ist - zurueck kommt nichts mehr
        public static void KontoAufloesen(long kontoId, string kontoName)
            => Task.Run(() => Einzeln("KontoAufloesen", async () =>
            {
                var login = await Anmeldung();
                if (login.Token == null) { Meldung = login.Fehlt; return; }
                // Closing runs entirely on the server. On an API error the message is shown and
                // KontoFertig is skipped.
                try { await Api.KontoAufloesen(login.Token, kontoId); }
                catch (ApiFehler e) { Meldung = e.Message; return; }
                MelonLogger.Msg($"Konto {kontoId} ({kontoName}): aufgeloest - Nummer {Telefonbuch.KontoZiffern(kontoId)} ist wieder frei");
                await KontoFertig(login, kontoId);
            }));

        // Ueberweisung an einen anderen Spieler - landet in seiner Post
        public static void KontoUeberweisen(long kontoId, string kontoName, string an, int betrag)
            => Task.Run(() => Einzeln("Ueberweisen", async () =>
            {
                var login = await Anmeldung();
                if (login.Token == null) { Meldung = login.Fehlt; return; }
                // A transfer moves money between server accounts only. The game's money stays
                // untouched, and the amount ends up in the recipient's mail.
                try { await Api.KontoUeberweisen(login.Token, kontoId, an, betrag); }
                catch (ApiFehler e) { Meldung = e.Message; return; }
                MelonLogger.Msg($"Konto {kontoId} ({kontoName}): Ueberweisung {betrag} an {an}");
                Meldung = TauschInfo.Geld(betrag) + " von \"" + kontoName + "\" an " + an + " - liegt in seiner Post.";
                await KontoFertig(login, kontoId);
            }));

        // alle anderen Aktionen
        public static void Aktion(string tauschId, string aktion)
            => Task.Run(() => Einzeln(aktion, async () =>
            {
                // Without a token this returns silently and leaves Meldung unchanged. API errors
                // from Aktion are not caught here.
                var login = await Anmeldung();
                string token = login.Token;
                if (token == null) return;
                var erg = await Api.Aktion(token, tauschId, aktion);
                Meldung = erg.Anzeige + ": " + erg.Status;
                // Only accepting an offer that is a sale triggers payment.
                if (aktion == "annehmen" && erg.Verkauf) await Bezahlen(login, erg);
                await AbgleichIntern(login);
            }));

        // Kaufen: beim Server beanspruchen, bezahlen, dann als bezahlt melden
        public static void MarktKaufen(string tauschId) => MarktKaufenMehrere(new List<string> { tauschId });

        // mehrere auf einmal: erst alle beanspruchen, dann zusammen bezahlen
        public static void MarktKaufenMehrere(List<string> ids)
            => Task.Run(() => Einzeln("Kaufen", async () =>
            {
                var login = await Anmeldung();
                if (login.Token == null) { Meldung = login.Fehlt; return; }
                // Claims every id first and counts each ApiFehler as gone. With several ids, a
                // progress message shows which one is in hand.
                var beansprucht = new List<TauschInfo>();
                int weg = 0;
                try
                {
                    foreach (string id in ids)
                    {
                        if (ids.Count > 1) Meldung = $"Kaufe ... {beansprucht.Count + weg + 1} von {ids.Count}";
                        try { beansprucht.Add(await Api.Kaufen(login.Token, id)); }
                        catch (ApiFehler f) { weg++; MelonLogger.Msg("Kaufen " + id + ": nicht mehr zu haben - " + f.Message); }
                    }
                    if (weg > 0 && beansprucht.Count == 0) Meldung = "Nicht mehr zu haben - jemand war schneller.";

                    // Only claimed entries marked as a sale are paid. An empty set of sales counts
                    // as paid.
                    var kaeufe = beansprucht.Where(t => t.Verkauf).ToList();
                    bool bezahlt = kaeufe.Count == 0 || await BezahlenMehrere(login, kaeufe);
                    if (bezahlt && beansprucht.Count > 0)
                    {
                        // When everything was claimed and there was a single id, the Meldung
                        // already set by Bezahlen stays. For 3 ids with 2 claimed the text reads
                        // "2 von 3 gekauft - 1 waren nicht mehr zu haben."
                        string was = beansprucht.Count == ids.Count
                            ? (ids.Count > 1 ? $"{beansprucht.Count} Stück gekauft." : Meldung)
                            : $"{beansprucht.Count} von {ids.Count} gekauft - {weg} waren nicht mehr zu haben.";
                        Meldung = was;
                    }
                }
                finally { await AbgleichIntern(login); }
            }));

        // alles Eigene holen - bezahlt wird nicht
        public static void ZurueckholenMehrere(List<string> ids)
            => Task.Run(() => Einzeln("Zurueckholen", async () =>
            {
                var login = await Anmeldung();
                if (login.Token == null) { Meldung = login.Fehlt; return; }
                int geschafft = 0;
                try
                {
                    // Withdraws the ids one by one. The first failure ends the loop and the count
                    // message is skipped, but the finally sync still runs.
                    foreach (string id in ids)
                    {
                        await Api.Aktion(login.Token, id, "zurueckziehen");
                        geschafft++;
                    }
                    Meldung = geschafft + " zurueckgeholt.";
                }
                finally { await AbgleichIntern(login); }
            }));

        // alle gekauften Sachen auf einmal bezahlen - ein einziges Speichern
        private static async Task<bool> BezahlenMehrere(Login login, List<TauschInfo> kaeufe)
        {
            // A single purchase goes through Bezahlen. Otherwise the prices are summed, with a
            // missing price counting as 0, and everything is paid with one booking and one save.
            if (kaeufe.Count == 1) return await Bezahlen(login, kaeufe[0]);
            int summe = kaeufe.Sum(t => t.Preis ?? 0);
            string nein = await Mod.AufHaupt(() =>
                Spiel.InWerkstatt
                    ? (Spiel.Geld >= summe ? null
                       : "Nicht genug Geld (" + TauschInfo.Geld(Spiel.Geld) + " von " + TauschInfo.Geld(summe) + ").")
                    : "Bezahlen geht nur in der Werkstatt.");
            // When money or location does not fit, every claimed offer is declined on the server,
            // so nothing stays reserved.
            if (nein != null)
            {
                Meldung = nein + " Angebote zurückgegeben.";
                foreach (TauschInfo t in kaeufe) await Api.Aktion(login.Token, t.Id, "ablehnen");
                return false;
            }
            bool ok = await Mod.AufHaupt(() =>
            {
                // Funds are checked again inside the main-thread block, because the money can
                // change between the earlier check and this one.
                if (Spiel.Geld < summe) return false;
                long jetzt = DateTime.UtcNow.Ticks;
                // Every item gets the same timestamp.
                foreach (var t in kaeufe) Offen.Setzen(t.Id, jetzt);    // vor dem Kauf merken
                Spiel.GeldBuchen(-summe, "tausch", "");
                Spiel.Absturzpunkt("kauf-vor-speichern");
                if (Spiel.Speichern()) { Spiel.Absturzpunkt("kauf-nach-speichern"); return true; }
                Spiel.GeldBuchen(summe, "tausch", "");
                foreach (var t in kaeufe) Offen.Entfernen(t.Id);
                return false;
            });
            if (!ok) { Meldung = "Speichern ging nicht - noch nicht bezahlt."; return false; }
            // Each item is reported as paid on its own, and its pending marker is cleared right
            // after that report.
            foreach (TauschInfo t in kaeufe) { await Api.Aktion(login.Token, t.Id, "bezahlt"); Offen.Entfernen(t.Id); }
            // The summary names only the first item's Anzeige, together with the total count and
            // the sum.
            Meldung = $"{kaeufe.Count}x {kaeufe[0].Anzeige} gekauft für {TauschInfo.Geld(summe)}.";
            await Mod.AufHaupt(() =>
            {
                Spiel.Hinweis("Gekauft", $"{kaeufe.Count}x {kaeufe[0].Anzeige} für {TauschInfo.Geld(summe)}");
                return 0;
            });
            return true;
        }

        // Kauf bezahlen und im Spielstand speichern - erst **dann** darf der Server das Angebot beenden
        private static async Task<bool> Bezahlen(Login login, TauschInfo t)
        {
            // A price of 0 or less succeeds at once, without touching the game money or the
            // server.
            int preis = t.Preis ?? 0;
            if (preis <= 0) return true;
            string nein = await Mod.AufHaupt(() =>
                Spiel.InWerkstatt
                    ? (Spiel.Geld >= preis ? null
                       : "Nicht genug Geld (" + TauschInfo.Geld(Spiel.Geld) + " von " + TauschInfo.Geld(preis) + ").")
                    : "Bezahlen geht nur in der Werkstatt.");
            // If the player cannot pay, the offer is declined on the server so it is not left
            // claimed.
            if (nein != null)
            {
                Meldung = nein + " Angebot zurückgegeben.";
                await Api.Aktion(login.Token, t.Id, "ablehnen");
                return false;
            }
            // Same order as in BezahlenMehrere: mark pending, book, save, and undo both if the
            // save fails. The server hears "bezahlt" only after a successful save.
            bool ok = await Mod.AufHaupt(() =>
            {
                if (Spiel.Geld < preis) return false;
                Offen.Setzen(t.Id, DateTime.UtcNow.Ticks);
                Spiel.GeldBuchen(-preis, "tausch", "");
                Spiel.Absturzpunkt("kauf-vor-speichern");
                if (Spiel.Speichern()) { Spiel.Absturzpunkt("kauf-nach-speichern"); return true; }
                Spiel.GeldBuchen(preis, "tausch", "");
                Offen.Entfernen(t.Id);
                return false;
            });
            if (!ok) { Meldung = "Speichern ging nicht - noch nicht bezahlt."; return false; }
            await Api.Aktion(login.Token, t.Id, "bezahlt");
            Offen.Entfernen(t.Id);
            Meldung = t.Anzeige + " gekauft für " + TauschInfo.Geld(preis) + ".";
            await Mod.AufHaupt(() =>
            {
                Spiel.Hinweis("Gekauft", t.Anzeige + " fuer " + TauschInfo.Geld(preis));
                return 0;
            });
            return true;
        }


        // ist das eine der Meldungen, die der Abgleich ohne Anmeldung setzt?
        private static bool IstStartmeldung(string text)
            => text == "Kein Spielstand geladen."
               || text.StartsWith("Kein Token für Profil")
               || text.StartsWith("Kein Token fuer Profil");

        // Spielstand und Server fragen, ohne dass ich etwas tue
        public static void Abgleich()
            => Task.Run(() => Einzeln("Abgleich", async () =>
            {
                var login = await Anmeldung();
                if (login.Token == null)
                {
                    // Without a token the player name is cleared, and the reason becomes a start
                    // message.
                    Spielername = null;
                    // A negative profile means no save is loaded. A sandbox login uses its own
                    // Fehlt text, and otherwise the token for this profile is missing from the cfg
                    // file.
                    string grund = login.Profil < 0 ? "Kein Spielstand geladen."
                       : login.Sandbox ? login.Fehlt
                       : $"Kein Token für Profil {login.Profil} in CMS21_Multiplayer.cfg.";
                    Meldung = grund;
                    return;
                }
                await AbgleichIntern(login);
            }));
    }
}
