/*
 * Drives the example host's viewer step against the shared example run's result store, then checks
 * the charts it builds and their PNG screenshots. Each Show call creates a temp screenshot folder,
 * runs the step with a "key=id" argument and expects exactly one shot; Dispose deletes every
 * folder recorded. Expected values come from the same store: features, decompressed time counts,
 * PSM retention times and the alignment's JSON chart model. ValueBindingModes instead calls
 * XicViewerHelper.ParseForXicDisplay directly, with stores keyed by report GUID.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using GARSANO.apQuant.Quantifier;
using GARSANO.apQuant.Quantifier.CustomValueEditors;
using GARSANO.aqQuant.Utils.Xic;
using GARSANO.Examples.Host;
using Thermo.Magellan.EntityDataFramework;
using Thermo.PD.EntityDataFramework;
using Xunit;

namespace GARSANO.Tests
{
    /// <summary>
    /// The viewers, opened by the example host's viewer step as a grid-cell click opens them, on the example run's
    /// result; the value-binding modes of XicViewerHelper.
    /// </summary>
    [Collection(ExampleWorkflowRunCollection.Name)]
    public class ViewerTests : IDisposable
    {
        /// <summary>
        /// Screenshot folders made by Show, all deleted in Dispose.
        /// </summary>
        readonly List<string> _folders = new List<string>();
        readonly IEntityDataService _example;

        /// <summary>
        /// The collection fixture shares one example run across these tests, and only its viewer
        /// store is kept.
        /// </summary>
        public ViewerTests(ExampleWorkflowRun example) => _example = example.Run.ViewerEntityDataService;

        public void Dispose() => _folders.ForEach(f => Directory.Delete(f, true));

        /// <summary>The retention times of a feature's PSMs in its own raw file.</summary>
        List<double> PsmTimes(string peptideIds, int workflowId, int spectrumFileId) => peptideIds.Split(';')
            .Select(id => _example.CreateEntityItemReader().Read<TargetPeptideSpectrumMatch>(new object[] { workflowId, int.Parse(id) }))
            .Where(p => p != null && p.SpectrumFileId == spectrumFileId).Select(p => p.RetentionTime).ToList();

        /// <summary>
        /// Uses the feature's own workflow and spectrum file, so PSMs from other raw files are
        /// dropped.
        /// </summary>
        List<double> PsmTimes(aQFeatureBase f) => PsmTimes(f.PeptideIds, f.WorkflowID, f.SpectrumFileID);

        ViewerShot Show(IEntityDataService eds, string key, int id)
        {
            var folder = Path.Combine(Path.GetTempPath(), "viewer-tests-" + Guid.NewGuid().ToString("N"));
            _folders.Add(folder);
            // The key selects the viewer and the id its entity, and the screenshot argument names
            // the folder for the PNG.
            var run = HostRun.FromArguments(new[] { key + "=" + id, "screenshot=" + folder });
            run.Out = new StringWriter();
            // The step reads its entities from the store passed in here.
            run.ViewerEntityDataService = eds;
            ViewerStep.Run(run);
            // On failure the message shows the step's captured output.
            Assert.True(run.ViewerShots.Count == 1, run.Out.ToString());
            Assert.True(File.Exists(run.ViewerShots[0].Png));
            return run.ViewerShots[0];
        }

        /// <summary>
        /// Scans every column and every second row for an exact ARGB match, returning true at the
        /// first hit.
        /// </summary>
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
            // Reads the quan result's features through the flat reader keyed by workflow and id;
            // Item2 holds the features.
            var features = reader.ReadFlat<aQQuanResult, aQFeature>(new object[] { quanResult.WorkflowID, quanResult.Id }).Item2;
            var shot = Show(_example, "show-xic", quanResult.Id);
            Assert.Equal("Multi XIC Viewer V2", shot.Title);
            var chart = shot.Charts.Single();
            // One chart area per raw file, named after the file.
            Assert.Equal(new[] { "run1.mgf", "run2.mgf" }, chart.ChartAreas.Select(a => a.Name));
            foreach (var feature in features)
            {
                var area = chart.ChartAreas[feature.RawFile];
                var series = chart.SeriesOf(area).ToList();
                // Each area holds the raw trace and a smoothed trace named with the "smooth"
                // suffix.
                Assert.Equal(new[] { feature.RawFile, feature.RawFile + "smooth" }, series.Select(x => x.Name));
                // The raw trace has one point per decompressed time.
                Assert.Equal(XicCompressor.DecompressTime(feature.Times_Compressed_v2024_09).Count, series[0].Points.Count);
                Assert.NotEmpty(series[1].Points);
                // Peak borders (coral) each with the apex line (blue), then the PSM lines (firebrick).
                var expected = new[] { ("Coral", feature.PeakStart.Value), ("DodgerBlue", feature.PeakApex.Value), ("Coral", feature.PeakEnd.Value), ("DodgerBlue", feature.PeakApex.Value) }
                    .Concat(PsmTimes(feature).Select(t => ("Firebrick", t)));
                Assert.Equal(expected, area.AxisX.StripLines.Select(l => (l.BorderColor.Name, l.IntervalOffset)));
            }
            // One shared x scale, whole minutes around all traces.
            Assert.Single(chart.ChartAreas.Select(a => (a.AxisX.Minimum, a.AxisX.Maximum)).Distinct());
            // Checks that the rendered PNG actually shows PSM and border colours, not just the
            // chart model.
            Assert.True(Shows(shot.Png, Color.Firebrick) && Shows(shot.Png, Color.Coral));
        }

        [Fact]
        public void FeatureXic_TraceWithPsmAndApexLines()
        {
            // A feature identified by MS/MS, so it has PSM lines to draw.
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
            // Only strip-line offsets are compared for the decoy, not their colours.
            var decoy = _example.CreateEntityItemReader().ReadAll<aQDecoyFeature>().Last();
            var shot = Show(_example, "show-decoy", decoy.Id);
            var chart = shot.Charts.Single();
            var area = chart.ChartAreas.Single();
            Assert.Equal(XicCompressor.DecompressTime(decoy.Times_Compressed_v2024_09).Count, chart.SeriesOf(area).Single().Points.Count);
            Assert.Equal(PsmTimes(decoy.PeptideIds, decoy.WorkflowID, decoy.SpectrumFileID).Concat(new[] { decoy.PeakApex }), area.AxisX.StripLines.Select(l => l.IntervalOffset));
        }

        [Fact]
        public void AlignmentChart_PointsAndFittedLine()
        {
            var alignment = _example.CreateEntityItemReader().ReadAll<AqAlignment>().First();
            // The alignment's HtmlString holds the chart model as JSON, which gives the expected
            // titles and points.
            var model = Newtonsoft.Json.JsonConvert.DeserializeObject<GARSANO.aqQuant.Utils.Models.ChartModel>(alignment.HtmlString);
            var shot = Show(_example, "show-alignment", alignment.Id);
            var chart = shot.Charts.Single();
            var area = chart.ChartAreas.Single();
            Assert.Equal((model.TitleX, model.TitleY), (area.AxisX.Title, area.AxisY.Title));
            // Exactly two series, data points then fitted line, with point counts equal to the
            // model's.
            Assert.Equal(new[] { ("DataPoints", model.DataPoints.Count), ("LinePoints", model.LinePoints.Count) }, chart.Series.Select(x => (x.Name, x.Points.Count)));
            Assert.Equal(model.LinePoints.Select(p => (p.X, p.Y)), chart.Series["LinePoints"].Points.Select(p => (p.XValue, p.YValues[0])));
            Assert.True(Shows(shot.Png, Color.Firebrick) && Shows(shot.Png, Color.SteelBlue));
        }

        [Fact]
        public void ValueBindingModes()
        {
            // The cell value has the form "report GUID|payload", and services maps that GUID to
            // its store.
            var guid = _example.ReportFile.ReportGuid.ToString();
            var services = new Dictionary<string, IEntityDataService> { [guid] = _example };
            // The version key the quantifier stores decides first, whatever the cell looks like.
            Assert.Equal((XicViewerValuePassingMode.v2024_09, _example), XicViewerHelper.ParseForXicDisplay(services, guid + "|1;7"));

            // A report without the key: the cell's form decides.
            var legacy = new MemoryEntityDataService();
            // A store that has the key-value table but not the version key.
            legacy.RegisterEntity<KeyValueEntity>(1);
            var legacyGuid = legacy.ReportFile.ReportGuid.ToString();
            var legacyServices = new Dictionary<string, IEntityDataService> { [legacyGuid] = legacy };
            // Semicolon-separated IDs read as LegacyMulti, newline-separated times and text as
            // LegacySingle; anything else gives Unknown but still returns the store.
            Assert.Equal(XicViewerValuePassingMode.LegacyMulti, XicViewerHelper.ParseForXicDisplay(legacyServices, legacyGuid + "|1;7").Item1);
            Assert.Equal(XicViewerValuePassingMode.LegacySingle, XicViewerHelper.ParseForXicDisplay(legacyServices, legacyGuid + "|31.0\n31.4\n31.2\nAAAA\nBBBB").Item1);
            Assert.Equal((XicViewerValuePassingMode.Unknown, (IEntityDataService)legacy), XicViewerHelper.ParseForXicDisplay(legacyServices, legacyGuid + "|x"));

            // No report GUID at the start, or not a string: Unknown without a store; a GUID of no open report throws.
            Assert.Equal((XicViewerValuePassingMode.Unknown, (IEntityDataService)null), XicViewerHelper.ParseForXicDisplay(services, "1;7"));
            // A non-string value gives Unknown with no store.
            Assert.Equal((XicViewerValuePassingMode.Unknown, (IEntityDataService)null), XicViewerHelper.ParseForXicDisplay(services, 7));
            // Assert.Throws needs the exact type, so the helper must throw Exception itself, not a
            // subclass.
            Assert.Throws<Exception>(() => XicViewerHelper.ParseForXicDisplay(services, Guid.NewGuid() + "|1;7"));
        }
    }
}
