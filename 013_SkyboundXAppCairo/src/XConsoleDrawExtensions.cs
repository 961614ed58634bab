/*
 * Maps draw event arguments to their Cairo context, and builds a factory that creates Cairo draw
 * event arguments sharing one given context.
 */
using System.Diagnostics;
using Skybound.Cairo;

namespace Skybound.XApp.Cairo;

public static class XConsoleDrawExtensions
{
	[DebuggerStepThrough]
	public static DrawingContext Context(this XDrawEventArgs e) => (e as CairoDrawEventArgs)!.Context;

	public static CreateDrawEventArgs ToCreateDrawEventArgs(this DrawingContext context) => (target, location, clipRegion) => new CairoDrawEventArgs(target, location, clipRegion, context);
}
