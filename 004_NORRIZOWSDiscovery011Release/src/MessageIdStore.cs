/*
 * Remembers message ids for a limited time so repeated messages can be recognised. A Hashtable
 * maps each id to its time for Contains. A SortedList keyed by time, oldest first, groups ids that
 * share a timestamp into one ArrayList. Expired entries are removed only inside Add, so Contains
 * can still report an old id until the next Add.
 */
using System;
using System.Collections;

namespace NORRIZO.WSDiscovery
{
	public class MessageIdStore
	{
        private Hashtable messages;
        private SortedList timeline;
        private TimeSpan   maxAge;

        public MessageIdStore(TimeSpan maxAge)
        {
            this.messages = new Hashtable();
            this.timeline = new SortedList();
            this.maxAge = maxAge;
        }

        public bool Contains(MessageId messageId)
        {
            // Lookup relies on MessageId's own Equals and GetHashCode.
            return this.messages.ContainsKey(messageId);
        }

        public void Add(MessageId messageId, DateTime dateTime)
        {
            DateTime now = System.DateTime.Now;
            
            // while we are to old? then remove, ok?!
            while(timeline.Keys.Count > 0 && now - (DateTime) timeline.GetKey(0) > maxAge)
            {
                foreach (MessageId mid in (ArrayList) timeline.GetByIndex(0))
                    messages.Remove(mid);
                
                timeline.RemoveAt(0);
            }

            // add it to hashtable
            messages[messageId] = dateTime;

            // and add it to timeline
            if (!timeline.ContainsKey(dateTime))
                timeline.Add(dateTime, new ArrayList());
            
            ((ArrayList) timeline[dateTime]).Add(messageId);
        }
	}
}
