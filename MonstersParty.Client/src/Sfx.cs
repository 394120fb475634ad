/*
 * Synthesises every sound effect at start-up and plays them by name through one shared
 * AudioSource. Init adds the component and source to a host and renders every clip in BuildAll;
 * Play creates a persistent host first if Init never ran, ignores unknown names, drops a repeat of
 * the same name within minGap seconds, and applies a random pitch offset. Render mixes timed notes
 * into a mono 44100 Hz buffer, each with its own waveform, frequency glide and envelope, then
 * scales the mix down if it peaks above 0.95.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace MonstersParty.Client
{
    // Procedural chiptune-style SFX generated from note lists (no audio assets needed).
    public sealed class Sfx : MonoBehaviour
    {
        public enum Wave { Square, Triangle, Saw, Noise, Sine }

        /// <summary>
        /// One instance per run; a second Init returns without changes.
        /// </summary>
        private static Sfx _instance;
        private readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Unscaled time each name was last played, used for the minGap check.
        /// </summary>
        private readonly Dictionary<string, float> _lastPlayed = new Dictionary<string, float>();
        private AudioSource _src;
        private const int Rate = 44100;

        public static void Init(GameObject host)
        {
            if (_instance != null) return;
            _instance = host.AddComponent<Sfx>();
            _instance._src = host.AddComponent<AudioSource>();
            _instance._src.playOnAwake = false;
            _instance._src.spatialBlend = 0f;
            _instance.BuildAll();
        }

        /// <summary>
        /// Two "click" calls 0.02 s apart with the default minGap of 0.03 play once. The jitter is
        /// set on the shared source's pitch just before PlayOneShot.
        /// </summary>
        public static void Play(string name, float volume = 1f, float pitchJitter = 0.04f, float minGap = 0.03f)
        {
            if (_instance == null) { var go = new GameObject("Sfx"); DontDestroyOnLoad(go); Init(go); }
            if (!_instance._clips.TryGetValue(name, out var clip)) return;
            float now = Time.unscaledTime;
            if (_instance._lastPlayed.TryGetValue(name, out var last) && now - last < minGap) return;
            _instance._lastPlayed[name] = now;
            _instance._src.pitch = 1f + UnityEngine.Random.Range(-pitchJitter, pitchJitter);
            _instance._src.PlayOneShot(clip, volume);
        }

        /// <summary>
        /// Start and Dur are seconds from clip start; FreqEnd 0 means no glide; Vol is the note's
        /// peak amplitude before mixing.
        /// </summary>
        private struct Note { public float Freq, FreqEnd, Start, Dur, Vol; public Wave Wave; }

        /// <summary>
        /// Phase counts cycles, so only its fraction x in [0,1) matters: the square is +1 for the
        /// first half, the triangle runs from +1 at x = 0 to -1 at 0.5, and noise ignores phase and
        /// draws from rng.
        /// </summary>
        private static float Osc(Wave w, float phase, System.Random rng)
        {
            float x = phase - Mathf.Floor(phase);
            switch (w)
            {
                case Wave.Square: return x < 0.5f ? 1f : -1f;
                case Wave.Triangle: return 4f * Mathf.Abs(x - 0.5f) - 1f;
                case Wave.Saw: return 2f * x - 1f;
                case Wave.Sine: return Mathf.Sin(x * 2f * Mathf.PI);
                default: return (float)(rng.NextDouble() * 2 - 1);
            }
        }

        private AudioClip Render(string name, IList<Note> notes, float tail = 0.02f)
        {
            float total = 0f;
            // Length is the latest note end plus the tail: "hover" ends at 0.035 s, plus 0.02
            // gives 0.055 s, and ceil(0.055 × 44100) = 2426 samples.
            foreach (var n in notes) total = Mathf.Max(total, n.Start + n.Dur);
            total += tail;
            int samples = Mathf.CeilToInt(total * Rate);
            var data = new float[samples];
            var rng = new System.Random(name.GetHashCode());
            foreach (var n in notes)
            {
                int s0 = Mathf.FloorToInt(n.Start * Rate);
                int sLen = Mathf.CeilToInt(n.Dur * Rate);
                float phase = 0f; float noiseCur = 0f; int holdCtr = 0;
                // Notes extending past the buffer are cut at its end.
                for (int i = 0; i < sLen && s0 + i < samples; i++)
                {
                    float t = (float)i / sLen;
                    float f = Mathf.Lerp(n.Freq, n.FreqEnd > 0 ? n.FreqEnd : n.Freq, t);
                    // Accumulating phase rather than computing f × time keeps the wave continuous
                    // while the frequency glides.
                    phase += f / Rate;
                    // Linear attack over 0.004 s (176.4 samples), then a (1 − t)^1.6 decay to
                    // silence at the note's end; halfway through it is about 0.33.
                    float env = Mathf.Clamp01(i / (Rate * 0.004f)) * Mathf.Pow(1f - t, 1.6f);
                    float v;
                    if (n.Wave == Wave.Noise)
                    {
                        // Noise is sample-and-hold: each random value is held for Rate / f
                        // samples, 147 at 300 Hz; the 60 Hz floor caps the hold at 735 samples,
                        // and Max keeps it at least one.
                        int hold = Mathf.Max(1, Mathf.RoundToInt(Rate / Mathf.Max(60f, f)));
                        // holdCtr starts at 0, so the first sample draws a fresh value.
                        if (holdCtr-- <= 0) { noiseCur = Osc(Wave.Noise, 0, rng); holdCtr = hold; }
                        v = noiseCur;
                    }
                    else v = Osc(n.Wave, phase, rng);
                    // Overlapping notes add, so chords can exceed 1 before the scaling below.
                    data[s0 + i] += v * env * n.Vol;
                }
            }
            // normalize if the mix peaks too high
            float peak = 0f;
            foreach (var d in data) peak = Mathf.Max(peak, Mathf.Abs(d));
            // Only loud mixes are scaled, uniformly, so the peak lands at 0.95; quieter ones stay
            // as rendered.
            if (peak > 0.95f) for (int i = 0; i < samples; i++) data[i] *= 0.95f / peak;
            var clip = AudioClip.Create(name, samples, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        private static Note N(float freq, float start, float dur, Wave w = Wave.Square, float vol = 0.25f, float freqEnd = 0f)
        {
            return new Note { Freq = freq, FreqEnd = freqEnd, Start = start, Dur = dur, Wave = w, Vol = vol };
        }
        /// <summary>
        /// MIDI note to equal-tempered frequency with note 69 at 440 Hz: Hz(81) = 880, Hz(57) =
        /// 220, each step a factor of 2^(1/12).
        /// </summary>
        private static float Hz(int midi) { return 440f * Mathf.Pow(2f, (midi - 69) / 12f); }

        /// <summary>
        /// Reusing a name replaces its clip.
        /// </summary>
        private void Add(string name, params Note[] notes) { _clips[name] = Render(name, notes); }

        /// <summary>
        /// Keys here are the names Play accepts, such as "click" and "back" from MenuNav; any other
        /// name makes Play silent.
        /// </summary>
        private void BuildAll()
        {
            Add("hover", N(Hz(88), 0, 0.035f, Wave.Square, 0.08f));                                           // E6 tick
            Add("click", N(Hz(84), 0, 0.05f, Wave.Square, 0.18f), N(Hz(91), 0.03f, 0.06f, Wave.Square, 0.14f)); // C6 G6
            Add("back", N(Hz(79), 0, 0.06f, Wave.Square, 0.16f), N(Hz(72), 0.05f, 0.08f, Wave.Square, 0.14f)); // G5 C5
            Add("select", N(Hz(76), 0, 0.06f, Wave.Triangle, 0.3f), N(Hz(83), 0.05f, 0.1f, Wave.Triangle, 0.3f)); // E5 B5
            // Noise notes take plain Hz values because there the frequency sets the hold length:
            // this glide from 300 to 2400 shortens it from 147 to 18 samples, sweeping the hiss
            // upward.
            Add("whoosh", N(300, 0, 0.28f, Wave.Noise, 0.12f, 2400f));
            Add("pop", N(Hz(72), 0, 0.07f, Wave.Square, 0.2f, Hz(96)));                                       // C5->C7
            Add("error", N(Hz(55), 0, 0.12f, Wave.Saw, 0.2f), N(Hz(52), 0.11f, 0.18f, Wave.Saw, 0.2f));       // G3 E3
            Add("coin", N(Hz(83), 0, 0.06f, Wave.Square, 0.2f), N(Hz(88), 0.055f, 0.22f, Wave.Square, 0.2f)); // B5 E6
            Add("coin_lose", N(Hz(76), 0, 0.08f, Wave.Saw, 0.18f), N(Hz(71), 0.07f, 0.08f, Wave.Saw, 0.18f), N(Hz(64), 0.14f, 0.2f, Wave.Saw, 0.18f)); // E5 B4 E4
            // Both notes start at 0, so rattle and thunk sound together.
            Add("dice", N(180, 0, 0.09f, Wave.Noise, 0.35f, 60f), N(Hz(60), 0, 0.1f, Wave.Triangle, 0.4f, Hz(48))); // rattle + thunk
            Add("dice_hit", N(900, 0, 0.06f, Wave.Noise, 0.4f, 200f), N(Hz(64), 0, 0.12f, Wave.Square, 0.22f, Hz(88)), N(Hz(88), 0.1f, 0.18f, Wave.Triangle, 0.2f)); // muted smack
            Add("step", N(Hz(55), 0, 0.05f, Wave.Triangle, 0.3f, Hz(50)), N(400, 0, 0.03f, Wave.Noise, 0.08f, 150f)); // token hop
            Add("star", N(Hz(72), 0, 0.1f, Wave.Square, 0.18f), N(Hz(76), 0.08f, 0.1f, Wave.Square, 0.18f), N(Hz(79), 0.16f, 0.1f, Wave.Square, 0.18f),
                           N(Hz(84), 0.24f, 0.45f, Wave.Square, 0.2f), N(Hz(88), 0.24f, 0.45f, Wave.Triangle, 0.15f), N(2400, 0.3f, 0.4f, Wave.Noise, 0.04f, 6000f)); // star get + sparkle
            Add("event", N(Hz(74), 0, 0.08f, Wave.Triangle, 0.25f), N(Hz(81), 0.07f, 0.08f, Wave.Triangle, 0.25f), N(Hz(86), 0.14f, 0.16f, Wave.Triangle, 0.25f)); // up happy
            Add("bad", N(Hz(62), 0, 0.14f, Wave.Saw, 0.2f), N(Hz(61), 0.13f, 0.14f, Wave.Saw, 0.2f), N(Hz(56), 0.26f, 0.3f, Wave.Saw, 0.2f)); // wobble down
            Add("turn", N(Hz(79), 0, 0.09f, Wave.Square, 0.16f), N(Hz(84), 0.08f, 0.16f, Wave.Square, 0.16f)); // G5 C6
            Add("myturn", N(Hz(72), 0, 0.08f, Wave.Square, 0.2f), N(Hz(76), 0.07f, 0.08f, Wave.Square, 0.2f), N(Hz(79), 0.14f, 0.08f, Wave.Square, 0.2f),
                              N(Hz(84), 0.21f, 0.3f, Wave.Square, 0.22f), N(1200, 0, 0.25f, Wave.Noise, 0.06f, 4000f)); // siren + rise
            Add("tick", N(Hz(81), 0, 0.12f, Wave.Square, 0.22f)); // A5 countdown
            Add("go", N(Hz(88), 0, 0.35f, Wave.Square, 0.22f), N(Hz(93), 0, 0.35f, Wave.Triangle, 0.18f));     // E6 + A6
            Add("win", N(Hz(72), 0, 0.12f, Wave.Square, 0.2f), N(Hz(76), 0.11f, 0.12f, Wave.Square, 0.2f), N(Hz(79), 0.22f, 0.12f, Wave.Square, 0.2f),
                       N(Hz(84), 0.33f, 0.12f, Wave.Square, 0.2f), N(Hz(79), 0.44f, 0.1f, Wave.Square, 0.2f), N(Hz(84), 0.53f, 0.55f, Wave.Square, 0.24f), N(Hz(60), 0.53f, 0.55f, Wave.Triangle, 0.25f));
            Add("lose", N(Hz(67), 0, 0.2f, Wave.Triangle, 0.25f), N(Hz(66), 0.19f, 0.2f, Wave.Triangle, 0.25f), N(Hz(65), 0.38f, 0.2f, Wave.Triangle, 0.25f), N(Hz(64), 0.57f, 0.5f, Wave.Triangle, 0.25f)); // sad slide
            // fanfare: three G pickups into a held C chord, then G up to a held C6 chord, both over a low C
            Add("fanfare", N(Hz(67),0,0.12f,Wave.Square,0.2f), N(Hz(67),0.13f,0.12f,Wave.Square,0.2f), N(Hz(67),0.26f,0.12f,Wave.Square,0.2f), N(Hz(72),0.39f,0.6f,Wave.Square,0.24f), N(Hz(76),0.39f,0.6f,Wave.Triangle,0.2f), N(Hz(48),0.39f,0.6f,Wave.Triangle,0.3f),
                           N(Hz(79),1.0f,0.15f,Wave.Square,0.2f), N(Hz(84),1.15f,0.9f,Wave.Square,0.24f), N(Hz(88),1.15f,0.9f,Wave.Triangle,0.2f), N(Hz(48),1.15f,0.9f,Wave.Triangle,0.3f));
            // Hold shrinks from 15 samples at 3000 Hz to 6 at 8000 Hz.
            Add("confetti", N(3000, 0, 0.5f, Wave.Noise, 0.08f, 8000f));
            Add("steal_coins", N(Hz(64), 0, 0.07f, Wave.Triangle, 0.22f), N(Hz(60), 0.12f, 0.07f, Wave.Triangle, 0.22f),
                             N(Hz(84), 0.26f, 0.55f, Wave.Square, 0.16f, Hz(55)), N(Hz(91), 0.26f, 0.55f, Wave.Triangle, 0.1f, Hz(62)),
                             N(Hz(83), 0.85f, 0.05f, Wave.Square, 0.14f), N(Hz(88), 0.9f, 0.12f, Wave.Square, 0.14f));
            Add("steal_star", N(Hz(55), 0, 0.5f, Wave.Sine, 0.25f, Hz(67)), N(Hz(58), 0, 0.5f, Wave.Triangle, 0.12f, Hz(70)),
                            N(Hz(72), 0.5f, 0.09f, Wave.Square, 0.2f), N(Hz(76), 0.58f, 0.09f, Wave.Square, 0.2f), N(Hz(79), 0.66f, 0.09f, Wave.Square, 0.2f),
                            N(Hz(84), 0.74f, 0.7f, Wave.Square, 0.24f), N(Hz(88), 0.74f, 0.7f, Wave.Triangle, 0.18f), N(Hz(91), 0.74f, 0.7f, Wave.Triangle, 0.14f), N(Hz(48), 0.74f, 0.7f, Wave.Triangle, 0.3f),
                            N(2400, 0.74f, 0.6f, Wave.Noise, 0.05f, 9000f));
            // Lasts 1.05 s plus the tail, set by the last note, which starts at 0.85 s.
            Add("warp", N(1800, 0, 0.09f, Wave.Noise, 0.35f, 300f), N(Hz(48), 0, 0.15f, Wave.Saw, 0.2f, Hz(40)),
                        N(Hz(60), 0.15f, 0.35f, Wave.Sine, 0.25f, Hz(96)), N(Hz(96), 0.5f, 0.35f, Wave.Sine, 0.25f, Hz(60)),
                        N(Hz(72), 0.85f, 0.2f, Wave.Triangle, 0.2f, Hz(84))); // swoosh up, swoosh down, chime
        }
    }
}
