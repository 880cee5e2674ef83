/*
 * Runs the terminal overlay: F-key windows, their tabs and sub-tabs, the message band, the
 * announcement box and item emblems. A key press goes through Umschalten(Fenster), which checks
 * the build-race lock and whether the window has any enabled tab. Wechseln then saves the tab of
 * the window being left, clears pending confirmations and picks the new tab. The private
 * Umschalten opens or closes the terminal and saves or restores cursor and control state. Zeichnen
 * scales all drawing by screen height over 800. When closed it draws only the overlays; when open
 * it draws the window content, and the GUI styles are built lazily by StileAnlegen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CMS21_Multiplayer
{
	internal static partial class Oberflaeche
	{
		/// <summary>
		/// Only the parameterless Umschalten changes this.
		/// </summary>
		public static bool Offen { get; private set; }
		/// <summary>
		/// Each column is 550 wide plus a 10 margin, so two columns give 1110.
		/// </summary>
		private static float FensterBreite => spalten * 550f + 10f;
		private static int ProSeite => proSeite * spalten;
		private static void Stelle(int j, int zeilen, float x0, float y0, out float x, out float y)
		{
			// Entries fill column by column: j / zeilen is the column (integer division) and j %
			// zeilen the row. With zeilen = 8 and j = 11 that is column 1, row 3, so x = x0 + 550
			// and y = y0 + 132.
			x = x0 + j / zeilen * 550f;
			y = y0 + j % zeilen * 44f;
		}

		/// <summary>
		/// Maps a tab to the feature key checked by Funktionen.An; several tabs share one key, and
		/// null means the tab has no switch of its own.
		/// </summary>
		private static string ReiterFunktion(Reiter r) => r switch
		{
			Reiter.Geld => "geld",
			Reiter.Boerse => "boerse",
			Reiter.Regal or Reiter.Gesucht => "regal",
			Reiter.Einkauf => "einkauf",
			Reiter.Motorbau => "motorbau",
			Reiter.Lager => "lager",
			Reiter.Verwerten => "verwertung",
			Reiter.Reparieren => "reparatur",
			Reiter.Schilder => "schilder",
			Reiter.Brett or Reiter.Erteilen or Reiter.MeineAuftraege or Reiter.InArbeit => "auftraege",
			Reiter.Rennen => "rennen",
			Reiter.Leihen => "leihen",
			Reiter.Faelle => "autodoktoren",
			_ => null,
		};
		/// <summary>
		/// Addon tabs ask AddonAn, Kosten asks Lebenslauf.An, and the rest use their feature key; a
		/// tab without a key counts as on.
		/// </summary>
		private static bool ReiterAn(Reiter r)
		{
			if (r == Reiter.Bauauftraege) return Funktionen.AddonAn("bauauftraege");
			if (r == Reiter.Auktion) return Funktionen.AddonAn("auktion");
			if (r == Reiter.Parkhaus) return Funktionen.AddonAn("parkhaus");
			if (r == Reiter.Kosten) return Lebenslauf.An;
			var f = ReiterFunktion(r);
			return f == null || Funktionen.An(f);
		}
		// Untergruppen: bei den Gruppenknöpfen eine zweite Reiterreihe darunter,
		// wenn in der Gruppe mehr als eine Funktion an ist
		private static Reiter[] GruppeVon(Reiter r)
		{
			// Returns the shared array itself, which GleicherReiter compares by reference.
			if (ReparaturGruppe.Contains(r)) return ReparaturGruppe;
			if (LaufendGruppe.Contains(r)) return LaufendGruppe;
			return null;
		}
		private static bool ReiterSichtbar(Reiter r)
		{
			// A grouped tab button stays visible while any member of its group is enabled.
			var g = GruppeVon(r);
			return g == null ? ReiterAn(r) : g.Any(ReiterAn);
		}
		/// <summary>
		/// True for the same tab or two members of one group, so a group button counts as active
		/// for any of its sub-tabs.
		/// </summary>
		private static bool GleicherReiter(Reiter a, Reiter b) =>
			a == b || (GruppeVon(a) != null && GruppeVon(a) == GruppeVon(b));
		/// <summary>
		/// Labels carry live counts; the Brett count includes only postings for which BrettGrund
		/// returns null.
		/// </summary>
		private static string UnterName(Reiter r) => r switch
		{
			Reiter.Brett => $"Brett ({Tausch.Auftraege.Brett.Count(a => BrettGrund(a) == null)})",
			Reiter.Erteilen => "Erteilen",
			Reiter.MeineAuftraege => $"Meine ({Tausch.Auftraege.Meine.Count})",
			Reiter.InArbeit => $"In Arbeit ({Tausch.Auftraege.Angenommen.Count})",
			Reiter.Auktion => $"Versteigerungen ({Tausch.Auktionen.Auktionen.Count(a => a.Status == "laufend" || a.Status == "entwurf")})",
			Reiter.Leihen => $"Leihgaben ({LeihenOffen()})",
			_ => r.ToString(),
		};
		/// <summary>
		/// Draws the sub-tab row only when the current tab belongs to a group with at least two
		/// enabled members; returns the y for the following content, 40 lower if the row was drawn.
		/// </summary>
		private static float UnterReihe(float x, float y)
		{
			var gruppe = GruppeVon(reiter);
			if (gruppe == null) return y;
			var knoepfe = gruppe.Where(ReiterAn).ToList();
			if (knoepfe.Count < 2) return y;
			var px = x + 10;
			foreach (var r in knoepfe)
			{
				var text = UnterName(r);
				// At least 140 wide; a label with a symbol gets 40 extra so Knopf has room for the
				// icon, otherwise 16 of padding.
				var breit = Mathf.Max(140f, GUI.skin.button.CalcSize(new GUIContent(text)).x + (Symbole.Fuer(text) != null ? 40 : 16));
				// Clicking the tab that is already active does nothing, so search and page stay as
				// they are.
				if (Knopf(new Rect(px, y, breit, 30), text, reiter == r ? Blau : Grau) && reiter != r)
				{
					SucheBeenden();
					reiter = r;
					seite = 0;
					bestaetigen = Keine;
					// The last chosen sub-tab is remembered under the group's first member as key.
					gruppeZuletzt[gruppe[0]] = r;
				}
				px += breit + 4;
			}
			return y + 40;
		}
		/// <summary>
		/// The three windows with tab lists are available when any of their tabs is enabled; every
		/// other window always is.
		/// </summary>
		public static bool FensterAn(Fenster f) => f switch
		{
			Fenster.Finanzen => FinanzReiter.Any(ReiterAn),
			Fenster.Auftraege => AuftragReiter.Any(ReiterAn),
			Fenster.Werkstatt => WerkstattReiter.Any(ReiterAn),
			_ => true,
		};

		/// <summary>
		/// The key label also serves as the key that BauRennen checks for a lock; every unlisted
		/// window falls to F9.
		/// </summary>
		private static string Taste(Fenster f) => f switch
		{
			Fenster.Finanzen => "F3",
			Fenster.Schnell => "F4",
			Fenster.Shop => "F5",
			Fenster.Tausch => "F6",
			Fenster.Werkstatt => "F7",
			Fenster.Auftraege => "F8",
			_ => "F9",
		};
		/// <summary>
		/// When BauRennen gives a reason, it is shown in the band and the window stays closed.
		/// </summary>
		private static bool RennenSperrt(Fenster f)
		{
			var grund = BauRennen.Grund(Taste(f));
			if (grund == null) return false;
			Band("Bau-Rennen", grund);
			return true;
		}
		// während des Bau-Rennens gesperrtes Fenster: auf die Bauaufträge
		// umschalten, wenn die frei sind, sonst das Terminal schließen
		public static void RennenSperreAnwenden()
		{
			// Does nothing when the terminal is closed or the current window is not locked.
			if (!Offen || !BauRennen.Gesperrt(Taste(Aktuell))) return;
			// Falls back to the build-orders tab in the orders window if that window is available
			// and not locked itself; otherwise the terminal closes.
			if (FensterAn(Fenster.Auftraege) && !BauRennen.Gesperrt("F8"))
			{
				Wechseln(Fenster.Auftraege);
				reiter = Reiter.Bauauftraege;
				bauSicht = 2;
			}
			else Umschalten();
		}
		// F-Taste: drückt man auf das Fenster, das schon offen ist, klappt es ein
		public static void Umschalten(Fenster f)
		{
			if (RennenSperrt(f)) return;
			if (!FensterAn(f))
			{
				Band(Taste(f) + " ist leer", "Alle Funktionen darin sind abgeschaltet - einschalten im Webportal unter Funktionen.");
				return;
			}
			// Measured only when the terminal opens from closed.
			if (!Offen) Gruppe2probe.Messen("Fenster " + f);
			// While open, another key only switches windows; a closed terminal opens on f, and the
			// key of the open window closes it.
			if (Offen && Aktuell != f) { Wechseln(f); return; }
			Wechseln(f);
			Umschalten();
		}
		private static void Wechseln(Fenster f)
		{
			// The leaving window's tab is stored before Aktuell changes; the Shop tab is not kept
			// as the exchange tab.
			if (Aktuell == Fenster.Tausch && reiter != Reiter.Shop) tauschReiter = reiter;
			if (Aktuell == Fenster.Werkstatt) werkstattReiter = reiter;
			if (Aktuell == Fenster.Auftraege) auftragReiter = reiter;
			if (Aktuell == Fenster.Finanzen) finanzReiter = reiter;
			Aktuell = f;
			regalAbgelehnt = false;
			regalStand = -10;
			verwertStand = -10;
			verwertBestaetigen = false;
			reparStand = -10;
			reparBestaetigen = false;
			// The exchange window opens on the shelf tab when a shelf is configured (index 0 or
			// more) and either regalPreis is positive or, in the workshop, a shelf item has a
			// fixed price or a positive fifth tuple value.
			if (f == Fenster.Tausch && Konfig.Regal(Spiel.Profil()) >= 0
				&& (regalPreis > 0 || (Spiel.InWerkstatt && Spiel.RegalInhalt(Konfig.Regal(Spiel.Profil())).Any(t => Festpreise.Preis(t.Item2) > 0 || t.Item5 > 0))))
				tauschReiter = Reiter.Regal;
			// Keeps the stored tabs valid for their windows: the exchange window never resumes on
			// Shop or a finance tab, and the orders window falls back to Brett.
			if (tauschReiter == Reiter.Shop || FinanzReiter.Contains(tauschReiter)) tauschReiter = Reiter.Anbieten;
			if (!AuftragReiter.Contains(auftragReiter)) auftragReiter = Reiter.Brett;
			reiter = f switch
			{
				Fenster.Finanzen => finanzReiter,
				Fenster.Auftraege => auftragReiter,
				Fenster.Werkstatt => werkstattReiter,
				Fenster.Shop => Reiter.Shop,
				_ => tauschReiter,
			};
			// Pending confirmations are cleared so one made in another window cannot be triggered
			// here.
			auftragBestaetigen = null;
			reklamierenBei = null;
			seite = 0;
			bestaetigen = Keine;
			angenommenBestaetigen = null;
			aufgebenBestaetigen = null;
			kaufenBestaetigen = null;
			teilKaufenBestaetigen = null;
			alleAufListeBestaetigen = null;
			geldBestaetigen = false;
			teileStand = 0;
			VorlageSchliessen();
			SucheBeenden();
		}

		private static void Umschalten()
		{
			SucheBeenden();
			// Toggles the open state; callers choose the window through Wechseln first.
			Offen = !Offen;
			if (Offen)
			{
				// The cursor state is saved on opening and restored exactly on closing.
				alterLock = Cursor.lockState;
				alterSichtbar = Cursor.visible;
				// Bestätigungen gelten nur für den Augenblick, in dem sie hingeworfen wurden
				bestaetigen = Keine;
				angenommenBestaetigen = null;
				aufgebenBestaetigen = null;
				teileStand = 0;
				Spiel.SteuerungAnhalten(true);
				Spiel.MausSperre(true);
			}
			else
			{
				Cursor.lockState = alterLock;
				Cursor.visible = alterSichtbar;
				// Drops keyboard focus so no text field keeps catching keys after closing.
				GUI.FocusControl(null);
				Spiel.TastenSperre(false);
				Spiel.MausSperre(false);
				Spiel.SteuerungAnhalten(false);
			}
		}

		// große Schrift wie angegeben, kompakte Schrift zwei Punkte kleiner
		private static int Pt(int gross) => Konfig.SchriftGross ? gross : gross - 2;

		private static void StileAnlegen()
		{
			// Rebuilds only the first time or after the font-size setting changed.
			if (gross != null && stileGross == Konfig.SchriftGross) return;
			stileGross = Konfig.SchriftGross;
			// The game's own button size is captured once, so large mode can restore it; compact
			// mode uses 13.
			if (knopfSchriftSpiel < 0) knopfSchriftSpiel = GUI.skin.button.fontSize;
			GUI.skin.button.fontSize = Konfig.SchriftGross ? knopfSchriftSpiel : 13;
			MelonLoader.MelonLogger.Msg($"Schrift {(Konfig.SchriftGross ? "gross" : "kompakt")}: Knopf-Skin vorher {knopfSchriftSpiel}, jetzt {GUI.skin.button.fontSize}, " +
				$"Knopfhoehe 'Test' {GUI.skin.button.CalcSize(new GUIContent("Test")).y:0}");
			// With Pt, 20 stays 20 in large mode and becomes 18 in compact mode.
			gross = new GUIStyle(GUI.skin.label) { fontSize = Pt(20), fontStyle = FontStyle.Bold };
			titelStil = new GUIStyle(GUI.skin.label) { fontSize = Pt(17), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip };
			kontoStil = new GUIStyle(GUI.skin.label) { fontSize = Pt(16), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleRight };
			// Compact mode adds one point back, giving 14 large and 13 compact.
			bandStil = new GUIStyle(GUI.skin.label) { fontSize = Pt(14) + (Konfig.SchriftGross ? 0 : 1), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, clipping = TextClipping.Clip };
			bandStil.normal.textColor = Color.white;
			mittel = new GUIStyle(GUI.skin.label) { fontSize = Pt(15) };
			mittelRot = new GUIStyle(GUI.skin.label) { fontSize = Pt(15) };
			mittelRot.normal.textColor = new Color(0.95f, 0.45f, 0.40f);
			mittelUmbruch = new GUIStyle(mittelRot) { wordWrap = true, clipping = TextClipping.Clip };
			mittelKnapp = new GUIStyle(mittel) { clipping = TextClipping.Clip };
			mittelGrau = new GUIStyle(mittelKnapp);
			mittelGrau.normal.textColor = new Color(0.55f, 0.57f, 0.62f);
			mittelUmbruchHell = new GUIStyle(mittel) { wordWrap = true, clipping = TextClipping.Clip };
			mittelUmbruchGrau = new GUIStyle(mittelUmbruchHell);
			mittelUmbruchGrau.normal.textColor = new Color(0.55f, 0.57f, 0.62f);
			markeStil = new GUIStyle(GUI.skin.label) { fontSize = Pt(15), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
			markeStil.normal.textColor = Color.white;
			suchStil = new GUIStyle(GUI.skin.textField) { fontSize = Pt(16) };
			fKnopfStil = new GUIStyle(GUI.skin.button) { alignment = TextAnchor.MiddleCenter };
			fKnopfStil.padding.left = 0; fKnopfStil.padding.right = 0;
		}

		/// <summary>
		/// Emblem box is 70 by 36, shifted 2 down inside the row.
		/// </summary>
		private static void ZeileMarke(float x, float y, string art, string modell = null) =>
			MarkeIn(new Rect(x, y + 2, 70, 36), art, modell);
		// eine Abbildung in ein beliebiges Feld (Zeile oder Bandzeile)
		private static void MarkeIn(Rect feld, string art, string modell)
		{
			// bekannte Teile und Autos kommen als Originalbild aus dem Spiel
			if (art == "car" || art == "item" || art == "group")
			{
				// Cars, parts and groups try a game sprite first, named by modell.
				var bild = art == "car" ? Spiel.AutoBild(modell) : Spiel.TeilBild(modell);
				if (bild != null && bild.texture != null)
				{
					var uv = bild.textureRect;
					// Fits the sprite into the field keeping its aspect. A 200 by 100 sprite (2.0)
					// in a 70 by 36 field (about 1.94) is wider, so it fills the width, is 35 high
					// and sits 0.5 down.
					var bildSeite = uv.height > 0 ? uv.width / uv.height : 1f;
					var feldSeite = feld.width / feld.height;
					var ziel = feld;
					if (bildSeite > feldSeite)
					{
						var hoehe = feld.width / bildSeite;
						ziel = new Rect(feld.x, feld.y + (feld.height - hoehe) / 2f, feld.width, hoehe);
					}
					else
					{
						var breite = feld.height * bildSeite;
						ziel = new Rect(feld.x + (feld.width - breite) / 2f, feld.y, breite, feld.height);
					}
					// The sprite's pixel rect is turned into 0 to 1 texture coordinates.
					GUI.DrawTextureWithTexCoords(ziel, bild.texture,
						new Rect(uv.x / bild.texture.width, uv.y / bild.texture.height,
								uv.width / bild.texture.width, uv.height / bild.texture.height));
					return;
				}
			}
			// Without a sprite, a rounded colored bar with a short label is drawn, by kind.
			Color c = art == "car" ? Blau : art == "group" ? Gruen : art == "money" || art == "scraps" ? Gelb
				: art == "body" ? new Color(0.45f, 0.35f, 0.65f) : art == "interior" ? new Color(0.65f, 0.45f, 0.25f) : Grau;
			var text = art == "car" ? "AUTO" : art == "group" ? "TEILE" : art == "money" ? "GELD"
				: art == "scraps" ? "PKT" : art == "body" ? "KARO" : art == "interior" ? "INNEN" : "TEIL";
			// Side inset is 8 or an eighth of the field width, whichever is less.
			var einzug = Mathf.Min(8f, feld.width / 8);
			var balken = new Rect(feld.x + einzug, feld.y, feld.width - 2 * einzug, feld.height);
			GUI.DrawTexture(balken, Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0, c, 0, 4);
			GUI.Label(balken, text, markeStil);
		}

		// Knopf mit Symbol davor, wenn es eins gibt und der Platz reicht
		private static bool Knopf(Rect r, string text, Color farbe)
		{
			var vorher = GUI.backgroundColor;
			GUI.backgroundColor = farbe;
			var bild = Symbole.Bild(Symbole.Fuer(text));
			bool geklickt;
			// The icon appears only if one exists, the button is at least 24 high and wide enough
			// for the text plus 38; the leading spaces leave room for the icon, at most 24 square,
			// 8 from the left edge and centered vertically.
			if (bild != null && r.height >= 24f && r.width >= GUI.skin.button.CalcSize(new GUIContent(text)).x + 40f - 2f)
			{
				geklickt = GUI.Button(r, "        " + text);
				var groesse = Mathf.Min(24f, r.height - 8f);
				GUI.DrawTexture(new Rect(r.x + 8, r.y + (r.height - groesse) / 2f, groesse, groesse), bild);
			}
			else geklickt = GUI.Button(r, text);
			// The previous background color is restored so later controls keep their color.
			GUI.backgroundColor = vorher;
			return geklickt;
		}

		// Meldungsband: höchstens drei Meldungen, jede verblasst nach ihrer Dauer
		public static void Band(string titel, string text, float dauer = 8f)
		{
			// Expiry uses unscaled time, so messages run out even when game time is stopped;
			// beyond three, the oldest is dropped.
			band.Add(new BandZeile { Titel = titel, Text = text, Bis = Time.unscaledTime + dauer });
			while (band.Count > 3) band.RemoveAt(0);
		}

		private static void BandZeichnen(float flaecheBreite)
		{
			// Expired lines are removed before drawing, so empty space never shows.
			band.RemoveAll(z => z.Bis < Time.unscaledTime);
			if (band.Count == 0) return;
			StileAnlegen();
			var abstand = AufgabenRand(false);
			var breit = Mathf.Min(760, flaecheBreite - 40 - abstand);
			var links = Mathf.Max((flaecheBreite - breit) / 2f, abstand + 20);
			// Lines start at y 90 and are 64 apart: 58 high plus a 6 gap.
			var y = 90f;
			foreach (var z in band)
			{
				// Opacity is the remaining seconds capped at 1, so each line fades out during its
				// final second.
				var rest = Mathf.Clamp01(z.Bis - Time.unscaledTime);
				var vorher = GUI.color;
				GUI.color = new Color(1, 1, 1, rest);
				GUI.DrawTexture(new Rect(links, y, breit, 58), Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0, Hintergrund, 0, 6);
				GUI.DrawTexture(new Rect(links, y, 6, 58), Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0, Gelb, 0, 3);
				GUI.Label(new Rect(links + 16, y + 4, breit - 24, 26), z.Titel, gross);
				GUI.Label(new Rect(links + 16, y + 30, breit - 24, 24), z.Text, mittelKnapp);
				GUI.color = vorher;
				y += 64;
			}
		}
		public static void Zeichnen()
		{
			if (!Offen)
			{
				// With the terminal closed, nothing is drawn unless an overlay has something to
				// show.
				if (band.Count == 0 && feier == null && ansage == null && !RennuhrSichtbar && !AufgabenSichtbar && !AngestellterFeldSichtbar && haufen.Count == 0) return;
				var vorher = GUI.matrix;
				try
				{
					// Screen height 1080 with a wish of 1 gives 1.35; the drawing area is the
					// screen size divided by that, so layouts work in an 800-high space.
					var groesse = (float)Screen.height / 800f * Mathf.Min(GroesseWunsch(), 1.6f);
					var matrix = Matrix4x4.identity;
					matrix.m00 = groesse;
					matrix.m11 = groesse;
					GUI.matrix = matrix;
					RennuhrZeichnen(Screen.width / groesse);
					AufgabenZeichnen(Screen.width / groesse, Screen.height / groesse);
					AngestelltenPanelZeichnen(Screen.width / groesse, Screen.height / groesse);
					HaufenZeichnen(Screen.width / groesse, Screen.height / groesse, groesse);
					BandZeichnen(Screen.width / groesse);
					AnsageZeichnen(Screen.width / groesse, Screen.height / groesse, false);
					FeierZeichnen(Screen.width / groesse, Screen.height / groesse, false);
				}
				finally { GUI.matrix = vorher; }
				return;
			}
			var alt = GUI.matrix;
			try
			{
				// When open, the scale is capped at GroesseHoechst instead of 1.6.
				var groesse = (float)Screen.height / 800f * Mathf.Min(GroesseWunsch(), GroesseHoechst);
				var matrix = Matrix4x4.identity;
				matrix.m00 = groesse;
				matrix.m11 = groesse;
				GUI.matrix = matrix;
				Inhalt(Screen.width / groesse, Screen.height / groesse);
				AnsageZeichnen(Screen.width / groesse, Screen.height / groesse, true);
				FeierZeichnen(Screen.width / groesse, Screen.height / groesse, true);
			}
			finally { GUI.matrix = alt; }
		}

		// Ticker eines Rennens, neueste Zeile zuerst
		public static List<string> Ticker(long rennen, int anzahl) =>
			rennStand.TryGetValue(rennen, out var stand)
				? stand.Ticker.AsEnumerable().Reverse().Take(anzahl).ToList() : new List<string>();

		private static void AnsageZeichnen(float flaecheBreite, float flaecheHoehe, bool klickbar)
		{
			// The announcement waits while a celebration is shown and is dropped once its time has
			// passed.
			if (ansage == null || feier != null) return;
			var jetzt = Time.unscaledTime;
			if (jetzt > ansage.Bis) { ansage = null; return; }
			StileAnlegen();
			// These styles are made once with fixed sizes and do not follow the compact setting.
			if (ansageTitel == null)
			{
				ansageTitel = new GUIStyle(GUI.skin.label) { fontSize = 24, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
				ansageTitel.normal.textColor = new Color(0.55f, 0.80f, 1f);
				ansageZeile = new GUIStyle(GUI.skin.label) { fontSize = 16, alignment = TextAnchor.UpperLeft, wordWrap = true };
				ansageZeile.normal.textColor = Color.white;
			}
			var links = AufgabenRand(klickbar);
			var breit = Mathf.Min(860, flaecheBreite - 40 - links);
			var textBreite = breit - 40;
			// Height is a 64 header, each bullet's wrapped height plus 4, and 40 for the button
			// when clickable or 12 otherwise.
			var hoehe = 64 + ansage.Zeilen.Sum(l => ansageZeile.CalcHeight(new GUIContent("•  " + l), textBreite) + 4)
				+ (klickbar ? 40 : 12);
			var x = Mathf.Max((flaecheBreite - breit) / 2f, links + 20);
			var y = Mathf.Max(80f, flaecheHoehe * 0.14f);
			// Fades in over 0.4 seconds from Ab and out during the last second before Bis; 0.2
			// seconds in with 5 seconds left gives 0.5.
			var rest = Mathf.Clamp01((jetzt - ansage.Ab) / 0.4f) * Mathf.Clamp01(ansage.Bis - jetzt);
			var vorher = GUI.color;
			try
			{
				GUI.color = new Color(1, 1, 1, rest);
				GUI.DrawTexture(new Rect(x - 3, y - 3, breit + 6, hoehe + 6), Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0, new Color(0.30f, 0.55f, 0.95f, 0.9f), 0, 10);
				GUI.DrawTexture(new Rect(x, y, breit, hoehe), Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0, new Color(0.07f, 0.08f, 0.11f, 0.96f), 0, 8);
				GUI.Label(new Rect(x + 20, y + 12, breit - 40, 36), ansage.Titel, ansageTitel);
				var zz = y + 56;
				foreach (var z in ansage.Zeilen)
				{
					var h = ansageZeile.CalcHeight(new GUIContent("•  " + z), textBreite);
					GUI.Label(new Rect(x + 20, zz, textBreite, h), "•  " + z, ansageZeile);
					zz += h + 4;
				}
				// The confirm button appears only in the open terminal, and clicking it removes
				// the announcement.
				if (klickbar && Knopf(new Rect(x + breit - 136, y + hoehe - 38, 124, 30), "Verstanden", Grau)) ansage = null;
			}
			finally { GUI.color = vorher; }
		}
	}
}
