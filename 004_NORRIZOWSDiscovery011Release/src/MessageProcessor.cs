using System.Net;

namespace NORRIZO.WSDiscovery
{
    public abstract class MessageProcessor
    {
        protected MessageProcessor()
        {
        }

        /// <summary>
        /// This method is called if all filters have been passed.
        /// </summary>
        /// <param name="remoteEndPoint">The remote endpoint which sent the message.</param>
        /// <param name="message">The received message.</param>
        public virtual void ProcessMessage(IPEndPoint remoteEndPoint, WSDiscoveryMessage message)
        {
        }

        /// <summary>
        /// By default every message is rejected and UseFilter is false; subclasses that filter
        /// should override both together.
        /// </summary>
        public virtual bool Filter(WSDiscoveryMessage message)
        {
            return false;
        }

        public virtual bool UseFilter
        {
            get { return false; }
        }
    }
}
