/*
 * Two exception types: a login failure that carries a settable uri, and a session end with a fixed
 * message and an optional cause.
 */
using System;

namespace Valnerel
{
	public class LoginException : Exception
	{
		public string uri;

		public LoginException(string message) : base(message)
		{
		}
	}

	public class SessionTerminatedException : Exception
	{
		public SessionTerminatedException() : base("Session terminated")
		{
		}

		public SessionTerminatedException(Exception inner) : base("Session terminated", inner)
		{
		}
	}
}
