using System;

namespace Skybound.Responsive.DocumentModel {
	public interface IDocVersionedState {
		/// <summary>
		/// A new number means the state has changed since it was last read.
		/// </summary>
		long Version { get; }
		
		/// <summary>
		/// Event raised when the given <see cref="Version"/> number changes.
		/// </summary>
		event EventHandler VersionChanged;
		
		object State { get; }
		/// <summary>
		/// Serialises the state in the format of the given file type.
		/// </summary>
		byte[] ToByteArray(DocFileType fileType);
		
		/// <summary>
		/// Fixes the current version so it can serve as a reference point, for example when saving.
		/// </summary>
		void FreezeVersion();
	}
}
