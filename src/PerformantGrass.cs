using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

// Grass in Valheim is placed in patches, and every time a patch comes back
// into range the game works out again where each plant has to go.
//
// This remembers where it put everything. When a patch comes back, the result
// is built the way the game would have built it - the same loose items or
// instanced parts, in the same order, at the same positions - only without
// doing the picking again.
//
// Menu mode is left alone.
namespace PerformantGrass
{
    [BepInPlugin(Guid, Name, Version)]
    public class PerformantGrass : BaseUnityPlugin
    {
        public const string Guid = "com.example.performantgrass";
        public const string Name = "Performant Grass";
        public const string Version = "1.0.0";

        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> MaxCachedPatches;
        internal static ConfigEntry<float> GrassDistance;
        internal static ConfigEntry<bool> LogStats;

        void Awake()
        {
            Log = Logger;

            Enabled = Config.Bind("General", "Enabled", true,
                "Remember where grass was placed so walking back into an area doesn't have to work it all out again.");
            MaxCachedPatches = Config.Bind("General", "MaxCachedPatches", 1500,
                new ConfigDescription(
                    "How many 8x8 m grass patches to remember. Each one is a few kilobytes; the oldest are forgotten first.",
                    new AcceptableValueRange<int>(100, 20000)));
            GrassDistance = Config.Bind("General", "GrassDistance", 0f,
                new ConfigDescription(
                    "How far away grass is drawn, in meters. 0 = the game's own distance (40). Higher values show more grass but cost more: the number of grass patches grows with the square of the distance.",
                    new AcceptableValueRange<float>(0f, 150f)));
            // A change made while playing is applied at once and clears the grass; with no clutter
            // system it does nothing.
            GrassDistance.SettingChanged += (sender, args) => GrassCache.ApplyDistance(ClutterSystem.instance, true);

            LogStats = Config.Bind("Diagnostics", "LogStats", false,
                "Every 30 seconds, write how many grass patches were rebuilt from memory and how many had to be worked out from scratch.");

            new Harmony(Guid).PatchAll();
        }

        float nextStats;

        void Update()
        {
            // Statistics are written at most once every 30 s of game time.
            if (!LogStats.Value || Time.time < nextStats) return;

            nextStats = Time.time + 30f;
            GrassCache.ReportStats();
        }
    }

    internal static class GrassCache
    {
        // Valheim.exe's PatchData, and the fields in it that aren't public.
        static readonly Type PatchDataType = AccessTools.Inner(typeof(ClutterSystem), "PatchData");
        static readonly FieldInfo PatchCenter = AccessTools.Field(PatchDataType, "center");
        static readonly FieldInfo PatchObjects = AccessTools.Field(PatchDataType, "m_objects");

        static readonly MethodInfo AllocatePatch = AccessTools.Method(typeof(ClutterSystem), "AllocatePatch");

        static readonly AccessTools.FieldRef<ClutterSystem, ClutterSystem.Quality> QualityField =
            AccessTools.FieldRefAccess<ClutterSystem, ClutterSystem.Quality>("m_quality");
        static readonly AccessTools.FieldRef<ClutterSystem, GameObject> GrassRootField =
            AccessTools.FieldRefAccess<ClutterSystem, GameObject>("m_grassRoot");
        static readonly AccessTools.FieldRef<InstanceRenderer, Matrix4x4[]> InstancesField =
            AccessTools.FieldRefAccess<InstanceRenderer, Matrix4x4[]>("m_instances");
        static readonly AccessTools.FieldRef<InstanceRenderer, int> InstanceCountField =
            AccessTools.FieldRefAccess<InstanceRenderer, int>("m_instanceCount");

        // Set while GenerateVegPatch hands back a remembered patch, so
        // GeneratePatch knows the grass came back from memory.
        internal static bool WasReplayed;

