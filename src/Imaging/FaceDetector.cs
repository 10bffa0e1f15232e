/*
 * Owns a native face-detection object created in the constructor and deleted through NativeModule
 * when the detector is disposed or finalized. Explicit Dispose deletes it once, guarded by
 * m_isDisposed, and suppresses the finalizer; the finalizer path calls DestructorImpl directly.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using GarriTor;

namespace GarriTor.Imaging
{
    public unsafe class FaceDetector : System.IDisposable
    {
        public FaceDetector()
        {
            m_isDisposed = false;
            // The native detector is created first and passed to CreateInternalFaceDetection, and
            // only the resulting wrapper pointer is kept.
            impl = NativeModule.CreateInternalFaceDetection(NativeModule.CreateFaceDetectionNative());
        }

        ~FaceDetector()
        {
            Dispose(false);
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposeImpl();
            }
            else
            {
                DestructorImpl();
            }
        }

        private void DisposeImpl()
        {
            if (!m_isDisposed)
            {
                DestructorImpl();
                m_isDisposed = true;
            }
        }

        private void DestructorImpl()
        {
            // Read into a local so the null check and the delete use the same pointer value.
            InternalFaceDetection* tmp = impl;
            if (tmp != null)
            {
                NativeModule.DeleteInternalFaceDetection(tmp);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private System.Boolean m_isDisposed;

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private InternalFaceDetection* impl;

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private GarriTor.FaceDetectorConfiguration configuration;
    }
}
