using UnityEngine;
using Unity.Netcode;
using System.Collections;
using TMPro;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
/// <summary>
/// Keeps every client on the same track and position per station; the server advances tracks and
/// broadcasts elapsed time, and each client crossfades between two audio sources.
/// </summary>
public class RadioManager : NetworkBehaviour {
    [Header("Radio Station Settings")]
    public List<RadioStation> RadioStations;

    [Header("Default Settings")]
    public int defaultStationIndex = 0;
    public int defaultTrackIndex = 0;

    [Header("Station Selection")]
    public int SelectedStation;

    [Header("UI Elements")]
    [SerializeField] private TextMeshProUGUI stationNameText;
    [SerializeField] private TextMeshProUGUI artistNameText;
    [SerializeField] private TextMeshProUGUI trackNameText;

    [Header("Audio Sources")]
    [SerializeField] private AudioSource radioAudioSource;
    [SerializeField] private AudioSource radioAudioSource2;

    // Shared sync variables
    public Dictionary<int, NetworkVariable<int>> StationTrackIndices = new Dictionary<int, NetworkVariable<int>>();
    /// <summary>
    /// When each station's current track began on the shared clock, so a listener is at SyncedTime
    /// minus this in that track.
    /// </summary>
    public Dictionary<int, float> StationTrackStarts = new Dictionary<int, float>();
    public NetworkVariable<float> SyncedTime = new NetworkVariable<float>(0f);
    public float syncInterval = 2f; // How often server syncs time

    // Client-specific station index
    public int clientStationIndex;

    private NetworkObject networkObject;
    /// <summary>
    /// Set from each valid station's clip in turn on each sync pass.
    /// </summary>
    private float trackLength; // Length of current track
    private float startTime;

    // Cached clips to avoid lag spikes
    private Dictionary<string, AudioClip> clipCache = new Dictionary<string, AudioClip>();
    /// <summary>
    /// True means radioAudioSource is the audible one, so the next track goes to radioAudioSource2.
    /// </summary>
    private bool usingFirstSource = true;
    private float crossfadeDuration = 1f;
    private Coroutine crossfadeCoroutine;

    #region Lifecycle Methods
    private void Awake() {
        // Get network component
        networkObject = GetComponent<NetworkObject>();
        // IsServer is only meaningful once the network manager is running, so this spawn only
        // happens if Awake runs after the server has started.
        if (IsServer && !networkObject.IsSpawned) {
            networkObject.Spawn();
        }

        // Setup audio sources
        if (radioAudioSource == null)
            radioAudioSource = GetComponent<AudioSource>();

        // A second source is needed so the old and new tracks can overlap during a crossfade.
        if (radioAudioSource2 == null)
            radioAudioSource2 = gameObject.AddComponent<AudioSource>();

        radioAudioSource2.playOnAwake = false;

        // Preload clips
        StartCoroutine(PreloadAudioClips());
    }

    /// <summary>
    /// Caches one clip per frame, keyed by clip name, so the first clip with a given name wins and
    /// later duplicates are skipped.
    /// </summary>
    private IEnumerator PreloadAudioClips() {
        foreach (var station in RadioStations) {
            foreach (var track in station.Tracks) {
                if (track.TrackClip != null && !clipCache.ContainsKey(track.TrackClip.name)) {
                    clipCache[track.TrackClip.name] = track.TrackClip;
                    Debug.Log($"Cached clip: {track.TrackClip.name}");
                    yield return null;
                }
            }
        }
    }

    /// <summary>
    /// Every peer creates one track index and start per station before anything reads
    /// StationTrackIndices, then the server starts the time sync loop.
    /// </summary>
    public override void OnNetworkSpawn() {
        for (int i = 0; i < RadioStations.Count; i++) {
            StationTrackIndices[i] = new NetworkVariable<int>(defaultTrackIndex);
            StationTrackStarts[i] = 0f;

            // Track changes
            int index = i; // Capture current value
            StationTrackIndices[i].OnValueChanged += (oldVal, newVal) => OnTrackChanged(index, oldVal, newVal);
        }

        if (IsServer) {
            // Server starts music immediately when spawned
            // Server maintains its own version of time
            SyncedTime.Value = 0f;
            startTime = Time.time;
            syncCoroutine = StartCoroutine(PeriodicTimeSync());
        }

        // Both server and clients start with the same music
        clientStationIndex = SelectedStation;
        // Runs on server and clients alike; ChangeStation returns early unless this instance is a
        // client.
        ChangeStation(clientStationIndex);

        // Track time changes
        SyncedTime.OnValueChanged += OnSyncedTimeChanged;

        UpdateUI();
    }

