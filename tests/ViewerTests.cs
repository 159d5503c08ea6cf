using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GARSANO.apQuant.Quantifier;
using GARSANO.apQuant.Quantifier.CustomValueEditors;
using GARSANO.apQuant.Utils.Forms;
using GARSANO.aqQuant.Utils.Xic;
using GARSANO.Examples.Host;
using Thermo.Magellan.EntityDataFramework;
using Thermo.PD.EntityDataFramework;
using Xunit;

namespace GARSANO.Tests
{
    /// <summary>The example run (examples/data) through the workflow steps before the viewers, once for the viewer tests.</summary>
    public class ViewerExampleRun
    {
        public readonly HostRun Run = HostRun.FromArguments(new string[0]);

        public ViewerExampleRun()
        {
            Run.Out = new StringWriter();
            foreach (var step in Program.Steps.Where(s => s != ViewerStep.Run))
                step(Run);
        }
    }

    /// <summary>
    /// The viewers, opened by the example host's viewer step as a grid-cell click opens them: on the example run's
    /// result, and on an entity store filled the way the quantifier fills it (version key, raw file order, quan
    /// result with its features, link cells in the editors' columns, PSMs, an alignment).
    /// </summary>
    public class ViewerTests : IDisposable, IClassFixture<ViewerExampleRun>
    {
        const int Wf = 1;
        readonly List<string> _folders = new List<string>();
        readonly IEntityDataService _example;

        public ViewerTests(ViewerExampleRun example) => _example = example.Run.ViewerEntityDataService;

        public void Dispose() => _folders.ForEach(f => Directory.Delete(f, true));

        /// <summary>The retention times of the feature's PSMs in its own raw file.</summary>
        List<double> PsmTimes(aQFeatureBase feature) => feature.PeptideIds.Split(';')
            .Select(id => _example.CreateEntityItemReader().Read<TargetPeptideSpectrumMatch>(new object[] { feature.WorkflowID, int.Parse(id) }))
            .Where(p => p != null && p.SpectrumFileId == feature.SpectrumFileID).Select(p => p.RetentionTime).ToList();

