// Runs Disc.Install with the Disc.manifest this test was built with; prints the outcome.
using System; using System.Threading;
static class DiscTest {
    static void Main(string[] a) {
        try { Disc.Install(a[0], a[1], true, CancellationToken.None, (n, t, f) => { }); Console.WriteLine("installed"); }
        catch (Exception e) { Console.WriteLine(e.GetType().Name + ": " + e.Message); }
    }
}
