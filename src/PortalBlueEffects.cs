/*
 * Hooks a Harmony postfix onto TeleportWorld.Awake and, as each portal wakes, passes the colours
 * of its child particle systems, its lights and the renderers under its m_target_found component
 * through PortalStoneRunes.Tint. Install must run first with a Harmony instance. It finds Awake by
 * reflection and patches only when the method exists. PortalAwake rewrites particle colour
 * settings through BlueCurve and BlueGradient, recolours particles already alive, and hands
 * renderers to TintRenderer, which writes per-slot property blocks instead of editing materials.
 * Exceptions in Install or PortalAwake are caught and logged as warnings rather than thrown.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TeltaRia
{
    /// <summary>
    /// Recolours a portal's particles, lights and target-found renderers blue
    /// through a postfix on <c>TeleportWorld.Awake</c>.
    /// </summary>
    public static class PortalBlueEffects
    {
        public static void Install(Harmony harmony)
        {
            try
            {
                MethodInfo info = AccessTools.Method(typeof(TeleportWorld), "Awake");
                // A null lookup means there is no Awake to patch, so the method logs and returns
                // and startup carries on.
                if (info == null)
                {
                    Debug.LogWarning("SolvaVik: portal glow hook unavailable.");
                    return;
                }

                // A postfix runs after the original Awake body, so the portal's children and
                // fields are already set up when PortalAwake reads them.
                harmony.Patch(
                    info,
                    postfix: new HarmonyMethod(typeof(PortalBlueEffects), nameof(PortalAwake)));
            }
            catch (Exception exception)
            {
                Debug.LogWarning("SolvaVik: portal glow hook failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Every recolour in this class goes through this method, so the tint itself is decided by
        /// PortalStoneRunes.Tint alone.
        /// </summary>
        public static Color Blue(Color old)
        {
            return PortalStoneRunes.Tint(old);
        }

        /// <summary>
        /// Returns a recoloured copy; the original gradient is left untouched.
        /// </summary>
        public static Gradient BlueGradient(Gradient original)
        {
            if (original == null)
            {
                return null;
            }

            Gradient result = new Gradient();
            GradientColorKey[] keys = original.colorKeys;

            for (int i = 0; i < keys.Length; ++i)
            {
                keys[i].color = Blue(keys[i].color);
            }

            // Only the colour keys change; alpha keys and the blend mode are taken from the
            // source, so transparency and interpolation match it.
            result.SetKeys(keys, original.alphaKeys);
            result.mode = original.mode;
            return result;
        }

        public static ParticleSystem.MinMaxGradient BlueCurve(
            ParticleSystem.MinMaxGradient original)
        {
            // MinMaxGradient is a struct, so result starts as a full copy and only the fields the
            // current mode uses are rewritten. For TwoColors, colorMin and colorMax are tinted and
            // color is left as it was. A mode not listed here comes back unchanged.
            ParticleSystem.MinMaxGradient result = original;

            switch (original.mode)
            {
                case ParticleSystemGradientMode.Color:
                    result.color = Blue(original.color);
                    break;

                case ParticleSystemGradientMode.TwoColors:
                    result.colorMin = Blue(original.colorMin);
                    result.colorMax = Blue(original.colorMax);
                    break;

                case ParticleSystemGradientMode.Gradient:
                // RandomColor also samples the single gradient field, so it shares the Gradient
                // branch.
                case ParticleSystemGradientMode.RandomColor:
                    result.gradient = BlueGradient(original.gradient);
                    break;

                case ParticleSystemGradientMode.TwoGradients:
                    result.gradientMin = BlueGradient(original.gradientMin);
                    result.gradientMax = BlueGradient(original.gradientMax);
                    break;
            }

            return result;
        }

        public static void PortalAwake(TeleportWorld __instance)
        {
            // With a Null graphics device nothing is rendered, so tinting is skipped.
            if (__instance == null || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                return;
            }

            try
            {
                foreach (ParticleSystem particle in __instance.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // Module accessors return structs that write through to the particle system,
                    // so assigning to these locals changes the system itself.
                    ParticleSystem.MainModule main = particle.main;
                    main.startColor = BlueCurve(main.startColor);

                    ParticleSystem.ColorOverLifetimeModule lifetime = particle.colorOverLifetime;
                    // Disabled modules are left alone and keep their original colours if they are
                    // enabled later.
                    if (lifetime.enabled)
                    {
                        lifetime.color = BlueCurve(lifetime.color);
                    }

                    ParticleSystem.ColorBySpeedModule speed = particle.colorBySpeed;
                    if (speed.enabled)
                    {
                        speed.color = BlueCurve(speed.color);
                    }

                    ParticleSystem.TrailModule trail = particle.trails;
                    if (trail.enabled)
                    {
                        trail.colorOverLifetime = BlueCurve(trail.colorOverLifetime);
                        trail.colorOverTrail = BlueCurve(trail.colorOverTrail);
                    }

                    // Particles already emitted keep the start colour they were born with, so they
                    // are read into a buffer, tinted and written back. The loop and SetParticles
                    // use the count GetParticles returns, not the buffer length.
                    if (particle.particleCount > 0)
                    {
                        ParticleSystem.Particle[] buffer = new ParticleSystem.Particle[particle.particleCount];
                        int count = particle.GetParticles(buffer);
                        for (int i = 0; i < count; ++i)
                        {
                            buffer[i].startColor = Blue(buffer[i].startColor);
                        }
                        particle.SetParticles(buffer, count);
                    }

                    ParticleSystemRenderer renderer = particle.GetComponent<ParticleSystemRenderer>();
                    if (renderer != null)
                    {
                        TintRenderer(renderer);
                    }
                }

                foreach (Light light in __instance.GetComponentsInChildren<Light>(true))
                {
                    light.color = Blue(light.color);
                }

                FieldInfo found = AccessTools.Field(typeof(TeleportWorld), "m_target_found");
                // If the field is missing or holds no Component, this step is skipped.
                Component targetFound = found == null ? null : found.GetValue(__instance) as Component;
                if (targetFound != null)
                {
                    foreach (Renderer renderer in targetFound.GetComponentsInChildren<Renderer>(true))
                    {
                        TintRenderer(renderer);
                    }
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning("SolvaVik: unable to tint a portal: " + exception.Message);
            }
        }

        public static void TintRenderer(Renderer renderer)
        {
            // Materials are read but never assigned. Colours go into a property block for each
            // material slot, so other renderers that share these materials keep their look.
            Material[] materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; ++i)
            {
                Material material = materials[i];
                if (material == null)
                {
                    continue;
                }

                MaterialPropertyBlock block = new MaterialPropertyBlock();
                // Loading the slot's existing block first keeps any overrides already set on it.
                renderer.GetPropertyBlock(block, i);
                string[] names = { "_Color", "_TintColor", "_BaseColor", "_EmissionColor" };
                foreach (string name in names)
                {
                    if (!material.HasProperty(name))
                    {
                        continue;
                    }

                    // The colour is tinted from the material's own value, not from the block, so a
                    // repeated call starts again from the material rather than tinting an earlier
                    // override.
                    block.SetColor(name, Blue(material.GetColor(name)));
                }

                renderer.SetPropertyBlock(block, i);
            }
        }

    }
}
