using System.Xml;

using NORRIZO.WSAddressing;

namespace NORRIZO.WSDiscovery
{
    /// <summary>
    /// This class represents the soap body for the hello
    /// message. It is the body of a hello.
    /// </summary>  
    /// 
    public class HelloMessageBody : ServiceInfo
	{
        /// <summary>
        /// Default constructor for an ms discovery HelloMessageBody.
        /// Only used internally/should be used only by subclasses.
        /// </summary>
		internal HelloMessageBody() : base()
		{
		}

        #region Xml Serialization/Deserialization
        /// <summary>
        /// Serialize the class into xml format and write 
        /// it using the passed in XmlWriter.
        /// </summary>
        /// <param name="writer">XmlTextWriter to use to write XML data to 
		/// send to the host</param>
        internal override void Serialize(XmlWriter writer) {

            writer.WriteStartElement("Body", Constants.EnvelopeNamespace.ToString());
            writer.WriteStartElement("Hello", Constants.DiscoveryNamespace.ToString());
            
            // The base content is written inside Hello, which sits inside Body.
            base.Serialize(writer);
            
			// Closes Hello first, then Body.
			writer.WriteEndElement();	
            writer.WriteEndElement();	
		}
        
        /// <summary>
        /// Deserialize the class out of xml format sent to it
        /// via reader.
        /// </summary>
        /// <param name="reader">XmlTextReader to read XML data out of</param>
        internal override void Deserialize(XmlReader reader) {
            // Body's namespace comes from the reader's current node rather than
            // Constants.EnvelopeNamespace, so Body matches on local name alone, while Hello must
            // be in the discovery namespace.
            reader.ReadStartElement("Body", reader.NamespaceURI);
            reader.ReadStartElement("Hello", Constants.DiscoveryNamespace.ToString());
                
            base.Deserialize(reader);
			
			// These must mirror the start reads: Hello closes first, then Body.
			reader.ReadEndElement();
            reader.ReadEndElement();
		}
        #endregion
	}
}
