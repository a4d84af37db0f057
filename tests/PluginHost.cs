using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using TeltaRia;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

// The mod's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolvaVik.Tests
{
    /// <summary>
    /// Starts the plugin in a game folder of its own as the mod loader does (every BaseUnityPlugin
    /// class of SolvaVik.dll added to one GameObject), captures the log, builds the game's objects
    /// and destroys them all on Dispose.
    /// </summary>
    public sealed class PluginHost : IDisposable
    {
        public static readonly Color Orange = new Color(1f, 0.5f, 0.1f, 0.8f);
        private readonly List<GameObject> built = new List<GameObject>();
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter log = new StringWriter();
        private GameObject loader;

        public PluginHost(string config = null, bool graphics = true)
        {
            SystemInfo.graphicsDeviceType = graphics ? GraphicsDeviceType.Vulkan : GraphicsDeviceType.Null;
            Folder = Directory.CreateTempSubdirectory("solvavik").FullName;
            Directory.SetCurrentDirectory(Folder);
            if (config != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
                File.WriteAllText(ConfigPath, config);
            }
            Console.SetOut(log);
            Load();
        }

        public string Folder { get; }
        public string ConfigPath => Path.Combine(Folder, "BepInEx", "config", SolvaVikPlugin.PluginGuid + ".cfg");
        public string Log => log.ToString();

        public void Load()
        {
            loader = Track(new GameObject("BepInEx_Manager"));
            foreach (Type type in typeof(SolvaVikPlugin).Assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t)))
            {
                loader.AddComponent(type);
            }
        }

        public void Unload()
        {
            UnityEngine.Object.Destroy(loader);
        }

        public GameObject Track(GameObject created)
        {
            built.Add(created);
            return created;
        }

        public static GameObject Child(GameObject parent, string name, params Type[] types)
        {
            GameObject child = new GameObject(name, types);
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        /// <summary>
        /// An orange portal, not yet awake: the caller adds its parts, then activates it.
        /// </summary>
        public TeleportWorld Portal(Material stone = null)
        {
            GameObject root = Track(new GameObject("portal_wood"));
            root.SetActive(false);
            TeleportWorld world = root.AddComponent<TeleportWorld>();
            world.m_colorUnconnected = Orange;
            world.m_colorTargetfound = new Color(0.2f, 0.9f, 0.3f, 1f);
            if (stone != null)
            {
                Child(root, "stone", typeof(Renderer)).GetComponent<Renderer>().sharedMaterials = new[] { stone };
            }
            return world;
        }

        public static Texture2D Texture(int width, int height, Func<int, int, Color> pixel)
        {
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            texture.SetPixels(Enumerable.Range(0, width * height).Select(i => pixel(i % width, i / width)).ToArray());
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// The stone: a grey surface, a green-yellow rune mask over its left half and black over its right.
        /// </summary>
        public static Material Metal()
        {
            Material metal = new Material("Portal_Metal_mat (Instance)");
            metal.SetTexture("_MainTex", Texture(8, 8, (x, y) => new Color(0.5f, 0.4f, 0.3f, 1f)));
            metal.SetTexture("_EmissiveTex", Texture(8, 8, (x, y) => x < 4 ? new Color(0.2f, 0.8f, 0.1f, 1f) : Color.black));
            return metal;
        }

        /// <summary>
        /// A HUD with a hidden stock teleport screen, woken.
        /// </summary>
        public Hud Hud(bool loadingScreen = true)
        {
            GameObject root = Track(new GameObject("hud_root"));
            root.SetActive(false);
            Hud hud = root.AddComponent<Hud>();
            if (loadingScreen)
            {
                hud.m_loadingScreen = Child(root, "LoadingBlack", typeof(RectTransform), typeof(CanvasGroup)).GetComponent<CanvasGroup>();
            }
            hud.m_teleportingProgress = Child(root, "TeleportingProgress", typeof(RectTransform));
            hud.m_teleportingProgress.SetActive(false);
            root.SetActive(true);
            return hud;
        }

        /// <summary>
        /// The colour the mod gives old: the rune colour at old's brightest channel, alpha kept.
        /// </summary>
        public static Color Tinted(Color old, Color rune)
        {
            float value = Math.Max(old.r, Math.Max(old.g, old.b));
            return new Color(value * rune.r, value * rune.g, value * rune.b, old.a);
        }

        public static void Same(Color expected, Color actual)
        {
            Assert.True(Math.Abs(expected.r - actual.r) < 0.005f && Math.Abs(expected.g - actual.g) < 0.005f &&
                Math.Abs(expected.b - actual.b) < 0.005f && Math.Abs(expected.a - actual.a) < 0.005f,
                "expected " + expected + " but was " + actual);
        }

        public void Dispose()
        {
            foreach (GameObject created in built)
            {
                UnityEngine.Object.Destroy(created);
            }
            Player.m_localPlayer = null;
            ZDOMan.instance = null;
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
            Console.SetOut(console);
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(Folder, true);
        }
    }
}
