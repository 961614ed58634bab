/*
 * String constants naming storage media kinds, such as fixed, removable, network or FTP.
 */
namespace Skybound.Responsive.Storage {
	public static class StorageMedia {
		public const string Unspecified = "", Fixed = "Fixed", Computer = "Computer", Removable = "Removable", Network = "Network", Optical = "Optical", Ftp = "FTP";
	}
}
