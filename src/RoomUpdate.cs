/*
 * Moves staged files into an existing application folder, then starts the updated executable. Main
 * checks that it runs from a ".room-update-" folder beside the target and waits for two processes
 * by id before Replace moves files. Each completed move is pushed as an undo action, and these run
 * in reverse order if any step throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;


internal class RoomUpdate {
  /// <summary>
  /// A missing id returns at once; a process still running after 30 seconds throws, which aborts
  /// the update.
  /// </summary>
  private static void Wait(int id)
  {
    Process process;
    try
    {
      process = Process.GetProcessById(id);
    }
    catch (ArgumentException) { return; }
    using (process)
      if (!process.WaitForExit(30000)) throw new IOException();
  }

  private static void Move(string from, string to)
  {
    Directory.CreateDirectory(Path.GetDirectoryName(to));
    // Retries a locked file up to 31 times, 200 ms apart; only IOException is retried.
    for (int attempt = 0; ; attempt++)
      try
      {
        File.Move(from, to);
        break;
      }
      catch (IOException)
      {
        if (attempt >= 30) throw;
        Thread.Sleep(200);
      }
  }

  internal static void Replace(string source, string target, string backup)
  {
    var undo = new Stack<Action>();
    try
    {
      foreach (var from in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
      {
        // Assumes source has no trailing separator; for source "w\G", "w\G\a\b.dll" gives
        // "a\b.dll".
        string relative = from.Substring(source.Length + 1);
        string to = Path.Combine(target, relative);
        string old = Path.Combine(backup, relative);
        // Rejects a path that leaves target (parent becomes null) or passes an existing
        // reparse-point directory.
        for (string parent = Path.GetDirectoryName(to); parent != target;
             parent = Path.GetDirectoryName(parent))
          if (parent == null ||
              Directory.Exists(parent) &&
                (File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0)
            throw new IOException();
        if (File.Exists(to))
        {
          Move(to, old);
          // Pushed only after the move succeeds, so rollback restores just completed steps.
          undo.Push(() => Move(old, to));
        }
        Move(from, to);
        undo.Push(() => Move(to, from));
      }
      Process.Start(new ProcessStartInfo(Path.Combine(target, "GureumRoom.exe"))
      {
        WorkingDirectory = target,
        UseShellExecute = false
      });
    }
    catch
    {
      while (undo.Count > 0)
      {
        // Swallowed failures let the remaining undo steps still run.
        try { undo.Pop()(); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
      }
      throw;
    }
  }

  [STAThread]
  private static void Main(string[] args)
  {
    if (args.Length != 3) return;
    // Trimming lets GetFileName return the folder's own name.
    string work = AppDomain.CurrentDomain.BaseDirectory
      .TrimEnd(Path.DirectorySeparatorChar);
    try
    {
      string full = Path.GetFullPath(args[2]);
      if (!(Path.GetFileName(work).StartsWith(".room-update-") &&
          Path.GetDirectoryName(work) == Path.GetDirectoryName(full) &&
          File.Exists(Path.Combine(full, "GureumRoom.exe"))))
        return;
      Wait(int.Parse(args[0]));
      Wait(int.Parse(args[1]));
      Replace(Path.Combine(work, "GureumDeveloperRoom"), full,
        Path.Combine(work, "Previous"));
    }
    catch (Exception)
    {
      MessageBox.Show("업데이트가 중단됐어요. 기존 앱을 다시 열어 주세요.\n백업 위치  " + work,
        "구름 디벨로퍼 룸");
    }
  }
}
