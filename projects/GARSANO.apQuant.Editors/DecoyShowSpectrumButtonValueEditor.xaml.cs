/*
 * Grid cell button that opens a XIC window for a decoy feature row. PrepareEditorDataField records
 * one entity data service per report, keyed by the report GUID text, and the click handler later
 * picks a service from that map. On a click, XicViewerHelper first reports how the button tag is
 * encoded. The legacy encoding is parsed here into two integer IDs and an optional CSM flag, read
 * as a decoy feature entity and plotted through ShowView. The newer encoding is handed to
 * XicViewer_v2024_09_Single. Parse and lookup failures end in a message box rather than an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using GARSANO.apQuant.Utils.Forms;
using GARSANO.apQuant.Utils.Output;
using Infragistics.Windows.DataPresenter;
using Thermo.Discoverer.EntityDataFramework.Controls.GenericGridControl.CustomValueEditors;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.EntityDataFramework;
using Binding = System.Windows.Data.Binding;

namespace GARSANO.apQuant.Quantifier.CustomValueEditors
{
    /// <summary>
    /// Interaction logic for DecoyShowSpectrumButtonValueEditor.xaml
    /// </summary>
    [ApplicationExtensionAttribute("WPFGridControlExtension", "2D1E1FB1-7593-494F-B9A8-2942EB3BCB59", (typeof(ICustomValueEditor)))]
    public partial class DecoyShowSpectrumButtonValueEditor : CustomValueEditor, ICustomValueEditor
    {
        /// <summary>
        /// Maps report GUID text to its entity data service. PrepareEditorDataField fills it, and
        /// LegacyOnButtonPressed and the click handler read it, so one editor instance can serve
        /// cells from several open reports.
        /// </summary>
        private Dictionary<string, IEntityDataService> m_entityDataService = new Dictionary<string, IEntityDataService>();

        public DecoyShowSpectrumButtonValueEditor()
        {
            this.InitializeComponent();
            this.IsToolTipEnabled = false;
        }

        /// <summary>
        /// Always, ButtonText and EnterEditMode are fixed answers to the grid's editor interface:
        /// the label is "Show XIC" and the cell never switches into edit mode.
        /// </summary>
        public bool Always { get { return true; } }

        public string ButtonText { get { return "Show XIC"; } }

        public bool EnterEditMode { get { return false; } }

        /// <summary>
        /// Applies the button style to the field. When options are given, it registers their data
        /// service under its report GUID string; a second call for the same report replaces the
        /// earlier entry, and a call without options leaves the map unchanged.
        /// </summary>
        public void PrepareEditorDataField(Field dataField, CustomValueEditorOptions customValueEditorOptions = null)
        {
            PrepareEditorStyle<DecoyShowSpectrumButtonValueEditor>(dataField);
            if (customValueEditorOptions != null)
            {
                m_entityDataService[customValueEditorOptions.EntityDataService.ReportFile.ReportGuid.ToString()] = customValueEditorOptions.EntityDataService;
            }
        }

        /// <summary>
        /// Together with CanRenderType, this lets the editor draw a cell of any value type while
        /// never editing it.
        /// </summary>
        public override bool CanEditType(Type type)
        {
            return false;
        }

        public override bool CanRenderType(Type type)
        {
            return true;
        }

        /// <summary>
        /// Handles the legacy tag format "[guid|]id1;id2[;flag]". Example: "abc|12;34;1" gives guid
        /// "abc", IDs 12 and 34 and the CSM flag, so a CSMAqDecoyFeature is read from the service
        /// registered under "abc". "12;34" reads an aQDecoyFeature from the first service the map
        /// yields.
        /// </summary>
        public void LegacyOnButtonPressed(object cellContents)
        {
            if (m_entityDataService == null || !(cellContents is string))
            {
                ShowCouldNotShowSpectrumError("Unexpected data");
                return;
            }

            string[] ids = ((string)cellContents).Split('|');

            // A tag with two or more '|' separators is rejected, so only one optional GUID prefix
            // is allowed.
            if (ids.Length > 2)
            {
                ShowCouldNotShowSpectrumError("Unexpected data");
                return;
            }

            string guid = null;

            string idString = (string)cellContents;

            if (ids.Length == 2)
            {
                guid = ids[0];
                idString = ids[1];
            }

            string[] idList = idString.Split(';');


            // The first two parts are the IDs; a third part only carries the CSM flag.
            if (idList.Count() < 2 || idList.Count() > 3)
            {
                ShowCouldNotShowSpectrumError("Unexpected number of IDs");
                return;
            }

            object[] infoIds;
            bool isCSM = false;

            try
            {
                // Take(2) comes before the conversion, so the flag part is never parsed as a
                // number: "12;34;x" passes with isCSM false. A non-numeric or out-of-range ID
                // makes Convert.ToInt32 throw, which lands in the catch below.
                infoIds = idList.Take(2).Select((id) => (object)Convert.ToInt32(id)).ToArray();
                isCSM = idList.Count() > 2 && idList[2] == "1";
            }
            catch (Exception)
            {
                ShowCouldNotShowSpectrumError("Unable to decode id data");
                return;
            }

            // Without a GUID prefix, the first service in the map is used. With a prefix, the
            // string must match a key exactly, since the default string comparison is
            // case-sensitive.
            IEntityDataService entityDataService = m_entityDataService.Values.First();

            if (guid != null && !m_entityDataService.TryGetValue(guid, out entityDataService))
            {
                ShowCouldNotShowSpectrumError("Report file GUID not found");
                return;
            }

            EntityItemReader q = entityDataService.CreateEntityItemReader();
            if (!isCSM)
            {
                aQDecoyFeature alignment = q.Read<aQDecoyFeature>(infoIds, null, null);
                ShowView(alignment);
            }
            else
            {
                CSMAqDecoyFeature alignment = q.Read<CSMAqDecoyFeature>(infoIds, null, null);
                ShowView(alignment);
            }
        }

        /// <summary>
        /// Turns a feature's stored trace into a point list. Times and Intensities are decoded
        /// separately and zipped by index, so the intensity array must hold at least as many
        /// entries as the time array. PeakStart and PeakEnd become the marked positions and
        /// PeakApex the apex, and the window then opens modally.
        /// </summary>
        private void ShowView<D>(D featureInfo) where D : aQDecoyFeatureBase
        {
            if (featureInfo == null)
            {
                ShowCouldNotShowSpectrumError("Unexpected number of Spectrum Infos for PSM");
                return;
            }
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            stringBuilder.AppendLine(string.Format("Theoretical Mass: {0:0.00000}", featureInfo.TheoreticalMass));
            var intensities = Encoding.Base64Decode(featureInfo.Intensities);
            var peakList = Encoding.Base64Decode(featureInfo.Times).Select((t, i) => new System.Tuple<double, double>(t, intensities[i])).ToList();
            var spv = new AdHocSpectrumView()
            {
                PeakList = peakList,
                Psms = new List<double> { featureInfo.PeakStart, featureInfo.PeakEnd },
                Apex = featureInfo.PeakApex,
            };
            spv.ShowDialog();
        }

        /// <summary>
        /// Prefixes every failure text: "" gives "Could not show spectrum.", while "Bad" gives
        /// "Could not show spectrum: Bad.".
        /// </summary>
        private void ShowCouldNotShowSpectrumError(string additionalMessage = "")
        {
            MessageBox.Show(additionalMessage == "" ? "Could not show spectrum." : "Could not show spectrum: " + additionalMessage + ".");
        }

        /// <summary>
        /// Dispatches on the encoding XicViewerHelper detects in the button tag. The legacy format
        /// goes to LegacyOnButtonPressed; the v2024_09 format goes to the single-trace viewer,
        /// together with the service the helper chose.
        /// </summary>
        private void PART_LinkButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Button btn = sender as Button;
                if (btn != null)
                {

                    var tag = btn.Tag;
                    var (valueBindingMode, entityDataService) = XicViewerHelper.ParseForXicDisplay(m_entityDataService, tag);

                    switch (valueBindingMode)
                    {
                        case XicViewerValuePassingMode.LegacyMulti:
                            LegacyOnButtonPressed(tag);
                            break;
                        case XicViewerValuePassingMode.v2024_09:
                            XicViewer_v2024_09_Single.ShowFrom(tag, entityDataService, true);

                            break;
                        default:
                            ShowCouldNotShowSpectrumError("Can't show XIC: Unsupported value binding mode.");
                            break;
                    }


                }
            } catch (ObjectDisposedException o) {
                // Exceptions thrown from this catch are not caught by the general handler below. A
                // disposed report file therefore escapes as a wrapped exception and any other
                // disposed object is rethrown unchanged, while every remaining exception from the
                // try becomes a message box.
                if(o.ObjectName == "ReportFile") {
                    throw new Exception("Tried to read from a disposed ReportFile. Most likely something is wrong with the code fetching the EntityDataService.", o);
                } else {
                    throw;
                }
            } catch (Exception ex)
            {
                ShowCouldNotShowSpectrumError($"The unexpected happened: {ex}");
            }
        }

    }
}
