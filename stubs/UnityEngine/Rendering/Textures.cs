// Stand-in for Unity's textures, sprites and fonts: data holders (a Texture2D keeps its pixels).
using System;

namespace UnityEngine
{
  public enum TextureFormat
  {
    Alpha8 = 1,
    ARGB4444 = 2,
    RGB24 = 3,
    RGBA32 = 4,
    ARGB32 = 5,
    RGB565 = 7,
    DXT1 = 10,
    DXT5 = 12,
    ETC_RGB4 = 34
  }

  public enum FilterMode
  {
    Point,
    Bilinear,
    Trilinear
  }

  public enum TextureWrapMode
  {
    Repeat,
    Clamp,
    Mirror,
    MirrorOnce
  }

  public class Texture : Object
  {
    protected int m_Width;
    protected int m_Height;

    public virtual int width { get { return m_Width; } set { m_Width = value; } }
    public virtual int height { get { return m_Height; } set { m_Height = value; } }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    public int anisoLevel { get; set; } = 1;
  }

  public sealed class Texture2D : Texture
  {
    private Color[] _pixels;

    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

    public Texture2D(int width, int height, TextureFormat format, bool mipChain)
    {
      m_Width = width;
      m_Height = height;
      this.format = format;
      _pixels = new Color[Math.Max(0, width * height)];
    }

    public TextureFormat format { get; private set; }

    /// <summary>
    /// Each read builds a new 4x4 texture here, while Unity returns one shared built-in texture.
    /// </summary>
    public static Texture2D whiteTexture
    {
      get
      {
        var t = new Texture2D(4, 4);
        for (int i = 0; i < t._pixels.Length; i++) t._pixels[i] = Color.white;
        return t;
      }
    }

    public Color GetPixel(int x, int y)
    {
      if (m_Width == 0 || m_Height == 0) return Color.clear;
      x = wrapMode == TextureWrapMode.Clamp ? Mathf.Clamp(x, 0, m_Width - 1) : ((x % m_Width) + m_Width) % m_Width;
      y = wrapMode == TextureWrapMode.Clamp ? Mathf.Clamp(y, 0, m_Height - 1) : ((y % m_Height) + m_Height) % m_Height;
      return _pixels[y * m_Width + x];
    }

    /// <summary>
    /// There is no filtering here: the nearest texel is returned through GetPixel, while Unity
    /// blends the four surrounding texels.
    /// </summary>
    public Color GetPixelBilinear(float u, float v) { return GetPixel((int)(u * m_Width), (int)(v * m_Height)); }

    public void SetPixel(int x, int y, Color color)
    {
      if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
      _pixels[y * m_Width + x] = color;
    }

