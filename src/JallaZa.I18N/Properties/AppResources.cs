/*
 * Exposes one shared wrapper around the generated Resources strings so bindings can reach them
 * through Instance.Strings, and lets the app switch the culture those strings are read in.
 */
using JallaZa.I18N.Properties;
using System.ComponentModel;
using System.Globalization;

namespace JallaZa.I18N.Properties
{
    public class AppResources: INotifyPropertyChanged
    {
        public static AppResources Instance { get; } = new AppResources();

        public Resources Strings { get;  } = new Resources();

        private AppResources()
        {

        }

        public void ChangeCulture(string cultureName)
        {
            // Unknown culture names make CreateSpecificCulture throw before any state changes.
            this.ChangeCulture(System.Globalization.CultureInfo.CreateSpecificCulture(cultureName));
        }

        public void ChangeCulture(CultureInfo cultureInfo)
        {
            Resources.Culture = cultureInfo;
            // An empty property name tells listeners that every property changed, so bound strings
            // re-read in the new culture.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(""));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
