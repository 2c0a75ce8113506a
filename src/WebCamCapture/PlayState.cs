/*
 * Lists the capture's playback states as int-backed enum values.
 */
using System.Windows.Forms;

namespace WebCamCapture
{
    enum PlayState : int
    {
        /// <summary>
        /// Init is zero, so an unassigned PlayState field defaults to it.
        /// </summary>
        Init,
        Stopped,
        Paused,
        Running
    }
}
