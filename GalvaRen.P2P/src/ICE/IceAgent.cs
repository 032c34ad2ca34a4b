/*
 * Runs connectivity checks against one peer over a shared UDP socket, using STUN Binding Requests
 * and Responses. StartConnectivityChecksAsync cancels any earlier run, builds candidate pairs and
 * starts RunSchedulerAsync, which sends checks on a fixed tick, retries pairs still in progress
 * and reports a phase failure on timeout or when no pair can work. Inbound packets enter through
 * ProcessStunPacket and go to the request or response handler; the first pair not yet nominated
 * that gets a valid request or response is nominated, State becomes Succeeded, the connected and
 * phase-succeeded events fire, and the run's token is cancelled. Generation and EndpointVersion
 * are stamped into outgoing checks and transactions so traffic from an earlier run is ignored.
 * After cancellation only post-connect Binding Requests are still answered.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRen.P2P.ICE;

public class IceAgent : IDisposable
{
    /// <summary>
    /// Written by the constructor and UpdateSocket; SendStunAsync copies it to a local first, so a
    /// single send always uses one socket even if it is swapped meanwhile.
    /// </summary>
    private UdpClient _sharedSocket;

    public string PeerId { get; }
    public string OwnVirtualIp { get; }
    public UdpClient SharedSocket => _sharedSocket;

    public void UpdateSocket(UdpClient newSocket)
    {
        // Swapping the socket also empties the checklist, pending transactions and queued
        // triggered checks, so nothing built against the previous socket survives into the next
        // run.
        _sharedSocket = newSocket ?? throw new ArgumentNullException(nameof(newSocket));
        ClearChecklist();
    }

    public void ClearChecklist()
    {
        Checklist.Clear();
        Transactions.Clear();
        // ConcurrentQueue is emptied item by item here; a pair enqueued by another thread after
        // the loop ends stays queued.
        while (_triggeredChecks.TryDequeue(out _)) { }
    }

    public IceRoleController RoleController { get; }
    public CandidatePairChecklist Checklist { get; }

    public bool IsMobilePeer { get; set; }
    public bool IsLocalCellular { get; set; }

    public StunTransactionManager Transactions { get; }

    public bool HasCandidateWithEndpoint(IPEndPoint ep)
    {
        var epV4 = ep.Address.MapToIPv4();
        return Checklist.Pairs.Any(p =>
            p.Remote.Endpoint.Port == ep.Port &&
            p.Remote.Endpoint.Address.MapToIPv4().Equals(epV4));
    }

    /// <summary>
    /// State becomes Succeeded only through a nomination in the handlers; the scheduler sets Failed
    /// on timeout and StopAsync sets Frozen.
    /// </summary>
    public bool IsConnected => State == PairState.Succeeded;
    public PairState State { get; private set; }
    /// <summary>
    /// Reads the checklist's nominated pair directly, so it stays set after StopAsync, which does
    /// not clear the checklist.
    /// </summary>
    public IceCandidatePair? SelectedPair => Checklist.NominatedPair;

    public event Action<string, string>? OnStateChanged;
    public event Action<IceTestPhase>? OnPhaseFailed;
    public event Action<IceTestPhase>? OnPhaseSucceeded;

    public void ClearPhaseEventHandlers()
    {
        // Assigning null drops every subscriber of these two events, not just those added by one
        // caller.
        OnPhaseFailed = null;
        OnPhaseSucceeded = null;
    }

    public event Action<string>? OnLog;
    /// <summary>
    /// The agent never changes this itself; callers set it before StartConnectivityChecksAsync. It
    /// goes into each request's username as "PeerId:Generation" and into each transaction, and
    /// requests or responses carrying another value are dropped.
    /// </summary>
    public int Generation { get; set; }
    /// <summary>
    /// Checked only in SendStunAsync, where a send is skipped if the value passed by the sender no
    /// longer equals this one.
    /// </summary>
    public long EndpointVersion { get; set; }
    /// <summary>
    /// Passed to GetNextPairToTest and used by the scheduler's phase filter: LanOnly keeps
    /// host-to-host pairs, Internet keeps every other pair, and All keeps everything.
    /// </summary>
    public IceTestPhase CurrentPhase { get; set; } = IceTestPhase.All;

    /// <summary>
    /// Filled by HandleBindingRequest and drained one pair per scheduler tick, ahead of ordinary
    /// checks.
    /// </summary>
    private readonly ConcurrentQueue<IceCandidatePair> _triggeredChecks = new ConcurrentQueue<IceCandidatePair>();
    /// <summary>
    /// Only the keys matter; they let StopAsync wait briefly for sends still in flight.
    /// </summary>
    private readonly ConcurrentDictionary<Task, bool> _activeSendTasks = new();

    /// <summary>
    /// Replaced at the end of each StartConnectivityChecksAsync and cancelled at the start of the
    /// next run, on a successful nomination and in StopAsync.
    /// </summary>
    private CancellationTokenSource _cts = new CancellationTokenSource();
    private Task? _schedulerTask;

    /// <summary>
    /// Holds four bytes unless OwnVirtualIp parses; an IPv6 value gives sixteen bytes, and
    /// SendBindingRequest then leaves the transaction id prefix random.
    /// </summary>
    private byte[] _ownIpBytes = new byte[4];

    public IceAgent(string peerId, string ownVirtualIp, UdpClient sharedSocket, ulong localTieBreaker)
    {
        this.PeerId = peerId;
        this.OwnVirtualIp = ownVirtualIp;

        _sharedSocket = sharedSocket ?? throw new ArgumentNullException(nameof(sharedSocket));

        // RoleController receives the tie-breaker, and the checklist is built on the same
        // controller instance.
        RoleController = new IceRoleController(ownVirtualIp, peerId, localTieBreaker);
        Checklist = new CandidatePairChecklist(RoleController);

        Transactions = new StunTransactionManager();

        if (IPAddress.TryParse(ownVirtualIp, out var ipAddr))
        {
            _ownIpBytes = ipAddr.GetAddressBytes();
        }
    }

    private void Log(string message)
    {
        // Every log line is prefixed with the peer id, generation and endpoint version current at
        // the time of logging.
        OnLog?.Invoke($"[ICE-{this.PeerId}] [Gen={this.Generation}] [EpVer={this.EndpointVersion}] {message}");
    }

    /// <summary>
    /// Sends one STUN packet unless the token is cancelled or the generation or endpoint version
    /// passed in differs from the current ones. Both callers start it without awaiting, so
    /// everything before the awaited SendAsync, including the cancellation check, runs
    /// synchronously inside the caller. Failures are logged rather than thrown, a disposed socket
    /// is ignored silently, and the finally block removes the send task from the in-flight set.
    /// </summary>
    private async Task SendStunAsync(byte[] data, IPEndPoint targetEp, int generation, long endpointVersion, CancellationToken token)
    {
        Task? sendTask = null;
        try
        {
            var sock = _sharedSocket;
            if (token.IsCancellationRequested || generation != Generation || endpointVersion != EndpointVersion)
            {
                Log($"[SendStunAsync] Aborted sending STUN packet to {targetEp} because it belongs to an old Generation {generation} (or EpVer {endpointVersion}) or was cancelled.");
                return;
            }

            var localEp = sock.Client.LocalEndPoint as IPEndPoint;
            Log($"[UDP-TX-ACTUAL] Gen={Generation} LocalSocket={localEp?.Port} Target={targetEp} Bytes={data.Length}");

            // The first-transmit time is reset to MinValue at each start, so this timing line is
            // logged once per run.
            if (_firstTxUtc == DateTime.MinValue)
            {
                _firstTxUtc = DateTime.UtcNow;
                double deltaFromCheckStart = (_firstTxUtc - _checkStartUtc).TotalMilliseconds;
                Log($"[ICE-PUNCH] FirstTxUtc={_firstTxUtc:O} DeltaFromCheckStart={deltaFromCheckStart:F0}ms Target={targetEp}");
            }
            sendTask = sock.SendAsync(data, data.Length, targetEp);
            _activeSendTasks.TryAdd(sendTask, true);
            await sendTask.ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
            // Socket disposed during app shutdown; swallow
        }
        catch (Exception ex)
        {
            Log($"[SendStunAsync] Exception sending STUN packet to {targetEp}: {ex.Message}");
        }
        finally
        {
            if (sendTask != null)
            {
                _activeSendTasks.TryRemove(sendTask, out _);
            }
        }
    }

    /// <summary>
    /// Order matters: the old token is cancelled and the old scheduler awaited (its exceptions
    /// ignored) before timers, role, transactions and pairs are reset, and the new token source is
    /// created last. Until then the cancelled old token makes ProcessStunPacket drop everything
    /// except post-connect requests. The scheduler task is stored, not awaited, so this method
    /// returns after the scheduler's first tick reaches its delay.
    /// </summary>
    public async Task StartConnectivityChecksAsync(
        IEnumerable<IceCandidate> localCandidates,
        IEnumerable<IceCandidate> remoteCandidates,
        IceRole maestroRole,
        int timeoutMs = 3500)
    {
        Log($"[Gen={Generation}] Cancellation requested for current Generation (Transitioning to new Generation or Phase).");
        _cts.Cancel();

        if (_schedulerTask != null)
        {
            try
            {
                await _schedulerTask;
                Log("Previous scheduler task Terminated.");
            }
            catch { }
        }

        Log($"Starting ICE checks with {PeerId}. Maestro assigned Role={maestroRole} (Timeout={timeoutMs}ms)");

        _checkStartUtc = DateTime.UtcNow;
        _firstTxUtc = DateTime.MinValue;
        _firstRxUtc = DateTime.MinValue;
        _firstResponseUtc = DateTime.MinValue;

        // The role comes from the caller, not from tie-breaker comparison; the tie-breaker still
        // goes into each request's ICE-CONTROLLING or ICE-CONTROLLED attribute.
        RoleController.SetRoleExplicitly(maestroRole);
        Log($"ICE Role Resolved: We are {(RoleController.IsControlling ? "Controlling" : "Controlled")}");

        Transactions.Clear();
        _triggeredChecks.Clear();

        Checklist.GeneratePairs(localCandidates, remoteCandidates);
        Log($"Generated {Checklist.Pairs.Count} candidate pairs.");

        string localEps = string.Join(", ", localCandidates.Select(c => $"{c.Type}={c.Endpoint}"));
        string remoteEps = string.Join(", ", remoteCandidates.Select(c => $"{c.Type}={c.Endpoint}"));
        Log($"[ICE-PUNCH] CheckStartUtc={_checkStartUtc:O} Gen={Generation} Role={maestroRole} LocalEps=[{localEps}] RemoteEps=[{remoteEps}]");

        // The scheduler loop exits while State is Succeeded, so without this reset a success left
        // over from the previous run would end the new run before any check is sent.
        State = PairState.Waiting;
        ChangeState("checking");

        _cts = new CancellationTokenSource();
        _schedulerTask = RunSchedulerAsync(_cts.Token, timeoutMs);
    }

    /// <summary>
    /// Cancels the run, awaits the scheduler, then waits at most 500 ms for sends already in
    /// flight. The finally block always runs, so even if waiting throws, the agent ends Frozen with
    /// transactions, triggered checks and the send set cleared. No state-change event is raised
    /// here.
    /// </summary>
    public async Task StopAsync()
    {
        try
        {
            _cts.Cancel();
            if (_schedulerTask != null)
            {
                await _schedulerTask.ConfigureAwait(false);
            }

            // Wait for all active send tasks to complete or a short grace period
            var currentTasks = _activeSendTasks.Keys.ToList();
            if (currentTasks.Count > 0)
            {
                Log($"[StopAsync] Waiting for {currentTasks.Count} pending SendStunAsync tasks to complete...");
                try
                {
                    // WhenAny completes when either task does and does not throw for a faulted
                    // send, so the wait is bounded at 500 ms.
                    await Task.WhenAny(Task.WhenAll(currentTasks), Task.Delay(500));
                }
                catch
                {
                    // Suppression: OperationCanceled is expected if task token is canceled
                }
            }
        }
        catch { }
        finally
        {
            State = PairState.Frozen;
            Transactions.Clear();
            while (_triggeredChecks.TryDequeue(out _)) { }
            _activeSendTasks.Clear();
        }
    }

    /// <summary>
    /// The run's token is also cancelled right after a nomination, so once connected, responses are
    /// dropped here and only Binding Requests reach HandlePostConnectBindingRequest, and only while
    /// State is Succeeded. Packets that do not parse are dropped before any other check.
    /// </summary>
    public void ProcessStunPacket(byte[] data, IPEndPoint sender)
    {
        var msg = StunMessage.Parse(data);
        if (msg == null)
        {
            Log($"[PEER-STUN-RX] DROP: Failed to parse STUN packet ({data.Length} bytes) from {sender}");
            return;
        }

        if (_cts.IsCancellationRequested)
        {
            // Allow inbound Binding Requests to be processed even if _cts was canceled,
            // to handle end-to-end packet loss on the passive / controlled side.
            if (State == PairState.Succeeded && msg.MessageType == StunMessage.BindingRequest)
            {
                HandlePostConnectBindingRequest(msg, sender);
                return;
            }

            string typeStr = msg.MessageType switch
            {
                StunMessage.BindingRequest => "Request",
                StunMessage.BindingResponse => "Response",
                _ => "Unknown"
            };

            Log($"[PEER-STUN-RX] DROP: Agent stopped (State={State}) -> ignoring {typeStr} from {sender}");
            return;
        }

        // Turns the transaction id into plain hex for logs; bytes 0A-1B-2C become "0A1B2C".
        string txIdHex = BitConverter.ToString(msg.TransactionId).Replace("-", "");
        string typeText = msg.MessageType switch
        {
            StunMessage.BindingRequest => "Request",
            StunMessage.BindingResponse => "Response",
            _ => "Unknown"
        };

        Log($"[PEER-STUN-RX] ManagerGen={Generation} DetectedPeerId={PeerId} Remote={sender} Type={typeText} TxId={txIdHex}");

        if (_firstRxUtc == DateTime.MinValue)
        {
            _firstRxUtc = DateTime.UtcNow;
            // The value is -1 when a packet arrives before this run has sent anything.
            double delayFromFirstTx = _firstTxUtc != DateTime.MinValue ? (_firstRxUtc - _firstTxUtc).TotalMilliseconds : -1;
            double deltaFromCheckStart = (_firstRxUtc - _checkStartUtc).TotalMilliseconds;
            Log($"[ICE-PUNCH] FirstRxUtc={_firstRxUtc:O} Type={typeText} DeltaFromFirstTx={delayFromFirstTx:F0}ms DeltaFromCheckStart={deltaFromCheckStart:F0}ms Remote={sender}");
        }

        if (msg.MessageType == StunMessage.BindingResponse && _firstResponseUtc == DateTime.MinValue)
        {
            _firstResponseUtc = DateTime.UtcNow;
            // Measured from the first send of the run to the first response of any pair, so it
            // need not be the round trip of a single transaction.
            double rtt = _firstTxUtc != DateTime.MinValue ? (_firstResponseUtc - _firstTxUtc).TotalMilliseconds : -1;
            Log($"[ICE-PUNCH] FirstResponseUtc={_firstResponseUtc:O} DeltaFromFirstTx={rtt:F0}ms Remote={sender}");
        }


        if (msg.MessageType == StunMessage.BindingRequest)
        {
            HandleBindingRequest(msg, sender);
        }
        else if (msg.MessageType == StunMessage.BindingResponse) // Binding Success Response
        {
            HandleBindingResponse(msg, sender);
        }
    }

    /// <summary>
    /// Filters by generation, always answers, then finds or creates the pair for the sender and
    /// decides nomination. The username's second colon-separated field is read as the generation:
    /// "x:3" passes when Generation is 3 and "x:2" is dropped, while a missing or non-numeric field
    /// lets the request through.
    /// </summary>
    private void HandleBindingRequest(StunMessage req, IPEndPoint sender)
    {
        string? username = req.GetUsername();
        if (!string.IsNullOrEmpty(username))
        {
            var parts = username.Split(':');
            if (parts.Length >= 2 && int.TryParse(parts[1], out int reqGen))
            {
                if (reqGen != Generation)
                {
                    Log($"[UDP-RX] Dropping incoming STUN Request from unmatched Generation {reqGen} (Current: {Generation}) from {sender}");
                    return;
                }
            }
        }

        // 1. Always reply with Binding Response
        SendBindingResponse(req, sender);

        // 2. Check if this sender corresponds to any known candidate
        var pair = Checklist.Pairs.FirstOrDefault(p =>
            p.Remote.Endpoint.Address.MapToIPv4().Equals(sender.Address.MapToIPv4()) && p.Remote.Endpoint.Port == sender.Port);

        // A request from an endpoint no pair knows creates a peer-reflexive pair with priority
        // 110, so later checks and responses for that endpoint have a pair to update.
        if (pair == null)
        {
            // Peer Reflexive Candidate discovery
            Log($"Discovered PeerReflexive candidate: {sender}. Creating dynamic pair.");

            var prCandidate = new IceCandidate
            {
                Endpoint = sender,
                Type = CandidateType.PeerReflexive,
                Priority = 110 // Slightly higher
            };

            // The local side is borrowed from the first existing pair; with an empty checklist a
            // host candidate with priority 100 is built from the socket's bound endpoint.
            var localSource = Checklist.Pairs.FirstOrDefault()?.Local ?? new IceCandidate
            {
                Type = CandidateType.Host,
                Priority = 100,
                Endpoint = (IPEndPoint)SharedSocket.Client.LocalEndPoint!
            };

            pair = new IceCandidatePair
            {
                Local = localSource,
                Remote = prCandidate,
                State = PairState.Waiting,
                Nominated = false
            };

            Checklist.AddPair(pair);
        }

        Log($"Received Binding Request on pair {pair.PairId}. Enqueueing Triggered Check.");
        // When this request leads to a nomination below, the scheduler stops before it dequeues
        // the pair, so the triggered check is only sent when no nomination happens here.
        _triggeredChecks.Enqueue(pair);

        // 3. If we are the Controlling agent, and the clearly selected pair has not been nominated yet,
        // nominating it right away to break bidirectional symmetric NAT deadlock / COMA.
        if (RoleController.IsControlling && !pair.Nominated)
        {
            Log($"Received Binding Request on {pair.PairId} while Controlling. Fast-track nominating and sending USE-CANDIDATE!");
            pair.Nominated = true;
            Checklist.NominatedPair = pair;
            // No round trip was measured for an inbound request, so a fixed 10 ms is recorded as
            // the pair's RTT.
            Checklist.MarkPairSucceeded(pair.PairId, 10);
            // The USE-CANDIDATE request is sent before the token is cancelled; SendStunAsync
            // checks the token synchronously, so cancelling first would drop this packet.
            SendBindingRequest(pair, true);
            State = PairState.Succeeded;
            ChangeState("connected");
            OnPhaseSucceeded?.Invoke(CurrentPhase);
            _cts.Cancel();
        }
        else if (RoleController.IsControlled)
        {
            // The controlled side nominates on any valid request whether or not USE-CANDIDATE is
            // present; the flag is only logged.
            bool useCandidateRx = req.HasUseCandidate();
            if (!pair.Nominated)
            {
                Log($"Received valid Binding Request from peer on {pair.PairId} while Controlled (UseCandidate={useCandidateRx}). Fast-track nominating!");
                pair.Nominated = true;
                Checklist.NominatedPair = pair;
                Checklist.MarkPairSucceeded(pair.PairId, 10);
                State = PairState.Succeeded;
                ChangeState("connected");
                OnPhaseSucceeded?.Invoke(CurrentPhase);
                _cts.Cancel();
            }
        }
    }

    /// <summary>
    /// Echoes the request's transaction id and carries the sender's observed address as
    /// XOR-MAPPED-ADDRESS. The target is mapped to the socket's address family, and
    /// CancellationToken.None lets the reply go out after the run's token is cancelled, though the
    /// generation and version check in SendStunAsync still applies.
    /// </summary>
    private void SendBindingResponse(StunMessage req, IPEndPoint sender)
    {
        var res = new StunMessage(StunMessage.BindingResponse, req.TransactionId);

        // Add Xor-Mapped Address containing the sender's public IP:Port
        res.AddXorMappedAddress(sender.Address, sender.Port);

        byte[] resBytes = res.Serialize();

        // Ensure the address family matches the socket's address family!
        var remoteMappedEp = new IPEndPoint(
            (_sharedSocket.Client.AddressFamily == AddressFamily.InterNetworkV6)
                ? sender.Address.MapToIPv6()
                : sender.Address.MapToIPv4(),
            sender.Port);

        SendStunAsync(resBytes, remoteMappedEp, Generation, EndpointVersion, CancellationToken.None);
        string txId = BitConverter.ToString(req.TransactionId).Replace("-", "");
        Log($"[UDP-TX] PEER STUN\nGen={Generation}\nLocal={SharedSocket.Client.LocalEndPoint}\nRemote={remoteMappedEp}\nType=Response\nTxId={txId}");
    }

    /// <summary>
    /// Used after the run is cancelled while State is Succeeded. It applies the same generation
    /// filter and always replies; on the controlled side, a request carrying USE-CANDIDATE from an
    /// endpoint other than the nominated pair's remote switches the nomination to that endpoint,
    /// creating a peer-reflexive pair if none exists. State is left alone and OnPhaseSucceeded is
    /// not raised, but "connected" is raised again.
    /// </summary>
    private void HandlePostConnectBindingRequest(StunMessage req, IPEndPoint sender)
    {
        string? username = req.GetUsername();
        if (!string.IsNullOrEmpty(username))
        {
            var parts = username.Split(':');
            if (parts.Length >= 2 && int.TryParse(parts[1], out int reqGen))
            {
                if (reqGen != Generation)
                {
                    Log($"[ICE-POSTCONNECT] DROP: Request from unmatched Generation {reqGen} (Current: {Generation}) from {sender}");
                    return;
                }
            }
        }

        string txIdHex = BitConverter.ToString(req.TransactionId).Replace("-", "");

        var currentSelected = Checklist.NominatedPair;
        Log($"[ICE-POSTCONNECT] Answering Binding Request from {sender} TxId={txIdHex} UseCandidate={req.HasUseCandidate()} CurrentNominated={currentSelected?.Remote.Endpoint}");

        // Always answer with a Binding Response
        SendBindingResponse(req, sender);

        // Post-connect Binding Request with USE-CANDIDATE from the Controlling peer: switch our selected pair!
        if (req.HasUseCandidate() && RoleController.IsControlled)
        {
            if (currentSelected != null &&
                currentSelected.Remote.Endpoint.Address.MapToIPv4().Equals(sender.Address.MapToIPv4()) &&
                currentSelected.Remote.Endpoint.Port == sender.Port)
            {
                // Same remote endpoint, do not switch but answered.
            }
            else
            {
                // Switch selected pair to the new candidate endpoint sending us the USE-CANDIDATE packet!
                var pair = Checklist.Pairs.FirstOrDefault(p =>
                    p.Remote.Endpoint.Address.MapToIPv4().Equals(sender.Address.MapToIPv4()) && p.Remote.Endpoint.Port == sender.Port);

                if (pair == null)
                {
                    var localSrc = Checklist.Pairs.FirstOrDefault()?.Local ?? new IceCandidate
                    {
                        Type = CandidateType.Host,
                        Priority = 100,
                        Endpoint = (IPEndPoint)SharedSocket.Client.LocalEndPoint!
                    };
                    var prCand = new IceCandidate { Endpoint = sender, Type = CandidateType.PeerReflexive, Priority = 110 };
                    pair = new IceCandidatePair
                    {
                        Local = localSrc,
                        Remote = prCand,
                        State = PairState.Waiting,
                        Nominated = false
                    };
                    Checklist.AddPair(pair);
                }

                Log($"[ICE-POSTCONNECT] Controlling peer nominated {pair.PairId} (USE-CANDIDATE). Switching selected pair from {currentSelected?.Remote.Endpoint} to {sender}.");
                pair.Nominated = true;
                Checklist.NominatedPair = pair;
                // A pair with a measured RTT keeps it; otherwise the fixed 10 ms is recorded.
                Checklist.MarkPairSucceeded(pair.PairId, pair.RttMs > 0 ? pair.RttMs : 10);
                ChangeState("connected");
            }
        }
    }

    /// <summary>
    /// Removing the transaction on lookup means a duplicate response finds nothing and is ignored,
    /// as is any response whose id was never registered. A response from an endpoint other than the
    /// pair's remote produces a new peer-reflexive pair for that sender, and that pair is the one
    /// marked and nominated.
    /// </summary>
    private void HandleBindingResponse(StunMessage res, IPEndPoint sender)
    {
        // 1. Correlate Transaction ID
        var tx = Transactions.GetAndRemoveTransaction(res.TransactionId);
        if (tx == null)
        {
            return;
        }

        // A transaction from an earlier generation is already removed by the lookup above, so its
        // late response is discarded permanently.
        if (tx.Generation != Generation)
        {
            Log($"Ignoring stale STUN response. TxGen={tx.Generation}, CurrentGen={Generation}");
            return;
        }

        var pair = Checklist.FindPair(tx.PairId);

        // Strict Response-Sender validation check!
        if (pair == null || !pair.Remote.Endpoint.Address.MapToIPv4().Equals(sender.Address.MapToIPv4()) || pair.Remote.Endpoint.Port != sender.Port)
        {
            // Discovered Peer Reflexive candidate from the successful STUN response
            Log($"Discovered new candidate from Binding Response: {sender}. Creating dynamic pair.");

            // Add as PeerReflexive candidate
            var prCandidate = new IceCandidate
            {
                Endpoint = sender,
                Type = CandidateType.PeerReflexive,
                Priority = 110
            };


            var localSource = Checklist.Pairs.FirstOrDefault()?.Local ?? new IceCandidate
            {
                Type = CandidateType.Host,
                Priority = 100,
                Endpoint = (IPEndPoint)SharedSocket.Client.LocalEndPoint!
            };

            pair = new IceCandidatePair
            {
                Local = localSource,
                Remote = prCandidate,
                State = PairState.Waiting,
                Nominated = false
            };

            Checklist.AddPair(pair);
        }

        // RTT is measured from the transaction's send time; sent at .100 s and answered at .145 s
        // gives 45.
        long rttMs = (long)(DateTime.UtcNow - tx.SentTime).TotalMilliseconds;
        Log($"Received Binding Response for pair {pair.PairId} ({sender}) RTT: {rttMs}ms");

        if (RoleController.IsControlling)
        {
            // Only the controlling side sends USE-CANDIDATE after nominating, and it does so
            // before cancelling the token, for the same reason as in HandleBindingRequest.
            Checklist.MarkPairSucceeded(pair.PairId, rttMs);

            // Fast-Track Nomination: immediately nominate the successful pair!
            if (!pair.Nominated)
            {
                pair.Nominated = true;
                Checklist.NominatedPair = pair;
                Log($"Nominating pair {pair.PairId} as Controlling agent (Fast-Track).");

                // Immediately send a high-priority Binding Request with USE-CANDIDATE!
                SendBindingRequest(pair, useCandidate: true);

                State = PairState.Succeeded;
                ChangeState("connected");
                OnPhaseSucceeded?.Invoke(CurrentPhase);
                _cts.Cancel();
            }
        }
        else if (RoleController.IsControlled)
        {
            Checklist.MarkPairSucceeded(pair.PairId, rttMs);

            // Fast-Track Nomination: immediately nominate the successful pair as the selected active socket!
            if (!pair.Nominated)
            {
                pair.Nominated = true;
                Checklist.NominatedPair = pair;
                Log($"Nominating pair {pair.PairId} as Controlled agent (Fast-Track).");

                State = PairState.Succeeded;
                ChangeState("connected");
                OnPhaseSucceeded?.Invoke(CurrentPhase);
                _cts.Cancel();
            }
        }
    }

    /// <summary>
    /// MinValue means the event has not happened in the current run; StartConnectivityChecksAsync
    /// resets all four.
    /// </summary>
    private DateTime _checkStartUtc = DateTime.MinValue;
    private DateTime _firstTxUtc = DateTime.MinValue;
    private DateTime _firstRxUtc = DateTime.MinValue;
    private DateTime _firstResponseUtc = DateTime.MinValue;

    /// <summary>
    /// Each tick does exactly one of: send one triggered check, start one new pair, retry stale
    /// in-progress pairs, or judge the phase; then it waits. Ticks are 60 ms on a cellular session
    /// and 80 ms otherwise. With the default 3500 ms, maxRetries is 3500/120+15 = 44, or
    /// 3500/100+15 = 50 on cellular, so the overall timeout is normally reached first.
    /// </summary>
    private async Task RunSchedulerAsync(CancellationToken token, int timeoutMs = 3500)
    {
        bool isCellularSession = IsMobilePeer || IsLocalCellular;
        int checkIntervalMs = isCellularSession ? 60 : 80;
        int retryIntervalMs = isCellularSession ? 100 : 120;
        int maxWaitMs = timeoutMs > 0 ? timeoutMs : 3500;
        int maxRetries = (maxWaitMs / retryIntervalMs) + 15;
        var retryCount = new Dictionary<string, int>();
        var startTime = DateTime.UtcNow;

        if (RoleController.IsControlled)
        {
            Log("Receiver (Controlled): firing immediately (0ms) to open a steady NAT pinhole on the Attacker's exact port.");
        }
        else
        {
            Log("Attacker (Controlling): firing immediately (0ms).");
        }

        while (!token.IsCancellationRequested && State != PairState.Succeeded)
        {
            // Only this path sets State to Failed and raises "failed"; the phase-failure exits
            // further down raise OnPhaseFailed alone.
            if ((DateTime.UtcNow - startTime).TotalMilliseconds > maxWaitMs)
            {
                Log($"[ICE-PUNCH] TIMEOUT SUMMARY Gen={Generation} CheckStartUtc={_checkStartUtc:O} FirstTxUtc={(_firstTxUtc != DateTime.MinValue ? _firstTxUtc.ToString("O") : "NEVER")} FirstRxUtc={(_firstRxUtc != DateTime.MinValue ? _firstRxUtc.ToString("O") : "NEVER")} FirstResponseUtc={(_firstResponseUtc != DateTime.MinValue ? _firstResponseUtc.ToString("O") : "NEVER")}");
                Log($"ICE overall timeout reached ({maxWaitMs}ms). Marking as Failed.");
                State = PairState.Failed;
                ChangeState("failed");
                OnPhaseFailed?.Invoke(CurrentPhase);
                break;
            }

            if (_triggeredChecks.TryDequeue(out var triggeredPair))
            {
                // A pair that already succeeded is skipped, but the dequeue still uses up this
                // tick.
                if (triggeredPair.State != PairState.Succeeded)
                {
                    Log($"PairId={triggeredPair.PairId} Sending Triggered Check...");
                    SendBindingRequest(triggeredPair, RoleController.IsControlling);
                }
            }
            else
            {
                var pair = Checklist.GetNextPairToTest(CurrentPhase);
                if (pair != null)
                {
                    pair.State = PairState.InProgress;
                    // A pair starts with a zero retry count each time it is picked, so the retry
                    // limit counts only resends after the first check.
                    retryCount[pair.PairId] = 0;
                    SendBindingRequest(pair, RoleController.IsControlling);
                }
                else
                {
                    var allPairs = Checklist.Pairs;
                    var inProgressPairs = allPairs.Where(p => p.State == PairState.InProgress).ToList();

                    if (inProgressPairs.Count > 0)
                    {
                        foreach (var p in inProgressPairs)
                        {
                            // Retry spacing relies on LastCheckSent, which SendBindingRequest
                            // sets; each resend creates a new transaction id.
                            if ((DateTime.UtcNow - p.LastCheckSent).TotalMilliseconds >= retryIntervalMs)
                            {
                                if (!retryCount.ContainsKey(p.PairId))
                                {
                                    retryCount[p.PairId] = 0;
                                }
                                retryCount[p.PairId]++;

                                if (retryCount[p.PairId] > maxRetries)
                                {
                                    Checklist.MarkPairFailed(p.PairId);
                                    Log($"Pair {p.PairId} failed after {maxRetries} retries.");
                                }
                                else
                                {
                                    SendBindingRequest(p, RoleController.IsControlling);
                                }
                            }
                        }
                    }
                    else
                    {
                        var activePhasePairs = allPairs.Where(p =>
                        {
                            // A pair counts as LAN only when both local and remote candidates are
                            // host candidates.
                            bool isLan = p.Local.Type == CandidateType.Host && p.Remote.Type == CandidateType.Host;
                            if (CurrentPhase == IceTestPhase.LanOnly && !isLan)
                            {
                                return false;
                            }
                            if (CurrentPhase == IceTestPhase.Internet && isLan)
                            {
                                return false;
                            }
                            return true;
                        }).ToList();

                        // In the Internet phase or on a cellular session, keep re-arming the phase's pairs until the timeout.
                        bool needsNatCandidatesNow = (CurrentPhase == IceTestPhase.Internet) || isCellularSession;
                        // In the Internet phase or on cellular, all pairs of the phase, failed
                        // ones included, are put back InProgress with zero retries, so in these
                        // sessions the loop ends only by success, cancellation or timeout. With no
                        // pairs in the phase the loop idles until timeout.
                        if (needsNatCandidatesNow && (DateTime.UtcNow - startTime).TotalMilliseconds < maxWaitMs)
                        {
                            foreach (var np in activePhasePairs)
                            {
                                np.State = PairState.InProgress;
                                retryCount[np.PairId] = 0;
                            }
                        }
                        else
                        {
                            if (activePhasePairs.Count > 0)
                            {
                                // Pairs that are neither failed nor in progress keep the loop
                                // running until the timeout instead of failing the phase here.
                                if (activePhasePairs.All(p => p.State == PairState.Failed))
                                {
                                    Log($"All Candidate Pairs for phase {CurrentPhase} FAILED.");
                                    OnPhaseFailed?.Invoke(CurrentPhase);
                                    break;
                                }
                            }

                            if (activePhasePairs.Count == 0)
                            {
                                Log($"No candidate pairs available for phase {CurrentPhase}. Auto-failing.");
                                OnPhaseFailed?.Invoke(CurrentPhase);
                                break;
                            }
                        }
                    }
                }
            }

            // The empty continuation swallows the cancellation exception, so a cancelled delay
            // returns at once and the loop condition ends the run.
            await Task.Delay(checkIntervalMs, token).ContinueWith(tr => { });
        }
    }

    /// <summary>
    /// Builds and registers one Binding Request for the pair, then sends it with the run's token,
    /// so it is dropped once the run is cancelled. The loop draws fresh random ids until
    /// AddTransaction returns true.
    /// </summary>
    private void SendBindingRequest(IceCandidatePair pair, bool useCandidate)
    {
        Log($"PairId={pair.PairId} CandidatePair LocalType={pair.Local.Type} RemoteType={pair.Remote.Type} LocalEP={pair.Local.Endpoint} RemoteEP={pair.Remote.Endpoint}");

        if (useCandidate)
        {
            Log($"PairId={pair.PairId} Sending Binding Request with USE-CANDIDATE...");
        }
        else
        {
            Log($"PairId={pair.PairId} Sending Binding Request...");
        }

        StunMessage? req = null;
        StunTransaction? tx = null;
        string txIdHex = "";
        bool added = false;

        while (!added)
        {
            byte[] transactionId = new byte[12];
            RandomNumberGenerator.Fill(transactionId);
            if (_ownIpBytes.Length == 4)
            {
                transactionId[0] = _ownIpBytes[0];
                transactionId[1] = _ownIpBytes[1];
                transactionId[2] = _ownIpBytes[2];
                transactionId[3] = _ownIpBytes[3];
            }

            if (IPAddress.TryParse(PeerId, out var peerIpAddr))
            {
                byte[] peerIpBytes = peerIpAddr.GetAddressBytes();
                if (peerIpBytes.Length == 4)
                {
                    transactionId[4] = peerIpBytes[0];
                    transactionId[5] = peerIpBytes[1];
                    transactionId[6] = peerIpBytes[2];
                    transactionId[7] = peerIpBytes[3];
                }
            }

            req = new StunMessage(StunMessage.BindingRequest, transactionId);

            // Add ICE username: peer id and generation
            req.AddUsername($"{PeerId}:{Generation}");

            // Add Priority from the local candidate
            req.AddPriority(pair.Local.Priority);

            // Add USE-CANDIDATE if this is a nomination check from the controlling agent
            if (useCandidate)
            {
                req.AddUseCandidate();
            }

            // The role attribute carries the local tie-breaker in either role.
            if (RoleController.IsControlling)
            {
                req.AddIceControlling(RoleController.LocalTieBreaker);
            }
            else
            {
                req.AddIceControlled(RoleController.LocalTieBreaker);
            }

            tx = new StunTransaction
            {
                TransactionId = req.TransactionId,
                PairId = pair.PairId,
                SentTime = DateTime.UtcNow,
                IsUseCandidate = useCandidate,
                Generation = this.Generation,
                EndpointVersion = this.EndpointVersion
            };

            added = Transactions.AddTransaction(tx);
            if (added)
            {
                txIdHex = BitConverter.ToString(req.TransactionId).Replace("-", "");
            }
        }

        Log($"[UDP-TX] PEER STUN\nGen={Generation}\nLocal={SharedSocket.Client.LocalEndPoint}\nRemote={pair.Remote.Endpoint}\nType=Request\nTxId={txIdHex}");

        // Sending Timestamp for RTT evaluation
        pair.LastCheckSent = tx!.SentTime;

        byte[] reqBytes = req!.Serialize();
        try
        {
            // Ensure the address family matches the socket's address family!
            var targetEp = new IPEndPoint(
                (_sharedSocket.Client.AddressFamily == AddressFamily.InterNetworkV6)
                    ? pair.Remote.Endpoint.Address.MapToIPv6()
                    : pair.Remote.Endpoint.Address.MapToIPv4(),
                pair.Remote.Endpoint.Port);

            SendStunAsync(reqBytes, targetEp, Generation, EndpointVersion, _cts.Token);
        }
        catch (Exception ex)
        {
            Log($"Error sending STUN to {pair.Remote.Endpoint}: {ex.Message}");
            // Only exceptions thrown synchronously here mark the pair failed; send errors inside
            // SendStunAsync are just logged.
            Checklist.MarkPairFailed(pair.PairId);
        }
    }

    private void ChangeState(string newState)
    {
        // Subscribers receive the peer id with "checking", "connected" or "failed".
        OnStateChanged?.Invoke(PeerId, newState);
    }

    // ==== Dispose ====
    public void Dispose()
    {
        try
        {
            // Blocks the calling thread for at most one second; the socket is not disposed here.
            StopAsync().Wait(1000);
        }
        catch { }

        _cts.Dispose();
    }
}