        /// <summary>
        /// Whether everything the patch needs is still where we expect it to
        /// be. If a game update changes any of it, grass simply falls back to
        /// working itself out - nothing is touched.
        /// </summary>
        internal static bool Ready
        {
            get
            {
                return PatchDataType != null && PatchCenter != null && PatchObjects != null
                    && AllocatePatch != null;
            }
        }

        static readonly Dictionary<Vector2Int, CachedPatch> cache = new Dictionary<Vector2Int, CachedPatch>();

        /// <summary>
        /// The order the patches were last used in, oldest first. The least
        /// recently used patch is the one dropped first.
        /// </summary>
        static readonly LinkedList<Vector2Int> order = new LinkedList<Vector2Int>();

        static readonly Dictionary<string, GameObject> prefabsByName = new Dictionary<string, GameObject>();
        static ClutterSystem prefabsFor;

        class InstancedPart
        {
            public GameObject Prefab;
            public Matrix4x4[] Matrices;
        }

        class LoosePart
        {
            public GameObject Prefab;
            public Vector3 Position;
            public Quaternion Rotation;
        }

        class CachedPatch
        {
            public Vector2Int Id;
            public Vector3 Center;
            public ClutterSystem.Quality Quality;
            public float AmountScale;
            public readonly List<InstancedPart> Instanced = new List<InstancedPart>();
            public readonly List<LoosePart> Loose = new List<LoosePart>();
            public LinkedListNode<Vector2Int> Node;
        }

        /// <summary>
        /// The clutter prefab an instance was made from, looked up by name
        /// with the "(Clone)" suffix stripped.
        /// </summary>
        static GameObject PrefabFor(ClutterSystem system, GameObject instance)
        {
            // The name table is rebuilt whenever a different clutter system is asked, so prefabs
            // from a destroyed system are never handed out.
            if (prefabsFor != system)
            {
                prefabsByName.Clear();
                prefabsFor = system;

                foreach (ClutterSystem.Clutter entry in system.m_clutter)
                {
                    if (entry.m_prefab != null)
                        prefabsByName[entry.m_prefab.name] = entry.m_prefab;
                }
            }

            string objectName = instance.name;
            // Example: "Grass(Clone)" becomes "Grass"; the name is trimmed so a space before the
            // suffix doesn't break the lookup.
            int cloneSuffix = objectName.IndexOf("(Clone)", StringComparison.Ordinal);
            if (cloneSuffix >= 0) objectName = objectName.Substring(0, cloneSuffix);

            return prefabsByName.TryGetValue(objectName.Trim(), out GameObject prefab) ? prefab : null;
        }

        /// <summary>
        /// Scales each instanced part's LOD distances from its prefab's by how
        /// far the grass distance has been changed from the game's own, and
        /// keeps the far cut inside the drawn distance.
        /// </summary>
        /// <param name="system">The clutter system.</param>
        /// <param name="patchData">The patch.</param>
        internal static void AdjustLod(ClutterSystem system, object patchData)
        {
            if (patchData == null || PatchObjects == null) return;

            List<GameObject> objects = PatchObjects.GetValue(patchData) as List<GameObject>;
            if (objects == null) return;

            // Example: a configured 80 m over the game's 40 m gives a scale of 2; with 8 m patches
            // the far cut is capped at 80 - 4 = 76 m. Until the game's distance is known the scale
            // stays 1.
            float scale = gameDistance > 0f ? system.m_distance / gameDistance : 1f;
            float farLimit = system.m_distance - system.m_grassPatchSize / 2f;

            foreach (GameObject part in objects)
            {
                InstanceRenderer renderer = part != null ? part.GetComponent<InstanceRenderer>() : null;
                if (renderer == null || !renderer.m_useLod) continue;

                GameObject prefab = PrefabFor(system, part);
                InstanceRenderer original = prefab != null ? prefab.GetComponent<InstanceRenderer>() : null;
                if (original == null) continue;

                // The values come from the prefab rather than the part's current ones, so applying
                // this again doesn't compound the scaling.
                renderer.m_lodMinDistance = original.m_lodMinDistance * scale;
                renderer.m_lodMaxDistance = Mathf.Min(original.m_lodMaxDistance * scale, farLimit);
            }
        }

