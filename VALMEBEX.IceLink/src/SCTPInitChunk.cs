/*
 * Reads and writes an SCTP INIT chunk: a fixed 20-byte part followed by optional TLV parameters.
 * GetBytes writes the type, a zero flags byte and the five fixed fields, then appends each
 * optional parameter that is set, and finally inserts the chunk length at index 2 once the size is
 * known. ParseBytes reads the fixed fields, then walks the parameters from offset 20 up to the
 * declared length, filling the matching properties and collecting parameters that must be reported
 * back. GenerateAdditionalSupportedExtensions turns the capability flags into a Supported
 * Extensions list when sending; UpdateSupportedFunctionalityFromTheListOfSupportedExtensions does
 * the reverse when receiving. Both directions create or flag the same shared capability objects:
 * partial reliability, authenticated chunks and address reconfiguration.
 */
using System;
using System.Collections.Generic;


namespace VALMEBEX.IceLink
{
	/// <summary>
	/// SCTP Init Chunk class.
	/// </summary>
	internal class SCTPInitChunk : SCTPControlChunk
	{
		/// <summary>
		/// Create an instance of the SCTPInitChunk object.
		/// </summary>
		/// <param name="initiateTag">a <see cref="T:long"/></param>
		/// <param name="a_rwnd">a <see cref="T:long"/></param>
		/// <param name="os">a <see cref="T:int"/></param>
		/// <param name="mis">a <see cref="T:int"/></param>
		/// <param name="itsn">a <see cref="T:long"/></param>
		public SCTPInitChunk (long initiateTag, long a_rwnd, int os, int mis, long itsn)
		{
			// The longer constructor chains through this one, so every instance starts with
			// bundling disabled, the Init chunk type and Unrecognized false.
			CanBundleWithDataAndSACKChunks = false;
			chunkType = SCTPChunkType.Init;
			InitiateTag = initiateTag;
			A_RWND = a_rwnd;
			OS = os;
			MIS = mis;
			ITSN = itsn;
			this.Unrecognized = false;
		}

		/// <summary>
		/// Create an instance of the SCTPInitChunk object.
		/// </summary>
		/// <param name="initiateTag">a <see cref="T:long"/></param>
		/// <param name="a_rwnd">a <see cref="T:long"/></param>
		/// <param name="os">a <see cref="T:int"/></param>
		/// <param name="mis">a <see cref="T:int"/></param>
		/// <param name="itsn">a <see cref="T:long"/></param>
		/// <param name="ipv4Addresses">a <see cref="T:SCTPIPv4ChunkParameter[]"/></param>
		/// <param name="partialReliabilityParameters">a <see cref="SCTPPartialReliabilitySupportParameters"/></param>
		/// <param name="authenticatedChunksParameters">a <see cref="SCTPAuthenticatedChunksParameters"/></param>
		/// <param name="addressReconfigParameters">a <see cref="SCTPDynamicAddressReconfigurationSupportParameters"/></param>
		/// <param name="suggestedCookieLifeSpanIncrement">a <see cref="SCTPCookiePreservativeChunkParameter"/></param>
		/// <param name="hostNameAddress">a <see cref="SCTPHostNameAddressChunkParameter"/></param>
		/// <param name="supportedAddressTypes">a <see cref="SCTPSupportedAddressTypesChunkParameter"/></param>
		public SCTPInitChunk (long initiateTag,
							  long a_rwnd,
							  int os, int mis, long itsn,
							  SCTPIPv4ChunkParameter[] ipv4Addresses,
							  SCTPPartialReliabilitySupportParameters partialReliabilityParameters,
							  SCTPAuthenticatedChunksParameters authenticatedChunksParameters,
							  SCTPDynamicAddressReconfigurationSupportParameters addressReconfigParameters,
							  SCTPCookiePreservativeChunkParameter suggestedCookieLifeSpanIncrement,
							  SCTPHostNameAddressChunkParameter hostNameAddress,
							  SCTPSupportedAddressTypesChunkParameter supportedAddressTypes)
			: this (initiateTag, a_rwnd, os, mis, itsn)
		{
			// Any of these may be null; GetBytes skips null parameters, and ParseBytes fills them
			// only when the matching parameter arrives.
			IPv4Addresses = ipv4Addresses;
			SuggestedCookieLifeSpanIncrement = suggestedCookieLifeSpanIncrement;
			HostNameAddress = hostNameAddress;
			SupportedAddressTypes = supportedAddressTypes;
			SCTPPartialReliabilityParameters = partialReliabilityParameters;
			AuthenticatedChunksParameters = authenticatedChunksParameters;
			SCTPDynamicAddressReconfigurationParameters = addressReconfigParameters;
			this.Unrecognized = false;
		}
			
