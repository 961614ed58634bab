using System;

namespace Skybound.Responsive.DocumentModel
{
	public delegate void DocCollectionChangedEventHandler<T> ( object sender, DocCollectionChangedEventArgs<T> e );
	
	/// <summary>
	///  Arguments passed to a <see cref="DocCollectionChangedEventHandler{T}"/>.
	/// </summary>
	/// <typeparam name="T">The VALUE of the collection being monitored</typeparam>
	public class DocCollectionChangedEventArgs<T> : EventArgs
	{
		/// <summary>
		/// Pass -1 for the index that does not apply: an insert passes -1 as removedAt, a removal
		/// passes -1 as insertedAt.
		/// </summary>
		public DocCollectionChangedEventArgs ( DocCollectionAction action, int insertedAt, int removedAt, T item )
		{
			this.Action = action;
			this.InsertedAt = insertedAt;
			this.RemovedAt = removedAt;
			this.Item = item;
		}
		
		/// <summary>
		///  Gets the action being performed on the collection.
		/// </summary>
		public DocCollectionAction Action { get; private set; }
		
		/// <summary>
		///  Gets the item being affected.
		/// </summary>
		public T Item { get; private set; }
		
		/// <summary>
		///  Gets the index at which the item was inserted.
		/// </summary>
		public int InsertedAt { get; private set; }
		
		/// <summary>
		///  Gets the index at which the item was removed.
		/// </summary>
		public int RemovedAt { get; private set; }
	}
}
