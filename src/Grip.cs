using HarmonyLib; using MelonLoader; using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnhollowerBaseLib;
using UnhollowerRuntimeLib;
using UnityEngine;
using VehiclePhysics;

namespace CMS21_Multiplayer {
// Grip: was die Reifen beim Fahren wirklich tun - aus dem Fahrzeugmodell.
// Pro Rad: wie nah der Reifen an seiner Haftgrenze arbeitet (gemessener Schlupf geteilt durch die
// Grenze aus der Reifenkurve), beim Durchdrehen (angetriebenes Rad schlüpft stärker als Fahrbahn)
// und beim Blockieren (gebremstes Rad rutscht, obwohl das Fahrzeug noch fährt). Daraus: mehr Gas,
// mehr Bremse, mehr Kurvengeschwindigkeit? - direkt am Zeit-Protokoll, nach der Runde.
// Nur auf der Strecke. Nichts daran wird verändert, nichts geht auf die Platten.
internal static class Grip {
  private static VPVehicleController auto;               // sein Auto
  private static float naechste, letzte, suchen;          // Messt alle 0,1 s, sucht das Auto jede Sekunde
  private static Werte jetzt = new Werte();
  private class Werte {
    public float Zeit, Antrieb, Bremse, Unter, Ueber, Tcs, Esc, Abs;
    // Durchdrehen und Blockieren einzeln, dazu das Stück knapp über der Grenze (bis zum Doppelten).
    public float AntriebLeicht, BremseLeicht, UnterLeicht, UeberLeicht;
    public float MaxLaengs, MaxQuer, MaxTempo;
    public Dictionary<int, float> AntriebGang = new Dictionary<int, float>();
    // Für den Getriebe-Rechner: höchste Drehzahl und Begrenzer-Zeit je Gang und der Abrollradius.
    public Dictionary<int, float> GangMaxRpm = new Dictionary<int, float>();
    public Dictionary<int, float> GangBegrenzer = new Dictionary<int, float>();
    public float RadiusAntrieb = -1;                      // m; -1 = nicht gemessen
  }
  // Der Grip je montierter Reifenmarke, so wie der Spieler sie tauscht: Slicks 1,7 - Rennreifen 1,3 -
  // Sportreifen 1,2 - Vintage-Rennreifen 1,15 - Standard 1 - Vintage 0,95 - 4x4 0,95.
  private static readonly (string Prefix, float Grip)[] ReifenGrip = {
    ("tire_slick", 1.7f),     ("tire_race", 1.3f),     ("tire_sport", 1.2f),
    ("tire_vintage_race", 1.15f), ("tire_standard", 1f),   ("tire_vintage", .95f), ("tire_4x4", .95f)
  };
  [System.Reflection.Obfuscation(Exclude = true)]
  public static volatile string Zusammenfassung = "";
  [System.Reflection.Obfuscation(Exclude = true)]
  public static List<string> Hinweise = new List<string>();
  [System.Reflection.Obfuscation(Exclude = true)]
  public static string Live = "";
  [System.Reflection.Obfuscation(Exclude = true)]
  public static string RundeZeit = "", ReifenText = "", Hilfen = "";
  [System.Reflection.Obfuscation(Exclude = true)]
  public static float[] Anteil = new float[4];
  [System.Reflection.Obfuscation(Exclude = true)]
  public static readonly string[] Faelle = { "Durchdrehen beim Beschleunigen", "Blockieren beim Bremsen",
    "Untersteuern (vorne rutscht)", "Übersteuern (Heck rutscht)" };
  [System.Reflection.Obfuscation(Exclude = true)]
  public static string MeistGang = "";
  private static float gripVorn = -1, gripHinten = -1, haftgrenze = -1;
  private static string reifenName = "", reifenAchsen = "";
  private static float reifenGrip = -1;
  private static bool gemeldet, tcsAn, escAn;
  /// <summary>
  /// Deutlich serves two rules: a slip ratio above 2 counts as clear, and a speed under 2 m/s
  /// counts as standing.
  /// </summary>
  private const float Deutlich = 2f;                      // doppelte Haftgrenze gilt als deutlich; unter 2 m/s steht das Auto
  private const float SchwelleAntrieb = .05f, SchwelleUeber = .04f, SchwelleUnter = .06f, SchwelleBremse = .03f;
  /// <summary>
  /// The order is drive, brake, understeer, oversteer, the same as in Faelle and Anteil, so the
  /// three can be read by index together.
  /// </summary>
  public static float[] Schwellen { get { return new float[] { SchwelleAntrieb, SchwelleBremse, SchwelleUnter, SchwelleUeber }; } }

