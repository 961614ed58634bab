/*
 * Names three collection changes: inserting, removing or moving an item.
 */
namespace Skybound.Responsive.DocumentModel {
	public enum DocCollectionAction {
		Insert, Remove, Move
	}
}
