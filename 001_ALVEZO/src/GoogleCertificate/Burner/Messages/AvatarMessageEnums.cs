/*
 * Declares two enums: the state of a message as it moves from uninitialised to populated, and the
 * kind of request or step a message carries.
 */
namespace ALVEZO.GoogleCertificate.Burner.Messages
{
	public enum AvatarMessageState
	{
		Uninitialised,
		Initialised,
		Populated
	}

	public enum AvatarMessageType
	{
		Message,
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
