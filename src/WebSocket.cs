/*
 * Runs a Fleck WebSocket server on the configured address and routes each incoming JSON message to
 * a game instance. A connection is kept only if its origin is blank or matches one of
 * Configuration.OriginExceptions; kept sockets go into a shared list, guarded by a lock, that Stop
 * and Broadcast copy before use. Messages deserialize to PluginCommand and are dispatched on
 * Command; every command except Initiate first looks up an existing instance with
 * Base.TryGetGameInstance by ServerUniqueIdentifier. The constructor only builds the server, Start
 * attaches the handlers and listens, and Stop closes everything and leaves the server field null.
 */
using Fleck;
using Newtonsoft.Json;
using SaltyChat.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace SaltyChat
{
    internal class WebSocket
    {
        /// <summary>
        /// Set true only after the Fleck server's Start has returned, and false by Stop.
        /// </summary>
        internal bool IsStarted { get; set; }

        /// <summary>
        /// Null once Stop has disposed the server.
        /// </summary>
        internal string Address => _webSocketServer?.Location;

        /// <summary>
        /// Counts only sockets that passed the origin check in OnOpen.
        /// </summary>
        internal int OpenConnections => _webSocketConnections.Count;

        private WebSocketServer _webSocketServer;
        /// <summary>
        /// The list itself is the lock object used by the socket callbacks, Stop and Broadcast.
        /// </summary>
        private List<IWebSocketConnection> _webSocketConnections = new List<IWebSocketConnection>();

        internal WebSocket()
        {
            _webSocketServer = new WebSocketServer("ws://" + Base.Configuration.WebSocketAddress);
        }

        internal void Start()
        {
            // Fleck runs this callback for each new client; the handlers below are wired per
            // socket and capture that socket.
            _webSocketServer.Start(socket =>
            {
                socket.OnOpen = () =>
                {
                    // Every attempt is logged with its origin, including connections that are
                    // rejected just below.
                    Logger.LogInfo($"ID: {socket.ConnectionInfo.Id} | Source: {socket.ConnectionInfo.ClientIpAddress}:{ socket.ConnectionInfo.ClientPort} | Origin: {socket.ConnectionInfo.Origin}", LogChannel.WebSocketOnOpen);

                    var isOriginAllowed = false;
                    // A blank or missing Origin is allowed without consulting the patterns.
                    if (String.IsNullOrWhiteSpace(socket.ConnectionInfo.Origin))
                    {
                        isOriginAllowed = true;
                    }
                    else
                    {
                        // Each entry is a regular expression tested with Regex.IsMatch, so it can
                        // match anywhere in the origin unless anchored; the loop stops at the
                        // first match.
                        foreach (var exception in Base.Configuration.OriginExceptions)
                        {
                            if (Regex.IsMatch(socket.ConnectionInfo.Origin, exception))
                            {
                                isOriginAllowed = true;
                                break;
                            }
                        }
                    }

                    if (!isOriginAllowed)
                    {
                        Logger.LogWarning("Connections from origin \"" + socket.ConnectionInfo.Origin + "\" are not allowed, closing connection...", LogChannel.WebSocketForbiddenOrigin);
                        // Rejected sockets are closed before being added, so they never receive
                        // Broadcast traffic and never count in OpenConnections.
                        socket.Close();
                        return;
                    }

                    lock (_webSocketConnections)
                    {
                        // Adding happens under the lock because Fleck callbacks for different
                        // sockets can run while Stop or Broadcast is copying the list.
                        _webSocketConnections.Add(socket);
                    }
                };
                socket.OnClose = () =>
                {
                    lock (_webSocketConnections)
                    {
                        // Sockets rejected in OnOpen were never added, so this lookup can miss.
                        if (_webSocketConnections.Contains(socket))
                        {
                            _webSocketConnections.Remove(socket);
                        }
                    }

                    Logger.LogInfo($"ID: {socket.ConnectionInfo.Id} | Source: {socket.ConnectionInfo.ClientIpAddress}:{ socket.ConnectionInfo.ClientPort}", LogChannel.WebSocketOnClose);
                };

                socket.OnPing = ping =>
                {
                    Logger.LogExtensive("WS Ping received, sending pong...", LogChannel.WebSocketOnMessage);
                    // Answers the ping by echoing its payload back.
                    socket.SendPong(ping);
                };

                socket.OnMessage = message =>
                {
                    try
                    {
                        Stopwatch stopwatch = null;
                        // Off the Stable branch each message is timed and logged once, with its
                        // duration, at the end; on Stable the raw message is logged up front
                        // instead.
                        if (Base.Configuration.UpdateBranch != UpdateBranch.Stable)
                        {
                            stopwatch = new Stopwatch();
                            stopwatch.Start();
                        }
                        else
                        {
                            Logger.LogExtensive(message, LogChannel.WebSocketOnMessage);
                        }

                        // Malformed JSON throws and ends up in the catch below; a null result,
                        // e.g. for the text null, is logged here instead.
                        var pluginCommand = JsonConvert.DeserializeObject<PluginCommand>(message);
                        if (pluginCommand == null)
                        {
                            Logger.LogError("Could not parse message: " + message, LogChannel.WebSocketOnMessage);
                            return;
                        }

                        switch (pluginCommand.Command)
                        {
                            case Command.Initiate:
                                var gameInstance = pluginCommand.ConvertParameter<GameInstance>();
                                // Initiate is the only command that needs no existing instance:
                                // the game instance is built from the payload itself, a missing
                                // payload gives InvalidJson, and a PluginError is sent back to
                                // this socket only when the result is not Error.None.
                                var result = gameInstance?.Initiate() ?? Error.InvalidJson;
                                if (result != Error.None)
                                {
                                    Send(socket, new PluginError(result));
                                }
                                break;
                            case Command.SelfStateUpdate:
                                // A message for an unknown server identifier is dropped silently;
                                // this early return, like those in the cases below, also skips the
                                // timing log at the end.
                                if (!Base.TryGetGameInstance(pluginCommand.ServerUniqueIdentifier, out var selfGameInstance))
                                {
                                    return;
                                }

                                // The handler receives whatever ConvertParameter returns, which is
                                // null or default when the message carried no payload.
                                selfGameInstance.OnSelfStateUpdate(pluginCommand.ConvertParameter<SelfState>());
                                break;
                            case Command.PlayerStateUpdate:
                                if (!Base.TryGetGameInstance(pluginCommand.ServerUniqueIdentifier, out var playerStateGameInstance))
                                {
                                    return;
                                }
                                playerStateGameInstance.OnPlayerStateUpdate(pluginCommand.ConvertParameter<PlayerState>());
                                break;
                            case Command.Ping:
                                if (!Base.TryGetGameInstance(pluginCommand.ServerUniqueIdentifier, out var gameInstancePing))
                                {
                                    return;
                                }

                                gameInstancePing.OnPing();
                                break;
                            case Command.Pong:
                                if (!Base.TryGetGameInstance(pluginCommand.ServerUniqueIdentifier, out var gameInstancePong))
                                {
                                    return;
                                }

                                gameInstancePong.OnPong();
                                break;
                            case Command.RemovePlayer:
                                if (!Base.TryGetGameInstance(pluginCommand.ServerUniqueIdentifier, out var playerRemoveGameInstance))
                                {
                                    return;
                                }
                                playerRemoveGameInstance.OnPlayerRemove(pluginCommand.ConvertParameter<PlayerState>());
                                break;
                            case Command.PhoneCommunicationUpdate:
                                if (!Base.TryGetGameInstance(pluginCommand.ServerUniqueIdentifier, out var phoneUpdateGameInstance))
                                {
                                    return;
                                }

                                phoneUpdateGameInstance.OnPhoneCommunicationUpdate(pluginCommand.ConvertParameter<PhoneCommunication>());
                                break;
                            case Command.StopPhoneCommunication:
                                if (!Base.TryGetGameInstance(pluginCommand.ServerUniqueIdentifier, out var phoneAbortGameInstance))
                                {
                                    return;
                                }
                                // Stopping reuses the PhoneCommunication payload model of the
                                // update command.
                                phoneAbortGameInstance.OnStopPhoneCommunication(pluginCommand.ConvertParameter<PhoneCommunication>());
                                break;
                            case Command.RadioTowerUpdate:
                                if (!Base.TryGetGameInstance(pluginCommand.ServerUniqueIdentifier, out var radioTowerUpdateGameInstance))
                                {
                                    return;
                                }
                                radioTowerUpdateGameInstance.OnRadioTowerUpdate(pluginCommand.ConvertParameter<RadioTower>());
                                break;
                            case Command.RadioCommunicationUpdate:
                                if (!Base.TryGetGameInstance(pluginCommand.ServerUniqueIdentifier, out var radioUpdateGameInstance))
                                {
                                    return;
                                }
                                radioUpdateGameInstance.OnRadioCommunicationUpdate(pluginCommand.ConvertParameter<RadioCommunication>());
                                break;
                            case Command.StopRadioCommunication:
                                if (!Base.TryGetGameInstance(pluginCommand.ServerUniqueIdentifier, out var radioAbortGameInstance))
                                {
                                    return;
                                }
                                // Stopping reuses the RadioCommunication payload model of the
                                // update command.
                                radioAbortGameInstance.OnStopRadioCommunication(pluginCommand.ConvertParameter<RadioCommunication>());
                                break;
                            case Command.AddRadioChannelMember:
                                if (!Base.TryGetGameInstance(pluginCommand.ServerUniqueIdentifier, out var joinRadioGameInstance))
                                {
                                    return;
                                }

                                joinRadioGameInstance.OnAddRadioChannelMember(pluginCommand.ConvertParameter<RadioChannelMember>());
                                break;
                            case Command.UpdateRadioChannelMembers:
                                if (!Base.TryGetGameInstance(pluginCommand.ServerUniqueIdentifier, out var updateRadioGameInstance))
                                {
                                    return;
                                }
                                updateRadioGameInstance.OnUpdateRadioChannelMembers(pluginCommand.ConvertParameter<RadioChannelMemberUpdate>());
                                break;
                            case Command.RemoveRadioChannelMember:
                                if (!Base.TryGetGameInstance(pluginCommand.ServerUniqueIdentifier, out var leaveRadioGameInstance))
                                {
                                    return;
                                }

                                leaveRadioGameInstance.OnRemoveRadioChannelMember(pluginCommand.ConvertParameter<RadioChannelMember>());
                                break;
                            case Command.PlaySound:
                                if (!Base.TryGetGameInstance(pluginCommand.ServerUniqueIdentifier, out var soundGameInstance))
                                {
                                    return;
                                }
                                soundGameInstance.PlaySound(pluginCommand.ConvertParameter<Sound>());
                                break;
                            case Command.StopSound:
                                if (!Base.TryGetGameInstance(pluginCommand.ServerUniqueIdentifier, out var stopSoundGameInstance))
                                {
                                    return;
                                }
                                stopSoundGameInstance.StopSound(pluginCommand.ConvertParameter<Sound>());
                                break;
                            case Command.BulkUpdate:
                                if (!Base.TryGetGameInstance(pluginCommand.ServerUniqueIdentifier, out var bulkGameInstance))
                                {
                                    return;
                                }

                                var bulkUpdate = pluginCommand.ConvertParameter<BulkUpdate>();
                                Logger.LogExtensive($"Received Bulk Update with {bulkUpdate.PlayerStates.Length} player states", LogChannel.WebSocketOnMessage);
                                // Every player state in the batch is applied through the same
                                // handler as a single PlayerStateUpdate.
                                foreach (var playerState in bulkUpdate.PlayerStates)
                                {
                                    bulkGameInstance.OnPlayerStateUpdate(playerState);
                                }

                                // The self state is applied last, after every player state in the
                                // batch.
                                bulkGameInstance.OnSelfStateUpdate(bulkUpdate.SelfState);
                                break;
                            case Command.MegaphoneCommunicationUpdate:
                                if (!Base.TryGetGameInstance(pluginCommand.ServerUniqueIdentifier, out var megaphoneGameInstance))
                                {
                                    return;
                                }

                                megaphoneGameInstance.OnMegaphoneCommunicationUpdate(
                                    pluginCommand.ConvertParameter<MegaphoneCommunication>());
                                break;
                            case Command.StopMegaphoneCommunication:
                                if (!Base.TryGetGameInstance(pluginCommand.ServerUniqueIdentifier, out var megaphoneStopGameInstance))
                                {
                                    return;
                                }

                                // Stopping reuses the MegaphoneCommunication payload model of the
                                // update command.
                                megaphoneStopGameInstance.OnStopMegaphoneCommunication(
                                    pluginCommand.ConvertParameter<MegaphoneCommunication>());
                                break;
                            default:
                                // Command values without a case here are only logged, and nothing
                                // is sent back.
                                Logger.LogError("Non-executable message: " + message, LogChannel.WebSocketOnMessage);
                                break;
                        }

                        // Reached only when the switch ran to the end without an early return.
                        if (Base.Configuration.UpdateBranch != UpdateBranch.Stable)
                        {
                            stopwatch.Stop();
                            Logger.LogExtensive($"Time taken: {stopwatch.ElapsedMilliseconds}ms | Message: {message}", LogChannel.WebSocketOnMessage);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from parsing or from any handler stop here, so a bad message
                        // is logged with its text and the socket stays open.
                        Logger.LogError($"Message: {message}{Environment.NewLine}Exception: {ex}", LogChannel.WebSocketOnMessage);
                    }
                };
            });

            IsStarted = true;
        }

        internal void Stop()
        {
            IWebSocketConnection[] connections;

            lock (_webSocketConnections)
            {
                // Copies under the lock and closes outside it, so OnClose, which removes sockets
                // from this same list, never changes the list while it is being iterated.
                connections = _webSocketConnections.ToArray();
            }

            foreach (var connection in connections)
            {
                connection.Close();
            }

            // The server is not recreated, so listening again needs a new WebSocket instance.
            _webSocketServer.Dispose();
            _webSocketServer = null;

            IsStarted = false;
        }

        internal void Broadcast(object message)
        {
            IWebSocketConnection[] connections;

            lock (_webSocketConnections)
            {
                // Same snapshot as in Stop, so sockets joining or leaving during the send loop
                // don't disturb it.
                connections = _webSocketConnections.ToArray();
            }

            foreach (var connection in connections)
            {
                Send(connection, message);
            }
        }

        /// <summary>
        /// Sends to one socket, silently skipping a null socket or one that is no longer available.
        /// </summary>
        internal void Send(IWebSocketConnection socket, object message)
        {
            if (socket == null || !socket.IsAvailable)
            {
                return;
            }

            // Strings go out verbatim rather than JSON-encoded: the text abc is sent as abc, not
            // as "abc" with quotes. They are logged at debug level, while serialized objects are
            // logged only at extensive level.
            if (message.GetType() == typeof(String))
            {
                socket.Send(message as string);
                Logger.LogDebug(message as String, LogChannel.WebSocketSendMessage);
                return;
            }

            // Any other object is serialized with the default JsonConvert settings.
            var json = JsonConvert.SerializeObject(message);
            socket.Send(json);
            Logger.LogExtensive(json, LogChannel.WebSocketSendMessage);
        }

        internal void Send(List<IWebSocketConnection> sockets, object message)
        {
            // Each socket goes through the single-socket Send, so unavailable sockets are skipped
            // one by one.
            foreach (var socket in sockets)
            {
                Send(socket, message);
            }
        }
    }
}
