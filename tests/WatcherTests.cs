/*
 * Drives the real monitor over a temp folder and checks what reaches its callback. WatcherFixture
 * makes the folder and records the error from a missing-folder call. It then starts one monitor
 * with a single worker over every detection kind, and logs each delivered event with its thread
 * name under a lock. Tests touch files and then poll with waitFor. To prove that an event did not
 * occur, a test first waits for a later marker event, relying on the single worker to deliver in
 * order. Each test restores any monitor setting it changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TfsSdkDemo;
using Xunit;

namespace TfsSdkDemo.Tests{
	/// <summary>
	/// getInstance keeps the first instance for the whole process, so every watcher test shares
	/// this one; the missing-folder call has to come before it is made.
	/// </summary>
	public sealed class WatcherFixture : IDisposable{
		public sealed class Received{
			public TfsDemo.tfsVars info;
			public string thread;
		}
		public readonly Exception missingFolderError;
		public readonly string folder;
		public readonly string subFolder;
		/// <summary>Made before monitoring starts, so no event has been reported for it.</summary>
		public readonly string quietFile;
		public readonly TfsDemo monitor;
		readonly List<Received> events = new List<Received> ();

		public WatcherFixture (){
			string missing = Path.Combine (Path.GetTempPath (), Guid.NewGuid ().ToString ("N"));
			// Record.Exception captures the throw instead of failing the constructor;
			// MissingFolderThrowsDirectoryNotFound later asserts its type.
			missingFolderError = Record.Exception (() => TfsDemo.getInstance (param => { }, missing));
			folder = Directory.CreateTempSubdirectory ("tfsdemo").FullName;
			subFolder = Directory.CreateDirectory (Path.Combine (folder, "sub")).FullName;
			quietFile = Path.Combine (folder, "quiet.txt");
			// Disposed at once so the file handle is not held open while later tests write to it.
			File.Create (quietFile).Dispose ();
			// One worker keeps the events in the order the watcher raised them.
			monitor = TfsDemo.getInstance (record, folder, monitorSubDirectories: true, numberOfThreads: 1);
			foreach (TfsDemo.DetectionType kind in Enum.GetValues (typeof (TfsDemo.DetectionType)))
				monitor.addNotification (kind);
			monitor.startMonitoring ();
		}
		void record (TfsDemo.tfsVars param){
			lock (events) {
				events.Add (new Received () { info = param, thread = Thread.CurrentThread.Name });
			}
		}
		List<Received> reported (TfsDemo.DetectionType kind, string path){
			lock (events) {
				return events.Where (e => e.info.detectionType == kind && e.info.Path == path).ToList ();
			}
		}
		public int count (TfsDemo.DetectionType kind, string path){
			return reported (kind, path).Count;
		}
		/// <summary>
		/// Polls every 20 ms for up to 10 seconds and returns the first matching event; a
		/// TimeoutException means the event never arrived.
		/// </summary>
		public Received waitFor (TfsDemo.DetectionType kind, string path){
			DateTime deadline = DateTime.Now.AddSeconds (10);
			while (DateTime.Now < deadline) {
				Received found = reported (kind, path).FirstOrDefault ();
				if (found != null) return found;
				Thread.Sleep (20);
			}
			throw new TimeoutException (kind + " was not reported for " + path);
		}
		public void Dispose (){
			monitor.stopMonitoring ();
			Directory.Delete (folder, true);
		}
	}

	/// <summary>
	/// xUnit creates one WatcherFixture for the collection and runs its tests one after another, so
	/// they never race on the shared monitor.
	/// </summary>
	[CollectionDefinition ("watcher")]
	public sealed class WatcherCollection : ICollectionFixture<WatcherFixture>{ }

	[Collection ("watcher")]
	public sealed class WatcherTests{
		readonly WatcherFixture fixture;
		readonly TfsDemo monitor;
		public WatcherTests (WatcherFixture fixture){
			this.fixture = fixture;
			monitor = fixture.monitor;
		}
		string file (string name){
			return Path.Combine (fixture.folder, name);
		}

		[Fact]
		public void EachFileEventReachesTheCallbackOnAWorkerThread (){
			string created = file ("job.txt");
			// Writing a new file raises Created and then Changed for the same path.
			File.WriteAllText (created, "one");
			WatcherFixture.Received c = fixture.waitFor (TfsDemo.DetectionType.Created, created);
			WatcherFixture.Received ch = fixture.waitFor (TfsDemo.DetectionType.Changed, created);
			string renamed = file ("job-renamed.txt");
			File.Move (created, renamed);
			// A rename is reported under the new path, with the old path and name carried in
			// oldPath and oldFileName.
			WatcherFixture.Received r = fixture.waitFor (TfsDemo.DetectionType.Renamed, renamed);
			File.Delete (renamed);
			WatcherFixture.Received d = fixture.waitFor (TfsDemo.DetectionType.Deleted, renamed);

			foreach (WatcherFixture.Received e in new[] { c, ch, r, d }) {
				Assert.Equal (Path.GetFileName (e.info.Path), e.info.fileName);
				Assert.Equal (Environment.UserName, e.info.userName);
				Assert.StartsWith ("WorkerQueue", e.thread);
			}
			Assert.Equal (created, r.info.oldPath);
			Assert.Equal ("job.txt", r.info.oldFileName);
		}

		[Fact]
		public void FileInASubFolderIsReportedWithItsFullPath (){
			string nested = Path.Combine (fixture.subFolder, "nested.txt");
			File.Create (nested).Dispose ();
			fixture.waitFor (TfsDemo.DetectionType.Created, nested);
		}

		[Fact]
		public void SecondChangeWithinASecondIsDropped (){
			string path = file ("debounce.txt");
			File.WriteAllText (path, "one");
			fixture.waitFor (TfsDemo.DetectionType.Changed, path);
			// The append comes well within a second of the first write; the marker written after
			// it proves the queue has moved past any second Changed.
			File.AppendAllText (path, "two");
			string marker = file ("debounce-marker.txt");
			File.WriteAllText (marker, "x");
			fixture.waitFor (TfsDemo.DetectionType.Changed, marker);
			Assert.Equal (1, fixture.count (TfsDemo.DetectionType.Changed, path));
		}

		[Fact]
		public void KindIsAddedOnceAndRemovingItStopsItsEvents (){
			// addNotification returns false for a kind already present; removeNotification returns
			// true once and then false.
			Assert.False (monitor.addNotification (TfsDemo.DetectionType.Created));
			Assert.True (monitor.removeNotification (TfsDemo.DetectionType.Deleted));
			string gone = file ("removed.txt");
			try {
				Assert.False (monitor.removeNotification (TfsDemo.DetectionType.Deleted));
				File.Create (gone).Dispose ();
				File.Delete (gone);
				string marker = file ("removed-marker.txt");
				File.Create (marker).Dispose ();
				fixture.waitFor (TfsDemo.DetectionType.Created, marker);
			} finally {
				// Deleted is restored even on failure so that later tests still receive it.
				monitor.addNotification (TfsDemo.DetectionType.Deleted);
			}
			Assert.Equal (0, fixture.count (TfsDemo.DetectionType.Deleted, gone));
		}

		[Fact]
		public void StoppedWatcherIsSilentUntilStartedAgain (){
			string silent = file ("stopped.txt");
			// The file is created while the monitor is stopped; restarting in finally keeps the
			// shared monitor running for the other tests.
			monitor.stopMonitoring ();
			try {
				File.Create (silent).Dispose ();
			} finally {
				monitor.startMonitoring ();
			}
			string heard = file ("restarted.txt");
			File.Create (heard).Dispose ();
			fixture.waitFor (TfsDemo.DetectionType.Created, heard);
			Assert.Equal (0, fixture.count (TfsDemo.DetectionType.Created, silent));
		}

		[Fact]
		public void FileNameMoniteringTypeIgnoresWrites (){
			TfsDemo.MoniteringTypes before = monitor.moniteringTypes;
			// With only fileName monitored, writing content to an existing file must raise no
			// Changed event; the marker's Created event shows that name events still arrive.
			monitor.moniteringTypes = TfsDemo.MoniteringTypes.fileName;
			try {
				File.WriteAllText (fixture.quietFile, "change");
				string marker = file ("filtered-marker.txt");
				File.Create (marker).Dispose ();
				fixture.waitFor (TfsDemo.DetectionType.Created, marker);
			} finally {
				monitor.moniteringTypes = before;
			}
			Assert.Equal (0, fixture.count (TfsDemo.DetectionType.Changed, fixture.quietFile));
		}

		[Fact]
		public void MissingFolderThrowsDirectoryNotFound (){
			Assert.IsType<DirectoryNotFoundException> (fixture.missingFolderError);
		}
	}
}
