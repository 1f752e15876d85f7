// 替身：更新伺服器。UpdateServer.exe 資料夾 PORT [連線伺服器]，在 127.0.0.1:PORT 供應 Launcher.cs 要的
// version.txt、manifest.json、JunshiLauncher.exe 和 game/ 底下的檔；每次都照資料夾當下的內容回答。
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

static class UpdateServer {
  static string root, gameServer;

  static Dictionary<string, object> Entry(string path) {
    using (var sha = SHA1.Create())
    using (var fs = File.OpenRead(path)) {
      var sb = new StringBuilder();
      foreach (byte b in sha.ComputeHash(fs)) sb.Append(b.ToString("x2"));
      return new Dictionary<string, object> { { "sha1", sb.ToString() }, { "size", fs.Length } };
    }
  }

  static byte[] Manifest() {
    var mf = new Dictionary<string, object>();
    mf["version"] = File.ReadAllText(Path.Combine(root, "version.txt")).Trim();
    string game = Path.Combine(root, "game");
    var files = new List<object>();
    foreach (string f in Directory.GetFiles(game, "*", SearchOption.AllDirectories)) {
      var e = Entry(f);
      e["path"] = f.Substring(game.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
      files.Add(e);
    }
    mf["files"] = files;
    string exe = Path.Combine(root, "JunshiLauncher.exe");
    if (File.Exists(exe)) mf["launcher"] = Entry(exe);
    if (gameServer != null) mf["game_server"] = gameServer;
    return Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(mf));
  }

  static void Main(string[] args) {
    root = Path.GetFullPath(args[0]);
    if (args.Length > 2) gameServer = args[2];
    var http = new HttpListener();
    http.Prefixes.Add("http://127.0.0.1:" + args[1] + "/");
    http.Start();
    Console.WriteLine("更新伺服器替身：http://127.0.0.1:" + args[1] + " ← " + root);
    while (true) {
      var ctx = http.GetContext();
      byte[] body = null;
      try {
        string raw = ctx.Request.RawUrl.Split('?')[0];
        if (raw == "/manifest.json") body = Manifest();
        else {
          var segs = raw.TrimStart('/').Split('/');
          for (int i = 0; i < segs.Length; i++) segs[i] = Uri.UnescapeDataString(segs[i]);
          string f = Path.Combine(root, Path.Combine(segs));
          if (File.Exists(f)) body = File.ReadAllBytes(f);
        }
      } catch (Exception e) { Console.Error.WriteLine(e.Message); }
      try {                                  // 讀不到的一律回 404；客戶端斷線也不讓伺服器停
        if (body == null) ctx.Response.StatusCode = 404;
        else ctx.Response.OutputStream.Write(body, 0, body.Length);
        ctx.Response.Close();
      } catch (Exception) { }
    }
  }
}
