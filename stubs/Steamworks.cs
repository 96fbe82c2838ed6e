// Stand-in for Steam through Facepunch.Steamworks: sign-in, lobbies, friends, sign-in tickets, P2P
// packets and voice. Its state lies in a folder that every player process on the machine shares
// (setting STEAM_DIR); the microphone is a file of 16-bit samples (setting STEAM_MIC).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public enum Result { OK = 1, Fail = 2 }
    public enum RoomEnter { Success = 1, DoesntExist = 2, Full = 4 }
    public enum BeginAuthResult { OK = 0, InvalidTicket = 1 }
    public enum P2PSend { Unreliable, UnreliableNoDelay, Reliable, ReliableWithBuffering }

    public struct SteamId
    {
        public ulong Value;
        public static implicit operator SteamId(ulong value) { return new SteamId { Value = value }; }
        public static implicit operator ulong(SteamId id) { return id.Value; }
        public bool IsValid => Value != 0;
        public override string ToString() { return Value.ToString(); }
    }

    /// <summary>The shared folder: a JSON file a user or lobby, edited under a lock that spans processes.</summary>
    internal static class Store
    {
        internal class User { public string Name; public uint AppId; public bool Online; public ulong Lobby; public List<string> Tickets = new List<string>(); }
        internal class LobbyRecord { public ulong Owner; public int Max; public bool Public; public uint AppId; public List<ulong> Members = new List<ulong>(); public Dictionary<string, string> Data = new Dictionary<string, string>(); }

        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true };
        internal static string Root => Environment.GetEnvironmentVariable("STEAM_DIR") ?? Path.Combine(Path.GetTempPath(), "steam-standin");

        internal static string Dir(params string[] parts)
        {
            string dir = Path.Combine(new[] { Root }.Concat(parts).ToArray());
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static string Record(string kind, ulong id) { return Path.Combine(Dir(kind), id.ToString()); }

        internal static T Get<T>(string kind, ulong id) where T : class
        {
            string path = Record(kind, id);
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) : null;
        }

        internal static ulong[] Ids(string kind) { return Directory.GetFiles(Dir(kind)).Select(f => ulong.Parse(Path.GetFileName(f))).ToArray(); }

        /// <summary>Writes a file whole, so that readers never see a part of it.</summary>
        internal static void Put(string dir, string name, byte[] data)
        {
            string tmp = Path.Combine(Dir("tmp"), Guid.NewGuid().ToString());
            File.WriteAllBytes(tmp, data);
            File.Move(tmp, Path.Combine(dir, name), true);
        }

        /// <summary>Reads, changes and writes a record under the lock; a null result deletes it.</summary>
        internal static T Edit<T>(string kind, ulong id, Func<T, T> change) where T : class
        {
            FileStream lockFile = null;
            while (lockFile == null)
            {
                try { lockFile = new FileStream(Path.Combine(Dir(), "lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) { Thread.Sleep(1); }
            }
            using (lockFile)
            {
                T value = change(Get<T>(kind, id));
                if (value == null) File.Delete(Record(kind, id));
                else Put(Dir(kind), id.ToString(), JsonSerializer.SerializeToUtf8Bytes(value, Json));
                return value;
            }
        }

        internal static void EditUser(Action<User> change) { Edit<User>("users", SteamClient.SteamId, u => { change(u); return u; }); }
    }

    public static class SteamClient
    {
        internal static readonly Queue<Action> Callbacks = new Queue<Action>();
        internal static uint AppId;
        public static SteamId SteamId { get; private set; }

        /// <summary>Signs in the user that setting STEAM_USER names; the same name always has the same SteamId.</summary>
        public static void Init(uint appid, bool asyncCallbacks = true)
        {
            // asyncCallbacks is ignored: callbacks run only inside RunCallbacks, whereas Facepunch
            // with true runs them on a thread of its own.
            string name = Environment.GetEnvironmentVariable("STEAM_USER") ?? Environment.UserName;
            SteamId = 76561197960265728UL + BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes(name)));
            AppId = appid;
            Store.Edit<Store.User>("users", SteamId, u => new Store.User { Name = name, AppId = appid, Online = true });
            Directory.Delete(Store.Dir("p2p", SteamId.ToString()), true);
        }

        /// <summary>Raises the callbacks queued since the last call.</summary>
        public static void RunCallbacks()
        {
            while (Callbacks.TryDequeue(out var callback)) callback();
        }

        public static void Shutdown()
        {
            if (!SteamId.IsValid) return;
            var user = Store.Get<Store.User>("users", SteamId);
            if (user.Lobby != 0) new Lobby(user.Lobby).Leave();
            Store.EditUser(u => { u.Online = false; u.Tickets.Clear(); });
            SteamId = default;
        }
    }

    public static class SteamMatchmaking
    {
        public static event Action<Result, Lobby> OnLobbyCreated;
        public static event Action<Lobby> OnLobbyEntered;
        public static LobbyQuery LobbyList => new LobbyQuery();

        internal static void Entered(Lobby lobby)
        {
            Store.EditUser(u => u.Lobby = lobby.Id);
            SteamClient.Callbacks.Enqueue(() => OnLobbyEntered?.Invoke(lobby));
        }

        public static Task<Lobby?> CreateLobbyAsync(int maxMembers = 100)
        {
            var lobby = new Lobby(109775240000000000UL + (ulong)Random.Shared.NextInt64(1L << 40));
            Store.Edit<Store.LobbyRecord>("lobbies", lobby.Id, _ => new Store.LobbyRecord { Owner = SteamClient.SteamId, Max = maxMembers, AppId = SteamClient.AppId, Members = { SteamClient.SteamId } });
            SteamClient.Callbacks.Enqueue(() => OnLobbyCreated?.Invoke(Result.OK, lobby));
            Entered(lobby);
            return Task.FromResult<Lobby?>(lobby);
        }
    }

    public class LobbyQuery
    {
        private readonly Dictionary<string, string> filters = new Dictionary<string, string>();

        public LobbyQuery WithKeyValue(string key, string value) { filters[key] = value; return this; }

        /// <summary>The public lobbies of this app whose data match every filter; null when there are none.</summary>
        public Task<Lobby[]> RequestAsync()
        {
            var found = Store.Ids("lobbies").Where(id => Store.Get<Store.LobbyRecord>("lobbies", id) is { Public: true } r && r.AppId == SteamClient.AppId
                && filters.All(f => r.Data.GetValueOrDefault(f.Key) == f.Value)).Select(id => new Lobby(id)).ToArray();
            return Task.FromResult(found.Length == 0 ? null : found);
        }
    }

    public struct FriendGameInfo { public Lobby? Lobby; }

    public struct Friend
    {
        public SteamId Id;
        public Friend(SteamId steamid) { Id = steamid; }
        private Store.User User => Store.Get<Store.User>("users", Id);
        public string Name => User?.Name;
        public bool IsPlayingThisGame => User is { Online: true } u && u.AppId == SteamClient.AppId;
        public FriendGameInfo? GameInfo => User is { Online: true } u ? new FriendGameInfo { Lobby = u.Lobby != 0 ? new Lobby(u.Lobby) : null } : null;
        /// <summary>
        /// Always reports success without fetching anything.
        /// </summary>
        public Task<bool> RequestInfoAsync() { return Task.FromResult(true); }
    }

    public static class SteamFriends
    {
        public static event Action<Lobby, SteamId> OnGameLobbyJoinRequested;

        /// <summary>Every other user signed in to the folder.</summary>
        public static IEnumerable<Friend> GetFriends()
        {
            // GameInfo has a value only for online users, so offline ones are left out, unlike
            // Steam, whose friends list includes offline friends.
            return Store.Ids("users").Where(id => id != SteamClient.SteamId).Select(id => new Friend(id)).Where(f => f.GameInfo.HasValue).ToArray();
        }

        public static Task<Image?> GetLargeAvatarAsync(SteamId steamId)
        {
            // The same blank 64-by-64 image for every user, instead of that user's own avatar.
            return Task.FromResult<Image?>(new Image { Width = 64, Height = 64, Data = new byte[64 * 64 * 4] });
        }

        /// <summary>Steam's own "Join Game" on a friend, which the start's `join NAME` takes.</summary>
        public static void JoinGame(string friendName)
        {
            var friend = GetFriends().FirstOrDefault(f => f.Name == friendName);
            if (friend.GameInfo?.Lobby is Lobby lobby) SteamClient.Callbacks.Enqueue(() => OnGameLobbyJoinRequested?.Invoke(lobby, friend.Id));
            else Console.WriteLine($"[Steam] {friendName} is not in a lobby.");
        }
    }

    public class AuthTicket
    {
        public byte[] Data;
        public void Cancel() { Store.EditUser(u => u.Tickets.Remove(Convert.ToHexString(Data))); }
    }

    public static class SteamUser
    {
        private const int ChunkBytes = 4800;
        private static byte[] mic;
        private static int micPosition;

        public static AuthTicket GetAuthSessionTicket()
        {
            var ticket = new AuthTicket { Data = RandomNumberGenerator.GetBytes(16) };
            Store.EditUser(u => u.Tickets.Add(Convert.ToHexString(ticket.Data)));
            return ticket;
        }

        /// <summary>OK only for a live ticket issued to that SteamId.</summary>
        public static BeginAuthResult BeginAuthSession(byte[] ticketData, SteamId steamId)
        {
            return Store.Get<Store.User>("users", steamId)?.Tickets.Contains(Convert.ToHexString(ticketData)) == true ? BeginAuthResult.OK : BeginAuthResult.InvalidTicket;
        }

        /// <summary>
        /// Does nothing here; Steam ends the auth session for that user.
        /// </summary>
        public static void EndAuthSession(SteamId steamId) { }

        public static uint OptimalSampleRate => 24000;

        /// <summary>Turns the microphone on (from the start of the file that STEAM_MIC names) and off.</summary>
        public static bool VoiceRecord
        {
            get => mic != null;
            set
            {
                string file = Environment.GetEnvironmentVariable("STEAM_MIC");
                mic = !value ? null : string.IsNullOrEmpty(file) ? Array.Empty<byte>() : File.ReadAllBytes(file);
                micPosition = 0;
            }
        }

        public static bool HasVoiceData => mic != null && micPosition < mic.Length;

        /// <summary>The next part of the recorded samples, compressed.</summary>
        public static byte[] ReadVoiceDataBytes()
        {
            if (!HasVoiceData) return null;
            int count = Math.Min(ChunkBytes, mic.Length - micPosition);
            var output = new MemoryStream();
            // Deflate takes the place of Steam's voice codec, so these bytes make sense only to
            // DecompressVoice in this stub.
            using (var deflate = new DeflateStream(output, CompressionLevel.Fastest)) deflate.Write(mic, micPosition, count);
            micPosition += count;
            return output.ToArray();
        }

        public static int DecompressVoice(byte[] from, Stream output)
        {
            long start = output.Position;
            using (var inflate = new DeflateStream(new MemoryStream(from), CompressionMode.Decompress)) inflate.CopyTo(output);
            return (int)(output.Position - start);
        }
    }

    public static class SteamNetworking
    {
        private static long sequence = DateTime.UtcNow.Ticks;

        private static string Inbox(SteamId user, int channel) { return Store.Dir("p2p", user.ToString(), channel.ToString()); }

        /// <summary>Drops the packet when the user is not signed in; packets are read in the order each sender sent them.</summary>
        public static bool SendP2PPacket(SteamId steamid, byte[] data, int length = -1, int nChannel = 0, P2PSend sendType = P2PSend.Reliable)
        {
            if (Store.Get<Store.User>("users", steamid)?.Online != true) return false;
            // sendType is ignored: every packet is kept and read in order, even one sent as
            // Unreliable.
            Store.Put(Inbox(steamid, nChannel), $"{Interlocked.Increment(ref sequence):D20}-{SteamClient.SteamId}", length < 0 ? data : data[..length]);
            return true;
        }

        private static string Next(int channel)
        {
            return Directory.GetFiles(Inbox(SteamClient.SteamId, channel)).OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
        }

        public static bool IsP2PPacketAvailable(int channel = 0) { return Next(channel) != null; }

        public static P2Packet? ReadP2PPacket(int channel = 0)
        {
            string file = Next(channel);
            if (file == null) return null;
            var packet = new P2Packet { SteamId = ulong.Parse(Path.GetFileName(file).Split('-')[1]), Data = File.ReadAllBytes(file) };
            File.Delete(file);
            return packet;
        }
    }
}