		/// <summary>
		/// Gets or sets the initiate tag.
		/// </summary>
		/// <value>The initiate tag.</value>
		public long InitiateTag { get; set; }

		/// <summary>
		/// Gets or sets A RWND.
		/// </summary>
		/// <value>A RWND.</value>
		public long A_RWND { get; set; }

		/// <summary>
		/// Gets or sets the outbound streams.
		/// </summary>
		/// <value>The outbound streams.</value>
		public int OS { get; set; }
			
		/// <summary>
		/// Gets or sets the max inbound streams.
		/// </summary>
		/// <value>The max inbound streams.</value>
		public int MIS { get; set; }
			
		/// <summary>
		/// Gets or sets the initial TSN.
		/// </summary>
		/// <value>The initial TSN.</value>
		public long ITSN { get; set; }
			
		/// <summary>
		/// Gets or sets the IPv4 addresses.
		/// </summary>
		/// <value>The IPv4 addresses.</value>
		public SCTPIPv4ChunkParameter[] IPv4Addresses { get; set; }
			
		/// <summary>
		/// Gets or sets the suggested cookie life span increment.
		/// </summary>
		/// <value>The suggested cookie life span increment.</value>
		public SCTPCookiePreservativeChunkParameter SuggestedCookieLifeSpanIncrement { get; set; }
			
		/// <summary>
		/// Gets or sets the host name address.
		/// </summary>
		/// <value>The host name address.</value>
		public SCTPHostNameAddressChunkParameter HostNameAddress { get; set; }
			
		/// <summary>
		/// Gets or sets the supported address types.
		/// </summary>
		/// <value>The supported address types.</value>
		public SCTPSupportedAddressTypesChunkParameter SupportedAddressTypes { get; set; }
			
		/// <summary>
		/// Gets or sets the authenticated chunks parameters.
		/// </summary>
		/// <value>The authenticated chunks parameters.</value>
		public SCTPAuthenticatedChunksParameters AuthenticatedChunksParameters { get; set; }
			
		/// <summary>
		/// Gets or sets the scctp partial reliability parameters.
		/// </summary>
		/// <value>The scctp partial reliability parameters.</value>
		public SCTPPartialReliabilitySupportParameters SCTPPartialReliabilityParameters { get; set; }
			
		/// <summary>
		/// Gets or sets the scctp dynamic address reconfiguration parameters.
		/// </summary>
		/// <value>The scctp dynamic address reconfiguration parameters.</value>
		public SCTPDynamicAddressReconfigurationSupportParameters SCTPDynamicAddressReconfigurationParameters { get; set; }
			
		/// <summary>
		/// Gets the supported extensions chunks.
		/// </summary>
		/// <value>The supported extensions chunks.</value>
		public byte[] SupportedExtensionsChunks { get; private set; }

		/// <summary>
		/// Gets or sets the unrecognized parameters that need to be reported back to sender.
		/// </summary>
		/// <value>The unrecognized parameters that need to be reported back to sender.</value>
		public SCTPGenericChunkParameter[] UnrecognizedParametersThatNeedToBeReportedBackToSender { get; set; }

		/// <summary>
		/// Returns bytes.
		/// </summary>
		/// <returns></returns>
		public override byte[] GetBytes ()
		{
			// Delegates to the static overload so the instance and static paths produce identical
			// bytes.
			return GetBytes (this);
		}

