/*
 * Loads four optional sound effects from 16-bit mono WAV files at construction and plays them on
 * demand. The int constants index both the file-name table and the clip array, so they must stay
 * in the same order as Names. A file that is missing or fails to parse is logged and left as a
 * null clip, and every play method then does nothing for that index. Play creates short-lived
 * one-shot objects, while StartWaitingLoop attaches a looping source that its caller must stop and
 * destroy.
 */
using System;
using System.IO;
using BepInEx.Logging;
using UnityEngine;

namespace NullscapeOperator
{
    internal sealed class OperatorSounds : IDisposable
    {
        internal const int Spawn = 0;
        internal const int Waiting = 1;
        internal const int Vanish = 2;
        internal const int Kill = 3;

        /// <summary>
        /// Read only when a source is created, so changing it does not affect sounds already
        /// playing; a value of zero or less mutes new sounds.
        /// </summary>
        internal float Volume { get; set; }

        private static readonly string[] Names = { "spawn.wav", "waiting.wav", "vanish.wav", "kill.wav" };
        private readonly AudioClip[] clips = new AudioClip[Names.Length];
        private readonly ManualLogSource log;

        internal OperatorSounds(string directory, float volume, ManualLogSource logger)
        {
            log = logger;
            Volume = Mathf.Clamp01(volume);
            for (int index = 0; index < Names.Length; index++)
            {
                string path = Path.Combine(directory, Names[index]);
                try
                {
                    clips[index] = LoadPcm16Wav(path);
                }
                catch (Exception exception)
                {
                    log.LogWarning("Operator sound disabled for " + Names[index] + ": " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Out-of-range indices return null, just like an unloaded clip.
        /// </summary>
        internal AudioClip Clip(int index)
        {
            if (index < 0 || index >= clips.Length)
                return null;
            return clips[index];
        }

        internal void Play(int index)
        {
            AudioClip clip = Clip(index);
            if (clip == null || Volume <= 0f)
                return;

            // Each one-shot gets its own host object that survives scene loads, so a vanish or
            // kill sound is not cut off by a level change. The host is destroyed a quarter second
            // after the clip ends.
            GameObject host = new GameObject("NullscapeOperator_Sound_" + index);
            UnityEngine.Object.DontDestroyOnLoad(host);
            AudioSource source = host.AddComponent<AudioSource>();
            source.playOnAwake = false;
            // A spatialBlend of 0 plays the sound as flat 2D audio, independent of where the
            // listener is.
            source.spatialBlend = 0f;
            source.loop = false;
            source.volume = Volume;
            source.clip = clip;
            source.Play();
            UnityEngine.Object.Destroy(host, clip.length + 0.25f);
        }

        internal AudioSource StartWaitingLoop(GameObject owner)
        {
            AudioClip clip = Clip(Waiting);
            if (clip == null || Volume <= 0f || owner == null)
                return null;
            // The returned source belongs to the caller; OperatorEncounter stops and destroys it
            // when it leaves Waiting.
            AudioSource source = owner.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 0f;
            source.loop = true;
            source.volume = Volume;
            source.clip = clip;
            source.Play();
            return source;
        }

        // Minimal mono PCM WAV parser. Keeps the mod zero-dependency: it does not
        // require UnityWebRequest, Ogg/Vorbis codecs, or any extra assembly.
        private static AudioClip LoadPcm16Wav(string filename)
        {
            using (FileStream f = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (BinaryReader r = new BinaryReader(f))
            {
                // The RIFF size field that follows this tag is skipped, because chunk bounds are
                // checked against the stream length instead.
                if (new string(r.ReadChars(4)) != "RIFF")
                    throw new InvalidDataException("Missing RIFF header");
                r.ReadUInt32();
                if (new string(r.ReadChars(4)) != "WAVE")
                    throw new InvalidDataException("Missing WAVE header");

                ushort format = 0, channels = 0, bits = 0;
                int rate = 0;
                byte[] pcm = null;
                // Walks chunk headers until fewer than 8 bytes remain; a later fmt or data chunk
                // overrides an earlier one.
                while (f.Position + 8 <= f.Length)
                {
                    string id = new string(r.ReadChars(4));
                    uint size = r.ReadUInt32();
                    // Chunks are padded to an even length, so a 5-byte chunk advances 6 bytes.
                    // Letting next exceed the length by one tolerates a file whose final pad byte
                    // is missing.
                    long next = f.Position + size + (size & 1);
                    if (next > f.Length + 1)
                        throw new InvalidDataException("Invalid WAV chunk size");

                    // Skips the byte-rate and block-align fields; any fmt bytes past the first 16
                    // are skipped by the seek at the end of the loop.
                    if (id == "fmt " && size >= 16)
                    {
                        format = r.ReadUInt16();
                        channels = r.ReadUInt16();
                        rate = r.ReadInt32();
                        r.ReadUInt32();
                        r.ReadUInt16();
                        bits = r.ReadUInt16();
                    }
                    else if (id == "data")
                    {
                        // Caps the buffer at 2,205,000 bytes, which is 25 seconds of 16-bit mono
                        // audio at 44100 Hz.
                        if (size > 2205000u)
                            throw new InvalidDataException("Audio is too long");
                        pcm = r.ReadBytes((int)size);
                    }
                    // Seeking to next also skips unread chunk bodies and the pad byte.
                    f.Position = Math.Min(next, f.Length);
                }

                // Accepts only uncompressed format code 1, with an even byte count covering at
                // least one sample.
                if (format != 1 || channels != 1 || bits != 16 || rate < 8000 || rate > 96000 ||
                    pcm == null || pcm.Length < 2 || pcm.Length % 2 != 0)
                    throw new InvalidDataException("Expected mono PCM16 WAV");

                float[] samples = new float[pcm.Length / 2];
                for (int index = 0; index < samples.Length; index++)
                {
                    // Little-endian bytes form a signed sample that is scaled into [-1, 1). For
                    // example, bytes 0xFF and 0x7F give 32767, about 0.99997, and the lowest
                    // sample value gives exactly -1.
                    short value = (short)(pcm[index * 2] | (pcm[index * 2 + 1] << 8));
                    samples[index] = value / 32768f;
                }

                // Creates a non-streamed clip named after the file.
                AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(filename), samples.Length, 1, rate, false);
                // On failure the half-built clip is destroyed before throwing, so the
                // constructor's warning path does not leave it behind.
                if (!clip.SetData(samples, 0))
                {
                    UnityEngine.Object.Destroy(clip);
                    throw new IOException("AudioClip.SetData failed");
                }
                return clip;
            }
        }

        /// <summary>
        /// Destroys the loaded clips; one-shot hosts destroy themselves on their own timers.
        /// </summary>
        public void Dispose()
        {
            foreach (AudioClip clip in clips)
            {
                if (clip != null)
                    UnityEngine.Object.Destroy(clip);
            }
        }
    }
}
