/*
 * A borderless, themed dialog sized to its message. The constructor measures the wrapped message
 * at a fixed width to set the height and places one or two button rectangles along the bottom.
 * Goster logs the text via Gunluk, shows the form modally and maps DialogResult.Yes to 1 and
 * anything else to 0. The buttons are painted rectangles rather than controls: mouse movement
 * tracks which one is hovered, and clicks set DialogResult, which closes the modal form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Zaldatix.Guncelleyici
{
    // Başlatıcı temasıyla çizilen kalıcı (modal) soru/bilgi penceresi. Enter = evet, Esc ya da kapatma = hayır.
    internal sealed class SoruPenceresi : Form
    {
        /// <summary>
        /// The message column is 480 − 2×28 = 424 px wide, both when measuring and when drawing.
        /// </summary>
        private const float Genislik = 480f, Kenar = 28f;
        private readonly string baslik, mesaj, evet, hayir;
        private readonly bool hata;
        private readonly float mesajYuksekligi;
        private RectangleF evetAlani, hayirAlani;
        /// <summary>
        /// 0 means no button is hovered.
        /// </summary>
        private int uzerinde; // 1 evet, 2 hayır

        private SoruPenceresi(string baslik, string mesaj, string evet, string hayir, bool hata)
        {
            this.baslik = baslik; this.mesaj = mesaj; this.evet = evet; this.hayir = hayir; this.hata = hata;
            Text = baslik;
            Icon = Tema.Simge();
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Tema.Zemin;
            DoubleBuffered = true;
            // The message is measured with the same font and width that OnPaint uses, so the drawn
            // text fits the height reserved for it.
            using (Graphics g = CreateGraphics())
            using (Font f = Tema.Metin(15f))
                mesajYuksekligi = Cizim.Olc(g, mesaj, f, Genislik - 2 * Kenar).Height;
            // The 150 px added to the message height covers the title area, the gap above the
            // message and the button row. Example: a 40 px message gives a 190 px client height.
            ClientSize = new Size((int)Genislik, (int)(mesajYuksekligi + 150f));
            // Buttons are 40 px tall and end 22 px above the bottom edge.
            float y = ClientSize.Height - 62f;
            // The no button's right edge sits 28 px from the form edge: X = 480 − 28 − 150 = 302.
            hayirAlani = new RectangleF(Genislik - Kenar - 150f, y, 150f, 40f);
            // The yes button sits 162 px to the left (X = 140), leaving a 12 px gap. With no yes
            // text it is an empty rectangle that no point can hit.
            evetAlani = evet != null ? new RectangleF(hayirAlani.X - 162f, y, 150f, 40f) : RectangleF.Empty;
        }

        // evet null ise yalnızca hayır düğmesi olur. Evet seçilirse 1, değilse 0.
        public static int Goster(IWin32Window sahip, string baslik, string mesaj, string evet, string hayir, bool hata)
        {
            // The text is logged on a single line, with CRLF replaced by spaces.
            Gunluk.Yaz("Pencere: " + baslik + " — " + mesaj.Replace("\r\n", " "));
            using (SoruPenceresi p = new SoruPenceresi(baslik, mesaj, evet, hayir, hata))
                return p.ShowDialog(sahip) == DialogResult.Yes ? 1 : 0;
        }

        protected override bool ProcessDialogKey(Keys k)
        {
            // When only one button exists, Enter selects it and gives No, so Goster returns 0.
            if (k == Keys.Enter) { DialogResult = evet != null ? DialogResult.Yes : DialogResult.No; return true; }
            if (k == Keys.Escape) { DialogResult = DialogResult.No; return true; }
            return base.ProcessDialogKey(k);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // The two rectangles do not overlap, so checking yes before no never hides a no hit.
            int yeni = evetAlani.Contains(e.Location) ? 1 : hayirAlani.Contains(e.Location) ? 2 : 0;
            // The form repaints only when the hover state actually changes, not on every mouse
            // move.
            if (yeni != uzerinde) { uzerinde = yeni; Invalidate(); }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (evetAlani.Contains(e.Location)) DialogResult = DialogResult.Yes;
            else if (hayirAlani.Contains(e.Location)) DialogResult = DialogResult.No;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            // The 0.5 px offset places the 1 px border on pixel centres so it is drawn sharp.
            Cizim.PanelCiz(g, new RectangleF(0.5f, 0.5f, ClientSize.Width - 1f, ClientSize.Height - 1f), 0f, Tema.Zemin, Tema.Kenar, 1f);
            // Error dialogs get a 5 px red strip on the left edge, and their title is drawn red
            // instead of gold.
            if (hata) Cizim.PanelCiz(g, new RectangleF(0f, 0f, 5f, ClientSize.Height), 0f, Tema.Kirmizi, Color.Empty, 0f);
            using (Font f = Tema.Baslik(22f))
                Cizim.Yaz(g, baslik, f, hata ? Tema.Kirmizi : Tema.Altin, new RectangleF(Kenar, 18f, Genislik - 2 * Kenar, 34f),
                    StringAlignment.Near, StringAlignment.Center, false);
            using (Font f = Tema.Metin(15f))
                Cizim.Yaz(g, mesaj, f, Tema.Yazi, new RectangleF(Kenar, 66f, Genislik - 2 * Kenar, mesajYuksekligi + 4f),
                    StringAlignment.Near, StringAlignment.Near, true);
            using (Font f = Tema.Kalin(16f))
            {
                // Yes is drawn as the gold main button and no as the framed secondary button. Both
                // show hover through uzerinde.
                if (evet != null) Cizim.AnaDugme(g, evetAlani, evet, f, true, uzerinde == 1, false, 1f);
                Cizim.IkinciDugme(g, hayirAlani, hayir, f, null, true, uzerinde == 2, false, 1f);
            }
        }
    }
}
