/*
 * Registers the bindable properties of UpdateStatusComponent, so XAML can bind status data, flags,
 * commands and a waiting state onto it. Each field is created under the name of its property
 * wrapper, with this component as owner. No call passes a default value or binding mode, so each
 * property starts at its type's default and binds one way unless the binding says otherwise.
 */
using System.Windows.Input;
using LORRERA.API;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LORRERA.CustomElements
{
    public partial class UpdateStatusComponent : ContentView
    {
        /// <summary>
        /// The order matters: WAITING must stay first because it is the zero value that
        /// ClientArrived falls back to. WaitingForYes and WaitingForNo are the answers that
        /// UpdateStatusPageModel's client buttons leave pending until they reset to WAITING;
        /// WaitingForNoBeenRedirected is only tested there, never set.
        /// </summary>
        public enum UpdateStatusWaitingStateEnum
        {
            WAITING,
            ARRIVED,
            NOT_APPEARED,
            WaitingForYes,
            WaitingForNo,
            WaitingForNoBeenRedirected
        }

        /// <summary>
        /// StatusValue and StatusState share the StatusMobile type, and both stay null until a
        /// binding supplies a value.
        /// </summary>
        public static readonly BindableProperty StatusValueProperty =
            BindableProperty.Create(nameof(StatusValue), typeof(StatusMobile), typeof(UpdateStatusComponent));

        public static readonly BindableProperty StatusStateProperty =
            BindableProperty.Create(nameof(StatusState), typeof(StatusMobile), typeof(UpdateStatusComponent));

        /// <summary>
        /// With no default given, InLocal and IsWaiting start as false.
        /// </summary>
        public static readonly BindableProperty InLocalProperty = 
            BindableProperty.Create(nameof(InLocal), typeof(bool), typeof(UpdateStatusComponent));

        public static readonly BindableProperty IsWaitingProperty = 
            BindableProperty.Create(nameof(IsWaiting), typeof(bool), typeof(UpdateStatusComponent));

        /// <summary>
        /// Each command property is null until bound, so code that runs these commands must allow
        /// for them being unset.
        /// </summary>
        public static readonly BindableProperty SetStatusProperty =
            BindableProperty.Create(nameof(SetStatus), typeof(ICommand), typeof(UpdateStatusComponent));

        public static readonly BindableProperty SetIsWaitingProperty =
            BindableProperty.Create(nameof(SetIsWaiting), typeof(ICommand), typeof(UpdateStatusComponent));

        public static readonly BindableProperty CallBaseCommandProperty =
            BindableProperty.Create(nameof(CallBaseCommand), typeof(ICommand), typeof(UpdateStatusComponent));

        public static readonly BindableProperty OpenChatCommandProperty =
            BindableProperty.Create(nameof(OpenChatCommand), typeof(ICommand), typeof(UpdateStatusComponent));

        /// <summary>
        /// Since no default is passed, ClientArrived starts as
        /// default(UpdateStatusWaitingStateEnum), which is WAITING.
        /// </summary>
        public static readonly BindableProperty ClientArrivedProperty = 
            BindableProperty.Create(nameof(ClientArrived), typeof(UpdateStatusWaitingStateEnum), typeof(UpdateStatusComponent));

        /// <summary>
        /// NotFoundChecklist is a plain string and starts as null, not empty.
        /// </summary>
        public static readonly BindableProperty NotFoundChecklistProperty =
            BindableProperty.Create(nameof(NotFoundChecklist), typeof(string), typeof(UpdateStatusComponent));
    }
}
