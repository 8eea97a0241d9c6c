// Stand-in for Unity Friends (Unity.Services.Friends): an in-memory relationship service between
// the signed-in profiles of this process: friend requests, friends, blocks, and messages delivered
// to the receiving profile's MessageReceived.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Friends.Exceptions;
using Unity.Services.Friends.Models;
using Unity.Services.Friends.Notifications;

namespace Unity.Services.Friends.Models
{
    public class Profile { public string Name; }
    public class Member { public string Id; public Profile Profile; }
    public enum RelationshipType { Friend, FriendRequest, Block }
    public class Relationship { public RelationshipType Type; public Member Member; }
}

namespace Unity.Services.Friends.Notifications
{
    public interface IMessageReceivedEvent
    {
        T GetMessageAs<T>();
    }
}

namespace Unity.Services.Friends.Exceptions
{
    public class RelationshipsServiceException : Exception
    {
        public RelationshipsServiceException(string message) : base(message) { }
    }
}

namespace Unity.Services.Friends
{
    public class FriendsService
    {
        static readonly Dictionary<string, FriendsService> services = new();
        static readonly HashSet<(string from, string to)> requests = new(), friends = new(), blocks = new();

        static FriendsService() => UnityEngine.Host.Resetting += () => { services.Clear(); requests.Clear(); friends.Clear(); blocks.Clear(); };

        public static FriendsService Instance
        {
            get
            {
                var id = AuthenticationService.Instance.PlayerId ?? throw new RelationshipsServiceException("Not signed in");
                if (!services.TryGetValue(id, out var s)) services[id] = s = new FriendsService { me = id };
                return s;
            }
        }

        string me;
        public event Action<IMessageReceivedEvent> MessageReceived;

        /// <summary>
        /// Initializing does nothing here and is not needed before other calls. Unity Friends must
        /// be initialized before its lists and methods are used.
        /// </summary>
        public Task InitializeAsync() => Task.CompletedTask;

        IReadOnlyList<Relationship> List(IEnumerable<string> ids, RelationshipType type) =>
            ids.Select(id => new Relationship { Type = type, Member = Member(id) }).ToList();

        static Member Member(string id) => new() { Id = id, Profile = new Profile { Name = AuthenticationService.names.GetValueOrDefault(id) } };

        public IReadOnlyList<Relationship> Friends => List(friends.Where(f => f.from == me).Select(f => f.to), RelationshipType.Friend);
        public IReadOnlyList<Relationship> IncomingFriendRequests => List(requests.Where(r => r.to == me).Select(r => r.from), RelationshipType.FriendRequest);
        public IReadOnlyList<Relationship> Blocks => List(blocks.Where(b => b.from == me).Select(b => b.to), RelationshipType.Block);

        void Known(string id)
        {
            if (id == me || !AuthenticationService.names.ContainsKey(id)) throw new RelationshipsServiceException($"Player '{id}' not found");
        }

        /// Sends a request, or accepts the one that player sent before.
        public Task<Relationship> AddFriendAsync(string memberId)
        {
            Known(memberId);
            if (blocks.Contains((memberId, me))) throw new RelationshipsServiceException("Blocked by that player");
            if (requests.Remove((memberId, me)))
            {
                friends.Add((me, memberId));
                friends.Add((memberId, me));
                return Task.FromResult(new Relationship { Type = RelationshipType.Friend, Member = Member(memberId) });
            }
            requests.Add((me, memberId));
            return Task.FromResult(new Relationship { Type = RelationshipType.FriendRequest, Member = Member(memberId) });
        }

        static Task Remove(HashSet<(string, string)> set, (string, string) pair) =>
            set.Remove(pair) ? Task.CompletedTask : throw new RelationshipsServiceException("Relationship not found");

        public Task DeleteFriendAsync(string memberId)
        {
            friends.Remove((memberId, me));
            return Remove(friends, (me, memberId));
        }

        public Task DeleteIncomingFriendRequestAsync(string memberId) => Remove(requests, (memberId, me));

        public Task<Relationship> AddBlockAsync(string memberId)
        {
            Known(memberId);
            blocks.Add((me, memberId));
            friends.Remove((me, memberId));
            friends.Remove((memberId, me));
            requests.Remove((me, memberId));
            return Task.FromResult(new Relationship { Type = RelationshipType.Block, Member = Member(memberId) });
        }

        public Task DeleteBlockAsync(string memberId) => Remove(blocks, (me, memberId));

        public Task MessageAsync<T>(string memberId, T message)
        {
            if (!friends.Contains((me, memberId))) throw new RelationshipsServiceException("Messages go to friends only");
            // The receiver's MessageReceived runs synchronously inside this call, and only if that
            // profile has already fetched Instance; otherwise the message is dropped. Unity
            // Friends delivers messages through its notification connection instead.
            if (services.TryGetValue(memberId, out var to))
                to.MessageReceived?.Invoke(new Message { json = JsonSerializer.Serialize(message, Options) });
            return Task.CompletedTask;
        }

        static readonly JsonSerializerOptions Options = new() { IncludeFields = true };

        class Message : IMessageReceivedEvent
        {
            internal string json;
            public T GetMessageAs<T>() => JsonSerializer.Deserialize<T>(json, Options);
        }
    }
}