  /// <summary>
  /// On a new scene everything tied to the old car is reset, including the one-off report.
  /// </summary>
  public static void SzeneGeladen() { auto = null; jetzt = new Werte(); gemeldet = false; suchen = 0; Live = ""; }
  // Neue Runde neuer Lauf: dieselben Fahrspuren, frischer Spiegel.
  public static void Neu() { jetzt = new Werte(); Vergleich.LaufNeu(); }

  public static void Tick() {
    if (!Rennstrecke.AufStrecke) return;
    if (auto == null) {
      // While no car is found, the search runs at most once per second.
      if (Time.unscaledTime < suchen) return;
      suchen = Time.unscaledTime + 1;
      auto = Rennstrecke.Auto?.GetComponent<VPVehicleController>();
      if (auto == null) return;
      // The first interval starts when the car is found, so time spent searching is not counted.
      letzte = Time.time;
    }
    if (Time.unscaledTime < naechste) return;
    naechste = Time.unscaledTime + .1f;
    // The interval is game time, while the 0.1 s spacing uses unscaled time, so slow motion adds
    // less to the shares. The cap of 0.25 s keeps a pause or hitch from counting as one long
    // slide.
    float dt = Mathf.Clamp(Time.time - letzte, 0, .25f); letzte = Time.time;  // Spielzeit seit der letzten Messung, höchstens 0,25 s
    try { Messen(dt); }
    catch (Exception ex) { MelonLogger.Warning("Grip: " + ex.Message); auto = null; suchen = Time.unscaledTime + 5; }
  }

  // Die Grenze jedes Reifens steckt in der Kurve: <peak> x-Wert (Längsschlupf) und y-Wert (Seitenkraft).
  private static float Grenze(VehiclePhysics.Wheel rad) {
    // The x value of the peak serves as the limit. -1 means the wheel has no curve, and Messen
    // then skips it.
    try { var k = rad?.tireFriction?.settings; return k == null ? -1 : k.peak.x; } catch (Exception) { return -1; }
  }

