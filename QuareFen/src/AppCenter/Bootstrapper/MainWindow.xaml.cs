using System.Windows;

namespace QuareFen.AppCenter.Bootstrapper
{
    /// <summary>
    /// The installation progress window, bound to MainWindowViewModel.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            this.InitializeComponent();
        }
    }
}
