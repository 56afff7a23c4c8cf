using System.Windows.Forms;

// Compatibility for net48 under Mono: Application.SetHighDpiMode and HighDpiMode exist only in
// .NET Core's Windows Forms. Mono has no DPI modes, so nothing is set and false is returned.
enum HighDpiMode
{
    SystemAware
}
static class ApplicationCompat
{
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }
}