  private static void Messen(float dt) {
    var ws = auto.wheelState; var raeder = auto.wheels; var data = auto.data;
    if (ws == null || raeder == null || data == null || ws.Length == 0) return;
    float speed = data.Get(Channel.Vehicle, VehicleData.Speed) / 1000f;       // m/s
    int gang = data.Get(Channel.Vehicle, VehicleData.GearboxGear);
    float drehzahl = data.Get(Channel.Vehicle, VehicleData.EngineRpm) / 1000f;  // rpm - der Motor selber
    bool begrenzer = data.Get(Channel.Vehicle, VehicleData.EngineLimiter) != 0;  // der Motor kam ans Limit
    tcsAn = auto.tractionControl?.enabled ?? false; escAn = auto.stabilityControl?.enabled ?? false;
    // This runs before the standing check, so the one-off report is written even if the car never
    // moves.
    if (!gemeldet) Erstmeldung(ws, raeder);
    // While standing, nothing is added, not even Zeit. All shares therefore refer to time spent
    // moving.
    if (Mathf.Abs(speed) < Deutlich) { Live = $"steht ({speed * 3.6f:0} km/h)"; return; }
    bool abs = data.Get(Channel.Vehicle, VehicleData.AbsEngaged) != 0;         // das Fahrzeugprogramm ABS greift
    // Lenkende Räder: alle, die steerable melden; fehlt das, die zwei vorderen.
    float laBremse = 0, laAntrieb = 0, quVorn = 0, quHinten = 0; bool gemeldete = false;
    for (int i = 0; i < ws.Length; i++) if (ws[i] != null && ws[i].steerable) gemeldete = true;
    float maxL = 0, maxQ = 0;
    for (int i = 0; i < ws.Length && i < raeder.Length; i++) {
      var w = ws[i]; if (w == null || !w.grounded) continue;                    // in der Luft kein Schlupf
      // A wheel without a curve adds to no share and to no maximum.
      float grenze = Grenze(raeder[i]); if (grenze <= 0) continue;              // keine Kurve - nichts zu melden
      float l = Mathf.Abs(w.tireSlip.x), q = Mathf.Abs(w.tireSlip.y);           // Schlupf am Reifen, längs und quer
      // Slip is stored as a multiple of the curve peak. Slip 0.3 against a peak of 0.1 gives 3,
      // shown as 300 %, which is above Deutlich (2).
      maxL = Mathf.Max(maxL, l / grenze); maxQ = Mathf.Max(maxQ, q / grenze);
      // When any wheel reports steerable, that flag decides the front axle. Otherwise wheels 0 and
      // 1 count as front.
      bool vorn = gemeldete ? w.steerable : i < 2;
      // A wheel with both brake and drive torque above 1 counts only as braking. So laBremse holds
      // brake-wheel slip and laAntrieb holds drive-wheel slip, whatever the axle.
      if (w.brakeTorque > 1f) laBremse = Mathf.Max(laBremse, l / grenze); else if (w.driveTorque > 1f) laAntrieb = Mathf.Max(laAntrieb, l / grenze);
      if (vorn) quVorn = Mathf.Max(quVorn, q / grenze); else quHinten = Mathf.Max(quHinten, q / grenze);
    }
    // Von zwei Seiten: längs dreht das Rad durch oder blockiert; quer schiebt vorne oder hinten.
    bool dreht = laAntrieb > Deutlich, blockiert = laBremse > Deutlich && !abs, vornUnter = quVorn > Deutlich && quVorn > 1.5f * quHinten, hintenUeber = quHinten > Deutlich && quHinten > 1.5f * quVorn;
    Werte s = jetzt; s.Zeit += dt;
    // The gear is used as read, so any gear value, 0 included, can become a key here.
    if (dreht) { s.Antrieb += dt; s.AntriebGang[gang] = (s.AntriebGang.TryGetValue(gang, out float g0) ? g0 : 0) + dt; }
    if (blockiert) s.Bremse += dt;
    if (vornUnter) s.Unter += dt;
    if (hintenUeber) s.Ueber += dt;
    // Leicht bedeutet: der Reifen arbeitet knapp über seiner Grenze, aber noch nicht deutlich darüber.
    if (laAntrieb > 1f && !dreht) s.AntriebLeicht += dt;
    if (laBremse > 1f && !blockiert) s.BremseLeicht += dt;
    // Light understeer also needs the front to slip more than the rear, so one moment never counts
    // as both light understeer and light oversteer.
    if (quVorn > 1f && quVorn > quHinten && !vornUnter) s.UnterLeicht += dt;
    if (quHinten > 1f && quHinten > quVorn && !hintenUeber) s.UeberLeicht += dt;
    if (data.Get(Channel.Vehicle, VehicleData.TcsEngaged) != 0) s.Tcs += dt;   // die Hilfen des Spiels
    if (data.Get(Channel.Vehicle, VehicleData.EscEngaged) != 0) s.Esc += dt;   // greifen, wenn es drauf ankommt
    if (abs) s.Abs += dt;
    s.MaxLaengs = Mathf.Max(s.MaxLaengs, maxL); s.MaxQuer = Mathf.Max(s.MaxQuer, maxQ);
    s.MaxTempo = Mathf.Max(s.MaxTempo, Mathf.Abs(speed));
    // Only forward gears record rpm and limiter time for the gearbox calculator.
    if (gang > 0) {
      s.GangMaxRpm[gang] = Mathf.Max(s.GangMaxRpm.TryGetValue(gang, out float mr) ? mr : 0, drehzahl);
      if (begrenzer) s.GangBegrenzer[gang] = (s.GangBegrenzer.TryGetValue(gang, out float bg) ? bg : 0) + dt;
    }
    // The radius is taken once per Werte, from the first wheel with drive torque. It is measured
    // again after Neu or the end of a lap.
    if (s.RadiusAntrieb < 0)                          // Abrollradius eines angetriebenen Rads - einmalig
      for (int i = 0; i < ws.Length && i < raeder.Length; i++)
        if (ws[i] != null && ws[i].driveTorque > 1f && raeder[i] != null) { s.RadiusAntrieb = raeder[i].radius; break; }
    Live = $"{speed * 3.6f:0} km/h, Gang {gang} - längs {maxL * 100:0} %, quer {maxQ * 100:0} % der Haftgrenze"
      + (dreht ? " - dreht durch" : blockiert ? " - blockiert" : vornUnter ? " - schiebt über vorne" : hintenUeber ? " - Heck kommt" : "");
  }

