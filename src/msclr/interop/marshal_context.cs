/*
 * Two holders that release resources for interop code. marshal_context keeps a list of objects
 * and, when disposed, disposes the ones that implement IDisposable. te owns one native sbyte
 * pointer, which it passes to Module1.te_free on dispose and then sets to null. Both use the
 * Dispose(bool) pattern: the public Dispose calls the virtual overload with true and then
 * suppresses finalization.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace msclr
{
    namespace interop
    {
        class context_node_base
        {
            /// <summary>
            /// A static flag, set to true and shared by every instance and by the subclass te.
            /// </summary>
            public static bool _Needs_Context = true;
        }


        class marshal_context : IDisposable
        {
            /// <summary>
            /// The field is readonly, so the list itself is never replaced, but its contents can
            /// change. Being internal, it can be filled from anywhere in the assembly.
            /// </summary>
            internal readonly LinkedList<Object> _clean_up_list = new LinkedList<Object>();

            public marshal_context()
            {

            }

            private void Cleanup()
            {
                // Every listed entry that implements IDisposable is disposed in list order, and
                // the others are skipped.
                LinkedList<Object>.Enumerator i = _clean_up_list.GetEnumerator();

                while (i.MoveNext())
                {
                    IDisposable d = i.Current as IDisposable;
                    if (d != null)
                    {
                        d.Dispose();
                    }
                }
            }

            protected virtual void Dispose([MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
            {
                // With disposing false nothing is released, so listed objects are disposed only
                // through the public Dispose.
                if (disposing)
                {
                    Cleanup();
                }
            }

            public void Dispose()
            {
                Dispose(true);
                System.GC.SuppressFinalize(this);
            }
        }

        class te : context_node_base, IDisposable
        {
            private unsafe sbyte* _ptr;

            private unsafe void Destroy()
            {
                Module1.te_free(this._ptr);
            }

            private unsafe void Cleanup()
            {
                Module1.te_free(this._ptr);
            }

            [HandleProcessCorruptedStateExceptions]
            protected virtual unsafe void Dispose([MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
            {
                if (disposing)
                {
                    // Both dispose paths release the same native pointer through te_free, once.
                    Module1.te_free(this._ptr);
                }
                else
                {
                    Cleanup();
                }
                // The pointer is cleared on both paths, after te_free, so the freed address no
                // longer stays in the object.
                this._ptr = null;
            }

            public void Dispose()
            {
                Dispose(true);
                System.GC.SuppressFinalize(this);
            }
        }
    }
}