    private Coroutine syncCoroutine;

    public override void OnDestroy() {
        // Clean up event listeners
        foreach (var trackIndex in StationTrackIndices.Values) {
            trackIndex.OnValueChanged -= null;
        }

        SyncedTime.OnValueChanged -= OnSyncedTimeChanged;

        // Stop coroutine
        if (syncCoroutine != null && IsServer) {
            StopCoroutine(syncCoroutine);
        }

        base.OnDestroy();
    }

    private void OnValidate() {
        // Lets a station chosen in the Inspector during play mode take effect at once.
        if (Application.isPlaying && IsClient) {
            ChangeStation(SelectedStation);
        }
    }
    #endregion

    #region Time Synchronization
    // Server periodically sends sync time to clients
    private IEnumerator PeriodicTimeSync() {
        // Wait one interval to allow clients to receive current state
        yield return new WaitForSeconds(syncInterval);

        while (true) {
            if (IsServer) {
                // Time on the shared clock; each station's track runs from its own start on it
                float elapsedTime = Time.time - startTime;
                SyncedTime.Value = elapsedTime;

                // Check if any station has completed its track
                for (int i = 0; i < RadioStations.Count; i++) {
                    if (IsValidTrackIndex(i, StationTrackIndices[i].Value)) {
                        RadioTrack track = RadioStations[i].Tracks[StationTrackIndices[i].Value];
                        trackLength = track.TrackClip.length;

                        // When this station's time passes its track's length, its next track starts
                        // now, then the station moves on, so its listeners start the new track at 0.
                        if (elapsedTime - StationTrackStarts[i] >= trackLength) {
                            // Track completed, move to next one
                            int nextTrack = (StationTrackIndices[i].Value + 1) % RadioStations[i].Tracks.Count;
                            StationTrackStarts[i] = elapsedTime;
                            StationTrackIndices[i].Value = nextTrack;
                        }
                    }
                }
            }

            yield return new WaitForSeconds(syncInterval);
        }
    }

    // Client receives sync and adjusts its current playback
    private void OnSyncedTimeChanged(float oldTime, float newTime) {
        if (IsClient && IsValidTrackIndex(clientStationIndex, StationTrackIndices[clientStationIndex].Value)) {
            // Choose audio source to adjust
            AudioSource source = usingFirstSource ? radioAudioSource : radioAudioSource2;

            if (source.clip != null) {
                // Only adjust if time difference is significant
                float trackTime = newTime - StationTrackStarts[clientStationIndex];
                if (Mathf.Abs(source.time - trackTime) > 0.1f) {
                    source.time = trackTime;
                }

                // Ensure source is playing
                if (!source.isPlaying) {
                    source.Play();
                }
            }
        }
    }
    #endregion

    
    #region Track Management
    // Handle when server changes track for any station
    private void OnTrackChanged(int stationIndex, int previousValue, int newValue) {
        // Only update client if it's watching this station
        if (clientStationIndex == stationIndex) {
            PlayTrack();
        }
    }

    // Play the current track for client's selected station
    private void PlayTrack() {
        if (!IsValidTrackIndex(clientStationIndex, StationTrackIndices[clientStationIndex].Value)) {
            Debug.LogWarning("Attempted to play an invalid track.");
            StopRadio();
            return;
        }

        RadioTrack track = RadioStations[clientStationIndex].Tracks[StationTrackIndices[clientStationIndex].Value];

        // Check if audio is loaded
        if (track.TrackClip.loadState != AudioDataLoadState.Loaded) {
            Debug.LogWarning($"Clip {track.TrackClip.name} not loaded! State: {track.TrackClip.loadState}");
            return;
        }

        // Select audio source for crossfade
        AudioSource newSource = usingFirstSource ? radioAudioSource2 : radioAudioSource;
        AudioSource oldSource = usingFirstSource ? radioAudioSource : radioAudioSource2;

        // Set up new audio
        newSource.clip = track.TrackClip;
        // Starts part-way through, at the server's position, so a late listener joins mid-track.
        newSource.time = SyncedTime.Value - StationTrackStarts[clientStationIndex]; // Sync with server time
        newSource.Play();

        // Crossfade; a crossfade still running would end by stopping the source just started
        if (crossfadeCoroutine != null) StopCoroutine(crossfadeCoroutine);
        crossfadeCoroutine = StartCoroutine(Crossfade(oldSource, newSource));

        // Alternate which source we use next time
        usingFirstSource = !usingFirstSource;

        UpdateUI();
    }

