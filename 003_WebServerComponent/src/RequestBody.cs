using System;
using System.Text;

namespace NORRIZO.WebServer
{
	/// <summary>
	/// Collects the body of a request, sent as a whole or chunked.
	/// </summary>
	public class RequestBody
	{	
		#region CHUNKED DEFINITIONS

		# region WORK OF SHIT
		private const int CR = 13;
		private const int LF = 10;
		private const int ChunkSizeUnknown = -1;
		# endregion
		
		#endregion

		#region result from the processing a chunk or body
		public enum ProcessResult 
		{
			Finished = 0,
			NeedMoreData = 1,
			Overflow = 2
		}
		#endregion
		
		#region NEW CHUNKED VARIABLES
		
		// Total processed data (payload)
		int dataProcessed = 0;

		// The actual chunk size that will be collected (a chunk contains only one chunk size field)
		int chunkSize;

		// The needed amount of bytes needed to process the chunk
		int chunkNeeds;

		// The size of the body - only relevant to non-chunked requests.
		int bodySize;

		// Left-over from the processing - relevant to chunked requests.
		byte[] leftover = null;

		// Length of the left-over
		int leftoverLength = 0;

		// Chunk or no chunk?
		bool chunked;

		// The request (message)
		byte[] payload;

		#endregion
		//################################################################################
		#region Instance interface
		//################################################################################
		#region Constructor and Destructor
		/// <summary>
		/// Constructs an instance of RequestBody.
		/// </summary>
		/// <param name="chunked">True if the requestbody will be sent as 'chunked'.</param>
		public RequestBody(bool chunked, int bodySize)
		{
			#region NEW CHUNKED CODE
			this.chunked = chunked;
			this.chunkSize = ChunkSizeUnknown;
			this.chunkNeeds = ChunkSizeUnknown;
			this.payload = new byte[0];
			this.leftover = null;
			this.leftoverLength = 0;
			this.bodySize = bodySize;
			this.dataProcessed = 0;
			#endregion
		}
		#endregion

		#region DEBUG-ONLY

		/// <summary>
		/// Returns the payload array itself, not a copy.
		/// </summary>
		public byte[] Payload 
		{
			get { return payload; }
		}

		#endregion

		/// <summary>
		/// Call once per read until Finished or Overflow. For a plain body, e.g. bodySize 100:
		/// reads of 60 and 40 give Finished, and a further byte gives Overflow.
		/// </summary>
		public ProcessResult Process(byte[] data, int dataLength)
		{			
			if (chunked)
				return ProcessChunked(data, dataLength);
			else
			{
				ProcessPayload(data, 0, dataLength);
				dataProcessed += dataLength;

				// With bodySize 0 the result is always NeedMoreData, never Finished.
				if (bodySize == 0) // Body is zero, just a body header 
					return ProcessResult.NeedMoreData ;
	
				if (dataProcessed == bodySize)
					return ProcessResult.Finished;

				if (dataProcessed > bodySize)
					return ProcessResult.Overflow;

				return ProcessResult.NeedMoreData;

			}
		}

		#region NEW CHUNKED CODE

