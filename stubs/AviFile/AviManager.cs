// Stand-in for the AviFile library's AviManager (a .NET wrapper around Windows' AVI file
// functions), written from its caller in Example04_TileMode. It writes a RIFF AVI file with one
// Motion-JPEG video stream: the frames first, then, at Close, the idx1 index and the headers in
// front of them, with the frame count and sizes filled in.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;

namespace AviFile
{
    public class AviManager
    {
        // RIFF header (12 bytes) and hdrl list (200 bytes) with one stream come before the movi
        // list; its own header is 12 bytes more.
        private const int MoviListOffset = 212;

        private readonly BinaryWriter _writer;
        private VideoStream _stream;

        public AviManager(string fileName, bool open)
        {
            this._writer = new BinaryWriter(new FileStream(fileName, FileMode.Create));
            this._writer.Seek(MoviListOffset + 12, SeekOrigin.Begin);
        }

        public VideoStream AddVideoStream(bool isCompressed, double frameRate, Bitmap firstFrame)
        {
            this._stream = new VideoStream(this._writer, frameRate, firstFrame.Width, firstFrame.Height);
            this._stream.AddFrame(firstFrame);
            return this._stream;
        }

        public void Close()
        {
            var stream = this._stream;
            var frames = stream.FrameSizes.Count;
            var bufferSize = stream.FrameSizes.Max();
            var moviEnd = (int)this._writer.BaseStream.Position;

            // idx1: each frame a key frame, its offset counted from the "movi" code.
            WriteFourCC(this._writer, "idx1");
            this._writer.Write(16 * frames);
            var offset = 4;
            foreach (var size in stream.FrameSizes)
            {
                WriteFourCC(this._writer, "00dc");
                this._writer.Write(0x10);
                this._writer.Write(offset);
                this._writer.Write(size);
                offset += 8 + size + size % 2;
            }
            var fileEnd = (int)this._writer.BaseStream.Position;

            this._writer.Seek(0, SeekOrigin.Begin);
            WriteFourCC(this._writer, "RIFF");
            this._writer.Write(fileEnd - 8);
            WriteFourCC(this._writer, "AVI ");
            WriteFourCC(this._writer, "LIST");
            this._writer.Write(192);
            WriteFourCC(this._writer, "hdrl");

            // Main header.
            WriteFourCC(this._writer, "avih");
            this._writer.Write(56);
            this._writer.Write((int)Math.Round(1000000 / stream.FrameRate));
            this._writer.Write((int)(bufferSize * stream.FrameRate));
            this._writer.Write(0);
            this._writer.Write(0x10); // has an index
            this._writer.Write(frames);
            this._writer.Write(0);
            this._writer.Write(1); // streams
            this._writer.Write(bufferSize);
            this._writer.Write(stream.Width);
            this._writer.Write(stream.Height);
            this._writer.Write(new byte[16]);

            // Stream header and format (a BITMAPINFOHEADER).
            WriteFourCC(this._writer, "LIST");
            this._writer.Write(116);
            WriteFourCC(this._writer, "strl");
            WriteFourCC(this._writer, "strh");
            this._writer.Write(56);
            WriteFourCC(this._writer, "vids");
            WriteFourCC(this._writer, "MJPG");
            this._writer.Write(new byte[12]); // flags, priority, language, initial frames
            this._writer.Write(1000); // scale
            this._writer.Write((int)Math.Round(stream.FrameRate * 1000)); // rate
            this._writer.Write(0); // start
            this._writer.Write(frames); // length
            this._writer.Write(bufferSize);
            this._writer.Write(-1); // default quality
            this._writer.Write(0); // sample size
            this._writer.Write((short)0);
            this._writer.Write((short)0);
            this._writer.Write((short)stream.Width);
            this._writer.Write((short)stream.Height);
            WriteFourCC(this._writer, "strf");
            this._writer.Write(40);
            this._writer.Write(40);
            this._writer.Write(stream.Width);
            this._writer.Write(stream.Height);
            this._writer.Write((short)1); // planes
            this._writer.Write((short)24); // bits per pixel
            WriteFourCC(this._writer, "MJPG");
            this._writer.Write(stream.Width * stream.Height * 3);
            this._writer.Write(new byte[16]);

            WriteFourCC(this._writer, "LIST");
            this._writer.Write(moviEnd - MoviListOffset - 8);
            WriteFourCC(this._writer, "movi");

            this._writer.Close();
        }

        internal static void WriteFourCC(BinaryWriter writer, string code)
        {
            writer.Write(Encoding.ASCII.GetBytes(code));
        }
    }
}
