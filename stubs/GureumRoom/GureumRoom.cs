// Stand-in for the installed application GureumRoom.exe, which is not part of this project:
// it only leaves started.txt in its working folder to show that the updater started it.
internal class GureumRoom {
  private static void Main() => System.IO.File.WriteAllText("started.txt", "");
}
