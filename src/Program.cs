/*
 * Picks one mode from the command line: --kaldir, --kaldir-devam with --bekle-pid, or --paketle,
 * each returning its own exit code. With no recognised flag it becomes a GUI. The GUI shows the
 * launcher window when the EXE's folder already holds Kurulum.ExeAdi and a .zaldatix_yama folder;
 * otherwise it runs the setup flow in Kur. Exit codes from Kur are 0 for success, 1 for a failed
 * install and 2 when the user cancels.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace Zaldatix.Guncelleyici
{
    // Tek EXE'nin girişi: argümanlara göre kaldırıcı, paketleyici, başlatıcı ya da kurulum.
    internal static class Program
    {
        /// <summary>
        /// WinForms windows and the shell folder dialog need a single-threaded apartment on the
        /// main thread.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            Konsol.Hazirla();
            // The folder of the running EXE decides between launcher mode and setup mode.
            string klasor = Path.GetDirectoryName(Yollar.Uzun(Assembly.GetExecutingAssembly().Location));
            if (args.Length >= 1 && args[0] == "--kaldir") return Kurulum.Kaldir(klasor);
            // args[1] is passed through unchanged; int.Parse throws if args[3] is not a number.
            if (args.Length >= 4 && args[0] == "--kaldir-devam" && args[2] == "--bekle-pid")
                return Kurulum.KaldirDevam(args[1], int.Parse(args[3]));
            if (args.Length >= 1 && args[0] == "--paketle") return Paketleyici.Calistir(args);

            // Both settings must be applied before the first window is created, so they come after
            // the console-only modes and before any form.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Kurulu klasör (KaldirDevam'ın denetlediği gibi): başlatıcı penceresi
            if (File.Exists(Path.Combine(klasor, Kurulum.ExeAdi)) && Directory.Exists(Path.Combine(klasor, ".zaldatix_yama")))
            {
                Application.Run(new Baslatici(klasor));
                return 0;
            }
            return Kur();
        }

        // Kurulum: klasör seçilir, onaylanır, kurulur ve kurulan başlatıcı açılır.
        static int Kur()
        {
            string baslik = Kurulum.UygulamaAdi + " — Kurulum";
            string secilen = Kurulum.VarsayilanKonum();
            // The loop reopens the folder dialog after KonumDenetle rejects a location. Cancelling
            // the dialog or the confirmation exits with 2.
            while (true)
            {
                using (FolderBrowserDialog d = new FolderBrowserDialog())
                {
                    d.Description = Kurulum.UygulamaAdi + " hangi klasöre kurulsun?";
                    d.SelectedPath = secilen;
                    if (d.ShowDialog() != DialogResult.OK) return 2;
                    // The corrected path is kept in secilen, so the next dialog opens at it.
                    secilen = Kurulum.KlasorSecimiDuzelt(d.SelectedPath);
                }
                string neden = Kurulum.KonumDenetle(secilen);
                if (neden != null)
                {
                    SoruPenceresi.Goster(null, baslik, neden, null, "Tamam", true);
                    continue;
                }
                // Goster returns 1 only when the "Kur" button or Enter is chosen.
                if (SoruPenceresi.Goster(null, baslik, Kurulum.UygulamaAdi + " bu klasöre kurulacak:\r\n\r\n" + secilen, "Kur", "Vazgeç", false) != 1)
                    return 2;
                string exe;
                // Only GuncellemeHatasi is caught and shown; other exceptions leave Kur unhandled.
                try { exe = Kurulum.Kur(secilen, true, true); }
                catch (GuncellemeHatasi e)
                {
                    SoruPenceresi.Goster(null, baslik, "Kurulum yapılamadı: " + e.Message, null, "Kapat", true);
                    return 1;
                }
                // Starts the installed launcher from its own folder. The using block only releases
                // the Process handle and does not wait for the launcher.
                using (Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false })) { }
                return 0;
            }
        }
    }
}
