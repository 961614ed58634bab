using System;
using CoreGraphics;
using Foundation;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using AppKit;
 
namespace Skybound.XBrowse
{
	[Register("XBrowseNSView")]
	public partial class XBrowseNSView : NSView, IXBrowseControl
	{
		IXBrowseView _BrowseView;
		XBrowsePropertyHandler PropertyHandlerCallbackStrongReference;
		readonly Func<Task> GetBrowseViewChangingTask;
		readonly Func<Task> GetBrowseViewChangedTask;
		bool IsResetting = false;
		
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public IXBrowseView BrowseView
		{
			get {
				return _BrowseView;
			}
		}
		
		public async Task SetBrowseView(IXBrowseView browseView)
		{
			if (_BrowseView != browseView) {
				IsInitialized = false;
				if (_BrowseView != null) {
					try {
						PropertyHandlerCallbackStrongReference = null;
						await _BrowseView.SetPropertyHandlerAsync((XBrowsePropertyHandler)null);
						if (GetBrowseViewChangingTask != null) {
							await GetBrowseViewChangingTask();
						}
					} catch {}
				}
				_BrowseView = browseView;
				if (_BrowseView != null) {
					PropertyHandlerCallbackStrongReference = PropertyHandlerCallback;
					await _BrowseView.SetPropertyHandlerAsync(PropertyHandlerCallbackStrongReference);
					await UpdateBrowseViewPropertiesAsync();
				}
				else {
					ResetBrowseViewProperties();
				}
				if (GetBrowseViewChangedTask != null) {
					await GetBrowseViewChangedTask();
				}
				OnBrowseViewChanged(EventArgs.Empty);
			}
		}
		
		public async void RemoveBrowseView()
		{
			await SetBrowseView(null);
		}

		public event EventHandler BrowseViewChanged;
		
		protected virtual void OnBrowseViewChanged(EventArgs e)
		{
			if (BrowseViewChanged != null) {
				BrowseViewChanged(this, e);
			}
		}
		
		public async Task GoBackAsync()
		{
			if (BrowseView != null) {
				await BrowseView.GoBackAsync();
			}
		}

		public async Task GoForwardAsync()
		{
			if (BrowseView != null) {
				await BrowseView.GoForwardAsync();
			}
		}

		public async Task NavigateAsync(string url)
		{
			if (BrowseView != null) {
				await BrowseView.NavigateAsync(url);
			}
		}

		public async Task ReloadAsync()
		{
			if (BrowseView != null) {
				await BrowseView.ReloadAsync();
			}
		}


		public async Task StopLoadAsync()
		{
			if (BrowseView != null) {
				await BrowseView.StopLoadAsync();
			}
		}


		async Task UpdateBrowseViewPropertiesAsync()
		{
			var initProperties = XBrowseViewProperties.InitProperties.ToArray();
			var values = await _BrowseView.GetPropertiesAsync(initProperties);
			for (int i = 0; i < initProperties.Length; i++) {
				if (initProperties[i] != "Url" || IsInitialized) {
					SetBrowseViewProperty(initProperties[i], values[i]);
				}
			}

		}
		
		void PropertyHandlerCallback(string[] propertyNames, object[] propertyValues)
		{
			for (int i = 0; i < propertyNames.Length; i++) {
				SetBrowseViewProperty(propertyNames[i], propertyValues[i]);
			}
		}

		void SetBrowseViewProperty(string property, object value)
		{
			switch (property)
			{
				case "IsInitialized":
					if (IsInitialized != (bool)value) {
						IsInitialized = (bool)value;
						RaisePropertyChanged(property);
					}
					break;

				case "CanGoBack":
					if (CanGoBack != (bool)value) {
						CanGoBack = (bool)value;
						RaisePropertyChanged(property);
					}
					break;

				case "CanGoForward":
					if (CanGoForward != (bool)value) {
						CanGoForward = (bool)value;
						RaisePropertyChanged(property);
					}
					break;

				case "IsBusy":
					if (IsBusy != (bool)value) {
						IsBusy = (bool)value;
						RaisePropertyChanged(property);
					}
					break;

				case "Cookie":
					if (Cookie != (string)value) {
						Cookie = (string)value;
						RaisePropertyChanged(property);
					}
					break;

				case "DocumentMode":
					if (DocumentMode != (int)value) {
						DocumentMode = (int)value;
						RaisePropertyChanged(property);
					}
					break;

				case "Progress":
					if (Progress != (int)value) {
						Progress = (int)value;
						RaisePropertyChanged(property);
					}
					break;

				case "StatusText":
					if (StatusText != (string)value) {
						StatusText = (string)value;
						RaisePropertyChanged(property);
					}
					break;

				case "DocumentTitle":
					if (DocumentTitle != (string)value) {
						DocumentTitle = (string)value;
						RaisePropertyChanged(property);
					}
					break;

				case "Url":
					if (Url != (string)value) {
						Url = (string)value;
						RaisePropertyChanged(property);
					}
					break;

				case "LoadingUrl":
					if (LoadingUrl != (string)value) {
						LoadingUrl = (string)value;
						RaisePropertyChanged(property);
					}
					break;

				case "SecurityState":
					if (value != null && SecurityState != (XBrowseSecurityState)(int)value) {
						SecurityState = (XBrowseSecurityState)(int)value;
						RaisePropertyChanged(property);
					}
					break;

				case "ScriptEvaluator":
					if ((object)ScriptEvaluator != value) {
						ScriptEvaluator = (IXScriptEvaluator)value;
						RaisePropertyChanged(property);
					}
					break;

				case "ConsoleMessage":
					if (!IsDisposed && IsInitialized) {
						BeginInvoke(new Action<XBrowseConsoleMessageEventArgs>(OnConsoleMessage), new XBrowseConsoleMessageEventArgs((XBrowseConsoleMessage)value));
					}
					break;
			}
		}
		
