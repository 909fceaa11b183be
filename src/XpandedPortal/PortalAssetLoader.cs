/*
 * Turns an asset name into a cached Texture2D or Sprite, returning null for an empty name, a
 * missing asset or undecodable data. LoadSprite builds on LoadTexture. LoadTexture looks for PNG
 * bytes in files beside the assembly, then under the BepInEx plugins folder, then among the
 * assembly's embedded resources, and decodes the first bytes it finds. Both caches are keyed by
 * name ignoring case. A failed lookup caches nothing, so each later call for that name searches
 * again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace XpandedPortal
{
    /// <summary>
    /// Image asset loader for the mod.
    /// Resolves PNG textures and sprites from:
    /// 1. Local disk files (next to plugin dll, in assets/ subdirectory)
    /// 2. Embedded assembly manifest resources (.dll internal assets)
    /// Returns null when nothing is found so calling code can use default icons.
    /// </summary>
    public static class PortalAssetLoader
    {
        /// <summary>
        /// Keys are names exactly as passed in, so "ui/icon" and "ui/icon.png" get separate entries
        /// even though both resolve to the same file.
        /// </summary>
        private static readonly Dictionary<string, Sprite> s_spriteCache = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Texture2D> s_textureCache = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);

        public static Sprite LoadSprite(string assetName)
        {
            if (string.IsNullOrEmpty(assetName)) return null;
            // The cached != null test catches Unity objects that were destroyed, because those
            // compare equal to null; such an entry is rebuilt and overwritten.
            if (s_spriteCache.TryGetValue(assetName, out Sprite cached) && cached != null) return cached;

            Texture2D tex = LoadTexture(assetName);
            if (tex == null) return null;

            // The sprite covers the whole texture, pivots at its centre and uses 100 pixels per
            // unit, so a 64x64 image is 0.64 units wide.
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = Path.GetFileNameWithoutExtension(assetName);

            s_spriteCache[assetName] = sprite;
            return sprite;
        }

        public static Texture2D LoadTexture(string assetName)
        {
            if (string.IsNullOrEmpty(assetName)) return null;
            if (s_textureCache.TryGetValue(assetName, out Texture2D cached) && cached != null) return cached;

            byte[] bytes = null;

            // Normalize asset path
            string normalized = assetName.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
            // "icons/portal" becomes icons, separator, portal.png; a name already ending in .png
            // in any case is kept as is.
            if (!normalized.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                normalized += ".png";

            // Attempt 1: Disk Loading (next to plugin dll location)
            try
            {
                string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
                // With no known assembly directory, both lookups beside the dll are skipped.
                if (!string.IsNullOrEmpty(dir))
                {
                    string assetPath = Path.Combine(dir, "assets", normalized);
                    // The assets subfolder is checked before the dll folder itself, so it wins
                    // when both hold the file.
                    if (File.Exists(assetPath))
                    {
                        bytes = File.ReadAllBytes(assetPath);
                    }
                    else
                    {
                        // Also check without 'assets/' prefix
                        string rootPath = Path.Combine(dir, normalized);
                        if (File.Exists(rootPath))
                        {
                            bytes = File.ReadAllBytes(rootPath);
                        }
                    }
                }

                // Attempt standard BepInEx plugin directory
                if (bytes == null && !string.IsNullOrEmpty(BepInEx.Paths.PluginPath))
                {
                    // This is tried only when neither dll-relative path matched, and it uses a
                    // fixed XpandedPortal/assets folder under the plugins directory.
                    string bepinexAssetPath = Path.Combine(BepInEx.Paths.PluginPath, "XpandedPortal", "assets", normalized);
                    if (File.Exists(bepinexAssetPath))
                    {
                        bytes = File.ReadAllBytes(bepinexAssetPath);
                    }
                }
            }
            catch (Exception ex)
            {
                // A read error skips the remaining disk paths but still falls through to the
                // embedded resources below.
                XpandedPortalPlugin.Log?.LogWarning($"[PortalAssetLoader] Error reading asset '{assetName}' from disk: {ex.Message}");
            }

            // Attempt 2: Assembly Manifest Resource Loading
            if (bytes == null)
            {
                try
                {
                    Assembly asm = Assembly.GetExecutingAssembly();
                    // Resource names use dots for folders, so "ui/icon.png" becomes "ui.icon"
                    // here; only a trailing .png is stripped, and the patterns below add it back.
                    string resName = assetName.Replace('/', '.').Replace('\\', '.');
                    if (resName.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                        resName = resName.Substring(0, resName.Length - 4);

                    // Exact names are tried in this order, so the assets-folder form is taken
                    // before the root form.
                    string[] possibleResources = new[]
                    {
                        $"XpandedPortal.assets.{resName}.png",
                        $"XpandedPortal.{resName}.png",
                        $"ValleRex.XpandedPortal.assets.{resName}.png",
                        $"ValleRex.XpandedPortal.{resName}.png"
                    };

                    foreach (var name in possibleResources)
                    {
                        using (Stream stream = asm.GetManifestResourceStream(name))
                        {
                            if (stream != null)
                            {
                                using (MemoryStream ms = new MemoryStream())
                                {
                                    stream.CopyTo(ms);
                                    bytes = ms.ToArray();
                                    // break leaves the foreach, and the using blocks still dispose
                                    // both streams.
                                    break;
                                }
                            }
                        }
                    }

                    // Search names iteratively if direct exact match fails
                    if (bytes == null)
                    {
                        // This fallback takes the first resource whose name ends with the dotted
                        // name plus .png, ignoring case. For "icon" that matches
                        // "...assets.icon.png" and also "...bigicon.png", and whichever comes
                        // first in the resource list wins.
                        foreach (var candidate in asm.GetManifestResourceNames())
                        {
                            if (candidate.EndsWith(resName + ".png", StringComparison.OrdinalIgnoreCase))
                            {
                                using (Stream stream = asm.GetManifestResourceStream(candidate))
                                {
                                    if (stream != null)
                                    {
                                        using (MemoryStream ms = new MemoryStream())
                                        {
                                            stream.CopyTo(ms);
                                            bytes = ms.ToArray();
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    XpandedPortalPlugin.Log?.LogWarning($"[PortalAssetLoader] Error reading embedded resource for '{assetName}': {ex.Message}");
                }
            }

            // An empty file or empty resource counts as not found.
            if (bytes == null || bytes.Length == 0)
            {
                XpandedPortalPlugin.Log?.LogWarning($"[PortalAssetLoader] Failed to locate asset '{assetName}'.");
                return null;
            }

            // LoadImage resizes the texture to the decoded image, so the 2x2 starting size does
            // not limit the result; mipmaps are off.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (tex.LoadImage(bytes))
            {
                tex.name = Path.GetFileNameWithoutExtension(assetName);
                tex.filterMode = FilterMode.Bilinear;
                // Clamp keeps samples at the border from wrapping around to the opposite edge.
                tex.wrapMode = TextureWrapMode.Clamp;
                s_textureCache[assetName] = tex;
                return tex;
            }

            // A decode failure is not cached, so the next call for this name repeats the whole
            // search; the texture made for it is destroyed.
            UnityEngine.Object.Destroy(tex);
            XpandedPortalPlugin.Log?.LogWarning($"[PortalAssetLoader] Texture2D.LoadImage failed for '{assetName}'.");
            return null;
        }
    }
}
