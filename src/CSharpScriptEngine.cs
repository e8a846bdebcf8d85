/*
 * Manages the app domains that scripts run in, and a table of host objects with their methods and
 * properties. InitializeDomain sets the current domain for an ID, either reusing a kept one or
 * creating a new one. ResetAppDomain then parks that domain in _keptDomains if
 * KeepAppDomainsLoaded is set, or unloads it. AbortExecution and
 * UnloadFinishedPersistentAppDomains unload domains outright. A lookup of an unknown host object
 * goes to RaiseError, which throws unless error callbacks are both switched on and registered.
 */
using System;
using System.Collections.Generic;
using evrilix.CSharpScript.Utilities;

namespace evrilix.CSharpScript.Engine
{
	public delegate void ErrorHandler(string errorMessage);

	public static class Cache
	{
		/// <summary>
		/// Used as the shadow-copy cache path by every domain created while assembly copying is not
		/// skipped.
		/// </summary>
		public static string CacheFileLocation;

		public static int CacheSize;
	}

	public class CSharpScriptEngine
	{
		/// <summary>
		/// Static, so one setting applies to every engine instance at once.
		/// </summary>
		public static bool UseErrorCallback;

		public bool AllowDebug;

		/// <summary>
		/// When true, ResetAppDomain keeps the current domain under its ID instead of unloading it.
		/// </summary>
		public bool KeepAppDomainsLoaded;

		private bool _skipAssemblyCopy;

		private AppDomain _domain;

		private uint _domainID;

		/// <summary>
		/// Domains kept across resets, keyed by domain ID, so each ID maps to at most one kept
		/// domain.
		/// </summary>
		private readonly Dictionary<uint, AppDomain> _keptDomains = new Dictionary<uint, AppDomain>();

		private readonly Dictionary<string, HostObject> _hostObjects = new Dictionary<string, HostObject>();

		/// <summary>
		/// Multicast delegate: each AddErrorCallback adds one more handler, and all of them are
		/// invoked on each error.
		/// </summary>
		private ErrorHandler _errorHandlers;

		private class HostObject
		{
			public object Dispatch;
			public uint ProcessID;
			public List<string> Methods = new List<string>();
			/// <summary>
			/// Each value is paired with a flag that says whether a setter should be created.
			/// </summary>
			public Dictionary<string, Tuple<object, bool>> Properties = new Dictionary<string, Tuple<object, bool>>();
		}

		public void SkipAssemblyCopy(bool skipCopy)
		{
			this._skipAssemblyCopy = skipCopy;
		}

		public void InitializeDomain(uint domainID)
		{
			this._domainID = domainID;
			// On a miss, TryGetValue sets _domain to null before a new domain is created. On a
			// hit, the reused domain also stays in the table.
			if (this._keptDomains.TryGetValue(domainID, out this._domain))
			{
				Logger.Log("Reused app domain " + this._domain.FriendlyName);
				return;
			}
			AppDomainSetup setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory };
			// Shadow copying lets the domain load copies of assemblies from
			// Cache.CacheFileLocation rather than the originals.
			if (!this._skipAssemblyCopy)
			{
				setup.ShadowCopyFiles = "true";
				setup.CachePath = Cache.CacheFileLocation;
			}
			this._domain = AppDomain.CreateDomain("CSharpScript" + domainID, null, setup);
			Logger.Log("Created app domain " + this._domain.FriendlyName);
		}

		public void ResetAppDomain()
		{
			// If there is no current domain, the else branch still runs, but AbortExecution then
			// does nothing.
			if (this._domain != null && this.KeepAppDomainsLoaded)
			{
				this._keptDomains[this._domainID] = this._domain;
				Logger.Log("Kept app domain " + this._domain.FriendlyName);
				this._domain = null;
			}
			else
			{
				this.AbortExecution();
			}
		}

		public void AbortExecution()
		{
			if (this._domain != null)
			{
				// The domain comes out of the table as well, so a reused kept domain is not
				// unloaded a second time later.
				this._keptDomains.Remove(this._domainID);
				Unload(this._domain);
				this._domain = null;
			}
		}

		public void UnloadFinishedPersistentAppDomains()
		{
			foreach (AppDomain domain in this._keptDomains.Values)
			{
				// The current domain is skipped here, but it still leaves the table through Clear.
				if (domain != this._domain)
				{
					Unload(domain);
				}
			}
			this._keptDomains.Clear();
		}

		private static void Unload(AppDomain domain)
		{
			// Logs first, while the domain is still loaded and its FriendlyName can be read.
			Logger.Log("Unloaded app domain " + domain.FriendlyName);
			AppDomain.Unload(domain);
		}

		public void AddHostObject(string objectName, object dispatch, uint processID)
		{
			// A second object with the same name replaces the first, along with its methods and
			// properties.
			this._hostObjects[objectName] = new HostObject { Dispatch = dispatch, ProcessID = processID };
		}

		public void AddMethod(string parentObjectName, string methodName)
		{
			// If the parent is unknown and RaiseError returns instead of throwing, nothing is
			// added.
			this.FindHostObject(parentObjectName)?.Methods.Add(methodName);
		}

		public void AddProperty(string parentObjectName, string propertyName, object value, bool createSetter)
		{
			HostObject parent = this.FindHostObject(parentObjectName);
			if (parent != null)
			{
				parent.Properties[propertyName] = Tuple.Create(value, createSetter);
			}
		}

		private HostObject FindHostObject(string objectName)
		{
			HostObject hostObject;
			// Returns null only when RaiseError hands the error to callbacks instead of throwing.
			if (!this._hostObjects.TryGetValue(objectName, out hostObject))
			{
				this.RaiseError("Unknown host object: " + objectName);
			}
			return hostObject;
		}

		public void AddErrorCallback(ErrorHandler handler)
		{
			this._errorHandlers += handler;
		}

		private void RaiseError(string errorMessage)
		{
			Logger.Log(errorMessage);
			// The message is logged either way. An exception is thrown when callbacks are off or
			// none are registered.
			if (!UseErrorCallback || this._errorHandlers == null)
			{
				throw new InvalidOperationException(errorMessage);
			}
			this._errorHandlers(errorMessage);
		}
	}
}
