/*
 * Draws the money and price controls, the inbox of incoming offers and the combined game/player
 * shop, all in immediate-mode GUI, so each method runs once per repaint and keeps its choices in
 * shared static fields. Two-step confirmations (geldBestaetigen, angenommenBestaetigen,
 * aufgebenBestaetigen) are armed by one click and carried out by a second "Ja" click. Several
 * confirmation fields are cleared whenever the value or selection behind them changes.
 * ShopDatenPruefen rebuilds the shop rows only when its inputs change: it merges player offers via
 * MarktBuendeln, appends KatalogZeilen and groups both into products with ProdukteBuendeln. Wheel
 * sizes move between text and RadMass through MassAus and MassText, and RadFuer fits them to each
 * catalog part's limits. Game-shop prices are cached per part, quantity and size in
 * SpielPreisFuer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnityEngine;

namespace CMS21_Multiplayer;

// Das Tauschfenster: Preis- und Geldzeilen, der Posteingang und der Spiel-Shop.
internal static partial class Oberflaeche
{
    /// <summary>
    /// Two rows of step buttons around a price: the minus row walks Schritte from the last entry to
    /// the first, and the plus row from the first to the last. Each click passes a signed step to
    /// the callback, which owns clamping. The reset button passes -wert, so with Preis as the
    /// callback the value lands on 0. null_text is shown instead of an amount while wert is 0 or
    /// below.
    /// </summary>
    private static void PreisZeile(float x, float y, int wert, Action<int> schritt, string null_text)
    {
        GUI.Label(new Rect(x + 12f, y + 6f, 70f, 24f), "Preis:", mittel);
        for (int i = 0; i < Schritte.Length; i++) {
            int stufe = Schritte[Schritte.Length - 1 - i];
            if (Knopf(new Rect(x + 70f + 16f + i * 56, y, 52f, 32f), "-" + Kurz(stufe), Grau)) {
                schritt(-stufe);
            }
        }
        for (int i = 0; i < Schritte.Length; i++) {
            int stufe = Schritte[i];
            if (Knopf(new Rect(x + 70f + 16f + i * 56, y + 38f, 52f, 32f), "+" + Kurz(stufe), Grau)) {
                schritt(stufe);
            }
        }
        GUI.Label(new Rect(x + 380f, y + 16f, 170f, 28f), wert > 0 ? TauschInfo.Geld(wert) : null_text, gross);
        if (wert > 0 && Knopf(new Rect(x + 380f, y + 50f, 170f, 28f), "zuruecksetzen", Grau)) {
            schritt(-wert);
        }
    }

    /// <summary>
    /// Amounts of 1000 or more are cut to whole thousands by integer division, so 1500 shows as
    /// "1k" and 999 stays "999".
    /// </summary>
    private static string Kurz(int betrag)
    {
        if (betrag < 1000) {
            return betrag.ToString();
        }
        return (betrag / 1000).ToString() + "k";
    }

    /// <summary>
    /// Rounds up after adding the percentage, e.g. wert 999 and prozent 5 give 999 * 105 / 100 =
    /// 1048.95, which becomes 1049.
    /// </summary>
    private static int MitMarge(int wert, int prozent)
    {
        return Mathf.CeilToInt(wert * (100 + prozent) / 100f);
    }

    /// <summary>
    /// Keeps the price between 0 and 10,000,000 and resets bestaetigen to Keine, so a confirmation
    /// armed for the old price cannot go through.
    /// </summary>
    private static void Preis(int schritt)
    {
        preis = Mathf.Clamp(preis + schritt, 0, 10000000);
        bestaetigen = Keine;
    }

    // Geld an einen Mitspieler (an) oder, bei leerem Namen, an alle gewaehlten.
    private static void GeldZeile(float x, float y, string an)
    {
        // The balance is read once per draw and used both to cap the amount and to check the total
        // before confirming.
        int konto = Spiel.Geld;
        ZeileMarke(x + 10f, y - 4f, "money", null);
        if (Knopf(new Rect(x + 70f + 16f, y, 50f, 34f), "-10k", Grau)) {
            Betrag(-10000, konto);
        }
        if (Knopf(new Rect(x + 70f + 70f, y, 45f, 34f), "-1k", Grau)) {
            Betrag(-1000, konto);
        }
        GUI.Label(new Rect(x + 70f + 120f, y + 6f, 120f, 24f), TauschInfo.Geld(betrag), mittel);
        if (Knopf(new Rect(x + 70f + 222f, y, 45f, 34f), "+1k", Grau)) {
            Betrag(1000, konto);
        }
        if (Knopf(new Rect(x + 70f + 269f, y, 50f, 34f), "+10k", Grau)) {
            Betrag(10000, konto);
        }
        // While giving money is locked, any armed confirmation is dropped, and the button only
        // explains why.
        if (!Tausch.Einstellungen.DarfGeld) {
            geldBestaetigen = false;
            if (Knopf(new Rect(x + 380f, y, 170f, 34f), "GESPERRT", Rot)) {
                Tausch.Meldung = "Geld weggeben ist für dich gesperrt.";
            }
        } else if (geldBestaetigen) {
            // A click while Tausch.Beschaeftigt is ignored and the confirmation stays armed for a
            // later click.
            if (Knopf(new Rect(x + 380f, y, 105f, 34f), "Ja", Gruen) && !Tausch.Beschaeftigt) {
                if (an == "") {
                    Tausch.GeldAnAlle(betrag, AnAlle());
                } else {
                    Tausch.GeldSenden(betrag, an);
                }
                geldBestaetigen = false;
            }
            if (Knopf(new Rect(x + 490f, y, 60f, 34f), "Nein", Rot)) {
                geldBestaetigen = false;
            }
        } else {
            // In send-to-all mode with every recipient deselected, no send button is drawn.
            if (an == "" && AnAlle().Count == 0) {
                GUI.Label(new Rect(x + 380f, y + 6f, 200f, 24f), "niemand gewählt", mittelGrau);
                return;
            }
            string text = an == "" ? string.Format("An {0} senden", AnAlle().Count) : "Senden";
            if (Knopf(new Rect(x + 380f, y, 170f, 34f), text, Grau)) {
                // For all recipients the total is amount times head count, computed in long so the
                // product cannot overflow int. For example, 10,000 to 3 players needs a balance of
                // at least 30,000, otherwise the click does nothing.
                long summe = an == "" ? (long)betrag * AnAlle().Count : betrag;
                if (summe <= konto) {
                    geldBestaetigen = true;
                    bestaetigen = Keine;
                }
            }
        }
    }

    /// <summary>
    /// Players with "geld" minus the ones switched off. A name in Tausch.Selten is switched off
    /// only the first time it is seen (anAlleGesehen.Add returns true), so a later manual toggle is
    /// never overridden.
    /// </summary>
    private static List<string> AnAlle()
    {
        List<string> mitspieler = Funktionen.MitspielerMit("geld");
        foreach (string name in mitspieler) {
            if (anAlleGesehen.Add(name) && Tausch.Selten.Contains(name)) {
                anAlleAus.Add(name);
            }
        }
        return mitspieler.Where(n => !anAlleAus.Contains(n)).ToList();
    }

    private static float AnAlleAuswahl(float x, float y)
    {
        // Called first so newly seen players get their default on/off state before the buttons are
        // drawn.
        AnAlle();
        float links = x + 10f;
        foreach (string name in Funktionen.MitspielerMit("geld")) {
            bool gewaehlt = !anAlleAus.Contains(name);
            // Button width grows with the name, with a minimum of 90: an 8-character name gives 8
            // * 11 + 40 = 128. A button that would pass x + 550 wraps to a new 38-pixel row.
            float breite = Mathf.Max(90, name.Length * 11 + 40);
            if (links + breite > x + 560f - 10f) {
                links = x + 10f;
                y += 38f;
            }
            if (Knopf(new Rect(links, y, breite, 32f), (gewaehlt ? "✓ " : "") + name, gewaehlt ? Gruen : Aus)) {
                if (gewaehlt) {
                    anAlleAus.Add(name);
                } else {
                    anAlleAus.Remove(name);
                }
                // Any change of recipients disarms the money confirmation, so "Ja" always applies
                // to the recipients currently shown.
                geldBestaetigen = false;
            }
            links += breite + 6f;
        }
        // Returns the y just below the last row, for the caller to continue layout.
        return y + 40f;
    }

    private static void Betrag(int schritt, int konto)
    {
        // The amount stays between 1000 and the balance, capped at 10,000,000, and never drops
        // below 1000 even when the balance is smaller. With konto 25,000 and betrag 20,000, "+10k"
        // yields 25,000.
        betrag = Mathf.Clamp(betrag + schritt, 1000, Mathf.Min(10000000, Mathf.Max(1000, konto)));
        geldBestaetigen = false;
    }

    private static void Eingang(float x, float y, List<TauschInfo> eingang)
    {
        if (eingang.Count == 0) {
            GUI.Label(new Rect(x + 10f, y, 540f, 28f), "Hier ist nichts für dich.", mittel);
            return;
        }
        // A selection whose offer has vanished from the inbox is cleared along with both
        // confirmations, so they cannot act on a stale id.
        TauschInfo auswahl = eingang.FirstOrDefault(t => t.Id == postAuswahl);
        if (auswahl == null && postAuswahl != null) {
            postAuswahl = null;
            angenommenBestaetigen = null;
            aufgebenBestaetigen = null;
        }
        bool zweiSpalten = spalten > 1;
        // With one column, a selected offer replaces the list with a detail view and a back
        // button.
        if (!zweiSpalten && auswahl != null) {
            if (Knopf(new Rect(x + 10f, y, 160f, 34f), "< Zurück", Grau)) {
                postAuswahl = null;
                angenommenBestaetigen = null;
            }
            PostRahmen(x + 10f, y + 40f, auswahl);
            return;
        }
        // Rows are 34 pixels high, with at least 3 per page. seiten is a ceiling division: 7
        // offers at 3 per page give 3 pages. If the inbox shrank, seite is pulled back to the last
        // page, here 2.
        int proSeite = Mathf.Max(3, (int)((inhaltUnten - (y + 40f)) / 34f));
        Blaettern(x + 280f, y, eingang.Count, proSeite);
        y += 40f;
        y0Rahmen = y;
        int seiten = Mathf.Max(1, (eingang.Count + proSeite - 1) / proSeite);
        if (seite >= seiten) {
            seite = seiten - 1;
        }
        Dictionary<string, string> stockt = Tausch.Stockt;
        foreach (TauschInfo t in eingang.Skip(seite * proSeite).Take(proSeite)) {
            bool gewaehlt = t.Id == postAuswahl;
            // Clicking an already selected row does nothing. A new selection also clears both
            // confirmations.
            if (Knopf(new Rect(x + 10f, y, 540f, 31f), "", gewaehlt ? Blau : Grau) && !gewaehlt) {
                postAuswahl = t.Id;
                angenommenBestaetigen = null;
                aufgebenBestaetigen = null;
            }
            MarkeIn(new Rect(x + 12f, y + 1f, 56f, 29f), t.Art, t.TeilId);
            GUI.Label(new Rect(x + 76f, y + 5f, 300f, 24f), t.Anzeige, mittelKnapp);
            bool haengt = stockt.ContainsKey(t.Id);
            // Status column: paid offers show "haengt" if Tausch.Stockt has an entry for them and
            // "kommt" otherwise. Accepted ones show "zahlen", sales show their price, and gifts
            // show "geschenkt".
            string stand = t.Status == "bezahlt" ? (haengt ? "haengt" : "kommt")
                : t.Status == "angenommen" ? "zahlen"
                : t.Verkauf ? TauschInfo.Geld(t.Preis.Value) : "geschenkt";
            GUI.Label(new Rect(x + 400f, y + 5f, 145f, 24f), stand, haengt ? mittelRot : mittel);
            y += 34f;
        }
        // In two-column mode the detail frame sits 560 pixels to the right, aligned with the first
        // row via y0Rahmen.
        if (zweiSpalten) {
            float rx = x + 560f;
            if (auswahl != null) {
                PostRahmen(rx, y0Rahmen, auswahl);
                return;
            }
            RahmenHintergrund(rx, y0Rahmen);
            GUI.Label(new Rect(rx + 12f, y0Rahmen + 12f, 516f, 52f), "Links eine Sendung anklicken.\nHier erscheinen dann Angaben und Knöpfe.", mittel);
        }
    }

    private static void PostRahmen(float rx, float ry, TauschInfo t)
    {
        // grund is non-null when the offer cannot be loaded. hinweis is extra text shown in the
        // header and appended to messages.
        string grund = Spiel.AngebotLadbar(t, out string hinweis);
        bool bezahlt = t.Status == "bezahlt";
        Tausch.Stockt.TryGetValue(t.Id, out string stockt);
        int stufe = Spiel.Stufe();
        float fx = rx + 12f;
        float fb = 516f;
        float unten = inhaltUnten - 50f;
        // The header stops above the buttons and leaves 36 pixels for the stuck-delivery line when
        // there is one, otherwise 6.
        AngebotKopf(rx, ry, t, "post:" + t.Id, "von " + t.Von, bezahlt ? "bezahlt - wird zugestellt" : t.PreisText, hinweis, unten - (stockt != null ? 36 : 6));
        if (stockt != null) {
            GUI.Label(new Rect(fx, unten - 32f, fb, 26f), stockt, mittelRot);
        }
        Rect links = new Rect(fx, unten, fb - 130f, 40f);
        Rect rechts = new Rect(fx + fb - 120f, unten, 120f, 40f);
        // Button states in order of precedence: a paid offer can only be given up, with
        // confirmation. Then an armed accept confirmation, then an unloadable offer, then the
        // normal take/buy/pay buttons.
        if (bezahlt) {
            if (aufgebenBestaetigen == t.Id) {
                if (Knopf(links, "Ja, aufgeben", Gruen) && !Tausch.Beschaeftigt) {
                    Tausch.Aktion(t.Id, "aufgeben");
                    aufgebenBestaetigen = null;
                }
                if (Knopf(rechts, "Nein", Rot)) {
                    aufgebenBestaetigen = null;
                }
            } else if (Knopf(new Rect(fx, unten, fb, 40f), "Aufgeben", Grau)) {
                aufgebenBestaetigen = t.Id;
                Tausch.Meldung = t.Anzeige + " aufgeben? Es geht an " + t.Von + " zurück, du bekommst " + TauschInfo.Geld(t.Preis.GetValueOrDefault()) + " wieder.";
            }
        } else if (angenommenBestaetigen == t.Id) {
            if (Knopf(links, "Ja", Gruen) && !Tausch.Beschaeftigt) {
                Tausch.Aktion(t.Id, "annehmen");
                angenommenBestaetigen = null;
            }
            if (Knopf(rechts, "Nein", Rot)) {
                angenommenBestaetigen = null;
            }
        } else if (grund != null) {
            if (Knopf(links, "GEHT NICHT", Rot)) {
                Tausch.Meldung = grund + " Am besten weggeben.";
            }
            if (Knopf(rechts, "Weg", Grau) && !Tausch.Beschaeftigt) {
                Tausch.Aktion(t.Id, "ablehnen");
            }
        } else {
            string text = t.Status == "angenommen" ? "Bezahlen" : t.Verkauf ? "Kaufen für " + TauschInfo.Geld(t.Preis.Value) : "Nehmen";
            if (Knopf(links, text, Gruen) && !Tausch.Beschaeftigt) {
                string zusatz = hinweis != null ? " " + hinweis : "";
                // An accepted offer is paid through Tausch.Abgleich. A free item is taken at once.
                // Cars and sales first arm angenommenBestaetigen and put the question in
                // Tausch.Meldung.
                if (t.Status == "angenommen") {
                    Tausch.Abgleich();
                } else if (!t.IstAuto && !t.Verkauf) {
                    Tausch.Aktion(t.Id, "annehmen");
                    if (hinweis != null) {
                        Tausch.Meldung = hinweis;
                    }
                } else {
                    angenommenBestaetigen = t.Id;
                    string frage = t.Verkauf
                        ? t.Anzeige + " für " + TauschInfo.Geld(t.Preis.Value) + " kaufen? Das Geld ist dann weg."
                        : Warnung(t, stufe);
                    Tausch.Meldung = frage + zusatz;
                }
            }
            if (Knopf(rechts, "Weg", Grau) && !Tausch.Beschaeftigt) {
                Tausch.Aktion(t.Id, "ablehnen");
                angenommenBestaetigen = null;
            }
        }
    }

    /// <summary>
    /// The level warning appears only when the offer's level is known, the own level is 0 or more
    /// and the offer's level is higher. Otherwise the plain parking question is returned.
    /// </summary>
    private static string Warnung(TauschInfo t, int meine)
    {
        if (t.Stufe.HasValue && meine >= 0 && t.Stufe.Value > meine) {
            return string.Format("{0} ist Stufe {1}, du bist {2}. Auto ins Parkhaus legen?", t.Von, Spiel.Anzeige(t.Stufe.Value), Spiel.Anzeige(meine));
        }
        return "Auto ins Parkhaus legen? Danach gehört es dir.";
    }

    /// <summary>
    /// Sort price of an offer: gifts and sales without a price both count as 0.
    /// </summary>
    private static int Preis(TauschInfo t)
    {
        if (!t.Verkauf) {
            return 0;
        }
        return t.Preis.GetValueOrDefault();
    }

    // Gleiche Teile (bei Raedern auch gleiches Mass) werden zu einem Produkt; die Varianten
    // stehen nach Preis aufsteigend, bei gleichem Preis der beste Zustand zuerst.
    private static List<Produkt> ProdukteBuendeln(List<MarktZeile> zeilen)
    {
        List<Produkt> produkte = new List<Produkt>();
        Dictionary<string, Produkt> nachSchluessel = new Dictionary<string, Produkt>();
        // Ids of catalog wheel parts. Market rows with such a TeilId get an empty size in their
        // key, so every size joins the one product that holds the catalog row, whose size is
        // chosen separately.
        HashSet<string> katalogRaeder = new HashSet<string>(zeilen
            .Where(z => z.Katalog != null && z.Katalog.Rad)
            .Select(z => z.Katalog.Id));
        foreach (MarktZeile zeile in zeilen) {
            string mass = katalogRaeder.Contains(zeile.T.TeilId ?? "") ? "" : RadmassAus(zeile.T);
            // Item rows are grouped by part id and size, and other rows keep their own Sorte, so
            // they form single-variant products. Products keep the order in which their first row
            // appeared.
            string schluessel = zeile.T.Art == "item" ? "P|" + zeile.T.TeilId + "|" + mass : zeile.Sorte;
            if (!nachSchluessel.TryGetValue(schluessel, out Produkt produkt)) {
                produkt = new Produkt();
                nachSchluessel[schluessel] = produkt;
                produkte.Add(produkt);
            }
            produkt.Varianten.Add(zeile);
        }
        foreach (Produkt produkt in produkte) {
            produkt.Varianten = produkt.Varianten
                .OrderBy(v => Preis(v.T))
                .ThenByDescending(v => v.T.Zustand.GetValueOrDefault())
                .ToList();
        }
        return produkte;
    }

    /// <summary>
    /// Looks up the product built by ShopDatenPruefen. A null row or an unknown Sorte gives null.
    /// </summary>
    private static Produkt ProduktVon(MarktZeile z)
    {
        if (z == null || !shopProduktVon.TryGetValue(z.Sorte, out Produkt produkt)) {
            return null;
        }
        return produkt;
    }

    // Der Spiel-Katalog als Zeilen; ohne Katalog wird erst nach 2 Sekunden wieder versucht.
    private static List<MarktZeile> KatalogZeilen()
    {
        // The catalog is cached once it is non-empty. An empty result is not cached, and
        // Time.unscaledTime throttles the retry to every 2 seconds, even when game time is scaled.
        if (katalogZeilen != null) {
            return katalogZeilen;
        }
        if (Time.unscaledTime < katalogVersuchUm) {
            return new List<MarktZeile>();
        }
        katalogVersuchUm = Time.unscaledTime + 2f;
        List<KatalogTeil> teile = Spiel.Katalog();
        if (teile.Count == 0) {
            return new List<MarktZeile>();
        }
        // The discount is read from the first part and applied to every part. Each price is at
        // least 1, e.g. Liste 200 at 0.1 discount gives 180.
        float rabatt = Spiel.SpielRabatt(teile[0]);
        katalogZeilen = teile.Select(k => new MarktZeile {
            Katalog = k,
            Sorte = "S|" + k.Id,
            T = new TauschInfo {
                Id = "S|" + k.Id,
                Art = "item",
                TeilId = k.Id,
                Name = k.Name,
                Zustand = 1f,
                Von = SpielShopName,
                Preis = Math.Max(1, Mathf.RoundToInt(k.Liste * (1f - rabatt)))
            }
        }).ToList();
        return katalogZeilen;
    }

    private static void ShopDatenPruefen()
    {
        List<TauschInfo> markt = Tausch.Markt;
        string quelle = Konfig.ShopQuelle;
        List<MarktZeile> katalog = quelle == "mitspieler" ? new List<MarktZeile>() : KatalogZeilen();
        // The rebuild is skipped unless the market list object, the source, the hide-own setting
        // or the catalog size changed. The market is compared by reference, so only a new list
        // instance counts.
        if ((object)markt == shopStandMarkt && quelle == shopStandQuelle && Konfig.EigeneAusblenden == shopStandEigene && katalog.Count == shopStandKatalog) {
            return;
        }
        shopStandMarkt = markt;
        shopStandQuelle = quelle;
        shopStandEigene = Konfig.EigeneAusblenden;
        shopStandKatalog = katalog.Count;
        // Source "spiel" drops player offers and "mitspieler" drops the catalog; any other value
        // keeps both.
        List<MarktZeile> alle = quelle == "spiel" ? new List<MarktZeile>() : MarktBuendeln(markt);
        // Only player offers are filtered for the own name; catalog rows are appended afterwards.
        if (Konfig.EigeneAusblenden) {
            alle = alle.Where(z => z.T.Von != Tausch.Spielername).ToList();
        }
        alle.AddRange(katalog);
        shopAlle = alle;
        shopNachSorte = new Dictionary<string, MarktZeile>();
        foreach (MarktZeile zeile in alle) {
            // If two rows share a Sorte, the later one wins in this lookup.
            shopNachSorte[zeile.Sorte] = zeile;
        }
        shopProdukte = ProdukteBuendeln(alle);
        shopProduktVon = new Dictionary<string, Produkt>();
        foreach (Produkt produkt in shopProdukte) {
            foreach (MarktZeile variante in produkt.Varianten) {
                shopProduktVon[variante.Sorte] = produkt;
            }
        }
        shopZahlKategorie = alle.GroupBy(KategorieVon).ToDictionary(g => g.Key, g => g.Count());
        // Rows without a shop, such as non-item offers, are counted under the empty key.
        shopZahlShop = alle.GroupBy(z => ShopVon(z) ?? "").ToDictionary(g => g.Key, g => g.Count());
        // Reset to null together with the rebuilt shop data.
        shopFilterStand = null;
    }

    private static string KategorieVon(MarktZeile z)
    {
        // Catalog rows carry their category; market rows ask Spiel.Kategorie by kind and part id.
        return z.Katalog?.Kategorie ?? Spiel.Kategorie(z.T.Art, z.T.TeilId, null);
    }

    private static string ShopVon(MarktZeile z)
    {
        string shop = z.Katalog?.Shop;
        if (shop == null) {
            if (z.T.Art != "item") {
                return null;
            }
            shop = Spiel.ShopVon(z.T.TeilId);
        }
        return shop;
    }

    /// <summary>
    /// Every space-separated word must occur somewhere in the text, ignoring case and order: "brake
    /// front" matches "Front Brake Pad". An empty or all-space search matches everything.
    /// </summary>
    private static bool Treffer(string text, string suche)
    {
        foreach (string wort in suche.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) {
            if (text.IndexOf(wort, StringComparison.CurrentCultureIgnoreCase) < 0) {
                return false;
            }
        }
        return true;
    }

    // Das gewaehlte Radmass, an die Grenzen des Katalogteils angepasst und auf dessen Schritte gerastert.
    private static RadMass RadFuer(KatalogTeil k)
    {
        if (k == null || !k.Rad) {
            return null;
        }
        // Diameter is clamped first and written back to radWahl. The limits are then fetched again
        // because the width, profile and ET ranges depend on the diameter.
        Spiel.RadGrenzen grenzen = Spiel.RadBereich(k, radWahl.G);
        radWahl.G = Mathf.Clamp(radWahl.G, grenzen.GMin, grenzen.GMax);
        grenzen = Spiel.RadBereich(k, radWahl.G);
        RadMass mass = new RadMass { G = radWahl.G };
        if (k.Reifen) {
            mass.B = Mathf.Clamp(radWahl.B, grenzen.BMin, grenzen.BMax);
            // Snaps down onto the step grid by integer division: BMin 135, step 10 and width 207
            // give 135 + 72 / 10 * 10 = 205. Only the returned size is snapped; radWahl keeps the
            // raw width.
            mass.B = grenzen.BMin + (mass.B - grenzen.BMin) / grenzen.BSchritt * grenzen.BSchritt;
            mass.P = Mathf.Clamp(radWahl.P, grenzen.PMin, grenzen.PMax);
            mass.P = grenzen.PMin + (mass.P - grenzen.PMin) / grenzen.PSchritt * grenzen.PSchritt;
            mass.ET = 0;
        } else {
            mass.B = 0;
            mass.P = 0;
            mass.ET = Mathf.Clamp(radWahl.ET, grenzen.EtMin, grenzen.EtMax);
            mass.ET = grenzen.EtMin + (mass.ET - grenzen.EtMin) / grenzen.EtSchritt * grenzen.EtSchritt;
        }
        return mass;
    }

    // Liest "17 Zoll", "17 Zoll, ET 35" oder "205/55 R16" zurueck.
    private static RadMass MassAus(TauschInfo t)
    {
        // The diameter form is tried first. In "17 Zoll, ET 35" the number before " Zoll" is 17,
        // and the text after "ET " is 35; without "ET " the ET is 0.
        string text = t != null ? RadmassAus(t) : null;
        if (string.IsNullOrEmpty(text)) {
            return null;
        }
        int zollPos = text.IndexOf(" Zoll", StringComparison.Ordinal);
        if (zollPos > 0 && int.TryParse(text.Substring(0, zollPos), out int zoll)) {
            int et = 0;
            int etPos = text.IndexOf("ET ", StringComparison.Ordinal);
            if (etPos >= 0) {
                int.TryParse(text.Substring(etPos + 3), out et);
            }
            return new RadMass { G = zoll, B = 0, P = 0, ET = et };
        }
        // Tyre form: "205/55 R16" splits on '/' and ' ' into 205, 55 and R16, giving width 205,
        // profile 55 and size 16. Any other shape gives null.
        string[] teile = text.Split(new[] { '/', ' ' });
        if (teile.Length == 3 && teile[2].StartsWith("R")
            && int.TryParse(teile[0], out int breite)
            && int.TryParse(teile[1], out int profil)
            && int.TryParse(teile[2].Substring(1), out int groesse)) {
            return new RadMass { G = groesse, B = breite, P = profil, ET = 0 };
        }
        return null;
    }

    private static void RadWahlVon(MarktZeile v)
    {
        // Only market rows without a catalog part copy their size into the shared radWahl. For
        // tyres (width above 0) width and profile are set and ET is kept; otherwise ET is set and
        // width and profile are kept.
        RadMass mass = v?.Katalog == null ? MassAus(v?.T) : null;
        if (mass == null) {
            return;
        }
        radWahl.G = mass.G;
        if (mass.B > 0) {
            radWahl.B = mass.B;
            radWahl.P = mass.P;
            return;
        }
        radWahl.ET = mass.ET;
    }

    /// <summary>
    /// Produces the same text shapes that MassAus reads back. An ET of 0 or less is left out.
    /// </summary>
    private static string MassText(KatalogTeil k, RadMass m)
    {
        if (m == null) {
            return "";
        }
        if (k.Reifen) {
            return string.Format("{0}/{1} R{2}", m.B, m.P, m.G);
        }
        if (m.ET <= 0) {
            return string.Format("{0} Zoll", m.G);
        }
        return string.Format("{0} Zoll, ET {1}", m.G, m.ET);
    }

    private static EinkaufInfo EinkaufVon(KatalogTeil k, RadMass m)
    {
        // Wheel fields are filled only when a size is given.
        EinkaufInfo einkauf = new EinkaufInfo { Id = k.Id, Name = k.Name, Shop = k.Shop };
        if (m != null) {
            einkauf.IstReifen = k.Reifen;
            einkauf.IstFelge = k.Felge;
            einkauf.Groesse = m.G;
            einkauf.Breite = m.B;
            einkauf.Profil = m.P;
            einkauf.ET = m.ET;
        }
        return einkauf;
    }

    // Preis des kleinsten Masses (ab 12 Zoll), fuer "ab ..." in der Liste.
    private static int RadAbPreis(KatalogTeil k)
    {
        // Limits are taken at 12 inches, and the smallest diameter, width and profile with ET 0
        // are priced through the same cache as any chosen size.
        Spiel.RadGrenzen grenzen = Spiel.RadBereich(k, 12);
        RadMass mass = new RadMass {
            G = grenzen.GMin,
            B = k.Reifen ? grenzen.BMin : 0,
            P = k.Reifen ? grenzen.PMin : 0,
            ET = 0
        };
        return SpielPreisFuer(k, 1, mass, out _);
    }

    private static int SpielPreisFuer(KatalogTeil k, int menge, out string fehler)
    {
        return SpielPreisFuer(k, menge, RadFuer(k), out fehler);
    }

    private static int SpielPreisFuer(KatalogTeil k, int menge, RadMass m, out string fehler)
    {
        // Cache key of id, quantity and size, e.g. id|1|16|205|55|0 for one 205/55 R16 tyre. Parts
        // without a size use only id and quantity.
        string schluessel = k.Id + "|" + menge.ToString() + (m != null ? string.Format("|{0}|{1}|{2}|{3}", m.G, m.B, m.P, m.ET) : "");
        if (!spielPreise.TryGetValue(schluessel, out KeyValuePair<int, string> eintrag)) {
            int wert = Spiel.SpielPreis(EinkaufVon(k, m), menge, out string grund);
            eintrag = new KeyValuePair<int, string>(wert, grund);
            // A negative price without a reason is not cached, so it is asked again on the next
            // call.
            if (wert >= 0 || grund != null) {
                spielPreise[schluessel] = eintrag;
            }
        }
        fehler = eintrag.Value;
        return eintrag.Key;
    }

    private static string SpielPreisText(KatalogTeil k)
    {
        int wert = SpielPreisFuer(k, 1, out _);
        if (wert < 0) {
            return "?";
        }
        return TauschInfo.Geld(wert);
    }

    private static void SpielShopKaufen(KatalogTeil k, int menge)
    {
        RadMass mass = RadFuer(k);
        // A negative result means nothing was bought, and fehler holds the reason for the message.
        int bezahlt = Spiel.SpielKaufen(EinkaufVon(k, mass), menge, out string fehler, true, -1);
        // teileStand is reset to 0 after every purchase attempt.
        teileStand = 0f;
        string name = mass != null ? k.Name + " " + MassText(k, mass) : k.Name;
        Tausch.Meldung = bezahlt < 0
            ? name + ": nicht gekauft - " + fehler
            : string.Format("{0}x {1} für {2} gekauft - liegt im Inventar.", menge, name, TauschInfo.Geld(bezahlt));
    }

    private static int SpielAnzahlZeile(float x, float y, int wert)
    {
        GUI.Label(new Rect(x, y + 6f, 80f, 24f), "Anzahl:", mittel);
        if (Knopf(new Rect(x + 80f, y, 40f, 34f), "-", Grau)) {
            wert--;
        }
        // The label already shows the clamped value, so 99 plus 10 displays 99.
        GUI.Label(new Rect(x + 128f, y + 6f, 60f, 24f), string.Format("{0}", Mathf.Clamp(wert, 1, 99)), mittel);
        if (Knopf(new Rect(x + 186f, y, 40f, 34f), "+", Grau)) {
            wert++;
        }
        if (Knopf(new Rect(x + 232f, y, 60f, 34f), "+10", Grau)) {
            // 10 is added as the big step; the result is always clamped to 1 to 99.
            wert += 10;
        }
        return Mathf.Clamp(wert, 1, 99);
    }

    // Das Radmass waehlen: Zoll, bei Reifen Breite und Profil, bei Felgen die Einpresstiefe;
    // true, wenn sich das Mass geaendert hat.
    private static bool RadWahlZeile(float x, float y, float w, KatalogTeil k)
    {
        RadMass vorher = RadFuer(k);
        // Step sizes come from the limits at the current diameter.
        Spiel.RadGrenzen grenzen = Spiel.RadBereich(k, vorher.G);
        float sx = x + 80f;
        // Draws one minus/label/plus group and moves sx 172 pixels right for the next one. It
        // returns the raw stepped value, which RadFuer later clamps and snaps.
        int Stufe(string text, int wert, int schritt)
        {
            if (Knopf(new Rect(sx, y, 40f, 34f), "-", Grau)) {
                wert -= schritt;
            }
            GUI.Label(new Rect(sx + 46f, y + 6f, 76f, 24f), text, mittel);
            if (Knopf(new Rect(sx + 124f, y, 40f, 34f), "+", Grau)) {
                wert += schritt;
            }
            sx += 172f;
            return wert;
        }
        GUI.Label(new Rect(x, y + 6f, 80f, 24f), "Mass:", mittel);
        radWahl.G = Stufe(vorher.G + " Zoll", vorher.G, 1);
        if (k.Reifen) {
            radWahl.B = Stufe(vorher.B + " mm", vorher.B, grenzen.BSchritt);
            radWahl.P = Stufe(vorher.P + " %", vorher.P, grenzen.PSchritt);
        } else {
            radWahl.ET = Stufe("ET " + vorher.ET, vorher.ET, grenzen.EtSchritt);
        }
        RadMass nachher = RadFuer(k);
        // Compares the fitted sizes before and after the clicks. A click at a limit leaves the
        // fitted size unchanged and returns false.
        return nachher.G != vorher.G || nachher.B != vorher.B || nachher.P != vorher.P || nachher.ET != vorher.ET;
    }

    // Gleiche Teile desselben Anbieters mit gleichem Zustand und Preis werden eine Zeile.
    private static List<MarktZeile> MarktBuendeln(List<TauschInfo> markt)
    {
        List<MarktZeile> zeilen = new List<MarktZeile>();
        Dictionary<string, MarktZeile> nachSorte = new Dictionary<string, MarktZeile>();
        foreach (TauschInfo t in markt) {
            // Items merge by seller, part, condition in whole percent (0.874 becomes 87), price
            // and size. Other kinds key on their own id and never merge.
            string sorte = t.Art == "item"
                ? string.Format("{0}|{1}|{2}|{3}|{4}", t.Von, t.TeilId, Mathf.RoundToInt(t.Zustand.GetValueOrDefault() * 100f), t.Preis.GetValueOrDefault(), RadmassAus(t))
                : t.Id;
            if (!nachSorte.TryGetValue(sorte, out MarktZeile zeile)) {
                zeile = new MarktZeile { T = t, Sorte = sorte };
                nachSorte[sorte] = zeile;
                zeilen.Add(zeile);
            }
            // The row keeps the first offer as T and collects the ids of every merged offer.
            zeile.Ids.Add(t.Id);
        }
        return zeilen;
    }
}
