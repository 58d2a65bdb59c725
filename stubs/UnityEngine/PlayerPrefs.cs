// Stand-in for Unity's PlayerPrefs, written from the TalleNo client's callers. On Windows Unity keeps
// them in the registry key HKCU\Software\<companyName>\<productName>; here that key is the folder
// <user data folder>/Software/TalleNo/TalleNo (Environment.SpecialFolder.ApplicationData, so
// $XDG_CONFIG_HOME on Linux, looked up at each call), one file a key. A file holds the registry
// value type as 4 bytes little-endian, then the value's bytes:
//   int    → 4 (REG_DWORD), then the int, 4 bytes little-endian;
//   string → 3 (REG_BINARY), then the UTF-8 bytes and a 0 byte.
// The file name is the key with '%', control characters and  / \ : * ? " < > |  written as %XX
// (UTF-8 bytes, hex); the empty key is "%". As in Unity, Set/DeleteKey change the values in memory
// and Save (also run when the application quits) writes them; Get reads the unsaved ones first.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        const int RegDword = 4, RegBinary = 3;
        static readonly Dictionary<string, byte[]> pending = new Dictionary<string, byte[]>();   // null = deleted

        internal static string Folder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "Software", Application.companyName, Application.productName);

        internal static string FileName(string key)
        {
            if (key.Length == 0) return "%";
            var sb = new StringBuilder();
            foreach (var ch in key)
            {
                if (ch < 32 || ch == 127 || "%/\\:*?\"<>|".IndexOf(ch) >= 0) sb.Append('%').Append(((int)ch).ToString("X2"));
                else sb.Append(ch);
            }
            var name = sb.ToString();
            return name == "." || name == ".." ? name.Replace(".", "%2E") : name;
        }

        static byte[] Read(string key)
        {
            lock (pending)
            {
                if (pending.TryGetValue(key, out var v)) return v;
                var path = Path.Combine(Folder, FileName(key));
                try { return File.Exists(path) ? File.ReadAllBytes(path) : null; }
                catch (IOException) { return null; }
            }
        }

        static void Write(string key, int type, byte[] value)
        {
            var data = new byte[4 + value.Length];
            BitConverter.TryWriteBytes(data.AsSpan(0, 4), type);
            value.CopyTo(data, 4);
            lock (pending) pending[key] = data;
        }

        static bool Is(byte[] data, int type) => data != null && data.Length >= 4 && BitConverter.ToInt32(data, 0) == type;

        public static int GetInt(string key, int defaultValue) =>
            Read(key) is var d && Is(d, RegDword) && d.Length == 8 ? BitConverter.ToInt32(d, 4) : defaultValue;

        public static void SetInt(string key, int value) { Write(key, RegDword, BitConverter.GetBytes(value)); }

        public static string GetString(string key, string defaultValue)
        {
            var d = Read(key);
            if (!Is(d, RegBinary)) return defaultValue;
            int end = Array.IndexOf(d, (byte)0, 4);
            return Encoding.UTF8.GetString(d, 4, (end < 0 ? d.Length : end) - 4);
        }

        public static void SetString(string key, string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value ?? "");
            Array.Resize(ref bytes, bytes.Length + 1);
            Write(key, RegBinary, bytes);
        }

        public static void DeleteKey(string key) { lock (pending) pending[key] = null; }

        /// <summary>Writes the changed keys (and removes the deleted ones) in the prefs folder.</summary>
        public static void Save()
        {
            lock (pending)
            {
                if (pending.Count == 0) return;
                var folder = Folder;
                Directory.CreateDirectory(folder);
                foreach (var kv in pending)
                {
                    var path = Path.Combine(folder, FileName(kv.Key));
                    if (kv.Value == null) File.Delete(path);
                    else File.WriteAllBytes(path, kv.Value);
                }
                pending.Clear();
            }
        }

        /// <summary>Drops unsaved changes (PlayerHost.Reset).</summary>
        internal static void Forget() { lock (pending) pending.Clear(); }
    }
}
