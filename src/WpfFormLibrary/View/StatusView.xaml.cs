/*
 * Code-behind of the status window, which only loads its XAML layout.
 */
using System.Windows;

namespace WpfFormLibrary.View
{
    public partial class StatusView : Window
    {
        public StatusView()
        {
            InitializeComponent();
        }
    }
}
