/*
 * Generates a tileable 256 by 256 normal map once and keeps it in a static field. A fixed-seed
 * generator picks the waves, their sum forms a wrapped height field, and central differences turn
 * its slopes into colour-packed normals.
 */
using System.Collections.Generic;
using UnityEngine;

namespace KeelToOrbit {
    public static class Waves {
        const int Size = 256;
        static Texture2D normals;

        /// <summary>Tileable sum of up to 26 directional sine waves with varied directions, wavelengths, heights and sharpening, baked to a mipmapped tangent-space normal map.</summary>
        public static Texture2D Normals() {
            int Round(float w) => Mathf.FloorToInt(w + .5f);
            if (normals != null) return normals;

            var waves = new List<(int x, int y, float amp, float phase, float sharpen)>();
            uint seed = 1905;
            // Linear congruential generator with a fixed seed, so the same waves come out every
            // time, with results in [0, 1).
            float Rnd() { seed = seed * 1664525 + 1013904223; return seed / 4294967296f; }
            for (int i = 0; i < 26; i++) {
                // Integer frequencies keep each wave periodic over the tile so the edges match.
                // The bound grows from 2 at i 0 to 24.5 at i 25.
                int x = Round((Rnd() - .5f) * 2f * (2f + i * .9f));
                int y = Round((Rnd() - .5f) * 2f * (2f + i * .9f));
                if (x == 0 && y == 0) continue;
                float len = Mathf.Sqrt(x * x + y * y);
                // Amplitude falls with frequency: for (3, 4), len is 5 and amp about 0.134.
                waves.Add((x, y, 1f / Mathf.Pow(len, 1.25f), Rnd() * Mathf.PI * 2f, 1.2f + Rnd() * .8f));
            }

            var h = new float[Size * Size];
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++) {
                    float u = x / (float)Size * Mathf.PI * 2f, v = y / (float)Size * Mathf.PI * 2f;
                    float s = 0;
                    foreach (var w in waves) {
                        float t = Mathf.Sin(w.x * u + w.y * v + w.phase);
                        // Raising |t| to a power from 1.2 to 2 while keeping its sign flattens
                        // values near zero and narrows the crests and troughs.
                        s += w.amp * Mathf.Sign(t) * Mathf.Pow(Mathf.Abs(t), w.sharpen);
                    }
                    h[y * Size + x] = s;
                }
            float At(int x, int y) => h[((y + Size) % Size) * Size + ((x + Size) % Size)];

            var px = new Color32[Size * Size];
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++) {
                    // Neighbours wrap through At, so slopes at the border match the opposite edge.
                    var nrm = new Vector3(-(At(x + 1, y) - At(x - 1, y)) * 2.2f, -(At(x, y + 1) - At(x, y - 1)) * 2.2f, 1).normalized;
                    px[y * Size + x] = new Color32((byte)((nrm.x * .5f + .5f) * 255), (byte)((nrm.y * .5f + .5f) * 255), (byte)((nrm.z * .5f + .5f) * 255), 255);
                }

            // Created linear with mipmaps. After Apply the CPU copy is released, so the pixels
            // cannot be read back or edited.
            normals = new Texture2D(Size, Size, TextureFormat.RGBA32, true, true) {
                name = "Fale", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 8
            };
            normals.SetPixels32(px);
            normals.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return normals;
        }
    }
}
