// Stand-in for the runtime settings construct of the shared constructs library
// (AutoMate.Constructs.v11): the indicator window preferences, read from XML by
// RuntimeSettingsUtilities.
namespace AutoMate.Constructs.v11
{
    public class TaskServicePreferencesConstruct
    {
        public bool ShowRunningTaskWindow { get; set; } = true;
        public bool RunningTaskOnTop { get; set; } = true;
        public bool RunningTaskWindowWithTitleBar { get; set; } = true;
        public bool RunningTaskWindowTransparent { get; set; } = false;
    }
}
