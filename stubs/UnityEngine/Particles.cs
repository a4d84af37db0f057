// Stand-in for Unity's particle system: the colour modules as handles that write through to the
// system, MinMaxGradient in its five modes, Gradient and live particles. Nothing is simulated or
// drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemGradientMode
    {
        Color,
        Gradient,
        TwoColors,
        TwoGradients,
        RandomColor
    }

    public enum GradientMode
    {
        Blend,
        Fixed
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color color, float time)
        {
            this.color = color;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public class Gradient
    {
        private GradientColorKey[] colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode { get; set; }

        /// <summary>
        /// Returns a copy, so editing it leaves this gradient alone until SetKeys.
        /// </summary>
        public GradientColorKey[] colorKeys => (GradientColorKey[])colors.Clone();
        public GradientAlphaKey[] alphaKeys => (GradientAlphaKey[])alphas.Clone();

        /// <summary>
        /// Any number of keys is kept here, unlike Unity, which allows at most eight colour keys
        /// and eight alpha keys.
        /// </summary>
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            colors = (GradientColorKey[])colorKeys.Clone();
            alphas = (GradientAlphaKey[])alphaKeys.Clone();
        }

        public Color Evaluate(float time)
        {
            Color color = Pick(Array.ConvertAll(colors, key => (key.time, key.color)), time);
            color.a = Pick(Array.ConvertAll(alphas, key => (key.time, new Color(0f, 0f, 0f, key.alpha))), time).a;
            return color;
        }

        /// <summary>
        /// Blends between the keys around time; in Fixed mode the first key at or after time holds.
        /// </summary>
        private Color Pick((float time, Color value)[] keys, float time)
        {
            for (int i = 0; i < keys.Length; i++)
            {
                if (time <= keys[i].time)
                {
                    if (i == 0 || mode == GradientMode.Fixed)
                    {
                        return keys[i].value;
                    }
                    float span = keys[i].time - keys[i - 1].time;
                    return Color.Lerp(keys[i - 1].value, keys[i].value, span > 0f ? (time - keys[i - 1].time) / span : 1f);
                }
            }
            return keys[keys.Length - 1].value;
        }
    }

    public sealed class ParticleSystem : Component
    {
        private readonly List<Particle> particles = new List<Particle>();
        private readonly System.Random random = new System.Random(1);
        private MinMaxGradient startColor = Color.white;
        private MinMaxGradient lifetimeColor = Color.white, speedColor = Color.white;
        private MinMaxGradient trailLifetimeColor = Color.white, trailColor = Color.white;
        private bool lifetimeEnabled, speedEnabled, trailsEnabled;

        public MainModule main => new MainModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(this);
        public TrailModule trails => new TrailModule(this);
        public int particleCount => particles.Count;

        /// <summary>
        /// Emits particles born with a start colour drawn from the main module's startColor.
        /// </summary>
        public void Emit(int count)
        {
            for (int i = 0; i < count; i++)
            {
                float pick = (float)random.NextDouble();
                particles.Add(new Particle { startColor = startColor.Evaluate(pick, pick) });
            }
        }

        public int GetParticles(Particle[] buffer)
        {
            int count = Math.Min(buffer.Length, particles.Count);
            particles.CopyTo(0, buffer, 0, count);
            return count;
        }

        public void SetParticles(Particle[] buffer, int size)
        {
            particles.Clear();
            particles.AddRange(new ArraySegment<Particle>(buffer, 0, size));
        }

        public struct Particle
        {
            public Color32 startColor { get; set; }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            /// <summary>
            /// color, colorMin and colorMax are separate fields in this stub, unlike Unity, where
            /// color and colorMax read and write the same value, as do gradient and gradientMax; a
            /// value set through one name is not seen through the other here.
            /// </summary>
            public Color color, colorMin, colorMax;
            public Gradient gradient, gradientMin, gradientMax;

            public MinMaxGradient(Color color)
                : this()
            {
                mode = ParticleSystemGradientMode.Color;
                this.color = color;
            }

            public MinMaxGradient(Color min, Color max)
                : this()
            {
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
            }

            public MinMaxGradient(Gradient gradient)
                : this()
            {
                mode = ParticleSystemGradientMode.Gradient;
                this.gradient = gradient;
            }

            public MinMaxGradient(Gradient min, Gradient max)
                : this()
            {
                mode = ParticleSystemGradientMode.TwoGradients;
                gradientMin = min;
                gradientMax = max;
            }

            public static implicit operator MinMaxGradient(Color color)
            {
                return new MinMaxGradient(color);
            }

            public Color Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemGradientMode.TwoColors:
                        return Color.Lerp(colorMin, colorMax, lerpFactor);
                    case ParticleSystemGradientMode.Gradient:
                        return gradient.Evaluate(time);
                    case ParticleSystemGradientMode.TwoGradients:
                        return Color.Lerp(gradientMin.Evaluate(time), gradientMax.Evaluate(time), lerpFactor);
                    case ParticleSystemGradientMode.RandomColor:
                        return gradient.Evaluate(lerpFactor);
                    default:
                        return color;
                }
            }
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
                get => system.startColor;
                set => system.startColor = value;
            }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem system;

            internal ColorOverLifetimeModule(ParticleSystem system)
            {
                this.system = system;
            }

            public bool enabled
            {
                get => system.lifetimeEnabled;
                set => system.lifetimeEnabled = value;
            }

            public MinMaxGradient color
            {
                get => system.lifetimeColor;
                set => system.lifetimeColor = value;
            }
        }

        public struct ColorBySpeedModule
        {
            private readonly ParticleSystem system;

            internal ColorBySpeedModule(ParticleSystem system)
            {
                this.system = system;
            }

            public bool enabled
            {
                get => system.speedEnabled;
                set => system.speedEnabled = value;
            }

            public MinMaxGradient color
            {
                get => system.speedColor;
                set => system.speedColor = value;
            }
        }

        public struct TrailModule
        {
            private readonly ParticleSystem system;

            internal TrailModule(ParticleSystem system)
            {
                this.system = system;
            }

            public bool enabled
            {
                get => system.trailsEnabled;
                set => system.trailsEnabled = value;
            }

            public MinMaxGradient colorOverLifetime
            {
                get => system.trailLifetimeColor;
                set => system.trailLifetimeColor = value;
            }

            public MinMaxGradient colorOverTrail
            {
                get => system.trailColor;
                set => system.trailColor = value;
            }
        }
    }
}
