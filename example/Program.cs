// The host's part: loads SolvaVik.dll as the mod loader does, then plays the game on the stand-ins
// so that every part of the mod runs, and prints what changed. Run it in the game folder (the current
// directory), where BepInEx/config is.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

public static class Program
{
    public static void Main()
    {
        // The mod loader: every BaseUnityPlugin class in the plugin's assembly goes on one GameObject.
        Assembly plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "SolvaVik.dll"));
        GameObject loader = new GameObject("BepInEx_Manager");
        // Stays null when the assembly has no concrete plugin class, which makes the config path
        // below BepInEx/config/.cfg; with several plugin classes it ends up holding the last one's
        // GUID.
        string guid = null;
        foreach (Type type in plugin.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
        {
            guid = type.GetCustomAttribute<BepInPlugin>().GUID;
            Console.WriteLine("Loading plugin " + guid + " from " + plugin.GetName().Name + ".dll");
            // Adding the component runs the BaseUnityPlugin constructor, which opens
            // BepInEx/config/<GUID>.cfg under the current directory and writes that file when it
            // does not exist yet.
            loader.AddComponent(type);
        }
        // First throws unless some line starts with RuneColor, so the entry must already be in the
        // file or have been bound by the plugin; Split('=')[1] keeps only the text between the
        // first and second '='.
        Console.WriteLine("Config file: BepInEx/config/" + guid + ".cfg, RuneColor = " +
            File.ReadAllLines(Path.Combine("BepInEx", "config", guid + ".cfg")).First(line => line.StartsWith("RuneColor")).Split('=')[1].Trim());

        Renderer stone = WakePortal();
        WakeHud();
        RunServer();

        Console.WriteLine("Unloading the plugin");
        UnityEngine.Object.Destroy(loader);
        // Counts the methods whose patch info lists this GUID among its owners; OnDestroy
        // unpatches by that same id, so 0 means none of this plugin's patches remain.
        int left = Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Contains(guid));
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        stone.GetPropertyBlock(block, 0);
        // GetPropertyBlock clears the block when the renderer stores none for index 0, so null
        // means no _MainTex override is left on the stone.
        Console.WriteLine("Methods still patched by " + guid + ": " + left + "; stone surface block back to the material's: " + (block.GetTexture("_MainTex") == null));
    }

    private static GameObject Child(GameObject parent, string name, params Type[] types)
    {
        GameObject child = new GameObject(name, types);
        // Passing false keeps each child's local transform as given, instead of adjusting it to
        // the parent's.
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    /// <summary>
    /// pixel gets each index from 0 to width*height-1, at column i % width and row i / width, rows
    /// bottom-up; Apply(false, true) leaves the texture unreadable, so later GetPixels calls on it
    /// throw.
    /// </summary>
    private static Texture2D Fill(int width, int height, Func<int, Color> pixel)
    {
        Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
        texture.SetPixels(Enumerable.Range(0, width * height).Select(pixel).ToArray());
        texture.Apply(false, true);
        return texture;
    }

    /// <summary>
    /// The portal is assembled while inactive so that whatever runs on activation finds every child
    /// and field already set; the before values are read just ahead of SetActive(true) and the
    /// after values just after it.
    /// </summary>
    private static Renderer WakePortal()
    {
        Console.WriteLine("-- A portal wakes");
        GameObject portal = new GameObject("portal_wood");
        portal.SetActive(false);
        TeleportWorld world = portal.AddComponent<TeleportWorld>();
        world.m_colorUnconnected = new Color(1f, 0.45f, 0.1f, 1f);
        world.m_colorTargetfound = new Color(1f, 0.8f, 0.3f, 1f);

        Gradient fire = new Gradient();
        fire.SetKeys(new[] { new GradientColorKey(new Color(1f, 0.9f, 0.2f, 1f), 0f), new GradientColorKey(new Color(0.6f, 0.1f, 0f, 1f), 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
        // One start colour per gradient mode: the plain Color converts implicitly to Color mode,
        // and the fourth is built in Gradient mode and switched to RandomColor.
        ParticleSystem.MinMaxGradient[] modes =
        {
            new Color(1f, 0.5f, 0f, 1f),
            new ParticleSystem.MinMaxGradient(new Color(1f, 0.2f, 0f, 1f), new Color(1f, 1f, 0.4f, 1f)),
            new ParticleSystem.MinMaxGradient(fire),
            new ParticleSystem.MinMaxGradient(fire) { mode = ParticleSystemGradientMode.RandomColor },
            new ParticleSystem.MinMaxGradient(fire, fire),
        };
        ParticleSystem[] systems = new ParticleSystem[modes.Length];
        for (int i = 0; i < modes.Length; i++)
        {
            systems[i] = Child(portal, "particles_" + modes[i].mode, typeof(ParticleSystem)).GetComponent<ParticleSystem>();
            ParticleSystem.MainModule main = systems[i].main;
            main.startColor = modes[i];
            // These particles are born with the start colour as it is before activation, so the
            // live particle shows whether particles that already exist get recoloured.
            systems[i].Emit(2);
        }
        // Only the first system gets an enabled lifetime gradient and a colour-by-speed colour
        // whose module stays disabled.
        ParticleSystem.ColorOverLifetimeModule lifetime = systems[0].colorOverLifetime;
        lifetime.enabled = true;
        lifetime.color = new ParticleSystem.MinMaxGradient(fire);
        ParticleSystem.ColorBySpeedModule speed = systems[0].colorBySpeed;
        speed.color = new Color(1f, 0f, 0f, 1f);
        Material glow = new Material("flame_mat");
        glow.SetColor("_Color", new Color(1f, 0.6f, 0.2f, 1f));
        glow.SetColor("_EmissionColor", new Color(2f, 1f, 0.4f, 1f));
        ParticleSystemRenderer flameRenderer = systems[0].gameObject.AddComponent<ParticleSystemRenderer>();
        // The flame renderer and the target_found renderer share this one material, so a change to
        // the material itself would show on both.
        flameRenderer.sharedMaterials = new[] { glow };
        Light light = Child(portal, "light", typeof(Light)).GetComponent<Light>();
        light.color = new Color(1f, 0.6f, 0.2f, 1f);
        world.m_target_found = Child(portal, "target_found", typeof(Renderer)).GetComponent<Renderer>();
        ((Renderer)world.m_target_found).sharedMaterials = new[] { glow };

        // The stone: a grey surface, with an orange rune mask over its left half and black over its right.
        Material metal = new Material("Portal_Metal_mat");
        metal.SetTexture("_MainTex", Fill(8, 8, i => new Color(0.5f, 0.5f, 0.5f, 1f)));
        // Index i lands in column i % 8, so columns 0 to 3 get the orange mask and columns 4 to 7
        // black.
        metal.SetTexture("_EmissiveTex", Fill(8, 8, i => i % 8 < 4 ? new Color(1f, 0.5f, 0.1f, 1f) : Color.black));
        Renderer stone = Child(portal, "stone", typeof(Renderer)).GetComponent<Renderer>();
        stone.sharedMaterials = new[] { metal };

        Color[] before = { world.m_colorUnconnected, systems[0].main.startColor.color, systems[1].main.startColor.colorMax,
            fire.colorKeys[0].color, systems[0].GetParticleColor(), light.color };
        portal.SetActive(true);
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        // A _Color the block lacks reads back as (0, 0, 0, 0), which keeps it apart from the
        // material's own _Color printed beside it.
        flameRenderer.GetPropertyBlock(block, 0);
        Color[] after = { world.m_colorUnconnected, systems[0].main.startColor.color, systems[1].main.startColor.colorMax,
            systems[2].main.startColor.gradient.colorKeys[0].color, systems[0].GetParticleColor(), light.color };
        string[] names = { "unconnected colour", "start colour (Color)", "start colour (TwoColors, max)", "start gradient first key", "live particle", "light" };
        for (int i = 0; i < names.Length; i++)
        {
            Console.WriteLine(names[i] + ": " + before[i] + " -> " + after[i]);
        }
        Console.WriteLine("colour by speed (disabled): " + systems[0].colorBySpeed.color.color + "; flame material _Color " +
            glow.GetColor("_Color") + ", its block " + block.GetColor("_Color"));
        // The block can be reused because GetPropertyBlock clears it before copying, so nothing
        // from the flame renderer carries over.
        stone.GetPropertyBlock(block, 0);
        Texture surface = block.GetTexture("_MainTex");
        // The mod's textures are not readable, so they are read back the way the mod reads its sources.
        Color[] pixels = TeltaRia.PortalStoneRunes.ReadTexture(surface, surface.width, surface.height, false).GetPixels();
        Console.WriteLine("stone mask " + block.GetTexture("_EmissiveTex").name + ", surface " + surface.name +
            ": under the rune " + pixels[4 * 8 + 1] + ", under black " + pixels[4 * 8 + 6]);
        return stone;
    }

    /// <summary>
    /// Reads only the first particle; with none emitted the buffer keeps its default and the colour
    /// comes back as (0, 0, 0, 0).
    /// </summary>
    private static Color GetParticleColor(this ParticleSystem system)
    {
        ParticleSystem.Particle[] particles = new ParticleSystem.Particle[1];
        system.GetParticles(particles);
        return particles[0].startColor;
    }

    /// <summary>
    /// Hud.Update shows or hides the teleport screen to match Player.m_localPlayer.m_teleporting on
    /// each step, so the player is set before stepping.
    /// </summary>
    private static void WakeHud()
    {
        Console.WriteLine("-- The HUD wakes and the player teleports");
        GameObject hudObject = new GameObject("hud_root");
        hudObject.SetActive(false);
        Hud hud = hudObject.AddComponent<Hud>();
        hud.m_loadingScreen = Child(hudObject, "LoadingBlack", typeof(RectTransform), typeof(CanvasGroup)).GetComponent<CanvasGroup>();
        hud.m_teleportingProgress = Child(hudObject, "TeleportingProgress", typeof(RectTransform));
        hud.m_teleportingProgress.SetActive(false);
        hudObject.SetActive(true);
        GameObject screen = hud.m_teleportingProgress;
        RawImage[] layers = screen.GetComponentsInChildren<RawImage>(true);
        Console.WriteLine("teleport screen: " + screen.name + " with " + layers.Length + " layers, artwork " +
            layers[0].texture.width + "x" + layers[0].texture.height);

        Player.m_localPlayer = new GameObject("player", typeof(Player)).GetComponent<Player>();
        Player.m_localPlayer.m_teleporting = true;
        // Thirty steps of 1/30 s make one second; printing only the first and last frame compares
        // vortex angle, lit lightning and visible fog across it.
        for (int frame = 1; frame <= 30; frame++)
        {
            EngineLoop.Step(1f / 30f);
            if (frame == 1 || frame == 30)
            {
                float angle = layers.First(layer => layer.name == "SolvaVik_MovingVortex").rectTransform.localRotation.eulerAngles.z;
                int lit = layers.Count(layer => layer.name.StartsWith("SolvaVik_StormLightning_") && layer.color.a > 0f);
                Texture2D fog = (Texture2D)layers.First(layer => layer.name == "SolvaVik_LightningLitFog").texture;
                Console.WriteLine("frame " + frame + ": shown " + screen.activeSelf + ", vortex " + angle.ToString("F1") + " deg, lightning lit " +
                    lit + ", fog pixels visible " + fog.GetPixels().Count(pixel => pixel.a > 0f));
            }
        }
        // Clearing the flag and stepping once more lets Hud.Update hide the screen before the HUD
        // is destroyed.
        Player.m_localPlayer.m_teleporting = false;
        EngineLoop.Step(1f / 30f);
        UnityEngine.Object.Destroy(hudObject);
        Console.WriteLine("after the HUD is destroyed its field holds " + hud.m_teleportingProgress.name + ", shown " + hud.m_teleportingProgress.activeSelf);
    }

    /// <summary>
    /// new ZDOMan sets ZDOMan.instance to itself; both records start at the same point, so the
    /// players differ only in how far each moves.
    /// </summary>
    private static void RunServer()
    {
        Console.WriteLine("-- A server with players");
        GameObject netObject = new GameObject("_NetSceneRoot");
        netObject.SetActive(false);
        ZNet net = netObject.AddComponent<ZNet>();
        net.m_isServer = true;
        ZDOMan records = new ZDOMan();
        ZDO jumper = records.CreateZDO(new ZDOID(1001L, 1U), new Vector3(0f, 30f, 0f));
        ZDO walker = records.CreateZDO(new ZDOID(1002L, 1U), new Vector3(0f, 30f, 0f));
        net.m_peers.Add(new ZNetPeer { m_characterID = jumper.m_uid, m_ready = true });
        net.m_peers.Add(new ZNetPeer { m_characterID = walker.m_uid, m_ready = true });
        netObject.SetActive(true);
        // One step before the moves and one after, so anything comparing positions between updates
        // sees a 100 m jump against a 10 m walk.
        EngineLoop.Step(0.3f);
        jumper.SetPosition(new Vector3(100f, 30f, 0f));
        walker.SetPosition(new Vector3(10f, 30f, 0f));
        Console.WriteLine("player " + jumper.m_uid + " jumps 100 m through a portal, player " + walker.m_uid + " walks 10 m");
        EngineLoop.Step(0.3f);
        // ForceSendZDO lists only ids of records it holds, each printed as UserID:ID, for example
        // 1001:1.
        Console.WriteLine("force-sent records: " + string.Join(", ", records.m_forceSent));
        UnityEngine.Object.Destroy(netObject);
    }
}
