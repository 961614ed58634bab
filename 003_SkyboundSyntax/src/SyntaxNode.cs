using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Permissions;
using System.Threading;

namespace Skybound.Syntax
{
    /// <summary>
    /// Represents a single node within a syntax tree.
    /// </summary>
    public sealed class SyntaxNode
    {
        /// <summary>
        /// Represents a collection of syntax nodes.
        /// </summary>
        public sealed class SyntaxNodeCollection : Collection<SyntaxNode>
        {
            /// <summary>
            /// The node that owns this list; it becomes the parent of every inserted item and
            /// raises the change events.
            /// </summary>
            private readonly SyntaxNode OwnerNode;

            internal SyntaxNodeCollection(SyntaxNode ownerNode)
            {
                OwnerNode = ownerNode;
            }

            /// <summary>
            /// Immediately replaces the item at the specified index.
            /// </summary>
            protected override void SetItem(int index, SyntaxNode item)
            {
                // A node may have only one parent, so a node still attached elsewhere is refused
                // and must be removed there first.
                if (item == null || item.ParentNode != null)
                    throw new ArgumentException("item");

                UpdateRange(index, 1, index, new[] { item });
            }

            /// <summary>
            /// Immediately inserts a new item at the specified index.
            /// </summary>
            protected override void InsertItem(int index, SyntaxNode item)
            {
                if (item == null || item.ParentNode != null)
                    throw new ArgumentException("item");

                UpdateRange(index, 0, index, new[] { item });
            }

            /// <summary>
            /// Immediately removes the item at the specified index.
            /// </summary>
            protected override void RemoveItem(int index)
            {
                UpdateRange(index, 1, index, EmptyArray<SyntaxNode>.Instance);
            }

            /// <summary>
            /// Immediately removes all items from the collection.
            /// </summary>
            protected override void ClearItems()
            {
                // Clearing goes through UpdateRange so that every removed child has its parent
                // reset and the events are raised.
                UpdateRange(0, Count, 0, EmptyArray<SyntaxNode>.Instance);
            }

            /// <summary>
            /// Inserts the elements of a collection at the end of this <see cref="SyntaxNodeCollection"/>.
            /// </summary>
            /// <param name="nodes">The collection whose elements should be added to the end of the <see cref="SyntaxNodeCollection"/>.</param>
            public void AddRange(IEnumerable<SyntaxNode> nodes)
            {
                if (nodes == null)
                    throw new ArgumentException("nodes");

                // The sequence is read into an array once, so a lazy sequence is not enumerated
                // again while the list changes.
                SyntaxNode[] array = (nodes as SyntaxNode[]) ?? nodes.ToArray();
                if (array.Any(n => n == null || n.ParentNode != null))
                    throw new ArgumentException("nodes");

                UpdateRange(Count, 0, Count, array);
            }

            /// <summary>
            /// Inserts the elements of a collection in this <see cref="SyntaxNodeCollection"/> at the specified index.
            /// </summary>
            /// <param name="index">The zero-based index at which the new elements should be inserted.</param>
            /// <param name="nodes">The collection whose elements should be inserted into the <see cref="SyntaxNodeCollection"/>.</param>
            /// <exception cref="ArgumentException">The specified collection cannot be inserted into this collection at the specified index - -or-
            /// one or more items in the specified collection is <see langword="null"/>, or has already been added to another node.</exception>
            /// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> is greater than the number of items contained in the
            /// <see cref="SyntaxNodeCollection"/>.</exception>
            public void InsertRange(int index, IEnumerable<SyntaxNode> nodes)
            {
                if (nodes == null)
                    throw new ArgumentException("nodes");

                if (index < 0 || index > Count)
                    throw new ArgumentOutOfRangeException("index");

                SyntaxNode[] array = nodes as SyntaxNode[] ?? nodes.ToArray();
                if (array.Any(n => n == null || n.ParentNode != null))
                    throw new ArgumentException("nodes");

                UpdateRange(index, 0, index, array);
            }

            /// <summary>
            /// Removes a range of elements from the <see cref="SyntaxNodeCollection"/>.
            /// </summary>
            /// <param name="index">The zero-based starting index of the range of elements to remove.</param>
            /// <param name="count">The number of elements to remove.</param>
            /// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> is greater than the number of items contained in the
            /// <see cref="SyntaxNodeCollection"/> - or - <paramref name="count"/> is less than 0
            /// - or - <paramref name="index"/> and <paramref name="count"/> do not denote a valid range of elements.</exception>
            public void RemoveRange(int index, int count)
            {
                if (index < 0 || index > Count)
                    throw new ArgumentOutOfRangeException("index");

                if (count < 0 || index + count > Count)
                    throw new ArgumentOutOfRangeException("count");

                UpdateRange(index, count, index, EmptyArray<SyntaxNode>.Instance);
            }