  // Einmalig beim ersten Fahren: gibt es eine Kurve, sieht sie anders aus als eine andere, und wo
  // liegt grip. So sieht man, ob die Reifenauswahl überhaupt etwas in der Reifenkurve verändert.
  private static void Erstmeldung(Il2CppReferenceArray<VehicleBase.WheelState> ws, Il2CppReferenceArray<VehiclePhysics.Wheel> raeder) {
    gemeldet = true;
    var teile = new List<string>();
    var vorn = new List<float>(); var hinten = new List<float>();
    for (int i = 0; i < raeder.Length; i++) {
      var rad = raeder[i]; if (rad == null) continue;
      var kurve = rad.tireFriction?.settings;
      bool lenkt = i < ws.Length && ws[i] != null && ws[i].steerable;
      (lenkt ? vorn : hinten).Add(rad.grip);
      teile.Add($"Rad {i}{(lenkt ? " lenkt" : "")}: grip {rad.grip:0.00}, Radius {rad.radius:0.000} m, Modell {rad.tireFriction?.model}, " +
        (kurve == null ? "keine Kurve" : $"haftend {kurve.adherent.x:0.00}/{kurve.adherent.y:0.00}, Spitze {kurve.peak.x:0.00}/{kurve.peak.y:0.00}, Grenze {kurve.limit.x:0.00}/{kurve.limit.y:0.00}"));
    }
    // Each value is the mean grip of the steering or non-steering wheels, and -1 when that group
    // is empty.
    gripVorn = vorn.Count > 0 ? vorn.Average() : -1; gripHinten = hinten.Count > 0 ? hinten.Average() : -1;
    reifenName = ""; reifenGrip = -1; reifenAchsen = "";
    // Welche Reifen wirklich montiert sind: WheelsData.Wheels nennt jeden Eintrag, die Reifenteile am
    // Auto zeigen, ob vorn und hinten verschieden bestückt sind.
    try {
      var fahrer = Rennstrecke.FahrerLader();
      var rad = fahrer?.WheelsData;
      if (rad?.Wheels != null)
        for (int i = 0; i < rad.Wheels.Length; i++) { var w = rad.Wheels[i]; if (w != null) teile.Add($"WheelsData[{i}] {w.Tire}/{w.Rim} {w.Width}/{w.Profile} R{w.Size}"); }
      var root = auto.transform.root;
      var gefunden = new List<(string id, float z)>();
      foreach (var teil in root.GetComponentsInChildren(Il2CppType.Of<PartScript>(), true)) {
        var s = teil.TryCast<PartScript>(); string id = s?.id ?? "";
        if (!id.StartsWith("tire_")) continue;
        float z = root.InverseTransformPoint(s.transform.position).z;
        gefunden.Add((id, z));
        teile.Add($"Teil {id} '{s.name}' z {z:0.00}");
      }
      // Vorn und hinten nach der Lage am Auto getrennt; tragen beide Achsen dieselben Reifen, reicht ein Name.
      if (gefunden.Count >= 2) {
        // Parts at or ahead of the mean local z count as front. With one tyre per corner this
        // splits two and two.
        float mitte = gefunden.Average(r => r.z);
        var fr = gefunden.Where(r => r.z >= mitte).Select(r => r.id).Distinct().ToList();
        var re = gefunden.Where(r => r.z < mitte).Select(r => r.id).Distinct().ToList();
        // SequenceEqual compares order too, so the single name is only used when both axles list
        // the same IDs in the same order.
        reifenAchsen = fr.SequenceEqual(re) ? Name(fr) : "vorne " + Name(fr) + ", hinten " + Name(re);
      }
      string Name(List<string> ids) => string.Join("/", ids.Select(x => $"{Spiel.Teilname(x)} ({TabellenGrip(x):0.00})"));
    } catch (Exception ex) { teile.Add("Reifen-Probe: " + ex.Message); }
    try {
      var rad = Rennstrecke.FahrerLader()?.WheelsData; var montiert = new List<string>();
      if (rad?.Wheels != null) for (int i = 0; i < rad.Wheels.Length; i++) if (rad.Wheels[i] != null) montiert.Add(rad.Wheels[i].Tire ?? "");
      // Die montierten Reifen gezählt; gemeldet wird der mit dem geringsten Grip.
      if (montiert.Count > 0) {
        var nennung = montiert.GroupBy(x => x).Select(gr => $"{gr.Count()}x {Spiel.Teilname(gr.Key)} ({gr.Key})");
        teile.Insert(0, "montiert: " + string.Join(", ", nennung));
        // Unknown IDs get -1 and sort first. Then reifenGrip stays -1, and Reifen falls back to
        // the measured grip.
        string rr = montiert.OrderBy(TabellenGrip).First();      // der schwächste begrenzt
        reifenName = Spiel.Teilname(rr); reifenGrip = TabellenGrip(rr);
      }
    } catch (Exception ex) { teile.Insert(0, "montiert: nicht lesbar (" + ex.Message + ")"); }
    // Only wheel 0 supplies the limit shown in the log.
    haftgrenze = raeder.Length > 0 ? Grenze(raeder[0]) : -1;
    MelonLogger.Msg("Grip: " + auto.name + ", TCS " + (tcsAn ? "an" : "aus") + ", ESC " + (escAn ? "an" : "aus") + " - " + string.Join(" | ", teile));
  }

