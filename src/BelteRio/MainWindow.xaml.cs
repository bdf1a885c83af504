using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace BelteRio
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // This runs after InitializeComponent, so the assembly version is appended to the
            // title set in XAML.
            Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            Title += " " + v.ToString();
        }
    }
}
