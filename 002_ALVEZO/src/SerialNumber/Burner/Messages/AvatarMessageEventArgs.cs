/*
 * Event data that carries one AvatarMessage to the handlers of a message event.
 */
using System;
namespace ALVEZO.SerialNumber.Burner.Messages
{
    public class AvatarMessageEventArgs : EventArgs
    {
        public AvatarMessage Message { get; set; }
    }
}