		/// <summary>
		/// Gets the bytes.
		/// </summary>
		/// <param name="chunk">The chunk.</param>
		/// <returns></returns>
		public static byte[] GetBytes (SCTPInitChunk chunk)
		{
			// The length field is not written here; it is inserted at index 2 at the end, after
			// the total size is known.
			var bytes = new ByteCollection ();
			bytes.Add ((byte)chunk.Type);
			bytes.Add ((byte)0);
			// Fixed layout after the 2-byte type and flags: tag (4), a_rwnd (4), OS (2), MIS (2),
			// initial TSN (4). This places the first parameter at offset 20, where ParseBytes
			// starts its loop.
			bytes.AddRange (BitAssistant.GetIntegerBytesFromLongNetwork (chunk.InitiateTag));
			bytes.AddRange (BitAssistant.GetIntegerBytesFromLongNetwork (chunk.A_RWND));
			bytes.AddRange (BitAssistant.GetShortBytesFromIntegerNetwork (chunk.OS));
			bytes.AddRange (BitAssistant.GetShortBytesFromIntegerNetwork (chunk.MIS));
			bytes.AddRange (BitAssistant.GetIntegerBytesFromLongNetwork (chunk.ITSN));
			// Each address becomes its own parameter, written in array order.
			if (chunk.IPv4Addresses != null) {
				for (var i = 0; i < chunk.IPv4Addresses.Length; i++) {
					bytes.AddRange (chunk.IPv4Addresses [i].GetBytes());
				}
			}
			if (chunk.SuggestedCookieLifeSpanIncrement != null) {
				bytes.AddRange (chunk.SuggestedCookieLifeSpanIncrement.GetBytes ());
			}
			if (chunk.HostNameAddress != null) {
				bytes.AddRange (chunk.HostNameAddress.GetBytes ());
			}
			if (chunk.SupportedAddressTypes != null) {
				bytes.AddRange (chunk.SupportedAddressTypes.GetBytes ());
			}
			// An existing partial reliability object with its flag false writes nothing; only a
			// true flag emits the Forward TSN Supported parameter.
			if (chunk.SCTPPartialReliabilityParameters != null) {
				if (chunk.SCTPPartialReliabilityParameters.SCTPPartialReliabilitySupportedByThisEndpoint) {
					bytes.AddRange (new SCTPForwardTSNSupportedChunkParameter ().GetBytes ());
				}
			}
			// The derived list can be empty, for example when no capability is enabled; in that
			// case no Supported Extensions parameter is written.
			var additionalSupportedExtensions = chunk.GenerateAdditionalSupportedExtensions ();
			if (additionalSupportedExtensions.Length > 0) {
				bytes.AddRange (new SCTPSupportedExtensionsChunkParameter (additionalSupportedExtensions).GetBytes ());
			}
			// Random, HMAC algorithm and chunk list are written together, and only when auth is
			// enabled and both the HMAC identifiers and the chunks to authenticate are non-empty;
			// otherwise none of the three is written.
			if (chunk.AuthenticatedChunksParameters != null &&
				chunk.AuthenticatedChunksParameters.SCTPAuthenticatedChunksSupportedByThisEndpoint) {
				if ((null != chunk.AuthenticatedChunksParameters.HMACIdentifiers) && 
			    	(0 < chunk.AuthenticatedChunksParameters.HMACIdentifiers.Length)) {
					if ((null != chunk.AuthenticatedChunksParameters.ChunksToBeAuthenticated) &&
					    (0 < chunk.AuthenticatedChunksParameters.ChunksToBeAuthenticated.Length)) {
						bytes.AddRange(new SCTPRandomChunkParameter(chunk.AuthenticatedChunksParameters.Random).GetBytes());
						bytes.AddRange(new SCTPRequestedHMACAlgorithmChunkParameter(chunk.AuthenticatedChunksParameters.HMACIdentifiers).GetBytes());
						bytes.AddRange(new SCTPChunkListChunkParameter(chunk.AuthenticatedChunksParameters.ChunksToBeAuthenticated).GetBytes());
					}
				}
			}
			// The length counts its own two bytes. With no optional parameters, bytes.Count is 18
			// (1+1+4+4+2+2+4), so the inserted length is 20.
			bytes.InsertRange (2, BitAssistant.GetShortBytesFromIntegerNetwork (bytes.Count + 2));
			return bytes.ToArray ();
		}

