using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelonLoader;

namespace CMS21_Multiplayer
{
    /// <summary>
    /// Der Tausch Mensch gegen Mensch: Faehigkeiten melden (alles, was das
    /// eigene Spiel bereits hat: Stufe, Automodelle, verschrottbare Wracks,
    /// baubare Motoren) und die gemeldeten Faehigkeiten der anderen lesen.
    /// </summary>
    internal static partial class Tausch
    {
        /// <summary>Die eigenen Faehigkeiten melden, dann die gemeldeten lesen.</summary>
        internal static async Task Tick(string token)
        {
            // A 404 means the server has no trading and is silently ignored; other errors are only
            // logged.
            try {
                int stufe = await Mod.AufHaupt(Spiel.Stufe);
                // A negative level skips the whole report; a null model list also skips the
                // scrapyard and engine lookups.
                var modelle = stufe < 0 ? null : await Mod.AufHaupt(Spiel.VerfuegbareAutos);
                var schrott = modelle == null ? null : await Mod.AufHaupt(Spiel.SchrottplatzAutos);
                var motoren = modelle == null ? null : await Mod.AufHaupt(Spiel.BaubareMotoren);
                // The signature holds only counts, so swapping one model for another at equal
                // counts is not reported.
                string signatur = modelle == null ? null : $"{token}|{stufe}|{modelle.Count}|{schrott?.Count}|{motoren?.Count}";
                if (signatur != null && signatur != gemeldet) {
                    await Api.FaehigkeitMelden(token, stufe, modelle, schrott, motoren);
                    // The signature is stored only after FaehigkeitMelden returns, so a throwing
                    // report leaves the old value and the next tick reports again.
                    gemeldet = signatur; // nur bei Änderung — und bei Fehlschlag erneut
                    MelonLogger.Msg($"Gemeldet: Stufe {stufe}, {modelle.Count} Automodelle, " +
                                    $"{schrott?.Count.ToString() ?? "?"} auf dem Schrottplatz, " +
                                    $"{motoren?.Count.ToString() ?? "?"} baubare Motoren.");
                }
                // A null answer becomes an empty list, so Faehigkeiten is never set to null here.
                Faehigkeiten = await Api.Faehigkeiten(token) ?? new List<FaehigkeitInfo>();
            } catch (ApiFehler f) when (f.Status == 404) {
                // Server ohne Tausch-Funktion — der Tausch bleibt aus
            } catch (Exception e) { MelonLogger.Warning("Faehigkeiten: " + e.Message); }
        }
    }
}
