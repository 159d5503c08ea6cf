/*
 * Aligns retention times between file pairs with a piecewise-linear curve built from
 * LOESS-smoothed matching points. For each pair, Init collects the apex times of features found in
 * both files, smooths them and stores one line per gap between neighbouring smoothed points.
 * CalcOtherRt then picks the line that covers a given time. SetMaxTime must run for both files of
 * every pair before Init, which reads those limits to draw the chart. A pair whose curve can't be
 * built falls back to the identity mapping and marks the method as not ready.
 */
using GARSANO.apQuant.Core.Interfaces;
using GARSANO.apQuant.Utils.FileTypes;
using GARSANO.apQuant.Utils.Output;
using MathNet.Numerics;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GARSANO.apQuant.Core.Alignment
{
    public class LoessAlignmentMethod : IRtAlignmentMethod
    {
        private IMessageBroker _messageBroker;
        /// <summary>
        /// Per file pair, the segments in ascending start order: each holds the segment's first x
        /// and its [intercept, slope]. After Init the list is never empty, because of the identity
        /// fallback.
        /// </summary>
        private Dictionary<Tuple<int, int>, List<Tuple<double, double[]>>> _parameters = new Dictionary<Tuple<int, int>, List<Tuple<double, double[]>>>();
        ConcurrentDictionary<Tuple<int, int>, string> AlignmentImagesAsHtml = new ConcurrentDictionary<Tuple<int, int>, string>();
        Dictionary<Tuple<int, int>, string> AlignmentCharts = new Dictionary<Tuple<int, int>, string>();
        private string _reason = string.Empty;
        private bool _ready = true;
        /// <summary>
        /// Maximum time per file; only the first value set for a file is kept.
        /// </summary>
        private Dictionary<int, double> _maxTimes = new Dictionary<int, double>();

        public LoessAlignmentMethod(IMessageBroker mb)
        {
            _messageBroker = mb;
        }

        public void Init(Dictionary<int, string> idToFile, Dictionary<Tuple<int, int>, List<SearchItem>> itemsToInit, bool addFirstAndLast = false)
        {
            foreach (var pair in itemsToInit)
            {
                Dictionary<double, double> datapoints = new Dictionary<double, double>();
                int file1 = pair.Key.Item1;
                int file2 = pair.Key.Item2;

                foreach (var searchItem in pair.Value)
                {
                    Dictionary<int, Feature> features = searchItem.Features;

                    // Items lacking a non-null feature in either file are skipped without a
                    // message.
                    if (features.ContainsKey(file1) && features[file1] != null &&
                        features.ContainsKey(file2) && features[file2] != null)
                    {
                        // The zero and MS/MS checks apply to the file1 feature only; the file2
                        // time is taken as is.
                        if (features[file1].ApexC12.ApexRetentionTime != 0.0 && features[file1].IdSource == "MS/MS")
                        {
                            //add values
                            if (datapoints.ContainsKey(features[file1].ApexC12.ApexRetentionTime))
                            {
                                // A repeated file1 time keeps its first partner; the later one is
                                // only printed, since a dictionary key holds one value.
                                Console.WriteLine("Key: {0}, Value 1: {1}, Value 2: {2}", features[file1].ApexC12.ApexRetentionTime, datapoints[features[file1].ApexC12.ApexRetentionTime], features[file2].ApexC12.ApexRetentionTime);
                            }
                            else
                            {
                                datapoints.Add(features[file1].ApexC12.ApexRetentionTime, features[file2].ApexC12.ApexRetentionTime);
                            }
                        }
                        else
                        {
                            Console.WriteLine("ApexRT is zero or IdSource not MS/MS");
                        }
                    }
                }

                try
                {
                    LoessInterpolator interpolator = new LoessInterpolator(0.4, 0);

                    // Sorting gives ascending x and makes each xS[i], xS[i+1] a neighbouring
                    // segment; keys are unique, so no segment has zero width.
                    var orderedPoints = datapoints.OrderBy(q => q.Key);
                    Double[] xS = orderedPoints.Select(q => q.Key).ToArray();
                    Double[] yS = orderedPoints.Select(q => q.Value).ToArray();

                    Double[] result = interpolator.Smooth(xS, yS);

                    List<Tuple<double, double[]>> resultparams = new List<Tuple<double, double[]>>();

                    // n points give n-1 segments, each passing exactly through two smoothed
                    // points, e.g. (10, 10.4) and (20, 20.9) give slope 1.05 and intercept -0.1.
                    for (int i = 0; i < result.Length - 1; i++)
                    {
                        var fp = Fit.Line(new double[] { xS[i], xS[i + 1] }, new double[] { result[i], result[i + 1] });
                        // Fit.Line returns (intercept, slope), which matches the coefficient order
                        // Polynomial.Evaluate expects.
                        resultparams.Add(new Tuple<double, double[]>(xS[i], new double[] { fp.Item1, fp.Item2 }));
                    }

                    // Fewer than two common points give no segment; the fallback below is used then.
                    if (resultparams.Count == 0)
                    {
                        throw new InvalidOperationException("Too few common points for alignment");
                    }
                    // Dictionary.Add throws on a pair already present, so each pair can be
                    // initialised only once per instance.
                    _parameters.Add(pair.Key, resultparams);

                }
                catch (Exception ex)
                {
                    // Identity fallback: one segment from 0 with intercept 0 and slope 1, so
                    // CalcOtherRt returns its input unchanged.
                    _parameters.Add(pair.Key, new List<Tuple<double, double[]>>() { new Tuple<double, double[]>(0, new double[] { 0, 1 }) });

                    StringBuilder sb = new StringBuilder("Unable to calculate correction between ");
                    sb.Append(pair.Key.Item1);
                    sb.Append(" and ");
                    sb.Append(pair.Key.Item2);
                    sb.Append(" Reason: " + ex.Message);
                    sb.Append(" Stacktrace: " + ex.StackTrace);
                    // Only the last failing pair's message is kept, and _ready stays false for all
                    // later pairs.
                    _reason = sb.ToString();
                    _ready = false;

                    _messageBroker.SendAndLogWarningMessage(sb.ToString());
                }

                // Samples the curve at whole numbers from 0 to ceil(larger maximum) - 1, e.g.
                // maxima 59.3 and 61.2 give 62 points, 0..61; a file missing from _maxTimes throws
                // KeyNotFoundException here.
                List<Tuple<double, double>> alignmentPoints = Enumerable.Range(0, (int)(Math.Ceiling(Math.Max(_maxTimes[file1], _maxTimes[file2])))).Select(q => new Tuple<double, double>((double)q, CalcOtherRt(file1, file2, q))).ToList();

                // The chart plots the raw matched points, not the smoothed ones, against the
                // fitted line.
                this.AlignmentCharts.Add(pair.Key, PlotTools.PlotToXMLChart(datapoints.Select(q => new Tuple<double, double>(q.Key, q.Value)).ToList(), alignmentPoints, idToFile[pair.Key.Item1], idToFile[pair.Key.Item2]));
            }
        }

        public Dictionary<Tuple<int, int>, string> GetCoefficientsString()
        {
            // Each segment becomes "intercept,slope" and segments are joined by ";"; segment start
            // times are left out.
            return _parameters.ToDictionary(q => q.Key, q => string.Join(";", q.Value.Select(w => string.Join<double>(",", w.Item2))));
        }

        public Dictionary<Tuple<int, int>, string> GetHtml()
        {
            return this.AlignmentImagesAsHtml.ToDictionary(q => q.Key, q => q.Value);
        }

        public double CalcOtherRt(int from, int to, double rtFrom)
        {
            // FindLast picks the last segment starting at or before rtFrom, so times past the last
            // start extend the last line.
            var parameters = _parameters[new Tuple<int, int>(from, to)].FindLast(q => q.Item1 <= rtFrom);

            // At or below the first start the first line is extrapolated, e.g. starts 10, 20, 30:
            // rtFrom 5 or 10 uses the first, 25 the second, 40 the third.
            if (rtFrom <= _parameters[new Tuple<int, int>(from, to)].Select(q => q.Item1).Min())
            {
                parameters = _parameters[new Tuple<int, int>(from, to)].First();
            }

            return Polynomial.Evaluate(rtFrom, parameters.Item2);
        }

        public void SetMaxTime(int file, double maxTime)
        {
            // Later calls for a known file are ignored; no maximum is taken.
            if (!_maxTimes.ContainsKey(file))
            {
                _maxTimes.Add(file, maxTime);
            }
        }

        public double GetMaxTime(int file)
        {
            double result;
            if (!_maxTimes.TryGetValue(file, out result))
            {
                // Unknown files report 1 instead of throwing.
                result = 1;
            }
            return result;
        }

        public bool IsReady()
        {
            return _ready;
        }

        public string GetReason()
        {
            return _reason;
        }

        private string CreateHtmlString(List<Tuple<double, double>> datapoints, List<Tuple<double, double>> linepoints, string file1, string file2)
        {
            string image = PlotTools.PlotToString(datapoints, linepoints, file1, file2);
            // Wraps the image returned by PlotToString as a base64 PNG data URI in an img element.
            return "<html><img alt=\"Embedded Image\" src=\"data: image/png; base64," + image + "\"/></html>";

        }

        public Dictionary<Tuple<int, int>, string> GetXML()
        {
            // Returns a new dictionary, so callers can't add or remove stored charts.
            return this.AlignmentCharts.ToDictionary(q => q.Key, q => q.Value); ;
        }

    }
}
