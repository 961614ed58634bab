/*
 * Clipboard or drag data as text, HTML, a URI list and named custom formats.
 */
namespace Skybound.XApp
{
	public interface IXDataStore
	{
		string Text { get; set; }
		string Html { get; set; }
		string[] UriList { get; set; }
		object GetCustomFormat(string format);
		void SetCustomFormat(string format, object serializableData);
	}
}
