// Stand-in for the voice client that loads the plugin: a small in-memory server (one server, its
// channels and clients) behind the host functions the plugin calls, and a console that turns typed
// lines into the host's calls of the plugin's entry points. It prints what the plugin asks of it.
using SaltyChat;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using TeamSpeak;

namespace Host
{
    public class HostClient
    {
        public string Nickname;
        public ulong ChannelId;
        public string MetaData = "";
        public Vector3 Position;
    }

    public class Host
    {
        public const ulong Handle = 1;
        public const string ServerUniqueIdentifier = "stand-in-server";
        public const ushort LocalClientId = 1;
        public const int Frames = 480;

        public bool Connected;
        public readonly ulong[] ChannelIds = { 1, 2, 3 };
        public readonly ConcurrentDictionary<ushort, HostClient> Clients = new ConcurrentDictionary<ushort, HostClient>();
        public readonly ConcurrentDictionary<ClientProperty, int> SelfFlags = new ConcurrentDictionary<ClientProperty, int>();
        public readonly ConcurrentDictionary<ulong, string> Waves = new ConcurrentDictionary<ulong, string>();
        public readonly ConcurrentQueue<string> Log = new ConcurrentQueue<string>();
        public Vector3 ListenerPosition, ListenerForward;
        public TextWriter Output = Console.Out;

        private readonly string _configPath;
        private readonly ConcurrentDictionary<string, uint> _permissionIds = new ConcurrentDictionary<string, uint>();
        private ulong _lastWave;

        public Host(string configPath)
        {
            _configPath = configPath;
            Clients[LocalClientId] = new HostClient { Nickname = "Host user", ChannelId = 1 };
            SelfFlags[ClientProperty.CLIENT_INPUT_MUTED] = 0;
            SelfFlags[ClientProperty.CLIENT_OUTPUT_MUTED] = 0;
            SelfFlags[ClientProperty.CLIENT_INPUT_HARDWARE] = 1;
            SelfFlags[ClientProperty.CLIENT_OUTPUT_HARDWARE] = 1;
        }

        public static void Main(string[] args)
        {
            Host host = new Host(args.Length > 0 ? args[0] : Environment.CurrentDirectory);
            host.Start();
            host.Print("lines: connect | disconnect | join ID NICKNAME [CHANNEL] | move ID CHANNEL | talk ID 0|1 | flag input_muted|output_muted|input_hardware|output_hardware 0|1 | voice ID [AMPLITUDE] | capture [AMPLITUDE] | info server|channel|client ID | permission ID VALUE | permissionerror ERROR MESSAGE | menu ID | quit");

            string line;
            while ((line = Console.ReadLine()) != null && host.Execute(line))
            {
            }

            if (line == null)
                host.Execute("quit");
        }

        /// <summary>
        /// Loads the plugin as the client does.
        /// </summary>
        public unsafe void Start()
        {
            TeamSpeakCallback.OnSetFunctionPointers(Functions());
            TeamSpeakCallback.OnRegisterPluginId("stand-in-plugin-id");
            Print($"{TeamSpeakCallback.OnName()} {TeamSpeakCallback.OnVersion()} init: {TeamSpeakCallback.OnInit()}");

            PluginMenuItem** menuItems;
            char* menuIcon;
            TeamSpeakCallback.OnInitMenus(&menuItems, &menuIcon);
            for (int i = 0; menuItems[i] != null; i++)
            {
                Print($"menu {menuItems[i]->id}: {TeamSpeak.Base.MarshalNativeUtf8ToManagedString((IntPtr) menuItems[i]->text)}");
                TeamSpeakCallback.OnFreeMemory((IntPtr) menuItems[i]);
            }

            TeamSpeakCallback.OnFreeMemory((IntPtr) menuItems);
        }