		/// <summary>
		/// Parses the bytes.
		/// </summary>
		/// <param name="bytes">The bytes.</param>
		/// <param name="offsetPlus">The offset plus.</param>
		/// <returns></returns>
		public static SCTPInitChunk ParseBytes (byte[] bytes, out int offsetPlus)
		{
			// Any exception, such as reading past a short buffer, is caught below, logged, and
			// turned into a null result with offsetPlus 0.
			try {
				Log.Debug ("SCTP manager received INIT chunk from the other party");
				// The declared length bounds the parameter loop; the fixed fields are read at
				// offsets 4, 8, 12, 14 and 16.
				int chunkLength = BitAssistant.ToIntegerFromShortNetwork (bytes, 2);
				var initiateTag = BitAssistant.ToLongFromIntegerNetwork (bytes, 4);
				var a_rwnd = BitAssistant.ToLongFromIntegerNetwork (bytes, 8);
				var os = BitAssistant.ToIntegerFromShortNetwork (bytes, 12);
				var mis = BitAssistant.ToIntegerFromShortNetwork (bytes, 14);
				var itsn = BitAssistant.ToLongFromIntegerNetwork (bytes, 16);
				var unrecognizedChunkParametersToBeReported = new List<SCTPGenericChunkParameter> ();
				// Once an unrecognized parameter says to stop processing, later parameters of
				// known types also fall into the final else branch and are no longer applied.
				var areCurrentlyInParametersToBeProcessedState = true;
				// Created from the fixed fields only; the optional properties are filled in as
				// their parameters are met.
				var ret = new SCTPInitChunk (initiateTag, a_rwnd, os, mis, itsn);
				var offset = 20;
				while (offset < chunkLength) {
					// The TLV parser returns the parameter and its byte size in offsetPlus. A null
					// parameter abandons the whole chunk with offsetPlus 0.
					var param = SCTPTLVParameter.ParseBytes (bytes, offset, out offsetPlus);
					if (param == null) {
						offsetPlus = 0;
						return null;
					}

					// Padding is ignored, but its size still advances the offset at the end of the
					// loop.
					if (param.Type == SCTPParameterType.Pad) {
					} else if ((param.Type == SCTPParameterType.IPv4Address) && (areCurrentlyInParametersToBeProcessedState)) {
						// IPv4
						SCTPIPv4ChunkParameter[] ipv4Addresses;
						// The array grows by one for each address, and earlier entries are copied
						// so order is kept. For example, a third address copies entries 0 and 1
						// and lands at index 2.
						if (ret.IPv4Addresses != null) {
							ipv4Addresses = new SCTPIPv4ChunkParameter[ret.IPv4Addresses.Length + 1];
							for (var i = 0; i < ret.IPv4Addresses.Length; i++) {
								ipv4Addresses [i] = ret.IPv4Addresses [i];
							}
						} else {
							ipv4Addresses = new SCTPIPv4ChunkParameter[1];
						}
						ipv4Addresses [ipv4Addresses.Length - 1] = (SCTPIPv4ChunkParameter)param;
						ret.IPv4Addresses = ipv4Addresses;
					} else if ((param.Type == SCTPParameterType.CookiePreservative) && (areCurrentlyInParametersToBeProcessedState)) {
						// Cookie preservative - suggested cookie life-span increment
						ret.SuggestedCookieLifeSpanIncrement = (SCTPCookiePreservativeChunkParameter)param;
					} else if ((param.Type == SCTPParameterType.HostNameAddress) && (areCurrentlyInParametersToBeProcessedState)) {
						// Host Name Address
						ret.HostNameAddress = (SCTPHostNameAddressChunkParameter)param;
					} else if ((param.Type == SCTPParameterType.SupportedAddressTypes) && (areCurrentlyInParametersToBeProcessedState)) {
						// Supported address types
						ret.SupportedAddressTypes = (SCTPSupportedAddressTypesChunkParameter)param;
					} else if ((param.Type == SCTPParameterType.ForwardTSNSupportedParameter) && (areCurrentlyInParametersToBeProcessedState)) {
						// Forward TSN supported
						if (ret.SCTPPartialReliabilityParameters == null) {
							// A Forward TSN Supported parameter turns partial reliability on,
							// creating the object when none exists yet.
							ret.SCTPPartialReliabilityParameters = 
								new SCTPPartialReliabilitySupportParameters (true);
						} else {
							ret.SCTPPartialReliabilityParameters.SCTPPartialReliabilitySupportedByThisEndpoint = true;
						}
					} else if ((param.Type == SCTPParameterType.SupportedExtensionsParameter) && (areCurrentlyInParametersToBeProcessedState)) {
						// The raw extension list is kept, and then translated into capability
						// flags on this chunk.
						ret.SupportedExtensionsChunks = ((SCTPSupportedExtensionsChunkParameter)param).SupportedChunkExtensions;
						ret.UpdateSupportedFunctionalityFromTheListOfSupportedExtensions();
					} else if ((param.Type == SCTPParameterType.RandomParameter) && (areCurrentlyInParametersToBeProcessedState)) {
						// Random, HMAC algorithm and chunk list may arrive in any order. The first
						// one creates the shared authentication object with only its own field
						// set, and later ones fill their field into that same object and re-enable
						// it.
						if (ret.AuthenticatedChunksParameters == null) {
							ret.AuthenticatedChunksParameters = 
								new SCTPAuthenticatedChunksParameters (true, 
								                                       ((SCTPRandomChunkParameter)param).RandomNumber,
								                                       null, 
								                                       null);
						} else {
							ret.AuthenticatedChunksParameters.SCTPAuthenticatedChunksSupportedByThisEndpoint = true;
							ret.AuthenticatedChunksParameters.Random = ((SCTPRandomChunkParameter)param).RandomNumber;
						}
					} else if ((param.Type == SCTPParameterType.RequestedHMACAlgorithmParameter) && (areCurrentlyInParametersToBeProcessedState)) {
						if (ret.AuthenticatedChunksParameters == null) {
							ret.AuthenticatedChunksParameters =
								new SCTPAuthenticatedChunksParameters (true,
								                                       null,
								                                       ((SCTPRequestedHMACAlgorithmChunkParameter)param).HMACIdentifiers, 
								                                       null);
						} else {
							ret.AuthenticatedChunksParameters.SCTPAuthenticatedChunksSupportedByThisEndpoint = true;
							ret.AuthenticatedChunksParameters.HMACIdentifiers = ((SCTPRequestedHMACAlgorithmChunkParameter)param).HMACIdentifiers;
						}
					} else if ((param.Type == SCTPParameterType.ChunkList) && (areCurrentlyInParametersToBeProcessedState)) {
						var chunkList = ((SCTPChunkListChunkParameter)param).ChunkList;
						// An empty chunk list is ignored and does not enable authentication.
						if (chunkList.Length > 0) {
							if (ret.AuthenticatedChunksParameters == null) {
								ret.AuthenticatedChunksParameters = 
									new SCTPAuthenticatedChunksParameters (true, 
									                                       null,
									                                       null, 
									                                       ((SCTPChunkListChunkParameter)param).ChunkList);
							} else {
								ret.AuthenticatedChunksParameters.SCTPAuthenticatedChunksSupportedByThisEndpoint = true;
								ret.AuthenticatedChunksParameters.ChunksToBeAuthenticated = ((SCTPChunkListChunkParameter)param).ChunkList;
							}
						}
					} else {
						// This branch is reached by unknown types, or by any type once stop
						// processing is set. The parameter's own flags decide whether to stop and
						// whether to report it.
						if (param.DoNotProcessFurtherParametersIfItIsNotRecognized) {
							areCurrentlyInParametersToBeProcessedState = false;
						}
						if (param.ReportToSenderIfItIsNotRecognized) {
							unrecognizedChunkParametersToBeReported.Add (SCTPGenericChunkParameter.ToGenericParameter (param));
						}
					}
					// This check runs for every parameter, whichever branch handled it above.
					if (SCTPTLVParameter.IsInManualListOfUnrecognizedChunkParameterThatMustBeReported (param.Type)) {
						var theParam = SCTPGenericChunkParameter.ToGenericParameter (param);
						unrecognizedChunkParametersToBeReported.Add (theParam);
                    }
					// The loop advances by each parameter's reported size and ends once offset
					// reaches or passes the declared length.
					offset = offset + offsetPlus;
				}
				// The property stays null when nothing needs reporting.
				if (unrecognizedChunkParametersToBeReported.Count > 0) {
					ret.UnrecognizedParametersThatNeedToBeReportedBackToSender = unrecognizedChunkParametersToBeReported.ToArray ();
				}
				// offsetPlus becomes the total number of bytes consumed, which is at least the
				// declared chunk length.
				offsetPlus = offset;
				return ret;
			} catch (Exception) {
				Log.Error ("Failed to process an incoming SCTP INIT chunk");
				offsetPlus = 0;
				return null;
			}
		}
		
