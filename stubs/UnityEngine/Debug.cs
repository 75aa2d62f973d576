// Stand-in for the Unity engine's UnityEngine.Debug: Log writes the message to standard output.
namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message)
        {
            System.Console.WriteLine(message);
        }
    }
}
