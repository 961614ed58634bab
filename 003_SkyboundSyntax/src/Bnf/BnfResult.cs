/*
 * Collects the captures produced by a match in a growable array with a separate count, exposed
 * read-only through a live list view. Callers can read the count and later set it back to drop
 * captures from the end, remove a range, or rename the newest captures in place. Index and Length
 * describe the span from the first capture's start to the last capture's end.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Skybound.Syntax.Bnf
{
    public sealed class BnfResult
    {
        private int CaptureCount = 0;
        private BnfCapture[] CaptureArray = new BnfCapture[10];
        private readonly CapturesList _CapturesList;

        public BnfResult()
        {
            this._CapturesList = new CapturesList(this);
        }

        public bool Success
        {
            get;
            set;
        }

        public int Index
        {
            get { return CaptureCount == 0 ? 0 : CaptureArray[0].Index; }
        }

        public int Length
        {
            // Assumes captures are stored in order: (3, 2) followed by (7, 4) gives Index 3 and
            // Length 7 + 4 - 3 = 8.
            get { return CaptureCount == 0 ? 0 : CaptureArray[CaptureCount - 1].Index + CaptureArray[CaptureCount - 1].Length - CaptureArray[0].Index; }
        }

        public IReadOnlyList<BnfCapture> Captures
        {
            get { return _CapturesList; }
        }

        public void AddCapture(BnfCapture capture)
        {
            // Grows once the count reaches one less than capacity, doubling with a floor of 20;
            // with the initial 10 slots, the tenth add resizes the array to 20 first.
            if (CaptureCount == CaptureArray.Length - 1)
            {
                Array.Resize(ref CaptureArray, Math.Max(CaptureArray.Length, 10) * 2);
            }

            CaptureArray[CaptureCount++] = capture;
        }

        public int GetCaptureCount()
        {
            return CaptureCount;
        }

        public void SetCaptureCount(int newCaptureCount)
        {
            CaptureCount = newCaptureCount;
        }

        public void RemoveCaptureRange(int index, int count)
        {
            if (count > 0)
            {
               // Shifts the captures after the range down over it, unless the range already ends
               // at the count, where lowering the count is enough.
               if (index != CaptureCount - count)
                    Array.Copy(CaptureArray, index + count, CaptureArray, index, CaptureCount - index - count);
               CaptureCount -= count;
            }
        }

        public void PrefixCaptures(string prefix, int count)
        {
            for (int i = 0; i < count; i++)
            {
                // Writes through the array element because BnfCapture is a struct; the newest
                // count captures get the prefix.
                CaptureArray[CaptureCount - i - 1].QualifiedName = prefix + CaptureArray[CaptureCount - i - 1].QualifiedName;
            }
        }

        /// <summary>
        /// Reads the owner's array and count on every access, so it reflects later additions and
        /// removals.
        /// </summary>
        private class CapturesList : IReadOnlyList<BnfCapture>
        {
            public CapturesList(BnfResult result)
            {
                this.Result = result;
            }

            private readonly BnfResult Result;

            public BnfCapture this[int index]
            {
                get
                {
                    if (index < 0 || index >= Result.CaptureCount)
                        throw new ArgumentOutOfRangeException("index");
                    return Result.CaptureArray[index];
                }
            }

            public int Count
            {
                get { return Result.CaptureCount; }
            }

            public IEnumerator<BnfCapture> GetEnumerator()
            {
                for (int i = 0; i < Result.CaptureCount; i++)
                    yield return Result.CaptureArray[i];
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
    }
}
