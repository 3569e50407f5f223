// Stand-in for the game's InstanceRenderer, which draws many copies of one mesh: here it only keeps
// their matrices. Written from what src/ and the game's stand-in call, not from the game.
using System;
using System.Collections.Generic;
using UnityEngine;

public class InstanceRenderer : MonoBehaviour
{
    public bool m_useLod;
    public float m_lodMinDistance;
    public float m_lodMaxDistance;

    Matrix4x4[] m_instances = new Matrix4x4[0];
    int m_instanceCount;

    // The array grows by doubling, so it can be longer than the count.
    public void AddInstance(Matrix4x4 m)
    {
        if (m_instanceCount == m_instances.Length) Array.Resize(ref m_instances, Math.Max(8, m_instanceCount * 2));
        m_instances[m_instanceCount++] = m;
    }

    // Not the game's: where each instance stands, for the host.
    public IEnumerable<Vector3> Positions()
    {
        for (int i = 0; i < m_instanceCount; i++) yield return m_instances[i].GetPosition();
    }
}
