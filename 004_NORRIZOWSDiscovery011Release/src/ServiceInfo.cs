using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Collections.Generic;

using NORRIZO.WSAddressing;

namespace NORRIZO.WSDiscovery {
    /// <summary>
    /// The base class for hello / bye / probe match message bodies.
    /// 
    /// Http://schemas.xmlsoap.org/ws/2005/04/discovery
    /// </summary>
    public class ServiceInfo : Body, IDisposable {
        #region Property Fields
        /// <summary>
        /// Service's EndpointReference
        /// It should be unique for each 
        /// service and it specifies the address 
        /// of the service.
        /// 
        /// The EndpointReferenceSyntax contains an <wsa:Address> element 
        /// of "urn:uuid:uuid-value" where uuid-value is a UUID in RFC 4122 format that may be algorithmically 
        /// generated (e.g., UUIDv3).
        /// 
        /// EndpoinReference is the only required element in Hello and Bye messages.
        /// 
        /// Ex.
        /// <wsa:EndpointReference>
        ///   <wsa:Address>
        ///     urn:uuid:1da83cb4-a651-46a3-a5c3-0c75eaf4c510
        ///   </wsa:Address>
        /// </wsa:EndpointReference>    
        /// </summary>
        protected EndpointReference endpointReference = null;

        /// <summary>
        /// A list of scopes which describes this 
        /// service in hierarchical categories. 
        /// 
        /// Ex.
        /// <d:Scopes MatchBy="http://example/matchBy/someMatchingRule">
        ///   scheme://example/location/Building1/Floor1
        ///   scheme://example/location/Building1/Floor2
        /// </d:Scopes>    
        /// </summary>
        protected ServiceScopeCollection scopes = null;

        /// <summary>
        /// List of QNames indicating the types of service 
        /// supported by the endpoint ID described by the 
        /// EndpointReference element.
        /// 
        /// Ex.
        /// <d:Types>pr:PrintServer1</d:Types>    
        /// </summary>
        protected ServiceTypeCollection types = null;
        
        /// <summary>
        /// This element lists the transport address of the 
        /// endpoint ID described by the EndpointReference element. 
        /// 
        /// Ex.
        /// <d:XAddrs>http://example/print_service1</d:XAddrs>    
        /// </summary>
        protected XaddrCollection xaddrs = null;

        /// <summary>
        /// The MetadataVersion element is used to indicate when there may have et al.
        /// 
        /// Ex.
        /// <d:MetadataVersion>3</d:MetadataVersion>    
        /// </summary>
        protected MetadataDictionary metadata = null;
        #endregion
                        
        /// <summary>
        /// Default Constructor
        /// </summary>
        internal ServiceInfo(){}

        /// <summary>
        /// Copies the data of another ServiceInfo
        /// </summary>
        /// <param name="s">ServiceInfo to copy</param>
        public ServiceInfo(ServiceInfo s){
            // A shallow copy. Both objects share the same collections and metadata, so a change
            // through one shows in the other, and disposing either one disposes the shared
            // metadata.
            endpointReference = s.endpointReference;
            scopes = s.scopes;
            types = s.types;
            xaddrs = s.xaddrs;
            metadata = s.metadata;
        }
        #region Properties

        public EndpointReference EndpointReference {
            get{
                return endpointReference;
            }
			set {
				endpointReference = value;
			}
        }

        public ServiceScopeCollection ServiceScopes{
            get{
                return scopes;
            }
            set 
            {
                scopes = value;
            }
        }

        public ServiceTypeCollection ServiceTypes {
            get
            {
                return types;
            }
            set
            {
                types = value;
            }
        }
        
        public MetadataDictionary Metadata
        {
            get
            {
                return metadata;
            }
            set
            {
                metadata = value;
            }
        }

        /// <summary>
        /// Get the first xaddr. Returns null is there are not any xaddrs
        /// </summary>
        public Uri FirstXaddr {
            get {
                // With no xaddrs or an empty collection this gives null, not an exception.
                if (xaddrs != null && xaddrs.Count > 0)
                    return xaddrs[0];
                else
                    return null;
            }
        }
        
