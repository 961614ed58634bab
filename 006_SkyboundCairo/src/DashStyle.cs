namespace Skybound.Cairo
{
	/// <summary>Describes how line dashing is set for a stroked curve.</summary>
	public struct DashStyle
	{
		/// <summary>Initializes a new instance of the <see cref="DashStyle"/> class.</summary>
		/// <param name="dashes">An array specifying the segment lengths in the dash pattern. The lengths alternate between on and off.</param>
		public DashStyle(double[] dashes) : this(dashes, 0) { }

		/// <summary>Initializes a new instance of the <see cref="DashStyle"/> class.</summary>
		/// <param name="dashes">An array specifying the segment lengths in the dash pattern. The lengths alternate between on and off.</param>
		/// <param name="offset">Each value of <paramref name="dashes"/> is offset by this value.</param>
		public DashStyle(double[] dashes, double offset)
			: this()
		{
			// The array is stored by reference; changes made to it later by the caller appear in
			// this style.
			this.Dashes = dashes;
			this.Offset = offset;
		}

		/// <summary>Gets or sets an array specifying the segment lengths in the dash pattern. The lengths alternate between on and off.</summary>
		public double[] Dashes { get; set; }

		/// <summary>Gets or sets a value indicating the start offset of the dash.</summary>
		/// <remarks>The offset specifies where to start in the dash array that defines the on and off patterns.</remarks>
		public double Offset { get; set; }

		/// <summary>Gets a dash style that represents a series of one pixel dots, starting with a half pixel dot.</summary>
		public static DashStyle Dotted
		{
			// A new array is built on each get, so changing one Dotted instance's array leaves the
			// others unchanged. The pattern is one unit on, one off, starting half a unit into the
			// pattern.
			get { return new DashStyle(new double[] { 1, 1 }, 0.5); }
		}
	}
}
