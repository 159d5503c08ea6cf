/*
 * Renders a grid cell as a "Show XIC" button that plots a chromatogram in a modal
 * AdHocSpectrumView. PrepareEditorDataField registers entity data services by report GUID, and the
 * click handler passes the button's Tag to OnButtonPressed. After an optional "guid|" prefix is
 * split off, text with no ';' is read as five newline-separated lines that carry the XIC itself.
 * "id1;id2" or "id1;id2;flag" instead names a plain or CSM feature record, which ShowView decodes
 * from its base64 time and intensity data. Rejected input is reported in a message box.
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
    using GARSANO.apQuant.Utils.Output;
    using Window = System.Windows.Window;

    /// <summary>
    /// Interaction logic for ShowSpectrumButtonValueEditor.xaml
    /// </summary>
    [ApplicationExtension(
        "WPFGridControlExtension",
        "2C84728A-4D52-49A3-9D57-61FBBCF39360",
        typeof(ICustomValueEditor))]
    public partial class ShowSpectrumButtonValueEditor : CustomValueEditor
    {
        /// <summary>
        /// Maps report GUID text to the service given to PrepareEditorDataField for that report.
        /// </summary>
        private Dictionary<string, IEntityDataService> m_entityDataService = new
            Dictionary<string, IEntityDataService>();

        public ShowSpectrumButtonValueEditor()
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
                return "Show XIC";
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
            // Null options apply only the style; a later call for the same report GUID replaces
            // the earlier service.
            this.PrepareEditorStyle<ShowSpectrumButtonValueEditor>(dataField);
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
            if (m_entityDataService == null || !(cellContents is string))
            {
                this.ShowCouldNotShowSpectrumError("Unexpected data");
                return;
            }

            // At most one '|' is allowed; text before it is the report GUID and text after it the
            // data, while without it the whole cell text is the data.
            string[] tmp = ((string)cellContents).Split('|');
            if (tmp.Length > 2)
            {
                ShowCouldNotShowSpectrumError("Unexpected data");
                return;
            }

            string reportGuid = null;
            string data = (string)cellContents;
            if (tmp.Length == 2)
            {
                reportGuid = tmp[0];
                data = tmp[1];
            }

            // When a GUID is given, TryGetValue replaces this default with that report's service,
            // or fails and the press is rejected.
            IEntityDataService entityDataService = this.m_entityDataService.First().Value;
            if (reportGuid != null && !this.m_entityDataService.TryGetValue(reportGuid,
                out entityDataService))
            {
                ShowCouldNotShowSpectrumError("Unexpected data");
                return;
            }

            string[] idStrings = data.Split(';');

            if (idStrings.Length == 1)
            {
                string[] lines = data.Split('\n');
                if (lines.Length != 5)
                {
                    this.ShowCouldNotShowSpectrumError("Unexpected number of IDs");
                    return;
                }

                // Intensities are decoded first so each time can be paired by index: times [1.0,
                // 2.0] with intensities [10, 20] give the peak list (1.0, 10), (2.0, 20).
                List<double> intensities = Encoding.Base64Decode(lines[4]);
                List<Tuple<double, double>> xic =
                    Encoding.Base64Decode(lines[3]).Select((t, i) => new
                    Tuple<double, double>(t, intensities[i])).ToList();

                // double.Parse reads the three numeric lines with the current culture's number
                // format.
                AdHocSpectrumView showSpectrumView =
                    new AdHocSpectrumView() {
                        PeakList = xic,
                        Psms = new List<double>() { double.Parse(lines[0]), double.Parse(lines[1]) },
                        Apex = double.Parse(lines[2]),
                    };
                showSpectrumView.ShowDialog();

                return;
            }

            // Past the inline path, the data must be two keys or two keys plus a flag; "5;7;1;2"
            // is rejected.
            if (idStrings.Length < 2 || idStrings.Length > 3)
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
                // Only an exact third part "1" selects the CSM feature; any other flag reads the
                // plain feature.
                csm = idStrings.Length > 2 && idStrings[2] == "1";
            }
            catch (Exception)
            {
                this.ShowCouldNotShowSpectrumError("Unable to decode id data");
                return;
            }

            EntityItemReader reader = entityDataService.CreateEntityItemReader();
            if (!csm)
            {
                aQFeature featureInfo = reader.Read<aQFeature>(ids);
                this.ShowView<aQFeature>(featureInfo);
            }
            else
            {
                CSMAqFeature featureInfo = reader.Read<CSMAqFeature>(ids);
                ShowView<CSMAqFeature>(featureInfo);
            }
        }

        /// <summary>
        /// Serves both feature types through the aQFeatureBase constraint; a null record from the
        /// reader ends in the error message instead of a view.
        /// </summary>
        private void ShowView<F>(F featureInfo) where F : aQFeatureBase
        {
            if (featureInfo == null)
            {
                ShowCouldNotShowSpectrumError("Unexpected number of Spectrum Infos for PSM");
                return;
            }

            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.AppendLine(string.Format("Theoretical Mass: {0:0.00000}", featureInfo.TheoreticalMass));
            // The times list sets the number of points, and each time at index i takes
            // intensities[i].
            List<double> intensities = Encoding.Base64Decode(featureInfo.Intensities);
            List<Tuple<double, double>> xic =
                Encoding.Base64Decode(featureInfo.Times).Select((t, i) => new
                Tuple<double, double>(t, intensities[i])).ToList();

            AdHocSpectrumView showSpectrumView =
                new AdHocSpectrumView() {
                    PeakList = xic,
                    Psms = new List<double>() { featureInfo.PeakStart ?? double.NaN, featureInfo.PeakEnd ?? double.NaN },
                    Apex = featureInfo.PeakApex ?? double.NaN,
                };
            showSpectrumView.ShowDialog();
        }

        private void ShowCouldNotShowSpectrumError(string additionalMessage = "")
        {
            // An empty argument gives the bare message; otherwise "Unexpected data" becomes "Could
            // not show spectrum: Unexpected data."
            System.Windows.MessageBox.Show(additionalMessage == "" ? "Could not show spectrum." :
                "Could not show spectrum: " + additionalMessage + ".");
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
