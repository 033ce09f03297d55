// Stand-in for ReactiveUI's old IActivatable marker interface, which ReactiveUI 20.1.1 no longer has (it has
// IActivatableView / IActivatableViewModel instead). The app's pages only list it among their interfaces.
namespace ReactiveUI
{
    public interface IActivatable { }
}
