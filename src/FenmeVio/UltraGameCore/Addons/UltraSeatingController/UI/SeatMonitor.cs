/*
 * Shows the icon of the board whose SeatMonitorUIID matches this monitor's ID, and colours one
 * indicator per seat as engaged or empty, for the local character only. Awake hooks the global
 * CharacterAttached signal, and each attached character with a Board has its SetSeatEvent
 * subscribed in place of the previous character's. Seat events set or clear the current board
 * source and icon. The GameObject is active only while both are present, so the per-seat colouring
 * in Update runs only then.
 */
using FenmeVio.Shared.Signalling;
using FenmeVio.Shared.Utilities;
using UnityEngine;
using UnityEngine.UI;

namespace FenmeVio.UltraGameCore.Addons.UltraSeatingController.UI
{
    public class SeatMonitor : MonoBehaviour
    {
        #region Public Properties

        public Image ItemIcon
        {
            get { return m_ItemIcon; }
        }

        #endregion Public Properties

        #region Protected Serialized Fields

        [SerializeField]
        protected Color m_ColorEngaged = Color.blue;
        [SerializeField]
        protected Color m_ColorEmpty = Color.grey;

        /// <summary>
        /// Compared with the SeatMonitorUIID of the board source in each seat event; only a match
        /// keeps the icon.
        /// </summary>
        [Tooltip("The ID that UI represents.")]
        [SerializeField]
        protected int m_ID = 0;
        [Tooltip("A reference to the image used for the item's icon.")]
        [SerializeField]
        protected Image m_ItemIcon;
        /// <summary>
        /// Indexed by seat position, so it needs at least as many entries as the board source has
        /// seats.
        /// </summary>
        [SerializeField]
        protected Image[] m_SeatIndicatorImages;

        #endregion Protected Serialized Fields

        #region Private Methods

        private void Awake()
        {
            m_GameObject = gameObject;

            if (m_ItemIcon == null)
            {
                m_ItemIcon = GetComponent<Image>();
            }
            // Cached once for SizeSprite when a new icon is shown; the icon is cleared so
            // CanShowUI stays false until a seat event supplies one.
            m_ItemRectTransform = m_ItemIcon.GetComponent<RectTransform>();
            m_ItemIcon.sprite = null;

            //Register for signals. Character signals cannot be statically registered because the local player may be switched.
            //In Awake, as the local player attaches when it spawns, before the scene's Start.
            SignalDispatcher.RegisterSignal<GameObject>("CharacterAttached", OnCharacterAttached);
        }

        private void OnDestroy()
        {
            SignalDispatcher.UnregisterSignal<GameObject>("CharacterAttached", OnCharacterAttached);
            if (m_Character != null)
            {
                Board board = m_Character.GetComponent<Board>();
                if (board != null)
                {
                    board.SetSeatEvent -= OnSetSeat;
                }
            }
        }

        #endregion Private Methods

        #region Character Attached

        public void OnCharacterAttached(GameObject character)
        {
            if (character != null)
            {
                AttachCharacter(character);
            }
        }

        private void AttachCharacter(GameObject character)
        {
            Board board = character.GetComponent<Board>();
            if (board == null)
            {
                // A character without a Board cannot feed seat events, so the monitor is hidden
                // and no subscription changes.
                if (base.gameObject.activeInHierarchy)
                {
                    base.gameObject.SetActive(false);
                }
                return;
            }
            if (m_Character != null)
            {
                // Unsubscribing from the previous board first keeps that character's seat events
                // from driving the monitor after the local player switches.
                Board previousBoard = m_Character.GetComponent<Board>();
                if (previousBoard != null)
                {
                    previousBoard.SetSeatEvent -= OnSetSeat;
                }
                ResetMonitor();
            }

            m_Character = character;
            if (m_Character == null)
            {
                return;
            }

            base.gameObject.SetActive(CanShowUI());
            board.SetSeatEvent += OnSetSeat;
        }

        #endregion Character Attached

        #region Update

        private void Update()
        {
            //Do nothing if owner is null.
            if (m_BoardSource == null) { return; }

            for (int i = 0; i < m_BoardSource.GetSeats.Count; i++)
            {
                // A ClientID of ulong.MaxValue is treated as empty; any smaller ID paints the
                // indicator with the engaged colour.
                m_SeatIndicatorImages[i].color = (m_BoardSource.GetSeats[i].ClientID < ulong.MaxValue ? m_ColorEngaged : m_ColorEmpty);
            }

        }
        #endregion Update

        #region Events

        private void OnSetSeat(SeatChangeData data)
        {
            // The board source is recorded before the ID check so an entering event can show its
            // icon; a mismatched ID clears it again below.
            m_BoardSource = data.BoardSource;

            if (m_BoardSource.SeatMonitorUIID == m_ID)
            {
                // A matching event that is neither entering nor exiting leaves the current icon
                // and source as they are.
                if (data.IsEntering)
                {
                    m_ItemIcon.sprite = m_BoardSource.Icon;
                    FenmeVio.Shared.Utilities.Utility.SizeSprite(m_ItemIcon.sprite, m_ItemRectTransform);
                }
                else if (data.IsExiting)
                {
                    m_ItemIcon.sprite = null;
                    m_BoardSource = null;
                }
            }
            else
            {
                m_ItemIcon.sprite = null;
                m_BoardSource = null;
            }

            m_GameObject.SetActive(CanShowUI());
        }

        private bool CanShowUI()
        {
            // Both must be set; an exit, a mismatched ID or a reset clears both, which hides the
            // monitor.
            return m_BoardSource != null && m_ItemIcon.sprite != null;
        }

        private void ResetMonitor()
        {
            m_ItemIcon.sprite = null;
            m_BoardSource = null;
            m_GameObject.SetActive(false);
        }

        #endregion Events

        #region Private Fields

        private GameObject m_GameObject;
        private RectTransform m_ItemRectTransform;

        private IBoardSource m_BoardSource;
        private GameObject m_Character; //The local character.

        #endregion Private Fields
    }
}
