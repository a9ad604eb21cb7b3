// Stand-in for the Godot engine: Image (pixels held in memory as RGBA8; drawing, resizing, regions, PNG and JPEG
// writing done for real; no decoders, so loading from encoded bytes leaves the image empty) and ImageTexture
// (holds a copy of the image it was made from).
using System.Buffers.Binary;
using System.IO.Compression;

namespace Godot;

public partial class Image : Resource
{
    public enum Format : long
    {
        L8, La8, R8, Rg8, Rgb8, Rgba8, Rgba4444, Rgb565, Rf, Rgf, Rgbf, Rgbaf, Rh, Rgh, Rgbh, Rgbah, Rgbe9995,
        Dxt1, Dxt3, Dxt5, RgtcR, RgtcRg, BptcRgba, BptcRgbf, BptcRgbfu, Etc, Etc2R11, Etc2R11S, Etc2Rg11, Etc2Rg11S,
        Etc2Rgb8, Etc2Rgba8, Etc2Rgb8A1, Etc2RaAsRg, Dxt5RaAsRg, Astc4X4, Astc4X4Hdr, Astc8X8, Astc8X8Hdr, Max,
    }

    public enum Interpolation : long { Nearest, Bilinear, Cubic, Trilinear, Lanczos }

    int _width, _height;
    byte[] _rgba = [];
    Format _format = Format.Rgba8;
    bool _mipmaps;

