// Makes FlashBack's placeholder art, in the sizes its designers imply: the resources they load
// (frmMain.resources, frmDetectDrive.resources) and the H_MOVE.CUR cursor (one folder up). White
// faces with the button's caption stand in for the art, which the project doesn't have (white keeps
// Mono's image-list streams small); a hovered face has a blue edge. Run in this folder with Mono's
// C# shell:
//   csharp -r:System.Windows.Forms -r:System.Drawing make-placeholders.csx
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;

static class Placeholders
{
    static Bitmap Art(int width, int height, bool hover, string caption)
    {
        var art = new Bitmap(width, height);
        using (Graphics g = Graphics.FromImage(art))
        using (var font = new Font("DejaVu Sans", height >= 24 ? 9f : 7f, FontStyle.Bold))
        using (var edge = new Pen(hover ? Color.RoyalBlue : Color.SlateGray, hover ? 2 : 1))
        {
            g.Clear(Color.White);
            g.DrawRectangle(edge, 0, 0, width - 1, height - 1);
            var centre = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            g.DrawString(caption, font, Brushes.Black, new RectangleF(0, 0, width, height), centre);
        }
        return art;
    }

    // Mono's ImageListStreamer writes only its `images` and `image_size`, which it sets when read
    // back; a new one gets them here.
    static ImageListStreamer Strip(int width, int height, params Bitmap[] faces)
    {
        var list = new ImageList { ImageSize = new Size(width, height), ColorDepth = ColorDepth.Depth24Bit };
        list.Images.AddRange(faces);
        ImageListStreamer stream = list.ImageStream;
        var flags = BindingFlags.NonPublic | BindingFlags.Instance;
        typeof(ImageListStreamer).GetField("images", flags).SetValue(stream, faces);
        typeof(ImageListStreamer).GetField("image_size", flags).SetValue(stream, new Size(width, height));
        return stream;
    }

    // An .ico (type 1, 32 bits a pixel) or .cur (type 2, 1 bit a pixel) file of one 32x32 image.
    static byte[] IconFile(short type, Bitmap art, short hotX, short hotY)
    {
        int bits = type == 1 ? 32 : 1, row = type == 1 ? 128 : 4;
        var image = new MemoryStream();
        var w = new BinaryWriter(image);
        w.Write(40); w.Write(32); w.Write(64); w.Write((short)1); w.Write((short)bits);
        w.Write(0); w.Write(0); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
        if (type == 2) { w.Write(0); w.Write(0x00FFFFFF); }
        var colour = new byte[32 * row];
        var mask = new byte[32 * 4];
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
            {
                Color c = art.GetPixel(x, 31 - y);
                if (type == 1) { colour[y * row + x * 4] = c.B; colour[y * row + x * 4 + 1] = c.G; colour[y * row + x * 4 + 2] = c.R; colour[y * row + x * 4 + 3] = c.A; }
                else if (c.A > 0 && c.R > 128) colour[y * row + x / 8] |= (byte)(0x80 >> (x % 8));
                if (c.A == 0) mask[y * 4 + x / 8] |= (byte)(0x80 >> (x % 8));
            }
        w.Write(colour); w.Write(mask);
        var file = new MemoryStream();
        var f = new BinaryWriter(file);
        f.Write((short)0); f.Write(type); f.Write((short)1);
        f.Write((byte)32); f.Write((byte)32); f.Write((byte)0); f.Write((byte)0); f.Write(hotX); f.Write(hotY);
        f.Write((int)image.Length); f.Write(22);
        f.Write(image.ToArray());
        return file.ToArray();
    }

    public static void Make()
    {
        var icon = new Icon(new MemoryStream(IconFile(1, Art(32, 32, true, "FB"), 0, 0)));

        // The move cursor: a black cross with a white edge, hot spot in the middle.
        var cross = new Bitmap(32, 32);
        using (Graphics g = Graphics.FromImage(cross))
        {
            g.Clear(Color.Transparent);
            g.FillRectangle(Brushes.White, 14, 3, 5, 27); g.FillRectangle(Brushes.White, 3, 14, 27, 5);
            g.FillRectangle(Brushes.Black, 15, 4, 3, 25); g.FillRectangle(Brushes.Black, 4, 15, 25, 3);
        }
        File.WriteAllBytes("../H_MOVE.CUR", IconFile(2, cross, 16, 16));

        // The window's skin: a grey face under a title strip (lblGrab).
        var skin = new Bitmap(518, 289);
        using (Graphics g = Graphics.FromImage(skin))
        using (var title = new Font("DejaVu Sans", 10f, FontStyle.Bold))
        {
            g.Clear(Color.Gainsboro);
            g.FillRectangle(Brushes.SteelBlue, 0, 0, 518, 27);
            g.DrawString("FLASH BACK", title, Brushes.White, 16, 5);
            g.DrawRectangle(Pens.SlateGray, 0, 0, 517, 288);
        }

        using (var main = new ResourceWriter("frmMain.resources"))
        {
            main.AddResource("IML1.ImageStream", Strip(85, 30, Art(85, 30, false, "Hide"), Art(85, 30, true, "Hide"), Art(85, 30, false, "Exit"), Art(85, 30, true, "Exit"),
                Art(85, 30, false, "-              +"), Art(85, 30, true, "               +"), Art(85, 30, true, "-               ")));
            main.AddResource("imlChecks.ImageStream", Strip(16, 16, Art(16, 16, false, ""), Art(16, 16, false, "X"), Art(16, 16, true, "X")));
            main.AddResource("imlSmallBtns.ImageStream", Strip(30, 18, Art(30, 18, false, "..."), Art(30, 18, true, "...")));
            main.AddResource("imlLargeBtns.ImageStream", Strip(171, 24, Art(171, 24, false, "Save To USB"), Art(171, 24, true, "Save To USB"),
                Art(171, 24, false, "Clear From USB"), Art(171, 24, true, "Clear From USB"), Art(171, 24, false, "More Options"), Art(171, 24, true, "More Options"),
                Art(171, 24, false, "Wizard"), Art(171, 24, true, "Wizard")));
            main.AddResource("imlMedBtns.ImageStream", Strip(68, 24, Art(68, 24, false, "List"), Art(68, 24, true, "List"), Art(68, 24, false, "Path"), Art(68, 24, true, "Path")));
            main.AddResource("imlSideBtns.ImageStream", Strip(24, 20, Art(24, 20, false, "+"), Art(24, 20, true, "+"), Art(24, 20, false, "-"), Art(24, 20, true, "-"),
                Art(24, 20, false, "D"), Art(24, 20, true, "D")));
            main.AddResource("SettingsToolStripMenuItem.Image", Art(16, 16, false, ""));
            main.AddResource("PictureBox1.Image", Art(439, 21, false, ""));
            main.AddResource("Panel1.BackgroundImage", Art(281, 85, false, ""));
            main.AddResource("$this.BackgroundImage", skin);
            main.AddResource("$this.Icon", icon);
        }
        using (var detect = new ResourceWriter("frmDetectDrive.resources"))
        {
            detect.AddResource("$this.Icon", icon);
        }
    }
}

Placeholders.Make();
