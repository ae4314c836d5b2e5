/*
 * Builds a Probe message from a fresh header, carrying a new message id and the Probe action, and
 * a new Probe body. The public constructor is how clients create probes to fill and send.
 */
using System;

namespace NORRIZO.WSDiscovery
{
    public class ProbeMessage : WSDiscoveryMessage
    {
        public ProbeMessage()
        {
            this.header = new Header();
            this.body = new ProbeMessageBody();
            this.header.Action = Constants.ProbeAction;
        }

        /// <summary>
        /// Hides the base property with the concrete body type. Through a WSDiscoveryMessage
        /// reference, callers still get the plain Body.
        /// </summary>
        public new ProbeMessageBody Body
        {
            get { return (ProbeMessageBody)this.body; }
        }
    }
}
