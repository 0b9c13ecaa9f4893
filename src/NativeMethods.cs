using System;
using System.Runtime.InteropServices;

/// <summary>
/// The calls into the native engine EquTranslator (libEquTranslator.so, built from EquTranslator.cpp).
/// </summary>
internal static unsafe class NativeMethods
{
    /// <summary>Allocates and constructs an engine.</summary>
    [DllImport("EquTranslator", CallingConvention = CallingConvention.Cdecl)]
    internal static extern EquTranslator* create();

    /// <summary>Runs the engine's destructor; its memory stays until delete.</summary>
    [DllImport("EquTranslator", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void destruct(EquTranslator* equ);

    /// <summary>Frees the engine's memory.</summary>
    [DllImport("EquTranslator", CallingConvention = CallingConvention.Cdecl, EntryPoint = "release")]
    internal static extern void delete(EquTranslator* equ);

    /// <summary>Hands the engine the DelErrorHandler it calls on a formula error.</summary>
    [DllImport("EquTranslator", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void setErrorHandler(EquTranslator* equ, IntPtr errorHandler);

    /// <summary>Registers a UserFunction under a name; the engine keeps the name pointer as given.</summary>
    [DllImport("EquTranslator", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void addUserFunction(EquTranslator* equ, char* name, IntPtr fnc);

    /// <summary>Evaluates a formula.</summary>
    [DllImport("EquTranslator", CallingConvention = CallingConvention.Cdecl)]
    internal static extern TELLERA.Math.Cx.TCALC calc(EquTranslator* equ, [MarshalAs(UnmanagedType.LPWStr)] string formula);
}
