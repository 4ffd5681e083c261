// Stand-in for the joints: data only, nothing is solved; OnJointBreak comes from the host or a test (see README).
namespace UnityEngine
{
    [System.Serializable]
    public struct SoftJointLimit
    {
        public float limit { get; set; }

        public float bounciness { get; set; }

        public float contactDistance { get; set; }
    }

    [System.Serializable]
    public struct JointDrive
    {
        public float positionSpring { get; set; }

        public float positionDamper { get; set; }

        public float maximumForce { get; set; }
    }

    public class Joint : Component
    {
        Rigidbody connected;
        Vector3 jointAnchor = Vector3.zero;
        Vector3 jointConnectedAnchor = Vector3.zero;
        bool autoConnected = true;
        Vector3 jointAxis = Vector3.right;
        float maxForce = float.PositiveInfinity;
        float maxTorque = float.PositiveInfinity;
        bool collide;
        bool preprocessing = true;
        float ownMassScale = 1f;
        float otherMassScale = 1f;

        public Rigidbody connectedBody
        {
            get { return connected; }
            set { connected = value; }
        }

        public Vector3 anchor
        {
            get { return jointAnchor; }
            set { jointAnchor = value; }
        }

        // While auto-configured, the anchor's world point seen from the connected body (or the world).
        public Vector3 connectedAnchor
        {
            get { return autoConnected ? AutoConnectedAnchor() : jointConnectedAnchor; }
            set { jointConnectedAnchor = value; }
        }

        // Turning auto-configure off keeps the value computed so far.
        public bool autoConfigureConnectedAnchor
        {
            get { return autoConnected; }
            set
            {
                if (autoConnected && !value)
                {
                    jointConnectedAnchor = AutoConnectedAnchor();
                }
                autoConnected = value;
            }
        }

        public Vector3 axis
        {
            get { return jointAxis; }
            set { jointAxis = value; }
        }

        public float breakForce
        {
            get { return maxForce; }
            set { maxForce = value; }
        }

        public float breakTorque
        {
            get { return maxTorque; }
            set { maxTorque = value; }
        }

        public bool enableCollision
        {
            get { return collide; }
            set { collide = value; }
        }

        public bool enablePreprocessing
        {
            get { return preprocessing; }
            set { preprocessing = value; }
        }

        public float massScale
        {
            get { return ownMassScale; }
            set { ownMassScale = value; }
        }

        public float connectedMassScale
        {
            get { return otherMassScale; }
            set { otherMassScale = value; }
        }

        // Nothing is solved, so these stay zero unless the host or a test sets them.
        [field: System.NonSerialized]
        public Vector3 currentForce { get; set; }

        [field: System.NonSerialized]
        public Vector3 currentTorque { get; set; }

        Vector3 AutoConnectedAnchor()
        {
            Vector3 world = transform.TransformPoint(jointAnchor);
            return connected != null ? connected.transform.InverseTransformPoint(world) : world;
        }
    }

    public class FixedJoint : Joint
    {
    }

    public class SpringJoint : Joint
    {
        float springForce = 2f;
        float damping = 0.2f;
        float min;
        float max;
        float slack = 0.025f;

        public float spring
        {
            get { return springForce; }
            set { springForce = value; }
        }

        public float damper
        {
            get { return damping; }
            set { damping = value; }
        }

        public float minDistance
        {
            get { return min; }
            set { min = value; }
        }

        public float maxDistance
        {
            get { return max; }
            set { max = value; }
        }

        public float tolerance
        {
            get { return slack; }
            set { slack = value; }
        }
    }

