// Stand-in for the game's server: one client's WebSocket connection. Frames to send are queued and written
// one at a time by Pump, so the game can answer and broadcast without waiting on a socket.
using System;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace TalleNo.GameServer
{
    public sealed class Session
    {
        readonly WebSocket _ws;
        readonly Channel<string> _out = Channel.CreateUnbounded<string>();

        public Account Acc;          // null until a login succeeds
        public string Token;         // the token this connection logged in with

        public Session(WebSocket ws) { _ws = ws; }

        public void Send(object packet) => _out.Writer.TryWrite(JsonSerializer.Serialize(packet, Game.Json));

        // Ends the queue; Pump writes what is left and then closes the socket.
        public void Close() => _out.Writer.TryComplete();

        public async Task Pump()
        {
            try
            {
                await foreach (var json in _out.Reader.ReadAllAsync())
                    await _ws.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);
                if (_ws.State == WebSocketState.Open || _ws.State == WebSocketState.CloseReceived)
                    await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
            catch (Exception) { }    // the client went away; nothing is left to tell it
        }
    }
}
