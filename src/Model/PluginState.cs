using System;
using System.IO.Pipes;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Forms;
using M = SaltyChat.Model;
using System.Net.Http;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using System.IO.Compression;
using System.Net.Http.Headers;

namespace SaltyChat.Model
{
    public class PluginState
    {
        public string Version = "3.1.2";

        /// <summary>
        /// Read once at construction, so later changes in connected instances do not update this
        /// count.
        /// </summary>
        public int ActiveInstances = Base.GameInstances.Length;
    }
}
