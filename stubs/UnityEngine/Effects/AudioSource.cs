// Stand-in for UnityEngine.AudioSource (see README).
using System;

namespace UnityEngine
{
    // Plays nothing; keeps a play clock against Time.time so isPlaying and time behave.
    public sealed class AudioSource : Behaviour
    {
        private AudioClip clipValue;
        private float volumeValue = 1f;
        private float pitchValue = 1f;

        public bool loop;
        public bool mute;
        public bool playOnAwake = true;
        public float spatialBlend;
        public float minDistance = 1f;
        public float maxDistance = 500f;

        [NonSerialized] private bool playing;
        [NonSerialized] private bool paused;
        [NonSerialized] private float position;
        [NonSerialized] private float oneShotLeft;
        [NonSerialized] private float lastTime;

        public AudioClip clip
        {
            get { return clipValue; }
            set
            {
                if (value != clipValue)
                {
                    Stop();
                }
                clipValue = value;
            }
        }

        public float volume
        {
            get { return volumeValue; }
            set { volumeValue = Mathf.Clamp01(value); }
        }

        public float pitch
        {
            get { return pitchValue; }
            set
            {
                Advance();
                pitchValue = value;
            }
        }

        public bool isPlaying
        {
            get
            {
                Advance();
                return (playing || oneShotLeft > 0f) && !paused;
            }
        }

        // Position in the clip, in seconds.
        public float time
        {
            get
            {
                Advance();
                return position;
            }
            set
            {
                Advance();
                float length = clipValue ? clipValue.length : 0f;
                position = Mathf.Clamp(value, 0f, length);
            }
        }

        public void Play()
        {
            if (!isActiveAndEnabled)
            {
                return;
            }
            StartPlaying();
        }

        public void Pause()
        {
            Advance();
            paused = true;
        }

        public void UnPause()
        {
            Advance();
            paused = false;
        }

        public void Stop()
        {
            playing = false;
            paused = false;
            position = 0f;
            oneShotLeft = 0f;
        }

        public void PlayOneShot(AudioClip clip)
        {
            PlayOneShot(clip, 1f);
        }

        /// <summary>
        /// volumeScale is ignored in this stub, while Unity plays the one-shot at that volume. The
        /// one-shot never moves time; it only keeps isPlaying true until the longest one-shot
        /// length still running has passed.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (!clip || !isActiveAndEnabled)
            {
                return;
            }
            Advance();
            oneShotLeft = Mathf.Max(oneShotLeft, clip.length);
        }

        // Makes a temporary object playing the clip at the point, destroyed when the clip ends.
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
        {
            if (!clip)
            {
                return;
            }
            GameObject go = new GameObject("One shot audio");
            go.transform.position = position;
            AudioSource source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.spatialBlend = 1f;
            source.volume = volume;
            source.Play();
            Destroy(go, clip.length);
        }

        private void OnEnable()
        {
            if (playOnAwake && clipValue)
            {
                StartPlaying();
            }
        }

        private void OnDisable()
        {
            Stop();
        }

        private void StartPlaying()
        {
            if (!clipValue)
            {
                return;
            }
            Advance();
            // Playing restarts, paused resumes, stopped starts from time.
            if ((playing && !paused) || position >= clipValue.length)
            {
                position = 0f;
            }
            playing = true;
            paused = false;
        }

        // Moves the clock on by the time passed since the last call; paused time is skipped.
        private void Advance()
        {
            // Play position follows Time.time and moves only when a member calls this. So it halts
            // when the game clock halts, unlike Unity, where playback runs on the audio clock and
            // is unaffected by the time scale.
            float now = Time.time;
            float passed = now - lastTime;
            lastTime = now;
            if (passed <= 0f || paused)
            {
                return;
            }
            float step = passed * pitchValue;
            if (oneShotLeft > 0f)
            {
                oneShotLeft = Mathf.Max(0f, oneShotLeft - Math.Abs(step));
            }
            if (!playing)
            {
                return;
            }
            float length = clipValue ? clipValue.length : 0f;
            position += step;
            if (loop && length > 0f)
            {
                position %= length;
                if (position < 0f)
                {
                    position += length;
                }
            }
            else if (position >= length || position < 0f)
            {
                playing = false;
                position = 0f;
            }
        }
    }
}
