/*
 * Menu entry in the host's sequential layout: type, ID, then fixed 128-byte text and icon buffers.
 */
using System.Runtime.InteropServices;

namespace TeamSpeak
{
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct PluginMenuItem
    {
        public PluginMenuType type;
        public int id;
        public fixed byte text[128];
        public fixed byte icon[128];
    }
}
