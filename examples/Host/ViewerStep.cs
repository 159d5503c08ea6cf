using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using GARSANO.apQuant.Quantifier;
using GARSANO.apQuant.Quantifier.CustomValueEditors;
using GARSANO.apQuant.Utils.Forms;
using Thermo.Magellan.EntityDataFramework;

namespace GARSANO.Examples.Host
{
    /// <summary>
    /// Opens the Windows Forms viewers the way a click on a result-grid cell does, only when asked for on the
    /// command line: show-xic=&lt;quan result id&gt;, show-feature=&lt;feature id&gt;, show-decoy=&lt;decoy feature id&gt;,
    /// show-alignment=&lt;alignment id&gt;. The cell value is the link the quantifier wrote into the column whose
    /// grid-cell control is the editor's; it goes through the same classes the editor's click handler calls.
    /// screenshot=&lt;folder&gt; saves each view as PNG and closes it (else it stays open until closed).
    /// </summary>
    public static class ViewerStep
    {
        const string QuanResultEditor = "29A165CF-BF94-4D23-AFC8-472C7A9D2397";
        const string FeatureEditor = "2C84728A-4D52-49A3-9D57-61FBBCF39360";
        const string DecoyFeatureEditor = "2D1E1FB1-7593-494F-B9A8-2942EB3BCB59";
        const string AlignmentChartEditor = "C1A2C43D-0769-40B3-8E11-F41A66AD60BC";

        public static void Run(HostRun run)
        {
            var asked = new[] { "show-xic", "show-feature", "show-decoy", "show-alignment" }.Where(run.Overrides.ContainsKey).ToList();
            if (asked.Count == 0)
                return;
            var eds = run.ViewerEntityDataService ?? run.EntityDataService;
            if (eds == null)
            {
                run.Out.WriteLine("Viewers: no quantifier result to show.");
                return;
            }
            // What the grid's editors keep after PrepareEditorDataField: the open reports' stores by report GUID.
            var services = new Dictionary<string, IEntityDataService> { [eds.ReportFile.ReportGuid.ToString()] = eds };
            foreach (var key in asked)
            {
                var id = int.Parse(run.Overrides[key]);
                run.Out.WriteLine($"Viewers: {key}={id}");
                switch (key)
                {
                    case "show-xic":
                        ShowXic(run, services, Cell<aQQuanResult>(run, eds, id, QuanResultEditor, q => q.Id), key, id, (cell, e) => XicViewer_v2024_09.ShowFrom(cell, e));
                        break;
                    case "show-feature":
                        ShowXic(run, services, Cell<aQFeature>(run, eds, id, FeatureEditor, f => f.Id), key, id, (cell, e) => XicViewer_v2024_09_Single.ShowFrom(cell, e, false));
                        break;
                    case "show-decoy":
                        ShowXic(run, services, Cell<aQDecoyFeature>(run, eds, id, DecoyFeatureEditor, f => f.Id), key, id, (cell, e) => XicViewer_v2024_09_Single.ShowFrom(cell, e, true));
                        break;
                    case "show-alignment":
                        ShowAlignmentChart(run, eds, Cell<AqAlignment>(run, eds, id, AlignmentChartEditor, a => a.Id), key, id);
                        break;
                }
            }
        }

        /// <summary>The value of the item's cell in the column drawn by the given grid-cell control, or null.</summary>
        static string Cell<T>(HostRun run, IEntityDataService eds, int id, string editorGuid, Func<T, int> idOf) where T : class
        {
            var column = eds.ContainsEntity<T>() ? eds.GetProperties<T>().FirstOrDefault(p => string.Equals(p.GridDisplayOptions?.GridCellControlGuid, editorGuid, StringComparison.OrdinalIgnoreCase)) : null;
            var items = eds.ContainsEntity<T>() ? eds.CreateEntityItemReader().ReadAll<T>().ToList() : new List<T>();
            var item = items.FirstOrDefault(x => idOf(x) == id);
            if (item == null)
                run.Out.WriteLine($"  no {typeof(T).Name} with id {id}; ids: " + (items.Count == 0 ? "none" : string.Join(", ", items.Select(idOf))));
            else if (column == null)
                run.Out.WriteLine($"  no link column in {typeof(T).Name}");
            return column == null || item == null ? null : column.GetValue(item) as string;
        }

