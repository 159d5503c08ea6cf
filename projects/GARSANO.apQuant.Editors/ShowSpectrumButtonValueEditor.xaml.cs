using System;
using System.Collections.Generic;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.BL.Data;
using Thermo.Discoverer.EntityDataFramework.Controls.GenericGridControl.CustomValueEditors;
using Infragistics.Windows.DataPresenter;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GARSANO.apQuant.Utils.Output;

namespace GARSANO.apQuant.Quantifier.CustomValueEditors
{
	[ApplicationExtension("WPFGridControlExtension", "2C84728A-4D52-49A3-9D57-61FBBCF39360", typeof(ICustomValueEditor))]
	public partial class ShowSpectrumButtonValueEditor : CustomValueEditor, ICustomValueEditor
	{
		#region Setup

		private Dictionary<string, IEntityDataService> m_entityDataService = new();

		/// <summary>
		/// Constructor.
		/// </summary>
		public ShowSpectrumButtonValueEditor()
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
			PrepareEditorStyle<ShowSpectrumButtonValueEditor>(dataField);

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
		/// Callback function that triggers opening of the AdHocSpectrumView window.
		/// </summary>
		/// <param name="cellContents"></param>
		public void LegacyOnButtonPressed(object cellContents)
		{
			if (m_entityDataService == null || cellContents is not string)
			{
				ShowCouldNotShowSpectrumError("Unexpected data");
				return;
			}

			var segments = (cellContents as string).Split(new[] { '|' });
			// Old values: <ids> // New values: <report_guid>|<ids>
			if (segments.Length > 2)
			{
				ShowCouldNotShowSpectrumError("Unexpected data");
				return;
			}
			string reportGuid = null;
			string ids = (string) cellContents;
			if (segments.Length == 2)
			{
				reportGuid = segments[0];
				ids = segments[1];
			}

			// Bare ids with no GUID fall back to the first cached service; with an empty
			// dictionary First throws, and PART_LinkButton_OnClick shows that as a general error.
			IEntityDataService eds = m_entityDataService.First().Value;
			if (reportGuid != null && !m_entityDataService.TryGetValue(reportGuid, out eds))
			{
				ShowCouldNotShowSpectrumError("Unexpected data");
				return;
			}
			EntityItemReader reader = eds.CreateEntityItemReader();

			var idArr1 = ids.Split(new[] { ';' });
			// A string with no ';' is taken to be an inline feature separated by newlines: start,
			// end, apex, then Base64 times and Base64 intensities.
			if (idArr1.Length == 1)
			{
				var inMemoryIds = ids.Split(new[] { '\n' });
				if (inMemoryIds.Length != 5)
				{
					ShowCouldNotShowSpectrumError("Unexpected number of IDs");
					return;
				}
				// Times and intensities are paired by index, so an intensity array shorter than
				// the times array throws IndexOutOfRangeException.
				var intensities = Encoding.Base64Decode(inMemoryIds[4]);
				var peakList = Encoding.Base64Decode(inMemoryIds[3]).Select((t, i) => new Tuple<double, double>(t, intensities[i])).ToList();

				var view = new AdHocSpectrumView
				{
					PeakList = peakList,
					Psms = new List<double> { double.Parse(inMemoryIds[0]), double.Parse(inMemoryIds[1]) },
					Apex = double.Parse(inMemoryIds[2])
				};
				view.ShowDialog();
				return;
			}

			// Expects "a;b" or "a;b;flag"; only "1" in the third position selects CSMAqFeature.
			if (idArr1.Length < 2 || idArr1.Length > 3)
			{
				ShowCouldNotShowSpectrumError("Unexpected number of IDs");
				return;
			}

			var idArr = ids.Split(new[] { ';' });
			var quantified = false;
			object[] idParsed;
			try
			{
				// The flag part also goes through Convert.ToInt32 before Take(2), so a non-numeric
				// flag is reported as a decode error.
				idParsed = idArr.Select(id => (object)Convert.ToInt32(id))
					.Take(2)
					.ToArray();
				quantified = (idArr.Length > 2) && (idArr[2] == "1");
			}
			catch (Exception)
			{
				ShowCouldNotShowSpectrumError("Unable to decode id data");
				return;
			}
			

			if (!quantified)
			{
				var featureInfo = reader.Read<aQFeature>(idParsed);
				ShowView(featureInfo);

			}
			else
			{
				var featureInfo = reader.Read<CSMAqFeature>(idParsed);
				ShowView(featureInfo);
			}
		}

		private void ShowView<F>(F featureInfo) where F : aQFeatureBase
		{
			if (featureInfo == null)
			{
				ShowCouldNotShowSpectrumError("Unexpected number of Spectrum Infos for PSM");
				return;
			}
			var intensities = Encoding.Base64Decode(featureInfo.Intensities);
			// Times become the x values and intensities the y values at the same index, so both
			// arrays need the same length.
			var peakList = Encoding.Base64Decode(featureInfo.Times)
				.Select((t, i) => new Tuple<double, double>(t, intensities[i]))
				.ToList();
			var view = new AdHocSpectrumView
			{
				PeakList = peakList,
				Psms = new List<double> { featureInfo.PeakStart ?? double.NaN, featureInfo.PeakEnd ?? double.NaN },
				Apex = featureInfo.PeakApex ?? double.NaN
			};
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
					// The helper picks the format from the tag and also resolves the data service
					// used by the newer path.
					var (valuePassingMode, eds) = XicViewerHelper.ParseForXicDisplay(m_entityDataService, tag);
					switch (valuePassingMode)
					{
						case XicViewerValuePassingMode.LegacySingle:
							LegacyOnButtonPressed(tag);
							break;
						case XicViewerValuePassingMode.v2024_09:
							// The final false sets the single-feature viewer apart from the
							// multi-feature one in ShowXicsForQuanResult.
							XicViewer_v2024_09_Single.ShowFrom(tag, eds, false);
							break;
						default:
							ShowCouldNotShowSpectrumError("Can't show XIC: Unsupported value binding mode.");
							break;
					}
				}
			}
			catch (ObjectDisposedException ode)
			{
				// A disposed report file is wrapped with context and rethrown instead of shown in
				// a message box; any other ObjectDisposedException is rethrown as is.
				if (ode.ObjectName == "ReportFile")
				{
					throw new Exception("Tried to read from a disposed ReportFile. Most likely something is wrong with the code fetching the EntityDataService.", ode);
				}
				throw;
			} catch (Exception ex)
			{
				// Shows the whole exception text, stack trace included.
				ShowCouldNotShowSpectrumError($"The unexpected happened: {ex}");
			}
		}
	}
}
