namespace Skybound
{
	/// <summary>
	/// A direction on screen (Left, Up, Right, Down, also named by the compass points) or along a
	/// sequence (Backward/Negative toward the start, Forward/Positive toward the end).
	/// </summary>
	public enum Direction
	{
		Left,
		Up,
		Right,
		Down,
		Backward,
		Forward,

		West = Left,
		North = Up,
		East = Right,
		South = Down,
		Negative = Backward,
		Positive = Forward,
	}
}