            /// <summary>
            /// Removes a range of elements from the <see cref="SyntaxNodeCollection"/> and replaces them with another collection of
            /// elements.
            /// </summary>
            /// <param name="index">The zero-based starting index of the range of elements to replace.</param>
            /// <param name="count">The number of elements to replace.</param>
            /// <param name="insertedNodes">The collection of elements that should replace the range denoted by <paramref name="index"/> and
            /// <paramref name="count"/>.</param>
            /// <exception cref="ArgumentException"><paramref name="insertedNodes"/> is <see langword="null"/>,
            /// or onen or more items in the collection is <see langword="null"/> or has already been added to another node.</exception>
            /// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> is greater than the number of items contained in the
            /// <see cref="SyntaxNodeCollection"/> - or - <paramref name="count"/> is less than 0
            /// - or - <paramref name="index"/> and <paramref name="count"/> do not denote a valid range of elements.</exception>
            public void ReplaceRange(int index, int count, IEnumerable<SyntaxNode> insertedNodes)
            {
                // This check enumerates insertedNodes; the array check below repeats it on the
                // copy actually inserted.
                if (insertedNodes == null || insertedNodes.Any(n => n == null || n.ParentNode != null))
                    throw new ArgumentException("nodes");

                if (index < 0 || index > Count)
                    throw new ArgumentOutOfRangeException("index");

                if (count < 0 || index + count > Count)
                    throw new ArgumentOutOfRangeException("count");

                SyntaxNode[] array = (insertedNodes as SyntaxNode[]) ?? insertedNodes.ToArray();
                if (array.Any(n => n == null || n.ParentNode != null))
                    throw new ArgumentException("insertedNodes");

                UpdateRange(index, count, index, array);
            }

            /// <summary>
            /// Moves a range of elements from one position to another.
            /// </summary>
            /// <param name="index">The zero-based starting index of the element to move.</param>
            /// <param name="count">The number of consecutive elements to move.</param>
            /// <param name="newIndex">The new zero-based index for the element.</param>
            /// <remarks>
            /// Typically, collections do not allow you to change the order of items within them. However, a syntax tree
            /// needs for tokenization to be conserved and hence treats item order differently than normal .NET data structures.
            /// This method should be used sparingly, as it may have a signifcant performance impact on a large syntax tree.
            /// </remarks>
            /// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> is greater than the number of items contained in the
            /// <see cref="SyntaxNodeCollection"/> - or - <paramref name="count"/> is less than 0
            /// - or - <paramref name="index"/> and <paramref name="count"/> do not denote a valid range of elements
            /// - or - <paramref name="newIndex"/> and <paramref name="count"/> do not denote a valid range of elements.</exception>
            public void MoveRange(int index, int count, int newIndex)
            {
                if (index < 0 || index > Count)
                    throw new ArgumentOutOfRangeException("index");

                if (count < 0 || index + count > Count)
                    throw new ArgumentOutOfRangeException("count");

                // newIndex is measured after the range is taken out, so newIndex + count must fit
                // within the unchanged Count.
                if (newIndex < 0 || newIndex + count > Count)
                    throw new ArgumentOutOfRangeException("newIndex");

                if (count == 0)
                    return;

                // Moved nodes keep their parent, so no ParentNodeChanged is raised; only the
                // owner's events fire.
                if (OwnerNode.NodeChanging != null)
                    OwnerNode.NodeChanging(OwnerNode, EventArgs.Empty);

                var removed = this.Skip(index).Take(count).ToArray();
                // Both the inserted and removed lists hold the same moved nodes, and removeAt and
                // insertAt give the old and new positions.
                var e = new ChildNodesChangedEventArgs(removed, removed, index, count, newIndex);

                // Items is changed directly so that the overridden methods are bypassed and
                // parents are not reset.
                for (int i = 0; i < count; i++)
                    Items.RemoveAt(index);
                for (int i = 0; i < count; i++)
                    Items.Insert(newIndex + i, removed[i]);

                if (OwnerNode.ChildNodesChanged != null)
                    OwnerNode.ChildNodesChanged(OwnerNode, e);
            }

