/*
 * Tests the launcher data helpers: news read from a local file server with an on-disk cache as
 * fallback, a default channel when no channel list exists, and status queries answered by a
 * one-shot TCP listener with canned 16-byte replies.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace Zaldatix.Guncelleyici.Testler
{
    public class BaslaticiVeriTestleri
    {
        [Fact]
        public void HaberleriAl_SunucuYoksaOnbellektenOkur()
        {
            string sunucu = Yardim.Klasor();
            string onbellek = Path.Combine(Yardim.Klasor(), ".zaldatix_yama", "haberler.json");
            Yardim.Yaz(sunucu, "haberler.json", "{\"haberler\": [{\"tarih\": \"1 Ocak\", \"baslik\": \"Yama\", \"metin\": \"Yeni harita\"}, {\"metin\": \"\"}]}");
            using (DosyaSunucusu s = new DosyaSunucusu(sunucu))
            {
                Assert.Equal("Yama", BaslaticiVeri.HaberleriAl(s.Adres, onbellek)[0].Baslik);
                File.Delete(Path.Combine(sunucu, "haberler.json"));
                // With the server file deleted, the result must come from the cache written by the
                // first call, and only the entry with text comes back.
                var haberler = BaslaticiVeri.HaberleriAl(s.Adres, onbellek);
                Assert.Single(haberler);
                Assert.Equal("Yeni harita", haberler[0].Metin);
            }
        }

        [Fact]
        public void KanallariAl_HicbirSeyYoksaVarsayilanKanal()
        {
            // A null address and a cache path that was never written leave no source, so exactly
            // one channel with the default address is expected.
            var k = BaslaticiVeri.KanallariAl(null, Path.Combine(Yardim.Klasor(), "sunucular.json"));
            Assert.Equal(BaslaticiVeri.VarsayilanKanalAdresi, Assert.Single(k).Adres);
        }

        private static SunucuDurumu Sor(byte[] yanit)
        {
            // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint for the
            // query.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Task t = Task.Run(() =>
            {
                using (TcpClient c = l.AcceptTcpClient())
                {
                    byte[] istek = new byte[16];
                    // Read may return fewer bytes than asked, so it loops until all 16 request
                    // bytes have arrived.
                    for (int o = 0; o < 16;) o += c.GetStream().Read(istek, o, 16 - o);
                    Assert.Equal(0x5244444Du, BitConverter.ToUInt32(istek, 0));
                    c.GetStream().Write(yanit, 0, yanit.Length);
                }
            });
            // The finally waits up to 3 seconds for the server task and then stops the listener,
            // so the port is released whatever the query did.
            try { return BaslaticiVeri.DurumSor(new Kanal { Ad = "Test", Adres = "127.0.0.1", Port = ((IPEndPoint)l.LocalEndpoint).Port }, 3000); }
            finally { t.Wait(3000); l.Stop(); }
        }

        private static byte[] Yanit(uint imza, int oyuncu, int bot, int kapasite)
        {
            MemoryStream ms = new MemoryStream();
            // Four 4-byte fields in BitConverter's byte order make up the 16-byte reply.
            foreach (byte[] b in new[] { BitConverter.GetBytes(imza), BitConverter.GetBytes(oyuncu), BitConverter.GetBytes(bot), BitConverter.GetBytes(kapasite) })
                ms.Write(b, 0, 4);
            return ms.ToArray();
        }

        [Fact]
        public void DurumSor_AcikKapaliVeTespitEdilemedi()
        {
            SunucuDurumu d = Sor(Yanit(0x5244444D, 42, 8, 500));
            Assert.Equal(new[] { 2, 42, 8, 500 }, new[] { d.Hal, d.Oyuncu, d.Bot, d.Kapasite });
            Assert.True(d.Ms >= 0);

            // A wrong signature and a 5-byte reply both give Hal 1, while a port with no listener
            // gives Hal 0.
            Assert.Equal(1, Sor(Yanit(0x12345678, 1, 1, 1)).Hal);
            Assert.Equal(1, Sor(new byte[5]).Hal);

            Kanal bos = new Kanal { Ad = "Yok", Adres = "127.0.0.1", Port = Yardim.BosPort() };
            Assert.Equal(0, BaslaticiVeri.DurumSor(bos, 3000).Hal);
        }
    }
}
