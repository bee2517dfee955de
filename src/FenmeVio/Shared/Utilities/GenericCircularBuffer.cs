namespace FenmeVio.Shared.Utilities
{
    /// <summary>
    /// Fixed-size buffer addressed by a running index (such as a tick) that wraps around its size.
    /// </summary>
    public class GenericCircularBuffer<T>
    {
        private readonly T[] m_Buffer;

        public GenericCircularBuffer(int size)
        {
            m_Buffer = new T[size];
        }

        public void Add(T item, int index) => m_Buffer[Wrap(index)] = item;

        public T Get(int index) => m_Buffer[Wrap(index)];

        // Negative indices wrap too, so index - 1 at zero reads the last slot.
        private int Wrap(int index) => (index % m_Buffer.Length + m_Buffer.Length) % m_Buffer.Length;
    }
}
