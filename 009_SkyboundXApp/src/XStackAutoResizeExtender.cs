using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Skybound.Responsive;
using Skybound.Responsive.Layout;
using Skybound.Selective;

namespace Skybound.XApp
{
	/// <summary>
	/// Caps child widths so children shrink toward their minimum before any is clipped.
	/// </summary>
	[SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Subclasses inject concrete types.")]
	public class XStackAutoResizeExtender : Extender<XView>
	{
		Dictionary<ILayoutCell, int> SizeLimitMap;
		bool SizeLimitMapRequiresUpdate = false;

		protected override Action OnAttachAction()
		{
			// The objective here is to resize children down to their minimum size before any are clipped out of bounds.
			// For example, if the window is shrunk just enough such that one of the children no longer fits,
			// that child is resized to it's smallest size without clipping a pixel. Then a second child is resized,
			// then a third, a fourth, etc. This also allows a window to be resized larger than it's smallest size
			// without resizing any child views, regardless if a child width is specified in percentage based layout cells
			// or in absolute layout cells.

			return Source
				.AllViews.GetSelector()
				.ApplyPatch(
					view => view.GetRequestedSizeAdvice += Subview_GetRequestedSizeAdvice,
					view => view.GetRequestedSizeAdvice -= Subview_GetRequestedSizeAdvice
				);
		}

		[EventHandler]
		private Size32 GetRequestedSizeAdvice(XView source, ILayoutBoundsInput boundsInput, Func<XView, ILayoutBoundsInput, Size32> proceed)
		{
			// Marks the limit map stale; the next subview size request rebuilds it.
			SizeLimitMapRequiresUpdate = true;

			return proceed(source, boundsInput);
		}

		Size32 Subview_GetRequestedSizeAdvice(XView subview, ILayoutBoundsInput boundsInput, Func<XView, ILayoutBoundsInput, Size32> proceed)
		{
			// Since minimum size predetermination is expensive, the SizeLimitMap is only updated
			// whenever the source's GetRequestedSize gets called, which happens when a view's Position has changed.

			if (SizeLimitMapRequiresUpdate)
				UpdateSizeLimitMap(boundsInput.LayoutCell.ParentCell, boundsInput);

			var desiredSize = proceed(subview, boundsInput);

			int maxWidth;
			// Only the width is capped; a child missing from the map keeps its desired size.
			if (SizeLimitMap != null && SizeLimitMap.TryGetValue(subview, out maxWidth))
				desiredSize.Width = Math.Min(desiredSize.Width, maxWidth);

			return desiredSize;
		}

		void UpdateSizeLimitMap(ILayoutCell parentCell, ILayoutBoundsInput boundsInput)
		{
			// Cleared first, so when everything fits no caps apply.
			SizeLimitMap = null;
			SizeLimitMapRequiresUpdate = false;

			var children = parentCell.ChildCells().ToList();

			if (children.Count > 0)
			{
				var targetSize = boundsInput.GetBoundsRequest(parentCell).Bounds.Size;

				// Create a map of all children with their desired lengths.
				var lengthPairs = children
					.Select((child, index) => new
					{
						child,
						length = boundsInput.GetSizeRequest(child).Size.Width
					})
					.ToList();

				int totalLength = lengthPairs.Sum(a => a.length);
				// Positive only when the children's desired widths exceed the parent's; zero or
				// less leaves the map null.
				int amountNeedingRemoval = totalLength - targetSize.Width;

				if (amountNeedingRemoval > 0)
				{
					// Sort the list highest value to lowest value.
					lengthPairs.Sort((a, b) => b.length.CompareTo(a.length));

					// Create an int[] of just the sorted values, using them as a working copy.
					// This allows us to manipulate the values as the algorithm progresses
					// without affecting the original sorted list.
					int[] lengths = lengthPairs.Select(a => a.length).ToArray();

					while (amountNeedingRemoval > 0)
					{
						// Get the largest value, and determine how many values we have of equal value.
						//
						//   [320 300 300 300 200 100 75 0]
						//
						// largest value (highestLength) = 320
						// number of highest length values (numberOfLengths) = 1

						int firstLength = lengths[0];
						// At least one length always matches, so numberOfLengths is never zero.
						int numberOfLengths = lengths.TakeWhile(len => (len == firstLength)).Count();

						// Figure out what the next len value beyond the highest values.
						//
						//    [320 300 300 300 200 100 75 0]
						//
						// second largest value len (secondLength) = 300

						int secondLength = lengths.Skip(numberOfLengths).FirstOrDefault();

						// distribute the requested amount of amount (size limit if results in negative) into however many lengths are the highest
						amountNeedingRemoval = SubtractEqualAmounts(lengths, numberOfLengths, amountNeedingRemoval, firstLength - secondLength);
					}

					// Example: [320 300 300] into 800 needs 120; 320 drops to 300, then 100 split
					// over three gives [267 267 266].
					this.SizeLimitMap = new Dictionary<ILayoutCell, int>();

					// lengths are in descending size
					for (int i = 0; i < lengthPairs.Count; i++)
						this.SizeLimitMap[lengthPairs[i].child] = lengths[i];
				}
			}
		}

		/// <summary>
		/// Subtract a value equally between a given amount of lengths. The amount
		/// is only subtracted up to a maximum specified value, maxAmountPerLength.
		/// </summary>
		/// <param name="lengths">Array of lengths. Each length may have zero or more subtracted up to maxAmountPerLength.</param>
		/// <param name="numberOfLengths">How many of the lengths to evaluate for removal, starting from index zero.</param>
		/// <param name="requestedAmount">The amount requested to be removed</param>
		/// <param name="maxAmountPerLength">The maximum amount to remove from each requested length without resulting in a negative value.</param>
		/// <returns>Amount that still needs to be removed.</returns>
		static int SubtractEqualAmounts(int[] lengths, int numberOfLengths, int requestedAmount, int maxAmountPerLength)
		{
			// The total that levelling the top group down to the next value would remove.
			int amountToSubtract = maxAmountPerLength * numberOfLengths;

			if (requestedAmount >= amountToSubtract)
			{
				// we can remove the entire value from each length

				// Remove amount from first items in list.
				for (int i = 0; i < numberOfLengths; i++)
					lengths[i] -= maxAmountPerLength;

				return requestedAmount - amountToSubtract;
			}
			else
			{
				// can't remove everything, but we can remove some
				int amountPerLength = requestedAmount / numberOfLengths;
				// Remainder of the integer division, at most numberOfLengths-1, taken one unit
				// each from the first lengths.
				int amountRemaining = requestedAmount - amountPerLength * numberOfLengths;

				// Remove amountPerLength from lengths[0 to numberOfLengths)
				for (int i = 0; i < numberOfLengths; i++)
					lengths[i] -= amountPerLength;

				// Remove amountRemaining from lengths[0 to amountRemaining)
				for (int i = 0; i < amountRemaining; i++)
					lengths[i]--;

				return 0;
			}
		}
	}
}
