using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Data;
using LORRANIA.Charts;

namespace BRIRAVIK.PressRecording.Converters
{
	/// <summary>
	/// Averages the segment-to-segment velocity from the third point up to the spike base or
	/// vertical-line peak; when neither is found, up to the last point.
	/// </summary>
	public class AverageVelocityConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			DataPointList d = null;
			if (value is byte[])
			{
				d = new DataPointList((byte[])value);
			}
			else if (value is DataPointList)
			{
				d = (DataPointList)value;
			}

			if (d == null)
				return null;
			else
			{
				var Velocities = new List<PointF>();
				try
				{
					var sb = MisfitHelper.GetSpikeBase(d) ?? MisfitHelper.VerticalLinePeak(d);
					var vi = d.IndexOf(sb);

					// IndexOf gives -1 when the point is absent, and 0 leaves no range, so both
					// fall back to the last index.
					if (vi < 1)
						vi = d.Count - 1;
					
					for (int i = 2; i < vi; i++)
					{
						float velocity = (d[i].Distance - d[i - 1].Distance) / (d[i].Time - d[i - 1].Time);
						PointF p = new PointF((float)d[i].Time, velocity);
						Velocities.Add(p);
					}

					// Average throws on an empty list when fewer than four points remain; the
					// catch then returns null.
					float averageVelocity = Velocities.Average(p  => p.Y);
					float extrapolatedVelocity = (d[vi].Distance - d[2].Distance) / (d[vi].Time - d[2].Time);
				   // A zero time step divides to infinity or NaN, so such a result is returned as
				   // null.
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
