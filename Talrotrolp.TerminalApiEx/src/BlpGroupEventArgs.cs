using System;
using System.Collections.Generic;

namespace Talrotrolp.TerminalApiEx
{
    /// <summary>
    /// Base of the arguments of BlpTerminal.GroupEvent; handlers check the runtime type.
    /// </summary>
    public class BlpGroupEventArgs : EventArgs
    {
        internal BlpGroupEventArgs(bool success)
        {
            Success = success;
        }

        public bool Success { get; }
    }

    /// <summary>
    /// A group's context has changed; Cookie is the one given to SetGroupContext.
    /// </summary>
    public class BlpGroupContextChangedEventArgs : BlpGroupEventArgs
    {
        internal BlpGroupContextChangedEventArgs(List<BlpGroup> groups, string cookie, bool success)
            : base(success)
        {
            Groups = groups;
            Cookie = cookie;
        }

        public IList<BlpGroup> Groups { get; }

        public string Cookie { get; }
    }

    /// <summary>
    /// The subscription to group events has been made.
    /// </summary>
    public class BlpGroupSuccessEventArgs : BlpGroupEventArgs
    {
        internal BlpGroupSuccessEventArgs()
            : base(true)
        {
        }
    }

    /// <summary>
    /// Subscribing or unsubscribing group events failed.
    /// </summary>
    public class BlpGroupErrorEventArgs : BlpGroupEventArgs
    {
        internal BlpGroupErrorEventArgs(string message, Exception exception)
            : base(false)
        {
            Message = message;
            Exception = exception;
        }

        public string Message { get; }

        public Exception Exception { get; }
    }
}