            /// <summary>
            /// Every change to the list goes through here: NodeChanging first, then removal,
            /// insertion, parent updates, and ChildNodesChanged last.
            /// </summary>
            private void UpdateRange(int removeAt, int removeCount, int insertAt, SyntaxNode[] insertedNodes)
            {
                if (OwnerNode.NodeChanging != null)
                    OwnerNode.NodeChanging(OwnerNode, EventArgs.Empty);

                SyntaxNode[] removed = null;
                if (removeCount > 0)
                {
                    // Items is a List because Collection<T> was built with its default
                    // constructor, so the cast holds.
                    removed = new SyntaxNode[removeCount];
                    ((List<SyntaxNode>) Items).CopyTo(removeAt, removed, 0, removed.Length);
                }

                var args = new ChildNodesChangedEventArgs(insertedNodes, removed, removeAt, removeCount, insertAt);

                List<Exception> exceptions = null;

                // We need to remove these before we add the new ones, to prevent GetPrevious/NextSibling from
                // skipping up while some node descendants are messed up.
                for (int i = removeCount - 1; i >= 0; i--)
                {
                    SyntaxNode node = this[removeAt + i];
                    Items.RemoveAt(removeAt + i);

                    // If this gets screwed up it will break the list completely.  We need to properly
                    // handle all exceptions, which means waiting until the list is altered so that
                    // if something goes really bad the list will be the same as the parent expects
                    // it to be.

                    try
                    {
                        // A failing handler in ParentNode does not stop the loop; the list change
                        // is finished first and the errors are raised together after it.
                        node.ParentNode = null;
                    }
                    catch(Exception ex)
                    {
                        if(exceptions == null)
                            exceptions = new List<Exception>();
                        exceptions.Add(ex);
                    }
                }

                foreach (var node in insertedNodes)
                {
                    Items.Insert(insertAt++, node);

                    try
                    {
                        node.ParentNode = OwnerNode;
                    }
                    catch (Exception ex)
                    {
                        if (exceptions == null)
                            exceptions = new List<Exception>();
                        exceptions.Add(ex);
                    }
                }

                // When any parent update failed, ChildNodesChanged is not raised, although the
                // list has already changed.
                if(exceptions != null)
                    throw new AggregateException(exceptions);

                if (OwnerNode.ChildNodesChanged != null)
                    OwnerNode.ChildNodesChanged(OwnerNode, args);
            }
        }

        /// <summary>
        /// Describes one list change. Nodes holds the inserted items, and a null argument is stored
        /// as an empty list.
        /// </summary>
        public class ChildNodesChangedEventArgs : EventArgs
        {
            readonly IReadOnlyList<SyntaxNode> _Nodes;
            readonly IReadOnlyList<SyntaxNode> _RemovedNodes;
            readonly int _RemoveAt;
            readonly int _RemoveCount;
            readonly int _InsertAt;

            public ChildNodesChangedEventArgs(IReadOnlyList<SyntaxNode> nodes, IReadOnlyList<SyntaxNode> removedNodes, int removeAt, int removeCount, int insertAt)
            {
                _Nodes = nodes ?? EmptyArray<SyntaxNode>.Instance;
                _RemovedNodes = removedNodes ?? EmptyArray<SyntaxNode>.Instance;
                _RemoveAt = removeAt;
                _RemoveCount = removeCount;
                _InsertAt = insertAt;
            }

            public IReadOnlyList<SyntaxNode> Nodes
            {
                get { return _Nodes; }
            }

            public IReadOnlyList<SyntaxNode> RemovedNodes
            {
                get { return _RemovedNodes; }
            }

            public int RemoveAt
            {
                get { return _RemoveAt; }
            }

            public int RemoveCount
            {
                get { return _RemoveCount; }
            }

            public int InsertAt
            {
                get { return _InsertAt; }
            }
        }

        /// <summary>
        /// Specifies the one who will handle the <see cref="SyntaxNode.ChildNodesChanged"/> event of a <see cref="ChildNodesChangedEventArgs"/>.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="e">A <see cref="ChildNodesChangedEventArgs"/> that contains event data.</param>
        public delegate void ChildNodesChangedEventHandler(object sender, ChildNodesChangedEventArgs e);

        private SyntaxNode _ParentNode;
        private IReadOnlyList<Token> _Tokens;
        private SyntaxNodeCollection _ChildNodes;
        /// <summary>
        /// Annotations can be shared with callers of CopyAnnotations, so it is copied before the
        /// next write and not mutated in place.
        /// </summary>
        private Dictionary<object, object> Annotations = new Dictionary<object, object>();
        /// <summary>
        /// Set to 1 once the dictionary has been handed out; the next SetAnnotation copies it and
        /// sets this back to 0.
        /// </summary>
        private int RecreateAnnotationsBeforeUpdating;
        /// <summary>
        /// Caches the joined token text; it is cleared whenever Tokens changes.
        /// </summary>
        string _ToString;

