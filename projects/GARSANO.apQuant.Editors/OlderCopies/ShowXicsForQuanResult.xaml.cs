/*
 * Renders a "Show XIC" button in a WPF grid cell and, when pressed, plots the chromatogram traces
 * behind a quantification result in a modal dialog. The cell text is parsed into an optional
 * report GUID and two or three IDs, which choose the entity data service and the pair of result
 * and feature types to read. Before any button press, PrepareEditorDataField must have stored at
 * least one service in the GUID-keyed map. Features are ordered by a file list stored as a
 * key-value entity, and peptide matches add retention-time markers to each trace. Failures are
 * reported through a message box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Thermo.Discoverer.EntityDataFramework.Controls.GenericGridControl.CustomValueEditors;
using Thermo.Magellan.EntityDataFramework;
using Thermo.PD.EntityDataFramework;
using Infragistics.Windows.DataPresenter;
using MathNet.Numerics;
using System.IO;
using GARSANO.apQuant.Utils;
using GARSANO.apQuant.Utils.Output;
using System.Windows.Media.TextFormatting;
using GARSANO.apQuant.Quantifier;
using GARSANO.apQuant.Quantifier.Common;

namespace GARSANO.apQuant.Quantifier.CustomValueEditors
{
    [Thermo.Discoverer.Infrastructure.Composite.ApplicationExtension("WPFGridControlExtension", "29A165CF-BF94-4D23-AFC8-472C7A9D2397", typeof(Thermo.Discoverer.EntityDataFramework.Controls.GenericGridControl.CustomValueEditors.ICustomValueEditor))]
    public partial class ShowXicsForQuanResult : CustomValueEditor, ICustomValueEditor
    {
        /// <summary>
        /// Maps a report GUID string to that report's data service, so one editor can serve grids
        /// from several open reports.
        /// </summary>
        private Dictionary<string, IEntityDataService> m_entityDataService = new Dictionary<string, IEntityDataService>();

        public ShowXicsForQuanResult()
        {
            InitializeComponent();
            IsToolTipEnabled = false;
        }

        public bool Always { get { return true; } }

        public string ButtonText { get { return "Show XIC"; } }

        public bool EnterEditMode { get { return false; } }

        public void PrepareEditorDataField(Field dataField, Thermo.Discoverer.EntityDataFramework.Controls.GenericGridControl.CustomValueEditors.CustomValueEditorOptions customValueEditorOptions = null)
        {
            PrepareEditorStyle<ShowXicsForQuanResult>(dataField);
            if (customValueEditorOptions != null)
            {
                // Registering the same report again overwrites its earlier entry rather than
                // adding a duplicate.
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
            if (m_entityDataService == null || !(cellContents is string))
            {
                ShowCouldNotShowSpectrumError("Unexpected data");
                return;
            }
            // Accepted forms are "5;7" or "5;7;1", optionally prefixed "guid|". For "g|5;7;1",
            // guid is "g", the IDs are 5 and 7, and the minimal-info flag is set.
            string[] parts = ((string)cellContents).Split('|');
            if (parts.Length > 2)
            {
                ShowCouldNotShowSpectrumError("Unexpected data");
                return;
            }
            string guid = null;
            string ids = (string)cellContents;
            if (parts.Length == 2)
            {
                guid = parts[0];
                ids = parts[1];
            }
            var arrIds = ids.Split(';');            
            if (arrIds.Count() < 2 || arrIds.Count() > 3)
            {
                ShowCouldNotShowSpectrumError("Unexpected number of IDs");
                return;
            }
            object[] queryIds;
            bool passMinimalInfo = false;
            try
            {
                // A non-numeric or out-of-range ID makes Convert.ToInt32 throw, which the catch
                // below turns into a message.
                queryIds = arrIds.Take(2).Select(id => (object)Convert.ToInt32(id)).ToArray();
                // Only the exact text "1" in the third entry selects the CSMAq types; "0" or any
                // other value keeps the full types.
                passMinimalInfo = arrIds.Count() > 2 && arrIds[2] == "1";                
            }
            catch (Exception)
            {
                ShowCouldNotShowSpectrumError("Unable to decode id data");
                return;
            }
            // With no GUID in the cell, the first registered service is used; a GUID that is not
            // registered aborts instead of falling back.
            IEntityDataService entityDataService = m_entityDataService.Values.First();
            if (guid != null && !m_entityDataService.TryGetValue(guid, out entityDataService))
            {
                ShowCouldNotShowSpectrumError("Report file GUID not found");
                return;
            }
            var entityItemReader = entityDataService.CreateEntityItemReader();
            try
            {
                if (!passMinimalInfo)
                {
                    // ReadFlat returns the quan result together with its features, which MakeView
                    // handles generically for either type pair.
                    var featureInfo = entityItemReader.ReadFlat<aQQuanResult, aQFeature>(queryIds);
                    MakeView(entityDataService, featureInfo, entityItemReader, queryIds);
                }
                else
                {
                    var featureInfo = entityItemReader.ReadFlat<CSMAqQuanResult, CSMAqFeature>(queryIds);
                    MakeView(entityDataService, featureInfo, entityItemReader, queryIds);
                }
            }
            catch (Exception ex)
            {
                ShowCouldNotShowSpectrumError(string.Format("Could not find spectrum with id: {0} ({1}: {2})", string.Join(",", arrIds), ex.GetType().Name, ex.Message));
            }
        }

        /// <summary>
        /// Builds one plotted series per feature, attaching peak bounds, apex and peptide-match
        /// retention times, then shows the dialog.
        /// </summary>
        private void MakeView<Q, F>(IEntityDataService eds, Tuple<Q, IList<F>> featureInfo, EntityItemReader reader, object[] ids) 
            where Q : aQQuanResultBase 
            where F : aQFeatureBase
        {
            if (featureInfo == null)
            {
                ShowCouldNotShowSpectrumError("Unexpected number of Spectrum Infos for PSM");
                return;
            }
            var m_eds = eds.CreateEntityItemReader();
            // The entry holds semicolon-separated raw file names. When it is absent, boxValues is
            // a single empty string, so no file matches it.
            var boxInfo = m_eds.ReadAll<KeyValueEntity>().Where(x => x.Key == "ApQuantAreaBoxNames").FirstOrDefault();
            var boxValues = (boxInfo?.StringValue ?? "").Split(';');

            AdHocTracesView view = new AdHocTracesView();
            // Files not in the list get index -1 and sort first, keeping their read order. With
            // list "B;A" and files A, C, B, the order is C, B, A.
            foreach (var aqResult in featureInfo.Item2.OrderBy(q => Array.IndexOf(boxValues, System.IO.Path.GetFileNameWithoutExtension(q.RawFile))).ToList())
            {
                var intensities = GARSANO.apQuant.Utils.Output.Encoding.Base64Decode(aqResult.Intensities);
                // Each time point is paired with the intensity at the same index, so the decoded
                // intensities must be at least as long as the times.
                var trace = GARSANO.apQuant.Utils.Output.Encoding.Base64Decode(aqResult.Times).Select((t, i) => new Tuple<double, double>(t, intensities[i])).ToList();

                // Next, RT information
                List<double> RTAccurate = new List<double>();
                List<double> RTFromMatching = new List<double>();
                string[] peptideIdsArray = aqResult.PeptideIds.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                if (peptideIdsArray.Any())
                {
                    foreach (var strpepID in peptideIdsArray)
                    {
                        // A non-numeric entry in PeptideIds throws here. The exception
                        // reaches the catch in OnButtonPressed and shows the error box, and no
                        // window opens.
                        int pepid = int.Parse(strpepID);
                        var psm = reader.Read<TargetPeptideSpectrumMatch>(new object[] { aqResult.WorkflowID, pepid });
                        // A match is used only if its spectrum file name contains this feature's
                        // raw file name. Matches from other files are skipped.
                        if (psm != null && psm.SpectrumFileName.Contains(aqResult.RawFile))
                        {                            
                            // Matches from nodes whose name contains "Spectral Cluster" go to the
                            // accurate list; all other matches go to the from-matching list.
                            if (!psm.IdentifyingNodeName.Contains("Spectral Cluster"))
                                RTFromMatching.Add(psm.RetentionTime);
                            else
                                RTAccurate.Add(psm.RetentionTime);
                        }
                    }
                }

                // Missing peak start, end or apex values are passed as NaN.
                view.AddSeries(trace, new List<double> { aqResult.PeakStart ?? double.NaN, aqResult.PeakEnd ?? double.NaN }, RTFromMatching, RTAccurate, aqResult.PeakApex ?? double.NaN, aqResult.RawFile);
            }
            // The dialog is modal, so this call returns only after the user closes the window.
            view.ShowDialog();
        }

        private void ShowCouldNotShowSpectrumError(string additionalMessage = "")
        {
            // An empty message gives the bare text; otherwise the detail is appended after a
            // colon.
            MessageBox.Show(additionalMessage == "" ? "Could not show spectrum." : string.Format("Could not show spectrum: {0}.", additionalMessage));
        }

        private void PART_LinkButton_OnClick(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            if (button != null)
            {
                // The button's Tag carries the cell contents. A sender that is not a Button is
                // ignored.
                OnButtonPressed(button.Tag);
            }
        }
    }
}
