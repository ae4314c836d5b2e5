/*
 * Wraps a qualified service type name. Equality and hashing delegate to XmlQualifiedName, so both
 * the local name and the namespace must match. Serialize writes the name through the writer's
 * namespace prefixes.
 */
using System;
using System.Xml;
using NORRIZO.WSDiscovery.Utilities;

namespace NORRIZO.WSDiscovery
{
    public class ServiceType
    {
        private XmlQualifiedName qName;

        public ServiceType(String name, String ns) : this(new XmlQualifiedName(name, ns)) { }

        /// <summary>
        /// The single-argument form creates a name with an empty namespace.
        /// </summary>
        public ServiceType(String name) : this(new XmlQualifiedName(name)) { }        

        public ServiceType(XmlQualifiedName qName)
        {
            this.qName = qName;
        }

        public XmlQualifiedName Value { get { return qName; } }

        public override bool Equals(object obj)
        {
            ServiceType otherQn = obj as ServiceType;
            if (otherQn == null)
                return false;
            
            return this.qName.Equals(otherQn.qName);
        }

        public override int GetHashCode()
        {
            return qName.GetHashCode();
        }

        public override string ToString()
        {
            return qName.ToString();
        }

        internal void Serialize(XmlWriter writer)
        {
            // A type with an empty local name writes nothing.
            if (qName.Name != null && qName.Name.Length > 0)
                writer.WriteQualifiedName(qName.Name, qName.Namespace);
        }
    }
}
