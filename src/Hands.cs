/*
 * Loads PNGs embedded in this assembly as "PickYourNumber.<name>.png" and caches each as a
 * point-filtered, clamped sprite with a centered pivot. Failures are logged and return null, and
 * null is never cached, so a later call tries again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace PickYourNumber
{
    // Art shipped inside the plugin as embedded PNGs, loaded once and kept
    static class Hands
    {
        public static Sprite Get(string name)
        {
            Sprite s;
            // A cached sprite whose Unity object was destroyed compares equal to null, so it falls
            // through and gets rebuilt.
            if (cache.TryGetValue(name, out s) && s != null) return s;
            try
            {
                using (Stream stream = typeof(Hands).Assembly.GetManifestResourceStream("PickYourNumber." + name + ".png"))
                {
                    if (stream == null) return null;
                    byte[] data = new byte[stream.Length];
                    int read = 0;
                    // Read may return fewer bytes than asked, so this loops until the buffer is
                    // full or the stream ends.
                    while (read < data.Length)
                    {
                        int got = stream.Read(data, read, data.Length - read);
                        if (got <= 0) break;
                        read += got;
                    }
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!ImageConversion.LoadImage(tex, data)) return null;
                    tex.filterMode = FilterMode.Point;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    // HideAndDontSave keeps the texture and sprite alive across unused-asset
                    // unloads, so cached entries stay valid.
                    tex.hideFlags = HideFlags.HideAndDontSave;
                    s = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
                    s.hideFlags = HideFlags.HideAndDontSave;
                    cache[name] = s;
                    return s;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Couldn't load hand art {name}: {e.Message}");
                return null;
            }
        }

        static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();
    }
}
