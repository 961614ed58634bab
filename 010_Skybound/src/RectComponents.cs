using System;

namespace Skybound
{
	/// <summary>
	/// Names the parts of a rectangle that a caller specifies.
	/// </summary>
	[Flags]
	public enum RectComponents
	{
		None = 0,
		X = 1,
		Y = 2,
		Width = 4,
		Height = 8,
		All = X | Y | Width | Height,
	}
}
