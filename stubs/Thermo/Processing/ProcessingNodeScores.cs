// Stand-in of the host SDK (not the host's code): the scores a node declares ([Score] fields) and their registration.
using System;

namespace Thermo.Magellan.BL.Processing
{
    public partial class ProcessingNodeScores
    {
        public enum ScoreCategoryType { HigherIsBetter, LowerIsBetter, SequenceScore }

        /// <summary>One registered score of a node; ScoreID is the key under which matches store its value.</summary>
        public partial class ProcessingNodeScoreInfoBase
        {
            public int ScoreID { get; set; }
            public string Name { get; set; }
            public string DisplayName { get; set; }
            public string Description { get; set; }
            public Guid Guid { get; set; }
            public string DataType { get; set; }
            public bool IsMainScore { get; set; }
            public ScoreCategoryType Category { get; set; }
            public string FormatString { get; set; }
        }
    }

    /// <summary>Type of a node's [Score] field.</summary>
    public partial class Score
    {
        public string Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public partial class ScoreAttribute : Attribute
    {
        public ScoreAttribute(string dataType, bool isMainScore, ProcessingNodeScores.ScoreCategoryType category)
        {
            DataType = dataType; IsMainScore = isMainScore; Category = category;
        }
        public string DataType { get; }
        public bool IsMainScore { get; }
        public ProcessingNodeScores.ScoreCategoryType Category { get; }
        public string DisplayName { get; set; }
        public string Guid { get; set; }
        public string Description { get; set; }
        public string FormatString { get; set; }
    }
}

namespace Thermo.Magellan.Processing.Workflows
{
    /// <summary>A registered score as the workflow lists it for a node.</summary>
    public partial class ProcessingNodeScoreInfo : Thermo.Magellan.BL.Processing.ProcessingNodeScores.ProcessingNodeScoreInfoBase
    {
    }
}
