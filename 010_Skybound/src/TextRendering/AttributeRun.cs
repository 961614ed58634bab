/*
 * Stores per-character attributes of a text as an immutable array of (length, value) spans, so
 * long stretches that share a value cost one entry. The static AttributeRun helpers and the public
 * constructor build runs, and that constructor drops zero-length spans and merges neighbours with
 * equal values. Insert, Remove, Replace and ApplyFallback do not alter the receiver's fields; they
 * return a run, often wrapping a freshly built array through the internal no-copy constructor
 * after merging equal neighbours at the edit seams by hand. Replace is Remove followed by Insert,
 * and every position lookup walks the spans linearly from the start.
 */
using System;
using System.Linq;
using System.Collections.Generic;
namespace Skybound.TextRendering
{
	public static class AttributeRun
	{
		public static AttributeRun<T> Create<T>()
		{
			return AttributeRun<T>.Empty;
		}
		
		public static AttributeRun<T> Create<T>(int length, T value)
		{
			// A single non-zero span needs no merging, so its array is wrapped directly without
			// the normalizing copy.
			if(length == 0) return AttributeRun<T>.Empty;
			else return new AttributeRun<T>(new[]{ new AttributeSpan<T>(length, value) }, true);
		}
		
		/// <summary>
		/// These overloads use the public constructor, so zero lengths are dropped and equal
		/// neighbours merged: (2,A),(0,B),(3,A) becomes one span (5,A).
		/// </summary>
		public static AttributeRun<T> Create<T>(int length1, T value1, int length2, T value2)
		{
			return new AttributeRun<T>(new[]
				{ new AttributeSpan<T>(length1, value1), new AttributeSpan<T>(length2, value2) });
		}
		
		public static AttributeRun<T> Create<T>(int length1, T value1, int length2, T value2,
			int length3, T value3)
		{
			return new AttributeRun<T>(new[]
				{ new AttributeSpan<T>(length1, value1), new AttributeSpan<T>(length2, value2), new AttributeSpan<T>(length3, value3) });
		}
		
		public static AttributeRun<T> Create<T>(int length1, T value1, int length2, T value2,
			int length3, T value3, int length4, T value4)
		{
			return new AttributeRun<T>(new[]
				{ new AttributeSpan<T>(length1, value1), new AttributeSpan<T>(length2, value2),
				new AttributeSpan<T>(length3, value3), new AttributeSpan<T>(length4, value4) });
		}
	}
	
	public sealed class AttributeRun<T> : IEquatable<AttributeRun<T>>
	{
		private readonly AttributeSpan<T>[] _Spans;
		/// <summary>
		/// Sum of span lengths, computed on the first read of Length and reused afterwards, which
		/// relies on the span array not changing after construction.
		/// </summary>
		private int? _Length;
		
		public static readonly AttributeRun<T> Empty = new AttributeRun<T>(new AttributeSpan<T>[0], true);
		
		public AttributeRun(params AttributeSpan<T>[] spans)
			: this(spans, false)
		{
		}
		
		/// <summary>
		/// With noClone the caller's array is kept as given; otherwise a copy is made in which
		/// zero-length spans vanish and equal-valued neighbours are joined. A null array becomes
		/// Empty's array.
		/// </summary>
		internal AttributeRun(AttributeSpan<T>[] spans, bool noClone)
		{
			if(noClone || spans == null || spans.Length == 0)
				_Spans = (spans == null) ? Empty._Spans : spans;
			else
			{
				AttributeSpan<T>[] newSpans = new AttributeSpan<T>[spans.Length];
				// The default span has length 0, so the first non-zero span can never be merged
				// into a predecessor.
				AttributeSpan<T> prev = default(AttributeSpan<T>);
				int index = 0;
				foreach(AttributeSpan<T> span in spans)
				{
					if(span.Length != 0)
					{
						if((prev.Length > 0) && EqualityComparer<T>.Default.Equals(prev.Value, span.Value))
							newSpans[index - 1].Length += span.Length;
						else
							newSpans[index++] = new AttributeSpan<T>(span.Length, span.Value);
						// prev tracks the last kept input span; its value is what the next span is
						// compared against.
						prev = span;
					}
				}
				// Merges and skipped spans leave unused slots at the end, which are cut off here.
				if(index < spans.Length)
					Array.Resize(ref newSpans, index);
				_Spans = newSpans;
			}
		}
		
