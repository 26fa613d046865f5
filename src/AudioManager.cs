/*
 * Runs one persistent audio object that plays one-shot effects and a looping background track.
 * Ensure creates it once and keeps it across scene loads. Awake adds the two AudioSources, loads
 * the music clips, and fills the effect table, taking each clip from Resources or from the nested
 * Synth generator. PlayMazeTrack and PlayTrack only record which track is wanted; Update does the
 * switch frame by frame, fading the old track out, waiting for smooth frames, then starting the
 * new one. Settings changes reach the volumes through GameSettings.Changed, which is subscribed in
 * Awake and removed in OnDestroy.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NewLabyrinth
{
    // a tiny audio service: one looping music source, one sfx source for the rest.
    // sounds can be replaced by clips dropped into a Resources/Audio folder; anything missing
    // falls back to a synthesized sound.
    public class AudioManager : MonoBehaviour
    {
        /// <summary>
        /// every synthesized clip is mono at this rate, so a buffer of N seconds holds (int)(Rate *
        /// N) samples, e.g. the 0.04 s click is 1764 samples.
        /// </summary>
        private const int Rate = 44100; // standard hz
        /// <summary>
        /// set only by Ensure; Play stays silent while it is null, whereas PlayMazeTrack and
        /// PlayTrack call Ensure first.
        /// </summary>
        private static AudioManager instance;

        private AudioSource music;
        private AudioSource sfx;
        /// <summary>
        /// filled once in Awake; Play ignores any Sfx value that was not added there.
        /// </summary>
        private readonly Dictionary<Sfx, AudioClip> clips = new Dictionary<Sfx, AudioClip>();

        public const int TrackCount = 6;
        /// <summary>
        /// track numbers are 1-based and TitleTrack equals TrackCount, so the title music sits in
        /// the last slot, tracks[5].
        /// </summary>
        public const int TitleTrack = 6;
        private readonly AudioClip[] tracks = new AudioClip[TrackCount];
        /// <summary>
        /// starts at 0, which no clamped wanted track can equal, so the first Update treats the
        /// title track as a change to switch to.
        /// </summary>
        private int playingTrack;

        // music waits for a few smooth frames first, so the first big hitch (shader warmup)
        // can't stutter a fresh track on its first frame.
        private int smoothFrames;
        /// <summary>
        /// Update's smoothFrames must reach this before a new clip starts; any frame of 0.15 s or
        /// longer resets the count to 0.
        /// </summary>
        private const int SmoothFramesBeforeMusic = 10;

        /// <summary>
        /// starts on the title track, so title music begins without anyone calling PlayTrack.
        /// </summary>
        private int wantedTrack = TitleTrack;

        // tracks switch through a short fade rather than a hard cut.
        private bool switching;
        /// <summary>
        /// multiplier on the music volume, 1 for full and 0 for silent; Update and Refresh both
        /// fold it in, so a settings change during a fade keeps the fade.
        /// </summary>
        private float fade = 1f;
        /// <summary>
        /// e.g. a MusicVolume of 0.8 gives 0.8 * 0.45 * 1 = 0.36 once the fade is complete.
        /// </summary>
        private const float MusicLevel = 0.45f;

        // per-sound levels, so the frequent and the heavier sounds sit back.
        private static float Level(Sfx s)
        {
            // the result is passed as PlayOneShot's volume scale on top of sfx.volume; Step works
            // out to 0.175 and Turn to 0.3, and any sound not listed plays at 1.
            switch (s)
            {
                case Sfx.Step: return 0.35f / 2;
                case Sfx.Turn: return 0.6f / 2;
                case Sfx.Click: return 0.6f;
                case Sfx.Hover: return 0.7f;
                case Sfx.Rise: return 0.6f;
                case Sfx.Shift: return 0.6f;
                case Sfx.Tick: return 0.8f;
                case Sfx.Heartbeat: return 0.9f;
                case Sfx.PortalEnter: return 0.6f;
                default: return 1f;
            }
        }

        // idempotent: whichever scene runs first creates the audio, every scene after reuses it
        public static void Ensure()
        {
            if (instance != null) return;
            GameObject go = new GameObject("Audio");
            // the object survives scene loads, so instance stays valid for the rest of the run.
            DontDestroyOnLoad(go);
            // AddComponent runs Awake straight away, so the sources and clips exist by the time
            // Ensure returns.
            instance = go.AddComponent<AudioManager>();
        }

        public static void Play(Sfx s)
        {
            if (instance == null) return;
            AudioClip clip;
            // a missing entry is skipped quietly instead of throwing.
            if (instance.clips.TryGetValue(s, out clip))
                instance.sfx.PlayOneShot(clip, Level(s));
        }

        private void Awake()
        {
            music = gameObject.AddComponent<AudioSource>();
            music.loop = true;
            music.playOnAwake = false;

            sfx = gameObject.AddComponent<AudioSource>();
            sfx.playOnAwake = false;

            // slot i holds track i + 1; the TitleTrack slot loads the titlescreen clip and the
            // others load Music/track1 to Music/track5, and a missing resource leaves null, which
            // Update never switches to.
            for (int i = 0; i < tracks.Length; i++)
            {
                tracks[i] = Resources.Load<AudioClip>(i + 1 == TitleTrack ? "Music/titlescreen" : "Music/track" + (i + 1));
            }

            // drop better sounds into Assets/Resources/Audio/<name>.wav and they're used instead of the synth
            clips[Sfx.Step] = Resources.Load<AudioClip>("Audio/step") ?? Synth.Step();
            // Turn, Flip, PortalEnter and Lift share Whoosh and differ only in length, gain and
            // sweep; a sweep of 0 leaves out the tone.
            clips[Sfx.Turn] = Resources.Load<AudioClip>("Audio/turn") ?? Synth.Whoosh("turn", 0.35f, 0.18f, 0f);
            clips[Sfx.Flip] = Resources.Load<AudioClip>("Audio/flip") ?? Synth.Whoosh("flip", 0.7f, 0.5f, 1f);
            clips[Sfx.Win] = Resources.Load<AudioClip>("Audio/win") ?? Synth.Chime();
            // Rise and Shift each get their own Rumble call, and the shared noise stream keeps
            // moving between them, so their noise differs.
            clips[Sfx.Rise] = Resources.Load<AudioClip>("Audio/rise") ?? Synth.Rumble();
            clips[Sfx.Click] = Resources.Load<AudioClip>("Audio/click") ?? Synth.Click();
            clips[Sfx.Ping] = Resources.Load<AudioClip>("Audio/ping") ?? Synth.Ping();
            clips[Sfx.PortalShoot] = Resources.Load<AudioClip>("Audio/portalshoot") ?? Synth.Zap(false);
            clips[Sfx.PortalFail] = Resources.Load<AudioClip>("Audio/portalfail") ?? Synth.Zap(true);
            clips[Sfx.PortalEnter] = Resources.Load<AudioClip>("Audio/portalenter") ?? Synth.Whoosh("portalenter", 0.5f, 0.35f, 1f);
            // two notes 0.07 s apart inside a 0.9 s clip; Unlock below spaces four notes 0.1 s
            // apart in 1.6 s.
            clips[Sfx.Key] = Resources.Load<AudioClip>("Audio/key") ?? Synth.Notes("key", new float[] { 1318.5f, 1975.5f }, 0.07f, 0.9f, 0.16f);
            clips[Sfx.Unlock] = Resources.Load<AudioClip>("Audio/unlock") ?? Synth.Notes("unlock", new float[] { 392f, 523.25f, 659.25f, 783.99f }, 0.1f, 1.6f, 0.18f);
            clips[Sfx.Laugh] = Resources.Load<AudioClip>("Audio/laugh") ?? Synth.WahWah();
            clips[Sfx.Tick] = Resources.Load<AudioClip>("Audio/tick") ?? Synth.Tick();
            clips[Sfx.TimeUp] = Resources.Load<AudioClip>("Audio/timeup") ?? Synth.Buzzer();
            clips[Sfx.Shift] = Resources.Load<AudioClip>("Audio/shift") ?? Synth.Rumble();
            clips[Sfx.Hover] = Resources.Load<AudioClip>("Audio/hover") ?? Synth.Bell();
            clips[Sfx.Lift] = Resources.Load<AudioClip>("Audio/lift") ?? Synth.Whoosh("lift", 1f, 0.35f, 0.6f);
            clips[Sfx.Heartbeat] = Resources.Load<AudioClip>("Audio/heartbeat") ?? Synth.Heartbeat();
            clips[Sfx.Growl] = Resources.Load<AudioClip>("Audio/growl") ?? Synth.Growl("growl", 1.6f, 0.6f);
            clips[Sfx.Scream] = Resources.Load<AudioClip>("Audio/scream") ?? Synth.Growl("scream", 1.4f, 1f);
            // subscribe first, then apply the current settings once; at this point music has no
            // clip, so Refresh sets volumes but starts nothing.
            GameSettings.Changed += Refresh;
            Refresh();
        }

        private void OnDestroy()
        {
            // the event is static, so without this it would keep calling Refresh on a destroyed
            // component.
            GameSettings.Changed -= Refresh;
        }

        // plays the track chosen in the settings, or a random one that isn't the track already wanted.
        public static void PlayMazeTrack()
        {
            Ensure();
            int track = GameSettings.MusicTrack;
            // any value other than the random marker goes straight to PlayTrack, which clamps it.
            if (track == GameSettings.RandomTrack)
            {
                int trackCount = instance.tracks.Length;
                int not = instance.wantedTrack;
                track = Random.Range(1, trackCount + 1);
                // Random.Range excludes its upper bound, so rolls are 1..6; a roll equal to the
                // wanted track steps to the next one, e.g. 3 becomes 3 % 6 + 1 = 4 and 6 wraps to
                // 1; the title slot can be picked too.
                if (trackCount > 1 && track == not) track = track % trackCount + 1;
            }
            PlayTrack(track);
        }

        public static void PlayTrack(int track)
        {
            Ensure();
            // e.g. 0 becomes 1 and 9 becomes 6; this only records the request, and if two calls
            // come before Update, the last one wins.
            instance.wantedTrack = Mathf.Clamp(track, 1, instance.tracks.Length);
        }

        /// <summary>
        /// uses unscaled time throughout, so fades and the smooth-frame count keep moving while
        /// Time.timeScale is 0.
        /// </summary>
        private void Update()
        {
            // count frames that run smoothly; a new track holds off until a few have gone by
            smoothFrames = Time.unscaledDeltaTime < 0.15f ? smoothFrames + 1 : 0;

            // The wanted track number is 1-based and indexes tracks at wantedTrack - 1. PlayTrack
            // clamps it to 1..TrackCount, so the index stays in range. A wanted track whose clip
            // failed to load never starts a switch and ends a running one, and the current track
            // keeps playing.
            if (wantedTrack != playingTrack)
                switching = tracks[wantedTrack - 1] != null;

            if (switching)
            {
                // false when nothing is sounding, e.g. the first track or an old track already
                // stopped, in which case fade drops straight to 0 and only the smooth-frame wait
                // remains.
                bool hasPlayed = music.clip != null && music.isPlaying;
                // each frame removes unscaledDeltaTime / 0.35, so a full fade takes 0.35 s; at 60
                // fps that is about 0.048 per frame, roughly 21 frames.
                fade = hasPlayed ? Mathf.MoveTowards(fade, 0f, Time.unscaledDeltaTime / 0.35f) : 0f;
                // the old clip is stopped only once it is inaudible; from the next frame on,
                // hasPlayed is false and fade stays at 0 while the wait runs.
                if (fade <= 0f && hasPlayed) music.Stop();
                // both conditions must hold, so a hitch during the wait keeps the new track silent
                // even after the fade has finished.
                if (fade <= 0f && smoothFrames >= SmoothFramesBeforeMusic)
                {
                    music.clip = tracks[wantedTrack - 1];
                    // matching playingTrack to wantedTrack stops the check at the top of Update
                    // from starting the switch again.
                    playingTrack = wantedTrack;
                    switching = false;
                    // the new track starts at full level without a fade-in.
                    fade = 1f;
                    music.Play();
                }
            }
            else
            {
                // brings a lowered fade back up over 0.35 s, e.g. when a switch is cancelled
                // partway because the newly wanted clip is null.
                fade = Mathf.MoveTowards(fade, 1f, Time.unscaledDeltaTime / 0.35f);
            }
            // set every frame, so it overrides whatever Refresh wrote by the next frame.
            music.volume = GameSettings.MusicVolume * MusicLevel * fade;
        }

        private void Refresh()
        {
            music.volume = GameSettings.MusicVolume * MusicLevel * fade;
            sfx.volume = GameSettings.SfxVolume;
            // a settings change restarts an assigned clip that is not playing.
            if (!music.isPlaying && music.clip != null) music.Play();
        }

        private static class Synth
        {
            /// <summary>
            /// a fixed seed makes the noise repeat from run to run; the generator is shared, so the
            /// call order in Awake decides each clip's noise.
            /// </summary>
            private static readonly System.Random noise = new System.Random(1234);

            private static float Noise()
            {
                // maps NextDouble's [0, 1) onto [-1, 1).
                return (float)(noise.NextDouble() * 2 - 1);
            }

            private static AudioClip Make(string name, float[] data)
            {
                // mono and not streamed; the clip's length in samples is data.Length.
                AudioClip clip = AudioClip.Create(name, data.Length, 1, Rate, false);
                clip.SetData(data, 0);
                return clip;
            }

            // a soft filtered knock - short and quiet for the footsteps
            public static AudioClip Step()
            {
                float[] s = new float[(int)(Rate * 0.14f)];
                float filtered = 0;
                for (int i = 0; i < s.Length; i++)
                {
                    float t = i / (float)Rate;
                    // one-pole low-pass: each sample moves 8% toward fresh noise, which dulls it
                    // into a thud.
                    filtered += (Noise() - filtered) * 0.08f;
                    // Exp(-t * 38) falls to about 1/e after 26 ms, so most of the 0.14 s is a
                    // quiet tail.
                    s[i] = (Mathf.Sin(2 * Mathf.PI * 75 * t) * 0.6f + filtered * 1.5f) * Mathf.Exp(-t * 38f);
                }
                return Make("step", s);
            }

            // filtered noise with an optional rising tone, swelling in and out over its length
            public static AudioClip Whoosh(string name, float length, float gain, float sweep)
            {
                float[] s = new float[(int)(Rate * length)];
                float lp = 0, lp2 = 0;
                for (int i = 0; i < s.Length; i++)
                {
                    float x = i / (float)s.Length;
                    // the filter coefficient runs from 0.02 at the ends to 0.12 midway, so the
                    // noise is brightest in the middle.
                    float a = 0.02f + 0.10f * Mathf.Sin(x * Mathf.PI);
                    lp += (Noise() - lp) * a;
                    // a second pass of the same filter rolls off the highs more steeply.
                    lp2 += (lp - lp2) * a;
                    // the frequency term 180 + 420x² rises from 180 Hz at the start to 600 Hz at
                    // the end.
                    float tone = sweep > 0 ? Mathf.Sin(2 * Mathf.PI * (180 + 420 * x * x) * (i / (float)Rate)) * 0.15f * sweep : 0;
                    // the Sin(x * PI) envelope is 0 at both ends, so the clip starts and stops
                    // without a click.
                    s[i] = (lp2 * 3 + tone) * Mathf.Sin(x * Mathf.PI) * gain;
                }
                return Make(name, s);
            }

            // winning - a little rising chime
            public static AudioClip Chime()
            {
                float[] notes = { 523.25f, 659.25f, 783.99f, 1046.50f };
                // a fixed 2 s buffer; the notes start 0.12 s apart, at samples 0, 5292, 10584 and
                // 15876.
                float[] s = new float[Rate * 2];
                for (int n = 0; n < notes.Length; n++)
                {
                    int start = (int)(Rate * 0.12f * n);
                    for (int i = start; i < s.Length; i++)
                    {
                        float t = (i - start) / (float)Rate;
                        // Min(1, t * 200) gives a 5 ms attack so no note starts with a click.
                        float env = Mathf.Exp(-t * 3.2f) * Mathf.Min(1, t * 200f);
                        // += lets overlapping notes sum; the second term adds the octave at 0.3
                        // strength.
                        s[i] += (Mathf.Sin(2 * Mathf.PI * notes[n] * t) + 0.3f * Mathf.Sin(2 * Mathf.PI * 2 * notes[n] * t)) * env * 0.18f;
                    }
                }
                return Make("win", s);
            }

            // a low rumble - rising and shifting
            public static AudioClip Rumble()
            {
                float[] s = new float[(int)(Rate * 2.2f)];
                float lp = 0;
                for (int i = 0; i < s.Length; i++)
                {
                    float x = i / (float)s.Length, t = i / (float)Rate;
                    // a coefficient of 0.015, far below Step's 0.08, leaves only the deep part of
                    // the noise.
                    lp += (Noise() - lp) * 0.015f;
                    s[i] = (lp * 2.5f + Mathf.Sin(2 * Mathf.PI * 46 * t) * 0.25f) * Mathf.Sin(x * Mathf.PI) * 0.5f;
                }
                return Make("rise", s);
            }

            // a short click - UI
            public static AudioClip Click()
            {
                float[] s = new float[(int)(Rate * 0.04f)];
                for (int i = 0; i < s.Length; i++)
                {
                    float t = i / (float)Rate;
                    s[i] = Mathf.Sin(2 * Mathf.PI * 1800 * t) * Mathf.Exp(-t * 160f) * 0.3f;
                }
                return Make("click", s);
            }

            // three fading pings
            public static AudioClip Ping()
            {
                float[] s = new float[(int)(Rate * 1.1f)];
                float[] times = { 0f, 0.22f, 0.44f };
                for (int n = 0; n < times.Length; n++)
                {
                    int start = (int)(Rate * times[n]);
                    // each ping is 0.4 times the one before: 0.18, 0.072, 0.0288.
                    float gain = 0.18f * Mathf.Pow(0.4f, n);
                    for (int i = start; i < s.Length; i++)
                    {
                        float t = (i - start) / (float)Rate;
                        // a 2.5 ms attack, then decay at Exp(-t * 9).
                        s[i] += Mathf.Sin(2 * Mathf.PI * 1480 * t) * Mathf.Exp(-t * 9f) * Mathf.Min(1f, t * 400f) * gain;
                    }
                }
                return Make("ping", s);
            }

            // a zap - rising on a shot, a falling buzz when it fails
            public static AudioClip Zap(bool fizzle)
            {
                float[] s = new float[(int)(Rate * (fizzle ? 0.25f : 0.35f))];
                float phase = 0;
                for (int i = 0; i < s.Length; i++)
                {
                    float x = i / (float)s.Length;
                    // the frequency changes every sample, so phase is accumulated instead of
                    // computed from t; a fizzle falls linearly from 420 to 140 Hz, while a shot
                    // rises from 500 to 1600 Hz along Sqrt(x), doing most of the rise early.
                    float f = fizzle ? Mathf.Lerp(420f, 140f, x) : Mathf.Lerp(500f, 1600f, Mathf.Sqrt(x));
                    phase += 2 * Mathf.PI * f / Rate;
                    // the sign of a half-rate sine adds a square wave an octave below, which gives
                    // the fizzle its buzz.
                    float tone = Mathf.Sin(phase) + (fizzle ? 0.6f * Mathf.Sign(Mathf.Sin(phase * 0.5f)) : 0.3f * Mathf.Sin(phase * 2f));
                    float n = Noise() * (fizzle ? 0.35f : 0.12f);
                    // the attack covers the first 1/60 of the clip, then a linear fade reaches 0
                    // at the end.
                    s[i] = (tone * 0.5f + n) * Mathf.Min(1f, x * 60f) * (1f - x) * 0.35f;
                }
                return Make(fizzle ? "portalfail" : "portalshoot", s);
            }

            // a few quick notes - the key, the unlock
            public static AudioClip Notes(string name, float[] notes, float gap, float length, float gain)
            {
                // notes that start past the buffer's end are skipped, because start is then at
                // least s.Length and the inner loop does not run.
                float[] s = new float[(int)(Rate * length)];
                for (int n = 0; n < notes.Length; n++)
                {
                    int start = (int)(Rate * gap * n);
                    for (int i = start; i < s.Length; i++)
                    {
                        float t = (i - start) / (float)Rate;
                        float env = Mathf.Exp(-t * 5f) * Mathf.Min(1f, t * 300f);
                        s[i] += (Mathf.Sin(2 * Mathf.PI * notes[n] * t) + 0.25f * Mathf.Sin(2 * Mathf.PI * 2 * notes[n] * t)) * env * gain;
                    }
                }
                return Make(name, s);
            }

            // a mocking laugh - four falling wah notes, the last one long and wavering
            public static AudioClip WahWah()
            {
                float[] notes = { 311.1f, 293.7f, 277.2f, 261.6f };
                float[] lengths = { 0.32f, 0.32f, 0.32f, 0.9f };
                int total = 0;
                // uses the same truncation as the loop below, so pos + i always stays inside s.
                foreach (float d in lengths) total += (int)(Rate * d);
                float[] s = new float[total];
                int pos = 0;
                // carried across notes so each note joins the next without a jump in the wave.
                float phase = 0f;
                for (int n = 0; n < notes.Length; n++)
                {
                    int len = (int)(Rate * lengths[n]);
                    for (int i = 0; i < len; i++)
                    {
                        float t = i / (float)Rate;
                        float x = i / (float)len;
                        // only the last note wavers, by up to ±6 Hz, six times a second.
                        float vibrato = n == notes.Length - 1 ? Mathf.Sin(t * 2 * Mathf.PI * 6) * 6 : 0;
                        phase += 2 * Mathf.PI * (notes[n] + vibrato) / Rate;
                        // each note swells and fades on its own, at the rate its own length sets.
                        float env = Mathf.Sin(x * Mathf.PI);
                        float tone = Mathf.Sin(phase) + 0.5f * Mathf.Sin(phase * 2) + 0.3f * Mathf.Sin(phase * 3);
                        s[pos + i] = tone * env * 0.16f;
                    }
                    pos += len;
                }
                return Make("laugh", s);
            }

            // one clock tick
            public static AudioClip Tick()
            {
                float[] s = new float[(int)(Rate * 0.08f)];
                for (int i = 0; i < s.Length; i++)
                {
                    float t = i / (float)Rate;
                    // an 880 Hz tone plus its octave at half strength, mostly gone within a few
                    // tens of milliseconds.
                    s[i] = (Mathf.Sin(2 * Mathf.PI * 880 * t) + 0.5f * Mathf.Sin(2 * Mathf.PI * 1760 * t)) * Mathf.Exp(-t * 60f) * 0.35f;
                }
                return Make("tick", s);
            }

            // the clock running out - a low, buzzy klaxon that falls in pitch
            public static AudioClip Buzzer()
            {
                float[] s = new float[(int)(Rate * 1.2f)];
                float phase = 0;
                for (int i = 0; i < s.Length; i++)
                {
                    float x = i / (float)s.Length;
                    // pitch slides linearly from 330 to 110 Hz, with phase accumulated as in Zap.
                    phase += 2 * Mathf.PI * Mathf.Lerp(330f, 110f, x) / Rate;
                    // half square wave and half sine, for a harsh but not pure square tone.
                    float tone = Mathf.Sign(Mathf.Sin(phase)) * 0.5f + Mathf.Sin(phase) * 0.5f;
                    s[i] = tone * Mathf.Min(1f, x * 40f) * (1f - x) * 0.3f;
                }
                return Make("timeup", s);
            }

            // a soft hover bell
            public static AudioClip Bell()
            {
                float[] s = new float[(int)(Rate * 0.35f)];
                for (int i = 0; i < s.Length; i++)
                {
                    float t = i / (float)Rate;
                    float env = Mathf.Exp(-t * 14f) * Mathf.Min(1f, t * 400f);
                    // the same two frequencies as the Key clip, kept quiet at 0.12.
                    s[i] = (Mathf.Sin(2 * Mathf.PI * 1318.5f * t) * 0.6f + Mathf.Sin(2 * Mathf.PI * 1975.5f * t) * 0.25f) * env * 0.12f;
                }
                return Make("hover", s);
            }

            // a heartbeat - a low thump then a second fainter one
            public static AudioClip Heartbeat()
            {
                float[] s = new float[(int)(Rate * 0.5f)];
                for (int i = 0; i < s.Length; i++)
                {
                    float t = i / (float)Rate;
                    float thump = Mathf.Sin(2 * Mathf.PI * 55 * t) * Mathf.Exp(-t * 22f);
                    // the second thump starts 0.18 s in, a little lower at 48 Hz and at 0.7 of the
                    // first's strength.
                    float thump2 = t > 0.18f ? Mathf.Sin(2 * Mathf.PI * 48 * (t - 0.18f)) * Mathf.Exp(-(t - 0.18f) * 26f) * 0.7f : 0;
                    s[i] = (thump + thump2) * 0.9f;
                }
                return Make("heartbeat", s);
            }

            // a monster growl - a rough tone and noise through soft clipping, with jittered pitch.
            // low intensity wobbles around a low pitch; full intensity slides downward.
            public static AudioClip Growl(string name, float length, float intensity)
            {
                float[] s = new float[(int)(Rate * length)];
                float lp = 0, phase = 0;
                for (int i = 0; i < s.Length; i++)
                {
                    float x = i / (float)s.Length;
                    // an intensity of 1 or more takes the falling 420 to 160 Hz slide; below that,
                    // the pitch wobbles 12 Hz around 70 Hz.
                    float f = intensity >= 1 ? Mathf.Lerp(420f, 160f, x) : 70f + Mathf.Sin(x * 9f) * 12f;
                    // each sample's step is jittered by up to ±8% for a rough pitch.
                    phase += 2 * Mathf.PI * f * (1f + Noise() * 0.08f) / Rate;
                    lp += (Noise() - lp) * (intensity >= 1 ? 0.35f : 0.08f);
                    float tone = Mathf.Sin(phase) + 0.6f * Mathf.Sin(phase * 2.01f) + lp * 1.5f;
                    // rises over the first 1/12 of the clip, then falls as (1 - x)^1.5.
                    float env = Mathf.Min(1f, x * 12f) * Mathf.Pow(1f - x, 1.5f);
                    // Tanh soft-clips the sum into ±1 before scaling, and intensity also scales
                    // the level, so the 0.6 growl plays quieter than the scream.
                    s[i] = (float)System.Math.Tanh(tone * 2.5f) * env * 0.5f * intensity;
                }
                return Make(name, s);
            }
        }
    }
}
