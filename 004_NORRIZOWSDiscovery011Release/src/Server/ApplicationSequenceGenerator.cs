/*
 * Hands out ApplicationSequence values that share one instance id and optional sequence id, with a
 * message number that rises by one per call. The increment is done under a lock, so concurrent
 * callers each get a distinct number.
 */
using System;

namespace NORRIZO.WSDiscovery.Server
{
	internal class ApplicationSequenceGenerator
	{
		private UInt32 instanceId;
		private UInt32 messageNumber;
		private Uri sequenceId;

		internal ApplicationSequenceGenerator(UInt32 instanceId, UInt32 initialMessageNumber)
		{
			this.instanceId    = instanceId;
			this.messageNumber = initialMessageNumber;
		}

		internal ApplicationSequenceGenerator(UInt32 instanceId, Uri sequenceId, UInt32 initialMessageNumber) :
			this(instanceId, initialMessageNumber)
		{
			this.sequenceId = sequenceId;
		}

		/// <summary>
		/// The default instance id is the current time in whole seconds, since a tick is 100 ns and
		/// 10,000,000 ticks make one second. The value is cast to UInt32, and numbering starts at
		/// 0.
		/// </summary>
		internal ApplicationSequenceGenerator() :
			this((UInt32)(DateTime.Now.Ticks/10000000), 0)
		{
		}

		internal ApplicationSequence GetNewApplicationSequence()
		{
			ApplicationSequence applicationSequence;
			lock(this)
			{
				// Post-increment means the first sequence carries initialMessageNumber and the
				// next carries one more. Past UInt32.MaxValue the count wraps to 0 in the default
				// unchecked context.
				applicationSequence = new ApplicationSequence(instanceId, messageNumber++);
			}
			applicationSequence.SequenceId = sequenceId;
			return applicationSequence;
		}
	}
}
