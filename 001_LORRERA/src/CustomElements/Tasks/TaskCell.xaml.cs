/*
 * Shows a task cell with bindable settings for edit mode, summary mode, task status and an edit
 * command. The constructor watches Editable and Status together through ReactiveUI and recomputes
 * which of two icons to show whenever either one changes.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using DorvoLio.Converters;
using ReactiveUI;
using System.Reactive.Linq;

namespace LORRERA.CustomElements.Tasks
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TaskCell : ContentView
    {
        /// <summary>
        /// Each property binds two-way by default, so a parent binding can both push values in and
        /// read changes back.
        /// </summary>
        public static readonly BindableProperty
        EditableProperty = BindableProperty.Create(
        "Editable", typeof(bool), typeof(TaskCell), false, BindingMode.TwoWay);

        public static readonly BindableProperty
        SummaryProperty = BindableProperty.Create(
        "Summary", typeof(bool), typeof(TaskCell), false, BindingMode.TwoWay);

        public static readonly BindableProperty
        StatusProperty = BindableProperty.Create(
        "Status", typeof(int), typeof(TaskCell), null, BindingMode.TwoWay);

        public static readonly BindableProperty
        OpenEditTaskCommandProperty = BindableProperty.Create(
        "OpenEditTaskCommand", typeof(ICommand), typeof(TaskCell), null, BindingMode.TwoWay);

        public bool Editable
        {
            get { return (bool)GetValue(EditableProperty); }
            set { SetValue(EditableProperty, value); }
        }
        public bool Summary
        {
            get { return (bool)GetValue(SummaryProperty); }
            set { SetValue(SummaryProperty, value); }
        }

        public int Status
        {
            get { return (int)GetValue(StatusProperty); }
            set { SetValue(StatusProperty, value); }
        }

        public ICommand OpenEditTaskCommand
        {
            get { return (ICommand)GetValue(OpenEditTaskCommandProperty); }
            set { SetValue(OpenEditTaskCommandProperty, value); }
        }

        public TaskCell()
        {
            InitializeComponent();
            // WhenAnyValue emits the current pair once on subscription and again on every change
            // to either value, so the icons are set correctly from the start.
            this.WhenAnyValue(x => x.Editable, x => x.Status)
                .Subscribe(x => {

                    // Both icons are hidden before any is shown, so an earlier state cannot leave
                    // one visible. At most one is shown again below.
                    this.PhotoIcon.IsVisible = false;
                    this.TrashIcon.IsVisible = false;

                    // Icons appear only when the cell is editable or the status is above 1. For
                    // example, Editable false with Status 1 shows neither icon.
                    if (x.Item1 || x.Item2 > 1)
                    {
                        // A canceled task gets the trash icon, and any other status that qualifies
                        // gets the photo icon.
                        if (x.Item2 == ((int)StatusTaskEnum.Canceled))
                        {
                            this.TrashIcon.IsVisible = true;
                        }
                        else
                        {
                            this.PhotoIcon.IsVisible = true;
                        }

                    }
                });
        }
    }
}
