/*
 * Three-state show/hide setting whose Undefined value is hidden from property browsers.
 */
using System.ComponentModel;

namespace AutoMate.TaskCLIRuntime
{
    public enum LocalShowRunningTaskIndicatorWindow_t
    {
        [Browsable(false)]
        Undefined = 0,
        Show = 1,
        Hide = 2
    }
}
