/*
 * A display-only grid cell editor that overlays the traces of every feature behind one
 * quantification result. A click parses the cell text into a two-integer key and reads the
 * PjQuanResult together with its PjFeature list. For each feature, in raw file order, it decodes
 * the Base64 time and intensity data. It then looks up the feature's peptide matches and sorts
 * their retention times into two marker lists. Each feature becomes one series in a modal
 * AdHocTracesView. PrepareEditorDataField must provide the entity data service before a click, and
 * failed steps end in a message box.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Thermo.Discoverer.EntityDataFramework.Controls.GenericGridControl.CustomValueEditors;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.ReportProcessing;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.EntityDataFramework.ReportFile;
using Field = Infragistics.Windows.DataPresenter.Field;

using Thermo.PD.EntityDataFramework; // For PD data model
using GARSANO.Peakjuggler.Utils.Output;
using System;

namespace GARSANO.Peakjuggler.Quantifier.CustomValueEditors
{
    /// <summary>
    /// Interaction logic for ShowXicsForQuanResult.xaml
    /// </summary>
    [ApplicationExtension(
        "WPFGridControlExtension",
        // Extension Point ID 
        "29A165CF-BF94-4D23-AFC8-472C7A9D2397",
        // Magellan Interface ID
        typeof(ICustomValueEditor)
        )]
    public partial class ShowXicsForQuanResult : CustomValueEditor
    {
        public ShowXicsForQuanResult()
        {
            // InitializeComponent() has to be called to finalize the component 
            InitializeComponent();
            IsToolTipEnabled = false;
        }

        public bool Always
        {
            get { return true; }
        }

        public string ButtonText
        {
            get { return "Show XIC"; }
        }

        /// <summary>
        /// Keeps the service for later clicks; while it is null, OnButtonPressed stops at the first
        /// check.
        /// </summary>
        public void PrepareEditorDataField(Field dataField, IEntityDataService entityDataService = null, PropertyColumn propertyColumn = null)
        {
            PrepareEditorStyle<ShowXicsForQuanResult>(dataField);
            m_entityDataService = entityDataService;
        }

        public override bool CanEditType(System.Type type)
        {
            return false;
        }

        public override bool CanRenderType(System.Type type)
        {
            return true;
        }

        private IEntityDataService m_entityDataService;

        /// <summary>
        /// Input is a string such as "3;17" that must split into exactly two integers. These form
        /// idPair, and idPair[0] is reused below as the first key part of every peptide match
        /// lookup.
        /// </summary>
        public void OnButtonPressed(object cellContents)
        {
            if (m_entityDataService == null || !(cellContents is string))
            {
                ShowCouldNotShowSpectrumError("Unexpected data");
                return;
            }
            var ids = ((string)cellContents).Split(new char[] { ';' });

            if (ids.Count() != 2)
            {
                ShowCouldNotShowSpectrumError("Unexpected number of IDs");
                return;
            }

            // Convert the string pairs to object pairs
            object[] idPair;
            try
            {
                idPair = ids.Select(id => (object)Convert.ToInt32(id)).ToArray();
            }
            catch (Exception)
            {
                ShowCouldNotShowSpectrumError("Unable to decode id data");
                return;
            }


            var reader = m_entityDataService.CreateEntityItemReader();

            Tuple<PjQuanResult, IList<PjFeature>> data = null;
            try {
                // Reads the quantification result together with its related features; Item2 of the
                // returned tuple holds the feature list used for the series.
                data = reader.ReadFlat<PjQuanResult, PjFeature>(idPair);
            }
            catch (Exception)
            {
            }


            // Any exception during the read was caught above, so both a failure and a missing
            // result arrive here as null.
            if (data == null)
            {
                ShowCouldNotShowSpectrumError("Unexpected number of Spectrum Infos for PSM");
                return;
            }

            // The traces are shown only when the service is a DiscovererEntityDataService.
            var discoverer = m_entityDataService as DiscovererEntityDataService;

            if (discoverer == null)
            {
                ShowCouldNotShowSpectrumError("Discoverer Entity Data Service not available");
                return;
            }

            IList<PjFeature> paths = data.Item2;

            var tracesView = new AdHocTracesView();

            // Series are added in order of raw file name, so the dialog lists files in that string
            // order.
            foreach (var result in paths.OrderBy(q => q.RawFile))
            {
                var intensities = Encoding.Base64Decode(result.Intensities);
                var times = Encoding.Base64Decode(result.Times);


                // Each time is paired with the intensity at the same index to give the (time,
                // intensity) points of this feature's trace.
                var peakVM = times.Select((t, i) => new Tuple<double, double>(t, intensities[i])).ToList();

                List<double> psms = new List<double>();
                List<double> noteworthyRt = new List<double>();
                // PeptideIds is a ';'-separated list of match ids, for example "101;102", and each
                // id is read as one match.
                string[] psmStrings = result.PeptideIds.Split(';');
                if (psmStrings.Any())
                {
                    foreach (var psmString in psmStrings)
                    {
                        var psmId = int.Parse(psmString);
                        // The match key combines the first part of the cell key with the parsed
                        // match id, such as {3, 101}.
                        var psm = reader.Read<TargetPeptideSpectrumMatch>(new object[] { idPair[0], psmId });

                        // Only matches whose spectrum file name contains this feature's raw file
                        // name are marked on this series.
                        if (psm.SpectrumFileName.Contains(result.RawFile))
                        {
                            // Matches from a node whose name contains "Spectral Cluster" are
                            // collected as noteworthy retention times; all other matches become
                            // regular match markers.
                            if (psm.IdentifyingNodeName.Contains("Spectral Cluster"))
                            {
                                noteworthyRt.Add(psm.RetentionTime);
                            } else
                            {
                                psms.Add(psm.RetentionTime);
                            }
                        }
                    }
                }

                
                // Each series gets its points, the peak start and end, both marker lists, the
                // apex, and the raw file name as its label.
                tracesView.AddSeries(peakVM, new List<double>(){result.PeakStart, result.PeakEnd}, psms, noteworthyRt, result.PeakApex, result.RawFile);
            }

            // ShowDialog blocks until the user closes the traces window.
            tracesView.ShowDialog();

            return;
        }

        private void ShowCouldNotShowSpectrumError(string additionalMessage = "")
        {
            MessageBox.Show((additionalMessage == "") ? "Could not show spectrum." : string.Format("Could not show spectrum: {0}.", additionalMessage));
        }
        private void PART_LinkButton_OnClick(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button != null)
            {
                OnButtonPressed(button.Tag);
            }

        }
    }
}
