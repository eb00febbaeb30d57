/*
 * Unit tests for the data layer: the Json reader and escaper, the download address check, manifest
 * round trips and validation, the root-bound path joiner, and key decoding. Most cases feed UTF-8
 * bytes from B to a parser. They assert either the parsed value or a BozukVeriHatasi or
 * GuncellemeHatasi, often checking that the message names the source file.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Zaldatix.Guncelleyici.Testler
{
    public class VeriTestleri
    {
        private static byte[] B(string s) { return Encoding.UTF8.GetBytes(s); }

        /// <summary>
        /// A well-formed digest of 64 lowercase hex characters; the same text in upper case is
        /// rejected below.
        /// </summary>
        private const string Ozet64 = "e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855";

        [Fact]
        public void Json_BozukGirdiDosyayiAnar()
        {
            Assert.Contains("haberler.json", Assert.Throws<BozukVeriHatasi>(() => Json.NesneCoz(B("{bozuk"), "haberler.json")).Message);
            Assert.Throws<BozukVeriHatasi>(() => Json.NesneCoz(B("[1, 2]"), "x.json"));
            // The input starts with a byte-order mark, which must be skipped. 12345678901 is above
            // Int32.MaxValue (2,147,483,647), so Sayi must keep 64 bits.
            var d = Json.NesneCoz(B("\uFEFF{\"a\": 5, \"b\": 12345678901, \"c\": 1.5, \"d\": \"m\", \"e\": 7}"), "x.json");
            Assert.Equal(5L, Json.Sayi(d, "a", true, 0));
            Assert.Equal(12345678901L, Json.Sayi(d, "b", true, 0));
            // An absent optional key returns the given default, 9. Fractions, missing required
            // keys and wrong kinds (number as text, string as array) throw.
            Assert.Equal(9L, Json.Sayi(d, "yok", false, 9));
            Assert.Throws<BozukVeriHatasi>(() => Json.Sayi(d, "c", true, 0));
            Assert.Throws<BozukVeriHatasi>(() => Json.Sayi(d, "yok", true, 0));
            Assert.Throws<BozukVeriHatasi>(() => Json.Metin(d, "e", false));
            Assert.Throws<BozukVeriHatasi>(() => Json.Dizi(d, "d"));
            Assert.Null(Json.Metin(d, "yok", false));
        }

        [Fact]
        public void Json_KacisGeriOkunur()
        {
            // Quote, backslash, CR, LF, tab, slash and a non-ASCII letter must all survive
            // escaping and parsing unchanged.
            string s = "a\"b\\c\r\n\td/ç";
            Assert.Equal(s, Json.Metin(Json.NesneCoz(B("{\"s\": \"" + Json.Kacis(s) + "\"}"), "x.json"), "s", true));
        }

        [Fact]
        public void Adres_YalnizcaMutlakHttpAdresi()
        {
            // A missing trailing slash is added, and only absolute http or https passes. A file
            // lacking the adres key is a data error naming that file.
            Assert.Equal("http://127.0.0.1:8765/yama/", Adres.Dogrula("http://127.0.0.1:8765/yama"));
            Assert.Equal("https://indir.example/", Adres.DosyadanOku(B("{\"adres\": \"https://indir.example/\"}"), "guncelleme.json"));
            Assert.Throws<GuncellemeHatasi>(() => Adres.Dogrula("ftp://indir.example/"));
            Assert.Throws<GuncellemeHatasi>(() => Adres.Dogrula("indir/yama"));
            Assert.Throws<GuncellemeHatasi>(() => Adres.Dogrula(null));
            Assert.Contains("guncelleme.json", Assert.Throws<BozukVeriHatasi>(() => Adres.DosyadanOku(B("{}"), "guncelleme.json")).Message);
        }

        [Fact]
        public void Manifest_YazilaniGeriOkurBozuguReddeder()
        {
            Manifest m = new Manifest { Surum = "1.2", Uzanti = Blob.Sifreli, AnahtarIzi = "0123456789abcdef" };
            // The space in the path and the tick count beyond Int32 range test escaping and 64-bit
            // numbers in the round trip.
            m.Dosyalar.Add(new DosyaGirdisi { Yol = "veri/a b.bin", Boyut = 3, Sha256 = Ozet64, GzBoyut = 40, Zaman = 638000000000000000, PaketYolu = "p/1" });
            Manifest g = Manifest.Coz(m.Yaz(), "yama.json", false);
            Assert.Equal("1.2", g.Surum);
            Assert.Equal(Blob.Sifreli, g.Uzanti);
            Assert.Equal("0123456789abcdef", g.AnahtarIzi);
            DosyaGirdisi d = g.Dosyalar[0];
            Assert.Equal(new object[] { "veri/a b.bin", 3L, Ozet64, 40L, 638000000000000000L, "p/1" },
                         new object[] { d.Yol, d.Boyut, d.Sha256, d.GzBoyut, d.Zaman, d.PaketYolu });

            // A minimal valid entry; each case below changes one thing in the manifest around it.
            string dosya = "{\"yol\": \"a\", \"boyut\": 1, \"sha256\": \"" + Ozet64 + "\", \"gz_boyut\": 2, \"zaman\": 3}";
            Func<string, string> yama = ek => "{\"surum\": \"1\"" + ek + "}";
            Assert.Single(Manifest.Coz(B(yama(", \"dosyalar\": [" + dosya + "]")), "yama.json", false).Dosyalar);
            Assert.Contains("yama.json", Assert.Throws<BozukVeriHatasi>(() => Manifest.Coz(B(yama("")), "yama.json", false)).Message);
            // An unknown extension fails, and so does .mdy without a key fingerprint.
            Assert.Throws<BozukVeriHatasi>(() => Manifest.Coz(B(yama(", \"uzanti\": \".zip\", \"dosyalar\": []")), "yama.json", false));
            Assert.Throws<BozukVeriHatasi>(() => Manifest.Coz(B(yama(", \"uzanti\": \".mdy\", \"dosyalar\": []")), "yama.json", false));
            Assert.Throws<BozukVeriHatasi>(() => Manifest.Coz(B(yama(", \"dosyalar\": [" + dosya.Replace("e3b0", "E3B0") + "]")), "yama.json", false));
            Assert.Throws<BozukVeriHatasi>(() => Manifest.Coz(B(yama(", \"dosyalar\": [" + dosya + ", " + dosya + "]")), "yama.json", false));
            // kurulu.json'da gz_boyut gerekmez
            string kurulu = yama(", \"dosyalar\": [" + dosya.Replace(", \"gz_boyut\": 2", "") + "]");
            // With false and yama.json, a missing gz_boyut is rejected; with true and kurulu.json,
            // it is accepted.
            Assert.Throws<BozukVeriHatasi>(() => Manifest.Coz(B(kurulu), "yama.json", false));
            Assert.Single(Manifest.Coz(B(kurulu), "kurulu.json", true).Dosyalar);
        }

        [Fact]
        public void Yollar_Birlestir_KokunDisinaCikmaz()
        {
            string kok = Yardim.Klasor();
            Assert.Equal(Path.Combine(kok, "veri", "a.bin"), Yollar.Birlestir(kok, "veri/a.bin"));
            // Parent steps, Unix and Windows absolute forms, a drive letter, an empty path and
            // veri/.. (which resolves to the root itself) must all be refused.
            foreach (string kotu in new[] { "../disari.txt", "veri/../../disari.txt", "/etc/passwd", "\\kok.txt", "C:/x.txt", "", "veri/.." })
                Assert.Throws<BozukVeriHatasi>(() => Yollar.Birlestir(kok, kotu));
        }

        [Fact]
        public void Sifre_AnahtarCoz_YalnizcaOtuzIkiBayt()
        {
            byte[] k = new byte[32];
            k[0] = 7;
            // Trailing CR LF around valid base64 is ignored. Whitespace-only input, bad base64 and
            // a 24-byte key each fail with a message naming the problem.
            Assert.Equal(k, Sifre.AnahtarCoz(Convert.ToBase64String(k) + "\r\n", "anahtar"));
            Assert.Contains("boş", Assert.Throws<GuncellemeHatasi>(() => Sifre.AnahtarCoz("  ", "anahtar")).Message);
            Assert.Contains("base64", Assert.Throws<GuncellemeHatasi>(() => Sifre.AnahtarCoz("%%%", "anahtar")).Message);
            Assert.Contains("24 bayt", Assert.Throws<GuncellemeHatasi>(() => Sifre.AnahtarCoz(Convert.ToBase64String(new byte[24]), "anahtar")).Message);
            // The fingerprint is the first 16 characters of the key's digest, and GecerliIz must
            // accept it.
            Assert.Equal(Ozet.Bayt(k).Substring(0, 16), Sifre.Iz(k));
            Assert.True(Sifre.GecerliIz(Sifre.Iz(k)));
        }
    }
}
