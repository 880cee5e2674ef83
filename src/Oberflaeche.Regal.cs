/*
 * Draws two immediate-mode panels that are rebuilt every GUI frame. The first lists the contents
 * of a chosen storage unit (the shelf) in the shop. The second is the detail frame for giving away
 * one part, group or car. For the shelf, Regal reads the unit stored per profile and recounts it
 * at most once per second, and RegalPlanen splits the items into fixed-price, auto-priced and
 * unpriced ones; on confirmation the planned parts are moved out of the unit and offered together
 * through Tausch. GebenRahmen lays itself out upward from the bottom limit inhaltUnten and caches
 * group contents and car details per item key for five seconds. It then chooses between giving,
 * lending, pool and auction, and uses a two-step confirmation in which bestaetigen holds the key
 * of the item awaiting "Ja". The state that links one frame to the next lives in static fields
 * such as regalStand, regalAbgelehnt, bestaetigen and the mode flags.
 */
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnityEngine;

namespace CMS21_Multiplayer
{
    internal static partial class Oberflaeche
    {
        /// <summary>
        /// Runs once per GUI frame and returns early at each stage that cannot go on, so nothing
        /// below an early return is drawn in that frame.
        /// </summary>
        private static void Regal(float x, float y)
        {
            if (!Spiel.InWerkstatt)
            {
                GUI.Label(new Rect(x + 10f, y, 540f, 28f), "Das geht nur in der Werkstatt.", mittel);
                return;
            }
            int profil = Spiel.Profil();
            // The shelf choice is stored per profile, so each profile keeps its own unit index.
            int einheit = Konfig.Regal(profil);
            int einheiten = Spiel.LagerEinheitenFrei;
            // A stored index that is no longer below the count of free units counts as no shelf.
            // Example: with 3 units, a stored 3 becomes -1.
            if (einheit >= einheiten) einheit = -1;

            GUI.Label(new Rect(x + 10f, y + 6f, 70f, 24f), "Regal:", mittel);
            // Knopf is evaluated first, so the button is always drawn, but a click is ignored
            // while Tausch is busy.
            if (Knopf(new Rect(x + 80f, y, 300f, 34f),
                einheit < 0 ? "keines - klicken zum Wählen" : Spiel.LagerName(einheit),
                einheit < 0 ? Grau : Blau) && !Tausch.Beschaeftigt)
            {
                // Cycles -1, 0, 1 … up to the last unit and then back to -1. Example with 3 units:
                // from 2, 2 + 1 >= 3 gives -1 (none).
                int naechste = einheit + 1 >= einheiten ? -1 : einheit + 1;
                Konfig.RegalSetzen(profil, naechste);
                // A timestamp of -10 makes the one-second check below pass on the next frame, so
                // the new unit is counted at once.
                regalStand = -10f;
                regalAbgelehnt = false;
                return;
            }
            y += 44f;

            if (einheit < 0)
            {
                GUI.Label(new Rect(x + 10f, y, 540f, 90f),
                    "Wähle eine Lagereinheit als Regal - am besten eine, die sonst leer ist.\n" +
                    "Alles, was du dort hineinlegst, kann mit einem Klick in den Shop.", mittelUmbruchHell);
                return;
            }

            // Counting and planning are throttled to once per second of unscaled time, so they
            // still run while the game is paused.
            if (Time.unscaledTime - regalStand > 1f)
            {
                regalStand = Time.unscaledTime;
                // regalLesbar says whether the unit could be read; the counts are only used for
                // the title when it is true.
                regalLesbar = Spiel.RegalZaehlen(einheit, out regalTeile, out regalGruppen);
                RegalPlanen(einheit);
            }
            string titel = !regalLesbar ? "Regal nicht lesbar." :
                regalTeile == 0 ? "Im Regal liegen keine Einzelteile." :
                $"Im Regal: {regalTeile} Teile.";
            // Assemblies (groups) are counted but never planned, so they stay in the unit.
            if (regalLesbar && regalGruppen > 0) titel += $" {regalGruppen} Baugruppen bleiben liegen.";
            GUI.Label(new Rect(x + 10f, y + 4f, 540f, 24f), titel, mittel);
            y += 30f;
            if (regalFest > 0)
            {
                GUI.Label(new Rect(x + 10f, y + 4f, 540f, 24f),
                    $"davon {regalFest} mit festem Preis (zusammen {TauschInfo.Geld(regalFestSumme)})", mittel);
                y += 30f;
            }
            // The auto line only appears without a manual price, because a manual price overrides
            // the auto prices.
            if (regalAuto > 0 && regalPreis <= 0)
            {
                GUI.Label(new Rect(x + 10f, y + 4f, 540f, 24f),
                    $"{regalAuto} automatisch: Verkaufspreis + {Konfig.Marge} % (zusammen {TauschInfo.Geld(regalAutoSumme)})", mittel);
                y += 30f;
            }
            y += 4f;

            // RegalPreis is passed as the step callback, so the price buttons change regalPreis
            // and also clear a "Nein".
            PreisZeile(x, y, regalPreis, RegalPreis, "automatisch");
            GUI.Label(new Rect(x + 380f, y - 6f, 170f, 22f), "je Stück ohne festen", mittelKnapp);
            y += 84f;

            Rect knopf = new Rect(x + 10f, y, 540f, 40f);
            // A manual price covers every item without a fixed price, including those the game
            // gives no price for. Example: 3 auto and 2 unpriced give 5 with a price of 500, but
            // only 3 with none.
            int autoEff = regalPreis > 0 ? regalAuto + regalRest : regalAuto;
            int eingestellt = regalFest + autoEff;
            // With nothing to list, instructions are shown instead of the question.
            if (eingestellt == 0)
            {
                GUI.Label(new Rect(x + 10f, y, 540f, 110f),
                    "1. Im Lager die Teile ins Regal legen - sie gehen zum Verkaufspreis + Marge (F9) in den Shop,\n" +
                    "   oder zu einem festen Preis je Produkt aus F7 > Lager > Preise\n" +
                    "2. F6 wieder öffnen - dann kommt die Frage hier.", mittelUmbruchHell);
                return;
            }
            // The comparison with true means only a definite "open" blocks; any other result lets
            // the question through.
            if (Spiel.LagerFensterOffen() == true)
            {
                GUI.Label(knopf, "Das Lagerfenster des Spiels ist offen - erst schliessen.", mittel);
                return;
            }
            // After "Nein" only a grey button is left, and clicking it brings the question back.
            if (regalAbgelehnt)
            {
                if (Knopf(knopf, $"{regalFest + autoEff} Teile in den Shop ...", Grau)) regalAbgelehnt = false;
                return;
            }
            List<string> aufschluesselung = new List<string>();
            if (regalFest > 0) aufschluesselung.Add($"{regalFest} mit festem Preis ({TauschInfo.Geld(regalFestSumme)})");
            if (autoEff > 0) aufschluesselung.Add(regalPreis > 0
                ? $"{autoEff} zu je {TauschInfo.Geld(regalPreis)}"
                : $"{autoEff} automatisch ({TauschInfo.Geld(regalAutoSumme)})");
            GUI.Label(new Rect(x + 10f, y, 540f, 28f), $"{regalFest + autoEff} Teile in den Shop?", gross);
            y += 32f;
            // The unpriced remainder is only mentioned without a manual price, since a manual
            // price already includes it.
            string rest = regalPreis <= 0 && regalRest > 0 ? $" - {regalRest} ohne Preis (das Spiel nennt keinen) bleiben liegen" : "";
            GUI.Label(new Rect(x + 10f, y, 540f, 50f), string.Join(", ", aufschluesselung) + rest, mittelUmbruchHell);
            y += 54f;
            if (Knopf(new Rect(x + 10f, y, 200f, 40f), "Ja, einstellen", Gruen) && !Tausch.Beschaeftigt)
            {
                // Erst die festen Preise: was einen hat, geht immer.
                Dictionary<long, int> plan = new Dictionary<long, int>(regalPlan);
                // Every entry without a fixed price gets the manual price, otherwise its auto
                // price; if both are 0 it is removed and stays in the unit. Example: fixed 0, auto
                // 1200, manual 0 gives 1200.
                foreach (long uid in regalPlan.Where(z => z.Value <= 0).Select(z => z.Key).ToList())
                {
                    int auto = regalAutoPlan.TryGetValue(uid, out int a) ? a : 0;
                    if (regalPreis > 0) plan[uid] = regalPreis;      // je Produkt fest vor allem, auch wo das Spiel einen Preis kennt
                    else if (auto > 0) plan[uid] = auto;
                    else plan.Remove(uid);
                }
                // Only the uids left in plan are moved. plan[u] below uses the dictionary indexer,
                // which throws KeyNotFoundException for any returned uid that is not one of these
                // keys.
                List<long> umgelegt = Spiel.RegalInsInventar(einheit, out string grund, new HashSet<long>(plan.Keys));
                if (umgelegt.Count > 0)
                {
                    Tausch.AnbietenMehrere(umgelegt.Select(u => (u, plan[u])).ToList(), "");
                    // After a successful listing the manual shelf price goes back to 0, which
                    // means automatic.
                    regalPreis = 0;
                    teileStand = 0f;
                }
                else Tausch.Meldung = grund ?? "Nichts eingestellt.";
                // With a partial success the reason goes only to the log, so the message set by
                // the offer stays visible.
                if (grund != null && umgelegt.Count > 0) MelonLogger.Msg("Regal: " + grund);
                // Forces a recount on the next frame so the display matches the emptied unit.
                regalStand = -10f;
            }
            if (Knopf(new Rect(x + 220f, y, 120f, 40f), "Nein", Rot)) regalAbgelehnt = true;
        }
        /// <summary>
        /// Plans every item in the unit. regalPlan gets an entry for each uid holding its fixed
        /// price, or 0 or less for none. Only items without a fixed price are entered in
        /// regalAutoPlan. regalFest + regalAuto + regalRest equals the number of items.
        /// </summary>
        private static void RegalPlanen(int einheit)
        {
            regalPlan.Clear();
            regalAutoPlan.Clear();
            // The chained assignment sets all five counters and sums to 0 before the loop.
            regalAutoSumme = regalAuto = regalRest = regalFestSumme = regalFest = 0;
            foreach (var (uid, id, zustand, unter, verkaufRoh) in Spiel.RegalInhalt(einheit))
            {
                int fest = Festpreise.Fuer(id, zustand);
                regalPlan[uid] = fest;
                // A fixed price wins, so that item skips the auto price entirely.
                if (fest > 0) { regalFest++; regalFestSumme += fest; continue; }
                int auto = Festpreise.Automatisch(verkaufRoh);
                regalAutoPlan[uid] = auto;
                if (auto > 0) { regalAuto++; regalAutoSumme += auto; }
                else regalRest++;
            }
        }
        private static void RegalPreis(int schritt)
        {
            // Keeps the manual price between 0 and 10,000,000, where 0 means automatic. Clearing
            // the rejection brings the question back after any price change.
            regalPreis = Mathf.Clamp(regalPreis + schritt, 0, 10_000_000);
            regalAbgelehnt = false;
        }
        /// <summary>
        /// Returns the first matching label, in this order: order car, loan, pool car, car on a
        /// workshop slot, car in the car park, then condition. Example: Zustand 0.734 gives "73%".
        /// </summary>
        private static string Kurzinfo(TeilInfo t)
        {
            AuftragInfo a = Tausch.AuftragsAuto(t);
            if (a != null) return $"Auftrag {a.Auftraggeber}";
            LeiheInfo l = Tausch.LeihAuto(t);
            if (l != null) return $"Leihgabe {l.Verleiher}";
            PoolAutoInfo p = Tausch.PoolAuto(t);
            if (p != null) return $"Pool {p.Besitzer}";
            if (t.IstAuto && t.AufStellplatz) return Spiel.PlatzName(t.Stellplatz);
            if (t.IstAuto) return $"Parkhaus {t.Uid}";
            return $"{t.Zustand * 100f:0}%";
        }

