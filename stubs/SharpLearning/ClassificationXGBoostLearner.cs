// Replacement of the SharpLearning.XGBoost library (not served here): the classification learner and model
// FeatureScorer calls. The gradient-boosted trees are trained by ML.NET's FastTree (binary classification,
// calibrated probabilities); the learner's arguments map onto it: tree depth d -> at most 2^d leaves.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.ML;
using Microsoft.ML.Data;
using SharpLearning.Containers;

namespace SharpLearning.XGBoost.Learners
{
    /// <summary>Two-class learner of gradient-boosted regression trees (labels 0 and 1).</summary>
    public sealed class ClassificationXGBoostLearner
    {
        readonly int m_maximumTreeDepth;
        readonly double m_learningRate;
        readonly int m_estimators;

        public ClassificationXGBoostLearner(int maximumTreeDepth = 3, double learningRate = 0.1, int estimators = 100)
        {
            m_maximumTreeDepth = maximumTreeDepth;
            m_learningRate = learningRate;
            m_estimators = estimators;
        }

        /// <summary>Trains on the rows of observations against targets (1 = positive class, 0 = negative).</summary>
        public ClassificationXGBoostModel Learn(double[][] observations, double[] targets)
        {
            var context = new MLContext(seed: 0);
            var rows = observations.Select((x, i) => new Row { Features = ToFloat(x), Label = targets[i] == 1.0 });
            var schema = SchemaDefinition.Create(typeof(Row));
            schema[nameof(Row.Features)].ColumnType = new VectorDataViewType(NumberDataViewType.Single, observations[0].Length);
            var data = context.Data.LoadFromEnumerable(rows, schema);
            var trainer = context.BinaryClassification.Trainers.FastTree(
                numberOfLeaves: Math.Max(2, 1 << m_maximumTreeDepth),
                numberOfTrees: m_estimators,
                minimumExampleCountPerLeaf: 1,
                learningRate: m_learningRate);
            var model = trainer.Fit(data);
            return new ClassificationXGBoostModel(context, model, schema);
        }

        internal static float[] ToFloat(double[] x) => x.Select(v => (float)v).ToArray();

        internal class Row
        {
            public float[] Features { get; set; }
            public bool Label { get; set; }
        }

        internal class Prediction
        {
            public bool PredictedLabel { get; set; }
            public float Probability { get; set; }
        }
    }

    /// <summary>A trained two-class model.</summary>
    public sealed class ClassificationXGBoostModel
    {
        readonly MLContext m_context;
        readonly ITransformer m_model;
        readonly SchemaDefinition m_schema;

        internal ClassificationXGBoostModel(MLContext context, ITransformer model, SchemaDefinition schema)
        {
            m_context = context;
            m_model = model;
            m_schema = schema;
        }

        /// <summary>The predicted class (1 or 0) of each row.</summary>
        public double[] Predict(double[][] observations)
        {
            return Run(observations).Select(p => p.PredictedLabel ? 1.0 : 0.0).ToArray();
        }

        /// <summary>The class probabilities of each row, keyed by class (0.0 and 1.0).</summary>
        public ProbabilityPrediction[] PredictProbability(double[][] observations)
        {
            return Run(observations).Select(p => new ProbabilityPrediction(p.PredictedLabel ? 1.0 : 0.0,
                new Dictionary<double, double> { { 0.0, 1.0 - p.Probability }, { 1.0, p.Probability } })).ToArray();
        }

        List<ClassificationXGBoostLearner.Prediction> Run(double[][] observations)
        {
            var rows = observations.Select(x => new ClassificationXGBoostLearner.Row { Features = ClassificationXGBoostLearner.ToFloat(x) });
            var scored = m_model.Transform(m_context.Data.LoadFromEnumerable(rows, m_schema));
            return m_context.Data.CreateEnumerable<ClassificationXGBoostLearner.Prediction>(scored, reuseRowObject: false).ToList();
        }
    }
}

namespace SharpLearning.Containers
{
    /// <summary>A predicted class with the probability of each class.</summary>
    public struct ProbabilityPrediction
    {
        public ProbabilityPrediction(double prediction, Dictionary<double, double> probabilities)
        {
            Prediction = prediction;
            Probabilities = probabilities;
        }

        public double Prediction { get; }
        public Dictionary<double, double> Probabilities { get; }
    }
}
