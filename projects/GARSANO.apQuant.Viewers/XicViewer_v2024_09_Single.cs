/*
 * Shows one modal dialog with the chromatogram of a single feature, either an aQFeature or an
 * aQDecoyFeature. ShowFrom parses "guid|workflowId;featureId", and the decoy flag chooses which
 * entity LoadData reads and which builder runs. ShowDialog displays the resulting
 * AdHocSpectrumView only if one was built. Each builder decompresses time and intensity arrays
 * into a peak list, collects retention times of PSMs from the feature's spectrum file, and sets
 * the apex. A feature read as null yields no view and no message.
 */
using System;
using System.Windows.Forms;

using System.Linq;

using Thermo.Magellan.EntityDataFramework;
using Thermo.PD.EntityDataFramework;

using GARSANO.aqQuant.Utils.Xic;
using System.Collections.Generic;

namespace GARSANO.apQuant.Quantifier.CustomValueEditors {

    internal class XicViewer_v2024_09_Single {
        readonly IEntityDataService _eds;
        /// <summary>
        /// Null until a builder succeeds; until then ShowDialog does nothing.
        /// </summary>
        AdHocSpectrumView _view = null;

        struct ViewerParameters {
            public ViewerParameters(string reportGuid, int workflowId, int aqFeatureId) {
                ReportGuid = reportGuid;
                WorkflowId = workflowId;
                AqFeatureId = aqFeatureId;
            }

            public string ReportGuid { get; }
            public int WorkflowId { get; }
            public int AqFeatureId { get; }
        }

        private XicViewer_v2024_09_Single(IEntityDataService eds, bool decoy) {
            _eds = eds;
            IsDecoy = decoy;
        } 

        /// <summary>
        /// Set once at construction; it selects decoy or target reads in LoadData.
        /// </summary>
        public bool IsDecoy { get; }

        public static void ShowFrom(object passedContents, IEntityDataService eds, bool decoy = false) {

            // Parse is outside any try block, so malformed text throws to the caller.
            ViewerParameters parameters = Parse(passedContents);
            XicViewer_v2024_09_Single newViewer = new XicViewer_v2024_09_Single(eds, decoy);
            newViewer.LoadData(parameters);
            newViewer.ShowDialog();
        }

        private void ShowDialog() {
            if(_view is null)
                return;

            _view.ShowDialog();
        }

        private void LoadData(ViewerParameters parameters) {
            var reader = _eds.CreateEntityItemReader();

            if(IsDecoy) {
                // The Read itself is outside the try, so only failures while building the view
                // become a message.
                var f = reader.Read<aQDecoyFeature>(new object[] { parameters.WorkflowId, parameters.AqFeatureId });
                try {
                    _view = MakeViewDecoy(f, reader);
                }
                catch(Exception e) {
                    ShowCouldNotShowSpectrumError(string.Format("Could not find spectrum data for workflow {0} aqDecoyFeature {1} ({2}: {3})", parameters.WorkflowId, parameters.AqFeatureId, e.GetType().Name, e.Message));
                }
            } else {
                var f = reader.Read<aQFeature>(new object[] { parameters.WorkflowId, parameters.AqFeatureId });
                try {
                    _view = MakeView(f, reader);
                }
                catch(Exception e) {
                    ShowCouldNotShowSpectrumError(string.Format("Could not find spectrum data for workflow {0} aqFeature {1} ({2}: {3})", parameters.WorkflowId, parameters.AqFeatureId, e.GetType().Name, e.Message));
                }
            }
        }

        private static ViewerParameters Parse(object passedContents) {
            string[] idInfo = ((string)passedContents).Split('|');
            string guid = idInfo[0];

            string[] rawInfo = idInfo[1].Split(';');
            int wId = Int32.Parse(rawInfo[0]);
            // The second number, held in qrId, becomes AqFeatureId.
            int qrId = Int32.Parse(rawInfo[1]);

            return new ViewerParameters(guid, wId, qrId);
        }

