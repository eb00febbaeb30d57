/*
 * Tests installation: Kur copying the assembly as the launcher, writing the update address and
 * registering an uninstall entry, plus the location checks, folder-choice correction and default
 * location. Tests that touch HKCU delete the Kurulum.KayitYolu key so no earlier install leaks
 * into them.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace Zaldatix.Guncelleyici.Testler
{
    public class KurulumTestleri
    {
        [Fact]
        public void Kur_BaslaticiyiKopyalarAdresiYazarVeKaydeder()
        {
            string kok = Path.Combine(Yardim.Klasor(), "Oyun", "EBOIN");
            string kaynakJson = Path.Combine(Path.GetDirectoryName(typeof(Kurulum).Assembly.Location), "guncelleme.json");
            // Kur takes the address from a guncelleme.json beside the assembly, so the test places
            // one there and removes it in finally.
            File.WriteAllText(kaynakJson, "{\"adres\": \"http://127.0.0.1:8765\"}");
            try
            {
                string exe = Kurulum.Kur(kok, true, true);

                Assert.Equal(Path.Combine(kok, Kurulum.ExeAdi), exe);
                // The launcher is a byte-for-byte copy of the assembly file that holds Kurulum.
                Assert.Equal(File.ReadAllBytes(typeof(Kurulum).Assembly.Location), File.ReadAllBytes(exe));
                // The stored address gains a trailing slash.
                Assert.Contains("\"http://127.0.0.1:8765/\"", File.ReadAllText(Path.Combine(kok, "guncelleme.json")));
                Assert.True(File.Exists(Path.Combine(kok, ".zaldatix_yama", "kisayol.txt")));
                Assert.Equal(kok, Kurulum.KayitliKonum());
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Kurulum.KayitYolu))
                    Assert.Equal("\"" + exe + "\" --kaldir", k.GetValue("UninstallString"));
            }
            finally
            {
                File.Delete(kaynakJson);
                // Passing false lets the deletion succeed when the key is already gone.
                Registry.CurrentUser.DeleteSubKeyTree(Kurulum.KayitYolu, false);
            }
        }

        [Fact]
        public void KonumDenetle_KokuBosuVeGecersiziReddeder()
        {
            // The root of the temp path's drive is rejected with a message about the root.
            Assert.Contains("köküne", Kurulum.KonumDenetle(Path.GetPathRoot(Path.GetTempPath())));
            Assert.Equal("Kurulum klasörü seçilmedi.", Kurulum.KonumDenetle(""));
            // null means the location is accepted.
            Assert.Null(Kurulum.KonumDenetle(Path.Combine(Yardim.Klasor(), "EBOIN")));
            Assert.Throws<GuncellemeHatasi>(() => Kurulum.Kur("", true, true));
        }

        [Fact]
        public void KlasorSecimiDuzelt_DoluKlasoreEboinEkler()
        {
            string bos = Yardim.Klasor();
            Assert.Equal(bos, Kurulum.KlasorSecimiDuzelt(bos));

            string dolu = Yardim.Klasor();
            Yardim.Yaz(dolu, "belge.txt", "x");
            // A non-empty folder without Zaldatix.exe gets an EBOIN subfolder appended, while an
            // empty folder, or one already holding Zaldatix.exe, is kept as chosen.
            Assert.Equal(Path.Combine(dolu, "EBOIN"), Kurulum.KlasorSecimiDuzelt(dolu));

            string kurulu = Yardim.Klasor();
            Yardim.Yaz(kurulu, "Zaldatix.exe", "x");
            Assert.Equal(kurulu, Kurulum.KlasorSecimiDuzelt(kurulu));
        }

        [Fact]
        public void VarsayilanKonum_WindowsKlasoruOlmadanDaEboinVerir()
        {
            Registry.CurrentUser.DeleteSubKeyTree(Kurulum.KayitYolu, false); // önceki kurulum kaydı yok
            Assert.Equal("EBOIN", Path.GetFileName(Kurulum.VarsayilanKonum()));
        }
    }
}
