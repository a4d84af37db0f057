/*
 * Recolors portal stone runes on the client by building replacement textures and applying them per
 * renderer. Install adds PortalAwake as a late postfix on TeleportWorld.Awake. For each matching
 * portal material, CreateTextures reads the emissive mask and surface back from the GPU through
 * ReadTexture, grays the mask with NeutralPixel, and blends a tinted surface into the rune areas
 * with RunePixel. The pair is cached per material and set through MaterialPropertyBlocks, so the
 * shared materials stay unchanged. Configure sets the color Tint uses; Shutdown restores the saved
 * blocks and destroys the cached textures.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TeltaRia
{
    /// <summary>
    /// Replaces the stone material's emissive mask with a neutral mask and tints the rune areas
    /// of the stone surface with the configured rune color. Client-side visual only.
    /// </summary>
    public static class PortalStoneRunes
    {
        public const string DefaultRuneColor = "#044DFF";

        /// <summary>
        /// Cache per source material holding [neutral mask, tinted surface], or null when the
        /// material lacked a texture; null is cached too, so such a material isn't read again.
        /// </summary>
        private static readonly Dictionary<Material, Texture2D[]> textures = new Dictionary<Material, Texture2D[]>();
        /// <summary>
        /// renderers, slots and originals are parallel lists: entry i records a renderer, the
        /// material slot changed on it, and the property block it had before.
        /// </summary>
        private static readonly List<Renderer> renderers = new List<Renderer>();
        private static readonly List<int> slots = new List<int>();
        private static readonly List<MaterialPropertyBlock> originals = new List<MaterialPropertyBlock>();
        /// <summary>
        /// Color Tint multiplies by; it equals DefaultRuneColor parsed and is replaced by
        /// Configure.
        /// </summary>
        private static Color runeColor = new Color(0.015686275f, 0.3019608f, 1f, 1f);

        public static void Install(Harmony harmony)
        {
            try
            {
                // Priority.Last makes this postfix run after other postfixes on Awake, so its
                // changes are applied last.
                HarmonyMethod after = new HarmonyMethod(typeof(PortalStoneRunes), "PortalAwake") { priority = Priority.Last };
                harmony.Patch(AccessTools.Method(typeof(TeleportWorld), "Awake"), null, after, null);
            }
            catch (Exception error)
            {
                Debug.LogWarning("SolvaVik: stone rune hook failed: " + error.Message);
            }
        }

        public static Color RunePixel(Color surface, Color mask)
        {
            // Coverage is the brightest mask channel clamped to 0..1. Example: mask (0.5, 0.2, 0)
            // blends the surface halfway toward its tint; a black mask leaves it unchanged.
            float coverage = Mathf.Clamp01(Mathf.Max(mask.r, Mathf.Max(mask.g, mask.b)));
            return Color.Lerp(surface, Tint(surface), coverage);
        }

        public static Color NeutralPixel(Color color)
        {
            // Gray from the brightest channel, alpha kept: (0.2, 0.6, 0.1, 1) becomes (0.6, 0.6,
            // 0.6, 1).
            float value = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
            return new Color(value, value, value, color.a);
        }

        public static Texture2D ReadTexture(Texture source, int width, int height, bool linear)
        {
            RenderTexture previous = RenderTexture.active;
            // Blitting into a temporary render texture of the requested size lets an unreadable
            // GPU texture be copied and rescaled before it is read into CPU memory.
            RenderTexture target = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32,
                linear ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.sRGB);
            Texture2D result = null;
            try
            {
                Graphics.Blit(source, target);
                RenderTexture.active = target;
                // Creates a readable texture with mipmaps; linear picks linear or sRGB sampling to
                // match the render target.
                result = new Texture2D(width, height, TextureFormat.RGBA32, true, linear);
                result.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                result.Apply();
                result.filterMode = source.filterMode;
                result.wrapMode = source.wrapMode;
                result.anisoLevel = source.anisoLevel;
                return result;
            }
            catch
            {
                // A half-built texture is destroyed before the exception propagates, so a failure
                // leaks nothing.
                if (result != null)
                {
                    UnityEngine.Object.Destroy(result);
                }
                throw;
            }
            finally
            {
                // Restores the caller's active render target and returns the temporary one on
                // success and failure alike.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
            }
        }

        public static Texture2D[] CreateTextures(Material material)
        {
            Texture maskSource = material.GetTexture("_EmissiveTex");
            Texture surfaceSource = material.GetTexture("_MainTex");
            if (maskSource == null || surfaceSource == null)
            {
                // Null tells PortalAwake to skip this material.
                return null;
            }
            Texture2D mask = null;
            Texture2D surface = null;
            Texture2D linearMask = null;
            try
            {
                mask = ReadTexture(maskSource, maskSource.width, maskSource.height, true);
                Color[] maskPixels = mask.GetPixels();
                for (int i = 0; i < maskPixels.Length; i++)
                {
                    maskPixels[i] = NeutralPixel(maskPixels[i]);
                }
                mask.SetPixels(maskPixels);
                // Apply(true, true) rebuilds mipmaps and drops the CPU copy; the pixels are not
                // needed again.
                mask.Apply(true, true);
                mask.name = "SolvaVik_StoneRuneMask";

                surface = ReadTexture(surfaceSource, surfaceSource.width, surfaceSource.height, false);
                // The mask is read a second time at the surface's resolution so coverage[i] lines
                // up index for index with surfacePixels[i], whatever the mask's own size.
                linearMask = ReadTexture(maskSource, surfaceSource.width, surfaceSource.height, true);
                Color[] surfacePixels = surface.GetPixels();
                Color[] coverage = linearMask.GetPixels();
                for (int i = 0; i < surfacePixels.Length; i++)
                {
                    surfacePixels[i] = RunePixel(surfacePixels[i], coverage[i]);
                }
                surface.SetPixels(surfacePixels);
                surface.Apply(true, true);
                surface.name = "SolvaVik_ColoredStoneRunes";
                // Order matters: PortalAwake assigns index 0 to _EmissiveTex and index 1 to
                // _MainTex.
                return new Texture2D[] { mask, surface };
            }
            catch
            {
                if (mask != null)
                {
                    UnityEngine.Object.Destroy(mask);
                }
                if (surface != null)
                {
                    UnityEngine.Object.Destroy(surface);
                }
                throw;
            }
            finally
            {
                // The resized mask is only scratch and is destroyed on success and failure alike.
                if (linearMask != null)
                {
                    UnityEngine.Object.Destroy(linearMask);
                }
            }
        }

        public static void PortalAwake(TeleportWorld __instance)
        {
            // With no graphics device, such as a headless server, there is nothing to render, so
            // the portal is left alone.
            if (__instance == null || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                return;
            }
            try
            {
                // The portal's own color fields are tinted through reflection, and only when they
                // exist and are of type Color.
                foreach (string name in new string[] { "m_colorUnconnected", "m_colorTargetfound" })
                {
                    FieldInfo field = AccessTools.Field(typeof(TeleportWorld), name);
                    if (field != null && field.FieldType == typeof(Color))
                    {
                        field.SetValue(__instance, Tint((Color)field.GetValue(__instance)));
                    }
                }
                // The argument true includes inactive children.
                foreach (Renderer renderer in __instance.GetComponentsInChildren<Renderer>(true))
                {
                    Material[] shared = renderer.sharedMaterials;
                    for (int slot = 0; slot < shared.Length; slot++)
                    {
                        Material material = shared[slot];
                        if (material == null || !material.name.StartsWith("Portal_Metal_mat", StringComparison.Ordinal) ||
                            !material.HasProperty("_EmissiveTex") || !material.HasProperty("_MainTex"))
                        {
                            continue;
                        }
                        Texture2D[] replacement;
                        // CreateTextures runs once per material; the first portal using it pays
                        // the GPU readback, and a throw from it is caught below and skips the rest
                        // of this portal.
                        if (!textures.TryGetValue(material, out replacement))
                        {
                            replacement = CreateTextures(material);
                            textures.Add(material, replacement);
                        }
                        if (replacement == null)
                        {
                            continue;
                        }
                        // Entries whose renderer has been destroyed (Unity reports them equal to
                        // null) are removed from all three parallel lists together so their
                        // indexes stay aligned.
                        for (int i = renderers.Count - 1; i >= 0; i--)
                        {
                            if (renderers[i] == null)
                            {
                                renderers.RemoveAt(i);
                                slots.RemoveAt(i);
                                originals.RemoveAt(i);
                            }
                        }
                        // A copy of the slot's current block is kept so Shutdown can put it back.
                        MaterialPropertyBlock original = new MaterialPropertyBlock();
                        renderer.GetPropertyBlock(original, slot);
                        MaterialPropertyBlock block = new MaterialPropertyBlock();
                        // Reading the existing block first keeps any other per-renderer overrides
                        // while only the two textures are replaced.
                        renderer.GetPropertyBlock(block, slot);
                        block.SetTexture("_EmissiveTex", replacement[0]);
                        block.SetTexture("_MainTex", replacement[1]);
                        renderer.SetPropertyBlock(block, slot);
                        renderers.Add(renderer);
                        slots.Add(slot);
                        originals.Add(original);
                    }
                }
            }
            catch (Exception error)
            {
                Debug.LogWarning("SolvaVik: unable to recolor stone portal runes: " + error.Message);
            }
        }

        public static void Shutdown()
        {
            for (int i = 0; i < renderers.Count; i++)
            {
                if (renderers[i] != null)
                {
                    // Renderers destroyed since PortalAwake are skipped; their textures are still
                    // destroyed below.
                    renderers[i].SetPropertyBlock(originals[i], slots[i]);
                }
            }
            renderers.Clear();
            slots.Clear();
            originals.Clear();
            foreach (Texture2D[] pair in textures.Values)
            {
                if (pair == null)
                {
                    continue;
                }
                foreach (Texture2D texture in pair)
                {
                    if (texture != null)
                    {
                        UnityEngine.Object.Destroy(texture);
                    }
                }
            }
            textures.Clear();
        }

        public static void Configure(BepInEx.Configuration.ConfigFile config)
        {
            // Textures already cached keep the color they were built with, so this must run before
            // portals wake for the color to take effect.
            string text = config.Bind<string>("Visuals", "RuneColor", DefaultRuneColor,
                "Portal runes, animated energy, particles, trails and attached light color as #RRGGBB. Default electric blue: #044DFF. Examples: purple #8000FF, red #FF3030, green #00FF80. Client-side visual; restart Valheim after changing. The map marker and travel-screen artwork stay blue.").Value;
            if (!TryRuneColor(text, out runeColor))
            {
                // Re-parsing the default resets runeColor after the failed parse.
                TryRuneColor(DefaultRuneColor, out runeColor);
                Debug.LogWarning("SolvaVik: invalid RuneColor. Use #RRGGBB; using electric blue.");
            }
        }

        public static bool TryRuneColor(string value, out Color color)
        {
            // Set first so color holds the default whenever false is returned.
            color = new Color(0.015686275f, 0.3019608f, 1f, 1f);
            if (value == null)
            {
                return false;
            }
            value = value.Trim();
            // Only a '#' followed by exactly six characters passes; shorthand like "#F00" is
            // rejected.
            if (value.Length != 7 || value[0] != '#')
            {
                return false;
            }
            int rgb;
            if (!int.TryParse(value.Substring(1), System.Globalization.NumberStyles.AllowHexSpecifier,
                System.Globalization.CultureInfo.InvariantCulture, out rgb))
            {
                return false;
            }
            // Splits the 24-bit value into bytes. Example: "#8000FF" gives r = 128/255 ≈ 0.502, g
            // = 0, b = 1.
            color = new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, 1f);
            return true;
        }

        public static Color Tint(Color old)
        {
            // Keeps the old color's brightness but not its hue: (0.2, 0.8, 0.4) becomes 0.8 ×
            // runeColor, with the original alpha.
            float value = Mathf.Max(old.r, Mathf.Max(old.g, old.b));
            return new Color(value * runeColor.r, value * runeColor.g, value * runeColor.b, old.a);
        }
    }
}
