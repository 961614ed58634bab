/*
 * Tells whether an extender's visual is enabled, using IsEnabled of its first XView ancestor.
 */
using Skybound.Responsive;
using Skybound.Selective.Hierarchy;

namespace Skybound.XApp
{
	public static class XVisualExtenderExtensions
	{
		public static bool IsSourceEnabled(this Extender<XVisual> extender)
		{
			return extender.Source.IfNotNull(s => s.FirstAncestorOfType<XView>().IfNotNull(a => a.IsEnabled));
		}
	}
}
