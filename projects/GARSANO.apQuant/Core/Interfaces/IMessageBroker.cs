/*
 * Contract for reporting messages at error, normal, verbose, warning and temporary levels, each
 * taking a message plus params arguments.
 */
namespace GARSANO.apQuant.Core.Interfaces
{
    public interface IMessageBroker
    {
        void SendAndLogErrorMessage(string message, params object[] args);
        void SendAndLogMessage(string message, params object[] args);
        void SendAndLogVerboseMessage(string message, params object[] args);
        void SendAndLogWarningMessage(string message, params object[] args);
        void SendAndLogTemporaryMessage(string message, params object[] args);
    }
}
