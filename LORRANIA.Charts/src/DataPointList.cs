using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;

namespace LORRANIA.Charts
{
    /// <summary>
    /// Class that contains a list of ChartPoint objects.
    /// </summary>
    public class DataPointList : ObservableCollection<ChartPoint>
    {
        private System.Threading.SynchronizationContext _synchronizationContext = null;

        /// <summary>
        /// Indicate that FromByteArray is active
        /// </summary>
        private bool _loading = false;

        /// <summary>
        /// Initializes an empty instance of the <see cref="DataPointList"/> class.
        /// </summary>
        public DataPointList()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataPointList"/> from a byte array.
        /// </summary>
        /// <param name="bytes">The input byte array.</param>
        public DataPointList(byte[] bytes)
        {
            FromByteArray(bytes);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataPointList"/> from a list of <see cref="ChartPoint"/> objects.
        /// </summary>
        /// <param name="list">enumerable of <see cref="ChartPoint"/> objects.</param>
        public DataPointList(IEnumerable<ChartPoint> list) : base(list)
        {
        }

        protected override void ClearItems()
        {
            base.ClearItems();
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // While FromByteArray runs, per-item notices are dropped; its finally block raises one
            // Reset instead, so listeners rebuild once per load.
            if (_loading)
                return;

            try
            {
                // Invoke blocks the calling thread until the handlers have run on the UI thread,
                // so a worker thread adding points waits for the chart to update.
                InvokeOnUiThread(() => RaiseCollectionChanged(e));
            }
            // Thrown when application is closing
            catch 
            {
                // If there is no application or dispatcher to marshal to, the notice is raised on
                // the calling thread so listeners still receive it.
                RaiseCollectionChanged(e);
            }
        }

        internal void RaiseCollectionChanged(Object param)
        {
            base.OnCollectionChanged((NotifyCollectionChangedEventArgs)param);
        }
        
        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            try
            {
                InvokeOnUiThread(() => RaisePropertyChanged(e));
            }
            catch (Exception)
            {
                // Same fallback as for collection changes: raise on the calling thread when
                // marshalling fails.
                RaisePropertyChanged(e);
            }
        }
        private void RaisePropertyChanged(Object param)
        {
            base.OnPropertyChanged((PropertyChangedEventArgs)param);
        }

        /// <summary>
        /// A method of its own, so that where WPF can't be loaded at all the failure is thrown
        /// inside the callers' try blocks and they fall back to the calling thread.
        /// </summary>
        private static void InvokeOnUiThread(Action action)
        {
            Application.Current.Dispatcher.Invoke(action);
        }

        /// <summary>
        /// Adds a <see cref="ChartPoint"/> object to the current instance from a raw point.
        /// </summary>
        /// <param name="distance">The distance in cm</param>
        /// <param name="force">The force in kg</param>
        /// <param name="time">The time in ms</param>
        public void Add(double distance, double force, int time)
        {
            Add(new ChartPoint((float) distance, (float) force, time));
        }

        /// <summary>
        /// Converts the current instance into a byte array.
        /// </summary>
        /// <returns>An array of bytes holding the points.</returns>
        /// <remarks>Format: Header(Count[4], type[4]), data(Distance[4], Force[4], Time[4])</remarks>
        public byte[] ToByteArray()
        {
            using (var writer = new BinaryWriter(new MemoryStream()))
            {
                writer.Write(Count);
                // Type 8 marks the layout written below of 12 bytes per point (float distance,
                // float force, int time). For example, 3 points give 8 + 3 * 12 = 44 bytes.
                writer.Write(8);
                // The header is exactly 8 bytes, so point data always starts at offset 8.
                writer.Seek(8, SeekOrigin.Begin);

                foreach (var point in this)
                {
                    writer.Write(point.Distance);
                    writer.Write(point.Force);
                    writer.Write(point.Time);
                }
                using (BinaryReader reader = new BinaryReader(writer.BaseStream))
                {
                    reader.BaseStream.Position = 0;
                    return reader.ReadBytes((int) writer.BaseStream.Length);
                }
            }
        }

        /// <summary>
        /// Converts a byte array into the current list.
        /// </summary>
        /// <param name="bytes">The input byte array.</param>
        /// <returns>True on success.</returns>
        public bool FromByteArray(byte[] bytes)
        {
            // The list is cleared before the null check, so a null input leaves it empty and
            // returns false.
            Clear();
            if (bytes == null)
                return false;
            using (var reader = new BinaryReader(new MemoryStream(bytes)))
            {
                _loading = true;
                {
                    try
                    {
                        reader.BaseStream.Position = 0;
                        int max = reader.ReadInt32();
                        int type = reader.ReadInt32();
                        reader.BaseStream.Seek(8, SeekOrigin.Begin);

                        // Default point
                        Add(0, 0, 0);

                        // The loop runs until the stream is fully consumed. A trailing partial
                        // point throws, and the load then returns false.
                        while (reader.BaseStream.Position != reader.BaseStream.Length)
                        {
                            float distance, force;
                            int time = 0;
                            // Type 0 is the short-integer format of 4 bytes per point, force
                            // first. Force is stored in hundredths and distance in thousandths, so
                            // 250 and 1500 read as 2.5 and 1.5. Time stays 0.
                            if (type == 0)
                            {
                                force = Convert.ToSingle(reader.ReadInt16()) / 100;
                                distance = Convert.ToSingle(reader.ReadInt16()) / 1000;
                            } else if (type == 8)
                            {
                                distance = reader.ReadSingle();
                                force = reader.ReadSingle();
                                time = reader.ReadInt32();
                            }
                            else
                            {
                                // Any other type is read as two floats per point, with time 0.
                                distance = reader.ReadSingle();
                                force = reader.ReadSingle();
                            }

                            base.Add(new ChartPoint(distance, force, time));
                        }

                        // The closing point has force 0 at the largest distance and time. Max
                        // cannot fail on an empty list here, because the start point was already
                        // added.
                        Add(this.Max(p => p.Distance), 0, this.Max(p => p.Time));
                    }
                    catch
                    {
                        // Points read before the failure stay in the list, and the finally block
                        // still clears the loading flag and raises Reset.
                        return false;
                    }
                    finally
                    {
                        _loading = false;
                        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                    }
                }
                return true;
            }
        }
    }
}
