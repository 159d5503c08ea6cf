// Stand-in of the host SDK (not the host's code): the study of a workflow run: its samples (each with its input
// files and factor values) and its factors (e.g. a grouping factor with its options).
using System;
using System.Collections.Generic;

namespace Thermo.Magellan.StudyManagement.DataObjects
{
    public partial class StudyDefinition
    {
        public List<Factor> Factors { get; } = new List<Factor>();
        public List<Sample> Samples { get; } = new List<Sample>();
    }

    public partial class Sample
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public List<FactorValue> FactorValues { get; } = new List<FactorValue>();
        public SampleFileSet FileSet { get; } = new SampleFileSet();
        public bool IsVirtual { get; set; }
        public bool IsMasterSample { get; set; }
    }

    public partial class SampleFileSet
    {
        public List<SampleFile> Files { get; } = new List<SampleFile>();
        public void AddFile(SampleFile file) => Files.Add(file);
    }

    public partial class SampleFile
    {
        public string FileName { get; set; }
    }

    public partial class Factor
    {
        public string Name { get; set; }
        public bool IsGroupingFactor { get; set; }
        public List<FactorOption> FactorOptions { get; } = new List<FactorOption>();
    }

    public partial class FactorOption
    {
        public string ValueString { get; set; }
        public override string ToString() => ValueString;
    }

    public partial class FactorValue
    {
        public FactorValue(Factor factor, FactorOption optionValue)
        {
            Factor = factor;
            OptionValue = optionValue;
        }
        public Factor Factor { get; }
        public FactorOption OptionValue { get; }
    }

    /// <summary>What a workflow run analyses: the study and the input files in the order of the run.</summary>
    public partial class AnalysisDefinition
    {
        public StudyDefinition StudyDefinition { get; set; } = new StudyDefinition();
        public List<SampleFileSet> InputSampleFiles { get; } = new List<SampleFileSet>();
    }
}
