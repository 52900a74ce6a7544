using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Hafvisir;

// Recolours icons and models into a chosen hue: texture pixels are rewritten on a CPU-side copy, and material colours, lights and particles are moved to the same hue.
internal static class Recolor
{
    // Reading texture data back needs a real graphics device; with the null device there is nothing to read from.
    public static bool Possible => SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;

    // A copy of an icon in the hue, or the icon itself when it cannot be recoloured.
    public static Sprite Icon(Sprite source, Color tint)
    {
        if (source == null || !Possible)
        {
            return source;
        }
        Rect rect = source.textureRect;
        Texture2D read = Read(source.texture, rect, (int)rect.width, (int)rect.height, false);
        if (read == null)
        {
            return source;
        }
        Shift(read, tint);
        return Sprite.Create(read, new Rect(0f, 0f, read.width, read.height), new Vector2(0.5f, 0.5f), source.pixelsPerUnit);
    }

    // A model in the colour: every material is copied and recoloured, every light moves onto the hue, and every particle system is dyed it.
    public static void Model(GameObject root, Color tint)
    {
        if (!Possible)
        {
            return;
        }
        Color.RGBToHSV(tint, out float hue, out float saturation, out _);
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            // Particle renderers are coloured through their particle systems below.
            if (renderer is ParticleSystemRenderer)
            {
                continue;
            }
            Material[] materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                if (materials[i] == null)
                {
                    continue;
                }
                // A copy keeps the shared material used elsewhere untouched.
                Material copy = new Material(materials[i]);
                Texture texture = copy.HasProperty("_MainTex") ? copy.GetTexture("_MainTex") : null;
                if (texture != null)
                {
                    copy.SetTexture("_MainTex", Whole(texture, tint));
                }
                if (copy.HasProperty("_Color"))
                {
                    copy.SetColor("_Color", Rehue(copy.GetColor("_Color"), hue, saturation));
                }
                if (copy.HasProperty("_EmissionColor"))
                {
                    copy.SetColor("_EmissionColor", Rehue(copy.GetColor("_EmissionColor"), hue, saturation));
                }
                materials[i] = copy;
            }
            // The materials array is a copy and takes effect only when assigned back.
            renderer.sharedMaterials = materials;
        }
        foreach (Light lamp in root.GetComponentsInChildren<Light>(true))
        {
            lamp.color = Rehue(lamp.color, hue, saturation);
        }
        foreach (ParticleSystem particles in root.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = particles.main;
            main.startColor = Rehue(main.startColor.color, hue, saturation);
        }
    }

    // Each source texture is worked over once for each tint however many materials and renderers share it.
    private static readonly Dictionary<(Texture, Color), Texture2D> Done = new();

    private static Texture2D Whole(Texture source, Color tint)
    {
        // A cached texture that Unity has since destroyed compares equal to null and is made
        // again.
        if (Done.TryGetValue((source, tint), out Texture2D done) && done != null)
        {
            return done;
        }
        // Each side is capped at 512 on its own, so a 2048×1024 texture is squeezed to 512×512.
        int width = Mathf.Min(source.width, 512);
        int height = Mathf.Min(source.height, 512);
        Texture2D read = Read(source, new Rect(0f, 0f, source.width, source.height), width, height, true);
        if (read == null)
        {
            return source as Texture2D;
        }
        Shift(read, tint);
        // Tiling textures keep repeating as before.
        read.wrapMode = source.wrapMode;
        Done[(source, tint)] = read;
        return read;
    }

    // The part of a texture asked for, copied through a temporary render texture into a CPU-side texture of the size wanted.
    private static Texture2D Read(Texture source, Rect part, int width, int height, bool mips)
    {
        // An sRGB target lets colours come back without a gamma shift.
        RenderTexture copy = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        RenderTexture previous = RenderTexture.active;
        try
        {
            // The sprite's rect is turned into UV scale and offset; in a 1024-wide atlas, a rect
            // at x 256 and 128 wide gives offset 0.25 and scale 0.125.
            Vector2 scale = new(part.width / source.width, part.height / source.height);
            Vector2 offset = new(part.x / source.width, part.y / source.height);
            Graphics.Blit(source, copy, scale, offset);
            // ReadPixels reads from the active render texture, so it must be set first.
            RenderTexture.active = copy;
            var read = new Texture2D(width, height, TextureFormat.RGBA32, mips);
            read.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
            read.Apply(mips);
            return read;
        }
        catch (Exception error)
        {
            Plugin.Log.LogWarning($"Could not recolour {source.name}: {error.Message}");
            return null;
        }
        finally
        {
            // The previous target is put back and the temporary released even when reading fails.
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(copy);
        }
    }

    // Moves every visible pixel of a texture to the hue, keeping its brightness and alpha.
    private static void Shift(Texture2D texture, Color tint)
    {
        Color.RGBToHSV(tint, out float hue, out float saturation, out _);
        Color32[] pixels = texture.GetPixels32();
        for (int i = 0; i < pixels.Length; i++)
        {
            // Fully transparent pixels are left as they were.
            if (pixels[i].a == 0)
            {
                continue;
            }
            Color colour = Rehue(pixels[i], hue, saturation);
            colour.a = pixels[i].a / 255f;
            pixels[i] = colour;
        }
        texture.SetPixels32(pixels);
        // Mipmaps are rebuilt only for textures that have them; icons are read without.
        texture.Apply(texture.mipmapCount > 1);
    }

    // A colour is moved to the hue; its saturation is scaled by its own saturation, and its brightness and alpha stay where they were.
    private static Color Rehue(Color colour, float hue, float saturation)
    {
        Color.RGBToHSV(colour, out _, out float own, out float value);
        // A grey source keeps 55% of the tint's saturation and a fully saturated one keeps all of
        // it; a tint saturation of 0.8 gives 0.44 and 0.8. With hdr on, a value above 1, as in
        // emission, is not clamped.
        Color moved = Color.HSVToRGB(hue, Mathf.Clamp01(saturation * (0.55f + 0.45f * own)), value, true);
        moved.a = colour.a;
        return moved;
    }
}
