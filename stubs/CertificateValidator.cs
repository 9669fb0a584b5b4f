/*
 * Stand-in for the check of the pipe client's code-signing certificate, which has no
 * counterpart here: it passes a client connected under the same OS account as the server and
 * refuses any other.
 */
using System;

namespace Evritra.Voice.Common
{
    public class CertificateValidator
    {
        public static CertificateValidator Instance { get; } = new CertificateValidator();

        public bool CertificateValidate(ClientContext ctx)
        {
            try
            {
                return ctx.Client.GetImpersonationUserName() == Environment.UserName;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("CertificateValidator", "CertificateValidate", "Exception : " + e.Message);
                return false;
            }
        }
    }
}
