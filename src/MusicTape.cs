/*
 * Song list with a wrapping cursor: with 3 songs, next goes from index 2 to 0 and previous from 0
 * to 2. Adding Length keeps the modulo operand non-negative, and an empty array makes next and
 * previous throw DivideByZeroException.
 */
using UnityEngine;

public class MusicTape : MonoBehaviour {

    public AudioClip[] songs;
    public int songIndex = 0;

    public bool HasSongs()
    {
        return (songs.Length > 0);
    }

    public AudioClip GetCurrentSong()
    {
        return songs[songIndex];
    }

    public AudioClip GetNextSong()
    {
        songIndex = (songIndex + 1) % songs.Length;
        return songs[songIndex];
    }

    public AudioClip GetPrevSong()
    {
        songIndex = (songs.Length + songIndex - 1) % songs.Length;
        return songs[songIndex];
    }
}
