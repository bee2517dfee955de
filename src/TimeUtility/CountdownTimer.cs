using System;

namespace TimeUtility
{
    /// <summary>
    /// Runs for its duration from Start, ticked by the caller, and stops by itself when the time is
    /// up. Starting a running timer restarts its time without raising OnTimerStart again.
    /// </summary>
    public class CountdownTimer
    {
        private readonly float m_Duration;
        private float m_Remaining;

        public bool IsRunning { get; private set; }

        public event Action OnTimerStart;
        public event Action OnTimerStop;

        public CountdownTimer(float duration)
        {
            m_Duration = duration;
        }

        public void Start()
        {
            m_Remaining = m_Duration;
            if (IsRunning)
                return;
            IsRunning = true;
            OnTimerStart?.Invoke();
        }

        public void Stop()
        {
            if (!IsRunning)
                return;
            IsRunning = false;
            OnTimerStop?.Invoke();
        }

        public void Tick(float deltaTime)
        {
            if (!IsRunning)
                return;
            m_Remaining -= deltaTime;
            if (m_Remaining <= 0f)
                Stop();
        }
    }
}
