/*
 * Watches one directory with a FileSystemWatcher and turns its events into tfsVars records, which
 * are queued on a WorkerQueue that holds the caller's callback. getInstance creates a single
 * instance under a lock; later calls return that instance. Callers pick the event kinds they want
 * with addNotification and removeNotification, then turn event raising on or off with
 * startMonitoring and stopMonitoring. Changed events pass through a per-path debounce before they
 * are queued; the other kinds are queued at once.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;


namespace TfsSdkDemo{
	public sealed class TfsDemo{
		/// <summary>
		/// Each member takes the value of the matching NotifyFilters flag, so casts between the two
		/// types keep the bits. Combined flags cast to values that have no named member.
		/// </summary>
		public enum MoniteringTypes{
			fileName = (int)NotifyFilters.FileName,
			directoryName = (int)NotifyFilters.DirectoryName,
			attributes = (int)NotifyFilters.Attributes,
			size = (int)NotifyFilters.Size,
			lastWrite = (int)NotifyFilters.LastWrite,
			lastAccess = (int)NotifyFilters.LastAccess,
			creationTime = (int)NotifyFilters.CreationTime,
			security = (int)NotifyFilters.Security
		}
		public enum DetectionType {
			Created, // The value representing a file creation event. 
			Changed, // The value representing a file change event. 
			Deleted, // The value representing a file deletion event.
			Renamed // The value representing a file rename event. 
		}
		#region Defining the Callback delegate
		/// <summary>
		/// This class only stores the callback and hands it to WorkerQueue; the event handlers
		/// never call it directly.
		/// </summary>
		public delegate void CallBack (tfsVars param);
		#endregion
		#region Compile Time constants for default valuse
		const NotifyFilters defaultMoniteringTypes = NotifyFilters.FileName
												   | NotifyFilters.DirectoryName
												   | NotifyFilters.LastWrite;
		#endregion
		/// <summary>
		/// Assigned only inside the lock in getInstance; volatile makes the write visible to
		/// threads that read it.
		/// </summary>
		static volatile TfsDemo instance = null;
		static Object locker = new Object ();
		NotifyFilters currentMoniteringTypes = defaultMoniteringTypes;
		FileSystemWatcher watcher = null;
		bool enabledMonitering = false;
		CallBack callback;
		WorkerQueue systemWorker;
		bool addedChanged = false;
		bool addedCreated = false;
		bool addedDeleted = false;
		bool addedRenamed = false;
		#region Error handling and construction:
		/// <summary>
		/// Registered on the process-wide UnhandledException event. It rethrows the exception
		/// object only when the runtime is terminating, and otherwise does nothing.
		/// </summary>
		void handleError (object sender, UnhandledExceptionEventArgs e){
			if (e.IsTerminating) {
				throw (Exception)e.ExceptionObject;
			}
		}
		#region Constructor 
		/// <summary>
		/// Private, so getInstance is the only way to build an instance. A missing path throws
		/// DirectoryNotFoundException after the UnhandledException handler is registered but before
		/// the worker threads start. The watcher raises nothing until handlers are added and
		/// startMonitoring runs.
		/// </summary>
		TfsDemo (CallBack onCallBackMethod,String pathToMonitor, bool monitorSubDirectories = false, 
				String detectionFilter = "*.*", bool heavyDuty = false, int numberOfThreads = 2){
			#region Defining the error handling:
			bool debug = true;
			if (debug) {
				AppDomain.CurrentDomain.UnhandledException +=	new UnhandledExceptionEventHandler (handleError);
			}
			#endregion
			watcher = new FileSystemWatcher ();
			/* Heavy Duty will increase the firerate of the changed event*/
			if (heavyDuty)watcher.InternalBufferSize *=2;
			if (System.IO.Directory.Exists (pathToMonitor)) {
				watcher.Path = pathToMonitor;
			} else {
				throw new System.IO.DirectoryNotFoundException (@"The path "+pathToMonitor+" doesn't exist!!");
			} 
			watcher.Filter = detectionFilter;
			watcher.IncludeSubdirectories = monitorSubDirectories;
			callback = onCallBackMethod;
			// Every new instance starts with FileName | DirectoryName | LastWrite; the
			// moniteringTypes property can change this later.
			currentMoniteringTypes = defaultMoniteringTypes;
			watcher.NotifyFilter = currentMoniteringTypes;
			systemWorker = new WorkerQueue (callback, numberOfThreads);
		}
		/// <summary>
		/// Only the first successful call's arguments are used; later calls return the same
		/// instance, even with another path or callback. If the constructor throws, instance stays
		/// null and the next call tries again.
		/// </summary>
		public static TfsDemo getInstance(CallBack callback, String pathToMonitor, bool monitorSubDirectories = false, 
										  String detectionFilter = "*.*", bool heavyDuty = false, int numberOfThreads = 2)
		{
			lock(locker){
				if (instance == null) {
					instance = new TfsDemo (callback, pathToMonitor, monitorSubDirectories, detectionFilter, heavyDuty, numberOfThreads);
				}
			}

			return instance; // return the instance of the class
		}
		#endregion
		#endregion
		/// <summary>
		/// The setter pushes the new filters to the watcher immediately, whether or not monitoring
		/// is running.
		/// </summary>
		public MoniteringTypes moniteringTypes{
			get { return (MoniteringTypes)currentMoniteringTypes;}
			set {
				currentMoniteringTypes = (NotifyFilters)value;
				watcher.NotifyFilter = currentMoniteringTypes;
			}
		}


		#region Debounce and event Logic
		/// <summary>
		/// Only the Changed handler consults this table; Created, Deleted and Renamed events are
		/// never debounced. debounce is synchronized, so concurrent watcher threads take turns
		/// with it.
		/// </summary>
		Dictionary<String, DateTime> debounceDictionary = new Dictionary<String, DateTime> ();
		/// <summary>
		/// Returns true when the same path was seen less than 999 ms earlier, and restamps the path
		/// either way, so a steady run of changes less than a second apart stays suppressed.
		/// Example: changes at 0, 500 and 1600 ms give false, true, false, because 1600 is 1100 ms
		/// after the 500 stamp. A new path is stored and passes. Once the table holds more than
		/// 10000 paths it is emptied first, so old paths pass again.
		/// </summary>
		[MethodImpl (MethodImplOptions.Synchronized)]
		bool debounce(String filePath){
			DateTime dt;
			if (debounceDictionary.TryGetValue (filePath, out dt)) {
		
				if ((DateTime.Now - dt).TotalMilliseconds < 999) {
					debounceDictionary [filePath] = DateTime.Now;
					return true;
				}
		
				debounceDictionary [filePath] = DateTime.Now;
				return false;
		
		
			} else {
				if (debounceDictionary.Count > 10000) {
		
					debounceDictionary.Clear ();
				}
				debounceDictionary.Add (filePath, DateTime.Now);
				return false;
		
			}
		}

		#region Implement the event handlers for each kind of event:
		/// <summary>
		/// Only Changed events go through debounce: the first write to a file is queued, and writes
		/// that follow close behind it are dropped.
		/// </summary>
		void OnChanged (object source, FileSystemEventArgs e){
			if (!debounce(e.FullPath)) {
				// The file name is whatever follows the last directory separator; with none,
				// LastIndexOf gives -1 and the whole path is kept, since Substring(0) returns the
				// full string.
				int pathIndex = e.FullPath.LastIndexOf (Path.DirectorySeparatorChar, e.FullPath.Length - 1);
				systemWorker.enqueue (new tfsVars () {
					dateTime = DateTime.Now,
					detectionType = DetectionType.Changed,
					Path = e.FullPath,
					fileName = e.FullPath.Substring (pathIndex + 1)

				});
			}
		}
		/// <summary>
		/// Runs on a watcher thread and only builds and queues the record, so the callback runs
		/// through WorkerQueue rather than here.
		/// </summary>
		void OnCreated (object source, FileSystemEventArgs e){
			int pathIndex = e.FullPath.LastIndexOf (Path.DirectorySeparatorChar, e.FullPath.Length - 1);
			systemWorker.enqueue (new tfsVars () {
				dateTime = DateTime.Now,
				detectionType = DetectionType.Created,
				Path = e.FullPath,
				fileName = e.FullPath.Substring (pathIndex + 1)

			});
		}
		/// <summary>
		/// oldPath and oldFileName are set only for Renamed records. No handler sets userName.
		/// </summary>
		void OnRenamed (object source, RenamedEventArgs e){
			int pathIndex = e.FullPath.LastIndexOf (Path.DirectorySeparatorChar, e.FullPath.Length - 1);
			int oldPathIndex = e.OldFullPath.LastIndexOf (Path.DirectorySeparatorChar, e.OldFullPath.Length - 1);
			systemWorker.enqueue (new tfsVars (){
				dateTime = DateTime.Now,
				detectionType = DetectionType.Renamed,
				Path = e.FullPath,
				fileName = e.FullPath.Substring (pathIndex + 1),
				oldPath = e.OldFullPath,
				oldFileName = e.OldFullPath.Substring (oldPathIndex +1)
			});
		}
		void OnDeleted (object source, FileSystemEventArgs e){
			int pathIndex = e.FullPath.LastIndexOf (Path.DirectorySeparatorChar, e.FullPath.Length - 1);
			systemWorker.enqueue (new tfsVars () {
				dateTime = DateTime.Now,
				detectionType = DetectionType.Deleted,
				Path = e.FullPath,
				fileName = e.FullPath.Substring (pathIndex + 1)
			});
		}
		#endregion

		#endregion

		#region Defind a struct containing all the information regarding the file
		/// <summary>
		/// A struct, so each record is copied when it is queued. Fields a handler does not set stay
		/// null.
		/// </summary>
		public struct tfsVars
		{
			public DateTime dateTime;
			public string fileName;
			public string Path;
			public string userName ;
			public DetectionType detectionType;
			public string oldFileName;
			public string oldPath;
		};
		#endregion

		#region Methodes to control the monitering logic:
		/// <summary>
		/// Only kinds added through addNotification reach a handler, so starting with none added
		/// queues nothing.
		/// </summary>
		public void startMonitoring(){
			enabledMonitering = true;
			watcher.EnableRaisingEvents = enabledMonitering;
		}
		public void stopMonitoring(){
			enabledMonitering = false;
			watcher.EnableRaisingEvents = enabledMonitering;
		}
		/// <summary>
		/// Returns true only when it subscribes a handler. A kind that is already added, or a value
		/// outside the four names, returns false and leaves the watcher unchanged. The flags stop
		/// the same handler from being attached twice, which would queue every event twice.
		/// </summary>
		public bool addNotification (DetectionType dt) {
			switch (dt) {
			case DetectionType.Changed:
				if (addedChanged == false) {
					watcher.Changed += new FileSystemEventHandler (OnChanged);
					addedChanged = true;
					return true;
                }
                break;
			case DetectionType.Created:
				if (addedCreated == false) {
					watcher.Created += new FileSystemEventHandler (OnCreated);
					addedCreated = true;
					return true;
				}
				break;
			case DetectionType.Deleted:
				if (addedDeleted == false) {
					watcher.Deleted += new FileSystemEventHandler (OnDeleted);
					addedDeleted = true;
					return true;
				}
				break;
			case DetectionType.Renamed:
				if (addedRenamed == false) {
					watcher.Renamed += new RenamedEventHandler (OnRenamed);
					addedRenamed = true;
					return true;
				}
				break;
			default:
				break;
			}
			return false;
		}
		#endregion
		/// <summary>
		/// Unsubscribing with a new delegate works because delegate equality compares target and
		/// method, so it removes the one added earlier. Returns false when that kind was not added.
		/// </summary>
		public bool removeNotification(DetectionType dt){
			switch (dt) {
			case DetectionType.Changed:
				if (addedChanged == true)
				{
					watcher.Changed -= new FileSystemEventHandler(OnChanged);
					addedChanged = false;
					return true;
				}
				break;
			case DetectionType.Created:
				if (addedCreated == true)
				{
					watcher.Created -= new FileSystemEventHandler(OnCreated);
					addedCreated = false;
					return true;
				}
				break;
			case DetectionType.Deleted:
				if (addedDeleted == true)
				{
					watcher.Deleted -= new FileSystemEventHandler(OnDeleted);
					addedDeleted = false;
					return true;
				}
				break;
			case DetectionType.Renamed:
				if (addedRenamed == true)
				{
					watcher.Renamed -= new RenamedEventHandler(OnRenamed);
					addedRenamed = false;
					return true;
				}
				break;
			default:
				break;
			}
			return false;
		}
	}
}
