using System;
using System.Linq;

namespace GARSANO.Peakjuggler.Utils.FileTypes
{
    /// <summary>
    /// Settings read by Peak3D for smoothing and for finding boundaries.
    /// </summary>
    [Serializable]
    public class PeakParameters
    {          
        /// <summary>
        /// Apply Loess smoothing to raw mass traces
        /// </summary>
        public bool LoessSmoothing { get; set; }

        /// <summary>
        /// Loess smoothing factor
        /// </summary>
        public double LoessFactor { get; set; }
    
        /// <summary>
        /// Minimal intensity of a peak for peak detection
        /// </summary>
        public double MinIntensity { get; set; }

        /// <summary>
        /// Minimal peak width
        /// </summary>
        public double MinTime { get; set; }

        /// <summary>
        /// Allowed shift of apex retention time from psm retention time
        /// </summary>
        public double RtTolerance { get; set; }

        /// <summary>
        /// Maximum number of missed peaks in retention time profiles for peak detection
        /// </summary>
        public int MaxMissedPeaks { get; set; }

        public PeakParameters()
        {

        }
    }
}
