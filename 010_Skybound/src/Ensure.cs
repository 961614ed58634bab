using System;

namespace Skybound
{
    /// <summary>
    /// Like Require, but each check passes its value back, so it can wrap a return expression.
    /// Failures name the parameter "$returnvalue".
    /// </summary>
    public static class Ensure
    {
        /// <summary>
        ///   Throws an ArgumentNullException if the specified value is NULL.
        /// </summary>
        /// <typeparam name="TObject">Object type.</typeparam>
        /// <param name="returnValue">The value to test.</param>
        /// <returns>The returnValue is returned if no ArgumentNullException is thrown.</returns>
        /// <exception cref="ArgumentNullException">If <c>returnValue == null</c>.</exception>
        public static TObject NotNull<TObject>(TObject returnValue) where TObject : class
        {
            // The generic class constraint makes this a reference check. Value types cannot be
            // passed.
            if (returnValue == null)
                throw new ArgumentNullException("$returnvalue");
            return returnValue;
        }

        /// <summary>
        ///   Throws an ArgumentException if the specified test condition is false.
        /// </summary>
        /// <typeparam name="TObject">Object type.</typeparam>
        /// <param name="returnValue">The object value to return.</param>
        /// <param name="mustBeTrue">The condition tested.</param>
        /// <param name="message">Exception message.</param>
        /// <returns>The returnValue is returned if no ArgumentException is thrown.</returns>
        /// <exception cref="ArgumentException">if test fails.</exception>
        public static TObject True<TObject>(TObject returnValue, bool mustBeTrue, string message) where TObject : class
        {
            // The value is returned unchanged. It may be null, because only the condition is
            // tested.
            if (!mustBeTrue)
                throw new ArgumentException(message);
            return returnValue;
        }

        /// <summary>
        ///   Throws an ArgumentOutOfRangeException if the specified value is outside a given range.
        /// </summary>
        /// <param name="value">
        ///   The value to check.
        /// </param>
        /// <param name="minimum">Minimum allowed value.</param>
        /// <param name="maximum">Maximum allowed value.</param>
        /// <returns>The value is returned if no ArgumentOutOfRangeException is thrown.</returns>
        /// <exception cref="ArgumentOutOfRangeException">If <c>value</c> is not within <paramref name="minimum"/> and <paramref name="maximum"/>.</exception>
        public static int InRange(int value, int minimum, int maximum)
        {
            // Both bounds are inclusive. For example, InRange(5, 0, 5) returns 5.
            if (value < minimum || value > maximum)
                throw new ArgumentOutOfRangeException("$returnvalue", value, "Minimum=" + minimum + " Maximum=" + maximum);
            return value;
        }

        /// <summary>
        ///   Throws an ArgumentOutOfRangeException if the specified value is outside a given range.
        /// </summary>
        /// <param name="value">The value to check.</param>
        /// <param name="maximum">Maximum allowed value.</param> 
        /// <returns>The value is returned if no ArgumentOutOfRangeException is thrown.</returns>
        /// <exception cref="ArgumentOutOfRangeException">If <c>value</c> is not within 0 and <paramref name="maximum"/>.</exception>
        public static int InRange(int value, int maximum)
        {
            // The range runs from 0 to maximum inclusive, so negative values always throw.
            if (value < 0 || value > maximum)
                throw new ArgumentOutOfRangeException("$returnvalue", value, "Minimum=0 Maximum=" + maximum);
            return value;
        }
    }
}