namespace Steamworks.Data
{
    public struct Image { public uint Width, Height; public byte[] Data; }
    public struct P2Packet { public SteamId SteamId; public byte[] Data; }

    public struct Lobby
    {
        public SteamId Id { get; }
        public Lobby(SteamId id) { Id = id; }
        private Store.LobbyRecord Record => Store.Get<Store.LobbyRecord>("lobbies", Id);
        public Friend Owner => new Friend(Record?.Owner ?? 0);
        public string GetData(string key) { return Record?.Data.GetValueOrDefault(key) ?? ""; }
        /// <summary>
        /// Any process may set data in this stub; Steam lets only the lobby's owner set lobby data.
        /// </summary>
        public bool SetData(string key, string value) { return Store.Edit<Store.LobbyRecord>("lobbies", Id, r => { if (r != null) r.Data[key] = value; return r; }) != null; }
        public bool SetPublic() { return Store.Edit<Store.LobbyRecord>("lobbies", Id, r => { if (r != null) r.Public = true; return r; }) != null; }

        public Task<RoomEnter> Join()
        {
            SteamId me = SteamClient.SteamId;
            var result = RoomEnter.Success;
            Store.Edit<Store.LobbyRecord>("lobbies", Id, r =>
            {
                if (r == null) result = RoomEnter.DoesntExist;
                else if (r.Members.Count >= r.Max && !r.Members.Contains(me)) result = RoomEnter.Full;
                else if (!r.Members.Contains(me)) r.Members.Add(me);
                return r;
            });
            if (result == RoomEnter.Success) SteamMatchmaking.Entered(this);
            return Task.FromResult(result);
        }

        /// <summary>A lobby left empty is gone; one left by its owner passes to the next member.</summary>
        public void Leave()
        {
            SteamId me = SteamClient.SteamId;
            Store.Edit<Store.LobbyRecord>("lobbies", Id, r =>
            {
                r?.Members.Remove(me);
                if (r == null || r.Members.Count == 0) return null;
                if (r.Owner == me) r.Owner = r.Members[0];
                return r;
            });
            Store.EditUser(u => u.Lobby = 0);
        }
    }
}
