/*
 * Accumulates magnitudes reported for one oscillation frequency: the maximum, plus a total and
 * count of positive values for the average, and the contributing ids.
 */
using OscillationDetection.Functions;
using System;

namespace OscillationDetection
{
    class ModeInformation
    {
        public double Frequency { get; set; }
        public double TotalMagnitude { get; private set; }
        public double MaxMagnitude { get; private set; }
        public double Count { get; private set; }
        public double AvgMag { get => Count > 0 ? TotalMagnitude / Count : 0; }
        public string Comment;
        public string UnitIDs { get; private set; } = String.Empty;

        public ModeInformation(double freq, double mag, string comment, string id)
        {
            Frequency = freq;
            Comment = comment;
            MaxMagnitude = 0;
            Count = 0;
            AddMagnitude(mag, id);
        }

        /// <summary>
        /// Example: adding 2, 0 and 4 gives a maximum of 4, a total of 6, a count of 2, an AvgMag
        /// of 3, and two ids.
        /// </summary>
        public void AddMagnitude(double mag, string id)
        {
            if (mag > MaxMagnitude) MaxMagnitude = mag;
            if (mag <= 0) return;
            TotalMagnitude += mag;
            Count += 1;
            UnitIDs += (id+",");
        }
    }
}
