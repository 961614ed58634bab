using System;

namespace Skybound.Syntax.Css {
	/// <summary>
	/// Indicates the type of a part of a CSS selector.
	/// </summary>
	public enum CssSelectorPartType {
		/// <summary>
		/// An empty qualifier.
		/// </summary>
		Empty = 0,
		/// <summary>
		/// A single element name, which may be preceded by a namespace.
		/// </summary>
		Ident = 1,
		/// <summary>
		/// An element name preceded by its namespace alias and a pipe.
		/// </summary>
		NamespacePrefixed = 2,
		/// <summary>
		/// Matches an element with the specified ID value.
		/// </summary>
		Id = 3,
		/// <summary>
		/// Matches an element that contains the specified class name.
		/// </summary>
		ClassName = 4,
		/// <summary>
		/// Matches a placeholder.
		/// </summary>
		PlaceHolder = 5,
		/// <summary>
		/// Refers to the parent elements that match the preceding portion of the selector.
		/// </summary>
		ParentReference = 6,
		/// <summary>
		/// Indicates that only elements that match the preceding portion of the selector and that are the direct child of those elements should match.
		/// </summary>
		CombinatorChild = 7,
		/// <summary>
		/// Indicates that any child elements which match the preceding portion's context should match.
		/// </summary>
		CombinatorDescendant = 8,
		/// <summary>
		/// Indicates that an element that matches the context preceding this selector should match this selector if it is the next sibling after a matched element.
		/// </summary>
		CombinatorNextSibling = 9,
		/// <summary>
		/// Indicates that any sibling that follows a sibling which matches the context preceding this selector will match.
		/// </summary>
		CombinatorFollowingSibling = 10,
		/// <summary>
		/// Newly specified, indicates that an element which matches this context starts immediately after a column in a grid that matches the preceding context.
		/// Requires the column-gap module to function.
		/// </summary>
		CombinatorGridColumn = 11,
		/// <summary>
		/// Matches an element that contains the specified attribute.
		/// </summary>
		AttributeExists = 12,
		/// <summary>
		/// Matches an element that contains the specified attribute equal to the specified value.
		/// </summary>
		AttributeEquality = 13,
		/// <summary>
		/// Matches an element that contains the specified attribute with the specified value among a space-separated list of items.
		/// </summary>
		AttributeWhitespaceList = 14,
		/// <summary>
		/// Matches an element that contains the specified attribute with the specified value among a pipe-separated list of items.
		/// </summary>
		AttributePipeList = 15,
		/// <summary>
		/// Matches an element that contains the specified attribute with a value which begins with the specified prefix.
		/// </summary>
		AttributePrefix = 16,
		/// <summary>
		/// Matches an element that contains the specified attribute with a value that ends with the specified suffix.
		/// </summary>
		AttributeSuffix = 17,
		/// <summary>
		/// Matches an element that contains the specified attribute with a value that contains the specified phrase.
		/// </summary>
		AttributeContains = 18,
		/// <summary>
		/// Matches an element that is in the specified state. The same value may be both an Ident and a PseudoClass.
		/// </summary>
		PseudoClass = 19,
		/// <summary>
		/// Matches a fictional element within the specified element of a certain type. The same value may be both an Ident and a PseudoElement.
		/// </summary>
		PseudoElement = 20,
		/// <summary>
		/// Argument to a CSS AnB directive, which is used to specifiy :nth-child-like behavior.
		/// </summary>
		AnB = 21,
		/// <summary>
		/// Quoted string qualifier.
		/// </summary>
		String = 22,
		/// <summary>
		/// Unknown qualifier, may contain an Ident or a string. Invalid on CSS compliant browsers.
		/// </summary>
		Unknown = 23
	}
}
