/*
 * Keeps running estimates of RTP upstream and downstream bitrates. Each cycle starts with
 * StartCollectingBWStats, which records a start time and the cumulative octet totals. Between
 * cycles, loss reports and remote REMB values feed smoothed state through their update methods.
 * ProcessBandwidthStats then turns the octet deltas into measured bitrates, adjusts the estimates
 * with UpdateBR using the smoothed loss, and caps the uplink estimate by REMB. It then clears the
 * per-cycle state, while the estimates themselves carry over. Only the loss updates and
 * ProcessBandwidthStats take _BandwidthUpdateLock.
 */
using System;

namespace VALMEBEX.IceLink.Rtp
{
	internal class BandwidthEstimator
	{
		#region Fields

		private static ILog _log = Log.GetLogger(typeof(BandwidthEstimator));
		/// <summary>
		/// A negative value means no loss report since the last reset, so the next report is taken
		/// as-is instead of being blended.
		/// </summary>
		private double _SmoothedUplinkPacketLoss = -1;
		private double _SmoothedDownlinkPacketLoss = -1;
		/// <summary>
		/// Measured bits per second over the last interval; it stays -1 when that direction carried
		/// no traffic, because ResetBWStats sets it back after every cycle.
		/// </summary>
		private long _ActualLatestUpstreamBitRate = -1;
		private long _ActualLatestDownstreamBitRate = -1;
		/// <summary>
		/// Start of the current measuring interval, which ProcessBandwidthStats treats as
		/// milliseconds; it stays -1 until StartCollectingBWStats runs.
		/// </summary>
		private long _LastBWStatsCollectionStartTimestamp = -1;
		private long _EstimatedDownstreamBitrate = -1;
		/// <summary>
		/// A value of zero or below means no REMB value has arrived since the last reset.
		/// </summary>
		private long _SmoothedUplinkBandwidthFromRemoteRemb = -1;
		private long _EstimatedUpstreamBitrate = -1;
		/// <summary>
		/// Serializes loss-ratio blending against ProcessBandwidthStats, which reads and then
		/// clears the smoothed values.
		/// </summary>
		private object _BandwidthUpdateLock;
		/// <summary>
		/// Weight given to each new sample; for example, a smoothed loss of 0.02 followed by a
		/// report of 0.10 gives 0.02·0.5 + 0.10·0.5 = 0.06.
		/// </summary>
		private static float _SmoothingFactor = 0.5f;
		/// <summary>
		/// Chains with -1, so the first interval that carries traffic seeds each estimate from the
		/// measured rate.
		/// </summary>
		public BandwidthEstimator()
			: this(-1)
		{
		}
		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="BandwidthEstimator"/> class.
		/// </summary>
		public BandwidthEstimator(long initialEstimatedDownstreamBitrate)
		{
			// A positive starting value skips the seeding step in ProcessBandwidthStats, so the
			// first downstream update adjusts this value instead.
			_EstimatedDownstreamBitrate = initialEstimatedDownstreamBitrate;
			_BandwidthUpdateLock = new object();
			OctetsSentSinceLastBWStatsCollectionStart = 0;
			OctetsReceivedSinceLastBWStatsCollectionStart = 0;
		}

		#endregion

		#region Properties
		/** <summary>
		*Octets sent since last bandwidth stats calculation
		*</summary>
		* <ignore />
		*/
		public long OctetsSentSinceLastBWStatsCollectionStart
		{
			get;
			set;
		}

		/** <summary>
		*Octets received since last bandwidth stats calculation
		*</summary>
		* <ignore />
		*/
		public long OctetsReceivedSinceLastBWStatsCollectionStart
		{
			get;
			set;
		}

