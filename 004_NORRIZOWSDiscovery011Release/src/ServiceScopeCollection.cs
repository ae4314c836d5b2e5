using System;
using System.Collections.Generic;
using System.Xml;

namespace NORRIZO.WSDiscovery
{
    /// <summary>
    /// A list of scopes, written space separated, with the rule a probe matches them by.
    /// </summary>
    public class ServiceScopeCollection : List<ServiceScope>
    {
        private Uri matchBy;

        public ServiceScopeCollection() : base() { }

        /// <summary>
        /// The matching rule; null stands for the default rule (rfc2396).
        /// </summary>
        public Uri MatchBy
        {
            get { return this.matchBy; }
            set { this.matchBy = value; }
        }

        internal void Serialize(XmlWriter writer)
        {
            for (int i = 0; i < this.Count; i++)
            {
                // A single space goes between scopes, with none before the first or after the
                // last.
                if (i > 0)
                    writer.WriteString(" ");
                this[i].Serialize(writer);
            }
        }

        /// <summary>
        /// RealSplit gives null for empty text, so an empty element leaves the list unchanged.
        /// Empty tokens from doubled spaces are skipped.
        /// </summary>
        internal void Deserialize(XmlReader reader)
        {
            string[] tokens = Utilities.Utilities.RealSplit(reader.ReadString(), ' ');
            if (tokens == null)
                return;

            foreach (string scope in tokens)
                if (scope.Length > 0)
                    this.Add(new ServiceScope(scope));
        }
    }
}
