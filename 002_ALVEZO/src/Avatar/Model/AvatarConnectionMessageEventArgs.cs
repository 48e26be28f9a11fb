using System;

namespace ALVEZO.Avatar.Model
{
    /// <summary>
    /// Carries one log line and its kind from a connection to OnMessage subscribers.
    /// </summary>
    public class AvatarConnectionMessageEventArgs : EventArgs
    {
        /// <summary>
        /// Gets/sets the message type
        /// </summary>
        public AvatarConnectionMessageType MessageType { get; set; }

        /// <summary>
        /// Gets/sets the message
        /// </summary>
        public string Message { get; set; }
    }
}
