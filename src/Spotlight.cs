/// <summary>
/// Adds the brightness under key "b" to the base save and network dictionaries, and reads it back
/// from that key after the base data.
/// </summary>
public class Spotlight : WorldSpawnable 
{
	public PhysicalInputSync brightness;

	public override SaveDictionary ToPropDict()
	{
		SaveDictionary dict = base.ToPropDict();

		dict.Add("b", brightness.value.value);

		return dict;
	}

	public override void FromPropDict(SaveDictionary props)
	{
		base.FromPropDict(props);

		brightness.value.Set(props.Get<float>("b"));
	}

	public override SaveDictionary ToNetPropDict(int netId)
	{
		SaveDictionary dict = base.ToNetPropDict(netId);

		dict.Add("b", brightness.value.value);

		return dict;
	}

	public override void FromNetPropDict(SaveDictionary props)
	{
		base.FromNetPropDict(props);

		brightness.value.Set(props.Get<float>("b"));
	}
}
