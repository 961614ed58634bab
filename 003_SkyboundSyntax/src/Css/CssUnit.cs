using System;
using System.Collections.Generic;
using System.Linq;

namespace Skybound.Syntax.Css {
	/// <summary>
	/// Describes one CSS unit by its suffix, the value types it may qualify, whether it is
	/// absolute, and the step by which a value in that unit is nudged up or down. Instances are
	/// compared by reference, so the shared static instances are the ones callers should use.
	/// </summary>
	public sealed class CssUnit {
	    // Sources:
	    // - http://www.w3.org/TR/css3-values/
	    // - http://www.w3.org/TR/css3-sizing/
	    // - http://www.w3.org/TR/css3-transitions/
	    // - https://msdn.microsoft.com/en-us/library/jj127299.aspx

        private static readonly CssUnit _Zero  = new CssUnit(String.Empty, CssValueTypes.Number | CssValueTypes.Length | CssValueTypes.Angle | CssValueTypes.Time | CssValueTypes.Frequency | CssValueTypes.Resolution, isAbsolute: true,  sizeIncrement: 0m);
        private static readonly CssUnit _Cm    = new CssUnit("cm",    CssValueTypes.Length,                                                                                   isAbsolute: true,  sizeIncrement: 0.1m);
        private static readonly CssUnit _Mm    = new CssUnit("mm",    CssValueTypes.Length,                                                                                   isAbsolute: true,  sizeIncrement: 0.1m);
        private static readonly CssUnit _In    = new CssUnit("in",    CssValueTypes.Length,                                                                                   isAbsolute: true,  sizeIncrement: 0.1m);
        private static readonly CssUnit _Pt    = new CssUnit("pt",    CssValueTypes.Length,                                                                                   isAbsolute: true,  sizeIncrement: 0.1m);
        private static readonly CssUnit _Pc    = new CssUnit("pc",    CssValueTypes.Length,                                                                                   isAbsolute: true,  sizeIncrement: 0.1m);
        private static readonly CssUnit _Em    = new CssUnit("em",    CssValueTypes.Length,                                                                                   isAbsolute: false, sizeIncrement: 0.1m);
        private static readonly CssUnit _Ex    = new CssUnit("ex",    CssValueTypes.Length,                                                                                   isAbsolute: false, sizeIncrement: 0.1m);
        /// <summary>
        /// Pixels and ch step by whole units, while most other relative lengths step by tenths.
        /// </summary>
        private static readonly CssUnit _Px    = new CssUnit("px",    CssValueTypes.Length,                                                                                   isAbsolute: false, sizeIncrement: 1m);
        private static readonly CssUnit _Ch    = new CssUnit("ch",    CssValueTypes.Length,                                                                                   isAbsolute: false, sizeIncrement: 1m);
        private static readonly CssUnit _Rem   = new CssUnit("rem",   CssValueTypes.Length,                                                                                   isAbsolute: false, sizeIncrement: 0.1m);
        private static readonly CssUnit _Vw    = new CssUnit("vw",    CssValueTypes.Length,                                                                                   isAbsolute: false, sizeIncrement: 0.1m);
        private static readonly CssUnit _Vh    = new CssUnit("vh",    CssValueTypes.Length,                                                                                   isAbsolute: false, sizeIncrement: 0.1m);
        private static readonly CssUnit _Vm    = new CssUnit("vm",    CssValueTypes.Length,                                                                                   isAbsolute: false, sizeIncrement: 0.1m);
        private static readonly CssUnit _Vmin  = new CssUnit("vmin",  CssValueTypes.Length,                                                                                   isAbsolute: false, sizeIncrement: 0.1m);
        private static readonly CssUnit _Vmax  = new CssUnit("vmax",  CssValueTypes.Length,                                                                                   isAbsolute: false, sizeIncrement: 0.1m);
        private static readonly CssUnit _Deg   = new CssUnit("deg",   CssValueTypes.Angle,                                                                                    isAbsolute: true,  sizeIncrement: 1m);
        private static readonly CssUnit _Grad  = new CssUnit("grad",  CssValueTypes.Angle,                                                                                    isAbsolute: true,  sizeIncrement: 1m);
        /// <summary>
        /// A radian step equal to pi/16, so sixteen steps make half a turn.
        /// </summary>
        private static readonly CssUnit _Rad   = new CssUnit("rad",   CssValueTypes.Angle,                                                                                    isAbsolute: true,  sizeIncrement: 0.196349540849362m);
        /// <summary>
        /// One thirty-second of a turn per step. It matches the radian step above: both are 11.25
        /// degrees.
        /// </summary>
        private static readonly CssUnit _Turn  = new CssUnit("turn",  CssValueTypes.Angle,                                                                                    isAbsolute: true,  sizeIncrement: 0.03125m);
        private static readonly CssUnit _S     = new CssUnit("s",     CssValueTypes.Time,                                                                                     isAbsolute: true,  sizeIncrement: 0.1m);
        /// <summary>
        /// Milliseconds step by 10, which is 0.01 s and a tenth of the step used for seconds.
        /// </summary>
        private static readonly CssUnit _Ms    = new CssUnit("ms",    CssValueTypes.Time,                                                                                     isAbsolute: true,  sizeIncrement: 10m);
        /// <summary>
        /// Hertz step by 50, while kilohertz step by 1, which is 1000 Hz.
        /// </summary>
        private static readonly CssUnit _Hz    = new CssUnit("hz",    CssValueTypes.Frequency,                                                                                isAbsolute: true,  sizeIncrement: 50m);
        private static readonly CssUnit _KHz   = new CssUnit("khz",   CssValueTypes.Frequency,                                                                                isAbsolute: true,  sizeIncrement: 1m);
        private static readonly CssUnit _Dpi   = new CssUnit("dpi",   CssValueTypes.Resolution,                                                                               isAbsolute: true,  sizeIncrement: 1m);
        private static readonly CssUnit _Dpcm  = new CssUnit("dpcm",  CssValueTypes.Resolution,                                                                               isAbsolute: true,  sizeIncrement: 1m);
        private static readonly CssUnit _Dppx  = new CssUnit("dppx",  CssValueTypes.Resolution,                                                                               isAbsolute: true,  sizeIncrement: 1m);
        private static readonly CssUnit _Fr    = new CssUnit("fr",    CssValueTypes.Fraction,                                                                                 isAbsolute: false, sizeIncrement: 0.1m);

