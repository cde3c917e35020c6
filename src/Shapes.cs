/*
 * Builds cylinder, cone, torus and annular plate meshes and stores each under a string key made of
 * every parameter, so repeated calls with the same values return one shared Mesh instance, and
 * edits to it show up everywhere it is used. Unity's built-in cube, sphere and quad are fetched
 * the first time they are read and kept in static fields.
 */
using System.Collections.Generic;
using UnityEngine;

namespace KeelToOrbit {
    /// <summary>
    /// Procedurally built meshes, cached by their parameters.
    /// </summary>
    public static class Shapes {
        static readonly Dictionary<string, Mesh> cache = new();

        public static Mesh Cylinder(float rTop, float rBottom, float h, int seg,
                                    bool bottom = true, bool tiers = false, bool open = false) {
            string key = $"cyl:{rTop}:{rBottom}:{h}:{seg}:{bottom}:{tiers}:{open}";
            if (cache.TryGetValue(key, out Mesh m)) return m;

            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>();
            var body = new List<int>(); var top = new List<int>(); var bot = new List<int>();
            // The mesh is centred on the origin, running from y = -h/2 to y = +h/2.
            float hh = h / 2f;

            // side tubing
            float dr = (rBottom - rTop) / h; // slope change along normal
            // The extra column repeats the first position so u can reach 1 at the seam. Each
            // column adds its top vertex and then its bottom one, so vertex 2i is top and 2i + 1
            // is bottom. With rTop 1, rBottom 2 and h 2, the normal's y part is 0.5 before
            // normalising, which tilts it upward.
            for (int i = 0; i <= seg; i++) {
                float t = (float)i / seg, a = t * Mathf.PI * 2f;
                float sx = Mathf.Sin(a), cx = Mathf.Cos(a);
                Vector3 nrm = new Vector3(sx, dr, cx).normalized;
                v.Add(new Vector3(rTop * sx, hh, rTop * cx)); n.Add(nrm); uv.Add(new Vector2(t, 1));
                v.Add(new Vector3(rBottom * sx, -hh, rBottom * cx)); n.Add(nrm); uv.Add(new Vector2(t, 0));
            }
            for (int i = 0; i < seg; i++) {
                // a and b are this column's top and bottom, c and d the next column's, and the two
                // triangles fill the quad between them.
                int a = i * 2, b = a + 1, c = a + 2, d = a + 3;
                body.AddRange(new[] { c, a, b, c, b, d });
            }

            // Adds a centre vertex and a fan of seg + 1 rim vertices. A radius of zero or less, as
            // at a cone's tip, adds nothing. The bottom fan uses the reverse winding so it faces
            // down, and its v coordinate is mirrored.
            void Cap(bool up, List<int> list) {
                float r = up ? rTop : rBottom;
                if (r <= 0) return;
                float y = up ? hh : -hh;
                Vector3 nrm = up ? Vector3.up : Vector3.down;
                int ci = v.Count;
                v.Add(new Vector3(0, y, 0)); n.Add(nrm); uv.Add(new Vector2(0.5f, 0.5f));
                for (int i = 0; i <= seg; i++) {
                    float a = (float)i / seg * Mathf.PI * 2f;
                    v.Add(new Vector3(r * Mathf.Sin(a), y, r * Mathf.Cos(a)));
                    n.Add(nrm);
                    uv.Add(new Vector2(Mathf.Cos(a) * .5f + .5f, Mathf.Sin(a) * .5f * (up ? 1f : -1f) + .5f));
                }
                for (int i = 0; i < seg; i++) list.AddRange(up
                    ? new[] { ci, ci + 1 + i, ci + 2 + i }
                    : new[] { ci, ci + 2 + i, ci + 1 + i });
            }
            // open drops both caps, while bottom controls only the lower one.
            if (!open) { Cap(true, top); if (bottom) Cap(false, bot); }

            m = new Mesh { name = "Walec" };
            m.SetVertices(v); m.SetNormals(n); m.SetUVs(0, uv);
            // With tiers, the side, top and bottom go into submeshes 0, 1 and 2 so each can take
            // its own material, and a skipped cap leaves its submesh empty.
            if (tiers) {
                m.subMeshCount = 3;
                m.SetTriangles(body, 0); m.SetTriangles(top, 1); m.SetTriangles(bot, 2);
            } else {
                body.AddRange(top); body.AddRange(bot);
                m.SetTriangles(body, 0);
            }
            m.RecalculateBounds();
            return cache[key] = m;
        }

