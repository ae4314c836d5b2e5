using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting.Messaging;
using System.Net.Sockets;
using System.Security;
using System.Security.Policy;
using System.Security.Permissions;
using System.Runtime.CompilerServices;
using System.Web.Services;

namespace NORRIZO.WebServer
{
	/// <summary>
	/// Base class for all server modules
	/// </summary>
	/// <remarks>
	/// Server modules lets you type safe intercept all requests made to
	/// the springboard server. They have a priority attached so you
	/// can choose exactly when you want to handle requests. The various
	/// priority levels are handled in the order: <code>
	/// High
	/// AboveNormal
	/// Normal
	/// BelowNormal
	/// Low
	/// </code>
	/// </remarks>
	public abstract class ServerModule : IDisposable 
	{
		/// <summary>
		/// Destroy the module
		/// </summary>
		protected virtual void MyDispose() {}

		# region implementing IDisposable
		/// <summary>
		/// Set once and never cleared, so MyDispose runs at most once per instance, whichever of
		/// Dispose or the finalizer gets there first.
		/// </summary>
		private bool disposed;

		/// <summary>
		/// Destroy the module
		/// </summary>
		/// <param name="disposing">Should always be true</param>
		protected void Dispose(bool disposing)
		{
			if(disposed == true)
			{
				return;
			}

			// Marked before MyDispose runs, so a Dispose call made from inside MyDispose returns
			// early instead of recursing. If MyDispose throws, the module still counts as disposed
			// and cleanup is not retried.
			disposed = true;
			
			// Runs on both the explicit and the finalizer path. Overrides cannot tell which one
			// called them, so on the finalizer path they may touch objects that were already
			// finalized.
			MyDispose();

			if(disposing)
			{
				// Reached only on the explicit path, after MyDispose has returned. If MyDispose
				// throws, finalization stays scheduled, but the finalizer then returns at once
				// because disposed is already true.
				GC.SuppressFinalize(this);
			}
		}

		/// <summary>
		/// Destructor
		/// </summary>
		~ServerModule()
		{
			// Passing false skips SuppressFinalize, which has no use once finalization is already
			// running.
			Dispose(false);
		}

		/// <summary>
		/// Implements IDisposable
		/// </summary>
		public virtual void Dispose()
		{
			Dispose(true);
		}
		# endregion

		/// <summary>
		/// Priority levels for server modules
		/// </summary>
		/// <remarks>
		/// The priority levels are handled in the order: <code>
		/// High
		/// AboveNormal
		/// Normal
		/// BelowNormal
		/// Low
		/// </code>
		/// and Normal is the default
		/// </remarks>
		public enum PriorityLevelType : int
		{
			/// <summary>
			/// The server module will handle requests last
			/// </summary>
			Low = 0,
			/// <summary>
			/// Same as low, but is used by servermodules put in place by the user
			/// </summary>
			BelowNormal = 1,
			/// <summary>
			/// The server module will handle requests last - apart from low level ones
			/// ASHX and sample pages will be handled by an AboveNormal server module
			/// </summary>
			Normal = 2,
			/// <summary>
			/// A server module that needs to override default servermodules
			/// </summary>
			AboveNormal = 3,
			/// <summary>
			/// The server module will handle requests first
			/// </summary>
			High = 4
		}

		/// <summary>
		/// Identification of the server module
		/// </summary>
		/// <remarks>
		/// Override this methods in inheriting classes, and
		/// return a string with <c>author:name:version</c>.
		/// For example <c>"norrizo:default:1.0.0"</c>
		/// </remarks>
		public static string Identity()
		{
			return "";
		}

		/// <summary>
		/// Defines if a server module can handle requests coming towards the server
		/// </summary>
		/// <remarks>
		/// Override this methods in inheriting classes
		/// </remarks>
		/// <param name="request">Reference to a <c>HttpHeader</c> with all request headers</param>
		/// <returns><c>True</c> if module can handle request, otherwise <c>false</c></returns>
		public static bool CanHandle(HttpHeader request) 
		{
			// By default return true, so all server modules will
			// be asked to handle all requests - add your own
			// logic by overriding this method
			return true;
		}
		
		/// <summary>
		/// Handle requests coming towards the server
		/// </summary>
		/// <remarks>
		/// Override this methods in inheriting classes
		/// </remarks>
		/// <param name="request">Reference to a <c>HttpHeader</c> object with all request headers</param>
		/// <param name="requestBody">Reference to a <c>HttpRequestBody</c> object with the request body</param>
		public virtual void Handle(HttpHeader request, HttpRequestBody requestBody) {}
		
		/// <summary>
		/// Gets the priority level when requests are managed by the module
		/// </summary>
		/// <remarks>
		/// Override this methods in inheriting classes, and
		/// return a enumeration of type <c>PriorityLevelType</c>
		/// </remarks>
		/// <returns>A value from the enumeration <c>PriorityLevelType</c></returns>
		public virtual PriorityLevelType PriorityLevel
		{
			// A higher numeric value is handled earlier, so Normal (2) runs after High (4) and
			// AboveNormal (3).
			get 
			{ 
				// By default return normal, which is the mid range priority.
				// All built in modules have normal priority,
				// and since everything else has a lesser priority
				// standard controls will be used instead of what the
				// user returns -> to preserve easy install/uninstall of components
				return PriorityLevelType.Normal;
			}
		}
	}
}
