/*
 * Holds one spectrum point, narrowing the constructor's double intensity and position to float.
 */
using System;

namespace GARSANO.Peakjuggler.Utils.FileTypes
{
    [Serializable]
    public struct SpectrumPoint
    {
        public float Intensity { get; set; }
        public float Position { get; set; }

        public SpectrumPoint(double intensity, double position)
        {
            Intensity = (float)intensity;
            Position = (float)position;

        }
    }
}
