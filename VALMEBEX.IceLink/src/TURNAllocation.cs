using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents a TURN allocation.
    /// </summary>
    abstract class TURNAllocation
	{
        /// <summary>
        /// The lists are changed only under their locks; readers iterate the array snapshots, which
        /// are swapped whole so they never change under iteration.
        /// </summary>
        private List<TURNPermission> _PermissionsList = new List<TURNPermission>();
        private List<TURNChannelBinding> _ChannelBindingsList = new List<TURNChannelBinding>();
        private TURNPermission[] _Permissions = new TURNPermission[0];
        private TURNChannelBinding[] _Channels = new TURNChannelBinding[0];
        private object _PermissionsLock = new object();
        private object _ChannelBindingsLock = new object();
        private DateTime Expires;
        private int _LastLifetime;
        private SingleAction<TransportAddress> OnExpires;
        private TimeoutTimer ExpirationTimer;
        private const int MillisecondsPerSecond = 1000;

        /// <summary>
        /// Creates a TURN allocation.
        /// </summary>
        /// <param name="transactionId">The transaction Id.</param>
        /// <param name="reservation">The reservation.</param>
        /// <param name="clientAddress">The client address.</param>
        /// <param name="username">The username.</param>
        /// <param name="realm">The realm.</param>
        /// <param name="lifetime">The lifetime.</param>
        /// <param name="onExpires">A method to execute when the allocation expires.</param>
        public TURNAllocation(byte[] transactionId, byte[] reservation, TransportAddress clientAddress, string username, string realm, int lifetime, SingleAction<TransportAddress> onExpires)
		{
            if (transactionId == null)
            {
                throw new Exception("transactionId cannot be null");
            }
            if (clientAddress == null)
            {
                throw new Exception("clientAddress cannot be null");
            }
            if (username == null)
            {
                throw new Exception("username cannot be null");
            }
            if (realm == null)
            {
                throw new Exception("realm cannot be null");
            }
            TransactionId = transactionId;
            Reservation = reservation;
            ClientAddress = clientAddress;
            Username = username;
            Realm = realm;
            OnExpires = onExpires;
            // Starts the expiration timer; the lifetime is in seconds.
            UpdateTimeToExpiry(lifetime);
		}

        /// <summary>
        /// Gets the transaction Id.
        /// </summary>
        public byte[] TransactionId
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the reservation.
        /// </summary>
        public byte[] Reservation
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the local IP address.
        /// </summary>
        public abstract string LocalIPAddress
        {
            get;
        }

        /// <summary>
        /// Gets the local port.
        /// </summary>
        public abstract int LocalPort
        {
            get;
        }

        /// <summary>
        /// Closes the allocation.
        /// </summary>
        public abstract void Close();

        /// <summary>
        /// Gets the client address.
        /// </summary>
        public TransportAddress ClientAddress
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the username.
        /// </summary>
        public string Username
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the realm.
        /// </summary>
        public string Realm
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the last lifetime.
        /// </summary>
        public int LastLifetime
        {
            get
            {
                return _LastLifetime;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the allocation is expired.
        /// </summary>
        public bool IsExpired
        {
            get
            {
                return DateTime.UtcNow.Ticks > Expires.Ticks;
            }
        }

		/// <summary>
		/// Gets the allocation permissions.
		/// </summary>
		public TURNPermission[] Permissions
		{
		    get
            {
                return _Permissions;
            }
		}

		/// <summary>
		/// Gets the allocation channel bindings.
		/// </summary>
		public TURNChannelBinding[] ChannelBindings
		{
		    get
            {
                return _Channels;
            }
		}

        /// <summary>
        /// Refreshes the allocation lifetime.
        /// </summary>
        /// <param name="lifetime">The lifetime.</param>
        /// <returns>True if the allocation could be refreshed.</returns>
        public bool Refresh(int lifetime)
		{
            return UpdateTimeToExpiry(lifetime);
		}

		/// <summary>
		/// Returns false if the running timer cannot be stopped, for example when it has already
		/// fired, leaving the expiry unchanged.
		/// </summary>
		private bool UpdateTimeToExpiry(int lifetime)
		{
            // Determine if we can stop the expiration timer.
            if (ExpirationTimer == null || ExpirationTimer.Stop())
            {
                _LastLifetime = lifetime;
                Expires = DateTime.UtcNow.AddSeconds(lifetime);

                // Restart the expiration timer.
                ExpirationTimer = new TimeoutTimer(new SingleAction<object>(ExpiredCallback), null);
                try
                {
                    // Converts to milliseconds, e.g. 600 s becomes 600000 ms. If the timer fails
                    // to start, Expires still applies but OnExpires never fires.
                    ExpirationTimer.Start(lifetime * MillisecondsPerSecond);
                }
                catch (Exception ex)
                {
                    Log.Error("Could not start TURN allocation expiration timer.", ex);
                }
                return true;
            }
            return false;
		}

        /// <summary>
        /// Reports the client address so the owner can find and remove this allocation.
        /// </summary>
        private void ExpiredCallback(object state)
        {
            if (OnExpires != null)
            {
                OnExpires(ClientAddress);
            }
        }

        /// <summary>
        /// Add a permission to the allocation.
        /// </summary>
        /// <param name="remoteIPAddress">The IP address of the remote peer.</param>
        /// <returns>True if the permission was newly created.</returns>
        public bool AddPermission(string remoteIPAddress)
        {
            lock (_PermissionsLock)
            {
                // Expired entries are pruned while scanning; d is stepped back after each removal
                // so no entry is skipped.
                for (var d = 0; d < _PermissionsList.Count; d++)
                {
                    var permission = _PermissionsList[d];

                    // Remove any expired permissions.
                    if (permission.IsExpired)
                    {
                        _PermissionsList.RemoveAt(d);
                        d--;
                        continue;
                    }

                    // Refresh an existing permission for the IP.
                    if (permission.Address == remoteIPAddress)
                    {
                        // An existing permission gets a fresh 24-hour window and no new entry is
                        // added.
                        permission.ExtendTimeToExpiry();
                        return false;
                    }
                }
                // The snapshot is rebuilt only on add, so removals during pruning show up in
                // Permissions only after the next add.
                _PermissionsList.Add(new TURNPermission(remoteIPAddress));
                _Permissions = _PermissionsList.ToArray();
            }
            return true;
        }

        /// <summary>
        /// Adds a channel binding to the allocation.
        /// </summary>
        /// <param name="remoteAddress">The remote address.</param>
        /// <param name="channelNumber">The channel number.</param>
        /// <returns>True if the channel binding was newly created.</returns>
        public bool AddChannelBinding(TransportAddress remoteAddress, int channelNumber)
        {
            lock (_ChannelBindingsLock)
            {
                for (var d = 0; d < _ChannelBindingsList.Count; d++)
                {
                    var channel = _ChannelBindingsList[d];

                    // Remove any expired bindings.
                    if (channel.IsExpired)
                    {
                        _ChannelBindingsList.RemoveAt(d);
                        d--;
                        continue;
                    }

                    // Allow duplicate bindings.
                    if (channel.ChannelNumber == channelNumber && channel.Address.Equals(remoteAddress))
                    {
                        channel.ExtendTimeToExpiry();
                        return false;
                    }

                    // Fail on duplicate addresses with different channel numbers.
                    if (channel.Address.Equals(remoteAddress))
                    {
                        if (Log.IsErrorEnabled)
                        {
                            Log.ErrorFormat("Could not process channel-bind request for {0} - address is bound to a different channel number.", new[] { remoteAddress.ToString() });
                        }
                        throw new STUNBadRequestException();
                    }

                    // Fail on duplicate channel numbers.
                    if (channel.ChannelNumber == channelNumber)
                    {
                        if (Log.IsErrorEnabled)
                        {
                            Log.ErrorFormat("Could not process channel-bind request for {0} - channel number is already in use.", new[] { remoteAddress.ToString() });
                        }
                        throw new STUNBadRequestException();
                    }
                }
                // Rebuilding the snapshot also drops any expired bindings pruned above.
                _ChannelBindingsList.Add(new TURNChannelBinding(remoteAddress, channelNumber));
                _Channels = _ChannelBindingsList.ToArray();

                // The channel-bind request also installs/refreshes a permission for the IP.
                AddPermission(remoteAddress.IPAddress);
            }
            return true;
        }

        /// <summary>
        /// Determines if a permission exists for an IP address.
        /// </summary>
        /// <param name="remoteIPAddress">The IP address.</param>
        /// <returns>True if the permission exists and is not expired.</returns>
        public bool HasPermission(string remoteIPAddress)
        {
            // This reads the snapshot without a lock, so it can miss a permission added at the
            // same moment.
            foreach (var permission in _Permissions)
            {
                if (permission.Address == remoteIPAddress && !permission.IsExpired)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Determines if a channel binding exists for a channel number.
        /// </summary>
        /// <param name="channelNumber">The channel number.</param>
        /// <returns>The address if the channel binding exists and is not expired; otherwise, null.</returns>
        public TransportAddress HasChannelBindingNumber(int channelNumber)
        {
            foreach (var channelBinding in _Channels)
            {
                if (channelBinding.ChannelNumber == channelNumber && !channelBinding.IsExpired)
                {
                    return channelBinding.Address;
                }
            }
            return null;
        }

        /// <summary>
        /// Determines if a channel binding exists for an address.
        /// </summary>
        /// <param name="remoteAddress">The remote address.</param>
        /// <returns>The channel number if the channel binding exists and is not expired; otherwise, 0.</returns>
        public int HasChannelBindingAddress(TransportAddress remoteAddress)
        {
            foreach (var channelBinding in _Channels)
            {
                if (channelBinding.Address.Equals(remoteAddress) && !channelBinding.IsExpired)
                {
                    return channelBinding.ChannelNumber;
                }
            }
            // Zero means no binding, so zero must never be used as a channel number.
            return 0;
        }
    }
}
