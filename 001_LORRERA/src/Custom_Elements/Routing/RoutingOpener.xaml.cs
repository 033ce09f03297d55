/*
 * Shows one of three step panels for a routing flow, chosen from three bindable inputs: an origin
 * address, a schedule-complete flag and a new-issue count. The constructor subscribes to all three
 * through ReactiveUI, and every change reruns the same selection, which can also hide the whole
 * view. Each bindable property has a changed callback that writes the new value onto the instance
 * property.
 */
using ReactiveUI;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LORRERA.Custom_Elements.Routing {
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class RountingOpener : ContentView {

		public RountingOpener() {
			InitializeComponent();

			// WhenAnyValue also emits the starting values, so the panels are set once before any
			// binding changes them.
			this.WhenAnyValue( x => x.AddressOrigin, x => x.IssuesScheduleComplete, x => x.NewIssues )
				.Subscribe( x => {
					// The view is made visible first so that a view hidden by the last branch
					// reappears when the inputs change.
					IsVisible = true;
					// Only counts above one get the plural text, so zero and one both show the
					// singular.
					IssuesText.Text = NewIssues > 1 ? " novos chamados." : " novo chamado.";
					// A null or empty origin means the first step: only StepInit shows, whatever
					// the other two values are.
					if ( string.IsNullOrEmpty( x.Item1 ) ) {
						StepInit.IsVisible = true;
						StepComplete.IsVisible = StepCompleteWithNewIssues.IsVisible = false;
					}
					else {
						// All three panels are cleared before exactly one is chosen, or none if
						// the whole view is hidden.
						StepInit.IsVisible = false;
						StepComplete.IsVisible = false;
						StepCompleteWithNewIssues.IsVisible = false;
						// With an origin set, an incomplete schedule shows StepComplete. A
						// complete schedule with NewIssues = 2 shows StepCompleteWithNewIssues. A
						// complete schedule with NewIssues = 0 hides the control entirely.
						if ( !x.Item2 )
							StepComplete.IsVisible = true;
						else {
							if ( x.Item3 > 0 )
								StepCompleteWithNewIssues.IsVisible = true;
							else
								IsVisible = false;
						}
					}
				} );

		}

		/// <summary>
		/// Holds the command bound to the routing-modal opener; this class only stores it.
		/// </summary>
		public static readonly BindableProperty OpenRoutingModalCommandProperty = BindableProperty.Create(
			propertyName: "OpenRoutingModalCommand",
			returnType: typeof( System.Windows.Input.ICommand ),
			declaringType: typeof( RountingOpener ),
			defaultValue: null,
			defaultBindingMode: BindingMode.OneWay,
			propertyChanged: OpenRoutingModalCommandChanged );
		public System.Windows.Input.ICommand OpenRoutingModalCommand {
			get { return (System.Windows.Input.ICommand)GetValue( OpenRoutingModalCommandProperty ); }
			set { SetValue( OpenRoutingModalCommandProperty, value ); }
		}
		static void OpenRoutingModalCommandChanged( BindableObject bindable, object oldValue, object newValue ) {
			( (RountingOpener)bindable ).OpenRoutingModalCommand = (System.Windows.Input.ICommand)newValue;
		}

		public static readonly BindableProperty AddressOriginProperty = BindableProperty.Create(
			propertyName: "AddressOrigin",
			returnType: typeof( string ),
			declaringType: typeof( RountingOpener ),
			defaultValue: null,
			defaultBindingMode: BindingMode.OneWay,
			propertyChanged: AddressOriginChanged );
		public string AddressOrigin {
			get { return (string)GetValue( AddressOriginProperty ); }
			set { SetValue( AddressOriginProperty, value ); }
		}
		static void AddressOriginChanged( BindableObject bindable, object oldValue, object newValue ) {
			( (RountingOpener)bindable ).AddressOrigin = (string)newValue;
		}

		public static readonly BindableProperty IssuesScheduleCompleteProperty = BindableProperty.Create(
			propertyName: "IssuesScheduleComplete",
			returnType: typeof( bool ),
			declaringType: typeof( RountingOpener ),
			defaultValue: false,
			defaultBindingMode: BindingMode.OneWay,
			propertyChanged: IssuesScheduleCompleteChanged );
		public bool IssuesScheduleComplete {
			get { return (bool)GetValue( IssuesScheduleCompleteProperty ); }
			set { SetValue( IssuesScheduleCompleteProperty, value ); }
		}
		static void IssuesScheduleCompleteChanged( BindableObject bindable, object oldValue, object newValue ) {
			( (RountingOpener)bindable ).IssuesScheduleComplete = (bool)newValue;
		}

		public static readonly BindableProperty NewIssuesProperty = BindableProperty.Create(
			propertyName: "NewIssues",
			returnType: typeof( int ),
			declaringType: typeof( RountingOpener ),
			defaultValue: 0,
			defaultBindingMode: BindingMode.OneWay,
			propertyChanged: NewIssuesChanged );
		public int NewIssues {
			get { return (int)GetValue( NewIssuesProperty ); }
			set { SetValue( NewIssuesProperty, value ); }
		}
		static void NewIssuesChanged( BindableObject bindable, object oldValue, object newValue ) {
			( (RountingOpener)bindable ).NewIssues = (int)newValue;
		}

		/// <summary>
		/// Only forwards to the base class.
		/// </summary>
		protected override void OnPropertyChanged( string propertyName = null ) {
			base.OnPropertyChanged( propertyName );
		}
	}
}
