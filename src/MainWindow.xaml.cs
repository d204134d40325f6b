/*
 * The main window; everything it shows is bound to MainViewModel in MainWindow.xaml.
 */
using System.Windows;

namespace HR_OSC_VRChat;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
