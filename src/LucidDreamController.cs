/*
 * Reads a handheld controller through a native library. Awake passes a 20-byte buffer to
 * InitController, and every LateUpdate unpacks that buffer into button flags, a timestamp, a
 * sequence number, and orientation, acceleration, gyro and touch values. The unpacked orientation
 * sets this transform's rotation. A toggler object is shown or hidden depending on whether the
 * timestamp has stayed zero for deactivateTime seconds. OnApplicationQuit releases the controller.
 */
using System.Runtime.InteropServices;
using UnityEngine;

class LucidDreamController : MonoBehaviour {
	[DllImport("LucidDream")]
	static extern int InitController([In, Out] byte[] state);

	[DllImport("LucidDream")]
	static extern int FreeController(int n);

	const float ORI_MULT = 0.0015343555f;
	const float ACC_MULT = 0.019145299f;
	const float GYRO_MULT = 0.008728778f;

	public Transform worldSpace;
	public Vector3 rotationOffset = new Vector3(0, 180, 0);
	public GameObject toggler;
	public float deactivateTime = 5;
	public bool click, app, home, volUp, volDown;
	public int time, sequence;
	public float oriX, oriY, oriZ;
	public float accX, accY, accZ;
	public float gyroX, gyroY, gyroZ;
	public float touchX, touchY;

	/// <summary>
	/// Holds the packed controller report; LateUpdate only reads it.
	/// </summary>
	byte[] state = new byte[20];
	float inactiveTime;

	void Awake()
	{
		// Starting at the timeout keeps the toggler hidden until a report with a nonzero time
		// arrives.
		inactiveTime = deactivateTime;
		InitController(state);
	}

	void OnApplicationQuit()
	{
		FreeController(0);
	}

	void LateUpdate()
	{
		// Buttons are in byte 18.
		byte buttons = state[18];
		click = (buttons & 1) > 0;
		app = (buttons & 4) > 0;
		home = (buttons & 2) > 0;
		volUp = (buttons & 16) > 0;
		volDown = (buttons & 8) > 0;
		// time joins byte 0 with the top bit of byte 1.
		time = ((state[0] & 0xff) << 1) | ((state[1] & 0x88) >> 7);
		sequence = (state[1] & 0x7c) >> 2;
		int raw;
		// The sensor fields are 13-bit two's-complement values spread across byte boundaries.
		// Shifting left 19 and then arithmetically right 19 sign-extends them inside a 32-bit int,
		// so raw 0x1FFF becomes -1 while 0x0FFF stays 4095.
		raw = (((state[1] & 3) << 11) | ((state[2] & 0xff) << 3) | ((state[3] & 0xe0) >> 5));
		oriX = ((raw << 19) >> 19) * ORI_MULT;
		raw = (((state[3] & 0x1f) << 8) | ((state[4] & 0xff)));
		oriY = ((raw << 19) >> 19) * ORI_MULT;
		raw = (((state[5] & 0xff) << 5) | ((state[6] & 0xf8) >> 3));
		oriZ = ((raw << 19) >> 19) * ORI_MULT;
		raw = (((state[6] & 0x07) << 10) | ((state[7] & 0xff) << 2) | ((state[8] & 0xc0) >> 6));
		accX = ((raw << 19) >> 19) * ACC_MULT;
		raw = (((state[8] & 0x3f) << 7) | ((state[9] & 0xfe) >> 1));
		accY = ((raw << 19) >> 19) * ACC_MULT;
		raw = (((state[9] & 0x1) << 12) | ((state[10] & 0xff) << 4) | ((state[11] & 0xf0) >> 4));
		accZ = ((raw << 19) >> 19) * ACC_MULT;
		raw = (((state[11] & 0xf) << 9) | ((state[12] & 0xff) << 1) | ((state[13] & 0x80) >> 7));
		gyroX = ((raw << 19) >> 19) * GYRO_MULT;
		raw = (((state[13] & 0x7f) << 6) | ((state[14] & 0xfc) >> 2));
		gyroY = ((raw << 19) >> 19) * GYRO_MULT;
		raw = (((state[14] & 3) << 11) | ((state[15] & 0xff) << 3) | ((state[16] & 0xe0) >> 5));
		gyroZ = ((raw << 19) >> 19) * GYRO_MULT;
		// Touch coordinates are 8-bit fields scaled to 0..1.
		touchX = (((state[16] & 0x1f) << 3) | ((state[17] & 0xe0) >> 5)) / 255.0f;
		touchY = (((state[17] & 0x1f) << 3) | ((state[18] & 0xe0) >> 5)) / 255.0f;

		if (time == 0)
		{
			inactiveTime += Time.deltaTime;
		}
		else
		{
			inactiveTime = 0;
		}

		// After deactivateTime seconds of zero timestamps the toggler is deactivated; any nonzero
		// timestamp resets the count and reactivates it.
		if (inactiveTime >= deactivateTime)
		{
			if (toggler && toggler.activeInHierarchy)
				toggler.SetActive(false);
		}
		else
		{
			if (toggler && !toggler.activeInHierarchy)
				toggler.SetActive(true);
		}

		// The orientation is used as an axis-angle vector whose length is the angle in radians and
		// whose direction is the axis, with X and Y negated.
		Vector3 axisAngle = new Vector3(-oriX, -oriY, oriZ);
		Quaternion rot = Quaternion.identity;
		float sqrMagnitude = axisAngle.sqrMagnitude;
		// A zero vector has no axis, so the identity rotation is kept.
		if (sqrMagnitude > 0)
		{
			float angle = Mathf.Sqrt(sqrMagnitude);
			rot = Quaternion.AngleAxis(angle * Mathf.Rad2Deg, axisAngle);
		}
		// rotationOffset is added in Euler degrees before the optional worldSpace rotation is
		// applied on the left.
		rot.eulerAngles += rotationOffset;
		if (worldSpace)
			rot = worldSpace.rotation * rot;
		transform.rotation = rot;
	}
}
