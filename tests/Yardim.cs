/*
 * Shared scaffolding for the tests: fresh temp folders, a sample game folder, a packer wrapper
 * that asserts success, key files and a free loopback port. DosyaSunucusu serves a folder over
 * HTTP on a background thread and logs each request with its Range header. It resumes from a byte
 * offset and can cut queued responses short to simulate dropped connections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Testler ortam değişkenlerini ve Mono'nun kayıt defterini paylaşır: sırayla çalışsınlar.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zaldatix.Guncelleyici.Testler
{
    internal static class Yardim
    {
        /// <summary>
        /// Runs once, before the first use of Yardim, and points the shortcut folder variable at a
        /// fresh temp folder.
        /// </summary>
        static Yardim()
        {
            // Kısayollar ve kayıt test yerlerine yazılsın (gerçek kullanıcı profiline dokunulmasın).
            Environment.SetEnvironmentVariable("ZALDATIX_KISAYOL_KLASORU", Klasor());
        }

        public static string Klasor()
        {
            // Each call creates a new folder named with eight hex characters of a GUID, so
            // separate calls get separate folders.
            string k = Path.Combine(Path.GetTempPath(), "ralravan_test_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(k);
            return k;
        }

        public static void Yaz(string kok, string yol, string icerik)
        {
            string tam = Path.Combine(kok, yol);
            // Parent folders are created first so that nested paths such as veri/harita.txt can be
            // written.
            Directory.CreateDirectory(Path.GetDirectoryName(tam));
            File.WriteAllText(tam, icerik);
        }

        // Küçük bir oyun klasörü: alt klasörde bir dosya, boş bir dosya ve başlatıcının paketlenmeyen kendi dosyaları.
        public static string OrnekOyun()
        {
            string oyun = Klasor();
            Yaz(oyun, "ayarlar.ini", "[oyun]\ndil=tr\n");
            Yaz(oyun, "veri/harita.txt", string.Concat(Enumerable.Repeat("harita satırı\n", 500)));
            Yaz(oyun, "veri/bos.dat", "");
            Yaz(oyun, "yama_surumu.txt", "2.1.0\n");
            Yaz(oyun, "guncelleme.json", "{}");
            Yaz(oyun, Kurulum.ExeAdi, "exe");
            Yaz(oyun, ".zaldatix_yama/kurulu.json", "{}");
            return oyun;
        }

        public static string Paketle(string oyun, string anahtarDosyasi)
        {
            string cikis = Klasor();
            string[] args = anahtarDosyasi == null ? new[] { "--paketle", oyun, cikis }
                                                   : new[] { "--paketle", oyun, cikis, "--anahtar", anahtarDosyasi };
            // Any nonzero exit code fails the calling test here.
            Assert.Equal(0, Paketleyici.Calistir(args));
            return cikis;
        }

        public static string AnahtarDosyasi(byte[] anahtar)
        {
            string yol = Path.Combine(Klasor(), "anahtar.txt");
            // Writes base64 followed by a newline, a form Sifre.AnahtarCoz must accept.
            File.WriteAllText(yol, Convert.ToBase64String(anahtar) + "\n");
            return yol;
        }

        public static int BosPort()
        {
            // Port 0 makes the system pick a free port. The listener stops at once so that
            // HttpListener can bind that port.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }
    }

    // Bir klasörü 127.0.0.1'de sunan küçük HTTP sunucusu; "Range: bytes=N-" isteğine 206 ile yanıt verir.
    internal sealed class DosyaSunucusu : IDisposable
    {
        private readonly HttpListener dinleyici = new HttpListener();
        private readonly string klasor;
        public readonly string Adres;
        public readonly List<string> Istekler = new List<string>();
        // Sıradaki yanıtlar bu kadar bayttan sonra kesilir (bağlantı kopar).
        public readonly Queue<int> Kesikler = new Queue<int>();

        public DosyaSunucusu(string klasor)
        {
            this.klasor = klasor;
            Adres = "http://127.0.0.1:" + Yardim.BosPort() + "/";
            dinleyici.Prefixes.Add(Adres);
            dinleyici.Start();
            new Thread(Dongu) { IsBackground = true }.Start();
        }

        private void Dongu()
        {
            while (true)
            {
                HttpListenerContext c;
                // GetContext throws once Dispose closes the listener, which ends the loop and the
                // thread.
                try { c = dinleyici.GetContext(); }
                catch (Exception) { return; }
                try
                {
                    string yol = Uri.UnescapeDataString(c.Request.Url.AbsolutePath.TrimStart('/'));
                    string aralik = c.Request.Headers["Range"];
                    lock (Istekler) Istekler.Add(yol + (aralik != null ? " " + aralik : ""));
                    string dosya = Path.Combine(klasor, yol);
                    if (!File.Exists(dosya)) { c.Response.StatusCode = 404; c.Response.Close(); continue; }
                    byte[] b = File.ReadAllBytes(dosya);
                    int bas = 0;
                    // Only the start of a bytes=N- range is read. For a 1,000-byte file and
                    // bytes=400-, the reply is 206 with Content-Range bytes 400-999/1000 and 600
                    // bytes.
                    if (aralik != null && aralik.StartsWith("bytes="))
                    {
                        bas = int.Parse(aralik.Substring(6).Split('-')[0]);
                        c.Response.StatusCode = 206;
                        c.Response.AddHeader("Content-Range", "bytes " + bas + "-" + (b.Length - 1) + "/" + b.Length);
                    }
                    int n = b.Length - bas;
                    // Each served request uses at most one queued cut. With a cut of 100, the
                    // header still promises the whole remainder, but only 100 bytes are sent
                    // before Abort, so the client sees a broken connection.
                    lock (Kesikler) if (Kesikler.Count > 0) n = Math.Min(n, Kesikler.Dequeue());
                    c.Response.ContentLength64 = b.Length - bas;
                    c.Response.OutputStream.Write(b, bas, n);
                    if (n < b.Length - bas) c.Response.Abort(); else c.Response.Close();
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Closing the listener also ends the serving thread through the GetContext exception.
        /// </summary>
        public void Dispose() { dinleyici.Close(); }
    }
}
