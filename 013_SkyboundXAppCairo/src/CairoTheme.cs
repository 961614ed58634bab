/*
 * Holds the two theme instances and builds brushes that pick a light-background or dark-background
 * variant through Brush.MakeDynamic, using one shared selector that reads Dark.
 */
using System;

using Skybound.Cairo;

namespace Skybound.XApp.Cairo
{
	public static class CairoTheme
	{
		public static readonly XTheme Dark = new XTheme("Dark");
		public static readonly XTheme Light = new XTheme("Light");
		
		/// <summary>
		/// The tuple is the state passed to MakeDynamic. This returns Item2, the dark-background
		/// brush, when Dark converts to true, and Item1 otherwise.
		/// </summary>
		private static readonly Func<object, Brush> MakeDynamic_GetBrush = tupleObject => (Dark ? (tupleObject as Tuple<Brush, Brush>).Item2 : (tupleObject as Tuple<Brush, Brush>).Item1);
		
		public static Brush Brush(Brush lightBackgroundBrush, Brush darkBackgroundBrush)
		{
			return Skybound.Brush.MakeDynamic(MakeDynamic_GetBrush, Tuple.Create(lightBackgroundBrush, darkBackgroundBrush));
		}
		
		public static Brush Brush(double lightBackgroundGray256, double darkBackgroundGray256)
		{
			return Brush(
				Skybound.Brush.FromGray(lightBackgroundGray256),
				Skybound.Brush.FromGray(darkBackgroundGray256)
				);
		}
		
		public static Brush Brush(double lightBackgroundGray256, double lightBackgroundAlpha256, double darkBackgroundGray256, double darkBackgroundAlpha256)
		{
			return Brush(
				Skybound.Brush.FromGray(lightBackgroundGray256, lightBackgroundAlpha256),
				Skybound.Brush.FromGray(darkBackgroundGray256, darkBackgroundAlpha256)
				);
		}
	}
}