        /// <summary>
        /// Zero is left out of this list on purpose, so FromString never resolves an empty or
        /// unit-less suffix. The list has to be declared after every unit field, because static
        /// initializers run in source order and an earlier position would see null entries.
        /// </summary>
        private static readonly List<CssUnit> _AllUnits = new List<CssUnit>() { Cm, Mm, In, Pt, Pc, Em, Ex, Px, Ch, Rem, Vw, Vh, Vm, Vmin, Vmax, Deg, Grad, Rad, Turn, S, Ms, Hz, KHz, Dpi, Dpcm, Dppx, Fr };
        /// <summary>
        /// Lookups ignore case, so "PX" and "px" resolve to the same instance. ToDictionary throws
        /// at type initialization if two units share a suffix, so each new unit needs a suffix no
        /// other unit uses.
        /// </summary>
        private static readonly Dictionary<string, CssUnit> UnitsHashSet = _AllUnits.ToDictionary(u => u.ToString(), StringComparer.OrdinalIgnoreCase);

	    private readonly string _Suffix;
	    private readonly bool _IsAbsolute;
        private readonly decimal _SizeIncrement;
        private readonly CssValueTypes _ValueTypes;

	    /// <summary>
	    /// A null suffix is stored as an empty string, so ToString never returns null.
	    /// </summary>
	    public CssUnit(string suffix, CssValueTypes valueTypes, bool isAbsolute, decimal sizeIncrement = 1m) {
	        _Suffix = suffix ?? String.Empty;
	        _ValueTypes = valueTypes;
	        _IsAbsolute = isAbsolute;
	        _SizeIncrement = sizeIncrement;
	    }

	    /// <summary>
	    /// Returns null, not Zero, for null, blank or unknown suffixes, so callers must treat null
	    /// as an unknown unit. The lookup is exact apart from case: surrounding whitespace is not
	    /// trimmed.
	    /// </summary>
	    public static CssUnit FromString(string suffix) {
	        CssUnit result;
	        return !String.IsNullOrWhiteSpace(suffix) && UnitsHashSet.TryGetValue(suffix, out result) ? result : null;
	    }


        public override string ToString() {
	        return _Suffix;
	    }

        public bool IsAbsolute { get { return _IsAbsolute; } }
        public decimal SizeIncrement { get { return _SizeIncrement; } }
        public CssValueTypes ValueTypes { get { return _ValueTypes; } }

        /// <summary>An <see cref="CssUnit"/> instance that represents a numeric scale (e.g. unit-less) value.</summary>
        public static CssUnit Zero { get { return _Zero; } }

