/*
 * Holds the callback and a blocking queue of tfsVars records. At construction it calls startThread
 * for each index from 0 to numberOfThreads - 1.
 */
using System.Security.Principal;
using System.Collections.Concurrent;
using TfsSdkDemo;

internal sealed partial class WorkerQueue{
	TfsDemo.CallBack callback;
	BlockingCollection<TfsDemo.tfsVars> dataQue = new BlockingCollection<TfsDemo.tfsVars>();
	object queueLock = new object();
	public WorkerQueue(TfsDemo.CallBack onCallBack,int numberOfThreads){
		callback = onCallBack;
		for (int i = 0 ; i < numberOfThreads;i++)startThread(i);

	}
}
