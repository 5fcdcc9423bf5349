// Stand-in for the game's web services (MATSCH API and Cupid matchmaker): the process entry point.
namespace Backend;

static class Program
{
    static void Main(string[] args) => BackendApp.Build(args).Run();
}
