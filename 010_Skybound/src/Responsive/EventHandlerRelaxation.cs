namespace Skybound.Responsive {
	/// <summary>
	/// Which mismatches <see cref="Subscriber"/> forgives when it attaches a method marked with
	/// <see cref="EventHandlerAttribute"/>; None forgives nothing.
	/// </summary>
	public enum EventHandlerRelaxation {
		None,
		AllowMissing,
		AllowMissingOrWrongSignature,
		Source,
	}
}
