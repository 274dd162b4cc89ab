/*
 * Builds the main window and makes a MainViewModel, created from the given worker factory and
 * settings, the data context that its bindings read.
 */
using ScoreboardConnectApp.ViewModels;
using ScoreboardConnectLib;
using System.Windows;

namespace ScoreboardConnectApp
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow(WorkerFactory factory, Settings settings)
        {
            InitializeComponent();

            DataContext = new MainViewModel(factory, settings);
        }
    }
}
