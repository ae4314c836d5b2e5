using System.Net.Sockets;
using System.Text;

namespace NORRIZO.WebServer
{
	public class Utf8NoBomEncoding : UTF8Encoding // class to skip generating preamble when adding utf8 referneces to stream
	{
		private static Utf8NoBomEncoding instance = new Utf8NoBomEncoding();

		/// <summary>
		/// An empty preamble means writers using this encoding emit no byte order mark.
		/// </summary>
		public override byte[] GetPreamble()
		{
			return _preamble;
		}

		private static readonly byte[] _preamble = new byte[0];

		public static Utf8NoBomEncoding Instance		
		{	
			get
			{
				return instance;
			}
		}
	}
}
