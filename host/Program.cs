// The start: plays the engine's part (scenes, the frame loop) and reads the player's typed commands.
namespace GameHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var host = new Host(paced: true);
            host.Boot(args);
            host.RunConsole(System.Console.In);
        }
    }
}
