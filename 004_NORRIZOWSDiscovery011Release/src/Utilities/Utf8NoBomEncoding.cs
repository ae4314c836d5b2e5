using System.Text;

namespace NORRIZO.WSDiscovery.Utilities
{
	internal class Utf8NoBomEncoding : UTF8Encoding
	{
		public Utf8NoBomEncoding() : base(false)
		{}

		static Utf8NoBomEncoding instance = new Utf8NoBomEncoding();
		public static Utf8NoBomEncoding Instance { get { return instance; } }

		private static readonly byte[] _preamble = new byte[0]; // We use an empty array so we don't allocate any extra memory on each call to GetPreamble()
		/// <summary>
		/// An empty preamble means writers using this encoding never emit a byte order mark.
		/// </summary>
		public override byte[] GetPreamble()
		{
			return _preamble;
		}
	}
}
