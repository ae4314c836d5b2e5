/*
 * XmlNamespaceManager that invents prefixes for namespace URIs that lack one. It also records
 * which Types map to a custom schema type given as an XmlQualifiedName, and it renders that name
 * as "prefix:name".
 */
using System;
using System.Collections;
using System.Xml;

namespace NORRIZO.WebServer
{
	public class WsdlNamespaceManager : XmlNamespaceManager
	{
		private string generatorPrefix;
        private int generatorIndex = 1;
        private ArrayList generatedPrefixes = new ArrayList();

		// this hash store info om types used as parameters in webmethdos that has custom schema generators in their class definitions
		private Hashtable typesWithCustomSchema = new Hashtable();

		public WsdlNamespaceManager() : base(new NameTable())
		{
		}

        public void GenerateNamespace(string uri)
        {
            string prefix = LookupPrefix(uri);

			// LookupPrefix gives null for an unknown URI and an empty string for one bound as the
			// default namespace. Both cases get a generated prefix.
			if (prefix == null || string.Empty == prefix)
            {
				// With GeneratorPrefix "ns", the first new URI gets "ns1" and the next gets "ns2".
				// A URI seen before keeps its prefix. If GeneratorPrefix is unset, the prefix is
				// just "1".
				prefix = generatorPrefix + generatorIndex;
                AddNamespace(prefix, uri);
                generatedPrefixes.Add(prefix);
                generatorIndex++;
            }
        }

		public string GeneratorPrefix
		{
			set { generatorPrefix = value; }
		}

		public IList GetGeneratedPrefixes()
		{
			// Returns the internal list itself, so the caller sees later additions.
			return generatedPrefixes;
		}

		public void AddTypeWithCustomSchema(Type type, XmlQualifiedName qName)
		{
			if (null == qName)
			{
				throw new ArgumentNullException("qName");
			}

			// The indexer overwrites any earlier entry for the same type, and a null type throws.
			typesWithCustomSchema[type] = qName;

			// add namespace with auto generated name if needed
			GenerateNamespace(qName.Namespace);			
		}

		public bool TypeHasCustomSchema(Type type)
		{
			// Hashtable yields null for a missing key, so unknown types give false.
			return (null != typesWithCustomSchema[type]);
		}

		public bool TryGetReferencedTypeForTypeWithCustomSchema(Type type, out string qualifiedName)
		{
			XmlQualifiedName qName = (XmlQualifiedName) typesWithCustomSchema[type];

			if (null == qName)
			{
				qualifiedName = null;
				return false;
			}
			else
			{
				// Example: namespace prefixed "ns1" and name "Foo" give "ns1:Foo".
				qualifiedName = LookupPrefix(qName.Namespace) + ":" + qName.Name;	
				return true;
			}
		}
	}
}
