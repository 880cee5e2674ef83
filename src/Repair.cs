/*
 * Repairs the damaged parts of the player's inventory step by step, using the game's own
 * repair-bench window without opening it. Teile reads the defective items, first non-body and then
 * body, into ReparTeil records with name, condition, lock flag and bench price. Reparieren takes a
 * selection of those records and fetches each live item again by Uid. It then rolls repair steps
 * on the item until it is full or drops below Grenze, or until money, budget or MaxSchritte run
 * out. The bench window is cached in a static field, and all costs are booked as one sum before
 * the game is saved.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using MelonLoader;
using UnhollowerRuntimeLib;
using CMS.UI.Windows;
using CMS.UI.Logic;
using UnityEngine;

namespace CMS21_Multiplayer
{
    // Reparieren an der Werkbank des Spiels ("Reparieren F7"): alle defekten
    // Teile im Inventar werden so weit repariert, wie es geht.
    internal sealed class ReparTeil
    {
        /// <summary>
        /// Inventory UID that Reparieren uses to fetch the live item again, so the record's other
        /// fields are only a snapshot taken in Teile.
        /// </summary>
        public long Uid;
        public string Id;
        public string Name;
        public string Kategorie;
        public float Zustand;
        public bool Karosserie;
        public bool Gesperrt;   // abgeschlossen oder nicht das eigene Teil
        /// <summary>
        /// Bench price at read time, or -1 when the window was not found or its price call threw.
        /// </summary>
        public int Preis;
    }

    internal static class Reparatur
    {
        public const float Grenze = 0.15f;   // darunter repariert die Werkbank nicht
        /// <summary>
        /// Caps the while loop in Reparieren at 60 rolls per part, even if the part never reaches
        /// full condition.
        /// </summary>
        private const int MaxSchritte = 60;

        // Trefferchance in Prozent aus den Einstellungen, Standard 80.
        public static float Treffer
        {
            get
            {
                // Falls back to 80 when the settings or their Reparatur section are null.
                // Reparieren compares it with NextDouble() * 100, so 80 gives a hit on about four
                // of five non-instant rolls.
                return Tausch.Einstellungen?.Reparatur?.Treffer ?? 80f;
            }
        }

        private static RepairPartWindow werkbank;
        /// <summary>
        /// Once set, it stays set for the process, and DelleBeiTreffer no longer asks the window
        /// for the dent.
        /// </summary>
        private static bool infoKaputt;

        // Das Werkbank-Fenster des Spiels. Es wird per Unity gesucht, inaktive
        // Fenster eingeschlossen; genommen wird das erste aus einer gueltigen Szene.
        private static RepairPartWindow Werkbank()
        {
            try
            {
                // Reading the cached window can throw, so the check is wrapped. A throw or a null
                // gameObject clears the cache and starts a fresh search.
                if (werkbank != null && werkbank.gameObject != null) return werkbank;
            }
            catch (Exception) { }
            werkbank = null;
            try
            {
                // FindObjectsOfTypeAll also returns inactive objects and assets such as prefabs,
                // which have no valid scene and are dropped below.
                var alle = Resources.FindObjectsOfTypeAll(Il2CppType.Of<RepairPartWindow>());
                for (int i = 0; alle != null && i < alle.Length; i++)
                {
                    var g = alle[i]?.TryCast<RepairPartWindow>();
                    if (g != null && g.gameObject.scene.IsValid()) { werkbank = g; break; }
                }
            }
            catch (Exception e) { MelonLogger.Warning("Reparieren: Werkbank suchen - " + e.Message); }
            return werkbank;
        }

        public static bool WerkbankOffen()
        {
            try { var w = Werkbank(); return w != null && w.gameObject.activeInHierarchy; }
            catch (Exception) { return false; }
        }

        // Die Chance auf eine Sofortreparatur in Prozent, -1 wenn unbekannt.
        public static float Sofort()
        {
            try { return UnityEngine.Object.FindObjectOfType(Il2CppType.Of<UpgradeSystem>())?.TryCast<UpgradeSystem>()?.GetFixChance() ?? -1f; }
            catch (Exception) { return -1f; }
        }

        // Der Teilname wie das Spiel ihn auf der Werkbank zeigt.
        private static readonly Dictionary<string, string> namen = new Dictionary<string, string>();
        private static string Name(Item it)
        {
            // Cached by item ID, so all items of one type share one lookup. A fallback name is
            // cached too and is never refreshed.
            if (!namen.TryGetValue(it.ID, out string n))
            {
                try { n = it.GetLocalizedName(); } catch (Exception) { n = null; }
                // An empty or failed localized name falls back to Spiel.Teilname for the ID.
                namen[it.ID] = n = string.IsNullOrEmpty(n) ? Spiel.Teilname(it.ID) : n;
            }
            return n;
        }

        // Die defekten Teile des Inventars, erst ohne, dann mit Karosserie.
        public static List<ReparTeil> Teile()
        {
            var liste = new List<ReparTeil>();
            float start = Time.realtimeSinceStartup;
            try
            {
                var df = Spiel.Inventar();
                var si = Spiel.SpielInventar();
                var werkbank = Werkbank();
                // The first pass reads non-body items and the second reads body items, which fixes
                // the list order and sets Karosserie on each record.
                foreach (bool karosserie in new[] { false, true })
                {
                    var defekte = df?.GetItemsForRepairTable(karosserie);
                    for (int i = 0; defekte != null && i < defekte.Count; i++)
                    {
                        var it = defekte[i]?.BaseItem?.TryCast<Item>();
                        if (it == null) continue;
                        int preis = -1;
                        // A missing window or a throwing price call leaves -1, so one bad item
                        // does not abort the list.
                        try { if (werkbank != null) preis = werkbank.CalculateRepairPrice(it); } catch (Exception) { }
                        // Body items get the category Karosserie. A part is locked when its entry
                        // is locked or when AngKiste.FremdImInventar reports its UID.
                        liste.Add(new ReparTeil
                        {
                            Uid = it.UID, Id = it.ID, Name = Name(it),
                            Zustand = Spiel.Angezeigt(it),
                            Karosserie = karosserie,
                            Kategorie = karosserie ? "Karosserie" : Spiel.Kategorie("item", it.ID, si),
                            Gesperrt = defekte[i].IsLocked || AngKiste.FremdImInventar(it.UID),
                            Preis = preis
                        });
                    }
                }
            }
            catch (Exception e) { MelonLogger.Warning("Reparieren: Teile lesen - " + e.Message); }
            // Example: 72 ms exceeds 50 and is logged. After an exception, whatever was collected
            // so far is still returned.
            float ms = (Time.realtimeSinceStartup - start) * 1000f;
            if (ms > 50f)
                MelonLogger.Msg("Reparieren: " + liste.Count + " Teile gelesen in " + ms.ToString("0") + " ms");
            return liste;
        }

        // Die Delle, wenn der Wurf trifft.
        private static float DelleBeiTreffer(RepairPartWindow w, Item it)
        {
            float delle = it.Dent;
            // A dent of 0.999 or more counts as intact and returns 1 without asking the bench.
            if (delle >= 0.999f) return 1f;
            if (!infoKaputt)
            {
                // Switches the window to body mode, fills it with the item and reads
                // currentItemInfo; the finally restores the previous repair type even if
                // FillItemData throws.
                try
                {
                    // Die Werkbank fuellt ihren Satz im Karosseriemodus; daraus
                    // kommt die Delle bei Erfolg.
                    var vorherTyp = w.currentRepairType;
                    RepairPart.PartInfo satz;
                    try
                    {
                        w.currentRepairType = RepairType.Body;
                        w.FillItemData(it);
                        satz = w.currentItemInfo;
                    }
                    finally { w.currentRepairType = vorherTyp; }
                    // Accepted only if the value does not lower the dent and stays at or below 1,
                    // each within 0.001. For dent 0.40, values from 0.399 to 1.001 pass, while
                    // 0.35 is rejected.
                    if (satz.DentSuccessCondition >= delle - 0.001f
                        && satz.DentSuccessCondition <= 1.001f)
                        return satz.DentSuccessCondition;
                    MelonLogger.Warning("Reparieren: Werkbank lieferte Delle "
                        + satz.DentSuccessCondition.ToString("0.000") + " fuer " + it.ID + " ("
                        + delle.ToString("0.000") + ") - rechne selbst.");
                    infoKaputt = true;
                }
                catch (Exception e)
                {
                    MelonLogger.Warning("Reparieren: Delle von der Werkbank nicht lesbar - rechne selbst. " + e.Message);
                    infoKaputt = true;
                }
            }
            bool ignoriert;
            // Fallback: a fresh roll of CalculateSuccessCondition on the dent, with its instant
            // flag discarded.
            return w.CalculateSuccessCondition(wuerfel.Next(), delle, out ignoriert);
        }

        // Die Delle, wenn der Wurf daneben liegt.
        private static float DelleDaneben(RepairPartWindow w, Item it)
        {
            return w.CalculateFailCondition(it.Dent);
        }

        public sealed class Bericht
        {
            /// <summary>
            /// Schrott counts parts that dropped below Grenze during rolls, and Schritte is the sum
            /// of Sofort, Treffer and Daneben.
            /// </summary>
            public int Teile, Voll, Schrott, Schritte, Sofort, Treffer, Daneben;
            public int Kosten;
            public bool GeldAus, BudgetAus;
            public string Fehler;
        }

        private static readonly System.Random wuerfel = new System.Random();

        // Repariert die Auswahl je bis es reicht: bis das Teil wieder 100 % zeigt, das Teil unter 15 % faellt, das Geld nicht reicht, oder
        // die Obergrenze der Kosten erreicht ist. Jeder Schritt ist eine
        // Sofortreparatur, ein Treffer oder daneben.
        public static Bericht Reparieren(List<ReparTeil> auswahl, int obergrenze = int.MaxValue)
        {
            var r = new Bericht();
            var df = Spiel.Inventar();
            var werkbank = Werkbank();
            if (df == null) { r.Fehler = "Kein Inventar - das geht nur in der Werkstatt."; return r; }
            if (werkbank == null) { r.Fehler = "Die Werkbank des Spiels ist nicht zu finden - einmal an der Werkbank öffnen und schliessen, dann nochmals."; return r; }
            // These checks run before anything changes; each one returns a report with only Fehler
            // set.
            if (WerkbankOffen()) { r.Fehler = "Die Werkbank des Spiels ist offen - bitte erst schliessen."; return r; }

            // Money is read once, so every later limit is measured against this start value minus
            // what has been spent.
            float getr = Treffer;
            int geld = Spiel.Geld;
            MelonLogger.Msg("Reparieren: " + auswahl.Count + " Teile, Treffer "
                + getr + " %, Sofort " + Sofort() + " %, Geld " + geld);
            try
            {
                foreach (var t in auswahl)
                {
                    // The lock flag comes from the snapshot, while condition and dent are read
                    // from the live item; items no longer in the inventory are skipped.
                    if (t.Gesperrt) continue;   // abgeschlossen
                    var it = df.GetItem(t.Uid);
                    if (it == null) continue;
                    if (it.Condition < Grenze) continue;              // zu kaputt fuer die Werkbank
                    if (Spiel.Angezeigt(it) >= 0.999f) continue;      // schon voll
                    float davor = Spiel.Angezeigt(it);
                    bool hatteDelle = it.Dent < 0.999f;
                    // The part's cost and roll count join the report only after its loop ends.
                    int preise = 0, schrittz = 0;

                    while (Spiel.Angezeigt(it) < 0.999f && schrittz < MaxSchritte)
                    {
                        // Parts below Grenze were skipped above, so this only triggers after a
                        // miss has pushed the condition under it.
                        if (it.Condition < Grenze) { r.Schrott++; break; }      // die Werkbank nimmt nur bis 15 % an (siehe Grenze)
                        int preis = werkbank.CalculateRepairPrice(it);
                        // Counts earlier parts and this part's rolls so far. Example: money 1000,
                        // earlier parts 600, this part 300 and price 150 give 1000 - 600 - 300 =
                        // 100 < 150, so GeldAus is set before the roll.
                        if (geld - r.Kosten - preise < preis) { r.GeldAus = true; break; }
                        if (obergrenze - r.Kosten - preise < preis) { r.BudgetAus = true; break; }  // die Grenze des Anlasses, sie sinkt mit jedem Bauteil

                        // Ein Wurf der Werkbank: der Zustand bei Erfolg und ob sofort repariert ist.
                        float wurf = werkbank.CalculateSuccessCondition(wuerfel.Next(), it.Condition, out bool sofort);
                        // An instant repair sets 1 and clears a body dent, a hit takes the rolled
                        // condition, and a miss takes the bench's fail value from the current
                        // condition.
                        float neu;
                        float delle = it.Dent;
                        if (sofort)
                        {
                            neu = 1f;
                            if (t.Karosserie) delle = 1f;
                            r.Sofort++;
                        }
                        else if (wuerfel.NextDouble() * 100.0 < getr)
                        {
                            neu = wurf;
                            if (t.Karosserie) delle = DelleBeiTreffer(werkbank, it);
                            r.Treffer++;
                        }
                        else
                        {
                            neu = werkbank.CalculateFailCondition(it.Condition);
                            if (t.Karosserie) delle = DelleDaneben(werkbank, it);
                            r.Daneben++;
                        }
                        it.Condition = Mathf.Clamp01(neu);
                        // A dent of 0.001 or less is not written, and the item keeps its previous
                        // dent.
                        if (delle > 0.001f) it.Dent = Mathf.Clamp01(delle);
                        it.RepairAmount++;
                        preise += preis;
                        schrittz++;
                    }

                    // A part with no rolls is not counted; if money or budget stopped it, the
                    // remaining parts are skipped too.
                    if (schrittz == 0) { if (r.GeldAus || r.BudgetAus) break; continue; }
                    r.Teile++;
                    r.Schritte += schrittz;
                    r.Kosten += preise;
                    if (Spiel.Angezeigt(it) >= 0.999f) r.Voll++;
                    if (Lebenslauf.An) Akten.ReparaturF7(it.UID, it.ID, davor, it.Condition, preise, schrittz);
                    MelonLogger.Msg("Reparieren: " + it.ID + " " + (davor * 100f).ToString("0") + " -> "
                        + (Spiel.Angezeigt(it) * 100f).ToString("0") + " % in " + schrittz + " Schritten, " + preise + " CR"
                        + ((t.Karosserie && (it.Dent < 0.999f || hatteDelle))
                            ? " (Zustand " + (it.Condition * 100f).ToString("0") + ", Delle " + (it.Dent * 100f).ToString("0") + ")" : ""));
                    if (r.GeldAus || r.BudgetAus) break;
                }
            }
            catch (Exception e)
            {
                // The report keeps what was counted before the exception; the interrupted part's
                // cost is not in Kosten.
                r.Fehler = "Nach " + r.Teile + " Teilen abgebrochen: " + e.Message;
                MelonLogger.Warning("Reparieren: " + e);
            }

            if (r.Kosten > 0)
            {
                if (Lebenslauf.An) Akten.SelbstGebucht(-r.Kosten);
                Spiel.GeldBuchen(-r.Kosten, "dienstleistung", "Reparieren F7");
            }
            // A save is only tried after at least one repaired part, and a failed save appends its
            // note to Fehler.
            if (r.Teile > 0 && !Spiel.Speichern()) r.Fehler = r.Fehler + " Speichern ging nicht - bitte im Spiel speichern.";
            MelonLogger.Msg("Reparieren: " + r.Teile + " Teile, " + r.Voll + " auf 100 %, " + r.Schrott + " unter 15 %, " + r.Schritte + " Schritte "
                + "(" + r.Sofort + " sofort, " + r.Treffer + " Treffer, " + r.Daneben + " daneben), " + r.Kosten + " CR"
                + (r.GeldAus ? ", Geld reichte nicht" : "") + (r.BudgetAus ? ", Budget erreicht" : "") + (r.Fehler != null ? " - " + r.Fehler : ""));
            return r;
        }
    }
}
