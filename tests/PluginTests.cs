/*
 * Tests the plugin as a whole: loading installs Harmony patches under PluginGuid, recolours
 * portals and their stones and swaps the HUD's teleport screen, while unloading removes the
 * patches and undoes those changes. It also checks the RuneColor setting, which must be # and six
 * hex digits and otherwise falls back to Electric with a warning, and the config file written when
 * none exists.
 */
using System.IO;
using HarmonyLib;
using TeltaRia;
using UnityEngine;
using Xunit;

namespace SolvaVik.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// The default rune colour #044DFF: 0x04 = 4, 0x4D = 77, 0xFF = 255.
        /// </summary>
        private static readonly Color Electric = new Color(4 / 255f, 77 / 255f, 1f, 1f);

        [Fact]
        public void LoadInstallsThePartsAndUnloadRemovesPatchesAndShutsThemDown()
        {
            using (PluginHost host = new PluginHost())
            {
                // Loading alone must apply the patches, log the registration and raise no warning.
                Assert.True(Harmony.HasAnyPatches(SolvaVikPlugin.PluginGuid));
                Assert.Contains("SolvaVik: custom portal travel screen registered.", host.Log);
                Assert.DoesNotContain("[Warning]", host.Log);
                TeleportWorld portal = host.Portal(PluginHost.Metal());
                portal.gameObject.SetActive(true);
                PluginHost.Same(PluginHost.Tinted(PluginHost.Orange, Electric), portal.m_colorUnconnected);
                Renderer stone = portal.GetComponentsInChildren<Renderer>(true)[0];
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                stone.GetPropertyBlock(block, 0);
                Texture surface = block.GetTexture("_MainTex");
                Hud hud = host.Hud();
                // While loaded, the HUD's m_teleportingProgress is named SolvaVikPortalTravel;
                // after Unload it is TeleportingProgress again.
                Assert.Equal("SolvaVikPortalTravel", hud.m_teleportingProgress.name);

                host.Unload();

                Assert.False(Harmony.HasAnyPatches(SolvaVikPlugin.PluginGuid));
                Assert.Equal("TeleportingProgress", hud.m_teleportingProgress.name);
                // Unload clears the stone's texture from its property block and destroys the
                // generated surface; == null is Unity's check, which counts a destroyed object as
                // null.
                stone.GetPropertyBlock(block, 0);
                Assert.Null(block.GetTexture("_MainTex"));
                Assert.True(surface == null);
                // A portal built after unloading keeps its stock orange.
                TeleportWorld after = host.Portal();
                after.gameObject.SetActive(true);
                PluginHost.Same(PluginHost.Orange, after.m_colorUnconnected);
            }
        }

        /// <summary>
        /// #8000FF gives (128/255, 0, 1) with no warning; "purple" fails the format, so Electric is
        /// used and a warning logged; with no file, Electric is used and the file is written with
        /// its section, description and #044DFF.
        /// </summary>
        [Theory]
        [InlineData("[Visuals]\nRuneColor = #8000FF\n", 128 / 255f, 0f, 1f, false)]
        [InlineData("[Visuals]\n# a comment\nRuneColor = purple\n", 4 / 255f, 77 / 255f, 1f, true)]
        [InlineData(null, 4 / 255f, 77 / 255f, 1f, false)]
        public void RuneColorSettingSetsEveryTint(string config, float r, float g, float b, bool warns)
        {
            using (PluginHost host = new PluginHost(config))
            {
                TeleportWorld portal = host.Portal();
                Light light = PluginHost.Child(portal.gameObject, "light", typeof(Light)).GetComponent<Light>();
                // The light's brightest channel is 0.6, so it becomes 0.6 times the rune colour;
                // with #8000FF that is about (0.30, 0, 0.6), alpha 1.
                light.color = new Color(0.6f, 0.3f, 0.2f, 1f);
                portal.gameObject.SetActive(true);

                Color rune = new Color(r, g, b, 1f);
                PluginHost.Same(PluginHost.Tinted(PluginHost.Orange, rune), portal.m_colorUnconnected);
                PluginHost.Same(PluginHost.Tinted(new Color(0.6f, 0.3f, 0.2f, 1f), rune), light.color);
                Assert.Equal(warns, host.Log.Contains("[Warning] SolvaVik: invalid RuneColor"));
                if (config == null)
                {
                    string written = File.ReadAllText(host.ConfigPath);
                    Assert.Contains("[Visuals]", written);
                    Assert.Contains("## Portal runes, animated energy", written);
                    Assert.Contains("RuneColor = #044DFF", written);
                }
            }
        }

        /// <summary>
        /// Leading and trailing spaces and lower-case digits are accepted; the three-digit form, an
        /// added alpha pair, a missing #, the non-hex G and null are not.
        /// </summary>
        [Theory]
        [InlineData("#8000FF", true)]
        [InlineData("  #80a0ff ", true)]
        [InlineData("#80F", false)]
        [InlineData("#8000FF80", false)]
        [InlineData("8000FF0", false)]
        [InlineData("#80G0FF", false)]
        [InlineData(null, false)]
        public void RuneColorAcceptsOnlyHashAndSixHexDigits(string value, bool accepted)
        {
            Assert.Equal(accepted, PortalStoneRunes.TryRuneColor(value, out Color color));
            if (!accepted)
            {
                PluginHost.Same(Electric, color);
            }
        }
    }
}
