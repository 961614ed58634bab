namespace Skybound.Responsive {
	/// <summary>
	/// An object that extends a single source object; setting <see cref="Source"/> attaches it and
	/// null detaches it.
	/// </summary>
	public interface IExtender {
		object Source { get; set; }
	}
}
