// Stand-in for Steamworks.NET (see README): the id and handle types src/ passes around.
using System;

namespace Steamworks
{
    /// <summary>
    /// Unlike Steamworks.NET, whose id structs also implement IComparable, these stub structs give
    /// only equality and hashing, so they have no default ordering for sorting.
    /// </summary>
    public struct AppId_t : IEquatable<AppId_t>
    {
        public uint m_AppId;

        public AppId_t(uint value)
        {
            m_AppId = value;
        }

        public bool Equals(AppId_t other)
        {
            return m_AppId == other.m_AppId;
        }

        public override bool Equals(object obj)
        {
            return obj is AppId_t && Equals((AppId_t)obj);
        }

        public override int GetHashCode()
        {
            return m_AppId.GetHashCode();
        }

        public override string ToString()
        {
            return m_AppId.ToString();
        }

        public static bool operator ==(AppId_t a, AppId_t b)
        {
            return a.m_AppId == b.m_AppId;
        }

        public static bool operator !=(AppId_t a, AppId_t b)
        {
            return a.m_AppId != b.m_AppId;
        }

        public static explicit operator AppId_t(uint value)
        {
            return new AppId_t(value);
        }

        public static explicit operator uint(AppId_t id)
        {
            return id.m_AppId;
        }
    }

    public struct AccountID_t : IEquatable<AccountID_t>
    {
        public uint m_AccountID;

        public AccountID_t(uint value)
        {
            m_AccountID = value;
        }

        public bool Equals(AccountID_t other)
        {
            return m_AccountID == other.m_AccountID;
        }

        public override bool Equals(object obj)
        {
            return obj is AccountID_t && Equals((AccountID_t)obj);
        }

        public override int GetHashCode()
        {
            return m_AccountID.GetHashCode();
        }

        public override string ToString()
        {
            return m_AccountID.ToString();
        }

        public static bool operator ==(AccountID_t a, AccountID_t b)
        {
            return a.m_AccountID == b.m_AccountID;
        }

        public static bool operator !=(AccountID_t a, AccountID_t b)
        {
            return a.m_AccountID != b.m_AccountID;
        }

        public static explicit operator AccountID_t(uint value)
        {
            return new AccountID_t(value);
        }

        public static explicit operator uint(AccountID_t id)
        {
            return id.m_AccountID;
        }
    }

    /// <summary>
    /// This stub builds a CSteamID only from a raw ulong and gives only GetAccountID;
    /// Steamworks.NET also builds one from account, universe and type and checks it with IsValid.
    /// </summary>
    public struct CSteamID : IEquatable<CSteamID>
    {
        // Placeholder id held before a real one is known (a game-server id with no account).
        public static readonly CSteamID NotInitYetGS = new CSteamID(0x0104000000000000UL);

        public ulong m_SteamID;

        public CSteamID(ulong value)
        {
            m_SteamID = value;
        }

        // The low 32 bits are the account number.
        public AccountID_t GetAccountID()
        {
            return new AccountID_t((uint)(m_SteamID & 0xFFFFFFFFUL));
        }

        public bool Equals(CSteamID other)
        {
            return m_SteamID == other.m_SteamID;
        }

        public override bool Equals(object obj)
        {
            return obj is CSteamID && Equals((CSteamID)obj);
        }

        public override int GetHashCode()
        {
            return m_SteamID.GetHashCode();
        }

        public override string ToString()
        {
            return m_SteamID.ToString();
        }

        public static bool operator ==(CSteamID a, CSteamID b)
        {
            return a.m_SteamID == b.m_SteamID;
        }

        public static bool operator !=(CSteamID a, CSteamID b)
        {
            return a.m_SteamID != b.m_SteamID;
        }

        public static explicit operator CSteamID(ulong value)
        {
            return new CSteamID(value);
        }

        public static explicit operator ulong(CSteamID id)
        {
            return id.m_SteamID;
        }
    }

    public struct PublishedFileId_t : IEquatable<PublishedFileId_t>
    {
        public ulong m_PublishedFileId;

        public PublishedFileId_t(ulong value)
        {
            m_PublishedFileId = value;
        }

        public bool Equals(PublishedFileId_t other)
        {
            return m_PublishedFileId == other.m_PublishedFileId;
        }

        public override bool Equals(object obj)
        {
            return obj is PublishedFileId_t && Equals((PublishedFileId_t)obj);
        }

        public override int GetHashCode()
        {
            return m_PublishedFileId.GetHashCode();
        }

        // src/ puts the id into the item's web address.
        public override string ToString()
        {
            return m_PublishedFileId.ToString();
        }

