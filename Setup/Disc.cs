/*
 * Checks a user-supplied copy of the console game against an embedded manifest of file sizes and
 * SHA-256 hashes, copies the verified files into a staging folder, then unpacks the embedded
 * package and builds music into that folder. ReadSource works out the input type. Folders are
 * searched breadth-first, and ZIP entries and XDVDFS disc images are indexed into the shared parts
 * map, keyed by normalized path. ImportFiles then copies and hashes every catalog file from that
 * map. Install and Update both build in a GUID-named sibling staging folder before moving results
 * into place, and Update backs up each replaced file and rolls back on failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

internal sealed class Disc
{
    /// <summary>
    /// One manifest row: the expected uppercase hex SHA-256, the exact byte length, and the
    /// normalized relative path.
    /// </summary>
    sealed class Item { public string Name, Hash; public long Bytes; }
    /// <summary>
    /// Shared parts all return the one open disc-image stream, and Offset is the file's absolute
    /// byte position in it; folder and ZIP parts open their own stream and leave Offset at zero.
    /// </summary>
    sealed class Part { public long Size, Offset; public Func<Stream> Open; public bool Shared; }
    /// <summary>
    /// 10 &lt;&lt; 30 is 10,737,418,240 bytes, the largest disc image accepted from a file or a ZIP
    /// entry.
    /// </summary>
    const long MaxImage = 10L << 30;
    const string DiscFolder = @"TRG\Base\IncredibleHulk\games\incredible_hulk\game";
    readonly CancellationToken cancel;
    readonly Action<int, string, string> callback;
    readonly bool en;
    readonly string stage, game;
    /// <summary>
    /// current counts bytes copied so far across all files and total is the sum of manifest sizes;
    /// together they drive the percentage in ImportFiles.
    /// </summary>
    long current, total;
    /// <summary>
    /// One counter shared by Folder and Walk, so a folder scan that ends in a disc image carries
    /// its count into the directory walk's limit.
    /// </summary>
    int visited;

    public static Stream Resource(string name)
    {
        var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        if (s == null) throw new IOException("Missing package resource " + name);
        return s;
    }
    readonly List<Item> catalog = new List<Item>();
    readonly Dictionary<string, Part> parts =
        new Dictionary<string, Part>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A 1 MiB buffer reused for every copy and for unpacking the image.
    /// </summary>
    readonly byte[] block = new byte[1 << 20];
    /// <summary>
    /// Sectors of directory tables already walked; a table reached twice aborts the walk, which
    /// stops loops in the image.
    /// </summary>
    readonly HashSet<uint> folders = new HashSet<uint>();

    public Disc(string staging, bool english, CancellationToken cancelToken,
        Action<int, string, string> progress)
    {
        stage = staging; game = Path.Combine(stage, DiscFolder);
        en = english; cancel = cancelToken; callback = progress;
        using (var manifest = new StreamReader(Resource("Disc.manifest")))
        {
            for (string line; (line = manifest.ReadLine()) != null;)
            {
                // Splitting into at most three parts keeps any spaces inside the path, which is
                // the last field.
                var p = line.Split(new[] { ' ' }, 3);
                var item = new Item { Hash = p[0], Bytes = long.Parse(p[1]), Name = p[2] };
                // The return value is dropped; the call only makes a malformed manifest path
                // throw.
                Normalize(item.Name);
                catalog.Add(item);
                total += item.Bytes;
            }
        }
        // Update looks up catalog entries by name, so a manifest with the wrong count or order is
        // rejected here.
        if (catalog.Count != 115 || catalog[0].Name != "default.xex")
            throw new InvalidDataException("Disc.manifest");
    }
    string T(string ru, string eng) { return en ? eng : ru; }
    /// <summary>
    /// Turns backslashes into slashes and drops a trailing slash, so "data\xenon\" becomes
    /// "data/xenon". It rejects control characters, colons, paths over 2048 chars, and any empty,
    /// ".", ".." or space- or dot-ended segment, so "a//b" fails.
    /// </summary>
    string Normalize(string s)
    {
        s = s.Replace('\\', '/').TrimEnd('/');
        if (s.Length == 0 || s.Length > 2048 || s.Any(c => c < 32 || c == ':') ||
            s.Split('/').Any(x => x == "" || x == "." || x == ".." || x.EndsWith(" ") || x.EndsWith(".")))
            throw new InvalidDataException(T("Недопустимый путь в архиве.", "Unsafe path in archive."));
        return s;
    }
    /// <summary>
    /// Every progress report also checks for cancellation, so long loops that report progress stop
    /// promptly.
    /// </summary>
    void Show(int pct, string ru, string eng, string label)
    { cancel.ThrowIfCancellationRequested(); callback(pct, T(ru, eng), label); }
    /// <summary>
    /// Resolves relative under root and requires the result to start with root plus a backslash.
    /// For root C:\Out and "data/x.bin" the result is C:\Out\data\x.bin. Results over 246
    /// characters throw.
    /// </summary>
    static string Canonical(string root, string relative)
    {
        string full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string path = Path.GetFullPath(Path.Combine(full, relative.Replace('/', '\\')));
        if (!path.StartsWith(full, StringComparison.OrdinalIgnoreCase) || path.Length > 246)
            throw new IOException("Invalid output path / Слишком длинный путь.");
        return path;
    }
    /// <summary>
    /// Only a three-character root such as "C:\" is checked, so UNC paths skip the test. The
    /// message rounds up to whole GiB, so a 1.5 GiB need shows as 2 GB.
    /// </summary>
    static void CheckSpace(string folder, long bytes)
    {
        string root = Path.GetPathRoot(folder);
        if (root.Length == 3 && new DriveInfo(root).AvailableFreeSpace < bytes)
            throw new IOException("Свободное место / Free space required   " +
                Math.Ceiling(bytes / 1073741824.0) + " GB");
    }
    void Register(string key, Part p)
    {
        key = Normalize(key);
        // Two sources mapping to the same normalized key, for example paths that differ only in
        // case, fail instead of one overwriting the other.
        if (parts.ContainsKey(key)) throw new InvalidDataException(T("Повторяющийся файл игры.", "Duplicate game file."));
        parts.Add(key, p);
    }
    /// <summary>
    /// start is the percentage at which this phase begins; copying moves progress from start up to
    /// 90.
    /// </summary>
    void ImportFiles(int start)
    {
        string prefix = null;
        foreach (var pair in parts)
            if (pair.Key.Equals("default.xex", StringComparison.OrdinalIgnoreCase) ||
                pair.Key.EndsWith("/default.xex", StringComparison.OrdinalIgnoreCase))
            {
                // A key "game/default.xex" gives prefix "game/", and a bare "default.xex" gives an
                // empty prefix.
                string p = pair.Key.Substring(0, pair.Key.Length - "default.xex".Length);
                // A candidate root counts only if index.ind sits beside it; two qualifying roots
                // throw.
                if (parts.ContainsKey(p + "data/xenon/index.ind")) { if (prefix != null) throw new InvalidDataException(T("Найдено несколько игр. Выбери одну папку.", "Several games found. Select a single folder.")); prefix = p; }
            }
        if (prefix == null) throw new InvalidDataException(T("Нужна версия для Xbox 360 с default.xex и data/xenon.", "Select an Xbox 360 copy containing default.xex and data/xenon."));
        // Every file's presence and size is checked before anything is written, so a wrong copy
        // fails without partial output.
        foreach (var item in catalog)
        {
            Part found;
            if (!parts.TryGetValue(prefix + item.Name, out found) || found.Size != item.Bytes)
                throw new InvalidDataException(T("Отсутствует или отличается файл USA GameStop — ", "Missing or different USA GameStop file — ") + item.Name);
        }
        // default.xex goes first. Image parts then follow in disc order for sequential reads;
        // folder and ZIP parts all have Offset zero, so the stable sort keeps manifest order.
        foreach (var item in catalog.OrderBy(i => i.Name == "default.xex" ? -1L : parts[prefix + i.Name].Offset))
        {
            var part = parts[prefix + item.Name];
            string to = Canonical(game, item.Name);
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            Stream src = part.Open();
            try
            {
                // The shared image stream was left wherever the previous file ended, so it must be
                // repositioned.
                if (part.Shared) src.Position = part.Offset;
                using (var dst = new FileStream(to, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, FileOptions.SequentialScan))
                using (var hash = SHA256.Create())
                {
                    long left = item.Bytes;
                    while (left > 0)
                    {
                        cancel.ThrowIfCancellationRequested();
                        // Reads never go past the expected size, which keeps the shared stream
                        // from running into the next file's data.
                        int n = src.Read(block, 0, (int)Math.Min(block.Length, left));
                        if (n <= 0) throw new EndOfStreamException(item.Name);
                        hash.TransformBlock(block, 0, n, null, 0); dst.Write(block, 0, n);
                        left -= n; current += n;
                        // Multiplying before dividing keeps precision. With start 1, total 1000
                        // and current 500, the value is 1 + 500*89/1000 = 45.
                        Show(start + (int)(current * (90 - start) / total), "Проверяем и копируем игру", "Checking and copying game files", item.Name);
                    }
                    // A separate stream that still has data after the expected bytes fails. The
                    // shared image stream is exempt because other data follows each file.
                    if (!part.Shared && src.ReadByte() != -1) throw new InvalidDataException(item.Name);
                    hash.TransformFinalBlock(block, 0, 0);
                    // BitConverter gives uppercase hex with dashes; once the dashes are stripped,
                    // the manifest hash must match exactly, case included.
                    if (BitConverter.ToString(hash.Hash).Replace("-", "") != item.Hash)
                        throw new InvalidDataException(T("Не совпадает SHA-256. Нужна проверенная версия USA GameStop. Файл — ", "SHA-256 mismatch. Use the USA GameStop release. File — ") + item.Name);
                }
            }
            finally
            {
                // The shared image stream belongs to the caller of Image and stays open for the
                // remaining files.
                if (!part.Shared) src.Dispose();
            }
        }
    }
    static FileStream ReadFile(string path) { return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, FileOptions.SequentialScan); }
    /// <summary>
    /// Breadth-first search from source, with each queued folder paired with its depth. Finding a
    /// game folder imports it at once; otherwise a single ISO, XISO or ZIP seen during the scan is
    /// used.
    /// </summary>
    void Folder(string source)
    {
        var queue = new Queue<Tuple<string, int>>(); queue.Enqueue(Tuple.Create(source, 0));
        var archives = new List<string>();
        while (queue.Count > 0)
        {
            cancel.ThrowIfCancellationRequested();
            var dir = queue.Dequeue();
            // The limit counts folders dequeued, so a very broad starting folder fails rather than
            // scanning a whole drive.
            if (++visited > 4096) throw new IOException(T("Выбери папку ближе к файлам игры.", "Select a more specific folder."));
            // A folder qualifies when both marker files exist. Only catalog names are registered,
            // and any that are missing are left for ImportFiles to report.
            if (File.Exists(Path.Combine(dir.Item1, "default.xex")) && File.Exists(Path.Combine(dir.Item1, @"data\xenon\index.ind")))
            {
                foreach (var item in catalog)
                {
                    string found = Canonical(dir.Item1, item.Name);
                    if (File.Exists(found))
                    {
                        // Checks every path component from the file up to, but not including, the
                        // game folder.
                        for (string p = found; !string.Equals(p, dir.Item1, StringComparison.OrdinalIgnoreCase) && p != null; p = Path.GetDirectoryName(p))
                            if ((File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new IOException("Reparse point / Ссылка в папке игры");
                        // found is declared inside the loop, so each Open lambda opens its own
                        // file.
                        Register(item.Name, new Part { Size = new FileInfo(found).Length, Open = () => ReadFile(found) });
                    }
                }
                ImportFiles(1); return;
            }
            // Folders at depth 12 are still tested as game roots but not descended into.
            if (dir.Item2 >= 12) continue;
            try
            {
                foreach (var entry in Directory.EnumerateFileSystemEntries(dir.Item1))
                {
                    cancel.ThrowIfCancellationRequested();
                    FileAttributes a = File.GetAttributes(entry);
                    if ((a & FileAttributes.ReparsePoint) != 0) continue;
                    if ((a & FileAttributes.Directory) != 0)
                    { if (!entry.Equals(stage, StringComparison.OrdinalIgnoreCase)) queue.Enqueue(Tuple.Create(entry, dir.Item2 + 1)); }
                    else if (IsImage(entry) || entry.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) archives.Add(entry);
                }
            }
            catch (UnauthorizedAccessException) { }
        }
        // Archives are used only when no game folder was found, because that case returns earlier.
        // ReadSource then dispatches on the file type.
        if (archives.Count == 1) ReadSource(archives[0]);
        else throw new IOException(archives.Count > 1 ? T("Несколько архивов. Укажи нужный файл.", "Several archives found. Choose one file.") : T("Игра в этой папке не найдена.", "No game was found in the selected folder."));
    }
    static bool IsImage(string file) { return file.EndsWith(".iso", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".xiso", StringComparison.OrdinalIgnoreCase); }
    void Zip(string file)
    {
        using (var raw = ReadFile(file))
        using (var zip = new ZipArchive(raw, ZipArchiveMode.Read, false))
        {
            if (zip.Entries.Count > 20000) throw new InvalidDataException(T("Слишком много файлов в ZIP.", "Too many ZIP entries."));
            var images = new List<ZipArchiveEntry>();
            foreach (var e in zip.Entries)
            {
                cancel.ThrowIfCancellationRequested();
                string k = Normalize(e.FullName);
                // Directory entries have an empty Name; they are normalized first so a bad
                // directory path still throws.
                if (e.Name.Length == 0) continue;
                if (IsImage(k)) images.Add(e);
                Register(k, new Part { Size = e.Length, Open = e.Open });
            }
            // A ZIP holding game files is imported directly. Otherwise it must hold exactly one
            // disc image, which is extracted and parsed.
            if (parts.Keys.Any(k => k.Equals("default.xex", StringComparison.OrdinalIgnoreCase) || k.EndsWith("/default.xex", StringComparison.OrdinalIgnoreCase)))
                ImportFiles(1);
            else if (images.Count != 1) throw new InvalidDataException(T("Нужен ZIP с одной игрой или одним ISO.", "Select a ZIP containing one game or a single ISO."));
            else
            {
                var entry = images[0];
                if (entry.Length < 65536 || entry.Length > MaxImage) throw new InvalidDataException("ISO / size");
                // Room is needed for the game files, the temporary image and 256 MiB of headroom.
                CheckSpace(stage, total + entry.Length + (256L << 20));
                string image = Path.Combine(stage, "disc.tmp");
                // The ZIP entries registered above are dropped so the image's own paths do not
                // collide with them.
                parts.Clear();
                using (var input = entry.Open())
                {
                    // DeleteOnClose removes the temporary image when the stream is disposed,
                    // including when an exception unwinds.
                    using (var output = new FileStream(image, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 131072, FileOptions.DeleteOnClose))
                    {
                        long left = entry.Length;
                        while (left > 0)
                        {
                            int n = input.Read(block, 0, (int)Math.Min(block.Length, left));
                            if (n <= 0) throw new EndOfStreamException("ISO");
                            output.Write(block, 0, n); left -= n;
                            // Unpacking fills 0 to 35 percent; halfway through a 4 GiB entry it
                            // shows 35*2/4 = 17.
                            Show((int)(35 * (entry.Length - left) / entry.Length), "Достаём образ диска", "Unpacking the disc image", "ZIP  /  ISO");
                        }
                        if (input.ReadByte() != -1) throw new InvalidDataException("ISO / size");
                        // Image reads the same stream and continues progress from 35.
                        output.Flush(); Image(output, 35);
                    }
                }
            }
        }
    }
    byte[] ReadAt(Stream s, long at, int count)
    {
        // count is capped at 8 MiB and must fit inside the stream, so a corrupt header cannot
        // force a huge allocation or a read past the end.
        if (at < 0 || at > s.Length - count || count < 0 || count > (8 << 20)) throw new InvalidDataException("XDVDFS / bounds");
        byte[] b = new byte[count]; s.Position = at;
        int r = 0;
        while (r < count) { int n = s.Read(b, r, count - r); if (n == 0) throw new EndOfStreamException("XDVDFS"); r += n; }
        return b;
    }
    /// <summary>
    /// A directory table is a binary tree of entries. At each entry: bytes 0-1 are the left offset,
    /// 2-3 the right, 4-7 the start sector, 8-11 the size, 12 the attributes, 13 the name length,
    /// and 14 onward the name.
    /// </summary>
    void Walk(Stream disc, long part, uint sector, uint bytes, string root, int depth)
    {
        // Depth, total tables, repeated sectors and table size are all bounded before anything is
        // read.
        if (depth > 16 || folders.Count >= 2048 || !folders.Add(sector) || bytes > (8 << 20)) throw new InvalidDataException("XDVDFS / directories");
        byte[] dir = ReadAt(disc, part + (long)sector * 2048, (int)bytes);
        var stack = new Stack<int>(); stack.Push(0);
        var seen = new HashSet<int>();
        while (stack.Count > 0)
        {
            cancel.ThrowIfCancellationRequested();
            int at = stack.Pop();
            // seen stops an entry being visited twice within one table, and visited caps entries
            // across the whole image.
            if (!seen.Add(at) || at + 14 > dir.Length || ++visited > 20000) throw new InvalidDataException("XDVDFS / table");
            int left = BitConverter.ToUInt16(dir, at), right = BitConverter.ToUInt16(dir, at + 2);
            // A left value of 0xFFFF marks an unused slot, which has no entry to read.
            if (left == 0xFFFF) continue;
            // Child offsets are stored in 4-byte units, so left = 3 points to byte 12 of the
            // table.
            if (left != 0) stack.Push(left * 4);
            if (right != 0) stack.Push(right * 4);
            uint extent = BitConverter.ToUInt32(dir, at + 4), size = BitConverter.ToUInt32(dir, at + 8);
            int nameLen = dir[at + 13];
            if (nameLen == 0 || at + 14 + nameLen > dir.Length) throw new InvalidDataException("XDVDFS / name");
            // Code page 28591 maps each byte to one character, so any name bytes decode without
            // failing.
            string localName = Encoding.GetEncoding(28591).GetString(dir, at + 14, nameLen);
            if (localName.Contains("\\") || localName.Contains("/")) throw new InvalidDataException("XDVDFS / path");
            string name = Normalize(root + localName);
            // Attribute bit 16 marks a subdirectory; an empty one (size 0) is skipped.
            if ((dir[at + 12] & 16) != 0) { if (size != 0) Walk(disc, part, extent, size, name + '/', depth + 1); continue; }
            // Sectors are 2048 bytes, so sector 100 in a partition at base 0 starts at byte
            // 204800.
            long offset = part + (long)extent * 2048;
            if (offset + size > disc.Length) throw new InvalidDataException("XDVDFS / extent");
            Register(name, new Part { Size = size, Offset = offset, Shared = true, Open = () => disc });
        }
    }
    /// <summary>
    /// Tries each candidate base offset in turn. The first whose volume descriptor carries the
    /// expected magic text is walked and imported; if none match, it throws.
    /// </summary>
    void Image(Stream disc, int start)
    {
        if (disc.Length > MaxImage) throw new InvalidDataException("ISO / size");
        foreach (long part in new[] { 0L, 0xFD90000L, 0x18300000L, 0x2080000L })
        {
            if (part + 65564 > disc.Length) continue;
            // The 28-byte descriptor holds 20 bytes of magic text, then the root table's sector
            // and its size.
            byte[] vol = ReadAt(disc, part + 65536, 28);
            if (Encoding.ASCII.GetString(vol, 0, 20) != "MICROSOFT*XBOX*MEDIA") continue;
            Walk(disc, part, BitConverter.ToUInt32(vol, 20), BitConverter.ToUInt32(vol, 24), "", 0);
            ImportFiles(start); return;
        }
        throw new InvalidDataException(T("Файл не похож на диск Xbox 360.", "This is not an Xbox 360 disc image."));
    }
    void ReadSource(string source)
    {
        if (Directory.Exists(source)) { Folder(source); return; }
        if (!File.Exists(source)) throw new FileNotFoundException(T("Выбери ISO, ZIP или папку с игрой.", "Choose an ISO, a ZIP or a game folder."));
        if (source.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) Zip(source);
        else if (IsImage(source)) { using (var disc = ReadFile(source)) Image(disc, 1); }
        else if (Path.GetFileName(source).Equals("default.xex", StringComparison.OrdinalIgnoreCase)) Folder(Path.GetDirectoryName(source));
        else throw new InvalidDataException(T("Поддерживаются ISO, XISO, ZIP и папка с игрой.", "Supported inputs are ISO, XISO, ZIP and extracted game folders."));
    }
    /// <summary>
    /// Checks space for the game plus 256 MiB before reading anything, then verifies and copies the
    /// game and installs the port into staging.
    /// </summary>
    public void Run(string source)
    {
        Show(0, "Ищем файлы Xbox 360", "Locating Xbox 360 files", "USA  /  GameStop");
        CheckSpace(stage, total + (256L << 20));
        ReadSource(Path.GetFullPath(source));
        InstallApp(game, false);
    }
    /// <summary>
    /// dataPath is where the verified disc files live: the staging copy on a fresh install, or the
    /// existing install's disc folder on update.
    /// </summary>
    void InstallApp(string dataPath, bool update)
    {
        Show(update ? 5 : 91, "Устанавливаем Project Gamma", "Installing Project Gamma", "DirectX 12");
        using (var package = Resource("Package.zip"))
        using (var zip = new ZipArchive(package, ZipArchiveMode.Read, false))
            foreach (var entry in zip.Entries)
            {
                cancel.ThrowIfCancellationRequested();
                string to = Canonical(stage, Normalize(entry.FullName));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                // CreateNew makes a package entry collide with an existing file and throw instead
                // of overwriting it.
                using (var source = entry.Open()) using (var dest = new FileStream(to, FileMode.CreateNew, FileAccess.Write)) source.CopyTo(dest);
            }
        foreach (string directory in new[] { @"Gamma\Saves", @"Gamma\Backups", @"Gamma\QA", "logs" })
            Directory.CreateDirectory(Path.Combine(stage, directory));
        Show(96, "Готовим музыку из твоего диска", "Preparing music from your disc", "WAVEBANK.ARC");
        Music.Build(Path.Combine(dataPath, @"data\xenon\WAVEBANK.ARC"), Path.Combine(stage, @"Gamma\Assets"), cancel);
        // Only fresh English installs get this file, so an update leaves the user's existing
        // setting alone.
        if (en && !update) File.WriteAllText(Path.Combine(stage, @"Gamma\settings.ini"), "[PC]\r\nRussian=0\r\n", Encoding.ASCII);
        Show(99, "Завершаем установку", "Finishing setup", "Project GAMMA.exe");
    }
    /// <summary>
    /// A folder counts as installed only when the version file, the executable and the copied
    /// default.xex all exist.
    /// </summary>
    public static bool Installed(string folder)
    {
        return File.Exists(Path.Combine(folder, "Gamma.version")) && File.Exists(Path.Combine(folder, "Project GAMMA.exe")) &&
            File.Exists(Path.Combine(folder, DiscFolder, "default.xex"));
    }
    /// <summary>
    /// Walks from path up through its parents to dest and throws on any existing reparse point. It
    /// also throws if dest is never reached, meaning path is outside it.
    /// </summary>
    static void CheckFolders(string dest, string path)
    {
        for (string p = path; !string.IsNullOrEmpty(p); p = Path.GetDirectoryName(p))
        {
            if ((File.Exists(p) || Directory.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Reparse point / Ссылка в папке установки");
            if (p.Equals(dest, StringComparison.OrdinalIgnoreCase)) return;
        }
        throw new IOException("Invalid destination");
    }
    public static void Update(string output, bool en, CancellationToken token, Action<int, string, string> report)
    {
        string dest = Path.GetFullPath(output).TrimEnd('\\', Path.DirectorySeparatorChar);
        if (!Installed(dest)) throw new IOException(en ? "Select the folder containing an installed copy of Gamma." : "Выбери папку установленной беты Gamma.");
        string old = File.ReadAllText(Path.Combine(dest, "Gamma.version")).Trim();
        // Version parsing throws on a malformed version file, which also stops the update.
        if (new Version(old) > new Version(VersionInfo.Number)) throw new IOException(en ? "A newer version is installed." : "Уже установлена более новая версия.");
        // Processes whose module path cannot be read are ignored; one running from inside dest
        // stops the update.
        foreach (var process in Process.GetProcessesByName("incredible_hulk"))
            using (process) { string p; try { p = process.MainModule.FileName; } catch { continue; } if (p.StartsWith(dest + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException(en ? "Close the game first." : "Сначала закрой игру."); }
        string parent = Path.GetDirectoryName(dest), work = Guid.NewGuid().ToString("N"), staging = Path.Combine(parent, ".Gamma-" + work);
        // The timestamp plus six GUID characters gives each update its own backup folder.
        string backup = Path.Combine(dest, "Gamma", "Backups", "Beta-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + work.Substring(0, 6));
        CheckFolders(dest, backup);
        CheckSpace(dest, 400L << 20);
        if (Directory.Exists(staging)) throw new IOException("Temporary folder busy");
        Directory.CreateDirectory(staging);
        try
        {
            // This instance only provides the catalog and InstallApp; Run is never called, so no
            // disc files are copied again.
            var disc = new Disc(staging, en, token, report);
            // The existing install's executable and music source are re-hashed, because the music
            // is rebuilt from WAVEBANK.ARC.
            foreach (Item item in disc.catalog.Where(x => x.Name == "default.xex" || x.Name == "data/xenon/WAVEBANK.ARC"))
            {
                string p = Canonical(Path.Combine(dest, DiscFolder), item.Name); CheckFolders(dest, p);
                using (FileStream s = ReadFile(p)) using (SHA256 h = SHA256.Create())
                    if (s.Length != item.Bytes || BitConverter.ToString(h.ComputeHash(s)).Replace("-", "") != item.Hash) throw new IOException(en ? "The disc files have changed." : "Файлы игры изменились.");
            }
            disc.InstallApp(Path.Combine(dest, DiscFolder), true);
            string[] files = Directory.GetFiles(staging, "*", SearchOption.AllDirectories);
            foreach (string from in files)
            {
                string rel = from.Substring(staging.Length + 1).Replace(Path.DirectorySeparatorChar, '\\'), to = Canonical(dest, rel); CheckFolders(dest, to);
                // Every staged file must fall within the allowed update set before any file in
                // dest is touched.
                if (!rel.StartsWith("Gamma\\Assets\\") && !rel.StartsWith("Gamma\\Direct\\") && rel != "Project GAMMA.exe" && rel != "README.txt" && rel != "Gamma.version") throw new IOException("Update scope");
                // Opening with no sharing fails while another process holds the file, so locked
                // files are caught before the commit begins.
                if (File.Exists(to)) using (File.Open(to, FileMode.Open, FileAccess.Read, FileShare.None)) { }
            }
            token.ThrowIfCancellationRequested();
            var committed = new List<string>();
            try
            {
                // Gamma.version is moved last, so a failure partway leaves the old version marker
                // in place.
                foreach (string from in files.OrderBy(f => f.EndsWith("Gamma.version") ? 1 : 0))
                {
                    string rel = from.Substring(staging.Length + 1), to = Canonical(dest, rel), backed = Canonical(backup, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(to));
                    if (File.Exists(to))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(backed));
                        // File.Replace moves the existing file into the backup path and the staged
                        // file into its place.
                        File.Replace(from, to, backed);
                    }
                    else File.Move(from, to);
                    committed.Add(rel);
                }
            }
            catch
            {
                // Undoes committed files in reverse order. A file with a backup is restored from
                // it; a newly added file is moved back into staging so the cleanup below removes
                // it.
                committed.Reverse();
                foreach (string path in committed)
                {
                    string orig = Canonical(dest, path), backed = Canonical(backup, path);
                    if (File.Exists(backed)) File.Replace(backed, orig, null);
                    else if (File.Exists(orig)) File.Move(orig, Canonical(staging, path));
                }
                throw;
            }
            report(100, en ? "Update complete" : "Обновление готово", "Project GAMMA.exe");
        }
        finally
        {
            // Deletes staging only if it is still the exact GUID-named folder under parent and not
            // a link.
            if (Directory.Exists(staging) && Path.GetDirectoryName(Path.GetFullPath(staging)) == parent &&
                Path.GetFileName(staging) == ".Gamma-" + work && (File.GetAttributes(staging) & FileAttributes.ReparsePoint) == 0)
                Directory.Delete(staging, true);
        }
    }
    public static void Install(string source, string output, bool en, CancellationToken token, Action<int, string, string> report)
    {
        if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(output)) throw new IOException(en ? "Choose the game and destination." : "Выбери игру и папку установки.");
        string dest = Path.GetFullPath(output).TrimEnd('\\', Path.DirectorySeparatorChar);
        string parent = Path.GetDirectoryName(dest);
        // Destination paths are limited to 145 characters so files deep in the install fit under
        // Canonical's 246-character limit.
        if (string.IsNullOrEmpty(parent) || dest.Length > 145 || File.Exists(dest)) throw new IOException(en ? "Choose a shorter, writable path." : "Выбери доступный путь короче 146 символов.");
        // Existing folders must be empty and not links.
        if (Directory.Exists(dest) && ((File.GetAttributes(dest) & FileAttributes.ReparsePoint) != 0 || Directory.EnumerateFileSystemEntries(dest).Any()))
            throw new IOException(en ? "Choose a new or empty folder. Your existing files are safe." : "Выбери новую или пустую папку. Все файлы остались на месте.");
        Directory.CreateDirectory(parent);
        string work = Guid.NewGuid().ToString("N"), staging = Path.Combine(parent, ".Gamma-" + work);
        if (Directory.Exists(staging) || File.Exists(staging)) throw new IOException("Temporary folder busy");
        Directory.CreateDirectory(staging);
        bool committed = false;
        try
        {
            new Disc(staging, en, token, report).Run(source);
            token.ThrowIfCancellationRequested();
            if (Directory.Exists(dest))
            {
                if ((File.GetAttributes(dest) & FileAttributes.ReparsePoint) != 0) throw new IOException("Destination is a link");
                // Non-recursive delete: dest was checked empty earlier, and anything added since
                // makes this throw rather than be removed.
                Directory.Delete(dest, false);
            }
            // staging and dest share a parent, so the whole install lands in one move; committed
            // stops the cleanup from deleting it.
            Directory.Move(staging, dest); committed = true;
            report(100, en ? "Ready to play" : "Всё готово", "Project GAMMA.exe");
        }
        finally
        {
            // Without a commit, the staging folder is removed, but only if it is still a non-link
            // ".Gamma-" folder directly under parent.
            if (!committed && Directory.Exists(staging) && Path.GetDirectoryName(Path.GetFullPath(staging)) == parent &&
                Path.GetFileName(staging).StartsWith(".Gamma-", StringComparison.Ordinal) && (File.GetAttributes(staging) & FileAttributes.ReparsePoint) == 0)
                Directory.Delete(staging, true);
        }
    }
}