        /// <summary>
        /// Initializes a new <see cref="SyntaxNode"/>.
        /// </summary>
        public SyntaxNode() { }

        /// <summary>
        /// Initializes a new <see cref="SyntaxNode"/> with the specified tokens and list of child nodes.
        /// </summary>
        /// <param name="tokens">The tokens that are contained directly within this node.</param>
        /// <param name="childNodes">A list of child nodes that are contained within this node.</param>
        public SyntaxNode(IReadOnlyList<Token> tokens, IEnumerable<SyntaxNode> childNodes = null)
            : this()
        {
            Tokens = tokens;
            if (childNodes != null)
                ChildNodes.AddRange(childNodes);
        }

        /// <summary>
        /// Gets or sets the <see cref="SyntaxNode"/> that contains this syntax node.
        /// </summary>
        /// <returns></returns>
        public SyntaxNode ParentNode
        {
            get { return _ParentNode; }
            // Changed only by the owning collection, which checks for an existing parent before it
            // inserts.
            private set
            {
                if (_ParentNode != value)
                {
                    if (NodeChanging != null)
                        NodeChanging(this, EventArgs.Empty);

                    _ParentNode = value;

                    if (ParentNodeChanged != null)
                        ParentNodeChanged(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Occurs immediately after the <see cref="ParentNode"/> property value has changed.
        /// </summary>
        public event EventHandler ParentNodeChanged;

        /// <summary>
        /// Gets or sets the tokens that are contained directly within this syntax node.
        /// </summary>
        public IReadOnlyList<Token> Tokens
        {
            // For the public API, we want to allow "null tokens" internally, but forbid them from being accessed by users.
            // This ensures that error recovery or tokenization weirdness is transparent to callers.
            get { return _Tokens ?? EmptyArray<Token>.Instance; }
            set
            {
                // Events fire only on a real change: null against non-null, or a different
                // sequence of tokens. Setting an equal list does nothing.
                if ((_Tokens == null) != (value == null) || (value != null && !_Tokens.SequenceEqual(value)))
                {
                    if (NodeChanging != null)
                        NodeChanging(this, EventArgs.Empty);

                    _Tokens = value;
                    _ToString = null;

                    if (TokensChanged != null)
                        TokensChanged(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Occurs immediately after the <see cref="Tokens"/> property value has changed.
        /// </summary>
        public event EventHandler TokensChanged;

        /// <summary>
        /// Gets the collection of child nodes that are contained within this node.
        /// </summary>
        public SyntaxNodeCollection ChildNodes
        {
            // Created on first access, so nodes that never have children do not allocate a list.
            get { return _ChildNodes ?? (_ChildNodes = new SyntaxNodeCollection(this)); }
        }

        /// <summary>
        /// Occurs immediately after any child node has been replaced, added, removed, or moved within this node.
        /// </summary>
        public event ChildNodesChangedEventHandler ChildNodesChanged;

        /// <summary>
        /// Occurs immediately before any child node has been replaced, added, removed, or moved within this node.
        /// </summary>
        public event EventHandler NodeChanging;

        /// <summary>
        /// Gets the value associated with the specified key in the <see cref="SyntaxNode"/>.
        /// </summary>
        /// <param name="key">An object whose heap value will be used as the key to look up in
        /// the dictionary and retrieve the associated value.</param>
        /// <returns>The value associated with the specified key, or <see langword="null"/> if no value is associated with the specified key.</returns>
        public object GetAnnotation(object key)
        {
            object result;
            return Annotations.TryGetValue(key, out result) ? result : null;
        }

        /// <summary>
        /// Sets the value associated with the specified key in the <see cref="SyntaxNode"/>.
        /// </summary>
        /// <param name="key">An object that should be used the key in the dictionary.</param>
        /// <param name="value">The value to associate with the specified key.</param>
        public void SetAnnotation(object key, object value)
        {
            if (NodeChanging != null)
                NodeChanging(this, EventArgs.Empty);

            // The first write after CopyAnnotations copies the dictionary, so the copy handed out
            // stays unchanged.
            if (Interlocked.CompareExchange(ref RecreateAnnotationsBeforeUpdating, 0, 1) == 1)
                Annotations = new Dictionary<object, object>(Annotations);
            Annotations[key] = value;
        }

        /// <summary>
        /// Creates a copy of the <see cref="SyntaxNode"/> annotations dictionary, ensuring that future modifications to the annotations of this node
        /// will not modify the returned dictionary.
        /// </summary>
        public IReadOnlyDictionary<object, object> CopyAnnotations()
        {
            Interlocked.Exchange(ref RecreateAnnotationsBeforeUpdating, 1);
            return Annotations;
        }
        
        /// <summary>
        /// Gets or sets this node's terminator.
        /// </summary>
        /// <remarks>
        /// Terminators are used to ensure any script or style sheet parsed into an <see cref="SyntaxNode"/> tree can be reconstructed
        /// exactly as it was originally parsed.
        /// </remarks>
        public SyntaxTerminator Terminator
        {
            get
            {
                object result = GetAnnotation(typeof(SyntaxTerminator));
                // A missing or wrongly typed annotation gives SyntaxTerminator.None.
                return result is SyntaxTerminator ? (SyntaxTerminator) result : SyntaxTerminator.None;
            }
            set
            {
                SetAnnotation(typeof (SyntaxTerminator), value);
            }
        }

        /// <summary>
        /// Returns a string that represents the current node.
        /// </summary>
        public override string ToString()
        {
            return _ToString ?? (_ToString = Tokens.JoinTokenValues());
        }

        /// <summary>
        /// Parses a string of CSS into a hierarchy of <see cref="SyntaxNode"/> objects.
        /// </summary>
        public static SyntaxNode Parse(string css)
        {
            ITokenSource tokenSource;
            return Parse(css, out tokenSource);
        }

        /// <summary>
        /// Parses a string of CSS into a hierarchy of <see cref="SyntaxNode"/> objects and returns details about the parsing operation.
        /// </summary>
        public static SyntaxNode Parse(string css, out ITokenSource tokenSource)
        {
            var result = new SyntaxNode();

            SyntaxNode node = result;
            var tokenReader = SyntaxLexer.CreateReader(css);

            var batch = new List<Token>();

            for ( ; ; )
            {
                // grab any token at all

                Token token = tokenReader.PeekMinor();
                // A null token value marks the end of the token stream.
                if (token.Value == null)
                    break;
                
                // if the token is ;, we want to stop and create a leaf-node

                if (token.Value == ";")
                {
                    tokenReader.ReadMinor();

                    // A ';' closes the tokens collected so far as a leaf node; the ';' is not kept
                    // in its tokens but recorded as the terminator.
                    var leafNode = new SyntaxNode(batch.ToArray(), null);
                    leafNode.SetAnnotation(typeof(SyntaxTerminator), SyntaxTerminator.Semicolon);

                    node.ChildNodes.Add(leafNode);

                    batch.Clear();
                }
                // if the token is {, we want to create a new child-node and use that from now on
                else if (token.Value == "{")
                {
                    tokenReader.ReadMinor();

                    // For '{' the selector tokens become the node's own tokens, and the following
                    // declarations become its children.
                    var leafNode = new SyntaxNode(batch.ToArray(), null);
                    leafNode.SetAnnotation(typeof(SyntaxTerminator), SyntaxTerminator.CurlyBraces);

                    node.ChildNodes.Add(leafNode);

                    node = leafNode;
                    batch.Clear();
                }
                // if the token is }, we want to create a child node and return back to the parent node
                else if (token.Value == "}")
                {
                    tokenReader.ReadMinor();

                    // Trailing tokens before '}' with no ';' still become a child, unless they are
                    // all whitespace.
                    AddFinalUnterminatedNode(batch, node);

                    // Do nothing with this ending bracket, consume it, and return to the parent rule.
                    // hence `@media print { .myrule{ color:red; } }` yields rules .myrule {color:red;} and vice versa.
                    if (node.ParentNode != null)
                        node = node.ParentNode;
                }
                else
                    batch.Add(tokenReader.ReadMinor());
            }

            // Tokens left at the end of input go into whichever node is open, even when braces
            // were never closed.
            AddFinalUnterminatedNode(batch, node);

            tokenSource = tokenReader;
            return result;
        }

        private static void AddFinalUnterminatedNode(List<Token> pending, SyntaxNode currentNode)
        {
            if (pending.Count > 0)
            {
                // Only add unterminated nodes if they aren't empty.
                if (pending.Any(p => p.Class != TokenClass.WhiteSpace))
                {
                    // This code does track comments, but it condenses trivia at the end of a list

                    // Preserves trivia, but only if no selectors are following the trivia

                    if(pending.All(t => t.Class == TokenClass.Comment || t.Class == TokenClass.WhiteSpace))
                    {
                        var leafNode = new SyntaxNode(pending.ToArray(), null);
                        leafNode.SetAnnotation(typeof(SyntaxTerminator), SyntaxTerminator.None);
                        currentNode.ChildNodes.Add(leafNode);
                    }
                    else
                        currentNode.ChildNodes.Add(new SyntaxNode(pending.ToArray(), null));

                    pending.Clear();
                }
            }
        }
    }
}
