/*
 * Turns a recorded curve, given as raw bytes or a DataPointList, into chart points. Each point
 * pairs a sample's time with the velocity since the previous sample, and any other input gives
 * null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Data;
using LORRANIA.Charts;

namespace BRIRAVIK.PressRecording.Converters
{
	public class ChartDataToVelocityConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			DataPointList data = null;
			if (value is byte[])
			{
				data = new DataPointList((byte[])value);
			}
			else if (value is DataPointList)
			{
				data = (DataPointList)value;
			}
			if (data == null)
				return null;
			else
			{
				var velocities = new List<PointF> ();
				// Starts at 1 because each velocity needs a previous sample, so n samples give n-1
				// points; times 0,10,20 with distances 0,5,15 give (10,0.5) and (20,1).
				for (int i = 1; i < data.Count; i++)
				{
					float velocity = (data[i].Distance - data[i - 1].Distance) / (data[i].Time - data[i - 1].Time);
					PointF p = new PointF(data[i].Time, velocity);
					velocities.Add(p);
				}
				return velocities;
			}
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