        public XaddrCollection Xaddrs {
            get {
                return xaddrs;
            }
            set {
				xaddrs = value;
			}
		}
        #endregion

        #region Xml Serialization/Deserialization
        /// <summary>
        /// Each derived class must override 
        /// this method to serialize itself into xml format
        /// </summary>
        /// <param name="writer">XmlWriter to write to</param>
        internal override void Serialize(XmlWriter writer) {
            // Each part is written only when not null, always in this order. Unlike the probe
            // body, no MatchBy attribute is written on Scopes.
            if (endpointReference != null) {
                writer.WriteStartElement("EndpointReference", NORRIZO.WSAddressing.Constants.AddressingNamespace.ToString());
                endpointReference.Serialize(writer);
                writer.WriteEndElement();
            }
            
            if (scopes != null) {
                writer.WriteStartElement("Scopes", Constants.DiscoveryNamespace.ToString());
                scopes.Serialize(writer);
                writer.WriteEndElement();
            }
                
            if (types != null) {
                writer.WriteStartElement("Types", Constants.DiscoveryNamespace.ToString());
                types.Serialize(writer);
                writer.WriteEndElement();
            }
            
            if (xaddrs != null) {
                writer.WriteStartElement("XAddrs", Constants.DiscoveryNamespace.ToString());
                xaddrs.Serialize(writer);
                writer.WriteEndElement();
            }

            if (metadata != null) {
				writer.WriteStartElement("MetadataVersion", Constants.DiscoveryNamespace.ToString());
                metadata.Serialize(writer);
                writer.WriteEndElement();

                // Extra entries kept by Deserialize are written back as sibling elements under
                // their qualified names. The value goes out through WriteString, so markup
                // captured as inner XML is escaped rather than reproduced.
                foreach (XmlQualifiedName name in metadata.Keys)
                {
                    writer.WriteStartElement(name.Name, name.Namespace);
                    writer.WriteString(metadata[name]);
                    writer.WriteEndElement();
                }    
            }
        }
        
        /// <summary>
        /// Each derived class must override 
        /// this method to deserialize out of xml format
        /// sent to it via reader.
        /// </summary>
        /// <param name="reader">XmlReader to read XML from</param>
        internal override void Deserialize(XmlReader reader) { 
            // Reads sibling children until the parent's end tag, which is left for the caller. A
            // repeated element replaces the earlier one.
            while(!reader.EOF 
                  && reader.NodeType != XmlNodeType.EndElement) 
            {
                if (!reader.IsEmptyElement) {
					string localName = reader.LocalName;
                    switch (localName) {
                        case "EndpointReference":
                            reader.ReadStartElement();
                            endpointReference = new EndpointReference();
                            endpointReference.Deserialize(reader);
						    break;
                        case "Scopes":
                            reader.ReadStartElement();
                            scopes = new ServiceScopeCollection();
                            scopes.Deserialize(reader);
						    break;
                        case "Types":
                            reader.ReadStartElement();
                            types = new ServiceTypeCollection();
                            types.Deserialize(reader);
						    break;
                        case "XAddrs":
                            reader.ReadStartElement();
                            xaddrs = new XaddrCollection();
                            xaddrs.Deserialize(reader);
						    break;
                        case "MetadataVersion":
                            reader.ReadStartElement();
                            // MetadataVersion and the extra elements share one dictionary.
                            // Whichever comes first creates it.
                            if (metadata == null)
                                metadata = new MetadataDictionary();
                            metadata.Deserialize(reader);
						    break;
						default :
                            //we want to retain these metadata items and return them
                            //to the client
                            XmlQualifiedName name =
                                new XmlQualifiedName(reader.LocalName,
                                                     reader.NamespaceURI);
                            reader.ReadStartElement();
                            if (metadata == null)
                                metadata = new MetadataDictionary();

                            // If the content starts with an element, the inner XML of that first
                            // child is stored. Otherwise the text up to the next tag is stored.
                            if (reader.IsStartElement())
                                metadata[name] = reader.ReadInnerXml();
                            else
                                metadata[name] = reader.ReadString();
                            // Whatever is left is skipped, so ReadEndElement below meets this
                            // element's end tag.
                            while (!reader.EOF && reader.NodeType != XmlNodeType.EndElement)
                                reader.Skip();
                                
                            break;
                    }
                    
                    reader.ReadEndElement();
                } else {
                    // An empty element is consumed and leaves no value.
                    reader.ReadStartElement();
                }
            }
        }
        #endregion   
     
