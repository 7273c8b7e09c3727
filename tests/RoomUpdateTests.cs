/*
 * Checks the updater by running it as its own mono process and judging only its exit code, its
 * standard error and the files it leaves. The constructor builds a fresh temp tree for each test,
 * with old content in app and new content staged, and Dispose deletes that tree. EndedId supplies
 * ids of processes that have already exited, and these are passed as the first two arguments.
 */
using System.Diagnostics;
using Xunit;

// Runs the built RoomUpdate.exe with mono on a temp layout: root/.room-update-1/ holding it and
// GureumDeveloperRoom/, beside root/app/ holding the stand-in GureumRoom.exe.
public class RoomUpdateTests : IDisposable {
  readonly string root = Directory.CreateTempSubdirectory().FullName;
  string Work => Path.Combine(root, ".room-update-1");
  string App => Path.Combine(root, "app");
  string Staged => Path.Combine(Work, "GureumDeveloperRoom");
  static string Built(string name) => Path.Combine(AppContext.BaseDirectory, name);

  public RoomUpdateTests() {
    // Creating the nested sub folder also creates Work and Staged, which the copies below need.
    Directory.CreateDirectory(Path.Combine(Staged, "sub"));
    Directory.CreateDirectory(App);
    File.Copy(Built("RoomUpdate.exe"), Path.Combine(Work, "RoomUpdate.exe"));
    File.Copy(Built("GureumRoom.exe"), Path.Combine(App, "GureumRoom.exe"));
    File.WriteAllText(Path.Combine(App, "a.txt"), "old");
    File.WriteAllText(Path.Combine(Staged, "a.txt"), "new");
    File.WriteAllText(Path.Combine(Staged, "sub", "b.txt"), "b");
  }

  public void Dispose() => Directory.Delete(root, true);

  static string EndedId() {
    // The true command exits at once, so after WaitForExit the returned id belongs to a process
    // that has ended.
    using var process = Process.Start("true");
    process.WaitForExit();
    return process.Id.ToString();
  }

  static (int, string) Run(string work, params string[] args) {
    var info = new ProcessStartInfo("mono") { RedirectStandardError = true };
    info.ArgumentList.Add(Path.Combine(work, "RoomUpdate.exe"));
    foreach (var arg in args) info.ArgumentList.Add(arg);
    // With DISPLAY removed, any attempt to open a window fails, and RollsBackOnFailure expects
    // that failure message on standard error.
    info.Environment.Remove("DISPLAY");
    using var process = Process.Start(info)!;
    // Standard error is read to the end before waiting, so the child cannot block on a full pipe
    // while the test waits for it.
    string error = process.StandardError.ReadToEnd();
    process.WaitForExit();
    return (process.ExitCode, error);
  }

  static string Read(params string[] path) => File.ReadAllText(Path.Combine(path));

  [Fact]
  public void AppliesUpdateAndStartsApp() {
    Assert.Equal(0, Run(Work, EndedId(), EndedId(), App).Item1);
    Assert.Equal("new", Read(App, "a.txt"));
    Assert.Equal("b", Read(App, "sub", "b.txt"));
    Assert.Equal("old", Read(Work, "Previous", "a.txt"));
    string started = Path.Combine(App, "started.txt");
    // The app can start after the updater exits, so this polls up to 100 times at 100 ms, about
    // ten seconds.
    for (int i = 0; i < 100 && !File.Exists(started); i++) Thread.Sleep(100);
    Assert.True(File.Exists(started));
  }

  /// <summary>
  /// Each row breaks one condition: only two arguments, a work folder with another name, the right
  /// name one level deeper, or no GureumRoom.exe in app.
  /// </summary>
  [Theory]
  [InlineData(2, ".room-update-1", true)]
  [InlineData(3, "other", true)]
  [InlineData(3, "x/.room-update-1", true)]
  [InlineData(3, ".room-update-1", false)]
  public void RefusesSilently(int count, string folder, bool hasApp) {
    string work = Path.Combine(root, folder);
    if (work != Work) {
      Directory.CreateDirectory(Path.GetDirectoryName(work)!);
      Directory.Move(Work, work);
    }
    if (!hasApp) File.Delete(Path.Combine(App, "GureumRoom.exe"));
    // With count 2, Take drops the App argument.
    Assert.Equal(0, Run(work, new[] { EndedId(), EndedId(), App }.Take(count).ToArray()).Item1);
    Assert.Equal("old", Read(App, "a.txt"));
    Assert.Equal("new", Read(work, "GureumDeveloperRoom", "a.txt"));
  }

  [Theory]
  [InlineData("exe")]
  [InlineData("link")]
  [InlineData("id")]
  public void RollsBackOnFailure(string fault) {
    string outside = Directory.CreateDirectory(Path.Combine(root, "outside")).FullName;
    if (fault == "exe") File.WriteAllText(Path.Combine(Staged, "GureumRoom.exe"), "text");
    if (fault == "link") Directory.CreateSymbolicLink(Path.Combine(App, "sub"), outside);
    // The three faults are a text file staged as GureumRoom.exe, a symlink in app that points
    // outside, and a non-numeric id.
    var (code, error) = Run(Work, fault == "id" ? "x" : EndedId(), EndedId(), App);
    Assert.NotEqual(0, code);
    Assert.Contains("Could not open display", error);
    Assert.Equal("old", Read(App, "a.txt"));
    Assert.Equal("new", Read(Staged, "a.txt"));
    // An empty outside folder shows that nothing was written through the symlink.
    Assert.Empty(Directory.GetFiles(outside));
  }
}
