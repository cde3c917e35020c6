/*
 * Turns an era number into one set of sky, sun, cloud, ground and lighting values, then pushes
 * that set to the renderer. Of clamps the era, picks a hard-coded row of arguments and passes it
 * to Make, which unpacks the sRGB integers into colors and normalizes the sun direction. The
 * resulting instance feeds Apply for global shader values, Light for a scene light and Unity's
 * ambient settings, and Water for a water material. None of the three changes the instance, so
 * they can run in any order.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace KeelToOrbit
{
    /// <summary>
    /// Każda era musi wyglądać inaczej. Ta klasa wyprowadza paletę,
    /// światło, ziemię i chmury z jednej liczby (Era 1-6).
    ///
    /// Kolory są w sRGB, zapisane jako heksy; do shaderów trafiają
    /// po przeliczeniu na linear.
    /// </summary>
    public class EraLook
    {
        // Skala natężenia słońca i światła otoczenia w scenie.
        public const float LightScale = 0.53051645f;

        public Color Top, Horizon, Bottom;
        public Color SunColor, CloudColor;
        public Vector3 SunDir;       // układ shaderów; SunDirUnity odwraca z
        public float SunSize, SunGlow, Clouds, Aurora;
        public float Grid, Rays;
        public bool Sea, HasGround;
        public Color GroundA, GroundB;
        public float Wave, GroundGrid;
        public Color LightSun;
        public Color HemiSky, HemiGround;
        /// <summary>
        /// Sun and Hemi are intensity multipliers: Apply and Light scale LightSun by Sun, and both
        /// hemisphere colors by Hemi.
        /// </summary>
        public float Sun, Hemi;

        public Vector3 SunDirUnity => new Vector3(SunDir.x, SunDir.y, -SunDir.z);

        /// <summary>
        /// Unpacks 0xRRGGBB. Each shift is cast to byte, which keeps only its low eight bits, so
        /// 0x123456 gives red 0x12, green 0x34 and blue 0x56. Alpha is always 255.
        /// </summary>
        private static Color Hex(int rgb) =>
            new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);

        public static EraLook Of(int era)
        {
            // Out-of-range eras are clamped, not rejected: 0 or any negative value becomes era 1,
            // and 7 or more falls into the default branch, which serves era 6.
            switch (Mathf.Clamp(era, 1, 6))
            {
                case 1:   // Dymoczasy
                    return Make(0x3A5A86, 0xE8B47C, 0x28495C, new Vector3(0.55f, 0.20f, -0.8f),
                        0xFFD9A0, 0.03f, 1.2f, 0.85f, 0xFFF0DC, 0f, 0f, 0f, "sea",
                        0x1E4A5E, 0x3F7F96, 1f, 0f, 0xFFD2A0, 2.4f, 0xFFD9B0, 0x2A2A30, 1.0f);
                case 2:   // Tlenoświaty
                    return Make(0x39424E, 0x8E959D, 0x232C34, new Vector3(0.3f, 0.5f, -0.8f),
                        0xD8DDE2, 0.02f, 0.3f, 1f, 0x5B6470, 0f, 0f, 0f, "sea",
                        0x1A242C, 0x35454F, 1f, 0f, 0xC7D0DA, 1.6f, 0x8A94A0, 0x22262B, 1.1f);
                case 3:   // Węglopyły: zorza nad morzem
                    return Make(0x040C1C, 0x16324A, 0x0A1822, new Vector3(-0.4f, 0.5f, -0.7f),
                        0xDFE8F5, 0.012f, 0.35f, 0.25f, 0x1E3446, 1f, 0f, 0f, "sea",
                        0x0C1F2C, 0x1D4457, 0.7f, 0f, 0xB6CBE8, 1.3f, 0x2A4A5A, 0x08101A, 0.9f);
                case 4:   // Azotolód: miasto i siatka
                    return Make(0x060A1A, 0x1C2F74, 0x04060F, new Vector3(0.4f, 0.6f, -0.6f),
                        0x9FC4FF, 0f, 0.2f, 0f, 0, 0f, 1f, 0f, "city",
                        0x070A14, 0x0D1430, 0f, 1f, 0x9FB8FF, 1.7f, 0x2A3A7A, 0x0A0A14, 1f);
                case 5:   // Mieszanym: pustynia, bez wody
                    return Make(0x2A173C, 0xFF7E3E, 0x3A2418, new Vector3(0.7f, 0.15f, -0.7f),
                        0xFFB070, 0.045f, 1.5f, 0.45f, 0x5A3050, 0f, 0f, 0f, "desert",
                        0x6B3F22, 0xA86A3A, 0.15f, 0f, 0xFFA060, 2.4f, 0xFF9A60, 0x30201A, 1.0f);
                default:  // Ludzka: kosmos, bez ziemi
                    // Passing null as ground makes both Sea and HasGround false, and the zero
                    // ground colors unpack to opaque black.
                    return Make(0x0B1524, 0x1A2C50, 0x05070E, new Vector3(-0.55f, 0.7f, 0.45f),
                        0xFFFFFF, 0f, 0f, 0f, 0, 0f, 0f, 1f, null, 0, 0,
                        0f, 0f, 0xE0ECFF, 2.6f, 0x33507F, 0x06080E, 0.95f);
            }
        }

        private static EraLook Make(int top, int horizon, int bottom, Vector3 sunDir,
            int sunColor, float sunSize, float sunGlow, float clouds, int cloudColor,
            float aurora, float grid, float rays, string ground,
            int groundA, int groundB, float wave, float groundGrid,
            int lightSun, float sun, int hemiSky, int hemiGround, float hemi)
        {
            // The ground string is only compared. "sea" sets both Sea and HasGround, while any
            // other non-null word such as "city" or "desert" sets only HasGround. The sun
            // direction is normalized here, so the vectors in Of need not be unit length.
            return new EraLook
            {
                Top = Hex(top), Horizon = Hex(horizon), Bottom = Hex(bottom),
                SunDir = sunDir.normalized, SunColor = Hex(sunColor),
                SunSize = sunSize, SunGlow = sunGlow, Clouds = clouds, CloudColor = Hex(cloudColor),
                Aurora = aurora, Grid = grid, Rays = rays,
                Sea = ground == "sea", HasGround = ground != null,
                GroundA = Hex(groundA), GroundB = Hex(groundB), Wave = wave, GroundGrid = groundGrid,
                LightSun = Hex(lightSun), Sun = sun, HemiSky = Hex(hemiSky), HemiGround = Hex(hemiGround), Hemi = hemi
            };
        }

        // Ustawia globalne parametry shaderów nieba, ziemi i światła.
        public void Apply(bool baseView)
        {
            // _KtoAxes is (-1, 1, 0, 0) for the base view and (1, -1, 0, 0) otherwise. Colors
            // below are converted from sRGB to linear before upload, and the sun direction is sent
            // in shader axes, not as SunDirUnity.
            Shader.SetGlobalVector("_KtoAxes", baseView ? new Vector4(-1f, 1f) : new Vector4(1f, -1f));
            Shader.SetGlobalVector("_KtoSkyTop", Top.linear);
            Shader.SetGlobalVector("_KtoSkyHorizon", Horizon.linear);
            Shader.SetGlobalVector("_KtoSkyBottom", Bottom.linear);
            Shader.SetGlobalVector("_KtoSunDir", SunDir);
            Shader.SetGlobalVector("_KtoSunColor", SunColor.linear);
            Shader.SetGlobalVector("_KtoCloudColor", CloudColor.linear);
            Shader.SetGlobalVector("_KtoSkyA", new Vector4(SunSize, SunGlow, Clouds, Aurora));
            Shader.SetGlobalVector("_KtoSkyB", new Vector4(Grid, Rays, 0f, 0f));
            Shader.SetGlobalVector("_KtoGroundA", GroundA.linear);
            Shader.SetGlobalVector("_KtoGroundB", GroundB.linear);
            Shader.SetGlobalVector("_KtoGround", new Vector4(Wave, GroundGrid, 0f, 0f));
            // Light colors are premultiplied by their intensities here, but unlike in Light,
            // LightScale is not applied.
            Shader.SetGlobalVector("_KtoSunLight", LightSun.linear * Sun);
            Shader.SetGlobalVector("_KtoHemiSky", HemiSky.linear * Hemi);
            Shader.SetGlobalVector("_KtoHemiGround", HemiGround.linear * Hemi);
        }

        /// <summary>
        /// Configures the given light and Trilight ambient from the same values, each scaled by
        /// LightScale.
        /// </summary>
        public void Light(Light sun)
        {
            // The light gets the sRGB color unchanged. Its intensity is Sun times LightScale, so
            // era 1 gives 2.4 × 0.5305 ≈ 1.27.
            sun.color = LightSun;
            sun.intensity = Sun * LightScale;
            // LookRotation of the negated direction points the light's forward axis from the sun
            // toward the scene.
            sun.transform.rotation = Quaternion.LookRotation(-SunDirUnity);
            RenderSettings.ambientMode = AmbientMode.Trilight;
            // Ambient colors are scaled in linear space and converted back with gamma. The equator
            // color is the linear midpoint of the sky and ground colors.
            RenderSettings.ambientSkyColor = (HemiSky.linear * Hemi * LightScale).gamma;
            RenderSettings.ambientEquatorColor = (Color.Lerp(HemiSky.linear, HemiGround.linear, 0.5f) * Hemi * LightScale).gamma;
            RenderSettings.ambientGroundColor = (HemiGround.linear * Hemi * LightScale).gamma;
        }

        public void Water(Material m)
        {
            // _Fale receives whatever Waves.Normals returns.
            m.SetTexture("_Fale", Waves.Normals());
            // Eras without sea have no water colors of their own, so fixed fallback colors are
            // used instead of GroundA and GroundB.
            m.SetVector("_Deep", (Sea ? GroundA : Hex(0x123F5C)).linear);
            m.SetVector("_Shallow", (Sea ? GroundB : Hex(0x2F8FB0)).linear);
            // A zero Wave, as in eras 4 and 6, becomes 1 for _Calm, while era 5 passes its 0.15
            // through.
            m.SetFloat("_Calm", Wave > 0 ? Wave : 1f);
        }
    }
}
