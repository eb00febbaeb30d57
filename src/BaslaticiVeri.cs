/*
 * Fetches the launcher's news and server lists over HTTP and checks each game server's live status
 * over TCP. HaberleriAl and KanallariAl both follow the same path: download with KucukIndir,
 * parse, save the raw bytes to a local cache only if parsing succeeded, and otherwise parse the
 * last cached copy. The server list never comes back empty, because it finally falls back to one
 * built-in channel. DurumSor takes a Kanal from that list and fills a SunucuDurumu from a 16-byte
 * binary exchange.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Net.Sockets;

namespace Zaldatix.Guncelleyici
{
    internal sealed class Haber
    {
        public string Tarih;
        public string Baslik;
        public string Metin;
    }

    internal sealed class Kanal
    {
        public string Ad;
        public string Adres;
        public int Port;
    }

    // Bir sunucunun sorgulanan durumu
    internal sealed class SunucuDurumu
    {
        public int Hal;     // 0 = Tespit Edilemedi, 1 = Kapalı, 2 = Açık
        public int Oyuncu;
        public int Bot;
        public int Kapasite;
        /// <summary>
        /// Stays -1 unless a full 16-byte reply was read, so -1 means no round-trip time was
        /// measured.
        /// </summary>
        public int Ms = -1;
    }

    // Başlatıcının küçük veri dosyalarını indirir ve okur (haberler.json, sunucular.json).
    // Her başarılı indirmeyi yerel bir önbelleğe de yazar; ağ kesilince en son
    // bilinen içerik gösterilsin diye.
    internal static class BaslaticiVeri
    {
        public const string VarsayilanKanalAdi = "Manisa";
        public const string VarsayilanKanalAdresi = "203.0.113.51";
        public const int VarsayilanKanalPortu = 443;
        // Test amaçlı: ZALDATIX_KANAL_ADRESI verilirse varsayılan kanal o adrese (ör. 127.0.0.1) bağlanır
        public static string KanalAdresi { get { string s = Environment.GetEnvironmentVariable("ZALDATIX_KANAL_ADRESI"); return string.IsNullOrEmpty(s) ? VarsayilanKanalAdresi : s; } }

        // 16 baytlık durum isteği/yanıtının imzası
        private const uint DurumImza = 0x5244444D;

        /// <summary>
        /// Returns the whole body, or null on any failure: a timeout, a connection or HTTP error
        /// raised by GetResponse, or a body over azami bytes. The size check runs after each chunk,
        /// so a body of exactly azami bytes is accepted. Failures are logged, not thrown.
        /// </summary>
        public static byte[] KucukIndir(string adres, int azami, int zamanAsimiMs)
        {
            try
            {
                HttpWebRequest istek = (HttpWebRequest)WebRequest.Create(adres);
                istek.Timeout = zamanAsimiMs;
                istek.ReadWriteTimeout = zamanAsimiMs;
                istek.AllowAutoRedirect = true;
                istek.UserAgent = "DORTERO-Baslatici/1.1";
                istek.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                using (HttpWebResponse yanit = (HttpWebResponse)istek.GetResponse())
                using (Stream akis = yanit.GetResponseStream())
                using (MemoryStream cikis = new MemoryStream())
                {
                    byte[] tampon = new byte[16384];
                    int n;
                    while ((n = akis.Read(tampon, 0, tampon.Length)) > 0)
                    {
                        cikis.Write(tampon, 0, n);
                        if (cikis.Length > azami)
                            throw new IOException("dosya çok büyük (" + azami + " bayt sınırı)");
                    }
                    return cikis.ToArray();
                }
            }
            catch (Exception ex)
            {
                Gunluk.Yaz("Başlatıcı: indirilemedi " + adres + " — " + ex.Message);
                return null;
            }
        }

        // Önbellek kırıcı (CDN/proxy'nin eski kopyayı tutmaması için)
        private static string OnbellekKirici()
        {
            // The result is appended straight after the file name, so callers' base addresses must
            // end with a slash and carry no query string of their own.
            return "?t=" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
        }

        // Güncelleme kaynağı: yerel guncelleme.json varsa oradan, yoksa varsayılan adres.
        public static string GuncellemeAdresi(string kok)
        {
            try
            {
                string yol = Path.Combine(kok, "guncelleme.json");
                if (File.Exists(yol))
                    return Adres.DosyadanOku(File.ReadAllBytes(yol), "guncelleme.json");
                // Any exception, including from Adres, yields null, and the fetch methods then
                // skip downloading and go straight to the cache.
                return Adres.Dogrula("https://indir.example/");
            }
            catch (Exception) { return null; }
        }

        private static void OnbellegeYaz(string yol, byte[] bayt)
        {
            // Caching is best effort: a null path disables it and write errors are ignored.
            if (yol == null || bayt == null) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(yol));
                File.WriteAllBytes(yol, bayt);
            }
            catch (Exception) { }
        }

        private static byte[] OnbellektenOku(string yol)
        {
            try { return yol != null && File.Exists(yol) ? File.ReadAllBytes(yol) : null; }
            catch (Exception) { return null; }
        }

        // ---- Haberler ----

        public static List<Haber> HaberleriAl(string adres, string onbellek)
        {
            // Allows at most 256 KB in 8 seconds.
            byte[] ham = adres != null ? KucukIndir(adres + "haberler.json" + OnbellekKirici(), 256 * 1024, 8000) : null;
            List<Haber> cozulen = ham != null ? HaberCoz(ham) : null;
            // A successfully parsed but empty list still counts as success and overwrites the
            // cache, unlike the server list below.
            if (cozulen != null)
            {
                OnbellegeYaz(onbellek, ham);
                return cozulen;
            }
            ham = OnbellektenOku(onbellek);
            if (ham == null) return null;
            // Returns null only when neither the download nor the cache yields parsable bytes.
            return HaberCoz(ham);
        }

        private static List<Haber> HaberCoz(byte[] bayt)
        {
            try
            {
                Dictionary<string, object> obj = Json.NesneCoz(bayt, "haberler.json");
                System.Collections.IList dizi = Json.Dizi(obj, "haberler");
                List<Haber> sonuc = new List<Haber>();
                // A missing "haberler" array gives an empty list rather than null, so it is not
                // treated as a parse failure.
                if (dizi == null) return sonuc;
                foreach (object o in dizi)
                {
                    Dictionary<string, object> h = o as Dictionary<string, object>;
                    if (h == null) continue;
                    Haber hh = new Haber();
                    hh.Tarih = Kirp(Json.Metin(h, "tarih", false), 40);
                    hh.Baslik = Kirp(Json.Metin(h, "baslik", false), 120);
                    hh.Metin = Kirp(Json.Metin(h, "metin", false), 1200);
                    // Entries with neither a title nor a body are dropped, and the loop keeps at
                    // most 20 kept entries.
                    if (!string.IsNullOrEmpty(hh.Baslik) || !string.IsNullOrEmpty(hh.Metin)) sonuc.Add(hh);
                    if (sonuc.Count >= 20) break;
                }
                return sonuc;
            }
            catch (Exception ex)
            {
                Gunluk.Yaz("Başlatıcı: haberler.json okunamadı: " + ex.Message);
                // Null here makes HaberleriAl fall back to the cache.
                return null;
            }
        }

        /// <summary>
        /// The cut result can be one character longer than n. For example, with n = 40 a
        /// 50-character string becomes its first 40 characters plus "…", 41 in all.
        /// </summary>
        private static string Kirp(string s, int n)
        {
            if (s == null) return null;
            s = s.Replace("\r\n", "\n").Trim();
            if (s.Length <= n) return s;
            return s.Substring(0, n) + "…";
        }

        // ---- Sunucular ----

        public static List<Kanal> KanallariAl(string adres, string onbellek)
        {
            byte[] ham = adres != null ? KucukIndir(adres + "sunucular.json" + OnbellekKirici(), 64 * 1024, 8000) : null;
            List<Kanal> cozulen = ham != null ? KanalCoz(ham) : null;
            // An empty list is neither cached nor returned, so a bad remote file cannot replace a
            // good cached one.
            if (cozulen != null && cozulen.Count > 0)
            {
                OnbellegeYaz(onbellek, ham);
                return cozulen;
            }
            ham = OnbellektenOku(onbellek);
            cozulen = ham != null ? KanalCoz(ham) : null;
            if (cozulen != null && cozulen.Count > 0) return cozulen;
            // Last resort: one channel with the built-in name and port, using KanalAdresi so the
            // environment variable can redirect it.
            cozulen = new List<Kanal>();
            Kanal v = new Kanal();
            v.Ad = VarsayilanKanalAdi;
            v.Adres = KanalAdresi;
            v.Port = VarsayilanKanalPortu;
            cozulen.Add(v);
            return cozulen;
        }

        private static List<Kanal> KanalCoz(byte[] bayt)
        {
            try
            {
                Dictionary<string, object> obj = Json.NesneCoz(bayt, "sunucular.json");
                System.Collections.IList dizi = Json.Dizi(obj, "kanallar");
                List<Kanal> sonuc = new List<Kanal>();
                if (dizi == null) return sonuc;
                foreach (object o in dizi)
                {
                    Dictionary<string, object> k = o as Dictionary<string, object>;
                    if (k == null) continue;
                    Kanal kk = new Kanal();
                    // A missing name becomes "Kanal". The address is not trimmed or
                    // length-limited.
                    kk.Ad = Kirp(Json.Metin(k, "ad", false), 40) ?? "Kanal";
                    kk.Adres = Json.Metin(k, "adres", false);
                    kk.Port = (int)Json.Sayi(k, "port", false, VarsayilanKanalPortu);
                    // Entries are kept only with a non-empty address and a port from 1 to 65535. A
                    // missing port uses the default, and at most 8 channels are kept.
                    if (!string.IsNullOrEmpty(kk.Adres) && kk.Port > 0 && kk.Port <= 65535) sonuc.Add(kk);
                    if (sonuc.Count >= 8) break;
                }
                return sonuc;
            }
            catch (Exception ex)
            {
                Gunluk.Yaz("Başlatıcı: sunucular.json okunamadı: " + ex.Message);
                return null;
            }
        }

        // Sunucuya TCP ile bağlanıp 16 baytlık ikili durum isteği gönderir; yanıttan
        // oyuncu/bot/kapasite sayılarını ve gecikmeyi okur.
        public static SunucuDurumu DurumSor(Kanal k, int zamanAsimiMs)
        {
            // Hal starts at 0. Each exit sets it: 0 if no connection was made, 1 if connected but
            // the reply was short, wrong or failed, and 2 only after a full valid reply.
            SunucuDurumu d = new SunucuDurumu();
            bool baglandi = false;
            try
            {
                using (TcpClient tk = new TcpClient())
                {
                    tk.NoDelay = true;
                    IAsyncResult ia = tk.BeginConnect(k.Adres, k.Port, null, null);
                    // On timeout the using block still disposes the client, which ends the pending
                    // connect.
                    if (!ia.AsyncWaitHandle.WaitOne(zamanAsimiMs))
                    {
                        return d;       // Tespit Edilemedi
                    }
                    // A refused or failed connect throws here, before baglandi is set, so the
                    // catch reports 0.
                    tk.EndConnect(ia);
                    baglandi = true;
                    NetworkStream akis = tk.GetStream();
                    akis.ReadTimeout = zamanAsimiMs;
                    akis.WriteTimeout = zamanAsimiMs;
                    byte[] gonder = new byte[16];
                    // The request is the signature in the first 4 bytes followed by 12 zero bytes.
                    // BitConverter uses the machine's byte order on both send and receive.
                    BitConverter.GetBytes(DurumImza).CopyTo(gonder, 0);
                    // The timer spans the write through the last byte read, so Ms is a full
                    // request-reply round trip.
                    System.Diagnostics.Stopwatch kronometre = System.Diagnostics.Stopwatch.StartNew();
                    akis.Write(gonder, 0, gonder.Length);
                    byte[] gelen = new byte[16];
                    int o = 0;
                    // TCP may split the reply, so reading loops until all 16 bytes have arrived. A
                    // closed stream before then counts as closed (1).
                    while (o < 16)
                    {
                        int n = akis.Read(gelen, o, 16 - o);
                        if (n <= 0) { d.Hal = 1; return d; }
                        o += n;
                    }
                    d.Ms = (int)kronometre.ElapsedMilliseconds;
                    if (BitConverter.ToUInt32(gelen, 0) != DurumImza) { d.Hal = 1; return d; }
                    // The reply holds three 32-bit counts at offsets 4, 8 and 12. Negative values
                    // are clamped to 0.
                    d.Oyuncu = Math.Max(0, BitConverter.ToInt32(gelen, 4));
                    d.Bot = Math.Max(0, BitConverter.ToInt32(gelen, 8));
                    d.Kapasite = Math.Max(0, BitConverter.ToInt32(gelen, 12));
                    d.Hal = 2;
                }
            }
            catch (Exception)
            {
                // A read or write timeout after connecting lands here and is reported as 1, not 0.
                d.Hal = baglandi ? 1 : 0;
            }
            return d;
        }
    }
}
