/*
 * Aligns retention times between file pairs with one quadratic polynomial, fitted by QR least
 * squares to matching points. For each pair, Init gathers the apex times of features present in
 * both files whose file1 feature has a nonzero time from MS/MS. It can first seed the point (0,
 * 0), then stores the fitted coefficients and a chart. CalcOtherRt evaluates those coefficients.
 * Init and GetMaxTime both need SetMaxTime to have been called for every file involved. A pair
 * whose fit throws gets the identity mapping and sets the method not ready.
 */
using GARSANO.apQuant.Core.Interfaces;
using GARSANO.apQuant.Utils.FileTypes;
using GARSANO.apQuant.Utils.Output;
using MathNet.Numerics;
using MathNet.Numerics.LinearRegression;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GARSANO.apQuant.Core.Alignment
{
    public class PolynomialFitMethod : IRtAlignmentMethod
    {
        private IMessageBroker _messageBroker;
        /// <summary>
        /// Fitted functions per pair; CalcOtherRt reads _parameters instead, which holds the same
        /// fit as coefficients.
        /// </summary>
        Dictionary<Tuple<int, int>, Func<double, double>> Functions = new Dictionary<Tuple<int, int>, Func<double, double>>();
        /// <summary>
        /// Coefficients in ascending power order, [c0, c1, c2], as Polynomial.Evaluate expects.
        /// </summary>
        Dictionary<Tuple<int, int>, double[]> _parameters = new Dictionary<Tuple<int, int>, double[]>();
        private Dictionary<int, double> _maxTimes = new Dictionary<int, double>();
        ConcurrentDictionary<Tuple<int, int>, string> AlignmentImagesAsHtml = new ConcurrentDictionary<Tuple<int, int>, string>();
        Dictionary<Tuple<int, int>, string> AlignmentCharts = new Dictionary<Tuple<int, int>, string>();
        private bool _ready = true;
        private string _reason = string.Empty;

        public PolynomialFitMethod(IMessageBroker mb)
        {
            _messageBroker = mb;
        }

        public void Init(Dictionary<int, string> idToFile, Dictionary<Tuple<int, int>, List<SearchItem>> itemsToInit, bool addFirstAndLast = false)
        {
            foreach (var pair in itemsToInit)
            {
                Dictionary<double, double> datapoints = new Dictionary<double, double>();
                if (addFirstAndLast)
                {
                    // Anchors the fit at zero; a file1 time of 0 is never added below, so this key
                    // can't collide.
                    datapoints.Add(0, 0);
                }
                int file1 = pair.Key.Item1;
                int file2 = pair.Key.Item2;



                foreach (var searchItem in pair.Value)
                {
                    Dictionary<int, Feature> features = searchItem.Features;

                    if (features.ContainsKey(file1) && features[file1] != null && features.ContainsKey(file2) && features[file2] != null)
                    {
                        if (features[file1].ApexC12.ApexRetentionTime != 0.0 && features[file1].IdSource == "MS/MS")
                        {
                            //add values
                            if (datapoints.ContainsKey(features[file1].ApexC12.ApexRetentionTime))
                            {
                                // A repeated file1 time keeps its first partner; the later one is
                                // only printed.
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
                    // Order 2 fits y = c0 + c1·x + c2·x²; the same fit is computed twice, once as
                    // a function and once as coefficients.
                    Functions.Add(pair.Key, Fit.PolynomialFunc(datapoints.Select(q => q.Key).ToArray(), datapoints.Select(q => q.Value).ToArray(), 2, DirectRegressionMethod.QR));
                    _parameters.Add(pair.Key, Fit.Polynomial(datapoints.Select(q => q.Key).ToArray(), datapoints.Select(q => q.Value).ToArray(), 2, DirectRegressionMethod.QR));
                }
                catch (Exception ex)
                {
                    Functions.Add(pair.Key, d => d);

                    StringBuilder sb = new StringBuilder("Unable to calculate correction between ");
                    sb.Append(pair.Key.Item1);
                    sb.Append(" and ");
                    sb.Append(pair.Key.Item2);
                    sb.Append(" Reason: " + ex.Message);
                    sb.Append(" Stacktrace: " + ex.StackTrace);
                    _reason = sb.ToString();
                    _ready = false;

                    _messageBroker.SendAndLogWarningMessage(sb.ToString());

                    // Fitting y = x on five points yields coefficients close to [0, 1, 0], the
                    // identity, so CalcOtherRt returns about its input.
                    _parameters.Add(pair.Key, Fit.Polynomial(new double[] { 1, 2, 3, 4, 5 }, new double[] { 1, 2, 3, 4, 5 }, 2, DirectRegressionMethod.QR));
                }

                // Samples the curve at whole numbers from 0 to ceil(larger maximum) - 1; both
                // files must already be in _maxTimes.
                List<Tuple<double, double>> alignmentPoints = Enumerable.Range(0, (int)(Math.Ceiling(Math.Max(_maxTimes[file1], _maxTimes[file2])))).Select(q => new Tuple<double, double>((double)q, CalcOtherRt(file1, file2, q))).ToList();

                this.AlignmentCharts.Add(pair.Key, PlotTools.PlotToXMLChart(datapoints.Select(q => new Tuple<double, double>(q.Key, q.Value)).ToList(), alignmentPoints, idToFile[pair.Key.Item1], idToFile[pair.Key.Item2]));

            }
        }

        public Dictionary<Tuple<int, int>, string> GetCoefficientsString()
        {
            return _parameters.ToDictionary(q => q.Key, q => getFunctionString(q.Value));
        }


        private string getFunctionString(double[] parameters)
        {
            List<string> terms = new List<string>();

            for (int i = 0; i < parameters.Length; i++)
            {
                // Terms run from the constant up, e.g. [0.5, 1.01, -0.0002] gives "0.5*x^0 +
                // 1.01*x^1 + -0.0002*x^2"; numbers use the current culture's formatting.
                terms.Add(string.Format("{0}*x^{1}", parameters[i], i));
            }
            return string.Join(" + ", terms);
        }


        public double CalcOtherRt(int from, int to, double rtFrom)
        {
            // Throws KeyNotFoundException for a pair not passed to Init; the Tuple key matches by
            // value.
            return Polynomial.Evaluate(rtFrom, _parameters[new Tuple<int, int>(from, to)]);
        }

        public void SetMaxTime(int file, double maxTime)
        {
            // Keeps the largest time reported for each file.
            if (_maxTimes.ContainsKey(file))
                _maxTimes[file] = Math.Max(_maxTimes[file], maxTime);
            else
                _maxTimes.Add(file, maxTime);
        }

        public double GetMaxTime(int file)
        {
            // Throws KeyNotFoundException for a file never passed to SetMaxTime; there is no
            // default.
            return _maxTimes[file];
        }

        public bool IsReady()
        {
            return _ready;
        }

        public string GetReason()
        {
            return _reason;
        }

        public Dictionary<Tuple<int, int>, string> GetHtml()
        {
            return this.AlignmentImagesAsHtml.ToDictionary(q => q.Key, q => q.Value);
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
