/*
 * Builds the flat deck as a ring around an off-centre circular basin, plus the basin's wall and
 * filled discs, all through Build. With its centre at (14, 8) and radius 60, the basin reaches
 * about 76.1 from the origin, inside the deck radius of 124.
 */
using System.Collections.Generic;
using UnityEngine;

namespace KeelToOrbit {
    public static class Station {
        public const float DeckR = 124f;
        public const float BasinR = 60f;
        public static readonly Vector2 Basin = new(14f, 8f);

        const float UvPerUnit = 0.15f;

        public static Mesh BasinWall(float depth = 3.4f, int n = 96) {
            var v = new List<Vector3>(); var tris = new List<int>();
            // Each of the n + 1 columns has a top vertex at y = 0 and a bottom one at -depth. The
            // last column repeats the first to close the ring, and the break stops before a quad
            // past the end.
            for (int i = 0; i <= n; i++) {
                float a = i * Mathf.PI * 2f / n;
                var p = Basin + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * BasinR;
                v.Add(new Vector3(p.x, 0, p.y)); v.Add(new Vector3(p.x, -depth, p.y));
                if (i == n) break;
                int b = i * 2;
                tris.AddRange(new[] { b, b + 1, b + 2, b + 2, b + 1, b + 3 });
            }
            return Build("Ściana basenu", v, tris);
        }

        /// <summary>
        /// The deck at y = 0 out to DeckR with the basin cut out: each column joins the basin rim
        /// to the deck rim at the same angle; the last repeats the first to close the seam.
        /// </summary>
        public static Mesh Deck(int n) {
            var v = new List<Vector3>(); var tris = new List<int>();
            for (int i = 0; i <= n; i++) {
                float a = i * Mathf.PI * 2f / n;
                var dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                var p = Basin + dir * BasinR;
                v.Add(new Vector3(p.x, 0, p.y)); v.Add(new Vector3(dir.x * DeckR, 0, dir.y * DeckR));
                if (i == n) break;
                int b = i * 2;
                tris.AddRange(new[] { b, b + 1, b + 2, b + 2, b + 1, b + 3 });
            }
            return Build("Pokład", v, tris);
        }

        public static Mesh Disc(string name, Vector2 center, float radius, int n = 72) {
            var v = new List<Vector3> { new(center.x, 0, center.y) };
            var tris = new List<int>();
            for (int i = 0; i <= n; i++) {
                float a = i * Mathf.PI * 2f / n;
                v.Add(new Vector3(center.x + Mathf.Cos(a) * radius, 0, center.y + Mathf.Sin(a) * radius));
                // Vertex 0 is the centre and rim vertex i sits at index i + 1, so n 4 gives 6
                // vertices and 4 triangles.
                if (i > 0) tris.AddRange(new[] { 0, i + 1, i });
            }
            return Build(name, v, tris);
        }

        static Mesh Build(string name, List<Vector3> verts, List<int> tris) {
            var m = new Mesh { name = name };
            m.SetVertices(verts);
            var uv = new List<Vector2>(verts.Count);
            // UVs are the XZ position times 0.15, so a texture repeats about every 6.67 units.
            foreach (var x in verts) uv.Add(new Vector2(x.x, x.z) * UvPerUnit);
            m.SetUVs(0, uv);
            m.SetTriangles(tris, 0);
            m.RecalculateNormals();
            // If the first vertex's normal points down, swapping two indices in every triangle
            // reverses the winding so the surface faces up. Only one vertex is checked, and the
            // basin wall is skipped by its exact name, so renaming that mesh changes how it is
            // treated.
            if (name != "Ściana basenu" && m.normals[0].y < 0) {
                for (int i = 0; i < tris.Count; i += 3) (tris[i + 1], tris[i + 2]) = (tris[i + 2], tris[i + 1]);
                m.SetTriangles(tris, 0);
                m.RecalculateNormals();
            }
            m.RecalculateTangents();
            m.RecalculateBounds();
            return m;
        }
    }
}
