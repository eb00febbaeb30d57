using System.Web.Script.Serialization;

namespace Zaldatix.Guncelleyici
{
    internal sealed class DosyaGirdisi
    {
        public string Yol;
        public long Boyut;
        public string Sha256;
        public long GzBoyut;    // sıkıştırılmış boyut
        public long Zaman;
        public string Pl;       // paketteki yolu (farklıysa)

        public DosyaGirdisi Kopya()
        {
            return new DosyaGirdisi { Yol = Yol, Boyut = Boyut, Sha256 = Sha256, GzBoyut = GzBoyut, Zaman = Zaman, Pl = Pl };
        }
    }
    internal sealed class PaketBilgisi
    {
        public string Ad;
        public long Boyut;
        public string DizinSha256;
        public long DizinBoyut;
    }
}
