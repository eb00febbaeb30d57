/*
 * Gets 32-byte AES keys from base64 text, from a key file or from a built-in constant, and builds
 * the AES-CBC objects that the blob reader uses. Every key source ends in AnahtarCoz, so all keys
 * pass the same checks for empty input, valid base64 and length, and fail with a GuncellemeHatasi
 * that names their source. Iz and GecerliIz produce and check a short fingerprint of a key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Zaldatix.Guncelleyici
{
    // AES-256 anahtarı: base64 metinden çözülür, dosyadan okunur ya da pakete gömülür.
    internal static class Sifre
    {
        public const int AnahtarBoyu = 32; // AES-256
        public const int IvBoyu = 16;      // tüm blob'larda 16 baytlık IV
        public const int BlokBoyu = 16;

        public static byte[] AnahtarCoz(string b64, string ne)
        {
            // Whitespace-only text counts as empty; the trimmed text is decoded, so a key file
            // with a trailing newline is still accepted.
            if (b64 == null || b64.Trim().Length == 0)
                throw new GuncellemeHatasi(ne + " boş.");
            byte[] k;
            try { k = Convert.FromBase64String(b64.Trim()); }
            catch (FormatException) { throw new GuncellemeHatasi(ne + " geçerli base64 metni değil."); }
            // A 32-byte key is 44 base64 characters; text that decodes to 24 bytes is rejected
            // with a message that reports 24.
            if (k.Length != AnahtarBoyu)
                throw new GuncellemeHatasi(ne + " " + AnahtarBoyu + " bayt (AES-256) olmalı; bu " + k.Length + " bayt.");
            return k;
        }

        public static byte[] DosyadanOku(string yol)
        {
            // The full path is resolved first, so error messages show the exact file that was
            // looked for.
            string tam = Path.GetFullPath(yol);
            if (!File.Exists(tam))
                throw new GuncellemeHatasi("Şifre anahtarı dosyası yok: " + tam);
            return AnahtarCoz(File.ReadAllText(tam, Encoding.UTF8), "Şifre anahtarı dosyası (" + tam + ")");
        }

        /// <summary>
        /// Takes the first 16 characters of Ozet.Bayt's text for the key.
        /// </summary>
        public static string Iz(byte[] anahtar) { return Ozet.Bayt(anahtar).Substring(0, 16); }

        public static bool GecerliIz(string s)
        {
            // Accepts exactly 16 lowercase hex digits; uppercase letters are rejected.
            if (s == null || s.Length != 16) return false;
            foreach (char c in s)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            return true;
        }

        private const string GomuluBase64 = "";

        // Pakette gömülü anahtar var mı? Yoksa null.
        public static byte[] Gomulu()
        {
            // An empty constant returns null instead of throwing, unlike AnahtarCoz does on empty
            // text.
            if (string.IsNullOrEmpty(GomuluBase64)) return null;
            return AnahtarCoz(GomuluBase64, "Gömülü şifre anahtarı");
        }

        public static byte[] Rastgele(int n)
        {
            byte[] b = new byte[n];
            // Fills the buffer from RNGCryptoServiceProvider; with n set to IvBoyu it yields an IV
            // for BaslikYaz.
            using (RNGCryptoServiceProvider r = new RNGCryptoServiceProvider()) r.GetBytes(b);
            return b;
        }

        public static Aes Yeni(byte[] anahtar, byte[] iv, PaddingMode dolgu)
        {
            // CBC with a chosen padding: Blob uses PKCS7 for whole streams and None for its
            // one-block key test. The caller owns the returned Aes and must dispose it.
            Aes a = new AesCryptoServiceProvider();
            a.KeySize = 256; a.BlockSize = 128; a.Mode = CipherMode.CBC; a.Padding = dolgu;
            a.Key = anahtar; a.IV = iv;
            return a;
        }
    }
}
