/*
 * Replaces the HUD's teleport progress screen with an animated portal scene built from an embedded
 * picture. Install hooks the HUD's Awake, Update and OnDestroy through Harmony. HudAwake loads the
 * artwork once, derives the procedural textures from it, builds a hidden overlay under the loading
 * screen and swaps it into the HUD's teleport field, so the HUD's own show and hide calls now
 * toggle the overlay. While the overlay is active, HudUpdate drives every layer each frame: the
 * spinning vortex and ring, the sparks, the inward waves, a random lightning storm held in the
 * shared storm array, and a CPU-drawn fog lit by those same bolts. Restore puts the stock screen
 * back and clears per-HUD state; Shutdown also frees the cached textures.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace TeltaRia
{
    public static class PortalPresentation
    {
        /// <summary>
        /// Portal centre and half-extents in normalized artwork coordinates (0..1 across width and
        /// height). The derived textures sample the artwork around this centre, and MakeLayer
        /// places the vortex, ring, pulse, spark and wave layers relative to it.
        /// </summary>
        const float CenterX = 0.5083732f;
        const float CenterY = 0.4176408f;
        const float RadiusX = 0.11004785f;
        const float RadiusY = 0.19553666f;

        /// <summary>
        /// Reflection handles to the HUD's private teleport progress object and loading canvas
        /// group. Install resolves them once; HudAwake and Restore read and write through them.
        /// </summary>
        static FieldInfo teleportField, loadingField;
        /// <summary>
        /// The HUD currently holding the swap. HudAwake sets it together with original and
        /// replacement, and Restore clears all three together, so they are either all set or all
        /// null.
        /// </summary>
        static Hud owner;
        static GameObject original, replacement;
        /// <summary>
        /// The artwork is cached across HUD instances. Every other texture here except fogTexture
        /// is derived from it in PrepareMotionTextures and freed in ReleaseMotionTextures. The fog
        /// code owns fogTexture.
        /// </summary>
        static Texture2D artwork, outerTexture, vortexTexture, sparkTexture, pulseTexture, tunnelTexture, fogTexture;
        static Texture2D[] lightningTextures;
        static RectTransform vortex, outerRing;
        static RectTransform[] sparkRects;
        static RawImage pulse, fogImage;
        static RawImage[] sparks, lightning, wisps, drift, tunnel;
        /// <summary>
        /// animationTime wraps at 30 seconds. flowTime grows without wrapping, from clamped frame
        /// steps. nextStorm counts down to the next burst. nextFogTime is the flowTime at which fog
        /// is next redrawn.
        /// </summary>
        static float animationTime, nextStorm, nextFogTime, flowTime;
        /// <summary>
        /// appliedBirth keeps, for each lightning image, the slot birth time last laid out, so its
        /// layout is rebuilt only when the slot is respawned. fogMask holds the static per-pixel
        /// fog weight. fogBolts packs six floats per lit bolt, for at most 8 bolts.
        /// </summary>
        static float[] appliedBirth, fogNoise, fogMask, fogBolts;
        /// <summary>
        /// Eight slots of 12 floats each: birth time, duration, gain, echo delay (0 for none),
        /// centre x, centre y, horizontal extent, vertical extent, angle in degrees, texture index,
        /// mirror flag and side. AnimateLightning and PrepareFogBolts both read this one array, so
        /// the fog glow stays in step with the visible bolts.
        /// </summary>
        public static float[] storm;
        /// <summary>
        /// Low-resolution fog buffer. It is rendered on the CPU, uploaded to fogTexture and
        /// stretched over the whole picture.
        /// </summary>
        public static Color32[] fogPixels;
        public const int FogWidth = 240, FogHeight = 135;
        static Texture2D wispTexture;
        /// <summary>
        /// Lets HudUpdate detect the frame on which the overlay becomes visible, so each journey
        /// starts with a fresh storm and fog clock.
        /// </summary>
        static bool travelWasActive;
        /// <summary>
        /// stormSlot only increases; taken modulo 8, it makes new strikes overwrite slots
        /// round-robin. fogBoltCount counts the bolts written into fogBolts this frame.
        /// </summary>
        static int stormSlot, fogBoltCount;
        static System.Random stormRandom;
        /// <summary>
        /// Storm clock, advanced only by StepLightning. Slot birth times are compared against it,
        /// so a birth in the future keeps that bolt dark until the clock reaches it.
        /// </summary>
        public static float stormTime;

        public static void Install(Harmony harmony)
        {
            // With a null graphics device (headless), nothing is patched and the stock screen
            // stays.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            try
            {
                teleportField = AccessTools.Field(typeof(Hud), "m_teleportingProgress");
                loadingField = AccessTools.Field(typeof(Hud), "m_loadingScreen");
                var awake = AccessTools.Method(typeof(Hud), "Awake");
                var update = AccessTools.Method(typeof(Hud), "Update");
                // Every member is checked before any patch is applied, so a missing member throws
                // into the catch with the HUD left unpatched. OnDestroy is optional and is patched
                // only when present.
                if (teleportField == null || loadingField == null || awake == null || update == null)
                    throw new Exception("HUD teleport fields or update were not found");
                harmony.Patch(awake, postfix: new HarmonyMethod(typeof(PortalPresentation), "HudAwake"));
                harmony.Patch(update, postfix: new HarmonyMethod(typeof(PortalPresentation), "HudUpdate"));
                var destroy = AccessTools.Method(typeof(Hud), "OnDestroy");
                if (destroy != null) harmony.Patch(destroy, prefix: new HarmonyMethod(typeof(PortalPresentation), "HudDestroy"));
                Debug.Log("SolvaVik: custom portal travel screen registered.");
            }
            catch (Exception error)
            {
                Debug.LogWarning("SolvaVik: keeping vanilla travel screen: " + error.Message);
            }
        }

        /// <summary>
        /// Returns the cached texture after the first successful call. On any failure it destroys
        /// what it built, releases the derived textures and rethrows, so that HudAwake falls back
        /// to the stock screen.
        /// </summary>
        public static Texture2D LoadArtwork()
        {
            if (artwork != null) return artwork;
            Texture2D loaded = null;
            try
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SolvaVik.PortalTravel.jpg"))
                {
                    if (stream == null) throw new Exception("Embedded travel artwork missing");
                    // Stream.Read may return fewer bytes than asked for, so the loop keeps reading
                    // until the buffer is full. A zero-byte read means a truncated resource and
                    // ends the load.
                    var encoded = new byte[(int)stream.Length];
                    int offset = 0;
                    while (offset < encoded.Length)
                    {
                        int read = stream.Read(encoded, offset, encoded.Length - offset);
                        if (read == 0) throw new EndOfStreamException();
                        offset += read;
                    }
                    // The 2x2 size is only a placeholder: LoadImage resizes the texture to the
                    // decoded image.
                    loaded = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!loaded.LoadImage(encoded)) throw new Exception("Travel artwork could not be decoded");
                }
                loaded.name = "SolvaVik Portal Travel";
                loaded.filterMode = FilterMode.Bilinear;
                loaded.wrapMode = TextureWrapMode.Clamp;
                loaded.hideFlags = HideFlags.HideAndDontSave;
                // This must run before Apply(false, true). That call frees the CPU-side copy,
                // after which GetPixelBilinear could no longer sample the artwork.
                PrepareMotionTextures(loaded);
                loaded.Apply(false, true);
                artwork = loaded;
                return artwork;
            }
            catch
            {
                if (loaded != null) UnityEngine.Object.Destroy(loaded);
                ReleaseMotionTextures();
                throw;
            }
        }

        /// <summary>
        /// Makes the rect fill its parent exactly, with no offsets and unit scale.
        /// </summary>
        public static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            rect.localScale = Vector3.one;
        }

        public static void HudAwake(Hud __instance)
        {
            // Restore runs first, so a new HUD, or a second Awake, drops any earlier swap before
            // building a new overlay.
            if (__instance == null || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            GameObject created = null;
            try
            {
                Restore();
                var stockScreen = teleportField.GetValue(__instance) as GameObject;
                var loadingScreen = loadingField.GetValue(__instance) as CanvasGroup;
                // If either stock object is missing, nothing has been created yet, so returning
                // simply keeps the stock screen.
                if (stockScreen == null || loadingScreen == null) return;

                var texture = LoadArtwork();
                // The overlay is built inactive so that no half-built frame is drawn. Its root is
                // a black full-screen image under the loading screen.
                created = new GameObject("SolvaVikPortalTravel", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                created.SetActive(false);
                var root = created.GetComponent<RectTransform>();
                root.SetParent(loadingScreen.transform, false);
                Stretch(root);
                var screen = created.GetComponent<Image>();
                screen.color = Color.black;
                screen.raycastTarget = false;

                var pictureObject = new GameObject("SolvaVikTravelArtwork", typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage), typeof(AspectRatioFitter));
                var picture = pictureObject.GetComponent<RectTransform>();
                picture.SetParent(root, false);
                picture.anchorMin = new Vector2(0.5f, 0.5f);
                picture.anchorMax = new Vector2(0.5f, 0.5f);
                picture.pivot = new Vector2(0.5f, 0.5f);
                picture.anchoredPosition = Vector2.zero;
                picture.localScale = Vector3.one;
                var image = pictureObject.GetComponent<RawImage>();
                image.texture = texture;
                image.color = Color.white;
                image.raycastTarget = false;
                var fitter = pictureObject.GetComponent<AspectRatioFitter>();
                // FitInParent with the artwork's own ratio keeps the picture undistorted; for
                // example, a 1920x1080 image gives a ratio of about 1.778 and is letterboxed to
                // fit. The portal layers anchor to this picture rect, so they stay aligned with
                // the artwork.
                fitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
                fitter.aspectRatio = (float)texture.width / texture.height;
                CreateMotion(picture);

                // The overlay takes over the stock screen's current visibility, so a swap made in
                // the middle of a teleport keeps the screen shown.
                var wasActive = stockScreen.activeSelf;
                teleportField.SetValue(__instance, created);
                owner = __instance; original = stockScreen; replacement = created;
                stockScreen.SetActive(false); created.SetActive(wasActive);
                Debug.Log("SolvaVik: animated portal travel screen ready (always enabled; rolling foreground fog illuminated by local lightning, reverse outer ring, inward wisps and drifting sparks).");
            }
            catch (Exception error)
            {
                // Undo any partial swap, then destroy the half-built overlay. Destroying it also
                // removes every child layer made before the failure.
                Restore();
                if (created != null) UnityEngine.Object.Destroy(created);
                Debug.LogWarning("SolvaVik: keeping vanilla travel screen: " + error.Message);
            }
        }

        /// <summary>
        /// Gives the stock screen back to the HUD with the overlay's current visibility and
        /// destroys the overlay. Its child layers go with it, so only the references need clearing
        /// here. The artwork and derived textures stay cached for the next HUD.
        /// </summary>
        public static void Restore()
        {
            if (owner != null && original != null && teleportField != null)
            {
                bool active = replacement != null && replacement.activeSelf;
                teleportField.SetValue(owner, original);
                original.SetActive(active);
            }
            if (replacement != null) UnityEngine.Object.Destroy(replacement);
            replacement = null; original = null; owner = null;
            ReleaseFog();
            tunnel = wisps = drift = null;
            flowTime = 0f;
            vortex = outerRing = null;
            lightning = null;
            appliedBirth = null;
            storm = null;
            stormRandom = null;
            travelWasActive = false;
            pulse = null;
            sparks = null;
            sparkRects = null;
            animationTime = 0f;
        }

        /// <summary>
        /// Only the HUD that owns the swap triggers a restore; other HUD instances being destroyed
        /// leave it alone.
        /// </summary>
        public static void HudDestroy(Hud __instance) { if (owner == __instance) Restore(); }

        /// <summary>
        /// Full teardown: undoes the swap and then frees the cached artwork and every derived
        /// texture, so the next LoadArtwork decodes the artwork again.
        /// </summary>
        public static void Shutdown()
        {
            Restore();
            if (artwork != null) UnityEngine.Object.Destroy(artwork);
            artwork = null;
            ReleaseMotionTextures();
        }

        /// <summary>
        /// Returns 1 up to a normalized radius of 0.8 and eases to 0 at 1. For example, a radius of
        /// 0.9 gives InverseLerp 0.5, smoothstep 0.5 and an alpha of 0.5.
        /// </summary>
        public static float Feather(float radius)
        {
            const float start = 0.8f;
            return 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(start, 1f, radius));
        }

        /// <summary>
        /// The source must still be readable. The vortex disk and ring sample the artwork at one
        /// output pixel per artwork pixel around the portal centre: sx times 140 divided by the
        /// width is an offset of up to 140 artwork pixels. This keeps the two layers lined up with
        /// the underlying picture.
        /// </summary>
        public static void PrepareMotionTextures(Texture2D source)
        {
            const int vortexSide = 280, vortexRadius = 140, ringSide = 368, ringRadius = 184;
            var vortexPixels = new Color[vortexSide * vortexSide];
            for (int y = 0; y < vortexSide; y++)
            {
                for (int x = 0; x < vortexSide; x++)
                {
                    float sx = (x + 0.5f - vortexRadius) / vortexRadius, sy = (y + 0.5f - vortexRadius) / vortexRadius;
                    Color color = source.GetPixelBilinear(CenterX + sx * vortexRadius / source.width, CenterY + sy * vortexRadius / source.height);
                    color.a = Feather(Mathf.Sqrt(sx * sx + sy * sy));
                    vortexPixels[y * vortexSide + x] = color;
                }
            }
            vortexTexture = MakeTexture(vortexSide, vortexPixels, "SolvaVik_VortexMotion");

            var portalRingPixels = new Color[ringSide * ringSide];
            for (int y = 0; y < ringSide; y++)
            {
                for (int x = 0; x < ringSide; x++)
                {
                    float sx = x + 0.5f - ringRadius, sy = y + 0.5f - ringRadius;
                    Color color = source.GetPixelBilinear(CenterX + sx / source.width, CenterY + sy / source.height);
                    // Only an annulus of the 368-pixel sample stays visible (see OuterMask), so
                    // the counter-rotating ring frames the spinning vortex.
                    color.a = OuterMask(Mathf.Sqrt(sx * sx + sy * sy));
                    portalRingPixels[y * ringSide + x] = color;
                }
            }
            outerTexture = MakeTexture(ringSide, portalRingPixels, "SolvaVik_ReverseEnergyRing");

            // Six lightning variants, each 256x768. The storm picks among them by index.
            lightningTextures = new Texture2D[6];
            for (int variant = 0; variant < lightningTextures.Length; variant++)
            {
                var texture = new Texture2D(256, 768, TextureFormat.RGBA32, false);
                lightningTextures[variant] = texture;
                texture.name = "SolvaVik_Lightning_" + variant;
                texture.filterMode = FilterMode.Bilinear;
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.hideFlags = HideFlags.HideAndDontSave;
                texture.SetPixels(BoltPixels(variant));
                texture.Apply(false, true);
            }

            const int sparkSide = 64;
            var sparkPixels = new Color[sparkSide * sparkSide];
            var pulsePixels = new Color[sparkSide * sparkSide];
            for (int y = 0; y < sparkSide; y++)
            {
                for (int x = 0; x < sparkSide; x++)
                {
                    float sx = (x + 0.5f - sparkSide * 0.5f) / (sparkSide * 0.5f), sy = (y + 0.5f - sparkSide * 0.5f) / (sparkSide * 0.5f);
                    float radius = Mathf.Sqrt(sx * sx + sy * sy);
                    // Spark alpha is (1 - r) cubed, a sharp soft dot. The pulse alpha peaks at
                    // radius 0.7 and reaches zero 0.3 either side, giving a thin ring.
                    sparkPixels[y * sparkSide + x] = new Color(0.43f, 0.86f, 1f, Mathf.Pow(Mathf.Clamp01(1f - radius), 3f));
                    pulsePixels[y * sparkSide + x] = new Color(0f, 0.45f, 1f, Mathf.Clamp01(1f - Mathf.Abs(radius - 0.7f) / 0.3f));
                }
            }
            sparkTexture = MakeTexture(sparkSide, sparkPixels, "SolvaVik_TravelSpark");
            pulseTexture = MakeTexture(sparkSide, pulsePixels, "SolvaVik_TravelPulse");
            const int tunnelSide = 384;
            var tunnelPixels = new Color[tunnelSide * tunnelSide];
            const float outputCenter = tunnelSide * 0.5f;
            for (int y = 0; y < tunnelSide; y++)
            {
                for (int x = 0; x < tunnelSide; x++)
                {
                    // Output coordinates run from -1 to 1 across the 384-pixel texture and sample
                    // up to 200 artwork pixels out. The tunnel layer therefore holds the artwork
                    // slightly shrunk before TunnelMask hollows out its centre.
                    float sx = (x + 0.5f) / outputCenter - 1f;
                    float sy = (y + 0.5f) / outputCenter - 1f;
                    float radius = Mathf.Sqrt(sx * sx + sy * sy);
                    Color color = source.GetPixelBilinear(
                        CenterX + sx * 200f / source.width,
                        CenterY + sy * 200f / source.height);
                    color.a = TunnelMask(radius);
                    tunnelPixels[y * tunnelSide + x] = color;
                }
            }
            tunnelTexture = MakeTexture(tunnelSide, tunnelPixels, "SolvaVik_InwardArtworkEnergy");
            // Variant -1 selects the crescent arc shape in AtmospherePixels.
            wispTexture = MakeTexture(128, AtmospherePixels(-1), "SolvaVik_InwardWisp");
        }

        /// <summary>
        /// Builds a square texture from a pixel array. Apply(false, true) uploads it without
        /// mipmaps and frees the CPU copy, so these textures cannot be read back later.
        /// </summary>
        public static Texture2D MakeTexture(int side, Color[] pixels, string name)
        {
            var texture = new Texture2D(side, side, TextureFormat.RGBA32, false);
            texture.name = name; texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.SetPixels(pixels); texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Creates a RawImage whose anchors box the portal centre, scaled by radiusScale, with zero
        /// offsets so it resizes with the picture. With a radiusScale of 1 it spans 2*RadiusX by
        /// 2*RadiusY of the picture.
        /// </summary>
        public static RawImage MakeLayer(RectTransform parent, string name, Texture texture, float radiusScale)
        {
            var layerObject = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
            var rect = layerObject.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = new Vector2(CenterX - RadiusX * radiusScale, CenterY - RadiusY * radiusScale);
            rect.anchorMax = new Vector2(CenterX + RadiusX * radiusScale, CenterY + RadiusY * radiusScale);
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            rect.localScale = Vector3.one;
            var image = layerObject.GetComponent<RawImage>();
            image.texture = texture;
            image.raycastTarget = false;
            return image;
        }

        public static void CreateMotion(RectTransform picture)
        {
            // Later siblings draw on top, so creation order sets the stacking: vortex, ring,
            // pulse, sparks, waves and wisps, fog, then lightning above all. The vortex scale of
            // 140/184 matches its 140-pixel sample against the ring's 184-pixel sample, keeping
            // both at the same artwork scale.
            vortex = MakeLayer(picture, "SolvaVik_MovingVortex", vortexTexture, 140f / 184f).rectTransform;
            outerRing = MakeLayer(picture, "SolvaVik_ReverseEnergyRing", outerTexture, 1f).rectTransform;
            pulse = MakeLayer(picture, "SolvaVik_PulsingEnergy", pulseTexture, 1.18f);
            sparks = new RawImage[32];
            sparkRects = new RectTransform[32];
            for (int i = 0; i < sparks.Length; i++) { sparks[i] = MakeLayer(picture, "SolvaVik_Spark_" + i, sparkTexture, 0.018f); sparkRects[i] = sparks[i].rectTransform; }
            CreateAtmosphere(picture);
            CreateFog(picture);

            // One image per storm slot. NaN birth times never compare equal, so the first
            // AnimateLightning lays out every image.
            lightning = new RawImage[8];
            appliedBirth = new float[8];
            for (int i = 0; i < lightning.Length; i++)
            {
                lightning[i] = MakeLayer(picture, "SolvaVik_StormLightning_" + i, lightningTextures[i % lightningTextures.Length], 1f);
                appliedBirth[i] = float.NaN;
            }
            // The storm must be seeded before Animate, because Animate reads the storm array
            // through AnimateLightning.
            ResetLightning(Environment.TickCount ^ Guid.NewGuid().GetHashCode());
            travelWasActive = false;
            animationTime = 0f;
            // Posing every layer at time zero means the overlay's first visible frame is already
            // arranged.
            Animate(0f);
            AnimateFog(0f);
        }

        public static void HudUpdate(Hud __instance)
        {
            // Runs only for the owning HUD while the overlay exists. An inactive overlay clears
            // the flag, so the next activation counts as a new journey.
            if (owner != __instance || replacement == null || vortex == null) return;
            if (!replacement.activeInHierarchy) { travelWasActive = false; return; }
            // When a journey starts, the flow clock is reset, the fog is forced to redraw, the
            // storm is reseeded, and every lightning image is marked for layout again.
            if (!travelWasActive)
            {
                flowTime = 0f;
                nextFogTime = -1f;
                ResetLightning(Environment.TickCount ^ Guid.NewGuid().GetHashCode());
                for (int i = 0; i < appliedBirth.Length; i++) appliedBirth[i] = float.NaN;
                travelWasActive = true;
            }
            // Unscaled time keeps the animation running even when the game's time scale is zero.
            StepLightning(Time.unscaledDeltaTime);
            // Wrapping at 30 seconds loses nothing. The vortex turns 36*30 = 1080 degrees and the
            // ring -720 degrees, both whole turns; the 10-second spark cycle repeats three times.
            animationTime = Mathf.Repeat(animationTime + Time.unscaledDeltaTime, 30f);
            Animate(animationTime);
            // Frame steps are capped at 0.1 seconds, so a long hitch advances the waves and fog by
            // at most that much.
            flowTime += Mathf.Clamp(Time.unscaledDeltaTime, 0f, 0.1f);
            AnimateAtmosphere(flowTime);
            AnimateFog(flowTime);
        }

        /// <summary>
        /// phase completes one full turn every 10 seconds. The pulse uses twice that rate, a
        /// 5-second cycle, with alpha swinging between 0.02 and 0.12.
        /// </summary>
        public static void Animate(float seconds)
        {
            float phase = seconds / 10f * Mathf.PI * 2f;
            vortex.localRotation = Quaternion.Euler(0f, 0f, CenterAngle(seconds));
            outerRing.localRotation = Quaternion.Euler(0f, 0f, OuterAngle(seconds));
            AnimateLightning();
            pulse.color = new Color(1f, 1f, 1f, 0.07f + 0.05f * Mathf.Sin(phase * 2f));
            for (int i = 0; i < sparks.Length; i++)
            {
                // Sparks are spread by the golden angle, about 2.4 radians, and orbit at one, two
                // or three times the base rate depending on i % 3. Their lifetimes are staggered
                // by golden-ratio fractions so they do not pulse together.
                float angle = i * 2.39996f - phase * ((i % 3) + 1);
                float life = Mathf.Repeat(i * 0.6180339f + seconds / 10f, 1f);
                // Over each life the distance falls from 1.0 to 0.16 of the portal radius, so
                // sparks drift inward. The alpha, sin(life * pi), fades them in and back out. For
                // example, spark 1 starts at life 0.618 with size 0.016.
                float distance = 0.16f + 0.84f * (1f - life);
                float x = CenterX + Mathf.Cos(angle) * RadiusX * distance * 1.08f;
                float y = CenterY - Mathf.Sin(angle) * RadiusY * distance * 0.94f;
                float size = 0.012f + (i % 4) * 0.004f;
                sparkRects[i].anchorMin = new Vector2(x - RadiusX * size, y - RadiusY * size);
                sparkRects[i].anchorMax = new Vector2(x + RadiusX * size, y + RadiusY * size);
                sparks[i].color = new Color(1f, 1f, 1f, Mathf.Sin(life * Mathf.PI) * (0.2f + (i % 5) * 0.13f));
            }
        }

        /// <summary>
        /// Each texture is checked and nulled, so repeated calls are harmless.
        /// </summary>
        public static void ReleaseMotionTextures()
        {
            if (tunnelTexture != null) UnityEngine.Object.Destroy(tunnelTexture);
            tunnelTexture = null;
            if (wispTexture != null) UnityEngine.Object.Destroy(wispTexture);
            wispTexture = null;
            if (outerTexture != null) UnityEngine.Object.Destroy(outerTexture);
            outerTexture = null;
            if (lightningTextures != null)
                foreach (var texture in lightningTextures)
                    if (texture != null) UnityEngine.Object.Destroy(texture);
            lightningTextures = null;
            if (vortexTexture != null) UnityEngine.Object.Destroy(vortexTexture);
            vortexTexture = null;
            if (sparkTexture != null) UnityEngine.Object.Destroy(sparkTexture);
            sparkTexture = null;
            if (pulseTexture != null) UnityEngine.Object.Destroy(pulseTexture);
            pulseTexture = null;
        }

        /// <summary>
        /// Alpha ramps from 0 to 1 between 112 and 138 pixels from the centre, holds until 168,
        /// then falls to 0 at 184. For example, r = 125 gives an InverseLerp of 0.5, so the inner
        /// factor is 0.5.
        /// </summary>
        public static float OuterMask(float radius)
        {
            float inner = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(112f, 138f, radius));
            float outer = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(168f, 184f, radius));
            return inner * outer;
        }

        /// <summary>
        /// The vortex turns at +36 degrees per second (one turn per 10 seconds) and the ring at -24
        /// (one turn per 15 seconds), in opposite directions.
        /// </summary>
        public static float CenterAngle(float seconds) => seconds * 36f;
        public static float OuterAngle(float seconds) => seconds * -24f;

        /// <summary>
        /// Draws one segment into a width-by-height pixel array. Only pixels within 16 pixels of
        /// the segment's bounding box are visited.
        /// </summary>
        public static void BoltSegment(Color[] pixels, int width, int height,
            float ax, float ay, float bx, float by, float strength)
        {
            float vx = bx - ax, vy = by - ay, lengthSquared = vx * vx + vy * vy;
            int left = Math.Max(0, (int)Math.Floor(Math.Min(ax, bx) - 16f));
            int right = Math.Min(width - 1, (int)Math.Ceiling(Math.Max(ax, bx) + 16f));
            int bottom = Math.Max(0, (int)Math.Floor(Math.Min(ay, by) - 16f));
            int top = Math.Min(height - 1, (int)Math.Ceiling(Math.Max(ay, by) + 16f));
            for (int y = bottom; y <= top; y++)
            {
                for (int x = left; x <= right; x++)
                {
                    // Projects the pixel onto the segment with t clamped to 0..1, so the ends are
                    // rounded. A zero-length segment falls back to the distance from its start
                    // point.
                    float t = lengthSquared == 0f ? 0f : Mathf.Clamp01(((x - ax) * vx + (y - ay) * vy) / lengthSquared);
                    float ex = x - ax - t * vx, ey = y - ay - t * vy;
                    float distanceSquared = ex * ex + ey * ey;
                    // Three Gaussian falloffs are added: a core whose width grows with strength, a
                    // medium glow and a faint wide halo.
                    float core = (float)Math.Exp(-distanceSquared / (1.1f + strength * 0.9f));
                    float glow = (float)Math.Exp(-distanceSquared / 24f) * 0.46f;
                    float halo = (float)Math.Exp(-distanceSquared / 100f) * 0.14f;
                    float alpha = Mathf.Clamp01(core + glow + halo) * strength;
                    int index = y * width + x;
                    // Blending keeps the larger alpha rather than adding, so overlapping segments
                    // and branches do not build up bright knots.
                    if (alpha <= pixels[index].a) continue;
                    // Pixels near the core shift from blue toward white as heat rises.
                    float heat = Mathf.Clamp01(core * 1.5f);
                    pixels[index] = new Color(0.06f + 0.94f * heat,
                        0.38f + 0.62f * heat, 1f, Mathf.Clamp01(alpha));
                }
            }
        }

        /// <summary>
        /// Seeded per variant, so the same six bolt shapes come out on every run. The main path
        /// runs from near the top row (height - 24) to near the bottom (24) and is roughened by
        /// midpoint displacement of up to 100 pixels.
        /// </summary>
        public static Color[] BoltPixels(int variant)
        {
            const int width = 256, height = 768;
            var pixels = new Color[width * height];
            var random = new System.Random(9407 + variant * 397);
            var path = new Vector2[65];
            path[0] = new Vector2(90f + (float)random.NextDouble() * 70f, height - 24f);
            path[64] = new Vector2(105f + (float)random.NextDouble() * 55f, 24f);
            DisplaceBolt(path, 0, 64, 100f, random);
            DrawBoltPath(pixels, path, 1f);
            for (int index = 0; index < 7; index++)
            {
                // For index 0 the branch anchor lands at point 7 to 10, and for index 6 at point
                // 49 to 52, always inside the 65-point path. Each branch heads 45 to 110 pixels
                // sideways and 85 to 180 pixels down, clamped to stay in the texture.
                int anchor = 7 + index * 7 + random.Next(0, 4);
                float side = random.NextDouble() < 0.5 ? -1f : 1f;
                var branch = new Vector2[17];
                branch[0] = path[anchor];
                branch[16] = new Vector2(Mathf.Clamp(branch[0].x + side * (45f + (float)random.NextDouble() * 65f), 22f, width - 22f), Math.Max(20f, branch[0].y - (85f + (float)random.NextDouble() * 95f)));
                DisplaceBolt(branch, 0, 16, 34f, random);
                DrawBoltPath(pixels, branch, 0.48f);
                // Even-numbered branches fork again from their midpoint, pointing back toward the
                // main path. Main path, branches and forks use strengths 1, 0.48 and 0.23.
                if (index % 2 == 0)
                {
                    var fork = new Vector2[9]; fork[0] = branch[8];
                    fork[8] = new Vector2(Mathf.Clamp(fork[0].x - side * 30f, 22f, width - 22f), Math.Max(20f, fork[0].y - 70f));
                    DisplaceBolt(fork, 0, 8, 18f, random);
                    DrawBoltPath(pixels, fork, 0.23f);
                }
            }
            return pixels;
        }

        /// <summary>
        /// Recursive midpoint displacement. The endpoints must already be set. Each midpoint is
        /// jittered fully across and by 22% along the bolt, and the amplitude shrinks by 0.54 per
        /// level. Point counts of 65, 17 and 9 (2^n + 1) make the recursion fill every point.
        /// </summary>
        public static void DisplaceBolt(Vector2[] points, int start, int end, float displacement, System.Random random)
        {
            if (end - start <= 1) return;
            int mid = (start + end) / 2;
            points[mid] = (points[start] + points[end]) * .5f + new Vector2((float)(random.NextDouble() - .5) * displacement, (float)(random.NextDouble() - .5) * displacement * .22f);
            // Keeps the path inside the 256-wide bolt texture with a 20-pixel margin.
            points[mid].x = Mathf.Clamp(points[mid].x, 20f, 236f);
            DisplaceBolt(points, start, mid, displacement * .54f, random);
            DisplaceBolt(points, mid, end, displacement * .54f, random);
        }

        public static void DrawBoltPath(Color[] pixels, Vector2[] points, float strength)
        {
            for (int index = 1; index < points.Length; index++)
            {
                // Strength tapers from 1 at the first segment to about 0.53 at the last; for 65
                // points the last factor is 1 - 0.48 * 63 / 64.
                float taper = 1f - .48f * (index - 1) / (points.Length - 1f);
                BoltSegment(pixels, 256, 768, points[index - 1].x, points[index - 1].y, points[index].x, points[index].y, strength * taper);
            }
        }

        /// <summary>
        /// Draws from stormRandom, so ResetLightning must have run first.
        /// </summary>
        public static float StormRange(float minimum, float maximum) => minimum + (float)stormRandom.NextDouble() * (maximum - minimum);

        public static void ResetLightning(int seed)
        {
            stormRandom = new System.Random(seed);
            storm = new float[8 * 12];
            stormTime = 0f;
            stormSlot = 0;
            // Birth times of -10 put every slot far past its longest duration (0.62 s), so all
            // images start dark. The first burst comes 0.12 to 0.55 seconds later.
            for (int i = 0; i < 8; i++) storm[i * 12] = -10f;
            nextStorm = StormRange(0.12f, 0.55f);
        }

        /// <summary>
        /// Returns 0 before birth and after the duration. The main flash rises over 18 ms and then
        /// decays by e^(-12t). An optional echo at the echo delay adds a smaller, faster second
        /// flicker. For example, at age 0.018: flash 0.806, times 1.35 is 1.088, clamped to 1,
        /// times gain.
        /// </summary>
        public static float LightningAlpha(float age, float duration, float gain, float echo)
        {
            if (age < 0f || age > duration) return 0f;
            float flash = Mathf.Clamp01(age / 0.018f) * (float)Math.Exp(-age * 12f);
            float echoFlash = echo > 0f && age >= echo ? Mathf.Clamp01((age - echo) / 0.014f) * (float)Math.Exp(-(age - echo) * 18f) * 0.48f : 0f;
            return Mathf.Clamp01((flash + echoFlash) * 1.35f) * gain;
        }

        public static void StepLightning(float delta)
        {
            if (stormRandom == null) return;
            // A frame step is capped at 0.25 seconds. At most one burst is spawned per call.
            delta = Mathf.Clamp(delta, 0f, .25f);
            stormTime += delta;
            nextStorm -= delta;
            if (nextStorm > 0f) return;

            int side = stormRandom.Next(2);
            double pick = stormRandom.NextDouble();
            // Burst size: 52% of bursts have one flash, 36% two and 12% three. After the first,
            // each flash may jump to the other side (38%) and fires 35 to 220 ms later.
            int flashes = pick < .52 ? 1 : pick < .88 ? 2 : 3;
            for (int i = 0; i < flashes; i++)
                SpawnLightning(i > 0 && stormRandom.NextDouble() < .38 ? 1 - side : side, i == 0 ? 0f : StormRange(.035f, .22f));
            // 26% of gaps are short (0.3 to 0.65 s) and the rest long (0.85 to 2.1 s), which gives
            // clustered strikes.
            nextStorm = stormRandom.NextDouble() < .26 ? StormRange(.3f, .65f) : StormRange(.85f, 2.1f);
        }

        /// <summary>
        /// Overwrites the oldest of the 8 slots, round-robin. The field at offset+6 is the image's
        /// horizontal extent and offset+7 its vertical extent, both in normalized picture units.
        /// </summary>
        public static void SpawnLightning(int side, float delay)
        {
            const float aspect = 1.7768332f;
            int index = stormSlot++ % 8;
            int offset = index * 12;
            float height = StormRange(.075f, .15f), width = StormRange(.38f, .82f), angle = StormRange(-13f, 13f);
            float radians = angle * Mathf.PI / 180f;
            // Half-extents of the rotated image's bounding box. The aspect constant converts
            // between horizontal and vertical picture units, so the tilted bolt stays within its
            // side band.
            float xPad = (height * Math.Abs(Mathf.Cos(radians)) + width / aspect * Math.Abs(Mathf.Sin(radians))) * .5f;
            float yPad = (width * Math.Abs(Mathf.Cos(radians)) + height * aspect * Math.Abs(Mathf.Sin(radians))) * .5f;
            storm[offset] = stormTime + delay;
            storm[offset + 1] = StormRange(.3f, .62f);
            storm[offset + 2] = StormRange(.72f, 1f);
            storm[offset + 3] = stormRandom.NextDouble() < .55 ? StormRange(.1f, .22f) : 0f;
            // Side 0 keeps the centre in the left band (0.012 to 0.285) and side 1 in the right
            // band (0.715 to 0.988), clear of the central portal.
            storm[offset + 4] = side == 0 ? StormRange(.012f + xPad, .285f - xPad) : StormRange(.715f + xPad, .988f - xPad);
            storm[offset + 5] = StormRange(.025f + yPad, .975f - yPad);
            storm[offset + 6] = height;
            storm[offset + 7] = width;
            storm[offset + 8] = angle;
            storm[offset + 9] = stormRandom.Next(lightningTextures.Length);
            storm[offset + 10] = stormRandom.Next(2);
            storm[offset + 11] = side;
        }

        /// <summary>
        /// Layout (anchors, rotation, texture, mirroring) is rebuilt only when a slot's birth time
        /// changes. Alpha is recomputed every frame from the storm clock.
        /// </summary>
        public static void AnimateLightning()
        {
            for (int index = 0; index < storm.Length; index += 12)
            {
                int image = index / 12;
                if (appliedBirth[image] != storm[index])
                {
                    appliedBirth[image] = storm[index];
                    var rect = lightning[image].rectTransform;
                    rect.anchorMin = new Vector2(storm[index + 4] - storm[index + 6] * .5f, storm[index + 5] - storm[index + 7] * .5f);
                    rect.anchorMax = new Vector2(storm[index + 4] + storm[index + 6] * .5f, storm[index + 5] + storm[index + 7] * .5f);
                    rect.localRotation = Quaternion.Euler(0f, 0f, storm[index + 8]);
                    lightning[image].texture = lightningTextures[(int)storm[index + 9]];
                    // A uvRect with negative width mirrors the bolt horizontally.
                    lightning[image].uvRect = storm[index + 10] > 0f ? new Rect(1f, 0f, -1f, 1f) : new Rect(0f, 0f, 1f, 1f);
                }
                lightning[image].color = new Color(1f, 1f, 1f, LightningAlpha(stormTime - storm[index], storm[index + 1], storm[index + 2], storm[index + 3]));
            }
        }

        /// <summary>
        /// Integer hash of (x, y, seed), scaled to 0..1. unchecked allows the multiplications to
        /// wrap, and the result is deterministic for equal inputs.
        /// </summary>
        public static float Grain(int x, int y, int seed)
        {
            unchecked
            {
                int hash = x * 374761393 + y * 668265263 + seed * 1447;
                hash = (hash ^ ((int)((uint)hash >> 13))) * 1274126177;
                return (float)(uint)(hash ^ ((int)((uint)hash >> 16))) / 4294967295f;
            }
        }

        /// <summary>
        /// Value noise: lattice hashes are interpolated bilinearly with smoothstep weights, so the
        /// result is continuous across cell edges.
        /// </summary>
        public static float CloudNoise(float x, float y, int seed)
        {
            int ix = (int)Math.Floor(x), iy = (int)Math.Floor(y);
            float fx = x - ix, fy = y - iy;
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            float a = Mathf.Lerp(Grain(ix, iy, seed), Grain(ix + 1, iy, seed), fx);
            float b = Mathf.Lerp(Grain(ix, iy + 1, seed), Grain(ix + 1, iy + 1, seed), fx);
            return Mathf.Lerp(a, b, fy);
        }

        public static Color[] AtmospherePixels(int variant)
        {
            const int side = 128;
            var pixels = new Color[side * side];
            for (int y = 0; y < side; y++)
            {
                for (int x = 0; x < side; x++)
                {
                    float u = (x + 0.5f) / (side * 0.5f) - 1f, v = (y + 0.5f) / (side * 0.5f) - 1f;
                    float r = Mathf.Sqrt(u * u + v * v), value;
                    // Negative variants draw a crescent: its radius wobbles as 0.55 plus or minus
                    // 0.11 with angle, and it is strongest at 0.1 radians, fading to nothing 1.9
                    // radians away. A narrow band is added to a broad soft haze.
                    if (variant < 0)
                    {
                        float angle = (float)Math.Atan2(v, u);
                        float arcRadius = 0.55f + 0.11f * Mathf.Sin(angle * 1.7f);
                        float lead = Mathf.Clamp01(1f - Math.Abs(angle - 0.1f) / 1.9f);
                        float band = (r - arcRadius) / 0.045f;
                        value = (float)Math.Exp(-band * band) * lead * lead * 0.85f + (float)Math.Exp(-band * band * 0.07f) * lead * 0.12f;
                    }
                    else
                    {
                        // Other variants blend three noise octaves (0.55, 0.28, 0.17), cut off
                        // below 0.22, and fade toward the edge with a central Gaussian and
                        // Feather.
                        float cloud = CloudNoise(x * 0.035f, y * 0.035f, 71 + variant) * 0.55f + CloudNoise(x * 0.079f, y * 0.079f, 98 + variant) * 0.28f + CloudNoise(x * 0.163f, y * 0.163f, 33 + variant) * 0.17f;
                        value = Mathf.Clamp01((cloud - 0.22f) * 1.5f) * (float)Math.Exp(-(u * u + v * v) * 3.5f) * Feather(r);
                    }
                    pixels[y * side + x] = variant < 0
                        ? new Color(0.12f, 0.58f, 1f, Mathf.Clamp01(value) * Feather(r))
                        : new Color(0.22f, 0.48f, 0.85f, value);
                }
            }
            return pixels;
        }

        /// <summary>
        /// Returns centre, half-extents, rotation and alpha for one animated layer. The kinds 3, 0
        /// and 2 are what AnimateAtmosphere passes; any kind other than 0, 1 and 3 takes the final
        /// branch.
        /// </summary>
        public static void FlowState(int kind, int index, float seconds, out float x, out float y, out float sx, out float sy, out float angle, out float alpha)
        {
            if (kind == 0)
            {
                // Wisps cycle every 2.2 to 3.4 seconds. Their size shrinks from 1.02 to 0.13 of
                // the portal radius while they turn 285 degrees, so they sweep inward.
                float life = Mathf.Repeat(index * 0.6180339f + seconds / (2.2f + (index % 4) * 0.4f), 1f);
                float distance = 1.02f - 0.89f * life;
                x = CenterX; y = CenterY;
                sx = RadiusX * distance; sy = RadiusY * distance;
                angle = index * 137.508f + life * 285f;
                alpha = Mathf.Sin(life * Mathf.PI) * (0.58f + (index % 3) * 0.09f);
                return;
            }
            if (kind == 1)
            {
                // Kind 1 pairs indices into lanes, one on each side of the centre, that sway on
                // slow sine paths.
                int lane = index / 2; float side = index % 2 == 0 ? -1f : 1f;
                float phase = seconds / (2.7f + lane * 1.7f) + index * 2.1f;
                x = CenterX + side * (0.29f - 0.022f * lane) + Mathf.Sin(phase) * 0.06f;
                y = 0.285f + lane * 0.07f + Mathf.Sin(phase * 0.73f + index) * 0.024f;
                sx = 0.135f + lane * 0.018f; sy = 0.085f + lane * 0.012f;
                angle = Mathf.Sin(phase * 0.6f) * 9f;
                alpha = 0.34f + lane * 0.055f + Mathf.Sin(phase * 1.1f) * 0.055f;
                return;
            }
            if (kind == 3)
            {
                // Four tunnel waves, a quarter cycle apart, shrink over 2.6 seconds toward the
                // centre while spinning at 52 degrees per second.
                float life = Mathf.Repeat(index * .25f + seconds / 2.6f, 1f);
                float distance = 1.03f - .9f * life;
                x = CenterX; y = CenterY;
                sx = .119617224f * distance; sy = .21253985f * distance;
                angle = index * 73f + seconds * 52f;
                alpha = Mathf.Sin(life * Mathf.PI) * .88f;
                return;
            }
            // Drifting sparks spiral inward at golden-ratio offsets with periods of 1.25 to 2.63
            // seconds. Every third one is stretched 2.4 times vertically.
            float time = Mathf.Repeat(index * 0.7548777f + seconds / (1.25f + (index % 7) * 0.23f), 1f);
            float dissolve = 1.12f - 1.06f * time;
            angle = index * 137.508f - time * (100f + (index % 5) * 13f);
            float radians = angle * Mathf.PI / 180f;
            x = CenterX + Mathf.Cos(radians) * RadiusX * dissolve;
            y = CenterY + Mathf.Sin(radians) * RadiusY * dissolve;
            float size = (0.018f + (index % 4) * 0.007f) * (1.15f - 0.65f * time);
            sx = RadiusX * size;
            sy = RadiusY * size * ((index % 3 == 0) ? 2.4f : 1f);
            alpha = Mathf.Sin(time * Mathf.PI) * (0.62f + (index % 5) * 0.085f);
        }

        /// <summary>
        /// Turns a flow state into anchors (centre plus or minus half-extent), a z rotation and a
        /// white tint with the given alpha.
        /// </summary>
        public static void PlaceFlow(RawImage image, int kind, int index, float seconds)
        {
            float x, y, sx, sy, angle, alpha;
            FlowState(kind, index, seconds, out x, out y, out sx, out sy, out angle, out alpha);
            var rect = image.rectTransform;
            rect.anchorMin = new Vector2(x - sx, y - sy); rect.anchorMax = new Vector2(x + sx, y + sy);
            rect.localRotation = Quaternion.Euler(0f, 0f, angle);
            image.color = new Color(1f, 1f, 1f, alpha);
        }

        public static void CreateAtmosphere(RectTransform picture)
        {
            // Four tunnel waves, 10 wisps and 40 drifting sparks are created, in that stacking
            // order, above the sparks.
            tunnel = new RawImage[4];
            for (int i = 0; i < tunnel.Length; i++)
                tunnel[i] = MakeLayer(picture, "SolvaVik_InwardEnergyWave_" + i, tunnelTexture, 1f);
            wisps = new RawImage[10];
            drift = new RawImage[40];
            for (int i = 0; i < wisps.Length; i++) wisps[i] = MakeLayer(picture, "SolvaVik_InwardWisp_" + i, wispTexture, 1f);
            for (int i = 0; i < drift.Length; i++) drift[i] = MakeLayer(picture, "SolvaVik_DepthSpark_" + i, sparkTexture, 1f);
            flowTime = 0f;
            AnimateAtmosphere(0f);
        }

        public static void AnimateAtmosphere(float seconds)
        {
            for (int i = 0; i < tunnel.Length; i++) PlaceFlow(tunnel[i], 3, i, seconds);
            for (int i = 0; i < wisps.Length; i++) PlaceFlow(wisps[i], 0, i, seconds);
            for (int i = 0; i < drift.Length; i++) PlaceFlow(drift[i], 2, i, seconds);
        }

        /// <summary>
        /// Zero inside a radius of 0.34, full from 0.52 to 0.82 and zero at 1. This hollows the
        /// tunnel copy so the artwork's centre shows through.
        /// </summary>
        public static float TunnelMask(float radius)
        {
            float entry = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.34f, .52f, radius));
            float outer = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.82f, 1f, radius));
            return entry * outer;
        }

        /// <summary>
        /// Clamped smoothstep. For example, 0.25 gives 0.0625 * 2.5 = 0.15625.
        /// </summary>
        public static float FogSmooth(float value)
        {
            value = Mathf.Clamp01(value);
            return value * value * (3f - 2f * value);
        }

        /// <summary>
        /// ny grows downward here, because RenderFogPixels writes row y to the texture from the
        /// top. Fourth-power Gaussians give flat-topped banks at the left and right edges in the
        /// lower area, plus a full-width band at the bottom. A rectangle in the lower middle is
        /// thinned by 88%.
        /// </summary>
        public static float FogMaskAt(float nx, float ny)
        {
            float left = (float)Math.Exp(-Math.Pow((nx - 0.13f) / 0.23f, 4.0));
            float right = (float)Math.Exp(-Math.Pow((nx - 0.87f) / 0.23f, 4.0));
            float bankBand = (float)Math.Exp(-Math.Pow((ny - 0.7f) / 0.18f, 4.0));
            float gentleValley = FogSmooth((Math.Abs(nx - 0.5f) - 0.245f) / 0.075f);
            float bottomBand = (float)Math.Exp(-Math.Pow((ny - 0.94f) / 0.145f, 4.0));
            float freeCentre = FogSmooth((nx - 0.285f) / 0.035f) * FogSmooth((0.715f - nx) / 0.035f)
                             * FogSmooth((ny - 0.795f) / 0.035f) * FogSmooth((0.925f - ny) / 0.025f);
            return Mathf.Clamp01(Math.Max(left, right) * bankBand * gentleValley * 0.9f
                                 + bottomBand * 0.95f) * (1f - 0.88f * freeCentre);
        }

        public static void PrepareFogData()
        {
            int gridSize = 256;
            fogNoise = new float[gridSize * gridSize];
            // A fixed-seed linear congruential generator fills a 256x256 lattice with values in
            // [0, 1), so the fog pattern is the same on every run.
            uint seed = 848183u;
            for (int i = 0; i < fogNoise.Length; i++)
            {
                seed = seed * 1664525u + 1013904223u;
                fogNoise[i] = (float)(seed / 4294967296.0);
            }

            fogPixels = new Color32[FogWidth * FogHeight];
            fogMask = new float[fogPixels.Length];
            fogBolts = new float[48];

            // The mask does not change over time, so it is computed once per fog buffer instead of
            // once per frame.
            for (int y = 0; y < FogHeight; y++)
                for (int x = 0; x < FogWidth; x++)
                    fogMask[y * FogWidth + x] = FogMaskAt((x + 0.5f) / FogWidth, (y + 0.5f) / FogHeight);
        }

        public static float FogNoiseAt(float x, float y)
        {
            const int gridSize = 256;
            int xFloor = (int)Math.Floor(x);
            int yFloor = (int)Math.Floor(y);
            float u = FogSmooth(x - xFloor);
            float v = FogSmooth(y - yFloor);
            // Masking with 255 tiles the lattice every 256 units and also wraps negative cells;
            // for example, a floor of -1 maps to 255.
            int x0 = xFloor & 255;
            int x1 = (xFloor + 1) & 255;
            int row0 = (yFloor & 255) * gridSize;
            int row1 = ((yFloor + 1) & 255) * gridSize;
            float top = fogNoise[row0 + x0] * (1f - u) + fogNoise[row0 + x1] * u;
            float bottom = fogNoise[row1 + x0] * (1f - u) + fogNoise[row1 + x1] * u;
            return top * (1f - v) + bottom * v;
        }

        public static float FogDensityAt(float x, float y, float seconds)
        {
            // Domain warp plus three octaves scrolling left at different speeds, for a rolling,
            // layered look. A weighted sum below 0.29 is clear air, and at 0.29 + 1/2.1, about
            // 0.766, it reaches full density.
            float warp = FogNoiseAt(x * 0.018f - seconds * 0.2f, y * 0.023f + seconds * 0.09f) * 2.2f;
            float largeRoll = FogNoiseAt(x * 0.027f - seconds * 0.34f + warp,
                                         y * 0.035f + seconds * 0.1f);
            float body = FogNoiseAt(x * 0.06f - seconds * 0.78f,
                                    y * 0.079f + seconds * 0.17f + warp * 0.35f);
            float breakup = FogNoiseAt(x * 0.147f - seconds * 1.48f,
                                       y * 0.161f + seconds * 0.21f);
            return Mathf.Clamp01((largeRoll * 0.52f + body * 0.34f + breakup * 0.14f - 0.29f) * 2.1f);
        }

        /// <summary>
        /// Copies each slot bright enough to matter into fogBolts, using a 1280x720 reference
        /// space. Centre y is flipped, and the angle negated, because fog rows run top-down while
        /// UI anchors run bottom-up. The vertical extent times 360 is the bolt's half-length in
        /// that space.
        /// </summary>
        public static void PrepareFogBolts()
        {
            fogBoltCount = 0;
            if (storm == null) return;
            for (int i = 0; i < 8; i++)
            {
                int offset = i * 12;
                float gain = LightningAlpha(stormTime - storm[offset],
                                            storm[offset + 1], storm[offset + 2], storm[offset + 3]);
                if (gain < 0.002f) continue;
                int slot = fogBoltCount++ * 6;
                float radians = -storm[offset + 8] * Mathf.PI / 180f;
                fogBolts[slot] = storm[offset + 4] * 1280f;
                fogBolts[slot + 1] = (1f - storm[offset + 5]) * 720f;
                fogBolts[slot + 2] = (float)Math.Cos(radians);
                fogBolts[slot + 3] = (float)Math.Sin(radians);
                fogBolts[slot + 4] = storm[offset + 7] * 360f;
                fogBolts[slot + 5] = gain;
            }
        }

        /// <summary>
        /// Each bolt is measured in its own rotated frame. 'along' is the distance off the bolt's
        /// line, and 'across', less the half-length, is the distance beyond its ends. Their
        /// Gaussian falloff (9025 and 13225 are 95 and 115 squared) is summed over bolts and passed
        /// through 1 - e^-glow, which stays below 1 however many bolts overlap.
        /// </summary>
        public static float FogLightAt(float px, float py)
        {
            float glow = 0f;
            for (int i = 0; i < fogBoltCount; i++)
            {
                int offset = i * 6;
                float dx = px - fogBolts[offset], dy = py - fogBolts[offset + 1];
                float along = dx * fogBolts[offset + 2] + dy * fogBolts[offset + 3];
                float across = -dx * fogBolts[offset + 3] + dy * fogBolts[offset + 2];
                float span = Math.Max(0f, Math.Abs(across) - fogBolts[offset + 4]);
                glow += (float)Math.Exp(-(along * along / 9025f + span * span / 13225f))
                        * fogBolts[offset + 5] * 2.8f;
            }
            return glow == 0f ? 0f : 1f - (float)Math.Exp(-glow);
        }

        public static void RenderFogPixels(float seconds)
        {
            PrepareFogBolts();
            for (int y = 0; y < FogHeight; y++)
            {
                float v = (y + 0.5f) / FogHeight;
                // Texture rows start at the bottom, so fog row y is written from the top to match
                // FogMaskAt and the flipped bolt positions.
                int row = (FogHeight - 1 - y) * FogWidth;
                for (int x = 0; x < FogWidth; x++)
                {
                    float mask = fogMask[y * FogWidth + x];
                    // Pixels with a negligible mask are skipped and keep their initial zero, which
                    // is transparent. The mask never changes, so they stay clear.
                    if (mask <= 0.002f) continue;
                    float u = (x + 0.5f) / FogWidth;
                    // Density is sampled at twice the buffer resolution (480x270) and light in the
                    // 1280x720 bolt space. Light brightens the colour from dark blue toward near
                    // white and raises alpha by up to 32%.
                    float density = FogDensityAt(u * 480f - 0.5f, v * 270f - 0.5f, seconds);
                    float light = FogLightAt(u * 1280f, v * 720f);
                    float shade = 1f + 0.32f * light;
                    fogPixels[row + x] = new Color32(
                        (byte)(48f + 168f * light),
                        (byte)(87f + 151f * light),
                        (byte)(142f + 113f * light),
                        (byte)(255f * Mathf.Clamp01(mask * density * 0.88f * shade)));
                }
            }
        }

        /// <summary>
        /// Allocates the data and a fog texture that stays CPU-writable, because it is rewritten on
        /// every redraw. The fog layer is stretched over the whole picture rather than boxed around
        /// the portal. nextFogTime = -1 makes the first AnimateFog call render.
        /// </summary>
        public static void CreateFog(RectTransform picture)
        {
            PrepareFogData();
            fogTexture = new Texture2D(FogWidth, FogHeight, TextureFormat.RGBA32, false);
            fogTexture.name = "SolvaVik_RollingFog";
            fogTexture.filterMode = FilterMode.Bilinear;
            fogTexture.wrapMode = TextureWrapMode.Clamp;
            fogTexture.hideFlags = HideFlags.HideAndDontSave;
            fogImage = MakeLayer(picture, "SolvaVik_LightningLitFog", fogTexture, 1f);
            Stretch(fogImage.rectTransform);
            fogImage.color = Color.white;
            nextFogTime = -1f;
        }

        /// <summary>
        /// Redraws at most 30 times per second of flow time. Apply(false, false) uploads the pixels
        /// and keeps them writable for the next redraw.
        /// </summary>
        public static void AnimateFog(float seconds)
        {
            if (fogTexture == null || seconds < nextFogTime) return;
            nextFogTime = seconds + 1f / 30f;
            RenderFogPixels(seconds);
            fogTexture.SetPixels32(fogPixels);
            fogTexture.Apply(false, false);
        }

        /// <summary>
        /// Destroys only the texture. fogImage belongs to the overlay hierarchy, which Restore
        /// destroys.
        /// </summary>
        public static void ReleaseFog()
        {
            if (fogTexture != null) UnityEngine.Object.Destroy(fogTexture);
            fogTexture = null; fogImage = null;
            fogNoise = fogMask = fogBolts = null;
            fogPixels = null;
            fogBoltCount = 0;
            nextFogTime = -1f;
        }
    }
}
