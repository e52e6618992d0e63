/*
 * Wraps one SignalR hub connection for multiplayer games. ConnectAsync builds the connection,
 * binds each hub message to a C# event and starts it, and the room and matchmaking methods then
 * invoke hub methods on it. Game messages arrive as JsonElement and are passed on untouched in the
 * event args' Data. ConnectAsync must succeed before FindMatchAsync, which uses the connection
 * without a null check. SendMoveAsync and CancelMatchAsync do nothing when there is no connection.
 */
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;

namespace NortaVan.Services
{
    // حدث من غرفة اللعب؛ Data يُرسل كما هو إلى اللعبة (JSON)
    public class GameEventArgs : EventArgs
    {
        public object Data { get; set; }
    }

    public class MatchFoundEventArgs : EventArgs
    {
        public object Data { get; set; }
    }

    /// <summary>
    /// اتصال اللعب الجماعي بمركز الألعاب (gameHub): غرف برقم، بحث عن خصم، حركات.
    /// </summary>
    public class SignalRService
    {
        private HubConnection? _connection;

        public event EventHandler<GameEventArgs> OnPlayerJoined;
        public event EventHandler<GameEventArgs> OnGameStarted;
        public event EventHandler<GameEventArgs> OnMoveReceived;
        public event EventHandler<GameEventArgs> OnPlayerQuit;
        public event EventHandler<GameEventArgs> OnGameRestarted;
        public event EventHandler<GameEventArgs> OnPlayerDisconnected;
        public event EventHandler<string> OnError;
        public event EventHandler<MatchFoundEventArgs> OnMatchFound;

        public async Task<bool> ConnectAsync(string hubUrl)
        {
            // A connected instance is reused, so repeated calls don't reconnect. Any other state,
            // such as connecting, reconnecting or disconnected, gets a fresh connection.
            if (_connection?.State == HubConnectionState.Connected) return true;
            try
            {
                // The old connection is disposed before it is replaced, so the handlers bound to
                // it no longer raise the events.
                if (_connection != null) await _connection.DisposeAsync();
                _connection = new HubConnectionBuilder().WithUrl(hubUrl).Build();
                On("PlayerJoined", d => OnPlayerJoined?.Invoke(this, d));
                On("GameStarted", d => OnGameStarted?.Invoke(this, d));
                On("MoveReceived", d => OnMoveReceived?.Invoke(this, d));
                On("PlayerQuit", d => OnPlayerQuit?.Invoke(this, d));
                On("GameRestarted", d => OnGameRestarted?.Invoke(this, d));
                On("PlayerDisconnected", d => OnPlayerDisconnected?.Invoke(this, d));
                _connection.On<JsonElement>("MatchFound", d => OnMatchFound?.Invoke(this, new MatchFoundEventArgs { Data = d }));
                _connection.On<string>("Error", m => OnError?.Invoke(this, m));
                // Handlers are registered before StartAsync, so messages sent right after the
                // connection opens are not lost. If the start fails, it is logged and reported as
                // false, and the built but unstarted connection stays in the field.
                await _connection.StartAsync();
                return true;
            }
            catch (Exception ex)
            {
                LoggingService.LogError("فشل الاتصال بمركز الألعاب", ex);
                return false;
            }
        }

        /// <summary>
        /// Valid only after ConnectAsync has assigned _connection.
        /// </summary>
        private void On(string name, Action<GameEventArgs> raise) =>
            _connection!.On<JsonElement>(name, d => raise(new GameEventArgs { Data = d }));

        // رقم الغرفة، أو null عند الفشل
        public async Task<string?> CreateRoomAsync(int userId, string userName)
        {
            // Any failure, including having no connection, is reported through OnError instead of
            // thrown, so callers only see null or false.
            try { return await _connection!.InvokeAsync<string>("CreateRoom", userId, userName); }
            catch (Exception ex) { OnError?.Invoke(this, ex.Message); return null; }
        }

        public async Task<bool> JoinRoomAsync(string roomId, int userId, string userName)
        {
            try { return await _connection!.InvokeAsync<bool>("JoinRoom", roomId, userId, userName); }
            catch (Exception ex) { OnError?.Invoke(this, ex.Message); return false; }
        }

        // kind: move أو quit أو restart
        public Task SendMoveAsync(string kind, string data) =>
            _connection?.InvokeAsync("SendMove", kind, data) ?? Task.CompletedTask;

        /// <summary>
        /// Unlike the room calls, failures here, including a missing connection, propagate to the
        /// caller.
        /// </summary>
        public Task FindMatchAsync(int userId, string userName, string gameId) =>
            _connection!.InvokeAsync("FindMatch", userId, userName, gameId);

        public Task CancelMatchAsync(string gameId) =>
            _connection?.InvokeAsync("CancelMatch", gameId) ?? Task.CompletedTask;

        public async Task DisconnectAsync()
        {
            // Does nothing when never connected. After disposal, ConnectAsync builds a new
            // connection.
            if (_connection == null) return;
            await _connection.DisposeAsync();
            _connection = null;
        }
    }
}
