// 照使用者的用法測啟動程式：用 mono 開建好的 JunshiLauncher.exe，更新伺服器替身供檔，再看遊戲資料夾。
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;
using Xunit;

public class LauncherTests : IDisposable {
  static readonly string bin = AppDomain.CurrentDomain.BaseDirectory;
  static readonly string launcher = Path.Combine(bin, "JunshiLauncher.exe");
  /// <summary>
  /// Each test instance gets its own folder under the temp path, so tests never see each other's
  /// files; Dispose deletes it afterwards.
  /// </summary>
  readonly string tmp = Path.Combine(Path.GetTempPath(), "junshi-test-" + Guid.NewGuid().ToString("N"));
  /// <summary>
  /// Every process started through Mono is kept here so Dispose can kill it; the update server stub
  /// loops forever and never exits by itself.
  /// </summary>
  readonly List<Process> started = new List<Process>();
  string Site { get { return Path.Combine(tmp, "site"); } }
  string Game { get { return Path.Combine(tmp, "game"); } }

  public LauncherTests() {
    // Seeds the site with a version and two game files, one nested in a subfolder with a space in
    // its name, so the server's per-segment unescaping is exercised.
    Put(Site, "version.txt", "2026.12.01");
    Put(Site, "game/a.txt", "甲");
    Put(Site, "game/sub/b c.txt", "乙");
  }

  public void Dispose() {
    // HasExited and Kill can race with a process exiting on its own, so any error is swallowed
    // rather than failing cleanup.
    foreach (var p in started) try { if (!p.HasExited) p.Kill(); } catch (Exception) { }
    try { Directory.Delete(tmp, true); } catch (Exception) { }
  }

  static void Put(string root, string rel, string text) {
    string f = Path.Combine(root, rel);
    Directory.CreateDirectory(Path.GetDirectoryName(f));
    File.WriteAllText(f, text);
  }
  string Read(string rel) { return File.ReadAllText(Path.Combine(Game, rel)); }

  static string FreeUrl() {
    // Port 0 lets the OS choose a free port, which is released again at once; tests also use the
    // result as an address where nothing is listening.
    var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
    int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
    return "http://127.0.0.1:" + port;
  }

  Process Mono(string args, Action<ProcessStartInfo> env) {
    // Standard output is redirected so that Run can return what the launcher printed.
    var si = new ProcessStartInfo("mono", args) { UseShellExecute = false, RedirectStandardOutput = true };
    if (env != null) env(si);
    var p = Process.Start(si); started.Add(p);
    return p;
  }

  // 開一台更新伺服器替身，等它回應才回傳網址。
  string Serve(string site, string gameServer = "") {
    string url = FreeUrl();
    // The port is the text after the last colon of the URL; with the default empty gameServer only
    // a trailing space is added, so the server gets two arguments and leaves game_server out of
    // the manifest.
    Mono("\"" + Path.Combine(bin, "UpdateServer.exe") + "\" \"" + site + "\" " + url.Substring(url.LastIndexOf(':') + 1) + " " + gameServer, null);
    // Polls up to 100 times at 100 ms, about ten seconds; Proxy is null so the request goes
    // straight to loopback.
    for (int i = 0; i < 100; i++) {
      try { using (var wc = new WebClient { Proxy = null }) wc.DownloadString(url + "/version.txt"); return url; } catch (WebException) { Thread.Sleep(100); }
    }
    throw new Exception("更新伺服器替身沒有起來");
  }

  // 跑一次啟動程式，等它（和它開的程式）結束，回傳印出來的東西。
  string Run(string lan, bool dry = true, string exe = null) {
    var p = Mono("\"" + (exe ?? launcher) + "\"", si => {
      si.EnvironmentVariables["JUNSHI_DIR"] = Game;
      si.EnvironmentVariables["JUNSHI_LAN"] = lan;
      // Removing the variable rather than leaving it unset keeps a JUNSHI_DRY inherited from the
      // test's own environment from reaching the launcher.
      if (dry) si.EnvironmentVariables["JUNSHI_DRY"] = "1"; else si.EnvironmentVariables.Remove("JUNSHI_DRY");
    });
    // Output is read asynchronously before waiting, so a full pipe cannot block the child while
    // the test waits for it to exit.
    var output = p.StandardOutput.ReadToEndAsync();
    Assert.True(p.WaitForExit(60000) && output.Wait(60000), "啟動程式沒有自己結束");
    return output.Result;
  }

  [Fact]
  public void FirstInstall() {
    string url = Serve(Site);
    Run(url);
    Assert.Equal("甲", Read("a.txt"));
    Assert.Equal("乙", Read("sub/b c.txt"));
    // One line per game file, and the site holds two.
    Assert.Equal(2, File.ReadAllLines(Path.Combine(Game, "local_manifest.txt")).Length);
    Assert.Equal("2026.12.01", Read("version.txt"));
    Assert.Equal(url, Read("server_url.txt"));
    // The server was started without a game server, so this value does not come from the manifest.
    Assert.Equal("192.168.1.103:24900", Read("game_server.txt"));   // 選中的是區網網址
    // The site has no JunshiLauncher.exe, so the manifest has no launcher entry and the installed
    // copy must be the running launcher itself.
    Assert.Equal(File.ReadAllBytes(launcher), File.ReadAllBytes(Path.Combine(Game, "JunshiLauncher.exe")));
  }

