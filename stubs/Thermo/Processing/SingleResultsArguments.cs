// Stand-in of the host SDK (not the host's code): results of one node passed on through another (e.g. a validator).
namespace Thermo.Magellan.BL.Processing.Interfaces
{
    public partial class SingleResultsArguments : ResultsArguments
    {
        public SingleResultsArguments(IProcessingNode resultsOriginNode, params string[] dataTypes) : base(dataTypes)
        {
            ResultsOriginNode = resultsOriginNode;
        }

        /// <summary>The node that created the results.</summary>
        public IProcessingNode ResultsOriginNode { get; }
    }
}
