/*
 * Carries one AvatarConnection log event: its category and formatted text.
 */
using System;

namespace ALVEZO.Avatar.Model
{
    public class AvatarConnectionMessageEventArgs : EventArgs
    {
        public AvatarConnectionMessageType MessageType { get; set; }

        public string Message { get; set; }
    }
}
