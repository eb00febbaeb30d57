/*
 * Reads update packages that are either plain gzip or MDY1 blobs. An MDY1 blob is the four magic
 * bytes, a 16-byte IV, and then AES-256-CBC ciphertext of gzip data. Ac checks the header and
 * length, stacks a CryptoStream and a GZipStream over the file, and passes the decompressed chunks
 * to a callback while enforcing a size cap and cancellation. Malformed data, a wrong key or
 * trailing data all become BozukVeriHatasi. AnahtarTutuyor decrypts only the first cipher block to
 * test a key cheaply, and BaslikYaz writes the header that both readers expect.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Zaldatix.Guncelleyici
{
    // Şifreli blob: başlık = MDY1 + iv(16) = 20 bayt, ardından AES-256-CBC/PKCS7 ile şifrelenmiş gzip verisi.
    internal static class Blob
    {
        public const string Duz = ".gz";
        public const string Sifreli = ".mdy";
        public const string Parcali = ".pk";
        /// <summary>
        /// Four magic bytes plus a 16-byte IV give 20.
        /// </summary>
        public const int BaslikBoyu = 20;

        /// <summary>
        /// The match is exact and case-sensitive, including the leading dot.
        /// </summary>
        public static bool GecerliUzanti(string u)
        {
            return u == Duz || u == Sifreli || u == Parcali;
        }

        public static readonly byte[] Sihir = new byte[] { (byte)'M', (byte)'D', (byte)'Y', (byte)'1' };

        public static void BaslikYaz(Stream s, byte[] iv)
        {
            s.Write(Sihir, 0, Sihir.Length);
            s.Write(iv, 0, iv.Length);
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked for; the stream ending
        /// before the buffer is full means the file is truncated.
        /// </summary>
        private static void TamOku(Stream s, byte[] b)
        {
            int toplam = 0;
            while (toplam < b.Length)
            {
                int k = s.Read(b, toplam, b.Length - toplam);
                if (k <= 0) throw new BozukVeriHatasi("şifreli dosya çok kısa");
                toplam += k;
            }
        }

        // Bloğu çözer ve AÇILMIŞ veriyi yaz ile verilen geri çağrıya baytlar halinde verir (akışlıdır: şifre
        // çözme ve gzip açma hiçbir zaman tüm dosyayı belleğe sığdırmaz).
        // anahtar == null: düz (şifresiz) gzip.
        public static long Ac(string yol, byte[] anahtar, long azami, Action<byte[], int> yaz, Func<bool> iptalMi)
        {
            try
            {
                using (FileStream baz = new FileStream(yol, FileMode.Open, FileAccess.Read, FileShare.Read,
                                                       1 << 20, FileOptions.SequentialScan))
                {
                    if (anahtar == null) return GzipAc(baz, azami, yaz, iptalMi);

                    // The length is taken before the header is read, so veri counts only the
                    // ciphertext; for example, a file of 4116 bytes gives veri 4096, which is 256
                    // blocks.
                    long boy = baz.Length;
                    byte[] hdr = new byte[BaslikBoyu];
                    TamOku(baz, hdr);
                    for (int i = 0; i < Sihir.Length; i++)
                        if (hdr[i] != Sihir[i]) throw new BozukVeriHatasi("şifreli blob değil (başlık MDY1 değil)");
                    long veri = boy - BaslikBoyu;
                    // CBC ciphertext is a whole number of 16-byte blocks, and PKCS7 always adds at
                    // least one block, so these checks reject bad files before decryption starts.
                    if (veri < Sifre.BlokBoyu) throw new BozukVeriHatasi("şifreli dosya çok kısa");
                    if (veri % Sifre.BlokBoyu != 0) throw new BozukVeriHatasi("şifreli dosyanın boyu blok boyunun katı değil");
                    byte[] iv = new byte[Sifre.IvBoyu];
                    Buffer.BlockCopy(hdr, Sihir.Length, iv, 0, iv.Length);

                    // GZipStream reads past the end of the gzip data into its own buffer and drops
                    // those bytes, so the end of the decrypted data is decrypted here on its own: the
                    // last (at most) two blocks, with the block before them (or the IV) as their IV.
                    byte[] onceki = new byte[Sifre.BlokBoyu];
                    byte[] sonBloklar = new byte[(int)Math.Min(veri, 2 * Sifre.BlokBoyu)];
                    baz.Seek(boy - sonBloklar.Length - onceki.Length, SeekOrigin.Begin);
                    TamOku(baz, onceki);
                    TamOku(baz, sonBloklar);
                    baz.Seek(BaslikBoyu, SeekOrigin.Begin);
                    byte[] kuyruk;
                    using (Aes ka = Sifre.Yeni(anahtar, onceki, PaddingMode.PKCS7))
                    using (ICryptoTransform kd = ka.CreateDecryptor())
                        kuyruk = kd.TransformFinalBlock(sonBloklar, 0, sonBloklar.Length);

                    using (Aes a = Sifre.Yeni(anahtar, iv, PaddingMode.PKCS7))
                    using (ICryptoTransform dec = a.CreateDecryptor())
                    {
                        // Not in a using block: it is disposed in the finally block, where any
                        // disposal exception is swallowed so it never replaces the result or
                        // exception from decoding.
                        CryptoStream cs = new CryptoStream(baz, dec, CryptoStreamMode.Read);
                        try
                        {
                            // GzipAc leaves cs open, so the decrypted bytes that the gzip stream
                            // did not buffer can still be read here.
                            long acilan = GzipAc(cs, azami, yaz, iptalMi);
                            byte[] geri = new byte[4096];
                            long arta = 0;
                            int z;
                            while ((z = cs.Read(geri, 0, geri.Length)) > 0) arta += z;
                            // Any decrypted bytes past the end of the gzip data make the whole
                            // package invalid, even though its contents were already passed to
                            // yaz.
                            if (arta > 0) throw new BozukVeriHatasi("gzip akışından sonra " + arta + " bayt artık veri var");
                            // Gzip data that ends where the decrypted data ends has the unpacked size
                            // (ISIZE) in its last four bytes; bytes the gzip stream swallowed end it
                            // with something else.
                            if (kuyruk.Length >= 4 && BitConverter.ToUInt32(kuyruk, kuyruk.Length - 4) != (uint)acilan)
                                throw new BozukVeriHatasi("gzip akışından sonra artık veri var");
                            return acilan;
                        }
                        finally
                        {
                            try { cs.Dispose(); } catch (Exception) { }
                        }
                    }
                }
            }
            catch (InvalidDataException e) { throw new BozukVeriHatasi("gzip açılamadı: " + e.Message); }
            // dolgu/anahtar hatası = bozuk veri
            catch (CryptographicException e) { throw new BozukVeriHatasi("şifre çözülemedi: " + e.Message); }
        }

        private static long GzipAc(Stream s, long azami, Action<byte[], int> yaz, Func<bool> iptalMi)
        {
            // leaveOpen is true, so the caller's stream stays usable after the GZipStream is
            // disposed.
            using (GZipStream gz = new GZipStream(s, CompressionMode.Decompress, true))
            {
                byte[] arabellek = new byte[1 << 20];
                long toplam = 0;
                int n;
                while ((n = gz.Read(arabellek, 0, arabellek.Length)) > 0)
                {
                    // Cancellation is checked after each read and before the chunk is counted or
                    // passed on, so a cancelled chunk never reaches yaz.
                    if (iptalMi != null && iptalMi()) throw new IptalHatasi();
                    toplam += n;
                    // The limit is tested before yaz is called, so a chunk that crosses it is
                    // dropped whole; with full 1 MiB reads and azami 1,500,000, only the first
                    // 1,048,576 bytes are delivered before the throw.
                    if (toplam > azami) throw new BozukVeriHatasi("açılan veri beklenenden büyük");
                    // yaz gets the shared buffer, which the next read overwrites, so it must use
                    // or copy the n bytes before it returns.
                    yaz(arabellek, n);
                }
                return toplam;
            }
        }

        // Anahtarın bu bloğu açıp açmadığı: tek blok deşifre + MDY1 + gzip-sihri denetimi.
        public static bool AnahtarTutuyor(string yol, byte[] anahtar)
        {
            // The 20-byte header plus the first 16-byte cipher block.
            byte[] hdr = new byte[BaslikBoyu + Sifre.BlokBoyu];
            using (FileStream f = new FileStream(yol, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Files that are too short or not block-aligned return false instead of throwing
                // as Ac does; a file of exactly 36 bytes passes.
                if (f.Length < hdr.Length || (f.Length - BaslikBoyu) % Sifre.BlokBoyu != 0) return false;
                int o = 0, n;
                while (o < hdr.Length && (n = f.Read(hdr, o, hdr.Length - o)) > 0) o += n;
                if (o < hdr.Length) return false;
            }
            for (int i = 0; i < Sihir.Length; i++)
                if (hdr[i] != Sihir[i]) return false;
            byte[] iv = new byte[Sifre.IvBoyu];
            Buffer.BlockCopy(hdr, Sihir.Length, iv, 0, iv.Length);
            byte[] cozum = new byte[Sifre.BlokBoyu];
            // No padding mode, because a single block decrypted on its own is not the final,
            // padded block.
            using (Aes a = Sifre.Yeni(anahtar, iv, PaddingMode.None))
            using (ICryptoTransform d = a.CreateDecryptor())
                d.TransformBlock(hdr, BaslikBoyu, Sifre.BlokBoyu, cozum, 0);
            // Checks the gzip magic bytes and the deflate method byte; with a wrong key the
            // decrypted bytes look random and match only by chance.
            return cozum[0] == 0x1F && cozum[1] == 0x8B && cozum[2] == 0x08;
        }
    }
}
