/*
 * Contract for retention-time alignment between runs keyed by (from, to) file ids. Init fits each
 * pair from its grouped search items, and CalcOtherRt converts a retention time. The other members
 * expose maximum run times, readiness with its reason, and per-pair text, HTML or XML output.
 */
using System.Collections.Generic;
using GARSANO.apQuant.Utils.FileTypes;
using Mapping = System.Collections.Generic.Dictionary<System.Tuple<int, int>, System.Collections.Generic.List<GARSANO.apQuant.Utils.FileTypes.SearchItem>>;
using IdFile = System.Collections.Generic.Dictionary<int, string>;
using Map = System.Tuple<int, int>;

namespace GARSANO.apQuant.Core.Alignment
{
    public interface IRtAlignmentMethod
    {
        void Init(IdFile idToFile, Mapping itemsToInit, bool addFirstAndLast = false);
        Dictionary<Map, string> GetCoefficientsString();
        Dictionary<Map, string> GetHtml();

        Dictionary<Map, string> GetXML();
        double CalcOtherRt(int from, int to, double rtFrom);
        void SetMaxTime(int file, double maxTime);
        double GetMaxTime(int file);
        bool IsReady();
        string GetReason();

    }
}
