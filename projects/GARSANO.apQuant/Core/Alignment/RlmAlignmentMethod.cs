/*
 * Fits a straight-line retention-time mapping for each pair of runs from retention times of
 * features identified by MS/MS in both, using RLM.rlm, and converts retention times from one run
 * to the other with it. Init fills a shared coefficient table and a chart per pair, and
 * CalcOtherRt and the getters read them afterwards. Maximum run times must be registered through
 * SetMaxTime before Init, because Init reads them for the optional end anchors and for the range
 * of the plotted line. A pair that cannot be fitted falls back to the identity mapping and a
 * warning.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Accord.Statistics;
using GARSANO.apQuant.Core.Interfaces;
using GARSANO.apQuant.Utils;
using GARSANO.apQuant.Utils.FileTypes;
using GARSANO.apQuant.Utils.Output;
using Map = System.Tuple<int, int>;
using Mapping = System.Collections.Generic.Dictionary<System.Tuple<int, int>, System.Collections.Generic.List<GARSANO.apQuant.Utils.FileTypes.SearchItem>>;
using IdFile = System.Collections.Generic.Dictionary<int, string>;

namespace GARSANO.apQuant.Core.Alignment
{
    public class RlmAlignmentMethod : IRtAlignmentMethod
    {
        /// <summary>
        /// Line parameters for one direction of a file pair: the target RT is K times the source RT
        /// plus D. R2 and RMSE measure how well the line reproduces the matched RTs, and both stay
        /// 0 for the identity fallback.
        /// </summary>
        public struct Coefficients
        {
            public double K { get; set; }
            public double D { get; set; }
            public double R2 { get; set; }
            public double RMSE { get; set; }
        }

        #region Members
        /// <summary>
        /// Keyed by (from, to), so each direction of a pair has its own entry; written in Init and
        /// read by CalcOtherRt.
        /// </summary>
        private ConcurrentDictionary<Map, Coefficients> coefficients = new ConcurrentDictionary<Map, Coefficients>();
        public Dictionary<Map, string> GetCoefficientsString()
        {
            // Only slope and intercept are formatted; R2 and RMSE are available through
            // GetCoefficients.
            return coefficients.ToDictionary(q => q.Key, q => $"k={q.Value.K}, d={q.Value.D}");
        }
        public Dictionary<Map, Coefficients> GetCoefficients()
        {
            return coefficients.ToDictionary(q => q.Key, q => q.Value);
        }
        private Dictionary<Map, string> AlignmentImagesAsHtml = new Dictionary<Map, string>();
        /// <summary>
        /// Chart markup per file pair built in Init, handed out as copies by GetXML.
        /// </summary>
        private Dictionary<Map, string> AlignmentCharts = new Dictionary<Map, string>();
        /// <summary>
        /// Maximum run time per file id, stored once per file through SetMaxTime.
        /// </summary>
        private Dictionary<int, double> _maxTimes = new Dictionary<int, double>();
        private Mutex _mutex = new Mutex();

        /// <summary>
        /// False disables alignment: Init does nothing, CalcOtherRt returns its input unchanged and
        /// GetMaxTime returns 1.0.
        /// </summary>
        private bool _ready = false;
        private IMessageBroker _messageBroker;
        private string _reason = string.Empty;
        #endregion
        #region Construction
        /// <summary>
        /// Create a new instance
        /// </summary>
        public RlmAlignmentMethod(IMessageBroker messageBroker)
        {
            try
            {
                _ready = true;
                _messageBroker = messageBroker;
            }
            catch (System.Exception e)
            {

                // A registry-key failure is reported as R missing with alignment disabled; any
                // other failure reports its own message through GetReason.
                if (e.Message.Contains("Registry key"))
                {
                    _reason = "There are problems connecting to R. Please make sure R is installed on your computer. Retention time alignment has been disabled";
                }
                else
                {
                    _reason = e.Message;
                }
                messageBroker.SendAndLogVerboseMessage(e.Message + "\n" + e.StackTrace, new object[0]);
                if (e.InnerException != null)
                {
                    messageBroker.SendAndLogVerboseMessage(e.InnerException.Message + "\n" + e.InnerException.StackTrace, new object[0]);
                }
                _ready = false;
            }
        }
        #endregion
        #region Public Methods
        /// <summary>
        /// Initialize the alignment method and calculate the parameters
        /// </summary>
        public void Init(IdFile idToFile, Mapping itemsToInit, bool addFirstAndLast = false)
        {
            if (!_ready)
            {
                return;
            }
            foreach (var search in itemsToInit)
            {
                Coefficients parameters;
                // Source RT mapped to target RT; keying on the source RT keeps only the first item
                // seen for a repeated source RT.
                Dictionary<double, double> matchList = new Dictionary<double, double>();
                int from = search.Key.Item1;
                int to = search.Key.Item2;
                try
                {
                    if (addFirstAndLast)
                    {
                        // Anchor at zero; together with the end anchor it counts toward the
                        // more-than-ten point threshold.
                        matchList.Add(0, 0);
                    }
                    foreach (var searchItem in search.Value)
                    {

                        Dictionary<int, Feature> features = searchItem.Features;
                        #region Add Feature to RLM to create Coefficients
                        // Only items with a non-null feature in both files of the pair take part.
                        if (features.ContainsKey(from) && features[from] != null && features.ContainsKey(to) && features[to] != null)
                        {
                            // Both apex RTs must be positive and finite and both identifications
                            // must come from MS/MS; anything else is skipped.
                            if ((features[from].ApexC12.ApexRetentionTime > 0 && !double.IsInfinity(features[from].ApexC12.ApexRetentionTime) &&
                                features[to].ApexC12.ApexRetentionTime > 0 && !double.IsInfinity(features[to].ApexC12.ApexRetentionTime)) &&
                                features[from].IdSource == "MS/MS" && features[to].IdSource == "MS/MS")
                            {
                                if (!matchList.ContainsKey(features[from].ApexC12.ApexRetentionTime))
                                {
                                    matchList.Add(features[from].ApexC12.ApexRetentionTime, features[to].ApexC12.ApexRetentionTime);
                                }
                            }
                            else
                            {
                                System.Console.WriteLine("ApexRT is zero or IdSource not MS/MS");
                            }
                        }
                        #endregion
                    }
                    if (addFirstAndLast)
                    {
                        // Needs SetMaxTime for both files; a missing entry throws, which is caught
                        // below and leads to the identity mapping.
                        matchList.Add(_maxTimes[from], _maxTimes[to]);
                    }
                    var x = matchList.Keys.ToArray();
                    var y = matchList.Values.ToArray();
                    #region calculate parameters
                    // Example: 10 matched peptides plus the two anchors give 12 points and the fit
                    // runs, while 10 peptides without anchors throw and fall back.
                    if (x.Length > 10)
                    {
                        // coeffs[0] is used as intercept and coeffs[1] as slope, as the estimate
                        // on the next line shows.
                        var coeffs = RLM.rlm(x, y);
                        var yEstimated = x.Select(xx => coeffs[0] + xx * coeffs[1]).ToArray();
                        var r2 = Accord.Statistics.Tools.Determination(y, yEstimated);

                        // Root mean square of the residuals, e.g. residuals 1 and -1 give sqrt((1
                        // + 1) / 2) = 1.
                        var rmse = System.Math.Sqrt(y.Select((yy, ii) => System.Math.Pow(yy - yEstimated[ii], 2)).Average());
                        parameters = new Coefficients()
                        {
                            D = coeffs.First(),
                            K = coeffs.Last(),
                            R2 = r2,
                            RMSE = rmse
                        };
                    }
                    else
                    {
                        throw new System.Exception("RT alignment requires >10 peptides commonly identified in both runs");
                    }
                    #endregion
                }
                catch (System.Exception e)
                {
                    // Identity mapping, so CalcOtherRt returns the source RT unchanged for this
                    // pair. The warning reads file names from idToFile, so both ids must be
                    // present there.
                    parameters = new Coefficients() { D = 0, K = 1 };
                    var sb = new StringBuilder("Unable to calculate RT alignment between ");
                    sb.Append(idToFile[search.Key.Item1]);
                    sb.Append(" and ");
                    sb.Append(idToFile[search.Key.Item2]);
                    sb.Append(". Further processing without RT alignment between these two files. ");
                    sb.Append(" Reason: " + e.Message);
                    sb.Append(" Stacktrace: " + e.StackTrace);
                    _messageBroker.SendAndLogWarningMessage(sb.ToString());

                }
                // TryAdd keeps an earlier entry if this pair was already fitted.
                coefficients.TryAdd(new System.Tuple<int, int>(from, to), parameters);
                // Samples the line at each whole time unit from 0 to just below the ceiling of the
                // larger maximum, e.g. 59.2 and 60 give 0..59; unregistered maxima give 1.0 and a
                // single point at 0.
                var points = Enumerable.Range(0, (int)System.Math.Ceiling(System.Math.Max(GetMaxTime(from), GetMaxTime(to)))).Select(
                    (q) => new System.Tuple<double, double>(q, CalcOtherRt(from, to, q))).ToList();

                // Add throws for a pair that already has a chart, so Init expects each pair only
                // once.
                AlignmentCharts.Add(search.Key, PlotTools.PlotToXMLChart(matchList
                    .Select(q => new System.Tuple<double, double>(q.Key, q.Value)).ToList(), points, idToFile[from], idToFile[to]));
            }
        }

        /// <summary>
        /// Applies the fitted line, e.g. K = 1.02, D = -0.5 and rtFrom = 30 give 30.1. Throws
        /// KeyNotFoundException for a pair that Init never processed while ready.
        /// </summary>
        public double CalcOtherRt(int from, int to, double rtFrom)
        {
            if (!_ready)
            {
                return rtFrom;
            }
            var key = new Map(from, to);
            var coeffs = coefficients[key];
            return coeffs.K * rtFrom + coeffs.D;
        }

        public void SetMaxTime(int file, double maxTime)
        {
            // The first value per file wins; later calls are ignored.
            if (!_maxTimes.ContainsKey(file))
            {
                _maxTimes.Add(file, maxTime);
            }
        }

        public double GetMaxTime(int file)
        {
            // Returns 1.0 when disabled or when the file has no registered maximum.
            if (!_ready)
            {
                return 1.0;
            }
            var found = 1.0;
            if (_maxTimes.TryGetValue(file, out found))
            {
                return found;
            }
            else
            {
                return 1.0;
            }
        }

        #endregion
        #region Properties
        public bool IsReady()
        {
            return _ready;
        }

        public string GetReason()
        {
            return _reason;
        }

        public Dictionary<Map, string> GetHtml()
        {
            // Returns a new dictionary, so callers changing it leave the stored one untouched.
            return AlignmentImagesAsHtml.ToDictionary(q => q.Key, q => q.Value);
        }

        /// <summary>
        /// Embeds the string from PlotTools.PlotToString in a minimal HTML page as a base64 data
        /// URI declared as image/png.
        /// </summary>
        private string CreateHtmlString(List<System.Tuple<double, double>> datapoints,
        List<System.Tuple<double, double>> linepoints, string file1, string file2)
        {
            string imageAsBase64String = PlotTools.PlotToString(datapoints, linepoints, file1, file2);
            return @"<html><img alt=""Embedded Image"" src=""data: image/png; base64," + imageAsBase64String + @"""/></html>";
        }

        public Dictionary<Map, string> GetXML()
        {
            return AlignmentCharts.ToDictionary(q => q.Key, q => q.Value);
        }
        #endregion
    }
}
