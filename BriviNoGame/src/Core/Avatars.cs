/*
 * Turns a profile-photo URL into a 160-pixel round texture handed to a callback. Get resolves
 * relative paths through Endpoints.WebPage and rejects anything that is not HTTPS on the one
 * allowed host. It then answers from Cache, joins an in-flight request in Waiting, or starts a
 * download on the thread pool. The result comes back through App.Post, so Finish decodes, caches
 * and answers every waiter on the main thread.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace BriviNo.Game.Core;

/// <summary>
/// Member photos for profile cards: a circle with a soft edge. Images come from the
/// game's own site only, are kept at a fixed small size and cached in memory.
/// </summary>
public static class Avatars
{
    const int Size = 160;

    /// <summary>
    /// Also holds null for a failed image, so later calls for that URL get null at once.
    /// </summary>
    static readonly Dictionary<string, Texture2D> Cache = new();
    /// <summary>
    /// Callbacks waiting on the one in-flight download per URL; a key exists only from the first
    /// request until Finish.
    /// </summary>
    static readonly Dictionary<string, List<Action<Texture2D>>> Waiting = new();
    static readonly System.Net.Http.HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };

    /// <summary>Calls done with the circle texture, or null when there is no usable image.</summary>
    public static void Get(string url, Action<Texture2D> done)
    {
        if (string.IsNullOrWhiteSpace(url)) { done(null); return; }
        string full = url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? url : Endpoints.WebPage(url);
        // Never fetch from arbitrary hosts.
        if (!Uri.TryCreate(full, UriKind.Absolute, out Uri uri) || uri.Scheme != Uri.UriSchemeHttps
            || !uri.Host.Equals("site.example", StringComparison.OrdinalIgnoreCase)) { done(null); return; }

        if (Cache.TryGetValue(full, out Texture2D t)) { done(t); return; }
        if (Waiting.TryGetValue(full, out List<Action<Texture2D>> waits)) { waits.Add(done); return; }
        // Only the first caller for a URL starts a download; later callers are appended to this
        // list above.
        Waiting[full] = new List<Action<Texture2D>> { done };

        _ = Task.Run(async () =>
        {
            byte[] bytes = null;
            try
            {
                using HttpResponseMessage res = await Http.GetAsync(full);
                // A body whose declared length is 2,000,000 bytes or more is not read, leaving
                // bytes null.
                if (res.IsSuccessStatusCode && (res.Content.Headers.ContentLength ?? 0) < 2_000_000)
                    bytes = await res.Content.ReadAsByteArrayAsync();
            }
            catch (Exception e) { GD.Print($"Avatar {full}: {e.Message}"); }
            // Posted even after a failure, so waiters are always answered, with null when bytes is
            // null.
            App.Post(() => Finish(full, bytes));
        });
    }

    private static void Finish(string url, byte[] bytes)
    {
        Texture2D tex = null;
        // Requiring more than 12 bytes ensures the header bytes that Round inspects exist.
        if (bytes is { Length: > 12 }) tex = Round(bytes);
        Cache[url] = tex;
        if (Waiting.Remove(url, out List<Action<Texture2D>> waits)) foreach (Action<Texture2D> w in waits) w(tex);
    }

    static ImageTexture Round(byte[] b)
    {
        var img = new Image();
        // The first byte, plus byte 8 for WebP, picks the loader; any other start counts as
        // unrecognized and yields null.
        Error e = b[0] == 0x89 ? img.LoadPngFromBuffer(b) :
                  b[0] == 0xFF ? img.LoadJpgFromBuffer(b) :
                  b[0] == 0x52 && b[8] == 0x57 ? img.LoadWebpFromBuffer(b) : Error.FileUnrecognized;
        if (e != Error.Ok || img.IsEmpty()) return null;

        int s = Math.Min(img.GetWidth(), img.GetHeight());
        // Center-crops to a square: a 300×200 image gives s = 200 and a region starting at x 50, y
        // 0.
        img = img.GetRegion(new Rect2I((img.GetWidth() - s) / 2, (img.GetHeight() - s) / 2, s, s));
        img.Resize(Size, Size, Image.Interpolation.Lanczos);
        img.Convert(Image.Format.Rgba8);

        float r = Size / 2f;
        for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
            {
                float d = new Vector2(x + 0.5f - r, y + 0.5f - r).Length();
                // Only the outer ring is touched. With r = 80, a pixel center at d = 79 keeps (80
                // − 79) / 1.5 ≈ 0.67 of its alpha, and anything at 80 or beyond becomes
                // transparent.
                if (d > r - 1.5f)
                {
                    Color c = img.GetPixel(x, y);
                    c.A *= Mathf.Clamp(r - d, 0, 1.5f) / 1.5f;
                    img.SetPixel(x, y, c);
                }
            }
        return ImageTexture.CreateFromImage(img);
    }
}
