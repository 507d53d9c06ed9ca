/*
 * Carries one queued send from SendBytes or SendString to the dispatch callback: payload, payload
 * protocol identifier and the optional success and failure callbacks, all fixed at construction.
 */
using System;

namespace VALMEBEX.IceLink.Reliable
{
    internal class SendMessageArgs
    {
        public long Ppi { get; private set; }

        public DataBuffer Buffer { get; private set; }

        public Action0 OnSuccess { get; private set; }

        public Action1<Exception> OnFailure { get; private set; }

        public SendMessageArgs(DataBuffer buffer, long ppi, Action0 onSuccess, Action1<Exception> onFailure)
        {
            this.Buffer = buffer;
            this.OnSuccess = onSuccess;
            this.OnFailure = onFailure;
            this.Ppi = ppi;
        }
    }
}
