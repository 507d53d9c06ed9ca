/*
 * Encodes and decodes SCTP chunks and the TLV parameters inside them, in network byte order. On
 * receive, SCTPChunk.ParseBytes copies the bytes from the given offset and dispatches on the first
 * byte to a type-specific ParseBytes. That parser returns the chunk and, through offsetPlus, the
 * number of bytes it consumed; on failure it returns null with offsetPlus 0. INIT-ACK parsing
 * walks its parameters through SCTPTLVParameter.ParseBytes, which dispatches on the 16-bit
 * parameter type in the same way and collects capability and report data on the chunk. On send,
 * each GetBytes builds the wire form in a ByteCollection.
 */
namespace VALMEBEX.IceLink {
	/// <summary>
	/// INIT-ACK chunk: a fixed 20-byte block (type, flags, length, initiate tag, window credit, OS,
	/// MIS, ITSN) followed by TLV parameters, plus capability objects filled in while the peer's
	/// parameters are parsed.
	/// </summary>
	internal class SCTPInitAckChunk : SCTPControlChunk {

		#region Constructors

		/// <summary>
		/// Sets only the values passed in; the authentication, partial-reliability and
		/// reconfiguration objects stay null until parsing finds matching parameters. ParseBytes
		/// passes null for every parameter object and fills them in afterwards.
		/// </summary>
		public SCTPInitAckChunk(long initiateTag, long a_rnwd, int os, int mis, long itsn, SCTPStateCookieChunkParameter stateCookie, SCTPIPv4ChunkParameter[] ipv4Addresses, SCTPHostNameAddressChunkParameter hostNameAddress, SCTPUnrecognizedParameterChunkParameter unrecognizedParameter) {
			// Clears the SCTPControlChunk flag for bundling with DATA and SACK chunks.
			CanBundleWithDataAndSACKChunks = false;
			chunkType = SCTPChunkType.InitAck;
			InitiateTag = initiateTag;
			A_RWND = a_rnwd;
			OS = os;
			MIS = mis;
			ITSN = itsn;
			StateCookieChunk = stateCookie;
			IPv4Addresses = ipv4Addresses;
			HostNameAddress = hostNameAddress;
			UnrecognizedParameter = unrecognizedParameter;
			// A known chunk type, so Unrecognized is false; SCTPGenericChunk is the subclass that
			// sets it true.
			Unrecognized = false;
		}

		#endregion

		#region Properties

		/// <summary>
		/// Four bytes in network order at offset 4, held in a long so the whole unsigned 32-bit
		/// range fits.
		/// </summary>
		public long InitiateTag { get; set; }

		/// <summary>
		/// Four bytes at offset 8 of the chunk.
		/// </summary>
		public long A_RWND { get; set; }

		/// <summary>
		/// Two bytes at offset 12; MIS follows at offset 14.
		/// </summary>
		public int OS { get; set; }

		public int MIS { get; set; }

		/// <summary>
		/// Four bytes at offset 16, the last fixed field before the parameters begin at offset 20.
		/// </summary>
		public long ITSN { get; set; }
		
		/// <summary>
		/// Grows by one element for each IPv4 address parameter during parsing and is null when
		/// none were seen; it is serialized in array order.
		/// </summary>
		public SCTPIPv4ChunkParameter[] IPv4Addresses { get; set; }
		
		public SCTPHostNameAddressChunkParameter HostNameAddress { get; set; }

		/// <summary>
		/// GetBytes serializes this without a null check, so it must be set before GetBytes is
		/// called.
		/// </summary>
		public SCTPStateCookieChunkParameter StateCookieChunk { get; set; }
				
		public SCTPUnrecognizedParameterChunkParameter UnrecognizedParameter { get; set; }

		/// <summary>
		/// Created or updated by Random, Requested HMAC Algorithm and non-empty Chunk List
		/// parameters. It is also created or updated when the supported extensions list names Auth,
		/// AsConf and AsConfAck together; it is null if none of these appeared.
		/// </summary>
		public SCTPAuthenticatedChunksParameters AuthenticatedChunksParameters { get; set; }

		/// <summary>
		/// Set by a Forward TSN Supported parameter or by a ForwardCumulativeTSN entry in the
		/// supported extensions list.
		/// </summary>
		public SCTPPartialReliabilitySupportParameters SCTPPartialReliabilityParameters { get; set; }

		/// <summary>
		/// Set only from a ReConfig entry in the supported extensions list.
		/// </summary>
		public SCTPDynamicAddressReconfigurationSupportParameters SCTPDynamicAddressReconfigurationParameters { get; set; }
		
		/// <summary>
		/// Raw chunk type bytes from the Supported Extensions parameter; only ParseBytes sets this,
		/// and then derives capabilities from it.
		/// </summary>
		public byte[] SupportedExtensionsChunks { get; private set; }

		/// <summary>
		/// Holds unknown parameters whose type bits ask for a report, plus any parameter on the
		/// manual report list. It stays null rather than empty when nothing needs reporting, and
		/// GetBytes does not write it.
		/// </summary>
		public SCTPGenericChunkParameter[] UnrecognizedParametersThatNeedToBeReportedBackToSender { get; set; }
		#endregion

		#region Methods

		public override byte[] GetBytes() {
			return GetBytes(this);
		}

		/// <summary>
		/// Writes the fixed fields without a length, then the parameters, and inserts the length
		/// last once the size is known. Only the state cookie, IPv4 addresses, host name and
		/// unrecognized parameter are written; the capability objects and the extensions list are
		/// not serialized here.
		/// </summary>
		public static byte[] GetBytes(SCTPInitAckChunk chunk) {
			
			//create total array
			ByteCollection totalByteCollection = new ByteCollection();

			//add first 4 common bytes
			totalByteCollection.Add((byte) chunk.Type);
			// The flags byte is always zero; the 2-byte length is later inserted right after it,
			// at index 2.
			totalByteCollection.Add(0);
			totalByteCollection.AddRange(BitAssistant.GetIntegerBytesFromLongNetwork(chunk.InitiateTag));
			totalByteCollection.AddRange(BitAssistant.GetIntegerBytesFromLongNetwork(chunk.A_RWND));
			totalByteCollection.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(chunk.OS));
			totalByteCollection.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(chunk.MIS));
			totalByteCollection.AddRange(BitAssistant.GetIntegerBytesFromLongNetwork(chunk.ITSN));

			//add special parameters
			totalByteCollection.AddRange(chunk.StateCookieChunk.GetBytes());

			//optional parameters
			if (chunk.IPv4Addresses != null) {
				for (int i = 0; i < chunk.IPv4Addresses.Length; i++) {
					totalByteCollection.AddRange(chunk.IPv4Addresses[i].GetBytes());
				}
			}
			
			if (chunk.HostNameAddress != null) {
				totalByteCollection.AddRange(chunk.HostNameAddress.GetBytes());
			}
			
			if (chunk.UnrecognizedParameter != null) {
				totalByteCollection.AddRange(chunk.UnrecognizedParameter.GetBytes());
			}

