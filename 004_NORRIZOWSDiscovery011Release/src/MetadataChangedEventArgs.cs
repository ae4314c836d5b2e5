using System;
namespace NORRIZO.WSDiscovery
{
	/// <summary>
	///  Event arguments for change of metadata in a discovery-proxy or service
	/// </summary>
	public class MetadataChangedEventArgs : EventArgs
	{
		private MetadataDictionary metadata;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="metadata">The new metadata</param>
		public MetadataChangedEventArgs(MetadataDictionary metadata)
		{
			// The reference is stored as is, so handlers see the live dictionary that Update
			// passed, including any later edits.
			this.metadata = metadata;
		}

		/// <summary>
		/// The new metadata dictionary of the discovery-proxy or service
		/// </summary>
		public MetadataDictionary Metadata
		{
			get
			{
				return metadata;
			}
		}
	}

}
