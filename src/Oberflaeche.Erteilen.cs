/*
 * Draws, once per GUI frame, the panels for repair jobs and cases: the job a player is working on,
 * handing out a repair job for one of their own cars, the jobs they handed out, and the list of
 * cases. Each panel reads the current lists from Tausch, draws labels and buttons with Unity's
 * immediate-mode GUI, and needs two clicks for every action. The first click stores a key in the
 * shared auftragBestaetigen field and writes a prompt to Tausch.Meldung. The "Ja" click calls the
 * Tausch action only while Tausch.Beschaeftigt is false, then clears the key. Because one field
 * holds the key, only one confirmation can be pending at a time across all panels.
 */
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace CMS21_Multiplayer
{
    internal static partial class Oberflaeche
    {
        private static void InArbeitRahmen(float rx, float ry, AuftragInfo a)
        {
            float x = rx + 12f, w = 516f, y = inhaltUnten - 50;
            string stand = auftragStatus.TryGetValue(a.Status, out string s) ? s : a.Status;
            AuftragKopf(rx, ry, a, stand + " - fuer " + a.Auftraggeber, "Lohn: " + PreisOderNichts(a.Preis));

            // The car counts as here when the job's AutoBei names the local player; the rest of
            // the method branches on this flag.
            bool auto = a.AutoBei == Tausch.Spielername;
            string stockt = null;
            // stockt stays null unless the job has a transfer id and Tausch.Stockt holds a message
            // for it; a non-null value is what unlocks the early give-up button below.
            if (a.AutoTausch != null) Tausch.Stockt.TryGetValue(a.AutoTausch, out stockt);
            // Looks for the local part whose job link carries this job's id, and only when the car
            // is here, so wo is null both for a car still on its way and for one that cannot be
            // matched.
            TeilInfo wo = auto ? teile.FirstOrDefault(t => Tausch.AuftragsAuto(t)?.Id == a.Id) : null;
            // Wo das Auto gerade steht, damit der Spieler weiß, wo er es holen muss.
            string unterwegs = a.Status != "in_arbeit" ? null : wo != null ? "Das Auto steht bei dir: " + Kurzort(wo) + "." : auto ? "Das Auto ist bei dir - wo, erkennt der Mod nicht (Auftrag ohne Kennzeichen)." : stockt ?? "Das Auto ist unterwegs zu dir ...";
            // Red text is used only while the transfer is stuck and the car has not yet arrived;
            // every other status line uses the normal style.
            if (unterwegs != null) GUI.Label(new Rect(x, y - 32, w, 26), unterwegs, stockt != null && !auto ? mittelRot : mittel);
            Rect knopf = new Rect(x, y, w, 40);

            // Giving up before the car arrives uses the bare job id as the confirmation key, and
            // the button only appears once the transfer is reported as stuck.
            if (a.Status == "in_arbeit" && !auto && a.DarfJetzt("aufgeben"))
            {
                if (auftragBestaetigen == a.Id)
                {
                    // While Tausch is busy the click does nothing and the key stays set, so the
                    // player can simply click again later.
                    if (Knopf(new Rect(knopf.x, knopf.y, knopf.width - 130, knopf.height), "Ja, aufgeben", Gruen) && !Tausch.Beschaeftigt) { Tausch.AuftragAufgebenOhneAuto(a.Id); auftragBestaetigen = null; }
                    // Returning right after "Nein" skips the rest of the pane for this frame.
                    if (Knopf(new Rect(knopf.xMax - 120f, knopf.y, 120f, knopf.height), "Nein", Rot)) { auftragBestaetigen = null; return; }
                }
                else if (stockt != null && Knopf(knopf, "Aufgeben", Grau)) { auftragBestaetigen = a.Id; Tausch.Meldung = "Auftrag aufgeben? Das Auto und der Lohn gehen an " + a.Auftraggeber + " zurück."; return; }
            }
            else
            {
                // A non-empty Schritt means a return is already running, so every button is hidden
                // until it ends.
                if (!string.IsNullOrEmpty(a.Schritt)) { GUI.Label(new Rect(x, y + 8, w, 26), "Wird gerade zurückgegeben ...", mittel); return; }
                // The "fertig:" and "aufgeben:" prefixes keep the two confirmations for the same
                // job apart inside the single shared key.
                if (a.Status == "in_arbeit" && auto && wo != null)
                {
                    Rect links = new Rect(knopf.x, knopf.y, knopf.width - 130, knopf.height), rechts = new Rect(knopf.xMax - 120f, knopf.y, 120f, knopf.height);
                    if (auftragBestaetigen == "fertig:" + a.Id)
                    {
                        // Sends the car back marked as finished with no complaint text; the owner
                        // pays only on acceptance, as the prompt below tells the player.
                        if (Knopf(links, "Ja, fertig", Gruen) && !Tausch.Beschaeftigt) { Tausch.AuftragAutoZurueck(a, "fertig", null); auftragBestaetigen = null; }
                        if (Knopf(rechts, "Nein", Rot)) { auftragBestaetigen = null; return; }
                    }
                    else if (auftragBestaetigen == "aufgeben:" + a.Id)
                    {
                        if (Knopf(links, "Ja, aufgeben", Gruen) && !Tausch.Beschaeftigt) { Tausch.AuftragAutoZurueck(a, "aufgeben", null); auftragBestaetigen = null; }
                        if (Knopf(rechts, "Nein", Rot)) { auftragBestaetigen = null; return; }
                    }
                    else
                    {
                        if (Knopf(links, "Fertig melden", Gruen))
                        {
                            auftragBestaetigen = "fertig:" + a.Id;
                            Tausch.Meldung = a.Autoname + " fertig? Es geht an " + a.Auftraggeber + " zurück. Den Lohn gibt es, wenn er abnimmt - reklamiert er, kommt es zurück zu dir.";
                        }
                        if (Knopf(rechts, "Aufgeben", Grau))
                        {
                            auftragBestaetigen = "aufgeben:" + a.Id;
                            Tausch.Meldung = "Auftrag aufgeben? " + a.Autoname + " geht im jetzigen Zustand an " + a.Auftraggeber + " zurück, den Lohn bekommt er wieder.";
                            return;
                        }
                    }
                }
                else if (a.Status == "in_arbeit" && auto) GUI.Label(new Rect(x, y + 8, w, 26), "Auto nicht gefunden - steht es im Parkhaus oder in der Werkstatt?", mittelRot);
                else if (a.Status == "zur_abnahme") GUI.Label(new Rect(x, y + 8, w, 26), a.Auftraggeber + " prüft das Auto.", mittel);
                else if (a.Status == "aufgeloest") GUI.Label(new Rect(x, y + 8, w, 26), a.Entfernen ? "Vom Verwalter aufgelöst - das Auto geht zurück ..." : "Vom Verwalter aufgelöst.", mittel);
                else GUI.Label(new Rect(x, y + 8, w, 26), "Erledigt.", mittel);
            }
        }

        /// <summary>
        /// Returns the first of the player's own jobs that is still running; any status other than
        /// these four, such as "aufgeloest", does not block issuing a new one.
        /// </summary>
        private static AuftragInfo LaufenderAuftrag() =>
            Tausch.Auftraege.Meine.FirstOrDefault(a => a.Status == "entwurf" || a.Status == "offen" || a.Status == "in_arbeit" || a.Status == "zur_abnahme");

        /// <summary>
        /// Flow for issuing a job: only inside the workshop, only without a running job, then a
        /// paged list of eligible cars with the chosen car's pane beside it or, in one column, in
        /// place of it.
        /// </summary>
        private static void Erteilen(float x, float y)
        {
            if (!Spiel.InWerkstatt) { GUI.Label(new Rect(x + 10, y, 540, 28), "Das geht nur in der Werkstatt.", mittel); return; }
            AuftragInfo schon = LaufenderAuftrag();
            if (schon != null)
            {
                // The status is looked up with the indexer here rather than with TryGetValue, so
                // each of the four running statuses has to be a key of auftragStatus.
                GUI.Label(new Rect(x + 10, y, FensterBreite - 20, 52), "Du hast schon einen laufenden Auftrag (" + schon.Autoname + ", " + auftragStatus[schon.Status] + "). Mehr als einen gleichzeitig gibt es nicht - er steht unter \"Meine\".", mittelUmbruchHell);
                return;
            }
            // A car is eligible only if it is a car and is not already tied to a job, a loan or
            // the pool.
            List<TeilInfo> moeglich = teile.Where(t => t.IstAuto && Tausch.AuftragsAuto(t) == null && Tausch.LeihAuto(t) == null && Tausch.PoolAuto(t) == null).ToList();
            if (moeglich.Count == 0) { GUI.Label(new Rect(x + 10, y, FensterBreite - 20, 52), "Du hast kein eigenes Auto im Parkhaus oder vor der Werkstatt. Kundenautos lassen sich nicht vergeben.", mittelUmbruchHell); return; }
            TeilInfo wahl = moeglich.FirstOrDefault(t => t.Schluessel == erteilenAuswahl);
            // If the remembered car has left the eligible list, the selection and any pending
            // confirmation are dropped.
            if (wahl == null && erteilenAuswahl != Keine) { erteilenAuswahl = Keine; auftragBestaetigen = null; }

            bool neben = spalten > 1;
            // Rows that fit between the list top (y + 40) and inhaltUnten at 34 pixels each, never
            // fewer than 3; for example, inhaltUnten 600 and y 100 give (600 - 140) / 34 = 13.5,
            // so 13 rows.
            int zeilen = Mathf.Max(3, (int)((inhaltUnten - (y + 40)) / 34));
            // In a single column a chosen car replaces the list, and "Zurück" clears the choice to
            // bring the list back.
            if (!neben && wahl != null)
            {
                if (Knopf(new Rect(x + 10, y, 160, 34), "< Zurück", Grau)) { erteilenAuswahl = Keine; auftragBestaetigen = null; }
                ErteilenRahmen(x + 10, y + 40, wahl);
                return;
            }
            Blaettern(x + 280, y, moeglich.Count, zeilen);
            GUI.Label(new Rect(x + 10, y + 6, 260, 24), "Welches Auto?", mittel);
            y += 40;
            // y0Rahmen keeps the top of the first row so the side pane lines up with it.
            y0Rahmen = y;
            // Ceiling division for the page count: 7 cars at 3 rows give (7 + 2) / 3 = 3 pages.
            // The page is then clamped when the list has shrunk.
            int seiten = Mathf.Max(1, (moeglich.Count + zeilen - 1) / zeilen);
            if (seite >= seiten) seite = seiten - 1;
            foreach (TeilInfo t in moeglich.Skip(seite * zeilen).Take(zeilen))
            {
                bool gewaehlt = t.Schluessel == erteilenAuswahl;
                // Choosing a different car clears the tasks, the price and the confirmation, and
                // resets inhaltVon so ErteilenRahmen reloads the car's data; clicking the car
                // already chosen changes nothing.
                if (Knopf(new Rect(x + 10, y, 540, 31), "", gewaehlt ? Blau : Grau) && !gewaehlt) { erteilenAuswahl = t.Schluessel; auftragBestaetigen = null; aufgabenGewaehlt.Clear(); preis = 0; inhaltVon = Keine; }
                MarkeIn(new Rect(x + 12, y + 1, 56, 29), "car", t.Id);
                GUI.Label(new Rect(x + 76, y + 5, 300, 24), t.Name, mittelKnapp);
                GUI.Label(new Rect(x + 380, y + 5, 165, 24), Kurzinfo(t), mittel);
                y += 34;
            }
            if (neben)
            {
                // The side pane starts 560 pixels right of x, just past the 540-pixel rows plus a
                // margin.
                float rx = x + 560;
                if (wahl != null)
                {
                    ErteilenRahmen(rx, y0Rahmen, wahl);
                }
                else
                {
                    RahmenHintergrund(rx, y0Rahmen);
                    GUI.Label(new Rect(rx + 12, y0Rahmen + 12, 516, 76), "Links das Auto anklicken, das repariert werden soll.\nEs geht mit dem Lohn zum Server, bis jemand den Auftrag annimmt.", mittelUmbruchHell);
                }
            }
        }

        /// <summary>
        /// Pane for issuing a job for car t: picture and name, which teammates can load the car,
        /// car details, a task grid, the price row and one action button whose label names the
        /// first blocking condition.
        /// </summary>
        private static void ErteilenRahmen(float rx, float ry, TeilInfo t)
        {
            RahmenHintergrund(rx, ry);
            float x = rx + 12, w = 516;
            // The layout is computed upward from the bottom; with inhaltUnten 700 the button is at
            // 650, the price row at 564 and the task box at 564 - 142 = 422.
            float unten = inhaltUnten - 50;
            float aktionY = unten - 86;
            float kastenY = aktionY - 108 - 34;
            MarkeIn(new Rect(x, ry + 10, 150, 80), "car", t.Id);
            GUI.Label(new Rect(x + 164, ry + 10, w - 164, 28), t.Name, gross);
            GUI.Label(new Rect(x + 164, ry + 38, w - 164, 24), Zusatz(t), mittel);
            // Car details and teammate capabilities are reloaded when the car changes or after 5
            // seconds of unscaled time. A null value in wer means the teammate can load the car, a
            // string is the reason they cannot, and "unbekannt" stands for an unknown Stufe.
            if (inhaltVon != t.Schluessel || Time.unscaledTime - inhaltStand > 5) { inhaltVon = t.Schluessel; inhaltStand = Time.unscaledTime; angaben = Spiel.AutoAngaben(t); wer = Tausch.Faehigkeiten.Select(f => new KeyValuePair<string, string>(f.Name, f.Stufe is int s ? Spiel.AutoLadbarFuer(t.Id, t.Config, s, f.Autos) : "unbekannt")).ToList(); }
            float ty = ry + 100;
            // Welche Mitspieler das machen koennen.
            var kann = new List<string>(); var nicht = new List<string>(); int unbekannt = 0;
            // Splits the teammates into those who can and those who cannot, counting the ones
            // whose ability is unknown.
            foreach (KeyValuePair<string, string> f in wer)
            {
                if (f.Value == null) kann.Add(f.Key);
                else { nicht.Add(f.Key + " (" + f.Value + ")"); if (f.Value == "unbekannt") unbekannt++; }
            }
            // Unknown teammates count as possible, so the job is blocked only when nobody is known
            // to be able and nobody is unknown.
            bool niemand = kann.Count == 0 && unbekannt == 0;
            GUI.Label(new Rect(x, ty, 140, 24), "Machbar für", mittel);
            GUI.Label(new Rect(x + 140, ty, w - 140, 24), kann.Count > 0 ? string.Join(", ", kann) : "niemand", kann.Count > 0 ? mittel : mittelRot);
            ty += 26;
            if (nicht.Count > 0) { GUI.Label(new Rect(x, ty, 140, 24), "Nicht", mittel); GUI.Label(new Rect(x + 140, ty, w - 140, 46), string.Join(", ", nicht), mittelUmbruch); ty += 50; }
            foreach (KeyValuePair<string, string> a in angaben)
            {
                // Details stop before they would run into the task box, so a long list is cut
                // rather than overlapping it.
                if (ty + 24 > kastenY) break;
                GUI.Label(new Rect(x, ty, 140, 24), a.Key, mittel);
                GUI.Label(new Rect(x + 140, ty, w - 140, 24), a.Value, mittelKnapp);
                ty += 26;
            }
            GUI.Label(new Rect(x, kastenY, w, 24), "Was soll gemacht werden?", mittel);
            float aw = (w - 8) / 3f;
            // Three-column grid: column i % 3, row i / 3, 36 pixels per row; with w 516 each
            // button is (516 - 8) / 3, about 169 pixels wide.
            for (int i = 0; i < AufgabenNamen.Length; i++)
            {
                string schl = AufgabenNamen[i][0];
                bool an = aufgabenGewaehlt.Contains(schl);
                if (Knopf(new Rect(x + (i % 3) * (aw + 4), kastenY + 26 + (i / 3) * 36, aw, 32), AufgabenNamen[i][1], an ? Blau : Grau))
                {
                    if (an) aufgabenGewaehlt.Remove(schl); else aufgabenGewaehlt.Add(schl);
                    // Toggling a task cancels a pending confirmation, so what was confirmed is
                    // always the task set that gets sent.
                    auftragBestaetigen = null;
                }
            }

            PreisZeile(rx - 10, aktionY);
            Rect knopf = new Rect(x, unten, w, 40);
            string frage = "neu:" + t.Schluessel;
            // The checks run in order and the first one that fails decides the button; the
            // confirmation step is reached only when nobody is blocked, at least one task is
            // chosen, giving money is allowed and the money suffices.
            if (niemand)
            {
                if (Knopf(knopf, "Kann gerade niemand machen", Rot)) Tausch.Meldung = "Keiner deiner Mitspieler kann dieses Auto laden - nimm ein anderes.";
            }
            else if (aufgabenGewaehlt.Count == 0)
            {
                if (Knopf(knopf, "Erst Aufgaben wählen", Grau)) Tausch.Meldung = "Mindestens eine Aufgabe anklicken.";
            }
            else if (preis > 0 && !Tausch.Einstellungen.DarfGeld)
            {
                if (Knopf(knopf, "GESPERRT", Rot)) Tausch.Meldung = "Geld weggeben ist für dich gesperrt - Auftrag ohne Lohn geht.";
            }
            else if (preis > Spiel.Geld)
            {
                if (Knopf(knopf, "Zu wenig Geld (" + TauschInfo.Geld(preis) + ")", Rot)) Tausch.Meldung = "Du hast " + TauschInfo.Geld(Spiel.Geld) + ".";
            }
            else if (auftragBestaetigen == frage)
            {
                if (Knopf(new Rect(knopf.x, knopf.y, knopf.width - 130, knopf.height), "Ja", Gruen) && !Tausch.Beschaeftigt)
                {
                    // Tasks are sent in the order of AufgabenNamen, not in the order they were
                    // clicked.
                    List<string> gewaehlt = AufgabenNamen.Select(n => n[0]).Where(aufgabenGewaehlt.Contains).ToList();
                    Tausch.AuftragErteilen(t, preis, gewaehlt, "");
                    auftragBestaetigen = null;
                    teileStand = 0;
                }
                if (Knopf(new Rect(knopf.xMax - 120f, knopf.y, 120f, knopf.height), "Nein", Rot)) { auftragBestaetigen = null; return; }
            }
            else if (Knopf(knopf, preis > 0 ? "Auftrag erteilen - " + TauschInfo.Geld(preis) + " Lohn" : "Auftrag erteilen - ohne Lohn", Gruen))
            {
                auftragBestaetigen = frage;
                // The prompt adds the parking note only when the car stands on a parking spot.
                Tausch.Meldung = t.Name + " aufs Brett stellen? Das Auto" + (preis > 0 ? " und " + TauschInfo.Geld(preis) : "") + " gehen zum Server, bis du abnimmst oder zurückziehst." + (t.AufStellplatz ? " Es kommt dafür zuerst ins Parkhaus." : "");
            }
        }

        /// <summary>
        /// List of jobs the player issued, with the status text on the right and MeineRahmen as the
        /// detail pane; the selection is kept in meineAuswahl by reference.
        /// </summary>
        private static void MeineAuftraege(float x, float y)
        {
            AuftragsListe(x, y, Tausch.Auftraege.Meine, ref meineAuswahl,
                a => auftragStatus.TryGetValue(a.Status, out string s) ? s : a.Status, MeineRahmen,
                "Du hast keinen Auftrag erteilt. Das geht unter \"Erteilen\".", "Links einen Auftrag anklicken.");
        }

        /// <summary>
        /// Detail pane for a job the player issued; which actions appear is decided by DarfJetzt,
        /// with withdrawing checked before accepting.
        /// </summary>
        private static void MeineRahmen(float rx, float ry, AuftragInfo a)
        {
            float x = rx + 12, w = 516, y = inhaltUnten - 50;
            string stand = auftragStatus.TryGetValue(a.Status, out string s) ? s : a.Status;
            // Shows who has the car while it is being worked on, and who repaired it in the later
            // statuses; without a repairer only the status is shown.
            string stand2 = a.Reparierer == null ? stand : a.Status == "in_arbeit" ? stand + " - bei " + a.Reparierer : stand + " - repariert von " + a.Reparierer;
            AuftragKopf(rx, ry, a, stand2, "Lohn: " + PreisOderNichts(a.Preis));
            Rect knopf = new Rect(x, y, w, 40);
            if (a.DarfJetzt("zurueckziehen"))
            {
                if (auftragBestaetigen == a.Id)
                {
                    if (Knopf(new Rect(knopf.x, knopf.y, knopf.width - 130, knopf.height), "Ja, zurückziehen", Gruen) && !Tausch.Beschaeftigt) { Tausch.AuftragZurueckziehen(a.Id); auftragBestaetigen = null; }
                    if (Knopf(new Rect(knopf.xMax - 120f, knopf.y, 120f, knopf.height), "Nein", Rot)) { auftragBestaetigen = null; return; }
                }
                else if (Knopf(knopf, "Zurückziehen", Grau)) { auftragBestaetigen = a.Id; Tausch.Meldung = a.Autoname + " vom Brett nehmen? Auto" + (a.Preis > 0 ? " und Lohn" : "") + " kommen zu dir zurück."; }
            }
            else if (a.DarfJetzt("abnehmen"))
            {
                Rect links = new Rect(knopf.x, knopf.y, knopf.width - 130, knopf.height), rechts = new Rect(knopf.xMax - 120f, knopf.y, 120f, knopf.height);
                // Complaint mode: the player marks the tasks that were not done before sending the
                // car back.
                if (reklamierenBei == a.Id)
                {
                    // The choices are the job's tasks plus SonstEtwas; a job without a task list
                    // offers only SonstEtwas.
                    List<string> moegl = (a.Aufgaben ?? new List<string>()).Concat(new[] { SonstEtwas }).ToList();
                    // Rows are rounded up and the grid is drawn upward from the buttons; 4 choices
                    // give 2 rows, so listeY = y - 8 - 72.
                    int zeilen = (moegl.Count + 2) / 3;
                    float aw = (w - 8) / 3f;
                    float listeY = y - 8 - zeilen * 36;
                    GUI.Label(new Rect(x, listeY - 26, w, 24), "Was ist nicht erledigt?", mittel);
                    for (int i = 0; i < moegl.Count; i++)
                    {
                        string schl = moegl[i];
                        bool an = reklamiert.Contains(schl);
                        string ent = schl == SonstEtwas ? "Sonst etwas" : AufgabenText(new List<string> { schl });
                        if (Knopf(new Rect(x + (i % 3) * (aw + 4), listeY + (i / 3) * 36, aw, 32), ent, an ? Blau : Grau))
                        {
                            if (an) reklamiert.Remove(schl); else reklamiert.Add(schl);
                        }
                    }
                    // Sending back works only with at least one item marked; the reason text is
                    // built from the marks and the choice list, and both are cleared afterwards.
                    if (Knopf(links, "Zurückschicken", reklamiert.Count > 0 ? Gruen : Grau) && reklamiert.Count > 0 && !Tausch.Beschaeftigt) { Tausch.AuftragAutoZurueck(a, "reklamieren", ReklamationsGrund(moegl)); reklamierenBei = null; reklamiert.Clear(); }
                    if (Knopf(rechts, "Abbrechen", Rot)) { reklamierenBei = null; reklamiert.Clear(); return; }
                }
                else if (auftragBestaetigen == "abnehmen:" + a.Id)
                {
                    if (Knopf(links, "Ja, abnehmen", Gruen) && !Tausch.Beschaeftigt) { Tausch.AuftragAbnehmen(a.Id); auftragBestaetigen = null; }
                    if (Knopf(rechts, "Nein", Rot)) { auftragBestaetigen = null; return; }
                }
                else
                {
                    GUI.Label(new Rect(x, y - 32, w, 26), "Dein Auto ist zurück - schau es dir im Spiel an.", mittel);
                    if (Knopf(links, a.Preis > 0 ? "Abnehmen - " + TauschInfo.Geld(a.Preis) + " an " + a.Reparierer : "Abnehmen", Gruen))
                    {
                        auftragBestaetigen = "abnehmen:" + a.Id;
                        Tausch.Meldung = "Zufrieden mit " + a.Reparierer + "s Arbeit?" + (a.Preis > 0 ? " Dann bekommt er " + TauschInfo.Geld(a.Preis) + "." : "");
                    }
                    // Entering complaint mode clears earlier marks and any pending accept
                    // confirmation.
                    if (Knopf(rechts, "Reklamieren", Grau)) { reklamierenBei = a.Id; reklamiert.Clear(); auftragBestaetigen = null; return; }
                }
            }
            else GUI.Label(new Rect(x, y + 8, w, 26), a.Status == "entwurf" ? "Wird gerade abgegeben ..." : !string.IsNullOrEmpty(a.Schritt) ? "Wird gerade zurückgeschickt ..." : a.Status == "in_arbeit" ? a.Reparierer + " arbeitet daran." : a.Status == "zur_abnahme" ? "Dein Auto ist unterwegs zu dir ..." : "Erledigt.", mittel);
        }

        /// <summary>
        /// Case list built from Tausch.Faelle; each entry is cast back to FallInfo for the
        /// right-hand text and the detail pane.
        /// </summary>
        private static void Faelle(float x, float y)
        {
            FaelleInfo f = Tausch.Faelle;
            // Was gerade dran ist zuerst, dann die offenen, dann die übrigen angenommenen, dann die Einreichungen.
            List<AuftragInfo> alle = f.Angenommen.Where(a => a.Status == "in_arbeit").Cast<AuftragInfo>()
                .Concat(f.Brett.Cast<AuftragInfo>()).Concat(f.Angenommen.Where(a => a.Status != "in_arbeit").Cast<AuftragInfo>()).Concat(f.Meine.Cast<AuftragInfo>()).ToList();
            AuftragsListe(x, y, alle, ref fallAuswahl, a => FallRechts((FallInfo)a),
                (rx, ry, a) => FallRahmen(rx, ry, (FallInfo)a),
                "Gerade gibt es keinen Fall. Fälle reichst du im Webportal ein (Reiter Autodoktoren).", "Links einen Fall anklicken.");
        }

        /// <summary>
        /// Right-hand list text: for your own cases, who is working on it or the status; for open
        /// cases, the reward; otherwise the status.
        /// </summary>
        private static string FallRechts(FallInfo a)
        {
            string stand = fallStatus.TryGetValue(a.Status, out string s) ? s : a.Status;
            if (a.Rolle == "einreicher") return a.Status == "in_arbeit" ? "bei " + a.Loeser : "mein Fall, " + stand;
            if (a.Status == "offen") return a.Lohn > 0 ? TauschInfo.Geld(a.Lohn) : "ohne Lohn";
            return stand;
        }

        /// <summary>
        /// Detail pane for a case: picture, model, submitter, condition, reward, the customer's
        /// description, a hint that depends on status and role, and at most one action.
        /// </summary>
        private static void FallRahmen(float rx, float ry, FallInfo a)
        {
            RahmenHintergrund(rx, ry);
            float x = rx + 12, w = 516, y = inhaltUnten - 50;
            MarkeIn(new Rect(x, ry + 10, 150, 80), "car", a.CarFile);
            GUI.Label(new Rect(x + 164, ry + 10, w - 164, 28), a.Modell, gross);
            GUI.Label(new Rect(x + 164, ry + 38, w - 164, 24), "Fall von " + a.Einreicher, mittel);
            // Zustand is a fraction shown as a percentage; 0.734 is rounded to 73 %.
            GUI.Label(new Rect(x + 164, ry + 62, w - 164, 24), $"Zustand {Mathf.RoundToInt(a.Zustand * 100)} % - Lohn {(a.Lohn > 0 ? TauschInfo.Geld(a.Lohn) : "keiner")}", mittel);
            float ty = ry + 100;
            GUI.Label(new Rect(x, ty, w, 24), "Der Kunde sagt:", mittel);
            GUI.Label(new Rect(x, ty + 26, w, 96), a.Beschreibung, mittelUmbruch);
            ty += 126;
            string stand = fallStatus.TryGetValue(a.Status, out string s) ? s : a.Status;
            // The hint depends on the status and on the player's role in the case: solver, open or
            // submitter.
            string was = a.Status == "in_arbeit" && a.Rolle == "loeser"
                ? "Der Fall steht in der Auftragsliste des Spiels. Annehmen, Fehler suchen, reparieren und das Auto abgeben - der Mod prüft dann, ob alle defekten Teile behoben sind (ab 90 %)."
                : a.Status == "offen" && a.Rolle == "offen" ? "Annehmen: Der Fall kommt als Kundenauftrag in die Auftragsliste des Spiels. Welche Teile defekt sind, findest du selbst heraus. Zum Lohn des Spiels kommt der Lohn oben dazu, wenn alles behoben ist."
                : a.Status == "bestanden" ? a.Rolle == "loeser" ? "Gelöst - alle defekten Teile behoben." : a.Loeser + " hat den Fall gelöst."
                : a.Status == "nicht_bestanden" ? $"Nicht bestanden - noch {a.NochDefekt} Teil(e) defekt."
                : a.Rolle == "einreicher" ? a.Status == "in_arbeit" ? a.Loeser + " arbeitet daran." : "Stand: " + stand + ". Zurückziehen geht im Webportal."
                : "Stand: " + stand;
            GUI.Label(new Rect(x, ty, w, 72), was, mittelUmbruch);

            Rect knopf = new Rect(x, y, w, 40);
            // Accepting and giving up a case share one confirmation branch, and the key's prefix
            // decides which Tausch call is made.
            if (auftragBestaetigen == "fallannehmen:" + a.Id || auftragBestaetigen == "fallaufgeben:" + a.Id)
            {
                bool annehmen = auftragBestaetigen.StartsWith("fallannehmen");
                if (Knopf(new Rect(knopf.x, knopf.y, knopf.width - 130, 40), annehmen ? "Ja, annehmen" : "Ja, aufgeben", Gruen) && !Tausch.Beschaeftigt) { if (annehmen) Tausch.FallAnnehmen(a); else Tausch.FallAufgeben(a); auftragBestaetigen = null; }
                if (Knopf(new Rect(knopf.xMax - 120f, knopf.y, 120f, 40), "Nein", Rot)) { auftragBestaetigen = null; return; }
            }
            else if (a.Status == "offen" && a.Rolle == "offen")
            {
                if (Knopf(knopf, "Annehmen", Gruen)) { auftragBestaetigen = "fallannehmen:" + a.Id; Tausch.Meldung = "Fall " + a.Modell + " von " + a.Einreicher + " annehmen? Du kannst nur einen Fall gleichzeitig lösen."; }
            }
            else if (a.Status == "in_arbeit" && a.Rolle == "loeser")
            {
                if (Knopf(knopf, "Aufgeben", Grau)) { auftragBestaetigen = "fallaufgeben:" + a.Id; Tausch.Meldung = "Fall aufgeben? Er kommt wieder aufs Brett. Hast du ihn im Spiel schon angenommen, brich den Auftrag dort ab."; }
            }
        }

        /// <summary>
        /// Falls back to the raw status when leiheStatus has no text for it.
        /// </summary>
        private static string LeiheStatusText(LeiheInfo l) => leiheStatus.TryGetValue(l.Status, out string s) ? s : l.Status;
        /// <summary>
        /// A loan counts as running in the draft, offered and lent states.
        /// </summary>
        private static bool Laeuft(LeiheInfo l) => l.Status == "entwurf" || l.Status == "angeboten" || l.Status == "verliehen";
        /// <summary>
        /// Counts running loans on both sides: cars borrowed and cars lent out.
        /// </summary>
        private static int LeihenOffen() => Tausch.Leihen.Geliehen.Count(Laeuft) + Tausch.Leihen.Verliehen.Count(Laeuft);
    }
}
