/*
 * Stand-in for Windows' app activation service, which has no counterpart here: the app user
 * model id is taken as the program to start. It starts that program with the arguments, hands
 * back its process id, and throws when the program cannot be started.
 */
using System.Diagnostics;

namespace Evritra.Voice.Common
{
    public class ApplicationActivationManager
    {
        public void ActivateApplication(string appUserModelId, string arguments, ActivateOptions options, out uint processId)
        {
            using (Process process = Process.Start(new ProcessStartInfo(appUserModelId, arguments ?? "") { UseShellExecute = false }))
            {
                processId = (uint)process.Id;
            }
        }
    }
}
