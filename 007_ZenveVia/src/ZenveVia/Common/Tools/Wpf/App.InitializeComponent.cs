namespace ZenveVia.Common.Tools.Wpf
{
    /// <summary>
    /// What the XAML compiler would generate from App.xaml (not compiled in this build): the
    /// handler wiring that App.xaml declares.
    /// </summary>
    public partial class App
    {
        private void InitializeComponent()
        {
            DispatcherUnhandledException += Application_DispatcherUnhandledException;
        }
    }
}