        /// <summary>
        /// One typed line, one host event. False once the plugin is shut down.
        /// </summary>
        public bool Execute(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (words.FirstOrDefault())
                {
                    case "connect":
                        Connected = true;
                        // Here statuses 1 to 4 follow each other at once, whereas the client
                        // passes through them as the connection is built up.
                        for (int status = 1; status <= (int) ConnectionStatus.STATUS_CONNECTION_ESTABLISHED; status++)
                            TeamSpeakCallback.OnConnectionStatusChange(Handle, status, 0);
                        break;
                    case "disconnect":
                        Connected = false;
                        TeamSpeakCallback.OnConnectionStatusChange(Handle, (int) ConnectionStatus.STATUS_DISCONNECTED, 0);
                        break;
                    case "join":
                        ushort joinId = ushort.Parse(words[1]);
                        Clients[joinId] = new HostClient { Nickname = words[2], ChannelId = words.Length > 3 ? ulong.Parse(words[3]) : 1 };
                        TeamSpeakCallback.OnClientMove(Handle, joinId, 0, Clients[joinId].ChannelId, 0, IntPtr.Zero);
                        break;
                    case "move":
                        HostClient moved = Clients[ushort.Parse(words[1])];
                        ulong oldChannelId = moved.ChannelId;
                        moved.ChannelId = ulong.Parse(words[2]);
                        TeamSpeakCallback.OnClientMoved(Handle, ushort.Parse(words[1]), oldChannelId, moved.ChannelId, 0, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                        break;
                    case "talk":
                        TeamSpeakCallback.OnTalkStatusChange(Handle, int.Parse(words[2]), 0, ushort.Parse(words[1]));
                        break;
                    case "flag":
                        ClientProperty flag = (ClientProperty) Enum.Parse(typeof(ClientProperty), "CLIENT_" + words[1].ToUpperInvariant());
                        IntPtr oldValue = TeamSpeak.Base.AllocConvertManagedStringToNativeUtf8(SelfFlags[flag].ToString());
                        IntPtr newValue = TeamSpeak.Base.AllocConvertManagedStringToNativeUtf8(words[2]);
                        SelfFlags[flag] = int.Parse(words[2]);
                        TeamSpeakCallback.OnClientSelfVariableUpdate(Handle, (int) flag, oldValue, newValue);
                        Marshal.FreeHGlobal(oldValue);
                        Marshal.FreeHGlobal(newValue);
                        break;
                    case "voice":
                        var voice = Voice(ushort.Parse(words[1]), words.Length > 2 ? short.Parse(words[2]) : (short) 10000);
                        Print($"voice {words[1]} {Clients[ushort.Parse(words[1])].Nickname}: volume {voice.Volume:0.00} | playback peak {voice.Before} -> {voice.Playback} | post-process L {voice.Playback} R {voice.Playback} -> L {voice.Left} R {voice.Right} fill {voice.FillMask}");
                        break;
                    case "capture":
                        var capture = Capture(words.Length > 1 ? short.Parse(words[1]) : (short) 10000);
                        Print($"capture: peak {capture.Before} -> {capture.After} edited {capture.Edited}");
                        break;
                    case "info":
                        string data = null;
                        TeamSpeakCallback.OnInfoData(Handle, ulong.Parse(words[2]), (PluginItemType) Enum.Parse(typeof(PluginItemType), "PLUGIN_" + words[1].ToUpperInvariant()), ref data);
                        Print($"info {words[1]} {words[2]}: {data ?? "(none)"}");
                        break;
                    case "permission":
                        TeamSpeakCallback.OnPermissionOverviewEvent(Handle, 0, 0, 0, 0, 0, uint.Parse(words[1]), int.Parse(words[2]), 0, 0);
                        TeamSpeakCallback.OnPermissionOverviewFinishedEvent(Handle);
                        break;
                    case "permissionerror":
                        IntPtr message = TeamSpeak.Base.AllocConvertManagedStringToNativeUtf8(string.Join(" ", words.Skip(2)));
                        Print($"permission error handled: {TeamSpeakCallback.OnServerPermissionErrorEvent(Handle, message, uint.Parse(words[1]), IntPtr.Zero, 0)}");
                        Marshal.FreeHGlobal(message);
                        break;
                    case "menu":
                        TeamSpeakCallback.OnMenuItemEvent(Handle, (int) PluginMenuType.PLUGIN_MENU_TYPE_GLOBAL, int.Parse(words[1]), 0);
                        break;
                    case "quit":
                        TeamSpeakCallback.OnShutdown();
                        Print("plugin shut down");
                        return false;
                    default:
                        Print("unknown line: " + line);
                        break;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is KeyNotFoundException || ex is ArgumentException)
            {
                Print("bad line: " + line);
            }

            return true;
        }

        /// <summary>
        /// A voice buffer of client clientId through the plugin's rolloff, then playback (mono) and,
        /// spread to both front speakers, post-process.
        /// </summary>
        public unsafe (float Volume, int Before, int Playback, int Left, int Right, uint FillMask) Voice(ushort clientId, short amplitude)
        {
            float volume = 1;
            TeamSpeakCallback.OnCustom3dRolloffCalculationClient(Handle, clientId, Vector3.Distance(Clients[clientId].Position, ListenerPosition), ref volume);

            short[] mono = Signal(amplitude);
            int before = Peak(mono, 1, 0);
            fixed (short* samples = mono)
                TeamSpeakCallback.OnEditPlaybackVoiceDataEvent(Handle, clientId, (IntPtr) samples, Frames, 1);

            short[] stereo = mono.SelectMany(sample => new[] { sample, sample }).ToArray();
            uint[] speakers = { (uint) Speaker.SPEAKER_FRONT_LEFT, (uint) Speaker.SPEAKER_FRONT_RIGHT };
            uint fillMask = 0b11;
            fixed (short* samples = stereo)
            fixed (uint* speakerArray = speakers)
                TeamSpeakCallback.OnEditPostProcessVoiceDataEvent(Handle, clientId, (IntPtr) samples, Frames, 2, (IntPtr) speakerArray, (IntPtr) (&fillMask));

            return (volume, before, Peak(mono, 1, 0), Peak(stereo, 2, 0), Peak(stereo, 2, 1), fillMask);
        }

        /// <summary>
        /// A captured buffer of the own microphone through the plugin.
        /// </summary>
        public unsafe (int Before, int After, int Edited) Capture(short amplitude)
        {
            short[] mono = Signal(amplitude);
            int before = Peak(mono, 1, 0);
            int edited = 0;
            fixed (short* samples = mono)
                TeamSpeakCallback.OnEditCapturedVoiceDataEvent(Handle, (IntPtr) samples, Frames, 1, ref edited);
            return (before, Peak(mono, 1, 0), edited);
        }

        /// <summary>
        /// A 200 Hz tone at 48 kHz.
        /// </summary>
        public static short[] Signal(short amplitude)
        {
            return Enumerable.Range(0, Frames).Select(i => (short) (amplitude * Math.Sin(2 * Math.PI * 200 * i / 48000.0))).ToArray();
        }

        public static int Peak(short[] samples, int channels, int channel)
        {
            return samples.Where((sample, i) => i % channels == channel).Max(sample => Math.Abs((int) sample));
        }

        public void Print(string text)
        {
            Output.WriteLine(text);
        }

        private uint Call(string what, bool ok)
        {
            Print("host: " + what + (ok ? "" : " (refused)"));
            return Result(ok);
        }

        private static IntPtr Utf8(string value) => TeamSpeak.Base.AllocConvertManagedStringToNativeUtf8(value);

        private static IntPtr ZeroEnded(long[] values, int size)
        {
            IntPtr result = Marshal.AllocHGlobal((values.Length + 1) * size);
            for (int i = 0; i <= values.Length; i++)
            {
                long value = i < values.Length ? values[i] : 0;
                if (size == sizeof(ulong))
                    Marshal.WriteInt64(result, i * size, value);
                else
                    Marshal.WriteInt16(result, i * size, (short) value);
            }
            return result;
        }

        private static uint Result(bool ok) => (uint) (ok ? Error.ERROR_ok : Error.ERROR_undefined);

        private bool IsServer(ulong handle) => handle == Handle && Connected;

        public TS3Functions Functions()
        {
            return new TS3Functions
            {
                getServerConnectionHandlerList = (out IntPtr result) =>
                {
                    result = ZeroEnded(new[] { (long) Handle }, sizeof(ulong));
                    return 0;
                },
                getServerVariableAsString = (ulong handle, UIntPtr flag, out IntPtr result) =>
                {
                    // Only the unique identifier is served here; the client also answers other
                    // server variables, which fail in this stub.
                    bool ok = IsServer(handle) && (uint) flag == (uint) VirtualServerProperty.VIRTUALSERVER_UNIQUE_IDENTIFIER;
                    result = ok ? Utf8(ServerUniqueIdentifier) : IntPtr.Zero;
                    return Result(ok);
                },
                getClientID = (ulong handle, out ushort result) =>
                {
                    result = LocalClientId;
                    return Result(IsServer(handle));
                },
                getClientList = (ulong handle, out IntPtr result) =>
                {
                    result = IsServer(handle) ? ZeroEnded(Clients.Keys.Select(id => (long) id).ToArray(), sizeof(ushort)) : IntPtr.Zero;
                    return Result(IsServer(handle));
                },
                getClientVariableAsString = (ulong handle, ushort clientId, UIntPtr flag, out IntPtr result) =>
                {
                    result = IntPtr.Zero;
                    if (!IsServer(handle) || !Clients.TryGetValue(clientId, out HostClient client))
                        return Result(false);

                    // Every flag other than CLIENT_META_DATA gives the nickname here, unlike the
                    // client, which returns the property asked for, such as the unique identifier.
                    result = Utf8((ClientProperty) (uint) flag == ClientProperty.CLIENT_META_DATA ? client.MetaData : client.Nickname);
                    return 0;
                },
                getClientSelfVariableAsInt = (ulong handle, UIntPtr flag, out int result) =>
                {
                    // Only the four flags seeded in the constructor can be read; the client has
                    // further self variables, which fail in this stub.
                    bool ok = SelfFlags.TryGetValue((ClientProperty) (uint) flag, out result);
                    return Result(IsServer(handle) && ok);
                },
                setClientSelfVariableAsString = (handle, flag, value) =>
                {
                    if ((ClientProperty) (uint) flag == ClientProperty.CLIENT_META_DATA)
                        Clients[LocalClientId].MetaData = value;
                    else
                        Clients[LocalClientId].Nickname = value;

                    return Call($"own {(ClientProperty) (uint) flag} = {value}", IsServer(handle));
                },
                flushClientSelfUpdates = (handle, returnCode) => Result(IsServer(handle)),
                getChannelOfClient = (ulong handle, ushort clientId, out ulong result) =>
                {
                    bool ok = IsServer(handle) && Clients.TryGetValue(clientId, out _);
                    result = ok ? Clients[clientId].ChannelId : 0;
                    return Result(ok);
                },
                requestClientMove = (handle, clientId, newChannelId, password, returnCode) =>
                {
                    // An unknown client ID throws KeyNotFoundException out of this callback,
                    // whereas the client returns an error code. The move is also reported through
                    // OnClientMove at once, inside the request, while the client reports it only
                    // after the server has carried it out.
                    bool ok = IsServer(handle) && ChannelIds.Contains(newChannelId) && Clients[clientId].ChannelId != newChannelId;
                    uint error = Call($"move client {clientId} to channel {newChannelId}", ok);
                    if (ok)
                    {
                        ulong oldChannelId = Clients[clientId].ChannelId;
                        Clients[clientId].ChannelId = newChannelId;
                        TeamSpeakCallback.OnClientMove(handle, clientId, oldChannelId, newChannelId, 0, IntPtr.Zero);
                    }
                    return error;
                },
                systemset3DListenerAttributes = (ulong handle, ref Vector3 position, ref Vector3 forward, ref Vector3 up) =>
                {
                    ListenerPosition = position;
                    ListenerForward = forward;
                    return Call($"listener at {position}, forward {forward}, up {up}", IsServer(handle));
                },
                channelset3DAttributes = (ulong handle, ushort clientId, ref Vector3 position) =>
                {
                    // An unknown client ID throws KeyNotFoundException here, whereas the client
                    // returns an error code.
                    Clients[clientId].Position = position;
                    return Call($"client {clientId} at {position}", IsServer(handle));
                },
                playWaveFileHandle = (ulong handle, string path, int loop, out ulong waveHandle) =>
                {
                    // Only the file's existence is checked and nothing is played, whereas the
                    // client plays the sound.
                    bool ok = IsServer(handle) && File.Exists(path);
                    string wave = path + (loop == 1 ? " looped" : "");
                    waveHandle = ok ? ++_lastWave : 0;
                    if (ok)
                        Waves[waveHandle] = wave;
                    return Call($"play wave {waveHandle} {wave}", ok);
                },
                closeWaveFileHandle = (handle, waveHandle) => Call($"close wave {waveHandle}", Waves.TryRemove(waveHandle, out _)),
                getPermissionIDByName = (ulong handle, string name, ref uint result) =>
                {
                    // IDs are made up in order of first request, starting at 1, and the lookup
                    // never fails; the client returns the server's own permission IDs.
                    result = _permissionIds.GetOrAdd(name, n => (uint) _permissionIds.Count + 1);
                    return 0;
                },
                logMessage = (message, severity, channel, logId) =>
                {
                    Log.Enqueue($"{channel}: {message}");
                    Print($"log {severity} {channel}: {message}");
                    return 0;
                },
                getConfigPath = (path, maxLen) =>
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(_configPath + Path.DirectorySeparatorChar);
                    int length = Math.Min(bytes.Length, (int) maxLen - 1);
                    Marshal.Copy(bytes, 0, path, length);
                    Marshal.WriteByte(path, length, 0);
                },
                freeMemory = pointer =>
                {
                    Marshal.FreeHGlobal(pointer);
                    return 0;
                },
            };
        }
    }
}
