/*
 * Starts an asynchronous lookup through DnsRequest. If starting it throws, the error is logged and
 * the callback is called at once with an empty array.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace VALMEBEX
{
	public static class Dns
	{
		public static void Resolve(string name, DoubleAction<string[], object> callback, object state)
		{
			try
			{
				DnsRequest request = new DnsRequest(name, callback, state);
				request.Resolve();
			}
			catch (Exception e)
			{
				Log.Error(string.Format("Could not resolve DNS name '{0}'.", name), e);
				callback(new string[]{ }, state);
			}
		}
	}
}
