using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelonLoader;

namespace CMS21_Multiplayer
{
    /// <summary>
    /// Der Stand vom Server, wie ihn die Fenster lesen: jede Liste wird beim Abgleich als Ganzes
    /// ersetzt, nie an Ort und Stelle geaendert.
    /// </summary>
    internal static partial class Tausch
    {
        /// <summary>Die Statuszeile der Fenster.</summary>
        public static volatile string Meldung = "";

        /// <summary>Die Einstellungen, bis der Server sie geliefert hat.</summary>
        public static readonly EinstellungenInfo Ungelesen = new EinstellungenInfo();
        public static volatile EinstellungenInfo Einstellungen = Ungelesen;
        public static volatile List<string> Mitspieler = new List<string>();
        public static volatile List<string> Selten = new List<string>();

        public static volatile List<TauschInfo> Eingang = new List<TauschInfo>();
        public static volatile List<TauschInfo> Ausgang = new List<TauschInfo>();
        public static volatile List<TauschInfo> Markt = new List<TauschInfo>();
        /// <summary>Zustellungen, die nicht ankamen: Tausch-Id und Grund.</summary>
        public static volatile Dictionary<string, string> Stockt = new Dictionary<string, string>();

        public static volatile WuenscheInfo Wuensche = new WuenscheInfo();
        public static volatile AuftraegeInfo Auftraege = new AuftraegeInfo();
        public static volatile AuktionenInfo Auktionen = new AuktionenInfo();
        public static volatile BauauftraegeInfo Bauauftraege = new BauauftraegeInfo();
        public static volatile BauRennenListe BauRennenStand = new BauRennenListe();
        public static volatile FaelleInfo Faelle = new FaelleInfo();
        public static volatile FilialenInfo Filialen = new FilialenInfo();
        public static volatile KontenInfo Konten = new KontenInfo();
        public static volatile LeihenInfo Leihen = new LeihenInfo();
        public static volatile PoolInfo Pool = new PoolInfo();
        public static volatile BoerseInfo Boerse = new BoerseInfo();
        public static volatile SchrotthandelInfo Schrott = new SchrotthandelInfo();
        public static volatile List<FaehigkeitInfo> Faehigkeiten = new List<FaehigkeitInfo>();

        public static volatile List<StreckeInfo> Strecken = new List<StreckeInfo>();
        public static volatile List<BestenlistenEintrag> Bestenliste = new List<BestenlistenEintrag>();
        public static volatile List<BestenlistenEintrag> BestenlisteRennen = new List<BestenlistenEintrag>();
        public static volatile List<VMaxEintrag> VMaxListe = new List<VMaxEintrag>();
        public static volatile List<HerausforderungInfo> Herausforderungen = new List<HerausforderungInfo>();
        /// <summary>Herausforderungen, deren Ergebnis schon gezeigt wurde (auch von der Strecke aus).</summary>
        public static readonly ConcurrentDictionary<long, bool> ErgebnisGezeigt = new ConcurrentDictionary<long, bool>();

        /// <summary>Letzte Pruefung je Bauauftrag und das Auto, an dem sie lief.</summary>
        public static volatile Dictionary<string, BauPruefung> BauPruefungen = new Dictionary<string, BauPruefung>();
        public static volatile Dictionary<string, string> BauGeprueftesAuto = new Dictionary<string, string>();

        // Was schon gemeldet ist - jedes Ereignis erscheint nur einmal im Band.
        private static readonly HashSet<long> boerseGesehen = new HashSet<long>();
        private static readonly HashSet<long> boerseMeldungGesehen = new HashSet<long>();
        private static readonly HashSet<long> boerseDividendeGesehen = new HashSet<long>();
        private static readonly HashSet<long> boerseHinweisGesehen = new HashSet<long>();
        private static readonly HashSet<string> filialLieferungenGesehen = new HashSet<string>();
        private static readonly HashSet<string> schrottGesehen = new HashSet<string>();
        private static readonly HashSet<string> auktionGemeldet = new HashSet<string>();
        private static readonly HashSet<string> rennenGemeldet = new HashSet<string>();
        private static readonly HashSet<string> bauGemeldet = new HashSet<string>();
        private static readonly HashSet<string> leihBandGezeigt = new HashSet<string>();
        /// <summary>Pool-Autos, die mir gehoeren - auch wenn sie gerade unterwegs sind.</summary>
        private static readonly HashSet<string> meinePoolIds = new HashSet<string>();

