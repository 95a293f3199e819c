/*
 * Locates the default Firebird server instance through the registry, runs its gsec tool with -z,
 * and takes the version text after the word "Firebird" in that tool's error output. Main returns
 * 200 to 205 when the lookup or argument fails. Otherwise it compares the argument with the
 * installed version part by part and returns the first nonzero part result, or 0.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace FbVersionCheker
{
    class Program
    {
        static int Main(string[] args)
        {
            RegistryKey instances;
            try
            {
                instances = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Firebird Project\\Firebird Server\\Instances");
            }
            catch (Exception)
            {
                return 200;
            }
            if (instances == null)
                return 201;
            var defaultInstance = (string) instances.GetValue("DefaultInstance");
            if (string.IsNullOrEmpty(defaultInstance))
                return 202;
            var instanceDirectory = new DirectoryInfo(defaultInstance);
            if (!instanceDirectory.Exists)
                return 203;
            // The registry value must end with a backslash, because the path is joined by plain
            // concatenation: C:\Fb\ gives C:\Fb\bin\gsec.exe.
            FileInfo gsec = new FileInfo(instanceDirectory.FullName + @"bin\gsec.exe");
            if (!gsec.Exists)
                return 204;
            Process gsecInformation = new Process
                                          {
                                              StartInfo =
                                                  {
                                                      UseShellExecute = false,
                                                      RedirectStandardOutput = true,
                                                      FileName = gsec.FullName,
                                                      Arguments = "-z",
                                                      RedirectStandardError = true
                                                  }
                                          };
            gsecInformation.Start();
            // The error stream is read to its end before waiting, so the tool can finish writing
            // before the program waits for it to exit.
            var errorOutput = gsecInformation.StandardError.ReadToEnd();
            gsecInformation.WaitForExit();
            if(args.Length<1)
                return 205;
            var currentVersion = GetVersion(errorOutput);
            if (string.IsNullOrEmpty(currentVersion))
                return 204;
            // The argument goes in as the first version, so a part result is 1 when the argument
            // is newer than the installed version. For example, "2.5.1" against "2.5.0" gives
            // [0,0,1], and Main returns 1.
            var result = CompareVersion(args[0],currentVersion);
            return result.FirstOrDefault(resultItem=>resultItem!=0); //returns the firts result item not equal to 0 => if all element in result are 0 this function return 0

        }

        private static IEnumerable<int> CompareVersion(string targetVersion, string currentVersion)
        {
            var targetVersionSplit = targetVersion.Split(new[]{'.'},StringSplitOptions.RemoveEmptyEntries);
            var currentVersionSplit = currentVersion.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            //only compare as many parts as the fewer version has (since the other versions should be supserior or inferior depending on the comparison result on the comon parts)
            int shortestVersionLength = targetVersionSplit.Length>currentVersionSplit.Length ? currentVersionSplit.Length : targetVersionSplit.Length;
            IList<int> result = new List<int>();
            for (int i = 0; i < shortestVersionLength; i++)
            {
                int targetVersionPart;
                try
                {
                    targetVersionPart = int.Parse(targetVersionSplit[i]);
                }
                catch (Exception)
                {
                    // Parsing stops at the first bad part. Main returns this code only if every
                    // earlier part compared equal, since an earlier nonzero result comes first in
                    // the list.
                    result.Add(100);
                    return result;
                }
                int currentVersionPart;
                try
                {
                    currentVersionPart = int.Parse(currentVersionSplit[i]);
                }
                catch (Exception)
                {
                    result.Add(101);
                    return result;
                }
                result.Add(targetVersionPart.CompareTo(currentVersionPart)); // the result is 0 if the versions are equal, -1 if the targetVersionPart is lower than the currentVersion part and 1 in the other case
            }
            return result;
        }

        /// <summary>
        /// Returns the text between "Firebird" and the next carriage return, or the end of the
        /// output, trimmed. For example, "x Firebird 2.5\r\n" yields "2.5".
        /// </summary>
        private static string GetVersion(string output)
        {
            if(string.IsNullOrEmpty(output)||!output.Contains("Firebird"))
                return string.Empty;
            var startFirebird = output.IndexOf("Firebird");
            if(startFirebird==-1)
                return string.Empty;
            var endLine = output.IndexOf("\r", startFirebird);
            if (endLine == -1)
                return output.Substring(startFirebird+("Firebird".Length)).Trim();
            return output.Substring(startFirebird + ("Firebird".Length), endLine - startFirebird - ("Firebird".Length)).Trim();
        }
    }
}