		/** <summary>
		*Estimated downstream bitrate
		*</summary>
		* <ignore />
		*/
		public long EstimatedDownstreamBitrate
		{
			get
			{
				return _EstimatedDownstreamBitrate;
			}
			private set
			{
				_EstimatedDownstreamBitrate = value;
                
				if (_log.IsVerboseEnabled)
				{
                    // Divides bits per second by 1024², so 2,097,152 is logged as 2.
                    _log.Verbose(string.Format("RTP Bandwidth Estimator: Setting estimated downstream bitrate to {0} mbps.", (_EstimatedDownstreamBitrate / (1024 * 1024.0f)).ToString()));
				}
			}
		}
		/** <summary>
		*Estimated upstream bitrate
		*</summary>
		* <ignore />
		*/
		public long EstimatedUpstreamBitrate
		{
			get
			{
				return _EstimatedUpstreamBitrate;
			}
			private set
			{
				_EstimatedUpstreamBitrate = value;

				if (_log.IsVerboseEnabled)
				{
                    _log.Verbose(string.Format("RTP Bandwidth Estimator: Setting estimated upstream bitrate to {0} mbps.", (_EstimatedUpstreamBitrate / (1024 * 1024.0f)).ToString()));
				}
			}
		}
		#endregion

		#region Methods

		/// <summary>
		/// Starts collecting bandwidth stats
		/// </summary>
		/** <ignore />
		*/
		public void StartCollectingBWStats(long octetsSentRtp, long octetsReceivedRtp)
		{
			// Baseline time for the next ProcessBandwidthStats; that method never moves it, so
			// this must be called again for every cycle.
			_LastBWStatsCollectionStartTimestamp = Scheduler.GetCurrentTime();

			if (_log.IsVerboseEnabled)
			{
                _log.Verbose(string.Format("RTP Bandwidth Estimator: Resuming bandwidth stats collection at {0}.", _LastBWStatsCollectionStartTimestamp.ToString()));
			}

			// These are cumulative totals; ProcessBandwidthStats subtracts them from the totals it
			// is given to get the octets in the interval.
			OctetsSentSinceLastBWStatsCollectionStart = octetsSentRtp;
			OctetsReceivedSinceLastBWStatsCollectionStart = octetsReceivedRtp;
		}

		/// <summary>
		/// Updates loss-based estimates
		/// </summary>
		/** <ignore />
		*/
		public void UpdateLossBasedEstimatedAvailableBandwidth(double lossRatio, bool local)
		{
			lock (_BandwidthUpdateLock)
			{
				if (local)
				{
					// Exponential smoothing; for example, a previous 0.04 and a new report of 0
					// give 0.02.
					_SmoothedUplinkPacketLoss = (_SmoothedUplinkPacketLoss < 0) ? lossRatio : (_SmoothedUplinkPacketLoss * (1 - _SmoothingFactor) + lossRatio * _SmoothingFactor);
				}
				else
				{
					_SmoothedDownlinkPacketLoss = (_SmoothedDownlinkPacketLoss < 0) ? lossRatio : (_SmoothedDownlinkPacketLoss * (1 - _SmoothingFactor) + lossRatio * _SmoothingFactor);
				}
			}
		}

		private void LogBitrateParameters(long currentTime, long duration, double currentUpstreamPacketLoss, double currentDownstreamPacketLoss, bool logOutgoing, bool logIncoming)
		{
			string currentTimeString = currentTime.ToString();
			string durationString = duration.ToString();
			string estimatedUpstreamBitrateString = EstimatedUpstreamBitrate.ToString();
			string actualLatestUpstreamBitRateString = _ActualLatestUpstreamBitRate.ToString();
			string EstimatedDownstreamBitrateString = EstimatedDownstreamBitrate.ToString();
			string actualLatestDownstreamBitRate = _ActualLatestDownstreamBitRate.ToString();
			string currentUpstreamPacketLossString = currentUpstreamPacketLoss.ToString();
			string currentDownstreamPacketLossString = currentDownstreamPacketLoss.ToString();

			if (_log.IsVerboseEnabled)
			{
				if (logOutgoing)
				{
                    _log.Verbose(string.Format("RTP Bandwidth Estimator: Calculating upstream bitrate stats at {0}. Time interval: {1} ms, previous upstream bitrate estimate: {2} bps, actual upstream bitrate over the time interval: {3} bps, current packet loss ratio on upstream: {4}",
                        currentTimeString,
                        durationString,
                        estimatedUpstreamBitrateString,
                        actualLatestUpstreamBitRateString,
                        currentUpstreamPacketLossString
                    ));
				}
				if (logIncoming)
				{
                    _log.Verbose(string.Format("RTP Bandwidth Estimator: Calculating downstream bitrate stats at {0}. Time interval: {1} ms, previous downstream bitrate estimate: {2} bps, actual downstream bitrate over the time interval: {3} bps, current packet loss ratio on downstream: {4}",
                        currentTimeString,
                        durationString,
                        EstimatedDownstreamBitrateString,
                        actualLatestDownstreamBitRate,
                        currentDownstreamPacketLossString
                     ));
				}
			}
		}

