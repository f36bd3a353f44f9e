/*
 * Holds one realm's name, host and population counts, with online and full flags derived from
 * them.
 */
namespace EchoesLauncher.Common
{
    public class RealmInfo
    {
        public string Name;
        public string Host;
        public int MaxPlayers;
        public int NumPlayers;
        public int QueueLength;

        public bool IsOnline => MaxPlayers > 0;
        public bool IsFull => QueueLength > 0 || NumPlayers >= MaxPlayers;
    }
}
