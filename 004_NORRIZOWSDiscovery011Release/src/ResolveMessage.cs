/*
 * Builds a Resolve message from a fresh header, carrying a new message id and the Resolve action,
 * and a new Resolve body. The body carries the endpoint reference to be resolved.
 */
using System;
using NORRIZO.WSAddressing;

namespace NORRIZO.WSDiscovery
{
    public class ResolveMessage : WSDiscoveryMessage
    {
        public ResolveMessage()
        {
            this.header = new Header();
            this.body = new ResolveMessageBody();
            this.header.Action = Constants.ResolveAction;
        }

        public new ResolveMessageBody Body
        {
            get { return (ResolveMessageBody)this.body; }
        }
    }
}
