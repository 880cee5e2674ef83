/*
 * Applies server-side deliveries (money, upgrade points, parts, part groups and cars) to the
 * loaded save, and runs the player's actions on jobs, loans and cases. Zustellen keeps only
 * deliveries that fit the current save version. It applies them in one main-thread callback,
 * marking each one in Offen before inserting it, then saves. If anything throws or the save fails,
 * it hands the collected changes to Rueckgaengig. Only after that step does it report accepted
 * deliveries to the server and clear their marks. The public actions each run as a background task
 * through Einzeln. They log in with Anmeldung, check game state through Mod.AufHaupt, call the
 * server, set Meldung, and refresh through Aktualisieren or AbgleichIntern.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CMS21_Multiplayer
{
    /// <summary>Senden und Empfangen in einem Ablauf.</summary>
    internal static partial class Tausch
    {
        /// <summary>
        /// Drives one delivery pass for a logged-in player. It filters by save version, applies and
        /// saves on the main thread, replaces Stockt with the reasons for rejected or waiting
        /// items, and then reports each accepted item as "zugestellt" and shows a notice for it. A
        /// failed save ends the pass after setting Meldung, without reporting anything to the
        /// server.
        /// </summary>
        private static async System.Threading.Tasks.Task Zustellen(Login login, List<TauschInfo> zustellungen)
        {
            string token = login.Token;
            // The save version is game state, so it is read on the main thread like every other
            // Spiel access here.
            byte version = await Mod.AufHaupt(() => Spiel.SaveVersion);
            // Geld und Punkte sind version-unabhaengig, Teile und Autos nur
            // fuer die gerade geladene Save-Version.
            List<TauschInfo> passend = zustellungen
                .Where(z => z.IstGeld || z.IstPunkte || z.SaveVersion == version)
                .ToList();
            // Skipped deliveries are only logged. They never reach the accepted list, so they are
            // not reported and stay pending on the server.
            foreach (TauschInfo abseits in zustellungen.Except(passend))
            {
                MelonLoader.MelonLogger.Warning($"{abseits.Anzeige} uebersprungen: Save-Version {abseits.SaveVersion}, das Spiel hat {version}.");
            }

            // These three are written inside the main-thread callback and read after it returns;
            // stockt collects delivery id to reason for items that did not arrive.
            string vollMeldung = null;
            string hinweisMeldung = null;
            var stockt = new Dictionary<string, string>();
            // Applying, saving and undoing happen inside this single callback. It returns the
            // deliveries to report (new plus already present), or null when the save failed and
            // everything was undone.
            List<TauschInfo> angenommen = await Mod.AufHaupt(() =>
            {
                var inv = Spiel.Inventar();
                // Pairs each newly applied delivery with what identifies it in the game: the car
                // park slot for cars, the item or group UID for parts, and 0 for money and points,
                // which are undone through their sums instead.
                var neu = new List<KeyValuePair<TauschInfo, long>>();
                var vorhanden = new List<TauschInfo>();
                var warten = new List<TauschInfo>();
                var abgewiesen = new List<KeyValuePair<TauschInfo, string>>();
                long geldSumme = 0;
                bool geldGebucht = false;
                int punkteZusatz = 0;
                // Stays -1 unless points are actually added; it is passed to Rueckgaengig together
                // with geldGebucht so only what happened is handed over.
                int punkteVorher = -1;
                try
                {
                    foreach (TauschInfo z in passend)
                    {
                        // Reads the mark an earlier pass stored with Offen.Setzen: a tick
                        // timestamp for money and points, a slot for cars, or a UID for parts. A
                        // mark still present means that pass inserted the item but was not
                        // confirmed.
                        long? nr = Offen.Uid(z.Id);
                        if (z.IstGeld || z.IstPunkte)
                        {
                            // With a timestamp mark, the item counts as already credited when the
                            // profile was saved after that moment; otherwise it is credited again,
                            // because a crediting that was never saved is gone.
                            if (nr != null && Spiel.GespeichertSeit(login.Profil, nr.Value))
                            {
                                // Die eigene Einspielung ist bereits im aktuellen Spielstand -
                                // kein zweites Gutschreiben.
                                vorhanden.Add(z);
                            }
                            else
                            {
                                // The timestamp is stored before crediting so that a crash after
                                // the save can be recognised by the check above on the next pass.
                                Offen.Setzen(z.Id, DateTime.UtcNow.Ticks);
                                if (z.IstPunkte)
                                {
                                    // A missing amount counts as 0. Points and money are summed
                                    // and booked once after the loop, not per delivery.
                                    punkteZusatz += z.Betrag ?? 0;
                                }
                                else
                                {
                                    geldSumme += z.Betrag ?? 0;
                                }
                                neu.Add(new KeyValuePair<TauschInfo, long>(z, 0L));
                            }
                        }
                        else if (z.IstAuto)
                        {
                            // With a stored slot, the car counts as present when that slot holds a
                            // car with the expected id; the long mark is narrowed to int for the
                            // slot.
                            if (nr != null && Spiel.AutoStehtAuf((int)nr.Value, z.TeilId))
                            {
                                vorhanden.Add(z);
                                continue;
                            }
                            // AutoLadbar returns null when the car can be loaded, otherwise the
                            // reason that is later shown to the player; a missing Config is passed
                            // as 0.
                            string warum = Spiel.AutoLadbar(z.TeilId, z.Config ?? 0);
                            if (warum != null)
                            {
                                abgewiesen.Add(new KeyValuePair<TauschInfo, string>(z, warum));
                                continue;
                            }
                            // A negative slot means the car park is full. The car is neither
                            // rejected nor applied, so it stays on the server and is listed in
                            // Stockt as waiting.
                            int platz = Spiel.FreierPlatz();
                            if (platz < 0)
                            {
                                // Kein freier Platz - die Zustellung wartet beim Server.
                                warten.Add(z);
                                continue;
                            }
                            NewCarData daten = null;
                            // A build that throws is logged and then handled exactly like a null
                            // result, so one broken car does not abort the other deliveries.
                            try { daten = Spiel.ErzeugenAuto(z.Daten); }
                            catch (Exception ex) { MelonLoader.MelonLogger.Warning("Auto " + z.Anzeige + " nicht aufbaubar: " + ex.Message); }
                            if (daten == null)
                            {
                                abgewiesen.Add(new KeyValuePair<TauschInfo, string>(z, "Auto liess sich nicht aufbauen - es bleibt beim Server (Log)."));
                                continue;
                            }
                            // Die Daten muessen zur Angabe passen -
                            // fremde/veraltete Daten sollen nicht unter falschem Namen eingesetzt werden.
                            if (daten.carToLoad != z.TeilId)
                            {
                                MelonLoader.MelonLogger.Warning("Auto " + z.Anzeige + ": Daten sind " + daten.carToLoad + ", angegeben " + z.TeilId + " - nicht eingesetzt.");
                                abgewiesen.Add(new KeyValuePair<TauschInfo, string>(z, "Autodaten passen nicht zur Angabe - es bleibt beim Server (Log)."));
                                continue;
                            }
                            // The slot is recorded before placing the car so an interrupted pass
                            // finds it through AutoStehtAuf; if the car park refuses the car the
                            // mark is removed again and the delivery is rejected.
                            Offen.Setzen(z.Id, platz);
                            if (!Spiel.AutoSetzen(platz, daten))
                            {
                                Offen.Entfernen(z.Id);
                                abgewiesen.Add(new KeyValuePair<TauschInfo, string>(z, "Parkhaus hat das Auto nicht angenommen."));
                            }
                            else
                            {
                                neu.Add(new KeyValuePair<TauschInfo, long>(z, platz));
                                // Records the car's installed parts, conditions and factory plate
                                // for later comparison. The branches are tried in order: a
                                // borrowed loan matches regardless of sender, while pool and
                                // accepted-job cars only count when someone else sent them. Only
                                // the first match is recorded.
                                if (z.AuftragId != null && Leihen.Geliehen.Any(l => l.Id == z.AuftragId))
                                {
                                    Leihstand.Merken(z.AuftragId, Spiel.Eingebaut(daten), Spiel.Zustaende(daten), Spiel.Werkskennzeichen(daten.LicensePlatesData), z.Name, z.Von);
                                }
                                else if (z.AuftragId != null && z.Von != Spielername && Pool.Autos.Any(p => p.Id == z.AuftragId))
                                {
                                    Poolstand.Merken(z.AuftragId, Spiel.Werkskennzeichen(daten.LicensePlatesData), z.Name, Spiel.Eingebaut(daten), Spiel.Zustaende(daten));
                                }
                                else if (z.AuftragId != null && z.Von != Spielername && Auftraege.Angenommen.Any(a => a.Id == z.AuftragId))
                                {
                                    Leihstand.Merken(z.AuftragId, Spiel.Eingebaut(daten), Spiel.Zustaende(daten), Spiel.Werkskennzeichen(daten.LicensePlatesData), z.Name, z.Von);
                                }
                            }
                        }
                        else if (nr != null && Spiel.Hat(nr.Value))
                        {
                            vorhanden.Add(z);
                        }
                        else
                        {
                            // Parts come as a group or a single item. A group is built first and
                            // then checked, while a single item is checked by TeilId before it is
                            // built; both end with a UID that is stored in Offen before the
                            // inventory change.
                            string hinweis;
                            long uid;
                            if (z.Art == "group")
                            {
                                GroupItem g = null;
                                try { g = Spiel.ErzeugenGruppe(z.Daten); }
                                catch (Exception ex) { MelonLoader.MelonLogger.Warning("Gruppe " + z.Anzeige + " nicht aufbaubar: " + ex.Message); }
                                if (g == null)
                                {
                                    abgewiesen.Add(new KeyValuePair<TauschInfo, string>(z, "Teilegruppe liess sich nicht aufbauen - sie bleibt beim Server (Log)."));
                                    continue;
                                }
                                // GruppeLadbar, like TeilLadbar, returns a rejection reason or
                                // null, and sets hinweis to an optional note that does not block
                                // the delivery.
                                string warum = Spiel.GruppeLadbar(g, out hinweis);
                                if (warum != null)
                                {
                                    abgewiesen.Add(new KeyValuePair<TauschInfo, string>(z, warum));
                                    continue;
                                }
                                // Storing the UID before AddGroup lets Spiel.Hat recognise the
                                // group on a later pass if this one is interrupted after the
                                // insert.
                                uid = g.UID;
                                Offen.Setzen(z.Id, uid);
                                inv.AddGroup(g);
                            }
                            else
                            {
                                string warum = Spiel.TeilLadbar(z.TeilId, out hinweis);
                                if (warum != null)
                                {
                                    abgewiesen.Add(new KeyValuePair<TauschInfo, string>(z, warum));
                                    continue;
                                }
                                Item item = null;
                                try { item = Spiel.Erzeugen(z.Daten); }
                                catch (Exception ex) { MelonLoader.MelonLogger.Warning("Teil " + z.Anzeige + " nicht aufbaubar: " + ex.Message); }
                                if (item == null)
                                {
                                    abgewiesen.Add(new KeyValuePair<TauschInfo, string>(z, "Teil liess sich nicht aufbauen - es bleibt beim Server (Log)."));
                                    continue;
                                }
                                // The built item's ID must equal the announced TeilId, otherwise
                                // the item is rejected and stays on the server rather than
                                // entering the inventory under a different identity.
                                if (item.ID != z.TeilId)
                                {
                                    MelonLoader.MelonLogger.Warning("Teil " + z.Anzeige + ": Daten sind " + item.ID + ", angegeben " + z.TeilId + " - nicht eingesetzt.");
                                    abgewiesen.Add(new KeyValuePair<TauschInfo, string>(z, "Teiledaten passen nicht zur Angabe - es bleibt beim Server (Log)."));
                                    continue;
                                }
                                uid = item.UID;
                                Offen.Setzen(z.Id, uid);
                                inv.Add(item, false);
                            }
                            if (hinweis != null)
                            {
                                // Only the last note survives; it is shown after all delivery
                                // notices, replacing the last Meldung.
                                hinweisMeldung = z.Anzeige + ": " + hinweis;
                            }
                            neu.Add(new KeyValuePair<TauschInfo, long>(z, uid));
                        }
                    }

                    // Picks the booking kind from the money deliveries only. "konto" applies when
                    // all have an account id and sender equals recipient, "rennen" when all belong
                    // to a challenge, and "verkauf_auto" when all are auction or build-job
                    // payouts; any mix gives "tausch". Example: one auction payout plus one trade
                    // payment matches none of the first three, so the result is "tausch".
                    var geldEnthalten = neu
                        .Where(n => n.Key.IstGeld)
                        .ToList();
                    var geldArt = geldEnthalten.All(n => n.Key.KontoId != null && n.Key.Von == n.Key.An)
                            ? "konto"
                            : geldEnthalten.All(n => n.Key.HerausforderungId != null)
                                ? "rennen"
                                : geldEnthalten.All(n => n.Key.TeilId == "auktion" || n.Key.TeilId == "bauauftrag")
                                    ? "verkauf_auto"
                                    : "tausch";
                    // The check is != 0 rather than > 0, so a negative net sum is booked as well;
                    // the long sum is cast to int for GeldBuchen.
                    if (geldSumme != 0)
                    {
                        Spiel.GeldBuchen((int)geldSumme, geldArt, "");
                        geldGebucht = true;
                    }
                    if (punkteZusatz > 0)
                    {
                        // The previous score is kept before adding, both for the log line and so
                        // Rueckgaengig can be given the value to return to.
                        punkteVorher = GlobalData.PlayerScraps;
                        GlobalData.AddPlayerScraps(punkteZusatz);
                        MelonLoader.MelonLogger.Msg($"Aufwertungspunkte +{punkteZusatz}: {punkteVorher} -> {GlobalData.PlayerScraps} (Profil {login.Profil})");
                    }

                    if (neu.Count > 0)
                    {
                        // This call sits inside the try, so an exception from it undoes the whole
                        // pass just like a failure while applying.
                        Spiel.Absturzpunkt("empfang-vor-speichern");
                    }
                }
                catch
                {
                    // Any exception while applying hands all changes collected so far to
                    // Rueckgaengig and is rethrown, so nothing is reported to the server in this
                    // pass.
                    Rueckgaengig(inv, neu, geldSumme, geldGebucht, punkteVorher);
                    throw;
                }
                // The game is saved only when something new was applied; a pass with only present,
                // waiting or rejected items does not save.
                if (neu.Count > 0 && !Spiel.Speichern())
                {
                    // Nicht gespeichert: Geld, Punkte und Teile wieder heraus, sonst
                    // kaemen sie bei der naechsten Zustellung doppelt.
                    Rueckgaengig(inv, neu, geldSumme, geldGebucht, punkteVorher);
                    return null;
                }
                if (neu.Count > 0)
                {
                    // Runs outside the try after a successful save, so an exception here no longer
                    // undoes anything.
                    Spiel.Absturzpunkt("empfang-nach-speichern");
                }
                foreach (TauschInfo w in warten)
                {
                    MelonLoader.MelonLogger.Warning(w.Anzeige + " wartet: kein freier Platz im Parkhaus.");
                    // Waiting cars get a Stockt entry too, so the player can see why they have not
                    // arrived.
                    stockt[w.Id] = "Kein freier Platz im Parkhaus.";
                }
                if (warten.Count > 0)
                {
                    // When cars wait and items were also rejected, the rejection message below
                    // overwrites this one.
                    vollMeldung = warten.Count + " Auto(s) warten - kein freier Platz im Parkhaus.";
                }
                // Die Abweisung muss beim Nutzer ankommen - sonst denkt man, sie sei angekommen.
                foreach (KeyValuePair<TauschInfo, string> pa in abgewiesen)
                {
                    MelonLoader.MelonLogger.Warning(pa.Key.Anzeige + " NICHT zugestellt: " + pa.Value);
                    stockt[pa.Key.Id] = pa.Value;
                }
                if (abgewiesen.Count > 0)
                {
                    // Only the first rejection goes into the message; all of them are logged and
                    // listed in Stockt.
                    vollMeldung = abgewiesen[0].Key.Anzeige + ": " + abgewiesen[0].Value + " Nicht angenommen.";
                }

                // New deliveries come first, then those already present; waiting and rejected
                // items are left out so they stay pending on the server.
                return neu.Select(n => n.Key).Concat(vorhanden).ToList();
            });
            if (angenommen == null)
            {
                Meldung = "Speichern ging nicht - Zustellung später nochmals.";
                return;
            }
            // Stockt is replaced as a whole, so reasons from earlier passes disappear once an item
            // arrives. After a failed save the method returns above and the old Stockt stays.
            Stockt = stockt;
            if (vollMeldung != null)
            {
                Meldung = vollMeldung;
            }

            // Each item is reported before its Offen mark is cleared. If the report throws, the
            // mark remains and the next pass sees the item as already present instead of inserting
            // it a second time.
            foreach (TauschInfo z in angenommen)
            {
                await Api.Aktion(token, z.Id, "zugestellt");
                Offen.Entfernen(z.Id);
                // verkauft is money from the player's own sale or auction; rueckgabe is anything
                // else the player sent to themselves. Example: Von equals Spielername, IstGeld,
                // TeilId "auktion" gives verkauft, so the line reads "Verkauft: Anzeige fuer
                // Name".
                bool verkauft = z.IstGeld && (z.Verkauf || z.TeilId == "auktion")
                    && z.Von == Spielername;
                bool rueckgabe = !verkauft && z.Von == Spielername;
                string text = verkauft
                    ? $"{z.Anzeige} fuer {z.Name}"
                    : rueckgabe ? $"{z.Anzeige} ({z.Status})" : $"{z.Anzeige} von {z.Von}";
                string kopfzeile = verkauft ? "Verkauft: " : rueckgabe ? "Zurück: " : "Erhalten: ";
                Meldung = kopfzeile + text;
                // Pool cars are handled first and then skip every later branch. The branch is
                // taken for a car found in Pool.Autos, or for the player's own returned car whose
                // job id is in meinePoolIds; fremd marks someone else's pool car being received.
                PoolAutoInfo poolAuto = z.AuftragId == null || !z.IstAuto ? null
                    : Pool.Autos.FirstOrDefault(p => p.Id == z.AuftragId);
                if (poolAuto != null || (z.AuftragId != null && z.IstAuto && rueckgabe && meinePoolIds.Contains(z.AuftragId)))
                {
                    bool fremd = poolAuto != null && !rueckgabe;
                    string poolTitel = fremd ? "Pool-Auto" : "Zurück aus dem Pool";
                    text = fremd
                        ? $"{z.Name} von {poolAuto.Besitzer} - nur zum Fahren. Ausbauen oder Verkaufen wird bei der Rückgabe abgerechnet"
                        : z.Name + " steht wieder in deinem Parkhaus";
                    Meldung = poolTitel + ": " + text;
                    await Mod.AufHaupt(() => { Spiel.Hinweis(poolTitel, text); return 0; });
                    continue;
                }
                // Borrowed and lent loans are searched together; meins tells whether the player is
                // the lender, and then the loan status picks the return text.
                var leih = z.AuftragId == null || !z.IstAuto ? null
                    : Leihen.Geliehen.Concat(Leihen.Verliehen).FirstOrDefault(l => l.Id == z.AuftragId);
                if (leih != null)
                {
                    bool meins = leih.Verleiher == Spielername;
                    string leihTitel = meins ? "Leihgabe zurück" : "Leihgabe erhalten";
                    text = !meins
                        ? $"{z.Name} von {leih.Verleiher} - {leih.Restzeit}"
                        : leih.Status == "abgelehnt" ? $"{z.Name} - {leih.Empfaenger} hat abgelehnt"
                        : leih.Status == "zurueckgezogen" ? $"{z.Name} - Angebot zurückgezogen"
                        : leih.Status == "zurueckgeholt" ? $"{z.Name} zurückgeholt von {leih.Empfaenger}"
                        : $"{z.Name} zurück von {leih.Empfaenger}{FehltText(leih.Fehlteile)}";
                    Meldung = leihTitel + ": " + text;
                    await Mod.AufHaupt(() => { Spiel.Hinweis(leihTitel, text); return 0; });
                    continue;
                }
                var meinAuftrag = z.AuftragId != null && Auftraege.Meine.Any(a => a.Id == z.AuftragId);
                // Job cars that are not the player's own returns: the owner sees either a
                // dissolved job or a prompt to check the car, and anyone else sees an incoming job
                // car.
                if (z.AuftragId != null && z.IstAuto && !rueckgabe)
                {
                    var erledigt = Auftraege.Meine.Any(a => a.Id == z.AuftragId && a.Status == "aufgeloest");
                    text = !meinAuftrag ? $"{z.Name} von {z.Von} - Auftrag"
                        : erledigt ? $"{z.Name} zurück - vom Verwalter aufgelöst"
                        : $"{z.Name} zurück von {z.Von} - prüfen, dann F8 \"Meine\"";
                    string zeile = meinAuftrag ? "Dein Auto: " : "Auftragsauto im Parkhaus: ";
                    Meldung = zeile + text;
                }
                else if (z.IstGeld && z.TeilId == "auktion")
                {
                    // The "Auktion: " prefix is removed from the name. Example: "Auktion: Bus"
                    // becomes "Bus"; a null name stays null and prints as empty text.
                    string objekt = (z.Name ?? "").StartsWith("Auktion: ") ? z.Name.Substring("Auktion: ".Length) : z.Name;
                    text = z.Anzeige + " für " + objekt;
                    Meldung = "Auktion: " + text;
                }
                else if (z.IstGeld && z.TeilId == "bauauftrag")
                {
                    string objekt = (z.Name ?? "").StartsWith("Bauauftrag: ") ? z.Name.Substring("Bauauftrag: ".Length) : z.Name;
                    text = z.Anzeige + " für " + objekt;
                    Meldung = "Bauauftrag: " + text;
                }
                else if (z.AuftragId != null && z.IstGeld && !rueckgabe)
                {
                    text = z.Anzeige + " von " + z.Von;
                    Meldung = "Lohn für den Auftrag: " + text;
                }
                string rennmeldung = null;
                // Nur der Gewinner mit mehr als dem Einsatz hat das Rennen gewonnen.
                if (z.IstGeld && z.HerausforderungId != null)
                {
                    // An unknown challenge id leaves hf null and yields "Einsatz zurück". Example:
                    // stake 1000 and payout 2000 to the winner gives "Rennen gewonnen", while a
                    // payout of 1000 does not.
                    HerausforderungInfo hf = Herausforderungen.FirstOrDefault(x => x.Id == z.HerausforderungId.Value);
                    rennmeldung = hf != null && hf.Gewinner == Spielername && (z.Betrag ?? 0) > hf.Einsatz
                        ? "Rennen gewonnen" : "Einsatz zurück";
                    text = $"{z.Anzeige} - Herausforderung #{z.HerausforderungId.Value}";
                    Meldung = rennmeldung + ": " + text;
                }
                // The notice title follows the same precedence as the Meldung branches above, and
                // a race title overrides all of them.
                string titel = rennmeldung ?? (z.AuftragId != null && z.IstAuto && !rueckgabe ? (meinAuftrag ? "Auto zurück" : "Auftragsauto")
                    : z.IstGeld && z.TeilId == "auktion" ? "Auktion: Geld erhalten"
                    : z.IstGeld && z.TeilId == "bauauftrag" ? "Bauauftrag: Lohn erhalten"
                    : z.AuftragId != null && z.IstGeld && !rueckgabe ? "Lohn erhalten"
                    : verkauft ? "Verkauft"
                    : z.IstPunkte ? "Aufwertungspunkte"
                    : z.IstGeld ? (rueckgabe ? "Geld zurück" : "Geld erhalten")
                    : z.IstAuto ? (rueckgabe ? "Auto zurück" : "Auto erhalten")
                    : rueckgabe ? "Teil zurück" : "Teil erhalten");
                // Spiel.Hinweis runs on the main thread; the lambda returns 0 only because
                // AufHaupt expects a value.
                await Mod.AufHaupt(() => { Spiel.Hinweis(titel, text); return 0; });
            }

            // A part or group note is shown last, replacing the last delivery message.
            if (hinweisMeldung != null)
            {
                Meldung = hinweisMeldung;
            }
        }

        /// <summary>
        /// Withdraws one of the player's jobs on the server and then runs AbgleichIntern with the
        /// same login, rather than only refreshing lists.
        /// </summary>
        public static void AuftragZurueckziehen(string auftragId)
        {
            Task.Run(() => Einzeln("Zurueckziehen", async () =>
            {
                Login login = await Anmeldung();
                if (login.Token == null) { Meldung = login.Fehlt; return; }
                AuftragInfo a = await Api.AuftragAktion(login.Token, auftragId, "zurueckziehen", null);
                Meldung = "Auftrag " + a.Autoname + " zurückgezogen - Auto und Geld kommen zurück.";
                await AbgleichIntern(login);
            }));
        }

        /// <summary>
        /// Finds the accepted job whose car matches this part id and factory plate, while in
        /// progress, awaiting acceptance or marked Entfernen. Without a plate the result is null,
        /// because the plate is what tells two cars of the same model apart.
        /// </summary>
        public static AuftragInfo AuftragsAuto(TeilInfo t)
        {
            if (t == null || !t.IstAuto || string.IsNullOrEmpty(t.Kennzeichen))
            {
                return null;
            }
            return Auftraege.Angenommen.FirstOrDefault(a =>
                (a.Status == "in_arbeit" || a.Status == "zur_abnahme" || a.Entfernen)
                && a.Auto != null && a.Auto.TeilId == t.Id && a.Auto.Kennzeichen == t.Kennzeichen);
        }

        /// <summary>
        /// Accepts a finished job on the server; the message names the price and the repairer only
        /// when the price is above 0.
        /// </summary>
        public static void AuftragAbnehmen(string auftragId)
        {
            Task.Run(() => Einzeln("Abnehmen", async () =>
            {
                Login login = await Anmeldung();
                if (login.Token == null) { Meldung = login.Fehlt; return; }
                AuftragInfo a = await Api.AuftragAktion(login.Token, auftragId, "abnehmen", null);
                Meldung = "Abgenommen: " + a.Autoname
                    + (a.Preis > 0 ? " - " + TauschInfo.Geld(a.Preis) + " gehen an " + a.Reparierer + "." : ".");
                await Aktualisieren(login.Token);
            }));
        }

        /// <summary>
        /// Workshop presence and a free car park slot are checked on the main thread before the
        /// server call, so a job is not accepted when its car could not be placed.
        /// </summary>
        public static void AuftragAnnehmen(string auftragId)
        {
            Task.Run(() => Einzeln("Annehmen", async () =>
            {
                Login login = await Anmeldung();
                if (login.Token == null) { Meldung = login.Fehlt; return; }
                string fehler = await Mod.AufHaupt(() =>
                {
                    if (!Spiel.InWerkstatt)
                    {
                        return "Das geht nur in der Werkstatt.";
                    }
                    return Spiel.FreierPlatz() >= 0 ? null : "Im Parkhaus ist kein Platz frei - erst einen freimachen.";
                });
                if (fehler != null)
                {
                    Meldung = fehler;
                    return;
                }
                AuftragInfo a = await Api.AuftragAktion(login.Token, auftragId, "annehmen", null);
                Meldung = "Auftrag angenommen: " + a.Autoname + " von " + a.Auftraggeber + " - das Auto kommt ins Parkhaus.";
                await AbgleichIntern(login);
            }));
        }

        /// <summary>
        /// Gives up a job on the server and removes its car delivery from Stockt. The dictionary is
        /// copied and the reference replaced, so code holding the old Stockt never sees it change.
        /// </summary>
        public static void AuftragAufgebenOhneAuto(string auftragId)
        {
            Task.Run(() => Einzeln("Aufgeben", async () =>
            {
                Login login = await Anmeldung();
                if (login.Token == null) { Meldung = login.Fehlt; return; }
                AuftragInfo a = await Api.AuftragAktion(login.Token, auftragId, "aufgeben", null);
                var offen = new Dictionary<string, string>(Stockt);
                if (a.AutoTausch != null)
                {
                    offen.Remove(a.AutoTausch);
                }
                Stockt = offen;
                Meldung = "Auftrag " + a.Autoname + " aufgegeben - das Auto geht an " + a.Auftraggeber + " zurück.";
                await Aktualisieren(login.Token);
            }));
        }

        /// <summary>
        /// Looks up the borrowed loan whose car matches this part id and plate while status is
        /// "verliehen" or it is marked Entfernen; without a plate the result is null.
        /// </summary>
        public static LeiheInfo LeihAuto(TeilInfo t)
        {
            if (t == null || !t.IstAuto || string.IsNullOrEmpty(t.Kennzeichen))
            {
                return null;
            }
            return Leihen.Geliehen.FirstOrDefault(l =>
                (l.Status == "verliehen" || l.Entfernen)
                && l.Auto != null && l.Auto.TeilId == t.Id && l.Auto.Kennzeichen == t.Kennzeichen);
        }

        public static void WerkstattBetreten()
        {
            // Only sets the flag; the check it requests is done wherever leihgabenPruefen is read.
            leihgabenPruefen = true;
        }

        /// <summary>
        /// Lends a car: the player must be in the workshop and the car must have a factory plate.
        /// It moves the car into the car park if needed, reads its data, creates the loan on the
        /// server and hands the car over with AutoAbgeben. It then reports "abgegeben" or
        /// "abbrechen" depending on whether the hand-over succeeded.
        /// </summary>
        public static void Verleihen(TeilInfo auto, string an, int tage)
        {
            Task.Run(() => Einzeln("Verleihen", async () =>
            {
                Login login = await Anmeldung();
                string token = login.Token;
                if (token == null)
                {
                    Meldung = login.Fehlt;
                    return;
                }
                if (!await Mod.AufHaupt(() => Spiel.InWerkstatt))
                {
                    Meldung = "Das geht nur in der Werkstatt.";
                    return;
                }
                if (string.IsNullOrEmpty(auto.Kennzeichen))
                {
                    Meldung = "Das Auto hat kein Werkskennzeichen - daran erkennt der Empfänger es wieder. Verleihen geht nicht.";
                    return;
                }
                // A car on a stand is first moved into the car park; otherwise its Uid is used
                // directly as the slot number. A negative result ends the action, and InsParkhaus
                // is given the text "nichts verliehen".
                var platz = auto.AufStellplatz
                    ? await InsParkhaus(auto.Stellplatz, auto.Id, "nichts verliehen")
                    : (int)auto.Uid;
                if (platz < 0) { return; }
                Dictionary<string, object> daten = await Mod.AufHaupt(() => AutoDaten(platz));
                if (daten == null)
                {
                    Meldung = "Auto nicht gefunden (nur in der Werkstatt möglich).";
                    return;
                }

                LeiheInfo neu = await Api.Verleihen(token, an, daten, tage);
                string autoname = (string)daten["name"];
                // The loan exists on the server before the car leaves the save, so a failed
                // hand-over is reported with "abbrechen" below.
                bool weg = await AutoAbgeben(neu.AutoTausch, platz, "leihe-vor-speichern");

                await Api.Aktion(token, neu.AutoTausch, weg ? "abgegeben" : "abbrechen");
                // The Offen entry for the car delivery is cleared only after the server has been
                // told the outcome.
                Offen.Entfernen(neu.AutoTausch);
                Meldung = weg ? $"{autoname} an {an} verliehen ({neu.FristText}) - {an} muss noch annehmen."
                    : "Speichern ging nicht - nichts verliehen.";
                if (weg)
                {
                    await Mod.AufHaupt(() => { Spiel.Hinweis("Verliehen", $"{autoname} an {an}, {neu.FristText}"); return 0; });
                }
                await Aktualisieren(token);
            }));
        }

        /// <summary>
        /// Accepts a loan offered to the player; it needs the workshop and a free slot, then loads
        /// the car data from the server. The loan is accepted when data arrived and declined
        /// otherwise, and the car itself arrives later as a delivery.
        /// </summary>
        public static void LeiheAnnehmen(LeiheInfo l)
        {
            Task.Run(() => Einzeln("Auto annehmen", async () =>
            {
                Login login = await Anmeldung();
                string token = login.Token;
                if (token == null) { Meldung = login.Fehlt; return; }
                if (!await Mod.AufHaupt(() => Spiel.InWerkstatt))
                {
                    Meldung = "Annehmen geht nur in der Werkstatt.";
                    return;
                }
                // The car has to be in the garage before it can be swapped.
                // The lent car arrives as a delivery (Zustellen) and needs a free car park slot.
                int platz = await Mod.AufHaupt(() => Spiel.FreierPlatz());
                if (platz < 0) { Meldung = "Im Parkhaus ist kein Platz frei - nichts angenommen."; return; }

                Dictionary<string, object> daten;
                try { daten = await Api.GetJson(token, $"/api/leihen/{l.Id}/daten"); }
                catch (Exception ex) { Meldung = "Auto nicht geladen: " + ex.Message; return; }

                // Nothing of mine leaves the save when a loan is accepted.
                bool datenDa = daten != null;

                // The same server call accepts or declines, depending only on whether the car data
                // was received.
                LeiheInfo erg = await Api.LeiheAktion(token, l.Id, datenDa ? "annehmen" : "ablehnen", null);
                Meldung = datenDa ? "Ausgeliehen: " + erg.Autoname + ", " + erg.Restzeit +
                          "\nAm Ende wird es verglichen und du zahlst NICHTS extra."
                        : "Speichern ging nicht - das Auto bleibt beim Server.";
                await Aktualisieren(token);
            }));
        }

        /// <summary>
        /// Accepts a case. When the case carries a car delivery, the car is moved into the car park
        /// and handed over with AutoAbgeben; without one, platz is 0 and the hand-over counts as
        /// done. The server then hears "annehmen" or "ablehnen".
        /// </summary>
        public static void FallAnnehmen(FallInfo f)
        {
            Task.Run(() => Einzeln("Fall annehmen", async () =>
            {
                Login login = await Anmeldung();
                string token = login.Token;
                if (token == null) { Meldung = login.Fehlt; return; }
                if (!await Mod.AufHaupt(() => Spiel.InWerkstatt))
                {
                    Meldung = "Das geht nur in der Werkstatt.";
                    return;
                }
                // A car is handed over only when the case comes with a car tausch.
                bool mitAuto = f.AutoTausch != null;
                // f.Auto is only read when the case has a car delivery; without one the slot stays
                // 0 and passes the negative check.
                int platz = mitAuto ? await InsParkhaus(f.Auto.Stellplatz, f.Auto.TeilId, "nichts angenommen") : 0;
                if (platz < 0) { return; }

                Dictionary<string, object> daten;
                try { daten = mitAuto ? await Api.GetJson(token, $"/api/faelle/{f.Id}/daten") : null; }
                catch (Exception ex) { Meldung = "Auto nicht geladen: " + ex.Message; return; }

                bool weg = !mitAuto || await AutoAbgeben(f.AutoTausch, platz, "fall-annahme-vor-speichern");

                FallInfo erg = await Api.FallAktion(token, f.Id, weg ? "annehmen" : "ablehnen", null);
                // Clears the current case view after the server has answered, whatever the
                // outcome.
                Autodoktor.Aktuell = null;
                // A deadline of 0 is shown as "by closing time at the latest"; any other value is
                // shown in days.
                Meldung = weg ? "Angenommen: " + erg.Autoname + ", Antwort bis " + (erg.Frist == 0 ? "spätestens Feierabend" : erg.Frist + " Tage") +
                                "\nGeld gibt es erst, wenn du fertig bist."
                        : "Speichern ging nicht - der Fall bleibt beim Server.";
                await Aktualisieren(token);
            }));
        }

        /// <summary>
        /// Gives up a case on the server, clears the current case view and runs AbgleichIntern; the
        /// in-game job has to be cancelled separately in the game.
        /// </summary>
        public static void FallAufgeben(FallInfo f)
        {
            Task.Run(() => Einzeln("Aufgeben", async () =>
            {
                Login login = await Anmeldung();
                string token = login.Token;
                if (token == null) { Meldung = login.Fehlt; return; }
                await Api.FallAktion(token, f.Id, "aufgeben", null);
                Autodoktor.Aktuell = null;
                Meldung = "Fall aufgegeben - er steht wieder auf dem Brett. Einen schon angenommenen Spielauftrag brichst du im Spiel selbst ab.";
                await AbgleichIntern(login);
            }));
        }
    }
}
