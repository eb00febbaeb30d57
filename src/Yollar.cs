using System;
using System.IO;

namespace Zaldatix.Guncelleyici
{
    // Klasör ve dosya yolları: tam yol, karşılaştırma ve kök klasörün dışına çıkmayan birleştirme.
    internal static class Yollar
    {
        private static readonly char[] Ayiraclar = { '\\', '/' };

        // Tam ve uzun biçimli yol (GetFullPath kısa 8.3 adları da açar).
        public static string Uzun(string yol)
        {
            return Path.GetFullPath(yol);
        }

        public static bool Esit(string a, string b)
        {
            return string.Equals(Path.GetFullPath(a).TrimEnd(Ayiraclar), Path.GetFullPath(b).TrimEnd(Ayiraclar),
                                 StringComparison.OrdinalIgnoreCase);
        }

        // Kök klasörün sonunda ayraç olmayan tam yolu.
        public static string KokTam(string kok)
        {
            string tam = Path.GetFullPath(kok);
            string govde = tam.TrimEnd(Ayiraclar);
            return govde.Length < Path.GetPathRoot(tam).Length ? tam : govde;
        }

        // Kökün altındaki yolların başladığı önek (sonunda ayraç var).
        public static string Onek(string kokTam)
        {
            string k = KokTam(kokTam);
            return k.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ? k : k + Path.DirectorySeparatorChar;
        }

        // Listedeki '/' ayraçlı göreli yolu kökün altında tam yola çevirir; kökün dışına çıkan yol reddedilir.
        public static string Birlestir(string kok, string yol)
        {
            if (string.IsNullOrEmpty(yol) || yol.IndexOf(':') >= 0 || yol[0] == '/' || yol[0] == '\\')
                throw new BozukVeriHatasi("geçersiz dosya yolu: " + yol);
            string onek = Onek(kok);
            string tam = Path.GetFullPath(onek + yol.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar));
            if (!tam.StartsWith(onek, StringComparison.OrdinalIgnoreCase) || tam.Length == onek.Length)
                throw new BozukVeriHatasi("dosya yolu kurulum klasörünün dışına çıkıyor: " + yol);
            return tam;
        }
    }
}
