using System;
using System.Collections.Generic;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.BL.Data;
using Thermo.Discoverer.EntityDataFramework.Controls.GenericGridControl.CustomValueEditors;
using Infragistics.Windows.DataPresenter;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GARSANO.apQuant.Utils.Forms;
using Thermo.PD.EntityDataFramework;

namespace GARSANO.apQuant.Quantifier.CustomValueEditors
{
	[ApplicationExtension("WPFGridControlExtension", "C1A2C43D-0769-40B3-8E11-F41A66AD60BC", typeof(ICustomValueEditor))]
	public partial class ShowAlignmentChart : CustomValueEditor, ICustomValueEditor
	{
		#region Setup

		/// <summary>
		/// Keyed by report GUID as text, so several open reports can share one editor instance; a
		/// later PrepareEditorDataField for the same report overwrites its entry.
		/// </summary>
		private Dictionary<string, IEntityDataService> m_entityDataService = new();

		/// <summary>
		/// Constructor.
		/// </summary>
		public ShowAlignmentChart()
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
			get { return "Show Alignment Chart"; }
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
			PrepareEditorStyle<ShowAlignmentChart>(dataField);

			// Cache report file
			if (customValueEditorOptions != null)
			{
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
		/// Callback function for rendering the chart.
		/// </summary>
		/// <param name="cellContents"></param>
		public void OnButtonPressed(object cellContents)
		{
			if (m_entityDataService == null || m_entityDataService.Count == 0 || cellContents is not string)
			{
				ShowCouldNotShowSpectrumError("Unexpected data");
				return;
			}

			// "guid|ids" gives two segments and bare "ids" gives one; any further '|' is rejected
			// below.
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

			// Bare ids with no GUID fall back to the first cached service; the check above ensures
			// there is one.
			var eds = m_entityDataService.Values.First();
			// TryGetValue sets eds to null when the GUID is missing, so the early return is
			// required before eds is used.
			if (reportGuid != null && !m_entityDataService.TryGetValue(reportGuid, out eds))
			{
				ShowCouldNotShowSpectrumError("Unexpected data");
				return;
			}

			var idArr = ids.Split(new[] { ';' }); var quantified = false;
			// Expects "a;b" or "a;b;flag", for example "12;345;1"; only the first two parts are
			// keys and the third only selects the entity type.
			if (idArr.Count() < 2 || idArr.Count() > 3)
			{
				ShowCouldNotShowSpectrumError("Unexpected number of IDs");
				return;
			}
			object[] idParsed;
			try
			{
				// Every part goes through Convert.ToInt32 before Take(2) trims the result, so a
				// non-numeric flag also fails here; "12;345;x" reports a decode error.
				idParsed = idArr.Select(id => (object)Convert.ToInt32(id))
					.Take(2)
					.ToArray();
				// Only a literal "1" selects the quantified variant, so "12;345;0" reads
				// AqAlignment.
				quantified = (idArr.Count() > 2) && (idArr[2] == "1");
			}
			catch (Exception)
			{
				ShowCouldNotShowSpectrumError("Unable to decode id data");
				return;
			}
			var reader = eds.CreateEntityItemReader();

			if (!quantified)
			{
				// Read returns null when no row matches, and ShowView reports that case.
				var alignment = reader.Read<AqAlignment>(idParsed);
				ShowView(alignment);
			}
			else
			{
				var alignment = reader.Read<CSMAqAlignment>(idParsed);
				ShowView(alignment);
			}
		}

		private void ShowView<A>(A alignment) where A : AqAlignmentBase
		{
			if (alignment == null)
			{
				ShowCouldNotShowSpectrumError("Unexpected number of Spectrum Infos for PSM");
				return;
			}
			var view = new AlignmentChartView();
			view.SetChart(alignment.HtmlString);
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

		/// <summary>
		/// The cell value comes in through the button's Tag, so a button without a Tag or with a
		/// non-string Tag leads to "Unexpected data".
		/// </summary>
		private void PART_LinkButton_OnClick(object sender, RoutedEventArgs e)
		{
			var click = sender as Button;
			if (click != null)
			{
				OnButtonPressed(click.Tag);
			}
		}
	}
}
