// Minimal look-alikes of the few WPF types and of App that linked program files name, so they
// compile in this plain net10.0 project. They hold no logic of the program.
namespace System.Windows
{
    public class Application
    {
        public static Application? Current { get; set; }
        public virtual void Shutdown() { }
    }
}

namespace SimpleStart
{
    public class App : System.Windows.Application
    {
        public void QuitForUpdate() { }
        public void OpenWidgetCatalog() { }
        public void SwitchProfile(string id) { }
        public void StartAppUpdate() { }
    }
}