		public IReadOnlyList<AttributeSpan<T>> Spans
		{
			get { return _Spans; }
		}
		
		/// <summary>
		/// Passes each span's start offset, length and value to the action, skipping spans whose
		/// value equals default(T); the offset still advances past skipped spans.
		/// </summary>
		public void ForEachNonDefault(Action<int, int, T> action)
		{
			int index = 0;
			EqualityComparer<T> comparer = EqualityComparer<T>.Default;
			foreach(AttributeSpan<T> span in _Spans)
			{
				if(!comparer.Equals(span.Value, default(T)))
					action(index, span.Length, span.Value);
				index += span.Length;
			}
		}
		
		/// <summary>
		/// Yields the spans overlapping [charIndex, charIndex + length), clipped to that window.
		/// For (3,A),(4,B),(2,C) with charIndex 2 and length 4 it yields (1,A) then (3,B). Being an
		/// iterator, the argument checks run only when enumeration starts.
		/// </summary>
		public IEnumerable<AttributeSpan<T>> EnumerateRange(int charIndex, int length)
		{
			if(charIndex < 0)
				throw new ArgumentOutOfRangeException("charIndex");
			if((length < 0) || ((charIndex + length) > Length))
				throw new ArgumentOutOfRangeException("length");
			
			int spanIndex = 0;
			int last = charIndex + length;
			int totalYield = 0;
			foreach(AttributeSpan<T> span in _Spans)
			{
				if((spanIndex + span.Length > charIndex) && (spanIndex < last))
				{
					int yieldLength = span.Length
						- Math.Max(0, charIndex - spanIndex)
						- Math.Max(0, (spanIndex + span.Length) - last);
					if(yieldLength > 0)
					{
						yield return new AttributeSpan<T>(yieldLength, span.Value);
						totalYield += yieldLength;
					}
				}
				
				spanIndex += span.Length;
				// Once past the window's end, no later span can overlap it.
				if(spanIndex > last)
					break;
			}
		}
		
		public int Length
		{
			get
			{
				if(!_Length.HasValue)
				{
					int length = 0;
					foreach(AttributeSpan<T> span in _Spans)
						length += span.Length;
					_Length = length;
				}
				return _Length.Value;
			}
		}
		
		public bool IsEmpty
		{
			get { return (_Spans.Length == 0); }
		}
		
		public int SpanCount
		{
			get { return _Spans.Length; }
		}
		
		/// <summary>
		/// The null test goes through operator ==, which uses object.Equals and so returns false
		/// for a non-null argument without calling back into this method.
		/// </summary>
		public bool Equals(AttributeRun<T> other)
		{
			if(other == null)
				return false;
			if((object)other == this)
				return true;
			if(other._Spans == _Spans)
				return true;
			
			return ArrayHelpers.LengthAndElementsEqual(_Spans, other._Spans);
		}
		
		public override int GetHashCode()
		{
			return typeof(AttributeRun<T>).GetHashCode()
				^ ArrayHelpers.GetHashCodeForContents(_Spans);
		}
		
		public override bool Equals(object obj)
		{
			if(!(obj is AttributeRun<T>)) return false;
			return Equals((AttributeRun<T>)obj);
		}
		
		public static bool operator ==(AttributeRun<T> a, AttributeRun<T> b)
		{
			return object.Equals(a, b);
		}
		
		public static bool operator !=(AttributeRun<T> a, AttributeRun<T> b)
		{
			return !object.Equals(a, b);
		}
		
		/// <summary>
		/// Scans spans while accumulating end offsets: for (3,A),(4,B), index 5 passes end 3 and
		/// stops at end 7, giving B. Negative indices and those at or past Length give default(T).
		/// </summary>
		public T this[int charIndex]
		{
			get
			{
				if((charIndex < 0) || (_Spans.Length == 0))
					return default(T);

				int end = 0;
				for(int i = 0; i < _Spans.Length; i++)
				{
					if(charIndex < (end += _Spans[i].Length))
						return _Spans[i].Value;
				}
				return default(T);
			}
		}
		
		/// <summary>
		/// Returns the number of the span containing charIndex and that span's start offset. At or
		/// past Length it returns the span count with the start set to Length, which Insert and
		/// Remove use to detect the end of the run.
		/// </summary>
		private int GetSpanNumber(int charIndex, out int spanStartIndex)
		{
			int length = Length;
			if(charIndex >= length)
				spanStartIndex = length;
			else
			{
				spanStartIndex = 0;
				for(int i = 0; i < _Spans.Length; i++)
				{
					int spanLength = _Spans[i].Length;
					if(charIndex < (spanStartIndex + spanLength))
						return i;
					spanStartIndex += spanLength;
				}
			}
			return _Spans.Length;
		}
		
