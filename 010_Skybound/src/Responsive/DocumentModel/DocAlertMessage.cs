namespace Skybound.Responsive.DocumentModel
{
	/// <summary>
	/// The message a <see cref="DocAlertEventArgs"/> asks the user interface to show. The second
	/// group are the names under which the user interface reads the same messages.
	/// </summary>
	public enum DocAlertMessage
	{
		AskSaveChanges,
		AskDiscardChanges,
		OverwriteOpenDocument,
		OpenFailed,
		SaveFailed,
		SaveSucceeded,

		AskToSave = AskSaveChanges,
		AskToDiscardChanges = AskDiscardChanges,
		DocumentNewerStateAlreadyOpen = OverwriteOpenDocument,
		DocumentNotOpenedError = OpenFailed,
		DocumentNotSavedError = SaveFailed,
	}
}
