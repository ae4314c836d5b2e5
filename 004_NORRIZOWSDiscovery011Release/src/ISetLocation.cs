/*
 * Declares a one-method contract for receiving a location as a Uri.
 */
using System;

namespace NORRIZO
{
	public interface ISetLocation
	{
		void SetLocation(Uri location);
	}
}
