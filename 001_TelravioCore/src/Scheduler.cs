using System;

namespace Telravio.Core
{
	/// <summary>
	/// Finds the next time at which any of its rules fires.
	/// </summary>
	public class Scheduler
	{
		/// <summary>
		/// Bit n stands for DayOfWeek n.
		/// </summary>
		[Flags]
		public enum Weekdays
		{
			None = 0,
			Sunday = 1,
			Monday = 2,
			Tuesday = 4,
			Wednesday = 8,
			Thursday = 16,
			Friday = 32,
			Saturday = 64,
			All = 127
		}

		/// <summary>
		/// Fires on the given weekdays at the time of day of start, then every interval (when it
		/// is positive) while no more than duration has passed since start.
		/// </summary>
		public class Rule
		{
			Weekdays days;
			DateTime start;
			TimeSpan interval;
			TimeSpan duration;

			public Rule(Weekdays days, DateTime start, TimeSpan interval, TimeSpan duration)
			{
				this.days = days;
				this.start = start;
				this.interval = interval;
				this.duration = duration;
			}

			internal DateTime GetNextTime(DateTime after)
			{
				for (int d = 0; d <= 7; d++)
				{
					DateTime first = after.Date.AddDays(d) + start.TimeOfDay;
					if ((days & (Weekdays)(1 << (int)first.DayOfWeek)) == 0) continue;
					for (DateTime t = first; t <= first + duration; t += interval)
					{
						if (t > after) return t;
						if (interval <= TimeSpan.Zero) break;
					}
				}
				return DateTime.MaxValue;
			}
		}

		Rule[] rules;

		public Scheduler(Rule[] rules)
		{
			this.rules = rules;
		}

		public DateTime GetNextTime()
		{
			DateTime now = DateTime.Now;
			DateTime next = DateTime.MaxValue;
			foreach (Rule r in rules)
			{
				DateTime t = r.GetNextTime(now);
				if (t < next) next = t;
			}
			return next;
		}
	}
}
