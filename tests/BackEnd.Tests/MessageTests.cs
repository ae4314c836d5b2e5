/*
 * Builds a sample of each WS-Discovery message kind in Create, with the fields filled by Describe
 * and Endpoint. Checks that WSDiscoveryMessage.Serialize and Deserialize give back the same kind,
 * the same id and the same serialized text. Other tests read particular fields back, splice
 * unknown elements into the serialized text at chosen spots to check that they are skipped whole
 * or kept as metadata, and check the equality rules of scopes, types and metadata versions.
 * Comparing a second serialization with the first makes any field that is lost or altered by the
 * round trip visible.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using NORRIZO.WSAddressing;
using NORRIZO.WSDiscovery;
using Xunit;

namespace BackEnd.Tests
{
	/// <summary>
	/// WS-Discovery messages survive WSDiscoveryMessage.Serialize and Deserialize with every header and body field.
	/// </summary>
	public class MessageTests
	{
		/// <summary>
		/// A metadata key in its own namespace; Describe sets it to X100, and the field tests read
		/// it back.
		/// </summary>
		static readonly XmlQualifiedName Model = new XmlQualifiedName("Model", "http://example.org/meta");

		[Theory]
		[InlineData("Hello")]
		[InlineData("Bye")]
		[InlineData("Probe")]
		[InlineData("ProbeMatches")]
		[InlineData("Resolve")]
		[InlineData("ResolveMatches")]
		public void RoundTripKeepsEveryField(string kind)
		{
			WSDiscoveryMessage message = Create(kind);
			byte[] serialized = message.Serialize();

			WSDiscoveryMessage back = WSDiscoveryMessage.Deserialize(serialized);

			Assert.IsType(message.GetType(), back);
			Assert.Equal(message.Header.Id, back.Header.Id);
			// Serializing the read-back message and comparing the text catches any field that is
			// lost, since a missing element changes the output.
			Assert.Equal(System.Text.Encoding.UTF8.GetString(serialized), System.Text.Encoding.UTF8.GetString(back.Serialize()));
		}

		[Fact]
		public void HelloHeaderAndBodyFieldsAreRead()
		{
			HelloMessage back = (HelloMessage) WSDiscoveryMessage.Deserialize(Create("Hello").Serialize());

			// Every field set in Create must be read back with its exact value, order and
			// namespace. To, which Create never sets, must come back as the discovery URI.
			Assert.Equal(new MessageId(new Uri("uuid:11111111-2222-3333-4444-555555555555")), back.Header.RelatesTo);
			Assert.Equal(NORRIZO.WSDiscovery.Constants.DiscoveryUri, back.Header.To.Value);
			Assert.Equal(5u, back.Header.ApplicationSequence.InstanceId);
			Assert.Equal(9u, back.Header.ApplicationSequence.MessageNumber);
			Assert.Equal(new Uri("urn:sequence"), back.Header.ApplicationSequence.SequenceId);
			Assert.Equal(new Uri("urn:uuid:0d4c1a2e-0000-4000-8000-000000000001"), back.Body.EndpointReference.Address.Value);
			Assert.Equal(new ServiceType[] { new ServiceType("Printer", "http://example.org/print"), new ServiceType("HelloWorldService") }, back.Body.ServiceTypes.ToArray());
			Assert.Equal(new string[] { "http://example.org/building/1", "urn:AmigoDemo" }, Strings(back.Body.ServiceScopes.ToArray()));
			Assert.Equal(new Uri[] { new Uri("http://10.0.0.1:4445/a/service.asmx"), new Uri("http://printer:8080/b") }, back.Body.Xaddrs.ToArray());
			Assert.Equal(7u, back.Body.Metadata.MetadataVersion.Value);
			Assert.Equal("X100", back.Body.Metadata[Model]);
		}

		[Fact]
		public void ProbeScopesKeepTheirMatchByRule()
		{
			ProbeMessage back = (ProbeMessage) WSDiscoveryMessage.Deserialize(Create("Probe").Serialize());

			// The Probe keeps the strcmp0 rule set in Create, along with its first type and that
			// type's namespace.
			Assert.Equal(NORRIZO.WSDiscovery.Constants.Strcmp0ScopeMatch, back.Body.ServiceScopes.MatchBy);
			Assert.Equal(new ServiceType("Printer", "http://example.org/print"), back.Body.ServiceTypes[0]);
		}

		/// <summary>
		/// Each row names an anchor in a serialized message and an element inserted before it: an
		/// extra ReplyTo header in a Probe, or an unknown body element with a child, in one row
		/// preceded by text. Deserialize must skip the element with all its children, so
		/// serializing again gives the text without it.
		/// </summary>
		[Theory]
		[InlineData("Probe", "<wsa:MessageID>", "<wsa:ReplyTo><wsa:Address>http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous</wsa:Address></wsa:ReplyTo>")]
		[InlineData("Probe", "</d:Probe>", "<x:Extension xmlns:x=\"urn:x\"><x:Part>1</x:Part></x:Extension>")]
		[InlineData("ProbeMatches", "</d:ProbeMatches>", "<x:Extension xmlns:x=\"urn:x\"><x:Part>1</x:Part></x:Extension>")]
		[InlineData("Resolve", "</d:Resolve>", "<x:Extension xmlns:x=\"urn:x\"><x:Part>1</x:Part></x:Extension>")]
		[InlineData("ResolveMatches", "</d:ResolveMatches>", "<x:Extension xmlns:x=\"urn:x\">text<x:Part>1</x:Part></x:Extension>")]
		[InlineData("Bye", "</d:Bye>", "<x:Extension xmlns:x=\"urn:x\"><x:Part>1</x:Part></x:Extension>")]
		public void ElementWithChildrenThatIsNotReadIsSkippedWhole(string kind, string before, string element)
		{
			WSDiscoveryMessage message = Create(kind);
			string serialized = System.Text.Encoding.UTF8.GetString(message.Serialize());
			string extended = serialized.Replace(before, element + before);
			// This assertion checks that Replace found its anchor, so a row whose anchor is
			// missing cannot pass by accident.
			Assert.Contains(element, extended);

			WSDiscoveryMessage back = WSDiscoveryMessage.Deserialize(System.Text.Encoding.UTF8.GetBytes(extended));

			Assert.Equal(serialized, System.Text.Encoding.UTF8.GetString(back.Serialize()));
		}

		[Theory]
		[InlineData("<d:MetadataVersion>")]
		[InlineData("</d:ProbeMatch>")]
		public void ExtensionElementOfAMatchIsKeptBeforeOrAfterTheMetadataVersion(string before)
		{
			// Inserted before MetadataVersion or at the end of the match, the extension must not
			// stop the version or Model from being read, and its entry holds 1, the text of its
			// first Part.
			XmlQualifiedName extension = new XmlQualifiedName("Extension", "urn:x");
			string serialized = System.Text.Encoding.UTF8.GetString(Create("ProbeMatches").Serialize()).Replace(before, "<x:Extension xmlns:x=\"urn:x\"><x:Part>1</x:Part><x:Part>2</x:Part></x:Extension>" + before);

			ProbeMatchMessage back = (ProbeMatchMessage) WSDiscoveryMessage.Deserialize(System.Text.Encoding.UTF8.GetBytes(serialized));

			Assert.Equal(7u, back.Body.Matches[0].Metadata.MetadataVersion.Value);
			Assert.Equal("X100", back.Body.Matches[0].Metadata[Model]);
			Assert.Equal("1", back.Body.Matches[0].Metadata[extension]);
		}

		[Fact]
		public void ScopesTypesAndVersionsCompareByTheirRules()
		{
			HashSet<ServiceScope> scopes = new HashSet<ServiceScope>();
			scopes.Add(new ServiceScope("http://example.org/building/1"));

			// Scopes compare as whole-segment prefixes with the scheme and host in any case:
			// building matches building/1 even through a HashSet lookup, so their hash codes must
			// agree. For urn scopes, building/1/room equals building/1, but a path with a ./
			// segment does not match. Equals against null or a plain string gives false.
			Assert.True(scopes.Contains(new ServiceScope("HTTP://EXAMPLE.ORG/building")));
			Assert.True(new ServiceScope("urn:building/1/room").Equals(new ServiceScope("urn:building/1")));
			Assert.False(new ServiceScope("urn:building/./1/room").Equals(new ServiceScope("urn:building/./1")));
			Assert.False(new ServiceScope("urn:building/1").Equals(null));
			Assert.False(new ServiceType("Printer").Equals("Printer"));
			Assert.False(new MetadataVersion(7).Equals(null));
		}

		/// <summary>
		/// The relates-to id and the application sequences use fixed numbers, so the field tests
		/// can check them.
		/// </summary>
		private static WSDiscoveryMessage Create(string kind)
		{
			switch (kind)
			{
				case "Hello":
					HelloMessage hello = new HelloMessage();
					hello.Header.RelatesTo = new MessageId(new Uri("uuid:11111111-2222-3333-4444-555555555555"));
					hello.Header.ApplicationSequence = new ApplicationSequence(5, 9);
					hello.Header.ApplicationSequence.SequenceId = new Uri("urn:sequence");
					Describe(hello.Body);
					return hello;
				case "Bye":
					ByeMessage bye = new ByeMessage();
					bye.Header.ApplicationSequence = new ApplicationSequence(5, 10);
					bye.Body.EndpointReference = Endpoint();
					return bye;
				case "Probe":
					ProbeMessage probe = new ProbeMessage();
					Describe(probe.Body);
					// A Probe carries only types and scopes, so Describe's Xaddrs and metadata are
					// cleared.
					probe.Body.Xaddrs = null;
					probe.Body.Metadata = null;
					probe.Body.ServiceScopes.MatchBy = NORRIZO.WSDiscovery.Constants.Strcmp0ScopeMatch;
					return probe;
				case "ProbeMatches":
					ProbeMatchMessage probeMatches = new ProbeMatchMessage();
					probeMatches.Header.RelatesTo = new MessageId(new Uri("uuid:11111111-2222-3333-4444-555555555555"));
					// Two matches are added, so the whole list, not just one entry, must survive.
					probeMatches.Body.Matches.Add(Describe(new ServiceInfo()));
					probeMatches.Body.Matches.Add(Describe(new ServiceInfo()));
					return probeMatches;
				case "Resolve":
					ResolveMessage resolve = new ResolveMessage();
					resolve.Body.EndpointReference = Endpoint();
					return resolve;
				// The default case builds ResolveMatches, which is the one kind with no case of
				// its own.
				default:
					ResolveMatchMessage resolveMatches = new ResolveMatchMessage();
					resolveMatches.Header.RelatesTo = new MessageId(new Uri("uuid:11111111-2222-3333-4444-555555555555"));
					resolveMatches.Header.ApplicationSequence = new ApplicationSequence(5, 11);
					resolveMatches.Body.Matches.Add(Describe(new ServiceInfo()));
					return resolveMatches;
			}
		}

		/// <summary>
		/// Fills every field of a service description, each list with two entries so their order is
		/// checked: a type with and one without a namespace, an http and a urn scope, two Xaddrs,
		/// and metadata version 7 with the Model entry.
		/// </summary>
		private static ServiceInfo Describe(ServiceInfo serviceInfo)
		{
			serviceInfo.EndpointReference = Endpoint();
			serviceInfo.ServiceTypes = new ServiceTypeCollection();
			serviceInfo.ServiceTypes.Add(new ServiceType("Printer", "http://example.org/print"));
			serviceInfo.ServiceTypes.Add(new ServiceType("HelloWorldService"));
			serviceInfo.ServiceScopes = new ServiceScopeCollection();
			serviceInfo.ServiceScopes.Add(new ServiceScope("http://example.org/building/1"));
			serviceInfo.ServiceScopes.Add(new ServiceScope("urn:AmigoDemo"));
			serviceInfo.Xaddrs = new XaddrCollection();
			serviceInfo.Xaddrs.Add(new Uri("http://10.0.0.1:4445/a/service.asmx"));
			serviceInfo.Xaddrs.Add(new Uri("http://printer:8080/b"));
			serviceInfo.Metadata = new MetadataDictionary();
			serviceInfo.Metadata.MetadataVersion.Value = 7;
			serviceInfo.Metadata[Model] = "X100";
			return serviceInfo;
		}

		private static EndpointReference Endpoint()
		{
			EndpointReference endpointReference = new EndpointReference();
			endpointReference.Address.Value = new Uri("urn:uuid:0d4c1a2e-0000-4000-8000-000000000001");
			return endpointReference;
		}

		/// <summary>
		/// Scopes compare by prefix, so they are turned into strings to check their exact values.
		/// </summary>
		private static string[] Strings(ServiceScope[] scopes)
		{
			return Array.ConvertAll(scopes, delegate(ServiceScope scope) { return scope.ToString(); });
		}
	}
}
