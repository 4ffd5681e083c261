// Stand-in for UnityEngine.XR.XRDevice (see README).
namespace UnityEngine.XR
{
    public enum TrackingSpaceType
    {
        Stationary = 0,
        RoomScale = 1
    }

    // Reports the device the host describes; by default none is present and the model is empty.
    public static class XRDevice
    {
        private static string deviceModel = "";
        private static bool present;
        private static float deviceRefreshRate;
        private static TrackingSpaceType trackingSpace;

        public static string model
        {
            get { return deviceModel; }
        }

        public static bool isPresent
        {
            get { return present; }
        }

        public static float refreshRate
        {
            get { return deviceRefreshRate; }
        }

        public static bool SetTrackingSpaceType(TrackingSpaceType type)
        {
            trackingSpace = type;
            return true;
        }

        public static TrackingSpaceType GetTrackingSpaceType()
        {
            return trackingSpace;
        }

        // Host API: describes the headset, e.g. SetDevice("Vive MV", true, 90f); SetDevice("", false, 0f) for none.
        public static void SetDevice(string model, bool isPresent, float refreshRate)
        {
            deviceModel = model ?? "";
            present = isPresent;
            deviceRefreshRate = refreshRate;
        }
    }
}
