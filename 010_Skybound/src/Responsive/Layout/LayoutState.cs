using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Skybound.Responsive.Layout
{
	/// <summary>
	///  Defines layout state values and relationships.
	/// </summary>
	/// <remarks>
	///  <para>Where necessary, all <see cref="LayoutState"/> properties are considered
	///  immutable; all instance members that appear to change the state will instead
	///  produce a copy of the <see cref="LayoutState"/> with the requested change.</para>
	/// </remarks>
	public struct LayoutState : IEquatable<LayoutState>
	{
		// Immutable.
		private Pair[] Values;
		
		/// <summary>
		///  Gets the layout area, defining the layout bounds of elements in the layout
		///  system.
		/// </summary>
		public static readonly Property<Rect32> LayoutArea = new Property<Rect32> ( "LayoutArea" );
		
		/// <summary>
		///  Gets the size of sibling elements, influencing the proportional size of
		///  subsequent siblings.
		/// </summary>
		public static readonly Property<Size32> SizeOfSiblings = new Property<Size32> ( "SizeOfSiblings" );
		
		/// <summary>
		///  Gets the stack size of sibling elements, influencing the size of siblings
		///  perpendicular to the size of previous siblings.
		/// </summary>
		public static readonly Property<Size32> StackSizeOfSiblings = new Property<Size32> ( "StackSizeOfSiblings" );
		
		/// <summary>
		///  Specifies a layout property.
		/// </summary>
		/// <typeparam name="T">The type of layout values applicable to this property.</typeparam>
		public class Property<T>
		{
			/// <summary>
			///  Initializes a new <see cref="Property{T}"/>.
			/// </summary>
			/// <param name="propertyName">The name of the property.</param>
			public Property ( string propertyName )
			{
				this._PropertyName = propertyName ?? "";
			}
			
			/// <summary>
			///  Gets the name of the property as provided when the <see cref="Property{T}"/>
			///  was created.
			/// </summary>
			public string PropertyName
			{
				get { return this._PropertyName; }
			}
			
			/// <summary>
			///  Returns a string that represents the current object.
			/// </summary>
			public override string ToString ()
			{
				return this.PropertyName;
			}
			
			private readonly string _PropertyName;
			
			static Property ()
			{
				// <seealso cref="LayoutState.GetValue{T}(Property{T})"/>
				object fromSequence;
				// <seealso cref="SetValueCopy{T}(Property{T}, T)"/>
				object toSequence;
				
				if ( typeof ( T ) == typeof( int ) )
				{
					fromSequence = new Func<HybridSequence, int> ( r => r [ 0 ] );
					toSequence = new Func<int, HybridSequence> ( v => HybridSequence.Create ( v ) );
				}
				else if ( typeof ( T ) == typeof( int[] ) )
				{
					// Convert to array.
					fromSequence = new Func<HybridSequence, int[]> ( r => r.ToArray () );
					toSequence = new Func<int[], HybridSequence> ( r => HybridSequence.Create ( r ) );
				}
				else if ( typeof ( T ) == typeof ( Rect32 ) )
				{
					fromSequence = new Func<HybridSequence, Rect32> ( r => new Rect32 ( r [ 0 ], r [ 1 ], r [ 2 ], r [ 3 ] ) );
					toSequence = new Func<Rect32, HybridSequence> ( r => HybridSequence.Create ( r.X, r.Y, r.Width, r.Height ) );
				}
				else if ( typeof ( T ) == typeof ( Padding32 ) )
				{
					fromSequence = new Func<HybridSequence, Padding32> ( r => new Padding32 ( r [ 0 ], r [ 1 ], r [ 2 ], r [ 3 ] ) );
					toSequence = new Func<Padding32, HybridSequence> ( p => HybridSequence.Create ( p.Left, p.Top, p.Right, p.Bottom ) );
				}
				else if ( typeof ( T ) == typeof ( Size32 ) )
				{
					fromSequence = new Func<HybridSequence, Size32> ( r => new Size32 ( r [ 0 ], r [ 1 ] ) );
					toSequence = new Func<Size32, HybridSequence> ( s => HybridSequence.Create ( s.Width, s.Height ) );
				}
				else if ( typeof ( T ) == typeof ( Point32 ) )
				{
					fromSequence = new Func<HybridSequence, Point32> ( r => new Point32 ( r [ 0 ], r [ 1 ] ) );
					toSequence = new Func<Point32, HybridSequence> ( p => HybridSequence.Create ( p.X, p.Y ) );
				}
				else if ( typeof ( T ).IsEnum )
				{
					fromSequence = new Func<HybridSequence, T> ( r => ( T ) Enum.ToObject ( typeof ( T ), r [ 0 ] ) );
					toSequence = new Func<T, HybridSequence> ( e => HybridSequence.Create ( ( int ) Convert.ChangeType ( e, typeof ( int ) ) ) );
				}
				else
				{
					throw new NotSupportedException ();
				}
				
				Property<T>.FromSequence = ( Func<HybridSequence, T> ) fromSequence;
				Property<T>.ToSequence = ( Func<T, HybridSequence> ) toSequence;
			}
			
			internal static readonly Func<HybridSequence, T> FromSequence;
			internal static readonly Func<T, HybridSequence> ToSequence;
		}
		
		/// <summary>
		///  Creates a <see cref="LayoutState"/> that initializes the <see cref="LayoutArea"/>
		///  property with the specified size.
		/// </summary>
		/// <param name="layoutAreaSize">The size of the layout area.</param>
		public static LayoutState WithLayoutAreaSize ( Size32 layoutAreaSize, Padding32 padding )
		{
			LayoutState state = default ( LayoutState );
			state = state.SetValueCopy ( LayoutState.LayoutArea, new Rect32 ( 0, 0, layoutAreaSize.Width, layoutAreaSize.Height ).DeflateCopy ( padding ) );
			return state;
		}
		
		/// <summary>
		///  Returns an effective value of a property in a layout state.
		/// </summary>
		/// <typeparam name="T">The type of value to retrieve.</typeparam>
		/// <param name="property">The property whose value is to be retrived.</param>
		public T GetValue<T> ( Property<T> property )
		{
			return this.GetValue < T > ( property, () => default ( T ) );
		}
		
		/// <summary>
		///  Returns an effective value of a property in a layout state, or a default value
		///  if there is no effective value.
		/// </summary>
		/// <remarks>
		///  <para>This function should be used when the value has a special interpretation when
		///  there is no effective value specified in a <see cref="LayoutState"/>, and there
		///  is no default convention; e.g. where the interpretation differs from the default
		///  value of the type.</para>
		/// </remarks>
		/// <typeparam name="T">The type of value to retrieve.</typeparam>
		/// <param name="property">The property whose value is to be retrived.</param>
		/// <param name="getDefault">Invoked to retrieve the default value.</param>
		public T GetValue<T> ( Property<T> property, Func<T> getDefault )
		{
			Require.NotNull ( property, "property" );
			Require.NotNull ( getDefault, "getDefault" );
			
			if ( this.Values == null )
			{
				return getDefault ();
			}

			int index = Array.FindIndex ( this.Values, v => v.Property == ( property as object ) );
			if ( index == -1 )
			{
				return getDefault ();
			}
			
			return Property<T>.FromSequence ( this.Values[index].ValueSequence );
		}
		
		/// <summary>
		///  Returns a value indicatingn whether there is an effective value of a layout property,
		///  i.e. if a value has been set on this <see cref="LayoutState"/>.
		/// </summary>
		/// <typeparam name="T">The type of the value.</typeparam>
		/// <param name="property">The property in question.</param>
		public bool HasValue<T> ( Property<T> property )
		{
			return this.Values != null && Array.FindIndex ( this.Values, v => v.Property == ( property as object ) ) >= 0;
		}
		
		/// <summary>
		///  Returns a <see cref="LayoutState"/> instance with the state of the specified property
		///  reset.
		/// </summary>
		/// <param name="property">The property whose effectiveness is to be removed.</param>
		/// <typeparam name="T">The type of value to erase.</typeparam>
		/// <returns>Returns a new <see cref="LayoutState"/>.</returns>
		public LayoutState ResetValueCopy<T> ( Property<T> property )
		{
			Require.NotNull ( property, "property" );
			
			if ( this.Values != null )
			{
				int index = Array.FindIndex ( this.Values, p => ( property as object ) == p.Property );
				
				if ( index >= 0 )
				{
					if ( this.Values.Length == 1 )
					{
						return default ( LayoutState );
					}
					
					return new LayoutState ()
					{
						Values = ArrayHelpers.RemoveRange ( this.Values, index, 1 )
					};
				}
			}
			
			return this;
		}
		
		/// <summary>
		///  Gets a value indicating whether this <see cref="LayoutState"/> is an empty
		///  <see cref="LayoutState"/> containing no valid values.
		/// </summary>
		public bool IsEmpty
		{
			get { return this.Values == null || this.Values.Length == 0; }
		}
		
		/// <summary>
		///  Retrieves the effective length of a sequence value in the layout state.
		/// </summary>
		/// <typeparam name="T">The integer sequence type of the value.</typeparam>
		/// <param name="property">The property whose value will be inspected.</param>
		/// <returns>Returns the length of the sequence, or 0 if the property has no value.</returns>
		public int GetValueLength<T> ( Property<T> property )
		{
			Require.NotNull ( property, "property" );
			
			if ( this.Values == null )
			{
				return 0;
			}
			
			int index = Array.FindIndex ( this.Values, v => v.Property == ( property as object ) );
			if ( index == -1 )
			{
				return 0;
			}
			
			return this.Values[index].ValueSequence.Length;
		}
		
		/// <summary>
		///  Retrieves an element in a sequence in the <see cref="LayoutState"/>.
		/// </summary>
		/// <param name="property">The property to retrieve the sequence value from.</param>
		/// <param name="index">The zero-based index of the element to retrieve.</param>
		/// <returns>Returns the integer at the specified index, or 0 if the property has no value.</returns>
		public int GetValueElement<T> ( Property<T> property, int index )
		{
			#if DEBUG
				if ( index < 0 )
					throw new ArgumentOutOfRangeException ( "index" );
			#endif
			Require.NotNull ( property, "property" );
			
			if ( this.Values == null )
			{
				return 0;
			}
			
			int propertyIndex = Array.FindIndex ( this.Values, v => v.Property == ( property as object ) );
			if ( propertyIndex == -1 )
			{
				return 0;
			}
			
			return this.Values[propertyIndex].ValueSequence[index];
		}
		
		/// <summary>
		///  Enumerates the values of the specified sequence property.
		/// </summary>
		/// <param name="property">The property to retrieve the sequence value from.</param>
		/// <returns>Returns an <see cref="IEnumerable{T}"/>.</returns>
		public IEnumerable<int> EnumerateValues<T> ( Property<T> property )
		{
			Require.NotNull ( property, "property" );
			
			if ( this.Values == null )
			{
				return EmptyArray;
			}
			
			int propertyIndex = Array.FindIndex ( this.Values, v => v.Property == ( property as object ) );
			if ( propertyIndex == -1 )
			{
				return EmptyArray;
			}
			
			return this.Values[propertyIndex].ValueSequence;
		}
		
		
		/// <summary>
		///  Returns a copy of this <see cref="LayoutState"/> with the value of a property set.
		/// </summary>
		/// <typeparam name="T">The type of values for the property.</typeparam>
		/// <param name="property">The property.</param>
		/// <param name="value">The value of the property.</param>
		public LayoutState SetValueCopy<T> ( Property<T> property, T value )
		{
			Require.NotNull ( property, "property" );
			
			var newValue = Property<T>.ToSequence ( value );
			Pair[] values;
			
			if ( this.Values == null )
			{
				values = new Pair[]
				{
					new Pair ( property, newValue )
				};
			}
			else
			{
				int index = Array.FindIndex ( this.Values, v => v.Property == ( property as object ) );
				if ( index == -1 )
				{
					values = ArrayHelpers.Insert ( this.Values, this.Values.Length, new Pair ( property, newValue ) );
				}
				else
				{
					values = ( Pair[] ) this.Values.Clone ();
					values[index].ValueSequence = newValue;
				}
			}
			
			return new LayoutState ()
			{
				Values = values
			};
		}
		
		/// <summary>
		///  Returns a copy of this <see cref="LayoutState"/> with a new value for a property,
		///  where the value is calculated using a delegate. If the property's value has
		///  no effective value, no change is made.
		/// </summary>
		/// <typeparam name="T">The type of values for the property.</typeparam>
		/// <param name="property">The property being modified.</param>
		/// <param name="valueSelector">A function that calculates the new value.</param>
		public LayoutState SetValueCopy<T> ( Property<T> property, Func<T, T> valueSelector )
		{
			Require.NotNull ( property, "property" );
			Require.NotNull ( valueSelector, "valueSelector" );
			
			if ( !this.HasValue ( property ) )
			{
				return this;
			}
			
			return this.SetValueCopy ( property, valueSelector ( this.GetValue ( property ) ) );
		}
		
		/// <summary>
		///  Returns a copy of this <see cref="LayoutState"/> with a new value for a property,
		///  where the value is calculated using a delegate.
		/// </summary>
		/// <remarks>
		///  <para>This method overload should be used when the new value is derived from the
		///  previous value but there is no effective value specified in the <see cref="LayoutState"/>,
		///  and there is no default convention; e.g. where the interpretation differs from
		///  the default value of the type.</para>
		/// </remarks>
		/// <typeparam name="T">The type of values for the property.</typeparam>
		/// <param name="property">The property being modified.</param>
		/// <param name="valueSelector">A function that calculates the new value.</param>
		/// <param name="getDefault">Invoked to retrieve the default value.</param>
		public LayoutState SetValueCopy<T> ( Property<T> property, Func<T, T> valueSelector, Func<T> getDefault )
		{
			Require.NotNull ( property, "property" );
			Require.NotNull ( valueSelector, "valueSelector" );
			Require.NotNull ( getDefault, "getDefault" );
			
			return this.SetValueCopy ( property, valueSelector ( this.GetValue ( property, getDefault ) ) );
		}
		
		public LayoutState SetValueDefaultCopy<T> ( Property<T> property, T value )
		{
			Require.NotNull ( property, "property" );
			
			// Test whether the value is already set.
			if ( ( this.Values == null ? -1 : Array.FindIndex ( this.Values, v => v.Property == ( property as object ) ) ) != -1 )
			{
				return this;
			}
			
			return SetValueCopy ( property, value );
		}
		
		/// <summary>
		///  Tests whether this instance is equal to another instance.
		/// </summary>
		/// <param name="other">Another <see cref="LayoutState"/>.</param>
		public bool Equals ( LayoutState other )
		{
			// Assume struct instances are equal if their lists are the same instance.
			if ( this.Values == other.Values )
			{
				return true;
			}
			if ( this.Values == null || other.Values == null || this.Values.Length != other.Values.Length )
			{
				return false;
			}
			
			// Always move the check point to the next element after an object has been confirmed as equal to an object in
			// the comparison array, so that the check doesn't carry on if a duplicate exists in the array.
			int checkPoint = 0;
			
			for ( int i = 0; i < this.Values.Length; i++ )
			{
				bool found = false;
				
				// Check following pairs, since the pairs will likely be for different properties.
				for ( int j = checkPoint; j < other.Values.Length; j++ )
				{
					if ( this.Values[i].Property == other.Values[j].Property && this.Values[i].ValueSequence == other.Values[j].ValueSequence )
					{
						if ( j == checkPoint )
						{
							checkPoint++;
						}
						found = true;
						break;
					}
				}
				
				// A pair in this instance was not found in the comparison instance, so the layouts are not identical.
				if ( !found )
				{
					return false;
				}
			}
			
			return true;
		}
		
		/// <summary>
		///  Returns a hash code for this instance.
		/// </summary>
		public override int GetHashCode ()
		{
			return typeof ( LayoutState ).GetHashCode () ^ ( this.Values == null ? 0 : ArrayHelpers.GetHashCodeForContents ( this.Values ) );
		}
		
		/// <summary>
		///  Tests whether this instance is equal to another specified object.
		/// </summary>
		public override bool Equals ( object obj )
		{
			if ( !( obj is LayoutState ) )
			{
				return false;
			}
			
			return this.Equals ( ( LayoutState ) obj );
		}
		
		public static bool operator == ( LayoutState a, LayoutState b )
		{
			return a.Equals ( b );
		}
		
		public static bool operator != ( LayoutState a, LayoutState b )
		{
			return !a.Equals ( b );
		}
		
		
		/// <summary>
		///  Represents a property and its value within a <see cref="LayoutState"/>.
		/// </summary>
		[DebuggerTypeProxy ( typeof ( DebuggerProxy ) )]
		private struct Pair
		{
			public Pair ( object property, HybridSequence valueSequence )
			{
				this.Property = property;
				this.ValueSequence = valueSequence;
			}
			
			public readonly object Property;
			public HybridSequence ValueSequence;
			
			public object GetValue ()
			{
				Type valueType = Property.GetType ().GetGenericArguments () [ 0 ];
				
				return ( typeof ( Property<> )
					.MakeGenericType ( valueType )
					.GetField ( "FromSequence", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static )
					.GetValue ( null ) as Delegate )
					.DynamicInvoke ( ValueSequence );
			}
			
			public override string ToString ()
			{
				// String forms of "Property: " pairs are optimized for debugging.
				
				var pairValue = GetValue ();
				return Convert.ToString ( Property ) + ": " + ( pairValue is Array ? ( ( Array ) pairValue ).JoinToString ( ", " ) : Convert.ToString ( GetValue () ) );
			}
			
			internal class DebuggerProxy
			{
				public DebuggerProxy ( Pair pair )
				{
					this.Pair = pair;
				}
				private readonly Pair Pair;
				
				public string PropertyName
				{
					get { return Convert.ToString ( Pair.Property ); }
				}
				
				public object Value
				{
					get
					{
						Type valueType = Pair.Property.GetType ().GetGenericArguments () [ 0 ];
						
						return ( typeof ( Property<> )
							.MakeGenericType ( valueType )
							.GetField ( "FromSequence", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static )
							.GetValue ( null ) as Delegate )
							.DynamicInvoke ( Pair.ValueSequence );
					}
				}
			}
		}
		
		private static readonly int[] EmptyArray = new int [ 0 ];
	}
}
