/*
 * Asks GitHub Releases for the newest build of VersionInfo.Repo, downloads its setup asset into a
 * new folder with a SHA-256 check, and starts that setup in upgrade mode. The API address is read
 * from the GAMMA_RELEASES environment variable when it is set, so a test run can use a local server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;

internal static class UpdateChannel
{
    /// <summary>
    /// Fields of one update offer filled by Check: the tag's version without a leading "v", the
    /// asset's download address, and its SHA-256 digest in upper-case hex so Fetch can compare it
    /// directly with BitConverter output.
    /// </summary>
    internal sealed class Offer { public string version, url, digest; }
    static string Api { get { return Environment.GetEnvironmentVariable("GAMMA_RELEASES") ?? "https://api.github.com"; } }
    static HttpClient Client()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("ProjectGamma/" + VersionInfo.Number);
        client.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");
        return client;
    }
    public static Offer Check(CancellationToken token)
    {
        string json;
        // Blocking on Result wraps any network or HTTP failure in AggregateException; it is
        // rethrown as FileNotFoundException with the real cause inside, the same type Fetch uses
        // for an unreachable asset.
        try { using (var client = Client()) json = client.GetStringAsync(Api + "/repos/" + VersionInfo.Repo + "/releases/latest").Result; }
        catch (AggregateException ex) { throw new FileNotFoundException("Release channel", ex.InnerException); }
        // The request itself does not take the token, so cancellation is only noticed here, before
        // parsing.
        token.ThrowIfCancellationRequested();
        string tag = Regex.Match(json, "\"tag_name\"\\s*:\\s*\"v?([0-9.]+)\"").Groups[1].Value;
        // A missing tag or one not newer than the running build means no offer; for example tag
        // "v1.4.0" against Number "1.3.2" goes on.
        if (tag == "" || new Version(tag) <= new Version(VersionInfo.Number)) return null;
        // Each match is one brace-delimited object with no nested braces that contains a "name"
        // field, so every release asset is tried in turn.
        foreach (Match asset in Regex.Matches(json, "\\{[^{}]*\"name\"\\s*:\\s*\"([^\"]+)\"[^{}]*\\}"))
        {
            if (asset.Groups[1].Value != VersionInfo.Asset) continue;
            string url = Regex.Match(asset.Value, "\"browser_download_url\"\\s*:\\s*\"([^\"]+)\"").Groups[1].Value;
            string digest = Regex.Match(asset.Value, "\"digest\"\\s*:\\s*\"sha256:([0-9a-fA-F]{64})\"").Groups[1].Value;
            // The first asset with the expected name and both a download address and a sha256
            // digest wins; one lacking either is skipped.
            if (url != "" && digest != "") return new Offer { version = tag, url = url, digest = digest.ToUpperInvariant() };
        }
        return null;
    }
    public static string Fetch(Offer offer, CancellationToken token, Action<int> progress)
    {
        // A fresh GUID-named folder per call keeps repeated downloads apart; it is deleted again
        // on any failure, so a returned folder always holds a fully verified file.
        string folder = Path.Combine(Path.GetTempPath(), "Gamma-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, VersionInfo.Asset);
        try
        {
            using (var client = Client())
            using (var response = client.GetAsync(offer.url, HttpCompletionOption.ResponseHeadersRead, token).Result.EnsureSuccessStatusCode())
            using (var input = response.Content.ReadAsStreamAsync().Result)
            using (var output = File.Create(file))
            using (var hash = SHA256.Create())
            {
                // Without a Content-Length, total stays 0 and progress is never reported.
                long total = response.Content.Headers.ContentLength ?? 0, done = 0;
                byte[] block = new byte[81920];
                for (int n; (n = input.Read(block, 0, block.Length)) > 0;)
                {
                    token.ThrowIfCancellationRequested();
                    output.Write(block, 0, n); hash.TransformBlock(block, 0, n, null, 0); done += n;
                    // The long product avoids overflow on large files; 40 MB done of 80 MB reports
                    // 50.
                    if (total > 0) progress((int)(done * 100 / total));
                }
                // A zero-length final block closes the hash after all data went through
                // TransformBlock.
                hash.TransformFinalBlock(block, 0, 0);
                // A mismatch throws, and the general catch below deletes the folder before
                // rethrowing.
                if (BitConverter.ToString(hash.Hash).Replace("-", "") != offer.digest) throw new CryptographicException("SHA-256 mismatch");
            }
        }
        catch (AggregateException ex) { Directory.Delete(folder, true); throw new FileNotFoundException("Release asset", ex.InnerException); }
        catch { Directory.Delete(folder, true); throw; }
        return folder;
    }
    public static void Apply(string folder, string version)
    {
        // Trimming the trailing separator keeps a final backslash from escaping the closing quote
        // of the argument.
        string game = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        // The setup gets "--upgrade", the quoted game folder and the launcher's process id; the
        // Process object is disposed at once, so nothing waits for it.
        Process.Start(new ProcessStartInfo(Path.Combine(folder, VersionInfo.Asset), "--upgrade \"" + game + "\" " + Process.GetCurrentProcess().Id) { UseShellExecute = false }).Dispose();
    }
}
