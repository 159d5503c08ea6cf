/*
 * A display-only grid cell editor that plots one stored feature's trace when its button is
 * clicked. The click handler parses the cell text into a two-integer key and reads the PjFeature
 * with that key. It decodes the feature's Base64 time and intensity fields into (time, intensity)
 * points. Those points, the peak start and end, and the apex go to a modal AdHocSpectrumView. The
 * entity data service must be set through PrepareEditorDataField first, and each failed step shows
 * a message box instead of the plot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GARSANO.Peakjuggler.Utils.Output;
using Thermo.Discoverer.EntityDataFramework.Controls.GenericGridControl.CustomValueEditors;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.ReportProcessing;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.EntityDataFramework.ReportFile;
using Field = Infragistics.Windows.DataPresenter.Field;

namespace GARSANO.Peakjuggler.Quantifier.CustomValueEditors
{
    /// <summary>
    /// Interaction logic for ShowSpectrumButtonValueEditor.xaml
    /// </summary>
    [ApplicationExtension(
        "WPFGridControlExtension",
        // Extension Point ID 
        "2C84728A-4D52-49A3-9D57-61FBBCF39360",
        // Magellan Interface ID
        typeof (ICustomValueEditor)
        )]
    public partial class ShowSpectrumButtonValueEditor : CustomValueEditor
    {
        public ShowSpectrumButtonValueEditor()
        {
            // InitializeComponent() has to be called to finalize the component 
            InitializeComponent();
            IsToolTipEnabled = false;
        }

        public bool Always
        {
            get { return true; }
        }

        public string ButtonText {
            get { return "Show XIC"; }
        }

        /// <summary>
        /// Stores the service that OnButtonPressed needs; a click before this call fails with
        /// "Unexpected data".
        /// </summary>
        public void PrepareEditorDataField(Field dataField, IEntityDataService entityDataService = null, PropertyColumn propertyColumn = null)
        {
            PrepareEditorStyle<ShowSpectrumButtonValueEditor>(dataField);
            m_entityDataService = entityDataService;
        }

        /// <summary>
        /// Together with CanRenderType, this makes the editor render every type and edit none.
        /// </summary>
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
        /// The cell must hold a string of exactly two ';'-separated integers. For example, "5;9"
        /// becomes the key {5, 9}, while "5" or "5;x" is rejected with its own message.
        /// </summary>
        public void OnButtonPressed(object cellContents) {
            if (m_entityDataService == null || !(cellContents is string)) {
                ShowCouldNotShowSpectrumError("Unexpected data");
                return;
            }
            var ids = ((string) cellContents).Split(new char[]{';'});

            if (ids.Count() != 2) {
                ShowCouldNotShowSpectrumError("Unexpected number of IDs");
                return;
            }

            // Convert the string pairs to object pairs
            object[] idPair;
            try {
                idPair = ids.Select(id => (object) System.Convert.ToInt32(id)).ToArray();
            } catch (System.Exception) {
                ShowCouldNotShowSpectrumError("Unable to decode id data");
                return;
            }

            var reader = m_entityDataService.CreateEntityItemReader();
            PjFeature feature = null;
            // An exception from the read is swallowed, leaving feature null and giving the same
            // message as a missing row.
            try {
                feature = reader.Read<PjFeature>(idPair);
            } catch (System.Exception) {
            }

            if (feature == null) {
                ShowCouldNotShowSpectrumError("Unexpected number of Spectrum Infos for PSM");
                return;
            }

            System.Text.StringBuilder builder = new System.Text.StringBuilder();

            // The theoretical mass is written with five decimals, so 1234.5 becomes "Theoretical
            // Mass: 1234.50000".
            builder.AppendLine($"Theoretical Mass: {feature.TheoreticalMass:0.00000}");

            var intensities = Encoding.Base64Decode(feature.Intensities);
            var times = Encoding.Base64Decode(feature.Times);
           
            // Pairs each decoded time with the intensity at the same index, so times [1.0, 1.1]
            // and intensities [200, 350] give points (1.0, 200) and (1.1, 350).
            var peakVM = times.Select((t, i) => new Tuple<double, double>(t, intensities[i])).ToList();

            // Psms receives the two peak boundaries, start then end, and Apex receives the apex
            // retention time.
            var view = new AdHocSpectrumView
            {
                PeakList = peakVM,
                Psms = new List<double>() { feature.PeakStart, feature.PeakEnd },
                Apex = feature.PeakApex
            };
            view.ShowDialog();
        }

        /// <summary>
        /// An empty argument produces the bare message; otherwise the reason is appended after a
        /// colon and a trailing period is added.
        /// </summary>
        private void ShowCouldNotShowSpectrumError(string additionalMessage = "") {
            MessageBox.Show((additionalMessage == "") ? "Could not show spectrum." : string.Format("Could not show spectrum: {0}.", additionalMessage));
        }
        /// <summary>
        /// The button's Tag carries the cell contents; clicks from senders that are not Buttons do
        /// nothing.
        /// </summary>
        private void PART_LinkButton_OnClick(object sender, RoutedEventArgs e) {
            var button = sender as Button;
            if (button != null) {
                OnButtonPressed(button.Tag);
            }
        }
    }
}
