/*
 * Abstract base giving each definition its own list of custom attribute builders, created with the
 * instance and shared by none.
 */
using System.Collections.Generic;
using System.Reflection.Emit;

namespace Skybound.XBrowse.Mozilla.ManualMarshaling
{
	internal abstract class XpcomDefinition
	{
		public List<CustomAttributeBuilder> CustomAttributes
		{
			get { return _CustomAttributes; }
		}
		private List<CustomAttributeBuilder> _CustomAttributes = new List<CustomAttributeBuilder>();
	}
}
