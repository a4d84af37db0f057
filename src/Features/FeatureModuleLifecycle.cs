/*
 * Contracts for feature modules: Harmony setup, GUI drawing, shutdown, and an optional per-frame
 * update.
 */
using HarmonyLib;

namespace TeltaRia.Features
{
    internal interface IFeatureModule
    {
        void Initialize(Harmony harmony);
        void DrawGui();
        void Shutdown();
    }

    internal interface IUpdatableFeature
    {
        void Update();
    }
}