        // Immer nur ein Tausch auf einmal (Einzeln); was gerade laeuft, steht im Log der Abweisung.
        private static readonly SemaphoreSlim einzeln = new SemaphoreSlim(1, 1);
        private static volatile string laeuftWas;
        private static float angestellterLesenUm;

        /// <summary>
        /// Nimmt eine Zustellung wieder heraus, die nicht gespeichert werden konnte: Geld,
        /// Aufwertungspunkte, Autos, Gruppen und Teile, samt ihren Vormerkungen.
        /// </summary>
        private static void Rueckgaengig(Inventory inv, List<KeyValuePair<TauschInfo, long>> neu, long geldSumme,
            bool geldGebucht, int punkteVorher)
        {
            if (geldGebucht) Spiel.GeldBuchen(-(int)geldSumme, "tausch", "");
            if (punkteVorher >= 0) GlobalData.AddPlayerScraps(punkteVorher - GlobalData.PlayerScraps);
            foreach (var n in neu)
            {
                TauschInfo z = n.Key;
                if (z.IstAuto) Spiel.AutoNehmen((int)n.Value);
                else if (z.Art == "group") inv.DeleteGroup(n.Value);
                else if (!z.IstGeld && !z.IstPunkte)
                {
                    var it = inv.GetItem(n.Value);
                    if (it != null) inv.Delete(it);
                }
                Offen.Entfernen(z.Id);
            }
        }

        /// <summary>
        /// Das Auto auf einem Parkhausplatz, wie es zum Server geht; null ausserhalb der Werkstatt
        /// oder wenn dort keines steht. Nur am Hauptthread.
        /// </summary>
        private static Dictionary<string, object> AutoDaten(int platz)
        {
            if (!Spiel.InWerkstatt) return null;
            TeilInfo ziel = Spiel.Autos().FirstOrDefault(a => a.Uid == platz);
            if (ziel == null) return null;
            string daten = Spiel.SerialisierenAuto(platz);
            if (daten == null) return null;
            return new Dictionary<string, object>
            {
                ["teil_id"] = ziel.Id,
                ["name"] = ziel.Name,
                ["kennzeichen"] = ziel.Kennzeichen,
                ["daten"] = daten,
                ["save_version"] = (int)Spiel.SaveVersion,
                ["spielversion"] = Spiel.Spielversion,
                ["stufe"] = Stufe(),
                ["config"] = Spiel.AutoConfig(platz),
                ["angaben"] = Spiel.AutoAngabenFuersAngebot(ziel)
            };
        }

        /// <summary>
        /// Das Auto vom Parkhausplatz nehmen und speichern, vorgemerkt unter der Tausch-Id. Geht
        /// das Speichern schief, kommt es an seinen Platz zurueck. Melden muss der Aufrufer.
        /// </summary>
        private static Task<bool> AutoAbgeben(string tauschId, int platz, string absturzpunkt)
        {
            return Mod.AufHaupt(() =>
            {
                // Wie beim Anbieten: der Platz als Vormerkung, damit man nach einem Absturz weiss,
                // wo das Auto stand.
                Offen.Setzen(tauschId, platz);
                NewCarData g = Spiel.AutoNehmen(platz);
                if (g == null) { Offen.Entfernen(tauschId); return false; }
                Spiel.Absturzpunkt(absturzpunkt);
                if (Spiel.Speichern()) return true;
                Spiel.AutoSetzen(platz, g);          // Speichern ging schief: Auto bleibt
                Offen.Entfernen(tauschId);
                return false;
            });
        }

        // ---------------------------------------------------------------- Auftraege

