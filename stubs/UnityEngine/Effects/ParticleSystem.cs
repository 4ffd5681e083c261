// Stand-in for UnityEngine.ParticleSystem and its nested types (see README).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1,
        Custom = 2
    }

    // Keeps its settings and a list of particles; nothing moves or ages.
    public sealed class ParticleSystem : Component
    {
        // Settings, reached through the module structs.
        internal MinMaxGradient startColorValue = new MinMaxGradient(Color.white);
        internal MinMaxCurve startSizeValue = new MinMaxCurve(1f);
        internal MinMaxCurve startSpeedValue = new MinMaxCurve(5f);
        internal MinMaxCurve startLifetimeValue = new MinMaxCurve(5f);
        internal int maxParticlesValue = 1000;
        internal ParticleSystemSimulationSpace simulationSpaceValue;
        /// <summary>
        /// Loop and duration are only stored: a non-looping system here stays playing until Stop is
        /// called, whereas in Unity it ends once its duration has run and its particles are gone.
        /// </summary>
        internal bool loopValue = true;
        internal float durationValue = 5f;
        internal bool playOnAwakeValue = true;
        internal bool emissionEnabled = true;
        /// <summary>
        /// Emission enabled and rate over time are only stored, and nothing emits on its own; Unity
        /// emits rateOverTime particles per second while playing. Here particles only come from
        /// Emit or SetParticles.
        /// </summary>
        internal MinMaxCurve rateOverTimeValue = new MinMaxCurve(10f);

        [NonSerialized] private bool playing;
        [NonSerialized] private bool paused;
        [NonSerialized] private List<Particle> particles;

        public MainModule main
        {
            get { return new MainModule(this); }
        }

        public EmissionModule emission
        {
            get { return new EmissionModule(this); }
        }

        public bool isPlaying
        {
            get { return playing && !paused; }
        }

        public bool isEmitting
        {
            get { return playing && !paused; }
        }

        public bool isPaused
        {
            get { return paused; }
        }

        public bool isStopped
        {
            get { return !playing && !paused; }
        }

        public int particleCount
        {
            get { return particles == null ? 0 : particles.Count; }
        }

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                system.playing = true;
                system.paused = false;
            }
        }

        // Stops emitting; the particles already out stay.
        public void Stop(bool withChildren = true)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                system.playing = false;
                system.paused = false;
            }
        }

        public void Pause(bool withChildren = true)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                system.paused = true;
            }
        }

        public void Clear(bool withChildren = true)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                system.Particles().Clear();
            }
        }

        // Adds particles at the system's origin with the main module's start values, up to maxParticles.
        public void Emit(int count)
        {
            List<Particle> list = Particles();
            Vector3 origin = simulationSpaceValue == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero;
            for (int i = 0; i < count && list.Count < maxParticlesValue; i++)
            {
                // Each particle gets zero velocity, and startSpeed is never read. Unity launches
                // emitted particles at the start speed.
                Particle particle = new Particle();
                particle.position = origin;
                particle.startColor = startColorValue.color;
                particle.startSize = startSizeValue.constant;
                particle.startLifetime = startLifetimeValue.constant;
                particle.remainingLifetime = startLifetimeValue.constant;
                list.Add(particle);
            }
        }

        public int GetParticles(Particle[] array)
        {
            List<Particle> list = Particles();
            int count = Math.Min(array.Length, list.Count);
            list.CopyTo(0, array, 0, count);
            return count;
        }

        public void SetParticles(Particle[] array, int size)
        {
            List<Particle> list = Particles();
            list.Clear();
            int count = Math.Min(Math.Min(size, array.Length), maxParticlesValue);
            for (int i = 0; i < count; i++)
            {
                list.Add(array[i]);
            }
        }

        private void OnEnable()
        {
            if (playOnAwakeValue)
            {
                playing = true;
                paused = false;
            }
        }

        private void OnDisable()
        {
            playing = false;
            paused = false;
            Particles().Clear();
        }

        private List<Particle> Particles()
        {
            if (particles == null)
            {
                particles = new List<Particle>();
            }
            return particles;
        }

        // This system, then its active children's if asked.
        private List<ParticleSystem> Systems(bool withChildren)
        {
            List<ParticleSystem> systems = new List<ParticleSystem> { this };
            if (withChildren)
            {
                foreach (ParticleSystem child in GetComponentsInChildren<ParticleSystem>())
                {
                    if (child != this)
                    {
                        systems.Add(child);
                    }
                }
            }
            return systems;
        }

        public struct MainModule
        {
            private readonly ParticleSystem system;

            internal MainModule(ParticleSystem system)
            {
                this.system = system;
            }

            public MinMaxGradient startColor
            {
                get { return system.startColorValue; }
                set { system.startColorValue = value; }
            }

            public MinMaxCurve startSize
            {
                get { return system.startSizeValue; }
                set { system.startSizeValue = value; }
            }

            public MinMaxCurve startSpeed
            {
                get { return system.startSpeedValue; }
                set { system.startSpeedValue = value; }
            }

            public MinMaxCurve startLifetime
            {
                get { return system.startLifetimeValue; }
                set { system.startLifetimeValue = value; }
            }

            public int maxParticles
            {
                get { return system.maxParticlesValue; }
                set { system.maxParticlesValue = value; }
            }

            public ParticleSystemSimulationSpace simulationSpace
            {
                get { return system.simulationSpaceValue; }
                set { system.simulationSpaceValue = value; }
            }

            public bool loop
            {
                get { return system.loopValue; }
                set { system.loopValue = value; }
            }

            public float duration
            {
                get { return system.durationValue; }
                set { system.durationValue = value; }
            }

            public bool playOnAwake
            {
                get { return system.playOnAwakeValue; }
                set { system.playOnAwakeValue = value; }
            }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem system;

            internal EmissionModule(ParticleSystem system)
            {
                this.system = system;
            }

            public bool enabled
            {
                get { return system.emissionEnabled; }
                set { system.emissionEnabled = value; }
            }

            public MinMaxCurve rateOverTime
            {
                get { return system.rateOverTimeValue; }
                set { system.rateOverTimeValue = value; }
            }
        }

        // A constant value only; curve and random modes are not kept.
        [Serializable]
        public struct MinMaxCurve
        {
            public float constant;

            public MinMaxCurve(float constant)
            {
                this.constant = constant;
            }

            public static implicit operator MinMaxCurve(float constant)
            {
                return new MinMaxCurve(constant);
            }
        }

        // A single color only.
        [Serializable]
        public struct MinMaxGradient
        {
            public Color color;

            public MinMaxGradient(Color color)
            {
                this.color = color;
            }

            public static implicit operator MinMaxGradient(Color color)
            {
                return new MinMaxGradient(color);
            }
        }

        [Serializable]
        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public Color32 startColor { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
        }
    }
}
