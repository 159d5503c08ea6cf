/*
 * A display-only grid cell editor, registered as a WPF grid extension, that opens a stored
 * alignment when its button is clicked. The click handler parses the cell text into a two-part
 * integer key and reads the matching PjAlignment through the entity data service. It then shows
 * the alignment's HTML in a modal AlignmentView. PrepareEditorDataField must supply the service
 * before any click, and every failed step shows a message box instead of the view.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GARSANO.Peakjuggler.Utils.Forms;
using Thermo.Discoverer.EntityDataFramework.Controls.GenericGridControl.CustomValueEditors;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.ReportProcessing;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.EntityDataFramework.ReportFile;
using Field = Infragistics.Windows.DataPresenter.Field;

namespace GARSANO.Peakjuggler.Quantifier.CustomValueEditors
{
    /// <summary>
    /// Interaction logic for ShowAlignment.xaml
    /// </summary>
    [ApplicationExtension(
        "WPFGridControlExtension",
        // Extension Point ID 
        "B7E65064-C279-49B8-ABA4-386CD321A209",
        // Magellan Interface ID
        typeof (ICustomValueEditor)
        )]
    public partial class ShowAlignment : CustomValueEditor
    {
        public ShowAlignment()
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
            get { return "Show Alignment"; }
        }

        /// <summary>
        /// Applies this editor's style to the field and stores the service; until this runs,
        /// OnButtonPressed rejects every click as "Unexpected data".
        /// </summary>
        public void PrepareEditorDataField(Field dataField, IEntityDataService entityDataService = null, PropertyColumn propertyColumn = null)
        {
            PrepareEditorStyle<ShowAlignment>(dataField);
            m_entityDataService = entityDataService;
        }

        /// <summary>
        /// Every type is refused for editing but accepted for rendering, so the grid only displays
        /// cells through this editor.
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
        /// Cell text "12;34" splits into ["12","34"] and becomes the key {12, 34}. "12;34;" yields
        /// three parts and is rejected, and so is any part Convert.ToInt32 cannot parse, such as an
        /// empty string.
        /// </summary>
        public void OnButtonPressed(object cellContents)
        {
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
                idPair = ids.Select(id => (object) Convert.ToInt32(id)).ToArray();
            } catch (Exception) {
                ShowCouldNotShowSpectrumError("Unable to decode id data");
                return;
            }

            var reader = m_entityDataService.CreateEntityItemReader();
            PjAlignment alignment = null;
            // Any exception from the read leaves alignment null, so a failed read and a missing
            // row end in the same message.
            try {
                alignment = reader.Read<PjAlignment>(idPair);
            } catch (Exception) {
            }

            if (alignment == null) {
                ShowCouldNotShowSpectrumError("Unexpected number of Spectrum Infos for PSM");
                return;
            }

            // The view opens only when the service is a DiscovererEntityDataService.
            var discoverer = m_entityDataService as DiscovererEntityDataService;

            if (discoverer == null) {
                ShowCouldNotShowSpectrumError("Discoverer Entity Data Service not available");
                return;
            }

            var view = new AlignmentView();
            view.setHtmlString(alignment.HtmlString);
            view.ShowDialog();
        }

        /// <summary>
        /// An empty argument gives "Could not show spectrum."; "Unexpected data" gives "Could not
        /// show spectrum: Unexpected data."
        /// </summary>
        private void ShowCouldNotShowSpectrumError(string additionalMessage = "") {
            MessageBox.Show((additionalMessage == "") ? "Could not show spectrum." : string.Format("Could not show spectrum: {0}.", additionalMessage));
        }
        /// <summary>
        /// Passes the clicked Button's Tag on as the cell contents and ignores senders that are not
        /// Buttons.
        /// </summary>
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
