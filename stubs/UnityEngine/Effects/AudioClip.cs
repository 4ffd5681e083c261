// Stand-in for UnityEngine.AudioClip (see README).
namespace UnityEngine
{
    // Sound data: only its size is kept, no samples.
    public sealed class AudioClip : Object
    {
        private int sampleCount;
        private int channelCount = 1;
        private int sampleRate = 44100;

        private AudioClip()
        {
        }

        public float length
        {
            get { return sampleRate > 0 ? (float)sampleCount / sampleRate : 0f; }
        }

        public int samples
        {
            get { return sampleCount; }
        }

        public int channels
        {
            get { return channelCount; }
        }

        public int frequency
        {
            get { return sampleRate; }
        }

        // Makes a silent clip of lengthSamples samples per channel at frequency Hz.
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            AudioClip clip = new AudioClip();
            clip.name = name;
            clip.sampleCount = lengthSamples;
            clip.channelCount = channels;
            clip.sampleRate = frequency;
            return clip;
        }
    }
}
