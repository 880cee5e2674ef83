/*
 * Covers the employee, the stock exchange, branch businesses, engine races and scrap trading for
 * the multiplayer server. Each public action starts a background task that gets a token through
 * Anmeldung and calls Api. It then publishes the result by swapping whole objects into static
 * fields, or by setting Meldung. Anything that touches the game itself goes through Mod.AufHaupt,
 * and ticker messages go through BandAufHaupt. Sets of already seen ids, together with the
 * *Geladen flags, keep the first load silent, so later loads announce only what is new.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using MelonLoader;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace CMS21_Multiplayer
{
    /// <summary>
    /// Austausch mit dem Mehrspieler-Server. Grundsatz: der Server gibt nur Daten aus und nimmt
    /// Änderungen entgegen – das Ausführen im Spiel macht immer dieser Rechner. Netzwerkarbeit
    /// läuft in eigenen Aufgaben und queued Aktionen auf dem Hauptthread.
    /// </summary>
    internal static partial class Tausch
    {
        /// <summary>
        /// Replaced as a whole by background tasks and never edited in place. It becomes null when
        /// the server answers 403 or 404 for the employee.
        /// </summary>
        public static volatile AngestellterStand Angestellter;
        /// <summary>
        /// Null means there is no answer yet, or that a failed request has reset it. Without a
        /// token it holds a result with Buchen false, so callers never wait on a missing login.
        /// </summary>
        public static volatile LohnInfo AngestellterLohnErgebnis;
        /// <summary>
        /// Set before the background load starts and cleared in its finally block, so a second call
        /// is ignored while a load is running.
        /// </summary>
        private static bool angestellterLaedt;

        /// <summary>
        /// Filled by BoerseVorschauHolen and set back to null after an order or on any API error. A
        /// null value therefore means there is no valid preview.
        /// </summary>
        public static volatile BoerseOrderInfo BoerseVorschau;
        /// <summary>
        /// Stays false until the first BoerseMelden has run, so the ids of that first answer are
        /// only recorded and not announced.
        /// </summary>
        private static bool boerseGeladen;

        private static bool filialenGeladen;

        private static bool schrottGeladen;

        public static volatile string Spielername;
        public static volatile Dictionary<string, List<string>> Ohne;
        public static volatile List<string> Online;
        private static HashSet<string> onlineVorher;

        private static volatile bool leihenGeladen;

        private static bool bauGeladen;
        private static bool rennenGeladen;
        private static string gemeldet;
        private static DateTime laeuftSeit;

        public static volatile KontoAuszug Auszug;
        private static Dictionary<long, string> herausforderungVorher;

        private static volatile bool leihgabenPruefen;

        public static volatile bool StreckeBefahren;
        private static volatile bool stillPrueft;

        private static void AngestellterNeu(AngestellterStand neu)
        {
            // A null answer keeps the previous state instead of clearing it.
            if (neu == null) return;
            // The promotion text goes to the ticker before the new state is stored.
            if (!String.IsNullOrEmpty(neu.Aufgestiegen)) BandAufHaupt("Angestellter", neu.Aufgestiegen);
            Angestellter = neu;
        }

        /// <summary>
        /// Holt den Stand des Angestellten höchstens alle 300 Sekunden neu vom Server.
        /// </summary>
        public static void AngestellterRegelmaessig()
        {
            // angestellterLesenUm is shared with the rest of the class. unscaledTime keeps the
            // interval in real seconds even when the game's time scale changes. For example, a
            // read at 1000 s blocks further reads until 1300 s.
            if (Time.unscaledTime < angestellterLesenUm) return;
            angestellterLesenUm = Time.unscaledTime + 300f;
            AngestellterAktualisieren();
        }

        public static void AngestellterAktualisieren()
        {
            // The flag is not reset on an early return inside the task itself, because the finally
            // block clears it on every path out of the task.
            if (angestellterLaedt) return;
            angestellterLaedt = true;
            _ = Task.Run(async () =>
            {
                try
                {
                    Login login = await Anmeldung();
                    // A missing token ends quietly and leaves the old state in place.
                    if (login.Token == null) return;
                    AngestellterNeu(await Api.Angestellter(login.Token));
                }
                catch (ApiFehler e) when (e.Status == 403 || e.Status == 404)
                { Angestellter = null; }
                catch (Exception e) { MelonLogger.Warning("Angestellter: " + e.Message); }
                finally { angestellterLaedt = false; }
            });
        }

        /// <summary>Fragt den Server nach dem Lohn des Angestellten.</summary>
        public static void AngestellterLohnHolen()
        {
            // Unlike AngestellterAktualisieren this has no running flag, so every call starts its
            // own request.
            _ = Task.Run(async () =>
            {
                try
                {
                    Login login = await Anmeldung();
                    // Without a login the result is set anyway, so the waiting interface gets a
                    // definite "do not book" answer.
                    if (login.Token == null) { AngestellterLohnErgebnis = new LohnInfo { Buchen = false }; return; }
                    AngestellterLohnErgebnis = await Api.AngestellterLohn(login.Token);
                    MelonLogger.Msg($"Angestellter Lohn: buchen {AngestellterLohnErgebnis.Buchen}, {AngestellterLohnErgebnis.Betrag} CR, Tag {AngestellterLohnErgebnis.Tag}");
                }
                catch (Exception e)
                {
                    // Nach einer Minute nochmals fragen.
                    MelonLogger.Warning("Angestellter Lohn: " + e.Message);
                    // The old result stays visible during the one-minute wait. It is cleared only
                    // just before the interface is asked to request again.
                    await Task.Delay(60000);
                    AngestellterLohnErgebnis = null;
                    Oberflaeche.AngLohnNochmals();
                }
            });
        }

        // ---- Handgriffe einreichen ---------------------------------------------------

        public static void AngestellterHandgriffe(int anzahl, List<Dictionary<string, string>> meldungen)
        {
            // The server returns the updated employee state. It passes through AngestellterNeu, so
            // a promotion reported here also reaches the ticker.
            _ = Task.Run(async () =>
            {
                try
                {
                    Login login = await Anmeldung();
                    if (login.Token == null) return;
                    AngestellterNeu(await Api.AngestellterHandgriffe(login.Token, anzahl, meldungen));
                }
                catch (Exception e)
                {
                    MelonLogger.Warning($"Angestellter Handgriffe ({anzahl}, {meldungen.Count} Meldungen): {e.Message}");
                }
            });
        }

        // ---- Börse -------------------------------------------------------------------

        private static async Task BoerseLaden(string token)
        {
            // A disabled feature, a null answer and a 404 all leave an empty BoerseInfo. Any other
            // error is only logged and keeps the last Boerse.
            if (!Funktionen.An("boerse")) { Boerse = new BoerseInfo(); return; }
            try { BoerseMelden(await Api.Boerse(token) ?? new BoerseInfo()); }
            catch (ApiFehler e) when (e.Status == 404) { Boerse = new BoerseInfo(); }
            catch (Exception e) { MelonLogger.Warning("Boerse: " + e.Message); }
        }

        /// <summary>
        /// Every HashSet.Add is called before the boerseGeladen check, so ids are recorded even on
        /// the first, silent load. Each id is announced at most once.
        /// </summary>
        private static void BoerseMelden(BoerseInfo neu)
        {
            // Filled orders are reported in one line: the side, the number of shares, the symbol,
            // the average price and the total.
            foreach (var a in neu.Ausgefuehrt)
                if (boerseGesehen.Add(a.Id) && boerseGeladen)
                    BandAufHaupt("Börse", $"Limit-Order ausgeführt: {(a.Seite == "kauf" ? "gekauft" : "verkauft")} {a.Stueck} {a.Kuerzel} zu Ø {a.Durchschnitt:0.00} – {TauschInfo.Geld(a.Betrag)}.");
            // News is announced only for symbols in the current depot. Wirkung is a fraction: 0.05
            // shows as "+5 %" and -0.12 as "−12 %".
            foreach (var m in neu.Meldungen)
                if (boerseMeldungGesehen.Add(m.Id) && boerseGeladen && neu.Depot.Any(d => d.Kuerzel == m.Kuerzel))
                    BandAufHaupt($"Börse · {m.Kuerzel}", $"{m.Text} – Kurs {(m.Wirkung > 0 ? "+" : "−")}{Math.Abs(m.Wirkung) * 100:0} %");
            // ToList runs the Where, with its Add side effect, exactly once. Without it, Count,
            // Sum and Select would each re-enumerate, and Add would return false for ids already
            // added. For example, dividends of 10 and 5 give one message with a total of 15
            // followed by both items.
            var neueDiv = neu.Dividenden.Where(d => boerseDividendeGesehen.Add(d.Id)).ToList();
            if (boerseGeladen && neueDiv.Count > 0)
                BandAufHaupt("Börse · Dividende", TauschInfo.Geld(neueDiv.Sum(d => d.Betrag)) + " aufs Verrechnungskonto – " + String.Join(", ", neueDiv.Select(d => d.Kuerzel + " " + TauschInfo.Geld(d.Betrag))));
            foreach (var h in neu.Hinweise)
                if (boerseHinweisGesehen.Add(h.Id) && boerseGeladen)
                    BandAufHaupt("Börse", h.Text);
            // The flag is set only after all four loops, so the whole first answer stays silent.
            boerseGeladen = true;
            Boerse = neu;
        }

        public static void BoerseAktualisieren()
        {
            // Runs through Einzeln under the label "Börse", which the other exchange actions
            // share.
            _ = Task.Run(() => Einzeln("Börse", async () =>
            {
                Login login = await Anmeldung();
                if (login.Token == null) { Meldung = login.Fehlt; return; }
                await BoerseLaden(login.Token);
            }));
        }

        public static void BoerseVorschauHolen(string kuerzel, string seite, int stueck)
        {
            _ = Task.Run(() => Einzeln("Börse", async () =>
            {
                Login login = await Anmeldung();
                if (login.Token == null) { Meldung = login.Fehlt; return; }
                // API errors clear the preview and show the server's text. Other exceptions are
                // left to Einzeln.
                try { BoerseVorschau = await Api.BoerseVorschau(login.Token, kuerzel, seite, stueck); }
                catch (ApiFehler e) { BoerseVorschau = null; Meldung = e.Message; }
            }));
        }

        public static void BoerseHandeln(BoerseOrderInfo v)
        {
            _ = Task.Run(() => Einzeln("Börse", async () =>
            {
                Login login = await Anmeldung();
                if (login.Token == null) { Meldung = login.Fehlt; return; }
                BoerseOrderInfo neu;
                // The order uses the side, symbol and count from the given preview. A rejected
                // order also discards that preview.
                try { neu = await Api.BoerseOrder(login.Token, v.Seite, v.Kuerzel, v.Stueck); }
                catch (ApiFehler e) { Meldung = e.Message; BoerseVorschau = null; return; }
                BoerseVorschau = null;
                // The exchange state that comes with the order passes through BoerseMelden, so any
                // limit fills it contains are announced.
                if (neu.Boerse != null) BoerseMelden(neu.Boerse);
                // Gewinn is nullable. A null value fails the >= comparison and lands in the loss
                // branch with amount 0. A profit of -250 reads "Verlust" followed by the formatted
                // 250.
                string erg = neu.Gewinn >= 0
                    ? "Gewinn " + TauschInfo.Geld(neu.Gewinn.GetValueOrDefault()) + "."
                    : "Verlust " + TauschInfo.Geld(-neu.Gewinn.GetValueOrDefault()) + ".";
                // The text is picked by the side the server returned: kauf, short and eindecken
                // each have their own text, and anything else reads as a sale.
                Meldung = neu.Seite == "kauf"
                    ? $"{neu.Stueck} {neu.Kuerzel} gekauft für {TauschInfo.Geld(neu.Betrag)} (Ø {neu.Durchschnitt:0.00}, Courtage {TauschInfo.Geld(neu.Courtage)})."
                    : neu.Seite == "short"
                        ? $"{neu.Stueck} {neu.Kuerzel} leer verkauft für {TauschInfo.Geld(neu.Betrag)} – später eindecken (zurückkaufen). Leihgebühr 0.1 % pro Tag."
                        : neu.Seite == "eindecken"
                            ? $"{neu.Stueck} {neu.Kuerzel} eingedeckt für {TauschInfo.Geld(neu.Betrag)} – {erg}"
                            : $"{neu.Stueck} {neu.Kuerzel} verkauft für {TauschInfo.Geld(neu.Betrag)} – {erg}";
                MelonLogger.Msg($"Boerse: {neu.Seite} {neu.Stueck} {neu.Kuerzel} - {neu.Betrag} CR, Kurs {neu.KursVorher:0.00} -> {neu.KursNachher:0.00}");
            }));
        }

        public static void BoerseLimitSetzen(string kuerzel, string seite, int stueck, double limit)
        {
            _ = Task.Run(() => Einzeln("Börse", async () =>
            {
                Login login = await Anmeldung();
                if (login.Token == null) { Meldung = login.Fehlt; return; }
                BoerseLimitAntwort a;
                try { a = await Api.BoerseLimitSetzen(login.Token, kuerzel, seite, stueck, limit); }
                catch (ApiFehler e) { Meldung = e.Message; return; }
                if (a.Boerse != null) BoerseMelden(a.Boerse);
                var l = a.Limit;
                // There are three outcomes. A status of ausgefuehrt means the order was filled at
                // once. A fill count above zero means a partial fill, for example 30/100, with the
                // rest waiting at the limit. Otherwise the order rests, and that text is built
                // from the requested arguments rather than from the server's answer.
                Meldung = l.Status == "ausgefuehrt"
                    ? $"Limit-Order sofort ausgeführt: {l.Stueck} {l.Kuerzel}."
                    : l.Ausgefuehrt > 0
                        ? $"Limit-Order teilweise ausgeführt ({l.Ausgefuehrt}/{l.Stueck}) – der Rest wartet bei {l.Limit:0.00}."
                        : $"Limit-Order steht: {(seite == "kauf" ? "Kauf" : "Verkauf")} {stueck} {kuerzel} bei {limit:0.00} – sie wartet, bis der Kurs sie trägt.";
                MelonLogger.Msg($"Boerse: Limit {seite} {stueck} {kuerzel} @ {limit:0.00} - {l.Status} {l.Ausgefuehrt}/{l.Stueck}");
            }));
        }

        public static void BeteiligungEroeffnen(string kuerzel)
        {
            // Uses its own Einzeln label "Beteiligung" instead of "Börse".
            _ = Task.Run(() => Einzeln("Beteiligung", async () =>
            {
                Login login = await Anmeldung();
                if (login.Token == null) { Meldung = login.Fehlt; return; }
                KontoInfo konto;
                try { konto = (await Api.BoerseBeteiligung(login.Token, kuerzel))?.Konto; }
                catch (ApiFehler e) { Meldung = e.Message; return; }
                // A null answer or a missing account stops here with a message; there is no
                // exception.
                if (konto == null) { Meldung = "Beteiligung nicht angelegt."; return; }
                MelonLogger.Msg($"Boerse: Beteiligung {kuerzel} - Konto {konto.Id}");
                Meldung = $"Beteiligung {kuerzel} eröffnet – jetzt Betrag eingeben und einzahlen.";
                // KontoFertig runs with the new account id first. The exchange is reloaded
                // afterwards, so the new holding shows.
                await KontoFertig(login, konto.Id);
                await BoerseLaden(login.Token);
            }));
        }

        public static void BoerseLimitLoeschen(BoerseLimit l)
        {
            _ = Task.Run(() => Einzeln("Börse", async () =>
            {
                Login login = await Anmeldung();
                if (login.Token == null) { Meldung = login.Fehlt; return; }
                // If the server returns nothing, the current Boerse goes through BoerseMelden
                // again. All of its ids are already seen, so nothing new is announced and the
                // state stays the same.
                try { BoerseMelden(await Api.BoerseLimitLoeschen(login.Token, l.Id) ?? Boerse); }
                catch (ApiFehler e) { Meldung = e.Message; return; }
                Meldung = $"Limit-Order {l.Kuerzel} gelöscht.";
            }));
        }

        // ---- Filialen ----------------------------------------------------------------

        /// <summary>Neue Lieferungen melden.</summary>
        private static void FilialenMelden(FilialenInfo neu)
        {
            // Only deliveries marked Bereit are added to the seen set. A delivery that first
            // appears while not ready is therefore announced later, once it becomes ready.
            foreach (var b in neu.Betriebe)
            foreach (var l in b.Lieferungen.Where(l => l.Bereit))
                if (filialLieferungenGesehen.Add(l.Id) && filialenGeladen)
                    BandAufHaupt(b.Name, FilialeLieferungText(b, l) + " – abholen in F3 › Invest.");
            filialenGeladen = true;
            Filialen = neu;
        }

        public static string FilialeLieferungText(FilialeInfo b, FilialeLieferung l)
        {
            // "sensation" and "glueck" add a prefix; any other event adds nothing.
            string glueck = l.Ereignis == "sensation" ? "Sensationsfund! " : l.Ereignis == "glueck" ? "Glücksfund! " : "";
            if (b.Art == "importeur" && l.Daten != null)
            {
                // Data fields are read from the JSON token and may be missing. A missing praemie
                // counts as 1.0, which is 100 %. A praemie of 1.35 shows as 135 %.
                double praemie = (double?)l.Daten["praemie"] ?? 1.0;
                return $"{glueck}Käufer für einen {(string)l.Daten["name"]} – Lohn {Math.Round(praemie * 100)} % des Verkaufswerts";
            }
            if (b.Art == "abschleppdienst" && l.Daten != null)
                return $"{glueck}Wrack: {(string)l.Daten["name"]}" + ((bool?)l.Daten["selten"] == true ? " – selten, steht sonst nie auf dem Schrottplatz" : "");
            // Fractions are shown as whole percentages. For example, tuning 0.25 and zustand_min
            // 0.6 give "etwa 25 % Tuning, Zustand ab 60 %". A missing value shows as 0.
            if (b.Art == "teilehandel" && l.Daten != null)
                return $"{glueck}Kiste mit {(int?)l.Daten["teile"] ?? 0} Teilen – etwa {Math.Round(((double?)l.Daten["tuning"] ?? 0) * 100)} % Tuning, Zustand ab {Math.Round(((double?)l.Daten["zustand_min"] ?? 0) * 100)} %";
            // Unknown kinds, and deliveries without data, get the generic text.
            return $"{glueck}Neue Lieferung";
        }

        public static void FilialeKaufen(FilialeInfo b)
        {
            // Serialized by Einzeln under the branch name.
            _ = Task.Run(() => Einzeln(b.Name, async () =>
            {
                Login login = await Anmeldung();
                if (login.Token == null) { Meldung = login.Fehlt; return; }
                // The price is truncated to int, and a missing price checks against 0. A non-null
                // result is the message explaining that there is too little money.
                string zuWenig = await EinsatzPruefen((int)(b.Preis ?? 0));
                if (zuWenig != null) { Meldung = zuWenig; return; }
                // The save version is read on the main thread and sent with the purchase.
                var saveVersion = await Mod.AufHaupt(() => Spiel.SaveVersion);
                FilialenInfo neu;
                try { neu = await Api.FilialeKaufen(login.Token, b.Art, saveVersion); }
                catch (ApiFehler e) { Meldung = e.Message; return; }
                // Abgebucht wird dieselbe Zahl, die der Server berechnet hat.
                string was = b.Stufe == 0 ? b.Name + " gekauft" : $"{b.Name} auf Stufe {b.Stufe + 1} ausgebaut";
                // Payment is attempted only when the server returned a Tausch. If it fails, the
                // message is replaced, but the log line and the reload below still run.
                if (neu.Tausch != null && !await EinsatzBezahlen(login, neu.Tausch, was, "filiale"))
                    Meldung = "Nicht abgebucht – nichts gekauft.";
                else
                    Meldung = was + (b.Stufe == 0 ? $" – die erste Lieferung kommt in {b.TaktH} Stunden." : ".");
                MelonLogger.Msg($"Filiale: {was} ({b.Preis} CR)");
                // A failing reload is not caught here and goes to Einzeln.
                FilialenMelden(await Api.Filialen(login.Token) ?? new FilialenInfo());
            }));
        }

        public static void FilialeAbholen(FilialeInfo b, FilialeLieferung l)
        {
            _ = Task.Run(() => Einzeln("Abholen", async () =>
            {
                Login login = await Anmeldung();
                if (login.Token == null) { Meldung = login.Fehlt; return; }
                // Zuerst die Spielseite, dann die Kiste beim Server holen: stünde die Werkstatt
                // in diesem Augenblick nicht bereit, bliebe die Ware sichtbar im Server-Lager
                // liegen, statt im Nichts zu verschwinden.
                if (b.Art == "teilehandel")
                {
                    // Einlagern fasst Katalog-Daten der Spiel-Shops an – die muss das Spiel zuerst
                    // selbst gelesen haben, und das geht nur mit der Werkstatt.
                    string nicht = await Mod.AufHaupt(() =>
                        !Spiel.InWerkstatt ? "Kisten nur in der Werkstatt abholen (dort wird gespeichert)."
                        : Spiel.Katalog().Count == 0 ? "Der Katalog der Spiel-Shops ist noch nicht gelesen – F5 einmal öffnen." : null);
                    // Any message from the main-thread check stops the pickup before the server is
                    // contacted.
                    if (nicht != null) { Meldung = nicht; return; }
                }
                FilialenInfo neu;
                try { neu = await Api.FilialeAbholen(login.Token, l.Id); }
                catch (ApiFehler e) { Meldung = e.Message; return; }
                // Die gleichen Daten auf der Spielseite ausbauen wie auf dem Server würfeln.
                if (b.Art == "teilehandel")
                {
                    // The server's copy of the data is preferred; the delivery's own data is the
                    // fallback.
                    var d = neu.Lieferung?.Daten ?? l.Daten;
                    var gelagert = await Mod.AufHaupt(() =>
                    {
                        // The seed is passed with the counts and ranges, and the game is saved
                        // right after storing. Any exception inside is logged and turns into null
                        // instead of escaping the main-thread call.
                        try { var g = Spiel.KisteEinlagern((int)d["teile"], (double)d["tuning"], (double)d["zustand_min"], (int)d["saat"]); Spiel.Speichern(); return g; }
                        catch (Exception e) { MelonLogger.Warning("Teilehandel: Kiste einlagern - " + e); return null; }
                    });
                    // At most four part names are listed. For example, seven parts show the first
                    // four followed by " …".
                    Meldung = gelagert != null ? $"Kiste ausgepackt: {gelagert.Count} Teile im Inventar – " + String.Join(", ", gelagert.Take(4)) + (gelagert.Count > 4 ? " …" : "") : "Kiste abgeholt, aber das Einlagern ging schief – bitte melden (Log).";
                }
                else if (b.Art == "abschleppdienst")
                {
                    var d = neu.Lieferung?.Daten ?? l.Daten;
                    var modell = (string)d["modell"]; var name = (string)d["name"];
                    // The delivery id goes with the request. The lambda returns 0 only because
                    // AufHaupt expects a result.
                    await Mod.AufHaupt(() => { Abschleppdienst.Vormerken(modell, name, l.Id); return 0; });
                    Meldung = "Bestellt: Dein " + name + " steht beim nächsten Besuch auf dem Schrottplatz.";
                }
                else Meldung = b.Art == "importeur" ? "Auftrag angenommen: " + (string)(l.Daten?["name"]) + " – steht in F8 › Bau › Meine." : "Abgeholt.";
                // A hint from the server replaces whatever message was set above.
                if (!String.IsNullOrEmpty(neu.Hinweis)) Meldung = neu.Hinweis;
                MelonLogger.Msg($"Filiale {b.Art}: Lieferung {l.Id} abgeholt" + (neu.BauauftragId != null ? $", Bauauftrag {neu.BauauftragId}" : ""));
                // The answer of the pickup serves as the new branch state before the general
                // refresh.
                FilialenMelden(neu);
                await Aktualisieren(login.Token);
            }));
        }

        // ---- Bauen und Rennen --------------------------------------------------------

        public static void MotorBereitMelden(long id, bool leer, int inventar)
        {
            // Reports whether the inventory is empty and, if not, how many parts or groups it
            // holds. The race entry the server returns replaces the local one.
            _ = Task.Run(async () =>
            {
                try
                {
                    Login login = await Anmeldung();
                    if (login.Token == null) return;
                    var a = await Api.MotorBereit(login.Token, id, leer, inventar);
                    MelonLogger.Msg($"Rennen #{id}: Inventar {(leer ? "leer" : inventar + " Teile/Gruppen")} gemeldet");
                    ErsetzeRennen(a?.Rennen);
                }
                catch (Exception e) { MelonLogger.Warning($"Rennen #{id}: Inventar nicht gemeldet - {e.Message}"); }
            });
        }

        public static void MotorVerstossMelden(long id, string text)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    Login login = await Anmeldung();
                    if (login.Token == null) return;
                    ErsetzeRennen((await Api.MotorVerstoss(login.Token, id, text))?.Rennen);
                    // The ticker text is shown only after the server has accepted the report. An
                    // exception skips it.
                    BandAufHaupt("Rennen", "Die Lagerhalle wurde angefasst – das sehen alle: −5 Rennpunkte und kein Preisgeld. Abliefern geht weiter.");
                }
                catch (Exception e) { MelonLogger.Warning($"Rennen #{id}: Verstoss nicht gemeldet - {e.Message}"); }
            });
        }

        private static void ErsetzeRennen(BauRennenInfo neu)
        {
            // A null race leaves the list untouched.
            if (neu == null) return;
            var aktuell = BauRennenStand;
            // A new list is built instead of changing the old one, so code still holding the
            // previous BauRennenStand never sees it change. Races with other ids are kept as they
            // are.
            BauRennenStand = new BauRennenListe { Rennen = aktuell.Rennen.Select(r => r.Id == neu.Id ? neu : r).ToList() };
        }

        /// <summary>Das Ständer-Ergebnis für den Bauauftrag des Rennens übernehmen.</summary>
        private static void MotorErgebnis(BauRennenInfo r, BauPruefung p)
        {
            // Both dictionaries are copied and then replaced, keyed by the race's build order id.
            // This matches the copy-then-swap pattern used for the race list.
            BauPruefungen = new Dictionary<string, BauPruefung>(BauPruefungen) { [r.BauauftragId] = p };
            BauGeprueftesAuto = new Dictionary<string, string>(BauGeprueftesAuto) { [r.BauauftragId] = "Motorständer" };
            Oberflaeche.AufgabenGeprueft(r.BauauftragId);
        }

        /// <summary>Den Motor auf dem Ständer prüfen lassen; war er neu leer, wird das gemeldet.</summary>
        public static void MotorStillPruefen(BauRennenInfo r, Dictionary<string, object> stand, bool leerNeu)
        {
            // Meldet is called before the task starts, and Gemeldet is called in the finally
            // block, so the pair is closed even without a token or after an error.
            MotorRennen.Meldet();
            _ = Task.Run(async () =>
            {
                try
                {
                    Login login = await Anmeldung();
                    if (login.Token == null) return;
                    // The stand comes from the caller, while MotorPruefen reads it on the main
                    // thread itself.
                    var p = await Api.MotorPruefen(login.Token, r.Id, stand);
                    MotorErgebnis(r, p);
                    // The announcement and the full refresh happen only when the engine newly
                    // became empty.
                    if (leerNeu)
                    {
                        MelonLogger.Msg($"Motor-Rennen #{r.Id}: {r.Modell} leer auf dem Staender gemeldet");
                        BandAufHaupt("Motor-Rennen", "Leer auf dem Ständer ✓ – jetzt den " + r.ModellName + " aufbauen.");
                        await Aktualisieren(login.Token);
                    }
                }
                catch (Exception e) { MelonLogger.Warning("Motor-Rennen: Prüfen ging nicht - " + e.Message); }
                finally { MotorRennen.Gemeldet(); }
            });
        }

        public static void MotorPruefen(BauRennenInfo r)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    Login login = await Anmeldung();
                    if (login.Token == null) return;
                    // The engine state is read on the main thread, in tuned form only when the
                    // race asks for "getunt".
                    var p = await Api.MotorPruefen(login.Token, r.Id, await Mod.AufHaupt(() => Spiel.MotorRennenStand(r.MotorTuning == "getunt")));
                    MotorErgebnis(r, p);
                }
                catch (Exception e) { MelonLogger.Warning("Motor-Rennen: Prüfen ging nicht - " + e.Message); }
            });
        }

        public static void MotorAbliefern(BauRennenInfo r)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    Login login = await Anmeldung();
                    if (login.Token == null) return;
                    // The delivery call runs inside Oberflaeche.RennenAnsagen. Its answer holds
                    // both the updated race and the announcement that goes to the ticker.
                    var neu = await Oberflaeche.RennenAnsagen(async () => await Api.MotorAbliefern(login.Token, r.Id, await Mod.AufHaupt(() => Spiel.MotorRennenStand(r.MotorTuning == "getunt"))));
                    ErsetzeRennen(neu.Rennen);
                    MelonLogger.Msg($"Rennen #{r.Id}: {r.Modell} abgeliefert");
                    BandAufHaupt("Motor-Rennen", neu.Ansage.Text);
                    await Aktualisieren(login.Token);
                }
                catch (Exception e) { MelonLogger.Warning($"Rennen #{r.Id}: Abliefern ging nicht - {e.Message}"); }
            });
        }

        // ---- Schrotthandel -------------------------------------------------------

        private static string ErledigtDatei => Path.Combine(MelonUtils.UserDataDirectory, "CMS21_Schrotthandel_erledigt.txt");

        /// <summary>
        /// With the addon off or a 404 the info is empty; other errors are only logged. The
        /// completed ids are sent with ErledigteMelden before the offers are loaded.
        /// </summary>
        private static async Task SchrottLaden(string token)
        {
            if (!Funktionen.AddonAn("schrotthandel")) { Schrott = new SchrotthandelInfo(); return; }
            try
            {
                await ErledigteMelden(token);
                await SchrottMelden(await Api.Schrotthandel(token) ?? new SchrotthandelInfo());
            }
            catch (ApiFehler e) when (e.Status == 404) { Schrott = new SchrotthandelInfo(); }
            catch (Exception e) { MelonLogger.Warning("Schrotthandel: " + e.Message); }
        }

        /// <summary>Neue Autos melden und gekaufte, noch nicht aufgestellte Wracks beim
        /// Abschleppdienst vormerken.</summary>
        private static async Task SchrottMelden(SchrotthandelInfo neu)
        {
            // Only cars whose DLC is present go through the Add in this Where, and ToList makes
            // that happen exactly once.
            var neueAutos = neu.Angebote.Where(a => a.Art == "auto" && !a.DlcFehlt && schrottGesehen.Add(a.Id)).ToList();
            // All offer ids are then recorded, including other kinds and cars without their DLC,
            // so those are never announced later.
            foreach (var a in neu.Angebote) schrottGesehen.Add(a.Id);
            if (schrottGeladen && neueAutos.Count > 0)
                BandAufHaupt("Schrotthandel", "Neue Ware: " + String.Join(", ", neueAutos.Select(a => a.Name + (a.Selten ? " (selten)" : ""))) + " – F5 › Schrotthandel.");
            schrottGeladen = true;
            Schrott = neu;
            // Jedes gekaufte, noch nicht aufgestellte Stück vormerken.
            var erledigt = ErledigteLesen();
            var fehlt = neu.Gekauft.Where(g => !erledigt.Contains(g.Id)).ToList();
            if (fehlt.Count > 0)
                await Mod.AufHaupt(() => { foreach (var g in fehlt) Abschleppdienst.Vormerken(g.Modell, g.Name, "sh-" + g.Id); return 0; });
        }


        private static HashSet<string> ErledigteLesen()
        {
            // Empty lines are dropped. A missing or unreadable file gives an empty set, so every
            // purchase counts as still open.
            try { return File.Exists(ErledigtDatei) ? new HashSet<string>(File.ReadAllLines(ErledigtDatei).Where(z => z.Length > 0)) : new HashSet<string>(); }
            catch (Exception) { return new HashSet<string>(); }
        }

        public static void SchrottAufgestellt(string angebotId)
        {
            // The id is appended on the calling thread, one per line. A write error is only
            // logged, and the server report below still starts.
            try { File.AppendAllLines(ErledigtDatei, new[] { angebotId }); }
            catch (Exception e) { MelonLogger.Warning("Schrotthandel: " + e.Message); }
            _ = Task.Run(async () => { Login login = await Anmeldung(); if (login.Token != null) await ErledigteMelden(login.Token); });
        }
    }
}
