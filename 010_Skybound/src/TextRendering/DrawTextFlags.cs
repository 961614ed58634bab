/*
 * Bit flags for text drawing; each is a distinct power of two, so they combine with bitwise OR,
 * and None is zero.
 */
using System;

namespace Skybound.TextRendering {
	[Flags]
	public enum DrawTextFlags: int {
		None = 0,
		PreserveAlpha = 0x00000001,
		NoSubpixelAntialiasing = 0x00000002,
		NoAntialiasing = 0x00000004,
		Mnemonic = 0x00000008,
		NoClip = 0x00000010,
		NoSnap = 0x00000020
	}
}
