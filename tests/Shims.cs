// Test-side stand-ins for the few WPF and Windows types that the linked service files touch,
// so that they compile in this plain net10.0 project. There is no WPF application in a test run.
namespace System.Windows
{
    public class Application
    {
        public static Application? Current => null;
        public Threading.Dispatcher? Dispatcher => null;
    }
}

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        public bool CheckAccess() => true;
        public void Invoke(Action action) => action();
        public Task InvokeAsync(Action action) { action(); return Task.CompletedTask; }
    }
}

namespace Microsoft.Win32
{
    public enum PowerModes { Resume, StatusChange, Suspend }

    public class PowerModeChangedEventArgs(PowerModes mode) : EventArgs
    {
        public PowerModes Mode { get; } = mode;
    }

    public static class SystemEvents
    {
        public static event EventHandler<PowerModeChangedEventArgs>? PowerModeChanged;
    }
}

namespace ElneRo
{
    public class App : System.Windows.Application
    {
        public Services.SupabaseService? Supabase => null;
        internal static readonly string ThemeFile = Path.Combine(Path.GetTempPath(), "elnero-tests-theme.txt");
        public static string CurrentTheme => "minimal";
    }
}
