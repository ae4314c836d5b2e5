using System;
using System.Collections.Generic;
using System.Xml;

namespace NORRIZO.WSDiscovery
{
    /// <summary>
    /// A list of service types, written as space separated qualified names.
    /// </summary>
    public class ServiceTypeCollection : List<ServiceType>
    {
        public ServiceTypeCollection() : base() { }

        /// <summary>
        /// Declares the prefixes the types need on the element the caller has started, then writes the types.
        /// </summary>
        internal void Serialize(XmlWriter writer)
        {
            // Declarations are attributes, so they must all be written before the first text. The
            // order of the two loops matters. Example: unbound namespaces "urn:a" then "urn:b" get
            // xmlns:t1 and xmlns:t2.
            int generatedPrefixes = 0;
            foreach (ServiceType serviceType in this)
            {
                string ns = serviceType.Value.Namespace;
                // A namespace already having a prefix in scope, for example one declared on the
                // envelope, is not declared again. An empty namespace needs no prefix.
                if (ns.Length > 0 && writer.LookupPrefix(ns) == null)
                    writer.WriteAttributeString("xmlns", "t" + (++generatedPrefixes), null, ns);
            }

            for (int i = 0; i < this.Count; i++)
            {
                if (i > 0)
                    writer.WriteString(" ");
                this[i].Serialize(writer);
            }
        }

        /// <summary>
        /// Reads the types, resolving their prefixes with the namespaces in scope.
        /// </summary>
        internal void Deserialize(XmlReader reader)
        {
            // Null for empty text leaves the list unchanged. Empty tokens from repeated spaces are
            // skipped below.
            string[] tokens = Utilities.Utilities.RealSplit(reader.ReadString(), ' ');
            if (tokens == null)
                return;

            foreach (string qName in tokens)
            {
                if (qName.Length == 0)
                    continue;

                string name, prefix;
                Utilities.Utilities.SplitQname(qName, out name, out prefix);
                // An unprefixed token takes the default namespace in scope. An unknown prefix
                // gives null, stored as the empty namespace.
                string ns = reader.LookupNamespace(prefix);
                this.Add(new ServiceType(name, ns == null ? String.Empty : ns));
            }
        }
    }
}
