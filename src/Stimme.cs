/*
 * Turns commentary text into speech: Sagen queues the text, and Tick, called on the main thread,
 * starts at most one server request at a time. The request fetches a WAV file in a background task
 * and hands it back to the main thread for playback. The volatile flag holt blocks overlapping
 * requests. The background task sets pausieren, and the next Tick turns it into a ten-minute mute.
 * WavLesen parses 16-bit PCM WAV bytes into an AudioClip and applies the configured volume, with
 * soft clipping above 100 percent.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelonLoader;
using UnhollowerBaseLib;
using UnityEngine;

namespace CMS21_Multiplayer;

internal static class Stimme
{
    private static UnityEngine.AudioSource quelle;

    private static volatile bool holt, pausieren; private static float stummBis;

    private static readonly Queue<string> warten = new();

    /// <summary>
    /// Keeps at most three pending texts, dropping the oldest, so speech never lags far behind
    /// events.
    /// </summary>
    public static void Sagen(string text) { if (Konfig.KommentatorStumm || Konfig.StimmeAus || string.IsNullOrWhiteSpace(text)) return; warten.Enqueue(text); while (warten.Count > 3) warten.Dequeue(); }

    public static void Tick()
    {
        // The background task only raises the flag; the mute deadline is computed here because
        // Unity's Time API is read on the main thread.
        if (pausieren) { pausieren = false; stummBis = UnityEngine.Time.unscaledTime + 600; }

        if (holt || warten.Count == 0 || UnityEngine.Time.unscaledTime < stummBis) return;
        if (quelle != null && quelle.isPlaying) return;
        if (Konfig.KommentatorStumm || Konfig.StimmeAus) { warten.Clear(); return; }
        // holt is set before the task starts, so the next Tick cannot begin a second request while
        // this one runs.
        var text = warten.Dequeue(); holt = true;

        _ = Task.Run(async () =>
        {
            try
            {
                // Without a token the task ends quietly, and the finally block still clears holt.
                var a = await Tausch.Anmeldung(); if (a.Token == null) return;
                var wav = await Api.Stimme(a.Token, text);
                await Mod.AufHaupt(() => { Abspielen(wav); return 0; });
            }
            catch (ApiFehler f)
            {
                MelonLogger.Warning($"Kommentator-Stimme: Server sagt {f.Status} - {f.Message}");
                // Not found (404) or unavailable (503) mutes the voice for 600 seconds of unscaled
                // time; other errors only log.
                if (f.Status == 404 || f.Status == 503) pausieren = true;
            }
            catch (Exception e) { MelonLogger.Warning("Kommentator-Stimme: " + e.Message); }
            finally { holt = false; }
        });
    }

    private static void Abspielen(byte[] wav)
    {
        var clip = WavLesen(wav, "CMS21_Kommentator");
        if (quelle == null)
        {
            // Created once and kept across scene loads; a spatialBlend of 0 plays the sound in 2D,
            // independent of the listener's position.
            var go = new GameObject("CMS21_Kommentatorstimme"); UnityEngine.Object.DontDestroyOnLoad(go);
            quelle = go.AddComponent<AudioSource>(); quelle.spatialBlend = 0f; quelle.playOnAwake = false;
        }
        var alt = quelle.clip; quelle.clip = clip; quelle.volume = 1f; quelle.Play();
        // The previous clip is destroyed only after the new one is assigned, so the source never
        // refers to a destroyed clip.
        if (alt != null) UnityEngine.Object.Destroy(alt);
    }

    public static AudioClip WavLesen(byte[] b, string name)
    {
        // Rejects input shorter than a 44-byte header, or without 'R' at offset 0 and 'W' at
        // offset 8, the RIFF/WAVE markers.
        if (b == null || b.Length < 44 || b[0] != 'R' || b[8] != 'W') throw new Exception("keine WAV-Datei");
        var kanaele = 1; var rate = 22050; var bits = 16; var pos = 12; var data = -1; var datenLang = 0;

        while (pos + 8 <= b.Length)
        {
            var kenn = System.Text.Encoding.ASCII.GetString(b, pos, 4); var len = BitConverter.ToInt32(b, pos + 4);
            if (kenn == "fmt ") { kanaele = BitConverter.ToInt16(b, pos + 10); rate = BitConverter.ToInt32(b, pos + 12); bits = BitConverter.ToInt16(b, pos + 22); }
            else if (kenn == "data") { data = pos + 8; datenLang = Math.Min(len, b.Length - data); break; }
            // RIFF chunks are padded to an even length, so an odd len skips one extra byte.
            pos += 8 + len + (len & 1);
        }
        if (data < 0 || bits != 16 || kanaele < 1) throw new Exception($"WAV nicht lesbar (data {data}, {bits} bit)");

        var n = datenLang / 2; var daten = new Il2CppStructArray<float>(n);

        var verstaerkung = Konfig.StimmeLaut / 100f;
        // Above 100 percent each sample becomes tanh(g·s)/tanh(g), so full scale stays at 1; for
        // example, at 200 percent, s 0.5 gives about 0.76/0.96 ≈ 0.79. At or below 100 percent the
        // sample is scaled linearly.
        var norm = verstaerkung > 1f ? (float)Math.Tanh(verstaerkung) : 1f;

        for (var i = 0; i < n; i++)
        {
            var s = BitConverter.ToInt16(b, data + i * 2) / 32768f;
            daten[i] = verstaerkung > 1f ? (float)Math.Tanh(verstaerkung * s) / norm : s * verstaerkung;
        }
        // The clip length is given in frames, so the interleaved sample count is divided by the
        // channel count.
        var w = AudioClip.Create(name, n / kanaele, kanaele, rate, false);
        w.SetData(daten, 0);
        return w;
    }
}
