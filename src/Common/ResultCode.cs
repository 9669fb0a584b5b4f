/*
 * Codes a register answer carries in ResultCode; Success is zero.
 */
namespace Evritra.Voice.Common
{
    public enum ResultCode
    {
        Success = 0,
        ReigsterCertificateError,
        ClientTypeNotSupported,
        ClientTypeCapacityFull,
    }
}
