/// <summary>
/// An empty PublicUrl removes it from the candidates, leaving update_url.txt and LAN.
/// </summary>
static class LauncherConfig {
  // 外網位址。本機開發時設成空字串，就會直接用 Launcher.cs 裡的區網網址。
  public const string PublicUrl = "https://game-server.example";
}
