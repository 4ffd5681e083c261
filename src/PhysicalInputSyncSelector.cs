/*
 * Spreads one stepped selector value across several outputs. Start gives the input one step per
 * output and watches it, and each SyncView sets the nearest output and its two neighbours from the
 * curve by their distance, zeroing the rest.
 */
using UnityEngine;

public class PhysicalInputSyncSelector : PhysicalInput
{
	public PhysicalInputSync input;

	public AnimationCurve curve;

	public PhysicalInputSync[] outputs;

	private void Start()
	{
		input.value.UpdateStepCount(outputs.Length);
		Watch(input.value);
	}

	public override void Init(Hand hand)
    { }

    public override void Simulate(Hand hand = null)
    { }

    public override void End(Hand hand)
    { }

    public override void SyncView(bool finalized = false)
	{
        base.SyncView(finalized);
        // With 3 outputs and value 0.6, position is 1.2 and nearest is 1, so the outputs get
        // curve(-0.2), curve(0.8) and curve(0.2).
        float position = value * (outputs.Length - 1);
		int nearest = Mathf.RoundToInt(position);
		for (int i = 0; i < outputs.Length; i++)
		{
			if (i == nearest - 1)
			{
				outputs[i].value.Set(curve.Evaluate(1f - Mathf.Abs(nearest - 1 - position)));
			}
			else if (i == nearest)
			{
				outputs[i].value.Set(curve.Evaluate(1f - Mathf.Abs(nearest - position)));
			}
			else if (i == nearest + 1)
			{
				outputs[i].value.Set(curve.Evaluate(1f - Mathf.Abs(nearest + 1 - position)));
			}
			else
			{
				outputs[i].value.Set(0f);
			}
		}
	}
}
