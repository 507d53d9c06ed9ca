/*
 * Abstract base for an ICE socket gatherer. Subclasses supply the socket, its local address and
 * the raw send. This class builds TURN Allocate and STUN Binding requests and queues them on a
 * TransactionManager as scheduled items. It keeps the local candidates found on the socket and
 * runs the gathering state machine. State changes, candidate registration and shutdown lock the
 * Lock object given at construction. Stop moves to Closing and tells open relayed candidates to
 * stop; once each one reports Closed or Failed, Finalise clears everything and closes the socket,
 * ending in Closed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;

namespace VALMEBEX {
	namespace IceLink {
		namespace Ice {
			internal abstract class SocketManager {
			    protected TransactionManager TransactionManager;
                /// <summary>
                /// Fixed once in the constructor, so the hash never changes over the object's life;
                /// Equals is not overridden, so equality stays reference equality.
                /// </summary>
                private int _hashCode;

                internal abstract string LocalIpAddress {
			        get;
			    }

			    internal abstract int LocalPort {
			        get;
			    }

			    internal abstract long AdapterSpeed {
			        get;
			    }
			    
			    public abstract bool Start(GatherOptions options);

			    protected abstract Error SendApplicationData(DataBuffer buffer, Candidate remote, TransportAddress turnRelay);

			    protected abstract void CloseSocket();

					public string Id {
						get;
						private set;
					}

					public int LocalPreference {
						get;
						set;
					}

					protected GatherOptions GatherOptions {
						get;
						set;
					}

					protected internal Dictionary<string, int> NumberOfStunRequests {
					    get { return _NumberOfStunRequests; }
					    set { _NumberOfStunRequests = value; }
					}
					/// <summary>
					/// Keyed by server IP string; ServerAllocate and ServerBind add one for each
					/// request they queue, and nothing here ever lowers a count.
					/// </summary>
					private Dictionary<string, int> _NumberOfStunRequests = new Dictionary<string, int>();

					internal VALMEBEX.IceLink.Ice.IceServer Server {
						get;
						set;
					}

					internal Action3<VALMEBEX.IceLink.Stun.Message, VALMEBEX.IceLink.Ice.Candidate, VALMEBEX.IceLink.Ice.TransportAddress> OnStunRequest {
						get;
						set;
					}
					
					/// <summary>
					/// Builds a TURN Allocate asking for a UDP relay, with EvenPort set false and
					/// the username attached. Realm and nonce are each added only when non-empty.
					/// Message integrity, keyed from username, realm and password, is added only
					/// when both are present, so a call with neither sends an unauthenticated
					/// Allocate.
					/// </summary>
					protected void ServerAllocate(string username, string password, string ipAddress, int port, bool raiseStun, string nonce, string realm, Action1<ScheduledItem> sendMessage, Action1<SendRequestSuccessArgs> onResponse, Action1<ScheduledItem> onTimeout) {
						if (NumberOfStunRequests.ContainsKey(ipAddress)) {
                            NumberOfStunRequests[ipAddress] = NumberOfStunRequests[ipAddress] + 1;
                        } else {
                            NumberOfStunRequests[ipAddress] = 1;
                        }

						VALMEBEX.IceLink.Stun.Turn.AllocateRequest message = new VALMEBEX.IceLink.Stun.Turn.AllocateRequest();
						message.SetRequestedTransport(new VALMEBEX.IceLink.Stun.Turn.RequestedTransportAttribute(VALMEBEX.IceLink.Stun.Turn.RequestedTransportAttribute.UdpProtocol));
						message.SetEvenPort(new VALMEBEX.IceLink.Stun.Turn.EvenPortAttribute(false));
						message.SetUsername(new VALMEBEX.IceLink.Stun.UsernameAttribute(username));
						bool useLongTermCredentials = false;
						if (!String.IsNullOrEmpty(realm)) {
						    useLongTermCredentials = true;
						    message.SetRealm(new VALMEBEX.IceLink.Stun.RealmAttribute(realm));
						}
						bool useNonce = false;
						if (!String.IsNullOrEmpty(nonce)) {
						    useNonce = true;
						    message.SetNonce(new VALMEBEX.IceLink.Stun.NonceAttribute(nonce));
						}
						if (useLongTermCredentials && useNonce) {
						    message.SetMessageIntegrity(new VALMEBEX.IceLink.Stun.MessageIntegrityAttribute(VALMEBEX.IceLink.Stun.Utility.CreateLongTermKey(username, realm, password)));
						}
						// A server at an IPv6 address gets an explicit request for an IPv6 relay
						// address family.
						if (LocalNetwork.GetAddressType(ipAddress) == AddressType.IPv6) {
						    message.SetRequestedAddressFamily(new VALMEBEX.IceLink.Stun.Turn.RequestedAddressFamilyAttribute((int) VALMEBEX.IceLink.Stun.AddressFamily.IPv6));
						}
						TransportAddress server = new TransportAddress(ipAddress, port);
                        // The relay password, the raiseStun flag and onResponse travel with the
                        // message, so the response handler can use them later.
                        SendMessageArgs sArgs = new SendMessageArgs(message, server) {
                            RelayPassword = password,
                            RaiseServerReflexiveCandidates = raiseStun,
                            OnResponse = onResponse
                        };
						// sArgs rides along as the item's State, so sendMessage and the handlers
						// can reach the target server. GatherOptions.StunRequestTimeout and
						// onTimeout bound the transaction. Only this allocate path records
						// detailed invocation times.
						ScheduledItem item = new ScheduledItem(sendMessage, 0, 100, GatherOptions.StunRequestTimeout, ScheduledItem.Unset) {
						    State = sArgs,
                            IntervalBackoffMultiplier = 2f,
                            TimeoutCallback = onTimeout,
						    RecordDetailedInvocationTimes = true
						};
						TransactionManager.AddTransaction(item, this);
					}

					/// <summary>
					/// Like ServerAllocate but simpler: the Binding request carries at most a
					/// nonce, with no username or integrity. The counter is first seeded at 0, then
					/// incremented, so a first request to an IP leaves it at 1.
					/// </summary>
					protected void ServerBind(TransportAddress address, string nonce, Action1<ScheduledItem> sendMessage, Action1<SendRequestSuccessArgs> onResponse, Action1<ScheduledItem> onTimeout) {
						string ip = address.IPAddress;
						if (!NumberOfStunRequests.ContainsKey(ip)) {
						    NumberOfStunRequests[ip] = 0;
						}
                        NumberOfStunRequests[ip] = NumberOfStunRequests[ip] + 1;
						VALMEBEX.IceLink.Stun.BindingRequest message = new VALMEBEX.IceLink.Stun.BindingRequest();
						if (!String.IsNullOrEmpty(nonce)) {
						    message.SetNonce(new VALMEBEX.IceLink.Stun.NonceAttribute(nonce));
						}
                        SendMessageArgs sArgs = new SendMessageArgs(message, address) {
                            OnResponse = onResponse
                        };
						ScheduledItem item = new ScheduledItem(sendMessage, 0, 100, GatherOptions.StunRequestTimeout, ScheduledItem.Unset) {
                            State = sArgs,
                            IntervalBackoffMultiplier = 2f,
                            TimeoutCallback = onTimeout
						};
						TransactionManager.AddTransaction(item, this);
					}
					
					/// <summary>
					/// True for Closing, Closed and Failed; New, Gathering and Complete give false.
					/// </summary>
					internal bool IsTerminatingOrTerminated {
						get {
							if (State == IceGatheringState.Closing ||
								State == IceGatheringState.Closed ||
								State == IceGatheringState.Failed) {
								return true;
							}
							return false;
						}
					}

					public IceGatheringState State {
						get {
							return _State;
						}
						// Closed and Failed are terminal: any later assignment returns early with
						// no change and no callback. Assigning the current value also does
						// nothing. The callback runs while Lock is still held.
						protected set {
							lock (Lock) {
								if (_State != value) {
									// Captured before the change, so a handler cleared during the
									// transition is still called this once.
									Action1<SocketManager> onStateChange = OnStateChange;
									if (_State == IceGatheringState.Closed || _State == IceGatheringState.Failed) {
										return;
									}
									_State = value;
									// On Failed the socket is closed and close errors are
									// swallowed, so cleanup always goes on. Each candidate gets
									// the current Error, so a subclass should set Error before it
									// sets Failed. Transactions are dropped and both candidate
									// maps emptied.
									if (_State == IceGatheringState.Failed) {
										try {
											CloseSocket();
										}
										catch (Exception) {
										}
										foreach (Candidate candidate in LocalCandidates.Values) {
											candidate.NotifyOfSocketError(Error);
										}
										if (TransactionManager != null) {
											TransactionManager.Remove(this);
										}
										LocalCandidates.Clear();
										LocalRelayedCandidates.Clear();
									}
									else if (_State == IceGatheringState.Closing) {
										// Closing only stops candidates; the socket stays open so
										// relayed candidates can still tear down their
										// allocations.
										foreach (Candidate candidate in LocalCandidates.Values) {
											candidate.Stop();
										}
									}
									if (onStateChange != null) {
										onStateChange(this);
									}
								}
							}
						}
					}
					/// <summary>
					/// Writing this field directly skips the setter's terminal-state guard, its
					/// cleanup and the OnStateChange callback.
					/// </summary>
					public IceGatheringState _State = IceGatheringState.New;

					public Error Error {
						get;
						protected set;
					}

					/// <summary>
					/// Keyed by Candidate.ToString(); relayed candidates also go in the second map,
					/// keyed by their TURN server's string form.
					/// </summary>
					public Dictionary<string, Candidate> LocalCandidates = new Dictionary<string, Candidate>();
					protected Dictionary<string, LocalRelayedCandidate> LocalRelayedCandidates = new Dictionary<string, LocalRelayedCandidate>();

					protected object Lock {
						get;
						set;
					}

					public Action1<SocketManager> OnStateChange {
						get;
						set;
					}

					public Action1<SocketManager> OnAllocationMismatchException {
						get;
						set;
					}

					/// <summary>
					/// True while the TransactionManager still holds any active transaction for
					/// this manager.
					/// </summary>
					protected bool IsGathering {
						get {
							if (TransactionManager.HasActiveTransactions(this)) {
								return true;
							}
							return false;
						}
					}

					internal Action3<VALMEBEX.IceLink.Ice.DataBuffer, VALMEBEX.IceLink.Ice.Candidate, VALMEBEX.IceLink.Ice.TransportAddress> OnIncomingData {
						get;
						set;
					}

					/// <summary>
					/// The lock object is stored as given. Passing the same object to several
					/// managers makes all of them take one lock.
					/// </summary>
					protected SocketManager(object lockObject, TransactionManager manager) {
						Id = Utility.GenerateId();
						Lock = lockObject;

						// Id and Lock are already set when this throws; the manager is mandatory
						// because every request and cleanup path calls it.
						if (manager == null) {
						    throw new Exception("Transaction manager cannot be null.");
						}
						TransactionManager = manager;
                        _hashCode = Guid.NewGuid().GetHashCode();
					}

					public ProtocolType Protocol {
						get;
						set;
					}

                    public override int GetHashCode() {
                        return _hashCode;
                    }

                    /// <summary>
                    /// With a relay, the payload is wrapped in a TURN Send indication. The peer's
                    /// address is carried as an XOR-PEER-ADDRESS, the new buffer is sized from the
                    /// encoded message length, and the datagram goes to the relay. With no relay,
                    /// buffer and address pass through unchanged.
                    /// </summary>
                    protected void TurnPreProcess(DataBuffer buffer, TransportAddress address, TransportAddress relay, out DataBuffer newBuffer, out TransportAddress newAddress) {
						if (relay != null) {
							VALMEBEX.IceLink.Stun.Turn.SendIndication message = new VALMEBEX.IceLink.Stun.Turn.SendIndication();
							message.SetXorPeerAddress(new VALMEBEX.IceLink.Stun.Turn.XorPeerAddressAttribute(address.IPAddress, address.Port, message.TransactionId));
							message.SetData(new VALMEBEX.IceLink.Stun.Turn.DataAttribute(buffer));
							newBuffer = DataBuffer.Allocate(message.GetLength());
							message.WriteTo(newBuffer);
							newAddress = relay;
						}
						else {
							newBuffer = buffer;
							newAddress = address;
						}
					}

					public Action1<Candidate> OnLocalCandidate {
						get;
						set;
					}

					/// <summary>
					/// Dedupes by ToString() under the lock. A new candidate is stored and
					/// announced. A duplicate returns the stored instance with no announcement. The
					/// callback runs outside the lock.
					/// </summary>
					internal Candidate RegisterLocalPeerReflexiveCandidate(LocalReflexiveCandidate candidate) {
				        Candidate existingCandidate = null;
				        lock (Lock) {
				            var key = candidate.ToString();
						    if (!LocalCandidates.TryGetValue(key, out existingCandidate))
						    {
						        LocalCandidates[key] = candidate;    
						    }
						}

						if (existingCandidate == null)
						{
							Action1<Candidate> localCandidateChange = OnLocalCandidate;
						    if (localCandidateChange != null) {
						        localCandidateChange(candidate);
						    }
							return candidate;
						}
						return existingCandidate;
					}
					
					/// <summary>
					/// A candidate already known by key is dropped. A duplicate relayed one first
					/// has its relay transactions stopped with false, so its allocation isn't left
					/// running.
					/// </summary>
					protected void RaiseLocalCandidate(Candidate localCandidate) {

					    string candidateKey = localCandidate.ToString();

						Action1<Candidate> localCandidateChange;

						lock (Lock) {
						    if (LocalCandidates.ContainsKey(candidateKey))
						    {
                                if (localCandidate.Type == CandidateType.Relayed)
						        {
						            ((LocalRelayedCandidate) localCandidate).StopRelayTransactions(false);
						        }
						        return;
						    }

                            LocalCandidates[localCandidate.ToString()] = localCandidate;
						    if (localCandidate.Type == CandidateType.Relayed) {
						        var relayedCandidate = ((LocalRelayedCandidate) localCandidate);
						        
                                var key = relayedCandidate.TurnServer.ToString();
						        // Dictionary.Add throws if another relayed candidate for the same
						        // TURN server string is already recorded.
						        LocalRelayedCandidates.Add(key, relayedCandidate);
						    }                        
						}

						// Read after the lock is released, so the handler runs unlocked.
						localCandidateChange = OnLocalCandidate;
						if (localCandidateChange != null) {
						    localCandidateChange(localCandidate);
						}
					}

					/// <summary>
					/// Returns true if shutdown started or was already in progress, and false if
					/// the manager was already Closed or Failed.
					/// </summary>
					public bool Stop() {

						lock (Lock) {
							Log.Debug(string.Format("Closing socket manager {0}.", Id));

							if (State == IceGatheringState.Closing) {
								Log.Debug(string.Format("Socket manager {0} is already closing.", Id));
								return true;
							}
							else if (State == IceGatheringState.Closed || State == IceGatheringState.Failed) {
								var stateString = (State == IceGatheringState.Closed) ? "closed" : "failed";
								Log.Debug(string.Format("Socket manager {0} is already {1}.", Id, stateString));
								return false;
							}
							else if (State == IceGatheringState.New) {
								// A manager still in New has sent nothing. Its callbacks are
								// cleared first, so moving to Closed raises no OnStateChange. No
								// socket close or Finalise happens on this path.
								OnLocalCandidate = null;
								OnStateChange = null;
								OnIncomingData = null;
								OnAllocationMismatchException = null;

								State = IceGatheringState.Closed;

								Log.Debug(string.Format("Closed socket manager {0}.", Id));
								return true;
							}

							State = IceGatheringState.Closing;

							// Only relayed candidates that are still open are told to stop, with
							// true. If none are open, Finalise runs at once. Otherwise it waits
							// until ProcessRelayedCandidateStateChanged sees every one end.
							var remaining = new List<LocalRelayedCandidate>();
							foreach (var candidateIt in LocalRelayedCandidates.Values) {
						        if (candidateIt.Open) {
						            remaining.Add(candidateIt);
						        }
						    }

							if (remaining.Count == 1) {
							    Log.Debug(string.Format("Will shut down 1 relay candidate while shutting down " + "socket manager {1}.",
							        remaining.Count.ToString(), Id));
							} else if (remaining.Count > 1) {
							    Log.Debug(string.Format("Will shut down {0} relay candidates while shutting down " + "socket manager {1}.",
							        remaining.Count.ToString(), Id));
							}

						    foreach (var relayedIt in remaining) {
						        relayedIt.StopRelayTransactions(true);
						    }

						    if (remaining.Count == 0) {
						        Finalise();
						    }

							return true;
						}
					}
					
					/// <summary>
					/// A relayed candidate counts as stopped only in Closed or Failed. An empty map
					/// counts as all stopped and finalises at once.
					/// </summary>
					protected void VerifyAllRelayedCandidatesStopped() {
					    lock (Lock) {                            
                            var closedAll = true;
                            foreach (var relayedCandidateIt in LocalRelayedCandidates.Values) {
                                if (relayedCandidateIt.RelayState != LocalRelayedCandidateState.Closed &&
                                    relayedCandidateIt.RelayState != LocalRelayedCandidateState.Failed) {
                                    closedAll = false;
                                }
                            }
					            
					        if (closedAll) {
					            Finalise();
					        }
					    }
					}
					
					/// <summary>
					/// Ignored unless the manager is Closing and the candidate reached Closed or
					/// Failed. The nested lock in VerifyAllRelayedCandidatesStopped is fine because
					/// Monitor locks are reentrant.
					/// </summary>
					protected void ProcessRelayedCandidateStateChanged(LocalRelayedCandidateState candidateState) {
					    lock (Lock) {
					        if (State == IceGatheringState.Closing) {
					            if (candidateState == LocalRelayedCandidateState.Closed ||
					                candidateState == LocalRelayedCandidateState.Failed) {
					                VerifyAllRelayedCandidatesStopped();
					            }
					        }
					    }
					}

					/// <summary>
					/// Transactions and candidate maps are cleared even when the manager is already
					/// Closed; only the socket close is skipped then.
					/// </summary>
					private void Finalise() {
						lock (Lock) {

							if (TransactionManager != null) {
								TransactionManager.Remove(this);
							}

							LocalCandidates.Clear();
							LocalRelayedCandidates.Clear();

							if (State == IceGatheringState.Closed) {
								Log.Debug(
									string.Format("Socket manager {0} is already closed while finalising. This is OK.", Id));
								return;
							}

							// If CloseSocket throws, the exception is logged and State is not set
							// to Closed, so the manager stays Closing.
							try {
								CloseSocket();
								State = IceGatheringState.Closed;
								Log.Debug(string.Format("Closed socket manager {0}.", Id));
							}
							catch (Exception ex) {
								Log.Debug(string.Format("Closed socket manager {0}. {1}", Id, ex.ToString()));
							}
						}
					}
					
					/// <summary>
					/// The removal runs outside the lock. Example: three requests queued while
					/// Gathering; when the third is removed, no active transactions remain and the
					/// state moves to Complete.
					/// </summary>
					protected void RemoveTransaction(ScheduledItem item) {
					    TransactionManager.Remove(item, this);
					    lock (Lock) {
					        if (!IsGathering && State == IceGatheringState.Gathering) {
					            State = IceGatheringState.Complete;
					        }
					    }
					}
			}
		}
	}
}
