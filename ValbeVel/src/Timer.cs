using System;
using System.Threading.Tasks;

namespace ValbeVel
{
	/// <summary>
	/// Simple repeating timer: each cycle waits WaitTime milliseconds, then raises Elapsed if the
	/// timer is still running.
	/// </summary>
	public class Timer
	{
		public event EventHandler Elapsed;

		private int _waitTime;
		public int WaitTime
		{
			get => _waitTime; set => _waitTime = value;
		}

		private bool _isRunning;
		public bool IsRunning { get => _isRunning; set => _isRunning = value; }
		protected virtual void OnTimerElapsed()
		{
			Elapsed?.Invoke(this, new EventArgs());
		}

		public Timer(int waitTime)
		{
			WaitTime = waitTime;
		}

		public Timer(EventHandler callback, int waitTime)
		{
			WaitTime = waitTime;
			Elapsed += callback;
		}

		private int _generation;

		public async Task Start()
		{
			// A start ends the loop of any earlier start, even one still in its delay.
			int generation = ++_generation;
			IsRunning = true;
			while (IsRunning && generation == _generation)
			{
				await Task.Delay(_waitTime);
				// Checks again after the delay so that a Stop or a new Start during the wait
				// suppresses the pending tick.
				if (IsRunning && generation == _generation)
					OnTimerElapsed();
			}

		}

		public void Stop()
		{
			IsRunning = false;
		}

	}
}