        // Length units
		/// <summary>An <see cref="CssUnit"/> instance that represents a length scaled to centimeters (i.e. <c>cm</c>).</summary>
	    public static CssUnit Cm { get { return _Cm; } }
		/// <summary>An <see cref="CssUnit"/> instance that represents a length scaled to millimeters (i.e. <c>mm</c>).</summary>
		public static CssUnit Mm { get { return _Mm; } }
		/// <summary>An <see cref="CssUnit"/> instance that represents a length scaled to inches (i.e. <c>in</c>).</summary>
		public static CssUnit In { get { return _In; } }
		/// <summary>An <see cref="CssUnit"/> instance that represents a length scaled to points (i.e. <c>pt</c>).</summary>
		public static CssUnit Pt { get { return _Pt; } }
		/// <summary>An <see cref="CssUnit"/> instance that represents a length scaled to 12 points (i.e. <c>pc</c>).</summary>
		public static CssUnit Pc { get { return _Pc; } }
		/// <summary>An <see cref="CssUnit"/> instance that represents a length scaled to the font size of the current element (i.e. <c>em</c>).</summary>
        public static CssUnit Em { get { return _Em; } }
		/// <summary>An <see cref="CssUnit"/> instance that represents a length scaled to the height of a lowercase 'x' on the current element (i.e. <c>ex</c>).</summary>
		public static CssUnit Ex { get { return _Ex; } }
		/// <summary>An <see cref="CssUnit"/> instance that represents a length scaled to device or screen pixels (i.e. <c>px</c>).</summary>
		public static CssUnit Px { get { return _Px; } }
		/// <summary>An <see cref="CssUnit"/> instance that represents a length scaled to the width of a zero '0' on the current element (i.e. <c>ch</c>).</summary>
		public static CssUnit Ch { get { return _Ch; } }
		/// <summary>An <see cref="CssUnit"/> instance that represents a length scaled to the font size of the root element (i.e. <c>rem</c>).</summary>
		public static CssUnit Rem { get { return _Rem; } }
		/// <summary>An <see cref="CssUnit"/> instance that represents a length scaled to the width of the viewport (i.e. <c>vw</c>).</summary>
		public static CssUnit Vw { get { return _Vw; } }
		/// <summary>An <see cref="CssUnit"/> instance that represents a length scaled to the height of the viewport (i.e. <c>vh</c>).</summary>
		public static CssUnit Vh { get { return _Vh; } }
		/// <summary>An <see cref="CssUnit"/> instance that represents a length scaled to 1% of the viewport's smaller dimension (i.e. <c>vm</c>).</summary>
		public static CssUnit Vm { get { return _Vm; } }
		/// <summary>An <see cref="CssUnit"/> instance that represents a length scaled to 1% of the viewport's smaller dimension (i.e. <c>vmin</c>).</summary>
		public static CssUnit Vmin { get { return _Vmin; } }
		/// <summary>An <see cref="CssUnit"/> instance that represents a length scaled to 1% of the viewport's larger dimension (i.e. <c>vmax</c>).</summary>
		public static CssUnit Vmax { get { return _Vmax; } }

		// Angle units
		/// <summary>An <see cref="CssUnit"/> instance that represents an angle in degrees (i.e. <c>deg</c>).</summary>
		public static CssUnit Deg { get { return _Deg; } }
		/// <summary>An <see cref="CssUnit"/> instance that represents an angle in grads (i.e. <c>grad</c>).</summary>
		public static CssUnit Grad { get { return _Grad; } }
		/// <summary>An <see cref="CssUnit"/> instance that represents an angle in radians (i.e. <c>rad</c>).</summary>
		public static CssUnit Rad { get { return _Rad; } }
		/// <summary>An <see cref="CssUnit"/> instance that represents an angle in turns (i.e. <c>turn</c>).</summary>
		public static CssUnit Turn { get { return _Turn; } }

		// Time units
		/// <summary>An <see cref="CssUnit"/> instance that represents a time duration in seconds (i.e. <c>s</c>).</summary>
		public static CssUnit S { get { return _S; } }
		/// <summary>An <see cref="CssUnit"/> instance that represents a time duration in milliseconds (i.e. <c>ms</c>).</summary>
		public static CssUnit Ms { get { return _Ms; } }

		// Frequency units
		/// <summary>An <see cref="CssUnit"/> instance that represents a frequency in cycles per second (i.e. <c>hz</c>).</summary>
		public static CssUnit Hz { get { return _Hz; } }
		/// <summary>An <see cref="CssUnit"/> instance that represents a frequency in kilocycles per second (i.e. <c>khz</c>).</summary>
		public static CssUnit KHz { get { return _KHz; } }

		// Resolution units
		/// <summary>An <see cref="CssUnit"/> instance that represents a resolution in dots-per-inch (i.e. <c>dpi</c>).</summary>
		public static CssUnit Dpi { get { return _Dpi; } }
		/// <summary>An <see cref="CssUnit"/> instance that represents a resolution in dots-per-centimeter (i.e. <c>dpcm</c>).</summary>
		public static CssUnit Dpcm { get { return _Dpcm; } }
		/// <summary>An <see cref="CssUnit"/> instance that represents a resolution in dots-per-pixel (i.e. <c>dppx</c>).</summary>
		public static CssUnit Dppx { get { return _Dppx; } }

		// CSS Grid
		/// <summary>An <see cref="CssUnit"/> instance that represents a proportion of the available space in a grid layout (i.e. <c>fr</c>).</summary>
		public static CssUnit Fr { get { return _Fr; } }

		/// <summary>Gets an enumerable collection of <see cref="CssUnit"/> instances for each known CSS unit type.</summary>
        public static IEnumerable<CssUnit> AllUnits { get { return _AllUnits; } }

	}

}
