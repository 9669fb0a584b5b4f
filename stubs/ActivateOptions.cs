/*
 * Stand-in for the options of Windows' app activation service, which has no counterpart here.
 */
namespace Evritra.Voice.Common
{
    public enum ActivateOptions
    {
        None,
    }
}
