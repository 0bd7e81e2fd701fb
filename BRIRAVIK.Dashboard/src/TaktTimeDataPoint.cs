/*
 * Holds one data point: a label with an optional duration.
 */
namespace BRIRAVIK.Dashboard
{
	using System;

	public class TaktTimeDataPoint
	{
		public string Label { get; set; }

		public TimeSpan? Seconds { get; set; }
	}
}
