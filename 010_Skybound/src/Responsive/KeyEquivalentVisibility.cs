namespace Skybound.Responsive {
	/// <summary>
	/// How a key equivalent is offered for display: Default keys are listed in order, Priority keys
	/// come first, and Hidden keys work but are not shown.
	/// </summary>
	public enum KeyEquivalentVisibility {
		Default,
		Priority,
		Hidden,
	}
}
