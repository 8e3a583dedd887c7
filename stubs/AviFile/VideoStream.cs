// Stand-in for the AviFile library's VideoStream (a .NET wrapper around Windows' AVI file
// functions), written from its caller in Example04_TileMode. It stores each frame as a JPEG that
// System.Drawing encodes (Motion-JPEG) in the file's movi list; AviManager.Close writes the headers
// and the index from what it records here.
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace AviFile
{
    public class VideoStream
    {
        private readonly BinaryWriter _writer;

        internal readonly double FrameRate;
        internal readonly int Width;
        internal readonly int Height;
        internal readonly List<int> FrameSizes = new List<int>();

        internal VideoStream(BinaryWriter writer, double frameRate, int width, int height)
        {
            this._writer = writer;
            this.FrameRate = frameRate;
            this.Width = width;
            this.Height = height;
        }

        public void AddFrame(Bitmap frame)
        {
            using (var jpeg = new MemoryStream())
            {
                frame.Save(jpeg, ImageFormat.Jpeg);

                AviManager.WriteFourCC(this._writer, "00dc");
                this._writer.Write((int)jpeg.Length);
                jpeg.WriteTo(this._writer.BaseStream);

                // RIFF chunks start on even offsets.
                if (jpeg.Length % 2 == 1)
                {
                    this._writer.Write((byte)0);
                }

                this.FrameSizes.Add((int)jpeg.Length);
            }
        }
    }
}
