/*
 * Keeps two player graphics settings, animation and shadows, cached in nullable fields and saved
 * to PlayerPrefs on each set. Also keeps a clock that advances only while animation is on. Setting
 * Shadows immediately applies the mode to directional lights named Słońce.
 */
using UnityEngine;

namespace KeelToOrbit {

public static class Gfx {
    const string KeyAnim = "kto_anim", KeyShadows = "kto_shadows";
    static bool? anim, shadows;

    public static bool Anim { get => anim ??= PlayerPrefs.GetInt(KeyAnim, 1) == 1;
                              set { anim = value; PlayerPrefs.SetInt(KeyAnim, value ? 1 : 0); PlayerPrefs.Save(); } }

    public static bool Shadows {
        // Shadows default to off on mobile or on four or fewer cores, until the player saves a
        // choice.
        get => shadows ??= PlayerPrefs.GetInt(KeyShadows, LowEnd ? 0 : 1) == 1;
        set { shadows = value; PlayerPrefs.SetInt(KeyShadows, value ? 1 : 0); PlayerPrefs.Save(); ApplyShadows(); }
    }
    static bool LowEnd => Application.isMobilePlatform || SystemInfo.processorCount <= 4;

    public static float Time { get; private set; }
    public static void Tick() { if (Anim) Time += UnityEngine.Time.deltaTime; }

    public static void ApplyShadows() {
        foreach (var l in Object.FindObjectsByType<Light>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (l.type == LightType.Directional && l.name == "Słońce")
                l.shadows = Shadows ? LightShadows.Soft : LightShadows.None;
    }
    public static LightShadows SunShadows => Shadows ? LightShadows.Soft : LightShadows.None;
}
}
