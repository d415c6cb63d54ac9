/*
 * Tests the built compatibility checker end to end by running it as a separate process on files
 * written to a shared temporary folder. Plugin emits real managed assemblies with chosen names and
 * versions, and Native writes plain text files that cannot be read as assemblies. Run launches the
 * program and returns its exit code and trimmed output, which each test compares with an exact
 * expected pair. Each test uses its own file names, so files in the shared folder don't overwrite
 * one another.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;
using Xunit;

namespace AssemblyCompat.Tests {
    public class AssemblyCompatibilityCheckerTests {
        /// <summary>
        /// Created once for the class and not deleted afterwards.
        /// </summary>
        static readonly string Dir = Directory.CreateTempSubdirectory().FullName;

        // Writes an assembly with the given name and version: PE32 by default, PE32+ for a 64-bit machine.
        static string Plugin(string name, string version, Machine machine = Machine.Unknown) {
            // Type references resolve against the running runtime's core library.
            var builder = new PersistedAssemblyBuilder(new AssemblyName(name) { Version = new Version(version) }, typeof(object).Assembly);
            builder.DefineDynamicModule(name);
            // The metadata, IL and field data produced here are the three parts the PE builder
            // needs.
            MetadataBuilder metadata = builder.GenerateMetadata(out BlobBuilder il, out BlobBuilder data);
            var image = new BlobBuilder();
            new ManagedPEBuilder(new PEHeaderBuilder(machine), new MetadataRootBuilder(metadata), il, data).Serialize(image);
            string path = Path.Combine(Dir, name + ".dll");
            File.WriteAllBytes(path, image.ToArray());
            return path;
        }

        /// <summary>
        /// Plain text has no PE headers, so the checker can't get assembly information from it.
        /// </summary>
        static string Native(string name) {
            string path = Path.Combine(Dir, name);
            File.WriteAllText(path, "not an assembly");
            return path;
        }

        // Starts the built program as a user would, from the test's output folder.
        static (int, string) Run(params string[] args) {
            // The checker's dll is found relative to the working directory, so it has to be in the
            // test output folder.
            var start = new ProcessStartInfo("dotnet", args.Prepend("AssemblyCompatibilityChecker.dll")) {
                WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
            using Process process = Process.Start(start);
            // Reading all output before waiting keeps a full pipe buffer from blocking the child;
            // trimming drops the trailing newline.
            string output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        [Fact]
        public void SameVersionsPass() {
            Assert.Equal((0, ""), Run(Plugin("Same1", "1.0.0.0"), Plugin("Same2", "1.0.0.0")));
        }

        [Fact]
        public void DifferentVersionsFail() {
            string first = Plugin("Old", "1.0.0.0"), second = Plugin("New", "2.0.0.0");
            Assert.Equal((1, $"Assembly {first} is incompatible with {second}, versions are 1.0.0.0 and 2.0.0.0"), Run(first, second));
        }

        [Fact]
        public void Pe32PlusIsReadAsManaged() {
            // Either machine gives a PE32+ image that matches the host.
            Machine machine = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? Machine.Arm64 : Machine.Amd64;
            string first = Plugin("Wide1", "1.0.0.0", machine), second = Plugin("Wide2", "2.0.0.0", machine);
            Assert.Equal((1, $"Assembly {first} is incompatible with {second}, versions are 1.0.0.0 and 2.0.0.0"), Run(first, second));
        }

        [Fact]
        public void NativeFilesPassOnlyInPairs() {
            Assert.Equal((0, ""), Run(Native("a.so"), Native("b.so")));
            string native = Native("c.so");
            Assert.Equal((1, $"Failed to get assembly information for one of two plugins: {native}"), Run(Plugin("Managed", "1.0.0.0"), native));
        }

        [Fact]
        public void InputErrorsFail() {
            // The argument count error comes first, even though only.dll does not exist.
            Assert.Equal((1, "Provide two assemblies!"), Run("only.dll"));
            string missing = Path.Combine(Dir, "missing.dll");
            Assert.Equal((1, $"File {missing} does not exist!"), Run(missing, Native("d.so")));
        }
    }
}
