/*
 * Fits a robust linear regression for each ordered pair of files, using R's MASS rlm through
 * R.NET, so that retention times of the first file map onto the second as rtTo = k·rtFrom + d. If
 * the constructor fails to start R, Init does nothing and CalcOtherRt passes times through
 * unchanged. SetMaxTime should be called for every file before Init, which reads the maximum times
 * for the optional anchor points and for the length of the plotted fit line. Init stores one
 * coefficient pair and one XML chart per file pair, and GetCoefficients and GetXML expose them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using GARSANO.Peakjuggler.Core.Interfaces;
using GARSANO.Peakjuggler.Utils.FileTypes;
using GARSANO.Peakjuggler.Utils.Output;
using RDotNet;

namespace GARSANO.Peakjuggler.Core.Alignment
{
    public class RlmAlignmentMethod : IRtAlignmentMethod
    {
        private REngine _engine = null;
        private IMessageBroker _messageBroker;
        /// <summary>
        /// Keyed by (from, to); Item1 is the intercept d and Item2 the slope k.
        /// </summary>
        private ConcurrentDictionary<Tuple<string, string>, Tuple<double, double>> Coefficients = new ConcurrentDictionary<Tuple<string, string>, Tuple<double, double>>();
        private Dictionary<Tuple<string, string>, string> AlignmentImagesAsHtml = new Dictionary<Tuple<string, string>, string>();
        private Dictionary<Tuple<string, string>, string> AlignmentCharts = new Dictionary<Tuple<string, string>, string>();
        /// <summary>
        /// Largest retention time per file; the first value set for a file is kept and later ones
        /// are ignored.
        /// </summary>
        private Dictionary<string, double> _maxTimes = new Dictionary<string, double>();
        private Mutex _mutex = new Mutex();
        private bool _ready = false;
        private string _reason = String.Empty;

        public RlmAlignmentMethod(IMessageBroker messageBroker)
        {
            try
            {
                REngine.SetEnvironmentVariables();
                _engine = REngine.GetInstance();
                _engine.Initialize();
                // Loads MASS, which provides rlm, and installs it first if it is missing.
                _engine.Evaluate("if (!require(\"MASS\")) install.packages(\"MASS\");");
                _ready = true;
                // The broker is stored only on success; Init, its only other user, returns early
                // when not ready.
                _messageBroker = messageBroker;
            }
            catch (Exception ex)
            {
                // A missing registry key is reported as R not being installed; GetReason returns
                // this text.
                if (ex.Message.Contains("Registry key"))
                    _reason = "There are problems connecting to R. Please make sure R is installed on your computer. Retention time alignment has been disabled";
                else _reason = ex.Message;

                messageBroker.SendDebugMessage(ex.Message + "\n" + ex.StackTrace);

                if (ex.InnerException != null)
                    messageBroker.SendDebugMessage(ex.InnerException.Message + "\n" + ex.InnerException.StackTrace);

                _ready = false;
            }
        }

        public void Init(Dictionary<Tuple<string, string>, List<SearchItem>> itemsToInit, bool addFirstAndLast = false)
        {
            if (!_ready)
                return;

            foreach (var i in itemsToInit)
            {
                Tuple<double, double> coeff;
                var things = new Dictionary<double, double>();
                var fromId = i.Key.Item1;
                var toId = i.Key.Item2;

                try
                {
                    // Optional anchor at the origin; kept features need a retention time above
                    // zero, so they never clash with it.
                    if (addFirstAndLast)
                        things.Add(0, 0);

                    foreach (var searchItem in i.Value)
                    {
                        var features = searchItem.Features;
                        if (features.ContainsKey(fromId) && features[fromId] != null && features.ContainsKey(toId) && features[toId] != null)
                        {
                            // A pair feeds the fit only if both files have a positive, finite apex
                            // time and both were identified by MS/MS.
                            if (features[fromId].ApexC12.ApexRetentionTime > 0 && !double.IsInfinity(features[fromId].ApexC12.ApexRetentionTime)
                                && features[toId].ApexC12.ApexRetentionTime > 0 && !double.IsInfinity(features[toId].ApexC12.ApexRetentionTime)
                                && features[fromId].IdSource == "MS/MS"
                                && features[toId].IdSource == "MS/MS")
                            {
                                // A repeated source time keeps its first target time; later ones
                                // are only logged, because dictionary keys must be unique.
                                if (things.ContainsKey(features[fromId].ApexC12.ApexRetentionTime))
                                {
                                    Console.WriteLine("Key: {0}, Value 1: {1}, Value 2: {2}", features[fromId].ApexC12.ApexRetentionTime, things[features[fromId].ApexC12.ApexRetentionTime], features[toId].ApexC12.ApexRetentionTime);
                                }
                                else
                                {
                                    things.Add(features[fromId].ApexC12.ApexRetentionTime, features[toId].ApexC12.ApexRetentionTime);
                                }
                            }
                            else
                            {
                                Console.WriteLine("ApexRT is zero or IdSource not MS/MS");
                            }
                        }
                    }

                    // Throws if either file has no max time or if the source max is already a key;
                    // the catch below then falls back.
                    if (addFirstAndLast)
                        things.Add(_maxTimes[fromId], _maxTimes[toId]);

                    // Both vectors enumerate the same unchanged dictionary, so the i-th x pairs
                    // with the i-th y.
                    var nvFrom = _engine.CreateNumericVector(things.Select(q => q.Key));
                    var nvTo = _engine.CreateNumericVector(things.Select(q => q.Value));

                    _engine.SetSymbol("x", nvFrom);
                    _engine.SetSymbol("y", nvTo);

                    var sb = new StringBuilder();

                    REngine.SetEnvironmentVariables();
                    _engine = REngine.GetInstance();

                    // rlm returns the intercept first and the slope second, so First is d and Last
                    // is k; with too few points R fails and control goes to the catch.
                    var res = _engine.Evaluate("coef(rlm(y ~ x))").AsNumeric();
                    coeff = new Tuple<double, double>(res.First(), res.Last());
                }
                catch (Exception ex)
                {
                    // Identity mapping (d = 0, k = 1), so CalcOtherRt returns its input unchanged
                    // for this pair.
                    coeff = new Tuple<double, double>(0, 1);

                    var sb = new StringBuilder("Unable to calculate correction between ");
                    sb.Append(i.Key.Item1);
                    sb.Append(" and ");
                    sb.Append(i.Key.Item2);

                    _messageBroker.SendWarningMessage(sb.ToString());

                    // The collected pairs are sent along as tab-separated lines.
                    ExceptionReporter.ReportError(ex, string.Join("", things.Select(q => q.Key + "\t" + q.Value + "\n")));
                }

                // Must come before the next line, whose CalcOtherRt calls read this entry; TryAdd
                // leaves an existing entry for the pair unchanged.
                Coefficients.TryAdd(new Tuple<string, string>(fromId, toId), coeff);
                // The fit line is sampled at whole time units: with max times 59.2 and 61.5,
                // Ceiling gives 62, so the points run from 0 to 61.
                var lines = Enumerable.Range(0, (int)Math.Ceiling(Math.Max(GetMaxTime(fromId), GetMaxTime(toId)))).Select(q => new Tuple<double, double>(q, CalcOtherRt(fromId, toId, q))).ToList();
                AlignmentCharts.Add(i.Key, PlotTools.PlotToXMLChart(things.Select(q => new Tuple<double, double>(q.Key, q.Value)).ToList(), lines, fromId, toId));
            }
        }

        public Dictionary<Tuple<string, string>, string> GetCoefficients()
        {
            // Example: d = 0.5 and k = 1.02 give "k=1.02, d=0.5".
            return Coefficients.ToDictionary(q => q.Key, q => String.Format("k={0}, d={1}", q.Value.Item2, q.Value.Item1));
        }

        public double CalcOtherRt(string from, string to, double rtFrom)
        {
            if (!_ready)
                return rtFrom;

            var coeff = Coefficients[new Tuple<string, string>(from, to)];
            // With those numbers, rtFrom 30 gives 1.02 * 30 + 0.5 = 31.1. A pair that was never
            // initialised throws KeyNotFoundException, and direction matters: (a, b) is not (b,
            // a).
            var rtTo = coeff.Item2 * rtFrom + coeff.Item1;
            return rtTo;

        }

        public void SetMaxTime(string file, double maxTime)
        {
            if (!_maxTimes.ContainsKey(file))
                _maxTimes.Add(file, maxTime);
        }

        public double GetMaxTime(string file)
        {
            if (!_ready)
                return 1;

            // For an unknown file TryGetValue overwrites res with 0, so only an engine that is not
            // ready yields 1.
            double res = 1;
            _maxTimes.TryGetValue(file, out res);
            return res;
        }

        public bool IsReady()
        {
            return _ready;
        }

        public string GetReason()
        {
            return _reason;
        }

        public Dictionary<Tuple<string, string>, string> GetHtml()
        {
            return AlignmentImagesAsHtml.ToDictionary(q => q.Key, q => q.Value);
        }

        private string CreateHtmlString(List<Tuple<double, double>> datapoints, List<Tuple<double, double>> linepoints, string file1, string file2)
        {
            string base64String = PlotTools.PlotToString(datapoints, linepoints, file1, file2);
            // Embeds the plotted PNG as a base64 data URI inside an img tag.
            return "<html><img alt=\"Embedded Image\" src=\"data: image/png; base64," + base64String + "\"/></html>";
        }

        public Dictionary<Tuple<string, string>, string> GetXML()
        {
            return AlignmentCharts.ToDictionary(q => q.Key, q => q.Value);
        }
    }
}
