/*
 * Defines the web service result codes and the warn modes, which are saved by name in the user
 * settings.
 */
namespace CresusUpdater
{
	public enum ReturnCode
	{
		OK,
		NoMoreLicenses,
		NoUserID,
		NoLicense,
		ProtocollError,
		NoLicenseFile,
		QueryError,
		DataBaseConnexionError,
		DatabaseSelectionError,
		WebServiceError = 10,
	}
	
	public enum WarnMode
	{
		WarnAgain,
		WarnOnlyOnNewUpdates,
	}
}
