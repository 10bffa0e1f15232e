/*
 * Configures and drives a native speech decoder. A caller picks a codec once with SetCodec, may
 * set Bitrate, MaximumInputDataLength and StreamType, then calls Init, which copies the mapped
 * codec type and bitrate into the native object and initializes it; Decode then turns input bytes
 * into a new buffer. Codec and bitrate stay in managed fields until Init, while the input limit,
 * stream type and codec-specific value are written to the native object at once. Disposal frees
 * the native object once and clears the pointer.
 */
using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using GarriTor.Helpers;

namespace GarriTor.Decoder
{
   /// <summary>
   /// Implementation of  speech decoder class
   /// </summary>
   public partial class SpeechDecoder : ISpeechDecoder
   {
      private unsafe global::Decoder.SpeechDecoder* decoder = null;
      private UInt32 bitrate;
      /// <summary>
      /// Native codec type chosen by SetCodec; stays at its default enum value if the requested
      /// codec has no mapping.
      /// </summary>
      private global::Decoder.SpeechDecoder.CodecTypes decoderCodec;
      private Codec sdCodec;
      private bool m_isDisposed = false;
      /// <summary>
      /// Limits SetCodec to one call and lets Init run only after SetCodec.
      /// </summary>
      private bool isCodecSet;
      public unsafe SpeechDecoder()
      {
         m_isDisposed = false;
         bitrate = 64000;
         sdCodec = Codec.DVI_IMA_ADPCM_8K_TUG;
         // The native object must exist before the StreamType setter below, which writes through
         // the pointer.
         decoder = global::Decoder.SpeechDecoder.New();

         StreamType = SpeechStreamType.RAW;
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
         global::Decoder.SpeechDecoder* localdecoder = this.decoder;
         if (localdecoder != null)
         {
            localdecoder->Dispose();
            global::Decoder.SpeechDecoder.Delete(localdecoder);
         }
         this.decoder = null;
      }

      public virtual unsafe void SetCodec(Codec codec, SpeechDecoderCodecSpecificValue codecSpecificValue)
      {
         // The value is written to the native object before SetCodec(codec) runs its once-only
         // check, so it is stored even when that check fails.
         this.decoder->speechDecoderCodecSpecificType = codecSpecificValue;
         this.SetCodec(codec);
      }
      public virtual void SetCodec(Codec codec)
      {
         Precondition.Evaluate(!isCodecSet, "The codec can only be set once.");
         // Stored before the mapping, so GetCodec reports the requested codec even when the switch
         // falls to default.
         sdCodec = codec;
         // Maps the public codec to a native codec type; for example Codec.G722_ITU selects
         // CodecTypes.G722 and Codec.PCMA selects CodecTypes.IMTV.
         switch (codec)
         {
            case Codec.DVI_IMA_ADPCM_EXT_IITU:
               decoderCodec = global::Decoder.SpeechDecoder.CodecTypes.DUMIX;
               break;
            case Codec.DVI_IMA_ADPCM_8K_TUG:
               decoderCodec = global::Decoder.SpeechDecoder.CodecTypes.DUMIX2;
               break;
            case Codec.AMR_WB_3GPP:
               decoderCodec = global::Decoder.SpeechDecoder.CodecTypes.AMR_WB;
               break;
            case Codec.G729_A_ITU:
               decoderCodec = global::Decoder.SpeechDecoder.CodecTypes.G729mem;
               break;
            case Codec.G729_ITU:
               decoderCodec = global::Decoder.SpeechDecoder.CodecTypes.G729_;
               break;
            case Codec.AMR_3GPP:
               decoderCodec = global::Decoder.SpeechDecoder.CodecTypes.AMR;
               break;
            case Codec.PCMA:
               decoderCodec = global::Decoder.SpeechDecoder.CodecTypes.IMTV;
               break;
            case Codec.PCMU:
               decoderCodec = global::Decoder.SpeechDecoder.CodecTypes.YAMAHA;
               break;
            case Codec.G726_32_16kHz_ITU:
               decoderCodec = global::Decoder.SpeechDecoder.CodecTypes.G726_32_16khz;
               break;
            case Codec.G726_32_8kHz_ITU:
               decoderCodec = global::Decoder.SpeechDecoder.CodecTypes.G726_32_8khz;
               break;
            case Codec.G726_32_8kHz_ITU_RTP:
               decoderCodec = global::Decoder.SpeechDecoder.CodecTypes.G726_32K_RTP;
               break;
            case Codec.DVI_IMA_ADPCM_ITU:
               decoderCodec = global::Decoder.SpeechDecoder.CodecTypes.DVI;
               break;
            case Codec.G722_ITU:
               decoderCodec = global::Decoder.SpeechDecoder.CodecTypes.G722;
               break;
            case Codec.G711_64_Wideband_ITU:
               decoderCodec = global::Decoder.SpeechDecoder.CodecTypes.G711_64_Wideband;
               break;
            case Codec.PCM_Float:
               decoderCodec = global::Decoder.SpeechDecoder.CodecTypes.PCM_Float;
               break;

            default:
               //Codec Set is not supported!
               break;
         }
         // Marked set even for an unsupported codec, so Init does not throw but returns false.
         isCodecSet = true;
      }
      public virtual Codec GetCodec()
      {
         return sdCodec;
      }
      /// <summary>
      /// Kept as UInt32 and sent to the native decoder only in Init, so a change after Init has no
      /// effect until Init runs again. In the default unchecked context a negative value wraps,
      /// e.g. -1 becomes 4294967295, and the getter casts it back to -1.
      /// </summary>
      public virtual int Bitrate
      {
         get 
         { 
            return (int)bitrate; 
         }
         set 
         { 
            bitrate = (UInt32)value; 
         }
      }
      public virtual unsafe int MaximumInputDataLength
      {
         get
         {
            // Reads and writes the native input buffer limit directly, so unlike Bitrate it
            // applies without Init.
            return (int)this.decoder->speechDecoderInBufferMaxLen;
         }
         set
         {
            this.decoder->speechDecoderInBufferMaxLen = (UInt32)value;
         }
      }
      /// <summary>
      /// Requires a prior SetCodec; the two field assignments must precede the native Init call,
      /// whose result is returned.
      /// </summary>
      public virtual unsafe bool Init()
      {
         Precondition.Evaluate(isCodecSet == true, "The codec was not set on the speech decoder.");
         decoder->speechDecodercodecType = decoderCodec;
         decoder->bitrate = bitrate;

         return decoder->Init();
      }
      /// <summary>
      /// Passes the buffer's array, offset and count to the array overload and wraps a non-null
      /// result in a new OffsetBuffer; a null result is returned as null.
      /// </summary>
      public virtual OffsetBuffer<byte> Decode(OffsetBuffer<byte> buffer)
      {
         byte[] out_buf;

         out_buf = Decode(buffer.Array, buffer.Offset, buffer.Count);
         if (out_buf != null)
         {
            return new OffsetBuffer<byte>(out_buf);
         }
         return null;
      }
      public virtual unsafe SpeechStreamType StreamType
      {
         get { return this.decoder->speechDecoderStreamType; }
         set { this.decoder->speechDecoderStreamType = value; }
      }
      [HandleProcessCorruptedStateExceptions]
      protected virtual void Dispose(bool disposing)
      {
         // Only this branch records m_isDisposed; the other relies on Dispose__Private clearing
         // the pointer to avoid a second native free.
         if (disposing)
         {
            this.Destroy();
         }
         else
         {
            this.Dispose__Private();
         }
      }
      public void Dispose()
      {
         Dispose(true);
         GC.SuppressFinalize(this);
      }
   }
}