        /// <summary>Three features (raw files B_run, A_run, C_run), Gaussian traces with apex 31.2 + 0.05·i.</summary>
        static MemoryEntityDataService Store(bool withVersionKey = true)
        {
            var eds = new MemoryEntityDataService();
            eds.RegisterEntity<KeyValueEntity>(1);
            var keys = new List<KeyValueEntity> { new KeyValueEntity { WorkflowID = Wf, ID = 1, Key = "ApQuantAreaBoxNames", StringValue = "B_run;A_run;C_run" } };
            if (withVersionKey)
                keys.Add(new KeyValueEntity { WorkflowID = Wf, ID = 2, Key = GlobalConfig.apQuantXicStorageVersionKey, StringValue = GlobalConfig.apQuantXicStorageVersion_2024_09 });
            eds.InsertItems(keys);

            eds.RegisterEntity<TargetPeptideSpectrumMatch>(1);
            eds.RegisterEntity<aQFeature>(1);
            eds.RegisterEntity<aQDecoyFeature>(1);
            eds.RegisterEntity<aQQuanResult>(1);
            eds.RegisterEntity<AqAlignment>(1);
            eds.RegisterEntityConnection<aQQuanResult, aQFeature>(1);
            var features = new List<aQFeature>();
            var psms = new List<TargetPeptideSpectrumMatch>();
            var raws = new[] { "A_run", "B_run", "C_run" };
            for (int i = 0; i < 3; i++)
            {
                double apex = 31.2 + 0.05 * i;
                var times = Enumerable.Range(0, 120).Select(k => (float)(30.0 + 0.02 * k)).ToList();
                var intensities = times.Select(t => (float)(5e5 * (i + 1) * Math.Exp(-Math.Pow(t - apex, 2) / 0.01))).ToList();
                psms.Add(new TargetPeptideSpectrumMatch { WorkflowID = Wf, PeptideID = 100 + 2 * i, RetentionTime = apex + 0.03, SpectrumFileId = i + 1, IdentifyingNodeName = "Search" });
                psms.Add(new TargetPeptideSpectrumMatch { WorkflowID = Wf, PeptideID = 101 + 2 * i, RetentionTime = apex - 0.08, SpectrumFileId = i + 1, IdentifyingNodeName = "Spectral Cluster" });
                features.Add(new aQFeature
                {
                    WorkflowID = Wf, Id = i + 1, RawFile = raws[i] + ".raw", SpectrumFileID = i + 1, PeptideIds = $"{100 + 2 * i};{101 + 2 * i}",
                    PeakStart = apex - 0.25, PeakEnd = apex + 0.25, PeakApex = apex,
                    Times_Compressed_v2024_09 = XicCompressor.CompressTimeToBytes(times),
                    Intensities_Compressed_v2024_09 = XicCompressor.CompressIntensityToBytes(intensities),
                });
            }
            eds.InsertItems(psms);
            eds.InsertItems(features);
            var quanResult = new aQQuanResult { WorkflowID = Wf, Id = 7, PeptideIds = "100;101;102;103;104;105" };
            eds.InsertItems(new[] { quanResult });
            var connection = new EntityConnectionItemList<aQQuanResult, aQFeature>(quanResult);
            foreach (var f in features)
                connection.AddConnection(f);
            eds.ConnectItems(new[] { connection });
            eds.InsertItems(new[] { new aQDecoyFeature
            {
                WorkflowID = Wf, Id = 3, RawFile = "A_run.raw", SpectrumFileID = 1, PeptideIds = "100", PeakStart = 31.0, PeakEnd = 31.4, PeakApex = 31.2,
                Times_Compressed_v2024_09 = features[0].Times_Compressed_v2024_09, Intensities_Compressed_v2024_09 = features[0].Intensities_Compressed_v2024_09,
            } });
            var fit = Enumerable.Range(0, 20).Select(k => Tuple.Create(20.0 + k, 20.5 + 1.01 * k)).ToList();
            eds.InsertItems(new[] { new AqAlignment
            {
                WorkflowID = Wf, Id = 5,
                HtmlString = GARSANO.apQuant.Utils.Output.PlotTools.PlotToStringChart(fit.Select(p => Tuple.Create(p.Item1, p.Item2 + (p.Item1 % 2 - 0.5))).ToList(), fit, "A_run", "B_run"),
            } });
            // The link cells, as AqQuantifierNode.AddButtons writes them.
            Links<aQFeature>(eds, "2C84728A-4D52-49A3-9D57-61FBBCF39360", f => f.WorkflowID, f => f.Id);
            Links<aQDecoyFeature>(eds, "2D1E1FB1-7593-494F-B9A8-2942EB3BCB59", f => f.WorkflowID, f => f.Id);
            Links<aQQuanResult>(eds, "29A165CF-BF94-4D23-AFC8-472C7A9D2397", f => f.WorkflowID, f => f.Id);
            Links<AqAlignment>(eds, "C1A2C43D-0769-40B3-8E11-F41A66AD60BC", f => f.WorkflowID, f => f.Id);
            return eds;
        }

        static void Links<T>(IEntityDataService eds, string editor, Func<T, int> wf, Func<T, int> id) where T : class
        {
            var column = PropertyAccessorFactory.CreateDynamicPropertyAccessor<T, string>(new PropertyDescription { DisplayName = "Show Spectrum" }, null);
            column.GridDisplayOptions.GridCellControlGuid = editor;
            eds.RegisterProperties(1, column);
            var values = new EntityPropertyValues<T>(eds, column);
            foreach (var item in eds.CreateEntityItemReader().ReadAll<T>())
                values.Add(item, eds.ReportFile.ReportGuid + "|" + wf(item) + ";" + id(item));
            eds.UpdateItems(values);
        }

