/*
 * Builds a ResolveMatch reply from a fresh header, carrying a new message id and the ResolveMatch
 * action, and a new ResolveMatch body. Its internal constructor is used by the library when
 * parsing.
 */
using System;
using NORRIZO.WSAddressing;

namespace NORRIZO.WSDiscovery
{
    public class ResolveMatchMessage : WSDiscoveryMessage
    {
        internal ResolveMatchMessage()
        {
            this.header = new Header();
            this.body = new ResolveMatchMessageBody();
            this.header.Action = Constants.ResolveMatchAction;
        }

        public new ResolveMatchMessageBody Body
        {
            get { return (ResolveMatchMessageBody)this.body; }
        }

    }
}