		/// <summary>
		/// Builds chunk type bytes from the capability flags, in this order: ForwardCumulativeTSN,
		/// Auth, then AsConf, AsConfAck and ReConfig.
		/// </summary>
		private byte[] GenerateAdditionalSupportedExtensions ()
		{
			var bytes = new ByteCollection ();
			if (SCTPPartialReliabilityParameters != null) {
				if (SCTPPartialReliabilityParameters.SCTPPartialReliabilitySupportedByThisEndpoint) {
					bytes.Add (SCTPChunkType.ForwardCumulativeTSN);
				}
			}
			if (AuthenticatedChunksParameters != null) {
				if (AuthenticatedChunksParameters.SCTPAuthenticatedChunksSupportedByThisEndpoint) {
					bytes.Add (SCTPChunkType.Auth);
				}
			}
			if (SCTPDynamicAddressReconfigurationParameters != null) {
				if (SCTPDynamicAddressReconfigurationParameters.SCTPDynamicAddressReconfigurationSupportedByThisEndpoint) {
					// If an authentication object exists but is disabled, the whole list comes
					// back empty. This also drops ForwardCumulativeTSN already added. When the
					// authentication object is null, this check passes and the three
					// reconfiguration types are still added.
					if ((AuthenticatedChunksParameters != null) && (! AuthenticatedChunksParameters.SCTPAuthenticatedChunksSupportedByThisEndpoint)) {
						Log.Warn ("For SCTP dynamic address reconfiguration to work, SCTP authenticated chunks must be supported");
						return new byte[]{ };
					}
					bytes.Add (SCTPChunkType.AsConf);
					bytes.Add (SCTPChunkType.AsConfAck);
					bytes.Add (SCTPChunkType.ReConfig);
				}
			}
			return bytes.ToArray ();
		}
		
