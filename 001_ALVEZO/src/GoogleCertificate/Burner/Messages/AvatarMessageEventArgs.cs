using System;

namespace ALVEZO.GoogleCertificate.Burner.Messages
{
    /// <summary>
    /// EventArgs that wrap an Avatar message
    /// </summary>
    public class AvatarMessageEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the avatar message
        /// </summary>
        public AvatarMessage Message { get; set; }
    }
}
