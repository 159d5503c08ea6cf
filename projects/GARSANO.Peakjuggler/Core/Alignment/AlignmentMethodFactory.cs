/*
 * Maps an AlignmentMethod value to an IRtAlignmentMethod implementation, building each kind lazily
 * and handing back the same instance on later requests to this factory.
 */
using GARSANO.Peakjuggler.Core.Interfaces;

namespace GARSANO.Peakjuggler.Core.Alignment
{
    public class AlignmentMethodFactory
    {
        private CubicSplineAlignmentMethod _cubicSpline = null;
        private RlmAlignmentMethod _rlm = null;
        private PolynomialFitMethod _poly = null;
        private LoessAlignmentMethod _loess = null;
        /// <summary>
        /// The broker is used only when an instance is first built, so later calls keep the first
        /// call's broker for that method; Spline takes no broker, and an unhandled enum value
        /// yields null.
        /// </summary>
        public IRtAlignmentMethod GetMethod(AlignmentMethod method, IMessageBroker messageBroker)
        {
            switch (method)
            {
                case AlignmentMethod.Spline:
                    return _cubicSpline ?? (_cubicSpline = new CubicSplineAlignmentMethod());
                case AlignmentMethod.Rlm:
                  return _rlm ?? (_rlm = new RlmAlignmentMethod(messageBroker: messageBroker));
                case AlignmentMethod.Polynom:
                   return _poly ?? (_poly = new PolynomialFitMethod(messageBroker: messageBroker));
                case AlignmentMethod.Loess:
                   return _loess ?? (_loess = new LoessAlignmentMethod(messageBroker: messageBroker));
                default:
                    return null;
            }
        }
       
    }
}
