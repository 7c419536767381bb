using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TeamSpeak
{
    /// <summary>
    /// The host's function table and plugin ID, and the UTF-8 marshalling between plugin and host.
    /// </summary>
    public static class Base
    {
        public static TS3Functions TS3Functions;

        public static string PluginId;

        public static IntPtr AllocConvertManagedStringToNativeUtf8(string input)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(input ?? "");
            IntPtr result = Marshal.AllocHGlobal(bytes.Length + 1);
            Marshal.Copy(bytes, 0, result, bytes.Length);
            Marshal.WriteByte(result, bytes.Length, 0);
            return result;
        }

        public static string MarshalNativeUtf8ToManagedString(IntPtr pointer)
        {
            int length = 0;
            while (Marshal.ReadByte(pointer, length) != 0)
                length++;

            byte[] bytes = new byte[length];
            Marshal.Copy(pointer, bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Reads a string the host returned and frees it; null when the call failed.
        /// </summary>
        internal static string TakeHostString(uint error, IntPtr result)
        {
            if (error != (uint) Error.ERROR_ok)
                return null;

            string value = MarshalNativeUtf8ToManagedString(result);
            TS3Functions.freeMemory(result);
            return value;
        }

        /// <summary>
        /// Allocates a menu item; the host hands it back to OnFreeMemory.
        /// </summary>
        public static unsafe PluginMenuItem* CreateMenuItem(PluginMenuType type, int id, string text, string icon)
        {
            PluginMenuItem* menuItem = (PluginMenuItem*) Marshal.AllocHGlobal(sizeof(PluginMenuItem)).ToPointer();
            menuItem->type = type;
            menuItem->id = id;
            CopyNulEnded(text, menuItem->text);
            CopyNulEnded(icon, menuItem->icon);
            return menuItem;
        }

        private static unsafe void CopyNulEnded(string value, byte* target)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
            int length = Math.Min(bytes.Length, 127);

            for (int i = 0; i < length; i++)
                target[i] = bytes[i];

            target[length] = 0;
        }
    }
}
