using System;
using System.Collections.Generic;
using System.Linq;

namespace Skybound.Selective
{
  /// <summary>
  /// Provides a non-generic static utility class to construct an instance of the
  /// <see cref="Optional"/> structure.
  /// </summary>
  public static class Optional
  {
    /// <summary>Initializes an Optional structure that contains the specified value.</summary>
    /// <typeparam name="T">The type of value that may be contained by the structure.</typeparam>
    /// <param name="value">The reference to a value to be contained by the structure.</param>
    /// <returns>An instance of the Optional structure that contains the given value.</returns>
    public static Optional<T> Value<T>(T value)
    {
      return new Optional<T>(value);
    }

    /// <summary>Returns an instance of the Optional structure that contains true.</summary>
    public static readonly Optional<bool> True = new Optional<bool>(true);

    /// <summary>Returns an instance of the Optional structure that contains false.</summary>
    public static readonly Optional<bool> False = new Optional<bool>(false);
  }

  /// <summary>Represents an optional value, which may or may not contain a value of the specified type.</summary>
  /// <typeparam name="T">The type of the value contained by this instance.</typeparam>
  public struct Optional<T> : IEquatable<Optional<T>>
  {
    /// <summary>Returns an empty instance of the Optional structure.</summary>
    public static readonly Optional<T> Empty = default(Optional<T>);

    /// <summary>Initializes an instance of the <see cref="Optional{T}"/> structure to the specified value.</summary>
    /// <param name="value">A reference to the value to be associated with this instance of the structure.</param>
    public Optional(T value)
    {
      // This constructor always sets HasValue, even when value is null, so a null is a real
      // contained value and not an empty state.
      this._Value = value;
      this._HasValue = true;
    }

    /// <summary>Intializes an instance of the <see cref="Optional{T}"/> structure to the specified value, and if necessary,
    /// asserts whether the value is empty.</summary>
    /// <param name="value">A reference to the value to be associated with this instance of the structure.</param>
    /// <param name="hasValue">true to assert that the value contained by this instance is non-empty; otherwise false.</param>
    /// <remarks>
    ///   This constructor is useful for assigning a custom value that represents an empty state.
    ///   If hasValue is true, the structure contains the given value; otherwise, the structure
    ///   contains a null reference and may never be assigned a value until a new instance is created
    ///   without using this constructor. The latter option is useful for ensuring that the empty state
    ///   does not become ambiguous as a result of programmer-error.
    /// </remarks>
    public Optional(T value, bool hasValue)
    {
      // When hasValue is false, the stored value is forced to default. This keeps Equals and
      // GetHashCode consistent for empty instances regardless of the argument passed.
      this._Value = (hasValue ? value : default(T));
      this._HasValue = hasValue;
    }

    /// <summary>Explicitly extracts the value from an instance of the <see cref="Optional{T}"/> structure.</summary>
    /// <exception cref="InvalidOperationException">The Optional has no value.</exception>
    public static explicit operator T(Optional<T> optional)
    {
      return optional.Value;
    }

    /// <summary>Converts a reference to a value implicitly into an optional instance.</summary>
    public static implicit operator Optional<T>(T value)
    {
      // Because of this implicit conversion, assigning null to an Optional of a reference type
      // produces a non-empty Optional that contains null.
      return new Optional<T>(value);
    }

    private readonly T _Value;
    private readonly bool _HasValue;

    /// <summary>Gets the value contained by this instance.</summary>
    /// <exception cref="InvalidOperationException">The Optional structure is empty, and
    /// has no readable value.</exception>
    public T Value
    {
      get
      {
        if (!_HasValue)
          throw new InvalidOperationException();
        
        return _Value;
      }
    }

    /// <summary>Determines whether the Optional structure has a readable value. This property is false
    /// if the instance contains an empty value.</summary>
    /// <returns>True if HasValue is true, and the value may be retrieved using <see cref="Value"/> or
    /// lambda expression.</returns>
    public bool HasValue => _HasValue;

    /// <summary>Retrieves the current value or uses the given value as a default.</summary>
    /// <param name="defaultValue">The default value to use.</param>
    /// <returns>The value if <see cref="HasValue"/> is true; otherwise the given
    /// <paramref name="defaultValue"/>.</returns>
    public T GetValueOrDefault(T defaultValue = default(T))
    {
      if (!_HasValue)
        return defaultValue;

      return _Value;
    }

    /// <summary>Casts the specified object in the value of this instance to the specified result type.</summary>
    /// <typeparam name="TResult">The reference type to cast the value to.</typeparam>
    /// <returns>An Optional value bound to the specified result type.</returns>
    public Optional<TResult> Cast<TResult>()
    {
      if (!HasValue)
        return Optional<TResult>.Empty;
      // The cast goes through object and throws InvalidCastException for an incompatible type. A
      // null contained value casts to a reference or nullable TResult without error.
      return new Optional<TResult>((TResult)((Object)_Value));
    }

