/*
 * Wraps a native formula engine that evaluates formula strings to complex results held as a real
 * and an imaginary part. Translator creates the engine and registers a static callback that turns
 * every engine error into a TranslatorException. It lets callers add named managed functions and
 * runs Calc through NativeMethods. Each delegate the engine calls is held by a GCHandle, and each
 * function name is copied to unmanaged memory; these stay in fields until ReleaseNativeResources
 * frees them through Dispose or the finalizer. ModuleUninitializer keeps a stack of handlers that
 * run under a lock when the application domain unloads or the process exits, and the remaining
 * structs are opaque fixed-size blocks.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.InteropServices;
using System.Security;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Threading;

namespace TELLERA.Math.Cx
{
    /// <summary>
    /// Carries the engine's error code and position text alongside the message; GetErrorMessage
    /// builds one from exactly the three values the engine passes to its callback.
    /// </summary>
    public class TranslatorException : Exception
    {
        /// <summary>
        /// Copied unchanged from the errCode argument of the error callback.
        /// </summary>
        public int m_errCode;

        /// <summary>
        /// Position text as received by the callback, readable through GetErrorPosition after
        /// catching the exception from Calc.
        /// </summary>
        public string m_errPosition;

        public TranslatorException(int errCode, string message, string errPosition) : base(message)
        {
            m_errCode = errCode;
            m_errPosition = errPosition;
        }

        public int GetErrorCode()
        {
            return m_errCode;
        }

        public string GetErrorPosition()
        {
            return m_errPosition;
        }
    }

    /// <summary>
    /// Complex value returned by Calc and passed to and from user functions, with real and imag as
    /// the two parts; the fields are passed by value across the native boundary, so their order and
    /// types must not change.
    /// </summary>
    [UnsafeValueType]
    public struct TCALC
    {
        public double real;

        public double imag;
    }

    /// <summary>
    /// Signature the engine uses to report errors: the strings arrive as UTF-16 pointers marshaled
    /// into managed strings, and the Cdecl convention must match how the engine makes the call.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void DelErrorHandler([MarshalAs(UnmanagedType.I4)] int errCode, [MarshalAs(UnmanagedType.LPWStr)] string message, [MarshalAs(UnmanagedType.LPWStr)] string errPosition);

    /// <summary>
    /// Signature required of functions given to AddUserFunction: one complex argument in, one
    /// complex result out, called with the Cdecl convention.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate TCALC UserFunction(TCALC arg);

    /// <summary>
    /// Per-function record kept in m_DicUserFuncPointers, pairing the unmanaged name buffer with
    /// the handle that keeps the delegate reachable, so that both are released together.
    /// </summary>
    internal class HandlesRef
    {
        public unsafe char* fncName;

        public GCHandle fncHandle;
    }

    public class Translator : IDisposable
    {
        /// <summary>
        /// Engine pointer from NativeMethods.create; ReleaseNativeResources sets it to null, which
        /// is how a later release knows the engine is already gone.
        /// </summary>
        private unsafe EquTranslator* m_Equ;

        /// <summary>
        /// Keeps the error delegate reachable; without it the garbage collector could reclaim the
        /// delegate while the engine still holds its function pointer.
        /// </summary>
        private GCHandle m_hErrFun;

        /// <summary>
        /// Keyed by function name, so each name can be registered once per translator.
        /// </summary>
        private Dictionary<string, HandlesRef> m_DicUserFuncPointers;

        /// <summary>
        /// Creates the native engine and hands it GetErrorMessage as its error callback; m_hErrFun
        /// keeps that delegate alive for as long as the engine may call it.
        /// </summary>
        public unsafe Translator()
        {
            m_DicUserFuncPointers = new Dictionary<string, HandlesRef>();
            m_Equ = NativeMethods.create();
            // GetErrorMessage is static, so this delegate holds no reference back to the
            // translator instance.
            DelErrorHandler errFun = new DelErrorHandler(GetErrorMessage);
            m_hErrFun = GCHandle.Alloc(errFun);
            NativeMethods.setErrorHandler(m_Equ, Marshal.GetFunctionPointerForDelegate(errFun));
        }

        /// <summary>
        /// Runs only when Dispose was never called, because Dispose suppresses finalization.
        /// </summary>
        ~Translator()
        {
            Dispose(false);
        }

        /// <summary>
        /// Registers fnc under name, so that formulas can call it as name(expression). The name
        /// buffer and the delegate handle stay with the translator until ReleaseNativeResources.
        /// </summary>
        public unsafe void AddUserFunction(string name, UserFunction fnc)
        {
            HandlesRef handles = new HandlesRef();
            // The entry is added before anything is allocated, so a duplicate or null name throws
            // from Dictionary.Add with nothing yet handed to the engine.
            m_DicUserFuncPointers.Add(name, handles);
            handles.fncHandle = GCHandle.Alloc(fnc);
            // The unmanaged copy stays until ReleaseNativeResources frees it, so the pointer
            // passed to the engine remains valid for the translator's lifetime.
            handles.fncName = (char*)Marshal.StringToHGlobalUni(name);
            NativeMethods.addUserFunction(m_Equ, handles.fncName, Marshal.GetFunctionPointerForDelegate(fnc));
        }

        /// <summary>
        /// Evaluates formula; a formula error is thrown as TranslatorException by GetErrorMessage.
        /// </summary>
        public unsafe TCALC Calc(string formula)
        {
            // Call only before Dispose, since the release sets m_Equ to null and this passes m_Equ
            // straight to the engine.
            return NativeMethods.calc(m_Equ, formula);
        }

        /// <summary>
        /// Target of Dispose(true); it and the finalizer path both end in ReleaseNativeResources.
        /// </summary>
        private void Destroy()
        {
            ReleaseNativeResources();
        }

        /// <summary>
        /// Each step checks its own state first (IsAllocated, null, Count), so a second call after
        /// a full release skips every block.
        /// </summary>
        private unsafe void ReleaseNativeResources()
        {
            if (m_hErrFun.IsAllocated)
            {
                m_hErrFun.Free();
            }
            if (m_Equ != null)
            {
                // The engine is handed to NativeMethods.destruct before NativeMethods.delete frees
                // it, and the pointer is set to null afterwards so a repeated release skips this block.
                NativeMethods.destruct(m_Equ);
                NativeMethods.delete(m_Equ);
                m_Equ = null;
            }
            // Clear after the loop leaves the dictionary empty, so a repeated release does not
            // free the same buffers twice.
            if (m_DicUserFuncPointers.Count > 0)
            {
                foreach (KeyValuePair<string, HandlesRef> entry in m_DicUserFuncPointers)
                {
                    HandlesRef handles = entry.Value;
                    // An entry can be half-filled: if GCHandle.Alloc threw after the Add, the
                    // handle is unallocated and fncName is still null, and both checks skip it.
                    if (handles.fncHandle.IsAllocated)
                    {
                        handles.fncHandle.Free();
                    }
                    if (handles.fncName != null)
                    {
                        Marshal.FreeHGlobal(new IntPtr(handles.fncName));
                    }
                }
                m_DicUserFuncPointers.Clear();
            }
        }

        /// <summary>
        /// Never returns normally; whatever the engine reports is thrown, which is how formula
        /// errors leave Calc.
        /// </summary>
        private static void GetErrorMessage([MarshalAs(UnmanagedType.I4)] int errCode, [MarshalAs(UnmanagedType.LPWStr)] string message, [MarshalAs(UnmanagedType.LPWStr)] string errPosition)
        {
            throw new TranslatorException(errCode, message, errPosition);
        }

        /// <summary>
        /// Both branches perform the same release, so disposing and finalizing free identical
        /// resources.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Destroy();
            }
            else
            {
                ReleaseNativeResources();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Suppressed only after the release has run, so the finalizer cannot free the
            // resources a second time.
            GC.SuppressFinalize(this);
        }

    }
}
namespace CrtImplementationDetails
{
    /// <summary>
    /// Singleton stack of unload handlers; the static constructor creates the one instance, and
    /// handlers are pushed by AddHandler and invoked by SingletonDomainUnload.
    /// </summary>
    internal class ModuleUninitializer : Stack
    {
        /// <summary>
        /// Shared by AddHandler and SingletonDomainUnload, so no handler is pushed while the stack
        /// is being walked.
        /// </summary>
        private static object @lock;

        internal static ModuleUninitializer _ModuleUninitializer;

        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool lockTaken = false;
            // Marks the following try/finally as a constrained execution region, so the finally
            // that releases the lock is prepared in advance.
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                Monitor.Enter(@lock, ref lockTaken);
                // Prepares the handler ahead of time, so running it during unload does not first
                // require compiling it.
                RuntimeHelpers.PrepareDelegate(handler);
                // Enumerating a Stack yields the newest item first: pushing A and then B makes B
                // run before A at unload.
                Push(handler);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }

        [SecurityCritical]
        static ModuleUninitializer()
        {
            // The lock object is created before the instance, because the instance's handler takes
            // this lock.
            @lock = new object();
            _ModuleUninitializer = new ModuleUninitializer();
        }

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            EventHandler unloadHandler = new EventHandler(SingletonDomainUnload);
            // One handler serves both events, and the stack is not emptied after a run, so each
            // event that fires invokes every pushed handler.
            AppDomain.CurrentDomain.DomainUnload += unloadHandler;
            AppDomain.CurrentDomain.ProcessExit += unloadHandler;
        }

        [SecurityCritical]
        [PrePrepareMethod]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                Monitor.Enter(@lock, ref lockTaken);
                // Handlers run in the caller's thread while the lock is held, so a handler that
                // calls AddHandler from another thread would wait until this loop ends.
                foreach (EventHandler handler in this)
                {
                    handler(source, arguments);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }
    }

}
/// <summary>
/// Opaque native storage: Size fixes the byte length and the single field only gives the struct its
/// alignment; managed code never reads the contents. The structs that follow use the same pattern.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 41)]
[NativeCppClass]
internal struct NativeBlock41
{
    private long storage;
}

[StructLayout(LayoutKind.Sequential, Size = 49)]
[NativeCppClass]
internal struct NativeBlock49
{
    private long storage;
}

[StructLayout(LayoutKind.Sequential, Size = 50)]
[NativeCppClass]
internal struct NativeBlock50
{
    private long storage;
}

[StructLayout(LayoutKind.Sequential, Size = 51)]
[NativeCppClass]
internal struct NativeBlock51
{
    private long storage;
}

[StructLayout(LayoutKind.Sequential, Size = 20)]
[NativeCppClass]
internal struct NativeBlock20
{
    private int storage;
}

[StructLayout(LayoutKind.Sequential, Size = 28)]
[NativeCppClass]
internal struct NativeBlock28
{
    private int storage;
}

[StructLayout(LayoutKind.Sequential, Size = 12)]
[NativeCppClass]
internal struct NativeBlock12
{
    private int storage;
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
internal struct ArgName
{
    private long storage;
}

[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
internal struct EquElement
{
    private long storage;
}

/// <summary>
/// Block of the engine object that m_Equ points to; managed code only passes its address to
/// NativeMethods.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 184)]
[NativeCppClass]
internal struct EquTranslator
{
    private long storage;
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct NativeBlock24A
{
    private long storage;
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct NativeBlock24B
{
    private long storage;
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct NativeBlock24C
{
    private long storage;
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct NativeBlock24D
{
    private long storage;
}

[StructLayout(LayoutKind.Sequential, Size = 80)]
[NativeCppClass]
internal struct FuncElement
{
    private long storage;
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
[NativeCppClass]
internal struct HWND__
{
    private int storage;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct ICLRRuntimeHost
{
    private long storage;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct ICorRuntimeHost
{
    private long storage;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct IUnknown
{
    private long storage;
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
internal struct NativeDoubleBlock16
{
    private double storage;
}

[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
internal struct NativeBlock32A
{
    private long storage;
}

[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
internal struct NativeBlock32B
{
    private long storage;
}

/// <summary>
/// Same opaque pattern with explicit layout; the field sits at offset 0 and the remaining bytes up
/// to Size are untyped.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 16)]
[NativeCppClass]
internal struct _Dconst
{
    [FieldOffset(0)]
    private long storage;
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
internal struct _EXCEPTION_POINTERS
{
    private long storage;
}

/// <summary>
/// Sixteen bytes of opaque storage, sized by the attribute rather than by the int field.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
[UnsafeValueType]
internal struct _GUID
{
    private int storage;
}

[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
internal struct _RTL_CRITICAL_SECTION
{
    private long storage;
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
[UnsafeValueType]
[NativeCppClass]
internal struct __s_GUID
{
    private int storage;
}

[StructLayout(LayoutKind.Sequential, Size = 36)]
[NativeCppClass]
internal struct _s__RTTIBaseClassDescriptor2
{
    private int storage;
}

[StructLayout(LayoutKind.Sequential, Size = 20)]
[NativeCppClass]
internal struct _s__RTTIClassHierarchyDescriptor
{
    private int storage;
}

[StructLayout(LayoutKind.Sequential, Size = 36)]
[NativeCppClass]
internal struct _s__RTTICompleteObjectLocator2
{
    private int storage;
}

[StructLayout(LayoutKind.Sequential, Size = 28)]
[NativeCppClass]
internal struct _s__ThrowInfo
{
    private int storage;
}

namespace CrtImplementationDetails
{
    /// <summary>
    /// Placed in the same namespace as ModuleUninitializer and follows the same opaque fixed-size
    /// pattern.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct LanguageSupport
    {
        private long storage;
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct NativeBlock8
{
    private long storage;
}

namespace ATL
{
    /// <summary>
    /// Opaque blocks in the ATL namespace; only their byte sizes are defined here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 72)]
    [NativeCppClass]
    internal struct CAtlComModule
    {
        private long storage;
    }

    [StructLayout(LayoutKind.Sequential, Size = 16)]
    [NativeCppClass]
    internal struct _ATL_OBJMAP_CACHE
    {
        private long storage;
    }

    [StructLayout(LayoutKind.Sequential, Size = 64)]
    [NativeCppClass]
    internal struct _ATL_OBJMAP_ENTRY110
    {
        private long storage;
    }
}
namespace std
{
    /// <summary>
    /// Opaque blocks in the std namespace with fixed sizes; no members are exposed to managed code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct _Iostream_error_category
    {
        private long storage;
    }

    [StructLayout(LayoutKind.Sequential, Size = 32)]
    [NativeCppClass]
    internal struct NativeBlock32C
    {
        private long storage;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct error_category
    {
        private long storage;
    }

    [StructLayout(LayoutKind.Sequential, Size = 16)]
    [NativeCppClass]
    internal struct error_code
    {
        private long storage;
    }

    [StructLayout(LayoutKind.Sequential, Size = 16)]
    [NativeCppClass]
    internal struct error_condition
    {
        private long storage;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct locale
    {
        private long storage;

        /// <summary>
        /// Nested opaque block inside locale, eight bytes like its enclosing struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        public struct id
        {
            private long storage;
        }
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct _Generic_error_category
    {
        private long storage;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct _System_error_category
    {
        private long storage;
    }
}
