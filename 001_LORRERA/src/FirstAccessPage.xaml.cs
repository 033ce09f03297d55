/*
 * Sets up the first-access screen, with the navigation bar hidden and a red "TOQUE AQUI" prompt on
 * the Resend label. Tapping the label asks the view model to resend the SMS and then shows a
 * confirmation alert.
 */
using System;
using System.Reactive;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
using Xamvvm;
using ReactiveUI.XamForms;
using ReactiveUI;
using System.Reactive.Linq;
using DorvoLio.Utils;

namespace LORRERA
{

public partial class FirstAccessPage : ContentPage, IBasePage<FirstAccessPageModel>, IViewFor<FirstAccessPageModel>, IViewFor, IActivatable
{
    private FirstAccessPageModel _ViewModel;
    public FirstAccessPageModel ViewModel
    {
        get { return _ViewModel; }
        set { _ViewModel = (FirstAccessPageModel)value; }
    }

    /// <summary>
    /// This auto-property has its own backing storage, separate from _ViewModel, so setting either
    /// ViewModel property leaves the other unchanged.
    /// </summary>
    object ReactiveUI.IViewFor.ViewModel { 
        get; 
        set; 
    }
    
    public FirstAccessPage()
    {
        Xamarin.Forms.NavigationPage.SetHasNavigationBar(this, false);
        InitializeComponent();
        
        var formattedString = new FormattedString();
        formattedString.Spans.Add(new Span{ Text = "Não recebeu o código?\n", FontSize = 20 });
        formattedString.Spans.Add(new Span{ Text = "TOQUE AQUI ", FontSize = 20, ForegroundColor = Xamarin.Forms.Color.Red });
        formattedString.Spans.Add(new Span{ Text = "para reenviar.", FontSize = 20 });
        // Resend is created by InitializeComponent, so this assignment must come after that call.
        this.Resend.FormattedText = formattedString;
        
        this.Resend.AddCommand(ReactiveCommand.CreateFromTask<Unit, Unit>(async (_) => {
            // With no view model attached, a tap does nothing and no alert appears.
            if (this.ViewModel == null) return Unit.Default;
            this.ViewModel.ResendSMSCommand.Execute (null);
            // The alert is shown once Execute returns; this code does not check whether the send
            // succeeded.
            await DisplayAlert("LORRERA", "SMS enviado.", "OK");
            return Unit.Default;  
        }));
        
    }

}

}
