// Stand-in for Xamarin.CommunityToolkit (not served here): AsyncCommand<T>, an ICommand whose
// ExecuteAsync returns the task of its delegate.
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Xamarin.CommunityToolkit.ObjectModel
{
    public interface IAsyncCommand<T> : ICommand
    {
        Task ExecuteAsync(T parameter);
    }

    public class AsyncCommand<T> : IAsyncCommand<T>
    {
        readonly Func<T, Task> _execute;

        public AsyncCommand(Func<T, Task> execute) => _execute = execute ?? throw new ArgumentNullException(nameof(execute));

        public Task ExecuteAsync(T parameter) => _execute(parameter);

        event EventHandler ICommand.CanExecuteChanged { add { } remove { } }
        bool ICommand.CanExecute(object parameter) => true;
        async void ICommand.Execute(object parameter) => await ExecuteAsync(parameter is T t ? t : default);
    }
}
