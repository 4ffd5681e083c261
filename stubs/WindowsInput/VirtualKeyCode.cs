// Stand-in for WindowsInput (see README): the media keys BoomBox presses, with their Windows key codes.
namespace WindowsInput
{
    public enum VirtualKeyCode
    {
        MEDIA_NEXT_TRACK = 0xB0,
        MEDIA_PREV_TRACK = 0xB1,
        MEDIA_PLAY_PAUSE = 0xB3,
    }
}