        ViewerShot Show(IEntityDataService eds, string key, int id)
        {
            var folder = Path.Combine(Path.GetTempPath(), "viewer-tests-" + Guid.NewGuid().ToString("N"));
            _folders.Add(folder);
            var run = HostRun.FromArguments(new[] { key + "=" + id, "screenshot=" + folder });
            run.Out = new StringWriter();
            run.ViewerEntityDataService = eds;
            ViewerStep.Run(run);
            Assert.True(run.ViewerShots.Count == 1, run.Out.ToString());
            Assert.True(File.Exists(run.ViewerShots[0].Png));
            return run.ViewerShots[0];
        }

        static bool Shows(string png, Color color)
        {
            using (var bitmap = new Bitmap(png))
                for (int x = 0; x < bitmap.Width; x += 1)
                    for (int y = 0; y < bitmap.Height; y += 2)
                        if (bitmap.GetPixel(x, y).ToArgb() == color.ToArgb())
                            return true;
            return false;
        }

        [Fact]
        public void QuanResultXics_OneAreaPerRawFileWithTraceBordersApexAndPsms()
        {
            var reader = _example.CreateEntityItemReader();
            var quanResult = reader.ReadAll<aQQuanResult>().First(q => q.Sequence == "LVNELTEFAK");
            var features = reader.ReadFlat<aQQuanResult, aQFeature>(new object[] { quanResult.WorkflowID, quanResult.Id }).Item2;
            var shot = Show(_example, "show-xic", quanResult.Id);
            Assert.Equal("Multi XIC Viewer V2", shot.Title);
            var chart = shot.Charts.Single();
            Assert.Equal(new[] { "run1.mgf", "run2.mgf" }, chart.ChartAreas.Select(a => a.Name));
            foreach (var feature in features)
            {
                var area = chart.ChartAreas[feature.RawFile];
                var series = chart.SeriesOf(area).ToList();
                Assert.Equal(new[] { feature.RawFile, feature.RawFile + "smooth" }, series.Select(x => x.Name));
                Assert.Equal(XicCompressor.DecompressTime(feature.Times_Compressed_v2024_09).Count, series[0].Points.Count);
                Assert.NotEmpty(series[1].Points);
                // Peak borders (coral) each with the apex line (blue), then the PSM lines (firebrick).
                var expected = new[] { ("Coral", feature.PeakStart.Value), ("DodgerBlue", feature.PeakApex.Value), ("Coral", feature.PeakEnd.Value), ("DodgerBlue", feature.PeakApex.Value) }
                    .Concat(PsmTimes(feature).Select(t => ("Firebrick", t)));
                Assert.Equal(expected, area.AxisX.StripLines.Select(l => (l.BorderColor.Name, l.IntervalOffset)));
            }
            // One shared x scale, whole minutes around all traces.
            Assert.Single(chart.ChartAreas.Select(a => (a.AxisX.Minimum, a.AxisX.Maximum)).Distinct());
            Assert.True(Shows(shot.Png, Color.Firebrick) && Shows(shot.Png, Color.Coral));
        }

        [Fact]
        public void FeatureXic_TraceWithPsmAndApexLines()
        {
            var feature = _example.CreateEntityItemReader().ReadAll<aQFeature>().First(f => f.IdentifiedBy == "MS/MS");
            var shot = Show(_example, "show-feature", feature.Id);
            var chart = shot.Charts.Single();
            var area = chart.ChartAreas.Single();
            Assert.Equal(XicCompressor.DecompressTime(feature.Times_Compressed_v2024_09).Count, chart.SeriesOf(area).Single().Points.Count);
            // v2024_09: the PSMs of the feature's own raw file, then the apex.
            var expected = PsmTimes(feature).Select(t => ("Firebrick", t)).Concat(new[] { ("DodgerBlue", feature.PeakApex.Value) });
            Assert.Equal(expected, area.AxisX.StripLines.Select(l => (l.BorderColor.Name, l.IntervalOffset)));
            Assert.True(Shows(shot.Png, Color.DodgerBlue));
        }

