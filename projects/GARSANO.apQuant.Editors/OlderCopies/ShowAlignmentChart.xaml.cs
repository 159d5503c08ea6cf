/*
 * Renders a grid cell as a button that opens a stored alignment in a modal AlignmentChartView.
 * PrepareEditorDataField registers entity data services by report GUID, and the click handler
 * passes the button's Tag to OnButtonPressed. That method splits off an optional GUID and parses
 * two integer keys and an optional CSM flag. It then reads the matching record and hands its
 * HtmlString to the chart view's SetChart. Failures are reported in a message box rather than
 * thrown.
 */
namespace GARSANO.apQuant.Quantifier.CustomValueEditors
{
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Collections.Generic;

    using Thermo.Discoverer.EntityDataFramework.Controls.GenericGridControl.CustomValueEditors;
    using Thermo.Magellan.EntityDataFramework;

    using Infragistics.Windows.DataPresenter;
    using Infrastructure.Composite;
    using Window = System.Windows.Window;
    using GARSANO.apQuant.Utils.Forms;

    /// <summary>
    /// Interaction logic for ShowAlignmentChart.xaml
    /// </summary>
    [ApplicationExtension(
        "WPFGridControlExtension",
        "C1A2C43D-0769-40B3-8E11-F41A66AD60BC",
        typeof(ICustomValueEditor))]
    public partial class ShowAlignmentChart : CustomValueEditor
    {
        /// <summary>
        /// Maps report GUID text to its service; filled only by PrepareEditorDataField, and while
        /// it is empty every button press ends in "Unexpected data".
        /// </summary>
        private Dictionary<string, IEntityDataService> m_entityDataService = new
            Dictionary<string, IEntityDataService>();

        public ShowAlignmentChart()
            : base()
        {
            this.InitializeComponent();
            IsToolTipEnabled = false;
        }

        public bool Always
        {
            get
            {
                return true;
            }
        }

        public string ButtonText
        {
            get
            {
                return "Show Alignment Chart";
            }
        }

        public bool EnterEditMode
        {
            get
            {
                return false;
            }
        }

        public void PrepareEditorDataField(Field dataField, CustomValueEditorOptions customValueEditorOptions = null)
        {
            this.PrepareEditorStyle<ShowAlignmentChart>(dataField);
            // Null options apply only the style; a later call for the same report GUID replaces
            // the earlier service.
            if (customValueEditorOptions != null)
                m_entityDataService[customValueEditorOptions.EntityDataService.ReportFile.ReportGuid.ToString()]
                    = customValueEditorOptions.EntityDataService;
        }

        public override bool CanEditType(Type type)
        {
            return false;
        }

        public override bool CanRenderType(Type type)
        {
            return true;
        }

        public void OnButtonPressed(object cellContents)
        {
            if (m_entityDataService == null || m_entityDataService.Count == 0 || !(cellContents is string))
            {
                this.ShowCouldNotShowSpectrumError("Unexpected data");
                return;
            }

            string[] tmp = ((string)cellContents).Split('|');
            // At most one '|' is allowed; "a|b|c" splits into three parts and is rejected.
            if (tmp.Length > 2)
            {
                ShowCouldNotShowSpectrumError("Unexpected data");
                return;
            }

            string reportGuid = null;
            // Without a '|' the whole cell text is the ID part; with one, "guid|5;7" gives the
            // GUID "guid" and the IDs "5;7".
            string data = (string)cellContents;
            if (tmp.Length == 2)
            {
                reportGuid = tmp[0];
                data = tmp[1];
            }

            // Without a GUID the first registered service is used; the check above ensures a
            // report has been prepared.
            IEntityDataService entityDataService = this.m_entityDataService.Values.First();
            if (reportGuid != null && !this.m_entityDataService.TryGetValue(reportGuid, out entityDataService))
            {
                ShowCouldNotShowSpectrumError("Unexpected data");
                return;
            }

            string[] idStrings = data.Split(';');

            // Accepts two keys or two keys plus a flag; "5" or "5;7;1;2" is rejected.
            if (idStrings.Count() < 2 || idStrings.Count() > 3)
            {
                this.ShowCouldNotShowSpectrumError("Unexpected number of IDs");
                return;
            }

            object[] ids;
            bool csm = false;
            try
            {
                // Take(2) stops the lazy Select after two elements, so only the keys are
                // converted; an empty or non-numeric key throws and is caught below.
                ids = idStrings.Select(id => (object)Convert.ToInt32(id)).Take(2).ToArray();
                // Only an exact third part "1" selects the CSM record; "0", " 1" or any other text
                // reads the plain alignment.
                csm = idStrings.Count() > 2 && idStrings[2] == "1";
            }
            catch (Exception)
            {
                this.ShowCouldNotShowSpectrumError("Unable to decode id data");
                return;
            }

            EntityItemReader reader = entityDataService.CreateEntityItemReader();
            if (!csm)
            {
                AqAlignment alignment = reader.Read<AqAlignment>(ids);
                ShowView<AqAlignment>(alignment);
            }
            else
            {
                CSMAqAlignment alignment = reader.Read<CSMAqAlignment>(ids);
                ShowView<CSMAqAlignment>(alignment);
            }
        }

        /// <summary>
        /// A null record from the reader ends in the error message; otherwise the chart is set from
        /// the record's HtmlString and ShowDialog blocks until the view closes.
        /// </summary>
        private void ShowView<A>(A alignment) where A : AqAlignmentBase
        {
            if (alignment == null)
            {
                ShowCouldNotShowSpectrumError("Unexpected number of Spectrum Infos for PSM");
                return;
            }

            var a = new AlignmentChartView();
            a.SetChart(alignment.HtmlString);
            a.ShowDialog();
        }

        private void ShowCouldNotShowSpectrumError(string additionalMessage = "")
        {
            // An empty argument gives the bare message; otherwise "Unexpected data" becomes "Could
            // not show spectrum: Unexpected data."
            System.Windows.MessageBox.Show(additionalMessage == "" ? "Could not show spectrum." :
                string.Format("Could not show spectrum: {0}.", additionalMessage));
        }

        /// <summary>
        /// The button's Tag carries the cell contents; a sender that is not a Button is ignored.
        /// </summary>
        private void PART_LinkButton_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            Button button = sender as Button;
            if (button != null)
                OnButtonPressed(button.Tag);
        }

    }
}
