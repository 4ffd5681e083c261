// Stand-in for Steamworks.NET (see README): the enums src/ names.
namespace Steamworks
{
    /// <summary>
    /// Only four of Steamworks.NET's result codes, at their real values.
    /// </summary>
    public enum EResult
    {
        k_EResultOK = 1,
        k_EResultFail = 2,
        k_EResultInvalidParam = 8,
        k_EResultFileNotFound = 9
    }

    public enum EWorkshopFileType
    {
        k_EWorkshopFileTypeFirst = 0,
        k_EWorkshopFileTypeCommunity = 0
    }

    public enum EUserUGCList
    {
        k_EUserUGCList_Published = 0
    }

    public enum EUGCMatchingUGCType
    {
        k_EUGCMatchingUGCType_Items = 0
    }

    public enum EUserUGCListSortOrder
    {
        k_EUserUGCListSortOrder_CreationOrderAsc = 1
    }

    public enum EP2PSend
    {
        k_EP2PSendUnreliable = 0,
        k_EP2PSendReliable = 2
    }
}
