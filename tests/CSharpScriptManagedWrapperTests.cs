/*
 * Tests the wrapper's lifetime, domain handling, error routing and cache options through its
 * public calls. The domain and cache tests check logged or static results after the wrapper is
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using evrilix.CSharpScript.Engine;
using Xunit;
using zaltaRix;

public class CSharpScriptManagedWrapperTests
{
	[Fact]
	public unsafe void DisposeFreesTheNativeWrapperOnce()
	{
		CSharpScriptManagedWrapper wrapper = new CSharpScriptManagedWrapper();
		Assert.True(wrapper.GetCSharpScriptUnmanagedWrapper() != null);
		wrapper.Dispose();
		// A second Dispose must not fail, and afterwards the native pointer must read as null.
		wrapper.Dispose();
		Assert.True(wrapper.GetCSharpScriptUnmanagedWrapper() == null);
	}

	[Fact]
	public void DomainsAreCreatedKeptReusedAndUnloadedAndLoggedWhenEnabled()
	{
		StringWriter log = new StringWriter();
		TextWriterTraceListener listener = new TextWriterTraceListener(log);
		Trace.Listeners.Add(listener);
		using (CSharpScriptManagedWrapper wrapper = new CSharpScriptManagedWrapper())
		{
			wrapper.EnableLogging(false);
			wrapper.InitializeDomain(1);
			wrapper.ResetAppDomain();
			// With logging off, even a create and an unload leave nothing in the trace.
			Assert.Equal("", log.ToString());
			wrapper.EnableLogging(true);
			wrapper.InitializeDomain(1);
			wrapper.ResetAppDomain();
			// From here on, the log sequence expects resets to keep domains rather than unload
			// them.
			wrapper.SetOption("evrilixCSharpScriptKeepAppDomainsLoaded", "");
			wrapper.InitializeDomain(2);
			wrapper.ResetAppDomain();
			wrapper.InitializeDomain(2);
			// Aborting a reused kept domain unloads it, and nothing is logged for it again later.
			wrapper.AbortExecution();
			wrapper.InitializeDomain(3);
			wrapper.ResetAppDomain();
			wrapper.SetOption("evrilixCSharpScriptUnloadFinishedPersistentAppDomains", "");
		}
		Trace.Listeners.Remove(listener);
		// Split on line breaks gives one entry per log line, and the final empty entry follows the
		// last line break. Disposing the wrapper adds no line.
		Assert.Equal(new[] { "Created app domain CSharpScript1", "Unloaded app domain CSharpScript1", "Created app domain CSharpScript2", "Kept app domain CSharpScript2", "Reused app domain CSharpScript2", "Unloaded app domain CSharpScript2", "Created app domain CSharpScript3", "Kept app domain CSharpScript3", "Unloaded app domain CSharpScript3", "" }, log.ToString().Split('\n'));
	}

	[Fact]
	public unsafe void ErrorsReachTheHostFunctionOrThrow()
	{
		List<string> errors = new List<string>();
		ErrorHandler hostFunction = errors.Add;
		using (CSharpScriptManagedWrapper wrapper = new CSharpScriptManagedWrapper())
		{
			wrapper.GetCSharpScriptUnmanagedWrapper()->ErrorFunction = Marshal.GetFunctionPointerForDelegate(hostFunction);
			wrapper.AddErrorCallback();
			// With callbacks off, an unknown object must throw even though a host function is set.
			wrapper.SetOption("evrilixCSharpScriptUseErrorCallback", "false");
			wrapper.AddHostObject("host", new object(), 7);
			wrapper.AddMethod("host", "Run");
			wrapper.AddProperty("host", "Name", true);
			wrapper.AddConstantBOOL("host", "Ready", true);
			Assert.Throws<InvalidOperationException>(() => wrapper.AddMethod("missing", "Run"));
			// The test expects "TRUE", in upper case, to switch callbacks on.
			wrapper.SetOption("evrilixCSharpScriptUseErrorCallback", "TRUE");
			wrapper.AddProperty("missing", "Name", false);
		}
		// Only the second unknown lookup reaches the host function. The first one threw instead.
		Assert.Equal(new[] { "Unknown host object: missing" }, errors);
		// Keeps the delegate alive while native code holds its function pointer.
		GC.KeepAlive(hostFunction);
	}

	[Fact]
	public void CacheOptionsAreSetAndASizeThatIsNoNumberIsIgnored()
	{
		using (CSharpScriptManagedWrapper wrapper = new CSharpScriptManagedWrapper())
		{
			wrapper.SetOption("evrilixCSharpScriptCacheDir", "cache");
			wrapper.SetOption("evrilixCSharpScriptCacheSize", "5");
			// A size that does not parse leaves the earlier value of 5 in place.
			wrapper.SetOption("evrilixCSharpScriptCacheSize", "many");
		}
		// The Cache fields are static, so they keep these values after the wrapper is disposed.
		Assert.Equal("cache", Cache.CacheFileLocation);
		Assert.Equal(5, Cache.CacheSize);
	}
}
