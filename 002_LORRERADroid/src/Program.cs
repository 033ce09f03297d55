// Android starts the [Activity(MainLauncher = true)] class itself; here the launcher of stubs/Android does it
// (a .NET program's entry point has to be in the program's own assembly).
static class Program
{
    static int Main(string[] args) => Android.App.Launcher.Main(args);
}
