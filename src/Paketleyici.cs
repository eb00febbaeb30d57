/*
 * Builds a publishable patch set from a game folder. Each file is gzip-compressed, or
 * gzip-compressed and then AES-encrypted when a key file is given, into a blob at the same
 * relative path plus the manifest's extension. After all blobs are written, yama.json lists each
 * file's path, size, SHA-256, UTC write time and blob size. Calistir checks the arguments, reads
 * the optional key, walks the files in ordinal order and returns a process exit code. Any
 * exception becomes a console message and exit code 1. BlobYaz streams one file and counts the
 * bytes through SayanAkis.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Zaldatix.Guncelleyici
{
    // Yayıncı için: RalraVan.exe --paketle <oyun klasörü> <çıkış klasörü> [--anahtar <anahtar dosyası>]
    // Oyun klasöründeki her dosyayı <çıkış>/<yol><uzantı> blob'u yapar ve <çıkış>/yama.json'u yazar.
    internal static class Paketleyici
    {
        // Başlatıcının kendi dosyaları (KaldirDevam'ın adıyla sildikleri) paketlenmez.
        private static readonly HashSet<string> Haric = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { Kurulum.ExeAdi, Kurulum.ExeAdi + ".eski", "guncelleme.json", "yama_surumu.txt" };

        public static int Calistir(string[] args)
        {
            // args[0] is the --paketle flag that Program already matched. Accepted forms are
            // exactly three arguments, or five with "--anahtar" in the fourth position.
            if (args.Length != 3 && !(args.Length == 5 && args[3] == "--anahtar"))
            {
                Console.WriteLine("Kullanım: " + Kurulum.ExeAdi + " --paketle <oyun klasörü> <çıkış klasörü> [--anahtar <anahtar dosyası>]");
                return 1;
            }
            try
            {
                // The key file is read before any folder is touched, so a bad key fails before any
                // blob is written.
                byte[] anahtar = args.Length == 5 ? Sifre.DosyadanOku(args[4]) : null;
                string kok = Yollar.KokTam(args[1]);
                if (!Directory.Exists(kok)) throw new GuncellemeHatasi("Oyun klasörü yok: " + kok);
                string cikis = Yollar.KokTam(args[2]);
                Manifest m = new Manifest();
                // The version may be null; the summary line then prints "yok".
                m.Surum = Kurulum.SurumOku(kok);
                m.Uzanti = anahtar != null ? Blob.Sifreli : Blob.Duz;
                // Only the key's fingerprint goes into the manifest, never the key itself.
                m.AnahtarIzi = anahtar != null ? Sifre.Iz(anahtar) : null;

                // onek is the root prefix; removing its length from each full path gives the
                // relative path.
                string onek = Yollar.Onek(kok);
                List<string> dosyalar = new List<string>(Directory.GetFiles(kok, "*", SearchOption.AllDirectories));
                // Ordinal sorting makes manifest order and console output the same on every run,
                // whatever order the file system enumerates in.
                dosyalar.Sort(StringComparer.Ordinal);
                long toplamBoyut = 0, toplamGz = 0;
                foreach (string dosya in dosyalar)
                {
                    // Relative paths always use '/', e.g. "data\a.pak" → "data/a.pak".
                    string yol = dosya.Substring(onek.Length).Replace('\\', '/');
                    // Haric is matched against the whole relative path, so only top-level files
                    // with those names are skipped; "sub/guncelleme.json" would still be packed.
                    // Everything under the .zaldatix_yama folder is skipped.
                    if (Haric.Contains(yol) || yol.StartsWith(".zaldatix_yama/", StringComparison.OrdinalIgnoreCase)) continue;
                    DosyaGirdisi g = new DosyaGirdisi();
                    g.Yol = yol;
                    g.Boyut = new FileInfo(dosya).Length;
                    g.Sha256 = Ozet.Dosya(dosya);
                    // Stored as ticks of the UTC last-write time.
                    g.Zaman = File.GetLastWriteTimeUtc(dosya).Ticks;
                    string blob = Path.Combine(cikis, yol.Replace('/', Path.DirectorySeparatorChar) + m.Uzanti);
                    Directory.CreateDirectory(Path.GetDirectoryName(blob));
                    // GzBoyut is the blob's size on disk, including any header, not the original
                    // file size.
                    g.GzBoyut = BlobYaz(dosya, blob, anahtar);
                    m.Dosyalar.Add(g);
                    toplamBoyut += g.Boyut;
                    toplamGz += g.GzBoyut;
                    Console.WriteLine(yol + "  " + Bicim.Boyut(g.Boyut) + " -> " + Bicim.Boyut(g.GzBoyut));
                }
                // The manifest is written only after every blob exists.
                Dosya.AtomikYaz(Path.Combine(cikis, "yama.json"), m.Yaz());
                Console.WriteLine("Toplam: " + m.Dosyalar.Count + " dosya, " + Bicim.Boyut(toplamBoyut) + " -> "
                    + Bicim.Boyut(toplamGz) + " (" + m.Uzanti + ", sürüm " + (m.Surum ?? "yok") + ")");
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("Paketlenemedi: " + e.Message);
                return 1;
            }
        }

        // Dosyayı gzip'ler (anahtar varsa MDY1 başlığı + AES ile şifreler); yazılan bayt sayısını döndürür.
        private static long BlobYaz(string kaynak, string hedef, byte[] anahtar)
        {
            using (FileStream giris = new FileStream(kaynak, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (FileStream cikis = new FileStream(hedef, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // SayanAkis sits between the compression chain and the file and counts the bytes
                // that reach the file.
                SayanAkis sayan = new SayanAkis(cikis);
                if (anahtar == null)
                {
                    // leaveOpen is true, so disposing the gzip stream writes its trailer without
                    // closing sayan. This must happen before Yazilan is read.
                    using (GZipStream gz = new GZipStream(sayan, CompressionLevel.Optimal, true)) giris.CopyTo(gz);
                    return sayan.Yazilan;
                }
                // A fresh random IV is used for each file and written in the blob header, so each
                // blob carries its own IV.
                byte[] iv = Sifre.Rastgele(Sifre.IvBoyu);
                Blob.BaslikYaz(sayan, iv);
                // The streams are chained as file ← sayan ← AES encrypt ← gzip, so data is
                // compressed first and then encrypted with PKCS7 padding.
                using (Aes a = Sifre.Yeni(anahtar, iv, PaddingMode.PKCS7))
                using (ICryptoTransform sifreleyici = a.CreateEncryptor())
                using (CryptoStream cs = new CryptoStream(sayan, sifreleyici, CryptoStreamMode.Write))
                using (GZipStream gz = new GZipStream(cs, CompressionLevel.Optimal, true))
                    giris.CopyTo(gz);
                // This runs after the using chain ends. By then gzip has written its trailer and
                // the CryptoStream has flushed its final padded block, so the count covers the
                // whole blob.
                return sayan.Yazilan;
            }
        }
    }
}
