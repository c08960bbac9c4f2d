/*
 * Holds one process-wide static flag, ConfirmMiraCast, initially false.
 */
namespace Vlc.DotNet.Wpf.Samples
{
    public class GlobleConfirm
    {
        public static bool ConfirmMiraCast = false;
    }
}
