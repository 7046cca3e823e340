/*
 * BepInEx entry point that installs the two Harmony patch classes on clients and offers a log-once
 * helper. Awake stores the logger first, since TryPatch and ErrorOnce write through it. In batch
 * mode, such as a dedicated server, it returns without patching. Each patch class goes through
 * TryPatch separately, so a failure in one leaves the other active and only logs a warning about
 * the lost behaviour.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace OdinNeverMisses
{
    [BepInPlugin(Guid, Name, PluginInfo.Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lanbevan.odinnevermisses";
        public const string Name = "OdinNeverMisses";
        public const string PluginVersion = "1.0.1";

        internal static ManualLogSource Log;

        private static readonly HashSet<string> s_logged = new HashSet<string>();

        private void Awake()
        {
            Log = Logger;

            if (Application.isBatchMode)
            {
                Log.LogInfo($"{Name} loaded (v{PluginInfo.Version}): dedicated server, nothing to do");
                return;
            }

            var harmony = new Harmony(Guid);

            if (!TryPatch(harmony, typeof(StraightPatches), "straight-shot hooks"))
                Log.LogWarning("Lightning Strike keeps its spread and arc");

            if (!TryPatch(harmony, typeof(AimPatches), "crosshair hook"))
                Log.LogWarning("Lightning Strike flies along the look direction, not to the crosshair");

            Log.LogInfo($"{Name} loaded (v{PluginInfo.Version})");
        }

        private static bool TryPatch(Harmony harmony, Type patches, string what)
        {
            try
            {
                harmony.PatchAll(patches);
                return true;
            }
            catch (Exception e)
            {
                Log.LogError($"Could not install the {what}: {e}");
                return false;
            }
        }

        // The hooks run on every shot, so each kind of failure is logged only once.
        internal static void ErrorOnce(string kind, string message)
        {
            // HashSet.Add returns false for a kind already seen, so later messages of that kind
            // are dropped.
            if (s_logged.Add(kind))
                Log.LogError(message);
        }
    }
}
