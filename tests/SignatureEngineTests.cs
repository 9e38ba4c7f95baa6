/*
 * Checks MakeTransparent on a 5×5 white scan with one dark grey pixel in the middle. The white
 * background must become fully transparent. The ink must stay opaque and get darker or, with a
 * colour chosen, take that colour and spread to its neighbours when thickened.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Xunit;

namespace PDFixer.Tests
{
    public class SignatureEngineTests
    {
        private static Bitmap Scan()
        {
            // Witte achtergrond met één donkere inktpixel in het midden.
            var bmp = new Bitmap(5, 5, PixelFormat.Format32bppArgb);
            for (int y = 0; y < 5; y++) for (int x = 0; x < 5; x++) bmp.SetPixel(x, y, Color.White);
            // A grey of 60 is dark enough to count as ink; all the white around it is background.
            bmp.SetPixel(2, 2, Color.FromArgb(255, 60, 60, 60));
            return bmp;
        }

        [Fact]
        public void MakeTransparent_AchtergrondWeg_InktDonkerder()
        {
            Bitmap uit = SignatureEngine.MakeTransparent(Scan(), SignatureSettings.Default);
            Assert.Equal(0, uit.GetPixel(0, 0).A);
            Color inkt = uit.GetPixel(2, 2);
            Assert.Equal(255, inkt.A);
            Assert.True(inkt.R < 60);   // inktcurve maakt grijs donkerder
        }

        [Fact]
        public void MakeTransparent_KleurEnVerdikking()
        {
            SignatureSettings s = SignatureSettings.Default;
            s.IsColorSelected = true;
            s.Color = Color.Blue;
            s.Thickness = 1;
            Bitmap uit = SignatureEngine.MakeTransparent(Scan(), s);
            Assert.Equal(Color.Blue.ToArgb(), uit.GetPixel(2, 2).ToArgb());
            // Thickness 1 also colours the diagonal neighbour (1,1), so growth reaches diagonals
            // as well.
            Assert.Equal(Color.Blue.ToArgb(), uit.GetPixel(1, 1).ToArgb());   // buurpixel verdikt
            // The corner (0,0) is two pixels from the ink and stays transparent.
            Assert.Equal(0, uit.GetPixel(0, 0).A);
        }
    }
}
