// Stands in for the native C++ half of the mixed-mode assembly, which C# cannot hold.
using System;
using System.Runtime.InteropServices;
using evrilix.CSharpScript.Engine;

[StructLayout(LayoutKind.Sequential, Size = 24)]
public struct tagVARIANT
{
}

[StructLayout(LayoutKind.Sequential, Size = 96)]
public struct CSharpScriptUnmanagedWrapper
{
	// The host's error function, a native function pointer.
	public IntPtr ErrorFunction;
}

internal static class Module1
{
	public static unsafe void* @new(ulong size)
	{
		IntPtr memory = Marshal.AllocHGlobal((int)size);
		Marshal.Copy(new byte[size], 0, memory, (int)size);
		return (void*)memory;
	}

	public static unsafe void delete(void* memory, ulong size)
	{
		Marshal.FreeHGlobal((IntPtr)memory);
	}

	public static unsafe void agu(CSharpScriptUnmanagedWrapper* wrapper)
	{
		wrapper->ErrorFunction = IntPtr.Zero;
	}

	public static unsafe void ReportError(CSharpScriptUnmanagedWrapper* wrapper, string errorMessage)
	{
		if (wrapper != null && wrapper->ErrorFunction != IntPtr.Zero)
		{
			Marshal.GetDelegateForFunctionPointer<ErrorHandler>(wrapper->ErrorFunction)(errorMessage);
		}
	}
}
