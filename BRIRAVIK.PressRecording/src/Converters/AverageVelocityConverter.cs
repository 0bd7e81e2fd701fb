/*
 * Turns a recorded press curve into one average velocity for display. The curve arrives as raw
 * bytes or as a DataPointList. It is cut at the spike base from MisfitHelper, or at its vertical
 * line peak when there is no spike base. Sample-to-sample velocities before that cut are averaged
 * and scaled by 1000, and any failure yields null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Data;
using LORRANIA.Charts;

namespace BRIRAVIK.PressRecording.Converters
{
	public class AverageVelocityConverter : IValueConverter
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
				var velocities = new List<PointF>();
				try
				{
					var spikeBase = MisfitHelper.GetSpikeBase(data) ?? MisfitHelper.VerticalLinePeak(data);
					var endIndex = data.IndexOf(spikeBase);

					// IndexOf gives -1 when the spike base is not in the list, and 0 would leave
					// nothing to average, so both fall back to the last sample.
					if (endIndex < 1)
						endIndex = data.Count - 1;
					
					// Velocities cover segments from sample 1→2 up to endIndex-1; for distances
					// 0,0,1,3,6 at times 0–4 with endIndex 4, this gives 1 and 2, averaging 1.5
					// and returning 1500.
					for (int i = 2; i < endIndex; i++)
					{
						float velocity = (data[i].Distance - data[i - 1].Distance) / (data[i].Time - data[i - 1].Time);
						PointF p = new PointF(data[i].Time, velocity);
						velocities.Add(p);
					}

					// With endIndex 2 or less the list is empty, so Average throws and the catch
					// returns null.
					float averageVelocity = velocities.Average(p  => p.Y);
					float extrapolatedVelocity = (data[endIndex].Distance - data[2].Distance) / (data[endIndex].Time - data[2].Time);
				   if (double.IsInfinity(averageVelocity) || double.IsNaN(averageVelocity))
						return null;
					else
						return averageVelocity * 1000; // к.е. преводим в инчи в секунду
				}
				catch { return null; }
			}
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
