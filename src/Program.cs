/*
 * Reads one JSON request from standard input, applies a get, set, delete or clear to a
 * string-to-string map kept in an encrypted file, and writes one JSON reply to standard output.
 * Main loads the map through Read, except for clear, changes it, then saves it through Write. Both
 * use DPAPI with current-user scope and the same entropy bytes, so Read can only open what Write
 * produced for that user. Any exception, including an unknown op, produces the generic error reply
 * and exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace BrateRel {
    internal static class Program {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Changing these bytes makes every existing file fail to decrypt, so each request then
        /// gets the error reply, except clear, which overwrites the file.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SYDEDOR-eBay-Agent-DPAPI-v1");

        private static void Main() {
            try {
                // The input must be a single JSON object, and a missing "path" or "op" throws into
                // the catch below.
                var request = Json.Deserialize<Dictionary<string, object>>(Console.In.ReadToEnd());
                string path = Convert.ToString(request["path"]);
                string op = Convert.ToString(request["op"]);
                // With no "key", lookups and changes use the empty string as the key.
                string key = Convert.ToString(request.ContainsKey("key") ? request["key"] : "");
                // Clear skips Read, so a corrupt or unreadable file can still be reset.
                var values = op == "clear" ? new Dictionary<string, string>() : Read(path);
                if (op == "get") {
                    // With {"a":"1"} stored, a get of "a" replies {"found":true,"value":"1"}, and
                    // a get of "b" replies {"found":false,"value":null}.
                    Reply(new Dictionary<string, object> {{"found", values.ContainsKey(key)}, {"value", values.ContainsKey(key)?values[key]:null}});
                } else if (op == "set") {
                    // This overwrites any existing value, and a request without "value" throws.
                    values[key] = Convert.ToString(request["value"]);
                    Write(path, values);
                    Reply(new Dictionary<string, object> {{"ok", true}});
                } else if (op == "delete") {
                    // Removing an absent key changes nothing, but the file is still rewritten, and
                    // created if missing.
                    values.Remove(key);
                    Write(path, values);
                    Reply(new Dictionary<string, object> {{"ok", true}});
                } else if (op == "clear") {
                    Write(path, new Dictionary<string, string>());
                    Reply(new Dictionary<string, object> {{"ok", true}});
                } else throw new InvalidOperationException("Unsupported credential operation.");
            } catch (Exception) {
                // The reply leaves out the exception details, so callers detect failure only from
                // "ok" being false and the exit code.
                Reply(new Dictionary<string, object> {{"ok", false}, {"error", "Credential storage operation failed."}});
                Environment.ExitCode = 1;
            }
        }

        private static Dictionary<string, string> Read(string path) {
            // A missing file acts as an empty store.
            if (!File.Exists(path)) return new Dictionary<string, string>();
            byte[] encrypted = File.ReadAllBytes(path);
            // This throws if the bytes were not protected by the same user with the same entropy.
            byte[] clear = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
            return Json.Deserialize<Dictionary<string, string>>(Encoding.UTF8.GetString(clear));
        }

        private static void Write(string path, Dictionary<string, string> values) {
            string directory = Path.GetDirectoryName(path);
            // A bare file name such as "store.bin" has no directory part, so the file goes into
            // the working directory.
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            byte[] clear = Encoding.UTF8.GetBytes(Json.Serialize(values));
            byte[] encrypted = ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(path, encrypted);
        }

        private static void Reply(object value) {
            Console.Out.Write(Json.Serialize(value));
        }
    }
}
