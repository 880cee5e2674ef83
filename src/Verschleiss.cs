/*
 * Queues test-drive rounds per car in a tab-separated file and, while in the workshop, turns them
 * into condition loss on that car's parts. RundeGefahren adds rounds. Werkstatt reads the file at
 * most every five seconds, matches entries to workshop cars by model and plate, and passes each to
 * Anwenden. Anwenden sorts mounted parts into areas via Bereich, lets Treffer choose and size
 * hits, adds rare breakdowns, then removes the entry and saves, undoing every change if saving
 * fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelonLoader;
using UnityEngine;

namespace CMS21_Multiplayer;

/// <summary>
/// Nach Proberunden nutzen sich die Teile des Wagens in der Werkstatt ab. Je Bereich (Motor,
/// Getriebe, Abgas, Aufhaengung, Karosserie) gilt ein eigener Faktor aus den Einstellungen.
/// Dazu kann es selten eine Panne geben, bei der ein Teil auf 1 % faellt.
/// Offene Runden stehen in einer Datei, bis sie angewendet und gespeichert sind.
/// </summary>
internal static class Verschleiss
{
    // Bis der Abgleich die Einstellungen geladen hat, steht hier dieser leere Stand; so lange warten offene Runden.
    private static readonly VerschleissInfo Ungeladen = new();
    /// <summary>
    /// Replaced as a whole object; Werkstatt compares it by reference with Ungeladen, so only a
    /// newly assigned object ends the wait.
    /// </summary>
    public static volatile VerschleissInfo Stand = Ungeladen;
    private static readonly System.Random zufall = new();
    /// <summary>
    /// Set before the file checks, so a missing or empty file still costs only one look per five
    /// seconds.
    /// </summary>
    private static float naechsterVersuch;

    // Teile, an denen eine Panne bevorzugt ansetzt.
    private static readonly string[] Startteile = { "swieca", "akumulator", "pompa_1" };
    private const float Panne = 0.01f; // Zustand nach einer Panne: 1 %

    /// <summary>
    /// Checks run in order on the lowercased path and id and the first match wins, so a path with
    /// both "gearbox" and "exhaust" gives getriebe; anything unmatched is motor. Example: path
    /// "engine/exhaust_pipe/" gives abgas.
    /// </summary>
    internal static string Bereich(string pfad, string id)
    {
        var p = pfad.ToLowerInvariant();
        var i = (id ?? "").ToLowerInvariant();
        if (i.Contains("sprzegl") || i.Contains("gearbox") || i.StartsWith("lozyskodociskowe") || p.Contains("driveshaft") || p.Contains("gearbox"))
            return "getriebe";
        if (p.Contains("exhaust") || p.Contains("downpipe") || i.StartsWith("w_"))
            return "abgas";
        if (p.Contains("susp") || i.StartsWith("tire_") || i.StartsWith("rim"))
            return "aufhaengung";
        return "motor";
    }

    private static string Pfad => Path.Combine(MelonUtils.UserDataDirectory, "CMS21_Multiplayer_verschleiss.txt");

    /// <summary>Nach jeder Proberunde aufgerufen: merkt eine offene Runde fuer den Wagen vor.</summary>
    public static void RundeGefahren(string modell, string kennzeichen)
    {
        // The plate is half of the key Werkstatt matches on, so rounds without one are not
        // recorded.
        if (!Stand.An || string.IsNullOrEmpty(kennzeichen)) return;
        var offen = Lesen();
        var schluessel = kennzeichen + "\t" + modell;
        // The whole file is re-read and rewritten per round, so counts survive a restart; a new
        // car starts at 1.
        offen[schluessel] = offen.TryGetValue(schluessel, out var n) ? n + 1 : 1;
        Schreiben(offen);
        MelonLogger.Msg($"Verschleiss: {modell} ({kennzeichen}) hat {offen[schluessel]} Runde(n) offen.");
    }

    private static Dictionary<string, int> Lesen()
    {
        var offen = new Dictionary<string, int>();
        try
        {
            if (File.Exists(Pfad))
                foreach (var zeile in File.ReadAllLines(Pfad))
                {
                    var d = zeile.Split('\t');
                    // Lines without exactly three fields or with a non-numeric count are skipped;
                    // a later duplicate key overwrites an earlier one.
                    if (d.Length == 3 && int.TryParse(d[2], out int n)) offen[d[0] + "\t" + d[1]] = n;
                }
        }
        catch (Exception e) { MelonLogger.Warning("Verschleiss lesen: " + e.Message); }
        return offen;
    }

    private static void Schreiben(Dictionary<string, int> offen)
    {
        // Entries at zero or below are left out, so removing a key drops the car from the file.
        try { File.WriteAllLines(Pfad, offen.Where(p => p.Value > 0).Select(p => p.Key + "\t" + p.Value)); }
        catch (Exception e) { MelonLogger.Warning("Verschleiss schreiben: " + e.Message); }
    }

    /// <summary>In der Werkstatt alle fuenf Sekunden: offene Proberunden abnutzen.</summary>
    public static void Werkstatt()
    {
        if (Stand == Ungeladen || Time.unscaledTime < naechsterVersuch) return;
        naechsterVersuch = Time.unscaledTime + 5f;
        if (!File.Exists(Pfad)) return;
        var offen = Lesen();
        if (offen.Count == 0) return;
        var autos = Spiel.WerkstattAutos();
        // Iterates a copy because Anwenden removes or re-adds the current key in offen.
        foreach (var eintrag in offen.ToList())
        {
            var teile = eintrag.Key.Split('\t');
            var kennzeichen = teile[0];
            var modell = teile[1];
            var auto = autos.FirstOrDefault(a => a.Id == modell && a.Kennzeichen == kennzeichen);
            if (auto == null) continue;
            // A failing car is logged and the rest still get their turn.
            try { Anwenden(auto, eintrag.Value, offen, eintrag.Key); }
            catch (Exception e) { MelonLogger.Warning($"Verschleiss {modell}: {e.Message}"); }
        }
    }

    /// <summary>
    /// Each round picks n distinct parts (Stand.Treffer clamped to 1..count), each losing pro times
    /// 0.5–1.5, so the average loss per part per round equals faktor. Example: 10 parts, faktor
    /// 0.02, Treffer 4 gives pro 0.05; each picked part loses 0.025–0.075, about 0.2 in total. No
    /// factor, or one at or below 0, means no hits.
    /// </summary>
    private static Dictionary<T, float> Treffer<T>(List<T> teile, string bereich, int runden)
    {
        // Pro Runde trifft es eine zufaellige Auswahl der Teile, jeweils mit 50 - 150 % des Anteils.
        var treffer = new Dictionary<T, float>();
        if (teile.Count == 0 || Stand.Faktoren == null || !Stand.Faktoren.TryGetValue(bereich, out var faktor) || faktor <= 0f)
            return treffer;
        var n = Mathf.Clamp(Stand.Treffer, 1, teile.Count);
        var pro = faktor * teile.Count / n;
        for (int i = 0; i < runden; i++)
            foreach (var teil in teile.OrderBy(_ => zufall.Next()).Take(n))
                treffer[teil] = (treffer.TryGetValue(teil, out var a) ? a : 0f) + pro * (float)(0.5 + zufall.NextDouble());
        return treffer;
    }

    private static void Anwenden(TeilInfo auto, int runden, Dictionary<string, int> offen, string schluessel)
    {
        // Teile des Wagens nach Wurzelobjekt sammeln. Steht das Modell mehrfach in der Werkstatt,
        // ist die Zuordnung nicht eindeutig und es wird spaeter erneut versucht.
        var wurzeln = new Dictionary<int, List<PartScript>>();
        foreach (var o in Resources.FindObjectsOfTypeAll(UnhollowerRuntimeLib.Il2CppType.Of<PartScript>()))
        {
            var p = o?.TryCast<PartScript>();
            if (p == null) continue;
            if (!p.gameObject.scene.IsValid() || p.transform.root.name != auto.Id) continue;
            var wurzel = p.transform.root.gameObject.GetInstanceID();
            if (!wurzeln.ContainsKey(wurzel)) wurzeln[wurzel] = new List<PartScript>();
            wurzeln[wurzel].Add(p);
        }
        // Zero roots, such as an unloaded car, also end here and keep the entry for later.
        if (wurzeln.Count != 1)
        {
            MelonLogger.Msg($"Verschleiss: {auto.Id} {wurzeln.Count}x in der Werkstatt - nicht eindeutig, spaeter.");
            return;
        }
        // If no CarLoader on the car's spot loads this model, carLoader stays null and the body
        // gets neither wear nor breakdowns.
        var carLoader = (GameObject.FindObjectsOfType(UnhollowerRuntimeLib.Il2CppType.Of<CarLoader>()))
            .Select(o => o.TryCast<CarLoader>()).FirstOrDefault(c => c != null && c.placeNo == auto.Stellplatz && c.carToLoad == auto.Id);
        var teile = wurzeln.Values.First();
        var bereiche = new Dictionary<string, List<PartScript>>();
        foreach (var p in teile)
        {
            if (p.IsUnmounted || p.Condition <= 0f) continue; // rausgeschraubte Teile nutzen nichts ab
            var pfad = "";
            // Walks up to the root, leaving out the root's name; e.g. part "block" under "engine"
            // gives "engine/block/".
            for (Transform t = p.transform; t != null && t.parent != null; t = t.parent) pfad = t.name + "/" + pfad;
            var b = Bereich(pfad, p.id);
            if (!bereiche.ContainsKey(b)) bereiche[b] = new List<PartScript>();
            bereiche[b].Add(p);
        }
        var karosserie = new List<CarPart>();
        for (int i = 0; carLoader?.carParts != null && i < carLoader.carParts.Count; i++)
        {
            var c = carLoader.carParts[i];
            if (c != null && !c.Unmounted && c.Condition > 0f) karosserie.Add(c);
        }

        // Old values in change order; a part worn and then broken appears twice, which is why the
        // rollback runs backwards.
        var alt = new List<KeyValuePair<PartScript, float>>();
        var altK = new List<KeyValuePair<CarPart, float>>();
        string schwaechstes = null;
        // Start value above full condition, so the first hit becomes the weakest.
        float niedrigsterWert = 2f;

        foreach (var bereich in bereiche)
            foreach (var treffer in Treffer(bereich.Value, bereich.Key, runden))
            {
                var p = treffer.Key;
                alt.Add(new KeyValuePair<PartScript, float>(p, p.Condition));
                p.SetCondition(Mathf.Max(0f, p.Condition - treffer.Value), false);
                if (p.Condition < niedrigsterWert) { niedrigsterWert = p.Condition; schwaechstes = Spiel.Teilname(p.id); }
            }
        foreach (var treffer in Treffer(karosserie, "karosserie", runden))
        {
            var p = treffer.Key;
            altK.Add(new KeyValuePair<CarPart, float>(p, p.Condition));
            carLoader.SetCondition(p, Mathf.Max(0f, p.Condition - treffer.Value));
            // Aussehen der Karosserie nachziehen.
            try { carLoader.UpdateCarBodyPart(p); } catch (Exception) { }
            if (p.Condition < niedrigsterWert) { niedrigsterWert = p.Condition; schwaechstes = "Karosserie " + p.name; }
        }

        // Counted before breakdowns, so breakdowns alone are logged but raise no notification.
        var gesamt = alt.Count + altK.Count;
        var pannen = new List<string>();

        var pannenTeile = new HashSet<PartScript>();
        var rest = bereiche.Values.SelectMany(l => l).ToList();
        for (int i = 0; Stand.PanneRunden > 0 && i < runden; i++)
        {
            // Each round breaks something with probability 1/PanneRunden, e.g. 20 gives 5 %.
            if (zufall.NextDouble() >= 1.0 / Stand.PanneRunden) continue;
            var kritisch = rest.Where(p => Startteile.Any(s => (p.id ?? "").StartsWith(s)) && p.Condition > Panne).ToList();
            // With probability PanneStart a preferred part above 1 % breaks; otherwise, or when
            // none qualifies, one is picked uniformly from all mechanical and body parts above 1
            // %.
            if (kritisch.Count > 0 && zufall.NextDouble() < Stand.PanneStart)
            {
                var p = kritisch[zufall.Next(kritisch.Count)];
                alt.Add(new KeyValuePair<PartScript, float>(p, p.Condition));
                p.SetCondition(Panne, false);
                pannen.Add(p.id);
                pannenTeile.Add(p);
                continue;
            }
            var teileAlle = rest.Where(p => p.Condition > Panne).ToList();
            var karosseriePannen = karosserie.Where(c => c.Condition > Panne).ToList();
            // With both lists empty this gives 0 and neither branch runs.
            var idx = zufall.Next(teileAlle.Count + karosseriePannen.Count);
            if (idx < teileAlle.Count)
            {
                var p = teileAlle[idx];
                alt.Add(new KeyValuePair<PartScript, float>(p, p.Condition));
                p.SetCondition(Panne, false);
                pannen.Add(p.id);
                pannenTeile.Add(p);
            }
            else if (karosseriePannen.Count > 0)
            {
                var c = karosseriePannen[idx - teileAlle.Count];
                altK.Add(new KeyValuePair<CarPart, float>(c, c.Condition));
                carLoader.SetCondition(c, Panne);
                try { carLoader.UpdateCarBodyPart(c); } catch (Exception) { }
                pannen.Add("Karosserie " + c.name);
            }
        }

        if (alt.Count + altK.Count == 0)
        {
            offen.Remove(schluessel);
            Schreiben(offen);
            return;
        }
        // Erst austragen, dann speichern; geht das Speichern schief, wird alles zurueckgenommen.
        offen.Remove(schluessel);
        Schreiben(offen);
        if (!Spiel.Speichern())
        {
            for (int i = alt.Count - 1; i >= 0; i--) alt[i].Key.SetCondition(alt[i].Value, false);
            for (int i = altK.Count - 1; i >= 0; i--)
            {
                carLoader.SetCondition(altK[i].Key, altK[i].Value);
                try { carLoader.UpdateCarBodyPart(altK[i].Key); } catch (Exception) { }
            }
            // The same count goes back, so a later pass rolls fresh wear.
            offen[schluessel] = runden;
            Schreiben(offen);
            MelonLogger.Warning($"Verschleiss {auto.Id}: Speichern ging nicht - zurueckgenommen, spaeter nochmals.");
            return;
        }
        foreach (var eintrag in alt) MelonLogger.Msg($"Verschleiss: {eintrag.Key.id} {eintrag.Value * 100:0} % -> {eintrag.Key.Condition * 100:0} %");
        foreach (var eintrag in altK) MelonLogger.Msg($"Verschleiss: Karosserie {eintrag.Key.name} {eintrag.Value * 100:0} % -> {eintrag.Key.Condition * 100:0} %");
        foreach (var p in pannen) MelonLogger.Msg($"Verschleiss: Panne {auto.Id} ({auto.Kennzeichen}): {p} auf 1 % (ohne Meldung)");
        if (gesamt == 0) return;
        // Schwaechstes der bevorzugten Pannenteile, sofern es nicht gerade selbst eine Panne hatte.
        var schwaechstesStartteil = teile.Where(p => !p.IsUnmounted && !pannenTeile.Contains(p) && Startteile.Any(s => (p.id ?? "").StartsWith(s))).OrderBy(p => p.Condition).FirstOrDefault();
        // Warns about the weakest preferred part not broken in this pass when it is below 30 %,
        // otherwise names the part that wear left lowest.
        var meldung = $"{auto.Name}, {runden} Rd.: {gesamt} Teil{(gesamt > 1 ? "e" : "")} abgenutzt - " +
            (schwaechstesStartteil != null && schwaechstesStartteil.Condition < 0.3f ? $"Achtung, {Spiel.Teilname(schwaechstesStartteil.id)} nur noch {schwaechstesStartteil.Condition * 100:0} %" : $"am schwächsten {schwaechstes} {niedrigsterWert * 100:0} %");
        Spiel.Hinweis("Verschleiss", meldung);
    }

    private static string BereichName(string b) => b switch
    {
        "motor" => "Motor", "getriebe" => "Getriebe", "aufhaengung" => "Aufhaengung", "abgas" => "Abgas", _ => "Karosserie",
    };
}
