/*
 * Tests the recolouring a portal gets when its object is activated: each colour becomes the rune
 * colour scaled by that colour's own brightest channel, alpha kept (PluginHost.Tinted). This is
 * checked across particle start colours in every gradient mode, enabled colour modules, live
 * particles, per-renderer property blocks, the target marker and lights. The caller's own material
 * and gradient objects keep their values, and a property block already on a renderer keeps its
 * entries. It also checks BlueCurve's edge cases, stone rune textures built once per material and
 * removed on unload, and that without a graphics device nothing changes.
 */
using System;
using TeltaRia;
using UnityEngine;
using Xunit;

namespace SolvaVik.Tests
{
    public class PortalRecolourTests
    {
        /// <summary>
        /// #044DFF, the default rune colour.
        /// </summary>
        private static readonly Color Rune = new Color(4 / 255f, 77 / 255f, 1f, 1f);
        /// <summary>
        /// Brightest channel 1, so Yellow tints to exactly the rune colour.
        /// </summary>
        private static readonly Color Yellow = new Color(1f, 0.9f, 0.2f, 1f);
        /// <summary>
        /// Brightest channel 0.6, so Ember tints to about (0.009, 0.181, 0.6, 1).
        /// </summary>
        private static readonly Color Ember = new Color(0.6f, 0.1f, 0f, 1f);

        /// <summary>
        /// A Fixed-mode gradient from Yellow to Ember whose alpha falls from 1 to 0.25; each call
        /// returns a new instance.
        /// </summary>
        private static Gradient Fire()
        {
            Gradient fire = new Gradient { mode = GradientMode.Fixed };
            fire.SetKeys(new[] { new GradientColorKey(Yellow, 0f), new GradientColorKey(Ember, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.25f, 1f) });
            return fire;
        }

        /// <summary>
        /// A tinted gradient must tint both colour keys, keep the 0.25 alpha key and keep Fixed
        /// mode.
        /// </summary>
        private static void TintedGradient(Gradient actual)
        {
            PluginHost.Same(PluginHost.Tinted(Yellow, Rune), actual.colorKeys[0].color);
            PluginHost.Same(PluginHost.Tinted(Ember, Rune), actual.colorKeys[1].color);
            Assert.Equal(0.25f, actual.alphaKeys[1].alpha);
            Assert.Equal(GradientMode.Fixed, actual.mode);
        }

        /// <summary>
        /// Reads a colour from the renderer's property block for material slot 0, where the tints
        /// are expected in place of the shared material.
        /// </summary>
        private static Color Block(Renderer renderer, string name)
        {
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block, 0);
            return block.GetColor(name);
        }

