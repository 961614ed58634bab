using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Skybound.XApp
{
	/// <summary>
	/// The low two bits choose a side, read through PositionMask, and RightToLeft is a separate
	/// flag bit that can be combined with any side.
	/// </summary>
	public enum XScreenPopupOptions : int
	{
		PositionLeft = 0,
		PositionTop = 1,
		PositionRight = 2,
		PositionBottom = 3,
		/// <summary>
		/// PositionMask equals PositionBottom, so compare against a side only after masking.
		/// Testing the raw value would make Bottom match Mask.
		/// </summary>
		PositionMask = 3,

		RightToLeft = 4
	}

	/// <summary>
	/// Represents a screen connected to the system.  Contains display settings and screen bounds.
	/// </summary>
	public sealed class XScreen
	{
		private static List<XScreen> _AllScreens = new List<XScreen>();
		private static ReadOnlyCollection<XScreen> _AllScreensReadOnly;
		private static XScreen _Primary;

		/// <summary>
		/// Constructs a new <see cref="XScreen"/> object with specified properties.
		/// </summary>
		///
		/// <param name="bounds">The bounds of the screen, in device pixels.
		/// The <see cref="Rect32.X"/> and <see cref="Rect32.Y"/> properties should reflect
		/// the screen's position relative to other screens.</param>
		/// 
		/// <param name="workingArea">The portion of the screen that is free for use by applications, in
		/// device pixels.  For example, the working area will generally exclude the region
		/// taken up by the taskbar.</param>
		///
		/// <param name="isPrimary">Indicates whether the screen is the system's primary display device.</param>
		///
		/// <param name="dpiX">The horizontal pixels per inch.  This is a hint for scaling dimensions to preferred values
		/// when placing text and images.  96 DPI or DPI divisible by 96 are preferred.</param>
		///
		/// <param name="dpiY">The vertical pixels per inch.  This is a hint for scaling dimensions to preferred values
		/// when placing text and images.  96 DPI or DPI divisible by 96 are preferred.</param>
		public XScreen(Rect32 bounds, Rect32 workingArea, bool isPrimary, int dpiX, int dpiY)
		{
			Bounds = bounds;
			WorkingArea = workingArea;
			IsPrimary = isPrimary;
			DpiX = dpiX;
			DpiY = dpiY;
		}

		/// <summary>
		/// Gets the bounds of the screen, in device pixels.
		/// </summary>
		public Rect32 Bounds
		{
			get;
			private set;
		}

		public Rect32 WorkingArea
		{
			get;
			private set;
		}

		public bool IsPrimary
		{
			get;
			private set;
		}

		public int DpiX
		{
			get;
			private set;
		}

		public int DpiY
		{
			get;
			private set;
		}

		/// <summary>
		/// The result is truncated toward zero, not rounded. At 144 DPI, 15 dips gives 22.5, which
		/// becomes 22.
		/// </summary>
		public int ScaleX(int dipsX)
		{
			return (int)(dipsX * (DpiX / 96f));
		}

		public int ScaleY(int dipsY)
		{
			return (int)(dipsY * (DpiY / 96f));
		}

		public Size32 Scale(Size32 dips)
		{
			return new Size32(ScaleX(dips.Width), ScaleY(dips.Height));
		}

		public float ScaleX(float dipsX)
		{
			return (dipsX * (DpiX / 96f));
		}

		public float ScaleY(float dipsY)
		{
			return (dipsY * (DpiY / 96f));
		}

		/// <summary>
		/// Integer division, so 144 DPI gives 1 and anything below 96 gives 0.
		/// </summary>
		public int DpiMultiple
		{
			get
			{
				return DpiX / 96;
			}
		}

		public static void SetConfiguration(XScreen[] screens)
		{
			_AllScreens.Clear();
			// A null or empty array leaves no screens, so Primary becomes null. Callers that use
			// Primary directly will then fail.
			if (!NullSafe.IsNullOrEmpty(screens)) _AllScreens.AddRange(screens);
			_Primary = _AllScreens.FirstOrDefault(s => s.IsPrimary);

			// The handler is copied to a local first, so a handler removed between the null check
			// and the call cannot cause a null invocation.
			var changed = ConfigurationChanged;
			if (changed != null) changed(null, EventArgs.Empty);
		}

		public static event EventHandler ConfigurationChanged;

		public static ReadOnlyCollection<XScreen> AllScreens
		{
			// The read-only wrapper is built once and shares the live list, so it reflects later
			// SetConfiguration calls without being rebuilt.
			get { return _AllScreensReadOnly ?? (_AllScreensReadOnly = new ReadOnlyCollection<XScreen>(_AllScreens)); }
		}

		public static XScreen Primary
		{
			get
			{
				var screens = AllScreens;
				return _Primary;
			}
		}

		/// <summary>
		/// Returns the screen containing the mouse cursor, or the primary screen should the mouse not be on
		/// any other screens.
		/// </summary>
		public static XScreen FromMouseLocationOrPrimary()
		{
			return FromPoint(XPlatform.Current.MouseLocation) ?? Primary;
		}

		/// <summary>
		/// Determines which screen contains the given point.
		/// </summary>
		public static XScreen FromPoint(Point32 pt)
		{
			foreach (var screen in AllScreens) 
			{
				if (screen.Bounds.Contains(pt)) return screen;
			}
			return null;
		}

		/// <summary>
		/// Calculates which screen contains most of the specified rectangle.
		/// </summary>
		/// <param name="rect">Bounding rectangle to test.</param>
		public static XScreen FromRectangle(Rect32 rect)
		{
			var intersectCount = 0;
			XScreen container = null;

			foreach (var screen in AllScreens)
			{
				// A screen that fully contains the rectangle returns right away. Otherwise the
				// first partial match is remembered for the single-overlap case.
				if (screen.Bounds.IntersectsWith(rect)) 
				{
					if (screen.Bounds.Contains(rect))
					{
						return screen;
					}
					else if (++intersectCount == 1) 
					{
						//cache the first screen containing part of the bounding rectangle,
						//just in case no screens fully contain the rectangle
						container = screen;
					}
				}
			}
			if(intersectCount == 1)
			{
				return container;
			}
			else if(intersectCount > 1)
			{
				decimal biggestArea = 0;
				XScreen biggestScreen = null;
				foreach(var screen in AllScreens)
				{
					// Screens are ranked by the area of their overlap with the rectangle; screens
					// the rectangle does not touch have no overlap and are skipped.
					var overlapRect = screen.Bounds.IntersectCopy(rect);
					if(overlapRect.HasArea)
					{
						//we use decimal here for the wide data type to prevent overflow in the math.  don't use doubles or
						//floats here because it causes tests that use exact values to break due to approximations in
						//floating-point math.
						var area = (decimal)overlapRect.Width * (decimal)overlapRect.Height;
						if(area > biggestArea)
						{
							biggestArea = area;
							biggestScreen = screen;
						}
					}
				}
				return biggestScreen;
			}
			return null;
		}

		/// <summary>
		/// Determines which screen most contains the given window, or null if the window is not contained
		/// within any screen.
		/// </summary>
		public static XScreen FromWindow(XWindow window)
		{
			if(window == null) return null;

			var location = window.OffsetLocation;
			foreach(var screen in AllScreens)
			{
				if(screen.Bounds.Contains(location)) return screen;
			}

			//if we don't find an exact hit, look for one intersecting the window
			foreach(var screen in AllScreens.OrderBy(screen => screen.Bounds.X).ThenBy(screen => screen.Bounds.Y))
			{
				if(screen.Bounds.IntersectsWith(window.OffsetBounds)) return screen;
			}
			return null;
		}

		/// <summary>
		/// Determines which screen contains most of the specified rectangle, then returns the bounds of
		/// that screen.  Returns <see cref="Rect32.Empty"/> if the rectangle is not visible on any screen.
		/// </summary>
		public static Rect32 BoundsFromRectangle(Rect32 rect)
		{
			var screen = FromRectangle(rect);
			return screen != null ? screen.Bounds : Rect32.Empty;
		}

		public static Region32 AllScreensRegion
		{
			get
			{
				var result = new Region32();
				foreach (var screen in AllScreens)
					result.Or(screen.Bounds);
				return result;
			}
		}

		public static Rect32 AllScreensBounds
		{
			get
			{
				// The union starts from default(Rect32). Whether that empty origin rectangle is
				// swallowed or stretches the result toward 0,0 depends on UnionCopy.
				var bounds = default(Rect32);
				foreach(var screen in AllScreens)
				{
					bounds = bounds.UnionCopy(screen.Bounds);
				}
				return bounds;
			}
		}

		public static Rect32 AllScreensWorkingArea
		{
			get
			{
				var bounds = default(Rect32);
				foreach (var screen in AllScreens)
				{
					bounds = bounds.UnionCopy(screen.WorkingArea);
				}
				return bounds;
			}
		}

		public static Rect32 GetPopupWindowRectangle(Rect32 toolArea, Size32 popupSize, XScreenPopupOptions options)
		{
			var pos = GetPopupWindowLocation(toolArea, popupSize, options);
			return new Rect32(pos, popupSize);
		}

		public static Point32 GetPopupWindowLocation(Rect32 toolArea, Size32 popupSize, XScreenPopupOptions options)
		{
			var screenRect = (FromRectangle(toolArea) ?? Primary).WorkingArea;

			// The variable is true when the RightToLeft flag is absent. Each branch below depends
			// on that inverted meaning, so renaming it or flipping the test changes every
			// placement.
			var rightToLeft = (options & XScreenPopupOptions.RightToLeft) == 0;
			var popupRect = new Rect32(toolArea.Location, popupSize);

			var left = (options & XScreenPopupOptions.PositionMask) == XScreenPopupOptions.PositionLeft;
			var top = (options & XScreenPopupOptions.PositionMask) == XScreenPopupOptions.PositionTop;

			// For a left or right popup, the popup goes to the preferred side and switches to the
			// other side only if the preferred side would leave the working area and the other
			// side fits.
			if (left || ((options & XScreenPopupOptions.PositionMask) == XScreenPopupOptions.PositionRight))
			{
				if (rightToLeft && !left)
				{
					if (toolArea.Right + popupSize.Width > screenRect.Right &&
						toolArea.Left - popupSize.Width >= screenRect.X)
						popupRect.X -= popupSize.Width;
					else
						popupRect.X += toolArea.Width;
				}
				else
				{
					if (toolArea.Left - popupSize.Width < screenRect.X &&
						toolArea.Right + popupSize.Width <= screenRect.Right)
						popupRect.X += toolArea.Width;
					else
						popupRect.X -= popupSize.Width;
				}
			}
			else
			{
				// For a top or bottom popup without the RightToLeft flag, the popup's right edge
				// is aligned with the tool's right edge. For example, tool X=100, width 40 and
				// popup width 200 give a popup X of -60 before the clamp below.
				if (!rightToLeft)
					popupRect.X -= popupSize.Width - toolArea.Width;

				if (top)
				{
					if (toolArea.Y - popupSize.Height < screenRect.Y &&
						toolArea.Bottom + popupSize.Height <= screenRect.Bottom)
						popupRect.Y += toolArea.Height;
					else
						popupRect.Y -= popupSize.Height;
				}
				else
				{
					if (toolArea.Bottom + popupSize.Height > screenRect.Bottom &&
						toolArea.Y - popupSize.Height >= screenRect.Y)
						popupRect.Y -= popupSize.Height;
					else
						popupRect.Y += toolArea.Height;
				}
			}

			// The clamps run right then left, and bottom then top. A popup larger than the working
			// area therefore ends up pinned to the left and top edges.
			if (popupRect.Right > screenRect.Right)
				popupRect.X = screenRect.Right - popupRect.Width;
			if (popupRect.X < screenRect.X)
				popupRect.X = screenRect.X;
			if (popupRect.Bottom > screenRect.Bottom)
				popupRect.Y = screenRect.Bottom - popupRect.Height;
			if (popupRect.Y < screenRect.Y)
				popupRect.Y = screenRect.Y;

			return popupRect.Location;
		}

		/// <summary>
		/// Adjusts the specified bounding rectangle so that it fits on the screen most containing the rectangle, if any.
		/// If the rectangle falls off the edge of a screen, it will be moved to fit within the screen.  Returns the
		/// resulting bounding rectangle.
		/// </summary>
		/// <param name="fit">Bounding rectangle to adjust to fit within a screen.</param>
		/// <returns>Adjusted bounding rectangle that fits within a screen.</returns>
		public static Rect32 FitToScreen(Rect32 fit)
		{
			var screen = FromRectangle(fit) ?? Primary;
			// The size is capped at the working area, and the position is then kept inside
			// the working area.
			fit.Width = Math.Min(fit.Width, screen.WorkingArea.Width);
			fit.Height = Math.Min(fit.Height, screen.WorkingArea.Height);
			fit.X = Math.Max(fit.X, screen.WorkingArea.Left);
			fit.Y = Math.Max(fit.Y, screen.WorkingArea.Top);

			if(fit.Bottom > screen.WorkingArea.Bottom) fit.Y = screen.WorkingArea.Bottom - fit.Height;
			if(fit.Right > screen.WorkingArea.Right) fit.X = screen.WorkingArea.Right - fit.Width;
			return fit;
		}
	}
}
