using System;

namespace Skybound.TextRendering {
	[Flags]
	public enum DrawTextFlags: int {
		None = 0,
		PreserveAlpha = 0x00000001,
		NoSubpixelAntialiasing = 0x00000002,
		NoAntialiasing = 0x00000004
	}
}