        /// <summary>
        /// Forgets everything remembered.
        /// </summary>
        internal static void Clear()
        {
            cache.Clear();
            order.Clear();
            prefabsByName.Clear();
            prefabsFor = null;
        }

        /// <summary>
        /// Whether a remembered result can be used for this patch right now.
        /// </summary>
        internal static bool Has(ClutterSystem system, Vector2Int id)
        {
            return PerformantGrass.Enabled.Value && Ready && TryGet(system, id, out _);
        }

        /// <summary>
        /// Returns a patch that's still valid, silently retiring one whose
        /// quality or amount scale has been changed since.
        /// </summary>
        static bool TryGet(ClutterSystem system, Vector2Int id, out CachedPatch patch)
        {
            if (!cache.TryGetValue(id, out patch)) return false;

            // A patch remembered under a different quality or amount scale would give the wrong
            // grass, so it is dropped here rather than returned.
            if (patch.Quality == QualityField(system) && Mathf.Approximately(patch.AmountScale, system.m_amountScale))
                return true;

            Forget(id);
            patch = null;
            return false;
        }

        static void Forget(Vector2Int id)
        {
            if (!cache.TryGetValue(id, out CachedPatch patch)) return;
            order.Remove(patch.Node);
            cache.Remove(id);
        }

        /// <summary>
        /// Drops every remembered patch whose bounds overlap the square of
        /// the given radius around the center.
        /// </summary>
        internal static void Invalidate(ClutterSystem system, Vector3 center, float radius)
        {
            float halfPatch = system.m_grassPatchSize / 2f;
            var dropped = new List<Vector2Int>();

            // Ids are collected first and removed afterwards, since the dictionary can't be
            // changed while it is being enumerated.
            foreach (CachedPatch patch in cache.Values)
            {
                // Square overlap test on x and z only. Example: an 8 m patch centered at x = 20
                // spans 16 to 24, so a reset at x = 10 with radius 5 (5 to 15) leaves it alone.
                if (patch.Center.x + halfPatch < center.x - radius || patch.Center.x - halfPatch > center.x + radius ||
                    patch.Center.z + halfPatch < center.z - radius || patch.Center.z - halfPatch > center.z + radius) continue;
                dropped.Add(patch.Id);
            }

            foreach (Vector2Int id in dropped) Forget(id);
        }

        /// <summary>
        /// Builds the patch from memory: a new patch data object with the
        /// remembered center, and the remembered parts instantiated under the
        /// grass root in their original order.
        /// </summary>
        /// <param name="system">The clutter system.</param>
        /// <param name="id">The patch.</param>
        internal static object Replay(ClutterSystem system, Vector2Int id)
        {
            if (!PerformantGrass.Enabled.Value || !Ready || !TryGet(system, id, out CachedPatch patch)) return null;

            GameObject root = GrassRootField(system);
            if (root == null) return null;

            object patchData = AllocatePatch.Invoke(system, null);
            PatchCenter.SetValue(patchData, patch.Center);
            List<GameObject> objects = (List<GameObject>)PatchObjects.GetValue(patchData);

            // Keeps each part's far cut inside the drawn distance.
            float farLimit = system.m_distance - system.m_grassPatchSize / 2f;

            // Instanced parts are rebuilt before loose ones, each list in the order it was
            // captured. The parent's position is the patch center and the stored matrices carry
            // each plant's own placement.
            foreach (InstancedPart part in patch.Instanced)
            {
                if (part.Prefab == null) continue;

                GameObject instance = UnityEngine.Object.Instantiate(part.Prefab, patch.Center, Quaternion.identity, root.transform);
                InstanceRenderer renderer = instance.GetComponent<InstanceRenderer>();
                if (renderer != null)
                {
                    // The far cut is only ever lowered here, never raised.
                    if (renderer.m_lodMaxDistance > farLimit) renderer.m_lodMaxDistance = farLimit;
                    foreach (Matrix4x4 matrix in part.Matrices) renderer.AddInstance(matrix);
                }

                objects.Add(instance);
            }

