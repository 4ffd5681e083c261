/*
 * Runs a music player with two modes picked by channel. On channel 0 it plays songs from the
 * MusicTape held in a child Socket through the local AudioSource; on any other channel its
 * controls send system media keys instead. Update polls every frame to move on when a clip ends,
 * to stop when the tape is gone and to auto-start when a tape is inserted. The playing flag
 * records whether this component started local playback, and it decides which branch Update takes.
 */
using UnityEngine;
using WindowsInput;

public class BoomBox : MonoBehaviour {
    public int channel = 0;

    private AudioSource audioSource;
    private Socket tapeSlot;

    private bool playing = false;

    public bool autoPlay = true;
    /// <summary>
    /// Set once auto-play fires and cleared when the slot empties, so each insertion starts
    /// playback at most once.
    /// </summary>
    private bool autoPlayed = false;

    void Awake() {
        audioSource = GetComponent<AudioSource>();
        tapeSlot = GetComponentInChildren<Socket>();
    }

    void Update() {
        // While playing on channel 0, the end of a clip moves on to the next song, and removing
        // the tape stops playback and clears the clip. While paused, an empty slot clears it too.
        if(playing) {
            if(channel == 0) {
                if(!audioSource.isPlaying)
                    Next();
                else if(!GetTape())
                    Stop();
            }
        } else {
            if(!GetTape())
                Stop();
            if(autoPlay) {
                if(tapeSlot.socketable) {
                    if(!autoPlayed) {
                        PlayPause();
                        autoPlayed = true;
                    }
                } else {
                    autoPlayed = false;
                }
            }
        }
    }

    public void SetChannel(float value) {
        // Rounds to the nearest integer, so 0.6 gives channel 1. Unity rounds halves to even, so
        // 0.5 gives 0.
        channel = Mathf.RoundToInt(value);
    }

    public void SetVolume(float value) {
        audioSource.volume = value;
    }

    public void PlayPause() {
        if(channel == 0) {
            // With no clip loaded, which is the state Stop leaves behind, the current song is
            // loaded and started rather than toggled.
            if(!audioSource.clip) {
                var tape = GetTape();
                if(tape && tape.HasSongs()) {
                    audioSource.clip = tape.GetCurrentSong();
                    Play();
                }
            } else {
                if(audioSource.isPlaying) {
                    audioSource.Pause();
                    playing = false;
                } else {
                    audioSource.UnPause();
                    playing = true;
                }
            }
        } else {
            // Local audio is paused first, so the local source and the external player do not both
            // play.
            if(audioSource.isPlaying) {
                audioSource.Pause();
                playing = false;
            }
            InputSimulator.SimulateKeyPress(VirtualKeyCode.MEDIA_PLAY_PAUSE);
        }
    }

    private void Play() {
        audioSource.Play();
        playing = true;
    }

    private void Stop() {
        audioSource.Stop();
        audioSource.clip = null;
        playing = false;
    }

    public void Next() {
        if(channel == 0) {
            var tape = GetTape();
            if(tape && tape.HasSongs()) {
                audioSource.clip = tape.GetNextSong();
                Play();
            }
        } else {
            InputSimulator.SimulateKeyPress(VirtualKeyCode.MEDIA_NEXT_TRACK);
        }
    }
    public void Prev() {
        if(channel == 0) {
            var tape = GetTape();
            if(tape && tape.HasSongs()) {
                audioSource.clip = tape.GetPrevSong();
                Play();
            }
        } else {
            InputSimulator.SimulateKeyPress(VirtualKeyCode.MEDIA_PREV_TRACK);
        }
    }

    private MusicTape GetTape() {
        MusicTape tape = null;
        if(tapeSlot.socketable)
            tape = tapeSlot.socketable.GetComponent<MusicTape>();
        return tape;
    }
}
