/*
 * Resolves a host name asynchronously and passes the caller an array of address strings together
 * with its state object. ResolveCallback runs when the lookup completes, lists IPv4 addresses
 * ahead of IPv6 ones, and calls Callback on whichever thread completes the lookup.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace VALMEBEX
{
	public class DnsRequest
	{
		public string Name
		{
			get;
			private set;
		}

		public DoubleAction<string[], object> Callback
		{
			get;
			private set;
		}

		public object State
		{
			get;
			private set;
		}

		public DnsRequest(string name, DoubleAction<string[], object> callback, object state)
		{
			Name = name;
			Callback = callback;
			State = state;
		}

		public void Resolve()
		{
			System.Net.Dns.BeginGetHostAddresses(Name, new AsyncCallback(ResolveCallback), null);
		}

		private void ResolveCallback(IAsyncResult asyncResult)
		{
			List<string> endpoints = new List<string>();

			try
			{
				IPAddress[] addresses = System.Net.Dns.EndGetHostAddresses(asyncResult);

				foreach (IPAddress address in addresses)
				{
					if (address.AddressFamily == AddressFamily.InterNetwork)
						endpoints.Add(address.ToString());
				}
				foreach (IPAddress address in addresses)
				{
					if (address.AddressFamily == AddressFamily.InterNetworkV6)
						endpoints.Add(address.ToString());
				}
			}
			catch (Exception e)
			{
				Log.Error(string.Format("Could not resolve DNS name '{0}'.", Name), e);
			}

			// If the lookup failed or gave no IPv4 or IPv6 address, the original name is passed
			// back as the only entry, so the callback never receives an empty array from here.
			if (endpoints.Count == 0)
				endpoints.Add(Name);

			Callback(endpoints.ToArray(), State);
		}
	}
}
