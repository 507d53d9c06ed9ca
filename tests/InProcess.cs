using System;
using System.Threading;
using VALMEBEX.IceLink;

namespace VALMEBEX.Tests
{
	/// <summary>
	/// What the tests that link conferences in one process share: one conference's signalling
	/// handed to another, and a bounded wait.
	/// </summary>
	internal static class InProcess
	{
		/// <summary>
		/// Hands the offer/answer and candidates of one conference to another as JSON on a pool
		/// thread, the way a network would deliver them.
		/// </summary>
		public static void Forward(Conference from, string fromId, Conference to)
		{
			from.OnLinkOfferAnswer += e =>
			{
				string json = e.OfferAnswer.ToJson();
				ThreadPool.QueueUserWorkItem(_ => to.ReceiveOfferAnswer(OfferAnswer.FromJson(json), fromId));
			};
			from.OnLinkCandidate += e =>
			{
				string json = e.Candidate.ToJson();
				ThreadPool.QueueUserWorkItem(_ => to.ReceiveCandidate(Candidate.FromJson(json), fromId));
			};
		}

		/// <summary>
		/// Polls a condition until it holds or the time is up, and returns its last value. A
		/// condition that holds is not called again, so it may be an action that reports success.
		/// </summary>
		public static bool WaitFor(Func<bool> condition, int milliseconds)
		{
			DateTime deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
			while (DateTime.UtcNow < deadline)
			{
				if (condition())
				{
					return true;
				}
				Thread.Sleep(20);
			}
			return condition();
		}
	}
}
