/*
 * Installs, registers and removes the launcher executable for the current user. Kur checks a
 * target folder with KonumDenetle, copies the running executable into it, writes guncelleme.json
 * if it is absent, and then adds shortcuts, an HKCU uninstall entry and a marker file. BirKezKur
 * does those last three steps on a first launch if the marker is missing. Removal runs in two
 * processes: Kaldir asks for confirmation, copies itself to the temp folder and starts that copy
 * with --kaldir-devam and its own process id. KaldirDevam waits for that process, deletes the
 * files, clears the shortcuts and registry entry that point at the folder, then schedules deletion
 * of the temp copy. Two environment variables can send the shortcuts and registry key to a test
 * location or turn them off.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Zaldatix.Guncelleyici
{
    // Başlatıcı EXE'nin kurulum ve kaldırma işleri:
    //   Kur                                 -> bu EXE'yi oyun klasörüne kopyalar, masaüstü +
    //                                          Başlat menüsü kısayollarını oluşturur ve "Uygulamalar
    //                                          ve özellikler" listesine yazar.
    //   RalraVan.exe --kaldir         -> onay alıp kendini geçici klasöre kopyalar ve
    //                                          --kaldir-devam <klasor> --bekle-pid <pid> ile başlatır.
    //   --kaldir-devam                     -> kurulum dosyalarını siler, kullanıcının eklediği dosyalar
    //                                          kalır; kısayollar ve kayıt defteri girdisi temizlenir.
    internal static class Kurulum
    {
        public const string UygulamaAdi = "EBOİN";          // Uygulamalar ve özellikler listesinde görünen ad
        public const string ExeAdi = "RalraVan.exe";    // klasöre kopyalanan başlatıcı/kurucu/kaldırıcı
        /// <summary>
        /// Real uninstall key under HKCU. It is used through KayitYolu, which swaps it for a
        /// separate key in test mode.
        /// </summary>
        const string GercekKayitYolu = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\EBOIN";
        public const string KisayolAdi = "EBOİN.lnk";
        /// <summary>
        /// 8 × 1024³ = 8,589,934,592 bytes. KonumDenetle requires at least this much free space on
        /// the target drive.
        /// </summary>
        public const long GerekenBayt = 8L * 1024 * 1024 * 1024;  // 8 GB

        // Test amaçlı: Masaüstü/Başlat menüsü kısayolları ve kayıt yoluna yazim (gerçek kullanıcı profilinin üzerine yazmaması için)
        static string TestKlasoru
        {
            get
            {
                // An unset or empty variable gives null. Test mode is on only when it holds a
                // non-empty path, and every shortcut folder and the registry key then follow it.
                string s = Environment.GetEnvironmentVariable("ZALDATIX_KISAYOL_KLASORU");
                return string.IsNullOrEmpty(s) ? null : s;
            }
        }
        public static string KayitYolu
        {
            // Every registry read, write and delete in this class goes through this property, so
            // test runs never touch the real entry.
            get { return TestKlasoru != null ? @"Software\Microsoft\Windows\CurrentVersion\Uninstall\EBOIN_Test" : GercekKayitYolu; }
        }
        // Kisayol/kayit yazimlari olmadan kurulum davranisini dogrulamak icin
        public static bool Kisayolsuz { get { return Environment.GetEnvironmentVariable("ZALDATIX_KISAYOLSUZ") == "1"; } }

        // "Uygulamalar ve özellikler" kaydındaki kurulum klasörü (orada başlatıcı EXE yoksa null)
        public static string KayitliKonum()
        {
            try
            {
                // Opening the key read-only is enough here. A missing key gives k == null and ends
                // in a null result.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(KayitYolu))
                {
                    // A value that exists but is not a string also becomes null through the "as"
                    // cast.
                    string yol = k == null ? null : k.GetValue("InstallLocation") as string;
                    // A stale entry whose folder no longer holds the launcher gives null, so
                    // callers fall back to a fresh default or treat the folder as not registered.
                    if (!string.IsNullOrEmpty(yol) && File.Exists(Path.Combine(yol, ExeAdi)))
                        return yol;
                }
            }
            catch (Exception) { }
            return null;
        }

        // Verilen klasörün bulunduğu diskteki boş alan (erişilemezse -1)
        public static long BosAlan(string yol)
        {
            try
            {
                // GetFullPath resolves relative input before the root is taken. For example,
                // "D:\Oyun\EBOIN" gives "D:\".
                string kok = Path.GetPathRoot(Path.GetFullPath(yol));
                // An invalid path or a drive that is not ready gives -1. That is below any
                // threshold a caller compares against.
                return new DriveInfo(kok).AvailableFreeSpace;
            }
            catch (Exception) { return -1; }
        }

        // Varsayılan konum: kayıttaki önceki kurulum veya <disk>\EBOIN.
        // Sistem diskinde 12 GB'tan az boş alan varsa, hazır sabit disklerden boş alanı en büyük olanı seçilir.
        public static string VarsayilanKonum()
        {
            // A previous install location wins outright, without any free-space check.
            string kayitli = KayitliKonum();
            if (kayitli != null) return kayitli;

            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // If the Windows folder cannot be resolved, C:\ is assumed as the system root.
            string sistemKok = string.IsNullOrEmpty(windows) ? null : Path.GetPathRoot(windows);
            if (string.IsNullOrEmpty(sistemKok))
                sistemKok = "C:\\";
            string secilenDisk = sistemKok;
            // This 12 GB threshold for picking a disk is higher than the 8 GB GerekenBayt that
            // KonumDenetle enforces, so an automatic choice leaves some headroom.
            const long AdayEsigi = 12L * 1024 * 1024 * 1024;

            // Example: with 10 GB free on C: and 200 GB on D:, the scan runs and D:\ is picked.
            // With 50 GB free on C:, the scan is skipped and C:\EBOIN is returned.
            if (BosAlan(sistemKok) < AdayEsigi)
            {
                // The system drive's own space is the bar to beat. If it could not be read, the
                // bar is -1 and any ready fixed drive beats it.
                long enIyiAlan = BosAlan(sistemKok);
                try
                {
                    foreach (DriveInfo s in DriveInfo.GetDrives())
                    {
                        if (s.DriveType != DriveType.Fixed || !s.IsReady) continue;
                        // Only strictly more space replaces the current pick. Ties keep the
                        // earlier drive, and the system drive cannot beat itself.
                        if (s.AvailableFreeSpace <= enIyiAlan) continue;
                        secilenDisk = s.RootDirectory.FullName;
                        enIyiAlan = s.AvailableFreeSpace;
                    }
                }
                catch (Exception) { }
            }
            // A drive root plus the folder name, for example "D:\" becomes "D:\EBOIN".
            return Path.Combine(secilenDisk, "EBOIN");
        }

        // Kurulum klasörü seçici: seçilen klasör "EBOIN" değilse, var olan, içinde kurulum bulunmayan
        // ve boş olmayan bir klasörse altına EBOIN klasörü eklenir.
        public static string KlasorSecimiDuzelt(string secilen)
        {
            // Examples: "D:\Games\EBOIN" is kept; a missing "D:\Yeni" is kept and Kur creates it
            // later; an empty "D:\Bos" is kept; a non-empty "D:\Games" becomes "D:\Games\EBOIN".
            try
            {
                secilen = Path.GetFullPath(secilen);
                // TrimEnd lets a trailing backslash such as "D:\x\EBOIN\" still match the folder
                // name.
                if (string.Equals(Path.GetFileName(secilen.TrimEnd('\\')), "EBOIN", StringComparison.OrdinalIgnoreCase)) return secilen;
                if (!Directory.Exists(secilen)) return secilen;
                // A folder that already holds either executable is treated as an existing install,
                // so reinstalling goes into it directly rather than into a new subfolder.
                if (File.Exists(Path.Combine(secilen, ExeAdi)) || File.Exists(Path.Combine(secilen, "Zaldatix.exe"))) return secilen;
                // Boş değilse -> EBOIN alt klasörü eklenir
                foreach (string _ in Directory.EnumerateFileSystemEntries(secilen)) return Path.Combine(secilen, "EBOIN");
                // Reached only for an existing folder with no entries. Any error, including an
                // unreadable path, returns the input as given.
                return secilen;
            }
            catch (Exception) { return secilen; }
        }

        // Seçilen kurulum klasörü neden geçersiz? (geçerliyse null)
        public static string KonumDenetle(string kok)
        {
            // Returns a user-facing reason string, or null when the folder is acceptable. Kur
            // throws the reason as a GuncellemeHatasi.
            if (string.IsNullOrEmpty(kok)) return "Kurulum klasörü seçilmedi.";
            string tam;
            // Trailing backslashes are removed so that the length and prefix tests below compare
            // like with like.
            try { tam = Path.GetFullPath(kok).TrimEnd('\\'); }
            catch (Exception) { return "Klasör yolu geçersiz."; }
            // A drive root is refused. "C:\" trims to "C:", which is the same length as its
            // trimmed root. "D:\a" has length 4 against a root length of 2, so it passes.
            if (tam.Length < 4 || Path.GetPathRoot(tam).TrimEnd('\\').Length == tam.Length)
                return "Sürücünün köküne kurulmaz; bir klasör seçin (ör. " + Path.Combine(Path.GetPathRoot(tam), "EBOIN") + ").";
            // UNC paths start with two backslashes and are refused as network locations.
            if (tam.StartsWith(@"\\", StringComparison.Ordinal))
                return "Ağ klasörüne kurulmaz; bu bilgisayardaki bir diski seçin.";
            // Korumalı konumlara yazma izni olmadan kurulamaz
            var korumali = new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.Windows };
            foreach (var sf in korumali)
            {
                string korumaliKlasor = Environment.GetFolderPath(sf);
                // A backslash is appended to both sides so that only real subfolders match.
                // "C:\Program Files\X" is refused, but "C:\Program FilesX" is not.
                if (!string.IsNullOrEmpty(korumaliKlasor) && (tam + "\\").StartsWith(korumaliKlasor.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                    return "\"" + korumaliKlasor + "\" altına kurulmaz (oyun kendini güncelleyebilmek için yazma izni ister). Başka bir klasör seçin.";
            }
            string temp = Path.GetTempPath().TrimEnd('\\');
            // The same whole-segment prefix test keeps installs out of the user's temp folder,
            // where the uninstaller places its own copy.
            if ((tam + "\\").StartsWith(temp + "\\", StringComparison.OrdinalIgnoreCase))
                return "Geçici klasöre kurulmaz; başka bir klasör seçin.";
            // Disk türü ve boş yer kontrolü
            try
            {
                DriveInfo surucu = new DriveInfo(Path.GetPathRoot(tam));
                // Only fixed and removable drives are accepted. Network, optical and RAM drives
                // are refused.
                if (surucu.DriveType != DriveType.Fixed && surucu.DriveType != DriveType.Removable)
                    return "Bu sürücüye kurulmaz; sabit bir disk seçin.";
                // The free-space limit applies only when the drive reports ready. Any failure
                // reading drive information lets the install proceed.
                if (surucu.IsReady && surucu.AvailableFreeSpace < GerekenBayt)
                    return "Bu diskte yeterli yer yok: " + Bicim.Boyut(surucu.AvailableFreeSpace) + " boş, en az " + Bicim.Boyut(GerekenBayt) + " gerekli.";
            }
            catch (Exception) { /* disk bilgisi alınamadıysa kurulum denensin */ }
            return null;
        }

        // Kurulumu yapar: dosyaları kopyalar, kısayol + kayıt defteri ekler. Kurulan EXE'nin yolunu döndürür.
        public static string Kur(string kok, bool masaustu, bool baslatMenusu)
        {
            // Validation runs again here, so callers cannot skip it.
            string hata = KonumDenetle(kok);
            if (hata != null) throw new GuncellemeHatasi(hata);
            // From here on, kok is an absolute path without a trailing backslash. Both the
            // registry InstallLocation and the shortcut working folder use this exact form.
            kok = Path.GetFullPath(kok).TrimEnd('\\');
            Gunluk.Yaz("Kurulum: " + kok + " (masaüstü " + masaustu + ", Başlat " + baslatMenusu + ")");
            try { Directory.CreateDirectory(kok); }
            catch (Exception ex) { throw new GuncellemeHatasi("Klasör oluşturulamadı: " + kok + " (" + ex.Message + ")."); }

            // The source is the file of the running assembly, which is the launcher itself.
            string kaynak = Yollar.Uzun(Assembly.GetExecutingAssembly().Location);
            string hedefExe = Path.Combine(kok, ExeAdi);
            // If the launcher is already running from the target path, the copy is skipped,
            // because a file cannot be copied onto itself.
            if (!Yollar.Esit(kaynak, hedefExe))
            {
                // Var olan başlatıcı EXE önce .eski adına taşınır, sonra yenisi kopyalanır.
                try
                {
                    if (File.Exists(hedefExe))
                    {
                        string eski = hedefExe + ".eski";
                        // Any older .eski file is removed first so that the move does not collide
                        // with it. KaldirDevam later deletes the .eski file too.
                        if (File.Exists(eski)) Dosya.Sil(eski);
                        Dosya.Tasi(hedefExe, eski);
                    }
                    Dosya.Kopyala(kaynak, hedefExe);
                }
                catch (Exception ex) { throw new GuncellemeHatasi("Başlatıcı klasöre kopyalanamadı (" + ex.Message + "). Klasörün yazılabilir olduğundan emin olun."); }
            }
            // guncelleme.json yoksa kurulum dosyasının yanındaki adresle (ya da varsayılanla) yazılır.
            string adres = Path.Combine(kok, "guncelleme.json");
            // An existing guncelleme.json is left alone, so reinstalling over a folder keeps
            // whatever address it already had.
            if (!File.Exists(adres))
            {
                string kaynakAdres = KaynakAdresi(kaynak);
                if (kaynakAdres == null)
                    throw new GuncellemeHatasi("Güncelleme adresi bilinmiyor (bu kurulum dosyası adressiz derlenmiş).");
                // Written as a one-key JSON object with the address escaped, in UTF-8 without a
                // BOM, through Dosya.AtomikYaz.
                Dosya.AtomikYaz(adres, new UTF8Encoding(false).GetBytes("{\"adres\": \"" + Json.Kacis(kaynakAdres) + "\"}\n"));
            }

            // Kisayolsuz skips all three steps. KisayolYaz and KayitYaz log their own errors
            // instead of throwing, so the marker is still written after a failed attempt.
            if (!Kisayolsuz)
            {
                KisayollariKur(kok, masaustu, baslatMenusu);
                KayitYaz(kok);
                IsaretKoy(kok);
            }
            return hedefExe;
        }

        // Kurulum dosyasının yanındaki guncelleme.json'daki adres (okunamazsa varsayılan adres).
        private static string KaynakAdresi(string kaynakExe)
        {
            try
            {
                // Looks for guncelleme.json next to the installer's own executable, not inside the
                // install folder.
                string json = Path.Combine(Path.GetDirectoryName(kaynakExe), "guncelleme.json");
                if (File.Exists(json))
                    return Adres.DosyadanOku(File.ReadAllBytes(json), "guncelleme.json");
            }
            catch (Exception) { }
            // If that file is missing or unreadable, the built-in address is used after passing
            // through Adres.Dogrula. A failed check gives null, and Kur then aborts.
            try { return Adres.Dogrula("https://indir.example/"); }
            catch (Exception) { return null; }
        }

        // Test modunda kısayollar ZALDATIX_KISAYOL_KLASORU altındaki Masaustu/Baslat klasörlerine yazılır
        static string Masaustu()
        {
            // In test mode the subfolder is created on demand, so shortcuts can always be saved
            // there.
            if (TestKlasoru != null) { string m = Path.Combine(TestKlasoru, "Masaustu"); Directory.CreateDirectory(m); return m; }
            return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        }
        static string BaslatMenusu()
        {
            if (TestKlasoru != null) { string m = Path.Combine(TestKlasoru, "Baslat"); Directory.CreateDirectory(m); return m; }
            // Programs is the current user's Start menu Programs folder, so no elevation is
            // needed.
            return Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        }

        public static void KisayollariKur(string kok, bool masaustu, bool baslatMenusu)
        {
            string exe = Path.Combine(kok, ExeAdi);
            // Both shortcuts point at the launcher inside kok and use kok as their working folder.
            if (masaustu) KisayolYaz(Path.Combine(Masaustu(), KisayolAdi), exe, kok);
            if (baslatMenusu) KisayolYaz(Path.Combine(BaslatMenusu(), KisayolAdi), exe, kok);
        }

        // IWshRuntimeLibrary yerine gecikmeli bağlama kullanılıyor; böylece kurulum ile herhangi bir COM referansı olmadan derlenir
        // (WScript.Shell sistemin kendisinde var, başka bir bileşen gerekmiyor).
        static void KisayolYaz(string lnk, string hedef, string calismaKlasoru)
        {
            object shell = null, sc = null;
            try
            {
                Type shellTur = Type.GetTypeFromProgID("WScript.Shell");
                // A missing ProgID is turned into an exception so that it reaches the same log
                // path as other failures.
                if (shellTur == null) throw new InvalidOperationException("WScript.Shell yok");
                shell = Activator.CreateInstance(shellTur);
                // CreateShortcut returns a shortcut object in memory. Nothing is written until
                // Save is called below.
                sc = shellTur.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                Type scTur = sc.GetType();
                scTur.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { hedef });
                scTur.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { calismaKlasoru });
                // ",0" selects the first icon resource inside the launcher executable.
                scTur.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { hedef + ",0" });
                scTur.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { "EBOİN — Ağlayan Kaya'nın Gözyaşları" });
                // A failure anywhere is only logged. Installation continues without that shortcut.
                scTur.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
                Gunluk.Yaz("Kısayol yazıldı: " + lnk);
            }
            catch (Exception ex) { Gunluk.Yaz("Kısayol yazılamadı (" + lnk + "): " + ex.Message); }
            finally { if (sc != null && Marshal.IsComObject(sc)) Marshal.FinalReleaseComObject(sc); if (shell != null && Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell); }
        }

        // HKCU altında "Uygulamalar ve özellikler" girdisi; kaldırma komutu bu EXE'ye --kaldir argümanıyla işaret eder
        public static void KayitYaz(string kok)
        {
            try
            {
                string exe = Path.Combine(kok, ExeAdi);
                // CreateSubKey opens or creates the key under HKCU, which the current user can
                // write without admin rights.
                using (RegistryKey anahtar = Registry.CurrentUser.CreateSubKey(KayitYolu))
                {
                    if (anahtar == null) return;
                    anahtar.SetValue("DisplayName", UygulamaAdi, RegistryValueKind.String);
                    anahtar.SetValue("DisplayIcon", exe + ",0", RegistryValueKind.String);
                    anahtar.SetValue("Publisher", UygulamaAdi, RegistryValueKind.String);
                    anahtar.SetValue("InstallLocation", kok, RegistryValueKind.String);
                    // The executable path is quoted so that install folders containing spaces
                    // still run with the --kaldir argument.
                    anahtar.SetValue("UninstallString", "\"" + exe + "\" --kaldir", RegistryValueKind.String);
                    anahtar.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    anahtar.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    // DisplayVersion and EstimatedSize are written only when missing, so a
                    // reinstall keeps values that KayitTazele already refreshed.
                    if (anahtar.GetValue("DisplayVersion") == null)
                        anahtar.SetValue("DisplayVersion", SurumOku(kok) ?? "1.0", RegistryValueKind.String);
                    if (anahtar.GetValue("EstimatedSize") == null)
                        anahtar.SetValue("EstimatedSize", 5500000, RegistryValueKind.DWord);
                    // InstallDate is rewritten on every call in yyyyMMdd form.
                    anahtar.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"), RegistryValueKind.String);
                }
                Gunluk.Yaz("Uygulamalar ve özellikler kaydı yazıldı: " + kok);
            }
            catch (Exception ex) { Gunluk.Yaz("Kayıt defteri girdisi yazılamadı: " + ex.Message); }
        }

        // Kayıt bu kuruluma aitse sürüm ve boyut bilgisini günceller.
        public static void KayitTazele(string kok)
        {
            if (Kisayolsuz) return;
            try
            {
                using (RegistryKey anahtar = Registry.CurrentUser.OpenSubKey(KayitYolu, true))
                {
                    if (anahtar == null) return;
                    string nerede = anahtar.GetValue("InstallLocation") as string;
                    // The entry is updated only when its InstallLocation matches this folder,
                    // ignoring trailing backslashes.
                    if (nerede == null || !Yollar.Esit(nerede.TrimEnd('\\'), kok.TrimEnd('\\'))) return; // başka bir kurulum klasörü (ör. geliştirme kopyası/test) — dokunma
                    string surum = SurumOku(kok);
                    if (surum != null) anahtar.SetValue("DisplayVersion", surum, RegistryValueKind.String);
                    // The total comes from kurulu.json sizes, converted to KB and capped at
                    // int.MaxValue to fit a DWORD. For example, 6,442,450,944 bytes gives
                    // 6,291,456 KB. A value of 0 or a missing list leaves the old size.
                    long kb = KuruluBoyut(kok) / 1024;
                    if (kb > 0) anahtar.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, kb), RegistryValueKind.DWord);
                }
            }
            catch (Exception) { }
        }

        // yama_surumu.txt'deki sürüm (yoksa ya da geçersizse null).
        public static string SurumOku(string kok)
        {
            try
            {
                string yol = Path.Combine(kok, "yama_surumu.txt");
                if (!File.Exists(yol)) return null;
                string s = File.ReadAllText(yol).Trim();
                // Only trimmed text of 1 to 63 characters counts as a version. An empty or
                // oversized file gives null.
                return s.Length > 0 && s.Length < 64 ? s : null;
            }
            catch (Exception) { return null; }
        }

        // Kurulu dosyaların listesi (.zaldatix_yama\kurulu.json; okunamazsa null).
        private static Manifest KuruluOku(string kok)
        {
            try
            {
                string yol = Path.Combine(kok, ".zaldatix_yama", "kurulu.json");
                // Passing true makes Manifest.Coz skip the server-only fields. A missing,
                // unreadable or invalid file gives null.
                return File.Exists(yol) ? Manifest.Coz(File.ReadAllBytes(yol), "kurulu.json", true) : null;
            }
            catch (Exception) { return null; }
        }

        private static long KuruluBoyut(string kok)
        {
            Manifest m = KuruluOku(kok);
            if (m == null) return 0;
            long toplam = 0;
            // Sums the uncompressed Boyut values only.
            foreach (DosyaGirdisi g in m.Dosyalar) toplam += g.Boyut;
            return toplam;
        }

        // Kısayolların ve kaydın bir kez kurulduğunu gösteren işaret dosyası.
        private static string IsaretYolu(string kok) { return Path.Combine(kok, ".zaldatix_yama", "kisayol.txt"); }

        private static void IsaretKoy(string kok)
        {
            try
            {
                Directory.CreateDirectory(Path.Combine(kok, ".zaldatix_yama"));
                // Only the file's existence matters to BirKezKur. The timestamp inside is never
                // read back.
                File.WriteAllText(IsaretYolu(kok), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n");
            }
            catch (Exception) { }
        }

        // İlk açılışta (işaret dosyası yoksa) kısayolları ve kaydı ekler.
        public static void BirKezKur(string kok)
        {
            if (Kisayolsuz) return;
            try
            {
                // An existing marker means setup was already attempted, so nothing is repeated.
                if (File.Exists(IsaretYolu(kok))) return;
                // Both executables must sit in kok, so a bare launcher copied elsewhere does not
                // register itself.
                if (!File.Exists(Path.Combine(kok, "Zaldatix.exe")) || !File.Exists(Path.Combine(kok, ExeAdi))) return;
                // Geçici klasörden çalışıyorsa kurma
                string temp = Path.GetTempPath().TrimEnd('\\') + "\\";
                // The uninstaller's temp copy, or any launcher started from the temp folder, must
                // not create shortcuts.
                if ((kok.TrimEnd('\\') + "\\").StartsWith(temp, StringComparison.OrdinalIgnoreCase)) return;
                Gunluk.Yaz("İlk açılış: kısayollar ve kayıt ekleniyor.");
                KisayollariKur(kok, true, true);
                // KayitliKonum returns non-null only when the registered folder still holds the
                // launcher. A stale entry is therefore overwritten, while a live one for another
                // folder is kept.
                if (KayitliKonum() == null) KayitYaz(kok); // başka bir kurulum klasörünün kaydı varsa (ör. geliştirme kopyası) ona dokunma
                IsaretKoy(kok);
            }
            catch (Exception ex) { Gunluk.Yaz("Kısayol kurulumu atlandı: " + ex.Message); }
        }

        // --- Kaldırma ---
        public static int Kaldir(string kok)
        {
            // Return codes: 1 means no install or the start failed, 2 means the user cancelled, 0
            // means the temp copy was started.
            Application.EnableVisualStyles();
            // A folder counts as an install only if it has both the launcher and the
            // .zaldatix_yama state folder.
            if (!File.Exists(Path.Combine(kok, ExeAdi)) || !Directory.Exists(Path.Combine(kok, ".zaldatix_yama")))
            {
                SoruPenceresi.Goster(null, UygulamaAdi + " — Kaldır", "Bu klasörde " + UygulamaAdi + " kurulumu bulunamadı:\r\n" + kok, null, "Kapat", true);
                return 1;
            }
            string soru = UygulamaAdi + " bu bilgisayardan kaldırılsın mı?\r\n\r\n" + kok +
                "\r\n\r\nHesabın ve karakterlerin sunucuda durur; yeniden kurunca kaldığın yerden devam edersin. Bu klasöre senin eklediğin dosyalar silinmez.";
            // The code treats a return of 1 from SoruPenceresi.Goster as the confirming "Kaldır"
            // choice.
            if (SoruPenceresi.Goster(null, UygulamaAdi + " — Kaldır", soru, "Kaldır", "Vazgeç", false) != 1) return 2;

            try
            {
                // The copy gets a random 8-hex-digit suffix, so repeated uninstalls do not clash
                // over one temp file name.
                string geciciKopya = Path.Combine(Path.GetTempPath(), "EBOIN_Kaldir_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
                File.Copy(Yollar.Uzun(Assembly.GetExecutingAssembly().Location), geciciKopya);
                var psi = new ProcessStartInfo(geciciKopya);
                // The folder is quoted with its trailing backslash removed. A trailing backslash
                // would otherwise escape the closing quote on the command line.
                psi.Arguments = "--kaldir-devam \"" + kok.TrimEnd('\\') + "\" --bekle-pid " + Process.GetCurrentProcess().Id;
                psi.UseShellExecute = false;
                // Using the temp folder as the working folder keeps the child process from holding
                // the install folder open.
                psi.WorkingDirectory = Path.GetTempPath();
                using (Process.Start(psi)) { }
                // This process then exits, which is what the child's --bekle-pid wait depends on.
                // Until then the launcher in kok cannot be deleted.
                return 0;
            }
            catch (Exception ex) { SoruPenceresi.Goster(null, UygulamaAdi + " — Kaldır", "Kaldırma başlatılamadı: " + ex.Message, null, "Kapat", true); return 1; }
        }

        // Kendini kopyalayan kaldırıcının gerçek işi: ilk sürecin bitmesini bekler, oyun açıksa kapatılmasını ister,
        // kurulum dosyalarını siler, kısayol + kayıt defteri girdisini temizler.
        public static int KaldirDevam(string kok, int beklePid)
        {
            Application.EnableVisualStyles();
            int cikis = 0;
            try
            {
                if (beklePid > 0)
                {
                    try
                    {
                        // Waits at most 60 seconds for the first process. If it has already ended,
                        // GetProcessById throws ArgumentException, which is ignored.
                        using (Process once = Process.GetProcessById(beklePid)) once.WaitForExit(60000);
                    }
                    catch (ArgumentException) { /* zaten yok */ }
                }
                kok = Yollar.KokTam(kok);
                string durum = Path.Combine(kok, ".zaldatix_yama");
                // Checked again after the wait, since the folder may have changed since Kaldir
                // ran.
                if (!File.Exists(Path.Combine(kok, ExeAdi)) || !Directory.Exists(durum))
                    throw new GuncellemeHatasi("Bu klasörde " + UygulamaAdi + " kurulumu bulunamadı: " + kok);

                // The loop repeats until the game is closed or the user picks anything other than
                // "Tekrar dene". Cancelling still runs the finally block, so the temp copy is
                // removed.
                while (OyunAcik(kok))
                {
                    if (SoruPenceresi.Goster(null, UygulamaAdi + " — Kaldır", "Oyun şu anda açık. Kaldırmak için lütfen oyunu kapatın.", "Tekrar dene", "Vazgeç", false) != 1)
                        return 2;
                }

                // Önce kurulu dosya listesindeki dosyalar, sonra sabit kurulum dosyaları silinir
                Manifest kurulu = KuruluOku(kok);
                List<string> silmeSirasi = new List<string>();
                // Manifest paths are joined through Yollar.Birlestir. Any entry it rejects is left
                // out of the list instead of stopping the uninstall.
                if (kurulu != null) foreach (DosyaGirdisi d in kurulu.Dosyalar) { try { silmeSirasi.Add(Yollar.Birlestir(kok, d.Yol)); } catch (Exception) { } }
                // başlatıcı EXE, eski kopyası, guncelleme.json ve sürüm dosyası da temizlenir
                foreach (string sabit in new[] { ExeAdi, ExeAdi + ".eski", "guncelleme.json", "yama_surumu.txt" })
                    silmeSirasi.Add(Path.Combine(kok, sabit));
                // silinen counts deleted files. takilan counts files that could not be deleted,
                // plus a failed delete of the state folder.
                int silinen = 0, takilan = 0;
                foreach (string dosya in silmeSirasi)
                {
                    try
                    {
                        if (!File.Exists(dosya)) continue;
                        // Attributes are reset first, so read-only files can be deleted too.
                        File.SetAttributes(dosya, FileAttributes.Normal);
                        File.Delete(dosya);
                        silinen++;
                        // After each deletion, Dosya.BosKlasorleriTemizle is called with kok and
                        // the deleted path.
                        Dosya.BosKlasorleriTemizle(kok, dosya);
                    }
                    catch (Exception) { takilan++; }
                }
                // The state folder, including kurulu.json and the marker, is removed recursively
                // only after the file list has been used.
                try { Directory.Delete(durum, true); } catch (Exception) { takilan++; }
                // kok itself is removed only when nothing is left in it. Files the user added
                // therefore keep the folder in place.
                try { if (Directory.GetFileSystemEntries(kok).Length == 0) Directory.Delete(kok); } catch (Exception) { /* kullanıcı dosyaları varsa klasör kalsın */ }

                if (!Kisayolsuz)
                {
                    // kısayollar yalnızca bu kuruluma aitse silinir
                    foreach (string lnk in new[] { Path.Combine(Masaustu(), KisayolAdi), Path.Combine(BaslatMenusu(), KisayolAdi) })
                    {
                        // A shortcut is deleted only when its target is this install's launcher,
                        // so a shortcut to another install folder survives.
                        try { if (KisayolHedefi(lnk, kok)) File.Delete(lnk); }
                        catch (Exception) { }
                    }
                    try
                    {
                        string nerede = null;
                        using (RegistryKey anahtar = Registry.CurrentUser.OpenSubKey(KayitYolu))
                            if (anahtar != null) nerede = anahtar.GetValue("InstallLocation") as string;
                        // The uninstall entry is removed only when it still points at this folder.
                        if (nerede != null && Yollar.Esit(nerede.TrimEnd('\\'), kok.TrimEnd('\\')))
                            Registry.CurrentUser.DeleteSubKeyTree(KayitYolu, false);
                    }
                    catch (Exception) { }
                }

                string mesaj = takilan == 0
                    ? UygulamaAdi + " kaldırıldı (" + silinen + " dosya silindi)."
                    : UygulamaAdi + " kaldırıldı; " + takilan + " dosya silinemedi (kullanımda olabilir):\r\n" + kok;
                // The last argument is true when some files remained, so the message is shown as a
                // problem.
                SoruPenceresi.Goster(null, UygulamaAdi + " — Kaldır", mesaj, null, "Tamam", takilan != 0);
            }
            catch (Exception ex)
            {
                SoruPenceresi.Goster(null, UygulamaAdi + " — Kaldır", "Kaldırılamadı: " + ex.Message, null, "Kapat", true);
                // Exit code 1 reports failure. Normal completion keeps 0.
                cikis = 1;
            }
            finally { KendiniSil(); }
            return cikis;
        }

        // Kısayolun hedefi bu kurulumun başlatıcı EXE'si mi?
        static bool KisayolHedefi(string lnk, string kok)
        {
            // A missing shortcut file gives false.
            if (!File.Exists(lnk)) return false;
            object shell = null, sc = null;
            try
            {
                Type shellTur = Type.GetTypeFromProgID("WScript.Shell");
                // A null type from GetTypeFromProgID makes CreateInstance throw, and that ends in
                // false.
                shell = Activator.CreateInstance(shellTur);
                sc = shellTur.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                // CreateShortcut on an existing .lnk loads it, so TargetPath reads the stored
                // target.
                string hedef = sc.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, sc, null) as string;
                // Only an exact match on kok plus the launcher name counts.
                return hedef != null && Yollar.Esit(hedef, Path.Combine(kok, ExeAdi));
            }
            catch (Exception) { return false; }
            finally { if (sc != null && Marshal.IsComObject(sc)) Marshal.FinalReleaseComObject(sc); if (shell != null && Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell); }
        }

        // Verilen klasördeki Zaldatix.exe açık mı (yolu okunamayan süreç de açık sayılır)
        public static bool OyunAcik(string kok)
        {
            string exe = Path.Combine(kok, "Zaldatix.exe");
            // Process names come without the .exe extension.
            foreach (Process s in Process.GetProcessesByName("Zaldatix"))
            {
                using (s)
                {
                    string yol = Yerel.SurecYolu(s.Id);
                    // A process whose path cannot be read counts as running, so KaldirDevam keeps
                    // asking rather than deleting files that might be in use.
                    if (yol == null || Yollar.Esit(yol, exe)) return true;
                }
            }
            return false;
        }

        // Kaldırıcı geçici klasördeki kopyadan çalışıyorsa, çıkınca kopyası zamanlanmış komutla silinir
        static void KendiniSil()
        {
            try
            {
                string dosya = Yollar.Uzun(Assembly.GetExecutingAssembly().Location);
                string temp = Path.GetTempPath().TrimEnd('\\') + "\\";
                // Nothing is scheduled unless the running file lies under the temp folder, so a
                // launcher in the install folder never deletes itself.
                if (!dosya.StartsWith(temp, StringComparison.OrdinalIgnoreCase)) return; // yalnızca geçici kopyayı sil
                // ping -n 3 to the loopback address waits about two seconds, which gives this
                // process time to exit before del removes its file.
                var psi = new ProcessStartInfo("cmd.exe", "/c ping -n 3 127.0.0.1 >nul & del /f /q \"" + dosya + "\"");
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                using (Process.Start(psi)) { }
            }
            catch (Exception) { }
        }
    }
}
