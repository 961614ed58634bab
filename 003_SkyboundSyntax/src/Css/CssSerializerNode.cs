using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;



namespace Skybound.Syntax.Css {

  /// <summary>
  /// Contains extension methods and helpers for ICssSerializerNode;
  /// </summary>
  public static class CssSerializerNode {

    /// <summary>
    /// Memoization cache for immutable node types, per serializer mode
    /// </summary>
    static readonly ConditionalWeakTable<CssNodeAnnotation, ConcurrentDictionary<CssSerializerMode, ICssSerializerNode>> SerializerNodeModeCache = new ConditionalWeakTable<CssNodeAnnotation, ConcurrentDictionary<CssSerializerMode, ICssSerializerNode>>();


    /// <summary>
    /// Creates a new node wrapper for the specified node annotation and child collection.
    /// </summary>
    public static ICssSerializerNode Create(CssNodeAnnotation nodeAnnotation, IEnumerable<ICssSerializerNode> childNodes) {
      return new ImmutableCssAnnotationNode(nodeAnnotation, childNodes);
    }


    /// <summary>
    /// Converts the specified node syntax tree to a CSS serializer node tree.
    /// </summary>
    public static ICssSerializerNode ToSerializerNode(this SyntaxNode syntaxNode, Func<SyntaxNode, CssNodeAnnotation> getAnnotation = null, CssSerializerMode mode = CssSerializerMode.Document) {

      if (syntaxNode == null)
        throw new ArgumentNullException("syntaxNode");

      // Default to looking up the first annotation
      if (getAnnotation == null) {
        // The default lookup is also used below to filter comment children, so a custom
        // getAnnotation changes both steps.
        getAnnotation = sn => (CssNodeAnnotation)sn.GetAnnotation(typeof(CssNodeAnnotation));
      }


      var syntaxAnnotation = getAnnotation(syntaxNode);


      IEnumerable<SyntaxNode> children = syntaxNode.ChildNodes;

      // Remove all comment annotations syntax nodes if this is a preview
      if (mode == CssSerializerMode.Preview) {
        // Filtering is lazy, and getAnnotation runs again for each child whenever the children are
        // enumerated.
        children = children.Where(c => !(getAnnotation(c) is CssCommentAnnotation));
      }


      // Recurse into all child nodes and convert them to a new serializer node
      var serializerNode = Create(syntaxAnnotation, children.Select(child => ToSerializerNode(child, getAnnotation, mode)));


      // Run any node processors
      if (mode != CssSerializerMode.Unprocessed && syntaxAnnotation != null ) {
        if (syntaxAnnotation.SerializerNodeProcessor != null) {

          // Check if this node is immutable and retrieve it from the cache if available
          ICssSerializerNode processedSerializerNode;
          // Only annotations without child nodes are cached, since their output cannot depend on
          // children. The key is the annotation together with the mode.
          if (!syntaxAnnotation.SupportsChildNodes && SerializerNodeModeCache.GetOrCreateValue(syntaxAnnotation).TryGetValue(mode, out processedSerializerNode)) {
            return processedSerializerNode;
          }

          // Process this node
          serializerNode = syntaxAnnotation.SerializerNodeProcessor.Process(serializerNode, mode) ?? serializerNode;

          // Cache this node annotation if it doesn't support child nodes
          if (!syntaxAnnotation.SupportsChildNodes && serializerNode != null) {
            SerializerNodeModeCache.GetOrCreateValue(syntaxAnnotation)[mode] = serializerNode;
          }
        }
      }


      return serializerNode;
    }


    /// <summary>
    /// Converts the specified syntax node tree to a CSS string.
    /// </summary>
    public static String ToCssString(this SyntaxNode node, CssFormatting formatting, CssSerializerMode mode = CssSerializerMode.Default) {
      // The mode chooses comment removal and processing, while formatting only affects how the
      // serializer lays out the text.
      return new CssStringSerializer(formatting).SerializeToString(node.ToSerializerNode(mode: mode));
    }



    /// <summary>
    /// Simple immutable implementation of ICssSerializerNode.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    sealed class ImmutableCssAnnotationNode : ICssSerializerNode {

      readonly CssNodeAnnotation _NodeAnnotation;
      readonly IEnumerable<ICssSerializerNode> _ChildNodes;


      public ImmutableCssAnnotationNode(CssNodeAnnotation nodeAnnotation, IEnumerable<ICssSerializerNode> childNodes) {
        _NodeAnnotation = nodeAnnotation;
        // A null child collection becomes an empty one, so ChildNodes never returns null.
        _ChildNodes = childNodes ?? EmptyArray<ICssSerializerNode>.Instance;
      }


      public CssNodeAnnotation NodeAnnotation { get { return _NodeAnnotation; } }
      public IEnumerable<ICssSerializerNode> ChildNodes { get { return _ChildNodes; } }
    }

  }  // cls
}  // ns
