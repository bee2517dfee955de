/*
 * Plays a shared radio on each client, following a RadioManager's selected station, each station's
 * track index and a synced playback time. Start finds the manager and audio sources and subscribes
 * to the time and to every station's track index. A track change on the station this client has
 * selected refreshes the text fields and starts the new clip at that station's position on the
 * shared clock. Two AudioSources take turns, crossfading the new clip in over the old one, and
 * OnDestroy removes the same handlers Start added.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using TMPro;

public class RadioController : NetworkBehaviour
{

    [SerializeField] AudioSource radioAudioSource;
    [SerializeField] AudioSource radioAudioSource2;
    [SerializeField] private TextMeshProUGUI stationNameText;
    [SerializeField] private TextMeshProUGUI trackNameText;
    [SerializeField] private TextMeshProUGUI artistNameText;
    public RadioManager radioManager;

    /// <summary>
    /// True while radioAudioSource is the one playing; PlayTrack starts the other one and then
    /// flips this.
    /// </summary>
    bool usingFirstSource = true; // Tracks which source is active
    /// <summary>
    /// Length of a crossfade in seconds.
    /// </summary>
    float crossfadeDuration = 1f;
    /// <summary>
    /// The running crossfade, kept so a new track can stop it before starting another.
    /// </summary>
    Coroutine crossfadeCoroutine;
    /// <summary>
    /// The handler added to each station's track index in Start, kept so OnDestroy removes the
    /// same ones.
    /// </summary>
    readonly Dictionary<int, NetworkVariable<int>.OnValueChangedDelegate> trackChangedHandlers = new Dictionary<int, NetworkVariable<int>.OnValueChangedDelegate>();

    private void Start()
    {
        Debug.Log("RadioController Start() called.");

        // On an instance that is not a client, none of the setup or subscriptions below happen.
        if (IsClient) // Only clients should run this logic
        {
            Debug.Log("This is a client instance. Initializing RadioController.");

            // Assign RadioManager
            radioManager = FindObjectOfType<RadioManager>();
            if (radioManager == null)
            {
                Debug.LogError("RadioManager not found in the scene!");
                return;
            }

            // Find the AudioSource from inside this GameObject
            if (radioAudioSource == null)
            {
                radioAudioSource = GetComponent<AudioSource>();
                Debug.Log("Assigned AudioSource from the same GameObject.");
            }

            if (radioAudioSource == null)
            {
                Debug.LogError("No AudioSource found!");
                return;
            }

            // Created at runtime when none is assigned, with playOnAwake off so it stays silent
            // until PlayTrack gives it a clip.
            if (radioAudioSource2 == null)
            {
                radioAudioSource2 = gameObject.AddComponent<AudioSource>();
                radioAudioSource2.playOnAwake = false;
            }

            Debug.Log("RadioController successfully found AudioSource: " + radioAudioSource.name);

            // Subscribe to network variables
            radioManager.SyncedTime.OnValueChanged += OnPlaybackTimeChanged;

            // Subscribes to every station's track index and follows the one selected when it
            // changes, so a station chosen after start is heard too.
            foreach (var trackIndex in radioManager.StationTrackIndices)
            {
                // Copied to a local so each closure keeps its own station key. The lambda is also
                // stored, because OnDestroy can only remove the exact delegate instance that was
                // added.
                int station = trackIndex.Key;
                trackChangedHandlers[station] = (previousValue, newValue) => { if (station == radioManager.clientStationIndex) OnTrackChanged(previousValue, newValue); };
                trackIndex.Value.OnValueChanged += trackChangedHandlers[station];
            }

            // Indexes StationTrackIndices without a key check, so it throws if the station key is
            // missing.
            Debug.Log($"Initial Station: {radioManager.clientStationIndex}, Track: {radioManager.StationTrackIndices[radioManager.clientStationIndex].Value}, Playback Time: {radioManager.SyncedTime.Value}");

            // Fills the text fields at start; no clip plays until a track index changes.
            UpdateUI();
   
        }
    }

    private void OnDestroy()
    {
        Debug.Log("RadioController OnDestroy() called.");

        if (radioManager != null)
        {
            Debug.Log("Unsubscribing from network variable change events.");

            // Removes the handlers that Start added, whatever station is selected now.
            foreach (var handler in trackChangedHandlers)
            {
                radioManager.StationTrackIndices[handler.Key].OnValueChanged -= handler.Value;
            }

            radioManager.SyncedTime.OnValueChanged -= OnPlaybackTimeChanged;
        }
    }

    private void OnTrackChanged(int previousValue, int newValue)
    {
        Debug.Log($"Track changed from {previousValue} to {newValue}");

        UpdateUI();
        // Text is refreshed before the audio switch, so a track with no clip still shows its name.
        PlayTrack();
    }

    private void OnPlaybackTimeChanged(float previousValue, float newValue)
    {
        Debug.Log($"Playback time changed from {previousValue} to {newValue}");

        // A time change only refreshes the text; the playing source is not moved to the new time.
        UpdateUI();
    }

    private void PlayTrack()
    {
        if (radioManager.RadioStations.Count > 0 && radioManager.RadioStations[radioManager.clientStationIndex].Tracks.Count > 0)
        {
            RadioTrack track = radioManager.RadioStations[radioManager.clientStationIndex].Tracks[radioManager.StationTrackIndices[radioManager.clientStationIndex].Value];
            if (track.TrackClip == null)
            {
                Debug.LogWarning($"Track '{track.TrackName}' by '{track.ArtistName}' has no audio clip.");
                return;
            }

            // Example: SyncedTime 130 and a station start of 100 start the clip 30 seconds in.
            Debug.Log($"Playing track '{track.TrackName}' by '{track.ArtistName}' at time {radioManager.SyncedTime.Value - radioManager.StationTrackStarts[radioManager.clientStationIndex]}");

            // With usingFirstSource true, the second source takes the new clip and the first fades
            // out.
            AudioSource newSource = usingFirstSource ? radioAudioSource2 : radioAudioSource;
            AudioSource oldSource = usingFirstSource ? radioAudioSource : radioAudioSource2;

            // Prepare new track
            newSource.clip = track.TrackClip;
            // Starts at the station's time on the shared clock so all clients hear the same position.
            newSource.time = radioManager.SyncedTime.Value - radioManager.StationTrackStarts[radioManager.clientStationIndex];
            newSource.Play();

            // Crossfade; a crossfade still running would end by stopping the source just started
            if (crossfadeCoroutine != null) StopCoroutine(crossfadeCoroutine);
            crossfadeCoroutine = StartCoroutine(Crossfade(oldSource, newSource));
            // Flipped after the crossfade starts, so the next call picks the source that is now
            // fading out.
            usingFirstSource = !usingFirstSource; // Toggle
        }
        else
        {
            Debug.LogWarning("No tracks found for the current station.");
        }
    }

    /// <summary>
    /// Fades the old source to 0 and moves the new one from its current volume to 1 over
    /// crossfadeDuration, one step per frame. Example: with 1 second, 0.25-second frames and the
    /// old source at 1, it goes 0.75, 0.5, 0.25, 0; Lerp clamps t past 1 on an overlong last frame.
    /// </summary>
    IEnumerator Crossfade(AudioSource fadeOut, AudioSource fadeIn)
    {
        float timer = 0f;
        float startVolumeOut = fadeOut.volume;
        float startVolumeIn = fadeIn.volume;

        while (timer < crossfadeDuration)
        {
            timer += Time.deltaTime;
            float t = timer / crossfadeDuration;
            fadeOut.volume = Mathf.Lerp(startVolumeOut, 0f, t);
            fadeIn.volume = Mathf.Lerp(startVolumeIn, 1f, t);
            yield return null;
        }

        // Both sources are set back to full volume so either is ready for the next swap; a
        // crossfade stopped early skips these resets.
        fadeOut.Stop();
        fadeOut.volume = 1f;
        fadeIn.volume = 1f;
    }



    private void UpdateUI()
    {
        Debug.Log("Updating UI with current station and track information.");

        // The station and track indices are both checked against Count, so an index past the end
        // only logs a warning and leaves the old text in place.
        if (radioManager.RadioStations.Count > radioManager.clientStationIndex)
        {
            RadioStation currentStation = radioManager.RadioStations[radioManager.clientStationIndex];
            stationNameText.text = "Station: " + currentStation.StationName;


            if (currentStation.Tracks.Count > radioManager.StationTrackIndices[radioManager.clientStationIndex].Value)
            {
                RadioTrack currentTrack = currentStation.Tracks[radioManager.StationTrackIndices[radioManager.clientStationIndex].Value];
                trackNameText.text = "Track: " + currentTrack.TrackName;
                artistNameText.text = "Artist: " + currentTrack.ArtistName;

                Debug.Log($"UI Updated: Station - {currentStation.StationName}, Track - {currentTrack.TrackName}, Artist - {currentTrack.ArtistName}");
            }
            else
            {
                Debug.LogWarning("No valid track found for the current station.");
            }
        }
        else
        {
            Debug.LogWarning("No valid station found.");
        }
    }
}
