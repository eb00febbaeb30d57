// Taklit (stand-in): gerçek oyun istemcisinin yerine geçer. Başlatıldığını yanındaki
// zaldatix_basladi.txt dosyasına yazar (zaman, çalışma klasörü, argümanlar), sonra bir süre açık kalır.
using System;
using System.IO;
using System.Threading;

namespace Zaldatix.Taklit
{
    internal static class Program
    {
        static void Main(string[] args)
        {
            string klasor = AppDomain.CurrentDomain.BaseDirectory;
            File.AppendAllText(Path.Combine(klasor, "zaldatix_basladi.txt"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " klasör=" + Environment.CurrentDirectory
                + " argümanlar=" + string.Join(" ", args) + Environment.NewLine);
            Thread.Sleep(20000);
        }
    }
}
