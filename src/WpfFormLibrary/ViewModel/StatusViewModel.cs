/*
 * A view model that holds only a settable icon image.
 */
using System.Windows.Media;

namespace WpfFormLibrary.ViewModel
{
    public class StatusViewModel
    {
        public ImageSource Icon { get; set; }
    }
}
