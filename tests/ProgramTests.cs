/*
 * Runs the built program under mono as a child process, writes one JSON request to its standard
 * input, and compares the whole standard output and the exit code against expected tuples. Each
 * test instance has its own temporary directory, deleted in Dispose. Tests chain several runs on
 * one store file, so each run's change must be on disk before the next run starts.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace BrateRel.Tests {
    public class ProgramTests : IDisposable {
        /// <summary>
        /// Each tuple pairs the exact reply text with the exit code; only the failure reply expects
        /// exit code 1.
        /// </summary>
        private static readonly (string, int) Ok = ("{\"ok\":true}", 0), Absent = ("{\"found\":false,\"value\":null}", 0),
            Error = ("{\"ok\":false,\"error\":\"Credential storage operation failed.\"}", 1);
        /// <summary>
        /// Only the path is built here; the failure test creates the directory itself before
        /// writing a file into it.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private string Store => Path.Combine(dir, "store.dat");

        public void Dispose() {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        private static (string, int) Found(string value) => ("{\"found\":true,\"value\":\"" + value + "\"}", 0);

        /// <summary>
        /// The request is built by plain concatenation with no escaping, so keys and values must
        /// not contain quotes. A null file omits the path field, and a null value omits the value
        /// field.
        /// </summary>
        private (string, int) Run(string op, string key = "user", string value = null, string file = "store.dat") {
            var start = new ProcessStartInfo("mono", Path.Combine(AppContext.BaseDirectory, "BrateRel.exe")) {
                RedirectStandardInput = true, RedirectStandardOutput = true
            };
            using (var process = Process.Start(start)) {
                process.StandardInput.Write("{" + (file == null ? "" : "\"path\":\"" + Path.Combine(dir, file) + "\",") + "\"op\":\"" + op + "\",\"key\":\"" + key + "\""
                    + (value == null ? "" : ",\"value\":\"" + value + "\"") + "}");
                // Closing input marks the end of the request, and reading all output before
                // WaitForExit keeps a full pipe from stalling the child.
                process.StandardInput.Close();
                string reply = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (reply, process.ExitCode);
            }
        }

        [Fact]
        public void SetStoresEncryptedValuesThatGetReturns() {
            Assert.Equal(Ok, Run("set", "user", "alice"));
            Run("set", "token", "s3cret");
            Assert.Equal(Found("alice"), Run("get", "user"));
            Assert.Equal(Found("s3cret"), Run("get", "token"));
            Assert.DoesNotContain("s3cret", File.ReadAllText(Store));
            Assert.Equal(Absent, Run("get", file: "missing.dat"));
        }

        [Fact]
        public void DeleteRemovesOnlyThatKey() {
            Run("set", "user", "alice");
            Run("set", "token", "s3cret");
            Assert.Equal(Ok, Run("delete", "user"));
            Assert.Equal(Absent, Run("get", "user"));
            Assert.Equal(Found("s3cret"), Run("get", "token"));
        }

        [Fact]
        public void ClearEmptiesTheStoreButKeepsTheFile() {
            Run("set", "user", "alice");
            Assert.Equal(Ok, Run("clear"));
            Assert.Equal(Absent, Run("get", "user"));
            Assert.True(File.Exists(Store));
            // Clear still succeeds on a plain JSON file, while the failure test expects get on the
            // same content to error.
            File.WriteAllText(Store, "{\"user\":\"alice\"}");
            Assert.Equal(Ok, Run("clear"));
            Assert.Equal(Absent, Run("get", "user"));
        }

        [Fact]
        public void FailuresGetTheErrorReplyAndExitCodeOne() {
            Assert.Equal(Error, Run("rename"));
            Assert.Equal(Error, Run("get", file: null));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Store, "{\"user\":\"alice\"}");
            Assert.Equal(Error, Run("get"));
        }
    }
}
