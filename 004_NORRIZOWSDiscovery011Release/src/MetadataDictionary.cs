using System;
using System.Xml;
using System.Collections.Generic;
using System.Threading;

namespace NORRIZO.WSDiscovery
{

	/// <summary>
	/// A dictionary of Xml qualified name and metadata xml
	/// </summary>
	public class MetadataDictionary : Dictionary<XmlQualifiedName, string>, IDisposable
	{

		#region delegates & events

		internal delegate void MetadataChangedEventHandler(object sender, MetadataChangedEventArgs e);

		/// <summary>
		/// Event handler for metadata changed. This event is triggered when <see cref="NORRIZO.WSDiscovery.MetadataDictionary.Update"/> is invoked.
		/// </summary>
		internal event MetadataChangedEventHandler MetadataChanged;

		#endregion

		#region fields

		private MetadataVersion metadataVersion;
		private bool disposed = false;
		private Mutex mutex;
		#endregion

		#region constructors
		internal MetadataDictionary()
			: base()
		{
			mutex = new Mutex();
			metadataVersion = new MetadataVersion(0u);
		}
		#endregion

		#region methods
		/// <summary>
		/// Locks the MetadataDictionary preventing others from upating it.
		/// 
		/// <remarks>If you need to lock the metadata dictionary, you have to use 
		/// the same MetadataDictionary during the hole service or discovery-proxy lifetime</remarks>
		/// </summary>
		public void Lock()
		{
			// The mutex is owned by the calling thread, so Unlock must run on the same thread that
			// called Lock.
			mutex.WaitOne();
		}

		/// <summary>
		/// Unlocks the MetadataDictionary
		/// </summary>
		public void Unlock()
		{
			mutex.ReleaseMutex();
		}
		#endregion

		#region properties

		internal MetadataVersion MetadataVersion
		{
			get
			{
				return metadataVersion;
			}
		}
		#endregion

		/// <summary>
		/// Advertises a change in the metadata to the discovery-proxy or service
		/// 
		/// <remarks>You shouldn't call this method during an Hello or Probe request.
		/// Furthermore you have to acquirer a lock on the metadata dictionary if your dictionary isn't
		/// thread safe (e.g. if you only store one area of your service metadata in the dictionary)</remarks>
		/// </summary>
		public void Update()
		{
			// The version is raised before the event fires, so handlers always read the new value;
			// the first Update after construction moves it from 0 to 1.
			this.MetadataVersion.Value = this.MetadataVersion.Value + 1;
			// With no subscribers, Update only bumps the version.
			if (MetadataChanged != null)
				MetadataChanged(this, new MetadataChangedEventArgs(this));
		}

		#region (de)-serialization

		internal void Serialize(XmlWriter writer)
		{
			metadataVersion.Serialize(writer);
		}

		internal void Deserialize(XmlReader reader)
		{
			// A new version object replaces the old one, so a reference taken from MetadataVersion
			// before this call keeps the old value.
			metadataVersion = new MetadataVersion();
			metadataVersion.Deserialize(reader);
		}
		#endregion

		#region IDisposable Members

		private void Dispose(bool disposing)
		{
			if (disposed)
				return;

			// The flag is set first, so a second Dispose or the later finalizer does nothing.
			disposed = true;
			if (disposing)
			{
				mutex.Close();
				GC.SuppressFinalize(this);
			}
		}

		/// <summary>
		/// Releases the lock used for acquirering a lock.
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
		}

		~MetadataDictionary()
		{
			// The finalizer path skips closing the mutex, leaving it to its own finalization.
			Dispose(false);
		}
		#endregion
	}
}