    // Smoothly transition between radio stations
    private IEnumerator Crossfade(AudioSource fadeOut, AudioSource fadeIn) {
        float timer = 0f;
        float startVolumeOut = fadeOut.volume;
        float startVolumeIn = fadeIn.volume;

        while (timer < crossfadeDuration) {
            timer += Time.deltaTime;
            float progress = timer / crossfadeDuration;

            // Fade out/in
            fadeOut.volume = Mathf.Lerp(startVolumeOut, 0, progress);
            fadeIn.volume = Mathf.Lerp(startVolumeIn, 1, progress);

            yield return null;
        }

        // Make sure we're fully transitioned
        fadeOut.Stop();
        // Volume goes back to full after stopping so this source is ready when it is next faded
        // in.
        fadeOut.volume = 1.0f;
        fadeIn.volume = 1.0f;
    }

    private void StopRadio() {
        radioAudioSource.Stop();
        radioAudioSource2.Stop();
        stationNameText.text = "Station: N/A";
        trackNameText.text = "Track: N/A";
        artistNameText.text = "Artist: N/A";
    }
    #endregion

    #region UI Methods
    private void UpdateUI() {
        if (IsValidStationIndex(clientStationIndex)) {
            var station = RadioStations[clientStationIndex];
            stationNameText.text = $"Station: {station.StationName}";

            if (IsValidTrackIndex(clientStationIndex, StationTrackIndices[clientStationIndex].Value)) {
                var track = station.Tracks[StationTrackIndices[clientStationIndex].Value];
                trackNameText.text = $"Track: {track.TrackName}";
                artistNameText.text = $"Artist: {track.ArtistName}";
            } else {
                trackNameText.text = "Track: N/A";
                artistNameText.text = "Artist: N/A";
            }
        } else {
            stationNameText.text = "Station: N/A";
            trackNameText.text = "Track: N/A";
            artistNameText.text = "Artist: N/A";
        }
    }
    #endregion

    // RPC Methods
    [ServerRpc(RequireOwnership = false)]
    private void RequestTrackSyncServerRpc(int stationIndex, ServerRpcParams rpcParams = default) {
        // Ignores out-of-range requests so a client cannot index past the station list.
        if (!IsValidStationIndex(stationIndex)) return;

        // Sends the reply only to the client that asked, not to everyone.
        ClientRpcParams clientRpcParams = new ClientRpcParams {
            Send = new ClientRpcSendParams { TargetClientIds = new ulong[] { rpcParams.Receive.SenderClientId } }
        };

        SyncTrackClientRpc(StationTrackIndices[stationIndex].Value, StationTrackStarts[stationIndex], clientRpcParams);
    }

    [ClientRpc]
    private void SyncTrackClientRpc(int trackIndex, float trackStart, ClientRpcParams clientRpcParams = default) {
        // Applies the track to whichever station the client is on when the reply arrives, which
        // can differ from the one requested. The shared clock itself is the server's to write.
        if (IsValidTrackIndex(clientStationIndex, trackIndex)) {
            StationTrackStarts[clientStationIndex] = trackStart;
            StationTrackIndices[clientStationIndex].Value = trackIndex;
            PlayTrack();
            UpdateUI();
        }
    }

    #region Validation Methods
    private bool IsValidStationIndex(int stationIndex) {
        return stationIndex >= 0 && stationIndex < RadioStations.Count;
    }

    private bool IsValidTrackIndex(int stationIndex, int trackIndex) {
        return IsValidStationIndex(stationIndex) && trackIndex >= 0 && trackIndex < RadioStations[stationIndex].Tracks.Count;
    }
    #endregion

    public void ChangeStation(int stationIndex) {
        // Changes only this client's listening station; the server's per-station track state stays
        // the same.
        if (!IsClient || !IsValidStationIndex(stationIndex)) return;

        // Update client's selected station
        clientStationIndex = stationIndex;

        // Request track info from server
        RequestTrackSyncServerRpc(stationIndex);
    }
}

[System.Serializable]
public class RadioStation {
    public string StationName;
    public List<RadioTrack> Tracks;
}

[System.Serializable]
public class RadioTrack {
    public string ArtistName;
    public string TrackName;
    public AudioClip TrackClip;
}
