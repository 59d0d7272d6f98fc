/*
 * Stand-in for Unity Netcode for GameObjects on one machine. The host's part starts the
 * NetworkManager as host (client id 0) or as a client with its own id and lists the connected
 * clients. Named messages: a send addressed to this machine reaches its own handler; one addressed
 * to another machine goes to the outbox that the host's part reads; the host's part hands in a
 * message from another machine with Deliver. FastBufferWriter and FastBufferReader use a real
 * little-endian layout. NetworkVariable holds a value; NetworkBehaviour carries ownership and an id.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        Unreliable = 0,
        UnreliableSequenced = 1,
        Reliable = 2,
        ReliableSequenced = 3,
        ReliableFragmentedSequenced = 4,
    }

    /// <summary>Bytes and a cursor, shared by the copies of a buffer struct (as Netcode's handle is).</summary>
    internal sealed class ByteCursor
    {
        public byte[] Data;
        public int Position;
    }

    public struct FastBufferWriter : IDisposable
    {
        private readonly ByteCursor _state;

        public FastBufferWriter(int size, Allocator allocator)
        {
            _state = new ByteCursor { Data = new byte[size] };
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            int size = Marshal.SizeOf<T>();
            if (_state.Position + size > _state.Data.Length) throw new OverflowException("Writing past the end of the buffer.");
            T copy = value;
            Span<byte> target = _state.Data.AsSpan(_state.Position, size);
            MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref copy, 1)).CopyTo(target);
            if (!BitConverter.IsLittleEndian) target.Reverse();
            _state.Position += size;
        }

        public byte[] ToArray() => _state.Data.AsSpan(0, _state.Position).ToArray();

        public void Dispose()
        {
        }
    }

    public struct FastBufferReader : IDisposable
    {
        private readonly ByteCursor _state;

        public FastBufferReader(byte[] buffer, Allocator allocator)
        {
            _state = new ByteCursor { Data = buffer };
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int size = Marshal.SizeOf<T>();
            if (_state.Position + size > _state.Data.Length) throw new OverflowException("Reading past the end of the buffer.");
            byte[] bytes = _state.Data.AsSpan(_state.Position, size).ToArray();
            if (!BitConverter.IsLittleEndian) Array.Reverse(bytes);
            value = MemoryMarshal.Read<T>(bytes);
            _state.Position += size;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>A named message that left this machine for another one.</summary>
    public sealed class OutgoingMessage
    {
        public string Name;
        public ulong Target;
        public byte[] Bytes;
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        private readonly NetworkManager _manager;

        internal CustomMessagingManager(NetworkManager manager)
        {
            _manager = manager;
        }

        /// <summary>Messages sent to other machines, oldest first.</summary>
        public List<OutgoingMessage> Outbox { get; } = new List<OutgoingMessage>();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            byte[] bytes = messageStream.ToArray();
            if (clientId == _manager.LocalClientId) Deliver(messageName, _manager.LocalClientId, bytes);
            else Outbox.Add(new OutgoingMessage { Name = messageName, Target = clientId, Bytes = bytes });
        }

        /// <summary>A message arriving from another machine (or this one) reaches its handler.</summary>
        public void Deliver(string messageName, ulong sender, byte[] bytes)
        {
            if (_handlers.TryGetValue(messageName, out HandleNamedMessageDelegate handler))
                handler(sender, new FastBufferReader(bytes, Allocator.Temp));
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        private readonly List<ulong> _clients = new List<ulong>();

        public static NetworkManager Singleton { get; private set; }

        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => _clients;
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        private void Awake()
        {
            Singleton = this;
        }

        public bool StartHost()
        {
            Begin(true, ServerClientId);
            return true;
        }

        /// <summary>Joins as a client; the host's part says which id the host gave it.</summary>
        public bool StartClient(ulong localClientId)
        {
            Begin(false, localClientId);
            return true;
        }

        private void Begin(bool server, ulong id)
        {
            IsServer = server;
            LocalClientId = id;
            _clients.Clear();
            _clients.Add(ServerClientId);
            if (id != ServerClientId) _clients.Add(id);
            CustomMessagingManager = new CustomMessagingManager(this);
            IsListening = true;
        }

        /// <summary>Another machine joins the session.</summary>
        public void ConnectClient(ulong clientId)
        {
            if (!_clients.Contains(clientId)) _clients.Add(clientId);
        }

        public void Shutdown()
        {
            IsListening = false;
            IsServer = false;
            _clients.Clear();
        }
    }

    public class NetworkVariable<T>
    {
        public NetworkVariable(T value = default)
        {
            Value = value;
        }

        public T Value { get; set; }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>Set by the host's part: whether this machine owns the object.</summary>
        public bool IsOwner { get; set; }
        public ulong NetworkObjectId { get; set; }

        public virtual void OnNetworkSpawn()
        {
        }
    }
}
