using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Skybound.MacLibrary
{
	/// <summary>
	/// Represents an FSEventStreamRef.
	/// </summary>
	public class FSEventStream : CFTypeRef
	{
		#region P/Invoke
		/// <summary>
		/// The callback receives parallel native arrays of length numEvents that hold paths, flags
		/// and ids.
		/// </summary>
		private unsafe delegate void FSEventStreamCallback(IntPtr streamRef, IntPtr clientCallBackInfo, Int32 numEvents, IntPtr* eventPaths, FSEventStreamEventFlags* eventFlags, UInt64* eventIds);
		/// <summary>
		/// Holding the delegate in a field keeps it from being collected while native code can
		/// still call it; without this field a callback could reach freed memory.
		/// </summary>
		private FSEventStreamCallback CallbackInstance;

		[DllImport("/System/Library/Frameworks/Carbon.framework/Carbon", EntryPoint = "FSEventsCopyUUIDForDevice")]
		static extern IntPtr FSEventsCopyUUIDForDevice(UInt32 dev_t);

		[DllImport("/System/Library/Frameworks/Carbon.framework/Carbon", EntryPoint = "FSEventsGetCurrentEventId")]
		static extern UInt64 FSEventsGetCurrentEventId();

		[DllImport("/System/Library/Frameworks/Carbon.framework/Carbon", EntryPoint = "FSEventsGetLastEventIdForDeviceBeforeTime")]
		static extern UInt64 FSEventsGetLastEventIdForDeviceBeforeTime(UInt32 dev_t, Double CFAbsoluteTime);

		[DllImport("/System/Library/Frameworks/Carbon.framework/Carbon", EntryPoint = "FSEventsPurgeEventsForDeviceUpToEventId")]
		static extern Boolean FSEventsPurgeEventsForDeviceUpToEventId(UInt32 dev_t, UInt64 FSEventStreamEventId);

		[DllImport("/System/Library/Frameworks/Carbon.framework/Carbon", EntryPoint = "FSEventStreamCopyDescription")]
		static extern IntPtr FSEventStreamCopyDescription(HandleRef ConstFSEventStreamRef);

		[DllImport("/System/Library/Frameworks/Carbon.framework/Carbon", EntryPoint = "FSEventStreamCopyPathsBeingWatched")]
		static extern IntPtr FSEventStreamCopyPathsBeingWatched(HandleRef ConstFSEventStreamRef);

		[DllImport("/System/Library/Frameworks/Carbon.framework/Carbon", EntryPoint = "FSEventStreamCreate")]
		static extern IntPtr FSEventStreamCreate(IntPtr allocator, FSEventStreamCallback callback, IntPtr context, HandleRef pathsToWatch, UInt64 sinceWhen, Double latency, FSEventStreamCreateFlags flags);

		[DllImport("/System/Library/Frameworks/Carbon.framework/Carbon", EntryPoint = "FSEventStreamCreateRelativeToDevice")]
		static extern IntPtr FSEventStreamCreateRelativeToDevice(IntPtr allocator, FSEventStreamCallback callback, IntPtr context, UInt32 deviceToWatch, HandleRef pathsToWatchRelativeToDevice, UInt64 sinceWhen, Double latency, FSEventStreamCreateFlags flags);

		[DllImport("/System/Library/Frameworks/Carbon.framework/Carbon", EntryPoint = "FSEventStreamFlushAsync")]
		static extern Int64 FSEventStreamFlushAsync(HandleRef FSEventStreamRef);

		[DllImport("/System/Library/Frameworks/Carbon.framework/Carbon", EntryPoint = "FSEventStreamFlushSync")]
		static extern void FSEventStreamFlushSync(HandleRef FSEventStreamRef);

		[DllImport("/System/Library/Frameworks/Carbon.framework/Carbon", EntryPoint = "FSEventStreamGetDeviceBeingWatched")]
		static extern IntPtr FSEventStreamGetDeviceBeingWatched(HandleRef ConstFSEventStreamRef);

		[DllImport("/System/Library/Frameworks/Carbon.framework/Carbon", EntryPoint = "FSEventStreamGetLatestEventId")]
		static extern Int64 FSEventStreamGetLatestEventId(HandleRef ConstFSEventStreamRef);

		[DllImport("/System/Library/Frameworks/Carbon.framework/Carbon", EntryPoint = "FSEventStreamInvalidate")]
		static extern void FSEventStreamInvalidate(HandleRef FSEventStreamRef);

		[DllImport("/System/Library/Frameworks/Carbon.framework/Carbon", EntryPoint = "FSEventStreamRelease")]
		static extern void FSEventStreamRelease(IntPtr FSEventStreamRef);
		
		[DllImport("/System/Library/Frameworks/Carbon.framework/Carbon", EntryPoint = "FSEventStreamScheduleWithRunLoop")]
		static extern void FSEventStreamScheduleWithRunLoop(HandleRef FSEventStreamRef, IntPtr runLoop, IntPtr runLoopMode);

		[DllImport("/System/Library/Frameworks/Carbon.framework/Carbon", EntryPoint = "FSEventStreamSetDispatchQueue")]
		static extern void FSEventStreamSetDispatchQueue(HandleRef FSEventStreamRef, IntPtr dispatch_queue_t);

		[DllImport("/System/Library/Frameworks/Carbon.framework/Carbon", EntryPoint = "FSEventStreamShow")]
		static extern void FSEventStreamShow(HandleRef ConstFSEventStreamRef);

		[DllImport("/System/Library/Frameworks/Carbon.framework/Carbon", EntryPoint = "FSEventStreamStart")]
		static extern Boolean FSEventStreamStart(HandleRef FSEventStreamRef);

		[DllImport("/System/Library/Frameworks/Carbon.framework/Carbon", EntryPoint = "FSEventStreamStop")]
		static extern void FSEventStreamStop(HandleRef FSEventStreamRef);

		[DllImport("/System/Library/Frameworks/Carbon.framework/Carbon", EntryPoint = "FSEventStreamUnscheduleFromRunLoop")]
		static extern void FSEventStreamUnscheduleFromRunLoop(HandleRef FSEventStreamRef, IntPtr runLoop, IntPtr runLoopMode);

		[DllImport("/System/Library/Frameworks/Carbon.framework/Carbon", EntryPoint = "CFUUIDGetUUIDBytes")]
		static extern Guid CFUUIDGetUUIDBytes(IntPtr uuid);

		#endregion

		/// <summary>
		/// Returns a device's UUID.
		/// </summary>
		/// <param name="dev_t">The result of the [NSFileManager attributesOfItemAtPath::] -> NSFileDeviceIdentifier ("NSFileSystemNumber").unsignedIntValue. This is known as an st_dev (or "dev_t").</param>
		public static Guid GetUUIDForDevice(UInt32 dev_t)
		{
			// The UUID returned by the copy function is not released here.
			var uuidPtr = FSEventsCopyUUIDForDevice(dev_t);
			// The native bytes are big-endian; the first three Guid fields are reordered to match.
			var bytes = CFUUIDGetUUIDBytes(uuidPtr).ToByteArray();
			Array.Reverse(bytes, 0, 4);
			Array.Reverse(bytes, 4, 2);
			Array.Reverse(bytes, 6, 2);
			var uuid = new Guid(bytes);
			return uuid;
		}

		/// <summary>
		/// Returns the current event id for *all* devices. The event Ids for files created after this call will be greater than the returned event id.
		/// </summary>
		public static UInt64 CurrentEventId {get {return FSEventsGetCurrentEventId();}}

		/// <summary>
		/// Returns the latest event id for a device that was logged *before* the given time.
		/// </summary>
		/// <param name="dev_t">The result of the [NSFileManager attributesOfItemAtPath::] -> NSFileDeviceIdentifier ("NSFileSystemNumber").unsignedIntValue. This is known as an st_dev (or "dev_t").</param>
		/// <param name="beforeTime">The time to use in determining which events have been logged.</param>
		/// <remarks>When you create a new FSEventStreamRef with a sinceWhenEventId Id FSEventStreamEventIdSinceNow (with FSEventStreamCreate or FSEventStreamCreateRelativeToDevice), you receive event Ids strictly greater than the value returned by this routine if called with the current time.</remarks>
		public static UInt64 GetLastEventIdForDeviceBeforeTime(UInt32 dev_t, DateTime beforeTime)
		{
			// The native call takes seconds since 2001-01-01 UTC, the Core Foundation reference
			// date. For example, 2001-01-02 00:00 UTC becomes 86400.
			var absoluteTime = (beforeTime.ToUniversalTime() - new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
			return FSEventsGetLastEventIdForDeviceBeforeTime(dev_t, absoluteTime);
		}

		/// <summary>
		/// Purges event id records less than or equal to a specified event id, making them unavailable to streams created with FSEventStreamCreateRelativeToDevice and sinceWhenEventId FSEventStreamEventIdSinceNow.
		/// </summary>
		/// <param name="dev_t">The result of the [NSFileManager attributesOfItemAtPath::] -> NSFileDeviceIdentifier ("NSFileSystemNumber").unsignedIntValue. This is known as an st_dev (or "dev_t").</param>
		/// <param name="eventId">The event id to use as the upper bound for purging records. Pass UInt64.MaxValue to purge all available event ids.</param>
		public static Boolean PurgeEventsForDeviceUpToEventId(UInt32 dev_t, UInt64 eventId)
		{
			return FSEventsPurgeEventsForDeviceUpToEventId(dev_t, eventId);
		}

		/// <summary>
		/// Used to wrap an existing stream pointer; retainRequired controls whether the base class
		/// adds its own reference.
		/// </summary>
		FSEventStream(IntPtr pointer, Boolean retainRequired)
			: base(pointer, retainRequired)
		{
		}

		/// <summary>
		/// Creates a new stream for monitoring the specified paths.
		/// </summary>
		/// <param name="pathsToWatch">An array of paths to monitor.</param>
		/// <param name="sinceWhen">An event ID that specifies the starting point to retrieve events. The value FSEventStreamEventIdSinceNow causes to stream to report events only for the future.</param>
		/// <param name="latency">Specifies the period of time that FSEvents passes to the OS to aggregate events. For example, if you specify 2 seconds, the OS will aggregate ~2 seconds worth of events before waking up your application.</param>
		/// <param name="flags">Contains values that you can use to further refine the monitoring behavior.</param>
		public unsafe FSEventStream(String[] pathsToWatch, UInt64 sinceWhen, Double latency, FSEventStreamCreateFlags flags)
		{
			// The context is captured on the constructing thread so that Synchronized callbacks
			// can post back to it. It is null when that thread has no context, and then events are
			// raised directly.
			SyncContext = SynchronizationContext.Current;
			// The NSArray only has to live until the stream is created, so it is disposed right
			// after the create call.
			using (var array = Foundation.NSArray.FromStrings(pathsToWatch))
			{
				// Passing false means no extra retain is added, because the create call already
				// returns an owned reference.
				AssignPointer(FSEventStreamCreate(IntPtr.Zero, CallbackInstance = FSEventStream_Callback, IntPtr.Zero, new HandleRef(array, array.Handle), sinceWhen, latency, flags), false);
			}
		}

		/// <summary>
		/// Creates a new stream for monitoring the specified paths.
		/// </summary>
		/// <param name="deviceToWatch">The result of the [NSFileManager attributesOfItemAtPath::] -> NSFileDeviceIdentifier ("NSFileSystemNumber").unsignedIntValue. This is known as an st_dev (or "dev_t").</param>
		/// <param name="pathsToWatchRelativeToDevice">An array of paths to monitor. The paths are relative to the device specified in the deviceToWatch parameter.</param>
		/// <param name="sinceWhen">An event ID that specifies the starting point to retrieve events. The value FSEventStreamEventIdSinceNow causes to stream to report events only for the future.</param>
		/// <param name="latency">Specifies the period of time that FSEvents passes to the OS to aggregate events. For example, if you specify 2 seconds, the OS will aggregate ~2 seconds worth of events before waking up your application.</param>
		/// <param name="flags">Contains values that you can use to further refine the monitoring behavior.</param>
		public unsafe FSEventStream(UInt32 deviceToWatch, String[] pathsToWatchRelativeToDevice, UInt64 sinceWhen, Double latency, FSEventStreamCreateFlags flags)
		{
			SyncContext = SynchronizationContext.Current;
			using (var array = Foundation.NSArray.FromStrings(pathsToWatchRelativeToDevice))
			{
				// This mirrors the path-based constructor, with the paths taken relative to the
				// device.
				AssignPointer(FSEventStreamCreateRelativeToDevice(IntPtr.Zero, CallbackInstance = FSEventStream_Callback, IntPtr.Zero, deviceToWatch, new HandleRef(array, array.Handle), sinceWhen, latency, flags), false);
			}
		}

		unsafe void FSEventStream_Callback(IntPtr streamRef, IntPtr clientCallBackInfo, Int32 numEvents, IntPtr* eventPaths, FSEventStreamEventFlags* eventFlags, UInt64* eventIds)
		{
			// Native data is copied into managed arrays before returning, because the native
			// buffers may not be valid once the callback ends.
			var paths = new String[numEvents];
			var flags = new FSEventStreamEventFlags[numEvents];
			var ids = new UInt64[numEvents];

			var pPaths = eventPaths;
			for (int i = 0; i < paths.Length; i++)
			{
				// Paths are decoded as zero-terminated ANSI strings.
				paths[i] = Marshal.PtrToStringAnsi(*pPaths++);
				flags[i] = (FSEventStreamEventFlags)(*eventFlags++);
				ids[i] = *eventIds++;
			}

			var e = new FSEventOccurredEventArgs(paths, flags, ids);
			// Events are posted asynchronously only when Synchronized is set and a context was
			// captured; otherwise handlers run on the calling thread.
			if (Synchronized && SyncContext != null)
			{
				SyncContext.Post(E => OnEventOccurred((FSEventOccurredEventArgs)E), e);
			}
			else
			{
				OnEventOccurred(e);
			}
		}

		bool _Synchronized;

		/// <summary>
		/// Gets or sets a value indicating whether EventOccurred will be invoked on a background thread (false) or the SynchronizationContext (true).
		/// </summary>
		public bool Synchronized
		{
			get {return _Synchronized;}
			set {_Synchronized = value;}
		}

		SynchronizationContext SyncContext;

		/// <summary>
		/// Occurs when one or more events is received.
		/// </summary>
		public event FSEventOccurredEventHandler EventOccurred;

		/// <summary>
		/// Raises the EventOccurred event.
		/// </summary>
		protected virtual void OnEventOccurred(FSEventOccurredEventArgs e)
		{
			// The event field is read twice here, so a handler removed between the check and the
			// call could cause a null reference.
			if (EventOccurred != null)
			{
				EventOccurred(this, e);
			}
		}

		/// <summary>
		/// Gets a cached method for releasing a pointer.
		/// </summary>
		protected override Action<IntPtr> GetReleaseMethod()
		{
			// Streams use their own release call rather than the generic Core Foundation release.
			return FSEventStreamRelease;
		}

		/// <summary>
		/// Immediately emits events for any changes that occurred within the watched paths up to the point when the function was called.
		/// </summary>
		public Int64 FlushAsync()
		{
			return FSEventStreamFlushAsync(this);
		}

		/// <summary>
		/// Immediately emits all events for any changes that occurred within the watched paths up to the point when the function was called.
		/// </summary>
		public void FlushSync()
		{
			FSEventStreamFlushSync(this);
		}

		/// <summary>
		/// Gets the device being watched.
		/// </summary>
		/// <remarks>If a stream is not device-specific, returns zero.</remarks>
		public IntPtr DeviceBeingWatched
		{
			get {return FSEventStreamGetDeviceBeingWatched(this);}
		}

		/// <summary>
		/// Returns the most recent event ID for the given stream.
		/// </summary>
		/// <remarks>For non-device-specific streams, this returns the most recent event Id for all events. For device-specific streams, it returns the most recent event Id for the associated device.</remarks>
		public Int64 LatestEventId
		{
			get {return FSEventStreamGetLatestEventId(this);}
		}

		/// <summary>
		/// Invalidates the given stream.
		/// </summary>
		/// <remarks>If the stream has been scheduled on a runloop or dispatch queue, it will be unscheduled from those contexts.</remarks>
		public void Invalidate()
		{
			FSEventStreamInvalidate(this);
		}

		/// <summary>
		/// Schedules the stream on a given runloop and mode.
		/// </summary>
		public void ScheduleWithRunLoop(IntPtr CFRunLoopRef, String runLoopMode)
		{
			// A native NSString is created here for every call.
			FSEventStreamScheduleWithRunLoop(this, CFRunLoopRef, Foundation.NSString.CreateNative(runLoopMode));
		}

		/// <summary>
		/// Sets the stream to report events using the supplied dispatch queue instead of a runloop.
		/// </summary>
		public void SetDispatchQueue(IntPtr dispatch_queue_t)
		{
			FSEventStreamSetDispatchQueue(this, dispatch_queue_t);
		}

		/// <summary>
		/// Writes a human readable version of the stream description to stderr (or the console). Useful for debugging purposes only.
		/// </summary>
		public void Show()
		{
			FSEventStreamShow(this);
		}

		/// <summary>
		/// Starts receiving events for the specified stream.
		/// </summary>
		public void Start()
		{
			FSEventStreamStart(this);
		}

		/// <summary>
		/// Stops the receipt of events on a stream that was previously started with FSEventStreamStart.
		/// </summary>
		public void Stop()
		{
			FSEventStreamStop(this);
		}

		/// <summary>
		/// Removes a stream from a runloop and mode that was previously scheduled with FSEventStreamScheduleWithRunLoop.
		/// </summary>
		public void UnscheduleFromRunLoop(IntPtr CFRunLoopRef, String runLoopMode)
		{
			FSEventStreamUnscheduleFromRunLoop(this, CFRunLoopRef, Foundation.NSString.CreateNative(runLoopMode));
		}
	}
}