		private void ResetBWStats()
		{
			if (_log.IsVerboseEnabled)
			{
				_log.Verbose(string.Format("RTP Bandwidth Estimator: Pausing bandwidth stats collection at {0}",Scheduler.GetCurrentTime()));
			}

			// Clears only the per-cycle inputs. The estimates, the baseline octet counts and the
			// start timestamp are left untouched.
			_SmoothedDownlinkPacketLoss = -1;
			_ActualLatestDownstreamBitRate = -1;

			_SmoothedUplinkPacketLoss = -1;
			_ActualLatestUpstreamBitRate = -1;

			_SmoothedUplinkBandwidthFromRemoteRemb = -1; 
		}

		/// <summary>
		/// Updates upstream bandwidth value based on the remote algo
		/// </summary>
		/// <param name="br"> bw value</param>
		/** <ignore />
		*/
		public void ProcessUplinkBandwidthFromRemoteRemb(long br)
		{
			// Zero or below counts as no prior value; for example, a previous 2,000,000 and a new
			// 1,000,000 give 1,500,000.
			_SmoothedUplinkBandwidthFromRemoteRemb = (long)((_SmoothedUplinkBandwidthFromRemoteRemb <= 0) ? (br) : (br * _SmoothingFactor + _SmoothedUplinkBandwidthFromRemoteRemb * (1 - _SmoothingFactor)));
		}
		
