/*
 * Runs the updater end to end against a local file server: a full install into an empty folder,
 * later runs that fetch only changed files, encrypted packages that need the matching key, a
 * corrupt blob that must leave the install untouched, and resumable ranged downloads. Guncelle
 * acts as the launcher does by writing guncelleme.json before each run. Indirilenler empties the
 * server's request log between runs, so each assertion sees only that run's downloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace Zaldatix.Guncelleyici.Testler
{
    public class GuncelleyiciTestleri
    {
        private static readonly string[] Dosyalar = { "ayarlar.ini", "veri/bos.dat", "veri/harita.txt" };

        // Başlatıcının yaptığı gibi: kok, guncelleme.json'daki adres ve anahtar.
        private static void Guncelle(string kok, string adres, byte[] anahtar)
        {
            File.WriteAllText(Path.Combine(kok, "guncelleme.json"), "{\"adres\": \"" + adres + "\"}");
            var binler = new List<int>();
            // Progress callbacks are collected by their first argument, and a run must report -1
            // first and 1000 last.
            new Guncelleyici(kok, BaslaticiVeri.GuncellemeAdresi(kok), anahtar).Calistir((b, m) => binler.Add(b));
            Assert.Equal(-1, binler.First());
            Assert.Equal(1000, binler.Last());
        }

        private static string[] Indirilenler(DosyaSunucusu s)
        {
            // Copying and clearing under one lock means the next call sees only requests made
            // after this one, and the manifest fetch is filtered out.
            lock (s.Istekler) { string[] r = s.Istekler.Where(i => i != "yama.json").ToArray(); s.Istekler.Clear(); return r; }
        }

        [Fact]
        public void Guncelle_BosKlasoruTamamlarSonraYalnizcaDegiseniIndirir()
        {
            string oyun = Yardim.OrnekOyun();
            string kok = Yardim.Klasor();
            using (DosyaSunucusu s = new DosyaSunucusu(Yardim.Paketle(oyun, null)))
            {
                Guncelle(kok, s.Adres, null);
                foreach (string d in Dosyalar)
                {
                    // Each file must match the package byte for byte, and its modification time
                    // must match within 10 ticks, which is one microsecond.
                    Assert.Equal(File.ReadAllBytes(Path.Combine(oyun, d)), File.ReadAllBytes(Path.Combine(kok, d)));
                    // Mono zamanı mikrosaniyeye yuvarlar
                    Assert.InRange((File.GetLastWriteTimeUtc(Path.Combine(oyun, d)) - File.GetLastWriteTimeUtc(Path.Combine(kok, d))).Ticks, -10, 10);
                }
                Assert.Equal("2.1.0", File.ReadAllText(Path.Combine(kok, "yama_surumu.txt")).Trim());
                Assert.Equal(3, Manifest.Coz(File.ReadAllBytes(Path.Combine(kok, ".zaldatix_yama", "kurulu.json")), "kurulu.json", true).Dosyalar.Count);
                // Three files make three blob requests, and the second run below must request none
                // because nothing changed.
                Assert.Equal(3, Indirilenler(s).Length);

                Guncelle(kok, s.Adres, null);
                Assert.Empty(Indirilenler(s));

                File.WriteAllText(Path.Combine(kok, "veri", "harita.txt"), "oyuncunun bozduğu");
                Guncelle(kok, s.Adres, null);
                // Only the locally altered file is fetched again, named by its relative path plus
                // .gz.
                Assert.Equal(new[] { "veri/harita.txt.gz" }, Indirilenler(s));
                Assert.Equal(File.ReadAllBytes(Path.Combine(oyun, "veri", "harita.txt")), File.ReadAllBytes(Path.Combine(kok, "veri", "harita.txt")));
            }
        }

        [Fact]
        public void Guncelle_SifreliYamaAnahtarIzineBakar()
        {
            byte[] anahtar = Sifre.Rastgele(Sifre.AnahtarBoyu);
            string oyun = Yardim.OrnekOyun();
            using (DosyaSunucusu s = new DosyaSunucusu(Yardim.Paketle(oyun, Yardim.AnahtarDosyasi(anahtar))))
            {
                string kok = Yardim.Klasor();
                // A key freshly drawn at random differs from the package key, so the run must fail
                // with a message about another encryption key.
                var hata = Assert.Throws<GuncellemeHatasi>(() => Guncelle(kok, s.Adres, Sifre.Rastgele(Sifre.AnahtarBoyu)));
                Assert.Contains("başka bir şifre anahtarı", hata.Message);
                Assert.Throws<GuncellemeHatasi>(() => Guncelle(kok, s.Adres, null));
                // Neither failed run may have written any game file.
                Assert.False(File.Exists(Path.Combine(kok, "ayarlar.ini")));

                Guncelle(kok, s.Adres, anahtar);
                foreach (string d in Dosyalar)
                    Assert.Equal(File.ReadAllBytes(Path.Combine(oyun, d)), File.ReadAllBytes(Path.Combine(kok, d)));
            }

            // gzip verisinin ardında birkaç artık bayt olan şifreli blob açılmaz.
            MemoryStream gzip = new MemoryStream();
            using (GZipStream gz = new GZipStream(gzip, CompressionMode.Compress, true))
                gz.Write(new byte[1000], 0, 1000);
            // Three bytes are appended after the gzip data, while the decompressed 1000 zeros
            // alone would match the expected size of 1000 passed to Blob.Ac.
            gzip.Write(new byte[] { 1, 2, 3 }, 0, 3);
            byte[] iv = Sifre.Rastgele(Sifre.IvBoyu);
            string blob = Path.Combine(Yardim.Klasor(), "artik.mdy");
            using (FileStream f = File.Create(blob))
            using (Aes a = Sifre.Yeni(anahtar, iv, PaddingMode.PKCS7))
            using (ICryptoTransform sifreleyici = a.CreateEncryptor())
            {
                Blob.BaslikYaz(f, iv);
                byte[] c = sifreleyici.TransformFinalBlock(gzip.ToArray(), 0, (int)gzip.Length);
                f.Write(c, 0, c.Length);
            }
            Assert.Throws<BozukVeriHatasi>(() => Blob.Ac(blob, anahtar, 1000, (b, n) => { }, null));
        }

        [Fact]
        public void Guncelle_BozukBlobHicbirSeyiDegistirmez()
        {
            string oyun = Yardim.OrnekOyun();
            string cikis = Yardim.Paketle(oyun, null);
            string kok = Yardim.Klasor();
            // Aynı boyda ama başka içerikli geçerli bir gzip: SHA-256 tutmaz.
            byte[] baska = File.ReadAllBytes(Path.Combine(oyun, "veri", "harita.txt")).Reverse().ToArray();
            using (FileStream fs = File.Create(Path.Combine(cikis, "veri", "harita.txt.gz")))
            using (GZipStream gz = new GZipStream(fs, CompressionMode.Compress))
                gz.Write(baska, 0, baska.Length);
            // The partial-download path is named after the SHA-256 of the expected file content,
            // which lets the test find it without knowing more of the updater.
            string part = Path.Combine(kok, ".zaldatix_yama", "indir", Ozet.Dosya(Path.Combine(oyun, "veri", "harita.txt")) + ".gz.part");
            Yardim.Yaz(kok, "veri/harita.txt", "eski sürüm");
            using (DosyaSunucusu s = new DosyaSunucusu(cikis))
                Assert.Throws<BozukVeriHatasi>(() => Guncelle(kok, s.Adres, null));
            // After the hash mismatch nothing is committed: the old content stays, no .yeni
            // staging file remains and no kurulu.json is written.
            Assert.Equal("eski sürüm", File.ReadAllText(Path.Combine(kok, "veri", "harita.txt")));
            Assert.False(File.Exists(Path.Combine(kok, "veri", "harita.txt.yeni")));
            Assert.False(File.Exists(part)); // bozuk parça bir dahaki açılışta baştan indirilir
            Assert.False(File.Exists(Path.Combine(kok, ".zaldatix_yama", "kurulu.json")));
        }

        [Fact]
        public void Indirici_YarimKalaniAralikIleSurdururVe404uBildirir()
        {
            string klasor = Yardim.Klasor();
            // (byte)(i * 7) keeps the low 8 bits, so i = 40 gives 280 and stores 24, and the
            // content varies along the file.
            byte[] veri = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(Path.Combine(klasor, "buyuk.gz"), veri);
            string part = Path.Combine(Yardim.Klasor(), "buyuk.gz.part");
            // The part file holds the first 100000 bytes, as if an earlier download stopped there.
            File.WriteAllBytes(part, veri.Take(100000).ToArray());
            using (DosyaSunucusu s = new DosyaSunucusu(klasor))
            {
                Indirici ind = new Indirici(s.Adres);
                long son = 0;
                ind.BlobIndir("buyuk.gz", veri.Length, part, k => son = k);
                // Exactly one request, with an open-ended range starting at the part's length,
                // shows the first 100000 bytes were not fetched again.
                Assert.Equal(new[] { "buyuk.gz bytes=100000-" }, s.Istekler.ToArray());
                Assert.Equal(veri, File.ReadAllBytes(part));
                // The last value passed to the progress callback is the full 300000 bytes.
                Assert.Equal(veri.Length, son);

                // haberler.json does not exist in this folder, so with the third argument true the
                // 404 comes back as null.
                Assert.Null(ind.KucukIndir("haberler.json", 1000, true));
                ind.Durdur();
                // After Durdur the same Indirici refuses further requests with IptalHatasi.
                Assert.Throws<IptalHatasi>(() => ind.KucukIndir("yama.json", 1000, false));

                // Beklenenden büyük parça silinir; bağlantı her seferinde eski boyun altında kesilse de
                // her deneme ilerlediği için indirme vazgeçmeden tamamlanır.
                File.WriteAllBytes(part, new byte[400000]);
                // Five cut-off values of 50000 bytes are queued on the server.
                for (int i = 0; i < 5; i++) s.Kesikler.Enqueue(50000);
                new Indirici(s.Adres).BlobIndir("buyuk.gz", veri.Length, part, k => { });
                Assert.Equal(veri, File.ReadAllBytes(part));
            }
        }
    }
}
