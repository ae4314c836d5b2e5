/*
 * Builds a Bye message from a fresh header, which carries a new message id and the Bye action, and
 * a new Bye body. The constructor is internal, so callers outside the library get one only from
 * the library itself.
 */
using System;

namespace NORRIZO.WSDiscovery
{
    public class ByeMessage : WSDiscoveryMessage
    {
        internal ByeMessage()
        {
            this.header = new Header();
            this.body = new ByeMessageBody();
            this.header.Action = Constants.ByeAction;
        }

        public new ByeMessageBody Body
        {
            get { return (ByeMessageBody)this.body; }
        }
    }
}