		/// <summary>
		/// Updates bandwidth stats.
		/// </summary>
		/// <param name="octetsSentRtp">Total RTP octets sent</param>
		/// <param name="octetsReceivedRtp">Total RTP octets received</param>
		/** <ignore />
		*/
		internal void ProcessBandwidthStats(long octetsSentRtp, long octetsReceivedRtp)
		{
			long currentTimestamp;
			long bitrateEstimateInterval; //ms
			bool outgoingIsActive = true;
			bool incomingIsActive = true;
			lock (_BandwidthUpdateLock)
			{
				currentTimestamp = Scheduler.GetCurrentTime();
				// Elapsed milliseconds since StartCollectingBWStats; a clock that runs backwards
				// throws.
				bitrateEstimateInterval = currentTimestamp - _LastBWStatsCollectionStartTimestamp;
				if (bitrateEstimateInterval < 0)
				{
					throw new Exception(String.Format("RTP Bandwidth Estimator: unexpected duration for bandwidth estimation. Current time: {0}, last estimate time: {1}, duration: {2}",
						currentTimestamp, _LastBWStatsCollectionStartTimestamp, bitrateEstimateInterval));
				}

				// Holds bits, not bytes: the octet delta times 8. For example, 125,000 octets over
				// 1000 ms gives 1000·1,000,000/1000 = 1,000,000 bps.
				long bytesSent = (octetsSentRtp - OctetsSentSinceLastBWStatsCollectionStart) * 8;
				
				// Zero means no traffic in this direction, so its estimate is left unchanged; a
				// negative delta means the totals went backwards and throws.
				if (bytesSent > 0)
				{
					_ActualLatestUpstreamBitRate = (1000 * bytesSent) / bitrateEstimateInterval;
				}
				else if (bytesSent < 0)
				{
					throw new Exception(String.Format("RTP Bandwidth Estimator: unexpected number of bytes sent. Octets sent: {0}, last octets sent: {1}, bytesSent: {2}", octetsSentRtp, OctetsSentSinceLastBWStatsCollectionStart, bytesSent));
				}
				else
				{
					outgoingIsActive = false;
				}

				long bytesReceived = (octetsReceivedRtp - OctetsReceivedSinceLastBWStatsCollectionStart) * 8;
				if (bytesReceived > 0)
				{
					_ActualLatestDownstreamBitRate = (1000 * bytesReceived) / bitrateEstimateInterval;
				}
				else if (bytesReceived < 0)
				{
					throw new Exception(String.Format("RTP Bandwidth Estimator: unexpected number of bytes received. Octets received: {0}, last octets received: {1}, bytesRecv: {2}", octetsReceivedRtp, OctetsReceivedSinceLastBWStatsCollectionStart, bytesReceived));
				}
				else
				{
					incomingIsActive = false;
				}

				// Without a loss report in this cycle, the loss is treated as 0, which lets
				// UpdateBR grow the estimate.
				double _UplinkUpdatedPacketLoss = (_SmoothedUplinkPacketLoss < 0) ? 0 : _SmoothedUplinkPacketLoss;
				double _DownlinkUpdatedPacketLoss = (_SmoothedDownlinkPacketLoss < 0) ? 0 : _SmoothedDownlinkPacketLoss;
				
				long br = _ActualLatestDownstreamBitRate;
				long bs = _ActualLatestUpstreamBitRate;

				//Set Inital values based on actual present speed.
                if (EstimatedUpstreamBitrate <= 0 & outgoingIsActive)
				{
                    EstimatedUpstreamBitrate = bs;
				}

				if (EstimatedDownstreamBitrate <= 0 & incomingIsActive)
				{
					EstimatedDownstreamBitrate = br;
				}
				
				//Update estimated value using different packet loss ratio update algorithm
				if (outgoingIsActive)
				{
                    // bs becomes the adjusted upstream rate. Up to this point it held the measured
                    // rate, and the decrease branch of UpdateBR depends on that value.
                    bs = UpdateBR(bs, EstimatedUpstreamBitrate, _UplinkUpdatedPacketLoss);
				}
				if (incomingIsActive)
				{
					br = UpdateBR(br, EstimatedDownstreamBitrate, _DownlinkUpdatedPacketLoss);
				}

				long uplinkBandwidthEstimate = bs;
				// A REMB value acts as a ceiling on the uplink estimate. It also replaces a
				// missing estimate (bs is -1 when nothing was sent), and it marks the uplink
				// active so that REMB alone can set the upstream estimate.
				if (_SmoothedUplinkBandwidthFromRemoteRemb > 0)
				{
					if (uplinkBandwidthEstimate <= 0 || _SmoothedUplinkBandwidthFromRemoteRemb < uplinkBandwidthEstimate)
					{
						uplinkBandwidthEstimate = _SmoothedUplinkBandwidthFromRemoteRemb;
					}
					outgoingIsActive = true;
				}

				
				LogBitrateParameters(currentTimestamp, bitrateEstimateInterval, _UplinkUpdatedPacketLoss, _DownlinkUpdatedPacketLoss, outgoingIsActive, incomingIsActive);
				// These writes go through the private setters, which log the new value in Mbps.
				if (incomingIsActive)
				{
					EstimatedDownstreamBitrate = br;
				}
				if (outgoingIsActive)
				{
                    EstimatedUpstreamBitrate = uplinkBandwidthEstimate;
				}

				// Runs inside the lock, so no loss report can land between computing the estimates
				// and clearing their inputs.
				ResetBWStats();
			}
		}

		/// <summary>
		/// Below 1% loss, the previous estimate grows 5%. From 1% to 5% inclusive, it is kept.
		/// Above 5%, the measured rate is scaled by (1 − loss/2); for example, a loss of 0.2 on
		/// 1,000,000 bps gives 900,000.
		/// </summary>
		private long UpdateBR(long calculatedBR, long previousBREstimate, double lossRatio)
		{
			double br = -1;
			if (lossRatio == 0)
			{
				// A zero ratio still falls in the below-1% branch, so the estimate grows.
				lossRatio = 0.000001;
			}
            if (lossRatio < 0.01) //Up to 1%
			{
                br = 1.05 * previousBREstimate; //Increase by 5% of the previous value
			}
            else if (lossRatio >= 0.01 && lossRatio <= 0.05) //1% - 5%
			{
                br = previousBREstimate; // No change
			}
            else //5% and above
			{
                br = (1 - 0.5 * lossRatio) * calculatedBR; //Decrease proportional to packet loss ratio
			}
			return (long)br;
		}
		#endregion
	}
}
