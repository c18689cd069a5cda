// A plain stand-in for AutoCAD, which is not rebuilt here. "acad.exe /register" writes the registry
// values that AutoCAD's installer leaves for the launcher; any other start prints the working folder,
// then each argument, one to a line.
using System;
using System.IO;
using Microsoft.Win32;

namespace AFALaunch.Stubs
{
  static class Program
  {
    static void Main(string[] args)
    {
      if (args.Length == 1 && args[0] == "/register")
      {
        string key = "\\Software\\Autodesk\\AutoCAD";
        string ourFolder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
        Registry.SetValue(Registry.CurrentUser + key, "CurVer", "R20.0");
        Registry.SetValue(Registry.CurrentUser + key + "\\R20.0", "CurVer", "ACAD-E001:409");
        Registry.SetValue(Registry.LocalMachine + key + "\\R20.0\\ACAD-E001:409", "AcadLocation", ourFolder);
        return;
      }

      Console.WriteLine(Environment.CurrentDirectory);
      foreach (string arg in args)
        Console.WriteLine(arg);
    }
  }
}
