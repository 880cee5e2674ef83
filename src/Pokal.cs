/*
 * Fetches the per-track trophy list from the server and keeps it in Halter, keyed by track. For
 * each trophy whose round id differs from the one last recorded locally, it shows a notification
 * on the main thread. Halter also decides how many cups the local player holds, so Laden must have
 * run before Werkstatt or Aufstellen can show anything. One local key=value file stores both the
 * last announced round per player and track and the spot where the player's cup stands. Each Lesen
 * and Setzen call rereads that whole file under a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MelonLoader;
using UnityEngine;

namespace CMS21_Multiplayer
{
    // Der Pokal fuer die Rekorde auf den Rennstrecken: die Server-Liste der Trophaeen wird abgeholt,
    // neue Halter und Rekorde werden gemeldet, und wer einen Pokal haelt, kann ihn in der Werkstatt aufstellen.
    internal static class Pokal
    {
        // Die Halter, vom Server geholt: Strecke -> Trophaee (volatile: der Abruf laeuft im Task-Thread,
        // gelesen wird im Spielhauptthread).
        public static volatile Dictionary<string, TrophaeeInfo> Halter = new Dictionary<string, TrophaeeInfo>();

        /// <summary>
        /// Serializes access to the key=value file. Setzen reads all entries, changes one and
        /// rewrites the file. Melden (after an await in Laden) and Aufstellen can both reach it,
        /// and without the lock one write could drop the other's entry.
        /// </summary>
        private static readonly object sperre = new object();

        /// <summary>
        /// Returns null both for a null track and for a track the server did not list, so callers
        /// need no separate checks.
        /// </summary>
        public static TrophaeeInfo Von(string strecke) => strecke != null && Halter.TryGetValue(strecke, out var t) ? t : null;
        /// <summary>
        /// Ownership is a plain name comparison with the local player name. While that name is
        /// empty, no trophy counts as held, so no cup is built.
        /// </summary>
        private static bool Meiner(TrophaeeInfo t) => t != null && !string.IsNullOrEmpty(Tausch.Spielername) && t.Spieler == Tausch.Spielername;
        public static bool IchHalteIhn(string strecke) => Meiner(Von(strecke));
        /// <summary>
        /// Counts held trophies over all tracks. This number is how many cups Bauen places side by
        /// side.
        /// </summary>
        private static int MeineAnzahl() => Halter.Values.Count(Meiner);

        /// <summary>
        /// Replaces Halter with a freshly built dictionary instead of filling the old one, so the
        /// main thread never sees a half-built map. It then announces each trophy one after another
        /// in list order.
        /// </summary>
        public static async Task Laden(string token)
        {
            List<TrophaeeInfo> liste;
            try
            {
                liste = await Api.Trophaeen(token) ?? new List<TrophaeeInfo>();
            }
            catch (ApiFehler f) when (f.Status == 404)
            {
                // A 404 means no list. Halter keeps its previous contents and no warning is
                // logged.
                return;
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Pokal: " + ex.Message);
                return;
            }
            // Entries without a track are dropped because they cannot serve as dictionary keys.
            Halter = liste.Where(t => t.Strecke != null).ToDictionary(t => t.Strecke);
            foreach (var t in liste) await Melden(t);
        }

        private static async Task Melden(TrophaeeInfo t)
        {
            var mein = Tausch.Spielername;
            // Nothing is announced before the local player name is known, because the "seen" key
            // and the wording depend on it.
            if (string.IsNullOrEmpty(mein) || t.Strecke == null) return;
            // 'gesehen.<Spieler>.<Strecke>' merkt sich die zuletzt gemeldete Runde
            var key = "gesehen."+mein+"."+t.Strecke;
            var gesehen = Lesen(key);
            // For Race_track_1 only, a value stored under the per-player key without a track also
            // counts as already seen.
            if (gesehen == null && t.Strecke == "Race_track_1")
                gesehen = Lesen("gesehen."+mein);
            // Compared as invariant text, so RundeId 42 matches a stored "42" and the trophy is
            // not announced again.
            if (gesehen == t.RundeId.ToString(System.Globalization.CultureInfo.InvariantCulture)) return;
            // The round is stored before the notification is shown, so it counts as announced even
            // if showing it fails.
            Setzen(key, t.RundeId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            var du = t.Spieler == mein ? "Du" : t.Spieler;   // 'Spieler' ist der Name des GEWINNERS
            var kurs = string.IsNullOrEmpty(t.StreckenName) ? (t.Strecke == "Race_track_1" ? "Rennstrecke" : t.Strecke) : t.StreckenName;
            var zeit = t.IstVMax ? $"{t.Kmh} km/h" : Rennstrecke.Zeit(t.ZeitMs);
            var inhalt = kurs + ": " + t.Autoname + ", " + zeit;
            string titel;
            // There are three cases. If nothing was seen yet or there is no previous holder, only
            // the current holder is named. If the previous holder is the same player, it is an
            // improved record and the old time or speed is appended. Otherwise the cup changed
            // hands and the loser is named.
            if (gesehen == null || t.Vorher == null)
                titel = t.Spieler == mein ? "Du hältst den Pokal" : t.Spieler + " hält den Pokal";
            else if (t.Vorher.Spieler == t.Spieler)
            {
                titel = du + " " + (t.Spieler == mein ? "verbesserst" : "verbessert") + " den Rundenrekord";
                inhalt += " (vorher " + (t.IstVMax ? t.Vorher.Kmh + " km/h" : Rennstrecke.Zeit(t.Vorher.ZeitMs)) + ")";
            }
            else
            {
                titel = t.Spieler == mein ? "Der Pokal gehört dir!" : "Der Pokal wandert zu " + t.Spieler;
                inhalt += t.Vorher.Spieler == mein ? " - du bist ihn los" : " - " + t.Vorher.Spieler + " ist ihn los";
            }
            // Der eigene Pokal steht noch nirgends: sagen, wo man ihn aufstellt
            if (t.Spieler == mein && Platz(mein) == null)
                inhalt += ". Aufstellen: F8 > Rennen";
            MelonLogger.Msg($"Pokal {t.Strecke}: {t.Spieler} {zeit} (Nr. {t.RundeId})");
            // Spiel.Hinweis is marshalled to the game's main thread. The int result only satisfies
            // AufHaupt's signature.
            await Mod.AufHaupt<int>(() =>
            {
                Spiel.Hinweis(titel, inhalt);
                return 0;
            });
        }

        // ---- Pokal in der Werkstatt aufstellen ---------------------------------------------------------
        // Platz "x;y;z;yaw" lebt lokal unter UserData\CMS21_Multiplayer_pokal.txt (Zeile KENNUNG=wert).

        static GameObject objekt;          // der zusammengebaute Pokal (nur lokal)
        /// <summary>
        /// Number of cups inside objekt. Werkstatt compares it with the current count to decide on
        /// a rebuild.
        /// </summary>
        static int objektAnzahl;
        static bool ohneShader;            // nur einmal warnen

        private static string Pfad => Path.Combine(MelonUtils.UserDataDirectory, "CMS21_Multiplayer_pokal.txt");

        /// <summary>
        /// Leaving the workshop, holding nothing or having no stored spot all remove the cup.
        /// Otherwise it is rebuilt only when missing or when the count changed: for example, built
        /// with 1 while holding 2 leads to a rebuild with 2.
        /// </summary>
        public static void Werkstatt(bool inWerkstatt)
        {
            var n = inWerkstatt ? MeineAnzahl() : 0;
            var platz = n > 0 ? Platz(Tausch.Spielername) : null;
            if (platz == null) { Entfernen(); return; }
            if (objekt == null || objektAnzahl != n) { Entfernen(); Bauen(platz, n); }
        }

        public static string Aufstellen()
        {
            if (!Spiel.InWerkstatt) return "Der Pokal steht in der Werkstatt - geh dorthin.";
            if (MeineAnzahl() == 0) return "Du hältst gerade keinen Pokal.";
            var cam = UnityEngine.Camera.main;
            if (cam == null) return "Keine Kamera gefunden.";
            // The ray reaches at most 6 units. A normal with y below 0.7 (steeper than about 45
            // degrees) is rejected, so the cup only lands on roughly level surfaces.
            if (!UnityEngine.Physics.Raycast(cam.transform.position, cam.transform.forward, out var hit, 6f) ||
                hit.normal.y < 0.7f)
                return "Schau vor dem Öffnen des Fensters auf eine ebene Fläche (Tisch, Regal, Boden).";
            var yaw = cam.transform.eulerAngles.y + 180f;   // der Pokal zeigt zum Spieler
            var p = hit.point;
            // Stored as "x;y;z;yaw" with at most three decimals in invariant culture (1.23456
            // becomes "1.235"), which is the format Platz parses back.
            Setzen("platz." + Tausch.Spielername,
                string.Join(";", new[] { p.x, p.y, p.z, yaw }.Select(f => f.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture))));
            // Bauen assigns objekt without destroying the old one, so the previous cup must be
            // removed first.
            Entfernen();
            Bauen(new float[] { p.x, p.y, p.z, yaw }, MeineAnzahl());
            MelonLogger.Msg($"Pokal aufgestellt bei {p} auf {hit.collider?.name}");
            return "Pokal aufgestellt.";
        }

        private static void Entfernen() { if (objekt != null) UnityEngine.Object.Destroy(objekt); objekt = null; }

        /// <summary>
        /// Any defect in the stored value (missing key, not exactly four parts, an unparsable
        /// number) yields null, which Werkstatt treats as "no spot".
        /// </summary>
        private static float[] Platz(string name)
        {
            var s = Lesen("platz." + name);
            if (s == null) return null;
            var teile = s.Split(';');
            if (teile.Length != 4) return null;
            var z = new float[4];
            for (int i = 0; i < 4; i++)
                if (!float.TryParse(teile[i], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out z[i])) return null;
            return z;
        }

        // Der Pokal aus Primitiven: dunkler Sockel, goldener Fuss, Kelch, Deckel und zwei Henkel -
        // ein Pokal je gehaltener Trophaee, nebeneinander.
        private static void Bauen(float[] platz, int anzahl)
        {
            // Both materials come from the same shader, so checking mat alone covers schwarz as
            // well. Without the shader no object is built, and the warning appears only once.
            var mat = Stoff(new Color(1.0f, 0.77f, 0.25f), metall: 1f, glanz: 0.75f);       // Gold
            var schwarz = Stoff(new Color(0.08f, 0.06f, 0.05f), metall: 0f, glanz: 0.5f);   // Sockel
            if (mat == null)
            {
                if (!ohneShader) MelonLogger.Warning("Pokal: Shader HDRP/Lit nicht gefunden - kein Pokal.");
                ohneShader = true;
            }
            else
            {
                objekt = new GameObject("CMS21_Multiplayer Pokal");
                objekt.transform.position = new Vector3(platz[0], platz[1], platz[2]);
                // Only the yaw turns the cup, so it stays upright on the surface it was placed on.
                objekt.transform.rotation = Quaternion.Euler(0f, platz[3], 0f);
                objektAnzahl = anzahl;
                for (int i = 0; i < anzahl; i++)
                {
                    // Centres the row on the spot. With 3 cups the offsets are -0.2, 0 and 0.2;
                    // with 2 cups they are -0.1 and 0.1.
                    float x = (i - (anzahl - 1) / 2f) * 0.2f;   // Reihe nebeneinander, Mitte vorm Platz
                    // Sockel mit Platte
                    Teil(PrimitiveType.Cube,     schwarz, new Vector3(x, 0.020f, 0), new Vector3(0.120f, 0.040f, 0.120f));
                    // The base cube is 0.04 tall with its centre at 0.02, so its bottom rests
                    // exactly on the hit point and everything above stacks from there.
                    Teil(PrimitiveType.Cylinder, mat,     new Vector3(x, 0.050f, 0), new Vector3(0.070f, 0.010f, 0.070f));
                    // Fuss und Kelch
                    Teil(PrimitiveType.Cylinder, mat, new Vector3(x, 0.110f, 0), new Vector3(0.025f, 0.050f, 0.025f));
                    Teil(PrimitiveType.Sphere,   mat, new Vector3(x, 0.210f, 0), new Vector3(0.130f, 0.120f, 0.130f));
                    // Deckel
                    Teil(PrimitiveType.Cylinder, mat, new Vector3(x, 0.265f, 0), new Vector3(0.120f, 0.008f, 0.120f));
                    // Henkel
                    Teil(PrimitiveType.Sphere, mat, new Vector3(x + 0.075f, 0.220f, 0), new Vector3(0.020f, 0.070f, 0.050f));
                    // This mirrors the other handle across the cup's axis at ±0.075.
                    Teil(PrimitiveType.Sphere, mat, new Vector3(x - 0.075f, 0.220f, 0), new Vector3(0.020f, 0.070f, 0.050f));
                }
            }
        }

        /// <summary>
        /// Must only run while objekt exists, which Bauen guarantees by creating it before the
        /// loop.
        /// </summary>
        private static void Teil(PrimitiveType form, Material stoff, Vector3 ort, Vector3 groesse)
        {
            var teil = GameObject.CreatePrimitive(form);
            var kollider = teil.GetComponent<Collider>();
            // Removing the collider keeps later raycasts, such as a new Aufstellen, from hitting
            // the cup, and stops it from colliding with anything.
            if (kollider != null) UnityEngine.Object.Destroy(kollider);
            teil.GetComponent<Renderer>().material = stoff;
            // With worldPositionStays false, the following position and scale are relative to the
            // cup's root and therefore turn with its yaw.
            teil.transform.SetParent(objekt.transform, false);
            teil.transform.localPosition = ort;
            teil.transform.localScale = groesse;
        }

        /// <summary>
        /// Returns null when the HDRP/Lit shader is not available. The property names are those of
        /// that shader.
        /// </summary>
        private static Material Stoff(Color farbe, float metall, float glanz)
        {
            var shader = Shader.Find("HDRP/Lit");
            if (shader == null) return null;
            var m = new Material(shader);
            m.SetColor("_BaseColor", farbe);
            m.SetFloat("_Metallic", metall);
            m.SetFloat("_Smoothness", glanz);
            return m;
        }

        // ---- lokale Pokal-Datei (KENNUNG=wert) ---------------------------------------------------------

        private static Dictionary<string, string> Alle()
        {
            var alle = new Dictionary<string, string>();
            try
            {
                if (File.Exists(Pfad))
                    foreach (var zeile in File.ReadAllLines(Pfad))
                    {
                        // Splitting at the first '=' only lets values contain '='. Lines without
                        // '=' are skipped, keys and values are trimmed, and a later duplicate key
                        // wins.
                        var teile = zeile.Split(new[] { '=' }, 2);
                        if (teile.Length == 2) alle[teile[0].Trim()] = teile[1].Trim();
                    }
            }
            catch (Exception ex)
            {
                // A read error is logged and an empty dictionary is returned, so Lesen then
                // reports every key as missing.
                MelonLogger.Warning("Pokal-Datei: " + ex.Message);
            }
            return alle;
        }

        /// <summary>
        /// Rereads the whole file on every call and returns null for an absent key.
        /// </summary>
        private static string Lesen(string schluessel)
        {
            lock (sperre)
                return Alle().TryGetValue(schluessel, out var wert) ? wert : null;
        }

        private static void Setzen(string schluessel, string wert)
        {
            lock (sperre)
            {
                // This is a read-modify-write of the whole file under the lock, so all other keys
                // are carried over unchanged.
                var alle = Alle();
                alle[schluessel] = wert;
                try
                {
                    File.WriteAllLines(Pfad, alle.Select(e => e.Key + "=" + e.Value).ToArray());
                }
                catch (Exception ex)
                {
                    MelonLogger.Warning("Pokal-Datei: " + ex.Message);
                }
            }
        }
    }
}
