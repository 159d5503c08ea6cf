/*
 * Stores one sample as three single-precision values. The double constructor narrows its
 * arguments, and the float constructor stores them unchanged.
 */
using System;

namespace GARSANO.apQuant.Utils.FileTypes
{
    [Serializable]
    public struct ChromPoint
    {
        public float Time { get; set; }
        public float Intensity { get; set; }
        public float Mass { get; set; }

        /// <summary>
        /// Float keeps about seven significant digits, so a mass of 1234.56789 is stored as roughly
        /// 1234.568.
        /// </summary>
        public ChromPoint(double time, double intensity, double mass)
        {
            Time = (float)time;
            Intensity = (float)intensity;
            Mass = (float)mass;
        }

        public ChromPoint(float time, float intensity, float mass)
        {
            Time = time;
            Intensity = intensity;
            Mass = mass;
        }

        public override string ToString()
        {
            return $"Time: {Time}; Intensity: {Intensity}; Mass: {Mass}";
        }
    }
}