        /// <summary>
        /// This is for supporting multihomed transport addresses.
        /// This is necessary for solving ProbeMatches/ ResolveMatches 
        /// with multihomed only when doing multicast client probing.
        /// If you do a multicast probe from a multihomed client, 
        /// if the service is also multihomed you need to 
        /// solve the matches so that it returns to the correct multicast address. 
        /// 
        /// The XaddrCollection will only have one xaddr after it executes
        /// </summary>
        /// <param name="ipEndpoint">IPEndpoing the match was sent from which is used to solve the xaddr</param>
        /// <remarks>Security: this theoretically exposes a blind DNS lookup.</remarks>
        public void SolveMultihomedXaddr(IPEndPoint ipEndpoint) {
            // With zero or one xaddr nothing changes.
            if (xaddrs != null && xaddrs.Count > 1) {
                string path;
                string hostname;
                foreach (Uri uri in xaddrs) {
                    #region hostname to IPAddress
                    IPAddress uriAddress;
                    if (uri.HostNameType == UriHostNameType.IPv4 ||
                        uri.HostNameType == UriHostNameType.IPv6) {
                        uriAddress = IPAddress.Parse(uri.Host);
                    } else {
                        Trace.TraceInformation("DNS query for " + uri.Host);
                        IPHostEntry ipHostEntry;
                        try {
                            // A failed lookup or an empty result skips this xaddr. Only the first
                            // resolved address is compared.
                            ipHostEntry = Dns.GetHostEntry(uri.Host);
                        } catch (SocketException e) {
                            Trace.TraceWarning("DNS query for " + uri.Host + " failed: " + e.Message);
                            continue;
                        } catch (ArgumentException e) {
                            Trace.TraceWarning("DNS query for " + uri.Host + " failed: " + e.Message);
                            continue;
                        }
                        if (ipHostEntry == null || ipHostEntry.AddressList == null || ipHostEntry.AddressList.Length == 0)
                            continue;
                        uriAddress = ipHostEntry.AddressList[0];
                    }
                    #endregion
                    
                    // The first xaddr whose address equals the sender's replaces the whole
                    // collection. If none matches, the collection is left as it was.
                    if (uriAddress.Equals(ipEndpoint.Address)) {
                            // A new collection is assigned, so a collection shared through the
                            // copy constructor keeps its old entries.
                            xaddrs = new XaddrCollection();
                            hostname = uriAddress.ToString();
                            if (uriAddress.AddressFamily == AddressFamily.InterNetworkV6)
                                hostname = "[" + hostname + "]";
                            path = uri.PathAndQuery;
                            xaddrs.Add(new Uri( uri.Scheme + "://" + hostname + ":" + uri.Port + path) );
                            break;
                        }
                }
            }
        }
        #region IDisposable Members
        /// <summary>
        /// True if the object has been disposed
        /// false otherwise
        /// </summary>
        private bool disposed = false;

		/// <summary>
		/// Pulbic dispose method, should be called if you're done with this object.
		/// Will clear out the metadata, which may be pulbicly visible.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
		}

        /// <summary>
		/// Private Dispose method that called dispose if the object is not already disposed.
        /// </summary>
        /// <param name="disposing">True if we're disposing, false if we're being 
        /// called from the destructor</param>
        private void Dispose(bool disposing) {
            // A repeated Dispose does nothing.
            if (!disposed) {
                disposed = true;
                if (disposing) {
                    // Metadata is disposed only on an explicit Dispose, never from the finalizer.
                    if (metadata != null)
                        metadata.Dispose();
                    GC.SuppressFinalize(this);
                }
            }
        }
        /// <summary>
        /// Destructor for tha class. Calls Dispose with param as false.
        /// </summary>
        ~ServiceInfo() {
            // On the finalizer path the object is only marked disposed.
            Dispose(false);
        }
        #endregion
    }
}