		/// <summary>
		/// Builds a count-long run of value (Empty when count is 0) and substitutes it for the
		/// removed range.
		/// </summary>
		public AttributeRun<T> Replace(int index, int count, T value)
		{
			return Replace(index, count, AttributeRun.Create<T>(count, value));
		}
		
		public AttributeRun<T> Replace(int index, int count, AttributeSpan<T> span)
		{
			if(index < 0)
				throw new ArgumentOutOfRangeException("index");
			return Remove(index, count).Insert(index, span);
		}
		
		public AttributeRun<T> Replace(int index, int count, AttributeRun<T> run)
		{
			return Remove(index, count).Insert(index, run);
		}
		
		/// <summary>
		/// Pads the run with fallbackValue up to minimumLength, then replaces every default-valued
		/// span of the original array with fallbackValue. Each Replace keeps the total length, so
		/// offsets taken from the original spans stay valid for newRun.
		/// </summary>
		public AttributeRun<T> ApplyFallback(int minimumLength, T fallbackValue)
		{
			EqualityComparer<T> comparer = EqualityComparer<T>.Default;
			AttributeSpan<T>[] spans = _Spans;
			AttributeRun<T> newRun = this;
			int length = Length;
			
			if(length < minimumLength)
				newRun = Replace(length, minimumLength - length, fallbackValue);
			
			// Walks backwards, so length becomes the start offset of span i after subtracting its
			// length.
			for(int i = spans.Length - 1; i >= 0; i--)
			{
				length -= spans[i].Length;
				if(comparer.Equals(spans[i].Value, default(T)))
				{
					newRun = newRun.Replace(length, spans[i].Length, fallbackValue);
					// Skips the span just before a replaced one, assuming neighbouring spans never
					// share a value; its length is still subtracted so later offsets remain
					// correct.
					if((--i) > 0)
						length -= spans[i].Length;
				}
			}
			
			return newRun;
		}
		
		/// <summary>
		/// The single span is wrapped without normalization, so a zero-length span is kept as is.
		/// </summary>
		public AttributeRun<T> Insert(int index, AttributeSpan<T> span)
		{
			return Insert(index, new AttributeRun<T>(new[] { span }, true));
		}
		
