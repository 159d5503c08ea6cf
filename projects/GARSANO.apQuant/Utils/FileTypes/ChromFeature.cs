/*
 * Holds an ordered list of time/intensity/mass points and exposes each field as its own list.
 * Dispose empties the list and drops it, so any later AddPoint or projection throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GARSANO.apQuant.Utils.FileTypes
{
    [Serializable]
    public class ChromFeature : IDisposable
    {
        public List<ChromPoint> DataPoints;

        public ChromFeature()
        {
            DataPoints = new List<ChromPoint>();
        }

        public ChromFeature(IEnumerable<ChromPoint> data)
        {
            // ToList copies the sequence, so later changes to the source do not reach this
            // feature.
            DataPoints = data.ToList();
        }

        public void AddPoint(double time, double intensity, double mass)
        {
            DataPoints.Add(new ChromPoint(time, intensity, mass));
        }

        /// <summary>
        /// Each access walks every point and allocates a new list, so cache the result when reading
        /// it in a loop.
        /// </summary>
        public List<float> Times => DataPoints.Select(q => q.Time).ToList();
        public List<float> Intensities => DataPoints.Select(q => q.Intensity).ToList();
        public List<float> Mass => DataPoints.Select(q => q.Mass).ToList();

        public void Dispose()
        {
            DataPoints.Clear();
            DataPoints = null;
        }
    }
}