		void ResetBrowseViewProperties()
		{
			SetBrowseViewProperty("IsInitialized", false);
			IsResetting = true;
			try {
				SetBrowseViewProperty("CanGoBack", false);
				SetBrowseViewProperty("CanGoForward", false);
				SetBrowseViewProperty("IsBusy", false);
				SetBrowseViewProperty("Cookie", null);
				SetBrowseViewProperty("DocumentMode", 0);
				SetBrowseViewProperty("Progress", 0);
				SetBrowseViewProperty("StatusText", null);
				SetBrowseViewProperty("DocumentTitle", null);
				SetBrowseViewProperty("Url", null);
				SetBrowseViewProperty("LoadingUrl", null);
				SetBrowseViewProperty("SecurityState", 0);
				SetBrowseViewProperty("ScriptEvaluator", null);
				SetBrowseViewProperty("ConsoleMessage", null);
			} finally {
				IsResetting = false;
			}
		}
		
		void RaisePropertyChanged(string propertyName)
		{
			OnBrowseViewPropertyChanged(new PropertyChangedEventArgs(propertyName));
			if (IsDisposed || (!IsResetting && !IsInitialized)) {
				return;
			}
			switch (propertyName)
			{
				case "IsInitialized":
					BeginInvoke(new EventRaiser(async (e) => {
						await UpdateBrowseViewPropertiesAsync();
					}), EventArgs.Empty);
					break;

				case "CanGoBack":
					BeginInvoke(new EventRaiser(OnCanGoBackChanged), EventArgs.Empty);
					break;

				case "CanGoForward":
					BeginInvoke(new EventRaiser(OnCanGoForwardChanged), EventArgs.Empty);
					break;

				case "IsBusy":
					BeginInvoke(new EventRaiser(OnIsBusyChanged), EventArgs.Empty);
					break;

				case "Cookie":
					BeginInvoke(new EventRaiser(OnCookieChanged), EventArgs.Empty);
					break;

				case "DocumentMode":
					BeginInvoke(new EventRaiser(OnDocumentModeChanged), EventArgs.Empty);
					break;

				case "Progress":
					BeginInvoke(new EventRaiser(OnProgressChanged), EventArgs.Empty);
					break;

				case "StatusText":
					BeginInvoke(new EventRaiser(OnStatusTextChanged), EventArgs.Empty);
					break;

				case "DocumentTitle":
					BeginInvoke(new EventRaiser(OnDocumentTitleChanged), EventArgs.Empty);
					break;

				case "Url":
					BeginInvoke(new EventRaiser(OnUrlChanged), EventArgs.Empty);
					break;

				case "LoadingUrl":
					BeginInvoke(new EventRaiser(OnLoadingUrlChanged), EventArgs.Empty);
					break;

				case "SecurityState":
					BeginInvoke(new EventRaiser(OnSecurityStateChanged), EventArgs.Empty);
					break;

				case "ScriptEvaluator":
					BeginInvoke(new EventRaiser(OnScriptEvaluatorChanged), EventArgs.Empty);
					break;
			}
		}

		#region IXBrowseView Properties
 
		[Browsable(false)]
		public bool IsInitialized { get; private set; }

		[Browsable(false)]
		public bool CanGoBack { get; private set; }

		[Browsable(false)]
		public bool CanGoForward { get; private set; }

		[Browsable(false)]
		public bool IsBusy { get; private set; }

		[Browsable(false)]
		public string Cookie { get; private set; }

		[Browsable(false)]
		public int DocumentMode { get; private set; }

		[Browsable(false)]
		public int Progress { get; private set; }

