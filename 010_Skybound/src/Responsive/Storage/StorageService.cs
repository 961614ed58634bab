using Skybound.Responsive.DocumentModel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace Skybound.Responsive.Storage
{
	/// <summary>
	/// Represents a connection to a collection of files.
	/// </summary>
	public abstract class StorageService : ThreadSafeDisposable
	{

		#region Origins

		#region Fields

		/// <summary>
		/// All access to OriginMap and ObserverList goes through this queue, so neither needs a
		/// lock as long as every caller enqueues its work here.
		/// </summary>
		private readonly SerialTaskQueue OriginTaskQueue = new SerialTaskQueue();
		private readonly List<IStorageObserver> ObserverList = new List<IStorageObserver>();

		#endregion
		#region Constructors

		/// <summary>
		/// Initializes a new <see cref="StorageService"/> instance.
		/// </summary>
		protected StorageService()
		{
		}

		#endregion
		#region Properties

		/// <summary>
		/// Keys compare by their escaped string form, so URIs differing only in escaping share one
		/// origin and one connection.
		/// </summary>
		private Dictionary<Uri, StorageOrigin> OriginMap = new Dictionary<Uri, StorageOrigin>(Anonymous.EqualityComparer<Uri>((x, y) => x.ToStringEscaped() == y.ToStringEscaped(), x => x.ToStringEscaped().GetHashCode()));

		#endregion
		#region Methods

		/// <summary>
		/// Must run on OriginTaskQueue because it adds to OriginMap. The two closing calls push the
		/// new origin's initial state and error to current observers.
		/// </summary>
		private StorageOrigin CreateOrigin(Uri originUri)
		{
			var origin = new StorageOrigin(originUri);
			origin.ConnectionStateChanged += ConnectionStateChangedHandler;
			origin.ConnectionErrorChanged += ConnectionErrorChangedHandler;
			origin.CredentialRequired += CredentialRequiredHandler;
			origin.CredentialValidated += CredentialValidatedHandler;
			origin.CertificateUntrusted += CertificateUntrustedHandler;
			origin.ProgressUpdated += ProgressUpdatedHandler;
			origin.MessageLogged += MessageLoggedHandler;
			// Dispose handler detaches every subscription and drops the map entry, so a later
			// request for the same URI creates a fresh origin.
			origin.Disposed += (s, e) =>
			{
				var origin1 = s as StorageOrigin;
				origin1.ConnectionStateChanged -= ConnectionStateChangedHandler;
				origin1.ConnectionErrorChanged -= ConnectionErrorChangedHandler;
				origin1.CredentialRequired -= CredentialRequiredHandler;
				origin1.CredentialValidated -= CredentialValidatedHandler;
				origin1.CertificateUntrusted -= CertificateUntrustedHandler;
				origin1.ProgressUpdated -= ProgressUpdatedHandler;
				origin1.MessageLogged -= MessageLoggedHandler;
				OriginMap.Remove(origin1.OriginUri);
			};
			OriginMap.Add(originUri, origin);
			ConnectionStateChangedHandler(origin, origin.CreateConnectionStateEventArgs());
			ConnectionErrorChangedHandler(origin, origin.CreateConnectionErrorEventArgs());
			return origin;
		}

		#endregion
		#endregion

		#region RegisteredSchemes

		/// <summary>
		/// Scheme lookup ignores case. Registering a scheme that is already present throws from
		/// Dictionary.Add.
		/// </summary>
		private static readonly Dictionary<string, StorageService> RegisteredSchemes = new Dictionary<string, StorageService>(StringComparer.OrdinalIgnoreCase)
		{
			{ "file", Local },
			{ "http", Http },
			{ "https", Http },
		};

		#endregion
		#region Methods

		/// <summary>
		/// Returns the <see cref="StorageService"/> that handles the specified URI scheme.
		/// </summary>
		/// <param name="scheme"></param>
		/// <returns></returns>
		public static StorageService FromScheme(string scheme)
		{
			StorageService result;
			if (RegisteredSchemes.TryGetValue(scheme, out result) == false)
			{
				return null;
			}
			return result;
		}

		/// <summary>
		/// Registers a URI scheme with the specified <see cref="StorageService"/>.
		/// </summary>
		/// <param name="scheme"></param>
		/// <param name="service"></param>
		public static void RegisterScheme(string scheme, StorageService service)
		{
			Require.NotNull(scheme, nameof(scheme));
			Require.NotNull(service, nameof(service));
			RegisteredSchemes.Add(scheme, service);
		}

		#endregion

		#region Local

		#region Fields

		private static LocalStorageService _Local;

		#endregion
		#region Properties

		/// <summary>
		/// Returns the <see cref="StorageService"/> that supports accessing local files using <c>file:</c> URIs.
		/// </summary>
		public static LocalStorageService Local
		{
			get
			{
				if (_Local == null)
				{
					// Two threads may each build an instance; CompareExchange keeps the first and
					// the other is discarded, so every caller sees one shared service.
					Interlocked.CompareExchange(ref _Local, new LocalStorageService(), null);
				}
				return _Local;
			}
		}

		#endregion

		#endregion

		#region Http

		#region Fields

		private static HttpStorageService _Http;

		#endregion
		#region Properties

		/// <summary>
		/// Returns the <see cref="StorageService"/> that supports accessing web resources using <c>http:</c> and <c>https:</c> URIs.
		/// </summary>
		public static HttpStorageService Http
		{
			get
			{
				if (_Http == null)
				{
					Interlocked.CompareExchange(ref _Http, new HttpStorageService(), null);
				}
				return _Http;
			}
		}

		#endregion

		#endregion

		#region Connections

		#region Methods

		/// <summary>
		/// Returns a description of the connection to the origin defined by the specified URI.
		/// </summary>
		/// <param name="originUri"></param>
		/// <returns></returns>
		public Task<StorageConnection> GetConnectionReferenceAsync(Uri originUri, CancellationToken cancellationToken)
		{
			Require.NotNull(originUri, nameof(originUri));

			// Normalizing first makes URIs that differ only in scheme/host case or an explicit
			// default port map to the same origin key.
			originUri = StripNonOriginComponents(originUri);

			var completionSource = new TaskCompletionSource<StorageConnection>();
			// Only the lookup or creation of the origin runs inside the queue; the wait for the
			// connection continues outside it, so a credential prompt cannot block other requests.
			OriginTaskQueue.EnqueueTask(() =>
			{
				if (cancellationToken.IsCancellationRequested)
				{
					completionSource.TrySetCanceled();
				}
				else
				{
					// We have our own mechanism for cancellation, so we don't need to pass in the cancel token here.
					// We do need to keep it around as part of the state information, however.
					StorageOrigin origin;
					if (OriginMap.TryGetValue(originUri, out origin) == false)
					{
						// Create the origin
						origin = CreateOrigin(originUri);
					}
					// We use this mechanism in case the connection is to a local service connection and needs to asynchronously prompt
					// the user for credentials.  We don't want to block the origin's queue, because, for example, we may have a situation
					// where the server requires authentication and we are to download several files concurrently:
					// - First file requests a reference
					// - File enters a prompt for credentials
					// - Second file requests the same reference, but blocks because of the queue
					// - User is never prompted because the process is stuck
					origin.GetConnectionReference(cancellationToken).ContinueWith(task =>
					{
						if (task.IsCanceled)
						{
							completionSource.TrySetCanceled();
						}
						else if (task.IsFaulted)
						{
							completionSource.TrySetException(task.Exception);
						}
						else
						{
							// SetResult rather than TrySetResult, because the canceled and faulted
							// branches are exclusive and this is the only completion path left.
							completionSource.SetResult(task.Result);
						}
					});
				}
				return Task.FromResult(0);
			});

			return completionSource.Task;
		}

		/// <summary>
		/// Releases the reference after perform finishes or throws. A null reference skips perform
		/// and returns default(T).
		/// </summary>
		public async Task<T> UsingConnectionReferenceAsync<T>(Uri originUri, CancellationToken cancellationToken, Func<StorageConnection, Task<T>> perform)
		{
			Require.NotNull(originUri, nameof(originUri));
			Require.NotNull(perform, nameof(perform));
			var reference = await GetConnectionReferenceAsync(originUri, cancellationToken);
			if (reference != null)
			{
				try
				{
					return await perform(reference);
				}
				finally
				{
					reference.Release();
				}
			}
			return default(T);
		}

		/// <summary>
		/// Returns a description of the connection to the origin defined by the specified URI, ignoring connection limits.
		/// </summary>
		/// <param name="originUri"></param>
		/// <returns></returns>
		public Task<StorageConnection> CreateConnectionAsync(Uri originUri, CancellationToken cancellationToken)
		{
			Require.NotNull(originUri, nameof(originUri));

			var completionSource = new TaskCompletionSource<StorageConnection>();
			// Cancelling completes the returned task at once even while the override is still
			// running; the later Try* calls then do nothing.
			var unregisterCancellation = cancellationToken.Register(() => completionSource.TrySetCanceled());
			Task.Run(() => CreateConnectionOverride(originUri, cancellationToken))
				.ContinueWith(task =>
				{
					unregisterCancellation.Dispose();

					if (task.IsCanceled)
					{
						completionSource.TrySetCanceled();
					}
					else if (task.IsFaulted)
					{
						completionSource.TrySetException(task.Exception);
					}
					else
					{
						completionSource.TrySetResult(task.Result);
					}
				}, TaskContinuationOptions.ExecuteSynchronously);

			return completionSource.Task;
		}

		protected abstract Task<StorageConnection> CreateConnectionOverride(Uri originUri, CancellationToken cancellationToken);

		protected void ConnectionStateChangedHandler(object sender, StorageConnectionStateEventArgs e)
		{
			// Snapshots the list with ToArray so a concurrent subscribe or unsubscribe cannot
			// break the enumeration.
			ObserverList.ToArray().Where(o => o != null).ForEach(o => o.ConnectionStateChanged(this, e));
		}

		protected void ConnectionErrorChangedHandler(object sender, StorageConnectionErrorEventArgs e)
		{
			ObserverList.ToArray().Where(o => o != null).ForEach(o => o.ConnectionErrorChanged(this, e));
		}

		protected Task CredentialRequiredHandler(object sender, StorageCredentialEventArgs e)
		{
			// The returned task completes only after every observer has handled the request, which
			// lets observers prompt asynchronously.
			return Task.WhenAll(ObserverList.ToArray().Where(o => o != null).Select(o => o.CredentialRequired(this, e)));
		}

		protected Task CredentialValidatedHandler(object sender, StorageCredentialEventArgs e)
		{
			return Task.WhenAll(ObserverList.ToArray().Where(o => o != null).Select(o => o.CredentialValidated(this, e)));
		}

		protected Task CertificateUntrustedHandler(object sender, StorageCertificateEventArgs e)
		{
			return Task.WhenAll(ObserverList.ToArray().Where(o => o != null).Select(o => o.CertificateUntrusted(this, e)));
		}

		protected void ProgressUpdatedHandler(object sender, StorageProgressEventArgs e)
		{
			ObserverList.ToArray().Where(o => o != null).ForEach(o => o.ProgressUpdated(this, e));
		}

		protected void MessageLoggedHandler(object sender, StorageMessageEventArgs e)
		{
			ObserverList.ToArray().Where(o => o != null).ForEach(o => o.MessageLogged(this, e));
		}

		/// <summary>
		/// Subscribes an observer to events from the <see cref="StorageService"/> and its connections.
		/// </summary>
		/// <param name="observer"></param>
		public Task<IDisposable> SubscribeAsync(IStorageObserver observer)
		{
			Require.NotNull(observer, nameof(observer));
			return OriginTaskQueue.EnqueueTask(() =>
			{
				ObserverList.Add(observer);
				// New observers receive replayed state for existing origins only when the service
				// requires connections.
				if (IsConnectionRequired)
				{
					foreach (var kvp in OriginMap)
					{
						observer.ConnectionStateChanged(this, kvp.Value.CreateConnectionStateEventArgs());
						observer.ConnectionErrorChanged(this, kvp.Value.CreateConnectionErrorEventArgs());
					}
				}
				// The returned disposable removes the observer through the queue.
				return Task.FromResult((IDisposable)Anonymous.Disposable(() => OriginTaskQueue.EnqueueTask(() => { ObserverList.Remove(observer); return Task.FromResult(0); })));
			});
		}

		private Uri StripNonOriginComponents(Uri uri)
		{
			var builder = new UriBuilder()
			{
				Scheme = uri.Scheme.ToLowerInvariant(),
				UserName = uri.UserInfoLoginEscaped(),
				Host = uri.Host.ToLowerInvariant(),
				Port = (uri.Port >= 0 && uri.Port != StorageService.FromScheme(uri.Scheme).DefaultPortForScheme(uri.Scheme)) ? uri.Port : -1,
				Path = uri.GetComponents(UriComponents.Path, UriFormat.UriEscaped),
				Query = uri.GetComponents(UriComponents.Query, UriFormat.UriEscaped),
				Fragment = uri.GetComponents(UriComponents.Fragment, UriFormat.UriEscaped),
			};

			return builder.Uri;
		}

		/// <summary>
		/// Disposing the origin triggers its Disposed handler, which removes it from OriginMap
		/// within this queued step.
		/// </summary>
		public Task DisposeConnectionAsync(Uri originUri)
		{
			Require.NotNull(originUri, nameof(originUri));

			originUri = StripNonOriginComponents(originUri);

			return OriginTaskQueue.EnqueueTask(() =>
			{
				StorageOrigin origin;
				if (OriginMap.TryGetValue(originUri, out origin))
				{
					origin.Dispose();
				}

				return Task.FromResult(0);
			});
		}

		#endregion

		#endregion

		#region Properties

		/// <summary>
		/// When implemented in a derived class, gets whether a <see cref="StorageConnection"/> is required to access items within this service.
		/// </summary>
		public virtual bool IsConnectionRequired
		{
			get { return false; }
		}

		/// <summary>
		/// When implemented in a derived class, returns the default port for the specified URI scheme.
		/// </summary>
		/// <param name="scheme"></param>
		/// <returns></returns>
		public virtual int DefaultPortForScheme(string scheme)
		{
			// Zero means no default is known; GetPortOrDefault passes this value through.
			return 0;
		}

		/// <summary>
		/// When implemented in a derived class, returns whether the service supports the specified operation.
		/// </summary>
		/// <param name="operation"></param>
		/// <returns></returns>
		public abstract bool Supports(string operation);

		#endregion

		#region Methods

		/// <summary>
		/// Returns the specified URI's port or, if it is not specfied, the default port for the <see cref="StorageService"/> that
		/// handles the URI's scheme.
		/// </summary>
		/// <param name="uri"></param>
		/// <returns></returns>
		public static int GetPortOrDefault(Uri uri)
		{
			// Returns -1 for a null URI or an unregistered scheme.
			if (uri == null)
			{
				return -1;
			}
			if (uri.Port != -1)
			{
				return uri.Port;
			}
			var service = StorageService.FromScheme(uri.Scheme);
			if (service == null)
			{
				return -1;
			}
			return service.DefaultPortForScheme(uri.Scheme);
		}

		public static bool HasOrigin(Uri test, Uri origin)
		{
			Require.NotNull(test, nameof(test));
			if (origin == null)
			{
				// No expectation so is always true
				return true;
			}
			// Test whether scheme, host, and port are the same
			if (string.Compare(test.Scheme, origin.Scheme, StringComparison.OrdinalIgnoreCase) != 0)
			{
				return false;
			}
			if (string.Compare(test.Host, origin.Host, StringComparison.OrdinalIgnoreCase) != 0)
			{
				return false;
			}
			if (GetPortOrDefault(test) != GetPortOrDefault(origin))
			{
				return false;
			}
			// If present the expected origin must have identical user info for the comparison
			string originLogin = origin.UserInfoLoginEscaped();
			// User info is checked only when the origin carries a login; a test URI with a login
			// still matches an origin without one.
			if (originLogin.Length > 0 && originLogin != test.UserInfoLoginEscaped())
			{
				return false;
			}
			// If the expected origin has a path, it must be a valid base for the target for the comparison to succeed
			if (!test.PathAndQuery.StartsWith(origin.PathAndQuery))
			{
				return false;
			}
			return true;
		}

		#endregion

		#region Paths

		/// <summary>
		/// Returns how paths are represented by the underlying storage service.
		/// </summary>
		public virtual StoragePathFormat PathFormat { get { return StoragePathFormat.AbsolutePath; } }

		public virtual bool PathIsValidFileName(string filename)
		{
			return !string.IsNullOrEmpty(filename) && filename.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
		}

		public virtual bool PathIsValidPath(string path)
		{
			return !string.IsNullOrEmpty(path) && path.IndexOfAny(Path.GetInvalidPathChars()) < 0;
		}

		public virtual bool PathIsValidPattern(string pattern)
		{
			// Wildcards are stripped before checking, so "*.txt" is checked as ".txt"; a pattern
			// of only "*" or "?" leaves an empty name and fails.
			return string.IsNullOrEmpty(pattern) || PathIsValidFileName(pattern.Replace("?", "").Replace("*", ""));
		}

		public virtual string PathCombine(string path1, string path2)
		{
			try
			{
				return System.IO.Path.Combine(path1, path2);
			}
			catch (ArgumentException ex)
			{
				throw new ArgumentException("path1: " + (path1 ?? "<null>") + " path2: " + (path2 ?? "<null>"), ex.InnerException);
			}
		}

		public virtual string PathGetDirectory(string path)
		{
			string directoryPath;
			try
			{
				directoryPath = System.IO.Path.GetDirectoryName(path);
			}
			catch (ArgumentException ex)
			{
				throw new ArgumentException("path: " + (path ?? "<null>"), ex.InnerException);
			}
			return PathWithSeparator(directoryPath);
		}

		public virtual string PathGetFileName(string path)
		{
			try
			{
				return System.IO.Path.GetFileName(path);
			}
			catch (ArgumentException ex)
			{
				throw new ArgumentException("path: " + (path ?? "<null>"), ex.InnerException);
			}
		}

		private char _PathSeparatorChar = System.IO.Path.DirectorySeparatorChar;

		public char PathSeparatorChar
		{
			get { return _PathSeparatorChar; }
			protected set { _PathSeparatorChar = value; }
		}

		public string PathWithSeparator(string path)
		{
			var sep = PathSeparatorChar;
			if (string.IsNullOrEmpty(path) || path[path.Length - 1] == sep)
			{
				return path;
			}
			return path + sep;
		}

		public virtual IEnumerable<StorageItem> PathMatchItems(IEnumerable<StorageItem> items, string pattern)
		{
			if (string.IsNullOrEmpty(pattern))
			{
				foreach (var item in items)
				{
					yield return item;
				}
			}
			else
			{
				// Convert wildcards to regex pattern
				var regexPattern = Regex.Escape(pattern.Replace('*', '\uBEEE').Replace('?', '\uBEEF')).Replace('\uBEEE'.ToString(), ".*").Replace('\uBEEF'.ToString(), ".");
				var regex = new Regex(regexPattern, RegexOptions.IgnoreCase);

				foreach (var item in items)
				{
					var s = item.FileName;
					if (!string.IsNullOrEmpty(s))
					{
						var match = regex.Match(s);
						// Requiring the match length to equal the name length approximates a
						// whole-name match without anchors.
						if (match.Length == s.Length)
						{
							yield return item;
						}
					}
				}
			}
		}

		#endregion

	}


	public class ThreadSafeDisposable : IDisposable
	{

		/// <summary>
		/// Initializes a new instance of <see cref="ThreadSafeDisposable"/>.
		/// </summary>
		public ThreadSafeDisposable()
		{
		}

		/// <summary>
		/// Releases the resources used by the <see cref="ThreadSafeDisposable"/>.
		/// </summary>
		public void Dispose()
		{
			// Only explicit disposal marks the object disposed and raises Disposed; the finalizer
			// passes false and does neither.
			Dispose(true);
		}

		/// <summary>
		/// Releases the resources used by the <see cref="ThreadSafeDisposable"/>.
		/// </summary>
		~ThreadSafeDisposable()
		{
			Dispose(false);
		}

		/// <summary>
		/// When overridden, releases the unmanaged resources used by the <see cref="ThreadSafeDisposable" />
		/// and optionally releases the managed resources.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				IsDisposed = true;
			}
		}

		public event EventHandler Disposed
		{
			add
			{
				// Lock-free add: the loop retries until no other thread has changed the delegate
				// between reading and swapping.
				EventHandler oldHandler, currentHandler = _Disposed;
				do
				{
					oldHandler = currentHandler;
					var newHandler = (EventHandler)Delegate.Combine(oldHandler, value);
					currentHandler = Interlocked.CompareExchange(ref _Disposed, newHandler, oldHandler);
				}
				while (currentHandler != oldHandler);
			}
			remove
			{
				EventHandler oldHandler, currentHandler = _Disposed;
				do
				{
					oldHandler = currentHandler;
					var newHandler = (EventHandler)Delegate.Remove(oldHandler, value);
					currentHandler = Interlocked.CompareExchange(ref _Disposed, newHandler, oldHandler);
				}
				while (currentHandler != oldHandler);
			}
		}
		private EventHandler _Disposed;

		private void OnDisposed(EventArgs e)
		{
			var Disposed = _Disposed;
			if (Disposed != null)
				Disposed(this, e);
		}

		public bool IsDisposed
		{
			get { return this._IsDisposed == 1; }
			private set
			{
				// Only the first transition from 0 to 1 suppresses finalization and raises
				// Disposed, so handlers run once.
				if (Interlocked.CompareExchange(ref this._IsDisposed, 1, 0) == 0)
				{
					GC.SuppressFinalize(this);
					OnDisposed(EventArgs.Empty);
				}
			}
		}
		private int _IsDisposed;

		public Action SubscribeDisposed(EventHandler onDisposed)
		{
			if (onDisposed == null)
			{
				return () => { };
			}

			// The state flag makes onDisposed run at most once, whether from the event, the
			// immediate check below, or not at all after unsubscribing.
			var state = 0;
			var syncContext = SynchronizationContext.Current;
			var threadSafeHandler = new EventHandler((a, b) => {
				if (Interlocked.CompareExchange(ref state, 1, 0) == 0)
				{
					// Posts to the subscriber's captured context when disposal happens on another
					// context.
					if (syncContext == null || syncContext == SynchronizationContext.Current)
					{
						onDisposed(this, EventArgs.Empty);
					}
					else
					{
						syncContext.Post(c => onDisposed(c, EventArgs.Empty), this);
					}
				}
			});

			this.Disposed += threadSafeHandler;

			// Covers disposal that happened before the handler was attached; the handler is
			// invoked directly here, not posted.
			if (IsDisposed && Interlocked.CompareExchange(ref state, 1, 0) == 0)
			{
				onDisposed(this, EventArgs.Empty);
			}

			return () =>
			{
				Interlocked.Exchange(ref state, 1);
				this.Disposed -= threadSafeHandler;
			};
		}

		protected virtual Task<T> RunTask<T>(Func<Task<T>> task)
		{
			return Task.Run(task);
		}
		
	}

}