        public static bool operator ==(PublishedFileId_t a, PublishedFileId_t b)
        {
            return a.m_PublishedFileId == b.m_PublishedFileId;
        }

        public static bool operator !=(PublishedFileId_t a, PublishedFileId_t b)
        {
            return a.m_PublishedFileId != b.m_PublishedFileId;
        }

        public static explicit operator PublishedFileId_t(ulong value)
        {
            return new PublishedFileId_t(value);
        }

        public static explicit operator ulong(PublishedFileId_t id)
        {
            return id.m_PublishedFileId;
        }
    }

    /// <summary>
    /// Unlike Steamworks.NET, this stub gives this and the two UGC handle types no explicit casts
    /// to or from ulong, so code builds them with the constructor and reads the field.
    /// </summary>
    public struct SteamAPICall_t : IEquatable<SteamAPICall_t>
    {
        public static readonly SteamAPICall_t Invalid = new SteamAPICall_t(0);

        public ulong m_SteamAPICall;

        public SteamAPICall_t(ulong value)
        {
            m_SteamAPICall = value;
        }

        public bool Equals(SteamAPICall_t other)
        {
            return m_SteamAPICall == other.m_SteamAPICall;
        }

        public override bool Equals(object obj)
        {
            return obj is SteamAPICall_t && Equals((SteamAPICall_t)obj);
        }

        public override int GetHashCode()
        {
            return m_SteamAPICall.GetHashCode();
        }

        public override string ToString()
        {
            return m_SteamAPICall.ToString();
        }

        public static bool operator ==(SteamAPICall_t a, SteamAPICall_t b)
        {
            return a.m_SteamAPICall == b.m_SteamAPICall;
        }

        public static bool operator !=(SteamAPICall_t a, SteamAPICall_t b)
        {
            return a.m_SteamAPICall != b.m_SteamAPICall;
        }
    }

    public struct UGCUpdateHandle_t : IEquatable<UGCUpdateHandle_t>
    {
        /// <summary>
        /// Invalid is 0 in this stub, whereas Steamworks.NET uses the all-ones value
        /// 0xFFFFFFFFFFFFFFFF, so a handle of 0 reads as invalid here only.
        /// </summary>
        public static readonly UGCUpdateHandle_t Invalid = new UGCUpdateHandle_t(0);

        public ulong m_UGCUpdateHandle;

        public UGCUpdateHandle_t(ulong value)
        {
            m_UGCUpdateHandle = value;
        }

        public bool Equals(UGCUpdateHandle_t other)
        {
            return m_UGCUpdateHandle == other.m_UGCUpdateHandle;
        }

        public override bool Equals(object obj)
        {
            return obj is UGCUpdateHandle_t && Equals((UGCUpdateHandle_t)obj);
        }

        public override int GetHashCode()
        {
            return m_UGCUpdateHandle.GetHashCode();
        }

        public override string ToString()
        {
            return m_UGCUpdateHandle.ToString();
        }

        public static bool operator ==(UGCUpdateHandle_t a, UGCUpdateHandle_t b)
        {
            return a.m_UGCUpdateHandle == b.m_UGCUpdateHandle;
        }

        public static bool operator !=(UGCUpdateHandle_t a, UGCUpdateHandle_t b)
        {
            return a.m_UGCUpdateHandle != b.m_UGCUpdateHandle;
        }
    }

    public struct UGCQueryHandle_t : IEquatable<UGCQueryHandle_t>
    {
        /// <summary>
        /// As with the update handle, Invalid is 0 here but all ones in Steamworks.NET.
        /// </summary>
        public static readonly UGCQueryHandle_t Invalid = new UGCQueryHandle_t(0);

        public ulong m_UGCQueryHandle;

        public UGCQueryHandle_t(ulong value)
        {
            m_UGCQueryHandle = value;
        }

        public bool Equals(UGCQueryHandle_t other)
        {
            return m_UGCQueryHandle == other.m_UGCQueryHandle;
        }

        public override bool Equals(object obj)
        {
            return obj is UGCQueryHandle_t && Equals((UGCQueryHandle_t)obj);
        }

        public override int GetHashCode()
        {
            return m_UGCQueryHandle.GetHashCode();
        }

        public override string ToString()
        {
            return m_UGCQueryHandle.ToString();
        }

        public static bool operator ==(UGCQueryHandle_t a, UGCQueryHandle_t b)
        {
            return a.m_UGCQueryHandle == b.m_UGCQueryHandle;
        }

        public static bool operator !=(UGCQueryHandle_t a, UGCQueryHandle_t b)
        {
            return a.m_UGCQueryHandle != b.m_UGCQueryHandle;
        }
    }
}
