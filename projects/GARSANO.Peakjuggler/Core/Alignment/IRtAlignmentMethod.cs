using System;
using System.Collections.Generic;
using GARSANO.Peakjuggler.Utils.FileTypes;

namespace GARSANO.Peakjuggler.Core.Alignment
{
    /// <summary>
    /// Interface for methods that are capable of calculating a conversion function, mapping
    /// retention times from one file to another. 
    /// </summary>
    public interface IRtAlignmentMethod
    {
        /// <summary>
        /// Computes a mapping for each ordered file pair. When addFirstAndLast is set, maximum
        /// times must already be set through SetMaxTime.
        /// </summary>
        void Init(Dictionary<Tuple<string, string>, List<SearchItem>> itemsToInit, bool addFirstAndLast = false);
        Dictionary<Tuple<string, string>, string> GetCoefficients();
        Dictionary<Tuple<string, string>, string> GetHtml();
        Dictionary<Tuple<string, string>, string> GetXML();

        /// <summary>
        /// Maps a retention time from the from file onto the time scale of the to file. The pair
        /// must have been initialised first.
        /// </summary>
        double CalcOtherRt(string from, string to, double rtFrom);

        void SetMaxTime(string file, double maxTime);

        double GetMaxTime(string file);

        /// <summary>
        /// When this is false, GetReason explains why alignment is unavailable.
        /// </summary>
        bool IsReady();

        string GetReason();
    }
}
