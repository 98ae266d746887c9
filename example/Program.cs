using System.IO;

namespace RiftMagic.Example
{
    /// <summary>
    /// Loads Rift Magic on the stand-ins, starts a world, then hands each line typed on standard
    /// input to the game's console and prints what the console and the HUD show. Ends on "quit",
    /// at the end of input, or when the game quits (Application.Quit).
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            Host.Start(Directory.GetCurrentDirectory());
            Print();
            string line;
            while (UnityEngine.Application.isPlaying && (line = System.Console.ReadLine()) != null && line.Trim() != "quit")
            {
                Host.Type(line);
                Host.Frame();
                Print();
            }
        }

        private static void Print()
        {
            foreach (string text in Host.TakeOutput())
            {
                System.Console.WriteLine("> " + text);
            }
        }
    }
}
