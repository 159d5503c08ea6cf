/*
 * Hands out one alignment method per kind and caches it in a field, so each kind is created once
 * and reused. The broker passed on the first request for Rlm, Polynom or Loess is the one that
 * instance keeps, and later brokers are ignored. The Spline method takes no broker.
 */
using GARSANO.apQuant.Core.Interfaces;

namespace GARSANO.apQuant.Core.Alignment
{
    /// <summary>
    /// Encapsulates the instantiation and caching of the chosen alignment method.
    /// </summary>
    public class AlignmentMethodFactory
    {
        private CubicSplineAlignmentMethod _cubicSpline;
        private RlmAlignmentMethod _rlm;
        private PolynomialFitMethod _poly;
        private LoessAlignmentMethod _loess;

        public IRtAlignmentMethod GetMethod(AlignmentMethod method, IMessageBroker messageBroker)
        {
            switch (method)
            {
                case AlignmentMethod.Spline:
                    return _cubicSpline ?? (_cubicSpline = new CubicSplineAlignmentMethod());

                case AlignmentMethod.Rlm:
                    return _rlm ?? (_rlm = new RlmAlignmentMethod(messageBroker));

                case AlignmentMethod.Polynom:
                    return _poly ?? (_poly = new PolynomialFitMethod(messageBroker));

                case AlignmentMethod.Loess:
                    return _loess??(_loess = new LoessAlignmentMethod(messageBroker));
            };

            // An enum value not matched by any case returns null rather than throwing, so callers
            // must check for it.
            return null;
        }
    }
}
