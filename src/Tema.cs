/*
 * Supplies the launcher's shared look. Tema loads embedded fonts, the background image, the icon
 * and the colour constants. Cizim uses them to draw rounded panels, text, buttons, vector icons
 * and a progress bar. Fonts are loaded once, on the first Baslik, Metin or Kalin call, into a
 * single PrivateFontCollection, and their memory is kept for the life of the process. A missing
 * face falls back to Georgia, Segoe UI or a generic sans; a missing bold face falls back to the
 * body family. Font sizes are in pixels, and several Cizim helpers scale their sizes by a factor
 * s.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;

namespace Zaldatix.Guncelleyici
{
    // Başlatıcı teması: koyu zemin, altın/sıcak dolgular, serif başlık + sans metin.
    // Yazı tipleri gömülü kaynaklardan yüklenir; yüklenemezse sistem yazı tipleri yedek.
    internal static class Tema
    {
        /// <summary>
        /// Returns null when no resource has that name; every caller here checks for null.
        /// </summary>
        public static Stream Kaynak(string ad)
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(ad);
        }

        // GDI+ belleği yaşarken serbest bırakılmamalı — yüklenen aileleri ve bellek
        // adreslerini tutup ömür boyu sakla (Dispose çağrılmıyor).
        private static PrivateFontCollection pfc;
        /// <summary>
        /// The three family fields hold the title, body and button-text families chosen by Yukle,
        /// either loaded or fallback.
        /// </summary>
        private static FontFamily baslikAile;
        private static FontFamily metinAile;
        private static FontFamily kalinAile;
        /// <summary>
        /// These pointers come from AllocCoTaskMem and are never freed, so the font data stays
        /// valid while GDI+ uses it.
        /// </summary>
        private static readonly List<IntPtr> bellek = new List<IntPtr>();
        /// <summary>
        /// The flag is set before loading, so a failed font load is not retried on later calls.
        /// </summary>
        private static bool yuklendi;

        // Kaynaktaki .ttf'i pfc'ye yükler, az önce eklenen aileyi döner.
        private static FontFamily YaziTipiYukle(string kaynakAdi)
        {
            try
            {
                using (Stream s = Kaynak(kaynakAdi))
                {
                    if (s == null) return null;
                    // The whole resource is read into one array. The loop repeats because Read may
                    // return fewer bytes than asked, and it stops early at end of stream.
                    byte[] bayt = new byte[s.Length];
                    int okunan = 0;
                    while (okunan < bayt.Length)
                    {
                        int n = s.Read(bayt, okunan, bayt.Length - okunan);
                        if (n <= 0) break;
                        okunan += n;
                    }
                    // AddMemoryFont takes an unmanaged pointer and length, so the bytes are copied
                    // into unmanaged memory first.
                    IntPtr ptr = Marshal.AllocCoTaskMem(bayt.Length);
                    Marshal.Copy(bayt, 0, ptr, bayt.Length);
                    bellek.Add(ptr);

                    // The family names present before the add are remembered, so the one family
                    // that appears afterwards can be identified.
                    var onceki = new HashSet<string>();
                    foreach (FontFamily f in pfc.Families) onceki.Add(f.Name);
                    pfc.AddMemoryFont(ptr, bayt.Length);
                    foreach (FontFamily f in pfc.Families)
                        if (!onceki.Contains(f.Name)) return f;
                    Gunluk.Yaz("Başlatıcı: yazı tipi yeni aile eklemedi (" + kaynakAdi + ").");
                    return null;
                }
            }
            catch (Exception ex)
            {
                Gunluk.Yaz("Başlatıcı: yazı tipi yüklenemedi (" + kaynakAdi + "): " + ex.Message);
                return null;
            }
        }

        public static void Yukle()
        {
            if (yuklendi) return;
            yuklendi = true;
            pfc = new PrivateFontCollection();
            baslikAile = YaziTipiYukle("CormorantSC-Bold.ttf");
            metinAile = YaziTipiYukle("FiraSans-Medium.ttf");
            kalinAile = YaziTipiYukle("FiraSans-SemiBold.ttf");
            if (baslikAile == null) baslikAile = AileYedek("Georgia");
            if (metinAile == null) metinAile = AileYedek("Segoe UI");
            if (kalinAile == null) kalinAile = metinAile;
        }

        private static FontFamily AileYedek(string ad)
        {
            // Constructing a FontFamily for a font that is not installed throws, so the generic
            // sans-serif family is used instead.
            try { return new FontFamily(ad); }
            catch (Exception) { return FontFamily.GenericSansSerif; }
        }

        /// <summary>
        /// Returns the requested style if the family has it. Otherwise it returns the first
        /// available style from Regular, Bold, Italic and Bold|Italic, so the Font constructor is
        /// never asked for a missing style. Example: a bold-only family asked for Regular gets
        /// Bold.
        /// </summary>
        private static FontStyle Uygun(FontFamily a, FontStyle istenen)
        {
            if (a.IsStyleAvailable(istenen)) return istenen;
            FontStyle[] adaylar = { FontStyle.Regular, FontStyle.Bold, FontStyle.Italic, FontStyle.Bold | FontStyle.Italic };
            foreach (FontStyle s in adaylar) if (a.IsStyleAvailable(s)) return s;
            return FontStyle.Regular;
        }

        public static Font Baslik(float px)
        {
            Yukle();
            // Titles ask for Bold. The body and button fonts ask for Regular, so their weight
            // comes from the loaded face itself.
            return new Font(baslikAile, px, Uygun(baslikAile, FontStyle.Bold), GraphicsUnit.Pixel);
        }

        public static Font Metin(float px)
        {
            Yukle();
            return new Font(metinAile, px, Uygun(metinAile, FontStyle.Regular), GraphicsUnit.Pixel);
        }

        public static Font Kalin(float px)
        {
            Yukle();
            return new Font(kalinAile, px, Uygun(kalinAile, FontStyle.Regular), GraphicsUnit.Pixel);
        }

        // Gömülü arka plan resmi. Her çağrı kendi kopyası (orijinal bitmap GDI+ akış
        // kapanınca geçersiz olabilir).
        public static Image ArkaPlan()
        {
            try
            {
                using (Stream s = Kaynak("arka_plan.jpg"))
                {
                    if (s == null) return null;
                    // Image.FromStream needs its stream open for the image's lifetime, so the copy
                    // is never disposed. Each call therefore returns an independent image with its
                    // own buffer.
                    MemoryStream ms = new MemoryStream();  // GDI+ akışı lazy okur; açık kalsın
                    s.CopyTo(ms);
                    ms.Position = 0;
                    return Image.FromStream(ms);
                }
            }
            catch (Exception ex)
            {
                Gunluk.Yaz("Başlatıcı: arka plan yüklenemedi: " + ex.Message);
                return null;
            }
        }

        // Gömülü simge; yoksa uygulama dosyasının simgesi.
        public static Icon Simge()
        {
            try
            {
                using (Stream s = Kaynak("simge.ico"))
                    if (s != null) return new Icon(s);
            }
            catch (Exception) { }
            // Falls back to the icon associated with the EXE, and returns null if that also fails.
            try { return Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetExecutingAssembly().Location); }
            catch (Exception) { return null; }
        }

        // Paylaşılan renk sabitleri
        public static readonly Color Zemin = Color.FromArgb(20, 16, 13);          // #14100d
        /// <summary>
        /// The first argument is alpha: 206 of 255, so the panel is partly see-through. Kenar,
        /// below, uses alpha 110 for soft gold borders.
        /// </summary>
        public static readonly Color Panel = Color.FromArgb(206, 17, 13, 10);     // #110d0a, hafif yarı saydam
        public static readonly Color PanelAcik = Color.FromArgb(150, 40, 32, 24);
        public static readonly Color Kenar = Color.FromArgb(110, 201, 164, 92);
        public static readonly Color Altin = Color.FromArgb(214, 176, 102);       // #d6b066
        public static readonly Color AltinAcik = Color.FromArgb(246, 214, 140);
        public static readonly Color AltinKoyu = Color.FromArgb(150, 106, 40);    // gradyan kapanışı (#966a28)
        public static readonly Color Yazi = Color.FromArgb(240, 233, 218);        // #f0e9da
        public static readonly Color YaziSoluk = Color.FromArgb(178, 166, 146);   // #b2a692
        public static readonly Color YaziKoyu = Color.FromArgb(32, 22, 10);
        public static readonly Color Yesil = Color.FromArgb(112, 204, 122);
        public static readonly Color Sari = Color.FromArgb(232, 190, 90);
        public static readonly Color Kirmizi = Color.FromArgb(228, 98, 82);
        public static readonly Color Gozyasi = Color.FromArgb(120, 190, 235);
    }

    // Şekil/çizim yardımcıları — tüm başlatıcı renderer'ları kullanıyor, tek yerde düzeltiliyor
    internal static class Cizim
    {
        /// <summary>
        /// The corner diameter is twice yc, limited to the rectangle's smaller side. Example: a
        /// 150×40 rectangle with yc 10 gives cap 20, and yc 30 gives cap 40, a full pill. A cap of
        /// 0.5 or less, such as yc 0, gives a plain rectangle.
        /// </summary>
        public static GraphicsPath Yuvarlak(RectangleF r, float yc)
        {
            GraphicsPath yol = new GraphicsPath();
            float cap = Math.Min(yc * 2f, Math.Min(r.Width, r.Height));
            if (cap <= 0.5f) { yol.AddRectangle(r); return yol; }
            // The four arcs are added clockwise from the top-left corner, and CloseFigure joins
            // the last arc back to the first.
            yol.AddArc(r.X, r.Y, cap, cap, 180f, 90f);
            yol.AddArc(r.Right - cap, r.Y, cap, cap, 270f, 90f);
            yol.AddArc(r.Right - cap, r.Bottom - cap, cap, cap, 0f, 90f);
            yol.AddArc(r.X, r.Bottom - cap, cap, cap, 90f, 90f);
            yol.CloseFigure();
            return yol;
        }

        public static void PanelCiz(Graphics g, RectangleF r, float yc, Color dolgu, Color kenar, float kalinlik)
        {
            using (GraphicsPath yol = Yuvarlak(r, yc))
            {
                using (SolidBrush f = new SolidBrush(dolgu)) g.FillPath(f, yol);
                // The border is skipped when the colour is fully transparent or the thickness is
                // zero, so passing Color.Empty means fill only.
                if (kenar.A > 0 && kalinlik > 0f)
                    using (Pen p = new Pen(kenar, kalinlik)) g.DrawPath(p, yol);
            }
        }

        public static void Yaz(Graphics g, string metin, Font f, Color renk, RectangleF r,
            StringAlignment yatay, StringAlignment dikey, bool sar)
        {
            // The GenericTypographic format is copied before changing flags and alignment, so the
            // shared instance is never altered.
            using (StringFormat bicim = new StringFormat(StringFormat.GenericTypographic))
            using (SolidBrush fr = new SolidBrush(renk))
            {
                bicim.Alignment = yatay;
                bicim.LineAlignment = dikey;
                // Text that does not fit ends with an ellipsis. When sar is false, NoWrap keeps it
                // on one line.
                bicim.Trimming = StringTrimming.EllipsisCharacter;
                bicim.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
                if (!sar) bicim.FormatFlags |= StringFormatFlags.NoWrap;
                g.DrawString(metin ?? "", f, fr, r, bicim);
            }
        }

        public static SizeF Olc(Graphics g, string metin, Font f, float genislik)
        {
            using (StringFormat bicim = new StringFormat(StringFormat.GenericTypographic))
            {
                bicim.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
                // The 100000 px height is effectively unlimited, so the result is the full wrapped
                // height at the given width. The format matches Yaz, so measurement and drawing
                // agree.
                return g.MeasureString(metin ?? "", f, new SizeF(genislik, 100000f), bicim);
            }
        }

        // Ana eylem düğmesi (Başlat) — altın dolgu
        public static void AnaDugme(Graphics g, RectangleF r, string metin, Font f,
            bool etkin, bool uzerinde, bool basili, float s)
        {
            using (GraphicsPath yol = Yuvarlak(r, 10f * s))
            {
                if (etkin)
                {
                    // The gold gradient runs top to bottom. Hover brightens the top and lightens
                    // the bottom; pressed darkens the bottom more.
                    Color ust = uzerinde ? Color.FromArgb(255, 226, 158) : Tema.AltinAcik;
                    Color alt = basili ? Color.FromArgb(130, 90, 32) : (uzerinde ? Color.FromArgb(192, 142, 62) : Tema.AltinKoyu);
                    using (LinearGradientBrush gradyan = new LinearGradientBrush(r, ust, alt, LinearGradientMode.Vertical))
                        g.FillPath(gradyan, yol);
                    using (Pen p = new Pen(Color.FromArgb(200, 255, 236, 180), 1.2f * s)) g.DrawPath(p, yol);
                    Yaz(g, metin, f, Tema.YaziKoyu, r, StringAlignment.Center, StringAlignment.Center, false);
                }
                else
                {
                    // A disabled button gets a muted brown fill, a faint border and faded text
                    // instead of the gradient.
                    using (SolidBrush fr = new SolidBrush(Color.FromArgb(170, 58, 48, 36))) g.FillPath(fr, yol);
                    using (Pen p = new Pen(Color.FromArgb(90, 201, 164, 92), 1.2f * s)) g.DrawPath(p, yol);
                    Yaz(g, metin, f, Tema.YaziSoluk, r, StringAlignment.Center, StringAlignment.Center, false);
                }
            }
        }

        // İkincil düğme (çerçeveli) — simge varsa solda, metin yanında; yoksa metin ortalanır
        public static void IkinciDugme(Graphics g, RectangleF r, string metin, Font f,
            Action<Graphics, RectangleF, Color> simge, bool etkin, bool uzerinde, bool basili, float s)
        {
            // The fill is chosen in this order: disabled, pressed, hovered, normal. Border and
            // text colours follow the same enabled and hover states.
            Color dolgu = !etkin ? Color.FromArgb(150, 30, 24, 18)
                : (basili ? Color.FromArgb(230, 64, 50, 34) : (uzerinde ? Color.FromArgb(225, 52, 41, 29) : Color.FromArgb(205, 26, 20, 15)));
            Color kenar = !etkin ? Color.FromArgb(60, 201, 164, 92)
                : (uzerinde ? Color.FromArgb(220, 230, 190, 110) : Tema.Kenar);
            Color yaziRenk = etkin ? (uzerinde ? Tema.AltinAcik : Tema.Yazi) : Color.FromArgb(120, 178, 166, 146);

            PanelCiz(g, r, 9f * s, dolgu, kenar, 1.1f * s);
            if (simge != null)
            {
                // The icon side is the smaller of height − 14s and 22s, centred vertically.
                // Example: height 40 and s 1 give min(26, 22) = 22, placed 9 px from the top.
                float b = Math.Min(r.Height - 14f * s, 22f * s);
                RectangleF sim = new RectangleF(r.X + 12f * s, r.Y + (r.Height - b) / 2f, b, b);
                simge(g, sim, etkin ? (uzerinde ? Tema.AltinAcik : Tema.Altin) : yaziRenk);
                // The text begins 8s right of the icon and ends 10s before the button's right
                // edge.
                RectangleF metinAlani = new RectangleF(sim.Right + 8f * s, r.Y, r.Right - sim.Right - 18f * s, r.Height);
                Yaz(g, metin, f, yaziRenk, metinAlani, StringAlignment.Near, StringAlignment.Center, false);
            }
            else Yaz(g, metin, f, yaziRenk, r, StringAlignment.Center, StringAlignment.Center, false);
        }

        // Simgeler — metin karakterleri yerine GDI+ ile çizilen şekiller (her boyutta temiz kalsın diye)
        public static void Disli(Graphics g, RectangleF r, Color c)
        {
            // Draws an eight-toothed gear: the outer radius is half the width, the tooth root 74%
            // of it and the centre hole 34%.
            float mx = r.X + r.Width / 2f, my = r.Y + r.Height / 2f;
            float dis = r.Width / 2f, kok = dis * 0.74f, delik = dis * 0.34f;
            int dn = 8;
            var noktalar = new List<PointF>();
            for (int k = 0; k < dn; k++)
            {
                double aci = k * 2 * Math.PI / dn;
                double yarim = Math.PI / dn;
                // Each tooth adds four points: two on the root circle at ±0.62 of a half step
                // (π/8) and two on the outer circle at ±0.36. This gives tapered teeth.
                double[] acilar = { aci - yarim * 0.62, aci - yarim * 0.36, aci + yarim * 0.36, aci + yarim * 0.62 };
                float[] yari = { kok, dis, dis, kok };
                for (int t = 0; t < 4; t++)
                    noktalar.Add(new PointF(mx + (float)Math.Cos(acilar[t]) * yari[t], my + (float)Math.Sin(acilar[t]) * yari[t]));
            }
            // Alternate fill mode leaves the circle added inside the polygon unfilled, which forms
            // the hole.
            using (GraphicsPath yol = new GraphicsPath(FillMode.Alternate))
            using (SolidBrush f = new SolidBrush(c))
            {
                yol.AddPolygon(noktalar.ToArray());
                yol.AddEllipse(mx - delik, my - delik, delik * 2f, delik * 2f);
                g.FillPath(f, yol);
            }
        }

        public static void Anahtar(Graphics g, RectangleF r, Color c)
        {
            // All sizes are fractions of the width. A thick shaft runs from near the bottom-left
            // to the middle, and a ring sits toward the top-right.
            float s = r.Width;
            using (Pen kalin = new Pen(c, s * 0.17f))
            using (Pen tur = new Pen(c, s * 0.15f))
            {
                kalin.StartCap = LineCap.Round; kalin.EndCap = LineCap.Round;
                tur.StartCap = LineCap.Round; tur.EndCap = LineCap.Round;
                PointF sap = new PointF(r.X + s * 0.16f, r.Bottom - s * 0.16f);
                PointF bas = new PointF(r.X + s * 0.56f, r.Y + s * 0.44f);
                g.DrawLine(kalin, sap, bas);
                float sr = s * 0.24f;
                RectangleF tr = new RectangleF(r.X + s * 0.66f - sr, r.Y + s * 0.34f - sr, sr * 2f, sr * 2f);
                // The ring arc sweeps 270° starting at −5°, leaving a 90° opening.
                g.DrawArc(tur, tr, -5f, 270f);
            }
        }

        public static void Carpi(Graphics g, RectangleF r, Color c, float kalinlik)
        {
            using (Pen p = new Pen(c, kalinlik))
            {
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round;
                // The two diagonals of the rectangle form the cross. Cizgi draws one horizontal
                // line through the middle.
                g.DrawLine(p, r.Left, r.Top, r.Right, r.Bottom);
                g.DrawLine(p, r.Right, r.Top, r.Left, r.Bottom);
            }
        }

        public static void Cizgi(Graphics g, RectangleF r, Color c, float kalinlik)
        {
            using (Pen p = new Pen(c, kalinlik))
            {
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round;
                float my = r.Y + r.Height / 2f;
                g.DrawLine(p, r.Left, my, r.Right, my);
            }
        }

        // Ok (‹ / ›)
        public static void Ok(Graphics g, RectangleF r, Color c, bool sola)
        {
            float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f;
            // The arm half-height is 30% of the smaller side, and points sit 0.6× that to each
            // side of the centre. Example: 20×20 gives yu 6, a chevron 7.2 wide and 12 tall, with
            // pen width max(1.5, 2.28) = 2.28.
            float yu = Math.Min(r.Width, r.Height) * 0.30f;
            PointF[] noktalar = sola
                ? new[] { new PointF(cx + yu * 0.6f, cy - yu), new PointF(cx - yu * 0.6f, cy), new PointF(cx + yu * 0.6f, cy + yu) }
                : new[] { new PointF(cx - yu * 0.6f, cy - yu), new PointF(cx + yu * 0.6f, cy), new PointF(cx - yu * 0.6f, cy + yu) };
            using (Pen p = new Pen(c, Math.Max(1.5f, yu * 0.38f)))
            {
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round; p.LineJoin = LineJoin.Round;
                g.DrawLines(p, noktalar);
            }
        }

        // Damla ikonu — tepesi sivri, dibi yuvarlak
        public static void Damla(Graphics g, float cx, float cy, float yc, Color c)
        {
            using (GraphicsPath yol = new GraphicsPath())
            using (SolidBrush f = new SolidBrush(c))
            {
                // The arc starts at −20° and sweeps 220° through the bottom half, ending at 200°,
                // which is the point (cx − 0.94yc, cy − 0.34yc). The two lines rise to a tip 2.5yc
                // above the centre and come back to the arc's start.
                yol.AddArc(cx - yc, cy - yc, yc * 2f, yc * 2f, -20f, 220f);
                yol.AddLine(cx - yc * 0.94f, cy - yc * 0.34f, cx, cy - yc * 2.5f);
                yol.AddLine(cx, cy - yc * 2.5f, cx + yc * 0.94f, cy - yc * 0.34f);
                yol.CloseFigure();
                g.FillPath(f, yol);
            }
        }

        // İlerleme çubuğu — binde < 0 ise belirsiz (kayan dolgu), değilse binde/1000 oranında dolgu
        public static void Cubuk(Graphics g, RectangleF r, int binde, float kayma, float s)
        {
            // The track is fully rounded, with a radius of half its height. The fill is inset 2s
            // inside it.
            PanelCiz(g, r, r.Height / 2f, Color.FromArgb(170, 8, 6, 5), Color.FromArgb(80, 201, 164, 92), 1f * s);

            RectangleF ic = RectangleF.Inflate(r, -2f * s, -2f * s);
            if (ic.Width <= 0f || ic.Height <= 0f) return;
            RectangleF dolguR;
            if (binde < 0)
            {
                // Belirsiz (marquee): kısa dolgu alanı soldan sağa kayar
                float gen = ic.Width * 0.22f;
                // kayma moves the block's left edge from ic.X − gen at 0 to ic.Right at 1, so the
                // block slides in from the left and out at the right. Intersect clips it to the
                // track. Example: an inner width of 100 at X 0 gives gen 22, and kayma 0.5 gives X
                // = 39.
                float x = ic.X + (ic.Width + gen) * kayma - gen;
                dolguR = RectangleF.Intersect(new RectangleF(x, ic.Y, gen, ic.Height), ic);
            }
            else
            {
                // binde is capped at 1000. Example: 250 fills a quarter of the inner width.
                dolguR = new RectangleF(ic.X, ic.Y, ic.Width * Math.Min(1000, binde) / 1000f, ic.Height);
            }
            // Fills narrower than one pixel are not drawn, including binde 0 and a marquee block
            // outside the track.
            if (dolguR.Width < 1f) return;
            // The fill is drawn as a pill with a dark-to-light gold gradient from left to right.
            using (GraphicsPath dYol = Yuvarlak(dolguR, dolguR.Height / 2f))
            using (LinearGradientBrush d = new LinearGradientBrush(new RectangleF(dolguR.X, dolguR.Y, Math.Max(1f, dolguR.Width), dolguR.Height),
                Tema.AltinKoyu, Tema.AltinAcik, LinearGradientMode.Horizontal))
                g.FillPath(d, dYol);
        }
    }
}
