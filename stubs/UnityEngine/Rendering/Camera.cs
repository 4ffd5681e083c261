// Stand-in for UnityEngine.Camera and UnityEngine.DepthTextureMode (see README).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // Holds its settings and computes its matrices; renders nothing. The player loop calls
    // RunRenderCallbacks after LateUpdate to raise the per-camera hooks.
    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public enum StereoscopicEye
        {
            Left = 0,
            Right = 1
        }

        public static CameraCallback onPreCull;

        private static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> messages = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();

        private float fov = 60f;
        private float near = 0.3f;
        private float far = 1000f;
        private float fixedAspect = -1f;
        private RenderTexture target;
        private DepthTextureMode depthMode;
        private bool customProjection;
        private Matrix4x4 projection;
        private bool customView;
        private Matrix4x4 view;

        // The first enabled camera tagged MainCamera on an active object, or null.
        public static Camera main
        {
            get
            {
                foreach (Camera cam in FindObjectsOfType<Camera>())
                {
                    if (cam.enabled && cam.CompareTag("MainCamera"))
                    {
                        return cam;
                    }
                }
                return null;
            }
        }

        public float fieldOfView
        {
            get { return fov; }
            set { fov = value; }
        }

        public float nearClipPlane
        {
            get { return near; }
            set { near = value; }
        }

        public float farClipPlane
        {
            get { return far; }
            set { far = value; }
        }

        // The target texture's shape, else 16:9, unless set.
        public float aspect
        {
            // Without a set aspect or a target texture this falls back to a fixed 16:9, where
            // Unity uses the screen's width over height.
            get
            {
                if (fixedAspect > 0f)
                {
                    return fixedAspect;
                }
                if (target != null && target.height > 0)
                {
                    return (float)target.width / target.height;
                }
                return 16f / 9f;
            }
            set { fixedAspect = value; }
        }

        public RenderTexture targetTexture
        {
            get { return target; }
            set { target = value; }
        }

        public DepthTextureMode depthTextureMode
        {
            get { return depthMode; }
            set { depthMode = value; }
        }

        /// <summary>
        /// Always false here, where Unity reports true while the camera renders in stereo.
        /// </summary>
        public bool stereoEnabled
        {
            get { return false; }
        }

        // Perspective from fieldOfView, aspect and the clip planes (OpenGL style), unless set.
        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (customProjection)
                {
                    return projection;
                }
                float f = 1f / (float)Math.Tan(fov * Math.PI / 360.0);
                Matrix4x4 m = new Matrix4x4();
                m.m00 = f / aspect;
                m.m11 = f;
                m.m22 = -(far + near) / (far - near);
                m.m23 = -2f * far * near / (far - near);
                m.m32 = -1f;
                return m;
            }
            set
            {
                projection = value;
                customProjection = true;
            }
        }

        // The transform's world-to-local with z flipped (the camera looks down -z in view space), unless set.
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                if (customView)
                {
                    return view;
                }
                Matrix4x4 m = transform.worldToLocalMatrix;
                m.m20 = -m.m20;
                m.m21 = -m.m21;
                m.m22 = -m.m22;
                m.m23 = -m.m23;
                return m;
            }
            set
            {
                view = value;
                customView = true;
            }
        }

        public void ResetProjectionMatrix()
        {
            customProjection = false;
        }

        public void ResetWorldToCameraMatrix()
        {
            customView = false;
        }

        /// <summary>
        /// The eye is ignored and the mono projection is returned for both eyes, while Unity gives
        /// each eye its own matrix.
        /// </summary>
        public Matrix4x4 GetStereoProjectionMatrix(StereoscopicEye eye)
        {
            return projectionMatrix;
        }

        /// <summary>
        /// Both eyes get the mono view here, unlike Unity, which offsets each eye's view.
        /// </summary>
        public Matrix4x4 GetStereoViewMatrix(StereoscopicEye eye)
        {
            return worldToCameraMatrix;
        }

        /// <summary>
        /// This does nothing here, where Unity renders the camera into its target at once.
        /// </summary>
        public void Render()
        {
        }

        // For each enabled camera on an active object: onPreCull, then OnPreCull and OnPostRender on
        // the camera object's enabled scripts.
        internal static void RunRenderCallbacks()
        {
            foreach (Camera cam in FindObjectsOfType<Camera>())
            {
                if (cam == null || !cam.enabled)
                {
                    continue;
                }
                CameraCallback callback = onPreCull;
                if (callback != null)
                {
                    try
                    {
                        callback(cam);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
                Send(cam, "OnPreCull");
                Send(cam, "OnPostRender");
            }
        }

        private static void Send(Camera cam, string message)
        {
            if (cam == null)
            {
                return;
            }
            foreach (MonoBehaviour script in cam.GetComponents<MonoBehaviour>())
            {
                if (script == null || !script.enabled)
                {
                    continue;
                }
                MethodInfo method = FindMessage(script.GetType(), message);
                if (method == null)
                {
                    continue;
                }
                try
                {
                    method.Invoke(script, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException);
                }
            }
        }

        // The most derived parameterless method of that name, private or not.
        private static MethodInfo FindMessage(Type type, string message)
        {
            KeyValuePair<Type, string> key = new KeyValuePair<Type, string>(type, message);
            lock (messages)
            {
                MethodInfo found;
                if (messages.TryGetValue(key, out found))
                {
                    return found;
                }
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (found != null)
                    {
                        break;
                    }
                }
                messages[key] = found;
                return found;
            }
        }
    }

    [Flags]
    public enum DepthTextureMode
    {
        None = 0,
        Depth = 1,
        DepthNormals = 2,
        MotionVectors = 4
    }
}