		/// <summary>
		/// SupportedExtensionsChunks must be non-null here; ParseBytes sets it just before calling.
		/// </summary>
		private void UpdateSupportedFunctionalityFromTheListOfSupportedExtensions ()
		{
			var asConfExtensionIsSupported = false; 
			var asConfAckExtensionIsSupported = false; 
			var authExtensionIsSupported = false; 
			for (var i = 0; i < SupportedExtensionsChunks.Length; i++) {
				// ForwardCumulativeTSN and ReConfig entries enable their capability immediately,
				// creating the object if needed.
				if (SupportedExtensionsChunks [i] == SCTPChunkType.ForwardCumulativeTSN) {
					if (SCTPPartialReliabilityParameters == null) {
						SCTPPartialReliabilityParameters = new SCTPPartialReliabilitySupportParameters (true);
					} else {
						SCTPPartialReliabilityParameters.SCTPPartialReliabilitySupportedByThisEndpoint = true;
					}
				} else if (SupportedExtensionsChunks [i] == SCTPChunkType.ReConfig) {
					if (SCTPDynamicAddressReconfigurationParameters == null) {
						SCTPDynamicAddressReconfigurationParameters = new SCTPDynamicAddressReconfigurationSupportParameters (true);
					} else {
						SCTPDynamicAddressReconfigurationParameters.SCTPDynamicAddressReconfigurationSupportedByThisEndpoint = true;
					}
				} else if (SupportedExtensionsChunks [i] == SCTPChunkType.AsConf) {
					asConfExtensionIsSupported = true;
				} else if (SupportedExtensionsChunks [i] == SCTPChunkType.AsConfAck) {
					asConfAckExtensionIsSupported = true;
				} else if (SupportedExtensionsChunks [i] == SCTPChunkType.Auth) {
					authExtensionIsSupported = true;
				} else {
					Log.DebugFormat ("Remote party declared ability to send an unknow optional SCTP chunk: {0}", 
					                  SupportedExtensionsChunks [i].ToString ());
				}
			}
			// Authentication is enabled only when AsConf, AsConfAck and Auth are all listed. A
			// list holding only Auth leaves the authentication object unchanged.
			if (asConfExtensionIsSupported && asConfAckExtensionIsSupported && authExtensionIsSupported) {
				if (AuthenticatedChunksParameters == null) {
					AuthenticatedChunksParameters = new SCTPAuthenticatedChunksParameters (true, null, null, null);
				} else {
					AuthenticatedChunksParameters.SCTPAuthenticatedChunksSupportedByThisEndpoint = true;
				}
			}
		}
	}
}
