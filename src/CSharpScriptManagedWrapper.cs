/*
 * Exposes a script engine to native callers. Each public method forwards its arguments to one
 * shared CSharpScriptEngine, or to static settings on Logger, Cache and CSharpScriptEngine, and
 * then keeps the instance reachable with GC.KeepAlive until the call returns. The constructor
 * allocates a 96-byte unmanaged block through Module1. Native code gets that block's pointer from
 * GetCSharpScriptUnmanagedWrapper, and engine errors are reported back through it.
 * AddErrorCallback must run before ErrorHandlerWrapper receives any errors, and Dispose frees the
 * block.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using evrilix.CSharpScript.Engine;
using evrilix.CSharpScript.Utilities;

namespace zaltaRix
{
	[Serializable]
	public partial class CSharpScriptManagedWrapper : IDisposable
	{
		public unsafe CSharpScriptManagedWrapper()
		{
			this._cSharpScript = new CSharpScriptEngine();
			this._comObjects = new List<object>();
			// The 96 bytes must match the size passed to Module1.delete in
			// ReleaseUnmanagedWrapper.
			this._cSharpScriptUnmanagedWrapper = (CSharpScriptUnmanagedWrapper*)Module1.@new(96UL);
		}

		private unsafe object VariantToObject(tagVARIANT* pVariant)
		{
			// Converts the native VARIANT at pVariant into a managed object through the interop
			// marshaller, so the pointer must reference a valid VARIANT.
			object result = Marshal.GetObjectForNativeVariant((IntPtr)pVariant);
			GC.KeepAlive(this);
			return result;
		}

		private void ResetOneTimeVariables()
		{
			// ForceLogging is static, so this reset affects every instance, not just this one.
			Logger.ForceLogging = false;
			GC.KeepAlive(this);
		}

		private unsafe void ReleaseUnmanagedWrapper()
		{
			CSharpScriptUnmanagedWrapper* ptr = this._cSharpScriptUnmanagedWrapper;
			// The null check together with the reset to null below makes a second release, such as
			// a repeated Dispose, do nothing.
			if (ptr != null)
			{
				Module1.agu(ptr);
				Module1.delete(ptr, 96UL);
				this._cSharpScriptUnmanagedWrapper = null;
			}
			GC.KeepAlive(this);
		}

		public unsafe CSharpScriptUnmanagedWrapper* GetCSharpScriptUnmanagedWrapper()
		{
			return this._cSharpScriptUnmanagedWrapper;
		}

		public void AbortExecution()
		{
			this._cSharpScript.AbortExecution();
			GC.KeepAlive(this);
		}

		public void EnableLogging([MarshalAs(UnmanagedType.U1)] bool enableLogging)
		{
			Logger.ForceLogging = enableLogging;
			GC.KeepAlive(this);
		}

		public void InitializeDomain(uint domainID)
		{
			this._cSharpScript.InitializeDomain(domainID);
			GC.KeepAlive(this);
		}

		public void ResetAppDomain()
		{
			this._cSharpScript.ResetAppDomain();
			GC.KeepAlive(this);
		}

		public void AddConstantBOOL(string parentObjectName, string constantName, [MarshalAs(UnmanagedType.U1)] bool constantValue)
		{
			// Constants are registered as properties with a fixed value and no setter.
			this._cSharpScript.AddProperty(parentObjectName, constantName, constantValue, false);
			GC.KeepAlive(this);
		}

		public void AddErrorCallback()
		{
			this._cSharpScript.AddErrorCallback(new ErrorHandler(this.ErrorHandlerWrapper));
			GC.KeepAlive(this);
		}

		private unsafe void ErrorHandlerWrapper(string errorMessage)
		{
			// Passes the engine's error text to native code together with this instance's
			// unmanaged block.
			Module1.ReportError(this._cSharpScriptUnmanagedWrapper, errorMessage);
			GC.KeepAlive(this);
		}

		public void AddHostObject(string objectName, object dispatch, ValueType processID)
		{
			// Keeping dispatch in _comObjects holds a managed reference to it for the wrapper's
			// lifetime. processID must be a boxed value convertible to UInt32: a boxed int 1234
			// becomes 1234u, while a negative value makes Convert throw OverflowException.
			this._comObjects.Add(dispatch);
			this._cSharpScript.AddHostObject(objectName, dispatch, Convert.ToUInt32(processID));
			GC.KeepAlive(this);
		}

		public void AddMethod(string parentObjectName, string methodName)
		{
			this._cSharpScript.AddMethod(parentObjectName, methodName);
			GC.KeepAlive(this);
		}

		public void AddProperty(string parentObjectName, string propertyName, [MarshalAs(UnmanagedType.U1)] bool createSetter)
		{
			// A null value registers the property with no preset value, and createSetter decides
			// whether scripts can assign it.
			this._cSharpScript.AddProperty(parentObjectName, propertyName, null, createSetter);
			GC.KeepAlive(this);
		}

		public void SetOption(string optionName, string optionValue)
		{
			// Option names that match none of these branches are ignored.
			if (optionName == "evrilixCSharpScriptCacheDir")
			{
				Cache.CacheFileLocation = optionValue;
			}
			else if (optionName == "evrilixCSharpScriptCacheSize")
			{
				int cacheSize = 0;
				// A non-numeric value such as "big" leaves Cache.CacheSize unchanged.
				if (int.TryParse(optionValue, out cacheSize))
				{
					Cache.CacheSize = cacheSize;
				}
			}
			else if (optionName == "evrilixCSharpScriptUseErrorCallback")
			{
				// ToLower makes the match case-insensitive, so "True" counts, and any other text
				// leaves the setting as it was.
				if (optionValue.ToLower() == "true")
				{
					CSharpScriptEngine.UseErrorCallback = true;
				}
				else if (optionValue.ToLower() == "false")
				{
					CSharpScriptEngine.UseErrorCallback = false;
				}
			}
			else if (optionName == "AllowDebug")
			{
				if (optionValue.ToLower() == "true")
				{
					this._cSharpScript.AllowDebug = true;
				}
				else if (optionValue.ToLower() == "false")
				{
					this._cSharpScript.AllowDebug = false;
				}
			}
			else if (optionName == "evrilixCSharpScriptKeepAppDomainsLoaded")
			{
				// The option value is ignored here; naming the option alone turns the setting on.
				this._cSharpScript.KeepAppDomainsLoaded = true;
			}
			else if (optionName == "evrilixCSharpScriptUnloadFinishedPersistentAppDomains")
			{
				// Turns KeepAppDomainsLoaded off, then unloads the persistent domains that have
				// already finished.
				this._cSharpScript.KeepAppDomainsLoaded = false;
				this._cSharpScript.UnloadFinishedPersistentAppDomains();
			}
			GC.KeepAlive(this);
		}

		public void SkipAssemblyCopy([MarshalAs(UnmanagedType.U1)] bool skipCopy)
		{
			this._cSharpScript.SkipAssemblyCopy(skipCopy);
			GC.KeepAlive(this);
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			// The unmanaged block is released only when disposing is true, so a call with false
			// frees nothing.
			if (disposing)
			{
				this.ReleaseUnmanagedWrapper();
			}
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}

		private CSharpScriptEngine _cSharpScript;

		private unsafe CSharpScriptUnmanagedWrapper* _cSharpScriptUnmanagedWrapper;

		private List<object> _comObjects;

		private static bool _hasSetRemotingLeaseTime = false;

		public bool bIncludeDebugInformation;
	}
}
