namespace TimeUtility
{
    /// <summary>
    /// Counts fixed network ticks out of frame time: ShouldTick is true once for every tick period
    /// that has passed, so a slow frame catches up with several ticks.
    /// </summary>
    public class NetworkTimer
    {
        private readonly float m_TickPeriod;
        private float m_Elapsed;

        public int CurrentTick { get; private set; }

        public NetworkTimer(float tickRate)
        {
            m_TickPeriod = 1f / tickRate;
        }

        public void Update(float deltaTime) => m_Elapsed += deltaTime;

        public bool ShouldTick()
        {
            if (m_Elapsed < m_TickPeriod)
                return false;
            m_Elapsed -= m_TickPeriod;
            CurrentTick++;
            return true;
        }
    }
}
