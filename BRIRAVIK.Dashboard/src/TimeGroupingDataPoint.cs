/*
 * Holds one data point: a label, a count and an optional time.
 */
namespace BRIRAVIK.Dashboard
{
	using System;

	public class TimeGroupingDataPoint
	{
		public string Label { get; set; }

		public int Count { get; set; }

		public TimeSpan? Time { get; set; }
	}
}
