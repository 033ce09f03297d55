/*
 * Holds a task list view's inputs as Xamarin.Forms bindable properties: a list of Tarefa items,
 * two flags, a decimal total and two commands. Each CLR property only wraps GetValue and SetValue,
 * so the bindable property store is the single place the values live. Every property is declared
 * TwoWay, so values set on the control flow back to a bound source.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static LORRERA.Services.Responses.VisitaPrestador;

namespace LORRERA.CustomElements.Tasks
{
    public partial class TasksList : ContentView
    {
        public TasksList()
        {
            // Builds the view from its paired XAML; elements named there exist only after this
            // call.
            InitializeComponent();
        }

        /// <summary>
        /// The default list is created once, when this static field initializes, so every instance
        /// without its own Tasks value reads that same list.
        /// </summary>
        public static readonly BindableProperty TasksProperty = BindableProperty.Create(nameof(Tasks), typeof(IList<Tarefa>), typeof(TasksList),
            new List<Tarefa>(), BindingMode.TwoWay);

        /// <summary>
        /// Both flags start as false until a caller or binding sets them.
        /// </summary>
        public static readonly BindableProperty EditableProperty = BindableProperty.Create(nameof(Editable), typeof(bool), typeof(TasksList), false, BindingMode.TwoWay);
        public static readonly BindableProperty SummaryProperty = BindableProperty.Create(nameof(Summary), typeof(bool), typeof(TasksList), false, BindingMode.TwoWay);
        public static readonly BindableProperty TotalValueProperty = BindableProperty.Create(nameof(TotalValue), typeof(decimal), typeof(TasksList), null, BindingMode.TwoWay);
        /// <summary>
        /// Command defaults are null, so code that runs these commands must handle a missing
        /// command until one is bound.
        /// </summary>
        public static readonly BindableProperty OpenEditTaskCommandProperty = BindableProperty.Create(nameof(OpenEditTaskCommand), typeof(ICommand), typeof(TasksList), null, BindingMode.TwoWay);
        public static readonly BindableProperty OpenAddTaskCommandProperty = BindableProperty.Create(nameof(OpenAddTaskCommand), typeof(ICommand), typeof(TasksList), null, BindingMode.TwoWay);

        public IList<Tarefa> Tasks
        {
            get { return (IList<Tarefa>)GetValue(TasksProperty); }
            // Only assigning a new list raises a change notification; adding or removing items on
            // the current list does not go through SetValue.
            set { SetValue(TasksProperty, value); }
        }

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

        public decimal TotalValue
        {
            get { return (decimal)GetValue(TotalValueProperty); }
            set { SetValue(TotalValueProperty, value); }
        }

        public ICommand OpenEditTaskCommand
        {
            get { return (ICommand)GetValue(OpenEditTaskCommandProperty); }
            set { SetValue(OpenEditTaskCommandProperty, value); }
        }

        public ICommand OpenAddTaskCommand
        {
            get { return (ICommand)GetValue(OpenAddTaskCommandProperty); }
            set { SetValue(OpenAddTaskCommandProperty, value); }
        }
    }
}
