/*
 * Supplies a stored password to the OpenSSL reader as a new char array on each call, or null if
 * none was given.
 */
using System;

using Org.BouncyCastle.OpenSsl;

namespace Org.BouncyCastle.OpenSsl
{
	[Serializable]
	public class MyPasswordFinder : IPasswordFinder
	{
		private string password;

		public MyPasswordFinder(string passwd)
		{
			this.password = passwd;
		}

		public char[] GetPassword()
		{
			return password == null ? null : password.ToCharArray();
		}
	}
}
