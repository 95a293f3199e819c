/*
 * Runs the built executable under Mono as a separate process and asserts only its exit code. Each
 * run points Mono's file-backed registry at a folder, either the shared stubs/registry or a
 * temporary one built by Registry. Instance can supply a fake gsec.exe script, and nesting
 * Registry(Instance(...)) links the two.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace FbVersionCheker.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Four levels up from the test output folder, so the relative exe path in Run resolves
        /// from there.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../"));

        // Starts the built program under Mono from the project's root, as the README does.
        static int Run(string registry, params string[] args)
        {
            var start = new ProcessStartInfo("mono") { WorkingDirectory = Root };
            start.ArgumentList.Add("src/bin/Debug/net48/FbVersionCheker.exe");
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            // Lets Mono match the mixed-case exe and registry paths against the lowercase folders
            // on disk.
            start.Environment["MONO_IOMAP"] = "all";
            // Mono then reads the registry from this folder rather than its default store.
            start.Environment["MONO_REGISTRY_PATH"] = registry;
            using var process = Process.Start(start);
            process.WaitForExit();
            return process.ExitCode;
        }

        /// <summary>
        /// The trailing slash lets callers append names with plain string concatenation.
        /// </summary>
        static string TempFolder() => Directory.CreateTempSubdirectory().FullName + "/";

        // A registry folder whose Instances key holds the given DefaultInstance; null leaves the key out.
        static string Registry(string defaultInstance)
        {
            var registry = TempFolder();
            if (defaultInstance != null)
            {
                // Mono keeps each registry key as a folder holding its values in values.xml.
                var key = Directory.CreateDirectory(registry + "LocalMachine/software/firebird project/firebird server/instances");
                File.WriteAllText(Path.Combine(key.FullName, "values.xml"),
                    $"<values><value name=\"DefaultInstance\" type=\"string\">{defaultInstance}</value></values>");
            }
            return registry;
        }

        // An instance folder whose bin/gsec.exe is a script that writes the given text to standard error.
        static string Instance(string errorOutput)
        {
            var instance = TempFolder();
            var gsec = Directory.CreateDirectory(instance + "bin").FullName + "/gsec.exe";
            // The C# text "\\r\\n" reaches printf as backslash escapes, which printf turns into a
            // real CR LF.
            File.WriteAllText(gsec, $"#!/bin/sh\nprintf '{errorOutput}' >&2\n");
            // Read access is needed too, because sh reads the script.
            File.SetUnixFileMode(gsec, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            return instance;
        }

        [Theory]
        [InlineData("3.0", 0)]
        [InlineData("3.1", 1)]
        [InlineData("2.5", 255)]
        public void ComparesWithInstalledGsecVersion(string version, int expected)
        {
            Assert.Equal(expected, Run("stubs/registry", version));
        }

        [Fact]
        public void PartThatIsNoNumber()
        {
            Assert.Equal(100, Run("stubs/registry", "3.x"));
            Assert.Equal(101, Run(Registry(Instance("Firebird 3.x\\r\\n")), "3.0"));
        }

        [Fact]
        public void NoArgument()
        {
            Assert.Equal(205, Run("stubs/registry"));
        }

        [Fact]
        public void LookupFailures()
        {
            Assert.Equal(201, Run(Registry(null), "3.0"));
            Assert.Equal(202, Run(Registry(""), "3.0"));
            // DefaultInstance names a folder that does not exist.
            Assert.Equal(203, Run(Registry(TempFolder() + "missing/"), "3.0"));
            // The instance folder exists but has no bin/gsec.exe.
            Assert.Equal(204, Run(Registry(TempFolder()), "3.0"));
            Assert.Equal(204, Run(Registry(Instance("unavailable\\r\\n")), "3.0"));
        }
    }
}
