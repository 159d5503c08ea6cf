/*
 * Shows one modal dialog with a chromatogram trace for each feature of a quantification result.
 * ShowFrom parses the cell text "guid|workflowId;quanResultId" and builds an instance around the
 * report's entity data service. LoadData then reads the result with its features and builds an
 * AdHocTracesView, which ShowDialog displays. A load failure is reported in a message box and
 * leaves _view null, so no dialog follows.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Thermo.Magellan.EntityDataFramework;

using System.Windows.Forms;
using Thermo.PD.EntityDataFramework;
using GARSANO.aqQuant.Utils.Xic;

namespace GARSANO.apQuant.Quantifier.CustomValueEditors {
    internal class XicViewer_v2024_09 {
        readonly IEntityDataService _eds;
        /// <summary>
        /// Stays null when loading failed; ShowDialog relies on that to skip the dialog.
        /// </summary>
        AdHocTracesView _view = null;

        struct ViewerParameters {
            public ViewerParameters(string reportGuid, int workflowId, int quanResultId) {
                ReportGuid = reportGuid;
                WorkflowId = workflowId;
                QuanResultId = quanResultId;
            }

            public string ReportGuid { get; }
            public int WorkflowId { get; }
            public int QuanResultId { get; }
        }

        private XicViewer_v2024_09(IEntityDataService eds) => _eds = eds;


        public static void ShowFrom(object passedContents, IEntityDataService eds) {

            // Parse runs outside LoadData's try block, so malformed text (no '|', or a non-integer
            // id) throws to the caller instead of showing a message.
            ViewerParameters parameters = Parse(passedContents);
            XicViewer_v2024_09 newViewer = new XicViewer_v2024_09(eds);
            newViewer.LoadData(parameters);
            newViewer.ShowDialog();
        }

        private void ShowDialog() {
            if(_view is null)
                return;

            _view.AdjustChartSize();
            _view.ShowDialog();
        }

        private void LoadData(ViewerParameters parameters) {
            var reader = _eds.CreateEntityItemReader();

            // Any exception while reading or building the view is caught here, including a
            // non-numeric peptide id. The whole view is then replaced by an error message.
            try {
                Tuple<aQQuanResult, IList<aQFeature>> quanResult =
                    reader.ReadFlat<aQQuanResult, aQFeature>(new object[] { parameters.WorkflowId, parameters.QuanResultId });

                _view = MakeView(quanResult, reader);
            }
            catch(Exception e) {
                ShowCouldNotShowSpectrumError(string.Format("Could not find spectrum for workflow {0} and quanResult {1} ({2}: {3})", parameters.WorkflowId, parameters.QuanResultId, e.GetType().Name, e.Message));
            }
        }

        private static ViewerParameters Parse(object passedContents) {
            // Expects "guid|workflowId;quanResultId"; any extra fields after either separator are
            // ignored.
            string[] idInfo = ((string)passedContents).Split('|');
            string guid = idInfo[0];

            string[] rawInfo = idInfo[1].Split(';');
            int wId = Int32.Parse(rawInfo[0]);
            int qrId = Int32.Parse(rawInfo[1]);

            return new ViewerParameters(guid, wId, qrId);
        }

        private AdHocTracesView MakeView<Q, F>(Tuple<Q, IList<F>> featureInfo, EntityItemReader reader) 
            where Q : aQQuanResultBase
            where F : aQFeatureBase 
        {
            if(featureInfo is null) {
                ShowCouldNotShowSpectrumError("Unexpected number of Spectrum Infos for PSM");
                return null;
            }

            // The report's ';'-separated area box names set the display order of raw files; a
            // missing key gives an empty string, so no file is found in the list.
            string apQuantAreaBoxNames = _eds.CreateEntityItemReader().ReadAll<KeyValueEntity>().FirstOrDefault(x => x.Key == "ApQuantAreaBoxNames")?.StringValue ?? "";
            var rawFilenameList = apQuantAreaBoxNames.Split(';');

            AdHocTracesView view = new AdHocTracesView();
            // Features are ordered by the index of their raw file name, without extension, in that
            // list. Unlisted names get -1 and come first, and OrderBy keeps read order for ties.
            // Example: list "A;B" with files B.raw, X.raw and A.raw gives X, A, B.
            foreach(F feature in featureInfo.Item2.OrderBy(q => Array.IndexOf(rawFilenameList, System.IO.Path.GetFileNameWithoutExtension(q.RawFile)))) {

                List<float> intensities = XicCompressor.DecompressIntensity(feature.Intensities_Compressed_v2024_09);
                // Zip pairs each time with the intensity at the same index and stops at the
                // shorter list.
                List<Tuple<double, double>> peakList = XicCompressor.DecompressTime(feature.Times_Compressed_v2024_09)
                                                        .Zip(intensities, (x, y) => new Tuple<double, double>(x, y))
                                                        .ToList();

                List<double> psmRts = new List<double>();
                List<double> interpolatedPsmRts = new List<double>();
                // Empty entries are dropped, so a feature without identifications gets no markers.
                var pepIdsRaw = feature.PeptideIds.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                if(pepIdsRaw.Any())
                    foreach(var idString in pepIdsRaw) {
                        var contribPeptideId = Int32.Parse(idString);
                        var contribPeptide = reader.Read<TargetPeptideSpectrumMatch>(new object[] { feature.WorkflowID, contribPeptideId });

                        // Only PSMs from the same spectrum file as the feature are marked. Those
                        // from a node whose name contains "Spectral Cluster" go to the
                        // interpolated list.
                        if(!(contribPeptide is null) && contribPeptide.SpectrumFileId == feature.SpectrumFileID)
                            if(contribPeptide.IdentifyingNodeName.Contains("Spectral Cluster"))
                                interpolatedPsmRts.Add(contribPeptide.RetentionTime);
                            else
                                psmRts.Add(contribPeptide.RetentionTime);
                    }

                view.AddSeries(
                    peakList,
                    new List<double>() { feature.PeakStart ?? Double.NaN, feature.PeakEnd ?? Double.NaN },
                    psmRts,
                    interpolatedPsmRts,
                    feature.PeakApex ?? Double.NaN,
                    feature.RawFile
                );
            }

            return view;
        }

        private void ShowCouldNotShowSpectrumError(string additionalMessage = "") {
            // An empty message gives the generic text; otherwise the detail is appended with a
            // closing period.
            if(additionalMessage != "")
                MessageBox.Show("Could not show spectrum: " + additionalMessage + ".");
            else
                MessageBox.Show("Could not show spectrum.");
        }
    }

    

}