    public Color[] GetPixels() { return (Color[])_pixels.Clone(); }
    public void SetPixels(Color[] colors) { Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length)); }
    public void Apply() { }
    public void Apply(bool updateMipmaps) { }
    public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

    public bool Resize(int width, int height)
    {
      m_Width = width;
      m_Height = height;
      _pixels = new Color[width * height];
      return true;
    }

    /// <summary>Reads the size of a PNG or JPEG from its header; the pixels stay blank (nothing is decoded).</summary>
    public bool LoadImage(byte[] data)
    {
      if (!ImageHeader.TryGetSize(data, out int w, out int h)) return false;
      Resize(w, h);
      return true;
    }

    /// <summary>The pixels as an 8-bit RGBA PNG, rows top first (Unity's rows start at the bottom).</summary>
    public byte[] EncodeToPNG()
    {
      var raw = new System.IO.MemoryStream();
      for (int y = m_Height - 1; y >= 0; y--)
      {
        raw.WriteByte(0);
        for (int x = 0; x < m_Width; x++)
        {
          Color c = _pixels[y * m_Width + x];
          foreach (float v in new[] { c.r, c.g, c.b, c.a }) raw.WriteByte((byte)Math.Round(Mathf.Clamp01(v) * 255f));
        }
      }
      var deflated = new System.IO.MemoryStream();
      using (var z = new System.IO.Compression.ZLibStream(deflated, System.IO.Compression.CompressionLevel.Fastest, true))
        raw.WriteTo(z);
      var png = new System.IO.MemoryStream();
      png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }, 0, 8);
      var header = new byte[13];
      BigEndian(header, 0, m_Width);
      BigEndian(header, 4, m_Height);
      header[8] = 8;
      header[9] = 6;
      PngChunk(png, "IHDR", header);
      PngChunk(png, "IDAT", deflated.ToArray());
      PngChunk(png, "IEND", new byte[0]);
      return png.ToArray();
    }

    private static void PngChunk(System.IO.MemoryStream png, string type, byte[] data)
    {
      var field = new byte[4];
      BigEndian(field, 0, data.Length);
      png.Write(field, 0, 4);
      byte[] typed = new byte[4 + data.Length];
      for (int i = 0; i < 4; i++) typed[i] = (byte)type[i];
      Array.Copy(data, 0, typed, 4, data.Length);
      png.Write(typed, 0, typed.Length);
      uint crc = 0xFFFFFFFF;
      foreach (byte b in typed)
      {
        crc ^= b;
        for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
      }
      BigEndian(field, 0, (int)~crc);
      png.Write(field, 0, 4);
    }

    private static void BigEndian(byte[] target, int offset, int value)
    {
      target[offset] = (byte)(value >> 24);
      target[offset + 1] = (byte)(value >> 16);
      target[offset + 2] = (byte)(value >> 8);
      target[offset + 3] = (byte)value;
    }
  }

  internal static class ImageHeader
  {
    public static bool TryGetSize(byte[] d, out int width, out int height)
    {
      width = height = 0;
      if (d == null || d.Length < 24) return false;
      if (d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
      {
        width = (d[16] << 24) | (d[17] << 16) | (d[18] << 8) | d[19];
        height = (d[20] << 24) | (d[21] << 16) | (d[22] << 8) | d[23];
        return true;
      }
      if (d[0] == 0xFF && d[1] == 0xD8)
      {
        int i = 2;
        while (i + 9 < d.Length)
        {
          if (d[i] != 0xFF) { i++; continue; }
          byte marker = d[i + 1];
          int len = (d[i + 2] << 8) | d[i + 3];
          if (marker >= 0xC0 && marker <= 0xC3)
          {
            height = (d[i + 5] << 8) | d[i + 6];
            width = (d[i + 7] << 8) | d[i + 8];
            return true;
          }
          i += 2 + len;
        }
      }
      return false;
    }
  }

  public class RenderTexture : Texture
  {
    public RenderTexture(int width, int height, int depth) { m_Width = width; m_Height = height; this.depth = depth; }
    public int depth { get; set; }
    public static RenderTexture active { get; set; }
    public bool Create() { return true; }
    public void Release() { }
  }

  public sealed class Sprite : Object
  {
    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    public Rect textureRect { get { return rect; } }
    public Vector2 pivot { get; private set; }
    public float pixelsPerUnit { get; private set; } = 100f;
    /// <summary>
    /// The bounds are always centred on zero and ignore the pivot; in Unity the centre moves with
    /// the pivot, so for example a bottom-left pivot puts the centre at half the size.
    /// </summary>
    public Bounds bounds { get { return new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f)); } }

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return Create(texture, rect, pivot, 100f); }

    /// <summary>pivot is given relative to the rect (0..1); the sprite keeps it in pixels, as Unity does.</summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
    {
      return new Sprite
      {
        texture = texture,
        rect = rect,
        pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
        pixelsPerUnit = pixelsPerUnit,
        name = texture != null ? texture.name : ""
      };
    }

    /// <summary>A blank sprite (the stand-in for art that doesn't exist outside the editor).</summary>
    internal static Sprite Blank(string name)
    {
      var tex = new Texture2D(4, 4) { name = name };
      Sprite s = Create(tex, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
      s.name = name;
      return s;
    }
  }

  public enum FontStyle
  {
    Normal,
    Bold,
    Italic,
    BoldAndItalic
  }

  public enum TextAnchor
  {
    UpperLeft,
    UpperCenter,
    UpperRight,
    MiddleLeft,
    MiddleCenter,
    MiddleRight,
    LowerLeft,
    LowerCenter,
    LowerRight
  }

  public enum HorizontalWrapMode
  {
    Wrap,
    Overflow
  }

  public enum VerticalWrapMode
  {
    Truncate,
    Overflow
  }

  public sealed class Font : Object
  {
    public Font() { }
    public Font(string name) { this.name = name; }

    public Material material { get; set; }
    public int fontSize { get; set; } = 14;
    /// <summary>
    /// Both dynamic and HasCharacter are fixed at true, whatever glyphs the font really has.
    /// </summary>
    public bool dynamic { get { return true; } }

    public static event Action<Font> textureRebuilt;

    public void RequestCharactersInTexture(string characters) { RequestCharactersInTexture(characters, 0, FontStyle.Normal); }
    public void RequestCharactersInTexture(string characters, int size) { RequestCharactersInTexture(characters, size, FontStyle.Normal); }
    /// <summary>
    /// Nothing is rasterised here and textureRebuilt is not raised; in Unity this request can
    /// rebuild the font texture and fire that event.
    /// </summary>
    public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }
    public bool HasCharacter(char c) { return true; }

    internal static void RaiseRebuilt(Font f) { textureRebuilt?.Invoke(f); }
  }
}
