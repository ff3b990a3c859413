using System;
using System.Threading;
using TfsSdkDemo;

internal sealed partial class WorkerQueue{
	/// <summary>
	/// Each worker takes items as they are queued and hands them to the callback, stamped with the
	/// account the program runs as; background threads, so they never keep the program alive.
	/// </summary>
	void startThread (int index){
		Thread worker = new Thread (() => {
			foreach (TfsDemo.tfsVars item in dataQue.GetConsumingEnumerable ()) {
				TfsDemo.tfsVars param = item;
				param.userName = Environment.UserName;
				callback (param);
			}
		});
		worker.IsBackground = true;
		worker.Name = "WorkerQueue " + index;
		worker.Start ();
	}
	public void enqueue (TfsDemo.tfsVars item){
		lock (queueLock) {
			dataQue.Add (item);
		}
	}
}
