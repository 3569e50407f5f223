// Stand-in for the game's grass placement (ClutterSystem), written from what src/ and the example
// call, not from the game. Its clutter is one instanced kind and one loose kind; its placement is a
// seeded random, the same for a patch, a quality and an amount scale.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ClutterSystem : MonoBehaviour
{
    public enum Quality { Low, Med, High }

    public class Clutter
    {
        public GameObject m_prefab;
        public int m_amount;
    }

    class PatchData
    {
        public Vector3 center;
        public List<GameObject> m_objects = new List<GameObject>();
    }

    public static ClutterSystem instance;

    // The grass quality the player picked in the settings; ApplySettings takes it.
    public static Quality pickedQuality = Quality.High;

    // Not the game's: how often its own placement ran and how many patches grew, for the host.
    public static int placementsRun;
    public static int patchesGrown;

    public List<Clutter> m_clutter = new List<Clutter>();
    public float m_distance = 40f;
    public float m_grassPatchSize = 8f;
    public float m_amountScale = 1f;
    public bool m_menuHack;

    Quality m_quality;
    GameObject m_grassRoot;
    readonly Dictionary<Vector2Int, PatchData> m_patches = new Dictionary<Vector2Int, PatchData>();

    void Awake()
    {
        instance = this;
        m_quality = pickedQuality;
        m_grassRoot = new GameObject("_GrassRoot");

        var grass = new GameObject("Grass");
        InstanceRenderer renderer = grass.AddComponent<InstanceRenderer>();
        renderer.m_useLod = true;
        renderer.m_lodMinDistance = 20f;
        renderer.m_lodMaxDistance = 40f;
        m_clutter.Add(new Clutter { m_prefab = grass, m_amount = 30 });
        m_clutter.Add(new Clutter { m_prefab = new GameObject("Bush"), m_amount = 3 });
    }

    void OnDestroy()
    {
        ClearAll();
        Destroy(m_grassRoot);
        if (instance == this) instance = null;
    }

    // Once a frame: frees the patches out of range, then grows the missing ones in range, only one
    // new patch a frame.
    public void UpdateGrass(Vector3 playerPos)
    {
        foreach (Vector2Int id in m_patches.Keys.ToList())
        {
            if (!InRange(id, playerPos)) FreePatch(id);
        }

        bool generated = false;
        int reach = (int)Math.Ceiling(m_distance / m_grassPatchSize);
        int px = (int)Math.Round(playerPos.x / m_grassPatchSize), pz = (int)Math.Round(playerPos.z / m_grassPatchSize);
        for (int x = px - reach; x <= px + reach; x++)
        {
            for (int z = pz - reach; z <= pz + reach; z++)
            {
                if (InRange(new Vector2Int(x, z), playerPos)) GeneratePatch(new Vector2Int(x, z), ref generated);
            }
        }
    }

    bool InRange(Vector2Int id, Vector3 playerPos)
    {
        Vector3 center = Center(id);
        float dx = center.x - playerPos.x, dz = center.z - playerPos.z;
        return dx * dx + dz * dz <= m_distance * m_distance;
    }

    Vector3 Center(Vector2Int id) => new Vector3(id.x * m_grassPatchSize, 0f, id.y * m_grassPatchSize);

    [MethodImpl(MethodImplOptions.NoInlining)]
    void GeneratePatch(Vector2Int p, ref bool generated)
    {
        if (generated || m_patches.ContainsKey(p)) return;
        m_patches[p] = GenerateVegPatch(p);
        patchesGrown++;
        generated = true;
    }

    PatchData AllocatePatch() => new PatchData();

    // The game's own placement: an instanced kind gives one part at the patch center holding every
    // plant, a loose kind an object a plant.
    [MethodImpl(MethodImplOptions.NoInlining)]
    PatchData GenerateVegPatch(Vector2Int patchID)
    {
        placementsRun++;
        PatchData patch = AllocatePatch();
        patch.center = Center(patchID);
        var random = new System.Random(patchID.x * 73856093 ^ patchID.y * 19349663 ^ (int)m_quality * 83492791
            ^ BitConverter.SingleToInt32Bits(m_amountScale));

        foreach (Clutter clutter in m_clutter)
        {
            InstanceRenderer renderer = null;
            if (clutter.m_prefab.GetComponent<InstanceRenderer>() != null)
            {
                GameObject part = Instantiate(clutter.m_prefab, patch.center, Quaternion.identity, m_grassRoot.transform);
                renderer = part.GetComponent<InstanceRenderer>();
                patch.m_objects.Add(part);
            }

            int amount = (int)(clutter.m_amount * ((int)m_quality + 1) / 3f * m_amountScale);
            for (int i = 0; i < amount; i++)
            {
                var position = new Vector3(patch.center.x + (float)(random.NextDouble() - 0.5) * m_grassPatchSize, 0f,
                    patch.center.z + (float)(random.NextDouble() - 0.5) * m_grassPatchSize);
                Quaternion rotation = Quaternion.AngleAxis((float)random.NextDouble() * 360f, new Vector3(0f, 1f, 0f));
                float size = 0.8f + (float)random.NextDouble() * 0.4f;

                if (renderer != null) renderer.AddInstance(Matrix4x4.TRS(position, rotation, new Vector3(size, size, size)));
                else patch.m_objects.Add(Instantiate(clutter.m_prefab, position, rotation, m_grassRoot.transform));
            }
        }
        return patch;
    }

    void FreePatch(Vector2Int id)
    {
        foreach (GameObject part in m_patches[id].m_objects) Destroy(part);
        m_patches.Remove(id);
    }

    public void ClearAll()
    {
        foreach (Vector2Int id in m_patches.Keys.ToList()) FreePatch(id);
    }

    // Frees the patches the square of the radius around the center overlaps.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetGrass(Vector3 center, float radius)
    {
        float reach = radius + m_grassPatchSize / 2f;
        foreach (Vector2Int id in m_patches.Keys.ToList())
        {
            Vector3 patchCenter = Center(id);
            if (Math.Abs(patchCenter.x - center.x) <= reach && Math.Abs(patchCenter.z - center.z) <= reach) FreePatch(id);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplySettings()
    {
        m_quality = pickedQuality;
        ClearAll();
    }

    // Not the game's: the parts of each grown patch in the order they were placed, for the host.
    public Dictionary<Vector2Int, List<GameObject>> GrownParts() => m_patches.ToDictionary(patch => patch.Key, patch => patch.Value.m_objects);
}
