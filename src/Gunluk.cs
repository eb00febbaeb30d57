using System;
using System.IO;
using System.Text;

namespace Zaldatix.Guncelleyici
{
    // Günlük: zaman damgalı satırları geçici klasördeki bir dosyaya (ve konsol varsa konsola) yazar.
    // Birden çok iş parçacığından çağrılabilir; hiçbir zaman hata fırlatmaz.
    internal static class Gunluk
    {
        public static readonly string Yol = Path.Combine(Path.GetTempPath(), "RalraVan.log");
        private static readonly object kilit = new object();

        public static void Yaz(string satir)
        {
            try
            {
                string s = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + satir;
                lock (kilit)
                {
                    File.AppendAllText(Yol, s + Environment.NewLine, new UTF8Encoding(false));
                    if (Konsol.Var) Console.WriteLine(s);
                }
            }
            catch (Exception) { }
        }
    }
}