        /// <summary>
        /// Ein eigenes Auto als Auftrag aufs Brett: erst das Auto zum Server, dann der Lohn. Ohne
        /// Auto gibt es keinen Lohn.
        /// </summary>
        public static void AuftragErteilen(TeilInfo auto, int preis, List<string> aufgaben, string notiz)
        {
            _ = Task.Run(() => Einzeln("Auftrag erteilen", async () =>
            {
                var login = await Anmeldung();
                string token = login.Token;
                if (token == null) { Meldung = login.Fehlt; return; }
                if (!await Mod.AufHaupt(() => Spiel.InWerkstatt)) { Meldung = "Das geht nur in der Werkstatt."; return; }
                // Am Werkskennzeichen erkennt der Mod das Auto wieder, wenn es zurueckkommt.
                if (string.IsNullOrEmpty(auto.Kennzeichen)) { Meldung = "Das Auto hat kein Werkskennzeichen - daran erkennt es der Mod wieder. Ein Auftrag geht nicht."; return; }
                string nein = await EinsatzPruefen(preis);
                if (nein != null) { Meldung = nein; return; }
                var platz = auto.AufStellplatz ? await InsParkhaus(auto.Stellplatz, auto.Id, "kein Auftrag erteilt") : (int)auto.Uid;
                if (platz < 0) return;
                var daten = await Mod.AufHaupt(() => AutoDaten(platz));
                if (daten == null) { Meldung = "Auto nicht gefunden (nur in der Werkstatt möglich)."; return; }
                AuftragInfo neu = await Api.AuftragErstellen(token, new Dictionary<string, object>
                {
                    ["auto"] = daten,
                    ["preis"] = preis,
                    ["aufgaben"] = aufgaben,
                    ["notiz"] = notiz
                });
                string autoname = (string)daten["name"];
                bool weg = await AutoAbgeben(neu.AutoTausch, platz, "auftrag-vor-speichern");
                await Api.Aktion(token, neu.AutoTausch, weg ? "abgegeben" : "abbrechen");
                Offen.Entfernen(neu.AutoTausch);
                if (!weg) { Meldung = "Speichern ging nicht - kein Auftrag erteilt."; await Aktualisieren(token); return; }
                // Der Lohn geht wie ein Einsatz: abbuchen, speichern, dann melden.
                bool bezahlt = neu.GeldTausch == null
                    || await EinsatzBezahlen(login, new TauschInfo { Id = neu.GeldTausch, Betrag = preis }, "Auftrag " + autoname, "tausch");
                Meldung = !bezahlt ? $"{autoname} steht auf dem Brett, aber der Lohn ist nicht abgebucht."
                    : $"{autoname} steht auf dem Brett" + (preis > 0 ? $" - {TauschInfo.Geld(preis)} Lohn." : " - ohne Lohn.");
                MelonLogger.Msg($"Auftrag {neu.Id}: {autoname}, {preis} CR, {string.Join(", ", aufgaben)}");
                await Mod.AufHaupt(() => { Spiel.Hinweis("Auftrag erteilt", autoname); return 0; });
                await Aktualisieren(token);
            }));
        }

