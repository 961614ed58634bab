/*
 * Represents platform mouse cursors, each identified by an XCursorID and able to apply itself to a
 * native window. The static properties create each standard cursor through XPlatform.Current on
 * first access and reuse it afterwards. FromName maps a property name, in any case, onto the same
 * shared instances.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Skybound.XApp
{
	public abstract class XCursor
	{
		protected XCursor(XCursorID cursorId)
		{
			this.ID = cursorId;
		}

		public XCursorID ID { get; private set; }

		public abstract Size32 Size { get; }
		public abstract Point32 FocalPoint { get; }

		public abstract void Set(IXNativeWindow window);

		public override string ToString()
		{
			return this.ID.ToString();
		}
		
		/// <summary>
		/// Every standard cursor below is created through this method, so the current platform
		/// decides the concrete type.
		/// </summary>
		static XCursor CreatePlatformCursor(XCursorID cursorId)
		{
			return XPlatform.Current.CreateCursor(cursorId);
		}

		/// <summary>
		/// Backing fields for the lazily created shared cursors; each stays null until its property
		/// is first read.
		/// </summary>
		static XCursor _Pointer;
		static XCursor _Wait;
		static XCursor _WaitPointer;
		static XCursor _HelpPointer;
		static XCursor _DragMovePointer;
		static XCursor _DragCopyPointer;
		static XCursor _IBeam;
		static XCursor _Cross;
		static XCursor _SizeLeft;
		static XCursor _SizeTop;
		static XCursor _SizeRight;
		static XCursor _SizeBottom;
		static XCursor _SizeTopLeft;
		static XCursor _SizeTopRight;
		static XCursor _SizeBottomLeft;
		static XCursor _SizeBottomRight;
		static XCursor _SizeAll;
		static XCursor _SplitLeftRight;
		static XCursor _SplitUpDown;
		static XCursor _NoDrop;
		static XCursor _Hand;
		static XCursor _Invisible;
		
		/// <summary>
		/// Each getter below returns the cached cursor, or creates and caches it on first use.
		/// </summary>
		public static XCursor Pointer
		{
			get
			{
				return _Pointer ?? (_Pointer = CreatePlatformCursor(XCursorID.Pointer));
			}
		}
		
		public static XCursor Wait
		{
			get
			{
				return _Wait ?? (_Wait = CreatePlatformCursor(XCursorID.Wait));
			}
		}
		
		public static XCursor WaitPointer
		{
			get
			{
				return _WaitPointer ?? (_WaitPointer = CreatePlatformCursor(XCursorID.WaitPointer));
			}
		}
		
		public static XCursor HelpPointer
		{
			get
			{
				return _HelpPointer ?? (_HelpPointer = CreatePlatformCursor(XCursorID.HelpPointer));
			}
		}
		
		public static XCursor DragMovePointer
		{
			get
			{
				return _DragMovePointer ?? (_DragMovePointer = CreatePlatformCursor(XCursorID.DragMovePointer));
			}
		}
		
		public static XCursor DragCopyPointer
		{
			get
			{
				return _DragCopyPointer ?? (_DragCopyPointer = CreatePlatformCursor(XCursorID.DragCopyPointer));
			}
		}
		
		public static XCursor IBeam
		{
			get
			{
				return _IBeam ?? (_IBeam = CreatePlatformCursor(XCursorID.IBeam));
			}
		}
		
		public static XCursor Cross
		{
			get
			{
				return _Cross ?? (_Cross = CreatePlatformCursor(XCursorID.Cross));
			}
		}
		
		public static XCursor SizeLeft
		{
			get
			{
				return _SizeLeft ?? (_SizeLeft = CreatePlatformCursor(XCursorID.SizeLeft));
			}
		}
		
		public static XCursor SizeTop
		{
			get
			{
				return _SizeTop ?? (_SizeTop = CreatePlatformCursor(XCursorID.SizeTop));
			}
		}
		
		public static XCursor SizeRight
		{
			get
			{
				return _SizeRight ?? (_SizeRight = CreatePlatformCursor(XCursorID.SizeRight));
			}
		}
		
		public static XCursor SizeBottom
		{
			get
			{
				return _SizeBottom ?? (_SizeBottom = CreatePlatformCursor(XCursorID.SizeBottom));
			}
		}
		
		public static XCursor SizeTopLeft
		{
			get
			{
				return _SizeTopLeft ?? (_SizeTopLeft = CreatePlatformCursor(XCursorID.SizeTopLeft));
			}
		}
		
		public static XCursor SizeTopRight
		{
			get
			{
				return _SizeTopRight ?? (_SizeTopRight = CreatePlatformCursor(XCursorID.SizeTopRight));
			}
		}
		
		public static XCursor SizeBottomLeft
		{
			get
			{
				return _SizeBottomLeft ?? (_SizeBottomLeft = CreatePlatformCursor(XCursorID.SizeBottomLeft));
			}
		}
		
		public static XCursor SizeBottomRight
		{
			get
			{
				return _SizeBottomRight ?? (_SizeBottomRight = CreatePlatformCursor(XCursorID.SizeBottomRight));
			}
		}
		
		public static XCursor SizeAll
		{
			get
			{
				return _SizeAll ?? (_SizeAll = CreatePlatformCursor(XCursorID.SizeAll));
			}
		}
		
		public static XCursor SplitLeftRight
		{
			get
			{
				return _SplitLeftRight ?? (_SplitLeftRight = CreatePlatformCursor(XCursorID.SplitLeftRight));
			}
		}
		
		public static XCursor SplitUpDown
		{
			get
			{
				return _SplitUpDown ?? (_SplitUpDown = CreatePlatformCursor(XCursorID.SplitUpDown));
			}
		}
		
		public static XCursor NoDrop
		{
			get
			{
				return _NoDrop ?? (_NoDrop = CreatePlatformCursor(XCursorID.NoDrop));
			}
		}

		public static XCursor Hand
		{
			get
			{
				return _Hand ?? (_Hand = CreatePlatformCursor(XCursorID.Hand));
			}
		}

		public static XCursor Invisible
		{
			get
			{
				return _Invisible ?? (_Invisible = CreatePlatformCursor(XCursorID.Invisible));
			}
		}
		
		/// <summary>
		/// Cache from lower-cased name to cursor, created on the first successful lookup. Failed
		/// lookups are not cached.
		/// </summary>
		static Dictionary<string, XCursor> KnownCursors;

		/// <summary>
		/// Resolves a name by reflection to a public static property of XCursor, ignoring case. The
		/// property's value is returned and remembered under the lower-cased name. For example,
		/// "HAND" and "hand" both resolve to Hand and share one cache entry. Reading the property
		/// goes through its lazy getter, so the platform cursor may be created here.
		/// </summary>
		public static XCursor FromName(string name)
		{
			// A null name is treated as an empty string before lowering.
			name = (name ?? "").ToLowerInvariant();
			XCursor cursor;

			if (KnownCursors == null || !KnownCursors.TryGetValue(name, out cursor))
			{
				var prop = typeof(XCursor).GetProperty(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.IgnoreCase);

				// Names that match no property, or a property whose type cannot hold an XCursor,
				// yield null.
				if (prop == null || !prop.PropertyType.IsAssignableFrom(typeof(XCursor)))
				{
					return null;
				}

				if (KnownCursors == null)
				{
					KnownCursors = new Dictionary<string, XCursor>();
				}
				KnownCursors[name] = cursor = (XCursor)prop.GetValue(null, null);
			}
			
			return cursor;
		}
	}
}
