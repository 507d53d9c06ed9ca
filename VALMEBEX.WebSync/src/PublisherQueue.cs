/*
 * Batches publications on a background thread. AddPublication appends to a shared list under
 * PublicationsLock and pulses it. Start launches Loop, which takes a batch and waits on the
 * condition when the list is empty. It then calls Publisher.PublishMany outside the lock. On
 * success it raises Published with the returned array. On failure it re-queues the batch and
 * raises Exception. Stop clears Active and pulses so a waiting Loop wakes up and exits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace VALMEBEX.WebSync
{
	public class PublisherQueue
	{
		private bool Active;
		private List<Publication> Publications = new List<Publication>();
		private ManagedCondition PublicationsLock = new ManagedCondition();
		private Publisher _Publisher;
		private object StateLock = new object();
		private ManagedThread Thread;

		public event SingleAction<Publication[]> Published;
		public event SingleAction<System.Exception> Exception;

		public PublisherQueue(Publisher publisher)
		{
			if (publisher == null)
			{
				throw new System.Exception("publisher cannot be null.");
			}

			this._Publisher = publisher;
			MaxBatchSize = 1000;
		}

		public Publisher Publisher
		{
			get { return _Publisher; }
		}

		public int MaxBatchSize { get; set; }

		public void AddPublication(Publication publication)
		{
			lock (PublicationsLock)
			{
				Publications.Add(publication);

				// begin the process
				PublicationsLock.Pulse();
			}
		}

		/// <summary>
		/// Callers must hold PublicationsLock. Because Math.Min never exceeds Count, a non-positive
		/// MaxBatchSize means the whole list is taken: with 2500 queued and MaxBatchSize 1000, it
		/// takes 1000 and leaves 1500; with MaxBatchSize 0 and 5 queued, it takes all 5; with an
		/// empty list it returns an empty array.
		/// </summary>
		private Publication[] StealPublications()
		{
			int batchLength = Math.Min(MaxBatchSize, Publications.Count);
			if (batchLength <= 0)
			{
				batchLength = Publications.Count;
			}
			var localPublications = new Publication[batchLength];
			for (int x = 0; x < localPublications.Length; x++)
			{
				localPublications[x] = Publications[x];
			}

			Publications.RemoveRange(0, localPublications.Length);

			return localPublications;
		}

		public void Start()
		{
			lock (StateLock)
			{
				// A second Start while running returns early, so only one Loop thread is created.
				if (Active)
				{
					return;
				}
				Active = true;
			}
			Thread = new ManagedThread(new SingleAction<ManagedThread>(Loop));
			Thread.IsBackground = true;
			Thread.Start();
		}

		public void Stop()
		{
			lock (StateLock)
			{
				if (!Active)
				{
					return;
				}
				Active = false;
			}
			lock (PublicationsLock)
			{
				// stop delay in the thread
				PublicationsLock.Pulse();
			}
		}

		void Loop(ManagedThread thread)
		{
			while (Active)
			{
				thread.LoopBegin();

				Publication[] localPublications;

				lock (PublicationsLock)
				{
					localPublications = StealPublications();
					if (localPublications.Length == 0)
					{
						// Halt is paired with the Pulse in AddPublication and Stop. After a wake
						// from Stop the second steal may be empty, and the loop then rechecks
						// Active and exits.
						PublicationsLock.Halt();
						localPublications = StealPublications();
					}
				}

				if (localPublications.Length > 0)
				{
					System.Exception localException = null;
					try
					{
						localPublications = Publisher.PublishMany(localPublications);
					}
					catch (System.Exception ex)
					{
						localException = ex;
					}

					if (localException == null)
					{
						var localPublished = Published;
						if (localPublished != null)
						{
							localPublished(localPublications);
						}
					}
					else
					{
						// add back to the queue here

						lock (PublicationsLock)
						{
							// PublishMany threw, so this is still the original batch. It goes
							// after anything added in the meantime, and because the list is now
							// non-empty, the next pass retries it without waiting.
							foreach (var localPublication in localPublications)
							{
								Publications.Add(localPublication);
							}
						}

						var onException = Exception;
						if (onException != null)
						{
							onException(localException);
						}
					}
				}

				thread.LoopEnd();
			}
		}
	}
}
