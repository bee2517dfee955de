/*
 * Logs a debug message by sending it as a "ChatMessage" signal.
 */
using FenmeVio.Shared.Signalling;

namespace FenmeVio.UltraGameCore
{
    public class MPDebug
    {
        public static void Log(string msg)
        {
            SignalDispatcher.DispatchSignal("ChatMessage", msg, false);
        }
    }
}
