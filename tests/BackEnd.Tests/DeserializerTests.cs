/*
 * Checks that Deserializer.DeserializeObject reads back what Serializer.SerializeObject writes,
 * for primitives, an enum, byte and nested arrays, a class, an IXmlSerializable type and a by-ref
 * type. RoundTrip wraps a value in a <p> element with the Serializer. Read then places that
 * element inside <root>, ahead of a sibling <next/>, and deserializes it. Every read asserts that
 * the reader stops on <next>, so a deserializer that consumes too little or too much fails
 * whatever value it returns. Further tests cover empty elements, unknown members and text that
 * cannot be parsed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using NORRIZO.WebServer;
using Xunit;

namespace BackEnd.Tests
{
	public enum Colour { Red, Green, Blue }

	/// <summary>
	/// Point mixes a public field, a public property backed by a private field, and a get-only
	/// property computed from X (X of 4 gives Twice 8).
	/// </summary>
	public class Point
	{
		public int X;
		public string Label;
		private double weight;

		public double Weight
		{
			get { return weight; }
			set { weight = value; }
		}

		public int Twice
		{
			get { return X * 2; }
		}
	}

	/// <summary>
	/// Note reads its text with ReadElementContentAsString, which consumes the whole element, so
	/// the round trip runs through its own ReadXml and WriteXml.
	/// </summary>
	public class Note : IXmlSerializable
	{
		public string Text;

		public XmlSchema GetSchema() { return null; }

		public void ReadXml(XmlReader reader) { Text = reader.ReadElementContentAsString(); }

		public void WriteXml(XmlWriter writer) { writer.WriteString(Text); }
	}

	/// <summary>
	/// Deserializer reads back what the Serializer writes, each kind of value, and consumes its element whole.
	/// </summary>
	public class DeserializerTests
	{
		/// <summary>
		/// Each row is one value the round trip must give back equal: the string has markup
		/// characters that XML escaping must restore and a trailing space, the DateTime carries
		/// extra ticks and local kind, and the jagged array checks arrays of arrays.
		/// </summary>
		public static IEnumerable<object[]> Values()
		{
			yield return new object[] { "text with <markup> & spaces " };
			yield return new object[] { 42 };
			yield return new object[] { -7L };
			yield return new object[] { 2.5 };
			yield return new object[] { true };
			yield return new object[] { 'q' };
			yield return new object[] { new DateTime(2026, 12, 10, 13, 45, 30, DateTimeKind.Local).AddTicks(1234567) };
			yield return new object[] { Colour.Blue };
			yield return new object[] { new byte[] { 0, 1, 254, 255 } };
			yield return new object[] { new int[] { 3, 1, 2 } };
			yield return new object[] { new string[][] { new string[] { "a", "b" }, new string[] { "c" } } };
		}

		[Theory]
		[MemberData(nameof(Values))]
		public void ReadsBackWhatSerializerWrites(object value)
		{
			// The type asked for is the value's runtime type, and xUnit's Assert.Equal compares
			// arrays element by element.
			Assert.Equal(value, RoundTrip(value, value.GetType()));
		}

		[Fact]
		public void ReadsClassesByPublicFieldsAndPropertiesAndArraysOfThem()
		{
			Point point = new Point();
			point.X = 4;
			point.Label = "corner";
			point.Weight = 0.5;

			// The second point keeps its defaults, so its Label must come back null.
			Point[] points = (Point[]) RoundTrip(new Point[] { point, new Point() }, typeof(Point[]));

			Assert.Equal(4, points[0].X);
			Assert.Equal("corner", points[0].Label);
			Assert.Equal(0.5, points[0].Weight);
			Assert.Null(points[1].Label);
		}

		[Fact]
		public void ReadsIXmlSerializableThroughReadXml()
		{
			Note note = new Note();
			note.Text = "written by WriteXml";

			Assert.Equal("written by WriteXml", ((Note) RoundTrip(note, typeof(Note))).Text);
		}

		[Fact]
		public void ReadsRefParameterAsItsElementType()
		{
			// A by-ref int type, as a ref parameter has, must be read as a plain int.
			Assert.Equal(5, RoundTrip(5, typeof(int).MakeByRefType()));
		}

		[Fact]
		public void EmptyElementGivesNullOrDefault()
		{
			// An empty <p/> gives null for reference types and the default for value types: 0 for
			// int, and Red, the Colour member whose value is 0.
			Assert.Null(Read("<p/>", typeof(string)));
			Assert.Null(Read("<p/>", typeof(Point)));
			Assert.Equal(0, Read("<p/>", typeof(int)));
			Assert.Equal(Colour.Red, Read("<p/>", typeof(Colour)));
		}

		[Fact]
		public void UnknownMemberOrBadValueThrows()
		{
			// Point has no member Y, so the deserializer must throw its own
			// DeserializationException, while non-numeric text for an int throws a
			// FormatException.
			Assert.Throws<DeserializationException>(delegate { Read("<p><Y>1</Y></p>", typeof(Point)); });
			Assert.Throws<FormatException>(delegate { Read("<p>many</p>", typeof(int)); });
		}

		private static object RoundTrip(object value, Type type)
		{
			// The Serializer writes only the content, so RoundTrip supplies the <p> element around
			// it and flushes so the StringWriter holds the whole text.
			StringWriter text = new StringWriter();
			XmlTextWriter writer = new XmlTextWriter(text);
			writer.WriteStartElement("p");
			Serializer.SerializeObject(value, writer);
			writer.WriteEndElement();
			writer.Flush();
			return Read(text.ToString(), type);
		}

		/// <summary>
		/// Reads the element, followed by a sibling that must be left for the next read.
		/// </summary>
		private static object Read(string element, Type type)
		{
			// IsStartElement moves past whitespace before it checks, so the line break and space
			// before <next/> do no harm; only a reader left inside <p> or moved past <next> fails.
			XmlTextReader reader = new XmlTextReader(new StringReader("<root>" + element + "\r\n <next/></root>"));
			reader.MoveToContent();
			reader.ReadStartElement("root");

			// IsEmptyElement is read before DeserializeObject moves the reader, so <p/> is
			// reported as empty.
			object value = Deserializer.DeserializeObject(type, reader, reader.IsEmptyElement);

			Assert.True(reader.IsStartElement("next"));
			return value;
		}
	}
}