        /// <summary>
        /// Das Auftragsauto geht ueber den Server an die andere Seite: fertig oder aufgegeben zum
        /// Auftraggeber, reklamiert zurueck zum Reparierer. Laesst es sich nicht speichern, bleibt
        /// es hier.
        /// </summary>
        public static void AuftragAutoZurueck(AuftragInfo a, string aktion, string grund)
        {
            _ = Task.Run(() => Einzeln(aktion, async () =>
            {
                var login = await Anmeldung();
                string token = login.Token;
                if (token == null) { Meldung = login.Fehlt; return; }
                if (!await Mod.AufHaupt(() => Spiel.InWerkstatt)) { Meldung = "Das geht nur in der Werkstatt."; return; }
                // Wie bei der Leihgabe: Teile-ID und Werkskennzeichen zusammen.
                var auto = await Mod.AufHaupt(() => Spiel.Autos().Concat(Spiel.WerkstattAutos())
                    .FirstOrDefault(t => t.Id == a.Auto?.TeilId && !string.IsNullOrEmpty(t.Kennzeichen) && t.Kennzeichen == a.Auto?.Kennzeichen));
                if (auto == null) { Meldung = $"{a.Autoname} ({a.Auto?.Kennzeichen}) nicht gefunden - steht es im Parkhaus oder in der Werkstatt?"; return; }
                var platz = auto.AufStellplatz ? await InsParkhaus(auto.Stellplatz, auto.Id, "nichts zurückgeschickt") : (int)auto.Uid;
                if (platz < 0) return;
                var daten = await Mod.AufHaupt(() => AutoDaten(platz));
                if (daten == null) { Meldung = "Auto nicht lesbar - nichts zurückgeschickt."; return; }
                // Der Stand vom Eingang des Auftragsautos; wer das eigene Auto reklamiert, hat keinen.
                var posten = await Mod.AufHaupt(() => Leihstand.Pruefen(a.Id, Spiel.EingebautImParkhaus(platz), Spiel.ZustaendeImParkhaus(platz)));
                var fehlt = posten == null ? new List<string>() : await Mod.AufHaupt(() => Leihstand.Text(posten));
                var neu = await Api.AuftragAktion(token, a.Id, aktion, new Dictionary<string, object>
                {
                    ["auto"] = daten,
                    ["fehlteile"] = fehlt.Take(200).ToList(),
                    ["reklamation"] = grund
                });
                var tauschId = neu.SchrittTausch;
                if (tauschId == null) { Meldung = $"Auftrag ist schon '{neu.Status}'."; return; }
                if (posten != null && posten.Count > 0) Leihstand.AusgleichVormerken(a.Id, posten, a.Auftraggeber);
                var weg = await AutoAbgeben(tauschId, platz, "auftrag-zurueck-vor-speichern");
                await Api.Aktion(token, tauschId, weg ? "abgegeben" : "abbrechen");
                Offen.Entfernen(tauschId);
                if (weg)
                {
                    Leihstand.Zurueckgegeben(a.Id);
                    string an = aktion == "reklamieren" ? neu.Reparierer : neu.Auftraggeber;
                    Meldung = (aktion == "fertig" ? $"Fertig: {a.Autoname} geht an {an} zurück - den Lohn gibt es, wenn er abnimmt."
                        : aktion == "aufgeben" ? $"Aufgegeben: {a.Autoname} geht an {an} zurück."
                        : $"Reklamiert: {a.Autoname} geht an {an} zurück.")
                        + (fehlt.Count > 0 ? FehltText(fehlt) : "");
                    string text = Meldung;
                    await Mod.AufHaupt(() => { Spiel.Hinweis("Auftrag", text); return 0; });
                }
                else
                {
                    Leihstand.RueckgabeAbgebrochen(a.Id);
                    Meldung = "Speichern ging nicht - das Auto bleibt hier.";
                }
                await AbgleichIntern(login);
            }));
        }

        // ---------------------------------------------------------------- Wunschliste

        /// <summary>Eintraege der eigenen Wunschliste setzen (Menge 0 nimmt einen heraus).</summary>
        public static void WuenscheSetzen(List<Dictionary<string, object>> wuensche, string erfolg)
        {
            _ = Task.Run(() => Einzeln("Wunschliste", async () =>
            {
                var login = await Anmeldung();
                if (login.Token == null) { Meldung = login.Fehlt; return; }
                Wuensche = await Api.WuenscheSetzen(login.Token, wuensche) ?? new WuenscheInfo();
                Meldung = erfolg;
            }));
        }

        public static void WunschLoeschen(WunschInfo w)
        {
            _ = Task.Run(() => Einzeln("Wunsch löschen", async () =>
            {
                var login = await Anmeldung();
                if (login.Token == null) { Meldung = login.Fehlt; return; }
                Wuensche = await Api.WunschLoeschen(login.Token, w.Id) ?? new WuenscheInfo();
                Meldung = $"{w.Name} von der Wunschliste genommen.";
            }));
        }

        // ---------------------------------------------------------------- Pool und Auktion

        /// <summary>
        /// Pool-Autos, die der Besitzer zurueckgeholt hat: die Kopie aus dem Spiel nehmen und
        /// abrechnen, dann dem Server melden. Was nicht geht, bleibt fuer die naechste Runde.
        /// </summary>
        private static async Task PoolEntfernen(string token)
        {
            foreach (var p in Pool.Entfernen.ToList())
            {
                if (!await PoolKopieWeg(p, "Zurückgeholt")) continue;
                await Api.PoolAktion(token, p.Id, "entfernt");
            }
        }

