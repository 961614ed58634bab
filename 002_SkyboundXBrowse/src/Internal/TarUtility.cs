/*
 * Declares the flag and kind enums that describe tar entries and extraction options; the file
 * holds no logic.
 */
using System;
using System.IO;

namespace Skybound.XBrowse.Internal
{
	[Flags]
	enum TarModeFlags
	{
		/// <summary>
		/// Bit values equal the Unix mode bits, e.g. 0x100 is octal 0400.
		/// </summary>
		SetUID		= 0x800,
		SetGID		= 0x400,
		Reserved	= 0x200,
		OwnerRead	= 0x100,
		OwnerWrite	= 0x80,
		OwnerExecute = 0x40,
		GroupRead	= 0x20,
		GroupWrite	= 0x10,
		GroupExecute = 0x8,
		OtherRead	= 0x4,
		OtherWrite	= 0x2,
		OtherExecute = 0x1
	};

	enum TarEntryType
	{
		File = 0,
		HardLink,
		SymbolicLink,
		Directory,
		Unsupported
	}

	[Flags]
	enum TarExtractFlags
	{
		None = 0x00,
		SkipOnEqualSize = 0x01,
		ExpandCompressedEntries = 0x02
	}
}
