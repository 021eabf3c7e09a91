/*
 * Polls a given parent process every 2 seconds on a background task and ends the current process
 * with exit code 0 once the parent has exited or cannot be found. Start begins polling only once
 * per instance. Stop cancels and waits up to 2 seconds, and Dispose stops before releasing the
 * token source.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Telbebex.Accounting.EuroConverter64
{
	/// <summary>
	/// Монитор на родителския процес - терминира подножения процес ако родителят завърши.
	/// </summary>
	public class ParentProcessMonitor : IDisposable
	{
		private readonly int _parentProcessId;
		private CancellationTokenSource _cts;
		private Task _monitorTask;

		public ParentProcessMonitor(int parentProcessId)
		{
			_parentProcessId = parentProcessId;
		}

		public void Start()
		{
			if (_cts != null) return; // Already started
			
			_cts = new CancellationTokenSource();
			_monitorTask = Task.Run(() =>
			{
				while (!_cts.Token.IsCancellationRequested)
				{
					try
					{
						var parentProcess = Process.GetProcessById(_parentProcessId);
						if (parentProcess.HasExited)
						{
							Shutdown();
							return;
						}
					}
					catch
					{
						// Any lookup failure, such as an ID that no running process has, counts as
						// the parent being gone.
						Shutdown();
						return;
					}
					Thread.Sleep(2000); // Check every 2 seconds
				}
			}, _cts.Token);
		}

		private static void Shutdown()
		{
			Environment.Exit(0);
		}

		public void Stop()
		{
			try
			{
				_cts?.Cancel();
				_monitorTask?.Wait(TimeSpan.FromSeconds(2));
			}
			catch
			{ }
		}

		public void Dispose()
		{
			Stop();
			_cts?.Dispose();
		}
	}
}
