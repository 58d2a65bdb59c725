/*
 * Copies per-user registry values left under the old product name's key into the key for the
 * current product name, once per destination key. Run opens the old key read-only, then creates or
 * opens the new key, and stops early if a marker value is already there. It then walks every old
 * value, skips names the new key already has, and writes the rest with their original type and
 * bytes. Finally it sets the marker. Handles are closed in nested finally blocks, and any managed
 * exception is logged as a warning instead of being thrown.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace TalleNo.App
{
    /// 광산 채팅방 → TalleNo 이사. 제품명이 옛 이름과 다르고 아직 한 번도 옮기지
    /// 않았으면, 옛 “광산 채팅방” 레지스트리 키의 모든 값을 새 키로 복사한다 —
    /// 새 키에 이미 있는 값은 덮지 않는다.
    public static class PrefsMigrate
    {
        const string Company = "TalleNo";
        const string OldProduct = "광산 채팅방";
        const string Marker = "talleno.migrated";
        /// <summary>
        /// Predefined root handle for the current user's hive; both the old and the new key paths
        /// are opened beneath it.
        /// </summary>
        static readonly UIntPtr HKCU = new UIntPtr(0x80000001);
        const int KEY_READ = 0x20019;
        const int KEY_ALL = 0xF003F;
        const int ERROR_MORE_DATA = 234;
        const int ERROR_NO_MORE_ITEMS = 259;

        [DllImport("advapi32.dll", EntryPoint = "RegOpenKeyEx", CharSet = CharSet.Unicode)]
        static extern int RegOpenKeyEx(UIntPtr hKey, string sub, int opt, int sam, out UIntPtr res);
        [DllImport("advapi32.dll", EntryPoint = "RegCreateKeyEx", CharSet = CharSet.Unicode)]
        static extern int RegCreateKeyEx(UIntPtr hKey, string sub, int reserved, string cls, int opt,
            int sam, IntPtr sec, out UIntPtr res, out int disp);
        [DllImport("advapi32.dll", EntryPoint = "RegEnumValue", CharSet = CharSet.Unicode)]
        static extern int RegEnumValue(UIntPtr hKey, int index, StringBuilder name, ref int nameLen,
            IntPtr reserved, out int type, byte[] data, ref int dataLen);
        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueEx", CharSet = CharSet.Unicode)]
        static extern int RegQueryValueEx(UIntPtr hKey, string name, IntPtr reserved, out int type,
            byte[] data, ref int dataLen);
        [DllImport("advapi32.dll", EntryPoint = "RegSetValueEx", CharSet = CharSet.Unicode)]
        static extern int RegSetValueEx(UIntPtr hKey, string name, int reserved, int type, byte[] data, int dataLen);
        [DllImport("advapi32.dll", EntryPoint = "RegCloseKey")]
        static extern int RegCloseKey(UIntPtr hKey);

        /// <summary>
        /// Passes a null buffer with length 0, so the call only asks whether the value exists; any
        /// nonzero result, not just not-found, counts as absent.
        /// </summary>
        static bool Has(UIntPtr key, string name)
        {
            int ty, len = 0;
            return RegQueryValueEx(key, name, IntPtr.Zero, out ty, null, ref len) == 0;
        }

        public static void Run()
        {
            try
            {
                string product = Application.productName;
                // An empty name or the old name itself would point source and destination at the
                // same key, so nothing is done.
                if (string.IsNullOrEmpty(product) || product == OldProduct) return;

                UIntPtr src;
                if (RegOpenKeyEx(HKCU, "Software\\" + Company + "\\" + OldProduct, 0, KEY_READ, out src) != 0)
                    return; // 옮길 원본이 없다
                try
                {
                    UIntPtr dst;
                    int disp;
                    if (RegCreateKeyEx(HKCU, "Software\\" + Company + "\\" + product, 0, null, 0,
                            KEY_ALL, IntPtr.Zero, out dst, out disp) != 0) return;
                    try
                    {
                        if (Has(dst, Marker)) return; // 이미 옮겼다

                        // Initial buffers hold 16384 name characters and 65536 data bytes; only
                        // the data buffer ever grows.
                        var nameB = new StringBuilder(16384);
                        byte[] data = new byte[65536];
                        int copied = 0;
                        for (int i = 0;; i++)
                        {
                            int nameLen = nameB.Capacity, dataLen = data.Length, ty;
                            int rc = RegEnumValue(src, i, nameB, ref nameLen, IntPtr.Zero, out ty, data, ref dataLen);
                            // When the data buffer is too small, dataLen returns the needed size.
                            // The buffer becomes the larger of that size and double its length,
                            // and i-- retries the same index. For example, a 100000-byte value
                            // grows the buffer from 65536 to 131072.
                            if (rc == ERROR_MORE_DATA) { data = new byte[Math.Max(dataLen, data.Length * 2)]; i--; continue; }
                            if (rc == ERROR_NO_MORE_ITEMS) break;
                            // Any other error also ends enumeration early, and the marker below is
                            // written anyway.
                            if (rc != 0) break;
                            // nameLen comes back as the character count without the terminator, so
                            // only that prefix of the builder is read.
                            string name = nameB.ToString(0, nameLen);
                            if (Has(dst, name)) continue; // 새 키에 이미 있으면 덮지 않는다
                            // copied counts successful writes only; a failed write is skipped
                            // without retry.
                            if (RegSetValueEx(dst, name, 0, ty, data, dataLen) == 0) copied++;
                        }

                        // The marker goes into the new key as a four-byte integer 1, so a later
                        // Run finds it through Has and exits before enumerating.
                        RegSetValueEx(dst, Marker, 0, 4, BitConverter.GetBytes(1), 4);
                        Debug.Log("[PrefsMigrate] " + OldProduct + " → " + product + " 설정 " + copied + "개를 옮겼습니다");
                    }
                    finally { RegCloseKey(dst); }
                }
                finally { RegCloseKey(src); }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[PrefsMigrate] " + e.Message);
            }
        }
    }
}