		/// <summary>
		/// Process a chunked body. Ie. collect chunk sizes and and write data.
		/// </summary>
		/// <param name="data"></param>
		private ProcessResult ProcessChunked(byte[] data, int dataLength) 
		{
			ProcessResult result = ProcessResult.NeedMoreData;

			// Position pointer
			int pos = 0;
			
			// The data to process
			byte[] data2;
			int dataLength2 = 0;
			
			// Bytes kept by the previous call go in front of the new data.
			if (leftover != null) 
			{	
				data2 = new byte[dataLength + leftoverLength];
			
				leftover.CopyTo(data2, 0);
				data.CopyTo(data2, leftoverLength);

				// Give leftover to data2
				
				dataLength2 = dataLength + leftoverLength;
				
				leftover = null;
				leftoverLength = 0;
			}
			else
			{
				data2 = data;
				dataLength2 = dataLength;
			}

			while (pos < dataLength2) 
			{
				/* State 1 - No chunk size available - collect it */
				if (chunkSize == ChunkSizeUnknown) 
				{
					// Look for a CRLF
					int i = pos;

					while (i < (dataLength2 - 1) && !(data2[i] == CR && data2[i + 1] == LF)) 
						i++;

					// Without a CRLF, the partial size line is kept and scanned again next call.
					if (i < (dataLength2 - 1)) 
					{
						string size = Encoding.ASCII.GetString(data2, pos, i - pos);

						#region RFC chunk-size definition
						// Chunk extensions after ";" are dropped, e.g. "1a;name=x" gives 26.
						int index = size.IndexOf(";");
						if (index != -1)
							size = size.Substring(0, index);
						#endregion

						// A size that is not hex ends processing with Overflow.
						if (!Int32.TryParse(size, System.Globalization.NumberStyles.HexNumber, null, out chunkSize))
							return ProcessResult.Overflow;
						// Data plus trailing CRLF, e.g. size 26 needs 28 bytes.
						chunkNeeds = chunkSize + 2; // chunk size, CRLF
						
						// For the last chunk, pos stays on the size line's CRLF so that the CRLF
						// CRLF search includes it.
						if (chunkSize == 0) // This is the last chunk, dont skip past CRLF now...
							pos = i;
						else
							pos = i + 2; // Skip past first CRLF
					} 
					else 
					{
						leftoverLength = dataLength2 - pos;
						leftover = new byte[leftoverLength];
						
						Array.Copy(
							data2,
							pos,
							leftover,
							0,
							leftoverLength);

						break;
					}
				}

				/* State 2 - We know the chunk size, but we have processed all the data or there's to little - quit */
				if (chunkSize == 0) 
				{
					// Look for a CRLF CRLF
					int i = pos;

					while (i < (dataLength2 - 3) && !
						( data2[i] == CR &&
						  data2[i+1] == LF &&
						  data2[i+2] == CR && 
						  data2[i+3] == LF) ) 
						i++;

					if (i < (dataLength2 - 3)) 
					{
						// Finished only if the terminator ends the data exactly; extra bytes mean
						// Overflow.
						if (i == (dataLength2 - 4))
							result = ProcessResult.Finished;
						else
							result = ProcessResult.Overflow;

						break;
					} 
					else 
					{
						// chunkSize stays 0, so the next call resumes the end search over these
						// bytes.
						leftoverLength = dataLength2 - pos;
						leftover = new byte[leftoverLength];
						
						Array.Copy(
							data2,
							pos,
							leftover,
							0,
							leftoverLength);

						break;		
					}
				}
				
				/* State 3 - We know the chunk size, and have enough data - process it */
				if (dataLength2 - pos >= chunkNeeds)
				{
					// The trailing CRLF is consumed but not stored; when chunkNeeds is 1 or 2,
					// nothing is stored.
					if(chunkNeeds-2 > 0) // minus chunk ending CRLF
						ProcessPayload(data2, pos, chunkNeeds - 2);
					
					pos += chunkNeeds;

					chunkSize = ChunkSizeUnknown;
					chunkNeeds = ChunkSizeUnknown;
				}

				/* State 4 - There'ss to little data to complete this chunk - process and continue */
				else
				{
					// E.g. size 26 with 27 bytes present: 26 are stored, chunkNeeds becomes 1, and
					// the LF is consumed next call without being stored.
					if( (dataLength2 - pos) == (chunkNeeds-1))
					{ // dont process last CR (should be last LF)
						ProcessPayload(data2, pos, (dataLength2 - pos)-1);
					}
					else
					{
						ProcessPayload(data2, pos, dataLength2 - pos);
					}
					
					chunkNeeds -= (dataLength2 - pos);

					break;
				}
				
			}

			return result;
		}

		private void ProcessPayload(byte[] data, int startIndex, int length) 
		{
			// Each append copies the whole payload so far into a new array.
			byte[] newPayload = new byte[payload.Length + length];
			
			Array.Copy(payload, 0, newPayload, 0, payload.Length);
			Array.Copy(data, startIndex, newPayload, payload.Length, length);

			payload = newPayload;
		}

		#endregion

		//################################################################################
		#endregion
	}
}
