/*
 * Resolves a hero's portrait texture, preferring an image file under an ExternalData folder beside
 * the data folder and falling back to a Resources asset named by the hero's portrait key. Decoded
 * files are kept in a shared cache keyed by full path. Files that are absent or undecodable go
 * into a separate miss set so the disk is not probed for them again. ClearCache destroys the
 * cached textures and empties both sets, after which every path is tried afresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>运行时加载工程 ExternalData 下的头像文件，避免必须先写死进 Resources。</summary>
    public static class ExternalHeroPortraitLoader
    {
        /// <summary>
        /// Decoded textures keyed by full path, case-insensitively, so the same file named with
        /// differing case shares one entry.
        /// </summary>
        static readonly Dictionary<string, Texture2D> Cache = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Full paths that failed to load; until ClearCache they return null without touching the
        /// disk, even if the file appears later.
        /// </summary>
        static readonly HashSet<string> Missing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static string ExternalDataRoot
        {
            get
            {
                // Uses the parent of the data folder, e.g. "/game/Assets" gives
                // "/game/ExternalData"; with no parent the folder goes inside the data path
                // itself.
                return Path.Combine(Directory.GetParent(Application.dataPath)?.FullName ?? Application.dataPath, "ExternalData");
            }
        }

        public static Texture2D Load(HeroDataRecord hero)
        {
            if (hero == null)
            {
                return null;
            }

            // The external file wins over the Resources key, so when both are set and the file
            // loads, the external image is shown.
            Texture2D external = LoadExternal(hero.externalPortraitFile);
            if (external != null)
            {
                return external;
            }

            if (!string.IsNullOrWhiteSpace(hero.portraitKey))
            {
                return Resources.Load<Texture2D>(hero.portraitKey);
            }

            return null;
        }

        public static string GetAbsolutePath(HeroDataRecord hero)
        {
            if (hero == null || string.IsNullOrWhiteSpace(hero.externalPortraitFile))
            {
                return string.Empty;
            }

            // Both slash kinds become the platform separator, so "heroes/a.png" and "heroes\a.png"
            // resolve alike; this only resolves the path, without loading it or checking the root.
            string normalized = hero.externalPortraitFile.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
            return Path.GetFullPath(Path.Combine(ExternalDataRoot, normalized));
        }

        static Texture2D LoadExternal(string relativeFile)
        {
            if (string.IsNullOrWhiteSpace(relativeFile))
            {
                return null;
            }

            var normalized = relativeFile.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
            string path;
            try
            {
                // A name such as "../x.png" resolves above the root, fails the prefix test and
                // yields null, as do names that make path resolution throw; neither is added to
                // the miss set.
                path = Path.GetFullPath(Path.Combine(ExternalDataRoot, normalized));
                string rootFull = Path.GetFullPath(ExternalDataRoot);
                // Appending the separator keeps a sibling folder like "ExternalDataOld" from
                // matching the prefix.
                if (!path.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
            }
            catch
            {
                return null;
            }

            Texture2D cached;
            // Unity reports destroyed textures as null, so an entry destroyed elsewhere is
            // reloaded rather than returned.
            if (Cache.TryGetValue(path, out cached) && cached != null)
            {
                return cached;
            }

            if (Missing.Contains(path))
            {
                return null;
            }

            if (!File.Exists(path))
            {
                Missing.Add(path);
                return null;
            }

            try
            {
                byte[] data = File.ReadAllBytes(path);
                // The 2x2 size is a placeholder; a successful image load resizes the texture to
                // the file's dimensions.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    name = "ExternalHeroAvatar_" + Path.GetFileNameWithoutExtension(path),
                    hideFlags = HideFlags.DontSave
                };
                if (!TryLoadImage(tex, data))
                {
                    UnityEngine.Object.Destroy(tex);
                    Missing.Add(path);
                    return null;
                }

                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                Cache[path] = tex;
                return tex;
            }
            catch
            {
                Missing.Add(path);
                return null;
            }
        }

        static bool TryLoadImage(Texture2D texture, byte[] bytes)
        {
            if (texture == null || bytes == null || bytes.Length == 0)
            {
                return false;
            }

            try
            {
                // The decoder is looked up by name, so if the image conversion module or its
                // three-argument LoadImage is absent, decoding reports false and the path is
                // marked missing.
                var conversionType = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule", false);
                if (conversionType == null)
                {
                    return false;
                }

                var method = conversionType.GetMethod("LoadImage", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) }, null);
                if (method == null)
                {
                    return false;
                }

                var result = method.Invoke(null, new object[] { texture, bytes, false });
                return result is bool && (bool)result;
            }
            catch
            {
                return false;
            }
        }

        public static void ClearCache()
        {
            // Only cached external textures are destroyed; textures returned by Resources.Load are
            // never stored here.
            foreach (var tex in Cache.Values)
            {
                if (tex != null)
                {
                    UnityEngine.Object.Destroy(tex);
                }
            }

            Cache.Clear();
            Missing.Clear();
        }
    }
}
