using GARSANO.apQuant.Core.Interfaces;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;


namespace GARSANO.apQuant.Quantifier
{
    public partial class AqQuantifierNode : ProcessingNode, IReprocessing, IMessageBroker
    {
    }
}
