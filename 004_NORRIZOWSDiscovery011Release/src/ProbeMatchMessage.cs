/*
 * A ProbeMatch reply. The header carries the ProbeMatch action, and Body, hiding the base member,
 * returns the body as a ProbeMatchMessageBody.
 */
using System;

namespace NORRIZO.WSDiscovery
{
    public class ProbeMatchMessage : WSDiscoveryMessage
    {
        internal ProbeMatchMessage()
        {
            this.header = new Header();
            this.body = new ProbeMatchMessageBody();
            this.header.Action = Constants.ProbeMatchAction;
        }

        public new ProbeMatchMessageBody Body
        {
            get { return (ProbeMatchMessageBody)this.body; }
        }
    }
}