        /// <summary>What the XIC editors' click handlers do with the cell (the modes the example can show).</summary>
        static void ShowXic(HostRun run, Dictionary<string, IEntityDataService> services, string cell, string key, int id, Action<string, IEntityDataService> show)
        {
            if (cell == null)
                return;
            var (mode, eds) = XicViewerHelper.ParseForXicDisplay(services, cell);
            run.Out.WriteLine($"  cell \"{cell}\": value binding mode {mode}");
            if (mode != XicViewerValuePassingMode.v2024_09)
            {
                run.Out.WriteLine("  not shown: only the WPF editor handles this mode");
                return;
            }
            WhileShowing(run, key, id, () => show(cell, eds));
        }

        /// <summary>What ShowAlignmentChart does with the cell "guid|wf;id[;1]": reads the alignment and hands its chart JSON to AlignmentChartView.</summary>
        static void ShowAlignmentChart(HostRun run, IEntityDataService eds, string cell, string key, int id)
        {
            if (cell == null)
                return;
            run.Out.WriteLine($"  cell \"{cell}\"");
            var ids = cell.Split('|').Last().Split(';');
            var keys = ids.Take(2).Select(s => (object)Convert.ToInt32(s)).ToArray();
            var reader = eds.CreateEntityItemReader();
            AqAlignmentBase alignment = ids.Length > 2 && ids[2] == "1" ? (AqAlignmentBase)reader.Read<CSMAqAlignment>(keys) : reader.Read<AqAlignment>(keys);
            if (alignment == null)
            {
                run.Out.WriteLine("  no such alignment");
                return;
            }
            WhileShowing(run, key, id, () =>
            {
                var view = new AlignmentChartView();
                view.SetChart(alignment.HtmlString);
                view.ShowDialog();
            });
        }

        /// <summary>Runs the (modal) show action; with screenshot=&lt;folder&gt;, saves the shown window as PNG, notes what it drew and closes it.</summary>
        static void WhileShowing(HostRun run, string key, int id, Action show)
        {
            run.Overrides.TryGetValue("screenshot", out var folder);
            var before = Application.OpenForms.Cast<Form>().ToList();
            Timer timer = null;
            if (!string.IsNullOrEmpty(folder))
            {
                timer = new Timer { Interval = 400 };
                timer.Tick += (s, e) =>
                {
                    var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && !before.Contains(f));
                    if (form == null)
                        return;
                    timer.Stop();
                    // Whatever happens while saving, the window is closed, so the run goes on.
                    try
                    {
                        var shot = new ViewerShot { Key = key, Id = id, Title = form.Text, Charts = ChartsOf(form).ToList() };
                        Directory.CreateDirectory(folder);
                        shot.Png = Path.Combine(folder, $"{key}-{id}.png");
                        form.Refresh();
                        Application.DoEvents();
                        var bounds = form.RectangleToScreen(form.ClientRectangle);
                        using (var bitmap = new Bitmap(bounds.Width, bounds.Height))
                        {
                            using (var g = Graphics.FromImage(bitmap))
                                g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                            bitmap.Save(shot.Png, System.Drawing.Imaging.ImageFormat.Png);
                        }
                        run.ViewerShots.Add(shot);
                        run.Out.WriteLine($"  window \"{shot.Title}\" saved to {shot.Png}");
                        foreach (var chart in shot.Charts)
                            foreach (var area in chart.ChartAreas)
                                run.Out.WriteLine($"    area {area.Name}: " + string.Join(", ", chart.SeriesOf(area).Select(x => $"{x.Name} ({x.Points.Count} points)"))
                                    + $"; {area.AxisX.StripLines.Count} vertical lines");
                        foreach (var text in form.Controls.OfType<Control>().Where(c => c is Label || c is TextBox).Select(c => c.Text))
                            run.Out.WriteLine("    " + text);
                    }
                    catch (Exception ex)
                    {
                        run.Out.WriteLine("  screenshot failed: " + ex.Message);
                    }
                    finally
                    {
                        form.Close();
                    }
                };
                timer.Start();
            }
            try
            {
                show();
            }
            finally
            {
                timer?.Dispose();
            }
        }

        static IEnumerable<Chart> ChartsOf(Control control) =>
            control.Controls.OfType<Control>().SelectMany(c => c is Chart chart ? new[] { chart } : ChartsOf(c));
    }

    /// <summary>One view the viewer step showed: the window title, its charts and the saved PNG.</summary>
    public class ViewerShot
    {
        public string Key;
        public int Id;
        public string Title;
        public List<Chart> Charts;
        public string Png;
    }

    public partial class HostRun
    {
        /// <summary>The report whose result grid the viewers are opened from, when not the run's entity store.</summary>
        public IEntityDataService ViewerEntityDataService;

        /// <summary>The views the viewer step showed (with screenshot=).</summary>
        public List<ViewerShot> ViewerShots = new List<ViewerShot>();
    }
}
