namespace GARSANO.Peakjuggler.Core.Interfaces
{
    /// <summary>
    /// Carries status text from processing code to the user interface. Message text can be a format
    /// string filled from args.
    /// </summary>
    public interface IMessageBroker
    {
        /// <summary>
        /// Sends an error message to the UI for display. 
        /// </summary>
        /// <param name="message">The message to display</param>
        /// <param name="args">Arguments for formatting</param>
        void SendErrorMessage(string message, params object[] args);

        /// <summary>
        /// Sends an info message to the UI for display. 
        /// </summary>
        /// <param name="message">The message to display</param>
        /// <param name="args">Arguments for formatting</param>
        void SendInfoMessage(string message, params object[] args);

        /// <summary>
        /// Sends an debug message to the UI for display. 
        /// </summary>
        /// <param name="message">The message to display</param>
        /// <param name="args">Arguments for formatting</param>
        void SendDebugMessage(string message, params object[] args);

        /// <summary>
        /// Sends a warning message to the UI for display.
        /// </summary>
        /// <param name="message">The message to display</param>
        /// <param name="args">Arguments for formatting</param>
        void SendWarningMessage(string message, params object[] args);

        /// <summary>
        /// Sends a temporary message to the UI for display.
        /// </summary>
        /// <param name="message">The message to display</param>
        /// <param name="args">Arguments for formatting</param>
        void SendTemporaryMessage(string message, params object[] args);
    }
}
