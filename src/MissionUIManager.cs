using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MissionUIManager : MonoBehaviour
{
    [SerializeField]
    private TMP_Text missionStatusText; // Reference to the mission status UI text
    [SerializeField]
    private Image backgroundImage; // Reference to the background image (for transparency)
    public static MissionUIManager Instance { get; private set; }

    // Durations for fade-in and fade-out effects
    private float fadeInDuration = 1f; // Time to fade in
    /// <summary>
    /// This is the wait before the fade-out starts, not the fade length; the fade-out reuses
    /// fadeInDuration, so a mission end keeps the banner for about 11 seconds in all.
    /// </summary>
    private float fadeOutDelay = 10f; // Time to wait before fading out

    private Coroutine fadeCoroutine; // Manage fade coroutines

    /// <summary>
    /// This stays true from the first fade-in until a fade-out runs to the end, so a mission start
    /// during that span changes only the text and does not restart the fade.
    /// </summary>
    private bool isMissionActive = false;

    private void Start()
    {
        // Subscribe to MissionManager events
        MissionManager.Instance.OnMissionStarted += HandleMissionStarted;
        MissionManager.Instance.OnMissionCompleted += HandleMissionCompleted;
    }

    private void OnDestroy()
    {
        // Unsubscribe from events to avoid memory leaks
        if (MissionManager.Instance != null)
        {
            MissionManager.Instance.OnMissionStarted -= HandleMissionStarted;
            MissionManager.Instance.OnMissionCompleted -= HandleMissionCompleted;
        }
    }

    /// <summary>
    /// Only a known mission id updates the banner; an id missing from availableMissions is ignored
    /// silently.
    /// </summary>
    private void HandleMissionStarted(int missionId)
    {
        // Get the mission name from the MissionManager
        Mission mission = MissionManager.Instance.availableMissions.Find(m => m.missionId == missionId);
        if (mission != null)
        {
            UpdateMissionStatus(mission.missionName ?? "");
        }
    }

    private void HandleMissionCompleted()
    {
        // Complete the mission UI (hide or update as needed)
        CompleteMission();
    }


    private void Awake()
    {
        // Ensure only one instance of MissionUIManager exists
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);

        // Initially set the UI to hidden
        SetVisibility(false);
    }

    #region
    /// <summary>
    /// Displays a new mission status message with fade-in and background.
    /// </summary>
    /// <param name="message">The mission status message to display.</param>
    public void UpdateMissionStatus(string message)
    {
        if (missionStatusText == null)
            return;

        // Start the fade-in effect
        if (!isMissionActive)
        {
            // A running fade-out is stopped first so it cannot hide the banner midway through the
            // new fade-in.
            if (fadeCoroutine != null)
                StopCoroutine(fadeCoroutine);

            fadeCoroutine = StartCoroutine(FadeIn());
            isMissionActive = true;
        }

        // Update the status message text in the UI
        missionStatusText.text = message;
    }

    /// <summary>
    /// Completes the mission and fades out the mission status UI.
    /// </summary>
    public void CompleteMission()
    {
        // Start the fade-out effect
        if (fadeCoroutine != null)
            StopCoroutine(fadeCoroutine);

        fadeCoroutine = StartCoroutine(FadeOutAndHide());
    }

    /// <summary>
    /// Sets the visibility of the mission status UI elements.
    /// </summary>
    private void SetVisibility(bool visible)
    {
        float alpha = visible ? 1f : 0f;
        // The background peaks at 90/255 alpha, about 0.35, so it stays translucent while the text
        // is fully opaque.
        SetAlpha(alpha, visible ? 1f / 255f * 90f : 0f);
    }

    /// <summary>
    /// Sets the alpha (transparency) of the text and background.
    /// </summary>
    private void SetAlpha(float textAlpha, float imageAlpha)
    {
        if (missionStatusText != null)
        {
            Color textColor = missionStatusText.color;
            textColor.a = textAlpha;
            missionStatusText.color = textColor;
        }

        if (backgroundImage != null)
        {
            Color imageColor = backgroundImage.color;
            imageColor.a = imageAlpha;
            backgroundImage.color = imageColor;
        }
    }

    /// <summary>
    /// Coroutine to fade in the UI (text and background).
    /// </summary>
    private IEnumerator FadeIn()
    {
        float elapsed = 0f;

        while (elapsed < fadeInDuration)
        {
            // The last frame can overshoot elapsed past the duration; Lerp clamps its factor, so
            // alpha never goes above the target.
            elapsed += Time.deltaTime;
            float alpha = elapsed / fadeInDuration;
            float textAlpha = Mathf.Lerp(0f, 1f, alpha);
            float imageAlpha = Mathf.Lerp(0f, 1f / 255f * 90f, alpha);

            SetAlpha(textAlpha, imageAlpha);
            yield return null;
        }
    }

    /// <summary>
    /// Coroutine to fade out the UI (text and background) and hide it.
    /// </summary>
    private IEnumerator FadeOutAndHide()
    {
        yield return new WaitForSeconds(fadeOutDelay);

        float elapsed = 0f;

        while (elapsed < fadeInDuration)
        {
            elapsed += Time.deltaTime;
            float alpha = elapsed / fadeInDuration;
            float textAlpha = Mathf.Lerp(1f, 0f, alpha);
            float imageAlpha = Mathf.Lerp(1f / 255f * 90f, 0f, alpha);

            SetAlpha(textAlpha, imageAlpha);
            yield return null;
        }

        // Forces exact zero, since the loop's final frame may stop just short of fully
        // transparent.
        SetAlpha(0, 0);

        // Cleared only after the fade-out finishes; if the coroutine is stopped earlier, the flag
        // stays true.
        isMissionActive = false;
    }
    #endregion
}
