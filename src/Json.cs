/*
 * Parses UTF-8 JSON bytes into the dictionary form that JavaScriptSerializer produces, and reads
 * typed fields from that dictionary. Any malformed, missing or wrongly typed value becomes a
 * BozukVeriHatasi whose message names the file or field. NesneCoz is the entry point; Dizi, Metin
 * and Sayi then read from the dictionary it returns. Kacis works in the other direction and
 * escapes text for placement between JSON quotes. Adres builds on these helpers to read the
 * "adres" field and normalise it into an absolute http/https address that ends in '/'.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;

namespace Zaldatix.Guncelleyici
{
    // JSON okuma yardımcıları (JavaScriptSerializer üzerinde). Bozuk girdi BozukVeriHatasi olur.
    internal static class Json
    {
        public static Dictionary<string, object> NesneCoz(byte[] bayt, string dosya)
        {
            object o;
            try
            {
                // Encoding.UTF8.GetString keeps a leading U+FEFF byte-order mark as a character,
                // so it is trimmed before the text reaches the serializer.
                string metin = Encoding.UTF8.GetString(bayt).TrimStart('\uFEFF');
                // MaxJsonLength is raised to int.MaxValue so large input is not refused by the
                // serializer's default length limit.
                o = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(metin);
            }
            catch (Exception e) { throw new BozukVeriHatasi(dosya + " geçerli JSON değil: " + e.Message); }
            // A top-level JSON object comes back as a Dictionary<string, object>, so a top-level
            // array, string, number or null fails this cast and is rejected.
            Dictionary<string, object> d = o as Dictionary<string, object>;
            if (d == null) throw new BozukVeriHatasi(dosya + " bir JSON nesnesi değil.");
            return d;
        }

        // Alan yoksa null; dizi değilse hata.
        public static IList Dizi(Dictionary<string, object> d, string ad)
        {
            object o;
            // A missing key and an explicit JSON null are treated the same way and both give null.
            if (!d.TryGetValue(ad, out o) || o == null) return null;
            // The serializer returns JSON arrays as object[], which implements IList. Any other
            // value type is an error rather than null.
            IList l = o as IList;
            if (l == null) throw new BozukVeriHatasi("\"" + ad + "\" alanı dizi değil");
            return l;
        }

        public static string Metin(Dictionary<string, object> d, string ad, bool zorunlu)
        {
            object o;
            if (!d.TryGetValue(ad, out o) || o == null)
            {
                if (zorunlu) throw new BozukVeriHatasi("\"" + ad + "\" alanı yok");
                return null;
            }
            // A JSON number or bool is present but is not a string, so it is rejected here instead
            // of being converted.
            string s = o as string;
            if (s == null) throw new BozukVeriHatasi("\"" + ad + "\" alanı metin değil");
            return s;
        }

        // Sayılar int, long ya da decimal olarak gelir; tam sayı olmayan değer hatadır.
        public static long Sayi(Dictionary<string, object> d, string ad, bool zorunlu, long varsayilan)
        {
            object o;
            if (!d.TryGetValue(ad, out o) || o == null)
            {
                if (zorunlu) throw new BozukVeriHatasi("\"" + ad + "\" alanı yok");
                return varsayilan;
            }
            // Small integers come back as int and larger ones as long. Example: 42 → int,
            // 3000000000 → long.
            if (o is int) return (int)o;
            if (o is long) return (long)o;
            // Fractional JSON numbers come back as decimal. They are accepted only when whole and
            // within long range; the range check runs before the cast, so the cast cannot
            // overflow. Example: 12.0 → 12, while 12.5 → error.
            if (o is decimal && decimal.Truncate((decimal)o) == (decimal)o
                && (decimal)o >= long.MinValue && (decimal)o <= long.MaxValue) return (long)(decimal)o;
            throw new BozukVeriHatasi("\"" + ad + "\" alanı tam sayı değil");
        }

        // Tırnaklar arasına yazılacak JSON metni için kaçış.
        public static string Kacis(string s)
        {
            StringBuilder sb = new StringBuilder(s.Length + 8);
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }

    // Güncelleme sunucusunun adresi (guncelleme.json'daki "adres").
    internal static class Adres
    {
        public static string DosyadanOku(byte[] bayt, string dosya)
        {
            Dictionary<string, object> d = Json.NesneCoz(bayt, dosya);
            string adres;
            // Metin's message names only the field, so the file name is added in front of it when
            // the exception is rethrown.
            try { adres = Json.Metin(d, "adres", true); }
            catch (BozukVeriHatasi e) { throw new BozukVeriHatasi(dosya + ": " + e.Message); }
            return Dogrula(adres);
        }

        // Mutlak bir http/https adresi olmalı; sonu '/' ile biten biçimde döner.
        public static string Dogrula(string adres)
        {
            Uri u;
            // The address is trimmed before parsing; null or empty input is rejected first. The
            // failure type here is GuncellemeHatasi, not BozukVeriHatasi.
            if (string.IsNullOrEmpty(adres) || !Uri.TryCreate(adres.Trim(), UriKind.Absolute, out u)
                || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps))
                throw new GuncellemeHatasi("Güncelleme adresi geçersiz: " + adres + " (http:// ya da https:// ile başlamalı).");
            // AbsoluteUri gives the normalised form. A path ending in "/yama" is returned as
            // "/yama/", and one already ending in '/' is returned unchanged.
            string s = u.AbsoluteUri;
            return s.EndsWith("/", StringComparison.Ordinal) ? s : s + "/";
        }
    }
}
