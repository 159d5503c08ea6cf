/*
 * Event arguments carrying one text message, supplied to the constructor and exposed as a settable
 * property.
 */
using System;

namespace MSAmanda.Core
{
    public class MessageEventArgs : EventArgs
    {
        public string Message
        {
            get;
            set;
        }

        public MessageEventArgs(string message)
        {
            this.Message = message;
        }
    }
}
