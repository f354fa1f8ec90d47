// Stand-in for UnityEngine.EntityId (Unity engine, not available here): an object's identity as a value, 0 for none.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Holds an object's identity as a ulong, with zero meaning none. An int instance id is stored
    /// through uint, so a negative id round-trips through instanceId: -1 becomes 4294967295 and
    /// reads back as -1.
    /// </summary>
    public struct EntityId : IEquatable<EntityId>
    {
        readonly ulong value;

        EntityId(ulong value)
        {
            this.value = value;
        }

        public static EntityId None
        {
            get { return default(EntityId); }
        }

        public bool IsValid()
        {
            return value != 0;
        }

        public static ulong ToULong(EntityId id)
        {
            return id.value;
        }

        public static EntityId FromULong(ulong value)
        {
            return new EntityId(value);
        }

        internal static EntityId Of(int instanceId)
        {
            return new EntityId((uint)instanceId);
        }

        internal int instanceId
        {
            get { return (int)(uint)value; }
        }

        public bool Equals(EntityId other)
        {
            return value == other.value;
        }

        public override bool Equals(object obj)
        {
            return obj is EntityId other && other.value == value;
        }

        public override int GetHashCode()
        {
            return value.GetHashCode();
        }

        public static bool operator ==(EntityId a, EntityId b)
        {
            return a.value == b.value;
        }

        public static bool operator !=(EntityId a, EntityId b)
        {
            return a.value != b.value;
        }

        public override string ToString()
        {
            return value.ToString();
        }
    }
}
