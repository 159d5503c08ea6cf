// Stand-in of the host SDK (not the host's code): base class of every processing node. The host (here the
// example host) sets the public state, fills the parameters (NodeParameters.Fill) and calls the entry methods.
using System;
using System.Collections.Generic;
using System.IO;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.Processing.Workflows;

namespace Thermo.Magellan.BL.Processing
{
    public enum MessageLevel { Info, Verbose, Hint, Warning, Error, Temporary }

    public abstract partial class ProcessingNode : IProcessingNode
    {
        /// <summary>Where all nodes' messages are also written (null: nowhere); each node keeps its own in Messages.</summary>
        public static TextWriter MessageWriter { get; set; }

        public ProcessingServices ProcessingServices { get; set; }
        public ProcessingNodeInfo ProcessingNodeInfo { get; set; }
        public int ProcessingNodeNumber { get; set; }
        public int ProcessingNodeID { get; set; }
        public int WorkflowID { get; set; }
        public string NodeScratchDirectory { get; set; }
        public string OutputDirectory { get; set; }

        /// <summary>The scores the node declares ([Score] fields), by field name.</summary>
        public Dictionary<string, ProcessingNodeScoreInfo> Scores { get; } = new Dictionary<string, ProcessingNodeScoreInfo>();

        public string DisplayName => ProcessingNodeInfo?.DisplayName ?? GetType().Name;

        public List<Tuple<MessageLevel, string>> Messages { get; } = new List<Tuple<MessageLevel, string>>();

        /// <summary>Raised by FireProcessingFinishedEvent: the node's results are complete.</summary>
        public event EventHandler<ResultsArguments> ProcessingFinished;

        public virtual void InitializeParameters(IDictionary<string, Parameter> parameters)
        {
            if (parameters == null) return;
            foreach (var field in NodeParameters.ParameterFields(GetType()))
                if (parameters.TryGetValue(field.Name, out var p) && field.FieldType.IsInstanceOfType(p))
                    field.SetValue(this, p);
        }

        public virtual void OnNodeInitialized() { }
        public virtual void OnParentNodeFinished(IProcessingNode sender, ResultsArguments eventArgs) { }
        public virtual void OnAllParentNodesFinished() { }

        public void FireProcessingFinishedEvent(ResultsArguments eventArgs)
        {
            ProcessingFinished?.Invoke(this, eventArgs);
        }

        protected void Log(MessageLevel level, string message)
        {
            Messages.Add(Tuple.Create(level, message));
            MessageWriter?.WriteLine("[" + DisplayName + "] " + level + ": " + message);
        }

        private static string Format(string format, object[] args)
        {
            return args == null || args.Length == 0 ? format : string.Format(format, args);
        }

        public void WriteLogMessage(MessageLevel level, string message) => Log(level, message);
        /// <summary>
        /// In this stub the writeToLog argument is ignored, and every message is kept in Messages
        /// and echoed to MessageWriter. The host SDK writes the message to its log only when
        /// writeToLog is true.
        /// </summary>
        public void SendAndLogMessage(string message, bool writeToLog = false) => Log(MessageLevel.Info, message);
        public void SendAndLogMessage(string format, params object[] args) => Log(MessageLevel.Info, Format(format, args));
        public void SendAndLogVerboseMessage(string message, bool writeToLog = false) => Log(MessageLevel.Verbose, message);
        public void SendAndLogVerboseMessage(string format, params object[] args) => Log(MessageLevel.Verbose, Format(format, args));
        public void SendAndLogWarningMessage(string message, bool writeToLog = false) => Log(MessageLevel.Warning, message);
        public void SendAndLogWarningMessage(string format, params object[] args) => Log(MessageLevel.Warning, Format(format, args));
        public void SendAndLogErrorMessage(string message, bool writeToLog = false) => Log(MessageLevel.Error, message);
        public void SendAndLogErrorMessage(string message, MessageLevel level) => Log(level, message);
        public void SendAndLogErrorMessage(string format, params object[] args) => Log(MessageLevel.Error, Format(format, args));
        public void SendAndLogTemporaryMessage(string message, bool writeToLog = false) => Log(MessageLevel.Temporary, message);
        public void SendAndLogTemporaryMessage(string format, params object[] args) => Log(MessageLevel.Temporary, Format(format, args));
        public void SendAndLogHintMessage(string message, bool writeToLog = false) => Log(MessageLevel.Hint, message);
        public void SendAndLogTotalExecutionTime(TimeSpan time) => Log(MessageLevel.Info, "Total execution time: " + time);
        /// <summary>
        /// Progress calls do nothing in this stub, unlike the host SDK, where they report the
        /// node's progress to the host.
        /// </summary>
        public void ReportTotalProgress(double progress) { }
        public void ReportSingleStepProgress(double progress, string message) { }
    }
}
