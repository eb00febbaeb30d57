/*
 * Keeps an install folder in step with a remote manifest. Guncelleyici.Calistir fetches yama.json
 * through Indirici.KucukIndir and checks each listed file against the disk and the stored
 * kurulu.json. It downloads the out-of-date files with BlobIndir into .part files under
 * .zaldatix_yama/indir, and Yerlestir then decodes each part, verifies its size and SHA-256 and
 * swaps it into place. Indirici wraps HttpWebRequest with retries, Range-based resume, no caching
 * and an https-downgrade check, and it tracks open requests so Durdur, called from another thread,
 * can abort them. Loops poll a volatile stop flag, which surfaces as IptalHatasi.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Globalization;
using System.Threading;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Zaldatix.Guncelleyici
{
    /// <summary>Sunucudan beklenmeyen veri geldiğinde fırlatılan hata.</summary>
    class BozukVeriHatasi : Exception
    {
        /// <summary>
        /// Yerlestir deletes the downloaded part when it sees this type, and Calistir recovers from
        /// it when kurulu.json cannot be parsed. The retry handlers in Indirici do not catch it, so
        /// it ends a download at once.
        /// </summary>
        public BozukVeriHatasi(string mesaj) : base(mesaj) { }
    }

    /// <summary>Güncelleme ya da kurulum kullanıcıya gösterilecek bir nedenle yapılamadığında fırlatılan hata.</summary>
    class GuncellemeHatasi : Exception
    {
        /// <summary>
        /// Its message is meant for the user. Retry exhaustion, a missing key and an https
        /// downgrade all end here, and the retry handlers do not catch it.
        /// </summary>
        public GuncellemeHatasi(string mesaj) : base(mesaj) { }
    }

    /// <summary>İş kullanıcı tarafından durdurulduğunda (başlatıcı kapatıldı) fırlatılan hata.</summary>
    class IptalHatasi : Exception
    {
        /// <summary>
        /// Raised at each stop checkpoint once Durdur has set the flag, including inside catch
        /// blocks, so an abort is not mistaken for a network error and retried.
        /// </summary>
        public IptalHatasi() : base("İşlem durduruldu.") { }
    }

    /// <summary>İnternet indirme katmanı. Yeniden dener, kaldığı yerden sürdürür, doğrular.</summary>
    sealed class Indirici
    {
        /// <summary>
        /// Sent as the User-Agent header on every request built by IstekHazirla.
        /// </summary>
        public const string KullaniciAjani = "Zaldatix-Guncelleyici/1.0";
        /// <summary>Arka arkaya bu kadar denemede ilerleme sıfır kalırsa vazgeçilir.</summary>
        public const int IlerlemesizSinir = 4;
        /// <summary>Bir dosya için en fazla bu kadar deneme.</summary>
        public const int MutlakSinir = 200;

        /// <summary>
        /// File names are appended to this directly, with no separator added, so the trailing slash
        /// must be part of adres.
        /// </summary>
        readonly string adres;
        /// <summary>
        /// Decided once from the configured address, so an http address never triggers the redirect
        /// check in YanitDenetle.
        /// </summary>
        readonly bool httpsZorunlu;
        /// <summary>
        /// Volatile so the downloading thread sees a Durdur call from another thread without taking
        /// a lock.
        /// </summary>
        volatile bool durdu;
        /// <summary>
        /// Holds the requests currently open; IstekHazirla, Birak and Durdur all touch it only
        /// under its own lock.
        /// </summary>
        readonly List<HttpWebRequest> aktif = new List<HttpWebRequest>();

        public Indirici(string adres)
        {
            this.adres = adres;
            this.httpsZorunlu = adres.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sets the flag before the abort sweep, so any request that IstekHazirla has not yet
        /// registered is refused, because that check runs under the same lock.
        /// </summary>
        public void Durdur()
        {
            durdu = true;
            lock (aktif)
            {
                foreach (HttpWebRequest r in aktif)
                {
                    try { r.Abort(); } catch (Exception) { }
                }
            }
        }

        HttpWebRequest IstekHazirla(string url)
        {
            // CDN'in eski bir sürümü sunmasını engelle: istekler önbelleğe alınmaz.
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.UserAgent = KullaniciAjani;
            // Timeout bounds GetResponse (30 s); ReadWriteTimeout bounds each stream read (60 s).
            // A stalled read then raises an exception that the retry handlers catch.
            r.Timeout = 30000;
            r.ReadWriteTimeout = 60000;
            r.AllowAutoRedirect = true;
            r.MaximumAutomaticRedirections = 10; // .NET'in varsayılanı 50'dir
            r.AutomaticDecompression = DecompressionMethods.None; // Content-Length sıkıştırılmış boyla tutarlı kalsın.
            r.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
            lock (aktif)
            {
                // Checking inside the lock closes the race with Durdur: a request is either
                // registered before the sweep and aborted, or refused.
                if (durdu) throw new IptalHatasi();
                aktif.Add(r);
            }
            return r;
        }

        /// <summary>
        /// Called from finally after every attempt, so the list only ever holds requests that may
        /// still be in flight.
        /// </summary>
        void Birak(HttpWebRequest istek)
        {
            lock (aktif) { aktif.Remove(istek); }
        }

        void YanitDenetle(HttpWebResponse y)
        {
            // Yönlendirmenin sonunda https kalmış mı? Sessizce http'ye düşmeyi reddet.
            if (httpsZorunlu && !string.Equals(y.ResponseUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                throw new GuncellemeHatasi("Güncelleme sunucusu güvensiz (http) bir adrese yönlendirdi; indirme durduruldu.");
        }

        /// <summary>
        /// Returns 0 when there is no HTTP response, as with DNS failures or timeouts; callers
        /// treat 0 as "no status" and leave it out of log lines.
        /// </summary>
        static int DurumKodu(WebException e)
        {
            HttpWebResponse y = e.Response as HttpWebResponse;
            if (y == null) return 0;
            int kod = (int)y.StatusCode;
            try { y.Close(); } catch (Exception) { } // yanıt gövdesi serbest bırakılmadan kalmasın
            return kod;
        }

        /// <summary>
        /// Sleeps in 100 ms slices so a stop is noticed within about 100 ms. The count rounds up:
        /// 250 gives three slices, and zero or a negative value returns at once.
        /// </summary>
        public void Bekle(int ms)
        {
            for (int kalan = ms; kalan > 0; kalan -= 100)
            {
                if (durdu) throw new IptalHatasi();
                Thread.Sleep(100);
            }
        }

        /// <summary>Küçük dosyalar. null döndürebilir (isteğe bağlı öğeler için).</summary>
        public byte[] KucukIndir(string ad, int azami, bool yoksaNull)
        {
            // Tries up to three times. son keeps the last network error for the final message.
            Exception son = null;
            for (int deneme = 1; deneme <= 3; deneme++)
            {
                if (durdu) throw new IptalHatasi();
                // The changing ticks query makes every URL unique, so no intermediate cache can
                // answer with an older copy.
                string url = adres + ad + "?t=" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
                HttpWebRequest istek = IstekHazirla(url);
                try
                {
                    using (HttpWebResponse y = (HttpWebResponse)istek.GetResponse())
                    {
                        YanitDenetle(y);
                        using (Stream s = y.GetResponseStream())
                        using (MemoryStream bellek = new MemoryStream())
                        {
                            byte[] tampon = new byte[65536];
                            int sayi;
                            while ((sayi = s.Read(tampon, 0, tampon.Length)) > 0)
                            {
                                if (durdu) throw new IptalHatasi();
                                // The size cap is checked before the chunk is written. Its
                                // GuncellemeHatasi is not caught below, so an oversized reply
                                // stops all retries at once; yama.json uses 16 << 20, which is 16
                                // MiB.
                                if (bellek.Length + sayi > azami)
                                    throw new GuncellemeHatasi(ad + " beklenenden çok büyük; güncelleme sunucusu yanlış yanıt veriyor.");
                                bellek.Write(tampon, 0, sayi);
                            }
                            Gunluk.Yaz(ad + " alındı (" + bellek.Length + " bayt).");
                            return bellek.ToArray();
                        }
                    }
                }
                catch (WebException we)
                {
                    if (durdu) throw new IptalHatasi();
                    son = we;
                    int kod = DurumKodu(we);
                    Gunluk.Yaz(ad + " alınamadı (deneme " + deneme + "): "
                        + (kod != 0 ? "HTTP " + kod + " " : "") + we.Message);
                    // For optional files, a 404 returns null on the first attempt. Otherwise a 404
                    // is retried once, and the second one throws.
                    if (kod == 404 && yoksaNull) return null;
                    if (kod == 404 && deneme >= 2)
                        throw new GuncellemeHatasi(ad + " güncelleme sunucusunda bulunamadı (HTTP 404). Adres: " + adres);
                    // The back-off is 1 s after the first failure and 2 s after the second; there
                    // is no wait after the third.
                    if (deneme < 3) Bekle(1000 * deneme);
                }
                catch (IOException ioe)
                {
                    if (durdu) throw new IptalHatasi();
                    son = ioe;
                    Gunluk.Yaz(ad + " alınamadı (deneme " + deneme + "): " + ioe.Message);
                    if (deneme < 3) Bekle(1000 * deneme);
                }
                finally { Birak(istek); }
            }
            throw new GuncellemeHatasi("Güncelleme sunucusuna ulaşılamadı ("
                + (son != null ? son.Message : "bilinmeyen hata")
                + "). İnternet bağlantınızı denetleyin.");
        }

        static long AralikBaslangici(string contentRange)
        {
            // "bytes 123-999/1000"
            if (string.IsNullOrEmpty(contentRange)) return -1;
            string deger = contentRange.Trim();
            if (!deger.StartsWith("bytes ", StringComparison.OrdinalIgnoreCase)) return -1;
            deger = deger.Substring(6).Trim();
            int kesme = deger.IndexOf('-');
            if (kesme <= 0) return -1;
            long bas;
            return long.TryParse(deger.Substring(0, kesme), NumberStyles.None, CultureInfo.InvariantCulture, out bas) ? bas : -1;
        }

        /// <summary>
        /// Fetches the whole object from offset 0, and sends a Range header only when a part file
        /// already holds some bytes.
        /// </summary>
        public void BlobIndir(string ad, long beklenen, string part, Action<long> konum)
        {
            Indir(ad, 0, beklenen, false, part, konum);
        }

        /// <summary>Ortak dosyanın belirlenmiş aralığı.</summary>
        public void AralikIndir(string ad, long bas, long uzunluk, string part, Action<long> konum)
        {
            // Always asks for bytes bas through bas+uzunluk-1, so only that slice of the shared
            // object ends up in the part file.
            Indir(ad, bas, uzunluk, true, part, konum);
        }

        /// <summary>beklenen bayt alınınca biter; bağlantı kesilirse kaldığı yerden sürdürür.
        /// konum(done) indirme ilerlemesi bu parça dosyasındaki konumu bildirir.</summary>
        void Indir(string ad, long bas, long beklenen, bool aralikli, string part, Action<long> konum)
        {
            string url = adres + ad;
            Exception son = null;
            // bulunamadi counts 404 replies; the second one ends the loop.
            int bulunamadi = 0;
            int ilerlemesizDeneme = 0;
            // Starts from the size of any leftover part, so resuming bytes already on disk does
            // not count as progress in the first round.
            long enIyiIlerleme = File.Exists(part) ? new FileInfo(part).Length : 0;

            for (int mutlak = 1; mutlak <= MutlakSinir; mutlak++)
            {
                if (durdu) throw new IptalHatasi();

                long mevcut = File.Exists(part) ? new FileInfo(part).Length : 0;

                if (mevcut > beklenen)
                {
                    // Paketin önceki sürümünden kalmış bozuk parça: sil ve baştan iste.
                    Gunluk.Yaz(ad + ": yarım dosya beklenenden büyük, siliniyor.");
                    Dosya.Sil(part);
                    mevcut = 0;
                    enIyiIlerleme = 0;
                }

                // Reports the position before every attempt, so the progress bar drops back
                // correctly after a deletion.
                konum(mevcut);

                // When beklenen is 0 the request is still made, so an empty object still gets its
                // (empty) part file created before returning.
                if (mevcut == beklenen && beklenen > 0) return; // zaten tam (devam ettirilen oturum)

                bool beklemeden = false;
                HttpWebRequest istek = IstekHazirla(url);
                // Ranged example: bas=1000, beklenen=500, mevcut=200 gives Range bytes=1200-1499.
                // For a plain resume it is bytes=mevcut- to the end.
                if (aralikli) istek.AddRange(bas + mevcut, bas + beklenen - 1);
                else if (mevcut > 0) istek.AddRange(mevcut);

                try
                {
                    using (HttpWebResponse yanit = (HttpWebResponse)istek.GetResponse())
                    {
                        YanitDenetle(yanit);

                        long surdurulen = 0;
                        bool govdeOkunacak = true;

                        // A 206 is accepted only if Content-Range starts exactly at bas+mevcut.
                        // Appending at any other offset would corrupt the part.
                        if (yanit.StatusCode == HttpStatusCode.PartialContent)
                        {
                            long nereden = AralikBaslangici(yanit.Headers["Content-Range"]);
                            if (nereden != bas + mevcut)
                            {
                                // Sunucu farklı bir aralık döndürdü: sessizce yanlış yere yazmak yerine
                                // baştan al.
                                Gunluk.Yaz(ad + ": sunucu beklenmeyen aralık döndürdü ("
                                    + yanit.Headers["Content-Range"] + "), baştan indirilecek.");
                                Dosya.Sil(part);
                                konum(0);
                                enIyiIlerleme = 0;
                                son = new IOException("beklenmeyen Content-Range");
                                govdeOkunacak = false;
                                beklemeden = true;
                            }
                            else
                            {
                                surdurulen = mevcut;
                                if (mevcut > 0) Gunluk.Yaz(ad + ": kaldığı yerden sürüyor (" + mevcut + " bayt zaten var, HTTP 206).");
                            }
                        }
                        else
                        {
                            // Sunucu aralığı yok saydı; gelen akışı baştan oku.
                            if (mevcut > 0 || bas > 0) Gunluk.Yaz(ad + ": sunucu aralıklı indirmeyi desteklemiyor (HTTP " + (int)yanit.StatusCode + "), baştan okunuyor.");
                            // A 200 carries the full body. The part is rewritten from scratch
                            // (surdurulen stays 0, so the file is opened with FileMode.Create),
                            // and progress restarts.
                            konum(0);
                            enIyiIlerleme = 0;
                        }

                        // If the server ignored the range and sent the whole object, the first bas
                        // bytes are read and thrown away to reach the slice; for example, bas=1000
                        // discards 1000 bytes.
                        long atlanacak = yanit.StatusCode == HttpStatusCode.PartialContent ? 0 : bas;

                        if (govdeOkunacak)
                        {
                        long indirildi = surdurulen;
                        // The part is appended to only after a matching 206. Otherwise
                        // FileMode.Create truncates any stale bytes.
                        using (Stream veriAkisi = yanit.GetResponseStream())
                        using (var cikis = new FileStream(part, surdurulen == 0 ? FileMode.Create : FileMode.Append,
                            FileAccess.Write, FileShare.Read, 65536))
                        {
                            byte[] tampon = new byte[65536];
                            int okunan;
                            while (atlanacak > 0 && (okunan = veriAkisi.Read(tampon, 0,
                                (int)Math.Min(tampon.Length, atlanacak))) > 0)
                            {
                                if (durdu) throw new IptalHatasi();
                                atlanacak -= okunan;
                            }

                            while ((okunan = veriAkisi.Read(tampon, 0, tampon.Length)) > 0)
                            {
                                if (durdu) throw new IptalHatasi();
                                // In ranged mode an overlong stream is clipped to the slice; for
                                // example, beklenen 500, indirildi 480 and okunan 64 gives okunan
                                // 20. In plain mode, excess data throws instead.
                                if (aralikli && indirildi + okunan > beklenen) okunan = (int)(beklenen - indirildi);
                                indirildi += okunan;
                                if (indirildi > beklenen)
                                    throw new BozukVeriHatasi("sunucudan beklenenden fazla veri geldi");
                                cikis.Write(tampon, 0, okunan);
                                konum(indirildi);
                                if (aralikli && indirildi == beklenen) break;
                            }
                        }

                        // A short stream falls through to the progress bookkeeping below and is
                        // retried, resuming from the new part size.
                        if (indirildi == beklenen) return;

                        // Parça bitmeden akış kapandı: yeniden denenecek.
                        son = new IOException("bağlantı erken kesildi (" + indirildi + "/" + beklenen + " bayt)");
                        Gunluk.Yaz(ad + ": " + son.Message + "; yeniden denenecek.");
                        }
                    }
                }
                catch (WebException ex)
                {
                    if (durdu) throw new IptalHatasi();
                    son = ex;
                    int kod = DurumKodu(ex);
                    Gunluk.Yaz(ad + " indirilemedi (deneme " + mutlak + "): "
                        + (kod != 0 ? "HTTP " + kod + " " : "") + ex.Message);
                    // 416 means the requested range is invalid, so the part is dropped and the
                    // download restarts immediately, without a wait.
                    if (kod == 416)
                    {
                        Dosya.Sil(part); // aralık geçersiz: baştan
                        konum(0);
                        enIyiIlerleme = 0;
                        beklemeden = true;
                    }
                    // Two 404 replies leave the loop and go to the final throw. Exceptions other
                    // than WebException and IOException, such as a downgrade or excess data,
                    // propagate directly.
                    if (kod == 404)
                    {
                        bulunamadi++;
                        if (bulunamadi >= 2) break;
                    }
                }
                catch (IOException ex)
                {
                    if (durdu) throw new IptalHatasi();
                    son = ex;
                    Gunluk.Yaz(ad + " indirilirken bağlantı sorunu (deneme " + mutlak + "): " + ex.Message);
                }
                finally
                {
                    Birak(istek);
                }

                // Her tur ilerlemeyi kaydeder; ilerlemesizDeneme ilerlemesiz turları sayar.
                long yeni = File.Exists(part) ? new FileInfo(part).Length : 0;
                // Progress is measured as growth of the part file beyond the best size seen.
                // Resets after deletions set enIyiIlerleme to 0, so regrowth counts again.
                bool artti = yeni > enIyiIlerleme;
                if (artti)
                {
                    enIyiIlerleme = yeni;
                    ilerlemesizDeneme = 0;
                }
                else
                {
                    ilerlemesizDeneme++;
                }

                // Example: four rounds without growth wait 1 s, 2 s and 3 s, and the fourth breaks
                // before waiting. Any growth resets the count and waits only 500 ms.
                if (ilerlemesizDeneme >= IlerlemesizSinir)
                {
                    Gunluk.Yaz(ad + ": art arda " + ilerlemesizDeneme + " denemede ilerleme olmadı; vazgeçiliyor.");
                    break;
                }

                if (!beklemeden)
                    Bekle(artti ? 500 : 1000 * ilerlemesizDeneme);
            }

            // Reached after two 404s, the no-progress limit, or MutlakSinir rounds.
            throw new GuncellemeHatasi(ad + " indirilemedi: " + (son != null ? son.Message : "bilinmeyen hata"));
        }
    }

    /// <summary>Kurulum klasörünü güncelleme sunucusundaki yama.json ile eşitler (başlatıcı açılınca, arka planda).</summary>
    sealed class Guncelleyici
    {
        /// <summary>
        /// Normalized once here; every target path is built from it.
        /// </summary>
        readonly string kok;
        /// <summary>
        /// May be null; it is needed only when the manifest's extension marks the blobs as
        /// encrypted.
        /// </summary>
        readonly byte[] anahtar;
        /// <summary>
        /// Null when no address was configured, in which case Calistir refuses to run.
        /// </summary>
        readonly Indirici indirici;
        volatile bool durdu;

        public Guncelleyici(string kok, string adres, byte[] anahtar)
        {
            this.kok = Yollar.KokTam(kok);
            this.anahtar = anahtar;
            if (adres != null) indirici = new Indirici(adres);
        }

        public void Durdur()
        {
            durdu = true;
            if (indirici != null) indirici.Durdur();
        }

        /// <summary>ilerleme(binde, metin): binde -1 iken denetleniyor, sonra indirilen gz_boyut toplamının bindesi.</summary>
        public void Calistir(Action<int, string> ilerleme)
        {
            // The order matters: manifest, key check, local comparison, downloads, and only then
            // kurulu.json and the post-install steps.
            if (indirici == null) throw new GuncellemeHatasi("Güncelleme adresi okunamadı; guncelleme.json dosyasını denetleyin.");
            ilerleme(-1, "Güncellemeler denetleniyor…");
            // yama.json is mandatory (yoksaNull is false), so a missing manifest throws instead of
            // returning null.
            Manifest m = Manifest.Coz(indirici.KucukIndir("yama.json", 16 << 20, false), "yama.json", false);
            byte[] acar = null;
            // The key fingerprint must match the one recorded in the manifest. acar stays null for
            // unencrypted blobs and is passed through to Blob.Ac.
            if (m.Uzanti == Blob.Sifreli)
            {
                if (anahtar == null)
                    throw new GuncellemeHatasi("Yama şifreli (.mdy), ama bu başlatıcıda şifre anahtarı yok.");
                if (Sifre.Iz(anahtar) != m.AnahtarIzi)
                    throw new GuncellemeHatasi("Yama başka bir şifre anahtarıyla hazırlanmış (yama " + m.AnahtarIzi + ", başlatıcı " + Sifre.Iz(anahtar) + ").");
                acar = anahtar;
            }
            string durum = Path.Combine(kok, ".zaldatix_yama");
            string indir = Path.Combine(durum, "indir");
            Directory.CreateDirectory(indir);
            string kuruluYol = Path.Combine(durum, "kurulu.json");
            // Keys are case-insensitive, so paths differing only in case share an entry.
            Dictionary<string, DosyaGirdisi> kurulu = new Dictionary<string, DosyaGirdisi>(StringComparer.OrdinalIgnoreCase);
            // Only a parse failure is tolerated; every file then takes the full hash path in
            // Guncel. Read errors propagate.
            try
            {
                if (File.Exists(kuruluYol))
                    foreach (DosyaGirdisi k in Manifest.Coz(File.ReadAllBytes(kuruluYol), "kurulu.json", true).Dosyalar) kurulu[k.Yol] = k;
            }
            catch (BozukVeriHatasi e) { Gunluk.Yaz(e.Message + " — tüm dosyalar özetiyle denetlenecek."); }

            // toplam sums the compressed sizes (GzBoyut), because progress tracks downloaded
            // bytes, not installed ones.
            List<DosyaGirdisi> gerekli = new List<DosyaGirdisi>();
            long toplam = 0;
            foreach (DosyaGirdisi g in m.Dosyalar)
            {
                if (durdu) throw new IptalHatasi();
                DosyaGirdisi k;
                if (Guncel(Yollar.Birlestir(kok, g.Yol), g, kurulu.TryGetValue(g.Yol, out k) ? k : null)) continue;
                gerekli.Add(g);
                toplam += g.GzBoyut;
            }
            Gunluk.Yaz("Güncelleme: " + m.Dosyalar.Count + " dosyadan " + gerekli.Count + " tanesi indirilecek (" + Bicim.Boyut(toplam) + ").");

            // onceki is captured per iteration, so each callback adds its own file's offset. For
            // example, toplam 4000, onceki 1000 and konum 500 give 375 per mille.
            long biten = 0;
            foreach (DosyaGirdisi g in gerekli)
            {
                // Naming the part by hash and extension lets a later run resume the same content,
                // while changed content gets a new name.
                string part = Path.Combine(indir, g.Sha256 + m.Uzanti + ".part");
                string metin = "İndiriliyor: " + g.Yol + " (" + Bicim.Boyut(g.Boyut) + ")";
                long onceki = biten;
                // PaketYolu, when set, replaces the install path as the remote object name.
                indirici.BlobIndir((g.PaketYolu ?? g.Yol) + m.Uzanti, g.GzBoyut, part, konum => ilerleme(Binde(onceki + konum, toplam), metin));
                Yerlestir(part, Yollar.Birlestir(kok, g.Yol), g, acar);
                biten += g.GzBoyut;
            }

            // Written only after every needed file is placed. If anything throws earlier, the old
            // kurulu.json stays and the next run rechecks.
            Dosya.AtomikYaz(kuruluYol, m.Yaz());
            // Written as UTF-8 without a BOM, with a CRLF line ending.
            if (m.Surum != null) Dosya.AtomikYaz(Path.Combine(kok, "yama_surumu.txt"), new UTF8Encoding(false).GetBytes(m.Surum + "\r\n"));
            Kurulum.KayitTazele(kok);
            Kurulum.BirKezKur(kok);
            ilerleme(1000, "Oyun güncel" + (m.Surum != null ? " (sürüm " + m.Surum + ")." : "."));
        }

        /// <summary>
        /// Example: bolum 2500 and toplam 10000 give 250. When nothing is downloaded (toplam 0), it
        /// reports 1000; the result is clamped to 1000.
        /// </summary>
        static int Binde(long bolum, long toplam)
        {
            return toplam <= 0 ? 1000 : (int)Math.Min(1000, bolum * 1000 / toplam);
        }

        // kurulu.json aynı sha256'yı listeliyor, boyut ve zaman da tutuyorsa güncel; yoksa SHA-256'sı karar verir.
        static bool Guncel(string hedef, DosyaGirdisi g, DosyaGirdisi kurulu)
        {
            // A missing file or a size mismatch is rejected without hashing. The fast accept
            // relies on Yerlestir stamping the write time with g.Zaman.
            FileInfo f = new FileInfo(hedef);
            if (!f.Exists || f.Length != g.Boyut) return false;
            if (kurulu != null && kurulu.Sha256 == g.Sha256 && f.LastWriteTimeUtc.Ticks == g.Zaman) return true;
            return Ozet.Dosya(hedef) == g.Sha256;
        }

        // İndirilen parçayı açıp hedefin yanına (.yeni) yazar, boyut ve SHA-256 tutarsa hedefin yerine koyar.
        void Yerlestir(string part, string hedef, DosyaGirdisi g, byte[] acar)
        {
            // Decoding into a side file keeps the existing target intact if the decode or the
            // check fails.
            string yeni = hedef + ".yeni";
            Directory.CreateDirectory(Path.GetDirectoryName(hedef));
            try
            {
                using (SHA256 sha = SHA256.Create())
                {
                    long boy;
                    using (FileStream cikis = new FileStream(yeni, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
                        boy = Blob.Ac(part, acar, g.Boyut, (b, n) => { cikis.Write(b, 0, n); sha.TransformBlock(b, 0, n, null, 0); }, () => durdu);
                    // The empty final block completes the digest; sha.Hash is not available before
                    // it.
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    if (boy != g.Boyut || Ozet.Onaltilik(sha.Hash) != g.Sha256)
                        throw new BozukVeriHatasi(g.Yol + ": indirilen dosyanın boyutu ya da SHA-256 özeti tutmuyor.");
                }
            }
            catch (Exception e)
            {
                Dosya.Sil(yeni);
                // Cancellations and I/O errors keep the part so the next run can resume it; only
                // content that fails verification is downloaded again.
                if (e is BozukVeriHatasi) Dosya.Sil(part); // bozuk parça bir dahaki açılışta baştan indirilsin
                throw;
            }
            Dosya.Sil(hedef);
            Dosya.Tasi(yeni, hedef);
            // Stamping the manifest time makes Guncel's fast path match on the next run without
            // hashing.
            File.SetLastWriteTimeUtc(hedef, new DateTime(g.Zaman, DateTimeKind.Utc));
            Dosya.Sil(part);
        }
    }
}