  // Grip der Tabelle zur ID des montierten Teils ("tire_sport_1" -> 1,2); -1 bei Fremdmodellen.
  private static float TabellenGrip(string id) {
    if (string.IsNullOrEmpty(id)) return -1;
    foreach (var r in ReifenGrip)
      if (id == r.Prefix || (id.StartsWith(r.Prefix + "_") && char.IsDigit(id[r.Prefix.Length + 1]))) return r.Grip;
    return -1;
  }

  // Meldung bevorzugt die montierte Reifenmarke; sonst wird sie am gemessenen Grip erkannt.
  private static string Reifen(float grip) {
    if (reifenGrip > 0) return $"{reifenName} (Grip {reifenGrip:0.00})";
    if (grip <= 0) return "Reifen unbekannt";
    // The tolerance is 0.03. Grip 0.95 matches no entry here and shows as plain "Reifen".
    string marke = Mathf.Abs(grip - 1f) < .03f ? "Standardreifen" : Mathf.Abs(grip - 1.15f) < .03f ? "Vintage-Rennreifen" :
      Mathf.Abs(grip - 1.2f) < .03f ? "Sportreifen" : Mathf.Abs(grip - 1.3f) < .03f ? "Rennreifen" :
      Mathf.Abs(grip - 1.7f) < .03f ? "Slicks" : "Reifen";
    return $"{marke} (Grip {grip:0.00})";
  }

