using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace WpfFormLibrary.ViewModel
{
    public class AboutViewModel
    {
        public ImageSource Icon { get; set; }

        /// <summary>The rows of the About window, a key beside its value.</summary>
        public ObservableCollection<KeyValuePair<string, string>> VersionInfo { get; } = new ObservableCollection<KeyValuePair<string, string>>();

        /// <summary>
        /// A key given again replaces its row, because the About window adds its entries every
        /// time it is shown.
        /// </summary>
        public void AddVersionInfo(string key, string value)
        {
            for (int i = 0; i < VersionInfo.Count; i++)
            {
                if (VersionInfo[i].Key == key)
                {
                    VersionInfo[i] = new KeyValuePair<string, string>(key, value);
                    return;
                }
            }
            VersionInfo.Add(new KeyValuePair<string, string>(key, value));
        }
    }
}
