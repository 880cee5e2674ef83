/*
 * Wraps the game server's HTTP interface as static methods. Each public call builds a path, often
 * with an anonymous object as its body, and hands both to Senden. Senden adds the bearer token and
 * mod version headers, sends the body as JSON, and then either deserializes the reply or throws
 * ApiFehler with the server's message. Stimme is the one call that builds its own request, because
 * it reads raw bytes instead of JSON. All requests go through Schicken, which shares one
 * HttpClient and a counter of cancellations in a row; the third in a row replaces the client.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using MelonLoader;
using Newtonsoft.Json;

namespace CMS21_Multiplayer
{
    // Alle Server-Aufrufe. Fast alles ist JSON.
    //
    // Anfragen mit `grenzeMs` setzen zusaetzlich eine eigene Abbruchzeit ueber ein CancellationToken.
    internal static class Api
    {
        // Eine gemeinsame HttpClient-Instanz fuer alle Anfragen. Drei Zeitueberschreitungen in
        // Folge loesen einen Neuaufbau des Clients aus.
        static volatile HttpClient client = Neu();
        /// <summary>
        /// Counts TaskCanceledExceptions in a row across all callers and threads; it is only
        /// touched through Interlocked. Any send that returns a response resets it to 0, even when
        /// the status is an error.
        /// </summary>
        static int zeitueberschreitungen;

        /// <summary>
        /// Sets the process-wide ServicePointManager protocol to TLS 1.2 only, which replaces
        /// whatever protocols were allowed before, for every connection in the process.
        /// </summary>
        static Api()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// The 15 second Timeout covers every request on this client. When it runs out, SendAsync
        /// fails with TaskCanceledException, so a slow server feeds the counter in Schicken the
        /// same way an expired grenzeMs does.
        /// </summary>
        static HttpClient Neu()
        {
            return new HttpClient(new HttpClientHandler {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            }) { Timeout = TimeSpan.FromSeconds(15) };
        }

        /// <summary>
        /// Trace: the first and second timeouts raise the counter to 1 and 2 and return. The third
        /// returns 3 from Increment, which resets the counter, builds a new client and logs a
        /// warning.
        /// </summary>
        static void Zeitueberschreitung()
        {
            // Increment returns the new value, so only a call that sees 3 or more goes on to
            // rebuild. Under concurrent timeouts a later caller could also see a value above 3
            // before the reset lands.
            if (System.Threading.Interlocked.Increment(ref zeitueberschreitungen) < 3) return;
            System.Threading.Interlocked.Exchange(ref zeitueberschreitungen, 0);
            // client is volatile, so requests started after this line use the new instance.
            // Requests already in flight keep the instance they read in Schicken.
            client = Neu();
            MelonLogger.Warning("Server: drei Zeitueberschreitungen in Folge - Verbindung neu aufgebaut");
        }

        /// <summary>
        /// Every request passes through here, so this is the one place that tracks timeouts. Both
        /// the client's own 15 second timeout and a grenzeMs token show up as
        /// TaskCanceledException, and both count. Other failures, such as HttpRequestException,
        /// pass through without touching the counter.
        /// </summary>
        static async Task<HttpResponseMessage> Schicken(HttpRequestMessage anfrage,
                                                        System.Threading.CancellationToken abbruch)
        {
            try {
                // The client field is read once per call, so a rebuild on another thread does not
                // affect a send that has already started.
                var antwort = await client.SendAsync(anfrage, abbruch);
                // Any returned response counts as contact, including 4xx and 5xx, so only unbroken
                // cancellations can reach three.
                System.Threading.Interlocked.Exchange(ref zeitueberschreitungen, 0);
                return antwort;
            } catch (TaskCanceledException) {
                Zeitueberschreitung();
                // A bare throw rethrows the original exception with its stack, so callers still
                // see the cancellation after it has been counted.
                throw;
            }
        }

        // `inhalt` wird als JSON-Text (UTF-8) gesendet. `grenzeMs` begrenzt die Anfrage
        // (Send + Body); 0 heisst ohne eigene Grenze.
        static async Task<T> Senden<T>(HttpMethod methode, string pfad, string token, object inhalt = null,
                                       int grenzeMs = 0)
        {
            // The server base and pfad are joined as plain text, so pfad must start with a slash
            // and carries any query string. Path segments passed by callers are inserted
            // unescaped.
            var anfrage = new HttpRequestMessage(methode, Konfig.Server + pfad);
            // TryAddWithoutValidation puts the token in without checking it; a null token gives
            // the header "Bearer " with nothing after it.
            anfrage.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            anfrage.Headers.TryAddWithoutValidation("X-Mod-Version", Update.EigeneVersion);
            // A null inhalt sends no body at all, as for the plain GET and DELETE calls. Callers
            // that need a JSON body pass new { }, which serializes to {}.
            if (inhalt != null)
                anfrage.Content = new StringContent(JsonConvert.SerializeObject(inhalt),
                                                    Encoding.UTF8, "application/json");

            // using-Reihenfolge: LIFO - zuerst antwort.Dispose() (Verbindung freigeben, Timer wirkt noch), dann abbruch.Dispose().
            using (var abbruch = grenzeMs > 0 ? new System.Threading.CancellationTokenSource(grenzeMs)
                                              : new System.Threading.CancellationTokenSource())
            using (var antwort = await Schicken(anfrage, abbruch.Token))
            {
                // SendAsync uses the default ResponseContentRead, so the body is already buffered
                // under the grenzeMs token by this point. Reading it before the status check also
                // keeps error bodies available for the message.
                var text = await antwort.Content.ReadAsStringAsync();
                if (!antwort.IsSuccessStatusCode)
                {
                    // Fehler kommen als {"detail": "..."} - den Klartext herausholen.
                    var meldung = text;
                    // Examples: {"detail":"zu wenig"} gives "zu wenig". A JSON object without
                    // detail gives null, which falls back to the whole text. A body that is not
                    // JSON throws JsonException, and the raw text is kept.
                    try { meldung = JsonConvert.DeserializeAnonymousType(
                              text, new { detail = "" }).detail ?? text; }
                    catch (JsonException) { /* kein JSON - Rohtext genuegt */ }
                    // The numeric status, for example 404, goes into ApiFehler together with the
                    // extracted message.
                    throw new ApiFehler((int)antwort.StatusCode, meldung);
                }
                // Json.NET returns null for an empty body, so callers can get null for reference
                // types. Senden<object> and the values of Dictionary<string, object> come back as
                // Json.NET token types rather than typed objects.
                return JsonConvert.DeserializeObject<T>(text);
            }
        }

        // --- Teileliste eines Modells melden ---
        public static Task<Dictionary<string, object>> TeilelisteMelden(string token, Autodoktor.Teileliste l)
        {
            // Members of the anonymous object named by member access keep their source names, so
            // the JSON keys are CarFile, Config, Modell and Teile in this casing.
            return Senden<Dictionary<string, object>>(HttpMethod.Post, "/api/modelle/teile", token,
                new { l.CarFile, l.Config, l.Modell, l.Teile });
        }

        // --- Stimme: ein Text als Audiodaten ---
        public static async Task<byte[]> Stimme(string token, string text)
        {
            // Builds the request by hand with the same two headers Senden sets, because the reply
            // is audio bytes that must not pass through JSON deserialization.
            var anfrage = new HttpRequestMessage(HttpMethod.Post, Konfig.Server + "/api/stimme");
            anfrage.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            anfrage.Headers.TryAddWithoutValidation("X-Mod-Version", Update.EigeneVersion);
            anfrage.Content = new StringContent(JsonConvert.SerializeObject(new { text }),
                                                Encoding.UTF8, "application/json");
            // No grenzeMs here; only the client's 15 second timeout limits this call, and it still
            // counts toward the rebuild in Schicken.
            using (var antwort = await Schicken(anfrage, System.Threading.CancellationToken.None))
            {
                if (!antwort.IsSuccessStatusCode)
                {
                    var status = (int)antwort.StatusCode;
                    // Unlike Senden, the error body is passed on unchanged, without pulling out
                    // detail.
                    var meldung = await antwort.Content.ReadAsStringAsync();
                    throw new ApiFehler(status, meldung);
                }
                // The bytes are returned exactly as the server sent them; their audio format
                // depends on the server.
                return await antwort.Content.ReadAsByteArrayAsync();
            }
        }

        // --- Ich ---
        public static Task<Ich> Ich(string token) =>
            Senden<Ich>(HttpMethod.Get, "/api/ich", token);

        // --- Schilder ---
        public static Task<SchilderInfo> Schilder(string token) =>
            Senden<SchilderInfo>(HttpMethod.Get, "/api/schilder", token);

        // --- Markenschilder aus der Teileliste ---
        public static Task<Dictionary<string, object>> SchildVorlagen(string token, List<Dictionary<string, string>> vorlagen) =>
            Senden<Dictionary<string, object>>(HttpMethod.Post, "/api/schilder/vorlagen", token,
                new { vorlagen });

        // --- Geraet ---
        public static Task<GeraetAntwort> GeraetMelden(string token, string id, string name, long? gespeichert) =>
            Senden<GeraetAntwort>(HttpMethod.Post, "/api/geraet", token,
                new { geraet_id = id, name, gespeichert });

        // --- Diagnose ---
        public static Task<Dictionary<string, object>> DiagnoseMelden(string token, string geraet, string geraetName,
                                                                      string sitzung, Dictionary<string, object> daten) =>
            Senden<Dictionary<string, object>>(HttpMethod.Post, "/api/diagnose", token,
                new { geraet, geraet_name = geraetName, sitzung, daten });

        // --- Einstellungen ---
        public static Task<EinstellungenInfo> Einstellungen(string token) =>
            Senden<EinstellungenInfo>(HttpMethod.Get, "/api/einstellungen", token);

        // --- Schnellmenü-Favoriten ---
        public static Task<SchnellmenueInfo> FavoritSetzen(string token, string schluessel, bool an) =>
            Senden<SchnellmenueInfo>(HttpMethod.Put, "/api/schnellmenue/favorit", token,
                new { schluessel, an });

        // --- Angestellter ---
        public static Task<AngestellterStand> Angestellter(string token) =>
            Senden<AngestellterStand>(HttpMethod.Get, "/api/angestellter", token);

        /// <summary>
        /// Hiring sends the name as {"name": ...} and returns the updated employee state.
        /// </summary>
        public static Task<AngestellterStand> AngestellterEinstellen(string token, string name) =>
            Senden<AngestellterStand>(HttpMethod.Post, "/api/angestellter", token,
                new { name });

        /// <summary>
        /// DELETE with no body; the employee to dismiss is not named, so the token alone identifies
        /// it.
        /// </summary>
        public static Task<AngestellterStand> AngestellterEntlassen(string token) =>
            Senden<AngestellterStand>(HttpMethod.Delete, "/api/angestellter", token);

        /// <summary>
        /// A null schriptId is still written as "schript_id": null, because Json.NET includes null
        /// members by default.
        /// </summary>
        public static Task<AngestellterStand> AngestellterArbeit(string token, int platz, int? schriptId) =>
            Senden<AngestellterStand>(HttpMethod.Put, "/api/angestellter/arbeit", token,
                new { platz, schript_id = schriptId });

        /// <summary>
        /// Posts an empty {} body rather than no body.
        /// </summary>
        public static Task<LohnInfo> AngestellterLohn(string token) =>
            Senden<LohnInfo>(HttpMethod.Post, "/api/angestellter/lohn", token, new { });

        /// <summary>
        /// anzahl and the list of messages travel together in one body.
        /// </summary>
        public static Task<AngestellterStand> AngestellterHandgriffe(string token, int anzahl,
                        List<Dictionary<string, string>> meldungen) =>
            Senden<AngestellterStand>(HttpMethod.Post, "/api/angestellter/handgriffe", token,
                new { anzahl, meldungen });

        // --- Schript entfernen ---
        public static Task<Dictionary<string, object>> SchriptLoeschen(string token, int id) =>
            Senden<Dictionary<string, object>>(HttpMethod.Delete, $"/api/schripts/{id}", token);

        // --- Tausch ---
        public static Task<List<TauschInfo>> Eingang(string token) =>
            Senden<List<TauschInfo>>(HttpMethod.Get, "/api/eingang", token);
        /// <summary>
        /// The inbox, outbox, deliveries and market lists are all plain GETs on the same TauschInfo
        /// list type.
        /// </summary>
        public static Task<List<TauschInfo>> Ausgang(string token) =>
            Senden<List<TauschInfo>>(HttpMethod.Get, "/api/ausgang", token);
        public static Task<List<TauschInfo>> Zustellungen(string token) =>
            Senden<List<TauschInfo>>(HttpMethod.Get, "/api/zustellungen", token);
        public static Task<List<TauschInfo>> Markt(string token) =>
            Senden<List<TauschInfo>>(HttpMethod.Get, "/api/markt", token);
        /// <summary>
        /// tauschId goes into the path unescaped, and the call posts with no body.
        /// </summary>
        public static Task<TauschInfo> Kaufen(string token, string tauschId) =>
            Senden<TauschInfo>(HttpMethod.Post, $"/api/markt/{tauschId}/kaufen", token);
        public static Task<TauschInfo> Anbieten(string token, object angebot) =>
            Senden<TauschInfo>(HttpMethod.Post, "/api/angebote", token, angebot);
        /// <summary>
        /// aktion becomes the last path segment as given, so it must be a valid segment name. The
        /// call posts with no body.
        /// </summary>
        public static Task<TauschInfo> Aktion(string token, string tauschId, string aktion) =>
            Senden<TauschInfo>(HttpMethod.Post, $"/api/tausch/{tauschId}/{aktion}", token);

        // --- Konten ---
        public static Task<KontenInfo> Konten(string token) =>
            Senden<KontenInfo>(HttpMethod.Get, "/api/konten", token);
        /// <summary>
        /// A null ziel is sent as an explicit null.
        /// </summary>
        public static Task<KontoInfo> KontoAnlegen(string token, string name, int? ziel) =>
            Senden<KontoInfo>(HttpMethod.Post, "/api/konten", token, new { name, ziel });
        /// <summary>
        /// PATCH has to be built as a new HttpMethod. The body always carries ziel, possibly null,
        /// next to the separate ziel_setzen flag, so a null ziel is never sent on its own.
        /// </summary>
        public static Task<KontoInfo> KontoAendern(string token, long id, string name, int? ziel, bool zielSetzen) =>
            Senden<KontoInfo>(new HttpMethod("PATCH"), $"/api/konten/{id}", token,
                new { name, ziel, ziel_setzen = zielSetzen });
        /// <summary>
        /// DELETE with no body; the reply is read untyped as object.
        /// </summary>
        public static Task<object> KontoLoeschen(string token, long id) =>
            Senden<object>(HttpMethod.Delete, $"/api/konten/{id}", token);
        /// <summary>
        /// Dissolving is an action like withdrawing and sends an empty object as its body; the
        /// reply is not used in a typed way.
        /// </summary>
        public static Task<object> KontoAufloesen(string token, long id) =>
            Senden<object>(HttpMethod.Post, $"/api/konten/{id}/aufloesen", token, new { });
        /// <summary>
        /// The keys save_version and stufe are renamed or taken from the parameters; a null stufe
        /// is sent as null.
        /// </summary>
        public static Task<TauschInfo> KontoEinzahlen(string token, long id, int betrag,
                                                      int saveVersion, int? stufe) =>
            Senden<TauschInfo>(HttpMethod.Post, $"/api/konten/{id}/einzahlen", token,
                new { betrag, save_version = saveVersion, stufe });
        /// <summary>
        /// Withdrawing sends only the amount; the account comes from the path.
        /// </summary>
        public static Task<TauschInfo> KontoAbheben(string token, long id, int betrag) =>
            Senden<TauschInfo>(HttpMethod.Post, $"/api/konten/{id}/abheben", token, new { betrag });
        /// <summary>
        /// The body lists betrag before an, in the order of the anonymous type.
        /// </summary>
        public static Task<TauschInfo> KontoUeberweisen(string token, long id, string an, int betrag) =>
            Senden<TauschInfo>(HttpMethod.Post, $"/api/konten/{id}/ueberweisen", token,
                new { betrag, an });
        /// <summary>
        /// The statement size is fixed at 30 entries in the query string.
        /// </summary>
        public static Task<KontoAuszug> KontoAuszug(string token, long id) =>
            Senden<KontoAuszug>(HttpMethod.Get, $"/api/konten/{id}/auszug?anzahl=30", token);

        // --- Auftraege ---
        public static Task<AuftraegeInfo> Auftraege(string token) =>
            Senden<AuftraegeInfo>(HttpMethod.Get, "/api/auftraege", token);
        /// <summary>
        /// The whole auftrag object is the body, with no wrapper.
        /// </summary>
        public static Task<AuftragInfo> AuftragErstellen(string token, object auftrag) =>
            Senden<AuftragInfo>(HttpMethod.Post, "/api/auftraege", token, auftrag);
        /// <summary>
        /// inhalt ?? new { } makes sure every order action posts at least {}.
        /// </summary>
        public static Task<AuftragInfo> AuftragAktion(string token, string auftragId, string aktion,
                                                      object inhalt = null) =>
            Senden<AuftragInfo>(HttpMethod.Post, $"/api/auftraege/{auftragId}/{aktion}", token,
                inhalt ?? new { });

        // --- Faelle ---
        public static Task<FaelleInfo> Faelle(string token) =>
            Senden<FaelleInfo>(HttpMethod.Get, "/api/faelle", token);
        /// <summary>
        /// Same pattern as AuftragAktion: aktion is a path segment and the body falls back to {}.
        /// </summary>
        public static Task<FallInfo> FallAktion(string token, string fallId, string aktion,
                                                object inhalt = null) =>
            Senden<FallInfo>(HttpMethod.Post, $"/api/faelle/{fallId}/{aktion}", token,
                inhalt ?? new { });

        // --- Leihen ---
        public static Task<LeihenInfo> Leihen(string token) =>
            Senden<LeihenInfo>(HttpMethod.Get, "/api/leihen", token);
        /// <summary>
        /// The car object is nested under auto next to the recipient and the number of days.
        /// </summary>
        public static Task<LeiheInfo> Verleihen(string token, string an, object auto, int tage) =>
            Senden<LeiheInfo>(HttpMethod.Post, "/api/leihen", token,
                new { an, auto, tage });
        /// <summary>
        /// A null inhalt becomes {}, so a body is always sent.
        /// </summary>
        public static Task<LeiheInfo> LeiheAktion(string token, string leiheId, string aktion,
                                                  object inhalt = null) =>
            Senden<LeiheInfo>(HttpMethod.Post, $"/api/leihen/{leiheId}/{aktion}", token,
                inhalt ?? new { });

        // --- Rohdaten eines Eintrags (z.B. /api/leihen/{id}/daten, /api/faelle/{id}/daten) ---
        /// <summary>
        /// pfad goes to Senden as given, so it must begin with a slash like every other path here.
        /// </summary>
        public static Task<Dictionary<string, object>> GetJson(string token, string pfad) =>
            Senden<Dictionary<string, object>>(HttpMethod.Get, pfad, token);

        // --- Auto-Pool: Liste, Auto einstellen, Aktionen ---
        public static Task<PoolInfo> Pool(string token) =>
            Senden<PoolInfo>(HttpMethod.Get, "/api/pool", token);
        /// <summary>
        /// The car is wrapped as {"auto": ...}, unlike AuktionEinstellen and BauauftragAbliefern,
        /// which send their object as the body itself.
        /// </summary>
        public static Task<PoolAutoInfo> PoolEinstellen(string token, object auto) =>
            Senden<PoolAutoInfo>(HttpMethod.Post, "/api/pool", token, new { auto });
        /// <summary>
        /// Every pool action posts {}; poolId and aktion go into the path unescaped.
        /// </summary>
        public static Task<PoolAutoInfo> PoolAktion(string token, string poolId, string aktion) =>
            Senden<PoolAutoInfo>(HttpMethod.Post, $"/api/pool/{poolId}/{aktion}", token, new { });

        // --- Filialen: Kaeufe, Abholung der Ware ---
        public static Task<FilialenInfo> Filialen(string token) =>
            Senden<FilialenInfo>(HttpMethod.Get, "/api/filialen", token);
        /// <summary>
        /// betrieb forms a path segment unescaped; the save version rides in the body.
        /// </summary>
        public static Task<FilialenInfo> FilialeKaufen(string token, string betrieb, int saveVersion) =>
            Senden<FilialenInfo>(HttpMethod.Post, $"/api/filialen/{betrieb}/kaufen", token,
                new { save_version = saveVersion });
        /// <summary>
        /// Pickup posts with no body; id sits inside the lieferung path.
        /// </summary>
        public static Task<FilialenInfo> FilialeAbholen(string token, string id) =>
            Senden<FilialenInfo>(HttpMethod.Post, $"/api/filialen/lieferung/{id}/abholen", token);

        // --- Schrotthandel ---
        public static Task<SchrotthandelInfo> Schrotthandel(string token) =>
            Senden<SchrotthandelInfo>(HttpMethod.Get, "/api/schrotthandel", token);
        /// <summary>
        /// A null preis is sent as "preis": null.
        /// </summary>
        public static Task<SchrotthandelInfo> SchrottKaufen(string token, string id, int? preis, int saveVersion) =>
            Senden<SchrotthandelInfo>(HttpMethod.Post, $"/api/schrotthandel/{id}/kaufen", token,
                new { preis, save_version = saveVersion });
        /// <summary>
        /// Marking a scrap item as placed posts with no body.
        /// </summary>
        public static Task<SchrotthandelInfo> SchrottAufgestellt(string token, string id) =>
            Senden<SchrotthandelInfo>(HttpMethod.Post, $"/api/schrotthandel/{id}/aufgestellt", token);

        // --- Auktionen ---
        public static Task<AuktionenInfo> Auktionen(string token) =>
            Senden<AuktionenInfo>(HttpMethod.Get, "/api/auktionen", token);

        // --- Börse: Kauf/Verkauf, Limits, Beteiligungen ---
        public static Task<BoerseInfo> Boerse(string token) =>
            Senden<BoerseInfo>(HttpMethod.Get, "/api/boerse", token);
        /// <summary>
        /// Only kuerzel is URL-escaped; seite goes in as given, and stueck is an int. A null
        /// kuerzel makes Uri.EscapeDataString throw ArgumentNullException before any request is
        /// sent.
        /// </summary>
        public static Task<BoerseOrderInfo> BoerseVorschau(string token, string kuerzel,
                                                           string seite, int stueck) =>
            Senden<BoerseOrderInfo>(HttpMethod.Get,
                $"/api/boerse/vorschau?kuerzel={Uri.EscapeDataString(kuerzel)}&seite={seite}&stueck={stueck}",
                token);
        /// <summary>
        /// seite picks the path: "kauf" goes to kaufen, "verkauf" to verkaufen and "short" to
        /// leerverkaufen. Any other value, including null, goes to eindecken. seite itself is not
        /// in the body.
        /// </summary>
        public static Task<BoerseOrderInfo> BoerseOrder(string token, string seite,
                                                        string kuerzel, int stueck) =>
            Senden<BoerseOrderInfo>(HttpMethod.Post,
                seite == "kauf" ? "/api/boerse/kaufen"
                : seite == "verkauf" ? "/api/boerse/verkaufen"
                : seite == "short" ? "/api/boerse/leerverkaufen"
                : "/api/boerse/eindecken",
                token, new { kuerzel, stueck });
        /// <summary>
        /// limit is a double that Json.NET writes with a dot as the decimal mark, for example 12.5,
        /// whatever the machine's culture.
        /// </summary>
        public static Task<BoerseLimitAntwort> BoerseLimitSetzen(string token, string kuerzel,
                                                                 string seite, int stueck,
                                                                 double limit) =>
            Senden<BoerseLimitAntwort>(HttpMethod.Post, "/api/boerse/limit", token,
                new { kuerzel, seite, stueck, limit });
        /// <summary>
        /// Deleting a limit returns the whole market state as BoerseInfo, not a single order.
        /// </summary>
        public static Task<BoerseInfo> BoerseLimitLoeschen(string token, long id) =>
            Senden<BoerseInfo>(HttpMethod.Delete, $"/api/boerse/limit/{id}", token);
        /// <summary>
        /// Buying a stake sends only the ticker.
        /// </summary>
        public static Task<BoerseBeteiligungAntwort> BoerseBeteiligung(string token, string kuerzel) =>
            Senden<BoerseBeteiligungAntwort>(HttpMethod.Post, "/api/boerse/beteiligung", token,
                new { kuerzel });

        // --- Auktionen einstellen und zurueckziehen ---
        public static Task<AuktionInfo> AuktionEinstellen(string token, object auktion) =>
            Senden<AuktionInfo>(HttpMethod.Post, "/api/auktionen", token, auktion);
        /// <summary>
        /// Withdrawal posts {}; id sits in the path unescaped.
        /// </summary>
        public static Task<AuktionInfo> AuktionZurueckziehen(string token, string id) =>
            Senden<AuktionInfo>(HttpMethod.Post, $"/api/auktionen/{id}/zurueckziehen", token,
                new { });

        // --- Bauauftraege ---
        public static Task<BauauftraegeInfo> Bauauftraege(string token) =>
            Senden<BauauftraegeInfo>(HttpMethod.Get, "/api/bauauftraege", token);
        /// <summary>
        /// Accepting and returning a build order both post {}.
        /// </summary>
        public static Task<BauauftragInfo> BauauftragAnnehmen(string token, string id) =>
            Senden<BauauftragInfo>(HttpMethod.Post, $"/api/bauauftraege/{id}/annehmen", token, new { });
        public static Task<BauauftragInfo> BauauftragZurueckgeben(string token, string id) =>
            Senden<BauauftragInfo>(HttpMethod.Post, $"/api/bauauftraege/{id}/zurueckgeben", token, new { });
        /// <summary>
        /// werte is sent as the body as given, and the server's verdict comes back as BauPruefung.
        /// </summary>
        public static Task<BauPruefung> BauauftragPruefen(string token, string id, object werte) =>
            Senden<BauPruefung>(HttpMethod.Post, $"/api/bauauftraege/{id}/pruefen", token, werte);
        /// <summary>
        /// The car object itself is the body.
        /// </summary>
        public static Task<BauauftragInfo> BauauftragAbliefern(string token, string id, object auto) =>
            Senden<BauauftragInfo>(HttpMethod.Post, $"/api/bauauftraege/{id}/abliefern", token, auto);

        // --- Bau-Rennen ---
        public static Task<BauRennenListe> BauRennen(string token) =>
            Senden<BauRennenListe>(HttpMethod.Get, "/api/bau_rennen", token);
        /// <summary>
        /// The anonymous type's member order, starting with art, is the JSON key order. art
        /// defaults to "auto" when omitted.
        /// </summary>
        public static Task<BauRennenAntwort> BauRennenAnlegen(string token, string stufe, int fristStunden,
                        int startgeld, int saveVersion, List<Dictionary<string, object>> bedingungen,
                                                              List<string> handicaps, string art = "auto") =>
            Senden<BauRennenAntwort>(HttpMethod.Post, "/api/bau_rennen", token,
                new { art, stufe, frist_stunden = fristStunden, startgeld, save_version = saveVersion,
                      bedingungen,
                      handicaps });
        /// <summary>
        /// Trace: aktion "beitreten" with id 42 and saveVersion 7 gives
        /// /api/bau_rennen/42/beitreten?save_version=7. Any other aktion ignores saveVersion. The
        /// body is always {}.
        /// </summary>
        public static Task<BauRennenAntwort> BauRennenAktion(string token, long id, string aktion,
                                                             int saveVersion = 0) =>
            Senden<BauRennenAntwort>(HttpMethod.Post,
                $"/api/bau_rennen/{id}/{aktion}" + (aktion == "beitreten"
                                                      ? $"?save_version={saveVersion}"
                                                      : ""), token, new { });
        /// <summary>
        /// teilId is renamed to teil_id; kennzeichen is sent unchanged.
        /// </summary>
        public static Task<BauRennenAntwort> BauRennenFund(string token, long id, string kennzeichen,
                                                           string teilId) =>
            Senden<BauRennenAntwort>(HttpMethod.Post, $"/api/bau_rennen/{id}/fund", token,
                new { kennzeichen, teil_id = teilId });
        /// <summary>
        /// Reports a stage name for a plate within race id.
        /// </summary>
        public static Task<BauRennenAntwort> BauRennenEtappe(string token, long id, string kennzeichen,
                                                             string etappe) =>
            Senden<BauRennenAntwort>(HttpMethod.Post, $"/api/bau_rennen/{id}/etappe", token,
                new { kennzeichen, etappe });
        /// <summary>
        /// leer and inventar are sent as they are.
        /// </summary>
        public static Task<BauRennenAntwort> MotorBereit(string token, long id, bool leer, int inventar) =>
            Senden<BauRennenAntwort>(HttpMethod.Post, $"/api/bau_rennen/{id}/bereit", token,
                new { leer, inventar });
        /// <summary>
        /// The stand object is the body; MotorPruefen and MotorAbliefern differ only in path and
        /// reply type.
        /// </summary>
        public static Task<BauPruefung> MotorPruefen(string token, long id, object stand) =>
            Senden<BauPruefung>(HttpMethod.Post, $"/api/bau_rennen/{id}/motor", token, stand);
        public static Task<MotorAbgabe> MotorAbliefern(string token, long id, object stand) =>
            Senden<MotorAbgabe>(HttpMethod.Post, $"/api/bau_rennen/{id}/motor/abliefern", token, stand);
        /// <summary>
        /// The violation text is wrapped as {"text": ...}.
        /// </summary>
        public static Task<BauRennenAntwort> MotorVerstoss(string token, long id, string text) =>
            Senden<BauRennenAntwort>(HttpMethod.Post, $"/api/bau_rennen/{id}/verstoss", token,
                new { text });

        // --- Wuensche, Faehigkeiten, Runden, Bestenlisten ---
        public static Task<WuenscheInfo> Wuensche(string token) =>
            Senden<WuenscheInfo>(HttpMethod.Get, "/api/wuensche", token);
        /// <summary>
        /// wuensche is nested under a key of the same name.
        /// </summary>
        public static Task<WuenscheInfo> WuenscheSetzen(string token, object wuensche) =>
            Senden<WuenscheInfo>(HttpMethod.Post, "/api/wuensche", token, new { wuensche });
        /// <summary>
        /// Deleting a wish returns the updated wish list.
        /// </summary>
        public static Task<WuenscheInfo> WunschLoeschen(string token, long id) =>
            Senden<WuenscheInfo>(HttpMethod.Delete, $"/api/wuensche/{id}", token);
        /// <summary>
        /// motoren defaults to null and is then sent as "motoren": null.
        /// </summary>
        public static Task<object> FaehigkeitMelden(string token, int stufe, List<string> autos,
                                                    List<string> schrottplatz,
                                                    Dictionary<string, string> motoren=null) =>
            Senden<object>(HttpMethod.Post, "/api/faehigkeiten", token,
                new { stufe, autos, schrottplatz, motoren });
        public static Task<List<FaehigkeitInfo>> Faehigkeiten(string token) =>
            Senden<List<FaehigkeitInfo>>(HttpMethod.Get, "/api/faehigkeiten", token);
        /// <summary>
        /// The round object is the body as given.
        /// </summary>
        public static Task<RundeInfo> RundeMelden(string token, object runde) =>
            Senden<RundeInfo>(HttpMethod.Post, "/api/runden", token, runde);
        /// <summary>
        /// runden defaults to 0 and is always in the query. strecke is escaped, and a null strecke
        /// throws ArgumentNullException before sending.
        /// </summary>
        public static Task<List<BestenlistenEintrag>> Bestenliste(string token, string strecke,
                                                                   int runden = 0) =>
            Senden<List<BestenlistenEintrag>>(HttpMethod.Get,
                $"/api/runden/bestenliste?runden={runden}&strecke=" + Uri.EscapeDataString(strecke),
                token);
        /// <summary>
        /// Trophies and tracks both request mit_vmax=1 in the query.
        /// </summary>
        public static Task<List<TrophaeeInfo>> Trophaeen(string token) =>
            Senden<List<TrophaeeInfo>>(HttpMethod.Get, "/api/runden/trophaeen?mit_vmax=1",
                                       token);
        public static Task<List<StreckeInfo>> Strecken(string token) =>
            Senden<List<StreckeInfo>>(HttpMethod.Get, "/api/runden/strecken?mit_vmax=1",
                                      token);

        // --- Workshop-Netz: Abos melden und lesen ---
        public static Task<object> WorkshopAbosMelden(string token, object abos) =>
            Senden<object>(HttpMethod.Post, "/api/workshop/abos", token, abos);
        /// <summary>
        /// Reading the workshop state is a plain GET with no parameters.
        /// </summary>
        public static Task<WorkshopInfo> Workshop(string token) =>
            Senden<WorkshopInfo>(HttpMethod.Get, "/api/workshop", token);

        // --- Setup-Bibliothek: Setups zum Vergleich lesen ---
        public static Task<SetupVergleichInfo> Setups(string token, string strecke,
                                                       string modell, string antrieb,
                                                       int ps, bool nurModell) =>
            Senden<SetupVergleichInfo>(HttpMethod.Get,
                "/api/setups?strecke=" + Uri.EscapeDataString(strecke)
                + "&modell=" + Uri.EscapeDataString(modell)
                + $"&antrieb={Uri.EscapeDataString(antrieb)}&ps={ps}&nur_modell="
                + (nurModell ? "true" : "false"), token);

        // --- V-Max: Anlauf melden, Bestenliste lesen ---
        public static Task<VMaxAntwort> VMaxMelden(string token, object anlauf) =>
            Senden<VMaxAntwort>(HttpMethod.Post, "/api/vmax", token, anlauf);
        /// <summary>
        /// Only strecke is passed, escaped, in the query.
        /// </summary>
        public static Task<List<VMaxEintrag>> VMaxBestenliste(string token, string strecke) =>
            Senden<List<VMaxEintrag>>(HttpMethod.Get,
                "/api/vmax/bestenliste?strecke=" + Uri.EscapeDataString(strecke), token);

        // --- Verschleiss ---
        public static Task<VerschleissInfo> Verschleiss(string token) =>
            Senden<VerschleissInfo>(HttpMethod.Get, "/api/verschleiss", token);

        // --- Spielerherausforderungen ---
        public static Task<List<HerausforderungInfo>> Herausforderungen(string token) =>
            Senden<List<HerausforderungInfo>>(HttpMethod.Get, "/api/herausforderungen", token);
        /// <summary>
        /// Sends opponent, track and track name, laps, stake and save version in one body.
        /// </summary>
        public static Task<HerausforderungAntwort> HerausforderungAnlegen(string token, string an,
                        string strecke, string streckenname, int runden, int einsatz, int saveVersion) =>
            Senden<HerausforderungAntwort>(HttpMethod.Post, "/api/herausforderungen", token,
                new { an, strecke, streckenname, runden, einsatz, save_version = saveVersion });

        /// <summary>
        /// save_version is always in the body; it is 0 unless a caller supplies one.
        /// </summary>
        public static Task<HerausforderungAntwort> HerausforderungAktion(string token, long id, string aktion,
                                                                        int saveVersion = 0) =>
            Senden<HerausforderungAntwort>(HttpMethod.Post, $"/api/herausforderungen/{id}/{aktion}",
                token, new { save_version = saveVersion });

        // --- Live-Rennen: Raeume, Positionen, Autos, Ziel ---
        public static Task<LiveListe> LiveRaeume(string token) =>
            Senden<LiveListe>(HttpMethod.Get, "/api/live", token, grenzeMs: 5000);
        /// <summary>
        /// p and r are renamed to mit and rot. The 2 second limit cancels slow position updates,
        /// and each cancellation counts toward the three-in-a-row client rebuild, so a run of slow
        /// updates can replace the shared client.
        /// </summary>
        public static Task<LivePosAntwort> LivePos(string token, long raum, float[] p, float[] r, long t,
                                                   int runde) =>
            Senden<LivePosAntwort>(HttpMethod.Post, $"/api/live/{raum}/pos", token,
                new { mit = p, rot = r, t, runde }, grenzeMs: 2000);
        /// <summary>
        /// autoname and autoDaten are renamed to auto_name and auto_daten. autoDaten is sent as a
        /// string value, not as nested JSON.
        /// </summary>
        public static Task<object> LiveAutoSetzen(string token, long raum, string modell, string autoname,
                                                  string autoDaten, int saveVersion) =>
            Senden<object>(HttpMethod.Post, $"/api/live/{raum}/auto", token,
                new { modell, auto_name = autoname, auto_daten = autoDaten, save_version = saveVersion });
        /// <summary>
        /// name is escaped and makes up the last path segment.
        /// </summary>
        public static Task<LiveAutoInfo> LiveAuto(string token, long raum, string name) =>
            Senden<LiveAutoInfo>(HttpMethod.Get,
                $"/api/live/{raum}/auto/" + Uri.EscapeDataString(name), token);

        /// <summary>
        /// an is the list of invited players; plaetze and runden are sent as they are.
        /// </summary>
        public static Task<LiveRaumInfo> LiveAnlegen(string token, string strecke, string streckenname,
                        int runden, int plaetze, List<string> an) =>
            Senden<LiveRaumInfo>(HttpMethod.Post, "/api/live", token,
                new { strecke, streckenname, runden, plaetze, an });
        /// <summary>
        /// aktion is a path segment as given, and the call posts {}.
        /// </summary>
        public static Task<LiveRaumInfo> LiveAktion(string token, long raum, string aktion) =>
            Senden<LiveRaumInfo>(HttpMethod.Post, $"/api/live/{raum}/{aktion}", token,
                new { });
        /// <summary>
        /// The ready flag goes in the body as bereit.
        /// </summary>
        public static Task<LiveRaumInfo> LiveBereit(string token, long raum, bool bereit) =>
            Senden<LiveRaumInfo>(HttpMethod.Post, $"/api/live/{raum}/bereit", token,
                new { bereit });
        /// <summary>
        /// zeitMs keeps its camelCase name in the JSON, unlike the snake_case keys elsewhere.
        /// </summary>
        public static Task<LiveRaumInfo> LiveZiel(string token, long raum, long zeitMs) =>
            Senden<LiveRaumInfo>(HttpMethod.Post, $"/api/live/{raum}/ziel", token, new { zeitMs });

        // --- Geist-Referenz einer Runde ---
        public static Task<GeistInfo> Geist(string token, long rundeId) =>
            Senden<GeistInfo>(HttpMethod.Get, $"/api/runden/{rundeId}/geist", token);

        // --- Haushalt: Buchungen und Vermoegen ---
        public static Task<object> HaushaltBuchen(string token, object buchungen) =>
            Senden<object>(HttpMethod.Post, "/api/haushalt/buchungen", token, new { buchungen });
        /// <summary>
        /// The asset snapshot is the body as given, while HaushaltBuchen wraps its bookings under a
        /// buchungen key.
        /// </summary>
        public static Task<object> HaushaltVermoegen(string token, object stand) =>
            Senden<object>(HttpMethod.Post, "/api/haushalt/vermoegen", token, stand);
    }
}
