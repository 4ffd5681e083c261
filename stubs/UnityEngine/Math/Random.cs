// Stand-in for UnityEngine.Random (see README).
using System;

namespace UnityEngine
{
    // Seeded through InitState; backed by System.Random.
    public static class Random
    {
        private static System.Random s_Rng = new System.Random();
        private static readonly object s_Lock = new object();

        /// <summary>
        /// A seed feeds System.Random here, so the numbers drawn after InitState will not match
        /// what Unity, which uses its own Xorshift generator, gives for the same seed.
        /// </summary>
        public static void InitState(int seed)
        {
            lock (s_Lock)
            {
                s_Rng = new System.Random(seed);
            }
        }

        private static double NextDouble()
        {
            lock (s_Lock)
            {
                return s_Rng.NextDouble();
            }
        }

        // In [0, 1], both ends included.
        public static float value
        {
            get
            {
                lock (s_Lock)
                {
                    return s_Rng.Next(0, 0x1000001) / (float)0x1000000;
                }
            }
        }

        // Both ends included.
        public static float Range(float min, float max)
        {
            return min + (max - min) * value;
        }

        // max excluded; when max < min, a value in (max, min].
        public static int Range(int min, int max)
        {
            if (min == max)
            {
                return min;
            }
            lock (s_Lock)
            {
                if (max > min)
                {
                    return (int)(min + (long)(s_Rng.NextDouble() * ((long)max - min)));
                }
                return (int)(min - (long)(s_Rng.NextDouble() * ((long)min - max)));
            }
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 v = new Vector3((float)NextDouble() * 2f - 1f, (float)NextDouble() * 2f - 1f, (float)NextDouble() * 2f - 1f);
                    if (v.sqrMagnitude <= 1f)
                    {
                        return v;
                    }
                }
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 v = insideUnitSphere;
                    float sqr = v.sqrMagnitude;
                    if (sqr > 1e-4f)
                    {
                        return v / (float)Math.Sqrt(sqr);
                    }
                }
            }
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                while (true)
                {
                    Vector2 v = new Vector2((float)NextDouble() * 2f - 1f, (float)NextDouble() * 2f - 1f);
                    if (v.sqrMagnitude <= 1f)
                    {
                        return v;
                    }
                }
            }
        }

        // Uniformly distributed rotation.
        public static Quaternion rotation
        {
            get
            {
                double u1 = NextDouble();
                double u2 = NextDouble() * 2.0 * Math.PI;
                double u3 = NextDouble() * 2.0 * Math.PI;
                double a = Math.Sqrt(1.0 - u1);
                double b = Math.Sqrt(u1);
                return new Quaternion((float)(a * Math.Sin(u2)), (float)(a * Math.Cos(u2)), (float)(b * Math.Sin(u3)), (float)(b * Math.Cos(u3)));
            }
        }

        public static Quaternion rotationUniform { get { return rotation; } }
    }
}
