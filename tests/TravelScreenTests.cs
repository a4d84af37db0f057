/*
 * Checks that a HUD with a loading screen has its teleport progress object swapped for a layered
 * travel screen. The screen animates only while the local player is teleporting, and the stock
 * object comes back when that HUD is destroyed. Pure PortalPresentation functions for masks,
 * lightning and fog are also checked on chosen inputs. Time moves only through EngineLoop.Step, so
 * frame counts times 0.05 s set every expected angle.
 */
using System.Linq;
using TeltaRia;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SolvaVik.Tests
{
    public class TravelScreenTests
    {
        /// <summary>
        /// Searches inactive children too, because the stock object is hidden once it is replaced.
        /// </summary>
        private static GameObject Stock(Hud hud)
        {
            return hud.GetComponentsInChildren<RectTransform>(true).First(rect => rect.name == "TeleportingProgress").gameObject;
        }

        [Fact]
        public void HudShowsAnAnimatedTravelScreenWhileTeleportingAndGetsItsStockScreenBack()
        {
            using (PluginHost host = new PluginHost())
            {
                Hud hud = host.Hud();
                // The stock object is taken before any step, so later asserts can check it was
                // hidden and then given back unchanged.
                GameObject stock = Stock(hud);
                GameObject screen = hud.m_teleportingProgress;
                Assert.Equal("SolvaVikPortalTravel", screen.name);
                Assert.Same(hud.m_loadingScreen.transform, screen.transform.parent);
                Assert.False(stock.activeSelf);
                RawImage[] layers = screen.GetComponentsInChildren<RawImage>(true);
                RawImage Layer(string name) => layers.First(layer => layer.name == name);
                Assert.Equal(1672, Layer("SolvaVikTravelArtwork").texture.width);
                Assert.Equal(941, Layer("SolvaVikTravelArtwork").texture.height);
                foreach ((string prefix, int count) in new[] { ("SolvaVik_MovingVortex", 1), ("SolvaVik_ReverseEnergyRing", 1),
                    ("SolvaVik_PulsingEnergy", 1), ("SolvaVik_Spark_", 32), ("SolvaVik_InwardEnergyWave_", 4), ("SolvaVik_InwardWisp_", 10),
                    ("SolvaVik_DepthSpark_", 40), ("SolvaVik_LightningLitFog", 1), ("SolvaVik_StormLightning_", 8) })
                {
                    // A layer only counts if its texture is set, so a layer created without its
                    // art fails the count.
                    Assert.Equal(count, layers.Count(layer => layer.name.StartsWith(prefix) && layer.texture != null));
                }
                RectTransform vortex = Layer("SolvaVik_MovingVortex").rectTransform;
                RectTransform ring = Layer("SolvaVik_ReverseEnergyRing").rectTransform;
                RectTransform spark = Layer("SolvaVik_Spark_3").rectTransform;
                Texture2D fog = (Texture2D)Layer("SolvaVik_LightningLitFog").texture;
                RawImage[] bolts = layers.Where(layer => layer.name.StartsWith("SolvaVik_StormLightning_")).ToArray();

                Player.m_localPlayer = host.Track(new GameObject("player", typeof(Player))).GetComponent<Player>();
                Player.m_localPlayer.m_teleporting = true;
                // This first step turns the screen on, so the values read next are the baseline
                // for the 60 timed frames.
                EngineLoop.Step(0.05f);
                Assert.True(screen.activeSelf);
                float vortexAngle = vortex.localRotation.eulerAngles.z, ringAngle = ring.localRotation.eulerAngles.z;
                Vector2 sparkAt = spark.anchorMin;
                Color[] fogBefore = fog.GetPixels();
                float[] peak = new float[8];
                bool fell = false;
                for (int frame = 0; frame < 60; frame++)
                {
                    EngineLoop.Step(0.05f);
                    for (int i = 0; i < 8; i++)
                    {
                        // Becomes true once any bolt's alpha drops below the peak recorded for it,
                        // for example alphas 0.6, 0.9 and then 0.4.
                        fell |= peak[i] > 0f && bolts[i].color.a < peak[i];
                        // The peak resets when alpha reaches exactly zero, so each new flash is
                        // tracked from its own start.
                        peak[i] = bolts[i].color.a > peak[i] ? bolts[i].color.a : (bolts[i].color.a == 0f ? 0f : peak[i]);
                    }
                }
                // 60 frames of 0.05 s turn the vortex 36 and the ring -24 degrees a second.
                Assert.Equal((vortexAngle + 108f) % 360f, vortex.localRotation.eulerAngles.z, 2);
                // The ring turns 3 s × -24 = -72 degrees; adding 360 keeps the expected value in
                // the 0–360 range that eulerAngles returns.
                Assert.Equal((ringAngle + 360f - 72f) % 360f, ring.localRotation.eulerAngles.z, 2);
                Assert.NotEqual(sparkAt.x, spark.anchorMin.x);
                Assert.True(fell, "no lightning bolt rose and fell");
                // Fails unless at least one fog pixel has changed since the baseline.
                Assert.NotEqual(fogBefore, fog.GetPixels());

                Player.m_localPlayer.m_teleporting = false;
                EngineLoop.Step(0.05f);
                // The angle is read after one step without teleporting, so the next step must
                // leave it exactly as it is.
                vortexAngle = vortex.localRotation.eulerAngles.z;
                EngineLoop.Step(0.05f);
                Assert.False(screen.activeSelf);
                Assert.Equal(vortexAngle, vortex.localRotation.eulerAngles.z);

                Player.m_localPlayer.m_teleporting = true;
                EngineLoop.Step(0.05f);
                // The HUD is destroyed while the screen is showing, to check the stock object is
                // handed back active and the custom screen is destroyed as well.
                Object.Destroy(hud.gameObject);
                Assert.Same(stock, hud.m_teleportingProgress);
                Assert.True(stock.activeSelf);
                Assert.True(screen == null);
            }
        }

        [Fact]
        public void OnlyAHudWithALoadingScreenIsReplacedAndTheLatestHudOwnsTheScreen()
        {
            using (PluginHost host = new PluginHost())
            {
                Hud first = host.Hud();
                Hud bare = host.Hud(loadingScreen: false);
                // A HUD created without a loading screen keeps its stock object.
                Assert.Equal("TeleportingProgress", bare.m_teleportingProgress.name);
                // After a second HUD exists, the first one holds its own stock object again.
                Assert.Same(Stock(first), first.m_teleportingProgress);
                Hud latest = host.Hud();
                // Destroying the older HUD must not take the screen from the newest one.
                Object.Destroy(first.gameObject);
                Assert.Equal("SolvaVikPortalTravel", latest.m_teleportingProgress.name);
            }
        }

        [Fact]
        public void MasksFadeToNothingAtTheirBounds()
        {
            Assert.Equal(1f, PortalPresentation.Feather(0.8f));
            // Halfway between 0.8 and 1 gives half strength.
            Assert.Equal(0.5f, PortalPresentation.Feather(0.9f), 4);
            Assert.Equal(0f, PortalPresentation.Feather(1f));
            // OuterMask is 0 at 112 and 184 and 1 at 150 between them.
            Assert.Equal(0f, PortalPresentation.OuterMask(112f));
            Assert.Equal(1f, PortalPresentation.OuterMask(150f));
            Assert.Equal(0f, PortalPresentation.OuterMask(184f));
            Assert.Equal(0f, PortalPresentation.TunnelMask(0.34f));
            Assert.Equal(1f, PortalPresentation.TunnelMask(0.7f));
            Assert.Equal(0f, PortalPresentation.TunnelMask(1f));
        }

        [Fact]
        public void LightningShinesOnlyWithinItsDurationAndEchoesOnce()
        {
            Assert.Equal(0f, PortalPresentation.LightningAlpha(-0.01f, 0.5f, 1f, 0f));
            Assert.Equal(0f, PortalPresentation.LightningAlpha(0.51f, 0.5f, 1f, 0.2f));
            // At 0.018 s the alpha equals the third argument, so that argument sets the flash's
            // height.
            Assert.Equal(0.8f, PortalPresentation.LightningAlpha(0.018f, 0.5f, 0.8f, 0f), 4);
            float plain = PortalPresentation.LightningAlpha(0.214f, 0.5f, 1f, 0f);
            // At 0.214 s a fourth argument of 0.2 lifts the alpha more than fourfold, while at
            // 0.19 s it changes nothing.
            Assert.True(PortalPresentation.LightningAlpha(0.214f, 0.5f, 1f, 0.2f) > plain * 4f);
            Assert.Equal(PortalPresentation.LightningAlpha(0.19f, 0.5f, 1f, 0f), PortalPresentation.LightningAlpha(0.19f, 0.5f, 1f, 0.2f));
        }

        [Fact]
        public void FogKeepsTheCentreClearAndGlowsNearLitBolts()
        {
            float cut = PortalPresentation.FogMaskAt(0.5f, 0.86f), open = PortalPresentation.FogMaskAt(0.25f, 0.86f);
            // The centre keeps about an eighth of the fog found at a quarter of the width.
            Assert.InRange(cut / open, 0.11f, 0.13f);
            Assert.True(PortalPresentation.FogMaskAt(0.5f, 0.1f) < 0.01f);

            PortalPresentation.PrepareFogData();
            PortalPresentation.ResetLightning(7);
            float[] bolt = { 0f, 0.5f, 1f, 0f, 0.15f, 0.5f, 0.1f, 0.6f, 0f };
            bolt.CopyTo(PortalPresentation.storm, 0);
            // 0.018 s is the time at which the lightning test shows a bolt at full strength.
            PortalPresentation.stormTime = 0.018f;
            PortalPresentation.PrepareFogBolts();
            // The sample x is 0.15 of 1280, the same 0.15 placed in the bolt data copied in above.
            Assert.True(PortalPresentation.FogLightAt(0.15f * 1280f, 360f) > 0.9f);
            Assert.True(PortalPresentation.FogLightAt(1100f, 360f) < 0.01f);
            // The storm data and time were changed in place here, so they are reset before the
            // test ends.
            PortalPresentation.Restore();
        }
    }
}
