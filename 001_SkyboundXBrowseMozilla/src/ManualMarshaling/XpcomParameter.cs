/*
 * Describes one parameter slot by its type and attributes, with inherited custom attribute
 * builders.
 */
using System;
using System.Reflection;

namespace Skybound.XBrowse.Mozilla.ManualMarshaling
{
	internal class XpcomParameter : XpcomDefinition
	{
		public ParameterAttributes ParameterAttributes { get; set; }
		public Type ParameterType { get; set; }
	}
}
