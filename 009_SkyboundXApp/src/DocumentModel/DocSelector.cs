/*
 * Exposes the workspace's windows, a window's tabs, and a tab's title and document as observable
 * selectors and channels. The collection selectors share one helper. For each subscription it
 * copies the current items into a SelectableCollection, mirrors each change event into that copy,
 * and detaches the handler when the subscription is cancelled. The title and document channels
 * pair a getter with the matching change event.
 */
using System;
using System.Collections.Generic;
using Skybound.Responsive;
using Skybound.Responsive.DocumentModel;
using Skybound.Responsive.Storage;
using Skybound.Selective;

namespace Skybound.XApp.DocumentModel
{
	public static class DocSelector
	{
		/// <summary>
		/// The handler is attached only inside the subscribe callback, so each subscriber gets its
		/// own copy and its own handler, and nothing is hooked to the source until something
		/// subscribes.
		/// </summary>
		private static ISelector<TDocObject> CreateDocCollectionSelector<TDocObject>(
			IEnumerable<TDocObject> initialCollection,
			Action<DocCollectionChangedEventHandler<TDocObject>> addHandler,
			Action<DocCollectionChangedEventHandler<TDocObject>> removeHandler)
		{
			return Selector.Create<TDocObject>(
				onNext =>
				{
					var collection = new SelectableCollection<TDocObject>(initialCollection);
					
					DocCollectionChangedEventHandler<TDocObject> collectionChangedHandler = (s, e) =>
					{
						// Remove and Insert edit the copy by index, Move shifts a single item from
						// RemovedAt to InsertedAt, and any other action leaves the copy unchanged.
						if (e.Action == DocCollectionAction.Remove) collection.RemoveAt(e.RemovedAt);
						if (e.Action == DocCollectionAction.Insert) collection.Insert(e.InsertedAt, e.Item);
						else if (e.Action == DocCollectionAction.Move) collection.ReorderRange(e.RemovedAt, e.InsertedAt, 1);
					};
					addHandler(collectionChangedHandler);

					// Cancelling the returned subscription also removes the event handler, so
					// later change events no longer reach this copy.
					return collection.GetSelector()
						.Subscribe(onNext)
						.CancelWithAction(() => removeHandler(collectionChangedHandler));
				});
		}

		public static ISelector<DocWindow> WindowsSelector(this DocWorkspace workspace)
		{
			Require.NotNull(workspace, "workspace");

			return CreateDocCollectionSelector(workspace.Windows,
				e => workspace.WindowsCollectionChanged += e,
				e => workspace.WindowsCollectionChanged -= e);
		}

		public static ISelector<DocTab> TabsSelector(this DocWindow window)
		{
			Require.NotNull(window, "window");

			return CreateDocCollectionSelector(window.Tabs,
				e => window.TabsCollectionChanged += e,
				e => window.TabsCollectionChanged -= e);
		}

		public static IChannel<string> TitleChannel(this DocTab tab)
		{
			Require.NotNull(tab, "tab");

			return Channel.Create(
				() => tab.Title,
				e => tab.TitleChanged += e,
				e => tab.TitleChanged -= e);
		}

		public static IChannel<DocDocument> DocumentChannel(this DocTab tab)
		{
			Require.NotNull(tab, "tab");

			return Channel.Create(
				() => tab.Document,
				e => tab.DocumentChanged += e,
				e => tab.DocumentChanged -= e);
		}
	}
}
