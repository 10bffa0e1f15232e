/*
 * Splits a Xiph-laced codec private block into three buffers. DissectDecoderData skips the leading
 * byte, reads two lengths with GetXiphLength, checks they fit in what remains, and gives the rest
 * to the third buffer; ReadXiphBuffer copies each part into a new MediaBuffer. The native decoder
 * is created in the constructor and freed once through disposal.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;

namespace GarriTor.Decoder
{
    /// <summary>
    /// Implementation of  Vorbis decoder class
    /// </summary>
    public class VorbisDecoder : AAudioDecoderBase, IDisposable
    {
        private AudioDecoderConfiguration configuration = null;
        /// <summary>
        /// Set together by a successful DissectDecoderData; a failed call returns before assigning
        /// and leaves earlier values in place.
        /// </summary>
        private MediaBuffer<byte> header = null;
        private MediaBuffer<byte> comm = null;
        private MediaBuffer<byte> codeBook = null;
        unsafe global::Decoder.VorbisDecoder* decoder = null;
        private bool m_isDisposed = false;

        public unsafe VorbisDecoder()
        {
            decoder = global::Decoder.VorbisDecoder.New();
            DelegateInvocation.Invoke();
        }
        private void Destroy()
        {
            if (!this.m_isDisposed)
            {
                this.Dispose__Private();
                this.m_isDisposed = true;
            }
        }
        private unsafe void Dispose__Private()
        {
            global::Decoder.VorbisDecoder* dec = decoder;
            if (dec != null)
            {
                dec->Dispose();
                global::Decoder.VorbisDecoder.Delete(dec);
            }
            decoder = null;
        }

        private bool DissectDecoderData(MediaBuffer<byte> inputBuffer)
        {

            // The stream covers only the slice, so Position 0 is Buffer.Offset and Length equals
            // Buffer.Count.
            MemoryStream stream = new MemoryStream(inputBuffer.Buffer.Array,
                                                          inputBuffer.Buffer.Offset,
                                                          inputBuffer.Buffer.Count);



            //header[0] is '2' for first packet. Skip it.
            if (stream.ReadByte() < 0)
            {
                stream.Close();
                return false;
            }

            int headerLen, commLen, codeBookLen;

            headerLen = GetXiphLength(stream);
            commLen = GetXiphLength(stream);

            // Lengths are added as long so two large values cannot overflow int before the
            // comparison. Example: with 400 bytes left, header 30 and comment 100 pass and the
            // codebook gets 270.
            long remaining = stream.Length - stream.Position;
            if (headerLen < 0 || commLen < 0 || (long)headerLen + commLen > remaining)
            {
                stream.Close();
                return false;
            }
            codeBookLen = (int)(remaining - headerLen - commLen);

            header = ReadXiphBuffer(stream, headerLen);
            comm = ReadXiphBuffer(stream, commLen);
            codeBook = ReadXiphBuffer(stream, codeBookLen);

            stream.Close();

            return true;
        }

        /// <summary>
        /// Xiph lacing: each 255 byte adds 255 and continues, and the first byte below 255 ends the
        /// value, so bytes 255, 255, 10 give 520. Returns -1 at end of stream or once the running
        /// sum exceeds the stream length, which bounds the loop.
        /// </summary>
        private int GetXiphLength(MemoryStream stream)
        {
            int xiphUnit;
            int length = 0;

            xiphUnit = stream.ReadByte();
            if (xiphUnit == 255)
            {
                do
                {
                    length += xiphUnit;
                    if (length > stream.Length)
                    {
                        return -1;
                    }
                    xiphUnit = stream.ReadByte();

                } while (xiphUnit == 255);
            }
            if (xiphUnit < 0)
            {
                return -1;
            }
            return length + xiphUnit;

        }

        private MediaBuffer<byte> ReadXiphBuffer(MemoryStream stream, int length)
        {
            byte[] buffer = new byte[length];
            // The caller has already checked the lengths against the remaining bytes; Debug.Assert
            // checks the count only in debug builds.
            bool readStatus = length == stream.Read(buffer, 0, length);

            Debug.Assert(readStatus);  //read should go fine              
            return new MediaBuffer<byte>(buffer);

        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Destroy();
            }
            else
            {
                Dispose__Private();
            }
        }
        public override sealed void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
