using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AFALaunch
{
  static class Program
  {
    /// <summary>
    /// This is a simple program to launch AutoCAD with our specific script and parameters
    /// </summary>
    [System.STAThread]
    static void Main()
    {
      StartAutoCAD();
    }

    static void StartAutoCAD()
    {
      List<string> acceptableVersions = new List<string>();
      acceptableVersions.Add("19");
      acceptableVersions.Add("20");
      acceptableVersions.Add("21");

      try
      {
        bool foundVersion = false;
        foreach (string version in acceptableVersions)
        {
          // The short-circuit skips further registry reads once a match is found; any one of the
          // listed versions is enough.
          foundVersion = foundVersion || TestForValidVersion(version);
        }
        if (!foundVersion)
        {
          MessageBox.Show(Properties.Resources.NoValidVersion);
          return;
        }

        // Find the current AutoCAD folder under CurrentVersion
        string autoCADFolder = GetCurrentAutoCADFolder();
        if (autoCADFolder == null)
        {
          // We didn't find it
          MessageBox.Show(Properties.Resources.LaunchFail);
          return;
        }

        // Now find our script file
        string ScriptFile = GetScript();
        if (string.IsNullOrEmpty(ScriptFile))
        {
          // We need this - so show the error message - can't do much more lower down
          MessageBox.Show(Properties.Resources.LaunchFail);
          return;
        }

        // Build up our command line
        string CommandLine = string.Format(" /b \"{0}\" ", ScriptFile);

        // Append any arguments passed to us
        string[] args = System.Environment.GetCommandLineArgs();
        if (args.Length > 1)
        {
          // We pick up from 1, because element 0 is the name of this application (AfaLaunch.exe)
          for (int i = 1; i < args.Length; i++)
          {
            // Separate from what we have so far
            if (!string.IsNullOrEmpty(CommandLine))
              CommandLine += " "; // We have something already, just need a space

            string arg = args[i];
            // Arguments already holding a quote are passed as they stand, so a caller who quoted
            // part of an argument keeps control of its quoting.
            if (arg.IndexOf(' ') >= 0 && arg.IndexOf('"') < 0)
              arg = "\"" + arg + "\""; // Keep arguments with spaces together

            CommandLine += arg; // Add it on
          }
        }

        // And now we can finally lauch things!
        string path = autoCADFolder + "/acad.exe";
        // WorkingDirectory is the AutoCAD folder so the launched program resolves its own files
        // relative to its install location.
        ProcessStartInfo psi = new ProcessStartInfo(path, CommandLine);
        psi.WorkingDirectory = autoCADFolder;
        Process.Start(psi);
      }
      catch (System.SystemException)
      {
        // Show the failure, e.g. no acad.exe where the registry points, rather than sending it on
        MessageBox.Show(Properties.Resources.LaunchFail);
      }
    }

    static private string GetScript()
    {
      try
      {
        string UserDataLoc = GetUserDirectory();
        string OurExecPath = GetOurPath();

        // The script is written only when absent, so a user-edited AFA.SCR is kept and later
        // changes to the script text never reach an existing file.
        string ScriptFile = UserDataLoc + "/AFA.SCR"; // Note AutoCAD init allows forward slash
        if (!File.Exists(ScriptFile))
        {
          // Modify the contents of the script and write it out - if it's not there already
          File.WriteAllText(ScriptFile, s_ScriptContents.Replace("<path>/", OurExecPath + "/"));
        }

        return ScriptFile;
      }
      catch
      {
        // Any failure to create the folder or write the script is reported to the caller as null,
        // which shows the launch failure message.
        return null;
      }
    }

    static private string GetOurPath()
    {
      var result = System.Reflection.Assembly.GetExecutingAssembly().Location;
      result = Path.GetDirectoryName(result);
      // The directory is passed into the script's netload path, which uses forward slashes.
      result = result.Replace("\\", "/"); // To match the registry
      return result;
    }

    static private bool TestForValidVersion(string testString)
    {
      string CurrentUserRegString = string.Format("{0}\\Software\\Autodesk\\AutoCAD", Registry.CurrentUser);
      object CurVer = Registry.GetValue(CurrentUserRegString, "CurVer", null);
      if (CurVer == null)
        return false;

      string valueToTest = CurVer.ToString();

      // This is a substring test on CurVer, so "19" also matches any value containing 19 anywhere,
      // not only a leading version number.
      if (valueToTest.Contains(testString))
        return true;

      return false;
    }

    static private string GetUserDirectory()
    {
      // The base folder is AppData\Roaming
      string FolderBase = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);

      // Add the ESRI folder
      FolderBase = Path.Combine(FolderBase, "ESRI");

      // Add the ArcGIS for AutoCAD subfolder
      FolderBase = Path.Combine(FolderBase, "ArcGIS for AutoCAD");

      // .. and now the version
      FolderBase = Path.Combine(FolderBase, "1.0");

      // Make sure it's there
      if (!Directory.Exists(FolderBase))
      {
        // Otherwise create the directory
        Directory.CreateDirectory(FolderBase);
      }

      // Make sure it's there
      if (!Directory.Exists(FolderBase))
      {
        // This second check repeats the first; CreateDirectory does nothing if the folder already
        // exists.
        Directory.CreateDirectory(FolderBase);
      }

      return FolderBase;
    }

    /// <summary>
    /// Get the current AutoCAD folder from the registry.
    /// </summary>
    /// <returns>The path or null if it can't be found, or accessed.</returns>
    static private string GetCurrentAutoCADFolder()
    {
      string CurrentUserRegString = string.Format("{0}\\Software\\Autodesk\\AutoCAD", Registry.CurrentUser);
      object CurVer = Registry.GetValue(CurrentUserRegString, "CurVer", null);
      if (CurVer == null)
        return null;

      // The lookup chains three values: CurVer under the user key names a release subkey, whose
      // own CurVer names a product subkey under the machine key holding AcadLocation. A null at
      // any step yields null.
      string CurrentVersionRegString = string.Format("{0}\\Software\\Autodesk\\AutoCAD\\{1}", Registry.CurrentUser, CurVer.ToString());
      object CurrentVersion = Registry.GetValue(CurrentVersionRegString, "CurVer", null);
      if (CurrentVersion == null)
        return null;

      string AcadExeLocRegString = string.Format("{0}\\Software\\Autodesk\\AutoCAD\\{1}\\{2}", Registry.LocalMachine, CurVer.ToString(), CurrentVersion.ToString());
      object AcadExeLoc = Registry.GetValue(AcadExeLocRegString, "AcadLocation", null);
      if (AcadExeLoc == null)
        return null;

      return AcadExeLoc.ToString();
    }

    #region AutoCAD Script Contents

    // Don't put the "<path>/ExecutableName.dll" in quotes - it breaks
    static string s_ScriptContents =
      "_RIBBON\r\n" +
      "_netload \"<path>/arcgisforautocad.dll\"\r\n";

    #endregion
  }
}
