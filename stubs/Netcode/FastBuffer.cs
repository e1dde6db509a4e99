// Part of a stand-in for Netcode for GameObjects, written for IxraTia from what its code calls. It is not Netcode.
// The message buffers: a writer that grows up to its maximum, and a reader over a received message.
using System;
using System.Text;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>Builds one message. Copies of the struct share the same bytes, as the game passes it by value.</summary>
    public struct FastBufferWriter : IDisposable
    {
        private Bytes bytes;

        /// <summary>A writer that starts with room for size bytes and may grow to maxSize.</summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            bytes = new Bytes { Data = new byte[Math.Max(size, 1)], Max = Math.Max(maxSize, size) };
        }

        /// <summary>How many bytes have been written.</summary>
        internal int Length => bytes?.Length ?? 0;

        /// <summary>Writes a byte.</summary>
        public void WriteValueSafe(byte value) => Put(new[] { value });

        /// <summary>Writes a bool as one byte.</summary>
        public void WriteValueSafe(bool value) => Put(new[] { value ? (byte)1 : (byte)0 });

        /// <summary>Writes an int.</summary>
        public void WriteValueSafe(int value) => Put(BitConverter.GetBytes(value));

        /// <summary>Writes a float.</summary>
        public void WriteValueSafe(float value) => Put(BitConverter.GetBytes(value));

        /// <summary>Writes a double.</summary>
        public void WriteValueSafe(double value) => Put(BitConverter.GetBytes(value));

        /// <summary>Writes a vector as three floats.</summary>
        public void WriteValueSafe(Vector3 value)
        {
            WriteValueSafe(value.x);
            WriteValueSafe(value.y);
            WriteValueSafe(value.z);
        }

        /// <summary>Writes a rotation as four floats.</summary>
        public void WriteValueSafe(Quaternion value)
        {
            WriteValueSafe(value.x);
            WriteValueSafe(value.y);
            WriteValueSafe(value.z);
            WriteValueSafe(value.w);
        }

        /// <summary>Writes a byte array with its length in front.</summary>
        public void WriteValueSafe(byte[] value)
        {
            WriteValueSafe(value.Length);
            Put(value);
        }

        /// <summary>Writes a string with its length in front, as one byte per character or as UTF-16.</summary>
        public void WriteValueSafe(string value, bool oneByteChars = false)
        {
            WriteValueSafe(value.Length);
            if (oneByteChars)
            {
                var chars = new byte[value.Length];
                for (int i = 0; i < value.Length; i++) chars[i] = (byte)value[i];
                Put(chars);
            }
            else
            {
                Put(Encoding.Unicode.GetBytes(value));
            }
        }

        /// <summary>The bytes written so far.</summary>
        internal byte[] ToArray()
        {
            var copy = new byte[Length];
            if (bytes != null) Array.Copy(bytes.Data, copy, copy.Length);
            return copy;
        }

        /// <summary>Lets the bytes go.</summary>
        public void Dispose()
        {
            if (bytes != null) bytes.Data = Array.Empty<byte>();
        }

        private void Put(byte[] value)
        {
            int end = bytes.Length + value.Length;
            if (end > bytes.Max)
                throw new OverflowException("Writing past the end of the buffer (maximum " + bytes.Max + " bytes)");
            if (end > bytes.Data.Length)
                Array.Resize(ref bytes.Data, Math.Min(bytes.Max, Math.Max(end, bytes.Data.Length * 2)));
            Array.Copy(value, 0, bytes.Data, bytes.Length, value.Length);
            bytes.Length = end;
        }

        private sealed class Bytes
        {
            public byte[] Data;
            public int Length;
            public int Max;
        }
    }

    /// <summary>Reads one received message. Copies of the struct share the read position.</summary>
    public struct FastBufferReader : IDisposable
    {
        private Cursor cursor;

        /// <summary>A reader over the given bytes.</summary>
        internal FastBufferReader(byte[] data, Allocator allocator)
        {
            cursor = new Cursor { Data = data };
        }

        /// <summary>Reads a byte.</summary>
        public void ReadValueSafe(out byte value) => value = Take(1)[0];

        /// <summary>Reads a bool.</summary>
        public void ReadValueSafe(out bool value) => value = Take(1)[0] != 0;

        /// <summary>Reads an int.</summary>
        public void ReadValueSafe(out int value) => value = BitConverter.ToInt32(Take(4), 0);

        /// <summary>Reads a float.</summary>
        public void ReadValueSafe(out float value) => value = BitConverter.ToSingle(Take(4), 0);

        /// <summary>Reads a double.</summary>
        public void ReadValueSafe(out double value) => value = BitConverter.ToDouble(Take(8), 0);

        /// <summary>Reads a vector written as three floats.</summary>
        public void ReadValueSafe(out Vector3 value)
        {
            ReadValueSafe(out float x);
            ReadValueSafe(out float y);
            ReadValueSafe(out float z);
            value = new Vector3(x, y, z);
        }

        /// <summary>Reads a rotation written as four floats.</summary>
        public void ReadValueSafe(out Quaternion value)
        {
            ReadValueSafe(out float x);
            ReadValueSafe(out float y);
            ReadValueSafe(out float z);
            ReadValueSafe(out float w);
            value = new Quaternion(x, y, z, w);
        }

        /// <summary>Reads a byte array written with its length in front.</summary>
        public void ReadValueSafe(out byte[] value)
        {
            ReadValueSafe(out int length);
            value = Take(length);
        }

        /// <summary>Reads a string written with its length in front.</summary>
        public void ReadValueSafe(out string value, bool oneByteChars = false)
        {
            ReadValueSafe(out int length);
            if (oneByteChars)
            {
                var chars = new char[length];
                byte[] data = Take(length);
                for (int i = 0; i < length; i++) chars[i] = (char)data[i];
                value = new string(chars);
            }
            else
            {
                value = Encoding.Unicode.GetString(Take(length * 2));
            }
        }

        /// <summary>Nothing to let go: the bytes are managed memory.</summary>
        public void Dispose()
        {
        }

        private byte[] Take(int count)
        {
            // A length read from a broken message may be negative or far too big.
            if (count < 0 || cursor.Position + count > cursor.Data.Length)
                throw new OverflowException("Reading past the end of the buffer");
            var part = new byte[count];
            Array.Copy(cursor.Data, cursor.Position, part, 0, count);
            cursor.Position += count;
            return part;
        }

        private sealed class Cursor
        {
            public byte[] Data;
            public int Position;
        }
    }

    /// <summary>How a message is to be delivered. Over TCP every delivery is reliable and in order.</summary>
    public enum NetworkDelivery
    {
        Unreliable,
        ReliableSequenced,
        ReliableFragmentedSequenced
    }
}
