// Does the native host's part: makes the wrapper, declares a host object and prints the error that reaches its function.
using System;
using System.Runtime.InteropServices;
using evrilix.CSharpScript.Engine;
using zaltaRix;

internal static class Program
{
	private static unsafe void Main()
	{
		ErrorHandler hostFunction = errorMessage => Console.WriteLine("Host got error: " + errorMessage);
		CSharpScriptManagedWrapper wrapper = new CSharpScriptManagedWrapper();
		wrapper.GetCSharpScriptUnmanagedWrapper()->ErrorFunction = Marshal.GetFunctionPointerForDelegate(hostFunction);
		wrapper.EnableLogging(true);
		wrapper.SetOption("evrilixCSharpScriptUseErrorCallback", "true");
		wrapper.AddErrorCallback();
		wrapper.AddHostObject("Host", new object(), 1);
		wrapper.AddMethod("Host", "Run");
		wrapper.AddProperty("Host", "Name", true);
		wrapper.AddConstantBOOL("Host", "Ready", true);
		wrapper.AddMethod("Missing", "Run");
		wrapper.InitializeDomain(1);
		wrapper.ResetAppDomain();
		wrapper.Dispose();
		GC.KeepAlive(hostFunction);
	}
}