  // Nach dem Lauf: den Anteil der Zeit, den die Reifen beim Beschleunigen und Bremsen durchdrehen, zum
  // Zeit-Protokoll und ins Log; bei viel Durchdrehen der Rat, TCS einzuschalten.
  public static void RundeZuEnde(long zeitMs) {
    // The counters are swapped out before the check. A run under 10 s measured is thrown away and
    // never reported.
    var s = jetzt; jetzt = new Werte();
    if (s.Zeit < 10) return;
    // Zeit is at least 10 here, so the division never hits zero.
    float frac(float t) => t / s.Zeit;
    string gaenge = string.Join(", ", s.AntriebGang.OrderByDescending(p => p.Value).Take(3).Select(p => $"{p.Key}. Gang {frac(p.Value) * 100:0} %"));
    Zusammenfassung = $"Runde {Rennstrecke.Zeit(zeitMs)}: Durchdrehen {frac(s.Antrieb) * 100:0} %, Blockieren {frac(s.Bremse) * 100:0} %, " +
      $"Untersteuern {frac(s.Unter) * 100:0} %, Übersteuern {frac(s.Ueber) * 100:0} % der Fahrzeit" +
      $" - TCS {(tcsAn ? "an" : "aus")}, ESC {(escAn ? "an" : "aus")}";
    RundeZeit = Rennstrecke.Zeit(zeitMs);
    ReifenText = "";
    Hilfen = $"TCS {(tcsAn ? "an" : "aus")}, ESC {(escAn ? "an" : "aus")}";
    // The shares are stored as fractions (0.05 = 5 %), matching the values in Schwellen.
    Anteil = new[] { frac(s.Antrieb), frac(s.Bremse), frac(s.Unter), frac(s.Ueber) };
    MeistGang = s.AntriebGang.Count > 0 && s.Antrieb > 0 ? $"meist im {s.AntriebGang.OrderByDescending(p => p.Value).First().Key}. Gang" : "";

    // Was am wirkungsvollsten wäre - greift die Hilfe bereits, entfällt ihr Hinweis.
    var hinweise = new List<string>();
    if (frac(s.Antrieb) >= SchwelleAntrieb) {
      // A drive share above the threshold means dreht was true at least once, and each time it
      // also wrote AntriebGang. So First() has an entry.
      int g = s.AntriebGang.OrderByDescending(p => p.Value).First().Key;
      if (!tcsAn) hinweise.Add("Räder drehen beim Beschleunigen durch: TCS einschalten (Tuning am Prüfstand-Laptop).");
      // Only gears 1 and 2 get the advice to lengthen the ratio. Higher gears get only throttle
      // and TCS advice.
      if (g >= 1 && g <= 2) hinweise.Add($"Durchdrehen meist im {g}. Gang: sanfter Gas geben oder den {g}. Gang länger übersetzen (siehe F8 Rennen > Getriebe).");
      else hinweise.Add("Durchdrehen auch in hohen Gängen: Gas dosieren, TCS anlassen.");
    }
    if (frac(s.Ueber) >= SchwelleUeber) hinweise.Add(escAn
      ? "Das Heck rutscht in Kurven (Übersteuern): früher und sanfter vom Gas, am Kurvenausgang weniger Gas."
      : "Das Heck rutscht in Kurven (Übersteuern): ESC einschalten, früher vom Gas.");
    if (frac(s.Unter) >= SchwelleUnter) hinweise.Add("Das Auto schiebt über die Vorderräder (Untersteuern): vor der Kurve mehr abbremsen, in der Kurve weniger Gas.");
    if (frac(s.Bremse) >= SchwelleBremse) hinweise.Add("Räder blockieren beim Bremsen: früher und weniger stark bremsen.");
    if (hinweise.Count == 0) hinweise.Add("Grip passt - die Reifen greifen. Zeit holst du jetzt über Getriebe und Leistung.");
    Hinweise = hinweise;

    MelonLogger.Msg(Spiel.Ascii("Grip: " + Zusammenfassung + "; Gaenge beim Durchdrehen: " + (gaenge.Length > 0 ? gaenge : "-") + "; "
      + $"TCS griff {frac(s.Tcs) * 100:0} %, ESC {frac(s.Esc) * 100:0} %, ABS {frac(s.Abs) * 100:0} %; "
      + $"leicht über der Grenze: Antrieb {frac(s.AntriebLeicht) * 100:0} %, Bremse {frac(s.BremseLeicht) * 100:0} %, "
      + $"vorne quer {frac(s.UnterLeicht) * 100:0} %, hinten quer {frac(s.UeberLeicht) * 100:0} %; "
      + $"höchster Schlupf längs {s.MaxLaengs * 100:0} %, quer {s.MaxQuer * 100:0} % der Haftgrenze; "
      + $"grip vorn {gripVorn:0.00}, hinten {gripHinten:0.00}, Haftgrenze {haftgrenze:0.00} m/s; {s.Zeit:0.0} s gemessen"));
    try { Vergleich.RundeZuEnde(zeitMs, s.MaxTempo); } catch (Exception ex) { MelonLogger.Warning("Vergleich: " + ex.Message); }
    // Was das Getriebe und die Achsübersetzung bräuchten - aus der Messung dieser Runde.
    Getriebe.Neu = new float[0];
    try {
      Getriebe.Auswerten(auto, Vergleich.HoechstesTempo(s.MaxTempo), s.RadiusAntrieb, s.GangMaxRpm, s.GangBegrenzer, s.AntriebGang, s.Zeit);
      if (Getriebe.Neu.Length > 0)
        Tuninghilfe.VorschlagMerken(Spiel.Werkskennzeichen(Rennstrecke.FahrerLader()?.LicensePlatesData), Getriebe.Neu, Getriebe.AchseNeu);
    } catch (Exception ex) { MelonLogger.Warning("Getriebe-Rechner: " + ex.Message); }
    // hinweise always has at least one entry, because an empty list gets the "Grip passt" line.
    Oberflaeche.Band("Grip", hinweise[0] + (hinweise.Count > 1 ? $" (+{hinweise.Count - 1} Hinweise in F8 Rennen > Grip)" : ""), 12f);
  }
}
}
