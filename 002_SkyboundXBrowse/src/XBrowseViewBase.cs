using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Skybound.XBrowse
{
	/// <summary>
	/// Names of the browse view properties that a control reads in bulk when it takes a view.
	/// </summary>
	public static class XBrowseViewProperties
	{
		/// <summary>
		/// The properties that every browse view answers through <see cref="XBrowseViewBase.GetPropertyValue"/>.
		/// </summary>
		public static readonly IEnumerable<string> InitProperties = new[]
		{
			"IsInitialized", "CanGoBack", "CanGoForward", "IsBusy", "Progress", "StatusText",
			"DocumentTitle", "Url", "LoadingUrl", "SecurityState", "ScriptEvaluator"
		};
	}

	/// <summary>
	/// Base class of the in-process browse views: it keeps the property handler of the hosting control,
	/// reports property changes to it and holds the view's script evaluator.
	/// </summary>
	public abstract class XBrowseViewBase : IXBrowseView
	{
		XBrowsePropertyHandler PropertyHandler;
		XScriptEvaluatorBase ScriptEvaluator;
		bool OwnsScriptEvaluator;

		~XBrowseViewBase()
		{
			Dispose(false);
		}

		/// <summary>
		/// Gets a value indicating whether the view has been disposed.
		/// </summary>
		public bool IsDisposed { get; private set; }

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				ClearScriptEvaluator();
				PropertyHandler = null;
			}
			IsDisposed = true;
		}

		public abstract Task<string> IdentityAsync();
		public abstract Task<IntPtr> NativeWindowAsync();
		public abstract Task SetBoundsAsync(int x, int y, int width, int height);
		public abstract Task SetFocusAsync(bool give);
		public abstract Task GoBackAsync();
		public abstract Task GoForwardAsync();
		public abstract Task NavigateAsync(string url);
		public abstract Task NavigateToHtmlStringAsync(string html);
		public abstract Task ReloadAsync();
		public abstract Task StopLoadAsync();
		public abstract Task CutAsync();
		public abstract Task CopyAsync();
		public abstract Task PasteAsync();
		public abstract Task SelectAllAsync();
		public abstract Task UndoAsync();
		public abstract Task RedoAsync();

		/// <summary>
		/// Returns the current value of a property; the base class answers "ScriptEvaluator" and gives null for
		/// any other name.
		/// </summary>
		public virtual object GetPropertyValue(string property)
		{
			return property == "ScriptEvaluator" ? ScriptEvaluator : null;
		}

		public Task<object[]> GetPropertiesAsync(string[] propertyNames)
		{
			return Task.FromResult(propertyNames.Select(GetPropertyValue).ToArray());
		}

		public Task SetPropertyHandlerAsync(XBrowsePropertyHandler propertyHandler)
		{
			PropertyHandler = propertyHandler;
			return Task.FromResult(0);
		}

		/// <summary>
		/// Gets a value indicating whether a control listens for property changes.
		/// </summary>
		protected bool HasPropertyHandler
		{
			get { return PropertyHandler != null; }
		}

		protected void NotifyPropertyHandler(string propertyName)
		{
			NotifyPropertyHandler(new[] { propertyName });
		}

		protected void NotifyPropertyHandler(IEnumerable<string> propertyNames)
		{
			NotifyPropertyHandler(propertyNames.ToArray());
		}

		/// <summary>
		/// Reports changed properties to the control. Without values, each value is read through
		/// <see cref="GetPropertyValue"/>.
		/// </summary>
		protected void NotifyPropertyHandler(string[] propertyNames, params object[] propertyValues)
		{
			var handler = PropertyHandler;
			if (handler == null || propertyNames.Length == 0)
				return;

			if (propertyValues == null || propertyValues.Length != propertyNames.Length)
				propertyValues = propertyNames.Select(GetPropertyValue).ToArray();

			handler(propertyNames, propertyValues);
		}

		/// <summary>
		/// Makes an evaluator the view's script evaluator once it answers a first script.
		/// </summary>
		/// <param name="evaluator">The evaluator of the loaded page.</param>
		/// <param name="ownsEvaluator"><c>true</c> if the view disposes the evaluator when it is replaced or cleared.</param>
		/// <returns><c>true</c> if the evaluator was assigned.</returns>
		protected async Task<bool> SetScriptEvaluatorAsync(XScriptEvaluatorBase evaluator, bool ownsEvaluator)
		{
			if (evaluator == null)
				throw new ArgumentNullException("evaluator");
			if (evaluator == ScriptEvaluator)
				return true;

			bool answered;
			try
			{
				answered = !IsDisposed && !evaluator.IsDisposed && (await evaluator.EvaluateAsync("true")).ToBoolean();
			}
			catch (XScriptException)
			{
				answered = false;
			}

			if (!answered || IsDisposed || evaluator.IsDisposed)
			{
				if (ownsEvaluator)
					evaluator.Dispose();
				return false;
			}

			var previous = ScriptEvaluator;
			bool ownedPrevious = OwnsScriptEvaluator;
			ScriptEvaluator = evaluator;
			OwnsScriptEvaluator = ownsEvaluator;
			if (previous != null && ownedPrevious)
				previous.Dispose();

			NotifyPropertyHandler("ScriptEvaluator");
			return true;
		}

		/// <summary>
		/// Removes the script evaluator, disposing it if the view owns it.
		/// </summary>
		protected void ClearScriptEvaluator()
		{
			var previous = ScriptEvaluator;
			if (previous == null)
				return;

			ScriptEvaluator = null;
			if (OwnsScriptEvaluator)
				previous.Dispose();

			NotifyPropertyHandler("ScriptEvaluator");
		}

		/// <summary>
		/// Disposes the current script evaluator, whoever owns it, so that it evaluates nothing more.
		/// </summary>
		protected void DisposeScriptEvaluator()
		{
			var evaluator = ScriptEvaluator;
			if (evaluator != null)
				evaluator.Dispose();
		}
	}
}