		string _StatusText;
 
 		[Browsable(false)]
 		public string StatusText {
 			get {
 				return _StatusText ?? "";
 			}
 			private set {
 				_StatusText = value;
 			}
		}

		string _DocumentTitle;
 
 		[Browsable(false)]
 		public string DocumentTitle {
 			get {
 				return _DocumentTitle ?? "";
 			}
 			private set {
 				_DocumentTitle = value;
 			}
		}

		string _Url;
 
 		[Browsable(false)]
 		public string Url {
 			get {
 				return _Url ?? "";
 			}
 			private set {
 				_Url = value;
 			}
		}

		string _LoadingUrl;
 
 		[Browsable(false)]
 		public string LoadingUrl {
 			get {
 				return _LoadingUrl ?? "";
 			}
 			private set {
 				_LoadingUrl = value;
 			}
		}

		[Browsable(false)]
		public XBrowseSecurityState SecurityState { get; private set; }

		[Browsable(false)]
		public IXScriptEvaluator ScriptEvaluator { get; private set; }

 
		public event PropertyChangedEventHandler BrowseViewPropertyChanged;
		
		protected virtual void OnBrowseViewPropertyChanged(PropertyChangedEventArgs e)
		{
			if (BrowseViewPropertyChanged != null) {
				BrowseViewPropertyChanged(this, e);
			}
		}

		[Category("Property Changed")]
		public event EventHandler CanGoBackChanged;

		protected virtual void OnCanGoBackChanged(EventArgs e)
		{
			if (CanGoBackChanged != null) {
				CanGoBackChanged(this, e);
			}
		}

		[Category("Property Changed")]
		public event EventHandler CanGoForwardChanged;

		protected virtual void OnCanGoForwardChanged(EventArgs e)
		{
			if (CanGoForwardChanged != null) {
				CanGoForwardChanged(this, e);
			}
		}

		[Category("Property Changed")]
		public event EventHandler IsBusyChanged;

		protected virtual void OnIsBusyChanged(EventArgs e)
		{
			if (IsBusyChanged != null) {
				IsBusyChanged(this, e);
			}
		}

		[Category("Property Changed")]
		public event EventHandler CookieChanged;

		protected virtual void OnCookieChanged(EventArgs e)
		{
			if (CookieChanged != null) {
				CookieChanged(this, e);
			}
		}

		[Category("Property Changed")]
		public event EventHandler DocumentModeChanged;

		protected virtual void OnDocumentModeChanged(EventArgs e)
		{
			if (DocumentModeChanged != null) {
				DocumentModeChanged(this, e);
			}
		}

		[Category("Property Changed")]
		public event EventHandler ProgressChanged;

		protected virtual void OnProgressChanged(EventArgs e)
		{
			if (ProgressChanged != null) {
				ProgressChanged(this, e);
			}
		}

		[Category("Property Changed")]
		public event EventHandler StatusTextChanged;

		protected virtual void OnStatusTextChanged(EventArgs e)
		{
			if (StatusTextChanged != null) {
				StatusTextChanged(this, e);
			}
		}

		[Category("Property Changed")]
		public event EventHandler DocumentTitleChanged;

		protected virtual void OnDocumentTitleChanged(EventArgs e)
		{
			if (DocumentTitleChanged != null) {
				DocumentTitleChanged(this, e);
			}
		}

		[Category("Property Changed")]
		public event EventHandler UrlChanged;

		protected virtual void OnUrlChanged(EventArgs e)
		{
			if (UrlChanged != null) {
				UrlChanged(this, e);
			}
		}

		[Category("Property Changed")]
		public event EventHandler LoadingUrlChanged;

		protected virtual void OnLoadingUrlChanged(EventArgs e)
		{
			if (LoadingUrlChanged != null) {
				LoadingUrlChanged(this, e);
			}
		}

		[Category("Property Changed")]
		public event EventHandler SecurityStateChanged;

		protected virtual void OnSecurityStateChanged(EventArgs e)
		{
			if (SecurityStateChanged != null) {
				SecurityStateChanged(this, e);
			}
		}

		[Category("Property Changed")]
		public event EventHandler ScriptEvaluatorChanged;

		protected virtual void OnScriptEvaluatorChanged(EventArgs e)
		{
			if (ScriptEvaluatorChanged != null) {
				ScriptEvaluatorChanged(this, e);
			}
		}

		public event XBrowseConsoleMessageEventHandler ConsoleMessage;
		
		protected virtual void OnConsoleMessage(XBrowseConsoleMessageEventArgs e)
		{
			if (ConsoleMessage != null) {
				ConsoleMessage(this, e);
			}
		}

		#endregion

		private delegate void EventRaiser(EventArgs e);
	}
}
