/*
 * Builds a flat, glowing rounded-rectangle outline as a quad under a given parent. Build sizes and
 * places the quad. It then reuses or creates a material keyed on the size in hundredths. That
 * material's texture is painted by Texture from each pixel's distance to the rounded border. Four
 * layers are composited per pixel through Over, using Stroke and the Erf-based Blurred falloff.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
namespace KeelToOrbit {
// Granica pokoju: prostokatny obrys o stalej grubosci swiecacej linii.
public static class RoomBounds {
	const float Opacity = 0.95f;
	const float AlphaGamma = 1.5f;
	/// <summary>
	/// Shared across calls; for example, w=3.456, h=2 gives key (346, 200).
	/// </summary>
	static readonly Dictionary<(int, int), Material> materials = new Dictionary<(int, int), Material>();

	public static Transform Build(Transform parent, float w, float h) {
		// Twelve percent of the smaller side; w=10, h=5 gives 0.6, so the quad scales to 10.6 by
		// 5.6.
		float thickness = Mathf.Min(w, h) * 0.06f * 2f;
		var g = new GameObject("Granica", typeof(MeshFilter), typeof(MeshRenderer));
		g.transform.SetParent(parent, false);
		g.transform.localPosition = new Vector3(0f, 0.12f, 0f);
		// Rotating 90 degrees about X lays the quad flat, 0.12 above the parent.
		g.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
		g.transform.localScale = new Vector3(w + thickness, h + thickness, 1f);
		g.GetComponent<MeshFilter>().sharedMesh = Resources.GetBuiltinResource<Mesh>("Quad.fbx");
		var mr = g.GetComponent<MeshRenderer>();
		var key = (Mathf.RoundToInt(w * 100f), Mathf.RoundToInt(h * 100f));
		// A cached material that Unity has destroyed compares equal to null and is rebuilt.
		if (!materials.TryGetValue(key, out var mat) || mat == null) {
			mat = materials[key] = new Material(Resources.Load<Material>("Materials/Dym")) {
				name = "Granica",
				renderQueue = 2950
			};
			mat.SetTexture("_BaseMap", Texture(w, h));
			mat.SetColor("_BaseColor", Color.white);
		}
		mr.sharedMaterial = mat;
		mr.shadowCastingMode = ShadowCastingMode.Off;
		mr.receiveShadows = false;
		return g.transform;
	}

	static Texture2D Texture(float w, float h) {
		const int TEX = 1024;
		const int BLUR = 2;
		const float STROKE = 2f;
		// The longer side gets 1024 pixels; w=10, h=5 gives 1024 by 512.
		int texW = w >= h ? TEX : Mathf.RoundToInt(TEX * w / h);
		int texH = w >= h ? Mathf.RoundToInt(TEX * h / w) : TEX;
		float sizeMin = Mathf.Min(texW, texH);
		float margin = Mathf.Round(sizeMin * 0.06f);
		float r = sizeMin * 0.09f;
		float glow = Mathf.Max(STROKE * 4f, sizeMin * 0.055f);
		float glow2 = Mathf.Max(STROKE * 2f, sizeMin * 0.018f);
		float line = Mathf.Max(STROKE, sizeMin * 0.005f);
		float blur = Mathf.Max(BLUR * 3f, sizeMin * 0.02f) / 2f;
		var c = new Vector2(texW / 2f, texH / 2f);
		var corner = new Vector2(texW / 2f - margin - r, texH / 2f - margin - r);
		Color32 g1 = new Color32(77, 163, 255, 255);
		Color32 g2 = new Color32(120, 200, 255, 255);
		Color32 gB = new Color32(150, 220, 255, 255);
		Color32 core = new Color32(200, 240, 255, 255);
		Color32[] pix = new Color32[texW * texH];
		for (int y = 0; y < texH; y++)
			for (int x = 0; x < texW; x++) {
				// Folds the pixel into one quadrant and measures it from the inner corner-arc
				// centre.
				var p = new Vector2(Mathf.Abs(x + 0.5f - c.x), Mathf.Abs(y + 0.5f - c.y)) - corner;
				// Gives the unsigned distance to the rounded border of radius r.
				float d = Mathf.Abs(Vector2.Max(p, Vector2.zero).magnitude + Mathf.Min(Mathf.Max(p.x, p.y), 0f) - r);
				var px = new Color(0, 0, 0, 0);
				float ca = 0f;
				Over(ref px, ref ca, g1, 0.1f * Stroke(d, glow));
				Over(ref px, ref ca, g2, 0.3f * Stroke(d, glow2));
				Over(ref px, ref ca, gB, 0.9f * Blurred(d, line / 2f, blur));
				Over(ref px, ref ca, core, Opacity * Stroke(d, line));
				// Alpha is scaled by Opacity and raised to 1.5, which steepens the faint glow
				// edges.
				float a = Mathf.Pow(Mathf.Clamp01(ca * Opacity), AlphaGamma);
				pix[y * texW + x] = new Color(px.r, px.g, px.b, a);
			}
		var tex = new Texture2D(texW, texH, TextureFormat.RGBA32, mipChain: true, linear: false) { name = "Granica", wrapMode = TextureWrapMode.Clamp, anisoLevel = 4 };
		tex.SetPixels32(pix);
		// Builds mipmaps and drops the CPU-side pixel copy.
		tex.Apply(true, true);
		return tex;
	}

	/// <summary>
	/// Gives full coverage within width/2 of the border and fades over one pixel; width 2 at d=1
	/// gives 0.5.
	/// </summary>
	static float Stroke(float d, float width) => Mathf.Clamp01(width / 2f + 0.5f - d);

	/// <summary>
	/// A band of half-width a, blurred by a Gaussian of sigma s.
	/// </summary>
	static float Blurred(float d, float a, float s) {
		float k = 1f / (s * Mathf.Sqrt(2f));
		return Mathf.Clamp01(0.5f * (Erf((a - d) * k) + Erf((a + d) * k)));
	}

	/// <summary>
	/// Polynomial approximation on |x|, with the sign restored to keep erf odd.
	/// </summary>
	static float Erf(float x) {
		float sign = Mathf.Sign(x);
		x = Mathf.Abs(x);
		float f = 1f / (1f + 0.3275911f * x);
		float y = 1f - (((((1.0614054f * f - 1.4531521f) * f + 1.4214138f) * f - 0.28449672f) * f + 0.2548296f) * f) * Mathf.Exp(-x * x);
		return sign * y;
	}

	/// <summary>
	/// Over blends src onto dst, divided by the new alpha to stay unpremultiplied; skipping zero
	/// alpha avoids dividing by zero.
	/// </summary>
	static void Over(ref Color dst, ref float dstA, Color src, float alpha) {
		if (alpha <= 0f) return;
		float a = alpha + dstA * (1f - alpha);
		dst = (src * alpha + dst * dstA * (1f - alpha)) / a;
		dstA = a;
	}
}
}
