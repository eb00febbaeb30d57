/*
 * Reads and writes the file lists that describe an install: yama.json from the update server and
 * kurulu.json inside the install folder. Coz turns JSON bytes into a Manifest of DosyaGirdisi
 * entries and rejects malformed data with BozukVeriHatasi. With kurulu set, it reads only the
 * fields an installed list needs. Yaz produces yama.json bytes from the same objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Web.Script.Serialization;

namespace Zaldatix.Guncelleyici
{
    /// <summary>
    /// One file entry. Yol is unique within a manifest, ignoring case, and Sha256 is 64 lowercase
    /// hex characters whenever the entry came from Coz.
    /// </summary>
    internal sealed class DosyaGirdisi
    {
        public string Yol;
        public long Boyut;
        public string Sha256;
        public long GzBoyut;    // sıkıştırılmış boyut
        public long Zaman;
        public string PaketYolu;  // paketteki yolu (farklıysa)

        public DosyaGirdisi Kopya()
        {
            // Copies all six fields into a new object. Later changes to the copy's fields do not
            // affect the original.
            return new DosyaGirdisi { Yol = Yol, Boyut = Boyut, Sha256 = Sha256, GzBoyut = GzBoyut, Zaman = Zaman, PaketYolu = PaketYolu };
        }
    }
    // yama.json (güncelleme sunucusu) ve .zaldatix_yama/kurulu.json (kurulu dosyalar) listesi.
    internal sealed class Manifest
    {
        public string Surum;
        /// <summary>
        /// Starts as Blob.Duz. Coz replaces it only for server lists.
        /// </summary>
        public string Uzanti = Blob.Duz;
        public string AnahtarIzi;   // yalnızca .mdy ile
        public List<DosyaGirdisi> Dosyalar = new List<DosyaGirdisi>();

        // kurulu: kurulu.json okunuyor; orada yalnızca yol, boyut, sha256 ve zaman önemlidir.
        public static Manifest Coz(byte[] bayt, string dosya, bool kurulu)
        {
            // Errors from Json.NesneCoz are raised before the try block, so they do not get the
            // file-name prefix added below.
            Dictionary<string, object> kok = Json.NesneCoz(bayt, dosya);
            try
            {
                Manifest m = new Manifest();
                m.Surum = Json.Metin(kok, "surum", false);
                IList dizi = Json.Dizi(kok, "dosyalar");
                if (dizi == null) throw new BozukVeriHatasi("\"dosyalar\" alanı yok");
                // Installed lists skip uzanti and anahtar_izi. An encrypted extension requires a
                // key fingerprint that Sifre.GecerliIz accepts.
                if (!kurulu)
                {
                    m.Uzanti = Json.Metin(kok, "uzanti", false) ?? Blob.Duz;
                    if (!Blob.GecerliUzanti(m.Uzanti)) throw new BozukVeriHatasi("bilinmeyen uzantı: " + m.Uzanti);
                    m.AnahtarIzi = Json.Metin(kok, "anahtar_izi", false);
                    if (m.Uzanti == Blob.Sifreli && !Sifre.GecerliIz(m.AnahtarIzi))
                        throw new BozukVeriHatasi("\"anahtar_izi\" geçersiz");
                }
                // The set compares paths ignoring case, so "A.dat" and "a.dat" count as
                // duplicates.
                HashSet<string> gorulen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (object o in dizi)
                {
                    Dictionary<string, object> d = o as Dictionary<string, object>;
                    if (d == null) throw new BozukVeriHatasi("\"dosyalar\" öğesi nesne değil");
                    DosyaGirdisi g = new DosyaGirdisi();
                    g.Yol = Json.Metin(d, "yol", true);
                    g.Boyut = Json.Sayi(d, "boyut", true, 0);
                    g.Sha256 = Json.Metin(d, "sha256", true);
                    // zaman is optional and defaults to 0. gz_boyut is required only in server
                    // lists.
                    g.Zaman = Json.Sayi(d, "zaman", false, 0);
                    if (!kurulu)
                    {
                        g.GzBoyut = Json.Sayi(d, "gz_boyut", true, 0);
                        g.PaketYolu = Json.Metin(d, "pl", false);
                    }
                    // An empty path, a negative size or a repeated path rejects the whole file. A
                    // single bad entry is never skipped on its own.
                    if (g.Yol.Length == 0 || g.Boyut < 0 || g.GzBoyut < 0 || !gorulen.Add(g.Yol))
                        throw new BozukVeriHatasi("geçersiz girdi: " + g.Yol);
                    // Trim removes lowercase hex characters from both ends, so only a 64-character
                    // all-lowercase-hex value leaves nothing. "ABC…" in uppercase is refused.
                    if (g.Sha256.Length != 64 || g.Sha256.Trim("0123456789abcdef".ToCharArray()).Length != 0)
                        throw new BozukVeriHatasi("geçersiz sha256: " + g.Yol);
                    m.Dosyalar.Add(g);
                }
                return m;
            }
            catch (BozukVeriHatasi e) { throw new BozukVeriHatasi(dosya + " bozuk: " + e.Message); }
        }

        // yama.json metni: surum, uzanti, varsa anahtar_izi ve her dosya için yol/boyut/sha256/gz_boyut/zaman[/pl] (UTF-8, BOM'suz).
        public byte[] Yaz()
        {
            StringBuilder sb = new StringBuilder();
            // Numbers are formatted with the invariant culture, and surum is written as "" when it
            // is null.
            sb.Append("{\"surum\": \"").Append(Json.Kacis(Surum ?? "")).Append("\", \"uzanti\": \"").Append(Json.Kacis(Uzanti)).Append('"');
            // anahtar_izi appears only when set, so plain lists omit the key.
            if (AnahtarIzi != null) sb.Append(", \"anahtar_izi\": \"").Append(AnahtarIzi).Append('"');
            sb.Append(", \"dosyalar\": [");
            for (int i = 0; i < Dosyalar.Count; i++)
            {
                DosyaGirdisi g = Dosyalar[i];
                // Each entry goes on its own indented line, with a comma before every entry after
                // the first.
                sb.Append(i == 0 ? "\n  " : ",\n  ").Append("{\"yol\": \"").Append(Json.Kacis(g.Yol)).Append("\", \"boyut\": ")
                  .Append(g.Boyut.ToString(CultureInfo.InvariantCulture)).Append(", \"sha256\": \"").Append(g.Sha256)
                  .Append("\", \"gz_boyut\": ").Append(g.GzBoyut.ToString(CultureInfo.InvariantCulture))
                  .Append(", \"zaman\": ").Append(g.Zaman.ToString(CultureInfo.InvariantCulture));
                if (g.PaketYolu != null) sb.Append(", \"pl\": \"").Append(Json.Kacis(g.PaketYolu)).Append('"');
                sb.Append('}');
            }
            // An empty list still gives valid JSON: "dosyalar": [ followed by a newline and ]}.
            sb.Append("\n]}\n");
            return new UTF8Encoding(false).GetBytes(sb.ToString());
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