            foreach (LoosePart part in patch.Loose)
            {
                if (part.Prefab == null) continue;
                objects.Add(UnityEngine.Object.Instantiate(part.Prefab, part.Position, part.Rotation, root.transform));
            }

            // Moving the node to the end marks the patch as most recently used, so it is the last
            // to be evicted.
            order.Remove(patch.Node);
            order.AddLast(patch.Node);
            fromCache++;
            return patchData;
        }

        /// <summary>
        /// Remembers a patch the game just worked out for itself.
        /// </summary>
        internal static void Capture(ClutterSystem system, Vector2Int id, object patchData)
        {
            // Counted first, so the log shows what the cache is up against.
            fromScratch++;

            // Menu mode isn't remembered.
            if (!PerformantGrass.Enabled.Value || !Ready || patchData == null || system.m_menuHack) return;

            List<GameObject> objects = PatchObjects.GetValue(patchData) as List<GameObject>;
            if (objects == null) return;

            var patch = new CachedPatch
            {
                Id = id,
                Center = (Vector3)PatchCenter.GetValue(patchData),
                Quality = QualityField(system),
                AmountScale = system.m_amountScale
            };

            foreach (GameObject part in objects)
            {
                if (part == null) continue;

                GameObject prefab = PrefabFor(system, part);

                // A part whose prefab can't be found couldn't be rebuilt, so
                // the patch isn't remembered at all.
                if (prefab == null) return;

                InstanceRenderer renderer = part.GetComponent<InstanceRenderer>();

                if (renderer != null)
                {
                    // Only the first count matrices are copied, because the renderer's array can
                    // be larger than the number of instances in use.
                    int count = InstanceCountField(renderer);
                    var matrices = new Matrix4x4[count];
                    Array.Copy(InstancesField(renderer), matrices, count);
                    patch.Instanced.Add(new InstancedPart { Prefab = prefab, Matrices = matrices });
                }
                else
                {
                    patch.Loose.Add(new LoosePart
                    {
                        Prefab = prefab,
                        Position = part.transform.position,
                        Rotation = part.transform.rotation
                    });
                }
            }

            // Removing any old entry first keeps one node per id in the order list; without it a
            // stale node would stay behind and later evict the new entry early.
            Forget(id); // covers the "already there, just new" case
            patch.Node = order.AddLast(id);
            cache[id] = patch;

            // Eviction runs from the front of the order list, i.e. least recently used first,
            // until the count is within the limit (at least 100 by the config range).
            int limit = PerformantGrass.MaxCachedPatches.Value;
            while (cache.Count > limit && order.First != null) Forget(order.First.Value);
        }

        static int fromCache;
        static int fromScratch;

        /// <summary>
        /// Logs and resets the counters.
        /// </summary>
        internal static void ReportStats()
        {
            PerformantGrass.Log.LogInfo($"Grass patches in the last 30 s: {fromCache} rebuilt from memory, {fromScratch} worked out from scratch. " +
                $"Patches remembered: {cache.Count}.");
            fromCache = 0;
            fromScratch = 0;
        }

        // The game's own grass distance, before the mod changed it.
        static float gameDistance = -1f;

        /// <summary>
        /// Sets the grass distance to the configured one, or back to the
        /// game's own when none is configured, and clears all grass when asked
        /// so it regrows at the new distance.
        /// </summary>
        internal static void ApplyDistance(ClutterSystem system, bool rebuild)
        {
            if (system == null || system.m_menuHack) return;

            // The game's own distance is taken once, on the first call, and is used both for the
            // fallback and for LOD scaling.
            if (gameDistance < 0f) gameDistance = system.m_distance;

            // Never closer than 10 m.
            float distance = PerformantGrass.GrassDistance.Value > 0f
                ? Mathf.Max(10f, PerformantGrass.GrassDistance.Value)
                : gameDistance;

            // An unchanged distance returns early, so grass isn't cleared for nothing.
            if (Mathf.Approximately(system.m_distance, distance)) return;

            system.m_distance = distance;
            // On a settings change the grass is cleared so it regrows at the new distance; at
            // startup nothing has grown yet, so the clear is skipped.
            if (rebuild) system.ClearAll();
        }
    }

