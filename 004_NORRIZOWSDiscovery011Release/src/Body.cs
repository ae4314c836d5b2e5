/*
 * Serves as the base for the message bodies. Serialize and Deserialize throw
 * NotImplementedException unless a subclass overrides them, so any body type that is sent or
 * parsed must override both.
 */
using System;
using System.Xml;

namespace NORRIZO.WSDiscovery
{
    public abstract class Body
    {
        internal virtual void Serialize(XmlWriter writer)
        {
            throw new NotImplementedException("Serialization is not implemented for a body");
        }

        internal virtual void Deserialize(XmlReader reader)
        {
            throw new NotImplementedException("Deserialization is not implemented for a body");
        }
    }
}
