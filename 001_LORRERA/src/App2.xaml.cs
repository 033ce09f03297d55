/*
 * Starts the app by loading its XAML and building a Xamvvm factory tied to this application. It
 * registers one page model with its page, installs the factory as current, and then shows a
 * generic content page.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamvvm;
using LORRERA.TranslationExtension;
using TOAKIPORTABLE;
using LORRERA.Pages;
using LORRERA.PageModels;

namespace LORRERA
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App2 : Application
    {

        public App2()
        {
            InitializeComponent();
            //XamvvmCore functions
            var factory = new XamvvmFormsRxUIFactory(this);
            // Both lambdas create new instances each time the pairing is resolved.
            factory.RegisterPage<PhotosSchedulePageModel>(() => new PhotosSchedulePageModel(), () => new PhotosSchedulePage());

            XamvvmCore.SetCurrentFactory(factory);

            //Init MainPage
            MainPage = new GenericContentPage();
        }
    }
}
