/*
 * Gives certain trader characters a per-character outfit tint by swapping the materials that use
 * the shared outfit texture for tinted copies. A Harmony postfix on Trader.Start hands the nearest
 * ZNetView object to Apply, which looks up its prefab name in the dye table and replaces each
 * matching renderer material. Dye builds each tinted texture once per source texture and hex, and
 * Apply caches tinted materials per original material and hex. Both caches are shared by every
 * trader. Clear destroys everything cached, but renderers still holding those materials are not
 * reassigned.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace MadTraders
{
    internal static class TraderOutfits
    {
        /// <summary>
        /// Keys are prefab names compared ordinally; values are six-digit RGB hex without the '#',
        /// which Apply adds before parsing.
        /// </summary>
        private static readonly Dictionary<string, string> Dyes = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "MWL_BlackForestBlacksmith1_Vendor", "B96539" },
            { "MWL_BlackForestBlacksmith2_Vendor", "BA913E" },
            { "MWL_MountainsBlacksmith1_Vendor", "9AB5CF" },
            { "MWL_MistlandsBlacksmith1_Vendor", "8458B2" },
            { "MWL_PlainsCamp1_Vendor", "575331" },
            { "MWL_PlainsTavern1_Vendor", "923B50" },
            { "MWL_OceanTavern1_Vendor", "287D80" },
            { "MWL_MeadowsTrainer1_Trainer", "52834C" },
            { "MWL_SwampTrainer1_Trainer", "873D3A" },
            { "MWL_PlainsTrainer1_Trainer", "C3A35C" },
            { "MWL_MistTrainer1_Trainer", "6550A0" },
            { "ML_Torsten", "5B6E86" }
        };
        /// <summary>
        /// Keyed "materialInstanceId:hex"; holds the copies Apply creates until Clear destroys
        /// them.
        /// </summary>
        private static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();
        /// <summary>
        /// Keyed "textureInstanceId:hex", so two prefabs with the same hex and source texture share
        /// one tinted texture.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();

        [HarmonyPatch(typeof(Trader), "Start")]
        private static class TraderReady
        {
            [HarmonyPostfix]
            private static void Postfix(Trader __instance)
            {
                // GetComponentInParent also checks the trader's own object, so the networked root
                // is used for both the prefab-name lookup and the renderer search.
                ZNetView view = __instance.GetComponentInParent<ZNetView>();
                if (view)
                {
                    Apply(view.gameObject);
                }
            }
        }

        internal static void Apply(GameObject root)
        {
            // When ZNet.instance is null, the dedicated check is skipped and the tint is still
            // applied.
            if (!root || ZNet.instance && ZNet.instance.IsDedicated())
            {
                return;
            }
            string prefab = Utils.GetPrefabName(root);
            if (!Dyes.TryGetValue(prefab, out string hex))
            {
                return;
            }
            ColorUtility.TryParseHtmlString("#" + hex, out Color dye);
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // Slots are edited in this array and written back only if one changed, so
                // untouched renderers keep their assignment.
                Material[] materials = renderer.sharedMaterials;
                bool changed = false;
                for (int slot = 0; slot < materials.Length; slot++)
                {
                    Material original = materials[slot];
                    // The name prefix marks copies made below, so calling Apply again on the same
                    // object does not dye a dyed copy.
                    if (!original || original.name.StartsWith("MadTraders_Outfit_", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    Texture2D source = original.mainTexture as Texture2D;
                    if (!source || !source.name.StartsWith("Haldor_d", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // For example, material instance 1234 with "B96539" gives "1234:B96539".
                    string materialKey = original.GetInstanceID() + ":" + hex;
                    if (!Materials.TryGetValue(materialKey, out Material dyed))
                    {
                        string textureKey = source.GetInstanceID() + ":" + hex;
                        if (!Textures.TryGetValue(textureKey, out Texture2D replacement))
                        {
                            replacement = Dye(source, dye, hex);
                            Textures.Add(textureKey, replacement);
                        }
                        // The copy keeps the shader and every property of the original; only its
                        // main texture is replaced.
                        dyed = new Material(original)
                        {
                            name = "MadTraders_Outfit_" + prefab
                        };
                        dyed.mainTexture = replacement;
                        Materials.Add(materialKey, dyed);
                    }
                    materials[slot] = dyed;
                    changed = true;
                }
                if (changed)
                {
                    renderer.sharedMaterials = materials;
                }
            }
        }

        /// <summary>
        /// Returns a new texture the caller owns. Blitting into a temporary sRGB render texture and
        /// reading it back gives CPU access to the pixels even if the source isn't readable.
        /// </summary>
        private static Texture2D Dye(Texture2D source, Color dye, string hex)
        {
            RenderTexture previous = RenderTexture.active;
            RenderTexture target = RenderTexture.GetTemporary(
                source.width,
                source.height,
                0,
                RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.sRGB);
            var texture = new Texture2D(source.width, source.height, TextureFormat.RGBA32, true)
            {
                name = "MadTraders_Cloth_" + hex,
                filterMode = source.filterMode,
                wrapMode = source.wrapMode,
                anisoLevel = source.anisoLevel
            };
            try
            {
                Graphics.Blit(source, target);
                RenderTexture.active = target;
                texture.ReadPixels(new Rect(0f, 0f, source.width, source.height), 0, 0);
                Color[] pixels = texture.GetPixels();
                for (int y = 0; y < source.height; y++)
                {
                    for (int x = 0; x < source.width; x++)
                    {
                        // GetPixels is row-major starting at the bottom row, matching y here.
                        int i = y * source.width + x;
                        Color pixel = pixels[i];
                        Color.RGBToHSV(pixel, out float _, out float saturation, out float value);
                        // Maps the pixel onto a 128x128 grid, with t counted from the top. For
                        // example, on a 1024x1024 texture, x=300 and y=100 give s=37 and t=115,
                        // which falls in the first cloth rectangle.
                        int s = x * 128 / source.width;
                        int t = 127 - y * 128 / source.height;
                        bool cloth = (t >= 85 && s < 60)
                            || (t >= 106 && s >= 60 && s < 104)
                            || (t >= 99 && t < 106 && s >= 61 && s < 73)
                            || (t >= 70 && t < 95 && s >= 82 && s < 104)
                            || (t >= 61 && s >= 108);
                        // Only greyish cloth pixels are recoloured; saturated details inside those
                        // regions keep their colour.
                        if (cloth && saturation < .4f)
                        {
                            // Brightness becomes a multiplier on the dye. For example, value 0.15
                            // gives 0.5, so a red of 0.725 becomes about 0.36; value 0.6 would
                            // give 2 but is clamped to 1.35. The hue is dropped and the alpha is
                            // kept.
                            float shade = Mathf.Clamp(value / .3f, .12f, 1.35f);
                            pixels[i] = new Color(dye.r * shade, dye.g * shade, dye.b * shade, pixel.a);
                        }
                    }
                }
                texture.SetPixels(pixels);
                // Rebuilds the mipmaps and marks the texture no longer readable, releasing its
                // CPU-side pixel copy.
                texture.Apply(true, true);
                return texture;
            }
            catch
            {
                // Destroys the half-built texture before rethrowing; finally still restores the
                // previous active target and releases the temporary one.
                UnityEngine.Object.Destroy(texture);
                throw;
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
            }
        }

        /// <summary>
        /// Destroys every cached material and texture and empties both caches, so later Apply calls
        /// build fresh copies.
        /// </summary>
        internal static void Clear()
        {
            foreach (Material material in Materials.Values)
            {
                UnityEngine.Object.Destroy(material);
            }
            foreach (Texture2D texture in Textures.Values)
            {
                UnityEngine.Object.Destroy(texture);
            }
            Materials.Clear();
            Textures.Clear();
        }
    }
}