        /// <summary>
        /// Fills the frame from ry down to 4 px above inhaltUnten with white at 5 % alpha and 6 px
        /// rounded corners.
        /// </summary>
        private static void RahmenHintergrund(float rx, float ry)
        {
            GUI.DrawTexture(new Rect(rx, ry, 540f, inhaltUnten - ry - 4f),
                Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0f, new Color(1f, 1f, 1f, 0.05f), 0f, 6f);
        }
        private static void GebenRahmen(float rx, float ry, TeilInfo t)
        {
            RahmenHintergrund(rx, ry);
            float ix = rx + 12f, b = 516f;
            MarkeIn(new Rect(ix, ry + 10f, 150f, 80f), t.Art, t.Id);
            GUI.Label(new Rect(ix + 164f, ry + 10f, b - 164f, 28f), t.Name, gross);
            GUI.Label(new Rect(ix + 164f, ry + 38f, b - 164f, 24f), Zusatz(t), mittel);

            // margeFuer remembers which item the margin belongs to; switching to another item
            // resets the margin to the configured default.
            if (margeFuer != t.Schluessel) { margeFuer = t.Schluessel; angebotMarge = Konfig.Marge; }
            if (t.Wert > 0)
            {
                int wertMit = MitMarge(t.Wert, angebotMarge);
                if (Knopf(new Rect(ix + 164f, ry + 64f, 170f, 26f), $"{TauschInfo.Geld(wertMit)} als Preis", Gelb))
                    Preis(wertMit - preis);
                for (int i = 0; i < Konfig.Margen.Length; i++)
                {
                    int m = Konfig.Margen[i];
                    // Margin buttons sit 44 px apart; clicking the active one does nothing.
                    if (Knopf(new Rect(ix + 338f + i * 44, ry + 64f, 42f, 26f), $"+{m}%",
                            angebotMarge == m ? Blau : Grau) && angebotMarge != m)
                    { angebotMarge = m; Preis(MitMarge(t.Wert, m) - preis); }
                }
            }
            float y = ry + 100f;

            // Knopf, Anzahl und Inhalt müssen denselben Bereich nutzen  - unten ist die Grenze, nicht fester Abstand.
            float knopfY = inhaltUnten - 50f;
            // Everything is measured upward from inhaltUnten. Example with inhaltUnten 600: button
            // at 550, price row at 464, item row at 420, count row at 376.
            float begRand = knopfY - 86f;
            float teilY = begRand - 44f;

            // Keeps the count between 1 and the number of pieces.
            anzahl = Mathf.Clamp(anzahl, 1, t.Stueck);
            if (t.Stueck > 1)
            {
                int neu = AnzahlZeile(ix, teilY - 44f, anzahl, t.Stueck);
                // Changing the count cancels a pending confirmation, so "Ja" cannot confirm an
                // outdated count.
                if (neu != anzahl) { anzahl = neu; bestaetigen = Keine; }
                GUI.Label(new Rect(ix + 380f, teilY - 38f, b - 380f, 24f),
                    "Preis je Stück", mittel);
            }

            // Reloads the cache when the item changes or after 5 seconds; otherwise the lists from
            // earlier frames are drawn again.
            if (inhaltVon != t.Schluessel || Time.unscaledTime - inhaltStand > 5f)
            {
                inhaltVon = t.Schluessel; inhaltStand = Time.unscaledTime;
                inhalt = t.IstGruppe ? Spiel.GruppenInhalt(t.Uid) : new List<InhaltInfo>();
                // A non-null missing list is only produced for groups; its keys are then replaced
                // by display names.
                fehlend = t.IstGruppe ? Motorvorlagen.Fehlend(t.Id, inhalt) : null;
                if (fehlend != null)
                    fehlend = fehlend.Select(f => new KeyValuePair<string, int>(Spiel.Teilname(f.Key), f.Value)).ToList();
                angaben = t.IstAuto ? Spiel.AutoAngaben(t) : new List<KeyValuePair<string, string>>();
                zustand = t.IstAuto ? Spiel.ParkhausZustand(t) : new List<Spiel.ZustandZeile>();
            }
            foreach (KeyValuePair<string, string> a in angaben)
            {
                GUI.Label(new Rect(ix, y, 140f, 24f), a.Key, mittel);
                GUI.Label(new Rect(ix + 140f, y, b - 140f, 24f), a.Value, mittel);
                y += 26f;
            }
            foreach (Spiel.ZustandZeile z in zustand)
            {
                GUI.Label(new Rect(ix, y, 140f, 24f), z.Titel, mittel);
                float bx = ix + 140f, bw = z.Text == null ? b - 140f - 64f : 160f;   // ohne Text: der Balken füllt den Platz
                GUI.DrawTexture(new Rect(bx, y + 5f, bw, 14f), Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0f, new Color(1f, 1f, 1f, 0.12f), 0f, 4f);
                // The filled part is at least 4 px wide, so a share of 0 still shows a visible
                // stub.
                GUI.DrawTexture(new Rect(bx, y + 5f, Mathf.Max(4f, bw * Mathf.Clamp01(z.Anteil)), 14f), Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0f, ZustandFarbe(z.Anteil), 0f, 4f);
                GUI.Label(new Rect(bx + bw + 8f, y, b - 140f - bw - 8f, 24f),
                    z.Text == null ? $"{z.Anteil * 100f:0} %" : z.Anteil >= 0.995f ? z.Text : $"{z.Anteil * 100f:0} % {z.Text}", mittel);
                y += 26f;
            }
            if (t.IstGruppe)
            {
                if (fehlend != null && fehlend.Count == 0)
                { GUI.Label(new Rect(ix, y, b, 24f), "Vollständig laut Vorlage des Spiels", mittel); y += 28f; }
                else if (fehlend != null)
                {
                    string fehl = string.Join(", ", fehlend.Select(f => $"{f.Value}x {f.Key}"));
                    GUI.Label(new Rect(ix, y, b, 46f), "Laut Vorlage fehlen: " + fehl, mittelUmbruch);
                    y += 50f;
                }
                GUI.Label(new Rect(ix, y, b, 22f), "Inhalt, schlechteste zuerst:", mittel);
                y += 24f;
                // nur was hineinpasst - der Rest wäre unter der Teileliste weg
                int passt = Mathf.Max(0, (int)((teilY - 6f - y) / 22f));
                // When not everything fits, one row is kept for the "... und N weitere" line.
                // Example: 5 rows fit and there are 8 kinds, so 4 are shown and the line says 4
                // more.
                bool rest = inhalt.Count > passt;
                int zeigen = rest ? Mathf.Max(0, passt - 1) : inhalt.Count;
                for (int i = 0; i < zeigen; i++)
                {
                    InhaltInfo e = inhalt[i];
                    // A range is shown only when min and max round to different whole percents.
                    string wert = Mathf.RoundToInt(e.Min * 100f) == Mathf.RoundToInt(e.Max * 100f)
                        ? $"{e.Min * 100f:0}%" : $"{e.Min * 100f:0}-{e.Max * 100f:0}%";
                    // Entries whose minimum is below 30 % are drawn red.
                    GUI.Label(new Rect(ix, y, b - 150f, 22f), e.Name, e.Min < 0.30f ? mittelRot : mittel);
                    GUI.Label(new Rect(ix + b - 150f, y, 40f, 22f), $"{e.Anzahl}x", mittel);
                    GUI.Label(new Rect(ix + b - 105f, y, 105f, 22f), wert, e.Min < 0.30f ? mittelRot : mittel);
                    y += 22f;
                }
                if (rest) GUI.Label(new Rect(ix, y, b, 22f), $"... und {inhalt.Count - zeigen} weitere Sorten", mittel);
            }
            LeiheInfo aktiv = Tausch.LeihAuto(t);
            PoolAutoInfo poolAktiv = Tausch.PoolAuto(t);
            // Order, loan and pool cars belong to other players, so they never get the mode
            // buttons or a price row.
            bool gesperrt = Tausch.AuftragsAuto(t) != null || aktiv != null || poolAktiv != null;

            // The mode flags belong to one item and are cleared when the selection changes.
            if (leihFuer != t.Schluessel) { leihFuer = t.Schluessel; verleihen = false; inDenPool = false; versteigern = false; }
            // Ist der Service aus, ist der Knopf weg - sein Modus aber auch.
            bool kannLeihen = Funktionen.An("leihen");
            bool kannPool = Funktionen.An("rennen");
            bool kannAuktion = Funktionen.AddonAn("auktion");
            // A mode whose feature is off is cleared as well, so the flag cannot survive without
            // its button.
            if (!kannLeihen) verleihen = false;
            if (!kannPool) inDenPool = false;
            if (!kannAuktion) versteigern = false;
            if (t.IstAuto && !gesperrt && (kannLeihen || kannPool || kannAuktion))
            {
                bool freigeben = !verleihen && !inDenPool && !versteigern;
                // Slots are "Weggeben" plus one per enabled feature, and they share the width
                // minus 4 px gaps up to 140 px each. Example with all 4: (516 - 12) / 4 = 126.
                int plaetze = 1 + (kannLeihen ? 1 : 0) + (kannPool ? 1 : 0) + (kannAuktion ? 1 : 0);
                float bw = Mathf.Min(140f, (b - 4f * (plaetze - 1)) / plaetze);
                float bx = ix;
                float wahlY = teilY - 44f;
                if (Knopf(new Rect(bx, wahlY, bw, 34f), "Weggeben", freigeben ? Blau : Grau) && !freigeben)
                { verleihen = false; inDenPool = false; versteigern = false; bestaetigen = Keine; }
                bx += bw + 4f;
                if (kannLeihen) { if (Knopf(new Rect(bx, wahlY, bw, 34f), "Verleihen", verleihen ? Blau : Grau) && !verleihen)
                    { verleihen = true; inDenPool = false; versteigern = false; bestaetigen = Keine; } bx += bw + 4f; }
                if (kannPool) { if (Knopf(new Rect(bx, wahlY, bw, 34f), "In den Pool", inDenPool ? Blau : Grau) && !inDenPool)
                    { inDenPool = true; verleihen = false; versteigern = false; bestaetigen = Keine; } bx += bw + 4f; }
                if (kannAuktion) { if (Knopf(new Rect(bx, wahlY, bw, 34f), "Versteigern", versteigern ? Blau : Grau) && !versteigern)
                    { versteigern = true; verleihen = false; inDenPool = false; bestaetigen = Keine; } }
            }
            else { verleihen = false; inDenPool = false; versteigern = false; }
            // The recipient picker appears only for giving and lending; pool and auction use an
            // empty recipient.
            string empfaenger = gesperrt || inDenPool || versteigern ? "" : Empfaenger(ix - 10f, teilY);

            if (versteigern)
            {
                GUI.Label(new Rect(ix, teilY, b, 74f),
                    "NPCs bieten auf dein Auto. Startgebot knapp unter dem Verkaufswert des Spiels, Zuschlag nach 15–30 Minuten - " +
                    "je besser das Auto, desto mehr. Zurückziehen nur, bis geboten wird (F8, Auktion).", mittelUmbruch);
                float by = teilY + 80f;
                GUI.Label(new Rect(ix, by + 4f, 110f, 24f), "Bietschritt", mittel);
                float bx = ix + 112f;
                foreach (int s in new[] { 500, 1000, 5000 })
                {
                    if (Knopf(new Rect(bx, by, 90f, 32f), TauschInfo.Geld(s), auktionSchritt == s ? Blau : Grau)) auktionSchritt = s;
                    bx += 94f;
                }
                if (!t.AufStellplatz)
                    GUI.Label(new Rect(ix, by + 38f, b, 24f), "Nur aus der Werkstatt - dort kennt der Mod den Verkaufswert.", mittelRot);
            }
            else if (inDenPool)
                GUI.Label(new Rect(ix, teilY, b, 80f),
                    "Im Pool können die Mitspieler damit auf der Strecke fahren. Es bleibt deins und kommt immer so heraus, " +
                    "wie du es einstellst. Zurückziehen: F8, Rennen, Pool.", mittelUmbruch);
            else if (verleihen) FristZeile(ix, begRand);
            else if (!gesperrt) PreisZeile(rx - 10f, begRand);

            Rect knopf = new Rect(ix, knopfY, b, 40f);
            AuftragInfo auftrag = Tausch.AuftragsAuto(t);
            // The first matching branch decides what the button does. For other players' cars and
            // blocked cars, a pending confirmation on this item is dropped.
            if (auftrag != null)
            {
                if (bestaetigen == t.Schluessel) bestaetigen = Keine;
                if (Knopf(knopf, "Auftrag von " + auftrag.Auftraggeber + " - nicht weitergeben", Rot))
                { Tausch.Meldung = "Das Auto gehört " + auftrag.Auftraggeber + ". Wenn du fertig bist: F8, \"In Arbeit\"."; return; }
            }
            else if (poolAktiv != null)
            {
                GUI.Label(new Rect(ix, knopfY - 52f, b, 46f),
                    "Pool-Auto - nur zum Fahren. Was du daran reparierst oder einbaust, ist bei der Rückgabe weg.", mittelUmbruch);
                if (bestaetigen == t.Schluessel) bestaetigen = Keine;
                if (Knopf(knopf, "Pool-Auto von " + poolAktiv.Besitzer + " - nicht weitergeben", Rot))
                { Tausch.Meldung = "Das Auto gehört " + poolAktiv.Besitzer + ". Nach der Strecke geht es von selbst zurück, sonst F8, Rennen, Pool."; return; }
            }
            else if (aktiv != null)
            {
                if (bestaetigen == t.Schluessel) bestaetigen = Keine;
                if (Knopf(knopf, "Leihgabe von " + aktiv.Verleiher + " - nicht weitergeben", Rot))
                { Tausch.Meldung = "Das Auto gehört " + aktiv.Verleiher + " (" + aktiv.Restzeit + "). Zurückgeben: F8, \"Leihen\"."; return; }
            }
            else if (t.IstAuto && !Tausch.Einstellungen.DarfAutos)
            {
                if (bestaetigen == t.Schluessel) bestaetigen = Keine;
                if (Knopf(knopf, "GESPERRT", Rot)) { Tausch.Meldung = "Autos weggeben ist für dich gesperrt."; return; }
            }
            else if (bestaetigen == t.Schluessel)
            {
                if (Knopf(new Rect(knopf.x, knopf.y, knopf.width - 130f, knopf.height),
                        versteigern ? "Ja, versteigern" : inDenPool ? "Ja, in den Pool" : verleihen ? "Ja, verleihen" : "Ja", Gruen) && !Tausch.Beschaeftigt)
                {
                    if (versteigern) Tausch.Versteigern(t, auktionSchritt);
                    else if (inDenPool) Tausch.PoolEinstellen(t);
                    else if (verleihen) Tausch.Verleihen(t, empfaenger, leihTage);
                    else if (anzahl > 1) Tausch.AnbietenMehrere(t.Gleiche.Take(anzahl).ToList(), empfaenger, preis);
                    else Tausch.Anbieten(t, empfaenger, preis);
                    bestaetigen = Keine; teileStand = 0f;
                }
                if (Knopf(new Rect(knopf.xMax - 120f, knopf.y, 120f, knopf.height), "Nein", Rot)) bestaetigen = Keine;
            }
            else if (versteigern)
            {
                // Drafts and running auctions both count toward the limit of 2.
                int laufend = Tausch.Auktionen.Auktionen.Count(a => a.Status == "entwurf" || a.Status == "laufend");
                if (!t.AufStellplatz) { if (Knopf(knopf, "Erst in die Werkstatt holen", Grau))
                    Tausch.Meldung = "Versteigern geht nur aus der Werkstatt: Dort rechnet das Spiel den Verkaufswert."; return; }
                if (laufend >= 2) { if (Knopf(knopf, "Schon 2 Auktionen laufen", Grau))
                    Tausch.Meldung = "Höchstens 2 Auktionen gleichzeitig - F8, Auktion."; return; }
                // Setting bestaetigen only arms the confirmation; the auction starts on "Ja" in a
                // later frame.
                if (Knopf(knopf, "Versteigern", Gruen)) { bestaetigen = t.Schluessel; geldBestaetigen = false;
                    Tausch.Meldung = t.Name + " versteigern (Bietschritt " + TauschInfo.Geld(auktionSchritt)
                        + ")? Das Auto geht weg; zurückziehen nur, bis die ersten Gebote kommen."; return; }
            }
            else if (inDenPool)
            {
                if (Knopf(knopf, "In den Pool stellen", Gruen))
                {
                    bestaetigen = t.Schluessel; geldBestaetigen = false;
                    string frage = " in den Pool stellen? Es geht zum Server; die Mitspieler fahren mit einer Kopie.",
                           wohin = t.AufStellplatz ? " Es kommt dafür zuerst ins Parkhaus." : "";
                    Tausch.Meldung = t.Name + frage + wohin;
                    return;
                }
            }
            else if (verleihen && empfaenger != "" && !Funktionen.Hat(empfaenger, "leihen"))
            {
                if (bestaetigen == t.Schluessel) bestaetigen = Keine;
                if (Knopf(knopf, empfaenger + " nutzt Leihen nicht", Grau))
                { Tausch.Meldung = empfaenger + " hat Leihen abgeschaltet - oben einen anderen Mitspieler wählen."; return; }
            }
            else if (verleihen)
            {
                // Wie beim Verkaufen: ohne Auswahl eines Mitspielers geht nichts.
                if (Knopf(knopf, empfaenger == "" ? "Verleihen - erst oben einen Mitspieler wählen"
                        : "Verleihen an " + empfaenger + " - " + FristName(leihTage), empfaenger == "" ? Grau : Gruen))
                {
                    if (empfaenger == "") { Tausch.Meldung = "In den Shop verleihen geht nicht - oben einen Mitspieler wählen."; return; }
                    bestaetigen = t.Schluessel; geldBestaetigen = false;
                    Tausch.Meldung = t.Name + " an " + empfaenger + " verleihen (" + FristName(leihTage) + " ab dem Annehmen)? Es bleibt deins: " + empfaenger
                        + " kann es nicht verkaufen oder weitergeben, und es kommt zurück."
                        + (t.AufStellplatz ? " Es kommt dafür zuerst ins Parkhaus." : "");
                    return;
                }
            }
            else if (Knopf(knopf, (anzahl > 1
                        ? (preis > 0 ? $"Verkaufen: {anzahl}x für je {TauschInfo.Geld(preis)}" : $"Verschenken: {anzahl}x")
                        : (preis > 0 ? "Verkaufen für " + TauschInfo.Geld(preis) : "Verschenken")) + (empfaenger == ""
                       ? " - in den Shop"
                       : " - an " + empfaenger), empfaenger == "" ? Gruen : Grau))
            {
                if (empfaenger == "") { if (Tausch.Beschaeftigt) return;
                    if (anzahl > 1) Tausch.AnbietenMehrere(t.Gleiche.Take(anzahl).ToList(), empfaenger, preis);
                    else Tausch.Anbieten(t, empfaenger, preis);
                    teileStand = 0f;
                }
                else { bestaetigen = t.Schluessel; geldBestaetigen = false;
                    string was = anzahl > 1 ? $"{anzahl}x {t.Name}" : t.Name,
                        je = anzahl > 1 ? "je " : "",
                        frage = empfaenger == ""
                            ? (preis > 0 ? was + " für " + je + TauschInfo.Geld(preis) + " in den Shop stellen?" : was + " gratis in den Shop stellen?")
                            : (preis > 0 ? was + " an " + empfaenger + " für " + je + TauschInfo.Geld(preis) + "?" : was + " an " + empfaenger + " verschenken?"),
                        wohin = t.AufStellplatz ? " Es kommt dafür zuerst ins Parkhaus." : "";
                    Tausch.Meldung = frage + wohin; }
            }
        }

