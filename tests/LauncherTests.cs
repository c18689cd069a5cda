using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace AFALaunch.Tests
{
  // Runs the built launcher and the AutoCAD stand-in under mono, each test with its own HOME,
  // ApplicationData and HKEY_LOCAL_MACHINE.
  public class LauncherTests
  {
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    static readonly string Launcher = Path.Combine(Root, "src/bin/Debug/net48/AfaLaunch.exe");
    static readonly string Acad = Path.Combine(Root, "stubs/acad/bin/Debug/net48/acad.exe");
    readonly string home = Directory.CreateTempSubdirectory().FullName;
    string AppData => Path.Combine(home, "config");
    string Script => Path.Combine(AppData, "ESRI/ArcGIS for AutoCAD/1.0/AFA.SCR");

    Process Mono(string exe, params string[] args)
    {
      var psi = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
      psi.ArgumentList.Add(exe);
      foreach (string arg in args)
        psi.ArgumentList.Add(arg);
      psi.Environment["HOME"] = home;
      psi.Environment["XDG_CONFIG_HOME"] = AppData;
      psi.Environment["MONO_REGISTRY_PATH"] = Path.Combine(home, "machine");
      return Process.Start(psi);
    }

    // The output of the program and of all that it started
    string Run(string exe, params string[] args)
    {
      using var process = Mono(exe, args);
      string output = process.StandardOutput.ReadToEnd();
      Assert.True(process.WaitForExit(60000));
      return output;
    }

    // The launcher shows its message box, and after OK exits having started nothing
    void AssertMessageBoxAndNothingStarted(bool scriptWritten = false)
    {
      using var launcher = Mono(Launcher);
      using var click = Process.Start("timeout", "60 xdotool search --sync --onlyvisible --name ^OK$ mousemove --window %1 5 5 click 1");
      click.WaitForExit();
      Assert.Equal(0, click.ExitCode);
      Assert.True(launcher.WaitForExit(30000));
      Assert.Equal("", launcher.StandardOutput.ReadToEnd());
      Assert.Equal(scriptWritten, File.Exists(Script));
    }

    [Fact]
    public void NoReleaseRegisteredShowsMessage()
    {
      AssertMessageBoxAndNothingStarted();
    }

    [Fact]
    public void LaunchesAcadWithScriptAndArguments()
    {
      Run(Acad, "/register");
      string[] lines = Run(Launcher, "my drawing.dwg", "/nologo").Split('\n', StringSplitOptions.RemoveEmptyEntries);
      Assert.Equal(new[] { Path.GetDirectoryName(Acad), "/b", Script, "my drawing.dwg", "/nologo" }, lines);
      Assert.Equal("_RIBBON\r\n_netload \"" + Path.GetDirectoryName(Launcher) + "/arcgisforautocad.dll\"\r\n", File.ReadAllText(Script));
    }

    [Fact]
    public void ExistingScriptIsKeptAndPassed()
    {
      Run(Acad, "/register");
      Directory.CreateDirectory(Path.GetDirectoryName(Script));
      File.WriteAllText(Script, "edited by the user");
      Assert.Contains("/b\n" + Script + "\n", Run(Launcher));
      Assert.Equal("edited by the user", File.ReadAllText(Script));
    }

    [Fact]
    public void FailuresShowMessageAndStartNothing()
    {
      // A supported release, but no AcadLocation under HKEY_LOCAL_MACHINE
      Run(Acad, "/register");
      Directory.Delete(Path.Combine(home, "machine"), true);
      AssertMessageBoxAndNothingStarted();

      // AutoCAD is found, but ApplicationData is a file, so AFA.SCR can't be written
      Run(Acad, "/register");
      File.WriteAllText(AppData, "");
      AssertMessageBoxAndNothingStarted();

      // AcadLocation names a folder without acad.exe
      File.Delete(AppData);
      string values = Directory.GetFiles(Path.Combine(home, "machine"), "values.xml", SearchOption.AllDirectories)[0];
      File.WriteAllText(values, File.ReadAllText(values).Replace(Path.GetDirectoryName(Acad), home));
      AssertMessageBoxAndNothingStarted(true);
    }
  }
}