        private AdHocSpectrumView MakeViewDecoy<F>(F feature, EntityItemReader reader) where F : aQDecoyFeatureBase {
            if(feature is null)
                return null;

            // An exception from decompression reaches LoadData's catch and becomes an error
            // message.
            List<float> intensities = XicCompressor.DecompressIntensity(feature.Intensities_Compressed_v2024_09);
            List<Tuple<double, double>> peakList = XicCompressor.DecompressTime(feature.Times_Compressed_v2024_09)
                                                    .Zip(intensities, (x, y) => new Tuple<double, double>(x, y))
                                                    .ToList();

            List<double> psmRts = new List<double>();
            List<double> interpolatedPsmRts = new List<double>();

            // PSM lookup failures, such as a non-numeric id, are caught separately. A message box
            // is shown, but the view is still built with the retention times gathered so far.
            try {
                var pepIdsRaw = feature.PeptideIds.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                if(pepIdsRaw.Any())
                    foreach(var idString in pepIdsRaw) {
                        var contribPeptideId = Int32.Parse(idString);
                        var contribPeptide = reader.Read<TargetPeptideSpectrumMatch>(new object[] { feature.WorkflowID, contribPeptideId });

                        // Only PSMs from the feature's own spectrum file count, and "Spectral
                        // Cluster" identifications are kept apart from the rest.
                        if(!(contribPeptide is null) && contribPeptide.SpectrumFileId == feature.SpectrumFileID)
                            if(contribPeptide.IdentifyingNodeName.Contains("Spectral Cluster"))
                                interpolatedPsmRts.Add(contribPeptide.RetentionTime);
                            else
                                psmRts.Add(contribPeptide.RetentionTime);
                    }
            }
            catch(Exception e) {
                MessageBox.Show(string.Format("Issue grabbing psm info: {0}", e));
            }

            var view = new AdHocSpectrumView() {
                PeakList = peakList,
                Psms = psmRts,
            };
            // The apex is copied as it stands, without the HasValue test that MakeView uses.
            view.Apex = feature.PeakApex;

            return view;
        }

        private AdHocSpectrumView MakeView<F>(F feature, EntityItemReader reader) where F : aQFeatureBase {
            if(feature is null)
                return null;

            // Each missing compressed array stops the build with its own message, and no view is
            // shown.
            if(feature.Intensities_Compressed_v2024_09 is null) {
                ShowCouldNotShowSpectrumError("Intensity query returns null, cannot proceed");
                return null;
            }

            if(feature.Times_Compressed_v2024_09 is null) {
                ShowCouldNotShowSpectrumError("Times query returns null, cannot proceed");
                return null;
            }

            List<float> intensities = XicCompressor.DecompressIntensity(feature.Intensities_Compressed_v2024_09);
            // Zip stops at the shorter of the two decompressed lists, so a count mismatch drops
            // the trailing points.
            List<Tuple<double, double>> peakList = XicCompressor.DecompressTime(feature.Times_Compressed_v2024_09)
                                                    .Zip(intensities, (x, y) => new Tuple<double, double>(x, y))
                                                    .ToList();

            List<double> psmRts = new List<double>();
            List<double> interpolatedPsmRts = new List<double>();

            try {
                var pepIdsRaw = feature.PeptideIds.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                if(pepIdsRaw.Any())
                    foreach(var idString in pepIdsRaw) {
                        var contribPeptideId = Int32.Parse(idString);
                        var contribPeptide = reader.Read<TargetPeptideSpectrumMatch>(new object[] { feature.WorkflowID, contribPeptideId });

                        if(!(contribPeptide is null) && contribPeptide.SpectrumFileId == feature.SpectrumFileID)
                            if(contribPeptide.IdentifyingNodeName.Contains("Spectral Cluster"))
                                interpolatedPsmRts.Add(contribPeptide.RetentionTime);
                            else
                                psmRts.Add(contribPeptide.RetentionTime);
                    }
            }
            catch(Exception e) {
                MessageBox.Show(string.Format("Issue grabbing psm info: {0}", e));
            }

            var view = new AdHocSpectrumView() {
                PeakList = peakList,
                Psms = psmRts,
            };

            // Without a peak apex, the view keeps its default Apex value.
            if(feature.PeakApex.HasValue)
                view.Apex = feature.PeakApex.Value;

            return view;
        }

        private void ShowCouldNotShowSpectrumError(string additionalMessage = "") {
            // An empty detail gives the generic text; otherwise the detail is appended with a
            // closing period.
            if(additionalMessage != "")
                MessageBox.Show("Could not show spectrum: " + additionalMessage + ".");
            else
                MessageBox.Show("Could not show spectrum.");
        }
    }
}
