/*
 * Renders a grid cell as a button that opens a stored alignment as HTML in a modal AlignmentView.
 * PrepareEditorDataField fills a per-report map of entity data services, and the button handler
 * reads only that map. The click handler passes the button's Tag to OnButtonPressed, which parses
 * the cell text into an optional report GUID and two integer keys. It then reads either the plain
 * or the CSM alignment record and hands it to ShowView. Rejected input ends in a message box
 * rather than an exception.
 */
namespace GARSANO.apQuant.Quantifier.CustomValueEditors
{
    using System.Windows.Controls;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Infrastructure.Composite;

    using Infragistics.Windows.DataPresenter;

    using Thermo.Discoverer.EntityDataFramework.Controls.GenericGridControl.CustomValueEditors;
    using Thermo.Magellan.EntityDataFramework;
    using Window = System.Windows.Window;
    using GARSANO.apQuant.Utils.Forms;

    /// <summary>
    /// Interaction logic for ShowAlignment.xaml
    /// </summary>
    [ApplicationExtension(
        "WPFGridControlExtension",
        "B7E65064-C279-49B8-ABA4-386CD321A209",
        typeof(ICustomValueEditor))]
    public partial class ShowAlignment : CustomValueEditor
    {

        /// <summary>
        /// Set only by PrepareEditorDataField, keyed by report GUID as text; while it is empty
        /// every button press ends in the "Unexpected data" message.
        /// </summary>
        private Dictionary<string, IEntityDataService> m_entityDataService = new Dictionary<string, IEntityDataService>();

        public ShowAlignment():base()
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
                return "Show Alignment";
            }
        }

        public bool EnterEditMode
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Applies the cell style, then registers the service under its report GUID text so cells
        /// prefixed with that GUID can find it; a second call for the same report replaces the
        /// earlier entry, and null options apply only the style.
        /// </summary>
        public void PrepareEditorDataField(Field dataField, CustomValueEditorOptions customValueEditorOptions = null)
        {
            this.PrepareEditorStyle<ShowAlignment>(dataField);
            if (customValueEditorOptions != null)
                m_entityDataService[customValueEditorOptions.EntityDataService.ReportFile.ReportGuid.ToString()] = customValueEditorOptions.EntityDataService;
        }

        public override bool CanEditType(Type type)
        {
            return false;
        }

        public override bool CanRenderType(Type type)
        {
            return true;
        }

        /// <summary>
        /// Cell text is "id1;id2" or "id1;id2;flag", optionally after "guid|"; only the first two
        /// parts become integer keys, and a third part of exactly "1" selects the CSM record type.
        /// </summary>
        public void OnButtonPressed(object cellContents)
        {
            if (m_entityDataService.Count == 0 || !(cellContents is string))
            {
                this.ShowCouldNotShowSpectrumError("Unexpected data");
                return;
            }

            // "guid|ids" reads from that report's service, bare "ids" from the first one.
            string[] segments = ((string)cellContents).Split('|');
            // First() cannot throw here because the guard above returned on an empty map;
            // TryGetValue below overwrites this default when a GUID prefix is present.
            IEntityDataService entityDataService = m_entityDataService.Values.First();
            // More than one '|' is rejected, as is a GUID with no registered service; "a|b|c"
            // gives three segments and fails.
            if (segments.Length > 2 || (segments.Length == 2 && !m_entityDataService.TryGetValue(segments[0], out entityDataService)))
            {
                this.ShowCouldNotShowSpectrumError("Unexpected data");
                return;
            }
            // Last() is the ID part whether or not a GUID was split off, so "5;7" and "guid|5;7"
            // both yield ["5", "7"].
            string[] idStrings = segments.Last().Split(';');
            if (idStrings.Count() < 2 || idStrings.Count() > 3)
            {
                this.ShowCouldNotShowSpectrumError("Unexpected number of IDs");
                return;
            }

            object[] ids;
            bool csm = false;
            try
            {
                // Select is lazy and Take(2) stops after two elements, so only the first two parts
                // reach Convert.ToInt32; an empty or non-numeric key throws FormatException into
                // the catch, a non-numeric third part does not.
                ids = idStrings.Select(id => (object)Convert.ToInt32(id)).Take(2).ToArray();
                // The comparison is exact: "5;7;1" selects CSM, while "5;7;0" or "5;7; 1" reads
                // the plain record.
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
        /// Serves both record types through the AqAlignmentBase constraint; a null record from the
        /// reader ends in the error message, otherwise ShowDialog blocks until the view is closed.
        /// </summary>
        private void ShowView<A>(A alignment)
            where A : AqAlignmentBase
        {
            if (alignment == null)
            {
                ShowCouldNotShowSpectrumError("Unexpected number of Spectrum Infos for PSM");
                return;
            }

            var a = new AlignmentView();
            a.setHtmlString(alignment.HtmlString);

            a.ShowDialog();
        }

        /// <summary>
        /// An empty argument gives the bare message; otherwise the text follows a colon, so
        /// "Unexpected data" shows "Could not show spectrum: Unexpected data."
        /// </summary>
        private void ShowCouldNotShowSpectrumError(string additionalMessage = "")
        {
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