        [Fact]
        public void DecoyFeatureXic_ReadFromTheDecoyTable()
        {
            var shot = Show(Store(), "show-decoy", 3);
            var area = shot.Charts.Single().ChartAreas.Single();
            Assert.Equal(new[] { 31.23, 31.2 }, area.AxisX.StripLines.Select(s => Math.Round(s.IntervalOffset, 2)));
        }

        [Fact]
        public void AlignmentChart_PointsAndFittedLine()
        {
            var shot = Show(Store(), "show-alignment", 5);
            var chart = shot.Charts.Single();
            var area = chart.ChartAreas.Single();
            Assert.Equal(("A_run", "B_run"), (area.AxisX.Title, area.AxisY.Title));
            Assert.Equal(new[] { ("DataPoints", 20), ("LinePoints", 20) }, chart.Series.Select(s => (s.Name, s.Points.Count)));
            Assert.True(Shows(shot.Png, Color.Firebrick) && Shows(shot.Png, Color.SteelBlue));
        }

        [Fact]
        public void AlignmentView_ShowsTheEmbeddedImage()
        {
            string png;
            using (var bitmap = new Bitmap(4, 3))
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                png = Convert.ToBase64String(stream.ToArray());
            }
            using (var view = new AlignmentView())
            {
                view.setHtmlString("<html><img src=\"data: image/png; base64," + png + "\"></html>");
                Assert.Equal(new Size(4, 3), view.Controls.OfType<PictureBox>().Single().Image.Size);
                view.setHtmlString("{\"DataPoints\":[]}");
                Assert.Equal("{\"DataPoints\":[]}", view.Controls.OfType<TextBox>().Single().Text);
            }
        }

        [Fact]
        public void ValueBindingModes()
        {
            var eds = Store();
            var guid = eds.ReportFile.ReportGuid.ToString();
            var services = new Dictionary<string, IEntityDataService> { [guid] = eds };
            // The stored version key decides first, whatever the cell looks like.
            Assert.Equal((XicViewerValuePassingMode.v2024_09, (IEntityDataService)eds), XicViewerHelper.ParseForXicDisplay(services, guid + "|1;7"));

            var legacy = Store(withVersionKey: false);
            var legacyGuid = legacy.ReportFile.ReportGuid.ToString();
            var legacyServices = new Dictionary<string, IEntityDataService> { [legacyGuid] = legacy };
            Assert.Equal(XicViewerValuePassingMode.LegacyMulti, XicViewerHelper.ParseForXicDisplay(legacyServices, legacyGuid + "|1;7").Item1);
            Assert.Equal(XicViewerValuePassingMode.LegacySingle, XicViewerHelper.ParseForXicDisplay(legacyServices, legacyGuid + "|31.0\n31.4\n31.2\nAAAA\nBBBB").Item1);
            Assert.Equal((XicViewerValuePassingMode.Unknown, (IEntityDataService)legacy), XicViewerHelper.ParseForXicDisplay(legacyServices, legacyGuid + "|x"));

            // No report GUID at the start, or not a string: Unknown without a store; a GUID of no open report throws.
            Assert.Equal((XicViewerValuePassingMode.Unknown, (IEntityDataService)null), XicViewerHelper.ParseForXicDisplay(services, "1;7"));
            Assert.Equal((XicViewerValuePassingMode.Unknown, (IEntityDataService)null), XicViewerHelper.ParseForXicDisplay(services, 7));
            Assert.Throws<Exception>(() => XicViewerHelper.ParseForXicDisplay(services, Guid.NewGuid() + "|1;7"));
        }
    }
}
