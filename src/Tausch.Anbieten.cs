/*
 * Moves parts, cars and money from the local save to other players, buys scrap offers, and manages
 * accounts, favourites and scripts. Each hand-over follows the same three steps. First it
 * registers a pending offer with Api.Anbieten. Then, on the main thread, it removes the goods,
 * marks the pending id in Offen and saves. Finally it reports "abgegeben" or "abbrechen" so the
 * server keeps or drops the offer. Public entry points start background tasks, most of them gated
 * by Einzeln so that a second operation is rejected rather than queued, and all of them report
 * progress through the shared Meldung text. Scrap purchases pay first and write a local ledger
 * file before the parts are stored, and ErledigteMelden later reports ids that are still left in
 * that ledger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CMS21_Multiplayer
{
    /// <summary>
    /// Tausch im Spiel: Teile, Autos und Geld an andere Spieler abgeben,
    /// Konten verwalten.
    /// </summary>
    internal static partial class Tausch
    {
        /// <summary>
        /// Meldet dem Server, welche Schrottkaeufe beim letzten Lauf fertig
        /// wurden, aber noch nicht als aufgestellt gemeldet sind.
        /// </summary>
        private static async Task ErledigteMelden(string token)
        {
            // Reads the ids still listed in the ledger file; with none there is nothing to report
            // and no server call is made.
            HashSet<string> nochOffen = ErledigteLesen();
            if (nochOffen.Count == 0) return;
            var gemeldet = new HashSet<string>();
            foreach (string id in nochOffen)
            {
                try
                {
                    // An id counts as reported only when this call succeeds or fails with 404.
                    await Api.SchrottAufgestellt(token, id);
                    gemeldet.Add(id);
                }
                catch (ApiFehler f) when (f.Status == 404)
                {
                    // A 404 is also treated as done, so that an id the server no longer knows is
                    // dropped from the ledger instead of being retried on every run.
                    gemeldet.Add(id);
                }
                catch (Exception e)
                {
                    // Any other failure leaves the id out of the reported set, so it stays in the
                    // file and is tried again on the next run.
                    MelonLoader.MelonLogger.Warning("Schrotthandel aufgestellt: " + e.Message);
                }
            }
            // If nothing was reported, the file is left exactly as it was.
            if (gemeldet.Count == 0) return;
            try
            {
                // Re-reads the file instead of reusing nochOffen, so ids appended by a purchase
                // during the awaits above survive. For example, with A and B read earlier, A
                // reported and C appended meanwhile, B and C are written back.
                var rest = ErledigteLesen().Where(i => !gemeldet.Contains(i)).ToList();
                // An empty remainder deletes the file rather than leaving an empty one behind.
                if (rest.Count == 0) System.IO.File.Delete(ErledigtDatei);
                else System.IO.File.WriteAllLines(ErledigtDatei, rest);
            }
            catch (Exception e)
            {
                MelonLoader.MelonLogger.Warning("Schrotthandel: " + e.Message);
            }
        }

        /// <summary>Schrottteile, die ein Angebot enthaelt, zu ihrem Wert kaufen.</summary>
        public static void SchrottKaufen(SchrottAngebot a)
        {
            // Runs outside the Einzeln gate, so Beschaeftigt does not block it; every exception is
            // caught inside and ends up in Meldung.
            _ = Task.Run(async () =>
            {
                try
                {
                    Meldung = $"Kaufe {a.Name} ...";
                    // Without a server token the purchase stops before anything is paid or
                    // written.
                    string token = await Konfig.TokenBeimServer();
                    if (token == null) { Meldung = Texte.OhneToken; return; }
                    // The parts list is built once and used both for the price and for storing the
                    // parts.
                    var posten = SchrottPostenVon(a);
                    // Name, data and a Unix timestamp are captured on the main thread. A missing
                    // name becomes "Schrottteil".
                    var angebot = await Mod.AufHaupt(() => new
                    {
                        Daten = a.Daten,
                        Name = a.Name ?? "Schrottteil",
                        Epoche = StreckeZeitSpiel.UnixJetzt()
                    });
                    // Offers whose name contains this word take a separate path. It records the
                    // offer as one JSON line, reports the purchase to the server and refreshes.
                    // This path does not run GeldSendenAblauf, does not store the parts list, and
                    // does not touch the ledger file.
                    if (angebot.Name?.Contains("Schlacht") == true)
                    {
                        // Als Altteil, nie als neue Ware
                        System.IO.Directory.CreateDirectory(MelonLoader.MelonUtils.UserDataDirectory);
                        // The directory is created first because AppendAllText does not create
                        // folders. The trailing newline keeps one record per line. Missing fields
                        // get the same defaults as in SchrottPostenVon.
                        System.IO.File.AppendAllText(System.IO.Path.Combine(MelonLoader.MelonUtils.UserDataDirectory, "baumarkt_durchgang.txt"),
                            JsonConvert.SerializeObject(new
                            {
                                art = "schrott",
                                name = angebot.Name,
                                kategorie = a.Daten?["kategorie"]?.ToString(),
                                teile = (int?)a.Daten?["teile"] ?? 0,
                                saat = (int?)a.Daten?["saat"] ?? 1,
                                scrap = a.Preis,
                                angebot_id = a.Id,
                                zustand_min = (double?)a.Daten?["zustand_min"] ?? 0.1,
                                zustand_max = (double?)a.Daten?["zustand_max"] ?? 0.45,
                                epoche = angebot.Epoche
                            }) + "\n");
                        // The save version is read on the main thread and sent with the purchase.
                        await Api.SchrottKaufen(token, a.Id, null, await Mod.AufHaupt(() => (int)Spiel.SaveVersion));
                        Meldung = angebot.Name + " - ins Lager, lohnt im Fundbueromarkt.";
                        await Aktualisieren(token);
                        return;
                    }
                    // The ledger path is read once, so that appending and cleanup below use the
                    // same file.
                    string erledigtDatei = ErledigtDatei;
                    // Logged before paying, so the log shows the offer even if payment stops it.
                    MelonLoader.MelonLogger.Msg(
                        $"Schrott kaufen: {a.Name} ({a.Preis} Scrap), {posten.Count} Teile");
                    // The price is paid first; where nothing was paid (too little money, or saving
                    // failed), GeldSendenAblauf returns false and the purchase stops here.
                    // Ein Teileposten kostet, was F5 aus dem Katalog ausrechnet und anzeigt (Spiel.SchrottPreis),
                    // ein Auto den Preis des Servers.
                    if (!await GeldSendenAblauf(token, a.Art == "auto" ? a.Preis : Spiel.SchrottPreis(posten), a.Anbieter ?? "",
                        anlass: "Verdichtung - " + a.Id))
                    { Meldung = $"{angebot.Name}: nichts bezahlt (zu wenig Geld oder Speichern ging nicht) - nicht gekauft."; return; }
                    // Buch vor der Gutschrift schreiben: Bruch zwischen beidem
                    // endet sonst als doppelte Beute
                    System.IO.File.AppendAllText(erledigtDatei, a.Id + "\n");
                    // The offer is removed from the shared status list after the ledger entry is
                    // written and before the server is told.
                    StatusSync.SchrottAngebotEntfernen(a.Id);
                    // If this call throws, the outer catch shows the error, the parts are not
                    // stored, and the id stays in the ledger file.
                    await Api.SchrottKaufen(token, a.Id, null, await Mod.AufHaupt(() => (int)Spiel.SaveVersion));
                    // Carries a storage error out of the main-thread lambda so it can be appended
                    // to the final message.
                    string stoerung = null;
                    await Mod.AufHaupt(() =>
                    {
                        // A set `fehler` means the parts could not be added; the scrap has already
                        // been paid by then.
                        string fehler = null; try { Spiel.SchrottEinlagern(posten); }
                        catch (Exception e) { fehler = e.Message + " -"; }
                        // A storage failure does not abort: the purchase still counts as made, and
                        // the message says the scrap was paid but the goods stayed out.
                        if (fehler != null) stoerung = fehler + " Scrap floss, die Ware blieb.";
                        // The lambda returns 0 only so that AufHaupt has a result type; the value
                        // is ignored.
                        return 0;
                    });
                    try
                    {
                        // Drops this purchase's id from the ledger again, comparing trimmed lines.
                        // Other ids stay, and the file is deleted once it would be empty.
                        var bleibt = System.IO.File.ReadAllLines(erledigtDatei)
                            .Where(z => z.Trim() != a.Id).ToArray();
                        if (bleibt.Length == 0)
                            System.IO.File.Delete(erledigtDatei);
                        else
                            System.IO.File.WriteAllLines(erledigtDatei, bleibt);
                    }
                    catch (Exception) { }
                    // The part count comes from the list built at the start, even if storing the
                    // parts failed.
                    Meldung = $"{angebot.Name} gekauft - {posten.Count} Teile ins Lager."
                              + (stoerung != null ? " " + stoerung : "");
                    MelonLoader.MelonLogger.Msg($"Schrott kaufen: {angebot.Name} angekommen, erledigt gebucht");
                    // Reports any ids still in the ledger, for example ones left by an earlier run
                    // that stopped after payment.
                    await ErledigteMelden(token);
                    await Aktualisieren(token);
                }
                catch (Exception e)
                {
                    // Any failure in the steps above, including from the payment or the server,
                    // ends here as a visible message and an error log entry.
                    Meldung = "Schrott kaufen: " + e.Message;
                    MelonLoader.MelonLogger.Error(Meldung);
                }
            });
        }

        /// <summary>
        /// Zu verwertende Schrottteile eines Angebots aus Kategorie, Anzahl,
        /// Zustandsspanne und Saat der Angebotsdaten.
        /// </summary>
        public static List<System.Collections.Generic.KeyValuePair<KatalogTeil, float>> SchrottPostenVon(
            SchrottAngebot a)
        {
            // An offer without data yields an empty list, so its part count is 0.
            var d = a.Daten;
            if (d == null) return new List<System.Collections.Generic.KeyValuePair<KatalogTeil, float>>();
            // Missing fields fall back to an empty category, 0 parts, condition 0.1 to 0.45 and
            // seed 1 before the game builds the list.
            return Spiel.SchrottPosten(
                (string)d["kategorie"] ?? "",
                (int?)d["teile"] ?? 0,
                (double?)d["zustand_min"] ?? 0.1,
                (double?)d["zustand_max"] ?? 0.45,
                (int?)d["saat"] ?? 1);
        }

        /// <summary>
        /// Setzt, wer gerade im Spiel ist, und meldet am Hauptthread, wer neu
        /// dazugekommen ist; beim ersten Durchlauf alle, die schon da sind.
        /// </summary>
        private static async Task OnlineMelden(List<string> jetzt)
        {
            // Online is replaced even when null, in which case IstOnline answers false for
            // everyone.
            Online = jetzt;
            if (jetzt == null) return;
            // A null previous set marks the first run. The new snapshot is a copy, so later
            // changes to jetzt do not affect the comparison.
            HashSet<string> vorher = onlineVorher;
            onlineVorher = new HashSet<string>(jetzt);
            if (vorher == null)
            {
                // Erster Durchlauf: alle melden, die schon da sind
                if (jetzt.Count > 0)
                    await Mod.AufHaupt(() =>
                    {
                        // On the first run, everyone present is shown in a single hint.
                        Spiel.Hinweis("Gerade im Spiel", string.Join(", ", jetzt));
                        return 0;
                    });
                return;
            }
            // Only arrivals are announced; players who left produce nothing. For example, with A
            // and B before and B and C now, only C is new, giving "C ist online".
            var neue = jetzt.Where(n => !vorher.Contains(n)).ToList();
            if (neue.Count == 0) return;
            // The title switches between singular and plural wording depending on how many players
            // are new.
            string titel = neue.Count == 1
                ? neue[0] + " ist online"
                : string.Join(", ", neue) + " sind online";
            await Mod.AufHaupt(() =>
            {
                Spiel.Hinweis(titel, "gerade ins Spiel gekommen");
                return 0;
            });
        }

        /// <summary>Ob der Spieler gerade online ist.</summary>
        public static bool IstOnline(string name) => Online != null && Online.Contains(name);

        /// <summary>Name des Autos mit seinem Stellplatz in Klammern.</summary>
        public static string BauAutoText(TeilInfo a) =>
            a.Name + " (" + Spiel.PlatzName(a.Stellplatz).Replace("Hebebuehne", "Hebebühne") + ")";

        /// <summary>Ob gerade noch ein Tauschvorgang läuft - die Oberfläche
        /// sperrt dann, was sie auslösen würde, statt zu warten.</summary>
        public static bool Beschaeftigt => einzeln.CurrentCount == 0;

        /// <summary>
        /// Runs one operation at a time without waiting. WaitAsync(0) returns false at once when
        /// the semaphore is taken, and the request is then dropped with a message.
        /// </summary>
        private static async Task Einzeln(string was, Func<Task> ablauf)
        {
            if (!await einzeln.WaitAsync(0))
            {
                // Nicht warten, sondern sagen, dass noch etwas laeuft.
                Meldung = "Bitte warten - es läuft noch etwas.";
                // The log names the operation already running and the time it started, taken from
                // the fields set below.
                MelonLoader.MelonLogger.Msg($"{was}: abgewiesen - es läuft noch etwas (seit {laeuftSeit:HH:mm:ss}: {laeuftWas})");
                return;
            }
            // These fields are set only after the semaphore is acquired, so they always describe
            // the operation that holds it.
            laeuftWas = was;
            laeuftSeit = DateTime.Now;
            try
            {
                // Exceptions from the operation are turned into Meldung here; callers inside
                // Einzeln need no catch of their own unless they want a different text.
                await ablauf();
            }
            catch (ApiFehler f)
            {
                // Server-Abweisung ist eine Antwort, kein Fehler - sichtbar machen
                Meldung = $"{was}: Server sagt {f.Status} - {f.Message}";
                // Server rejections are logged as warnings; other exceptions below are logged as
                // errors with the full exception.
                MelonLoader.MelonLogger.Warning(Meldung);
            }
            catch (Exception e)
            {
                Meldung = was + ": " + e.GetType().Name + " - " + e.Message;
                MelonLoader.MelonLogger.Error($"{was}: {e}");
            }
            finally
            {
                // Released in finally, so the gate opens again after failures as well.
                einzeln.Release();
            }
        }

        /// <summary>
        /// Returns the game's stage as a boxed int, or null when it is negative, so requests carry
        /// null rather than a negative number.
        /// </summary>
        private static object Stufe()
        {
            int s = Spiel.Stufe();
            return s < 0 ? null : (object)s;
        }

        /// <summary>
        /// Profil, Sandbox-Flag und Token des laufenden Spielstands; ohne
        /// Profil oder in der Sandbox gibt es kein Token.
        /// </summary>
        internal static async Task<Login> Anmeldung()
        {
            // Profile and sandbox state are read on the main thread; the sandbox is checked only
            // when a profile exists.
            int profil = await Mod.AufHaupt(() => Spiel.Profil());
            bool sandbox = false;
            if (profil >= 0) sandbox = await Mod.AufHaupt(() => Spiel.IstSandbox());
            // The token stays null with no profile (negative number) or in the sandbox; callers
            // then show login.Fehlt and stop.
            return new Login
            {
                Profil = profil,
                Sandbox = sandbox,
                Token = profil < 0 || sandbox ? null : Konfig.TokenFuer(profil)
            };
        }

        /// <summary>Teil oder Auto einem anderen Spieler anbieten.</summary>
        public static void Anbieten(TeilInfo t, string an, int preis = 0)
        {
            // A car standing on a workshop spot is first moved to the car park, with t.Id passed
            // as the model.
            if (t.IstAuto && t.AufStellplatz)
            {
                WerkstattAutoAnbieten(t.Stellplatz, t.Id, an, preis);
                return;
            }
            // Everything else goes through the uid and kind overload.
            Anbieten(t.Uid, t.Art, an, preis);
        }

        /// <summary>Stück im Spiel anbieten. Autos gehen ihren eigenen Weg.</summary>
        public static void Anbieten(long uid, string art, string an, int preis = 0)
        {
            // Kind "car" treats the uid as the car's place number; "group" selects the group path,
            // and any other kind is handled as a single item.
            if (art == "car") { AutoAnbieten((int)uid, an, preis); return; }
            AnbietenIntern(uid, art == "group", an, preis);
        }

        /// <summary>
        /// Gated by Einzeln, and refreshes after the hand-over so the new offer shows at once.
        /// </summary>
        private static void AnbietenIntern(long uid, bool istGruppe, string an, int preis) =>
            _ = Task.Run(() => Einzeln("Anbieten", async () =>
            {
                // Login is resolved inside the gate so that no token means no server call at all.
                var login = await Anmeldung();
                var token = login.Token;
                if (token == null) { Meldung = login.Fehlt; return; }
                await AnbietenAblauf(token, uid, istGruppe, an, preis);
                await Aktualisieren(token);   // sein neues Angebot gleich sehen
            }));

        /// <summary>Mehrere eigene Teile an EINEN Menschen.</summary>
        public static void AnbietenMehrere(List<long> uids, string an, int preis)
        {
            // Offers every uid at the same price through the per-piece overload.
            AnbietenMehrere(uids.Select(u => (uid: u, preis: preis)).ToList(), an);
        }

        /// <summary>Mehrere eigene Teile an EINEN Menschen, jedes zum eigenen
        /// Preis. Eines nach dem anderen: jedes ist eine eigene Vormerkung,
        /// die beim Abgeben oder Abbrechen fertig wird.</summary>
        public static void AnbietenMehrere(List<(long uid, int preis)> stuecke, string an)
        {
            // The whole batch holds the Einzeln gate until every piece is done or one fails.
            _ = Task.Run(() => Einzeln("Anbieten", async () =>
            {
                // Uids are copied out so the loop and the count below use the same list.
                var uids = stuecke.Select(z => z.uid).ToList();
                var login = await Anmeldung();
                var token = login.Token;
                // Without a token, nothing is offered.
                if (token == null) { Meldung = login.Fehlt; return; }
                // geschafft counts successes and also indexes stuecke. It rises only after a
                // success, so stuecke[geschafft] is always the piece currently being offered.
                int geschafft = 0;
                foreach (long uid in uids)
                {
                    // Progress shows the next piece's number, for example "2 von 3".
                    Meldung = $"Biete an ... {geschafft + 1} von {uids.Count}";
                    // Stops at the first piece that is not found or could not be saved. An
                    // exception instead leaves the loop through Einzeln, and the summary below is
                    // then skipped.
                    if (!await AnbietenAblauf(token, uid, false, an, stuecke[geschafft].preis))
                        break;
                    geschafft++;
                }
                // With 3 pieces where the second fails, this reads "Nur 1 von 3 angeboten",
                // followed by the reason AnbietenAblauf left in Meldung.
                Meldung = geschafft == uids.Count
                    ? $"{geschafft} Stück {TauschInfo.Ziel(an)} angeboten."
                    : $"Nur {geschafft} von {uids.Count} angeboten - {Meldung}";
                // Refreshes even after a partial batch so the pieces already offered appear.
                await Aktualisieren(token);
            }));
        }

        /// <summary>Kern des Abgebens: vormerken, nehmen, melden.</summary>
        private static async Task<bool> AnbietenAblauf(string token, long uid, bool istGruppe, string an,
            int preis)
        {
            // Builds the offer request on the main thread. It yields null outside the workshop,
            // without an inventory, or when the uid is not found.
            var detail = await Mod.AufHaupt(() =>
            {
                var inv = Spiel.Inventar();
                if (inv == null || !Spiel.InWerkstatt) return null;
                if (istGruppe)
                {
                    // Groups send the ids of their contained parts in addition to their own data.
                    var g = inv.GetGroup(uid);
                    if (g == null) return null;
                    return new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["an"] = an,
                        ["art"] = "group",
                        ["teil_id"] = g.ID,
                        ["name"] = g.GetLocalizedName(),
                        ["zustand"] = UnityEngine.Mathf.Clamp01(g.GetCondition()),
                        ["quelle_uid"] = uid,
                        ["daten"] = Spiel.Serialisieren(g),
                        ["save_version"] = (int)Spiel.SaveVersion,
                        ["spielversion"] = Spiel.Spielversion,
                        ["stufe"] = Stufe(),
                        ["preis"] = preis,
                        ["teile"] = Spiel.TeileIds(g),
                        ["angaben"] = Spiel.GruppenAngabenFuersAngebot(uid)
                    };
                }
                // Single items are looked up in the inventory first and then in storage.
                var it = inv.GetItem(uid) ?? Spiel.LagerTeil(uid);
                // A uid missing from both places yields null, which is reported below as not
                // found.
                if (it == null) return null;
                return new System.Collections.Generic.Dictionary<string, object>
                {
                    ["an"] = an,
                    ["art"] = "item",
                    ["teil_id"] = it.ID,
                    ["name"] = it.GetLocalizedName(),
                    ["zustand"] = UnityEngine.Mathf.Clamp01(it.Condition),
                    ["quelle_uid"] = uid,
                    ["daten"] = Spiel.Serialisieren(it),
                    ["save_version"] = (int)Spiel.SaveVersion,
                    ["spielversion"] = Spiel.Spielversion,
                    ["stufe"] = Stufe(),
                    ["preis"] = preis,
                    ["angaben"] = Spiel.RadAngaben(it)
                };
            });
            // Nothing has been sent to the server yet, so no offer needs cancelling here.
            if (detail == null)
            {
                Meldung = "Teil nicht gefunden (nur in der Werkstatt möglich).";
                return false;
            }

            // 1. vormerken
            TauschInfo vormerk = await Api.Anbieten(token, detail);

            // 2. nehmen - am Hauptthread, zusammen mit der Vormerkung
            bool abgegeben = await Mod.AufHaupt(() =>
            {
                // The inventory is looked up again because it may have changed during the awaits
                // since the request was built.
                var inv = Spiel.Inventar();
                if (inv == null) return false;
                if (istGruppe)
                {
                    var g = inv.GetGroup(uid);
                    if (g == null) return false;
                    // The pending id is recorded before the goods are removed and saved, and it is
                    // cleared again if saving fails.
                    Offen.Setzen(vormerk.Id, DateTime.UtcNow.Ticks);
                    inv.DeleteGroup(uid);
                    Spiel.Absturzpunkt("abgabe-vor-speichern");
                    if (Spiel.Speichern())
                    {
                        Spiel.Absturzpunkt("abgabe-nach-speichern");
                        return true;
                    }
                    // If saving fails, the group is put back and the record dropped, so the offer
                    // is cancelled below.
                    inv.AddGroup(g);   // Speichern ging schief: Teil bleibt
                    Offen.Entfernen(vormerk.Id);
                    return false;
                }
                var teil = inv.GetItem(uid);
                if (teil != null)
                {
                    // Same order as for groups: record first, then delete, then save.
                    Offen.Setzen(vormerk.Id, DateTime.UtcNow.Ticks);
                    inv.Delete(teil);
                    Spiel.Absturzpunkt("abgabe-vor-speichern");
                    if (Spiel.Speichern())
                    {
                        Spiel.Absturzpunkt("abgabe-nach-speichern");
                        return true;
                    }
                    inv.Add(teil, false);   // Speichern ging schief: Teil bleibt
                    Offen.Entfernen(vormerk.Id);
                    return false;
                }
                // Parts not in the inventory are taken from storage, which also returns the unit
                // needed to put them back.
                var lag = Spiel.LagerNehmen(uid, out int einheit);
                // Not found anywhere means false without a record ever being set.
                if (lag == null) return false;
                Offen.Setzen(vormerk.Id, DateTime.UtcNow.Ticks);
                Spiel.Absturzpunkt("abgabe-vor-speichern");
                if (Spiel.Speichern())
                {
                    Spiel.Absturzpunkt("abgabe-nach-speichern");
                    return true;
                }
                // If saving fails, the storage part goes back with the same unit.
                Spiel.LagerZurueck(lag, einheit);   // Speichern ging schief: Teil bleibt
                Offen.Entfernen(vormerk.Id);
                return false;
            });

            // 3. melden - der Server verschiebt oder loescht
            await Api.Aktion(token, vormerk.Id, abgegeben ? "abgegeben" : "abbrechen");
            // The record is removed after the server has been told. If the report throws, this
            // line is skipped and the record stays.
            Offen.Entfernen(vormerk.Id);
            // The caller, for example AnbietenMehrere, reuses this message as the failure reason.
            Meldung = abgegeben
                ? $"{vormerk.Anzeige} {TauschInfo.Ziel(an)} angeboten."
                : "Speichern ging nicht - Angebot abgebrochen.";
            await Mod.AufHaupt(() =>
            {
                if (abgegeben)
                    Spiel.Hinweis("Angeboten", vormerk.Anzeige + " " + TauschInfo.Ziel(an));
                return 0;
            });
            // True only when the goods were removed and the save succeeded.
            return abgegeben;
        }

        /// <summary>
        /// Auto anbieten: vormerken, aus dem Spiel nehmen, speichern, melden;
        /// geht das Speichern schief, kommt das Auto an seinen Platz zurueck.
        /// </summary>
        public static void AutoAnbieten(int platz, string an, int preis) =>
            _ = Task.Run(() => Einzeln("Auto anbieten", async () =>
            {
                // No refresh here, because AutoAnbietenAblauf refreshes at its end.
                var login = await Anmeldung();
                var token = login.Token;
                if (token == null) { Meldung = login.Fehlt; return; }
                await AutoAnbietenAblauf(token, platz, an, preis);
            }));

        /// <summary>Auto vom Stellplatz erst ins Parkhaus stellen und dann
        /// von dort anbieten.</summary>
        public static void WerkstattAutoAnbieten(int stellplatz, string modell, string an, int preis) =>
            _ = Task.Run(() => Einzeln("Auto anbieten", async () =>
            {
                var login = await Anmeldung();
                var token = login.Token;
                if (token == null) { Meldung = login.Fehlt; return; }
                // The last argument completes the failure message InsParkhaus writes. A negative
                // result means the car never reached the car park, and nothing is offered.
                int neu = await InsParkhaus(stellplatz, modell, "nichts angeboten");
                if (neu >= 0) await AutoAnbietenAblauf(token, neu, an, preis);
            }));

        /// <summary>Stellt das Auto von seinem Stellplatz ins Parkhaus und gibt
        /// den neuen Platz zurueck; -1 bei Fehler, der Text steht in Meldung.</summary>
        private static async Task<int> InsParkhaus(int stellplatz, string modell, string sonst)
        {
            // Filled by InsParkhausFahren and handed back to NeuerParkhausPlatz on every poll, so
            // that the car's new place can be recognised.
            HashSet<int> vorher = null;
            string fehler = await Mod.AufHaupt(
                () => Spiel.InsParkhausFahren(stellplatz, modell, out vorher));
            // A returned text means the move could not start; it is shown as is.
            if (fehler != null) { Meldung = fehler; return -1; }
            Meldung = $"{Spiel.Autoname(modell)} wird ins Parkhaus gestellt...";
            int neu = -1;
            // Polls every 250 ms for at most 80 rounds, so about 20 seconds pass before giving up.
            for (int i = 0; i < 80 && neu < 0; i++)
            {
                await Task.Delay(250);
                neu = await Mod.AufHaupt(() => Spiel.NeuerParkhausPlatz(vorher, stellplatz, modell));
            }
            if (neu < 0)
            {
                Meldung = "Das Spiel hat das Auto nicht ins Parkhaus gestellt - " + sonst + ".";
                MelonLoader.MelonLogger.Warning(
                    $"Umparken: {modell} von Stellplatz {stellplatz} nicht im Parkhaus angekommen.");
                await Mod.AufHaupt(() =>
                {
                    // On failure, ParkhausProbe.Buchten is called on the main thread with a reason
                    // text.
                    ParkhausProbe.Buchten("Umparken misslungen");
                    return 0;
                });
                return -1;
            }
            MelonLoader.MelonLogger.Msg(
                $"Umparken: {modell} von Stellplatz {stellplatz} steht jetzt im Parkhaus {neu}.");
            // The new place number is what AutoAnbietenAblauf uses as platz.
            return neu;
        }

        private static async Task AutoAnbietenAblauf(string token, int platz, string an, int preis)
        {
            // Cars are matched by Uid equal to the place number. A car whose data cannot be
            // serialised counts as not found.
            var angebot = await Mod.AufHaupt(() =>
            {
                if (!Spiel.InWerkstatt) return null;
                TeilInfo ziel = Spiel.Autos().FirstOrDefault(a => a.Uid == platz);
                if (ziel == null) return null;
                string daten = Spiel.SerialisierenAuto(platz);
                if (daten == null) return null;
                return new System.Collections.Generic.Dictionary<string, object>
                {
                    ["an"] = an,
                    ["art"] = "car",
                    ["teil_id"] = ziel.Id,
                    ["name"] = ziel.Name,
                    ["daten"] = daten,
                    ["save_version"] = (int)Spiel.SaveVersion,
                    ["spielversion"] = Spiel.Spielversion,
                    ["stufe"] = Stufe(),
                    ["config"] = Spiel.AutoConfig(platz),
                    ["preis"] = preis,
                    ["angaben"] = Spiel.AutoAngabenFuersAngebot(ziel)
                };
            });
            if (angebot == null)
            {
                Meldung = "Auto nicht gefunden (nur in der Werkstatt möglich).";
                return;
            }
            TauschInfo vormerk = await Api.Anbieten(token, angebot);
            // The model is kept so that the hint after the hand-over can still name the car once
            // it is gone.
            string modell = (string)angebot["teil_id"];

            bool abgegeben = await Mod.AufHaupt(() =>
            {
                // Cars record the place number instead of a timestamp, and the record is set
                // before the car is taken. It is dropped again if AutoNehmen returns null.
                Offen.Setzen(vormerk.Id, platz);
                NewCarData g = Spiel.AutoNehmen(platz);
                if (g == null) { Offen.Entfernen(vormerk.Id); return false; }
                Spiel.Absturzpunkt("abgabe-vor-speichern");
                if (Spiel.Speichern())
                {
                    Spiel.Absturzpunkt("abgabe-nach-speichern");
                    return true;
                }
                // If saving fails, the car data taken out is put back on the same place.
                Spiel.AutoSetzen(platz, g);          // Speichern ging schief: Auto bleibt
                Offen.Entfernen(vormerk.Id);
                return false;
            });

            // Like AnbietenAblauf, the report comes before the record is removed, so a failed
            // report leaves the record in place.
            await Api.Aktion(token, vormerk.Id, abgegeben ? "abgegeben" : "abbrechen");
            Offen.Entfernen(vormerk.Id);
            Meldung = abgegeben
                ? $"{vormerk.Anzeige} {TauschInfo.Ziel(an)} angeboten."
                : "Speichern ging nicht - Angebot abgebrochen.";
            await Mod.AufHaupt(() =>
            {
                if (abgegeben)
                    Spiel.Hinweis("Auto angeboten", Spiel.Autoname(modell) + " " + TauschInfo.Ziel(an));
                return 0;
            });
            // Refreshes after both outcomes.
            await Aktualisieren(token);
        }

        /// <summary>Geld direkt an einen anderen Spieler senden.</summary>
        public static void GeldSenden(int betrag, string an) =>
            _ = Task.Run(async () =>
            {
                // Not gated by Einzeln and uses the server token directly, so it can run while
                // another operation holds the gate.
                try
                {
                    Meldung = $"Sende {TauschInfo.Geld(betrag)} an {an} ...";
                    string token = await Konfig.TokenBeimServer();
                    if (token == null) { Meldung = Texte.OhneToken; return; }
                    // The boolean result is ignored; the message GeldSendenAblauf leaves in
                    // Meldung stays visible.
                    await GeldSendenAblauf(token, betrag, an);
                    await Aktualisieren(token);
                }
                catch (Exception e)
                {
                    Meldung = "Geld senden: " + e.Message;
                    MelonLoader.MelonLogger.Error(Meldung);
                }
            });

        /// <summary>
        /// Geld an mehrere Spieler nacheinander senden. Prueft vorher, ob
        /// alles reicht, gibt damit einen klaren Grund statt eines
        /// Teilerfolgs, und meldet hinterher, an wen es ging.
        /// </summary>
        public static void GeldAnAlle(int betrag, List<string> an) =>
            _ = Task.Run(() => Einzeln("Geld an alle", async () =>
            {
                var login = await Anmeldung();
                var token = login.Token;
                if (token == null) { Meldung = login.Fehlt; return; }
                // The total is computed as a long so that large amounts cannot overflow:
                // 2,000,000,000 for 3 players gives 6,000,000,000, which fits only in a long.
                long summe = (long)betrag * an.Count;
                // Checks the workshop and the total once before sending anything, so a shortfall
                // stops the whole run with a clear reason.
                string zuWenig = await Mod.AufHaupt(() =>
                {
                    if (!Spiel.InWerkstatt) return "Geld senden geht nur in der Werkstatt.";
                    return Spiel.Geld < summe
                        ? $"Nicht genug Geld für alle ({TauschInfo.Geld(summe)} nötig, " +
                          $"{TauschInfo.Geld(Spiel.Geld)} da)."
                        : null;
                });
                if (zuWenig != null) { Meldung = zuWenig; return; }
                var ok = new List<string>();
                string fehler = null;
                foreach (string name in an)
                {
                    try
                    {
                        // False means that payment was not made. The loop stops there, and the
                        // later names are not tried.
                        if (!await GeldSendenAblauf(token, betrag, name))
                        {
                            fehler = $"bei {name}: Speichern ging nicht";
                            break;
                        }
                        ok.Add(name);
                    }
                    catch (ApiFehler f)
                    {
                        // A server rejection is recorded and the loop continues with the next
                        // name. Only the last such error is kept for the message.
                        fehler = $"bei {name}: {f.Message}";
                    }
                }
                MelonLoader.MelonLogger.Msg(
                    $"Geld an alle: {betrag} an {string.Join(", ", ok)}" +
                    (fehler != null ? " - " + fehler : ""));
                // With 100 sent to A and B, this gives the amount, "an 2 gesendet" and the two
                // names.
                string erfolg = ok.Count > 0
                    ? $"{TauschInfo.Geld(betrag)} an {ok.Count} gesendet ({string.Join(", ", ok)})."
                    : "Nichts gesendet.";
                string rest = fehler != null ? " Nicht " + fehler + "." : "";
                Meldung = erfolg + rest;
                await Aktualisieren(token);
            }));

        /// <summary>
        /// Sends one payment. It returns true only when the money was booked off and the save
        /// succeeded; the scrap purchase also relies on this to know whether it was paid.
        /// </summary>
        private static async Task<bool> GeldSendenAblauf(string token, int betrag, string an,
            string anlass = null)
        {
            // Save version and stage are read in separate main-thread calls before the request is
            // sent.
            byte saveVersion = await Mod.AufHaupt(() => Spiel.SaveVersion);
            var anfrage = new System.Collections.Generic.Dictionary<string, object>
            {
                ["an"] = an,
                ["art"] = "money",
                ["betrag"] = betrag,
                ["save_version"] = (int)saveVersion
            };
            int stuf = await Mod.AufHaupt(() => Spiel.Stufe());
            // A negative stage is sent as null.
            anfrage["stufe"] = stuf >= 0 ? (object)stuf : null;
            // The server offer is registered before the balance is checked. If money turns out
            // short below, the offer is reported as "abbrechen".
            TauschInfo vormerk = await Api.Anbieten(token, anfrage);
            bool abgegeben = await Mod.AufHaupt(() =>
            {
                // The balance is checked again at the moment of booking, since it may have changed
                // since any earlier check.
                if (Spiel.Geld < betrag) return false;
                // Vormerkung gilt auch fürs Geld
                Offen.Setzen(vormerk.Id, DateTime.UtcNow.Ticks);
                // Anlass nur dann an die Buchung, wenn es einen gibt
                if (anlass == null) Spiel.GeldBuchen(-betrag, "tausch", "");
                else Spiel.GeldBuchen(-betrag, "tausch", anlass);
                // From here on, the money is already booked off in the game.
                Spiel.Absturzpunkt("abgabe-vor-speichern");
                if (Spiel.Speichern())
                {
                    Spiel.Absturzpunkt("abgabe-nach-speichern");
                    return true;
                }
                // A failed save reverses the booking with an empty reason.
                Spiel.GeldBuchen(betrag, "tausch", "");    // Buchung rueckgaengig machen
                Offen.Entfernen(vormerk.Id);
                return false;
            });
            // The record is removed only after the report, so if the report throws it stays set.
            await Api.Aktion(token, vormerk.Id, abgegeben ? "abgegeben" : "abbrechen");
            Offen.Entfernen(vormerk.Id);
            Meldung = abgegeben
                ? $"{vormerk.Anzeige} an {an} gesendet."
                : "Speichern ging nicht - nichts gesendet.";
            await Mod.AufHaupt(() =>
            {
                if (abgegeben)
                    Spiel.Hinweis("Geld gesendet", vormerk.Anzeige + " an " + an);
                return 0;
            });
            // Tells GeldAnAlle and SchrottKaufen whether this payment went through.
            return abgegeben;
        }

        /// <summary>Alle Konten des Menschen holen, optional den Auszug eines
        /// bestimmten Kontos.</summary>
        public static void KontenLaden(string token, long auszugVon = 0)
        {
            // Not gated. A missing statement id, meaning 0 or less, loads only the account list.
            _ = Task.Run(async () =>
            {
                try
                {
                    // A null answer becomes an empty KontenInfo, so readers never see null after a
                    // successful call.
                    Konten = await Api.Konten(token) ?? new KontenInfo();
                    // A 404 is ignored silently and leaves the previous values; other failures are
                    // only logged.
                    if (auszugVon > 0)
                        Auszug = await Api.KontoAuszug(token, auszugVon);
                }
                catch (ApiFehler f) when (f.Status == 404)
                {
                }
                catch (Exception e)
                {
                    MelonLoader.MelonLogger.Warning("Konten: " + e.Message);
                }
            });
        }

        /// <summary>
        /// Nach einer Kontoaenderung Bestand und Auszug des geaenderten Kontos
        /// auf einmal holen.
        /// </summary>
        private static async Task KontoFertig(Login login, long kontoId)
        {
            // Account list and statement are loaded one after the other. A failure is only logged,
            // and the exchange check below still runs.
            try
            {
                // As in KontenLaden, a null list is replaced by an empty one.
                Konten = await Api.Konten(login.Token) ?? new KontenInfo();
                Auszug = await Api.KontoAuszug(login.Token, kontoId);
            }
            catch (Exception e)
            {
                MelonLoader.MelonLogger.Warning("Konten: " + e.Message);
            }

            // Boerse mitholen, wenn die Aenderung an einem Konto ging, das
            // im Handel steht - sonst waere das, was der Mensch gerade geaendert
            // hat, bei ihm nicht zu sehen
            if (Boerse.Konto?.Id == kontoId
                || Boerse.Beteiligungen.Any(bt => bt.Konto?.Id == kontoId))
                await BoerseLaden(login.Token);
        }

        /// <summary>
        /// Favorit im Schnellmenue setzen oder entfernen und an den Server
        /// schicken. Die Liste im Spiel aendert sich sofort, die Antwort des
        /// Servers ersetzt sie.
        /// </summary>
        public static void FavoritSetzen(string schluessel, bool an)
        {
            // The change is applied locally at once. The key is removed first and added back only
            // when switching on, so it never appears twice and ends up at the end of the list.
            var ein = Einstellungen;
            if (ein.Schnellmenue == null) ein.Schnellmenue = new SchnellmenueInfo();
            var neu = new List<string>(ein.Schnellmenue.Favoriten
                .Where(f => f != schluessel));
            if (an) neu.Add(schluessel);
            ein.Schnellmenue.Favoriten = neu;
            // The server call runs in the background after the local list has already changed.
            _ = Task.Run(async () =>
            {
                try
                {
                    var login = await Anmeldung();
                    if (login.Token == null) { Meldung = login.Fehlt; return; }
                    var antwort = await Api.FavoritSetzen(login.Token, schluessel, an);
                    // The server's list replaces the local one only when it has one and the quick
                    // menu still exists.
                    if (antwort?.Favoriten != null && Einstellungen.Schnellmenue != null)
                        Einstellungen.Schnellmenue.Favoriten = antwort.Favoriten;
                }
                catch (Exception e)
                {
                    Meldung = "Favorit nicht gespeichert: " + e.Message;
                    MelonLoader.MelonLogger.Warning(Meldung);
                }
            });
        }

        /// <summary>Ein Schript loeschen - die Liste im Spiel verliert den
        /// Eintrag sofort, dann geht die Loeschung an den Server.</summary>
        public static void SchriptLoeschen(SchriptInfo s)
        {
            // The script disappears locally before the server answers; null entries are dropped at
            // the same time.
            var hm = Einstellungen?.Schnellmenue;
            if (hm?.Schripts != null)
                hm.Schripts = hm.Schripts.Where(x => x != null && x.Id != s.Id).ToList();
            // A server failure shows a message, but the entry stays removed from the local list.
            _ = Task.Run(async () =>
            {
                try
                {
                    var login = await Anmeldung();
                    if (login.Token == null) { Meldung = login.Fehlt; return; }
                    await Api.SchriptLoeschen(login.Token, s.Id);
                    Meldung = "Schript „" + s.Name + "“ gelöscht.";
                    MelonLoader.MelonLogger.Msg($"Schript '{s.Name}' ({s.Id}) geloescht");
                }
                catch (Exception e)
                {
                    Meldung = "Schript nicht gelöscht: " + e.Message;
                    MelonLoader.MelonLogger.Warning(Meldung);
                }
            });
        }

        /// <summary>
        /// Server rejections show only their text here; other exceptions are handled by Einzeln.
        /// </summary>
        public static void KontoAnlegen(string name, int? ziel) => _ = Task.Run(() => Einzeln("Konto anlegen", async () =>
        {
            var login = await Anmeldung();
            if (login.Token == null) { Meldung = login.Fehlt; return; }
            try
            {
                KontoInfo k = await Api.KontoAnlegen(login.Token, name, ziel);
                Meldung = $"Konto \"{k.Name}\" angelegt.";
                // Reloads the accounts, the new account's statement and, when affected, the
                // exchange.
                await KontoFertig(login, k.Id);
            }
            catch (ApiFehler f)
            {
                Meldung = f.Message;
            }
        }));

        /// <summary>Name und/oder Sparziel eines Kontos aendern.</summary>
        public static void KontoAendern(long id, string name, int? ziel, bool zielSetzen) => _ = Task.Run(() => Einzeln("Konto ändern", async () =>
        {
            var login = await Anmeldung();
            if (login.Token == null) { Meldung = login.Fehlt; return; }
            try
            {
                KontoInfo k = await Api.KontoAendern(login.Token, id, name, ziel, zielSetzen);
                // A given name wins. Otherwise a goal that is set shows the goal, and if neither
                // applies the goal counts as removed. For example, name null with goal 500 shows
                // "Sparziel" and the formatted 500.
                string wie = name != null ? $"Konto heisst jetzt \"{k.Name}\"."
                             : k.Ziel.HasValue ? $"Sparziel {TauschInfo.Geld(k.Ziel.Value)}."
                             : "Sparziel entfernt.";
                Meldung = wie;
                // The id passed in is used for the reload, not the id from the reply.
                await KontoFertig(login, id);
            }
            catch (ApiFehler f)
            {
                Meldung = f.Message;
            }
        }));

        /// <summary>Konto loeschen, Konten neu holen, Auszug verwerfen.</summary>
        public static void KontoLoeschen(long id) => _ = Task.Run(() => Einzeln("Konto löschen", async () =>
        {
            // Deleting clears the statement, because it belonged to an account that may be gone.
            var login = await Anmeldung();
            if (login.Token == null) { Meldung = login.Fehlt; return; }
            try
            {
                await Api.KontoLoeschen(login.Token, id);
                Meldung = "Konto gelöscht.";
                // Unlike KontoFertig, this reloads only the account list and does not check the
                // exchange.
                Konten = await Api.Konten(login.Token) ?? new KontenInfo();
                Auszug = null;
            }
            catch (ApiFehler f)
            {
                Meldung = f.Message;
            }
        }));

        /// <summary>Profilwechsel: die fremden Anzeigen verfallen.</summary>
        public static void ProfilGewechselt()
        {
            // Replaces every per-profile view with an empty value, so nothing from the previous
            // profile stays visible. The stored previous list of challenges is cleared as well.
            Leihen = new LeihenInfo();
            Faelle = new FaelleInfo();
            Autodoktor.Aktuell = null;
            Wuensche = new WuenscheInfo();
            Pool = new PoolInfo();
            StreckeBefahren = false;
            Herausforderungen = new List<HerausforderungInfo>();
            herausforderungVorher = null;
        }
    }
}
