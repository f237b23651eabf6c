using HttpApiNetWrapper.EmbeddedHelpers;
using System;
using Vms.Common;

namespace Vms.Client
{
    /// <summary>
    /// Аргументы события, используемые для OnImageArrive, OnImmageArriveEvent, OnAudoArrive.
    /// </summary>
    public class MediaDataEventArgs : EventArgs
    {
        /// <summary>
        /// Ширина кадра.
        /// </summary>
        public int Width;

        /// <summary>
        /// Высота кадра.
        /// </summary>
        public int Height;

        /// <summary>
        /// Время кадра (UTC).
        /// </summary>
        public DateTime Time;

        /// <summary>
        /// Формат кадра.
        /// </summary>
        public Format Format;

        /// <summary>
        /// Доп. флаги, описывающие кадр.
        /// </summary>
        public int Flags;

        /// <summary>
        /// Размер кадра BufferPointer.
        /// </summary>
        public uint DataSize;

        /// <summary>
        /// Ссылка на кадр.
        /// </summary>
        public BufferPointer Data;

        /// <summary>
        /// Устаревший аргумент события.
        /// </summary>
        internal bool Expired = false;

        
        /// <summary>
        /// Аргумент события, содержащий текущие значения.
        /// </summary>
        internal MediaDataEventArgs(int width, int height, long time, Format format, int flags, BufferPointer data)
        {
            Width = width;
            Height = height;
            // Sample time is milliseconds since the Unix epoch, read as UTC: 1000 gives 1970-01-01
            // 00:00:01 UTC.
            Time = UnixTime.Epoch.AddMilliseconds(time);
            Format = format;
            Flags = flags;
            Data = data;
            // Size is taken from the buffer itself, so it always matches Data.
            DataSize = data.Size;
        }

        /// <summary>
        /// Аргумент события, используемый для создания MediaDataEventArgs в формате HttpApiNetMedia.
        /// </summary>
        internal MediaDataEventArgs(HttpApiNetMedia.VideoSampleConvertedEventArgs md)
            :this(md.Width, md.Height, md.Time, ConvertFFmpegFormat.Convert(md.Format), 0, md.Sample)
        {
        }

        /// <summary>
        /// Метод для копирования кадра в буфер.
        /// </summary>
        public uint CopyTo(byte[] dst, int dstoffset = 0)
        {
            // Args are marked expired once the handler returns, so the frame buffer may no longer
            // be valid; copying after that throws.
            if (Expired) throw new VmsClientException("Event data expired");
            // The whole frame must fit after the offset: a 1000-byte frame at offset 24 needs dst
            // to hold at least 1024 bytes.
            if (DataSize + dstoffset > dst.Length) 
                throw new VmsClientCriticalException("DataSize + dstoffset > dst.Length");
            System.Runtime.InteropServices.Marshal.Copy(Data.Pointer, dst, dstoffset, (int)DataSize);
            return DataSize;
        }
    }//ClassEnd

}//NamespaceEnd
