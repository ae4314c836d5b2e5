/*
 * Scans the assembly that defines ServerModule and creates the first type with a public
 * parameterless constructor. GetModule returns that single instance for every request, whatever
 * the header, and Dispose disposes it.
 */
using System;
using System.Reflection;

namespace NORRIZO.WebServer
{

	public class ModuleManager:IDisposable
	{

		#region Private members

		  private bool disposed;
		  private ServerModule module;
		#endregion

		#region Constructor
		public ModuleManager()
		{
		    foreach (Type t in typeof(ServerModule).Assembly.GetTypes())
		    {
		        // Only direct subclasses match; a type deriving from such a subclass is skipped.
		        if (t.BaseType == typeof(ServerModule))
		        {
		            ConstructorInfo ci = t.GetConstructor(new Type[0]);
		            module = null;
		            if (ci != null)
		            {
		                module = (ServerModule)ci.Invoke(null);
		            }
		            if (module != null)
		            {
		                return;
		            }
		        }
		    }

		}
		#endregion

		#region IDisposable Members
		protected virtual void Dispose(bool disposing)
		{
			if(!this.disposed)
			{
				module.Dispose();


				this.disposed = true;

				if(disposing)
				{
					GC.SuppressFinalize(this);
				}
			}
		}

		public void Dispose()
		{
			Dispose(true);
		}
		~ModuleManager()
		{
			Dispose(false);
		}
		#endregion

		public ServerModule GetModule(HttpHeader header)
		{
				return module;
		}
	}
}
