/*
 * A Hello announcement. The constructor sets the Hello action in the header, and Body returns the
 * body as a HelloMessageBody.
 */
using System;

namespace NORRIZO.WSDiscovery
{
    public class HelloMessage : WSDiscoveryMessage
    {
        internal HelloMessage()
        {
            this.header = new Header();
            this.body = new HelloMessageBody();
            this.header.Action = Constants.HelloAction;
        }

        public new HelloMessageBody Body
        {
            get { return (HelloMessageBody)this.body; }
        }
    }
}
