/*
 * Builds stone walls and corner towers around the arena from copies of one prefab's visible
 * meshes, scaled into blocks. Build measures the prefab and calls Place for every block. Place
 * queues each submesh under its material in the current section. Each section's material batches
 * are then merged into one mesh and renderer under a new child of the given parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace OdinsTrials;

internal static class ArenaStoneWalls
{
    /// <summary>
    /// Gathers every submesh drawn with one material in one section, so each batch ends up as one
    /// combined mesh.
    /// </summary>
    private sealed class Batch
    {
        internal Material Material;
        internal readonly List<CombineInstance> Parts = new List<CombineInstance>();
    }

    /// <summary>
    /// Walks from the part up to, but not including, the root, and returns false if any object on
    /// the way is itself inactive.
    /// </summary>
    private static bool Visible(Transform part, Transform root)
    {
        for (Transform current = part; current != root && current; current = current.parent)
            if (!current.gameObject.activeSelf) return false;
        return true;
    }

    /// <summary>
    /// Returns false, adding nothing to the scene, when no usable renderer exists, when only lower
    /// LOD renderers remain, or when the bounds are under 0.01 on any axis.
    /// </summary>
    internal static bool Build(Transform parent, GameObject prefab)
    {
        var filters = prefab.GetComponentsInChildren<MeshFilter>(true)
            .Where(m => m.sharedMesh && m.GetComponent<MeshRenderer>() && Visible(m.transform, prefab.transform)).ToArray();
        if (filters.Length == 0) return false;

        // Renderers in any LOD level after the first are left out of the copies, but they still
        // count towards the bounds.
        var lower = new HashSet<Renderer>(prefab.GetComponentsInChildren<LODGroup>(true)
            .SelectMany(g => g.GetLODs().Skip(1)).SelectMany(l => l.renderers));
        var meshes = filters.Where(m => !lower.Contains(m.GetComponent<MeshRenderer>())).ToArray();
        if (meshes.Length == 0) return false;

        // Bounds are in prefab-root space. Every corner of each mesh's local box goes to world
        // space and back, so child transforms count. The first corner seeds the box, so the
        // default box at the origin is not merged in.
        Bounds bounds = new Bounds();
        bool first = true;
        foreach (MeshFilter meshFilter in filters)
        {
            Bounds local = meshFilter.sharedMesh.bounds;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = local.center + Vector3.Scale(local.extents,
                    new Vector3(((i & 1) == 0) ? -1 : 1, ((i & 2) == 0) ? -1 : 1, ((i & 4) == 0) ? -1 : 1));
                Vector3 point = prefab.transform.InverseTransformPoint(meshFilter.transform.TransformPoint(corner));
                if (first) { bounds = new Bounds(point, Vector3.zero); first = false; }
                else bounds.Encapsulate(point);
            }
        }
        if (bounds.size.x < 0.01f || bounds.size.y < 0.01f || bounds.size.z < 0.01f) return false;

        // Indices 0 to 15 hold the four sides, four sections each, and 16 to 19 hold one corner
        // tower each.
        var sections = new List<Batch>[20];
        for (int i = 0; i < sections.Length; i++) sections[i] = new List<Batch>();
        int section = 16;
        for (int side = 0; side < 4; side++)
        {
            bool northSouth = side < 2;
            // Sides 0 and 1 run along z at x = ±51, turned 90 degrees, and sides 2 and 3 run along
            // x at z = ±51.
            float edge = ((side % 2) == 0 ? 1 : -1) * 51f;
            // There are 26 columns, 4 apart, from -50 to 50. i / 7 splits them into groups of 7,
            // 7, 7 and 5, so column 13, at 2, falls in the second section.
            for (int i = 0; i < 26; i++)
            {
                float along = -50 + i * 4;
                var batches = sections[side * 4 + i / 7];
                // Three 4×2×2 blocks sit at heights 0, 2 and 4, and every second column also gets
                // a 0.8-high cap at 6.
                for (int level = 0; level < 3; level++)
                    Place(batches, meshes, prefab.transform, bounds,
                        new Vector3(northSouth ? edge : along, level * 2, northSouth ? along : edge),
                        northSouth ? 90 : 0, new Vector3(4f, 2f, 2f));
                if (i % 2 == 0)
                    Place(batches, meshes, prefab.transform, bounds,
                        new Vector3(northSouth ? edge : along, 6f, northSouth ? along : edge),
                        northSouth ? 90 : 0, new Vector3(2f, 0.8f, 2f));
            }
        }
        for (int xSide = -1; xSide <= 1; xSide += 2)
            for (int zSide = -1; zSide <= 1; zSide += 2)
            {
                var batches = sections[section++];
                float x = xSide * 51, z = zSide * 51;
                for (int level = 0; level < 3; level++)
                    Place(batches, meshes, prefab.transform, bounds,
                        new Vector3(x, level * 2, z), 0f, new Vector3(3f, 2f, 3f));
                Place(batches, meshes, prefab.transform, bounds,
                    new Vector3(x, 6f, z), 0f, new Vector3(3.3f, 1f, 3.3f));
            }

        var group = new GameObject("Batched arena stone");
        group.transform.SetParent(parent, false);
        var owner = group.AddComponent<ArenaStoneMeshes>();
        for (int s = 0; s < sections.Length; s++)
            foreach (Batch batch in sections[s])
            {
                var mesh = new Mesh { name = "Arena stone section " + s };
                owner.Owned.Add(mesh);
                // A batch over 65535 vertices in total needs 32-bit indices before combining.
                if (batch.Parts.Sum(p => p.mesh.vertexCount) > ushort.MaxValue)
                    mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                // Merging submeshes leaves one submesh, which matches the single material on the
                // renderer.
                mesh.CombineMeshes(batch.Parts.ToArray(), true, true);
                mesh.RecalculateBounds();
                var piece = new GameObject(mesh.name);
                piece.transform.SetParent(group.transform, false);
                piece.AddComponent<MeshFilter>().sharedMesh = mesh;
                piece.AddComponent<MeshRenderer>().sharedMaterial = batch.Material;
            }
        return true;
    }

    /// <summary>
    /// Queues one block: the meshes are stretched so their bounds measure size, and the bottom
    /// centre of the bounds sits at position, turned by angle about y.
    /// </summary>
    private static void Place(List<Batch> batches, MeshFilter[] meshes, Transform prefab, Bounds bounds,
        Vector3 position, float angle, Vector3 size)
    {
        // For example, bounds of 2×1×1 and a size of 4×2×2 give a scale of 2 on each axis. The
        // inner matrix scales the mesh and moves the bottom centre of the bounds to the origin,
        // and then the outer matrix rotates and places it.
        var scale = new Vector3(size.x / bounds.size.x, size.y / bounds.size.y, size.z / bounds.size.z);
        Matrix4x4 local = Matrix4x4.TRS(position, Quaternion.Euler(0, angle, 0), Vector3.one)
            * Matrix4x4.TRS(-Vector3.Scale(new Vector3(bounds.center.x, bounds.min.y, bounds.center.z), scale),
                Quaternion.identity, scale);
        foreach (MeshFilter meshFilter in meshes)
        {
            Material[] materials = meshFilter.GetComponent<MeshRenderer>().sharedMaterials;
            for (int j = 0; j < meshFilter.sharedMesh.subMeshCount && j < materials.Length; j++)
            {
                Material material = materials[j];
                // The lookup searches only this section's batches, so a material used in two
                // sections gives two meshes.
                Batch batch = batches.Find(b => b.Material == material);
                if (batch == null) batches.Add(batch = new Batch { Material = material });
                // The matrix goes from mesh space to world space, then into prefab-root space,
                // then through the block placement.
                batch.Parts.Add(new CombineInstance
                {
                    mesh = meshFilter.sharedMesh,
                    subMeshIndex = j,
                    transform = local * prefab.worldToLocalMatrix * meshFilter.transform.localToWorldMatrix
                });
            }
        }
    }
}
