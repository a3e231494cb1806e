// Stand-in for a dedicated game server's anti-cheat endpoint: answers each message the client sends with one reply
// computed from its bytes (a 4-byte little-endian length, then the bytes reversed).
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace GameServer
{
    public class AntiCheatGameServer
    {
        private readonly Queue<byte[]> _replies = new Queue<byte[]>();

        public int ReceivedCount { get; private set; }

        public void Receive(byte[] data, int length)
        {
            if (data == null || length < 0 || length > data.Length)
            {
                throw new ArgumentException("length outside the data", nameof(length));
            }
            byte[] reply = new byte[4 + length];
            BinaryPrimitives.WriteInt32LittleEndian(reply, length);
            for (int i = 0; i < length; i++)
            {
                reply[4 + i] = data[length - 1 - i];
            }
            ReceivedCount++;
            _replies.Enqueue(reply);
        }

        public bool TryTakeReply(out byte[] reply) => _replies.TryDequeue(out reply);
    }
}
