// Stand-in for UnityEngine.SpatialTracking.TrackedPoseDriver (see README).
namespace UnityEngine.SpatialTracking
{
    // Holds which pose it follows; the host moves tracked objects itself.
    public class TrackedPoseDriver : MonoBehaviour
    {
        public enum DeviceType
        {
            GenericXRDevice = 0,
            GenericXRController = 1,
            GenericXRRemote = 2
        }

        public enum TrackedPose
        {
            LeftEye = 0,
            RightEye = 1,
            Center = 2,
            Head = 3,
            LeftPose = 4,
            RightPose = 5,
            ColorCamera = 6,
            RemotePose = 10
        }

        public enum TrackingType
        {
            RotationAndPosition = 0,
            RotationOnly = 1,
            PositionOnly = 2
        }

        public enum UpdateType
        {
            UpdateAndBeforeRender = 0,
            Update = 1,
            BeforeRender = 2
        }

        public DeviceType deviceType;
        public TrackedPose poseSource = TrackedPose.Center;
        public TrackingType trackingType;
        public UpdateType updateType;
        public bool UseRelativeTransform;

        /// <summary>
        /// Every device and pose pair is accepted here. Unity's version returns false when the pose
        /// is not valid for the device type.
        /// </summary>
        public bool SetPoseSource(DeviceType deviceType, TrackedPose pose)
        {
            this.deviceType = deviceType;
            poseSource = pose;
            return true;
        }
    }
}
