// Stand-in for the service's backend, WeChat sign-in pages, Baidu QR binding, payment provider and file host: entry point.
namespace ObneTix.Stub;

static class Program
{
    public static void Main(string[] args) => StubServer.Create(args).Run();
}
