using System;
using System.Linq;
using System.Runtime.InteropServices;
using Skybound.Interop;
using Skybound.Cairo;

namespace Skybound.Cairo
{
  /// <summary>
  /// Font rendering options.
  /// </summary>
  public sealed class FontOptions : CairoObject, IEquatable<FontOptions>, ICloneable
  {
    // image functions

    [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr cairo_font_options_create();
    /// <summary>
    /// Returns a new native object owned by the caller. Clone assigns it with ownership, so destroy
    /// runs once per copy.
    /// </summary>
    [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr cairo_font_options_copy(HandleRef original);
    [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern void cairo_font_options_destroy(IntPtr options);
    [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern CairoStatus cairo_font_options_status(HandleRef options);
    [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern void cairo_font_options_merge(HandleRef options, HandleRef other);
    [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern int  cairo_font_options_hash(HandleRef options);
    [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern bool cairo_font_options_equal(HandleRef options, HandleRef other);
    [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern void cairo_font_options_set_antialias(HandleRef options, AntiAlias antialias);
    [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern AntiAlias cairo_font_options_get_antialias(HandleRef options);
    [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern void cairo_font_options_set_subpixel_order(HandleRef options, SubpixelOrder subpixel_order);
    [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern SubpixelOrder cairo_font_options_get_subpixel_order(HandleRef options);
    [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern void cairo_font_options_set_hint_style(HandleRef options, HintStyle hint_style);
    [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern HintStyle cairo_font_options_get_hint_style(HandleRef options);
    [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern void cairo_font_options_set_hint_metrics(HandleRef options, HintMetrics hint_metrics);
    [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern HintMetrics cairo_font_options_get_hint_metrics(HandleRef options);

    // internal

    /// <summary>
    /// Initializes a new instance of the <see cref="FontOptions"/> class.
    /// </summary>
    public FontOptions()
      : this(false)
    {
    }
    /// <summary>
    /// With fromHandle true no native object is created, so a handle supplied afterwards
    /// (FromHandle, Clone) is attached without allocating one first.
    /// </summary>
    FontOptions(bool fromHandle)
    {
      // Only the public constructor reaches here with false. It creates a fresh native options
      // object and takes ownership of it.
      if (!fromHandle)
        AssignHandle(cairo_font_options_create(), true);
    }
    /// <summary>
    /// Gets a <see cref="FontOptions"/> value from the specified handle.
    /// </summary>
    /// <param name="cairo_font_options_t">A handle that references a native "cairo_font_options_t" structure.</param>
    /// <returns>A <see cref="FontOptions"/> instance.</returns>
    public static FontOptions FromHandle(IntPtr cairo_font_options_t)
    {
      // GetInstance reuses the managed wrapper already registered for this handle. The factory
      // runs only when none exists, and it must not create a native object of its own.
      return HandleObject.GetInstance(cairo_font_options_t, () => new FontOptions(true)) as FontOptions;
    }
    /// <summary>
    /// Font options are not reference counted and carry no user data, so only Destroy is supplied
    /// in the method table below.
    /// </summary>
    internal override HandleObject.HandleObjectMethods ObjectMethods
    {
      get { return _ObjectMethods; }
    }

    /// <summary>
    /// Gets the status of the instance.
    /// </summary>
    public override CairoStatus Status
    {
      get { return cairo_font_options_status(this); }
    }

    object ICloneable.Clone()
    {
      return Clone();
    }
    /// <summary>
    /// Creates a copy of the current instance.
    /// </summary>
    /// <returns>A <see cref="FontOptions"/> instance that has the same state as the original instance.</returns>
    public FontOptions Clone()
    {
      // Built with fromHandle true so no throwaway native object is allocated before the copy is
      // assigned.
      FontOptions newOptions = new FontOptions(true);
      // The copy is independent of this instance. Later setter calls on either object do not
      // affect the other.
      newOptions.AssignHandle(cairo_font_options_copy(this), true);
      return newOptions;
    }

    /// <summary>
    /// Merges the non-default options from the specified instance over the current instance.
    /// </summary>
    /// <param name="options">Another <see cref="FontOptions"/> instance.</param>
    public void Merge(FontOptions options)
    {
      // Only non-default values in the argument overwrite values here. Defaults in the argument
      // leave this instance unchanged.
      cairo_font_options_merge(this, options);
    }
    /// <summary>
    /// Serves as a hash function for a particular type.
    /// </summary>
    /// <returns>A hash code for the current instance.</returns>
    public override int GetHashCode()
    {
      // The hash comes from the native option values, so it changes whenever a setter changes
      // them. Instances used as dictionary keys must not be modified.
      return cairo_font_options_hash(this);
    }
    /// <summary>
    /// Determines whether the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>.
    /// </summary>
    /// <param name="obj">The <see cref="T:System.Object"/> to compare with the current <see cref="T:System.Object"/>.</param>
    /// <returns>
    /// true if the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>; otherwise, false.
    /// </returns>
    public override bool Equals(object obj)
    {
      // A non-FontOptions argument becomes null here, and the typed Equals returns false for it.
      return Equals(obj as FontOptions);
    }
    /// <summary>
    /// Determines whether the specified <see cref="T:FontOptions"/> is equal to the current <see cref="T:System.Object"/>.
    /// </summary>
    /// <param name="obj">The <see cref="T:FontOptions"/> to compare with the current <see cref="T:System.Object"/>.</param>
    /// <returns>
    /// true if the specified <see cref="T:FontOptions"/> is equal to the current <see cref="T:System.Object"/>; otherwise, false.
    /// </returns>
    public bool Equals(FontOptions options)
    {
      // Equality compares native option values, not handle identity. Two separately created
      // objects with the same settings are equal.
      return (object)options != null && cairo_font_options_equal(this, options);
    }
    /// <summary>
    /// Gets a value that indicates whether two <see cref="FontOptions"/> instances are equal.
    /// </summary>
    /// <param name="a">The first instance.</param>
    /// <param name="b">The second instance.</param>
    /// <returns>true if the two specified instances are equal; otherwise, false.</returns>
    public static bool operator ==(FontOptions a, FontOptions b)
    {
      // object.Equals handles reference equality and null on either side before it reaches the
      // instance Equals, so comparing with null never passes a null handle to native code.
      return object.Equals(a, b);
    }
    /// <summary>
    /// Gets a value that indicates whether two <see cref="FontOptions"/> instances are not equal.
    /// </summary>
    /// <param name="a">The first instance.</param>
    /// <param name="b">The second instance.</param>
    /// <returns>true if the two specified instances are not equal; otherwise, false.</returns>
    public static bool operator !=(FontOptions a, FontOptions b)
    {
      return !object.Equals(a, b);
    }

    /// <summary>
    /// Gets or sets how glyphs are anti-aliased.
    /// </summary>
    public AntiAlias AntiAlias
    {
      get { return cairo_font_options_get_antialias(this); }
      set { cairo_font_options_set_antialias(this, value); }
    }
    /// <summary>
    /// Gets or sets the order of subpixels on the target device.
    /// </summary>
    public SubpixelOrder SubpixelOrder
    {
      get { return cairo_font_options_get_subpixel_order(this); }
      set { cairo_font_options_set_subpixel_order(this, value); }
    }
    /// <summary>
    /// Gets or sets how glyphs are positioned to consistent positions.
    /// </summary>
    public HintStyle HintStyle
    {
      get { return cairo_font_options_get_hint_style(this); }
      set { cairo_font_options_set_hint_style(this, value); }
    }
    /// <summary>
    /// Gets or sets how glyphs are aligned to the pixel grid in the horizontal and vertical directions.
    /// </summary>
    public HintMetrics HintMetrics
    {
      get { return cairo_font_options_get_hint_metrics(this); }
      set { cairo_font_options_set_hint_metrics(this, value); }
    }
    
    /// <summary>
    /// Reference, SetUserData and GetUserData are null because the native font options type offers
    /// no reference counting or user data.
    /// </summary>
    static HandleObject.HandleObjectMethods _ObjectMethods = new HandleObject.HandleObjectMethods
    {
      Destroy = cairo_font_options_destroy,
      Reference = null,
      SetUserData = null,
      GetUserData = null,
    };
  }

  /// <summary>
  /// Represents a font glyph.
  /// </summary>
  public struct Glyph : IEquatable<Glyph>
  {
    /// <summary>
    /// Native allocation of count glyph records. The memory must be released with Free, never by
    /// the managed allocator.
    /// </summary>
    [DllImport("libcairo-2.dll", EntryPoint = "cairo_glyph_allocate", CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr Allocate(Int32 count);

    [DllImport("libcairo-2.dll", EntryPoint = "cairo_glyph_free", CallingConvention=CallingConvention.Cdecl)]
    internal static extern void Free(IntPtr cairo_glyph_t);


    /// <summary>
    /// Gets or sets the glyph index.
    /// </summary>
    public long Index { get; set; }

    /// <summary>
    /// Gets or sets the X-offset of the glyph.
    /// </summary>
    public double X { get; set; }

    /// <summary>
    /// Gets or sets the Y-offset of the glyph.
    /// </summary>
    public double Y { get; set; }


    #region IEquatable<Glyph> Members

    /// <summary>
    /// Determines whether the specified <see cref="T:Glyph"/> is equal to the current <see cref="T:System.Object"/>.
    /// </summary>
    /// <param name="obj">The <see cref="T:Glyph"/> to compare with the current <see cref="T:System.Object"/>.</param>
    /// <returns>
    /// true if the specified <see cref="T:Glyph"/> is equal to the current <see cref="T:System.Object"/>; otherwise, false.
    /// </returns>
    public bool Equals(Glyph other)
    {
      // Exact floating-point comparison. Positions that differ only by rounding compare unequal.
      return this.Index == other.Index
          && this.X == other.X
          && this.Y == other.Y;
    }
    /// <summary>
    /// Determines whether the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>.
    /// </summary>
    /// <param name="obj">The <see cref="T:System.Object"/> to compare with the current <see cref="T:System.Object"/>.</param>
    /// <returns>
    /// true if the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>; otherwise, false.
    /// </returns>
    public override bool Equals(object obj)
    {
      return obj is Glyph ? Equals((Glyph)obj) : false;
    }
    /// <summary>
    /// Serves as a hash function for a particular type.
    /// </summary>
    /// <returns>A hash code for the current instance.</returns>
    public override int GetHashCode()
    {
      // Combined with XOR, so a glyph whose X and Y are swapped produces the same hash.
      return this.Index.GetHashCode()
          ^ this.X.GetHashCode()
          ^ this.Y.GetHashCode();
    }
    /// <summary>
    /// Gets a value that indicates whether two <see cref="Glyph"/> values are equal.
    /// </summary>
    /// <param name="a">The first value.</param>
    /// <param name="b">The second value.</param>
    /// <returns>true if the two specified glyphs are equal; otherwise, false.</returns>
    public static bool operator ==(Glyph a, Glyph b)
    {
      return a.Equals(b);
    }
    /// <summary>
    /// Gets a value that indicates whether two <see cref="Glyph"/> values are not equal.
    /// </summary>
    /// <param name="a">The first value.</param>
    /// <param name="b">The second value.</param>
    /// <returns>true if the two specified glyphs are not equal; otherwise, false.</returns>
    public static bool operator !=(Glyph a, Glyph b)
    {
      return !a.Equals(b);
    }

    #endregion
  }

  /// <summary>
  /// Provides a managed array of <see cref="Glyph"/> values.
  /// </summary>
  public class GlyphArray : IDisposable
  {
    /// <summary>
    /// Gets an empty glyph array.
    /// </summary>
    public static readonly GlyphArray Empty = new GlyphArray(0);

    /// <summary>
    /// Packing 4 gives a 20-byte element (4-byte index plus two 8-byte doubles) with no padding
    /// after the index. The element stride must match the native glyph layout on 32-bit non-Windows
    /// platforms.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    struct cairo_glyph_t32
    {
      public Int32 index;
      public Double x;
      public Double y;
    }

    /// <summary>
    /// Whether native glyphs use the 20-byte cairo_glyph_t32 layout: on 32-bit non-Windows
    /// platforms. Reads and writes all choose their stride by it.
    /// </summary>
    private static bool IsGlyph32Layout
    {
      get { return Environment.OSVersion.Platform != PlatformID.Win32NT && IntPtr.Size == 4; }
    }

    /// <summary>
    /// Points at native memory from Glyph.Allocate, or from the internal constructor. It is
    /// IntPtr.Zero once disposed.
    /// </summary>
    IntPtr Element0;
    /// <summary>
    /// Kept separate from Element0 so a zero-length array can still report its length without
    /// native memory.
    /// </summary>
    Int32 _Length;

    /// <summary>
    /// Creates a new glyph array.
    /// </summary>
    /// <param name="length">The length of the new array.</param>
    public GlyphArray(int length)
    {
      // Zero is accepted, which lets the shared Empty instance exist.
      if (length < 0)
        throw new ArgumentOutOfRangeException("length");

      Element0 = Glyph.Allocate(length);
      _Length = length;
    }

    /// <summary>
    /// Wraps native memory that already exists. Dispose will free it with Glyph.Free, so it must
    /// have come from the native glyph allocator.
    /// </summary>
    internal GlyphArray(IntPtr element0, int length)
    {
      Element0 = element0;
      _Length = length;
    }

    /// <summary>
    /// No bounds checking is done. The caller must make sure both source and destination ranges are
    /// valid, or native memory is overwritten.
    /// </summary>
    internal static unsafe void Copy(Glyph[] source, int startIndex, IntPtr cairo_glyph_t, int destStartIndex, int glyphsToCopy)
    {
      // Exclusive end in the source array. For example, startIndex 2 and glyphsToCopy 3 copy
      // elements 2, 3 and 4.
      int end = startIndex + glyphsToCopy;

      // Chooses the element layout: the packed 20-byte struct on 32-bit non-Windows, the managed
      // Glyph struct (24 bytes: long plus two doubles) elsewhere.
      if (IsGlyph32Layout)
      {
        // Pointer arithmetic uses the 20-byte stride, so destStartIndex 3 starts 60 bytes past the
        // base address.
        cairo_glyph_t32* p = (cairo_glyph_t32*)cairo_glyph_t + destStartIndex;
        
        for (int i = startIndex; i < end; i++)
        {
          // Narrowed to 32 bits. Index values outside the Int32 range lose their upper bits.
          p->index = (int)source[i].Index;
          p->x = source[i].X;
          p->y = source[i].Y;
          p++;
        }
      }
      else
      {
        // Treats native memory as an array of Glyph, so the Glyph field order and sizes must stay
        // exactly as declared.
        Glyph* p = (Glyph*)cairo_glyph_t + destStartIndex;

        for (int i = startIndex; i < end; i++)
        {
          p->Index = source[i].Index;
          p->X = source[i].X;
          p->Y = source[i].Y;
          p++;
        }
      }
    }

    /// <summary>
    /// Mirror of the copy above. The native start index applies to the pointer, and the exclusive
    /// end applies to dest. No bounds checking is done.
    /// </summary>
    internal static unsafe void Copy(IntPtr cairo_glyph_t, int startIndex, Glyph[] dest, int destStartIndex, int glyphsToCopy)
    {
      // For example, destStartIndex 1 and glyphsToCopy 4 fill dest[1] through dest[4].
      int end = destStartIndex + glyphsToCopy;

      if (IsGlyph32Layout)
      {
        // The native range starts at startIndex elements of 20 bytes each.
        cairo_glyph_t32* p = (cairo_glyph_t32*)cairo_glyph_t + startIndex;

        for (int i = destStartIndex; i < end; i++)
        {
          dest[i].Index = p->index;
          dest[i].X = p->x;
          dest[i].Y = p->y;
          p++;
        }
      }
      else
      {
        // Uses the 24-byte Glyph stride elsewhere.
        Glyph* p = (Glyph*)cairo_glyph_t + startIndex;

        for (int i = destStartIndex; i < end; i++)
        {
          dest[i].Index = p->Index;
          dest[i].X = p->X;
          dest[i].Y = p->Y;
          p++;
        }
      }
    }

    #region IDisposable Members

    /// <summary>
    /// Finalizes an instance of the <see cref="GlyphArray"/> class.
    /// </summary>
    ~GlyphArray()
    {
      // Native memory is released from the finalizer as well, so an array that is never disposed
      // does not leak.
      Dispose();
    }

    /// <summary>
    /// Releases resources associated with the <see cref="GlyphArray"/>.
    /// </summary>
    public void Dispose()
    {
      // The guard makes Dispose idempotent. Later calls after the pointer is cleared do nothing.
      if (Element0 != IntPtr.Zero)
      {
        // Freeing goes through HandleContext.Current rather than a direct call, so the release
        // runs wherever that context schedules it, including when called from the finalizer
        // thread.
        HandleContext.Current.Perform(new Action<IntPtr>(Glyph.Free), Element0);
        Element0 = IntPtr.Zero;
      }

      // The memory is already gone, so the finalizer would have nothing left to do.
      GC.SuppressFinalize(this);
    }

    #endregion

    /// <summary>
    /// Gets or sets the <see cref="Glyph"/> value at the specified index.
    /// </summary>
    /// <param name="index">The zero-based index of the value to get or set.</param>
    /// <returns>The <see cref="Glyph"/> value at the specified index.</returns>
    public unsafe Glyph this[int index]
    {
      get
      {
          // Disposal is detected by the cleared pointer. A disposed zero-length array also lands
          // here.
          if (Element0 == IntPtr.Zero)
            throw new ObjectDisposedException("GlyphArray");

        // Length is also read through a disposed check, but the pointer test above runs first.
        if (index < 0 || index >= Length)
          throw new ArgumentOutOfRangeException("index");

        // Reads through the platform layout. On other platforms the 32-bit index widens into
        // Glyph's long.
        if (IsGlyph32Layout)
        {
          cairo_glyph_t32* p = (cairo_glyph_t32*)Element0 + index;
          return new Glyph { Index = p->index, X = p->x, Y = p->y };
        }

        // Returns a copy of the element. Changing the returned struct does not write back; use the
        // setter.
        return ((Glyph*)Element0)[index];
      }
      set
      {
          if (Element0 == IntPtr.Zero)
            throw new ObjectDisposedException("GlyphArray");

        if (index < 0 || index >= Length)
          throw new ArgumentOutOfRangeException("index");

        // Writes must use the same stride as reads, or neighbouring elements get corrupted.
        if (IsGlyph32Layout)
        {
          cairo_glyph_t32* p = (cairo_glyph_t32*)Element0 + index;
          // Narrowed to 32 bits, as in Copy.
          p->index  = (int)value.Index;
          p->x      = value.X;
          p->y      = value.Y;
          return;
        }

        ((Glyph*)Element0)[index] = value;
      }
    }

    /// <summary>
    /// Gets the length of the array.
    /// </summary>
    public int Length
    {
      get
      {
        // A disposed array with a positive length throws. A zero-length array keeps reporting 0
        // even after disposal.
        if (Element0 == IntPtr.Zero && _Length > 0)
            throw new ObjectDisposedException("GlyphArray");
          return _Length;
      }
    }

    /// <summary>
    /// Returns a raw address into native memory. It is valid only until Dispose, and the array must
    /// stay alive while the address is in use.
    /// </summary>
    internal unsafe IntPtr AddressOf(int index)
    {
      if (Element0 == IntPtr.Zero)
        throw new ObjectDisposedException("GlyphArray");

      if (index < 0 || index >= Length)
        throw new ArgumentOutOfRangeException("index");

      // The address of an element depends on the platform stride: index times 20 bytes on 32-bit
      // non-Windows, or times 24 elsewhere.
      if (IsGlyph32Layout)
        return (IntPtr)((cairo_glyph_t32*)Element0 + index);

      return (IntPtr)((Glyph*)Element0 + index);
    }

    /// <summary>
    /// Creates a copy of the contents of this array and places them in a managed array.
    /// </summary>
    /// <returns>An array of <see cref="Glyph"/> values.</returns>
    public Glyph[] ToArray()
    {
      // As with Length, only an array with a positive length throws when its pointer is cleared.
      if (Element0 == IntPtr.Zero && _Length > 0)
        throw new ObjectDisposedException("GlyphArray");

      Glyph[] array = new Glyph[Length];
      // The implicit IntPtr conversion turns this instance into its element pointer, which selects
      // the native-to-managed Copy overload.
      GlyphArray.Copy(this, 0, array, 0, Length);
      return array;
    }

    /// <summary>
    /// Yields IntPtr.Zero after disposal. Native calls given a disposed array receive a null
    /// pointer.
    /// </summary>
    public static implicit operator IntPtr(GlyphArray array)
    {
      return array.Element0;
    }
  }
}
