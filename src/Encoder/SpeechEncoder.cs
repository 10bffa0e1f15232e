namespace GarriTor.Encoder
{
    using GarriTor.Helpers;
    
    using System.Security.Cryptography;
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Runtime;
    using System.Runtime.ExceptionServices;
    using System.Runtime.InteropServices;
    
    /// <summary>
    /// Speech
    /// </summary>
    public unsafe class SpeechEncoder : ISpeechEncoder, IDisposable
    {
        /// <summary>
        /// Indicates whether compatibility mode is enabled.
        /// </summary>
        private bool compatibilityMode;
        
        /// <summary>
        /// The speech encoder instance.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private global::Encoder.SpeechEncoder* encoder;
        
        /// <summary>
        /// The internal speech encoder that wraps the encoder.
        /// </summary>
        private InternalSpeechEncoder* piml;
        
        /// <summary>
        /// The native codec type.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private global::Encoder.SpeechEncoder.CodecTypes encoderCodec;
        
        /// <summary>
        /// The GarriTor codec type.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private GarriTor.Codec sdCodec;
        
        /// <summary>
        /// Indicates whether this class has been disposed.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private bool m_isDisposed;

        /// <summary>
        /// Indicates whether the codec has been set.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private bool isCodecSet;

        /// <summary>
        /// Initializes a new instance of the speech encoder class.
        /// </summary>
        public SpeechEncoder()
        {
            // Reset the member variables.
            m_isDisposed = false;
            
            // The native encoder is created with the RTP stream type and compatibility mode on,
            // which limits InputSampleRate to 8000 or 16000.
            encoder = global::Encoder.SpeechEncoder.New();
            encoder->StreamType = SpeechStreamType.RTP;
            this.compatibilityMode = true;
            DelegateInvocation.Invoke();
        }

        /// <summary>
        /// Release unmanaged resources allocated by this class.
        /// </summary>
        ~SpeechEncoder()
        {
            Dispose(false);
        }

        /// <summary>
        /// Releases the resources once when this class is disposed.
        /// </summary>
        private void Cleanup()
        {
            if (!m_isDisposed)
            {
                Deinit();
                m_isDisposed = true;
            }
        }

        /// <summary>
        /// Deinitialize this class.
        /// </summary>
        private void Deinit()
        {
            // After this, encoder is set to null, so a second Deinit skips the native calls.
            if (encoder != null)
            {
                // The native encoder is deinitialized, then disposed, then deleted, in that order.
                encoder->Deinit();
                encoder->Dispose();
                Module1.delete(encoder);
            }

            encoder = null;
        }

        /// <summary>
        /// Initializes speech encoder instance.
        /// Call this method after setting the codec.
        /// </summary>
        /// <returns>Indicates whether the speech encoder was initialized.</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool Init()
        {
            // encoder init code has GIL/lock issues when multiple encoders are initializing at the same time.
            lock (SpeechCodecFactory.GetEncoderSync())
            {
                // SetCodec must come first; this throws when no codec has been chosen. It runs
                // inside the lock, so the lock is still released if it throws.
                Precondition.Evaluate(isCodecSet == true, "The codec was not set on the speech encoder.");
                // Native Init reads the codec and the input settings, so those properties must be
                // set before this call.
                return this.encoder->Init();
            }
        }

        /// <summary>
        /// Sets the codec used for speech encoding.
        /// </summary>
        /// <param name="codec">The codec.</param>
        public void SetCodec(GarriTor.Codec codec)
        {
            // The caller's enum value is kept even when it has no native mapping, so GetCodec
            // returns what was passed in.
            sdCodec = codec;

            // A codec with no case here sets encoderCodec to None, which the native Init refuses.
            switch (codec)
            {
                case GarriTor.Codec.ILBC13K3:
                    encoderCodec = global::Encoder.SpeechEncoder.CodecTypes.ILBC13K3;
                    break;
                case GarriTor.Codec.ILBC15K2:
                    encoderCodec = global::Encoder.SpeechEncoder.CodecTypes.ILBC15K2;
                    break;
                case GarriTor.Codec.G722:
                    encoderCodec = global::Encoder.SpeechEncoder.CodecTypes.G722;
                    break;
                case GarriTor.Codec.G726_16:
                    encoderCodec = global::Encoder.SpeechEncoder.CodecTypes.G726_16;
                    break;
                case GarriTor.Codec.G729A:
                    encoderCodec = global::Encoder.SpeechEncoder.CodecTypes.G729A;
                    break;
                case GarriTor.Codec.G729A_Annex_B:
                    encoderCodec = global::Encoder.SpeechEncoder.CodecTypes.G729A_Annex_B;
                    break;
                case GarriTor.Codec.G729D:
                    encoderCodec = global::Encoder.SpeechEncoder.CodecTypes.G729D;
                    break;
                case GarriTor.Codec.G729D_Annex_B:
                    encoderCodec = global::Encoder.SpeechEncoder.CodecTypes.G729D_Annex_B;
                    break;
                case GarriTor.Codec.G729E:
                    encoderCodec = global::Encoder.SpeechEncoder.CodecTypes.G729E;
                    break;
                case GarriTor.Codec.G729E_Annex_B:
                    encoderCodec = global::Encoder.SpeechEncoder.CodecTypes.G729E_Annex_B;
                    break;
                case GarriTor.Codec.GSM_EFR:
                    encoderCodec = global::Encoder.SpeechEncoder.CodecTypes.GSM_EFR;
                    break;
                case GarriTor.Codec.OPUS_NB:
                    encoderCodec = global::Encoder.SpeechEncoder.CodecTypes.OPUS_NB;
                    break;
                case GarriTor.Codec.OPUS_WB:
                    encoderCodec = global::Encoder.SpeechEncoder.CodecTypes.OPUS_WB;
                    break;
                case GarriTor.Codec.OPUS_SWB:
                    encoderCodec = global::Encoder.SpeechEncoder.CodecTypes.OPUS_SWB;
                    break;
                case GarriTor.Codec.SPEEX:
                    encoderCodec = global::Encoder.SpeechEncoder.CodecTypes.SPEEX;
                    break;
                default:
                    encoderCodec = global::Encoder.SpeechEncoder.CodecTypes.None;
                    break;
            }

            // isCodecSet becomes true even for an unmapped codec; Init then returns false.
            this.encoder->SetCodec(encoderCodec);
            isCodecSet = true;                       
        }
        
        /// <summary>
        /// Returns the codec used for speech encoding.
        /// </summary>
        /// <returns>The codec used for speech encoding.</returns>
        public virtual GarriTor.Codec GetCodec()
        {
            return sdCodec;
        }
        
        /// <summary>
        /// Gets or sets the input sample rate.
        /// </summary>
        /// <value>Input sample rate.</value>
        /// <exception cref="System.NotSupportedException">When CompatibilityMode = true and InputSampleRate is set to anything other than 8kHz or 16kHz.</exception>
        public virtual int InputSampleRate
        {
            get
            {
                return (int)this.encoder->InputSampleRate;
            }
            
            set
            {
                // Only 8000 and 16000 pass in compatibility mode; any other rate, for example
                // 44100, throws NotSupportedException.
                switch (value)
                {
                    case 8000:
                    case 16000:
                        break;

                    default:
                        if (this.compatibilityMode)
                        {
                            throw new System.NotSupportedException("InputSampleRate must be 8,000Hz for narrowband codecs and 16,000Hz for wideband codecs.");
                        }

                        // With compatibility mode off, any value is accepted and passed to the
                        // native encoder unchecked.
                        break;
                }

                // A negative int wraps when cast to UInt32; for example, -1 becomes 4294967295.
                this.encoder->InputSampleRate = (UInt32)value;
            }
        }
        
        /// <summary>
        /// Gets or sets the number of bits per each input samples.
        /// </summary>
        /// <value>Input bits per sample.</value>
        public int InputBitsPerSample
        {
            get
            {
                return (int)this.encoder->InputBits;
            }
            set
            {
                // The native field is unsigned, so a negative value wraps rather than failing.
                this.encoder->InputBits = (UInt32)value;
            }
        }
        
        /// <summary>
        /// Gets or sets the input channels.
        /// </summary>
        /// <value>Input channels.</value>
        public virtual int InputChannels
        {
            get
            {
                return (int)this.encoder->InputChannels;
            }
            set
            {
                this.encoder->InputChannels = (UInt32)value;
            }
        }
      
        /// <summary>
        /// Gets or sets the maximum input length.
        /// </summary>
        /// <value>Maximum input length.</value>
        public int MaximumInputDataLength
        {
            get
            {
                return (int)this.encoder->InputDataLength;
            }
            set
            {
                // Each value is passed to the native encoder without a range check.
                this.encoder->InputDataLength = (UInt32)value;
            }
        }

        /// <summary>
        /// Gets or sets the output bit rate.
        /// </summary>
        /// <value>Output bit rate.</value>
        public virtual int OutputBitrate
        {
            get
            {
                return (int)this.encoder->OutputBitrate;
            }
            set
            {
                this.encoder->OutputBitrate = (UInt32)value;
            }
        }

        /// <summary>
        /// Gets or sets the packet duration in milliseconds.
        /// </summary>
        /// <value>Packet duration.</value>
        public virtual int PacketDuration
        {
            get
            {
                return (int)this.encoder->PacketDuration;
            }
            set
            {
                // Duration is in milliseconds, for example 20 for a 20 ms packet.
                this.encoder->PacketDuration = (UInt32)value;
            }
        }

        /// <summary>
        /// Gets or sets the standard mime type associated with the codec.
        /// EX: 0-G.711 Mu-Law
        /// EX: 8-G.711 A-Law
        /// </summary>
        /// <value>Payload type.</value>
        public virtual int PayloadType
        {
            get
            {
                return (int)this.encoder->PayloadType;
            }
            set
            {
                this.encoder->PayloadType = (UInt32)value;
            }
        }
        
        /// <summary>
        /// Gets or sets the stream type.
        /// RTP - Includes RTP header
        /// NEXTGEN - RTP without header which is used most commonly for Next Gen.
        /// RAW - No sequence or timestamp etc...
        /// </summary>
        /// <value>Stream type.</value>
        public SpeechStreamType StreamType
        {
            get
            {
                return this.encoder->StreamType;
            }
            set
            {
                // The constructor sets RTP, so this overrides that default.
                this.encoder->StreamType = value;
            }
        }
        
        /// <summary>
        /// Gets or sets a value indicating whether CompatibilityMode.
        /// </summary>
        public bool CompatibilityMode
        {
            [return : MarshalAs(UnmanagedType.U1)]
            get
            {
                return compatibilityMode;
            }

            [param : MarshalAs(UnmanagedType.U1)]
            set
            {
                // Only InputSampleRate reads this flag, so turning it on later does not recheck a
                // rate that was already set.
                compatibilityMode = value;
            }
        }

        /// <summary>
        /// Performs application-specific tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        /// <param name="disposing">Indicates whether this class is being disposed.</param>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Explicit disposal goes through Cleanup; the finalizer calls Deinit directly, and
            // Deinit's null check keeps that safe.
            if (disposing)
            {
                Cleanup();
            }
            else
            {
                Deinit();
            }
        }

        /// <summary>
        /// Releases all resources used by this class.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