  [Fact]
  public void Update() {
    string url = Serve(Site);
    Run(url);
    Put(Site, "game/a.txt", "甲二");
    // A file removed from the site must also disappear from the game folder on the next run.
    File.Delete(Path.Combine(Site, "game/sub/b c.txt"));
    Put(Site, "version.txt", "2026.12.02");
    Run(url);
    Assert.Equal("甲二", Read("a.txt"));
    Assert.False(File.Exists(Path.Combine(Game, "sub/b c.txt")));
    Assert.Equal("2026.12.02", Read("version.txt"));

    var a = Path.Combine(Game, "a.txt");
    // An old timestamp shows whether the next run rewrites the file even though its content is
    // unchanged.
    File.SetLastWriteTimeUtc(a, new DateTime(2020, 1, 1));
    Run(url);
    Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTimeUtc(a));   // 沒變的檔不重抓
    File.WriteAllText(a, "");
    Run(url);
    Assert.Equal("甲二", Read("a.txt"));   // 大小不對的重抓
  }

  [Fact]
  public void ServerChoice() {
    // update_url.txt 指向回錯誤頁的伺服器：略過它，用區網那台。
    string bad = Path.Combine(tmp, "bad");
    // Serve only polls version.txt for readiness, so this server still counts as up even though
    // its version looks like an error page.
    Put(bad, "version.txt", "503 Service Unavailable. <html>");
    Put(bad, "game/bad.txt", "壞");
    string good = Serve(Site);
    Put(Game, "update_url.txt", Serve(bad, "bad.test:1"));
    Run(good);
    Assert.Equal(good, Read("server_url.txt"));
    // bad.txt exists only on the bad server, so its absence shows nothing was installed from
    // there.
    Assert.False(File.Exists(Path.Combine(Game, "bad.txt")));

    // 不是區網位址時，連線伺服器照清單的 game_server。
    Put(Game, "update_url.txt", Serve(Site, "gs.test:24900"));
    // Nothing listens at the LAN address, so only the server named in update_url.txt can answer.
    Run(FreeUrl());
    Assert.Equal("gs.test:24900", Read("game_server.txt"));
  }

  [Fact]
  public void SelfUpdate() {
    string url = Serve(Site);
    Run(url);
    // Three extra bytes give the served launcher a different size and hash from the installed one.
    var newer = new List<byte>(File.ReadAllBytes(launcher)) { 0, 1, 2 };
    File.WriteAllBytes(Path.Combine(Site, "JunshiLauncher.exe"), newer.ToArray());
    Put(Site, "game/a.txt", "甲二");
    // Running the installed copy means the launcher has to replace its own file.
    Run(url, exe: Path.Combine(Game, "JunshiLauncher.exe"));
    Assert.Equal(newer.ToArray(), File.ReadAllBytes(Path.Combine(Game, "JunshiLauncher.exe")));
    Assert.Equal("甲二", Read("a.txt"));   // 換上的新版接著更新
    Assert.False(File.Exists(Path.Combine(Game, "JunshiLauncher.exe.old")));
  }

  [Fact]
  public void OfflineStartsInstalledGame() {
    Put(Game, "Junshi.exe", "遊戲");
    Put(Game, "version.txt", "2026.11.30");
    Run(FreeUrl());   // 沒有伺服器在聽
    Assert.Equal("2026.11.30", Read("version.txt"));
    // With no server reachable no manifest is written, showing that no update took place.
    Assert.False(File.Exists(Path.Combine(Game, "local_manifest.txt")));
  }

  [Fact]
  public void StartsGameWithShortcutAttempt() {
    // The stub game is served as part of the game, so the launcher installs it and its printed
    // arguments and folder show up in the output.
    File.Copy(Path.Combine(bin, "Junshi.exe"), Path.Combine(Site, "game/Junshi.exe"));
    string output = Run(Serve(Site), dry: false);
    Assert.Contains("參數：-junshiVat -junshiVatBakedOnly -screen-fullscreen 1 -window-mode borderless", output);
    Assert.Contains("資料夾：" + Game, output);
    Assert.True(File.Exists(Path.Combine(Game, "shortcut_error.txt")));   // Mono 沒有 COM
  }

  [Fact]
  public void InDirRefusesPathsOutsideGameFolder() {
    var t = Type.GetType("Launcher, JunshiLauncher");
    // Sets the private static dir field first, since InDir resolves paths relative to it.
    t.GetField("dir", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Game);
    var inDir = t.GetMethod("InDir", BindingFlags.NonPublic | BindingFlags.Static);
    Assert.Equal(Path.Combine(Game, "sub", "b.txt"), inDir.Invoke(null, new object[] { "sub/b.txt" }));
    // Reflection wraps what InDir throws in TargetInvocationException, so the message is checked
    // on InnerException.
    var e = Assert.Throws<TargetInvocationException>(() => inDir.Invoke(null, new object[] { "../x" }));
    Assert.Contains("../x", e.InnerException.Message);
  }
}
