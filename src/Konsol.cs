/*
 * Routes Console output for a process that starts without a console of its own. Hazirla runs once:
 * if standard output goes to a file or pipe, it wraps that stream using the encoding of the parent
 * console's code page. Otherwise it attaches to the parent console and writes UTF-16 text directly
 * through WriteConsoleW, via KonsolYazici. Var records whether an output target was set up, and
 * hazir turns later calls into no-ops even when setup failed.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Zaldatix.Guncelleyici
{
    // Windows alt sistemi GUI olduğundan başlayınca konsol penceresi AÇMAZ ve Console.Out yazılanları yutar.
    // Konsol penceresi açılmaz; stdout bir dosyaya ya da boruya yönlenmişse o akış kullanılır, değilse
    // ebeveyn konsoluna tutunulur. Çıktı her zaman hemen gitsin diye otomatik temizleme (AutoFlush) açıktır.
    internal static class Konsol
    {
        /// <summary>
        /// True only after Hazirla has installed a writer, so it tells whether Console output
        /// reaches anything at all.
        /// </summary>
        public static bool Var;
        /// <summary>
        /// Set before the try block, so a failed attempt is never repeated by a later call.
        /// </summary>
        private static bool hazir;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(int pid);
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetStdHandle(int n);
        [DllImport("kernel32.dll")]
        private static extern int GetFileType(IntPtr h);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateFileW(string ad, uint erisim, uint paylasim, IntPtr guvenlik,
                                                 uint olustur, uint bayrak, IntPtr sablon);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool WriteConsoleW(IntPtr h, string s, int n, out int yazilan, IntPtr r);
        [DllImport("kernel32.dll")]
        private static extern uint GetConsoleOutputCP();
        [DllImport("kernel32.dll")]
        private static extern bool FreeConsole();

        private static bool Gecerli(IntPtr h)
        {
            // GetStdHandle and CreateFileW report failure as zero or INVALID_HANDLE_VALUE (-1),
            // and both are rejected here.
            return h != IntPtr.Zero && h != new IntPtr(-1);
        }

        // Ebeveyn konsolunun kod sayfası; tutunamazsak ya da kod sayfası UTF-8 ise BOM'suz UTF-8.
        private static Encoding BoruKodlamasi()
        {
            uint cp = 0;
            try
            {
                // The pid -1 means the parent process; FreeConsole in the finally block detaches
                // again, so this probe for the code page leaves no console attached.
                if (AttachConsole(-1))
                {
                    try { cp = GetConsoleOutputCP(); } finally { FreeConsole(); }
                }
            }
            catch (Exception) { }
            // cp stays 0 when attaching fails or throws; both that case and UTF-8 give UTF-8
            // without a BOM, so a pipe reader gets no leading marker bytes.
            if (cp == 0 || cp == 65001)
                return new UTF8Encoding(false);
            // A code page that GetEncoding does not support also falls back to BOM-less UTF-8
            // instead of failing setup.
            try { return Encoding.GetEncoding((int)cp); } catch (Exception) { return new UTF8Encoding(false); }
        }

        public static void Hazirla()
        {
            if (hazir) return;
            hazir = true;
            try
            {
                IntPtr tut = GetStdHandle(-11); // STD_OUTPUT_HANDLE
                int tur = Gecerli(tut) ? GetFileType(tut) : 0;
                // Types 1 and 3 are disk and pipe, so redirected output keeps going to the
                // redirect target and not to a console.
                if (tur == 1 || tur == 3) // diske / boruya yönlenmiş → o akışları kullan
                {
                    // AutoFlush sends every write out at once instead of holding it in the
                    // StreamWriter buffer.
                    Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), BoruKodlamasi()) { AutoFlush = true });
                    Var = true;
                    return;
                }
                // Type 2 is a character device, meaning a console, so its handle is used as is;
                // any other value, including 0 for an invalid handle, leads to attaching.
                if (tur != 2) // konsola bakmıyor → ebeveyn konsoluna bağlan
                {
                    // With no parent console to attach to, the method returns with Var false and
                    // Console.Out left unchanged.
                    if (!AttachConsole(-1)) return;
                    // Opening CONOUT$ for read/write with shared read/write access and
                    // open-existing gives the attached console's screen buffer, because the
                    // standard handle checked above is not a console.
                    tut = CreateFileW("CONOUT$", 0xC0000000 /*OKU_YAZ*/, 0x003 /*PAYLASIM*/,
                                      IntPtr.Zero, 3 /*YALNIZ_AC*/, 0, IntPtr.Zero);
                    if (!Gecerli(tut)) return;
                }
                Console.SetOut(new KonsolYazici(tut));
                Var = true;
                // Writes a line break first, so the program's output starts on a fresh line after
                // whatever the console already showed.
                Console.WriteLine();
            }
            catch (Exception) { }
        }

        // Konsol tutamacına WriteConsoleW ile UTF-16 metin yazar.
        private sealed class KonsolYazici : TextWriter
        {
            /// <summary>
            /// The handle is only borrowed; this writer never closes it.
            /// </summary>
            private readonly IntPtr h;
            public KonsolYazici(IntPtr h) { this.h = h; }
            public override Encoding Encoding { get { return Encoding.Unicode; } }
            /// <summary>
            /// Each char becomes a string, so all output ends in the single Write(string) path.
            /// </summary>
            public override void Write(char c) { Write(c.ToString()); }
            public override void Write(string s)
            {
                if (string.IsNullOrEmpty(s)) return;
                int yazilan;
                // The length is in UTF-16 code units, which is the character count WriteConsoleW
                // expects; its result and written count are not checked.
                WriteConsoleW(h, s, s.Length, out yazilan, IntPtr.Zero);
            }
            /// <summary>
            /// Overridden so that a line and its CRLF reach the console in one call instead of two.
            /// </summary>
            public override void WriteLine(string s) { Write((s ?? "") + "\r\n"); }
            public override void WriteLine() { Write("\r\n"); }
        }
    }
}
