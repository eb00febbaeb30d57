/*
 * Formats byte counts for display, turns byte arrays and files into lowercase hexadecimal SHA-256
 * digests, and asks kernel32 for the executable path of a process by its id. The three static
 * classes share no state, and Ozet.Bayt and Ozet.Dosya both pass their digests through Onaltilik.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Zaldatix.Guncelleyici
{
    // Bayt sayısının okunur biçimi (ör. "1,5 GB").
    internal static class Bicim
    {
        public static string Boyut(long bayt)
        {
            string[] birimler = { "bayt", "KB", "MB", "GB", "TB" };
            double d = bayt;
            int i = 0;
            // Each division by 1024 moves up one unit, so 1536 divides once to 1.5 with i = 1. The
            // loop never goes past TB, and Math.Abs lets negative counts scale too.
            while (Math.Abs(d) >= 1024 && i < birimler.Length - 1) { d /= 1024; i++; }
            // Plain bytes print with no decimals, while larger units keep at most one decimal with
            // the Turkish comma, so 1536 prints as "1,5 KB".
            return d.ToString(i == 0 ? "0" : "0.#", CultureInfo.GetCultureInfo("tr-TR")) + " " + birimler[i];
        }
    }

    // SHA-256 özetleri, küçük harfli onaltılık metin olarak.
    internal static class Ozet
    {
        public static string Bayt(byte[] veri)
        {
            using (SHA256 sha = SHA256.Create()) return Onaltilik(sha.ComputeHash(veri));
        }

        public static string Dosya(string yol)
        {
            // Streams the file through a 1 MiB buffer instead of loading it whole, and
            // FileShare.Read still lets others read it meanwhile.
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = new FileStream(yol, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
                return Onaltilik(sha.ComputeHash(fs));
        }

        public static string Onaltilik(byte[] ozet)
        {
            StringBuilder sb = new StringBuilder(ozet.Length * 2);
            // Two lowercase digits per byte, so a 32-byte SHA-256 digest becomes 64 characters.
            foreach (byte b in ozet) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    // Windows'a özgü yerel çağrılar.
    internal static class Yerel
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint erisim, bool miras, int pid);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageNameW(IntPtr h, int bayrak, StringBuilder ad, ref int boy);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr h);

        // Sürecin EXE yolu; okunamazsa null.
        public static string SurecYolu(int pid)
        {
            try
            {
                IntPtr h = OpenProcess(0x1000 /*PROCESS_QUERY_LIMITED_INFORMATION*/, false, pid);
                // A zero handle means the open failed, and no handle then needs closing.
                if (h == IntPtr.Zero) return null;
                try
                {
                    StringBuilder sb = new StringBuilder(32768);
                    int boy = sb.Capacity;
                    // boy goes in as the buffer capacity and comes back as the number of
                    // characters written, which bounds the returned string; a failed query yields
                    // null.
                    return QueryFullProcessImageNameW(h, 0, sb, ref boy) ? sb.ToString(0, boy) : null;
                }
                finally { CloseHandle(h); }
            }
            catch (Exception) { return null; }
        }
    }
}
