using System;
using System.Collections.ObjectModel;

namespace Skybound.Responsive {
	/// <summary>
	/// Provides a collection of items which can be associated with a parent object.
	/// </summary>
	/// <typeparam name="T">The type of objects in the collection.</typeparam>
	public class ParentedCollection<T> : Collection<T> {

		private readonly Func<T, bool> _OnValidateItem;
		private readonly Action<int, T> _OnItemInserted;
		private readonly Action<int, T> _OnItemRemoved;

		/// <summary>
		/// Initializes an instance of the <see cref="ParentedCollection&lt;T&gt;"/> class.
		/// </summary>
		/// <param name="onValidateItem">The action to execute when an item is validated.</param>
		/// <param name="onItemInserted">The action to execute when an item is inserted.</param>
		/// <param name="onItemRemoved">The action to execute when an item is removed.</param>
		public ParentedCollection(Func<T, bool> onValidateItem, Action<T> onItemInserted, Action<T> onItemRemoved) {
			_OnValidateItem = onValidateItem;
			// Adapts callbacks that ignore the index. Passing null for either callback still
			// builds a wrapper, so the null checks below do not skip it and it will throw when
			// invoked.
			_OnItemInserted = (index, item) => onItemInserted(item);
			_OnItemRemoved = (index, item) => onItemRemoved(item);
		}
		/// <summary>
		/// Initializes an instance of the <see cref="ParentedCollection&lt;T&gt;"/> class.
		/// </summary>
		/// <param name="onValidateItem">The action to execute when an item is validated.</param>
		/// <param name="onItemInserted">The action to execute when an item is inserted.</param>
		/// <param name="onItemRemoved">The action to execute when an item is removed.</param>
		public ParentedCollection(Func<T, bool> onValidateItem, Action<int, T> onItemInserted, Action<int, T> onItemRemoved) {
			_OnValidateItem = onValidateItem;
			_OnItemInserted = onItemInserted;
			_OnItemRemoved = onItemRemoved;
		}

		/// <summary>
		/// Called to determine whether an item is valid to add to the collection.
		/// </summary>
		/// <param name="item">The item to validate.</param>
		/// <returns>True if the item is okay; otherwise, false.</returns>
		protected virtual bool ValidateItem(T item) { return _OnValidateItem == null || _OnValidateItem(item); }

		/// <summary>
		/// Called when an item is inserted at the specified index.
		/// </summary>
		/// <param name="index">The index at which the item was inserted.</param>
		/// <param name="item">The item that was inserted.</param>
		/// <exception cref="System.ArgumentException"><paramref name="item"/> is invalid.</exception>
		protected override void InsertItem(int index, T item) {
			// Validation runs before the base insert, so a rejected item leaves the collection
			// unchanged.
			if(!ValidateItem(item)) throw new ArgumentException("item");
			base.InsertItem(index, item);
			if(_OnItemInserted != null)
				_OnItemInserted(index, item);
		}
		/// <summary>
		/// Called when an item is replaced at the specified index.
		/// </summary>
		/// <param name="index">The index at which the item was replaced.</param>
		/// <param name="item">The item that was replaced.</param>
		/// <exception cref="System.ArgumentException"><paramref name="item"/> is invalid.</exception>
		protected override void SetItem(int index, T item) {
			if(!ValidateItem(item)) throw new ArgumentException("item");
			// The old item is read before replacing it, so the removal callback can receive it.
			var oldItem = this[index];
			base.SetItem(index, item);
			// On replace, the insert callback runs before the remove callback for the same index.
			if(_OnItemInserted != null)
				_OnItemInserted(index, item);
			if(_OnItemRemoved != null)
				_OnItemRemoved(index, oldItem);
		}
		/// <summary>
		/// Called when an item is removed at the specified index.
		/// </summary>
		/// <param name="index">The index at which the item was removed.</param>
		protected override void RemoveItem(int index) {
			var item = this[index];
			base.RemoveItem(index);
			if(_OnItemRemoved != null)
				_OnItemRemoved(index, item);
		}

		/// <summary>
		/// Called when all items are removed.
		/// </summary>
		protected override void ClearItems() {
			// Removes items one at a time from the end so that each item reaches the removal
			// callback. The indices passed stay valid as the list shrinks.
			while(Count > 0)
				RemoveItem(Count - 1);
		}

	}

}
