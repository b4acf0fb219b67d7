/*
 * Starts a WatcherHandler from an optional config path argument and spins until its running flag
 * turns false.
 */
namespace FolderPwner {
    public class Program {
        public static void Main(string[] args) {
            string configFile = "";
            if (args.Length > 0) {
                configFile = args[0];
            }
            WatcherHandler wh = new WatcherHandler(configFile);
            while (wh.running) { ; } //Just to keep the program running
        }
    }
}
