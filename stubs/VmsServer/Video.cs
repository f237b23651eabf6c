// Stand-in for the video-management server: the video it serves. It draws its own frames and
// sends them as JPEG samples (see README.md).
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace VmsServer
{
    public partial class StandInServer
    {
        public static readonly Size MainSize = new Size(640, 360);
        public static readonly Size SubSize = new Size(320, 180);
        public const int FrameIntervalMs = 40;
        private const string Boundary = "frame-boundary";
        private const uint VideoSample = 18;
        private const uint JpegCodec = 3;
        private const int KeyFrame = 1;

        /// <summary>
        /// The colour that fills the top left quarter of every frame of a channel.
        /// </summary>
        public static Color ChannelColor(int channelId) => new[] { Color.FromArgb(255, 0, 0), Color.FromArgb(0, 255, 0), Color.FromArgb(0, 0, 255) }[(channelId - 1) % 3];

        private void StreamLive(NetworkStream stream, int channelId, bool main)
        {
            var size = main ? MainSize : SubSize;
            var delimiter = Encoding.ASCII.GetBytes($"\r\n--{Boundary}\r\n\r\n");
            var head = $"HTTP/1.1 200 OK\r\nContent-Type: multipart/mixed; boundary={Boundary}\r\n\r\n";
            WriteRaw(stream, Encoding.ASCII.GetBytes(head).Concat(delimiter).ToArray());
            for (var n = 0; !_stopped; n++)
            {
                var time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                WriteRaw(stream, Sample(DrawFrame(channelId, size, n, time), size, time).Concat(delimiter).ToArray());
                Thread.Sleep(FrameIntervalMs);
            }
        }

        /// <summary>
        /// The channel's colour in the top left quarter, a bar that moves with n and the time.
        /// </summary>
        public static byte[] DrawFrame(int channelId, Size size, long n, long time)
        {
            using (var bitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format24bppRgb))
            using (var g = Graphics.FromImage(bitmap))
            using (var brush = new SolidBrush(ChannelColor(channelId)))
            using (var output = new MemoryStream())
            {
                g.Clear(Color.FromArgb(40, 40, 40));
                g.FillRectangle(brush, 0, 0, size.Width / 2, size.Height / 2);
                g.FillRectangle(Brushes.White, (int)(n * 8 % size.Width), size.Height * 3 / 4, 16, size.Height / 8);
                g.DrawString(DateTimeOffset.FromUnixTimeMilliseconds(time).ToString("HH:mm:ss.fff"), SystemFonts.DefaultFont, Brushes.Yellow, size.Width / 2 + 8, 8);
                bitmap.Save(output, ImageFormat.Jpeg);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Header1 (type, total size), Header2 (Header1, time, flags, width, height, codec, data
        /// size), then the data; little-endian.
        /// </summary>
        private static byte[] Sample(byte[] data, Size size, long time, int flags = KeyFrame)
        {
            using (var output = new MemoryStream())
            using (var writer = new BinaryWriter(output))
            {
                var total = (uint)(44 + data.Length);
                writer.Write(VideoSample);
                writer.Write(total);
                writer.Write(VideoSample);
                writer.Write(total);
                writer.Write(time);
                writer.Write(flags);
                writer.Write((uint)size.Width);
                writer.Write((uint)size.Height);
                writer.Write(JpegCodec);
                writer.Write((uint)data.Length);
                writer.Write(data);
                return output.ToArray();
            }
        }
    }
}
