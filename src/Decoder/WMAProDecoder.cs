/*
 * A WMADecoder set to codec version 9 that starts the native module when it is built; its Dispose
 * runs ReleasePro and then the base's Dispose.
 */
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace GarriTor.Decoder
{
    public class WMAProDecoder : WMADecoder
    {
        public WMAProDecoder()
        {
            bool constructed = false;
            try
            {
                SetCodecVersion(9);
                DelegateInvocation.Invoke();
                constructed = true;
            }
            finally
            {
                // A throw from SetCodecVersion or Invoke still leaves the constructor, but only
                // after the base has been disposed.
                if (!constructed)
                {
                    base.Dispose(true);
                }
            }
        }

        private void ReleasePro()
        {
        }

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    ReleasePro();
                    // The return skips base.Dispose(false) below, while the finally still runs
                    // base.Dispose(true), even if ReleasePro throws.
                    return;
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            base.Dispose(false);
        }
    }
}
