/*
 * Code-behind of the About window, which only loads its XAML layout.
 */
using System.Windows;

namespace WpfFormLibrary.View
{
    public partial class AboutView : Window
    {
        public AboutView()
        {
            InitializeComponent();
        }
    }
}
