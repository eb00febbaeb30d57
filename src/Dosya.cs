using System;
using System.IO;
using System.Threading;

namespace Zaldatix.Guncelleyici
{
    /// <summary>
    /// Dosya işlemleri: geçici kilitlerde yeniden denenen silme, taşıma ve
    /// kopyalama, geçici dosya üzerinden yazma ve boş klasör temizliği.
    /// </summary>
    internal static class Dosya
    {
        /// <summary>
        /// Geçici bir kilitte bir işlemin en fazla kaç kez deneneceği.
        /// </summary>
        private const int DenemeSayisi = 10;

        /// <summary>
        /// Hatanın, yeniden denemeye değer geçici bir kilit olup olmadığını söyler.
        /// </summary>
        private static bool GeciciKilitMi(Exception e)
        {
            if (e is UnauthorizedAccessException) return true;
            if (e is FileNotFoundException || e is DirectoryNotFoundException
                || e is PathTooLongException) return false;
            var io = e as IOException;
            if (io == null) return false;
            int hr = io.HResult & 0xFFFF;
            return hr == 32 || hr == 33; // ERROR_SHARING/LOCK_VIOLATION
        }

        /// <summary>İşlemi geçici kilitlerde bekleyerek yeniden dener.</summary>
        private static void Tekrarla(string ne, string ayrinti, Action islem)
        {
            int deneme = 1;
            while (true)
            {
                try
                {
                    islem();
                    if (deneme > 1)
                        Gunluk.Yaz(ne + " " + deneme + ". denemede başarılı: " + ayrinti);
                    return;
                }
                catch (Exception e)
                {
                    if (deneme >= DenemeSayisi || !GeciciKilitMi(e)) throw;
                    int bekle = Math.Min(500, 100 * deneme);
                    Gunluk.Yaz(ne + " olmadı (" + ayrinti + ", deneme " + deneme + "/" + DenemeSayisi
                        + "): " + e.Message.Trim() + " — " + bekle + " ms sonra yeniden deneniyor.");
                    Thread.Sleep(bekle);
                }
                deneme++;
            }
        }

        /// <summary>
        /// Dosya silme: dosya varsa salt okunur özniteliği kaldırılıp silinir.
        /// </summary>
        public static void Sil(string yol) =>
            Tekrarla("Silme", yol, () => { if (!File.Exists(yol)) return;
                File.SetAttributes(yol, FileAttributes.Normal);
                File.Delete(yol); });

        /// <summary>Dosya taşıma.</summary>
        public static void Tasi(string kaynak, string hedef) =>
            Tekrarla("Taşıma", kaynak + " -> " + hedef, () => { File.Move(kaynak, hedef); });

        /// <summary>Dosya kopyalama.</summary>
        public static void Kopyala(string kaynak, string hedef) =>
            Tekrarla("Kopyalama", kaynak + " -> " + hedef, () => { File.Copy(kaynak, hedef); });

        /// <summary>
        /// Klasör silme: salt okunur öznitelikler kaldırılıp klasör içiyle silinir.
        /// </summary>
        public static void KlasorSil(string yol)
        {
            if (!Directory.Exists(yol)) return;
            foreach (var f in Directory.GetFiles(yol, "*",
                SearchOption.AllDirectories))
                try { File.SetAttributes(f, FileAttributes.Normal); }
                catch (Exception) { }
            Directory.Delete(yol, true);
        }

        /// <summary>
        /// Atomic writing: the content is written to a `.tmp` file first, so
        /// if that goes wrong the original file is unchanged. The temporary
        /// file then replaces the original; if replacing fails, the original
        /// is deleted and the temporary file is moved into its place.
        /// </summary>
        public static void AtomikYaz(string yol, byte[] veri)
        {
            string tmp = yol + ".tmp";
            using (var fs = new FileStream(tmp, FileMode.Create,
                FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                fs.Write(veri, 0, veri.Length);
                fs.Flush(true);
            }
            if (File.Exists(yol))
                try { Tekrarla("Yer değiştirme", yol, () =>
                          { File.Replace(tmp, yol, null); }); }
                catch (IOException) { Sil(yol); Tasi(tmp, yol); }
            else
                Tasi(tmp, yol);
        }

        /// <summary>
        /// Dosyanın klasöründen kök klasöre doğru yukarı çıkarak boş
        /// klasörleri siler; kökün kendisine dokunmaz, boş olmayan bir
        /// klasörde ya da bir hatada durur.
        /// </summary>
        public static void BosKlasorleriTemizle(string kokTam, string dosyaTam)
        {
            string onek = Yollar.Onek(kokTam);
            for (string d = Path.GetDirectoryName(dosyaTam);
                 d != null && d.Length > onek.Length && d.StartsWith(onek,
                     StringComparison.OrdinalIgnoreCase);
                 d = Path.GetDirectoryName(d))
            {
                try
                {
                    if (Directory.Exists(d))
                    {
                        using (var gozle = Directory.EnumerateFileSystemEntries(d).GetEnumerator())
                            if (gozle.MoveNext()) break; // not empty: stop
                        Directory.Delete(d);
                    }
                }
                catch (Exception) { break; }
            }
        }
    }
}
