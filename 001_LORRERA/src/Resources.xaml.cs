/*
 * Loads the dictionary's XAML, then stores the given culture in the translation extension's
 * culture property on it.
 */
using System.Globalization;
using Xamarin.Forms;
using static LORRERA.Settings;

namespace LORRERA
{
    public partial class Resources : ResourceDictionary
    {
        public Resources(CultureInfo cultureInfo)
        {
            InitializeComponent();

            SetValue(TranslateExtension.CultureProperty, cultureInfo);
        }
    }
}
