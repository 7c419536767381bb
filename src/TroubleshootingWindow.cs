/*
 * Fills StateText once, at construction, with the plugin version, instance count and WebSocket
 * state; the text is not refreshed afterwards.
 */
using SaltyChat.Model;
using System;
using System.Windows;

namespace SaltyChat
{
    public partial class TroubleshootingWindow : Window
    {
        public TroubleshootingWindow()
        {
            InitializeComponent();

            PluginState pluginState = new PluginState();
            // Base.WebSocket may be null; the lines then show false, an empty address and 0.
            WebSocket webSocket = Base.WebSocket;

            StateText.Text = String.Join(Environment.NewLine,
                "Version: " + pluginState.Version,
                "Active instances: " + pluginState.ActiveInstances,
                "WebSocket started: " + (webSocket?.IsStarted ?? false),
                "WebSocket address: " + webSocket?.Address,
                "Open connections: " + (webSocket?.OpenConnections ?? 0));
        }
    }
}
