using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VehiclePhysics;

namespace CMS21_Multiplayer {
// Getriebe-Rechner: aus der Messung einer Runde (höchste Drehzahl und Begrenzer-Zeit je Gang,
// Abrollradius, Durchdrehen je Gang) ein Vorschlag für Achse und Gänge. Die Achse wird so gewählt,
// dass der oberste Gang knapp über dem schnellsten gefahrenen Tempo endet; Gänge, in denen die
// Räder durchdrehen, werden länger. Eingestellt wird nichts - das macht der Spieler am Laptop.
internal static class Getriebe {
  public static float[] Jetzt = new float[0], Neu = new float[0], TempoJetzt = new float[0], TempoNeu = new float[0];
  public static float Achse, AchseNeu;
  public static string Kopf = "";
  public static List<string> Hinweise = new List<string>();
  private const float Luft = 1.05f;                       // der oberste Gang endet 5 % über dem schnellsten Tempo
  private const float Durchdrehen = .05f, Begrenzer = .02f; // Anteil der Fahrzeit, ab dem ein Gang auffällt
  private const float Laenger = .9f;                      // ein durchdrehender Gang wird um 10 % länger

  // km/h am Ende eines Gangs: Drehzahl -> Rad -> Strecke.
  private static float Tempo(float drehzahl, float radius, float gang, float achse) =>
    gang <= 0 || achse <= 0 ? 0 : drehzahl / 60f * 2f * Mathf.PI * radius / (gang * achse) * 3.6f;

  public static void Auswerten(VPVehicleController auto, float hoechstes, float radius, Dictionary<int, float> gangMaxRpm,
                               Dictionary<int, float> gangBegrenzer, Dictionary<int, float> antriebGang, float zeit) {
    // Erst leeren: die Ansicht liest Jetzt und Neu mit derselben Länge.
    Jetzt = new float[0]; Neu = new float[0]; TempoJetzt = new float[0]; TempoNeu = new float[0];
    var hinweise = new List<string>();
    Hinweise = hinweise;
    var gaenge = auto?.gearbox?.forwardGearRatios?.ToArray() ?? new float[0];
    float achse = auto?.differential?.gearRatio ?? 0f;
    float drehzahl = gangMaxRpm.Count > 0 ? gangMaxRpm.Values.Max() : 0;
    if (gaenge.Length == 0 || achse <= 0) { hinweise.Add("Kein Getriebe am Auto gefunden."); return; }
    if (radius <= 0 || drehzahl <= 0 || hoechstes <= 0) { hinweise.Add("Zu wenig gemessen - eine ganze Runde mit Vollgas fahren."); return; }

    var tempoJetzt = gaenge.Select(g => Tempo(drehzahl, radius, g, achse)).ToArray();
    float ziel = hoechstes * 3.6f * Luft;
    // Die Achse skaliert alle Gänge gleich: der oberste endet dann bei ziel.
    float achseNeu = achse * tempoJetzt[gaenge.Length - 1] / ziel;
    var neu = (float[])gaenge.Clone();
    for (int i = 0; i < neu.Length; i++) {
      int g = i + 1;
      float dreht = antriebGang.TryGetValue(g, out float d) ? d / zeit : 0;
      // Nur die unteren Gänge länger - mit der neuen Achse zusammen gerechnet -, nie länger als der nächste Gang.
      if (g <= 2 && dreht >= Durchdrehen) {
        float grenze = i + 1 < neu.Length ? neu[i + 1] * 1.05f : 0;
        neu[i] = Mathf.Max(gaenge[i] * achse / achseNeu * Laenger, grenze);
        hinweise.Add($"Im {g}. Gang drehen die Räder {dreht * 100:0} % der Zeit durch: {gaenge[i]:0.00} -> {neu[i]:0.00}, mit der Achse zusammen länger.");
      }
      float begrenzt = gangBegrenzer.TryGetValue(g, out float b) ? b / zeit : 0;
      if (begrenzt >= Begrenzer)
        hinweise.Add(g == neu.Length
          ? $"Im obersten Gang {begrenzt * 100:0} % der Zeit am Begrenzer - die Achse wird länger."
          : $"Im {g}. Gang {begrenzt * 100:0} % der Zeit am Begrenzer - früher hochschalten.");
    }
    hinweise.Insert(0, achseNeu < achse
      ? $"Der oberste Gang reicht bis {tempoJetzt[gaenge.Length - 1]:0} km/h, gefahren hast du höchstens {hoechstes * 3.6f:0} km/h: Achse länger auf {achseNeu:0.00}."
      : $"Der oberste Gang reicht bis {tempoJetzt[gaenge.Length - 1]:0} km/h, gefahren hast du höchstens {hoechstes * 3.6f:0} km/h: Achse kürzer auf {achseNeu:0.00}, das bringt Beschleunigung.");

    var spitze = LeistungsSpitze(auto);
    Kopf = $"Runde {Grip.RundeZeit}: höchstens {hoechstes * 3.6f:0} km/h, bis {drehzahl:0} U/min, Abrollradius {radius * 100:0} cm"
      + (spitze.Item1 > 0 ? $", {spitze.Item1:0} PS bei {spitze.Item2:0} U/min" : "");
    Achse = achse; AchseNeu = achseNeu;
    TempoJetzt = tempoJetzt;
    TempoNeu = neu.Select(g => Tempo(drehzahl, radius, g, achseNeu)).ToArray();
    Neu = neu;
    Jetzt = gaenge;
  }

  // Höchste Leistung des Motors (PS) und ihre Drehzahl, aus der Drehmomentkurve des Fahrzeugmodells:
  // der größere Wert am Drehmoment-Gipfel oder an der Höchstdrehzahl.
  public static (float, float) LeistungsSpitze(VPVehicleController auto) {
    var m = auto?.engine;
    if (m == null) return (0, 0);
    float Ps(float rpm, float nm) => nm * rpm * 2f * Mathf.PI / 60f / 735.5f;
    float gipfel = Ps(m.peakRpm, m.peakRpmTorque), oben = Ps(m.maxRpm, m.maxRpmTorque);
    return gipfel >= oben ? (gipfel, m.peakRpm) : (oben, m.maxRpm);
  }
}
}