        /// <summary>
        /// 7 and 1 get fixed names, while 0 and negative values mean until returned. Example: 14
        /// gives "14 Tage".
        /// </summary>
        private static string FristName(int tage)
        {
            switch (tage)
            {
                case 7: return "1 Woche";
                case 1: return "1 Tag";
                case 0: return "bis zurückgegeben";
                default: return tage > 0 ? $"{tage} Tage" : "bis zurückgegeben";
            }
        }

        /// <summary>
        /// Wie lange das Leihen gilt.
        /// </summary>
        private static void FristZeile(float x, float y)
        {
            GUI.Label(new Rect(x, y + 4f, 400f, 24f), "Frist (ab dem Annehmen):", mittel);
            // Buttons are 128 px apart. A period of 0 or less gets the short label, and choosing a
            // new period cancels a pending confirmation.
            for (int i = 0; i < LeihFristen.Length; i++)
            {
                int frist = LeihFristen[i];
                if (Knopf(new Rect(x + i * 128, y + 34f, 124f, 34f),
                      frist <= 0 ? "bis zurück" : FristName(frist), leihTage == frist ? Blau : Grau) && leihTage != frist)
                { leihTage = frist; bestaetigen = Keine; }
            }
        }

        /// <summary>
        /// Returns the first match: car on a slot, car in the car park, wheel size, group, several
        /// pieces, and otherwise just the condition.
        /// </summary>
        private static string Zusatz(TeilInfo t)
        {
            if (t.IstAuto && t.AufStellplatz) return Spiel.PlatzName(t.Stellplatz);
            if (t.IstAuto) return $"Parkhaus {t.Uid} - {t.Anzahl} Teile";
            if (t.Radmass != null) return $"{t.Radmass} - {t.Zustand * 100f:0}%";
            if (t.IstGruppe) return $"{t.Anzahl} Teile - {t.Zustand * 100f:0}%";
            if (t.Stueck > 1) return $"{t.Stueck} Stück - je {t.Zustand * 100f:0}%";
            return $"{t.Zustand * 100f:0}%";
        }

        /// <summary>
        /// Same row as the shelf price, but bound to the single-item price preis and its step
        /// method Preis, with "geschenkt" where the shelf passes "automatisch".
        /// </summary>
        private static void PreisZeile(float x, float y) { PreisZeile(x, y, preis, Preis, "geschenkt"); }
    }
}
