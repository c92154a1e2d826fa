// Stand-in for the launcher's usage statistics service, which reports to its maker's server and
// is not rebuilt here: the window creates it with its Launcher, starts it when the launcher window
// opens and stops it when it closes, and this stand-in records nothing and sends nothing.
namespace IxdeTor
{
    internal sealed class Analytics
    {
        public Analytics(Launcher launcher) { }
        public void Start() { }
        public void Stop() { }
    }
}