			// Count is taken before the insert, so adding 2 makes the length cover the two length
			// bytes themselves. Example: 18 bytes of type, flags and fixed fields plus a 12-byte
			// cookie give Count 30, so 32 is written and the final array is 32 bytes.
			totalByteCollection.InsertRange(2,BitAssistant.GetShortBytesFromIntegerNetwork(totalByteCollection.Count + 2));

			return totalByteCollection.ToArray();
		}

		/// <summary>
		/// Receives a copy that starts at the chunk's first byte. It reads the fixed fields, then
		/// walks TLV parameters from offset 20 up to the declared length, storing known ones and
		/// collecting those to report. Any failed parameter or exception gives null with offsetPlus
		/// 0; otherwise offsetPlus is where the walk stopped, measured from the chunk start.
		/// </summary>
		public static SCTPInitAckChunk ParseBytes(byte[] bytes, out int offsetPlus) {
			try {
				// Logged before any field is read, so the message appears even for chunks that
				// then fail to parse.
				Log.Debug("SCTP manager received INIT_ACK chunk from the other party");
				//get length
				int totalLength = BitAssistant.ToIntegerFromShortNetwork(bytes, 2);

				//get initiateTag
				long initiateTag = BitAssistant.ToLongFromIntegerNetwork(bytes, 4);

				//get a_rnwd
				long a_rnwd = BitAssistant.ToLongFromIntegerNetwork(bytes, 8);

				//get os
				int os = BitAssistant.ToIntegerFromShortNetwork(bytes, 12);

				//get mis
				int mis = BitAssistant.ToIntegerFromShortNetwork(bytes, 14);

				//get itsn
				long itsn = BitAssistant.ToLongFromIntegerNetwork(bytes, 16);

				//create lists for outgoing elements
				bool parseFurtherParametersThatAreNotRecognized = true;
				// Filled from the fallback branch and from the manual report check below; it is
				// moved onto the chunk only if it is non-empty.
				System.Collections.Generic.List<SCTPGenericChunkParameter> unrecognizedParametersThatNeedToBeReportedBackToSender = new System.Collections.Generic.List<SCTPGenericChunkParameter>();

				//set up for parsing
				SCTPInitAckChunk initAndAckChunk = new SCTPInitAckChunk(initiateTag, a_rnwd, os, mis, itsn, null, null, null, null);

				//get the other parameters
				int byteCounter = 20;
				// totalLength comes from the chunk's length field. Each step adds the parameter's
				// padded size, so byteCounter can end past totalLength, and that final value is
				// what offsetPlus reports.
				while (byteCounter < totalLength) {

					// offsetPlus is reused here as this parameter's size, padding included, as
					// returned by the type-specific parser; it is overwritten with the final
					// position at the end.
					SCTPTLVParameter parameter = SCTPTLVParameter.ParseBytes(bytes, byteCounter, out offsetPlus);

					// A size of zero would leave byteCounter unchanged and the loop would never
					// end. It is therefore treated as a parse failure, and the whole INIT-ACK is
					// discarded.
					if (parameter == null || offsetPlus <= 0) {
						//preempt processes
						offsetPlus = 0;
						return null;
					}

					//check if it is a particular known TLV parameter
					if (parameter.Type == SCTPParameterType.StateCookie && parseFurtherParametersThatAreNotRecognized) {
						//the state cookie
						initAndAckChunk.StateCookieChunk = (SCTPStateCookieChunkParameter)parameter;

					}
					else if (parameter.Type == SCTPParameterType.IPv4Address && parseFurtherParametersThatAreNotRecognized) {
						//IPv4 address
						SCTPIPv4ChunkParameter[] ipv4Parameters = new SCTPIPv4ChunkParameter[1];

						//check how many are known already
						if (initAndAckChunk.IPv4Addresses != null) {
							// Copies the stored addresses into an array one longer, and the new
							// parameter goes in the last slot, so addresses keep their wire order.
							// Example: with two stored, a third gives a 3-element array with it at
							// index 2.
							ipv4Parameters = new SCTPIPv4ChunkParameter[initAndAckChunk.IPv4Addresses.Length + 1];
							for (int i = 0; i < initAndAckChunk.IPv4Addresses.Length; i++) {
								ipv4Parameters[i] = initAndAckChunk.IPv4Addresses[i];
							}
						}

						//add last found
						ipv4Parameters[ipv4Parameters.Length - 1] = (SCTPIPv4ChunkParameter)parameter;
						initAndAckChunk.IPv4Addresses = ipv4Parameters;
					}
					else if (parameter.Type == SCTPParameterType.UnrecognizedParameter && parseFurtherParametersThatAreNotRecognized) {
						//unrecognized chunk parameter - basically this is chunk-in-chunk notation 
						//this should not happen in a valid packet, but does not hurt to parse it anyway
						initAndAckChunk.UnrecognizedParameter = (SCTPUnrecognizedParameterChunkParameter)parameter;
					}
					else if (parameter.Type == SCTPParameterType.HostNameAddress && parseFurtherParametersThatAreNotRecognized) {
						//the hostname address chunk
						initAndAckChunk.HostNameAddress = (SCTPHostNameAddressChunkParameter)parameter;
					}
					else if (parameter.Type == SCTPParameterType.ForwardTSNSupportedParameter && parseFurtherParametersThatAreNotRecognized) {
						// Forward TSN Supported carries no value; its presence alone marks partial
						// reliability. The same parameter is also added to the report list by the
						// manual check further down.
						if (initAndAckChunk.SCTPPartialReliabilityParameters == null) {
							initAndAckChunk.SCTPPartialReliabilityParameters = new SCTPPartialReliabilitySupportParameters(true);
						}
						else {
							initAndAckChunk.SCTPPartialReliabilityParameters.SCTPPartialReliabilitySupportedByThisEndpoint = true;
						}
					}
					else if (parameter.Type == SCTPParameterType.SupportedExtensionsParameter && parseFurtherParametersThatAreNotRecognized) {
						// The list is stored before the update call because
						// UpdateSupportedFunctionalityFromTheListOfSupportedExtensions iterates
						// this property.
						initAndAckChunk.SupportedExtensionsChunks = ((SCTPSupportedExtensionsChunkParameter)parameter).SupportedChunkExtensions;
						initAndAckChunk.UpdateSupportedFunctionalityFromTheListOfSupportedExtensions();
					}
					else if (parameter.Type == SCTPParameterType.RandomParameter && parseFurtherParametersThatAreNotRecognized) {
						if (initAndAckChunk.AuthenticatedChunksParameters == null) {
							// The first authentication-related parameter creates the object with
							// only its own field set; later Random, HMAC or chunk list parameters
							// fill the other fields on the same instance. A repeated parameter of
							// the same kind overwrites the earlier value.
							initAndAckChunk.AuthenticatedChunksParameters = new SCTPAuthenticatedChunksParameters(true, ((SCTPRandomChunkParameter)parameter).RandomNumber, null, null);
						}
						else {
							initAndAckChunk.AuthenticatedChunksParameters.SCTPAuthenticatedChunksSupportedByThisEndpoint = true;
							initAndAckChunk.AuthenticatedChunksParameters.Random = ((SCTPRandomChunkParameter)parameter).RandomNumber;
						}
					}
					else if (parameter.Type == SCTPParameterType.RequestedHMACAlgorithmParameter && parseFurtherParametersThatAreNotRecognized) {
						if (initAndAckChunk.AuthenticatedChunksParameters == null) {
							initAndAckChunk.AuthenticatedChunksParameters = new SCTPAuthenticatedChunksParameters(true, null, ((SCTPRequestedHMACAlgorithmChunkParameter)parameter).HMACIdentifiers, null);
						}
						else {
							initAndAckChunk.AuthenticatedChunksParameters.SCTPAuthenticatedChunksSupportedByThisEndpoint = true;
							initAndAckChunk.AuthenticatedChunksParameters.HMACIdentifiers = ((SCTPRequestedHMACAlgorithmChunkParameter)parameter).HMACIdentifiers;
						}
					}
					else if (parameter.Type == SCTPParameterType.ChunkList && parseFurtherParametersThatAreNotRecognized) {
						byte[] chunkIDs = ((SCTPChunkListChunkParameter)parameter).ChunkList;
						// An empty chunk list is ignored and does not mark authentication as
						// supported.
						if (chunkIDs.Length > 0) {
							if (initAndAckChunk.AuthenticatedChunksParameters == null) {
								initAndAckChunk.AuthenticatedChunksParameters = new SCTPAuthenticatedChunksParameters(true, null, null, ((SCTPChunkListChunkParameter)parameter).ChunkList);
							}
							else {
								initAndAckChunk.AuthenticatedChunksParameters.SCTPAuthenticatedChunksSupportedByThisEndpoint = true;
								initAndAckChunk.AuthenticatedChunksParameters.ChunksToBeAuthenticated = ((SCTPChunkListChunkParameter)parameter).ChunkList;
							}
						}
					}
					else {
						//we have not found this parameter in the known common types

						//does this parameter require the further parameters to be bypassed?
						if (parameter.DoNotProcessFurtherParametersIfItIsNotRecognized) {
							// Once cleared, the flag stays false for the rest of the loop. Every
							// later parameter, even of a known type, then falls into this branch
							// and is only checked for reporting.
							parseFurtherParametersThatAreNotRecognized = false;
						}

						//should we report it back to the sender
						if (parameter.ReportToSenderIfItIsNotRecognized) {
							// Stored in generic form through ToGenericParameter so it can be
							// reported back without knowing its type.
							unrecognizedParametersThatNeedToBeReportedBackToSender.Add(SCTPGenericChunkParameter.ToGenericParameter(parameter));
						}
					}

					//check if any extensions of normal behaviour
					if (SCTPTLVParameter.IsInManualListOfUnrecognizedChunkParameterThatMustBeReported(parameter.Type)) {
						
						// Runs for every parameter whichever branch handled it, so a listed type
						// is reported even after being recognized and stored above.
						SCTPGenericChunkParameter cp = SCTPGenericChunkParameter.ToGenericParameter(parameter);
						unrecognizedParametersThatNeedToBeReportedBackToSender.Add(cp);
					}

					byteCounter = byteCounter + offsetPlus;
				}

				//check unknown parameters
				if (unrecognizedParametersThatNeedToBeReportedBackToSender.Count > 0) {
					initAndAckChunk.UnrecognizedParametersThatNeedToBeReportedBackToSender = unrecognizedParametersThatNeedToBeReportedBackToSender.ToArray();
				}
				
				// Position after the last parameter, measured from the chunk start; the caller
				// uses it to advance to the next chunk.
				offsetPlus = byteCounter;
				return initAndAckChunk;
			}
			catch (System.Exception) {
				offsetPlus = 0;
				return null;
			}
		}

		/// <summary>
		/// Derives capability objects from the peer's supported extensions list.
		/// ForwardCumulativeTSN and ReConfig entries each set one capability directly, while
		/// authentication needs Auth, AsConf and AsConfAck together; other bytes are logged and
		/// skipped. It must run after SupportedExtensionsChunks is set, since it reads that array
		/// without a null check.
		/// </summary>
		private void UpdateSupportedFunctionalityFromTheListOfSupportedExtensions() {
			
			//SACK is mandatory so we don;t have to check
			bool incomingAuthentication = false;
			bool incomingASCONF = false;
			bool incomingASCONFAck = false;
			
			for (int i = 0; i < this.SupportedExtensionsChunks.Length; i++) {

				if (SupportedExtensionsChunks[i] == (byte)SCTPChunkType.ForwardCumulativeTSN) {
					if (this.SCTPPartialReliabilityParameters == null) {
						this.SCTPPartialReliabilityParameters = new SCTPPartialReliabilitySupportParameters(true);
					}
					else {
						this.SCTPPartialReliabilityParameters.SCTPPartialReliabilitySupportedByThisEndpoint = true;
					}
				}
				else if (SupportedExtensionsChunks[i] == (byte)SCTPChunkType.ReConfig) {
					if (this.SCTPDynamicAddressReconfigurationParameters == null) {
						this.SCTPDynamicAddressReconfigurationParameters = new SCTPDynamicAddressReconfigurationSupportParameters(true);
					}
					else {
						this.SCTPDynamicAddressReconfigurationParameters.SCTPDynamicAddressReconfigurationSupportedByThisEndpoint = true;
					}
				}
				else if (SupportedExtensionsChunks[i] == (byte)SCTPChunkType.AsConf) {
					incomingASCONF = true;
				}
				else if (SupportedExtensionsChunks[i] == (byte)SCTPChunkType.AsConfAck) {
					incomingASCONFAck = true;
				}
				else if (SupportedExtensionsChunks[i] == (byte)SCTPChunkType.Auth) {
					incomingAuthentication = true;
				}
				else {
					// Unknown entries are only logged; they do not fail the parse.
					Log.DebugFormat("Remote party declared ability to send an unknow optional SCTP chunk: {0}", SupportedExtensionsChunks[i].ToString());
				}
			}

			// All three flags are required: a list with Auth and AsConf but no AsConfAck leaves
			// AuthenticatedChunksParameters untouched. If the object already exists, only its
			// supported flag is set, which keeps the Random, HMAC and chunk list values from
			// earlier parameters.
			if (incomingAuthentication && incomingASCONF && incomingASCONFAck) {
				if (this.AuthenticatedChunksParameters == null) {
					this.AuthenticatedChunksParameters = new SCTPAuthenticatedChunksParameters(true, null, null, null);
				}
				else {
					this.AuthenticatedChunksParameters.SCTPAuthenticatedChunksSupportedByThisEndpoint = true;
				}
			}

		}
		#endregion
	}

	/// <summary>
	/// PAD chunk: a 4-byte header carrying the declared total length, followed by zero bytes that
	/// fill that length.
	/// </summary>
	internal class SCTPPadChunk : SCTPChunk {

		/// <summary>
		/// Total chunk length including the 4-byte header; the minimum is 4.
		/// </summary>
		private int _length = 4;

		/// <summary>
		/// Accepts lengths from 4 through 65535, the range of the 16-bit length field with room for
		/// the header; anything else throws.
		/// </summary>
		public SCTPPadChunk(int length) {
			
			//validate padding size
			if (length > 3 && length < 65536) {
				_length = length;
			}
			else {
				throw new System.Exception("Valid padding chunk size is between 4 and 65536 bytes");
			}

			Unrecognized = false;
			chunkType = SCTPChunkType.Pad;
		}

		public override byte[] GetBytes() {
			return GetBytes(this);
		}

		/// <summary>
		/// Writes the type, a zero flags byte and the length, then appends four zero bytes at a
		/// time while the remaining body length is positive. Example: length 12 leaves 8 body
		/// bytes, so two groups of four are added and 12 bytes are written; length 4 writes only
		/// the header.
		/// </summary>
		public static byte[] GetBytes(SCTPPadChunk chunk) {

			//create total array
			ByteCollection totalByteCollection = new ByteCollection();

			//add first 4 common bytes
			totalByteCollection.Add((byte) chunk.Type);
			totalByteCollection.Add(0);
			totalByteCollection.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(chunk._length));

			//add the actual length
			int length = chunk._length - 4;
			byte[] add = new byte[4];
			while (length > 0) {
				totalByteCollection.AddRange(add);
				length = length - 4;
			}

			return totalByteCollection.ToArray();
		}

		/// <summary>
		/// A declared length under 4 gives null with offsetPlus 0. Otherwise offsetPlus is the
		/// length plus the alignment padding from SCTPAuxilary, so the caller skips the whole
		/// chunk. A too-short array is caught and also gives null.
		/// </summary>
		public static SCTPPadChunk ParseBytes(byte[] bytes, out int offsetPlus) {
			try {
				int length = BitAssistant.ToIntegerFromShortNetwork(bytes, 2);
				if (length < 4) {
					offsetPlus = 0;
					return null;
				}

				// Advance by the declared length and its padding so the whole padding chunk is skipped.
				offsetPlus = length + SCTPAuxilary.CalculatePaddingBytes(length);
				return new SCTPPadChunk(length);
			}
			catch (System.Exception) {
				offsetPlus = 0;
				return null;
			}
		}
	}

	/// <summary>
	/// SACK chunk: cumulative TSN ack and window credit, then lists of gap ack blocks and duplicate
	/// TSNs. It has a 16-byte fixed part, and each list entry takes 4 bytes on the wire; it is
	/// marked bundleable with DATA and SACK chunks.
	/// </summary>
	internal class SCTPSackChunk : SCTPControlChunk {

		#region Constructors

		/// <summary>
		/// Either array may be null; the count properties treat null as no entries.
		/// </summary>
		public SCTPSackChunk(long cumulativeTSNACK, long a_rnwd, SCTPGapAckBlock[] gapAckBlocks, long[] duplicateTSNs) {
			
			//initialize
			chunkType = SCTPChunkType.Sack;

			//set
			CumulativeTSNACK = cumulativeTSNACK;
			A_RWND = a_rnwd;
			GapAckBlocks = gapAckBlocks;
			DuplicateTSNs = duplicateTSNs;
			this.CanBundleWithDataAndSACKChunks = true;
			this.Unrecognized = false;
		}

		#endregion

		#region Properties

		public long CumulativeTSNACK { get; set; }

		public long A_RWND { get; set; }

		/// <summary>
		/// Null-safe count; serialization writes this count, reduced when a size limit applies,
		/// into the header.
		/// </summary>
		public int NumberOfGapAckBlocks {
			get {
				if (GapAckBlocks == null) {
					return 0;
				}
				else {
					return GapAckBlocks.Length;
				}
			}
		}

		public int NumberOfDuplicateTSNs {
			get {
				if (DuplicateTSNs == null) {
					return 0;
				}
				else {
					return DuplicateTSNs.Length;
				}
			}
		}

		public SCTPGapAckBlock[] GapAckBlocks { get; set; }

		public long[] DuplicateTSNs { get; set; }
		
		/// <summary>
		/// Size limit sentinel meaning no limit, used by the parameterless GetBytes.
		/// </summary>
		public static int Unset = -1;

		#endregion

		#region Methods

		public override byte[] GetBytes() {
			return GetBytes(this, Unset);
		}

		/// <summary>
		/// Serializes within a byte budget; the static overload trims entries to fit.
		/// </summary>
		public byte[] GetBytes(int sizeLimit) {
			return GetBytes(this, sizeLimit);
		}

		/// <summary>
		/// Throws if a given limit cannot hold the 16-byte fixed part. Gap ack blocks then take as
		/// much of the remaining budget as they need, and duplicate TSNs get what is left. The
		/// length and count fields carry the trimmed values, so the output stays self-consistent;
		/// with Unset every entry is written.
		/// </summary>
		public static byte[] GetBytes(SCTPSackChunk chunk, int sizeLimit) {

			//calculate chunk size
			int chunkSize = 16;
			if (sizeLimit != Unset && chunkSize > sizeLimit) {
				throw new System.Exception("SCTP chunk limit is set too low and prevents SCTP SACK chunk dispatching.");
			}

			//stop up to sizeLimit if asked but adjust size
			int gapAckBlockNumberToProcess = sizeLimit != Unset ? MathAssistant.Min(chunk.NumberOfGapAckBlocks,(int) MathAssistant.Floor((sizeLimit - chunkSize) / 4)) : chunk.NumberOfGapAckBlocks;
			chunkSize = chunkSize + (gapAckBlockNumberToProcess * 4);
			int duplicateTSNsToProcess = sizeLimit != Unset ? MathAssistant.Min(chunk.NumberOfDuplicateTSNs,(int) MathAssistant.Floor((sizeLimit - chunkSize) / 4)) : chunk.NumberOfDuplicateTSNs;
			chunkSize = chunkSize + (duplicateTSNsToProcess * 4);
			
			//create total array
			ByteCollection totalByteCollection = new ByteCollection();

			//common fields and chunk size
			totalByteCollection.Add((byte) chunk.Type);
			totalByteCollection.Add(0);
			totalByteCollection.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(chunkSize));

			//values
			totalByteCollection.AddRange(BitAssistant.GetIntegerBytesFromLongNetwork(chunk.CumulativeTSNACK));
			totalByteCollection.AddRange(BitAssistant.GetIntegerBytesFromLongNetwork(chunk.A_RWND));
			totalByteCollection.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(gapAckBlockNumberToProcess));
			totalByteCollection.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(duplicateTSNsToProcess));

			//array of gap acknowledgment blocks
			for (int i = 0; i < gapAckBlockNumberToProcess; i++) {
				// Only the first gapAckBlockNumberToProcess blocks are written, so trimming drops
				// entries from the end of each array.
				totalByteCollection.AddRange(chunk.GapAckBlocks[i].GetBytes());
			}
			
			//duplicate TSNs
			for (int i = 0; i < duplicateTSNsToProcess; i++) {
				totalByteCollection.AddRange(BitAssistant.GetIntegerBytesFromLongNetwork(chunk.DuplicateTSNs[i]));
			}
						
			return totalByteCollection.ToArray();
		}

		/// <summary>
		/// Reads the 16-byte fixed part, then the counted gap blocks and duplicate TSNs in that
		/// order. The chunk's own length field is not read; offsetPlus is 16 plus 4 per gap block
		/// and 4 per duplicate TSN. A failed gap block or any exception gives null with offsetPlus
		/// 0.
		/// </summary>
		public static SCTPSackChunk ParseBytes(byte[] bytes, out int offsetPlus) {
			try {

				//get cumulative TSN acknowledgment
				long cumulativeTSNACK = BitAssistant.ToLongFromIntegerNetwork(bytes, 4);

				//get a_rnwd
				long a_rnwd = BitAssistant.ToLongFromIntegerNetwork(bytes, 8);

				//number of gap ack blocks
				int numberOfGapAckBlocks = BitAssistant.ToIntegerFromShortNetwork(bytes, 12);

				//number of duplicate TSNs
				int numberOfDuplicateTSNs = BitAssistant.ToIntegerFromShortNetwork(bytes, 14);

				//create base chunk for later content
				SCTPSackChunk sackChunk = new SCTPSackChunk(cumulativeTSNACK, a_rnwd, null, null);

				//initial offset
				int byteLocation = 16;

				//if local gap ack blocks
				if (numberOfGapAckBlocks > 0) {

					//gap ack blocks
					SCTPGapAckBlock[] gapAckBlocks = new SCTPGapAckBlock[numberOfGapAckBlocks];
					for (int i = 0; i < numberOfGapAckBlocks; i++) {
						// Each block parse reports a size of 4, so byteLocation advances 4 bytes
						// per block.
						gapAckBlocks[i] = SCTPGapAckBlock.ParseBytes(bytes, byteLocation, out offsetPlus);
						if (gapAckBlocks[i] == null) {
							offsetPlus = 0;
							return null;
						}
						byteLocation = byteLocation + offsetPlus;
					}
					sackChunk.GapAckBlocks = gapAckBlocks;
				}

				//if duplicate TSNs
				if (numberOfDuplicateTSNs > 0) {

					//duplicate TSNs
					long[] duplicateTSNs = new long[numberOfDuplicateTSNs];
					for (int i = 0; i < numberOfDuplicateTSNs; i++) {
						duplicateTSNs[i] = BitAssistant.ToLongFromIntegerNetwork(bytes, byteLocation);
						byteLocation = byteLocation + 4;
					}
					sackChunk.DuplicateTSNs = duplicateTSNs;
				}

				// Example: 2 gap blocks and 1 duplicate TSN end at 16 + 8 + 4 = 28.
				offsetPlus = byteLocation;
				return sackChunk;
			}
			catch (System.Exception) {
				offsetPlus = 0;
				return null;
			}
		}
		#endregion
	}

	/// <summary>
	/// One gap ack block: a 16-bit start and a 16-bit end, written as 4 bytes in network order.
	/// </summary>
	internal class SCTPGapAckBlock {

		#region constructors
		public SCTPGapAckBlock(int start, int end) {
			this.GapAckBlockStart = start;
			this.GapAckBlockEnd = end;
		}
		#endregion

		#region properties

		public int GapAckBlockStart { get; set; }

		public int GapAckBlockEnd { get; set; }

		#endregion

		#region methods

		public byte[] GetBytes() {
			return GetBytes(this);
		}

		public static byte[] GetBytes(SCTPGapAckBlock chunk) {
			
			//create total array
			ByteCollection totalByteCollection = new ByteCollection();

			//add gap ack block start and end
			totalByteCollection.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(chunk.GapAckBlockStart));
			totalByteCollection.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(chunk.GapAckBlockEnd));

			return totalByteCollection.ToArray();
		}

		/// <summary>
		/// Copies everything from startIndex to the end of value, then reads the start at offset 0
		/// and the end at offset 2. A successful parse always consumes exactly 4 bytes.
		/// </summary>
		public static SCTPGapAckBlock ParseBytes(byte[] value, int startIndex, out int offsetPlus) {
			try {
				//make a subarray
				byte[] bytes = new byte[value.Length - startIndex];
				BitAssistant.Copy(value, startIndex, bytes, 0, bytes.Length);

				//get gap ack start
				int gapAckBlockStart = BitAssistant.ToIntegerFromShortNetwork(bytes, 0);

				//get gap ack end
				int gapAckBlockEnd = BitAssistant.ToIntegerFromShortNetwork(bytes, 2);
				
				offsetPlus = 4;
				return new SCTPGapAckBlock(gapAckBlockStart, gapAckBlockEnd);
			}
			catch (System.Exception) {
				offsetPlus = 0;
				return null;
			}
		}
		#endregion
	}


	/// <summary>
	/// This is a base class to represent all SCTP chunks.
	/// </summary>
	internal abstract class SCTPChunk {

		#region Properties

		/// <summary>
		/// Set by each subclass constructor; SCTPGenericChunk takes it from the first raw byte.
		/// </summary>
		protected int chunkType;

		public int Type {
			get {
				return chunkType;
			}
		}

		/// <summary>
		/// Of the chunk types shown here, only SCTPGenericChunk sets this to true.
		/// </summary>
		public bool Unrecognized { get; protected set; }

		#endregion

		#region Methods

		public abstract byte[] GetBytes();

		protected SCTPChunk() {
		}

		/// <summary>
		/// we need to check the 2 msb of the chunk type to learn what to do upon receiving a chunk of unknown type
		/// </summary>
		public bool DoNotProcessFurtherChunksIfItIsNotRecognized {
			// True when bit 0x80 of the type byte is clear. Example: type 0x3F gives true and 0xBF
			// gives false.
			get {
				return ((((byte) chunkType) & 0x80) != 0x80);
			}
		}

		/// <summary>
		/// True when bit 0x40 of the type byte is set, whatever bit 0x80 is. Example: 0x7F and 0xFF
		/// both report, 0x3F does not.
		/// </summary>
		public bool ReportToSenderIfItIsNotRecognized {
			get {
				return ((((byte) chunkType) & 0x40) == 0x40);
			}
		}

		/// <summary>
		/// Attempts to parse a SCTP chunk from given byte array
		/// </summary>
		/// <param name="value">The input byte array that contains the message</param>
		/// <param name="startIndex">The index to start copying the message from.</param>
		/// <param name="offsetPlus">The index to start copying the next SCTP chunk from</param>
		/// <returns>A parsed SCTP chunk</returns>
		public static SCTPChunk ParseBytes(byte[] value, int startIndex, out int offsetPlus) {

			//craate subarray 
			byte[] bytes;
			// Because of the copy, each type parser sees the chunk at index 0. Offsets in those
			// parsers are therefore relative to the chunk start, and the offsetPlus they return is
			// a size, not an absolute index.
			try {
				bytes = new byte[value.Length - startIndex];
				BitAssistant.Copy(value, startIndex, bytes, 0, bytes.Length);
			}
			catch (System.Exception) {
				Log.Error("SCTP: could not read SCTP packet");
				offsetPlus = 0;
				return null;
			}		

			// Dispatch looks at the first byte only. Each branch returns whatever the type parser
			// returns, including null with offsetPlus 0 on failure.
			if (bytes[0] == SCTPChunkType.Abort) {
				return SCTPAbortChunk.ParseBytes(bytes, out offsetPlus);
			}
			else if (bytes[0] == SCTPChunkType.CookieAck) {
				return SCTPCookieAckChunk.ParseBytes(bytes, out offsetPlus);
			}
			else if (bytes[0] == SCTPChunkType.CookieEcho) {
				return SCTPCookieEchoChunk.ParseBytes(bytes, out offsetPlus);
			}
			else if (bytes[0] == SCTPChunkType.Data) {
				return SCTPDataChunk.ParseBytes(bytes, out offsetPlus);
			}
			else if (bytes[0] == SCTPChunkType.Error) {
				return SCTPErrorChunk.ParseBytes(bytes, out offsetPlus);
			}
			else if (bytes[0] == SCTPChunkType.Heartbeat) {
				return SCTPHeartbeatChunk.ParseBytes(bytes, out offsetPlus);
			}
			else if (bytes[0] == SCTPChunkType.HeartbeatAck) {
				return SCTPHeartbeatAckChunk.ParseBytes(bytes, out offsetPlus);
			}
			else if (bytes[0] == SCTPChunkType.Init) {
				return SCTPInitChunk.ParseBytes(bytes, out offsetPlus);
			}
			else if (bytes[0] == SCTPChunkType.InitAck) {
				return SCTPInitAckChunk.ParseBytes(bytes, out offsetPlus);
			}
			else if (bytes[0] == SCTPChunkType.Sack) {
				return SCTPSackChunk.ParseBytes(bytes, out offsetPlus);
			}
			else if (bytes[0] == SCTPChunkType.Shutdown) {
				return SCTPShutdownChunk.ParseBytes(bytes, out offsetPlus);
			}
			else if (bytes[0] == SCTPChunkType.ShutdownAck) {
				return SCTPShutdownAckChunk.ParseBytes(bytes, out offsetPlus);
			}
			else if (bytes[0] == SCTPChunkType.ShutdownComplete) {
				return SCTPShutdownCompleteChunk.ParseBytes(bytes, out offsetPlus);
			}
			else if (bytes[0] == SCTPChunkType.Pad) {
				return SCTPPadChunk.ParseBytes(bytes, out offsetPlus);
			}
			else {
				int chunkTypeAsInteger = (int) bytes[0];
				
				Log.DebugFormat("SCTP received unrecognized chunk type {0}", chunkTypeAsInteger.ToString());
				// Unknown types are still parsed so their declared length can be used to step past
				// them. The result is marked Unrecognized, and the type-bit properties tell how to
				// treat it.
				return SCTPGenericChunk.ParseBytes(bytes, out offsetPlus);
			}			
		}
		#endregion
	}

	/// <summary>
	/// Generic SCTP chunk that is sent around for processing if it is not recognized by the manager processes
	/// </summary>
	internal class SCTPGenericChunk : SCTPChunk {

		#region constructors
		/// <summary>
		/// New unknown chunk type
		/// </summary>
		/// <param name="chunkBytes">Whole chunk copied from the incoming SCTP packet as long as it can be determined</param>
		public SCTPGenericChunk(byte[] chunkBytes) {
			// Keeps the given array reference, trailing padding included. The type is read from
			// its first byte, so the array must be non-empty.
			this.ChunkBytes = chunkBytes;
			this.chunkType = chunkBytes[0];
			this.Unrecognized = true;
		}
		#endregion

		#region properties
		/// <summary>
		/// the byte content of this chunk maybe needed
		/// </summary>
		public byte[] ChunkBytes { get; set; }

		#endregion

		#region methods
		public override byte[] GetBytes() {
			return GetBytes(this);
		}

		/// <summary>
		/// Returns the stored array itself rather than a copy, so a caller that modifies it changes
		/// this chunk.
		/// </summary>
		public static byte[] GetBytes(SCTPGenericChunk chunk) {
			//if we have not ACKed it, there is nothing we can do.
			return chunk.ChunkBytes;
		}

		/// <summary>
		/// Requires a declared length of at least the 4-byte header. The stored array is sized to
		/// the length plus the padding from SCTPAuxilary, but only length bytes are copied, so the
		/// padding positions stay zero. offsetPlus equals that padded size.
		/// </summary>
		public static SCTPGenericChunk ParseBytes(byte[] bytes, out int offsetPlus) {
			try {
				//get the length
				int length = BitAssistant.ToIntegerFromShortNetwork(bytes, 2);

				if (length < 4) {
					Log.Warn("Could not parse an unknown SCTP chunk.");
					offsetPlus = 0;
					return null;
				}

				//add the bytes needed for alignment on 32bit boundaries
				offsetPlus = length + SCTPAuxilary.CalculatePaddingBytes(length);
				byte[] containingBytes = new byte[offsetPlus];
				BitAssistant.Copy(bytes, 0, containingBytes, 0, length);

				return new SCTPGenericChunk(containingBytes);
			}
			catch (System.Exception) {
				Log.Warn("Could not parse an unknown SCTP chunk.");
				offsetPlus = 0;
				return null;
			}
		}

		#endregion
	}

	/// <summary>
	/// This is the base chunk for all control chunks that have a timeout retry
	/// </summary>
	internal abstract class SCTPControlChunk : SCTPChunk {

		#region properties
		public SingleAction<ManagedThread> TimeoutTimerThread { get; set; }

		/// <summary>
		/// The INIT-ACK constructor sets this false and the SACK constructor sets it true.
		/// </summary>
		public bool CanBundleWithDataAndSACKChunks { get; set; }
		#endregion
		#region Methods

		protected SCTPControlChunk() {
		}

		#endregion
	}

	/// <summary>
	/// This is a base class to represent all SCTP TLV parameters.
	/// </summary>
	internal abstract class SCTPTLVParameter {

		#region Properties

		/// <summary>
		/// The 16-bit parameter type, set by each subclass constructor.
		/// </summary>
		protected int chunkParameterType;

		public int Type {
			get {
				return chunkParameterType;
			}
		}

		/// <summary>
		/// find out about the first two msb def.  in draft 18, section 3.2.1
		/// </summary>
		public bool DoNotProcessFurtherParametersIfItIsNotRecognized {
			// Converts the type to two network-order bytes and tests the high byte. Example:
			// 0x8001 has high byte 0x80, giving false; 0x0001 gives true. INIT-ACK parsing uses
			// this to stop handling later parameters.
			get {
				byte[] bytes = BitAssistant.GetShortBytesFromIntegerNetwork(this.chunkParameterType);
				return ((bytes[0] & 0x80) != 0x80);
			}
		}

		public bool ReportToSenderIfItIsNotRecognized {
			get {
				// Tests bit 0x40 of the high byte. Example: 0x4001 and 0xC001 report, 0x8001 does
				// not.
				byte[] bytes = BitAssistant.GetShortBytesFromIntegerNetwork(this.chunkParameterType);
				return ((bytes[0] & 0x40) == 0x40);
			}
		}
		#endregion

		#region Methods

		public abstract byte[] GetBytes();

		protected SCTPTLVParameter() {
		}

		/// <summary>
		/// Copies from startIndex to the end, reads the 16-bit type at offset 0 and dispatches to
		/// the matching parser; any other type becomes a generic parameter. Each parser receives
		/// the copy starting at the parameter and sets offsetPlus to its size. A failed copy or
		/// type read gives null with offsetPlus 0.
		/// </summary>
		public static SCTPTLVParameter ParseBytes(byte[] value, int startIndex, out int offsetPlus) {

			//craate subarray and get type
			int parameterType;
			byte[] bytes;
			try {
				bytes = new byte[value.Length - startIndex];
				BitAssistant.Copy(value, startIndex, bytes, 0, bytes.Length);
				parameterType = BitAssistant.ToIntegerFromShortNetwork(bytes, 0);
			}
			catch (System.Exception) {
				offsetPlus = 0;
				Log.Warn("Error parsing SCTP TLV Parameter");
				return null;
			}
			
			//compare type
			if (parameterType == SCTPParameterType.HeartbeatInfo) {
				return SCTPHeartbeatInfoChunkParameter.ParseBytes(bytes, out offsetPlus);
			}
			else if (parameterType == SCTPParameterType.IPv4Address) {
				return SCTPIPv4ChunkParameter.ParseBytes(bytes, out offsetPlus);
			}
			else if (parameterType == SCTPParameterType.CookiePreservative){
				return SCTPCookiePreservativeChunkParameter.ParseBytes(bytes, out offsetPlus);
			}
			else if (parameterType == SCTPParameterType.UnrecognizedParameter) {
				return SCTPUnrecognizedParameterChunkParameter.ParseBytes(bytes, out offsetPlus);
			}
			else if (parameterType == SCTPParameterType.StateCookie) {
				return SCTPStateCookieChunkParameter.ParseBytes(bytes, out offsetPlus);
			}
			else if (parameterType == SCTPParameterType.HostNameAddress){
				return SCTPHostNameAddressChunkParameter.ParseBytes(bytes, out offsetPlus);
			}
			else if (parameterType == SCTPParameterType.SupportedAddressTypes) {
				return SCTPSupportedAddressTypesChunkParameter.ParseBytes(bytes, out offsetPlus);
			}
			else if (parameterType == SCTPParameterType.Pad) {
				return SCTPPADChunkParameter.ParseBytes(bytes, out offsetPlus);
			}
			else if (parameterType == SCTPParameterType.ForwardTSNSupportedParameter) {
				return SCTPForwardTSNSupportedChunkParameter.ParseBytes(bytes, out offsetPlus);
			}
			else if (parameterType == SCTPParameterType.SupportedExtensionsParameter) {
				return SCTPSupportedExtensionsChunkParameter.ParseBytes(bytes, out offsetPlus);
			}
			else if (parameterType == SCTPParameterType.RandomParameter) {
				return SCTPRandomChunkParameter.ParseBytes(bytes, out offsetPlus);
			}
			else if (parameterType == SCTPParameterType.RequestedHMACAlgorithmParameter) {
				return SCTPRequestedHMACAlgorithmChunkParameter.ParseBytes(bytes, out offsetPlus);
			}
			else if (parameterType == SCTPParameterType.ChunkList) {
				return SCTPChunkListChunkParameter.ParseBytes(bytes, out offsetPlus);
			}
			else {
				return SCTPGenericChunkParameter.ParseBytes(bytes, out offsetPlus);
			}
		}

		/// <summary>
		/// Names parameter types that INIT-ACK parsing reports back even when it recognizes them;
		/// it returns true only for ForwardTSNSupportedParameter.
		/// </summary>
		public static bool IsInManualListOfUnrecognizedChunkParameterThatMustBeReported(int parameter) {
			if (parameter == SCTPParameterType.ForwardTSNSupportedParameter) {
				return true;
			}
			return false;
		}
		#endregion
	}

	/// <summary>
	/// Heartbeat Info parameter: opaque sender bytes wrapped in a type and length header.
	/// </summary>
	internal class SCTPHeartbeatInfoChunkParameter : SCTPTLVParameter {

		#region Constructors

		public SCTPHeartbeatInfoChunkParameter(byte[] senderSpecificHeartbeatInfo) {
			this.chunkParameterType = SCTPParameterType.HeartbeatInfo;
			this.SenderSpecificHeartbeatInfo = senderSpecificHeartbeatInfo;
		}

		#endregion

		#region Properties

		public byte[] SenderSpecificHeartbeatInfo { get; set; }

		#endregion

		#region Methods

		public override byte[] GetBytes() {
			return GetBytes(this);
		}

		/// <summary>
		/// The length written is 4 plus the info length and does not count the padding appended
		/// afterwards. Any exception, such as a null info array, gives null instead of bytes.
		/// </summary>
		public static byte[] GetBytes(SCTPHeartbeatInfoChunkParameter parameter) {

			//create total array
			ByteCollection totalByteCollection = new ByteCollection();
			try {

				//the outgoing type value
				totalByteCollection.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(parameter.Type));

				//calculate length (4 == type and length field length)
				byte[] bytes = parameter.SenderSpecificHeartbeatInfo;
				totalByteCollection.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(4 + bytes.Length));

				//add the bytes
				totalByteCollection.AddRange(bytes);

				//add padding bytes
				SCTPAuxilary.AddPadding(totalByteCollection);

			}
			catch (System.Exception) {
				Log.Error("SCTP: could not generate SCTPIPv4ChunkParameter");
				return null;
			}

			return totalByteCollection.ToArray();
		}

		/// <summary>
		/// Takes the length - 4 bytes after the header as the info, and offsetPlus adds padding so
		/// the caller lands on the next parameter. A declared length under 4 makes a negative array
		/// size, which throws and gives null with offsetPlus 0.
		/// </summary>
		public static SCTPHeartbeatInfoChunkParameter ParseBytes(byte[] bytes, out int offsetPlus) {
			try {
				//get total length from init chunk
				int length = BitAssistant.ToIntegerFromShortNetwork(bytes, 2);
				byte[] info = new byte[length - 4];
				BitAssistant.Copy(bytes, 4, info, 0, length - 4);

				//check if offset for aligning on 32bit boundary is necessary
				int offsetOnBoundary = SCTPAuxilary.CalculatePaddingBytes(length);

				offsetPlus = length + offsetOnBoundary;
				return new SCTPHeartbeatInfoChunkParameter(info);
			}
			catch (System.Exception) {
				Log.Debug("Could not read SCTPHeartbeatInfoChunkParameter.");
				offsetPlus = 0;
				return null;
			}
		}
		#endregion
	}

	/// <summary>
	/// This parameter is used in the INIT and INIT-ACK messages to set the IPv4 address associated with the SCTP endpoint.
	/// </summary>
	internal class SCTPIPv4ChunkParameter : SCTPTLVParameter {

		#region Constructors

		/// <summary>
		/// The address is kept as a string and converted to bytes through LocalNetwork only when
		/// serializing.
		/// </summary>
		public SCTPIPv4ChunkParameter(string ipv4Address) {
			this.chunkParameterType = SCTPParameterType.IPv4Address;
			this.IPv4Address = ipv4Address;
		}

		#endregion

		#region Properties

		public string IPv4Address { get; set; }

		#endregion

		#region Methods

		public override byte[] GetBytes() {
			return GetBytes(this);
		}

		/// <summary>
		/// Writes the type, a fixed length of 8 and then the address bytes from LocalNetwork. A
		/// conversion failure is caught and gives null.
		/// </summary>
		public static byte[] GetBytes(SCTPIPv4ChunkParameter parameter) {

			//create total array
			ByteCollection totalByteCollection = new ByteCollection();
			try {

				//we want to send our IP address
				totalByteCollection.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(SCTPParameterType.IPv4Address));

				//IPv4 total length 
				totalByteCollection.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(0x0008));

				//add the ip in network byte order
				totalByteCollection.AddRange(LocalNetwork.GetAddressBytes(parameter.IPv4Address));

			}
			catch (System.Exception) {
				Log.Error("SCTP: could not generate SCTPIPv4ChunkParameter");
				return null;
			}

			return totalByteCollection.ToArray();
		}

		/// <summary>
		/// Ignores the declared length and always consumes 8 bytes, taking the address from offsets
		/// 4 to 7.
		/// </summary>
		public static SCTPIPv4ChunkParameter ParseBytes(byte[] bytes, out int offsetPlus) {
			try {
				//we cannot have partial parameters
				offsetPlus = 8;
				return new SCTPIPv4ChunkParameter(LocalNetwork.GetAddress(BitAssistant.SubArray(bytes, 4, 4)));
			}
			catch (System.Exception) {
				Log.Debug("Could not read SCTPIPv4ChunkParameter.");
				offsetPlus = 0;
				return null;
			}
		}
		#endregion
	}

	/// <summary>
	/// Section 3.2.1 in the authenticated chunk draft, used as a basic
	/// </summary>
	internal class SCTPRandomChunkParameter : SCTPTLVParameter {

		#region Constructors

		public SCTPRandomChunkParameter(byte[] randomNumber) {
			this.chunkParameterType = SCTPParameterType.RandomParameter;
			this.RandomNumber = randomNumber;
		}

		#endregion

		#region Properties

		public byte[] RandomNumber { get; set; }

		#endregion

		#region Methods

		public override byte[] GetBytes() {
			return GetBytes(this);
		}

		/// <summary>
		/// The length field counts the random bytes plus the 4-byte header, with padding excluded.
		/// Example: 32 random bytes give length 36, and AddPadding follows.
		/// </summary>
		public static byte[] GetBytes(SCTPRandomChunkParameter parameter) {
			ByteCollection total = new ByteCollection();
			total.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(parameter.Type));
			int totalLengthWithoutPadding = parameter.RandomNumber.Length + 4;
			total.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(totalLengthWithoutPadding));
			total.AddRange(parameter.RandomNumber);
			SCTPAuxilary.AddPadding(total);

			return total.ToArray();
		}

		/// <summary>
		/// Mirrors GetBytes: the random value is the length - 4 bytes after the header, and
		/// offsetPlus includes padding. A length under 4 throws and gives null with offsetPlus 0.
		/// </summary>
		public static SCTPRandomChunkParameter ParseBytes(byte[] bytes, out int offsetPlus) {
			try {
				int length = BitAssistant.ToIntegerFromShortNetwork(bytes, 2);
				byte[] random = new byte[length - 4];
				BitAssistant.Copy(bytes, 4, random, 0, random.Length);
				int offsetOnBoundary = SCTPAuxilary.CalculatePaddingBytes(length);
				offsetPlus = length + offsetOnBoundary;

				return new SCTPRandomChunkParameter(random);
			}
			catch (System.Exception) {
				Log.Debug("Could not read SCTPRandomChunkParameter.");
				offsetPlus = 0;
				return null;
			}
		}
		#endregion
	}

	/// <summary>
	/// Section 3.2.2 in the authenticated chunk draft
	/// </summary>
	internal class SCTPRequestedHMACAlgorithmChunkParameter : SCTPTLVParameter {

		#region Constructors

		public SCTPRequestedHMACAlgorithmChunkParameter(int[] hmacIdentifiers) {
			this.chunkParameterType = SCTPParameterType.RequestedHMACAlgorithmParameter;
			this.HMACIdentifiers = hmacIdentifiers;
		}

		#endregion

		#region Properties

		/// <summary>
		/// Each identifier takes 2 bytes in network order on the wire.
		/// </summary>
		public int[] HMACIdentifiers { get; set; }

		#endregion

		#region Methods

		public override byte[] GetBytes() {
			return GetBytes(this);
		}

		/// <summary>
		/// Example: 3 identifiers give length 3 * 2 + 4 = 10. AddPadding then appends alignment
		/// bytes that the length field does not count.
		/// </summary>
		public static byte[] GetBytes(SCTPRequestedHMACAlgorithmChunkParameter parameter) {

			//create total array
			ByteCollection totalByteCollection = new ByteCollection();
			totalByteCollection.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(parameter.Type));
			int totalLengthWithoutPadding = parameter.HMACIdentifiers.Length * 2 + 4;
			totalByteCollection.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(totalLengthWithoutPadding));
			foreach (int identifier in parameter.HMACIdentifiers) {
				totalByteCollection.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(identifier));
			}

			//adds padding if needed
			SCTPAuxilary.AddPadding(totalByteCollection);

			return totalByteCollection.ToArray();
		}

		/// <summary>
		/// Reads (length - 4) / 2 identifiers starting at offset 4, so an odd leftover body byte is
		/// ignored. offsetPlus includes the alignment padding.
		/// </summary>
		public static SCTPRequestedHMACAlgorithmChunkParameter ParseBytes(byte[] bytes, out int offsetPlus) {
			try {
				int length = BitAssistant.ToIntegerFromShortNetwork(bytes, 2);
				int[] hmacIdentifier = new int[(length - 4) / 2];
				for (int i = 0; i < hmacIdentifier.Length; i++) {
					hmacIdentifier[i] = BitAssistant.ToIntegerFromShortNetwork(bytes, 4 + (i * 2));
				}
				int offsetOnBoundary = SCTPAuxilary.CalculatePaddingBytes(length);
				offsetPlus = length + offsetOnBoundary;

				return new SCTPRequestedHMACAlgorithmChunkParameter(hmacIdentifier);
			}
			catch (System.Exception) {
				offsetPlus = 0;
				Log.Debug("Could not read SCTPRequestedHMACAlgorithmChunkParameter.");
				return null;
			}
		}
		#endregion
	}
}
