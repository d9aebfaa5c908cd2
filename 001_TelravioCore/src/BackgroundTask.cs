/*
 * Tasks are kept in one shared static list, and all access to it goes through a lock on that list.
 * Queue adds a task, starts the single background worker thread on first use, and wakes it. The
 * worker repeatedly takes the highest-priority task that is due, removes it, and runs its OnRun
 * handlers outside the lock, logging any exception. When no task is due, it sleeps until the
 * earliest run time, for at most one minute, or until Queue wakes it.
 */
using System;
using System.Collections;
using System.Threading;

namespace Telravio.Core
{
	public delegate bool BackgroundTaskDelegate(BackgroundTask task, object info);

	/// <summary>
	/// A task run once by the background worker thread when its time comes; among due tasks the
	/// highest priority runs first.
	/// </summary>
	public class BackgroundTask
	{
		static ArrayList queue = new ArrayList();
		static Thread worker;

		string title;
		int priority;
		string type;
		DateTime runat;

		public event BackgroundTaskDelegate OnRun;

		public BackgroundTask(string title, int priority, string type, DateTime runat)
		{
			this.title = title;
			this.priority = priority;
			this.type = type;
			this.runat = runat;
		}

		public DateTime RunAt
		{
			get { return runat; }
		}

		public void Queue()
		{
			lock (queue)
			{
				queue.Add(this);
				if (worker == null)
				{
					// Started once and shared by every task; IsBackground means it does not keep
					// the process alive.
					worker = new Thread(new ThreadStart(Work));
					worker.IsBackground = true;
					worker.Start();
				}
				// Wakes a waiting worker so that it re-scans the list, since the new task may be
				// due sooner than its current wait.
				Monitor.PulseAll(queue);
			}
		}

		/// <summary>
		/// Takes the task off the queue; throws when it is not queued (any more).
		/// </summary>
		public void Dequeue()
		{
			lock (queue)
			{
				if (!queue.Contains(this)) throw new CoreException("Task is not queued: " + title);
				queue.Remove(this);
			}
		}

		public static BackgroundTask FindTask(string title)
		{
			lock (queue)
			{
				foreach (BackgroundTask t in queue) if (t.title == title) return t;
			}
			return null;
		}

		private static void Work()
		{
			for (;;)
			{
				BackgroundTask next = null;
				lock (queue)
				{
					DateTime wake = DateTime.Now.AddMinutes(1);
					foreach (BackgroundTask t in queue)
					{
						// The strict > means that among tasks with equal priority, the earliest in
						// list order runs.
						if (t.runat <= DateTime.Now && (next == null || t.priority > next.priority)) next = t;
						if (t.runat < wake) wake = t.runat;
					}
					if (next == null)
					{
						// If the earliest run time is 5 s away, the worker waits 5000 ms; with no
						// tasks it waits 60000 ms. Max(1, …) keeps the wait positive when that
						// time has passed between the checks.
						Monitor.Wait(queue, (int)Math.Max(1, Math.Min((wake - DateTime.Now).TotalMilliseconds, 60000)));
						continue;
					}
					queue.Remove(next);
				}
				try
				{
					// Runs outside the lock, so a handler can Queue tasks. Because the task was
					// already removed, Dequeue would throw here.
					if (next.OnRun != null) next.OnRun(next, null);
				}
				catch (Exception e)
				{
					TransactionLog.Instance.AddException("Background task", next.title + " (" + next.type + ") failed", e);
				}
			}
		}
	}
}
