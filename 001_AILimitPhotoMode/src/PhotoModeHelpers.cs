using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace AILimitPhotoMode;

/// <summary>Small helpers shared by the photo mode files.</summary>
internal static class PhotoModeHelpers
{
    /// <summary>
    /// False for null and for an object the game has destroyed; Unity's == treats a destroyed object as null.
    /// </summary>
    public static bool Alive(UnityEngine.Object o) => o != null && !o.WasCollected;

    /// <summary>The items of an Il2Cpp array, skipping nulls; a null array gives nothing.</summary>
    public static IEnumerable<T> Each<T>(Il2CppArrayBase<T> items)
    {
        if (items == null)
        {
            yield break;
        }
        for (var i = 0; i < items.Length; i++)
        {
            var item = items[i];
            if (item != null)
            {
                yield return item;
            }
        }
    }

    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;

    /// <summary>A 24-bit 0xRRGGBB value with the alpha given.</summary>
    public static Color Rgb(uint rgb, float alpha) =>
        new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, alpha);

    public static Color Color(float r, float g, float b, float a) => new Color(r, g, b, a);

    public static Rect Rect(float x, float y, float w, float h) => new Rect(x, y, w, h);

    /// <summary>Keys are read only while the game window has focus.</summary>
    public static bool GameHasFocus()
    {
        try
        {
            return Application.isFocused;
        }
        catch
        {
            return false;
        }
    }
}