    public class ConfigurableJoint : Joint
    {
        Vector3 otherAxis = Vector3.up;
        ConfigurableJointMotion motionX = ConfigurableJointMotion.Free;
        ConfigurableJointMotion motionY = ConfigurableJointMotion.Free;
        ConfigurableJointMotion motionZ = ConfigurableJointMotion.Free;
        ConfigurableJointMotion angularX = ConfigurableJointMotion.Free;
        ConfigurableJointMotion angularY = ConfigurableJointMotion.Free;
        ConfigurableJointMotion angularZ = ConfigurableJointMotion.Free;
        SoftJointLimit linear;
        SoftJointLimit lowAngularX;
        SoftJointLimit highAngularX;
        SoftJointLimit angularYLim;
        SoftJointLimit angularZLim;
        /// <summary>
        /// The drives start as default JointDrive values, with maximumForce 0, unlike Unity, whose
        /// ConfigurableJoint drives start with maximumForce at float.MaxValue; code that reads a
        /// drive, sets only its springs and writes it back keeps 0 here.
        /// </summary>
        JointDrive driveX;
        JointDrive driveY;
        JointDrive driveZ;
        JointDrive driveAngularX;
        JointDrive driveAngularYZ;
        JointDrive driveSlerp;
        Vector3 targetPos = Vector3.zero;
        Vector3 targetVel = Vector3.zero;
        Quaternion targetRot = Quaternion.identity;
        Vector3 targetAngVel = Vector3.zero;
        JointProjectionMode projection = JointProjectionMode.None;
        float projDistance = 0.1f;
        float projAngle = 180f;
        bool worldSpace;
        bool swap;

        public Vector3 secondaryAxis
        {
            get { return otherAxis; }
            set { otherAxis = value; }
        }

        public ConfigurableJointMotion xMotion
        {
            get { return motionX; }
            set { motionX = value; }
        }

        public ConfigurableJointMotion yMotion
        {
            get { return motionY; }
            set { motionY = value; }
        }

        public ConfigurableJointMotion zMotion
        {
            get { return motionZ; }
            set { motionZ = value; }
        }

        public ConfigurableJointMotion angularXMotion
        {
            get { return angularX; }
            set { angularX = value; }
        }

        public ConfigurableJointMotion angularYMotion
        {
            get { return angularY; }
            set { angularY = value; }
        }

        public ConfigurableJointMotion angularZMotion
        {
            get { return angularZ; }
            set { angularZ = value; }
        }

        public SoftJointLimit linearLimit
        {
            get { return linear; }
            set { linear = value; }
        }

        public SoftJointLimit lowAngularXLimit
        {
            get { return lowAngularX; }
            set { lowAngularX = value; }
        }

        public SoftJointLimit highAngularXLimit
        {
            get { return highAngularX; }
            set { highAngularX = value; }
        }

        public SoftJointLimit angularYLimit
        {
            get { return angularYLim; }
            set { angularYLim = value; }
        }

        public SoftJointLimit angularZLimit
        {
            get { return angularZLim; }
            set { angularZLim = value; }
        }

        public JointDrive xDrive
        {
            get { return driveX; }
            set { driveX = value; }
        }

        public JointDrive yDrive
        {
            get { return driveY; }
            set { driveY = value; }
        }

        public JointDrive zDrive
        {
            get { return driveZ; }
            set { driveZ = value; }
        }

        public JointDrive angularXDrive
        {
            get { return driveAngularX; }
            set { driveAngularX = value; }
        }

        public JointDrive angularYZDrive
        {
            get { return driveAngularYZ; }
            set { driveAngularYZ = value; }
        }

        public JointDrive slerpDrive
        {
            get { return driveSlerp; }
            set { driveSlerp = value; }
        }

        public Vector3 targetPosition
        {
            get { return targetPos; }
            set { targetPos = value; }
        }

        public Vector3 targetVelocity
        {
            get { return targetVel; }
            set { targetVel = value; }
        }

        public Quaternion targetRotation
        {
            get { return targetRot; }
            set { targetRot = value; }
        }

        public Vector3 targetAngularVelocity
        {
            get { return targetAngVel; }
            set { targetAngVel = value; }
        }

        public JointProjectionMode projectionMode
        {
            get { return projection; }
            set { projection = value; }
        }

        public float projectionDistance
        {
            get { return projDistance; }
            set { projDistance = value; }
        }

        public float projectionAngle
        {
            get { return projAngle; }
            set { projAngle = value; }
        }

        public bool configuredInWorldSpace
        {
            get { return worldSpace; }
            set { worldSpace = value; }
        }

        public bool swapBodies
        {
            get { return swap; }
            set { swap = value; }
        }
    }
}
