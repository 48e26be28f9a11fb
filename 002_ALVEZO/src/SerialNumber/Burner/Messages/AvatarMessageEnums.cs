/*
 * Message kinds and fill states for the serial number burner; the tests build Command and
 * SetValues requests, which carry a command or quoted values.
 */
namespace ALVEZO.SerialNumber.Burner.Messages
{
    public enum AvatarMessageState
    {
        Initialised,
        Populated
    }

    public enum AvatarMessageType
    {
        Message,
        Command,
        GetPrompt,
        TryLogin,
        GetValues,
        SetValues,
        GetSerialNumber,
        SetSerialNumber,
        GetMACAddress,
        SetMACAddress,
        CopyCertificate,
        StopStreamSDK,
        InstallPrivateKey,
        TidyAndRestart
    }
}
