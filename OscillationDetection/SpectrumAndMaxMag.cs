/*
 * Holds one spectrum as a sequence of number pairs with a string label, plus the magnitude,
 * frequency and angle passed in as its maximum; callers set EnergyConcentrateIndex and
 * SpectrumKey.
 */
using System.Collections;
using System.Collections.Generic;
using OscillationDetection.Functions;

namespace OscillationDetection
{
    internal class SpectrumAndMaxMag
    {
        public SpectrumAndMaxMag((IEnumerable<(double, double)>,string) series, double maxMag, double maxFreq, double maxAng)
        {
            
            MaxAng = maxAng;
            MaxFreq = maxFreq;
            MaxMag = maxMag;
            Series = series;
        }

        public (IEnumerable<(double,double)>,string) Series;
        public double MaxFreq;
        public double MaxMag;
        public double MaxAng;
        public double EnergyConcentrateIndex;
        public string SpectrumKey;
    }
}
