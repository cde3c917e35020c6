/*
 * Gathers mesh instances keyed by material and, on Flush, merges each material's group into one
 * new child GameObject with a MeshFilter and MeshRenderer under the given parent. Add can be
 * called any number of times before Flush, which then empties the store so the same batch can be
 * refilled.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace KeelToOrbit {
    /// <summary>
    /// Collects meshes grouped by material and combines each group into a single MeshRenderer on Flush.
    /// </summary>
    public class MeshBatch {
        readonly Dictionary<Material, List<CombineInstance>> parts = new();

        public void Add(Mesh mesh, Matrix4x4 at, Material material) {
            if (!parts.TryGetValue(material, out var lst)) parts[material] = lst = new();
            // Only submesh 0 of each added mesh is taken, and its vertices are moved by the matrix
            // during combining.
            lst.Add(new CombineInstance { mesh = mesh, transform = at, subMeshIndex = 0 });
        }
        public void Add(Mesh mesh, Vector3 position, Quaternion rotation, Vector3 scale, Material material)
            => Add(mesh, Matrix4x4.TRS(position, rotation, scale), material);

        public void Flush(Transform parent, string name, bool shadows = true) {
            foreach (var (mat, list) in parts) {
                if (list.Count == 0) continue;
                // 32-bit indices let a combined group exceed 65535 vertices.
                var combined = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
                combined.CombineMeshes(list.ToArray(), mergeSubMeshes: true, useMatrices: true);
                var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
                go.transform.SetParent(parent, false);
                go.GetComponent<MeshFilter>().sharedMesh = combined;
                var mr = go.GetComponent<MeshRenderer>();
                mr.sharedMaterial = mat;
                mr.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            }
            parts.Clear();
        }
    }
}