        [Fact]
        public void PortalGlowTakesTheRuneColourAtItsOwnBrightness()
        {
            using (PluginHost host = new PluginHost())
            {
                TeleportWorld portal = host.Portal();
                GameObject root = portal.gameObject;
                Gradient fire = Fire();
                // One system per mode: the Color converts to a constant colour, then two colours,
                // a gradient, a random colour from a gradient (mode set after construction) and
                // two gradients.
                ParticleSystem.MinMaxGradient[] modes =
                {
                    PluginHost.Orange,
                    new ParticleSystem.MinMaxGradient(Yellow, Ember),
                    new ParticleSystem.MinMaxGradient(fire),
                    new ParticleSystem.MinMaxGradient(fire) { mode = ParticleSystemGradientMode.RandomColor },
                    new ParticleSystem.MinMaxGradient(Fire(), Fire()),
                };
                ParticleSystem[] systems = new ParticleSystem[modes.Length];
                for (int i = 0; i < modes.Length; i++)
                {
                    systems[i] = PluginHost.Child(root, "glow" + i, typeof(ParticleSystem)).GetComponent<ParticleSystem>();
                    ParticleSystem.MainModule main = systems[i].main;
                    main.startColor = modes[i];
                }
                // The first system also gets three live particles, an enabled colour over
                // lifetime, a colour by speed that is never enabled, enabled trails, and a
                // renderer whose shared material has an emission above 1.
                ParticleSystem flame = systems[0];
                flame.Emit(3);
                ParticleSystem.ColorOverLifetimeModule lifetime = flame.colorOverLifetime;
                lifetime.enabled = true;
                lifetime.color = new ParticleSystem.MinMaxGradient(fire);
                ParticleSystem.ColorBySpeedModule speed = flame.colorBySpeed;
                speed.color = Ember;
                ParticleSystem.TrailModule trails = flame.trails;
                trails.enabled = true;
                trails.colorOverLifetime = Yellow;
                trails.colorOverTrail = new ParticleSystem.MinMaxGradient(fire);
                Material glow = new Material("flame_mat");
                glow.SetColor("_Color", Yellow);
                // Tinted takes the brightest channel, 2, so this emission becomes about (0.031,
                // 0.604, 2, 1); values above 1 are not clamped.
                glow.SetColor("_EmissionColor", new Color(2f, 1f, 0.5f, 1f));
                ParticleSystemRenderer flameRenderer = flame.gameObject.AddComponent<ParticleSystemRenderer>();
                flameRenderer.sharedMaterials = new[] { glow };
                Light light = PluginHost.Child(root, "light", typeof(Light)).GetComponent<Light>();
                light.color = Ember;
                // The child set as m_target_found; its renderer, one level further down, must be
                // tinted as well.
                GameObject marker = PluginHost.Child(root, "target_found");
                portal.m_target_found = marker.transform;
                Renderer markerRenderer = PluginHost.Child(marker, "flare", typeof(Renderer)).GetComponent<Renderer>();
                markerRenderer.sharedMaterials = new[] { glow };

                root.SetActive(true);

                // Orange (1, 0.5, 0.1, 0.8) has brightest channel 1, so it becomes the rune colour
                // with alpha 0.8.
                PluginHost.Same(PluginHost.Tinted(PluginHost.Orange, Rune), systems[0].main.startColor.color);
                PluginHost.Same(PluginHost.Tinted(Yellow, Rune), systems[1].main.startColor.colorMin);
                PluginHost.Same(PluginHost.Tinted(Ember, Rune), systems[1].main.startColor.colorMax);
                TintedGradient(systems[2].main.startColor.gradient);
                TintedGradient(systems[3].main.startColor.gradient);
                // Random-colour mode is kept rather than turned into plain gradient mode.
                Assert.Equal(ParticleSystemGradientMode.RandomColor, systems[3].main.startColor.mode);
                TintedGradient(systems[4].main.startColor.gradientMin);
                TintedGradient(systems[4].main.startColor.gradientMax);
                TintedGradient(flame.colorOverLifetime.color.gradient);
                // Colour by speed was never enabled and keeps Ember.
                PluginHost.Same(Ember, flame.colorBySpeed.color.color);
                PluginHost.Same(PluginHost.Tinted(Yellow, Rune), flame.trails.colorOverLifetime.color);
                TintedGradient(flame.trails.colorOverTrail.gradient);
                // The fire gradient object handed to several modules still holds Yellow, so
                // tinting never writes into it.
                PluginHost.Same(Yellow, fire.colorKeys[0].color);
                ParticleSystem.Particle[] live = new ParticleSystem.Particle[3];
                // All three emitted particles remain and carry the tinted start colour.
                Assert.Equal(3, flame.GetParticles(live));
                foreach (ParticleSystem.Particle particle in live)
                {
                    PluginHost.Same(PluginHost.Tinted(PluginHost.Orange, Rune), particle.startColor);
                }
                // The shared material keeps Yellow; the tint is in each renderer's property block,
                // including the marker's, which uses the same material.
                PluginHost.Same(Yellow, glow.GetColor("_Color"));
                PluginHost.Same(PluginHost.Tinted(Yellow, Rune), Block(flameRenderer, "_Color"));
                PluginHost.Same(PluginHost.Tinted(new Color(2f, 1f, 0.5f, 1f), Rune), Block(flameRenderer, "_EmissionColor"));
                PluginHost.Same(PluginHost.Tinted(Yellow, Rune), Block(markerRenderer, "_Color"));
                // Ember's brightest channel, 0.6, scales the rune colour for the light.
                PluginHost.Same(PluginHost.Tinted(Ember, Rune), light.color);
            }
        }

        /// <summary>
        /// In TwoColors mode the separate color value is not one of the mode's colours and stays
        /// Yellow; a gradient mode with a null gradient gives null back without failing; an unknown
        /// mode, 7, comes back with its colour unchanged.
        /// </summary>
        [Fact]
        public void GradientModesTintOnlyTheirOwnColours()
        {
            ParticleSystem.MinMaxGradient twoColors = new ParticleSystem.MinMaxGradient(Yellow, Ember) { color = Yellow };
            PluginHost.Same(Yellow, PortalBlueEffects.BlueCurve(twoColors).color);
            ParticleSystem.MinMaxGradient unset = new ParticleSystem.MinMaxGradient((Gradient)null);
            Assert.Null(PortalBlueEffects.BlueCurve(unset).gradient);
            ParticleSystem.MinMaxGradient unknown = new ParticleSystem.MinMaxGradient(Yellow) { mode = (ParticleSystemGradientMode)7 };
            PluginHost.Same(Yellow, PortalBlueEffects.BlueCurve(unknown).color);
        }

