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
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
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

    // A check box face: a box, filled when checked (faded while the mouse is over it).
    static Bitmap Check(Color fill)
    {
        Bitmap check = Art(16, 16, false, "");
        using (Graphics g = Graphics.FromImage(check))
        using (var brush = new SolidBrush(fill))
        {
            g.FillRectangle(brush, 3, 3, 10, 10);
        }
        return check;
    }

    // An image list's stream, as the designer reads it. Mono's ImageListStreamer writes only the
    // `images` and `image_size` it sets when read back, so a new one gets them here; and Mono reads
    // back the 1-bit mask it writes shifted by some rows (those faces come out transparent), so the
    // stream is written without the mask: the faces are opaque.
    static byte[] Strip(int width, int height, params Bitmap[] faces)
    {
        var list = new ImageList { ImageSize = new Size(width, height), ColorDepth = ColorDepth.Depth24Bit };
        list.Images.AddRange(faces);
        ImageListStreamer stream = list.ImageStream;
        var flags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        typeof(ImageListStreamer).GetField("images", flags).SetValue(stream, faces);
        typeof(ImageListStreamer).GetField("image_size", flags).SetValue(stream, new Size(width, height));
        var written = new SerializationInfo(typeof(ImageListStreamer), new FormatterConverter());
        ((ISerializable)stream).GetObjectData(written, new StreamingContext());
        // "MSFt", then run-length coded: a 28-byte header, the faces' bitmap file, the mask's.
        var data = (byte[])written.GetValue("Data", typeof(byte[]));
        var decoded = ((MemoryStream)typeof(ImageListStreamer).GetMethod("GetDecodedStream", flags).Invoke(null, new object[] { data, 4, data.Length - 4 })).ToArray();
        var unmasked = new MemoryStream();
        unmasked.Write(data, 0, 4);
        unmasked.Write(decoded, 0, 28 + BitConverter.ToInt32(decoded, 28 + 2));
        var coded = (MemoryStream)typeof(ImageListStreamer).GetMethod("GetRLEStream", flags).Invoke(null, new object[] { unmasked, 4 });
        var selector = new SurrogateSelector();
        selector.AddSurrogate(typeof(ImageListStreamer), new StreamingContext(StreamingContextStates.All), new StreamData { Data = coded.ToArray() });
        var serialized = new MemoryStream();
        new BinaryFormatter { SurrogateSelector = selector }.Serialize(serialized, stream);
        return serialized.ToArray();
    }

    class StreamData : ISerializationSurrogate
    {
        public byte[] Data;

        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Data", Data);
        }

        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            throw new NotSupportedException();
        }
    }

    static void AddStrip(ResourceWriter writer, string name, int width, int height, params Bitmap[] faces)
    {
        writer.AddResourceData(name, typeof(ImageListStreamer).AssemblyQualifiedName, Strip(width, height, faces));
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
            AddStrip(main, "IML1.ImageStream", 85, 30, Art(85, 30, false, "Hide"), Art(85, 30, true, "Hide"), Art(85, 30, false, "Exit"), Art(85, 30, true, "Exit"),
                Art(85, 30, false, "-              +"), Art(85, 30, true, "               +"), Art(85, 30, true, "-               "));
            AddStrip(main, "imlChecks.ImageStream", 16, 16, Check(Color.White), Check(Color.RoyalBlue), Check(Color.LightSteelBlue));
            AddStrip(main, "imlSmallBtns.ImageStream", 30, 18, Art(30, 18, false, "..."), Art(30, 18, true, "..."));
            AddStrip(main, "imlLargeBtns.ImageStream", 171, 24, Art(171, 24, false, "Save To USB"), Art(171, 24, true, "Save To USB"),
                Art(171, 24, false, "Clear From USB"), Art(171, 24, true, "Clear From USB"), Art(171, 24, false, "More Options"), Art(171, 24, true, "More Options"),
                Art(171, 24, false, "Wizard"), Art(171, 24, true, "Wizard"));
            AddStrip(main, "imlMedBtns.ImageStream", 68, 24, Art(68, 24, false, "List"), Art(68, 24, true, "List"), Art(68, 24, false, "Path"), Art(68, 24, true, "Path"));
            AddStrip(main, "imlSideBtns.ImageStream", 24, 20, Art(24, 20, false, "+"), Art(24, 20, true, "+"), Art(24, 20, false, "-"), Art(24, 20, true, "-"),
                Art(24, 20, false, "D"), Art(24, 20, true, "D"));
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
