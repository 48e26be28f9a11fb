/*
 * Lists the ordered stages of the burner's run, with Login numbered zero and each later stage one
 * higher.
 */
namespace ALVEZO.GoogleCertificate.Burner.View
{
	public enum ProcessingStage
	{
		Login = 0,
		CopyCertificate,
		StopStreamSDK,
		InstallPrivateKey,
		TidyAndRestart,
		Complete,
		Disconnect,
		Disconnected
	}
}
