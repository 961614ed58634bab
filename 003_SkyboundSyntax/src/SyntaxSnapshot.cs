/*
 * Keeps a consistent view of a node tree while the tree is edited. The constructor collects every
 * node breadth-first and subscribes to each node's NodeChanging event. The first time a node
 * raises that event, the handler unsubscribes and records the node's parent, token list, an array
 * of its children and its annotations in CopyMap. The Get methods and ChildNodesList answer from
 * that record when one exists and from the live node otherwise, all under SyncRoot. Nodes added
 * after construction are never watched, and Dispose detaches from every collected node.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Skybound.Syntax {
	/// <summary>
	/// Provides access to all nodes in a syntax node tree.
	/// </summary>
	public sealed class SyntaxSnapshot : IDisposable {
		private readonly Object SyncRoot = new Object();
		private List<SyntaxNode> AllNodes;
		/// <summary>
		/// Holds the pre-change state of each node that has raised NodeChanging; each key is added
		/// at most once because the handler unsubscribes first.
		/// </summary>
		private Dictionary<SyntaxNode, SyntaxNodeCopy> CopyMap = new Dictionary<SyntaxNode, SyntaxNodeCopy>();

		public SyntaxSnapshot(SyntaxNode node) {
			this.AllNodes = new List<SyntaxNode> { node };

			// start is the index of the current level's first node and count is that level's size;
			// each pass appends the next level. Example: root R has children A and B, each with
			// one child. After the pass the list is R,A,B,a,b, count becomes 5-2-1 = 2 and start
			// becomes 3. The next pass adds nothing, so count becomes 0 and the loop ends.
			int start = 1, count = node.ChildNodes.Count, i;

			this.AllNodes.AddRange(node.ChildNodes);

			while (count > 0) {
				for (i = 0; i < count; i++)
					this.AllNodes.AddRange(this.AllNodes[start + i].ChildNodes);

				var prevCount = count;

				count = this.AllNodes.Count - prevCount - start;
				start += prevCount;
			}

			foreach (var child in this.AllNodes)
				child.NodeChanging += this.OnNodeChanging;
		}

		public void Dispose() {
			var nodes = this.AllNodes;
			// Clearing the field first makes a second Dispose call do nothing; CopyMap is left
			// unchanged.
			this.AllNodes = null;
			if (nodes != null) {
				foreach (var node in nodes)
					node.NodeChanging -= this.OnNodeChanging;
			}
		}

		private void OnNodeChanging(Object sender, EventArgs e) {
			var node = sender as SyntaxNode;

			lock (SyncRoot) {
				// Unsubscribing keeps only the first change's state, so later edits cannot
				// overwrite the recorded original.
				node.NodeChanging -= this.OnNodeChanging;
				this.CopyMap[node] = new SyntaxNodeCopy(node);
			}
		}

		private sealed class SyntaxNodeCopy {
			public SyntaxNodeCopy(SyntaxNode node) {
				this.ParentNode = node.ParentNode;
				this.Tokens = node.Tokens;
				this.ChildNodes = node.ChildNodes.ToArray();
				this.Annotations = node.CopyAnnotations();
			}

			public SyntaxNode ParentNode { get; private set; }

			public IReadOnlyList<Token> Tokens { get; private set; }

			public IReadOnlyList<SyntaxNode> ChildNodes { get; private set; }

			public IReadOnlyDictionary<Object, Object> Annotations { get; private set; }
		}

		/// <summary>
		/// Child list that reads the live owner until the owner appears in CopyMap, then reads the
		/// recorded array instead.
		/// </summary>
		private class ChildNodesList : IReadOnlyList<SyntaxNode> {
			private readonly SyntaxSnapshot Snapshot;
			private readonly SyntaxNode OwnerNode;

			public ChildNodesList(SyntaxSnapshot snapshot, SyntaxNode ownerNode) {
				this.Snapshot = snapshot;
				this.OwnerNode = ownerNode;
			}

			public SyntaxNode this[int index] {
				get {
					lock (this.Snapshot.SyncRoot) {
						SyntaxNodeCopy copy;
						if (this.Snapshot.CopyMap.TryGetValue(this.OwnerNode, out copy))
							return copy.ChildNodes[index];
						return this.OwnerNode.ChildNodes[index];
					}
				}
			}

			public Int32 Count {
				get {
					lock (this.Snapshot.SyncRoot) {
						SyntaxNodeCopy copy;
						if (this.Snapshot.CopyMap.TryGetValue(this.OwnerNode, out copy))
							return copy.ChildNodes.Count;
						return this.OwnerNode.ChildNodes.Count;
					}
				}
			}

			public IEnumerator<SyntaxNode> GetEnumerator() {
				SyntaxNodeCopy copy = null;
				Int32 i = 0, count;
				SyntaxNode current = null;

				lock (this.Snapshot.SyncRoot) {
					if (this.Snapshot.CopyMap.TryGetValue(this.OwnerNode, out copy)) {
						count = copy.ChildNodes.Count;
						if (count > 0)
							current = copy.ChildNodes[0];
					} else {
						count = this.OwnerNode.ChildNodes.Count;
						if (count > 0)
							current = this.OwnerNode.ChildNodes[0];
					}

				}

				if (count == 0)
					yield break;

				// While no copy exists, each step rechecks CopyMap. If the owner changes
				// mid-enumeration, the walk continues from the recorded array at the same index.
				// Steps taken on the live list also refresh count.
				while (true) {
					yield return current;
					if (i < count - 1) {
						if (copy == null) {
							lock (this.Snapshot.SyncRoot) {
								if (this.Snapshot.CopyMap.TryGetValue(this.OwnerNode, out copy))
									current = copy.ChildNodes[++i];
								else {
									count = this.OwnerNode.ChildNodes.Count;
									if (count > 0)
										current = this.OwnerNode.ChildNodes[++i];
								}
							}
						} else
							current = copy.ChildNodes[++i];
					} else
						break;
				}
			}

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
				return this.GetEnumerator();
			}
		}

		public SyntaxNode GetParentNode(SyntaxNode node) {
			if (node == null) throw new ArgumentNullException("node");

			lock (this.SyncRoot) {
				SyntaxNodeCopy copy;
				if (this.CopyMap.TryGetValue(node, out copy))
					return copy.ParentNode;
				return node.ParentNode;
			}
		}

		public IReadOnlyList<Token> GetTokens(SyntaxNode node) {
			if (node == null) throw new ArgumentNullException("node");

			lock (this.SyncRoot) {
				SyntaxNodeCopy copy;
				if (this.CopyMap.TryGetValue(node, out copy))
					return copy.Tokens;
				return node.Tokens;
			}
		}

		/// <summary>
		/// A changed node returns its recorded array directly; an unchanged node gets a view that
		/// can still switch to the recorded array later.
		/// </summary>
		public IReadOnlyList<SyntaxNode> GetChildNodes(SyntaxNode node) {
			if (node == null) throw new ArgumentNullException("node");

			lock (this.SyncRoot) {
				SyntaxNodeCopy copy;
				if (this.CopyMap.TryGetValue(node, out copy))
					return copy.ChildNodes;
				return new ChildNodesList(this, node);
			}
		}

		public Object GetAnnotation(SyntaxNode node, Object key) {
			if (node == null) throw new ArgumentNullException("node");

			lock (this.SyncRoot) {
				SyntaxNodeCopy copy;
				if (this.CopyMap.TryGetValue(node, out copy)) {
					Object value;
					// A key missing from the recorded annotations yields null.
					return copy.Annotations.TryGetValue(key, out value) ? value : null;
				}
				return node.GetAnnotation(key);
			}
		}
	}
}