		/// <summary>
		/// Splices run into this one at index, merging its first and last spans with equal-valued
		/// neighbours. Three cases: index at or beyond the end, index on a span boundary, and index
		/// inside a span, which must then be split.
		/// </summary>
		public AttributeRun<T> Insert(int index, AttributeRun<T> run)
		{
			if(index < 0)
				throw new ArgumentOutOfRangeException("index");
			if(run == null)
				run = Empty;
			if(run._Spans.Length == 0)
				return this;
			
			int startIndex;
			int spanNo = GetSpanNumber(index, out startIndex);
			EqualityComparer<T> comparer = EqualityComparer<T>.Default;
			
			if(spanNo == _Spans.Length)
			{
				// An index past the end first fills the gap with default(T), e.g. Length 3 and
				// index 5 appends (2,default) before the run.
				AttributeRun<T> extendedRun = (index > startIndex)
					? Insert(startIndex, AttributeRun.Create(index - startIndex, default(T)))
					: this;
				
				if(extendedRun._Spans.Length > 0)
				{
					if(comparer.Equals(extendedRun._Spans.Last().Value, run._Spans[0].Value))
					{
						AttributeSpan<T>[] spans = extendedRun._Spans.InsertRange(
							extendedRun._Spans.Length,
							run._Spans.Skip(1).ToArray());
						spans[extendedRun._Spans.Length - 1].Length += run._Spans[0].Length;
						return new AttributeRun<T>(spans, true);
					}
				}
				return new AttributeRun<T>(extendedRun._Spans.InsertRange(
					extendedRun._Spans.Length,
					run._Spans), true);
			}
			else if(index == startIndex)
			{
				// extendAfter means the run's first span can join the span ending at index;
				// extendBefore means its last span can join the span starting there.
				bool extendAfter = (spanNo > 0) && comparer.Equals(_Spans[spanNo - 1].Value, run._Spans.First().Value);
				bool extendBefore = comparer.Equals(_Spans[spanNo].Value, run._Spans.Last().Value);
				if(extendAfter && !extendBefore)
				{
					AttributeSpan<T>[] spans = _Spans.InsertRange(
						spanNo,
						run._Spans.Skip(1).Take(run._Spans.Length - 1).ToArray());
					spans[spanNo - 1].Length += run._Spans[0].Length;
					return new AttributeRun<T>(spans, true);
				}
				else if(extendBefore && !extendAfter)
				{
					AttributeSpan<T>[] spans = _Spans.InsertRange(
						spanNo,
						run._Spans.Take(run._Spans.Length - 1).ToArray());
					spans[spanNo + run._Spans.Length - 1].Length += run._Spans.Last().Length;
					return new AttributeRun<T>(spans, true);
				}
				else if(extendBefore && extendAfter)
				{
					AttributeSpan<T>[] spans = _Spans.InsertRange(
						spanNo,
						run._Spans.Skip(1).Take(run._Spans.Length - 2).ToArray());
					spans[spanNo - 1].Length += run._Spans[0].Length;
					spans[spanNo + run._Spans.Length - 2].Length += run._Spans.LastOrDefault().Length;
					return new AttributeRun<T>(spans, true);
				}
				else
					return new AttributeRun<T>(_Spans.InsertRange(spanNo, run._Spans.ToArray()), true);
			}
			else
			{
				// Inside a span the offset index - startIndex splits it. extendHead/extendTail
				// tell whether the run's first or last span shares the value of the span being
				// split.
				bool extendHead = comparer.Equals(_Spans[spanNo].Value, run._Spans.First().Value);
				bool extendTail = comparer.Equals(_Spans[spanNo].Value, run._Spans.Last().Value);
				if(extendHead && extendTail)
				{
					if(run._Spans.Length == 1)
					{
						AttributeSpan<T>[] arg = (AttributeSpan<T>[])_Spans.Clone();
						arg[spanNo].Length += run._Spans[0].Length;
						return new AttributeRun<T>(arg, true);
					}
					else
					{
						AttributeSpan<T>[] spans = _Spans.InsertRange(
							spanNo,
							run._Spans.Take(run._Spans.Length - 1).ToArray());
						spans[spanNo].Length += index - startIndex;
						spans[spanNo + run._Spans.Length - 1].Length -= index - startIndex;
						return new AttributeRun<T>(spans, true);
					}
				}
				else if(extendHead)
				{
					// The split-off head is folded into the run's first span: (5,A) plus
					// (2,A),(1,B) at 3 gives (5,A),(1,B),(2,A).
					AttributeSpan<T>[] spans = _Spans.InsertRange(spanNo, run._Spans);
					spans[spanNo].Length += index - startIndex;
					spans[spanNo + run._Spans.Length].Length -= index - startIndex;
					return new AttributeRun<T>(spans, true);
				}
				else if(extendTail)
				{
					// The tail of the split span joins the run's last span: (5,A) plus (1,B),(2,A)
					// at 3 gives (3,A),(1,B),(4,A).
					AttributeSpan<T>[] spans = _Spans.InsertRange(spanNo + 1, run._Spans);
					spans[spanNo + run._Spans.Length].Length += spans[spanNo].Length - (index - startIndex);
					spans[spanNo].Length = index - startIndex;
					return new AttributeRun<T>(spans, true);
				}
				else
				{
					// No merge possible, so the span is split into a head copy and the shortened
					// original around the run: (5,A) plus (1,B) at 3 gives (3,A),(1,B),(2,A).
					AttributeSpan<T>[] spans = _Spans.InsertRange(
						spanNo,
						(new [] { new AttributeSpan<T>(index - startIndex, _Spans[spanNo].Value) })
						.Concat(run._Spans).ToArray());
					spans[spanNo + run._Spans.Length + 1].Length -= index - startIndex;
					return new AttributeRun<T>(spans, true);
				}
			}
		}
		
