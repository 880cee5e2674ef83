/*
 * Draws one car's part view with Unity's immediate-mode GUI. It shows the missing parts, then
 * numbered steps: fetch from storage, take back from your own shop, put on the shopping list or
 * buy at once, and put shopless parts on the wish list. Below the steps comes a paged grid of part
 * rows. A step button only stores the car model in a confirmation field, so the next frame shows a
 * yes/no prompt and the action runs only on yes. A purchase plan in kaufPlan is drawn by
 * KaufPlanZeigen and carried out by KaufPlanAusfuehren through KaufPlanKaufen. When F7 serves the
 * employee, inventory uids are snapshotted before a fetch or buy, and the new ones go to the
 * employee's chest afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CMS21_Multiplayer
{
    internal static partial class Oberflaeche
    {
        // Kaufplan: erst zeigen, dann kaufen
        private static float KaufPlanZeigen(float x, float y)
        {
            // Totals over the plan rows: game-shop pieces and prices, and market pieces counted by
            // their ids rather than by a stored amount.
            int spielStueck = kaufPlan.Sum(p => p.SpielStueck), spielPreis = kaufPlan.Sum(p => p.SpielPreis);
            int marktStueck = kaufPlan.Sum(p => p.MarktIds.Count), marktPreis = kaufPlan.Sum(p => p.MarktPreis);
            int marktGebraucht = kaufPlan.Sum(p => p.MarktGebraucht);
            // Rows with a Grund are the ones the mod cannot buy; the summary names at most three
            // of them and appends " ..." for more.
            List<PlanZeile> nicht = kaufPlan.Where(p => p.Grund != null).ToList();
            // geld - gesamt can go negative. Example: plan 1200, account 1000 gives "Konto danach"
            // of -200, the red style, and only a close button.
            int gesamt = spielPreis + marktPreis, geld = Spiel.Geld;

            // The player part is added only when market pieces exist, and the "gebraucht" note
            // only when some of them are used.
            string rechnung = $"Spiel-Shops: {spielStueck} Stk für {TauschInfo.Geld(spielPreis)}"
                + (marktStueck > 0 ? $"  -  Mitspieler: {marktStueck} Stk für {TauschInfo.Geld(marktPreis)}"
                    + (marktGebraucht > 0 ? $" ({marktGebraucht} gebraucht)" : "") : "");
            string summe = $"Zusammen {TauschInfo.Geld(gesamt)} - Konto danach {TauschInfo.Geld(geld - gesamt)}"
                + (nicht.Count > 0 ? $"  -  {nicht.Count} Sorten nicht: {string.Join(", ", nicht.Take(3).Select(p => p.Z.Name))}" + (nicht.Count > 3 ? " ..." : "") : "");
            // The bill line is drawn only if something can be bought; otherwise the "Nichts" text
            // below takes the same spot.
            if (spielStueck + marktStueck > 0)
                GUI.Label(new Rect(x + 10, y + 2, FensterBreite - 280, 24), rechnung, mittelKnapp);
            GUI.Label(new Rect(x + 10, y + 28f, FensterBreite - 280, 24), summe, gesamt > geld ? mittelRot : mittelKnapp);

            // The buttons sit in a 230-pixel block at the window's right edge, 20 pixels in.
            float bx = x + FensterBreite - 20 - 230;
            if (spielStueck + marktStueck == 0)
            {
                // Shows the reason of the first unbuyable row as an example.
                GUI.Label(new Rect(x + 10, y + 2, FensterBreite - 280, 24), $"Nichts, was der Mod kaufen kann - {nicht.Count} Sorten selbst im Spiel-Shop kaufen "
                    + $"({nicht.Select(p => p.Grund).FirstOrDefault()}).", mittelKnapp);
                if (Knopf(new Rect(bx, y + 8, 230, 34), "Schliessen", Grau))
                    kaufPlan = null;
            }
            else if (gesamt > geld)
            {
                // When the plan costs more than the account holds, no buy button is offered, only
                // closing.
                if (Knopf(new Rect(bx, y + 8, 230, 34), "Schliessen", Grau))
                    kaufPlan = null;
            }
            else
            {
                // Buying clears kaufPlan itself, so the prompt is gone in the next frame.
                if (Knopf(new Rect(bx, y + 8, 112, 34), "Ja, kaufen", Gruen))
                    KaufPlanAusfuehren();
                if (Knopf(new Rect(bx + 118, y + 8, 112, 34), "Nein", Rot))
                    kaufPlan = null;
            }
            // The plan block always uses 60 pixels of height, whichever branch was drawn.
            return y + 10 + 50;
        }

        private static void KaufPlanAusfuehren()
        {
            // The plan is moved to a local and the field cleared before buying, so the prompt
            // closes whatever the purchase reports.
            List<PlanZeile> plan = kaufPlan;
            kaufPlan = null;
            // A uid snapshot is taken only if F7 currently serves the employee; otherwise null,
            // and using with null disposes nothing.
            HashSet<long> vorher = F7FuerIhn ? AngKiste.InventarUids() : null;
            using (vorher != null ? AngKiste.FuerIhn() : null)
                Tausch.Meldung = KaufPlanKaufen(plan, out _, out _);
            // The hand-off to the chest runs after the using scope has ended.
            if (vorher != null)
                Tausch.Meldung += F7InKiste(vorher);
        }

        /// <summary>Hat F7 mit einem im Team ein Ziel?</summary>
        private static bool F7FuerIhn => f7FuerAngestellten && Funktionen.AddonAn("angestellte") && Tausch.Angestellter?.Angestellter != null;

        /// <summary>F7 zum Angestellten zugeschaltet: was dieser F7 eben geholt hat, gehört ihm (nicht Lager und Shop).</summary>
        private static string F7InKiste(HashSet<long> vor)
        {
            // Items gained since the snapshot are the difference. Example: before {1,2}, now
            // {1,2,5,7} gives {5,7}, and the message reads " 2 Stück gehören jetzt" plus the name.
            HashSet<long> neu = AngKiste.InventarUids();
            neu.ExceptWith(vor);
            int n = AngKiste.Aufnehmen(neu, "F7 für ihn");
            // Falls back to "ihn" if the employee is no longer known by then.
            string wer = Tausch.Angestellter?.Angestellter?.Name ?? "ihn";
            return n > 0 ? $" {n} Stück gehören jetzt {wer}." : "";
        }

        /// <summary>Wem F7 das Teil gibt - umschaltbar, solange der Angestellte im Team ist.</summary>
        private static float F7FuerZeile(float x, float y)
        {
            // Without the addon or an employee no row is drawn, and y comes back unchanged;
            // Fahrzeug compares y to see whether a row was used.
            AngestellterInfo ang = Funktionen.AddonAn("angestellte") ? Tausch.Angestellter?.Angestellter : null;
            if (ang == null)
                return y;
            GUI.Label(new Rect(x + 10, y + 6, 44, 24), "Für:", mittel);
            // Index 0 is "mich" and index 1 is the employee; a value below 0 is treated as no
            // click.
            int wahl = Umschalter(x + 48 + 6, y, 140, f7FuerAngestellten ? 1 : 0, f7FuerAngestellten ? Gelb : Blau, new[] { "mich", ang.Name });
            // Only a real change of target resets teileStand and the page.
            if (wahl >= 0 && (wahl == 1) != f7FuerAngestellten)
            {
                f7FuerAngestellten = wahl == 1;
                teileStand = 0;
                seite = 0;
            }
            GUI.Label(new Rect(x + 346, y + 6, FensterBreite - 346 - 20, 24), f7FuerAngestellten
                ? $"zählt die Kiste von {ang.Name} – Geholtes und hier Gekauftes gehört ihm (Spiel-Shop von Hand und Mitspieler: bei dir)"
                : "zählt dein Inventar – die Kiste von " + ang.Name + " bleibt aussen vor", mittelKnapp);
            return y + 36;
        }

        /// <summary>Die Zeilen mit Kaufort im Spiel je Shop kaufen, danach die vom Mitspieler auf den Einkaufsweg.</summary>
        private static string KaufPlanKaufen(List<PlanZeile> plan, out int bezahlt, out int marktStueck)
        {
            // bezahlt collects what each row cost so far.
            int spielStueck = 0;
            bezahlt = 0;
            List<string> nicht = new List<string>();
            foreach (PlanZeile p in plan.Where(p => p.SpielStueck > 0))
            {
                // Each row gets Spiel.Geld minus what earlier rows cost as its budget, because
                // money is only booked after the loop. Example: 1000 on the account and a first
                // row costing 700 leaves 300 for the second.
                int gegeben = Spiel.SpielKaufen(p.Z, p.SpielStueck, out string grund, false, Spiel.Geld - bezahlt);
                // A negative return means the row was not bought; grund says why.
                if (gegeben < 0)
                    nicht.Add(p.Z.Name + ": " + grund);
                else
                {
                    spielStueck += p.SpielStueck;
                    bezahlt += gegeben;
                    // Rows that came from the shopping list are taken off it by the bought amount.
                    if (p.VonListe)
                        Spiel.VonEinkaufsliste(p.Z, p.SpielStueck);
                }
            }
            // One booking for all game-shop rows together, with the piece count as its text.
            if (bezahlt > 0)
                Spiel.GeldBuchen(-bezahlt, "kauf_teil", $"{spielStueck} Teile");
            // Market ids of every row are sent as one batch, independent of how that row's
            // game-shop part went.
            List<string> ids = plan.SelectMany(p => p.MarktIds).ToList();
            // Market rows from the shopping list are taken off it when the request goes out; the
            // pieces themselves arrive later ("kommen gleich").
            foreach (PlanZeile p in plan.Where(p => p.MarktIds.Count > 0 && p.VonListe))
                Spiel.VonEinkaufsliste(p.Z, p.MarktIds.Count);
            if (ids.Count > 0)
                Tausch.MarktKaufenMehrere(ids);
            marktStueck = ids.Count;
            teileStand = 0;
            // The message lists at most two failure reasons; with none it ends in a period.
            return $"Spiel-Shops: {spielStueck} Stk für {TauschInfo.Geld(bezahlt)} gekauft"
                + (ids.Count > 0 ? $", {ids.Count} Stk von Mitspielern kommen gleich" : "")
                + (nicht.Count > 0 ? " - nicht: " + string.Join("; ", nicht.Take(2)) : ".");
        }

        private static void Fahrzeug(float x, float y, FahrzeugInfo auto, int zeilen, float zeigenAb = 10f)
        {
            // Pool-Auto: gekaufte Teile sind weg, wenn es zurück geht
            string modell = auto.Modell.Replace("|tuning", "");
            // Modell may carry "|tuning"; that suffix is stripped to compare with the pool car's
            // part id. The warning shows only for a pool car this player is driving ("unterwegs").
            if (Tausch.Pool.Autos.Any(p => p.Status == "unterwegs" && p.Fahrer == Tausch.Spielername && p.Auto?.TeilId == modell))
            {
                GUI.Label(new Rect(x + 10, y, FensterBreite - 20, 26), auto.Name + " ist ein Pool-Auto: Teile, die du jetzt einbaust, sind bei der Rückgabe weg.", mittelRot);
                y += 30;
            }
            // With nothing missing, only one line is drawn and no steps follow.
            if (auto.Fehlt.Count == 0)
            {
                GUI.Label(new Rect(x + 10, y + 40, 540, 28f), "An " + auto.Name + " ist alles montiert.", mittel);
                return;
            }

            MeinShopZuordnen(auto.Fehlt);
            // zeigen keeps rows where the inventory holds less than needed; the steps work on it,
            // the grid on anzeige.
            List<EinkaufInfo> zeigen = auto.Fehlt.Where(e => e.ImInventar < e.Menge).ToList();
            // Both lists are folded by WahlFalten; their counts label the toggle.
            List<EinkaufInfo> fehlend = WahlFalten(zeigen), alle = WahlFalten(auto.Fehlt);
            List<EinkaufInfo> anzeige = nurFehlende ? fehlend : alle;

            // Wahl offen (eine Zeile)
            string wahlSchluessel = offeneWahl != null && offeneWahl.StartsWith(auto.Modell + "|") ? offeneWahl.Substring(auto.Modell.Length + 1) : null;
            EinkaufInfo offenerKnopf = wahlSchluessel == null ? null : alle.FirstOrDefault(e => e.Wahlen != null && e.Gruppe == wahlSchluessel);
            // A stored group that no longer exists among the rows is dropped.
            if (wahlSchluessel != null && offenerKnopf == null)
                offeneWahl = null;
            if (offenerKnopf != null)
                anzeige = offenerKnopf.Wahlen;

            // "Zeigen"-Schalter
            float sx = x + zeigenAb;
            GUI.Label(new Rect(sx, y + 6, 66, 24), "Zeigen:", mittel);
            int wahl = Umschalter(sx + 66, y, 130, nurFehlende ? 0 : 1, Blau, new[] { $"Fehlende ({fehlend.Count})", $"Alle ({alle.Count})" });
            // Only a real switch changes the filter, and it resets to the first page.
            if (wahl >= 0 && (wahl == 0) != nurFehlende)
            {
                nurFehlende = wahl == 0;
                seite = 0;
            }

            // Summe der angezeigten Teile ohne Wahl
            int fehltStueck = 0, fehltPreis = 0;
            // Choice rows are left out of the piece and price sums; their price is shown per row
            // instead (see the final label).
            foreach (EinkaufInfo f in anzeige.Where(e => !e.Wahl))
            {
                fehltStueck += f.Menge;
                fehltPreis += f.Summe;
            }
            // kx is the right-hand area where the page controls are drawn later, at blaetternY.
            float kx = x + FensterBreite - 196;
            GUI.Label(new Rect(sx + 66 + 264 + 10, y + 6, kx - (sx + 66 + 264 + 10) - 6, 24),
                $"{anzeige.Count} Sorten, {fehltStueck} Stk", mittelKnapp);
            float blaetternY = y;
            y += 40;

            wunschAuto = auto.Name;
            fahrzeugJetzt = auto.Modell;
            bool tuning = auto.Modell.EndsWith("|tuning");
            bool katalog = Spiel.KatalogGelesen;
            // A row counts as shopless only once the catalogue is read and the row has no shop;
            // before that nothing is shopless.
            Func<EinkaufInfo, bool> keinShop = e => katalog && string.IsNullOrEmpty(e.Shop);

            float vorF7Y = y;
            // If the F7 row was drawn, the grid loses one row, but zeilen never drops below 1.
            y = F7FuerZeile(x, y);
            if (y > vorF7Y)
                zeilen = Mathf.Max(1, zeilen - 1);

            // Schritt 1: aus dem Lager
            List<EinkaufInfo> steht = zeigen.Where(e => e.ImLager > 0 && e.NochNoetig > 0).ToList();
            int aufGruppe = zeigen.Sum(e => e.LagerInGruppe);
            int imLager = steht.Sum(e => Math.Min(e.ImLager, e.NochNoetig));
            // Confirmation state holds the car model, so a prompt opened for one car does not show
            // on another.
            if (imLager > 0 && ausLagerBestaetigen == auto.Modell)
            {
                Schritt(x, y, 1, "Aus dem Lager", $"{imLager} Stk ins Inventar holen? Danach wird gespeichert.", true, null, Gruen);
                // 1 means yes, 0 means no; any other value means no answer yet and keeps the
                // prompt.
                int antw = JaNein(x, y);
                if (antw == 1)
                {
                    ausLagerBestaetigen = null;
                    HashSet<long> vorher = F7FuerIhn ? AngKiste.InventarUids() : null;
                    int menge;
                    string nicht;
                    using (vorher != null ? AngKiste.FuerIhn() : null) menge = Spiel.AusLager(steht, out nicht);
                    // A non-null nicht replaces the success text.
                    string meldung = nicht ?? $"{menge} Stück aus dem Lager ins Inventar geholt.";
                    meldung += vorher != null ? F7InKiste(vorher) : "";
                    Tausch.Meldung = meldung;
                    teileStand = 0;
                }
                else if (antw == 0)
                {
                    ausLagerBestaetigen = null;
                    Tausch.Meldung = "";
                }
            }
            else
            {
                int grenze = Konfig.LagerZustand;
                // unten counts pieces that stay behind for being under the condition limit. Per
                // row without HatMasse it is the lesser of the pieces under the limit and what is
                // still missing after storage and groups. Example: needed 4, storage 1, groups 0,
                // under limit 5 gives min(5, 3) = 3. It is 0 when the limit is 0 or less.
                int unten = grenze <= 0 ? 0 : zeigen.Where(e => !e.HatMasse).Sum(e => Math.Min(Spiel.LagerUnterGrenze(e.Id), Math.Max(0, e.NochNoetig - e.ImLager - e.LagerInGruppe)));
                string rest = imLager == 0
                    ? (aufGruppe > 0 || unten > 0 ? "" : "nichts davon liegt im Lager")
                    : $"{steht.Count} Sorten ({imLager} Stk) liegen im Lager"
                        + (Spiel.LagerFensterOffen(false) == true ? " - Lagerfenster des Spiels erst schliessen" : "");
                rest += aufGruppe > 0 ? (imLager > 0 ? " - " : "") + $"{aufGruppe} Stk stecken in Baugruppen im Lager: im Lagerfenster holen" : "";
                rest += unten > 0 ? (imLager > 0 || aufGruppe > 0 ? " - " : "") + $"{unten} Stk unter {grenze} % bleiben liegen" : "";
                // The step shows as active for storage, groups or pieces under the limit, but the
                // fetch button appears only when something can be fetched.
                if (Schritt(x, y, 1, "Aus dem Lager", rest, imLager > 0 || aufGruppe > 0 || unten > 0, imLager > 0 ? "Ins Inventar holen" : null, Gruen, 156))
                {
                    ausLagerBestaetigen = auto.Modell;
                    Tausch.Meldung = $"{imLager} Stück liegen im Lager - ins Inventar holen? Danach wird gespeichert.";
                }
                // Zustandsgrenze fürs Lager
                string knopf = grenze <= 0 ? "Zustand: alle" : grenze >= 100 ? "nur 100 %" : $"ab {grenze} %";
                if (Knopf(new Rect(x + FensterBreite - 20 - 230 - 156, y, 150, 30), knopf, grenze > 0 ? Gelb : Grau))
                {
                    // Cycles through the configured steps and wraps from the last to the first; a
                    // value not in the list gives IndexOf -1 and so jumps to the first.
                    int[] schritte = Konfig.LagerZustaende;
                    int wo = Array.IndexOf(schritte, grenze);
                    Konfig.LagerZustandSetzen(schritte[(wo + 1) % schritte.Length]);
                    teileStand = 0;
                    Tausch.Meldung = Konfig.LagerZustand <= 0 ? "Aus dem Lager: alle Teile, egal welcher Zustand."
                        : $"Aus dem Lager: nur Teile ab {Konfig.LagerZustand} % - schlechtere bleiben liegen und kommen auf die Liste.";
                }
            }
            y += 34;

            // Schritt 2: aus dem eigenen Shop
            List<EinkaufInfo> mein = zeigen.Where(e => e.MeinShopIds != null && e.MeinShopIds.Count > 0).ToList();
            if (mein.Count > 0)
            {
                // Distinct so an id shared by several rows is counted and fetched once.
                List<string> mine = mein.SelectMany(e => e.MeinShopIds).Distinct().ToList();
                if (ausShopBestaetigen == auto.Modell)
                {
                    Schritt(x, y, 2, "Aus deinem Shop", $"{mine.Count} Stk aus deinem Shop zurückholen?", true, null, Gelb);
                    int antw = JaNein(x, y);
                    // A yes acts only while Tausch is not busy; otherwise the prompt stays open
                    // for another click.
                    if (antw == 1 && !Tausch.Beschaeftigt)
                    {
                        ausShopBestaetigen = null;
                        Tausch.ZurueckholenMehrere(mine);
                        teileStand = 0;
                    }
                    else if (antw == 0)
                    {
                        ausShopBestaetigen = null;
                        Tausch.Meldung = "";
                    }
                }
                else if (Schritt(x, y, 2, "Aus deinem Shop", $"{mein.Count} Sorten ({mine.Count} Stk) bietest du selbst im Shop an", true, "Zurückholen", Gelb))
                {
                    ausShopBestaetigen = auto.Modell;
                    Tausch.Meldung = $"{mine.Count} Stück liegen in deinem Shop - zurück ins Inventar holen?";
                }
                y += 34;
                // This step takes a grid row only when it is shown.
                zeilen = Mathf.Max(1, zeilen - 1);
            }

            // Nummern der übrigen Schritte
            int i = mein.Count > 0 ? 3 : 2, w = i + 1;

            // Einkaufsliste
            List<EinkaufInfo> liste = zeigen.Where(e => !e.IstPlatz && !e.Wahl && e.ListenMenge > 0 && !keinShop(e)).ToList();
            // neu holds only rows not yet on the game's shopping list.
            List<EinkaufInfo> neu = liste.Where(e => !AufSpielListe(e)).ToList();
            int neuStueck = neu.Sum(e => e.ListenMenge);
            if (neu.Count > 0 && alleAufListeBestaetigen == auto.Modell)
            {
                Schritt(x, y, i, "Einkaufsliste", $"{neu.Count} Sorten ({neuStueck} Stk) eintragen?", true, null, Blau);
                int antw = JaNein(x, y);
                if (antw == 1)
                {
                    alleAufListeBestaetigen = null;
                    Tausch.Meldung = Spiel.AlleAufEinkaufsliste(neu);
                }
                else if (antw == 0)
                {
                    alleAufListeBestaetigen = null;
                }
            }
            else
            {
                // A stage or variant is open when some choice has a list amount but none of the
                // choices is on the game list yet.
                bool stufeOffen = zeigen.Any(e => e.Wahl && e.ListenMenge > 0) && !zeigen.Any(e => e.Wahl && AufSpielListe(e));
                string rest = liste.Count == 0
                    ? (stufeOffen ? "eine Stufe/Variante wählen: \"Liste\" in ihrer Zeile" : "nichts im Shop zu kaufen")
                    : neu.Count == 0 ? "steht auf der Einkaufsliste - jetzt im Shop kaufen"
                    : $"{neu.Count} Sorten ({neuStueck} Stk) im Shop kaufen"
                        + (imLager > 0 ? " - Lager zuerst" : "");
                if (stufeOffen && liste.Count > 0) rest += " - Stufe/Variante in ihrer Zeile wählen";
                // "Gleich kaufen" appears only with new rows and no plan open for this car; the
                // step then leaves 186 pixels for it.
                bool kaufen = neu.Count > 0 && !PlanFuer(auto.Modell);
                if (Schritt(x, y, i, "Einkaufsliste", rest, neu.Count > 0 || stufeOffen && liste.Count == 0,
                    neu.Count > 0 ? "Auf die Einkaufsliste" : null, Blau, kaufen ? 6 + 180 : 0))
                    alleAufListeBestaetigen = auto.Modell;
                if (kaufen && Knopf(new Rect(x + FensterBreite - 20 - 230 - 186, y, 180, 30), "Gleich kaufen ...", Gruen))
                {
                    // The plan covers only the new rows at their list amount; rows already on the
                    // list get a hint instead.
                    kaufPlan = KaufPlanMachen(neu.Select(e => (e, e.ListenMenge)).ToList(), false);
                    kaufPlanFuer = auto.Modell;
                    int nichtImShop = liste.Count - neu.Count;
                    if (nichtImShop > 0) Tausch.Meldung = $"{nichtImShop} Sorten stehen schon auf der Einkaufsliste - die kaufst du dort mit \"Alles kaufen\".";
                }
            }
            y += 34;

            // Wunschliste: was kein Shop führt, suchen Mitspieler
            List<EinkaufInfo> kein = tuning ? new List<EinkaufInfo>() : zeigen.Where(e => !e.IstPlatz && !e.Wahl && e.Da < e.Menge && keinShop(e)).ToList();
            // A null id is looked up as "".
            List<EinkaufInfo> wunschNeu = kein.Where(e => !meineWuensche.ContainsKey(e.Id ?? "")).ToList();
            if (kein.Count > 0 && Funktionen.An("regal"))
            {
                if (wunschNeu.Count > 0 && alleWunschBestaetigen == auto.Modell)
                {
                    Schritt(x, y, w, "Kein Shop", $"{wunschNeu.Count} Sorten auf die Wunschliste? Alle sehen sie.", true, null, Gruen);
                    int antw = JaNein(x, y);
                    if (antw == 1 && !Tausch.Beschaeftigt)
                    {
                        alleWunschBestaetigen = null;
                        // Each wish asks for Menge - Da pieces and names the car.
                        Tausch.WuenscheSetzen(wunschNeu.Select(e => WunschEintrag(e.Id, e.Name, e.Menge - e.Da, auto.Name)).ToList(),
                            $"{wunschNeu.Count} Sorten für {auto.Name} auf der Wunschliste - die Mitspieler sehen sie in F6 \"Gesucht\".");
                    }
                    else if (antw == 0)
                        alleWunschBestaetigen = null;
                }
                else if (Schritt(x, y, w, "Kein Shop", wunschNeu.Count == 0 ? $"{kein.Count} Sorten stehen auf der Wunschliste"
                    : $"{wunschNeu.Count} Sorten führt kein Shop - Mitspieler fragen", wunschNeu.Count > 0, "Auf die Wunschliste", Gruen))
                    alleWunschBestaetigen = auto.Modell;
                y += 34;
            }
            y += 6;

            // An open plan for this car sits between the steps and the grid and costs two grid
            // rows.
            if (PlanFuer(auto.Modell))
            {
                y = KaufPlanZeigen(x, y);
                zeilen = Mathf.Max(1, zeilen - 2);
            }

            if (offenerKnopf != null)
            {
                // Ids starting with "t_" are called stages, all others variants.
                bool stufe = offenerKnopf.Id != null && offenerKnopf.Id.StartsWith("t_");
                GUI.Label(new Rect(x + 10, y + 4, FensterBreite - 200, 26), offenerKnopf.Gruppe + ": eine " + (stufe ? "Stufe" : "Variante") + " wählen - \"Liste\" in ihrer Zeile", mittel);
                if (Knopf(new Rect(x + FensterBreite - 20 - 160, y, 160, 30), "Zurück", Grau))
                {
                    offeneWahl = null;
                    seite = 0;
                }
                y += 36;
                zeilen = Mathf.Max(1, zeilen - 1);
            }

            // The page controls use zeilen after every reduction above, so one page is exactly
            // zeilen * spalten rows.
            Blaettern(kx, blaetternY, anzeige.Count, zeilen * spalten);
            if (anzeige.Count == 0)
            {
                GUI.Label(new Rect(x + 10, y + 6, FensterBreite - 20, 28f),
                    tuning ? "Alle Tuningteile liegen im Inventar - einbauen oder aufwerten, dann weiter mit \"Alle Teile\"."
                    : "Alles, was fehlt, liegt im Inventar - jetzt einbauen.", mittel);
                return;
            }

            // Raster der Teile
            int n = 0;
            float sl = x, zl = y;
            // Example: zeilen 4, spalten 2, page 1 skips 8 rows and shows the next 8.
            foreach (EinkaufInfo e in anzeige.Skip(seite * zeilen * spalten).Take(zeilen * spalten))
            {
                // Stelle writes each cell's position into x and y; the starting corner is kept in
                // sl and zl.
                Stelle(n++, zeilen, sl, zl, out x, out y);
                Teilezeile(x, y, e, $"{e.Menge}x fehlt", false);
            }

            // Darunter: alles aus dem Shop und der Preis
            x = sl;
            // The footer goes below at most zeilen grid rows.
            y = zl + Mathf.Min(n, zeilen) * Zeile;
            // The button gets rows without a choice list, and with "Fehlende" only those still
            // short; it returns the width left for the price label.
            float frei = AlleAusShopKnopf(x, y,
                (nurFehlende ? anzeige.Where(e => e.Da < e.Menge) : anzeige)
                    .Where(e => e.Wahlen == null).ToList());
            // With a zero sum and choices shown, the price is only given per row.
            GUI.Label(new Rect(x + 10, y + 6, frei, 24), fehltPreis == 0 && anzeige.Any(e => e.Wahl)
                ? auto.Name + ": Preis je Stufe/Variante in ihrer Zeile."
                : auto.Name + ": höchstens " + TauschInfo.Geld(fehltPreis) + " (Listenpreis, der Shop zieht Rabatt ab).", mittelKnapp);
        }
    }
}
