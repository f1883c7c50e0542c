// Stand-in of WPF's application object (WPF does not run here): the host creates one, and the add-in
// finds it through Current.
using System.Windows.Threading;

namespace System.Windows;

public class Application : DispatcherObject
{
    public Application() => Current = this;

    public static Application? Current { get; private set; }
}
