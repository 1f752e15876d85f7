// 替身：遊戲本體（Unity 播放器，不重做）。只印一行：啟動參數、工作資料夾，和啟動程式留給登入畫面的
// server_url.txt、game_server.txt 的內容，然後結束。
using System;
using System.IO;

static class Junshi {
  static string Read(string f) { return File.Exists(f) ? File.ReadAllText(f).Trim() : "（沒有）"; }

  static void Main(string[] args) {
    Console.WriteLine("遊戲替身　參數：" + string.Join(" ", args) + "　資料夾：" + Environment.CurrentDirectory
      + "　更新服務：" + Read("server_url.txt") + "　連線伺服器：" + Read("game_server.txt"));
  }
}
