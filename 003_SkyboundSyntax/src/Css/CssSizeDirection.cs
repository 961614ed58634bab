/*
 * Values overlap bitwise (Right equals Down plus Up), so these are distinct codes, not combinable
 * flags.
 */
namespace Skybound.Syntax.Css {
	public enum CssSizeDirection {
		None = 0x00,
		Down = 0x01,
		Up = 0x02,
		Right = 0x03,
		Left = 0x04,
		DownLeft = 0x05,
		DownRight = 0x06,
		UpLeft = 0x07,
		UpRight = 0x08
	}
}
