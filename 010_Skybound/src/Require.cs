using System;
using System.Diagnostics;
using System.Security;

namespace Skybound
{
    /// <summary>
    /// These checks throw argument exceptions on failure and return nothing.
    /// </summary>
    public static class Require
    {
        /// <summary>
        ///    Throws an ArgumentNullException if the specified value is NULL.
        /// </summary>
        /// <param name="obj">
        ///   The value to check.
        /// </param>
        /// 
        /// <param name="argName">
        ///    The name of the argument.
        /// </param>
        /// 
        /// <exception cref="ArgumentNullException">
        ///   If (obj == null).
        /// </exception>
        [DebuggerHidden]
        public static void NotNull(object obj, string argName)
        {
            if (obj == null)
                throw new ArgumentNullException(argName);
        }

        /// <summary>
        ///   Throws an ArgumentException if the specified test condition is false.
        /// </summary>
        /// 
        /// <param name="mustBeTrue">
        ///   The value to test.
        /// </param>
        /// 
        /// <param name="message">
        ///    Exception message.
        /// </param>
        /// 
        /// <exception cref="ArgumentException">
        ///   If (mustBeTrue == false).
        /// </exception>
        [DebuggerHidden]
        public static void True(bool mustBeTrue, string message)
        {
            if (!mustBeTrue)
                throw new ArgumentException(message);
        }

        /// <summary>
        ///   Throws an ArgumentException if the specified value is true.
        /// </summary>
        /// 
        /// <param name="mustBeFalse">
        ///   The value to test.
        /// </param>
        /// 
        /// <param name="message">
        ///    Exception message.
        /// </param>
        /// 
        /// <exception cref="ArgumentException">
        ///   If (mustBeFalse == true).
        /// </exception>
        [DebuggerHidden]
        public static void False(bool mustBeFalse, string message)
        {
            if (mustBeFalse)
                throw new ArgumentException(message);
        }

        /// <summary>
        ///    Throws an ArgumentOutOfRangeException if the specified value is outside a given range.
        /// </summary>
        /// <param name="value">
        ///   The value to check.
        /// </param>
        /// 
        /// <param name="minimum">
        ///   Minimum allowed value.
        /// </param>
        /// 
        /// <param name="maximum">
        ///   Maximum allowed value.
        /// </param>
        /// 
        /// <param name="argName">
        ///    The name of the argument.
        /// </param>
        /// 
        /// <exception cref="ArgumentOutOfRangeException">
        ///   If (value &lt; minimum || value &gt; maximum).
        /// </exception>
        [DebuggerHidden]
        public static void InRange(int value, int minimum, int maximum, string argName)
        {
            // Both bounds are inclusive. A value equal to minimum or maximum passes, and the
            // exception message lists both limits.
            if (value < minimum || value > maximum)
                throw new ArgumentOutOfRangeException(argName, value, "Minimum=" + minimum + " Maximum=" + maximum);
        }

        /// <summary>
        ///    Throws an ArgumentOutOfRangeException if the specified value is outside the range from 0 to maximum.
        /// </summary>
        /// <param name="value">
        ///   The value to check.
        /// </param>
        /// 
        /// <param name="maximum">
        ///   Maximum allowed value.
        /// </param>
        /// 
        /// <param name="argName">
        ///    The name of the argument.
        /// </param>
        /// 
        /// <exception cref="ArgumentOutOfRangeException">
        ///   If (value &lt; 0 || value &gt; maximum).
        /// </exception>
        [DebuggerHidden]
        public static void InRange(int value, int maximum, string argName)
        {
            // The lower bound is fixed at 0, inclusive. Negative values always fail.
            if (value < 0 || value > maximum)
                throw new ArgumentOutOfRangeException(argName, value, "Minimum=0 Maximum=" + maximum);
        }

        /// <summary>
        ///    Throws an ArgumentOutOfRangeException if the given mustBeTrue is false.
        /// </summary>
        /// <param name="value">
        ///   The value to display.
        /// </param>
        /// 
        /// <param name="mustBeTrue">
        ///    The boolean value that describes if the test failed or not..
        /// </param>
        /// 
        /// <param name="argName">
        ///    The name of the argument.
        /// </param>
        /// 
        /// <exception cref="ArgumentOutOfRangeException">
        ///   If (mustBeTrue == false).
        /// </exception>
        [DebuggerHidden]
        public static void InRange(int value, bool mustBeTrue, string argName)
        {
            // The check is only the caller's condition. Value is used only in the exception, and
            // nothing is compared here.
            if (!mustBeTrue)
                throw new ArgumentOutOfRangeException(argName, value, "Test failed");
        }
    }
}