        /// <summary>Torus in the local XY plane around Z; arc limits the sweep of the ring.</summary>
        public static Mesh Torus(float radius, float tube, int radial, int tubular, float arc = Mathf.PI * 2f) {
            string key = $"tor:{radius}:{tube}:{radial}:{tubular}:{arc}";
            if (cache.TryGetValue(key, out Mesh m)) return m;
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
            // A (radial + 1) by (tubular + 1) grid: j walks a full turn around the tube's
            // cross-section, and i walks along the ring only as far as arc.
            for (int j = 0; j <= radial; j++) {
                for (int i = 0; i <= tubular; i++) {
                    float u = (float)i / tubular * arc;
                    float w = (float)j / radial * Mathf.PI * 2f;
                    float ring = radius + tube * Mathf.Cos(w);
                    var p = new Vector3(ring * Mathf.Cos(u), ring * Mathf.Sin(u), tube * Mathf.Sin(w));
                    v.Add(p);
                    // The normal points from the ring's centre line at angle u out to the surface
                    // point.
                    n.Add((p - new Vector3(radius * Mathf.Cos(u), radius * Mathf.Sin(u), 0)).normalized);
                    uv.Add(new Vector2((float)i / tubular, (float)j / radial));
                }
            }
            for (int j = 1; j <= radial; j++) {
                for (int i = 1; i <= tubular; i++) {
                    // Rows are tubular + 1 wide, so with tubular 4, j 1 and i 1 this gives a 5, b
                    // 0, c 1 and d 6, the four corners of one cell.
                    int a = (tubular + 1) * j + i - 1, b = (tubular + 1) * (j - 1) + i - 1;
                    int c = (tubular + 1) * (j - 1) + i, d = (tubular + 1) * j + i;
                    tri.AddRange(new[] { a, b, d, b, c, d });
                }
            }
            m = new Mesh { name = "Torus" };
            m.SetVertices(v); m.SetNormals(n); m.SetUVs(0, uv); m.SetTriangles(tri, 0);
            m.RecalculateBounds();
            return cache[key] = m;
        }

        /// <summary>
        /// Annular plate in XZ: top/bottom faces plus inner and outer walls, all in a single submesh.
        /// </summary>
        public static Mesh Annulus(float rIn, float rOut, float h, int seg) {
            string key = $"ann:{rIn}:{rOut}:{h}:{seg}";
            if (cache.TryGetValue(key, out Mesh m)) return m;
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>();
            var tris = new List<int>();

            // Point at radius r and height y, at step i of seg around a full turn, with sine on x
            // and cosine on z as in Cylinder.
            Vector3 P(float r, float y, int i) {
                float a = (float)i / seg * Mathf.PI * 2f;
                return new Vector3(r * Mathf.Sin(a), y, r * Mathf.Cos(a));
            }
            // Each column stores the outer vertex and then the inner one. UVs come from the planar
            // position, and up picks the winding for the top or bottom face.
            void Ring(float y, Vector3 normal, bool up) {
                int b = v.Count;
                for (int i = 0; i <= seg; i++) {
                    var o = P(rOut, y, i); var w = P(rIn, y, i);
                    v.Add(o); v.Add(w); n.Add(normal); n.Add(normal);
                    uv.Add(new Vector2(o.x, -o.z)); uv.Add(new Vector2(w.x, -w.z));
                }
                for (int i = 0; i < seg; i++) {
                    int a = b + i * 2, c = a + 1, e = a + 2, f = a + 3;
                    tris.AddRange(up ? new[] { a, e, f, a, f, c } : new[] { a, f, e, a, c, f });
                }
            }
            void Wall(float r, bool outward) {
                int b = v.Count;
                for (int i = 0; i <= seg; i++) {
                    var t = P(r, h, i); var s = new Vector3(t.x, 0, t.z).normalized * (outward ? 1 : -1);
                    v.Add(t); v.Add(P(r, 0, i)); n.Add(s); n.Add(s);
                    // u is the arc length along the wall, so with r 2 and seg 8 step 1 gives about
                    // 1.571, and the texture is not stretched on large radii.
                    float u = (float)i / seg * Mathf.PI * 2f * r; uv.Add(new Vector2(u, h)); uv.Add(new Vector2(u, 0));
                }
                for (int i = 0; i < seg; i++) {
                    int a = b + i * 2, c = a + 1, e = a + 2, f = a + 3;
                    tris.AddRange(outward ? new[] { e, a, c, e, c, f } : new[] { a, e, f, a, f, c });
                }
            }
            Ring(h, Vector3.up, true);
            Ring(0, Vector3.down, false);
            Wall(rOut, true);
            Wall(rIn, false);

            m = new Mesh { name = "Pierścień" };
            m.SetVertices(v); m.SetNormals(n); m.SetUVs(0, uv); m.SetTriangles(tris, 0);
            m.RecalculateBounds();
            return cache[key] = m;
        }

        // Unity's built-in primitive meshes, loaded once.
        public static Mesh Cube => cube ?? (cube = Resources.GetBuiltinResource<Mesh>("Cube.fbx"));
        public static Mesh Sphere => sphere ?? (sphere = Resources.GetBuiltinResource<Mesh>("Sphere.fbx"));
        public static Mesh Quad => quad ?? (quad = Resources.GetBuiltinResource<Mesh>("Quad.fbx"));
        static Mesh cube, sphere, quad;

        /// <summary>Uniform scale that gives the built-in sphere the radius r.</summary>
        public static float SphereScale(float r) => 2f * r / Mathf.Max(0.0001f, Sphere.bounds.size.x);
    }
}