    [HarmonyPatch(typeof(ClutterSystem), "Awake")]
    static class ClutterAwakePatch
    {
        static void Postfix(ClutterSystem __instance)
        {
            // A new clutter system starts with nothing remembered, since remembered patches and
            // the prefab lookup belong to the old one.
            GrassCache.Clear();

            if (!__instance.m_menuHack) GrassCache.ApplyDistance(__instance, false);

            if (!GrassCache.Ready)
                PerformantGrass.Log.LogWarning("The grass system's internals have changed; grass caching is turned off.");
        }
    }

    [HarmonyPatch(typeof(ClutterSystem), "OnDestroy")]
    static class ClutterDestroyPatch
    {
        static void Postfix()
        {
            GrassCache.Clear();
        }
    }

    [HarmonyPatch(typeof(ClutterSystem), "ApplySettings")]
    static class ClutterSettingsPatch
    {
        static void Postfix()
        {
            // Settings can change quality or density, so everything remembered is dropped.
            GrassCache.Clear();
        }
    }

    [HarmonyPatch(typeof(ClutterSystem), "ResetGrass")]
    static class ClutterResetPatch
    {
        static void Prefix(ClutterSystem __instance, Vector3 center, float radius)
        {
            // Runs before the reset so patches in the reset area are built again by the game
            // rather than rebuilt from memory.
            GrassCache.Invalidate(__instance, center, radius);
        }
    }

    [HarmonyPatch(typeof(ClutterSystem), "GeneratePatch")]
    static class ClutterGeneratePatchPatch
    {
        /// <summary>
        /// The incoming value of generated travels in __state so the postfix can put it back.
        /// Setting it to false when a remembered result exists makes the patch be treated as not
        /// yet generated for this call.
        /// </summary>
        static void Prefix(ClutterSystem __instance, Vector2Int p, ref bool generated, out bool __state)
        {
            __state = generated;
            if (GrassCache.Has(__instance, p)) generated = false;
        }

        // For a replayed patch the caller sees the value generated had before.
        static void Postfix(ref bool generated, bool __state)
        {
            // A replayed patch, or a call that grew nothing (the patch was already there), gets the
            // old value back; a patch built from scratch keeps whatever the game set. The flag is
            // cleared every time so it can't leak into the next patch.
            if (GrassCache.WasReplayed || !generated) generated = __state;
            GrassCache.WasReplayed = false;
        }
    }

    [HarmonyPatch(typeof(ClutterSystem), "GenerateVegPatch")]
    static class ClutterGenerateVegPatchPatch
    {
        static bool Prefix(ClutterSystem __instance, Vector2Int patchID, ref object __result, out bool __state)
        {
            // Replay returns null whenever it can't be used (disabled, internals missing, nothing
            // valid remembered, no grass root), and then the game's own routine runs as usual.
            object replayed = GrassCache.Replay(__instance, patchID);
            __state = replayed != null;
            GrassCache.WasReplayed = __state;

            // The original routine never gets to run when the patch comes
            // back from memory - that's the entire saving.
            if (!__state) return true;

            __result = replayed;
            return false;
        }

        /// <summary>
        /// __state tells the two paths apart: only a patch the game built itself is captured, so a
        /// replayed patch is never captured again.
        /// </summary>
        static void Postfix(ClutterSystem __instance, Vector2Int patchID, object __result, bool __state)
        {
            if (!__state) GrassCache.Capture(__instance, patchID, __result);

            // LOD distances are adjusted for replayed and new patches alike.
            if (!__instance.m_menuHack) GrassCache.AdjustLod(__instance, __result);
        }
    }
}