    /// <summary>
    /// Any format is accepted here, but the buffer is always four RGBA8 bytes per pixel. Godot
    /// sizes the data for the given format and mipmaps.
    /// </summary>
    public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format)
        => new() { _width = width, _height = height, _rgba = new byte[width * height * 4], _format = format, _mipmaps = useMipmaps };

    public static Image Create(int width, int height, bool useMipmaps, Format format) => CreateEmpty(width, height, useMipmaps, format);

    /// <summary>From raw pixel bytes in L8, La8, R8, Rg8, Rgb8 or Rgba8 (mipmap levels after the first are ignored).</summary>
    public static Image CreateFromData(int width, int height, bool useMipmaps, Format format, byte[] data)
    {
        var img = CreateEmpty(width, height, useMipmaps, format);
        int ch = Channels(format), n = width * height;
        if (data.Length < n * ch) throw new ArgumentException($"Expected at least {n * ch} bytes of {format} data, got {data.Length}.");
        if (format == Format.Rgba8) { Buffer.BlockCopy(data, 0, img._rgba, 0, n * 4); return img; }
        for (int i = 0; i < n; i++)
        {
            int s = i * ch, d = i * 4;
            switch (format)
            {
                case Format.L8: img._rgba[d] = img._rgba[d + 1] = img._rgba[d + 2] = data[s]; img._rgba[d + 3] = 255; break;
                case Format.La8: img._rgba[d] = img._rgba[d + 1] = img._rgba[d + 2] = data[s]; img._rgba[d + 3] = data[s + 1]; break;
                case Format.R8: img._rgba[d] = data[s]; img._rgba[d + 3] = 255; break;
                case Format.Rg8: img._rgba[d] = data[s]; img._rgba[d + 1] = data[s + 1]; img._rgba[d + 3] = 255; break;
                default: img._rgba[d] = data[s]; img._rgba[d + 1] = data[s + 1]; img._rgba[d + 2] = data[s + 2]; img._rgba[d + 3] = 255; break;
            }
        }
        return img;
    }

    static int Channels(Format f) => f switch
    {
        Format.L8 or Format.R8 => 1,
        Format.La8 or Format.Rg8 => 2,
        Format.Rgb8 => 3,
        Format.Rgba8 => 4,
        _ => throw new NotSupportedException($"Stand-in Image holds 8-bit formats only, not {f}."),
    };

    /// <summary>Null when the file is missing; an existing file gives an empty image (no decoders here).</summary>
    public static Image? LoadFromFile(string path)
    {
        var file = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(file)) { GD.PushError($"Can't open file: {path}"); return null; }
        return new Image();
    }

    public Error LoadPngFromBuffer(byte[] buffer) => Undecoded();
    public Error LoadJpgFromBuffer(byte[] buffer) => Undecoded();
    public Error LoadWebpFromBuffer(byte[] buffer) => Undecoded();

    /// <summary>
    /// Each buffer loader clears the image and returns Unavailable, whatever the bytes hold. Godot
    /// decodes valid data into the image and returns Ok.
    /// </summary>
    Error Undecoded()
    {
        _width = _height = 0;
        _rgba = [];
        return Error.Unavailable;
    }

    public int GetWidth() => _width;
    public int GetHeight() => _height;
    public Vector2I GetSize() => new(_width, _height);
    public Format GetFormat() => _format;
    public bool IsEmpty() => _width == 0 || _height == 0;
    /// <summary>
    /// This returns false even when the format tag is a compressed one such as Dxt1, which
    /// CreateEmpty or Convert can set. Godot returns true for those formats.
    /// </summary>
    public bool IsCompressed() => false;
    public bool HasMipmaps() => _mipmaps;
    public Error Decompress() => Error.Ok;
    /// <summary>
    /// Only the format tag changes, and the pixels stay RGBA8. Godot converts the pixel data to the
    /// new format.
    /// </summary>
    public void Convert(Format format) => _format = format;

    /// <summary>Marks the image as having mipmaps (only the full-size level is held).</summary>
    public Error GenerateMipmaps(bool renormalize = false)
    {
        _mipmaps = true;
        return Error.Ok;
    }

    /// <summary>The bytes in RGBA8 (the only layout held).</summary>
    public byte[] GetData() => (byte[])_rgba.Clone();

    public Color GetPixel(int x, int y)
    {
        int i = Index(x, y);
        return new Color(_rgba[i] / 255f, _rgba[i + 1] / 255f, _rgba[i + 2] / 255f, _rgba[i + 3] / 255f);
    }

    public Color GetPixelv(Vector2I point) => GetPixel(point.X, point.Y);

    public void SetPixel(int x, int y, Color color)
    {
        int i = Index(x, y);
        _rgba[i] = (byte)color.R8; _rgba[i + 1] = (byte)color.G8; _rgba[i + 2] = (byte)color.B8; _rgba[i + 3] = (byte)color.A8;
    }

    public void SetPixelv(Vector2I point, Color color) => SetPixel(point.X, point.Y, color);

    int Index(int x, int y)
    {
        // Coordinates outside the image throw here. Godot reports an error instead: GetPixel
        // returns a default Color, and SetPixel leaves the image as it was.
        if ((uint)x >= (uint)_width || (uint)y >= (uint)_height)
            throw new ArgumentOutOfRangeException(nameof(x), $"Pixel ({x}, {y}) outside a {_width}×{_height} image.");
        return (y * _width + x) * 4;
    }

    public void Fill(Color color)
    {
        for (int y = 0; y < _height; y++)
            for (int x = 0; x < _width; x++) SetPixel(x, y, color);
    }

    /// <summary>A new image with the pixels of <paramref name="region"/> (clipped to this image).</summary>
    public Image GetRegion(Rect2I region)
    {
        int x0 = Math.Max(0, region.Position.X), y0 = Math.Max(0, region.Position.Y);
        int x1 = Math.Min(_width, region.Position.X + region.Size.X), y1 = Math.Min(_height, region.Position.Y + region.Size.Y);
        var img = CreateEmpty(Math.Max(0, x1 - x0), Math.Max(0, y1 - y0), false, _format);
        for (int y = y0; y < y1; y++)
            Buffer.BlockCopy(_rgba, (y * _width + x0) * 4, img._rgba, ((y - y0) * img._width) * 4, img._width * 4);
        return img;
    }

    /// <summary>Resamples to the new size: nearest for Nearest, bilinear for every smoother mode.</summary>
    public void Resize(int width, int height, Interpolation interpolation = Interpolation.Bilinear)
    {
        // A width or height of zero or less throws here. Godot reports an error and leaves the
        // image unchanged.
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        var dst = new byte[width * height * 4];
        if (!IsEmpty())
        {
            float sx = (float)_width / width, sy = (float)_height / height;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int d = (y * width + x) * 4;
                    float fx = (x + 0.5f) * sx - 0.5f, fy = (y + 0.5f) * sy - 0.5f;
                    if (interpolation == Interpolation.Nearest)
                    {
                        int s = (Math.Clamp((int)MathF.Round(fx), 0, _width - 1) + Math.Clamp((int)MathF.Round(fy), 0, _height - 1) * _width) * 4;
                        Buffer.BlockCopy(_rgba, s, dst, d, 4);
                        continue;
                    }
                    int ix = (int)MathF.Floor(fx), iy = (int)MathF.Floor(fy);
                    float tx = fx - ix, ty = fy - iy;
                    int xa = Math.Clamp(ix, 0, _width - 1), xb = Math.Clamp(ix + 1, 0, _width - 1);
                    int ya = Math.Clamp(iy, 0, _height - 1), yb = Math.Clamp(iy + 1, 0, _height - 1);
                    for (int c = 0; c < 4; c++)
                    {
                        float top = _rgba[(ya * _width + xa) * 4 + c] * (1 - tx) + _rgba[(ya * _width + xb) * 4 + c] * tx;
                        float bottom = _rgba[(yb * _width + xa) * 4 + c] * (1 - tx) + _rgba[(yb * _width + xb) * 4 + c] * tx;
                        dst[d + c] = (byte)Math.Clamp((int)MathF.Round(top * (1 - ty) + bottom * ty), 0, 255);
                    }
                }
        }
        _width = width; _height = height; _rgba = dst;
    }

    /// <summary>Writes an RGBA 8-bit PNG of the held pixels.</summary>
    public Error SavePng(string path)
    {
        if (IsEmpty()) return Error.InvalidData;
        try
        {
            File.WriteAllBytes(ProjectSettings.GlobalizePath(path), SavePngToBuffer());
            return Error.Ok;
        }
        catch (Exception) { return Error.FileCantWrite; }
    }

    public byte[] SavePngToBuffer()
    {
        var raw = new byte[_height * (_width * 4 + 1)];
        for (int y = 0; y < _height; y++)   // filter type 0 (None) on every row
            Buffer.BlockCopy(_rgba, y * _width * 4, raw, y * (_width * 4 + 1) + 1, _width * 4);
        byte[] idat;
        using (var ms = new MemoryStream())
        {
            using (var z = new ZLibStream(ms, CompressionLevel.Optimal, true)) z.Write(raw);
            idat = ms.ToArray();
        }
        var ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr, _width);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), _height);
        ihdr[8] = 8;   // bit depth
        ihdr[9] = 6;   // color type RGBA
        using var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        Chunk(png, "IHDR", ihdr);
        Chunk(png, "IDAT", idat);
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    /// <summary>Writes a baseline JPEG of the held pixels (alpha dropped), encoded by the Sdcb.SimdCodecs.Jpeg package.</summary>
    public Error SaveJpg(string path, float quality = 0.75f)
    {
        if (IsEmpty()) return Error.InvalidData;
        try
        {
            var options = new Sdcb.SimdCodecs.Jpeg.JpegEncodeOptions { Quality = Math.Clamp((int)MathF.Round(quality * 100), 1, 100) };
            File.WriteAllBytes(ProjectSettings.GlobalizePath(path), Sdcb.SimdCodecs.Jpeg.JpegEncoder.Encode(_rgba, _width, _height, 4, options));
            return Error.Ok;
        }
        catch (Exception) { return Error.FileCantWrite; }
    }

    static void Chunk(Stream s, string type, byte[] data)
    {
        Span<byte> b4 = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(b4, data.Length);
        s.Write(b4);
        var typed = new byte[4 + data.Length];
        for (int i = 0; i < 4; i++) typed[i] = (byte)type[i];
        data.CopyTo(typed, 4);
        s.Write(typed);
        BinaryPrimitives.WriteUInt32BigEndian(b4, Crc32(typed));
        s.Write(b4);
    }

    static uint[]? _crcTable;

    static uint Crc32(byte[] data)
    {
        var table = _crcTable ??= Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();
        uint crc = 0xFFFFFFFFu;
        foreach (var b in data) crc = table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFFu;
    }

    internal Image Copy() => new() { _width = _width, _height = _height, _rgba = (byte[])_rgba.Clone(), _format = _format, _mipmaps = _mipmaps };
}

public partial class ImageTexture : Texture2D
{
    Image? _image;

    /// <summary>A texture holding a copy of <paramref name="image"/>'s pixels.</summary>
    public static ImageTexture CreateFromImage(Image image) => new() { _image = image.Copy() };

    public void SetImage(Image image) => _image = image.Copy();
    public void Update(Image image) => _image = image.Copy();
    public Image.Format GetFormat() => _image?.GetFormat() ?? Image.Format.Rgba8;

    public override int GetWidth() => _image?.GetWidth() ?? 0;
    public override int GetHeight() => _image?.GetHeight() ?? 0;
    public override Image? GetImage() => _image?.Copy();
}