    /// <summary>Filters the values of an Optional instance based on the specified type.</summary>
    /// <typeparam name="TResult">The value type to filter.</typeparam>
    /// <returns>An Optional value bound to the specified result type.</returns>
    public Optional<TResult> OfType<TResult>()
    {
      // A contained null fails the is test, so OfType turns a present null into an empty Optional,
      // while Cast keeps it.
      if (!HasValue || !((Object)_Value is TResult))
        return Optional<TResult>.Empty;

      return new Optional<TResult>((TResult)((Object)_Value));
    }

    /// <summary>Selects a value based on a specified projection callback.</summary>
    /// <typeparam name="TResult">The type of the resulting value.</typeparam>
    /// <param name="resultSelector">The action that gets the resulting value.</param>
    /// <returns>An Optional value bound to the resulting value.</returns>
    /// <exception cref="ArgumentNullException">resultSelector is null.</exception>
    public Optional<TResult> Select<TResult>(Func<T, TResult> resultSelector)
    {
      if (!HasValue)
        return Optional<TResult>.Empty;

      // resultSelector is invoked only when a value is present, so a null selector throws only in
      // that case.
      return new Optional<TResult>(resultSelector(Value));
    }

    /// <summary>Converts the value of the current Optional object to its equivalent string representation.</summary>
    /// <returns>The string representation of the current value.</returns> 
    public override string ToString()
    {
      // An empty Optional and one that contains an empty string both format as "".
      if (!HasValue)
        return "";
      return Convert.ToString(Value);
    }

    /// <summary>Determines whether the current object is equal to the specified optional value.</summary>
    /// <param name="other">The Optional structure to compare.</param>
    /// <returns>True if the current object and the specified optional value are equal; otherwise false.</returns>
    /// <remarks>
    /// Two Optional structures are equal if both are empty, or if both contain a value that is equal.
    /// </remarks>
    public bool Equals(Optional<T> other)
    {
      // Both parts must match. Empty instances always hold default, so any two empties compare
      // equal, and an empty never equals a present default value.
      return _HasValue == other._HasValue && EqualityComparer<T>.Default.Equals(_Value, other._Value);
    }

    /// <summary>Returns the hash code for this instance.</summary>
    /// <returns>A 32-bit signed integer hash code.</returns>
    public override int GetHashCode()
    {
      // The type hash is mixed in, so different T give different hashes for equal raw values. The
      // seed is arbitrary.
      var hash = unchecked((Int32)4741429 ^ typeof(Optional<T>).GetHashCode());

      // A null value hashes as typeof(T), so a contained null and an empty instance differ only
      // through the HasValue term.
      hash ^= (Object.Equals(_Value, null) ? typeof(T).GetHashCode() : _Value.GetHashCode());

      return unchecked(hash ^ _HasValue.GetHashCode());
    }

    /// <summary>Determines whether the current object is equal to another object of the same type.</summary>
    /// <param name="obj">An object to compare with this object.</param>
    /// <returns>True if the current instance is equal to the specified object; otherwise false.</returns>
    /// <remarks>
    ///   This method defines equality as being that the compared object is an Optional structure
    ///   that contains an equivalent value. If either object is empty, the objects are equal
    ///   if both objects are empty.
    ///   To compare an instance of the Optional structure to a value, use operator
    ///   overloads.
    /// </remarks>
    public override bool Equals(object obj)
    {
      if (!(obj is Optional<T>))
        return false;

      return Equals((Optional<T>)obj);
    }

    /// <summary>Determines whether an instance of the Optional structure is equal to another specified Optional structure.</summary>
    /// <param name="a">The Optional structure to compare.</param>
    /// <param name="b">The other Optional structure to compare.</param>
    /// <returns>True if the Optional structures contain equal value types; otherwise false.</returns>
    /// <remarks>
    ///   This method defines equality as being that the equated objects are Optional structures
    ///   that contain equivalent values. If either object is empty, the objects are equal
    ///   if both structures are empty.
    ///   To compare an instance of the Optional structure to a value, use operator
    ///   overloads.
    /// </remarks>
    public static bool operator ==(Optional<T> a, Optional<T> b)
    {
      return a.Equals(b);
    }

    /// <summary>Determines whether an instance of the Optional structure is not equal to another specified Optional structure.</summary>
    /// <param name="a">The Optional structure to compare.</param>
    /// <param name="b">The other Optional structure to compare.</param>
    /// <returns>True if the Optional structures do not contain equal value types; otherwise false.</returns>
    /// <remarks>
    ///   This method defines equality as being that the equated objects are Optional structures
    ///   that contain equivalent values. If either object is empty, the objects are equal
    ///   if both structures are empty.
    ///   To compare an instance of the Optional structure to a value, use operator
    ///   overloads.
    /// </remarks>
    public static bool operator !=(Optional<T> a, Optional<T> b)
    {
      return !a.Equals(b);
    }
  }
}
