namespace ALVEZO.Avatar.Model
{
    using System;

    /// <summary>
    /// Message class for use when data is constructed and made available to sources
    /// </summary>
    public class AvatarConnectionMessageEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the message type
        /// </summary>
        public AvatarConnectionMessageType MessageType { get; set; }

        /// <summary>
        /// Gets or sets the message
        /// </summary>
        public string Message { get; set; }
    }
}
