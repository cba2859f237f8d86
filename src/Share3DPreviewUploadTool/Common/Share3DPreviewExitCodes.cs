/*
 * The exit codes of the upload tool, as the program that starts it reads them.
 */
namespace Share3DPreviewUploadTool.Common
{
    public enum Share3DPreviewExitCodes
    {
        Success = 0,
        RequestInvalid = 1,
        LastPreviewStillUnjudgedByDoctor = 2,
        UnexpectedClientFailure = 3,
        OtherCommunicationFailure = 4,
        CommunicationFailureTimedOut = 5,
        UpstreamServerCouldNotConnect = 6,
        UpstreamServerUnavailable = 7,
        UnexpectedServerFailure = 8,
    }
}
