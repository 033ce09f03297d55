/*
 * A navigation page that serves as the view for an IssuesPageModel. It holds the typed view model
 * in a plain field with no change notification, and its constructor does no setup.
 */
using Xamarin.Forms;
using Xamvvm;
using ReactiveUI;

namespace LORRERA
{
    public class IssuesNavigationPage :
        NavigationPage, IBasePage<IssuesPageModel>
    {
        #region IBasePage implementation

        IssuesPageModel _ViewModel;

        public IssuesPageModel ViewModel
        {
            get
            {
                return _ViewModel;
            }

            set
            {
                _ViewModel = value;
            }
        }
        object IViewFor.ViewModel { get; set; }

        #endregion

        public IssuesNavigationPage()
        {
        }
    }
}