        [Fact]
        public void StoneRunesGetANeutralMaskAndATintedSurfaceOncePerMaterial()
        {
            using (PluginHost host = new PluginHost())
            {
                // Metal has a grey surface and a rune mask over its left half; bare has no
                // textures and is skipped.
                Material metal = PluginHost.Metal();
                Material bare = new Material("Portal_Metal_mat");
                bare.SetTexture("_MainTex", null);
                bare.SetTexture("_EmissiveTex", null);
                TeleportWorld first = host.Portal(metal);
                Renderer stone = first.GetComponentsInChildren<Renderer>(true)[0];
                MaterialPropertyBlock own = new MaterialPropertyBlock();
                own.SetColor("_Color", Ember);
                // The stone's own property block holds _Color Ember, which must survive both the
                // plugin's additions and the unload.
                stone.SetPropertyBlock(own, 0);
                Renderer bareStone = PluginHost.Child(first.gameObject, "bare", typeof(Renderer)).GetComponent<Renderer>();
                bareStone.sharedMaterials = new[] { bare };

                first.gameObject.SetActive(true);

                // The found colour (0.2, 0.9, 0.3) has brightest channel 0.9, so it becomes 0.9
                // times the rune colour.
                PluginHost.Same(PluginHost.Tinted(new Color(0.2f, 0.9f, 0.3f, 1f), Rune), first.m_colorTargetfound);
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                stone.GetPropertyBlock(block, 0);
                PluginHost.Same(Ember, block.GetColor("_Color"));
                Texture mask = block.GetTexture("_EmissiveTex");
                Texture surface = block.GetTexture("_MainTex");
                Assert.Equal("SolvaVik_StoneRuneMask", mask.name);
                Assert.Equal("SolvaVik_ColoredStoneRunes", surface.name);
                Color[] maskPixels = PortalStoneRunes.ReadTexture(mask, 8, 8, true).GetPixels();
                Color[] surfacePixels = PortalStoneRunes.ReadTexture(surface, 8, 8, false).GetPixels();
                Color grey = new Color(0.5f, 0.4f, 0.3f, 1f);
                // Index 8·3+1 is x 1, y 3, inside the rune half: its mask colour (0.2, 0.8, 0.1)
                // becomes neutral grey at its brightest channel, 0.8. Index 8·3+6 is x 6, outside,
                // and stays black.
                PluginHost.Same(new Color(0.8f, 0.8f, 0.8f, 1f), maskPixels[8 * 3 + 1]);
                PluginHost.Same(Color.black, maskPixels[8 * 3 + 6]);
                // There the grey surface moves 80% toward its tint (0.5 times the rune colour,
                // about (0.008, 0.151, 0.5)), giving about (0.106, 0.201, 0.46); the weight 0.8
                // equals that pixel's mask value. Outside the runes the surface keeps its grey.
                PluginHost.Same(Color.Lerp(grey, PluginHost.Tinted(grey, Rune), 0.8f), surfacePixels[8 * 3 + 1]);
                PluginHost.Same(grey, surfacePixels[8 * 3 + 6]);
                // The bare material had no textures, so its renderer gets no surface texture.
                bareStone.GetPropertyBlock(block, 0);
                Assert.Null(block.GetTexture("_MainTex"));

                // The skipped material is not tried again, even once it has textures.
                bare.SetTexture("_MainTex", metal.GetTexture("_MainTex"));
                bare.SetTexture("_EmissiveTex", metal.GetTexture("_EmissiveTex"));
                // A second portal with the same metal must reuse the very same surface texture
                // instance.
                TeleportWorld second = host.Portal(metal);
                Renderer secondBare = PluginHost.Child(second.gameObject, "bare", typeof(Renderer)).GetComponent<Renderer>();
                secondBare.sharedMaterials = new[] { bare };
                second.gameObject.SetActive(true);
                second.GetComponentsInChildren<Renderer>(true)[0].GetPropertyBlock(block, 0);
                Assert.Same(surface, block.GetTexture("_MainTex"));
                secondBare.GetPropertyBlock(block, 0);
                Assert.Null(block.GetTexture("_MainTex"));

                // Unloading removes the added texture but keeps the stone's own Ember, and
                // destroys both generated textures; Unity's == null counts a destroyed object as
                // null.
                host.Unload();

                stone.GetPropertyBlock(block, 0);
                Assert.Null(block.GetTexture("_MainTex"));
                PluginHost.Same(Ember, block.GetColor("_Color"));
                Assert.True(mask == null && surface == null);
            }
        }

        [Fact]
        public void WithNoGraphicsDevicePortalsAndTheHudAreLeftAlone()
        {
            // With SystemInfo reporting no device, the portal colour, light, stone texture and HUD
            // all stay as built and the travel screen registration is not logged.
            using (PluginHost host = new PluginHost(graphics: false))
            {
                TeleportWorld portal = host.Portal(PluginHost.Metal());
                Light light = PluginHost.Child(portal.gameObject, "light", typeof(Light)).GetComponent<Light>();
                light.color = Ember;
                portal.gameObject.SetActive(true);
                Hud hud = host.Hud();

                PluginHost.Same(PluginHost.Orange, portal.m_colorUnconnected);
                PluginHost.Same(Ember, light.color);
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                portal.GetComponentsInChildren<Renderer>(true)[0].GetPropertyBlock(block, 0);
                Assert.Null(block.GetTexture("_MainTex"));
                Assert.Equal("TeleportingProgress", hud.m_teleportingProgress.name);
                Assert.DoesNotContain("travel screen registered", host.Log);
            }
        }
    }
}
