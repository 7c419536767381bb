/*
 * Declares the signatures of the host functions the plugin calls and gathers them as delegates in
 * one struct. The host fills that struct and hands it to TeamSpeakCallback.OnSetFunctionPointers;
 * the wrappers then reach it through Base.TS3Functions. All but GetConfigPath return a uint error
 * code that callers compare with Error.ERROR_ok, and results come back through out or ref
 * parameters.
 */
using System;
using System.Numerics;

namespace TeamSpeak
{
    // The host's functions the plugin calls, named and typed as the SDK has them. A char** result is
    // a UTF-8 string, an anyID** or uint64** result a zero-ended array; each is freed with freeMemory.
    public delegate uint GetServerConnectionHandlerList(out IntPtr result);
    /// <summary>
    /// flag carries a property enum cast first to uint, then to UIntPtr.
    /// </summary>
    public delegate uint GetServerVariableAsString(ulong serverConnectionHandlerID, UIntPtr flag, out IntPtr result);
    public delegate uint GetClientID(ulong serverConnectionHandlerID, out ushort result);
    public delegate uint GetClientList(ulong serverConnectionHandlerID, out IntPtr result);
    public delegate uint GetClientVariableAsString(ulong serverConnectionHandlerID, ushort clientID, UIntPtr flag, out IntPtr result);
    public delegate uint GetClientSelfVariableAsInt(ulong serverConnectionHandlerID, UIntPtr flag, out int result);
    /// <summary>
    /// Server.SetSelfVariable follows this call with FlushClientSelfUpdates so the change is sent.
    /// </summary>
    public delegate uint SetClientSelfVariableAsString(ulong serverConnectionHandlerID, UIntPtr flag, string value);
    public delegate uint FlushClientSelfUpdates(ulong serverConnectionHandlerID, string returnCode);
    public delegate uint GetChannelOfClient(ulong serverConnectionHandlerID, ushort clientID, out ulong result);
    public delegate uint RequestClientMove(ulong serverConnectionHandlerID, ushort clientID, ulong newChannelID, string password, string returnCode);
    /// <summary>
    /// All three vectors go by reference; the Host stub keeps position and forward and only prints
    /// up.
    /// </summary>
    public delegate uint Systemset3DListenerAttributes(ulong serverConnectionHandlerID, ref Vector3 position, ref Vector3 forward, ref Vector3 up);
    public delegate uint Channelset3DAttributes(ulong serverConnectionHandlerID, ushort clientID, ref Vector3 position);
    /// <summary>
    /// loop is an int flag that the Host stub treats as looping only when it is 1; waveHandle names
    /// the sound for CloseWaveFileHandle.
    /// </summary>
    public delegate uint PlayWaveFileHandle(ulong serverConnectionHandlerID, string path, int loop, out ulong waveHandle);
    public delegate uint CloseWaveFileHandle(ulong serverConnectionHandlerID, ulong waveHandle);
    /// <summary>
    /// result is ref, not out, so the caller must assign it before the call.
    /// </summary>
    public delegate uint GetPermissionIDByName(ulong serverConnectionHandlerID, string permissionName, ref uint result);
    public delegate uint LogMessage(string logMessage, int severity, string channel, ulong logID);
    /// <summary>
    /// The only void entry: the host writes a zero-ended UTF-8 path into the caller's buffer of
    /// maxLen bytes, and the Host stub cuts a longer path to maxLen - 1 bytes.
    /// </summary>
    public delegate void GetConfigPath(IntPtr path, UIntPtr maxLen);
    /// <summary>
    /// Releases buffers the host handed out, such as the lists that Server frees after copying
    /// them.
    /// </summary>
    public delegate uint FreeMemory(IntPtr pointer);

    /// <summary>
    /// Field names follow the SDK. A field left unassigned stays null, and calling it throws
    /// NullReferenceException.
    /// </summary>
    public struct TS3Functions
    {
        public GetServerConnectionHandlerList getServerConnectionHandlerList;
        public GetServerVariableAsString getServerVariableAsString;
        public GetClientID getClientID;
        public GetClientList getClientList;
        public GetClientVariableAsString getClientVariableAsString;
        public GetClientSelfVariableAsInt getClientSelfVariableAsInt;
        public SetClientSelfVariableAsString setClientSelfVariableAsString;
        public FlushClientSelfUpdates flushClientSelfUpdates;
        public GetChannelOfClient getChannelOfClient;
        public RequestClientMove requestClientMove;
        public Systemset3DListenerAttributes systemset3DListenerAttributes;
        public Channelset3DAttributes channelset3DAttributes;
        public PlayWaveFileHandle playWaveFileHandle;
        public CloseWaveFileHandle closeWaveFileHandle;
        public GetPermissionIDByName getPermissionIDByName;
        public LogMessage logMessage;
        public GetConfigPath getConfigPath;
        public FreeMemory freeMemory;
    }
}
