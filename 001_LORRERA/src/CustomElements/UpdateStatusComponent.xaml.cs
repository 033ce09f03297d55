using ReactiveUI;
using System;
using System.Reactive;
using System.Windows.Input;
using LORRERA.API;
using Xamarin.Forms;

namespace LORRERA.CustomElements
{
    public partial class UpdateStatusComponent : ContentView
    {
        /// <summary>
        /// StatusValue is the job's real status; bind displays to StatusState.
        /// </summary>
        public StatusMobile StatusValue
        {
            get { return (StatusMobile)GetValue(StatusValueProperty); }
            set { SetValue(StatusValueProperty, value); }
        }
        public StatusMobile StatusState
        {
            get { return (StatusMobile)GetValue(StatusStateProperty); }
            set { SetValue(StatusStateProperty, value); }
        }
        public bool InLocal
        {
            get { return (bool)GetValue(InLocalProperty); }
            set { SetValue(InLocalProperty, value); }
        }
        public bool IsWaiting
        {
            get { return (bool)GetValue(IsWaitingProperty); }
            set { SetValue(IsWaitingProperty, value); }
        }
        public ICommand SetStatus
        {
            get { return (ICommand)GetValue(SetStatusProperty); }
            set { SetValue(SetStatusProperty, value); }
        }
        public ICommand SetIsWaiting
        {
            get { return (ICommand)GetValue(SetIsWaitingProperty); }
            set { SetValue(SetIsWaitingProperty, value); }
        }
        public ICommand CallBaseCommand
        {
            get { return (ICommand)GetValue(CallBaseCommandProperty); }
            set { SetValue(CallBaseCommandProperty, value); }
        }
        public ICommand OpenChatCommand
        {
            get { return (ICommand)GetValue(OpenChatCommandProperty); }
            set { SetValue(OpenChatCommandProperty, value); }
        }
        public UpdateStatusWaitingStateEnum ClientArrived
        {
            get { return (UpdateStatusWaitingStateEnum)GetValue(ClientArrivedProperty); }
            set { SetValue(ClientArrivedProperty, value); }
        }
        public string NotFoundChecklist
        {
            get { return (string)GetValue(NotFoundChecklistProperty); }
            set { SetValue(NotFoundChecklistProperty, value); }
        }


        public UpdateStatusComponent()
        {
            InitializeComponent();
            // The command parameter arrives as a string, so only the exact text "1" sets IsWaiting
            // to true. Any other value, including null or "0", clears it.
            SetIsWaiting = ReactiveCommand.Create<string, Unit>(toggle =>
            {
                IsWaiting = toggle == "1";
                return Unit.Default;
            });

            // StatusState is derived here and overwritten on every change of StatusValue or
            // InLocal, so values set on it from outside last only until the next change.
            // WhenAnyValue also emits the current pair once on subscription.
            this.WhenAnyValue(x => x.StatusValue, x => x.InLocal)
                .Subscribe(x =>
                {
                    // A DISTRIBUIDO job is shown as A_CAMINHO only while InLocal is true; once
                    // InLocal turns false, StatusState falls back to the raw StatusValue.
                    if (x.Item1 == StatusMobile.DISTRIBUIDO && x.Item2)
                    {
                        StatusState = StatusMobile.A_CAMINHO;
                        return;
                    }
                    StatusState = x.Item1;
                });
        }
    }
}
