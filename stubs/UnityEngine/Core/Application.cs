// Stand-in for UnityEngine.Application (see README).
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        static string dataFolder;

        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        public static event LogCallback logMessageReceivedThreaded;

        public static bool isEditor
        {
            get { return false; }
        }

        public static bool isPlaying
        {
            get { return true; }
        }

        public static bool isMobilePlatform
        {
            get { return false; }
        }

        public static bool isFocused
        {
            get { return true; }
        }

        public static int targetFrameRate { get; set; } = -1;

        public static bool runInBackground { get; set; }

        public static string productName { get; set; } = "ToyTrains";

        public static string companyName { get; set; } = "";

        public static string version { get; set; } = "1.0";

        public static string unityVersion
        {
            get { return "2017.4.0f1"; }
        }

        // Set by Quit(); the host may look at it.
        public static bool quitRequested { get; internal set; }

        // A writable folder under the system temp folder unless the host sets one.
        public static string persistentDataPath
        {
            get
            {
                if (dataFolder == null)
                {
                    dataFolder = Path.Combine(Path.GetTempPath(), "unity-standin-data");
                }
                Directory.CreateDirectory(dataFolder);
                return dataFolder;
            }
            set { dataFolder = value; }
        }

        /// <summary>
        /// Gives the same folder as persistentDataPath, unlike Unity, where dataPath is the game's
        /// own data folder.
        /// </summary>
        public static string dataPath
        {
            get { return persistentDataPath; }
        }

        public static string temporaryCachePath
        {
            get { return Path.GetTempPath(); }
        }

        public static string streamingAssetsPath
        {
            get { return Path.Combine(persistentDataPath, "StreamingAssets"); }
        }

        public static void Quit()
        {
            quitRequested = true;
        }

        /// <summary>
        /// Only sets quitRequested and ignores exitCode, whereas Unity's Quit shuts the player
        /// down.
        /// </summary>
        public static void Quit(int exitCode)
        {
            quitRequested = true;
        }

        /// <summary>
        /// Only logs the URL, where Unity hands it to the system to open.
        /// </summary>
        public static void OpenURL(string url)
        {
            Debug.Log("OpenURL: " + url);
        }

        internal static void RaiseLog(string message, string stackTrace, LogType type)
        {
            LogCallback handler = logMessageReceived;
            if (handler != null)
            {
                handler(message, stackTrace, type);
            }
            handler = logMessageReceivedThreaded;
            if (handler != null)
            {
                handler(message, stackTrace, type);
            }
        }

        internal static void Reset()
        {
            quitRequested = false;
        }
    }
}
