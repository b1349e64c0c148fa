using System.Collections.Generic;
using System.Linq;

namespace LanmeLio.Replace
{
    /// <summary>
    /// The power draw measured on battery. One reading swings with whatever runs at that moment,
    /// so the meter answers only after several readings, and then with their median: a single
    /// spike moves it no more than any other reading.
    /// </summary>
    internal sealed class DrawMeter
    {
        private const int Needed = 5;

        private readonly List<double> readings = new List<double>();

        /// <summary>A reading in milliwatts. Null, for no reading, is not counted.</summary>
        public void Add(double? mW)
        {
            if (mW != null) readings.Add(mW.Value);
        }

        /// <summary>The median of the readings in watts, or null while there are fewer than five.</summary>
        public double? MedianW
        {
            get
            {
                if (readings.Count < Needed) return null;
                List<double> sorted = readings.OrderBy(r => r).ToList();
                int mid = sorted.Count / 2;
                double mW = sorted.Count % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2;
                return mW / 1000;
            }
        }
    }
}
