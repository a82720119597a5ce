/*
 * Cuts the eye region out of a character's skinned body mesh and wraps it in its own
 * SkinnedMeshRenderer on the body's bones, so the glow follows the face through every animation.
 * Create asks GetShellMesh for the cut mesh, which caches one result per source mesh and also
 * remembers failures so a mesh is scanned at most once. Build chooses triangles by UV, pushes them
 * a little outward along their normals and re-indexes their vertices into a compact new mesh. A
 * null result from Create tells EyeGlow to use its bone-parented fallback model.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimBarber
{
    /// <summary>
    /// Builds a "shell" copy of the body mesh for the eyes: the body's triangles whose UV centroid
    /// lands in the eye-socket UV rectangle, with every vertex still skinned to the same bones as
    /// on the body itself. A renderer built from that copy therefore deforms in lockstep with the
    /// face it was cut out of, with no scale/rotation/offset of its own.
    /// </summary>
    internal static class EyeShell
    {
        // UV rectangle of the eye sockets on the body texture.
        private const float UMin = 0.455f, UMax = 0.504f, VMin = 0.896f, VMax = 0.928f;

        /// <summary>
        /// Keyed by source mesh, so every player with the same body mesh shares one shell; no entry
        /// is ever removed.
        /// </summary>
        private static readonly Dictionary<Mesh, Mesh> Cache = new Dictionary<Mesh, Mesh>();
        /// <summary>
        /// Source meshes that already failed, so they are never rescanned.
        /// </summary>
        private static readonly HashSet<Mesh> Failed = new HashSet<Mesh>();

        /// <returns>Null when the body mesh isn't readable or the eye sockets can't be found/cut
        /// out, so the caller falls back to plain bone parenting rather than showing nothing.</returns>
        internal static GameObject Create(EyeGlow owner, SkinnedMeshRenderer body, Material mat)
        {
            if (body == null || body.sharedMesh == null || mat == null) return null;
            var shell = GetShellMesh(body.sharedMesh);
            if (shell == null) return null;

            // Sibling of the body's own renderer, not a child of the head bone - the vertex weights
            // already carry the bones' influence on every frame.
            var go = new GameObject("ValheimBarber_EyeShell") { layer = body.gameObject.layer };
            // Same parent and local transform as the body renderer, so the shell's vertices sit in
            // the same space as the body's.
            go.transform.SetParent(body.transform.parent, false);
            go.transform.localPosition = body.transform.localPosition;
            go.transform.localRotation = body.transform.localRotation;
            go.transform.localScale = body.transform.localScale;

            var smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = shell;
            // The same bone array together with the bind poses copied in Build makes the shell
            // deform exactly like the body.
            smr.bones = body.bones;
            smr.rootBone = body.rootBone;
            // The body's bounds are reused so the shell is culled together with the body rather
            // than on its own smaller box.
            smr.localBounds = body.localBounds;
            smr.sharedMaterial = mat;
            smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;  // emission only, never a shadowed mesh
            smr.receiveShadows = false;
            return go;
        }

        private static Mesh GetShellMesh(Mesh src)
        {
            // A cached mesh that Unity has destroyed compares equal to null, so it is rebuilt
            // instead of returned.
            if (Cache.TryGetValue(src, out var cached) && cached != null) return cached;
            if (Failed.Contains(src)) return null;

            Mesh result = null;
            try
            {
                if (!src.isReadable)
                    Plugin.Log.LogWarning($"Olhos: malha do corpo '{src.name}' não é legível, usando o modelo.");
                else
                    result = Build(src, false) ?? Build(src, true);   // retry with V flipped
            }
            catch (System.Exception e) { Plugin.Log.LogError($"Olhos: erro montando a casca dos olhos: {e}"); }

            // Failure and success are both recorded, so later players with this mesh skip straight
            // to the result.
            if (result == null) Failed.Add(src); else Cache[src] = result;
            return result;
        }

        /// <summary>Collects the triangles of the given submeshes whose UV centroid falls inside the
        /// eye-socket rectangle.</summary>
        private static void PickTriangles(Mesh src, int fromSub, int toSub, Vector2[] uvs, bool flipV, List<int> picked)
        {
            // The range is clipped to subMeshCount, so passing a too-large toSub is harmless.
            for (int sub = fromSub; sub < toSub && sub < src.subMeshCount; sub++)
            {
                var t = src.GetTriangles(sub);
                // The bound skips a trailing index count that is not a multiple of three.
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    var uv = (uvs[t[i]] + uvs[t[i + 1]] + uvs[t[i + 2]]) / 3f;
                    // For example a centroid at u=1.48 folds to 0.48, which lies in the eye
                    // rectangle.
                    float u = uv.x - Mathf.Floor(uv.x);          // fold back into 0..1 when the
                    float v = uv.y - Mathf.Floor(uv.y);          // UV tiles past 1
                    // With the flip, v=0.09 becomes 0.91, which falls inside the rectangle.
                    if (flipV) v = 1f - v;
                    if (u >= UMin && u <= UMax && v >= VMin && v <= VMax)
                    {
                        picked.Add(t[i]); picked.Add(t[i + 1]); picked.Add(t[i + 2]);
                    }
                }
            }
        }

        private static Mesh Build(Mesh src, bool flipV)
        {
            var verts = src.vertices;
            var norms = src.normals;
            var uvs = src.uv;
            var weights = src.boneWeights;
            // Needs per-vertex UVs and bone weights, since the shell has to be picked by UV and
            // skinned; normals are optional.
            if (uvs == null || uvs.Length != verts.Length || weights == null || weights.Length != verts.Length)
                return null;
            bool hasNormals = norms != null && norms.Length == verts.Length;

            var picked = new List<int>();
            PickTriangles(src, 0, 1, uvs, flipV, picked);     // submesh 0 first, the others only if it has none
            // Submesh 0 is tried first; the remaining submeshes are searched only when it yields
            // nothing.
            if (picked.Count == 0) PickTriangles(src, 1, src.subMeshCount, uvs, flipV, picked);
            if (picked.Count == 0) return null;

            // Push the shell out along its own normals so it renders in front of the body rather
            // than coplanar with it. Scaled to the mesh rather than a fixed constant, so it works
            // regardless of the asset's unit scale.
            float avgEdge = 0f;
            // One edge per triangle is sampled; edges averaging 0.01 give an offset of 0.0012.
            for (int i = 0; i < picked.Count; i += 3)
                avgEdge += (verts[picked[i]] - verts[picked[i + 1]]).magnitude;
            avgEdge /= (picked.Count / 3f);
            float offset = avgEdge * 0.12f;

            // Maps an old vertex index to its new one, so vertices shared between picked triangles
            // are copied once.
            var map = new Dictionary<int, int>();
            var nv = new List<Vector3>(); var nn = new List<Vector3>(); var nuv = new List<Vector2>();
            var nw = new List<BoneWeight>(); var indices = new List<int>();
            foreach (var old in picked)
            {
                if (!map.TryGetValue(old, out int idx))
                {
                    idx = nv.Count;
                    map[old] = idx;
                    // Without normals the offset is zero and the shell vertices sit exactly on the
                    // body.
                    var n = hasNormals ? norms[old] : Vector3.zero;
                    nv.Add(verts[old] + n * offset);
                    nn.Add(n);
                    nuv.Add(uvs[old]);
                    nw.Add(weights[old]);
                }
                indices.Add(idx);
            }

            var mesh = new Mesh { name = "ValheimBarber_EyeShell" };
            mesh.SetVertices(nv);
            if (hasNormals) mesh.SetNormals(nn);
            mesh.SetUVs(0, nuv);
            mesh.boneWeights = nw.ToArray();
            mesh.bindposes = src.bindposes;                    // same bone set - poses already line up
            // All picked triangles go into a single submesh, matching the one material Create
            // assigns.
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateBounds();
            Plugin.Log.LogInfo($"Olhos: casca montada a partir de '{src.name}' ({picked.Count / 3} triângulos, {nv.Count} vértices{(flipV ? ", V invertido" : "")}).");
            return mesh;
        }
    }
}
