// Stand-in for UnityEngine.AudioListener (see README).
namespace UnityEngine
{
    public sealed class AudioListener : Behaviour
    {
        private static float masterVolume = 1f;

        public static float volume
        {
            get { return masterVolume; }
            set { masterVolume = value; }
        }

        /// <summary>
        /// Only the flag is stored here, and no AudioSource reads it, whereas Unity's pause
        /// silences the listener's audio.
        /// </summary>
        public static bool pause { get; set; }
    }
}
