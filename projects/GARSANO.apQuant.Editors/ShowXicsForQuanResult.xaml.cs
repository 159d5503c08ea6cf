/*
 * Renders a "Show XIC" button in a results grid cell and, when it is clicked, opens a chart of
 * extracted ion traces for the row. PrepareEditorDataField caches each report's entity data
 * service under its report GUID. The click handler asks XicViewerHelper.ParseForXicDisplay how the
 * button's Tag is encoded, then either hands it to XicViewer_v2024_09 or decodes it in
 * LegacyOnButtonPressed. The legacy path reads a quan result with its features, and MakeView draws
 * one trace per feature, marked with PSM and spectral cluster retention times. Most failures end
 * in a message box rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.BL.Data;
using Thermo.Discoverer.EntityDataFramework.Controls.GenericGridControl.CustomValueEditors;
using Infragistics.Windows.DataPresenter;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GARSANO.apQuant.Utils;
using GARSANO.apQuant.Utils.Forms;
using GARSANO.apQuant.Utils.Output;
using Thermo.PD.EntityDataFramework;

namespace GARSANO.apQuant.Quantifier.CustomValueEditors
{
	[ApplicationExtension("WPFGridControlExtension", "29A165CF-BF94-4D23-AFC8-472C7A9D2397", typeof(ICustomValueEditor))]
	public partial class ShowXicsForQuanResult : CustomValueEditor, ICustomValueEditor
	{
		#region Setup

		/// <summary>
		/// A service registered again with the same report GUID replaces the earlier entry.
		/// </summary>
		private Dictionary<string, IEntityDataService> m_entityDataService = new Dictionary<string, IEntityDataService>();

		/// <summary>
		/// Constructor.
		/// </summary>
		public ShowXicsForQuanResult()
		{
			InitializeComponent();

			// Apparently, setting the following to true causes the button not to display.
			IsToolTipEnabled = false;
		}

		/// <summary>
		/// Gets whether the editor should be used to display the value regardless of whether the cell is in edit mode.
		/// </summary>
		public bool Always 
		{ 
			get { return true; }
		}

		/// <summary>
		/// Gets the button's text.
		/// </summary>
		public string ButtonText
		{
			get { return "Show XIC"; }
		}

		/// <summary>
		/// Gets whether to enter the cell's edit mode when the editor is activated.
		/// </summary>
		public bool EnterEditMode 
		{ 
			get { return false; }
		}
		
		/// <summary>
		/// Assigns the editor's style to the given data field. Must be called after InitializeComponent.
		/// </summary>
		public void PrepareEditorDataField(Field dataField, CustomValueEditorOptions customValueEditorOptions = null)
		{
			PrepareEditorStyle<ShowXicsForQuanResult>(dataField);

			// Cache report file
			if (customValueEditorOptions != null)
			{
				// The key is the GUID's ToString form, so the GUID segment of a cell value must
				// match that text exactly to be found at the lookup below.
				m_entityDataService[customValueEditorOptions.EntityDataService.ReportFile.ReportGuid.ToString()] = customValueEditorOptions.EntityDataService;
			}
		}

		/// <summary>
		/// Returns false (inherited from base class).
		/// </summary>
		public override bool CanEditType(Type type)
		{
			return false;
		}

		/// <summary>
		/// Returns true (inherited from base class).
		/// </summary>
		public override bool CanRenderType(Type type)
		{
			return true;
		}
		#endregion
		
		#region Events and Callbacks

		/// <summary>
		/// Callback function that triggers opening of the AdHocTracesView window.
		/// </summary>
		/// <param name="cellContents"></param>
		public void LegacyOnButtonPressed(object cellContents)
		{
			if (m_entityDataService == null || !(cellContents is string))
			{
				ShowCouldNotShowSpectrumError("Unexpected data");
				return;
			}

			// For example, "abc|12;34;1" gives the segments "abc" and "12;34;1", while a bare
			// "12;34" gives one segment, and ids keeps the whole string.
			var segments = (cellContents as string).Split(new[] { '|' });
			// Old values: <ids> // New values: <report_guid>|<ids>
			if (segments.Length > 2)
			{
				ShowCouldNotShowSpectrumError("Unexpected data");
				return;
			}
			string reportGuid = null;
			string ids = (string)cellContents;
			if (segments.Length == 2)
			{
				reportGuid = segments[0];
				ids = segments[1];
			}

			var idArr = ids.Split(new[] { ';' });
			// Only two ids, optionally followed by a flag, are accepted, for example "12;34" or
			// "12;34;1".
			if (idArr.Count() < 2 || idArr.Count() > 3)
			{
				ShowCouldNotShowSpectrumError("Unexpected number of IDs");
				return;
			}
			object[] idParsed;
			var quantified = false;
			try
			{
				// Take(2) runs before Select, so the flag entry is never converted. A non-numeric
				// or out-of-range id such as "12;x" throws and lands in the catch below.
				idParsed = idArr.Take(2).Select(id => (object)Convert.ToInt32(id))
					.ToArray();
				// Only the literal "1" selects the CSM types; "12;34;0" or "12;34;true" read the
				// plain aQ types.
				quantified = (idArr.Count() > 2) && (idArr[2] == "1");
			}
			catch (Exception)
			{
				ShowCouldNotShowSpectrumError("Unable to decode id data");
				return;
			}

			// Without a GUID, the first service in the dictionary's enumeration is used. If no
			// service has been cached, First() throws, and the exception reaches the general catch
			// in PART_LinkButton_OnClick.
			IEntityDataService eds = m_entityDataService.Values.First();
			if (reportGuid != null && !m_entityDataService.TryGetValue(reportGuid, out eds))
			{
				ShowCouldNotShowSpectrumError("Report file GUID not found");
				return;
			}

			var reader = eds.CreateEntityItemReader();

			try
			{
				if (!quantified)
				{
					// The two parsed ids select the quan result, which is returned as a tuple
					// together with its list of features.
					var featureInfo = reader.ReadFlat<aQQuanResult, aQFeature>(idParsed);
					MakeView(eds, featureInfo, reader, idParsed);

				}
				else
				{
					var featureInfo = reader.ReadFlat<CSMAqQuanResult, CSMAqFeature>(idParsed);
					MakeView(eds, featureInfo, reader, idParsed);
				}
			}
			catch (Exception e)
			{
				ShowCouldNotShowSpectrumError("Could not find spectrum with id: " + String.Join(",", idArr) + " (" + e.GetType().Name + ": " + e.Message + ")");
			}
		}

		private void MakeView<Q, F>(IEntityDataService eds, Tuple<Q, IList<F>> featureInfo, EntityItemReader reader, object[] ids) where Q : aQQuanResultBase where F : aQFeatureBase
		{
			if (featureInfo == null)
			{
				ShowCouldNotShowSpectrumError("Unexpected number of Spectrum Infos for PSM");
				return;
			}

			// The stored box names are semicolon separated. If the key is absent, the array holds
			// a single empty string.
			string[] boxValues = (eds.CreateEntityItemReader().ReadAll<KeyValueEntity>().Where(x => x.Key == "ApQuantAreaBoxNames").FirstOrDefault()?.StringValue ?? "").Split(';');

			var view = new AdHocTracesView();
			// Features are ordered by the position of their raw file name among the box names.
			// Unlisted files get -1 and come first. For example, with boxes "B;A" and files A, B
			// and C, the order is C, B, A.
			foreach (F feature in featureInfo.Item2.OrderBy(q => { return Array.IndexOf(boxValues, Path.GetFileNameWithoutExtension(q.RawFile)); }))
			{
				var intensities = Encoding.Base64Decode(feature.Intensities);
				var peakList = Encoding.Base64Decode(feature.Times).Select((t, i) => new Tuple<double, double>(t, intensities[i])).ToList();
				var rtsPsm = new List<double>();
				var rtsCluster = new List<double>();
				// Empty entries are dropped, so a blank or trailing ";" adds no lookups. A
				// malformed id makes int.Parse throw into the catch around MakeView.
				var peptideIds = feature.PeptideIds.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
				if (peptideIds.Any())
				{
					foreach (string id in peptideIds)
					{
						var pid = int.Parse(id);
						var psm = reader.Read<TargetPeptideSpectrumMatch>(new object[] { feature.WorkflowID, pid });
						// A match is kept only if it comes from the same spectrum file as the
						// feature, so each trace is marked only with its own file's retention
						// times.
						if (psm != null && psm.SpectrumFileId == feature.SpectrumFileID)
						{
							if (psm.IdentifyingNodeName.Contains("Spectral Cluster"))
							{
								rtsCluster.Add(psm.RetentionTime);
							}
							else
							{
								rtsPsm.Add(psm.RetentionTime);
							}
						}
					}
				}
				// A missing peak start, end or apex becomes NaN.
				view.AddSeries(peakList, new List<double> { feature.PeakStart ?? double.NaN, feature.PeakEnd ?? double.NaN }, rtsPsm, rtsCluster, feature.PeakApex ?? double.NaN, feature.RawFile);
			}
			// The chart is sized only after every series has been added.
			view.AdjustChartSize();
			view.ShowDialog();
		}

		/// <summary>
		/// Helper function that shows a popup error message in the context of this control.
		/// </summary>
		private void ShowCouldNotShowSpectrumError(string additionalMessage="")
		{
			System.Windows.MessageBox.Show(additionalMessage == "" ? "Could not show spectrum." : $"Could not show spectrum: {additionalMessage}.");
		}
		#endregion

		private void PART_LinkButton_OnClick(object sender, RoutedEventArgs e)
		{
			try
			{
				var click = sender as Button;
				if (click != null)
				{
					var tag = click.Tag;
					var (valuePassingMode, eds) = XicViewerHelper.ParseForXicDisplay(m_entityDataService, tag);
					switch (valuePassingMode)
					{
						case XicViewerValuePassingMode.LegacyMulti:
							LegacyOnButtonPressed(tag);
							break;
						case XicViewerValuePassingMode.v2024_09:
							XicViewer_v2024_09.ShowFrom(tag, eds);
							break;
						default:
							ShowCouldNotShowSpectrumError("Can't show XIC: Unsupported value binding mode.");
							break;
					}
				}
			}
			catch (ObjectDisposedException ode)
			{
				// A disposed ReportFile is rethrown wrapped with a hint; any other disposed object
				// is rethrown unchanged. All other exceptions are shown in full in a message box.
				if (ode.ObjectName == "ReportFile")
				{
					throw new Exception("Tried to read from a disposed ReportFile. Most likely something is wrong with the code fetching the EntityDataService.", ode);
				}
				throw;
			} catch (Exception ex)
			{
				ShowCouldNotShowSpectrumError($"The unexpected happened: {ex}");
			}
		}
	}
}