        /// <summary>
        /// Fehlende und schlechtere Teile eines Pool-Autos: Ersatz aus Inventar und Lager, der Rest
        /// wird abgezogen und gespeichert. Gibt den Zusatz fuer die Meldung.
        /// </summary>
        private static async Task<string> AbrechnenPool(List<Abrechnung.Posten> fehlt)
        {
            var (genommen, betrag, berechnet) = await Mod.AufHaupt(() =>
            {
                var erg = Poolstand.Abnehmen(fehlt);
                if (erg.Item2 > 0) Spiel.GeldBuchen(-erg.Item2, "tausch", "Pool-Auto abgerechnet");
                if (erg.Item1 > 0 || erg.Item2 > 0) Spiel.Speichern();
                return erg;
            });
            if (genommen == 0 && betrag == 0) return "";
            MelonLogger.Msg($"Pool: {genommen} Teile ersetzt, {betrag} CR abgerechnet" + (berechnet.Count > 0 ? ": " + string.Join(", ", berechnet) : "."));
            return (genommen > 0 ? $" {genommen} Teile ersetzt." : "")
                + (betrag > 0 ? $" {TauschInfo.Geld(betrag)} abgezogen ({string.Join(", ", berechnet.Take(3))}{(berechnet.Count > 3 ? " …" : "")})." : "");
        }

        /// <summary>
        /// Das Auto aus dem Parkhaus in die Auktion: einstellen, dann abgeben. Laesst es sich nicht
        /// speichern, wird die Auktion abgebrochen.
        /// </summary>
        private static async Task<bool> AuktionEinreichen(string token, TeilInfo auto, int schritt, int? verkaufswert)
        {
            // Das Auto steht schon im Parkhaus - am Werkskennzeichen wiederfinden.
            var platz = await Mod.AufHaupt(() => (int)(Spiel.Autos().FirstOrDefault(t => t.Id == auto.Id && t.Kennzeichen == auto.Kennzeichen)?.Uid ?? -1));
            var daten = platz < 0 ? null : await Mod.AufHaupt(() => AutoDaten(platz));
            if (daten == null) { Meldung = "Auto nicht gefunden."; return false; }
            AuktionInfo neu = await Api.AuktionEinstellen(token, new { auto = daten, schritt, verkaufswert });
            bool weg = await AutoAbgeben(neu.TauschId, platz, "auktion-vor-speichern");
            await Api.Aktion(token, neu.TauschId, weg ? "abgegeben" : "abbrechen");
            Offen.Entfernen(neu.TauschId);
            if (!weg) Meldung = "Speichern ging nicht - nichts versteigert.";
            return weg;
        }

        // ---------------------------------------------------------------- Kleinzeug

        /// <summary>Die Meldung, wenn es kein Token gibt.</summary>
        private static class Texte
        {
            public const string OhneToken = "Kein Token - ohne Spielstand, in der Sandbox oder ohne Token in CMS21_Multiplayer.cfg geht das nicht.";
        }

        private static class StatusSync
        {
            /// <summary>
            /// Ein gekauftes Angebot gleich aus der eigenen Schrotthandel-Liste nehmen, bis der
            /// Abgleich die neue bringt - die Liste wird ersetzt, nicht geaendert.
            /// </summary>
            public static void SchrottAngebotEntfernen(string angebotId)
            {
                var s = Schrott;
                Schrott = new SchrotthandelInfo
                {
                    NaechsteAm = s.NaechsteAm,
                    Angebote = s.Angebote.Where(x => x.Id != angebotId).ToList(),
                    Gekauft = s.Gekauft,
                    MaxAutos = s.MaxAutos,
                    Tausch = s.Tausch
                };
            }
        }

        private static class StreckeZeitSpiel
        {
            /// <summary>Jetzt, als Unix-Zeit in Sekunden.</summary>
            public static long UnixJetzt() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>Jedes Konto hat eine Nummer aus seiner Id; unter ihr meldet es Einzahlungen.</summary>
        private static class Telefonbuch
        {
            public static string KontoZiffern(long kontoId) => kontoId.ToString("0000", CultureInfo.InvariantCulture);

            /// <summary>Die Nummer des Kontos mit diesem Namen; null, wenn es keines gibt.</summary>
            public static string Nummer(string kontoName)
            {
                var k = Konten.Konten?.FirstOrDefault(x => x.Name == kontoName);
                return k == null ? null : KontoZiffern(k.Id);
            }
        }
    }
}
