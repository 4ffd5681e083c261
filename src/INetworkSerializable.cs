/// <summary>
/// Types that write their state into a SaveDictionary, given netId, and restore it from one.
/// </summary>
public interface INetworkSerializable
{
    SaveDictionary ToNetPropDict(int netId);

    void FromNetPropDict(SaveDictionary props);

}