		/// <summary>
		/// Removes count characters from index; a non-positive count or an index at or past the end
		/// returns this run unchanged.
		/// </summary>
		public AttributeRun<T> Remove(int index, int count)
		{
			if(index < 0)
				throw new ArgumentOutOfRangeException("index");
			if(count <= 0)
				return this;
			
			int startIndex;
			int firstSpanNo = GetSpanNumber(index, out startIndex);
			if(firstSpanNo >= _Spans.Length)
				return this;
			
			int endIndex;
			// lastSpanNo is the span holding the first character after the removed range; a range
			// reaching past the end is clipped to Length.
			int lastSpanNo = GetSpanNumber(index + count, out endIndex);
			if(lastSpanNo == _Spans.Length)
				count = Math.Min(count, endIndex - index);
			int end = index + count;
			
			EqualityComparer<T> comparer = EqualityComparer<T>.Default;
			// When whole spans are removed and the spans left on either side cannot merge,
			// dropping them is enough; otherwise control falls through to the merging cases.
			if((index == startIndex) && (end == endIndex))
			{
				int groupCount = lastSpanNo - firstSpanNo;
				if(groupCount == _Spans.Length)
					return Empty;
				else if((firstSpanNo == 0)
					|| ((lastSpanNo < _Spans.Length) && !comparer.Equals(_Spans[firstSpanNo - 1].Value, _Spans[lastSpanNo].Value)))
					return new AttributeRun<T>(_Spans.RemoveRange(firstSpanNo, groupCount), true);
			}
			
			// The whole range lies inside one span, which just gets shorter.
			if(firstSpanNo == lastSpanNo)
			{
				AttributeSpan<T>[] spans = _Spans.Clone() as AttributeSpan<T>[];
				spans[firstSpanNo].Length -= count;
				return new AttributeRun<T>(spans, true);
			}
			
			// lastLength is what remains of lastSpanNo after the range, 0 at the run's end;
			// firstLength is what remains of firstSpanNo before it.
			int lastLength = endIndex + ((lastSpanNo == _Spans.Length) ? 0 : _Spans[lastSpanNo].Length) - end;
			int firstLength = index - startIndex;
			if(index == startIndex)
			{
				// Removing from a boundary lets the surviving tail join the previous span:
				// (2,A),(3,B),(4,A) with index 2 and count 4 gives (5,A).
				if((firstSpanNo > 0) && ((lastSpanNo == _Spans.Length) || comparer.Equals(_Spans[firstSpanNo - 1].Value, _Spans[lastSpanNo].Value)))
				{
					AttributeSpan<T>[] spans = _Spans.RemoveRange(firstSpanNo, Math.Min(_Spans.Length - 1, lastSpanNo) - firstSpanNo + 1);
					spans[firstSpanNo - 1].Length += lastLength;
					return new AttributeRun<T>(spans, true);
				}
				else
				{
					AttributeSpan<T>[] spans = _Spans.RemoveRange(firstSpanNo, lastSpanNo - firstSpanNo);
					spans[firstSpanNo].Length = lastLength;
					return new AttributeRun<T>(spans, true);
				}
			}
			else if(end == endIndex)
			{
				// The range starts inside firstSpanNo and ends on a boundary; firstSpanNo keeps
				// its head and absorbs lastLength when the following value matches.
				if((lastSpanNo == _Spans.Length) || comparer.Equals(_Spans[lastSpanNo].Value, _Spans[firstSpanNo].Value))
				{
					AttributeSpan<T>[] spans = _Spans.RemoveRange(firstSpanNo + 1, Math.Min(lastSpanNo, _Spans.Length - 1) - firstSpanNo);
					spans[firstSpanNo].Length = firstLength + lastLength;
					return new AttributeRun<T>(spans, true);
				}
				else
				{
					AttributeSpan<T>[] spans = _Spans.RemoveRange(firstSpanNo + 1, lastSpanNo - firstSpanNo - 1);
					spans[firstSpanNo].Length = firstLength;
					return new AttributeRun<T>(spans, true);
				}
			}
			else
			{
				// The range starts and ends mid-span; the two leftover pieces merge when their
				// values match, otherwise both are trimmed.
				if(comparer.Equals(_Spans[lastSpanNo].Value, _Spans[firstSpanNo].Value))
				{
					AttributeSpan<T>[] spans = _Spans.RemoveRange(firstSpanNo + 1, lastSpanNo - firstSpanNo);
					spans[firstSpanNo].Length = firstLength + lastLength;
					return new AttributeRun<T>(spans, true);
				}
				else
				{
					AttributeSpan<T>[] spans = _Spans.RemoveRange(firstSpanNo + 1, lastSpanNo - firstSpanNo - 1);
					spans[firstSpanNo].Length = firstLength;
					spans[firstSpanNo + 1].Length = lastLength;
					return new AttributeRun<T>(spans, true);
				}
			}
		}
	}
}
