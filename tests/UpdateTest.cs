// Runs UpdateChannel.Check and Fetch against the loopback release server; prints the outcome.
using System; using System.IO; using System.Threading;
static class UpdateTest {
    /// <summary>
    /// Always returns 0; the outcome is only the printed word: none, fetched, unavailable or bad
    /// digest.
    /// </summary>
    static int Main() {
        try {
            // Check reads the API address from GAMMA_RELEASES when that is set.
            var offer = UpdateChannel.Check(CancellationToken.None);
            if (offer == null) { Console.WriteLine("none"); return 0; }
            string folder = UpdateChannel.Fetch(offer, CancellationToken.None, p => { });
            // Prints the offered version and whether the asset file exists in the returned folder.
            Console.WriteLine("fetched " + offer.version + " " + File.Exists(Path.Combine(folder, VersionInfo.Asset)));
        }
        catch (FileNotFoundException) { Console.WriteLine("unavailable"); }
        catch (System.Security.Cryptography.CryptographicException) { Console.WriteLine("bad digest"); }
        return 0;
    }
}
