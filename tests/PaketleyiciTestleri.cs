/*
 * Runs the packer end to end. Each test builds a sample game folder through Yardim, runs
 * Paketleyici.Calistir with or without a key file, reads yama.json back with Manifest.Coz, and
 * unpacks blobs through the local Ac helper. Plain and keyed output is checked against the source
 * bytes and recorded metadata. Bad command lines must give exit code 1, and damaged or oversized
 * blobs must raise the matching error.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace Zaldatix.Guncelleyici.Testler
{
    public class PaketleyiciTestleri
    {
        /// <summary>
        /// Gathers every chunk Blob.Ac passes to its write callback into memory, keeping only the
        /// first n bytes of each buffer. The default limit is 1 &lt;&lt; 20 = 1,048,576 bytes.
        /// </summary>
        private static byte[] Ac(string blob, byte[] anahtar, long azami = 1 << 20, Func<bool> iptalMi = null)
        {
            MemoryStream ms = new MemoryStream();
            Blob.Ac(blob, anahtar, azami, (b, n) => ms.Write(b, 0, n), iptalMi);
            return ms.ToArray();
        }

        [Fact]
        public void Paketle_DuzBloblarGeriAcilirKendiDosyalariAlinmaz()
        {
            string oyun = Yardim.OrnekOyun();
            string cikis = Yardim.Paketle(oyun, null);

            Manifest m = Manifest.Coz(File.ReadAllBytes(Path.Combine(cikis, "yama.json")), "yama.json", false);
            Assert.Equal("2.1.0", m.Surum);
            Assert.Equal(Blob.Duz, m.Uzanti);
            // The launcher's own files (version file, guncelleme.json, exe, .zaldatix_yama) must
            // be absent. The three remaining paths come in this order with forward slashes, and
            // the empty file is still listed.
            Assert.Equal(new[] { "ayarlar.ini", "veri/bos.dat", "veri/harita.txt" }, m.Dosyalar.Select(d => d.Yol).ToArray());
            foreach (DosyaGirdisi d in m.Dosyalar)
            {
                string kaynak = Path.Combine(oyun, d.Yol);
                string blob = Path.Combine(cikis, d.Yol + ".gz");
                Assert.Equal(File.ReadAllBytes(kaynak), Ac(blob, null));
                // Size, hash, UTC write-time ticks and the blob's on-disk length must all equal
                // what the manifest recorded.
                Assert.Equal(new object[] { new FileInfo(kaynak).Length, Ozet.Dosya(kaynak), File.GetLastWriteTimeUtc(kaynak).Ticks, new FileInfo(blob).Length },
                             new object[] { d.Boyut, d.Sha256, d.Zaman, d.GzBoyut });
            }
        }

        [Fact]
        public void Paketle_AnahtarlaMdyVeAnahtarIzi()
        {
            byte[] anahtar = Sifre.Rastgele(Sifre.AnahtarBoyu);
            string oyun = Yardim.OrnekOyun();
            string cikis = Yardim.Paketle(oyun, Yardim.AnahtarDosyasi(anahtar));

            Manifest m = Manifest.Coz(File.ReadAllBytes(Path.Combine(cikis, "yama.json")), "yama.json", false);
            Assert.Equal(Blob.Sifreli, m.Uzanti);
            Assert.Equal(Sifre.Iz(anahtar), m.AnahtarIzi);
            string blob = Path.Combine(cikis, "veri", "harita.txt.mdy");
            Assert.Equal(File.ReadAllBytes(Path.Combine(oyun, "veri", "harita.txt")), Ac(blob, anahtar));
            Assert.True(Blob.AnahtarTutuyor(blob, anahtar));
            // A freshly generated second key must fail both the quick fingerprint check and a full
            // decode.
            Assert.False(Blob.AnahtarTutuyor(blob, Sifre.Rastgele(Sifre.AnahtarBoyu)));
            Assert.Throws<BozukVeriHatasi>(() => Ac(blob, Sifre.Rastgele(Sifre.AnahtarBoyu)));
        }

        [Fact]
        public void Paketle_AnahtarDosyasiYoksaYaDaKisaysaBirDoner()
        {
            string oyun = Yardim.OrnekOyun();
            string kisa = Path.Combine(Yardim.Klasor(), "kisa.txt");
            File.WriteAllText(kisa, Convert.ToBase64String(new byte[24]));
            // A 24-byte key, a key path that does not exist and a command with no output folder
            // each return exit code 1.
            Assert.Equal(1, Paketleyici.Calistir(new[] { "--paketle", oyun, Yardim.Klasor(), "--anahtar", kisa }));
            Assert.Equal(1, Paketleyici.Calistir(new[] { "--paketle", oyun, Yardim.Klasor(), "--anahtar", kisa + ".yok" }));
            Assert.Equal(1, Paketleyici.Calistir(new[] { "--paketle", oyun }));
        }

        [Fact]
        public void BlobAc_BozukBloblariReddeder()
        {
            byte[] anahtar = Sifre.Rastgele(Sifre.AnahtarBoyu);
            string cikis = Yardim.Paketle(Yardim.OrnekOyun(), Yardim.AnahtarDosyasi(anahtar));
            string blob = Path.Combine(cikis, "veri", "harita.txt.mdy");
            byte[] asil = File.ReadAllBytes(blob);
            string bozuk = blob + ".bozuk";

            byte[] b = (byte[])asil.Clone();
            // Overwriting the first byte breaks the header, and the error text must mention MDY1.
            b[0] = (byte)'X';
            File.WriteAllBytes(bozuk, b);
            Assert.Contains("MDY1", Assert.Throws<BozukVeriHatasi>(() => Ac(bozuk, anahtar)).Message);

            // Cutting five bytes off the end must fail with a message containing katı değil.
            File.WriteAllBytes(bozuk, asil.Take(asil.Length - 5).ToArray());
            Assert.Contains("katı değil", Assert.Throws<BozukVeriHatasi>(() => Ac(bozuk, anahtar)).Message);

            // gzip akışının ardından artık veri: şifrelenmiş gzip + fazladan baytlar
            byte[] iv = Sifre.Rastgele(Sifre.IvBoyu);
            using (FileStream fs = File.Create(bozuk))
            {
                // Writes a valid header and cipher stream by hand so that the only fault is extra
                // bytes after the gzip member. leaveOpen keeps the cipher stream writable after
                // the gzip stream writes its trailer.
                Blob.BaslikYaz(fs, iv);
                using (var cs = new System.Security.Cryptography.CryptoStream(fs, Sifre.Yeni(anahtar, iv, System.Security.Cryptography.PaddingMode.PKCS7).CreateEncryptor(),
                                                                           System.Security.Cryptography.CryptoStreamMode.Write))
                {
                    using (GZipStream gz = new GZipStream(cs, CompressionMode.Compress, true)) gz.Write(new byte[] { 1, 2, 3 }, 0, 3);
                    cs.Write(new byte[1 << 16], 0, 1 << 16); // gzip okuyucusunun arabelleğinden büyük
                }
            }
            Assert.Contains("artık veri", Assert.Throws<BozukVeriHatasi>(() => Ac(bozuk, anahtar)).Message);

            // harita.txt holds 500 lines of 16 UTF-8 bytes (8,000 bytes), so a 100-byte limit must
            // trip the size check.
            Assert.Contains("büyük", Assert.Throws<BozukVeriHatasi>(() => Ac(blob, anahtar, 100)).Message);
            // A cancel check that always answers true must abort with IptalHatasi.
            Assert.Throws<IptalHatasi>(() => Ac(blob, anahtar, 1 << 20, () => true));
        }
    }
}
