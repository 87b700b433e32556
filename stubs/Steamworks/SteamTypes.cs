// Stands in for Steamworks.NET's handle structs (AppId_t, SteamAPICall_t, UGCFileWriteStreamHandle_t).
using System;

namespace Steamworks
{
    /// <summary>A Steam application id.</summary>
    public struct AppId_t : IEquatable<AppId_t>
    {
        /// <summary>
        /// Unlike Steamworks.NET, whose handle structs also implement IComparable and CompareTo,
        /// these stub structs give only equality, hashing and the explicit casts.
        /// </summary>
        public static readonly AppId_t Invalid = new AppId_t(0x0);

        public uint m_AppId;

        public AppId_t(uint value)
        {
            m_AppId = value;
        }

        public override string ToString() { return m_AppId.ToString(); }
        public override bool Equals(object other) { return other is AppId_t && this == (AppId_t)other; }
        public override int GetHashCode() { return m_AppId.GetHashCode(); }
        public bool Equals(AppId_t other) { return m_AppId == other.m_AppId; }
        public static bool operator ==(AppId_t x, AppId_t y) { return x.m_AppId == y.m_AppId; }
        public static bool operator !=(AppId_t x, AppId_t y) { return !(x == y); }
        public static explicit operator AppId_t(uint value) { return new AppId_t(value); }
        public static explicit operator uint(AppId_t that) { return that.m_AppId; }
    }

    /// <summary>The handle of an asynchronous Steam call.</summary>
    public struct SteamAPICall_t : IEquatable<SteamAPICall_t>
    {
        public static readonly SteamAPICall_t Invalid = new SteamAPICall_t(0x0UL);

        public ulong m_SteamAPICall;

        public SteamAPICall_t(ulong value)
        {
            m_SteamAPICall = value;
        }

        public override string ToString() { return m_SteamAPICall.ToString(); }
        public override bool Equals(object other) { return other is SteamAPICall_t && this == (SteamAPICall_t)other; }
        public override int GetHashCode() { return m_SteamAPICall.GetHashCode(); }
        public bool Equals(SteamAPICall_t other) { return m_SteamAPICall == other.m_SteamAPICall; }
        public static bool operator ==(SteamAPICall_t x, SteamAPICall_t y) { return x.m_SteamAPICall == y.m_SteamAPICall; }
        public static bool operator !=(SteamAPICall_t x, SteamAPICall_t y) { return !(x == y); }
        public static explicit operator SteamAPICall_t(ulong value) { return new SteamAPICall_t(value); }
        public static explicit operator ulong(SteamAPICall_t that) { return that.m_SteamAPICall; }
    }

    /// <summary>The handle of a Steam Cloud write stream.</summary>
    public struct UGCFileWriteStreamHandle_t : IEquatable<UGCFileWriteStreamHandle_t>
    {
        public static readonly UGCFileWriteStreamHandle_t Invalid = new UGCFileWriteStreamHandle_t(0xffffffffffffffffUL);

        public ulong m_UGCFileWriteStreamHandle;

        public UGCFileWriteStreamHandle_t(ulong value)
        {
            m_UGCFileWriteStreamHandle = value;
        }

        public override string ToString() { return m_UGCFileWriteStreamHandle.ToString(); }
        public override bool Equals(object other) { return other is UGCFileWriteStreamHandle_t && this == (UGCFileWriteStreamHandle_t)other; }
        public override int GetHashCode() { return m_UGCFileWriteStreamHandle.GetHashCode(); }
        public bool Equals(UGCFileWriteStreamHandle_t other) { return m_UGCFileWriteStreamHandle == other.m_UGCFileWriteStreamHandle; }
        public static bool operator ==(UGCFileWriteStreamHandle_t x, UGCFileWriteStreamHandle_t y) { return x.m_UGCFileWriteStreamHandle == y.m_UGCFileWriteStreamHandle; }
        public static bool operator !=(UGCFileWriteStreamHandle_t x, UGCFileWriteStreamHandle_t y) { return !(x == y); }
        public static explicit operator UGCFileWriteStreamHandle_t(ulong value) { return new UGCFileWriteStreamHandle_t(value); }
        public static explicit operator ulong(UGCFileWriteStreamHandle_t that) { return that.m_UGCFileWriteStreamHandle; }
    }
}
