/*
 * Keeps a locally installed game in step with a server manifest and then launches it. Main allows
 * only one running instance and shows a small progress window. Work runs on a background thread
 * and reports back through Say, Progress, Close and Fail. Its steps run in order: it copies the
 * launcher into the game folder, fixes the desktop shortcut, picks a reachable server with
 * PickUrl, fetches manifest.json, and replaces itself if a newer launcher is listed. It then
 * downloads only the files whose recorded hash or size differ, deletes files that are no longer
 * listed, writes the local state files and starts the game.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

static class Launcher {
  // 伺服器位址並不是常常穩定不動的，所以啟動程式會同時試好幾個，用第一個
  // 連得上的；全部連不上就用清單第一個。網址清單放在 update_url.txt
  // （安裝在遊戲資料夾）和 LauncherConfig 裡，伺服器搬家只要改清單。
  // 本機開發用的區網網址永遠排在最後，做「內網優先、外網備援」。
  private const string LanUrl = "http://192.168.1.103:24980";
  /// <summary>
  /// Base URL for every request in Work. It stays the LAN address until PickUrl replaces it, and it
  /// is written to server_url.txt at the end.
  /// </summary>
  private static string Url = LanUrl;
  /// <summary>
  /// JUNSHI_LAN can replace this before PickUrl runs. Work compares Url against it to decide where
  /// the game server address comes from.
  /// </summary>
  static string lan = LanUrl;

  /// <summary>
  /// A server counts as reachable only if version.txt returns 200 with a body that looks like a
  /// version. For example, "1.2.3456" passes: it is 8 to 32 characters, starts with a digit, has a
  /// dot after the first character and has no '&lt;'. An HTML error page fails. The ticks query
  /// avoids cached answers, and any exception gives false.
  /// </summary>
  static bool Reachable(string u) {
    try {
      var r = (HttpWebRequest)WebRequest.Create(u + "/version.txt?t=" + DateTime.Now.Ticks);
      r.Timeout = 3500; r.ReadWriteTimeout = 3500; r.Proxy = null;
      using (var resp = (HttpWebResponse)r.GetResponse())
      using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.ASCII)) {
        string v = sr.ReadToEnd().Trim();
        return resp.StatusCode == HttpStatusCode.OK && v.Length >= 8 && v.Length <= 32
            && char.IsDigit(v[0]) && v.IndexOf('.') > 0 && v.IndexOf('<') < 0;   // 是版本號，不是錯誤頁
      }
    } catch (Exception) { return false; }
  }

  /// <summary>
  /// Candidates are, in order, update_url.txt, PublicUrl and the LAN address. All of them are
  /// probed at once, so the fastest reachable server wins rather than the first one listed. The LAN
  /// address is always added, so cand is never empty and cand[0] is a valid fallback.
  /// </summary>
  static void PickUrl() {
    var cand = new List<string>();
    try {
      string f = Path.Combine(dir, "update_url.txt");
      if (File.Exists(f)) { string u = File.ReadAllText(f).Trim().TrimEnd('/'); if (u.StartsWith("http://") || u.StartsWith("https://")) cand.Add(u); }
    } catch (Exception) { }
    if (!string.IsNullOrEmpty(LauncherConfig.PublicUrl)) cand.Add(LauncherConfig.PublicUrl.TrimEnd('/'));
    cand.Add(lan);

    string picked = null;
    var gate = new object();
    // Counts the probes still running. When the last probe fails, done is set early so the wait
    // does not last the full 4.5 seconds.
    int left = cand.Count;
    var done = new ManualResetEvent(false);
    foreach (string c in cand) { new Thread(delegate () {
      bool ok = Reachable(c);
      // picked is set only once, by the first successful probe. Later successes are ignored.
      lock (gate) { if (ok && picked == null) { picked = c; done.Set(); } if (--left <= 0) done.Set(); }
    }) { IsBackground = true }.Start(); }
    done.WaitOne(4500);
    // Probes still running after the timeout can no longer change Url.
    lock (gate) { Url = picked ?? cand[0]; }
  }

  /// <summary>
  /// Retries only IO and access errors, which file locks typically raise. It makes up to 41
  /// attempts, 500 ms apart, so about 20 s in all, then rethrows. Other exceptions escape at once.
  /// </summary>
  static void Retry(Action a) {
    for (int i = 0; ; i++) {
      try { a(); return; }
      catch (IOException) { if (i >= 40) throw; Thread.Sleep(500); }
      catch (UnauthorizedAccessException) { if (i >= 40) throw; Thread.Sleep(500); }
    }
  }

  /// <summary>
  /// The game folder. It defaults to LocalAppData\JunshiGame, and JUNSHI_DIR replaces it.
  /// </summary>
  static string dir;
  static bool dry;
  static Form form;
  static Label label;
  static ProgressBar bar;
  static Mutex mutex;                       // 只允許開一支啟動程式；否則兩支會同時搬檔

  [STAThread]
  static void Main() {
    // The named mutex is created already owned. first is false when another process already
    // created it.
    bool first; mutex = new Mutex(true, "JunshiLauncher_single", out first);
    if (!first) return;                     // 已經在跑，這支直接退出
    // Any failure here is ignored, which leaves the default protocols in place.
    try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; } catch (Exception) { }
    Application.EnableVisualStyles();
    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JunshiGame");
    string envDir = Environment.GetEnvironmentVariable("JUNSHI_DIR");
    if (!string.IsNullOrEmpty(envDir)) dir = envDir;           // 測試用：換一個資料夾、不碰正式安裝
    dry = Environment.GetEnvironmentVariable("JUNSHI_DRY") == "1"; // 測試用：只更新、不開遊戲
    string envLan = Environment.GetEnvironmentVariable("JUNSHI_LAN");
    if (!string.IsNullOrEmpty(envLan)) lan = envLan;           // 測試用：區網網址換成本機的
    form = new Form();
    form.Text = "軍勢戰";
    form.ClientSize = new Size(520, 130);
    form.StartPosition = FormStartPosition.CenterScreen;
    form.FormBorderStyle = FormBorderStyle.FixedDialog;
    form.MaximizeBox = false;
    form.BackColor = Color.FromArgb(22, 19, 15);
    label = new Label();
    label.SetBounds(20, 22, 480, 46);
    label.ForeColor = Color.FromArgb(236, 230, 216);
    label.Font = new Font("Microsoft JhengHei", 11f);
    label.Text = "檢查是不是最新版……";
    bar = new ProgressBar();
    bar.SetBounds(20, 80, 480, 22);
    // Progress maps a 0–1 fraction onto 0–1000.
    bar.Maximum = 1000;
    form.Controls.Add(label);
    form.Controls.Add(bar);
    // Work starts only after the form is shown, so BeginInvoke has a window handle. It runs as a
    // background thread so it does not keep the process alive once the form closes.
    form.Shown += delegate { new Thread(Work) { IsBackground = true }.Start(); };
    Application.Run(form);
  }

  /// <summary>
  /// These helpers marshal to the UI thread. Errors are swallowed, for example when the form is
  /// already gone. Progress clamps its value: 0.5 gives 500, and 1.3 gives 1000.
  /// </summary>
  static void Say(string text) { try { form.BeginInvoke((MethodInvoker)delegate { label.Text = text; }); } catch (Exception) { } }
  static void Progress(double frac) { try { form.BeginInvoke((MethodInvoker)delegate { bar.Value = Math.Max(0, Math.Min(1000, (int)(frac * 1000))); }); } catch (Exception) { } }
  static void Close() { try { form.BeginInvoke((MethodInvoker)delegate { form.Close(); }); } catch (Exception) { } }
  static void Fail(string text) {
    try { form.BeginInvoke((MethodInvoker)delegate {
      MessageBox.Show(form, text, "軍勢戰", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      form.Close();
    }); } catch (Exception) { }
  }

  /// <summary>
  /// Returns 40 lowercase hex characters. Callers compare this with plain string equality, so
  /// manifest hashes must also be lowercase.
  /// </summary>
  static string Sha1(string path) {
    using (var sha = SHA1.Create())
    using (var fs = File.OpenRead(path)) {
      var sb = new StringBuilder();
      foreach (byte b in sha.ComputeHash(fs)) sb.Append(b.ToString("x2"));
      return sb.ToString();
    }
  }

  /// <summary>
  /// A missing key or a null value gives "", so a missing sha1 never matches a real hash.
  /// </summary>
  static string Str(Dictionary<string, object> d, string k) { object v; return (d != null && d.TryGetValue(k, out v) && v != null) ? v.ToString() : ""; }

  // 清單裡的相對路徑 → 遊戲資料夾裡的完整路徑；跑出資料夾外的一律不收。
  static string InDir(string rel) {
    // The trailing separator stops a sibling such as "JunshiGameX" from passing the prefix test. A
    // relative path like "../x.dll" resolves outside the folder and throws.
    string root = Path.GetFullPath(dir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
    string full = Path.GetFullPath(Path.Combine(dir, rel.Replace('/', Path.DirectorySeparatorChar)));
    if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new Exception("清單裡的檔名不對：" + rel);
    return full;
  }
  /// <summary>
  /// A missing size gives 0.
  /// </summary>
  static long Num(Dictionary<string, object> d, string k) { object v; return (d != null && d.TryGetValue(k, out v) && v != null) ? Convert.ToInt64(v) : 0L; }

  // 桌面捷徑 → 本啟動程式。沒有捷徑或圖示不對就補上去。
  static bool EnsureShortcut(string target) {
    string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "軍勢戰.lnk");
    try {
      bool had = File.Exists(lnk);
      var t = Type.GetTypeFromProgID("WScript.Shell");
      object sh = Activator.CreateInstance(t);
      var sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
      var st = sc.GetType();
      string icon = target + ",0";
      // When the shortcut already exists and its icon already points at the target, nothing is
      // written. The comparison ignores case.
      if (had && string.Equals(Convert.ToString(st.InvokeMember("IconLocation", BindingFlags.GetProperty, null, sc, null)), icon, StringComparison.OrdinalIgnoreCase)) return false;
      st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { icon });
      st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
      st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { dir });
      st.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { "軍勢戰（開啟時會檢查是不是最新版）" });
      st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
      return File.Exists(lnk);
    } catch (Exception e) {
      // Best effort: the time, the shortcut path and the exception go to shortcut_error.txt.
      try { File.WriteAllText(Path.Combine(dir, "shortcut_error.txt"), DateTime.Now + " " + lnk + Environment.NewLine + e, Encoding.UTF8); } catch (Exception) { }
      return false;
    }
  }

  static readonly string GameArgs = "-junshiVat -junshiVatBakedOnly -screen-fullscreen 1 -window-mode borderless";

  /// <summary>
  /// Does nothing when dry is set. Junshi.exe starts directly with GameArgs, using the game folder
  /// as its working directory.
  /// </summary>
  static void StartGame() {
    if (dry) return;
    string exe = Path.Combine(dir, "Junshi.exe");
    Process.Start(new ProcessStartInfo(exe, GameArgs) { WorkingDirectory = dir, UseShellExecute = false });
  }

  static void Work() {
    try {
      Directory.CreateDirectory(dir);

      // 啟動程式本身也要跟著更新。
      string self = Assembly.GetExecutingAssembly().Location;
      string lpath = Path.Combine(dir, "JunshiLauncher.exe");
      // Runs only when the launcher is started from somewhere else. Copy failures are ignored.
      if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(lpath), StringComparison.OrdinalIgnoreCase)) {
        try { File.Copy(self, lpath, true); } catch (Exception) { }   // 舊版從桌面直接開，也把啟動程式請進資料夾
      }
      // Removes the file that the previous self-update renamed.
      try { if (File.Exists(lpath + ".old")) File.Delete(lpath + ".old"); } catch (Exception) { }  // 上一個換掉的版本

      // 桌面捷徑：沒有，或圖示不是啟動程式的，就換掉。圖示跟著啟動程式的嵌入圖示走。
      if (!dry) EnsureShortcut(lpath);

      // 遊戲正在跑的時候覆蓋它的 exe 會鎖死檔案
      if (Process.GetProcessesByName("Junshi").Length > 0) { Fail("遊戲已經開著了。"); return; }

      // Blocks this worker thread for up to 4.5 s while the window stays responsive.
      PickUrl();

      var exePath = Path.Combine(dir, "Junshi.exe");
      Dictionary<string, object> mf = null;
      try {
        var req = (HttpWebRequest)WebRequest.Create(Url + "/manifest.json?t=" + DateTime.Now.Ticks);
        req.Timeout = 6000; req.ReadWriteTimeout = 15000;
        using (var resp = req.GetResponse())
        using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
          mf = (new JavaScriptSerializer { MaxJsonLength = int.MaxValue }).Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
        }
      } catch (Exception e) {
        // When the game is offline but already installed, the existing version starts. Without an
        // installed game, the error is shown instead.
        if (File.Exists(exePath)) { Say("連不上更新服務，直接開現有的版本。"); Thread.Sleep(1200); StartGame(); Close(); return; }
        Fail("連不上下載服務。\n可能是伺服器正在維護，或這台電腦的網路有問題，請晚一點再試。\n\n" + e.Message); return;
      }

      // 啟動程式換新：下載到旁邊，這一次先開新程式，舊的自己結束
      var le = mf.ContainsKey("launcher") ? mf["launcher"] as Dictionary<string, object> : null;
      // The launcher replaces itself only when it is running from lpath and its hash differs from
      // the manifest's.
      if (le != null && File.Exists(lpath) && string.Equals(Path.GetFullPath(self), Path.GetFullPath(lpath), StringComparison.OrdinalIgnoreCase) && Sha1(lpath) != Str(le, "sha1")) {
        Say("更新啟動程式……");
        string np = lpath + ".new";
        using (var wc = new WebClient()) wc.DownloadFile(Url + "/JunshiLauncher.exe?t=" + DateTime.Now.Ticks, np);
        // The new launcher is swapped in only after both its size and hash check out. Otherwise
        // the .new file is deleted and the current launcher carries on.
        if (new FileInfo(np).Length == Num(le, "size") && Sha1(np) == Str(le, "sha1")) {
          File.Move(lpath, lpath + ".old");   // 正在跑的程式檔 Windows 讓它改名，不讓它刪
          File.Move(np, lpath);
          // A mutex must be released by the thread that owns it, which is the UI thread from Main.
          // Invoke waits for that release, so the new process gets first=true.
          form.Invoke((MethodInvoker)delegate { mutex.ReleaseMutex(); });   // 先放開 mutex，新程式才不會以為已經有一支在跑
          Process.Start(lpath);
          Close(); return;
        }
        File.Delete(np);
      }

      // 本機清單：之前每一個檔名+校驗值。沒有它就全部重抓一遍
      var local = new Dictionary<string, string>();
      var mfPath = Path.Combine(dir, "local_manifest.txt");
      if (File.Exists(mfPath)) {
        foreach (string ln in File.ReadAllLines(mfPath, Encoding.UTF8)) {
          // Each line is "sha1<TAB>path". Lines with no tab, or with a tab in first position, are
          // skipped. A repeated path keeps its last hash.
          int tab = ln.IndexOf('\t'); if (tab > 0) local[ln.Substring(tab + 1)] = ln.Substring(0, tab);
        }
      }
      string vpath = Path.Combine(dir, "version.txt");
      string curVer = File.Exists(vpath) ? File.ReadAllText(vpath).Trim() : "";
      string newVer = Str(mf, "version");
      var todo = new List<Dictionary<string, object>>();
      long total = 0;
      var files = mf["files"] as ArrayList;
      var keep = new HashSet<string>();
      foreach (object o in files) {
        var f = (Dictionary<string, object>)o;
        string rel = Str(f, "path");
        keep.Add(rel);
        string fpath = InDir(rel);
        string got;
        // A file is skipped only when its recorded hash, its presence on disk and its size all
        // match. Its contents are not rehashed here.
        if (local.TryGetValue(rel, out got) && got == Str(f, "sha1") && File.Exists(fpath) && new FileInfo(fpath).Length == Num(f, "size")) continue;
        // total counts only the bytes to download, so the progress bar reflects download work.
        todo.Add(f); total += Num(f, "size");
      }

      var lines = new List<string>();

      if (todo.Count == 0) {
        Say("已經是最新版（" + newVer + "），開啟遊戲……");
        Progress(1);
      } else {
        long done = 0; var sw = Stopwatch.StartNew(); int fi = 0;
        var buf = new byte[1024 * 1024];
        foreach (var f in todo) {
          fi++;
          string rel = Str(f, "path");
          string fpath = InDir(rel);
          Directory.CreateDirectory(Path.GetDirectoryName(fpath));
          var segs = rel.Split('/');
          // Each segment is escaped on its own so the slashes remain separators: "data/my
          // file.bin" becomes "data/my%20file.bin".
          for (int i = 0; i < segs.Length; i++) segs[i] = Uri.EscapeDataString(segs[i]);

          // Downloading into a side file means an interrupted transfer never overwrites the
          // working copy. A leftover side file is deleted before the next attempt.
          string tmp = fpath + ".downloading";
          Retry(delegate { if (File.Exists(tmp)) File.Delete(tmp); });
          var req = (HttpWebRequest)WebRequest.Create(Url + "/game/" + string.Join("/", segs));
          req.Timeout = 15000; req.ReadWriteTimeout = 60000;
          using (var resp = req.GetResponse())
          using (var stream = resp.GetResponseStream())
          using (var fs = File.Create(tmp)) {
            int n; long flush = 0;
            while ((n = stream.Read(buf, 0, buf.Length)) > 0) {
              fs.Write(buf, 0, n); done += n;
              // The UI updates after more than 4 MiB of new data, or exactly at the end. For
              // example, 50 MiB in 10 s shows "50 / … MB" and "5 MB" per second, using whole-MiB
              // division.
              if (done - flush > 4 * 1024 * 1024 || done == total) {
                flush = done;
                double sec = Math.Max(0.1, sw.Elapsed.TotalSeconds);
                Say((curVer == "" ? "下載遊戲 " : "更新到 ") + newVer + "　" + (done / 1048576) + " / " + (total / 1048576) + " MB（" + fi + " / " + todo.Count + " 個檔，每秒 " + ((done / 1048576) / sec).ToString("0") + " MB）");
                Progress(done / (double)Math.Max(1, total));
              }
            }
          }
          // 大小對不上＝連線中斷；校驗值對不上＝傳輸途中壞掉。不對就不蓋掉裡面原本能用的版本。
          if (new FileInfo(tmp).Length != Num(f, "size")) throw new Exception("下載不完整：" + rel);
          if (Sha1(tmp) != Str(f, "sha1")) { try { File.Delete(tmp); } catch (Exception) { } throw new Exception("下載的檔案內容不對（傳輸途中壞掉）：" + rel); }
          // File.Move does not overwrite, so the old file is deleted first. Retry waits out locks
          // on either step.
          Retry(delegate { if (File.Exists(fpath)) File.Delete(fpath); File.Move(tmp, fpath); });
        }
      }
      // 上一版清單裡有、新清單裡沒有的檔一律刪掉。不論有沒有要下載都做。
      foreach (string rel in local.Keys) if (!keep.Contains(rel)) {
        try { string fpath = InDir(rel); if (File.Exists(fpath)) File.Delete(fpath); } catch (Exception) { }
      }

      // The local list is rewritten only after every download has succeeded. After a failed run,
      // files that were already fetched are downloaded again next time.
      foreach (object o in files) { var f = (Dictionary<string, object>)o; lines.Add(Str(f, "sha1") + "\t" + Str(f, "path")); }
      File.WriteAllLines(mfPath, lines.ToArray(), new UTF8Encoding(false));
      File.WriteAllText(vpath, newVer, Encoding.ASCII);
      File.WriteAllText(Path.Combine(dir, "server_url.txt"), Url, Encoding.ASCII);   // 給遊戲內登入畫面用
      // 內網位址只有內網能到；外網一定要讓它知道連線伺服器的網址。
      string gs = (Url == lan) ? "192.168.1.103:24900" : Str(mf, "game_server");
      string gsPath = Path.Combine(dir, "game_server.txt");
      if (!string.IsNullOrEmpty(gs)) File.WriteAllText(gsPath, gs, Encoding.ASCII);
      else { try { if (File.Exists(gsPath)) File.Delete(gsPath); } catch (Exception) { } }

      Say("版本 " + newVer + "，開啟遊戲……"); Progress(1);
      StartGame();
      // A short pause so the final message is visible before the window closes.
      Thread.Sleep(900);
      Close();
    } catch (Exception e) {
      // The mixed-files hint is shown only when Junshi.exe exists.
      Fail("更新沒有完成：" + e.Message + (File.Exists(Path.Combine(dir, "Junshi.exe")) ? "\n\n遊戲資料夾裡的檔案可能新舊混在一起，請再開一次讓它補完。" : ""));
    }
  }
}
