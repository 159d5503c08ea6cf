/*
 * Grid cell button that shows the stored HTML alignment of a row in a modal AlignmentView.
 * PrepareEditorDataField fills a map from report GUID text to entity data service. A click passes
 * the button tag to OnButtonPressed, which picks a service from that map, parses two integer IDs
 * and an optional CSM flag, and reads either an AqAlignment or a CSMAqAlignment. Bad tags or an
 * unknown report end in a message box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using GARSANO.apQuant;
using GARSANO.apQuant.Utils.Forms;
using Infragistics.Windows.DataPresenter;
using Thermo.Discoverer.EntityDataFramework.Controls.GenericGridControl.CustomValueEditors;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.EntityDataFramework;
using Binding = System.Windows.Data.Binding;

namespace GARSANO.apQuant.Quantifier.CustomValueEditors
{
    /// <summary>
    /// Interaction logic for ShowAlignment.xaml
    /// </summary>
    [ApplicationExtensionAttribute("WPFGridControlExtension", "B7E65064-C279-49B8-ABA4-386CD321A209", (typeof(ICustomValueEditor)))]
    public partial class ShowAlignment : CustomValueEditor, ICustomValueEditor
    {
        /// <summary>
        /// Keyed by report GUID as text, so several open reports can share one editor instance.
        /// </summary>
        private Dictionary<string, IEntityDataService> m_entityDataService = new Dictionary<string, IEntityDataService>();

        public ShowAlignment()
        {
            this.InitializeComponent();
            this.IsToolTipEnabled = false;
        }

        public bool Always { get { return true; } }

        public string ButtonText { get { return "Show Alignment"; } }

        public bool EnterEditMode { get { return false; } }

        /// <summary>
        /// Registers the options' data service under its report GUID string. Repeated calls for one
        /// report overwrite the entry, and calls without options change nothing.
        /// </summary>
        public void PrepareEditorDataField(Field dataField, CustomValueEditorOptions customValueEditorOptions = null)
        {
            PrepareEditorStyle<ShowAlignment>(dataField);
            if (customValueEditorOptions != null)
            {
                m_entityDataService[customValueEditorOptions.EntityDataService.ReportFile.ReportGuid.ToString()] = customValueEditorOptions.EntityDataService;
            }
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
            // The count check also keeps Values.First() below from throwing on an empty map.
            if (m_entityDataService.Count == 0 || !(cellContents is string))
            {
                ShowCouldNotShowSpectrumError("Unexpected data");
                return;
            }

            // "guid|ids" reads from that report's service, bare "ids" from the first one; the ids
            // must be two or three ';'-separated parts.
            string[] segments = ((string)cellContents).Split('|');
            IEntityDataService entityDataService = m_entityDataService.Values.First();
            // On success, TryGetValue overwrites the default service with the matching one. On a
            // miss, the method returns before the null it leaves behind is used.
            if (segments.Length > 2 || (segments.Length == 2 && !m_entityDataService.TryGetValue(segments[0], out entityDataService)))
            {
                ShowCouldNotShowSpectrumError("Unexpected data");
                return;
            }
            string[] idList = segments.Last().Split(';');

            if (idList.Count() < 2 || idList.Count() > 3)
            {
                ShowCouldNotShowSpectrumError("Unexpected number of IDs");
                return;
            }

            object[] infoIds;
            bool isCSM = false;

            try
            {
                // Select is lazy and Take(2) stops the enumeration, so only the first two parts
                // are converted. "5;7;1" gives IDs 5 and 7 with the CSM flag, "5;7;x" gives the
                // same IDs without it, and "5;x" throws into the catch.
                infoIds = idList.Select((id) => (object)Convert.ToInt32(id)).Take(2).ToArray();
                isCSM = idList.Count() > 2 && idList[2] == "1";
            }
            catch (Exception)
            {
                ShowCouldNotShowSpectrumError("Unable to decode id data");
                return;
            }

            EntityItemReader q = entityDataService.CreateEntityItemReader();
            if (!isCSM) 
            {
                AqAlignment alignment = q.Read<AqAlignment>(infoIds, null, null);
                ShowView(alignment);
            }
            else
            {
                CSMAqAlignment alignment = q.Read<CSMAqAlignment>(infoIds, null, null);
                ShowView(alignment);
            }
        }

        /// <summary>
        /// A null alignment is reported as an error. Otherwise its HtmlString is handed to a new
        /// AlignmentView, which blocks until closed.
        /// </summary>
        private void ShowView<A>(A alignment) where A : AqAlignmentBase
        {
            if (alignment == null)
            {
                ShowCouldNotShowSpectrumError("Unexpected number of Spectrum Infos for PSM");
                return;
            }
            var alView = new AlignmentView();
            alView.setHtmlString(alignment.HtmlString);
            alView.ShowDialog();
        }

        private void ShowCouldNotShowSpectrumError(string additionalMessage = "")
        {
            MessageBox.Show(additionalMessage == "" ? "Could not show spectrum." : $"Could not show spectrum: {additionalMessage}.");
        }

        /// <summary>
        /// Forwards the clicked button's Tag; a sender that is not a Button is ignored.
        /// </summary>
        private void PART_LinkButton_OnClick(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            if (btn != null)
            {
                OnButtonPressed(btn.Tag);
            }
        }

    }
}
