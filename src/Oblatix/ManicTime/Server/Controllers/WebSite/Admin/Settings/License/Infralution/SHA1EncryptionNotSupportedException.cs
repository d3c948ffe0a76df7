/*
 * Defines an Exception subclass with the three standard constructors, each passing its message and
 * inner exception straight to Exception, and adds no state.
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;

public class SHA1EncryptionNotSupportedException : Exception
{
	public SHA1EncryptionNotSupportedException()
	{
	}

	public SHA1EncryptionNotSupportedException(string message) : base(message)
	{
	}
	
	public SHA1EncryptionNotSupportedException(string message, Exception inner) : base(message, inner)
	{
	}
}	
