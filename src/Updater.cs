/*
 * Run drives one pass on a worker thread. It loads the saved list and fetches the server's, lets
 * SelfUpdate hand over to a new launcher, then builds two plans: Check for ordinary files and
 * CheckRes for records in the packed data files. Download fetches every differing object once into
 * the update folder, keyed by its digest. WaitFree blocks until nothing to be written is open,
 * then ApplyRes and Apply install from that folder. The window polls the public volatile flags and
 * the Interlocked counters while a pass runs, and Stop sets a flag that every worker loop polls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Graphite {

// Brings the game folder in line with the server's file list: downloads what is missing or differs and installs it, and can verify a whole folder file by file.
//   Files: ordinary files under the game folder, the launcher itself among them.
//   Res: game data records, kept in the packed data files and their index.
// The local copy of the list, the hash cache, the state of the game data and the log live in a "launcher" folder under the game folder.
// Every plan is worked out first; the local list is saved only once the whole plan has been carried out.
// Files the game has open are waited for; the launcher itself is never removed.
internal class Updater
{
    /// <summary>
    /// The root that every path in the list is combined onto, and where the game executable and the
    /// data files are looked for.
    /// </summary>
    readonly string gameDir;
    readonly string dataDir;                 // launcher\ under the game folder
    /// <summary>
    /// Holds the downloaded objects, each named by its digest, until they are installed;
    /// CleanUpdateDir empties it after a pass that reached the server.
    /// </summary>
    readonly string updDir;
    readonly string selfPath;                // this launcher, whatever the folder calls it
    readonly string restartArgs;             // the arguments this launcher was started with
    readonly string url;                     // the update server's address
    readonly bool justUpdated;               // this run came after the launcher replaced itself
    /// <summary>
    /// False when the caller turned updates off or the server address is blank, so a blank address
    /// is the same as updates being off.
    /// </summary>
    readonly bool enabled;

    /// <summary>
    /// These fields are written by the update thread and polled by the window. Finished is set only
    /// in Run's finally, and PlayOk says whether the game may start even while Problem is set.
    /// </summary>
    public volatile string Phase = "start";  // start || check || download || wait || apply || restart || done
    public volatile string Label = "Checking for updates";
    public volatile bool Finished;
    public volatile bool PlayOk;
    public volatile bool Problem;
    public volatile bool Offline;
    public volatile string VersionText = "";
    /// <summary>
    /// What these count changes with the phase: bytes while checking and downloading, items while
    /// installing. They are 64-bit, so they are read through Interlocked.Read to avoid torn reads.
    /// </summary>
    long done;
    long total;
    public long Done { get { return Interlocked.Read(ref done); } }
    public long Total { get { return Interlocked.Read(ref total); } }
    /// <summary>
    /// Workers raise these with Interlocked.Increment, and a plain read of an int is already
    /// atomic.
    /// </summary>
    int filesDone;
    int filesTotal;
    public int FilesDone { get { return filesDone; } }
    public int FilesTotal { get { return filesTotal; } }
    /// <summary>
    /// Polled by every worker loop and by WaitFree; each phase that sees it set throws
    /// OperationCanceledException, which Run reports as a failure.
    /// </summary>
    volatile bool stop;
    /// <summary>
    /// The game-relative paths that Apply put in place, in the order it wrote them.
    /// </summary>
    public readonly List<string> Applied = new List<string>();
    /// <summary>
    /// Serialises log writes, because up to four download threads log retries at once.
    /// </summary>
    readonly object logGate = new object();

    /// <summary>
    /// Used by Replace to rename over an existing file.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool MoveFileEx(string from, string to, int flags);
    /// <summary>
    /// Used with QueryFullProcessImageName by GameRunning to learn which folder a running game
    /// process was started from.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr OpenProcess(int access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);
    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(IntPtr h);

    public Updater(string gameDir, string url, bool enabled, string selfPath, string restartArgs, bool justUpdated)
    {
        this.gameDir = gameDir;
        dataDir = Path.Combine(gameDir, "launcher");
        updDir = Path.Combine(dataDir, "update");
        url = (url ?? "").Trim();
        if (url.Length > 0 && !url.EndsWith("/")) url += "/";
        this.url = url;
        this.enabled = enabled && url.Length > 0;
        this.selfPath = selfPath;
        this.restartArgs = restartArgs;
        this.justUpdated = justUpdated;
    }

    // SHA-256: the hardware-assisted provider is several times faster than the managed code on a processor that has it.
    public static SHA256 NewSha()
    {
        // If the hardware-assisted provider cannot be created on this system, the managed
        // implementation gives the same digests.
        try { return new SHA256CryptoServiceProvider(); }
        catch (Exception) { return new SHA256Managed(); }
    }

    // What the bar's figure after the name says right now: megabytes while downloading, files while checking, waiting or installing.
    public string Right()
    {
        // Reads Phase once per case check, so a phase change made by the worker between calls only
        // changes what the next call shows.
        switch (Phase)
        {
            case "download": return Mb(Done) + " / " + Mb(Total) + " MB";
            case "check": case "apply": case "wait": return FilesDone.ToString("N0") + " / " + FilesTotal.ToString("N0");
            default: return FilesTotal > 0 ? FilesTotal.ToString("N0") + " files" : "";
        }
    }
    static string Mb(long b)
    {
        // For example, 52,428,800 bytes shows as "50.0", while anything of 100 MB or more drops
        // the decimal, so 209,715,200 bytes shows as "200".
        double mb = b / 1048576.0;
        return mb.ToString(b >= 100 * 1048576 ? "N0" : "N1");
    }

    // launcher\update.log, newest last; started over once it has grown past 512 KB.
    void Log(string s)
    {
        try
        {
            lock (logGate)
            {
                Directory.CreateDirectory(dataDir);
                string path = Path.Combine(dataDir, "update.log");
                // Deleting the file before appending is what restarts the log: the line written
                // next is the first line of a new file.
                if (File.Exists(path) && new FileInfo(path).Length > 512 * 1024) File.Delete(path);
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + s + "\r\n");
            }
        }
        catch (Exception) { }
    }

    // The whole pass: renew this launcher, download what is missing or differs, install it, say so. The game may still start
    // when the server cannot be reached but what is in place already matches.
    public void Run(bool full)
    {
        try
        {
            Log("---- launcher 2.1 start" + (full ? " (repair)" : "") + (justUpdated ? " (after a launcher update)" : "") + ", folder " + gameDir);
            // This runs before the enabled check, so .old copies from an earlier self-update are
            // removed even when updates are off.
            CleanOldLaunchers();
            if (!enabled)
            {
                Label = "Updates off (launcher.ini)";
                PlayOk = true;
                Log("updates are off");
                return;
            }
            // A folder with this subfolder is never touched, and the game may start at once.
            if (Directory.Exists(Path.Combine(gameDir, "DevResource")))
            {
                Label = "Updates off (developer folder)";
                PlayOk = true;
                Log("updates are off: this folder has DevResource (a developer folder)");
                return;
            }
            // Null when the saved list or its signature is missing or cannot be parsed.
            Manifest local = LoadLocal();
            Manifest remote = null;
            // Any failure here, network or parse, counts as offline; the pass goes on with the
            // local list alone.
            try { remote = Fetch(local); }
            catch (Exception e) { Log("update server: " + e.Message); Offline = true; }
            // A server list older than the one this folder already has is ignored.
            if (remote != null && local != null && string.CompareOrdinal(remote.Version, local.Version) < 0)
            {
                Log("the server's list " + remote.Version + " is older than this folder's " + local.Version + ": ignored");
                remote = null;
            }
            // The server's list wins when there is one. Remote equals local when Fetch found the
            // same signature and handed back the local object itself.
            Manifest m = remote ?? local;
            if (m == null)
            {
                Label = "Update server not reachable";
                Problem = true;
                PlayOk = true;
                return;
            }
            VersionText = m.Version;
            Log("file list " + m.Version + ", " + m.Files.Count + " files, " + m.Res.Count + " resources" + (remote == null ? " (local copy)" : (remote == local ? " (unchanged on the server)" : "")));
            // The launcher replaces itself first and restarts if it did; the game files and the game data follow.
            if (remote != null && SelfUpdate(m)) return;
            List<ManifestEntry> need = Check(m, full);
            ResPlan plan = CheckRes(m, full);        // the game data, hashed and compared the same way
            int mismatch = need.Count + plan.Need.Count;
            // Records to drop with nothing to write still go through the install path below, so
            // the index is rewritten without them.
            if (mismatch == 0 && plan.Drop == 0)
            {
                // The saved list is rewritten only when the server's list is a different one;
                // obsolete files are judged against the previous list first.
                if (remote != null && remote != local)
                {
                    RemoveObsolete(local, m);
                    SaveLocal(m);
                }
                // Objects left over from an earlier interrupted pass are only cleared when the
                // server was reached.
                if (remote != null) CleanUpdateDir();
                Label = (full ? "All files verified" : "Files up to date") + (remote == null ? " · update server offline" : "");
                PlayOk = true;
                Log("up to date");
                return;
            }
            if (mismatch > 0) Log(mismatch + " item(s) differ, first: " + (need.Count > 0 ? need[0].Path : "resource " + plan.Need[0].Path));
            // Without the server the differing items cannot be fetched; the game may still start,
            // with Problem raised so the window can say so.
            if (remote == null && mismatch > 0)
            {
                Label = mismatch.ToString("N0") + " file(s) missing or changed · update server offline";
                Problem = true;
                PlayOk = true;
                return;
            }
            // One download for both lists; the game data's size is counted in for the free space check.
            List<ManifestEntry> all = new List<ManifestEntry>(need);
            all.AddRange(plan.Need);
            long extra = 0;
            // Records are counted again for the free-space check because each one sits in the
            // update folder and is also copied into a data file.
            foreach (ManifestEntry e in plan.Need) extra += e.Size;
            // When only drops are pending, nothing is downloaded.
            if (all.Count > 0) Download(all, extra);
            // Nothing is written before every target is free, so an install never stops halfway
            // because the game held a file.
            WaitFree(need, plan);
            ApplyRes(plan);                          // the game data first, then the files
            Apply(need);
            // The new list is saved only after every write succeeded; a failure above leaves the
            // old list in place, and the next pass repeats the comparison.
            if (remote != null && remote != local)
            {
                RemoveObsolete(local, m);
                SaveLocal(m);
            }
            CleanUpdateDir();
            Phase = "done";
            // With no mismatches this branch was reached only for drops, so the label says "up to
            // date".
            Label = mismatch > 0 ? "Updated · " + mismatch.ToString("N0") + " file" + (mismatch == 1 ? "" : "s") : "Files up to date";
            PlayOk = true;
            Log("update applied: " + need.Count + " file(s), " + plan.Need.Count + " resource(s), " + plan.Drop + " resource(s) removed, list " + m.Version);
        }
        catch (Exception e)
        {
            Label = "Update failed: " + e.Message;
            Problem = true;
            PlayOk = false;
            Log("FAILED: " + e);
        }
        finally
        {
            // During a restart the flags are left alone, so the window keeps showing the hand-over
            // instead of a finished pass.
            if (Phase != "restart")
            {
                Phase = "done";         // the bar and the window stop whatever the exit
                Finished = true;
            }
        }
    }

    /// <summary>
    /// Only sets the flag; the running phase notices it at its next loop check.
    /// </summary>
    public void Stop() { stop = true; }

    // Requests to the update server.
    HttpWebRequest Http(string address)
    {
        // Timeout covers connecting and receiving the headers; ReadWriteTimeout covers each read
        // of the body, so a stalled download fails after 30 seconds of silence.
        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(address);
        r.Proxy = null;                 // the system proxy lookup is slow and the server answers directly
        r.Timeout = 15000;
        r.ReadWriteTimeout = 30000;
        r.UserAgent = "FenraTor/2.1";
        r.KeepAlive = true;
        return r;
    }

    byte[] Get(string address)
    {
        HttpWebRequest r = Http(address);
        // Used only for the signature and the packed list.
        r.Timeout = 7000;               // the small files: a dead connection is noticed sooner
        using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
        using (Stream st = resp.GetResponseStream())
        using (MemoryStream ms = new MemoryStream())
        {
            byte[] buf = new byte[64 * 1024];
            int n;
            while ((n = st.Read(buf, 0, buf.Length)) > 0)
            {
                ms.Write(buf, 0, n);
                // Anything over 64 MB aborts with an IOException, which Fetch passes up without
                // retrying.
                if (ms.Length > 64 * 1024 * 1024) throw new IOException("the file list is too large");
            }
            return ms.ToArray();
        }
    }
    /// <summary>
    /// Unpacked output over 256 MB throws InvalidDataException, the same type a damaged gzip
    /// throws, so Fetch retries both.
    /// </summary>
    static byte[] Gunzip(byte[] packed)
    {
        using (GZipStream gz = new GZipStream(new MemoryStream(packed), CompressionMode.Decompress))
        using (MemoryStream ms = new MemoryStream())
        {
            byte[] buf = new byte[64 * 1024];
            int n;
            while ((n = gz.Read(buf, 0, buf.Length)) > 0)
            {
                ms.Write(buf, 0, n);
                if (ms.Length > 256 * 1024 * 1024) throw new InvalidDataException("the file list is too large");
            }
            return ms.ToArray();
        }
    }
    /// <summary>
    /// A null on either side counts as different, so a missing local signature never matches.
    /// </summary>
    static bool Same(byte[] a, byte[] b)
    {
        if (a == null || b == null || a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }

    // The server's list. The small signature file comes first: when it matches what the folder already has, the list itself is not downloaded.
    // A certificate failure over https is not passed by: the run goes on as when the server cannot be reached.
    Manifest Fetch(Manifest local)
    {
        // Only InvalidDataException from unpacking or parsing is retried: three tries, 800 ms
        // apart. A network error from Get propagates at once, and after three bad lists the last
        // error is rethrown.
        Exception last = null;
        for (int attempt = 0; attempt < 3; attempt++)
        {
            // A query string that changes every time keeps caches from handing back an older copy.
            string nocache = "?t=" + DateTime.UtcNow.Ticks;
            byte[] sig = Get(url + "manifest.sig" + nocache);
            // A matching signature returns the local object itself, which is how Run recognises an
            // unchanged list.
            if (local != null && Same(sig, local.Sig)) return local;
            byte[] packed = Get(url + "manifest.gz" + nocache);
            // The signature stored with the parsed list is the one fetched in this same attempt.
            try { return Manifest.Parse(Gunzip(packed), sig); }
            catch (InvalidDataException e) { last = e; Thread.Sleep(800); }
        }
        throw last;
    }
    /// <summary>
    /// The saved list is usable only when both files are there; any failure is logged and treated
    /// as having no list.
    /// </summary>
    Manifest LoadLocal()
    {
        try
        {
            string p = Path.Combine(dataDir, "files.manifest");
            string s = Path.Combine(dataDir, "files.sig");
            if (!File.Exists(p) || !File.Exists(s)) return null;
            return Manifest.Parse(File.ReadAllBytes(p), File.ReadAllBytes(s));
        }
        catch (Exception e) { Log("local file list not usable: " + e.Message); return null; }
    }
    /// <summary>
    /// Each file is written through its own temporary copy, so neither is ever left half-written.
    /// </summary>
    void SaveLocal(Manifest m)
    {
        Directory.CreateDirectory(dataDir);
        WriteAtomic(Path.Combine(dataDir, "files.sig"), m.Sig);
        WriteAtomic(Path.Combine(dataDir, "files.manifest"), m.Raw);
    }
    /// <summary>
    /// The whole content is in the .tmp file before the rename, so the destination holds either the
    /// old bytes or all of the new ones.
    /// </summary>
    static void WriteAtomic(string path, byte[] data)
    {
        File.WriteAllBytes(path + ".tmp", data);
        Replace(path + ".tmp", path);
    }
    // Replacing the destination may mean overwriting a file whose attribute is read-only, which the rename alone does not do.
    static void Replace(string from, string to)
    {
        if (File.Exists(to))
        {
            // a read-only attribute would stop the rename; strip the read-only flag
            FileAttributes attr = File.GetAttributes(to);
            if ((attr & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(to, attr & ~FileAttributes.ReadOnly);
        }
        // Flag 1 is MOVEFILE_REPLACE_EXISTING and flag 8 is MOVEFILE_WRITE_THROUGH, so the call
        // returns only once the rename has reached the disk. The error text comes from the last
        // Win32 error.
        if (!MoveFileEx(from, to, 1 | 8))
            throw new IOException("cannot replace " + Path.GetFileName(to) + ": " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
    }

    /// <summary>
    /// Both tests must pass: an entry with the launcher's name at another location, or a launcher
    /// run from elsewhere, is treated like any other file.
    /// </summary>
    bool IsSelf(ManifestEntry e)
    {
        // the list's entry for this launcher, at the path this launcher runs from
        return string.Equals(e.Path, "FenraTor.exe", StringComparison.OrdinalIgnoreCase)
            && string.Equals(Path.GetFullPath(Path.Combine(gameDir, e.Path)), Path.GetFullPath(selfPath), StringComparison.OrdinalIgnoreCase);
    }
    // The .old copies a previous update left behind while the old launcher was still running.
    void CleanOldLaunchers()
    {
        // An earlier launcher may still be exiting and holding its .old file, so deletion is
        // retried up to ten times, 300 ms apart, for about three seconds in all. A directory that
        // cannot be listed ends the attempt.
        for (int attempt = 0; attempt < 10; attempt++)
        {
            string[] left;
            try { left = Directory.GetFiles(gameDir, "FenraTor.exe.old*"); }
            catch (Exception) { return; }
            if (left.Length == 0) return;
            bool stillThere = false;
            foreach (string f in left)
                try { File.Delete(f); }
                catch (Exception) { stillThere = true; }
            if (!stillThere) return;
            Thread.Sleep(300);
        }
    }
    // A launcher in the list that differs from this file is downloaded, put in place and started with this run's arguments plus --updated.
    // A launcher that still differs right after its update is not tried again in that run.
    // True: this process handed over to the fresh copy and must stop here.
    bool SelfUpdate(Manifest m)
    {
        ManifestEntry self = null;
        foreach (ManifestEntry e in m.Files) if (IsSelf(e)) { self = e; break; }
        if (self == null) return false;
        string current;
        // The running file is hashed directly; opening it for reading with sharing works even
        // while it executes.
        using (SHA256 sha = NewSha()) current = HashFile(selfPath, sha, new byte[1 << 20], false);
        if (current == self.Sha) return false;
        if (justUpdated)
        {
            Log("the launcher still differs from the file list right after its update: not trying again in this run");
            return false;
        }
        Phase = "download";
        Label = "Updating the launcher";
        // The bar shows this one file alone while the launcher is fetched.
        Interlocked.Exchange(ref total, self.Size);
        Interlocked.Exchange(ref done, 0);
        filesTotal = 1;
        filesDone = 0;
        Directory.CreateDirectory(updDir);
        // On return, the verified object sits in the update folder under its digest; a failure
        // propagates to Run.
        DownloadWithRetry(self);
        string incoming = Path.Combine(updDir, self.Sha);     // the downloader checked its size and digest already
        string old = selfPath + ".old";
        // Finds a name the running file can move to: an old .old is deleted, and when that fails
        // the next numbered name is tried. For example, a locked .old and a free .old1 give .old1,
        // and CleanOldLaunchers' pattern matches every one of them.
        for (int i = 1; File.Exists(old); i++)
        {
            try { File.Delete(old); }
            catch (Exception) { old = selfPath + ".old" + i; }
        }
        File.Move(selfPath, old);                             // the running file cannot be overwritten, but it can be renamed
        // If the new copy cannot be moved in, the old one is renamed back so the folder still has
        // a launcher, and the error goes to Run.
        try { File.Move(incoming, selfPath); }
        catch (Exception) { File.Move(old, selfPath); throw; }
        Log("launcher replaced (" + current.Substring(0, 12) + " -> " + self.Sha.Substring(0, 12) + "), restarting");
        Phase = "restart";
        Label = "Restarting the launcher";
        // With no original arguments this becomes just "--updated" after Trim. The new process
        // sees that flag and will not loop on a launcher that still differs.
        Process.Start(new ProcessStartInfo(selfPath, (restartArgs + " --updated").Trim())
        {
            WorkingDirectory = gameDir,
            UseShellExecute = false,
        });
        Environment.Exit(0);
        return true;
    }

    // Runs |work| on |threads| threads until they return; which item to work on is the caller's, most of the time an increment of a shared counter.
    static void Parallel(int threads, ThreadStart work)
    {
        // At least one thread always runs, even for a count of zero. The threads are background
        // threads, so they never keep the process alive on their own.
        var ts = new List<Thread>();
        for (int i = 0; i < Math.Max(1, threads); i++)
        {
            Thread t = new Thread(work);
            t.IsBackground = true;
            t.Start();
            ts.Add(t);
        }
        foreach (Thread t in ts) t.Join();
    }
    // Hashes a file with the caller's algorithm and buffer; |count| adds the bytes read to the progress counter.
    string HashFile(string path, SHA256 sha, byte[] buf, bool count)
    {
        // Resets a hasher that the caller reuses from file to file.
        sha.Initialize();
        // Other programs may keep writing or deleting the file while it is read, so a file held
        // open elsewhere is still hashed instead of failing.
        using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan))
        {
            int n;
            while ((n = fs.Read(buf, 0, buf.Length)) > 0)
            {
                sha.TransformBlock(buf, 0, n, null, 0);
                if (count) Interlocked.Add(ref done, n);
            }
        }
        // An empty final block finishes the digest after all data went through TransformBlock.
        sha.TransformFinalBlock(buf, 0, 0);
        return Hex(sha.Hash);
    }
    /// <summary>
    /// Lower-case, two characters per byte: a SHA-256 digest becomes 64 characters, the width that
    /// LoadState's fixed offsets expect.
    /// </summary>
    internal static string Hex(byte[] b)
    {
        StringBuilder sb = new StringBuilder(b.Length * 2);
        foreach (byte x in b) sb.Append(x.ToString("x2"));
        return sb.ToString();
    }

    // Hashing is done by several threads. A file that does not match the list is downloaded again.
    // |full| hashes every file; otherwise one hashed before is trusted while it is still the same: same digest in the list, size and date.
    List<ManifestEntry> Check(Manifest m, bool full)
    {
        Phase = "check";
        Label = full ? "Verifying all files" : "Checking files";
        // Each cache line is "<sha> <size> <ticks> <path>", split into at most four fields so a
        // path containing spaces stays whole. For example, "… 1024 … data\my file.bin" is keyed by
        // "data\my file.bin".
        string cachePath = Path.Combine(dataDir, "verify.cache");
        var cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!full && File.Exists(cachePath))
        {
            try
            {
                foreach (string line in File.ReadAllLines(cachePath))
                {
                    string[] f = line.Split(new char[] { ' ' }, 4);
                    // Lines with fewer than four fields are skipped; a later line for the same
                    // path overwrites an earlier one.
                    if (f.Length == 4) cache[f[3]] = f[0] + " " + f[1] + " " + f[2];
                }
            }
            catch (Exception) { cache.Clear(); }
        }
        int n = m.Files.Count;
        // Indexed like m.Files, so each thread writes only its own slots and no lock is needed.
        string[] stamps = new string[n];   // a rewritten cache
        bool[] bad = new bool[n];          // true where the file does not match the list
        long todo = 0;
        // Every size is counted, including files later trusted from the cache, which are credited
        // without being read.
        foreach (ManifestEntry e in m.Files) todo += e.Size;       // the bytes the check goes through
        Interlocked.Exchange(ref total, todo);
        Interlocked.Exchange(ref done, 0);
        filesTotal = n;
        filesDone = 0;

        // Starts at -1 so that the first Interlocked.Increment hands out index 0.
        int next = -1;                     // the last index handed out
        int hashed = 0;                    // files that needed reading (the log)
        // few threads: a disk cannot serve many at once. Each thread has its own buffer and hasher.
        Parallel(Math.Min(4, Environment.ProcessorCount), delegate
        {
            byte[] buf = new byte[1 << 20];
            using (SHA256 sha = NewSha())
            while (!stop)
            {
                int i = Interlocked.Increment(ref next);
                if (i >= n) break;
                ManifestEntry e = m.Files[i];
                bool good = false;
                bool read = false;     // not read: counted in full below
                // Skipped here because a different launcher would already have been replaced and
                // the process restarted.
                if (IsSelf(e))
                {
                    good = true;       // the launcher was checked by SelfUpdate
                }
                else
                {
                    try
                    {
                        FileInfo fi = new FileInfo(Path.Combine(gameDir, e.Path));
                        // A missing file or a wrong size fails without any reading.
                        if (fi.Exists && fi.Length == e.Size)
                        {
                            // The stamp contains the list's digest, so a new list naming a new
                            // digest forces a rehash even if the file itself is untouched.
                            string st = e.Sha + " " + e.Size + " " + fi.LastWriteTimeUtc.Ticks;
                            string known;
                            if (cache.TryGetValue(e.Path, out known) && known == st)
                                good = true;
                            else
                            {
                                read = true;
                                Interlocked.Increment(ref hashed);
                                good = HashFile(fi.FullName, sha, buf, true) == e.Sha;
                            }
                            // Only good files go back into the cache, so a bad file is hashed
                            // again on the next run.
                            if (good) stamps[i] = st + " " + e.Path;
                        }
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
                // Files not read are credited in full, so done reaches total once every file is
                // decided.
                if (!read) Interlocked.Add(ref done, e.Size);
                bad[i] = !good;
                Interlocked.Increment(ref filesDone);
            }
        });
        if (stop) throw new OperationCanceledException("stopped");
        List<string> kept = new List<string>();
        List<ManifestEntry> need = new List<ManifestEntry>();
        for (int i = 0; i < n; i++)
        {
            if (stamps[i] != null) kept.Add(stamps[i]);
            if (bad[i]) need.Add(m.Files[i]);
        }
        // The cache is rebuilt from this check alone, in list order; failing to write it only
        // costs a rehash next time.
        try { Directory.CreateDirectory(dataDir); File.WriteAllLines(cachePath, kept.ToArray()); }
        catch (Exception) { }
        Log("checked " + n + " files, hashed " + hashed + ", differ " + need.Count);
        return need;
    }

    // ---- downloading ----

    // One resumable download per differing object; each finished object is named by its digest in the update folder and checked as it is accepted.
    // Up to 4 are downloaded at once, one connection each; a compressed object is unpacked before it is checked.
    void Download(List<ManifestEntry> need, long extra)
    {
        // Several files may carry the same content: each object is fetched once.
        var uniq = new Dictionary<string, ManifestEntry>();
        // The first entry for a digest is kept, and its size and path stand for all entries
        // sharing it.
        foreach (ManifestEntry e in need) if (!uniq.ContainsKey(e.Sha)) uniq[e.Sha] = e;
        var todo = new List<ManifestEntry>(uniq.Values);
        long bytes = 0;
        // Unpacked sizes: progress for compressed objects is scaled to these in DownloadObject.
        foreach (ManifestEntry e in todo) bytes += e.Size;
        Phase = "download";
        Label = "Downloading update · " + todo.Count.ToString("N0") + " file" + (todo.Count == 1 ? "" : "s");
        Interlocked.Exchange(ref total, bytes);
        Interlocked.Exchange(ref done, 0);
        filesTotal = todo.Count;
        filesDone = 0;
        Directory.CreateDirectory(updDir);
        try
        {
            // When DriveInfo rejects the path's root, as with a network share, the free-space
            // check is skipped rather than failing the update.
            DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(gameDir)));
            // the new objects, the game data written on top of them, and 64 MB to spare
            if (drive.AvailableFreeSpace < bytes + extra + 64 * (long)1048576) throw new IOException("not enough free disk space (" + Mb(bytes + extra) + " MB needed)");
        }
        catch (ArgumentException) { }
        Log("downloading " + todo.Count + " object(s), " + Mb(bytes) + " MB");

        int next = -1;
        Exception fail = null;
        object gate = new object();
        // One thread per object up to four; each takes the next index from the shared counter.
        Parallel(Math.Min(4, todo.Count), delegate
        {
            // After the first failure no new objects are started, though downloads already running
            // finish or fail on their own.
            while (fail == null && !stop)
            {
                int i = Interlocked.Increment(ref next);
                if (i >= todo.Count) break;
                try
                {
                    DownloadWithRetry(todo[i]);
                    int left = todo.Count - Interlocked.Increment(ref filesDone);
                    Label = "Downloading update · " + left.ToString("N0") + " file" + (left == 1 ? "" : "s") + " left";
                }
                catch (Exception e) { lock (gate) if (fail == null) fail = e; }
            }
        });
        if (fail != null) throw new IOException("download: " + fail.Message, fail);
        if (stop) throw new OperationCanceledException("stopped");
    }

    void DownloadWithRetry(ManifestEntry e)
    {
        // Up to four tries, waiting 1, 2 and 4 seconds between them. Cancellation and Stop end it
        // at once; after the last try the error propagates.
        for (int attempt = 0; ; attempt++)
        {
            try { DownloadObject(e); return; }
            catch (Exception x)
            {
                if (attempt >= 3 || stop || x is OperationCanceledException) throw;
                Log("retry " + (attempt + 1) + " for " + e.Path + ": " + x.Message);
                Thread.Sleep(1000 << attempt);
            }
        }
    }

    // One object in the update folder; a file already there with its full size is accepted. The progress given for an object is
    // taken back when it fails.
    void DownloadObject(ManifestEntry e)
    {
        // An object only gets this name after passing its digest and size check, so a full-size
        // file here is accepted without rehashing.
        string obj = Path.Combine(updDir, e.Sha);
        long held = 0;
        try
        {
            if (File.Exists(obj) && new FileInfo(obj).Length == e.Size)
            {
                Interlocked.Add(ref done, e.Size);
                return;
            }
            // Compressed and plain downloads use different partial names, so a partial of one kind
            // is never resumed as the other.
            string part = obj + (e.Z ? ".gz.part" : ".part");
            long have = File.Exists(part) ? new FileInfo(part).Length : 0;

            // The server keeps objects under a folder named by the digest's first two characters,
            // with ".gz" added for compressed ones.
            HttpWebRequest r = Http(url + "objects/" + e.Sha.Substring(0, 2) + "/" + e.Sha + (e.Z ? ".gz" : ""));
            // Asks for the rest of the object, starting at the first byte not yet on disk.
            if (have > 0) r.AddRange(have);
            HttpWebResponse resp = null;
            bool whole = false;
            try { resp = (HttpWebResponse)r.GetResponse(); }
            catch (WebException we)
            {
                HttpWebResponse err = we.Response as HttpWebResponse;
                // A 416 answer to a range request means the partial file already holds everything
                // the server has. Verification below then decides, and deletes the partial if it
                // is wrong.
                if (err != null && err.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && have > 0)
                {
                    err.Close();
                    whole = true;       // the partial file has the whole object in it already
                }
                else
                {
                    if (err != null) err.Close();
                    throw;
                }
            }

            if (!whole)
            using (HttpWebResponse hr = resp)
            {
                // A server that ignores the range sends the whole object with 200; have becomes 0
                // so the partial file is truncated and rewritten.
                if (hr.StatusCode != HttpStatusCode.PartialContent) have = 0;
                else Log("continuing " + e.Path + " at byte " + have);
                long left = hr.ContentLength;
                // progress in file bytes: what is transferred is scaled to the object's unpacked size
                double k = left >= 0 && have + left > 0 ? (double)e.Size / (have + left) : 1;
                // Bytes from an earlier attempt are credited up front; for a resume at 250,000 of
                // 1,000,000 wire bytes with k = 4 this is 1,000,000.
                held = (long)(have * k);
                Interlocked.Add(ref done, held);
                using (Stream rs = hr.GetResponseStream())
                using (FileStream fs = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    byte[] buf = new byte[64 * 1024];
                    long wrote = 0;
                    int n;
                    while ((n = rs.Read(buf, 0, buf.Length)) > 0)
                    {
                        fs.Write(buf, 0, n);
                        wrote += n;
                        long credit = (long)(n * k);
                        held += credit;
                        Interlocked.Add(ref done, credit);
                        if (stop) throw new OperationCanceledException("stopped");
                    }
                    // A body shorter than announced fails the attempt, and the retry resumes from
                    // what was written.
                    if (left >= 0 && wrote < left) throw new IOException("the connection closed early");
                }
            }

            // Counts the unpacked bytes, compared against the listed size.
            long bytes = 0;
            string sha;
            if (e.Z)
            {
                string tmp = obj + ".tmp";
                try
                {
                    using (FileStream fs = File.OpenRead(part))
                    using (GZipStream gz = new GZipStream(fs, CompressionMode.Decompress))
                    using (FileStream outFs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                    using (SHA256 sha2 = NewSha())
                    {
                        byte[] buf = new byte[64 * 1024];
                        int n;
                        while ((n = gz.Read(buf, 0, buf.Length)) > 0)
                        {
                            outFs.Write(buf, 0, n);
                            sha2.TransformBlock(buf, 0, n, null, 0);
                            bytes += n;
                        }
                        sha2.TransformFinalBlock(buf, 0, 0);
                        sha = Hex(sha2.Hash);
                    }
                }
                catch (InvalidDataException) { sha = "unreadable gzip"; }
                // Both the partial and the unpacked file are deleted, so the retry starts from
                // byte zero instead of resuming bad data.
                if (sha != e.Sha || bytes != e.Size)
                {
                    File.Delete(part);
                    File.Delete(tmp);
                    throw new InvalidDataException("hash mismatch for " + e.Path);
                }
                Replace(tmp, obj);
                File.Delete(part);
            }
            else
            {
                // A plain object is its own content, so the partial file itself is hashed and
                // renamed into place.
                using (SHA256 sha2 = NewSha()) sha = HashFile(part, sha2, new byte[64 * 1024], false);
                if (sha != e.Sha || new FileInfo(part).Length != e.Size)
                {
                    File.Delete(part);
                    throw new InvalidDataException("hash mismatch for " + e.Path);
                }
                Replace(part, obj);
            }
            // Credits are truncated per read, so the sum can fall a few bytes short; this tops the
            // object up to exactly its size.
            Interlocked.Add(ref done, e.Size - held);   // the object counts in full once accepted
            held = e.Size;
        }
        catch (Exception)
        {
            // The cancel path also takes back its credit, so a retry does not count the same bytes
            // twice.
            Interlocked.Add(ref done, -held);           // the progress given for this object is taken back
            throw;
        }
    }

    // The first file the update would write that some other program has open, or null when none is.
    string FirstLocked(List<ManifestEntry> need)
    {
        foreach (ManifestEntry e in need)
        {
            string p = Path.Combine(gameDir, e.Path);
            if (!File.Exists(p)) continue;
            FileAttributes attr = File.GetAttributes(p);
            if ((attr & FileAttributes.ReadOnly) != 0) File.SetAttributes(p, attr & ~FileAttributes.ReadOnly);
            try { using (new FileStream(p, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } }
            catch (IOException) { return p; }
        }
        return null;
    }
    // Waits until neither the files nor the game data to be written are in use, checking every two seconds.
    void WaitFree(List<ManifestEntry> need, ResPlan plan)
    {
        // The wait is logged only once, however many times it loops.
        bool logged = false;
        for (;;)
        {
            string locked = FirstLocked(need) ?? FirstLockedData(plan);
            if (locked == null) return;
            if (!logged) { Log("waiting: in use: " + locked); logged = true; }
            Phase = "wait";
            Label = "Close the game to finish the update (" + Path.GetFileName(locked) + " is in use)";
            // The counters are reset so the bar shows "0 / n" items while waiting.
            Interlocked.Exchange(ref total, 0);
            Interlocked.Exchange(ref done, 0);
            filesTotal = need.Count + plan.Need.Count;
            filesDone = 0;
            Thread.Sleep(2000);
            if (stop) throw new OperationCanceledException("stopped");
        }
    }
    void Apply(List<ManifestEntry> need)
    {
        if (need.Count == 0) return;
        Phase = "apply";
        Label = "Installing update";
        Interlocked.Exchange(ref total, need.Count);
        Interlocked.Exchange(ref done, 0);
        filesTotal = need.Count;
        filesDone = 0;
        // every downloaded object is checked for before the first file is replaced
        foreach (ManifestEntry e in need)
            if (!File.Exists(Path.Combine(updDir, e.Sha))) throw new IOException("a downloaded file is missing: " + e.Path);
        // How many destinations each object still has to reach: an extra name gets its own copy, the last is renamed into place.
        Dictionary<string, int> copies = new Dictionary<string, int>();
        // Counts entries per digest. Two paths sharing digest X start at 2: the first gets a copy
        // through .upd-tmp (2 to 1), and the second gets the object itself renamed in (1 to 0),
        // after which the object is gone from the update folder.
        foreach (ManifestEntry e in need) { int k; copies.TryGetValue(e.Sha, out k); copies[e.Sha] = k + 1; }
        foreach (ManifestEntry e in need)
        {
            string dest = Path.Combine(gameDir, e.Path);
            string src = Path.Combine(updDir, e.Sha);
            // Parent folders of new paths are created as needed.
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            if (--copies[e.Sha] > 0)
            {
                // The copy goes to a side name and is renamed over the destination, so the
                // destination is never seen half-copied.
                File.Copy(src, dest + ".upd-tmp", true);
                Replace(dest + ".upd-tmp", dest);
            }
            else Replace(src, dest);
            Applied.Add(e.Path);
            // In this phase done counts items, matching total set above.
            Interlocked.Increment(ref done);
            Interlocked.Increment(ref filesDone);
        }
    }

    // ---- the game data ----

    // A stat line: length and write stamp; "none" where the file is missing.
    static string Stamp(string path)
    {
        FileInfo fi = new FileInfo(path);
        return fi.Exists ? fi.Length + " " + fi.LastWriteTimeUtc.Ticks : "none";
    }
    // The index and the 8 data files.
    string[] DataStamps()
    {
        // Always nine entries in a fixed order, the index first, so comparing line by line in
        // LoadState works.
        string[] s = new string[9];
        s[0] = Stamp(Arc.IndexPath(gameDir));
        for (int i = 0; i < 8; i++) s[i + 1] = Stamp(Arc.DataPath(gameDir, i));
        return s;
    }
    // The game data as last checked or written: the index and data file stamps, then "<sha> <path>" per resource.
    // Null when the stamps no longer match the files.
    Dictionary<string, string> LoadState()
    {
        try
        {
            string p = Path.Combine(dataDir, "res.state");
            if (!File.Exists(p)) return null;
            string[] lines = File.ReadAllLines(p);
            string[] files = DataStamps();
            // The layout is the header line, then the nine stamp lines, then one line per
            // resource. A wrong header or too few lines makes the state unusable.
            if (lines.Length < files.Length + 1 || lines[0] != "elemental-resstate 1") return null;
            // Any data file changed, grown or removed since the state was saved invalidates all of
            // it.
            for (int i = 0; i < files.Length; i++) if (lines[i + 1] != files[i]) return null;
            var sha = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = files.Length + 1; i < lines.Length; i++)
                if (lines[i].Length > 65) sha[lines[i].Substring(65)] = lines[i].Substring(0, 64);
            return sha;
        }
        catch (Exception) { return null; }
    }
    void SaveState(Dictionary<string, string> sha)
    {
        try
        {
            // The stamps are taken at save time, so they describe the files as they are after any
            // writes just made.
            var lines = new List<string>(sha.Count + 10);
            lines.Add("elemental-resstate 1");
            lines.AddRange(DataStamps());
            foreach (KeyValuePair<string, string> kv in sha) lines.Add(kv.Value + " " + kv.Key);
            Directory.CreateDirectory(dataDir);
            string p = Path.Combine(dataDir, "res.state");
            // The state is only a shortcut, so a failed save is logged and the next check simply
            // hashes again.
            File.WriteAllLines(p + ".tmp", lines.ToArray());
            Replace(p + ".tmp", p);
        }
        catch (Exception e) { Log("res.state not saved: " + e.Message); }
    }

    // The game data: what the list says against the index and data files. Each record is kept, written again or dropped;
    // the whole plan is worked out before anything is written.
    ResPlan CheckRes(Manifest m, bool full)
    {
        // An empty resource list returns an empty plan, so no drops are counted and the index is
        // never touched.
        int n = m.Res.Count;
        var plan = new ResPlan();
        if (n == 0) return plan;
        Phase = "check";
        Label = full ? "Verifying game data" : "Checking game data";
        Interlocked.Exchange(ref total, 0);
        Interlocked.Exchange(ref done, 0);
        filesTotal = n;
        filesDone = 0;
        // An unreadable index leaves the index list empty, so every listed resource is marked to
        // be written.
        try { plan.Index = Arc.ReadIndex(gameDir); }
        catch (InvalidDataException e) { Log(e.Message + ": every resource will be written again"); }
        foreach (ArcEntry e in plan.Index) plan.ByEnc[e.Enc] = e;

        // A full check ignores the saved state and hashes every record whose size matches.
        var cached = full ? null : LoadState();
        var toHash = new List<int>();          // resources the saved state does not decide
        var differ = new bool[n];
        long bytes = 0;
        for (int i = 0; i < n; i++)
        {
            ManifestEntry e = m.Res[i];
            // The encoded name is worked out once and kept on the entry for the rest of the pass.
            if (e.Enc == null) e.Enc = Arc.Encode(e.Path);
            // The same encoded name twice would need two index records for one name, so the whole
            // check fails instead.
            if (!plan.Keep.Add(e.Enc)) throw new InvalidDataException("the file list names a resource twice: " + e.Path);
            ArcEntry have;
            // No record or a size mismatch marks the resource to be written without reading it.
            if (!plan.ByEnc.TryGetValue(e.Enc, out have) || have.Size != e.Size)
            {
                differ[i] = true;
                continue;
            }
            string known;
            if (cached != null && cached.TryGetValue(e.Path, out known))
            {
                // Known from the saved state: no reading, as long as the data files have not been touched.
                if (known == e.Sha) plan.Sha[e.Path] = known;
                else differ[i] = true;
            }
            else { toHash.Add(i); bytes += e.Size; }
        }

        // Only resources the state did not decide are read; total covers just their bytes.
        if (toHash.Count > 0)
        {
            // Hashed in the order the records sit in the data files, so the disk reads forward.
            toHash.Sort(delegate (int a, int b)
            {
                ArcEntry x = plan.ByEnc[m.Res[a].Enc], y = plan.ByEnc[m.Res[b].Enc];
                int c = x.File.CompareTo(y.File);
                return c != 0 ? c : x.Offset.CompareTo(y.Offset);
            });
            Interlocked.Exchange(ref total, bytes);
            filesTotal = toHash.Count;
            var got = new string[n];             // digest of each resource hashed here
            int next = -1;
            Parallel(Math.Min(4, Environment.ProcessorCount), delegate
            {
                byte[] buf = new byte[1 << 20];
                // Each thread opens a data file on first use and keeps it for the rest of its
                // work.
                FileStream[] fs = new FileStream[8];
                try
                {
                    using (SHA256 sha = NewSha())
                    while (!stop)
                    {
                        int at = Interlocked.Increment(ref next);
                        if (at >= toHash.Count) break;
                        int i = toHash[at];
                        ManifestEntry e = m.Res[i];
                        ArcEntry where = plan.ByEnc[e.Enc];
                        long left = where.Size;
                        try
                        {
                            if (fs[where.File] == null)
                                fs[where.File] = new FileStream(Arc.DataPath(gameDir, where.File), FileMode.Open, FileAccess.Read,
                                    FileShare.Read | FileShare.Write | FileShare.Delete, 64 * 1024);
                            FileStream open = fs[where.File];
                            // A record reaching past the end of its data file is never read, so it
                            // stays undecided and gets written again.
                            if (where.Offset + (long)where.Size <= open.Length)
                            {
                                // Unless the path is one stored in the clear, bytes are unmasked
                                // by their position within the record before hashing; xp counts
                                // from 0 at the record's start.
                                bool plain = Arc.IsPlain(e.Path);
                                long xp = 0;
                                open.Seek(where.Offset, SeekOrigin.Begin);
                                sha.Initialize();
                                while (left > 0)
                                {
                                    int k = open.Read(buf, 0, (int)Math.Min(buf.Length, left));
                                    if (k <= 0) break;
                                    if (!plain) Arc.Xor(buf, 0, k, xp);
                                    sha.TransformBlock(buf, 0, k, null, 0);
                                    xp += k;
                                    left -= k;
                                    Interlocked.Add(ref done, k);
                                }
                                sha.TransformFinalBlock(buf, 0, 0);
                                // A digest is kept only when the whole record was read; a short
                                // read leaves it null, which never matches.
                                if (left == 0) got[i] = Hex(sha.Hash);
                            }
                        }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                        if (left > 0) Interlocked.Add(ref done, left);     // a record that cannot be read in full is written again
                        Interlocked.Increment(ref filesDone);
                    }
                }
                finally { foreach (FileStream f in fs) if (f != null) f.Dispose(); }
            });
            if (stop) throw new OperationCanceledException("stopped");
            // The digests are compared after all threads have joined, so plan.Sha and differ are
            // filled on one thread.
            foreach (int i in toHash)
            {
                if (got[i] == m.Res[i].Sha) plan.Sha[m.Res[i].Path] = got[i];
                else differ[i] = true;
            }
        }

        for (int i = 0; i < n; i++) if (differ[i]) plan.Need.Add(m.Res[i]);
        // Counts index records whose name the list no longer has; each duplicate record counts
        // separately.
        foreach (ArcEntry e in plan.Index) if (!plan.Keep.Contains(e.Enc)) plan.Drop++;
        Log("checked " + n + " resources, hashed " + toHash.Count + ", differ " + plan.Need.Count + ", no longer listed " + plan.Drop);
        // State is saved here only when nothing needs installing and something new was learned,
        // either because there was no usable state or because records were hashed. Otherwise
        // ApplyRes saves it after writing.
        if (plan.Need.Count == 0 && plan.Drop == 0 && (cached == null || toHash.Count > 0)) SaveState(plan.Sha);
        return plan;
    }

    // True when the game from this folder is running: it holds the index and data files open, so they are not written while it runs.
    bool GameRunning()
    {
        try
        {
            string me = Path.GetFullPath(Path.Combine(gameDir, "SFrame.exe"));
            foreach (Process p in Process.GetProcessesByName("SFrame"))
                using (p)
                {
                    // A process that cannot be opened is skipped.
                    IntPtr h = OpenProcess(0x1000, false, p.Id);   // query limited information
                    if (h == IntPtr.Zero) continue;
                    try
                    {
                        StringBuilder name = new StringBuilder(1024);
                        // The size goes in as the buffer's capacity in characters and comes back
                        // as the length written.
                        int size = name.Capacity;
                        if (QueryFullProcessImageName(h, 0, name, ref size)
                            && string.Equals(Path.GetFullPath(name.ToString()), me, StringComparison.OrdinalIgnoreCase)) return true;
                    }
                    finally { CloseHandle(h); }
                }
        }
        catch (Exception) { }
        return false;
    }
    string FirstLockedData(ResPlan plan)
    {
        // With nothing to write and nothing to drop, the data files are not inspected at all.
        if (plan.Need.Count == 0 && plan.Drop == 0) return null;
        // The executable's name is returned so that the waiting label can show it.
        if (GameRunning()) return "SFrame.exe";
        // otherwise the index and each data file to be written must open for exclusive use
        var paths = new List<string>();
        paths.Add(Arc.IndexPath(gameDir));
        bool[] touched = new bool[8];
        // Only the index and the data files that receive records are tested; FileOf gives the data
        // file for an encoded name.
        foreach (ManifestEntry e in plan.Need) touched[Arc.FileOf(e.Enc)] = true;
        for (int i = 0; i < 8; i++) if (touched[i]) paths.Add(Arc.DataPath(gameDir, i));
        foreach (string p in paths)
        {
            if (!File.Exists(p)) continue;
            FileAttributes attr = File.GetAttributes(p);
            if ((attr & FileAttributes.ReadOnly) != 0) File.SetAttributes(p, attr & ~FileAttributes.ReadOnly);
            try { using (new FileStream(p, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } }
            catch (IOException) { return p; }
        }
        return null;
    }
    // The game data is brought up to date in one pass: each resource that needs writing goes into free space in its own data file,
    // the data files are written in place and flushed, then a new index is written beside the old one and renamed over it.
    void ApplyRes(ResPlan plan)
    {
        if (plan.Need.Count == 0 && plan.Drop == 0) return;
        Phase = "apply";
        Label = "Installing update · game data";
        Interlocked.Exchange(ref total, plan.Need.Count);
        Interlocked.Exchange(ref done, 0);
        filesTotal = plan.Need.Count;
        filesDone = 0;
        foreach (ManifestEntry e in plan.Need)
            if (!File.Exists(Path.Combine(updDir, e.Sha))) throw new IOException("a downloaded file is missing: " + e.Path);

        // The existing records grouped by data file; ArcSpace is built from them, and its Take
        // gives the offset where the next record is written.
        var left = new List<ArcEntry>[8];
        for (int i = 0; i < 8; i++) left[i] = new List<ArcEntry>();
        foreach (ArcEntry e in plan.Index) left[e.File].Add(e);
        var spaces = new ArcSpace[8];
        var outs = new FileStream[8];
        var index = new Dictionary<string, ArcEntry>(StringComparer.Ordinal);
        byte[] buf = new byte[1 << 20];
        long bytes = 0;
        try
        {
        foreach (ManifestEntry e in plan.Need)
        {
            if (stop) throw new OperationCanceledException("stopped");
            int file = Arc.FileOf(e.Enc);
            if (spaces[file] == null) spaces[file] = new ArcSpace(left[file]);
            // A data file that does not exist yet is created, and each is held exclusively until
            // all writes are flushed.
            if (outs[file] == null) outs[file] = new FileStream(Arc.DataPath(gameDir, file), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 64 * 1024);
            long at = spaces[file].Take(e.Size);
            bool plain = Arc.IsPlain(e.Path);
            long xp = 0;
            outs[file].Seek(at, SeekOrigin.Begin);
            using (FileStream src = new FileStream(Path.Combine(updDir, e.Sha), FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan))
            {
                // A wrong-sized object fails before its bytes reach the data file.
                if (src.Length != e.Size) throw new IOException("a downloaded file has the wrong size: " + e.Path);
                for (int n; (n = src.Read(buf, 0, buf.Length)) > 0; )
                {
                    if (!plain) Arc.Xor(buf, 0, n, xp);     // stored the way the client stores it
                    outs[file].Write(buf, 0, n);
                    xp += n;
                }
            }
            ArcEntry ne = new ArcEntry();
            ne.Enc = e.Enc;
            ne.File = file;
            ne.Offset = (uint)at;
            ne.Size = (uint)e.Size;
            // The record's new location, to be merged into the index below.
            index[e.Enc] = ne;
            bytes += e.Size;
            Interlocked.Increment(ref done);
            Interlocked.Increment(ref filesDone);
        }
        // The data first, then the index that points to it: a crash between the two leaves the old index beside a longer data file.
        foreach (FileStream fs in outs) if (fs != null) fs.Flush(true);
        }
        finally { foreach (FileStream fs in outs) if (fs != null) fs.Dispose(); }   // the data files are closed before the index is replaced
        // The new index keeps the old records' order, skips names no longer listed and repeated
        // names, and puts rewritten records at their new location.
        var list = new List<ArcEntry>(plan.Index.Count + index.Count);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (ArcEntry e in plan.Index)
        {
            if (!plan.Keep.Contains(e.Enc) || !seen.Add(e.Enc)) continue;
            ArcEntry ne;
            list.Add(index.TryGetValue(e.Enc, out ne) ? ne : plan.ByEnc[e.Enc]);
        }
        // Resources the old index lacked are appended in list order.
        foreach (ManifestEntry e in plan.Need) if (seen.Add(e.Enc)) list.Add(index[e.Enc]);
        string ip = Arc.IndexPath(gameDir);
        byte[] idx = Arc.IndexBytes(list);
        // The index is written in full and flushed under a side name, then renamed over the old
        // one, so the game never sees a partial index.
        using (FileStream fs = new FileStream(ip + ".new", FileMode.Create, FileAccess.Write, FileShare.None))
        {
            fs.Write(idx, 0, idx.Length);
            fs.Flush(true);
        }
        Replace(ip + ".new", ip);
        // Newly written records become known-good, and the state saved with stamps taken after the
        // writes lets the next check skip hashing them.
        foreach (ManifestEntry e in plan.Need) plan.Sha[e.Path] = e.Sha;
        SaveState(plan.Sha);
        Log("game data: " + plan.Need.Count + " resource(s) written (" + Mb(bytes) + " MB), " + plan.Drop + " removed, index has " + list.Count + " records");
    }

    // files the new list no longer has are removed; the launcher itself never is
    void RemoveObsolete(Manifest previous, Manifest m)
    {
        if (previous == null) return;
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (ManifestEntry e in m.Files) keep.Add(e.Path);
        foreach (ManifestEntry e in previous.Files)
        {
            if (keep.Contains(e.Path)) continue;
            try
            {
                string p = Path.Combine(gameDir, e.Path);
                if (File.Exists(p) && !string.Equals(Path.GetFullPath(p), Path.GetFullPath(selfPath), StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(p);
                    Log("removed " + e.Path);
                }
            }
            catch (Exception ex) { Log("could not remove " + e.Path + ": " + ex.Message); }
        }
    }
    /// <summary>
    /// Removes the objects and partial downloads; any error stops the cleanup quietly, leaving the
    /// rest for the next pass.
    /// </summary>
    void CleanUpdateDir()
    {
        try
        {
            if (Directory.Exists(updDir))
                foreach (string f in Directory.GetFiles(updDir)) File.Delete(f);
        }
        catch (Exception) { }
    }

    // What the game data check found and what the install does about it.
    class ResPlan
    {
        /// <summary>
        /// Index records whose name the list no longer has; they are left out when ApplyRes
        /// rewrites the index.
        /// </summary>
        public int Drop;
        /// <summary>
        /// Records as read from the index file, duplicates included, in file order.
        /// </summary>
        public List<ArcEntry> Index = new List<ArcEntry>();
        /// <summary>
        /// Index records by encoded name; for a duplicated name the last record read wins.
        /// </summary>
        public Dictionary<string, ArcEntry> ByEnc = new Dictionary<string, ArcEntry>(StringComparer.Ordinal);
        /// <summary>
        /// Encoded names of every listed resource, also used to spot a name listed twice.
        /// </summary>
        public HashSet<string> Keep = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Resources to download and write into the data files.
        /// </summary>
        public List<ManifestEntry> Need = new List<ManifestEntry>();
        /// <summary>
        /// Path to digest for every resource known to be correct, written to res.state by
        /// SaveState.
        /// </summary>
        public Dictionary<string, string> Sha = new Dictionary<string, string>(StringComparer.Ordinal);
    }
}
}
