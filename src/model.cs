/*
 * Plain data holders with public fields and no methods: Settings keeps default relative paths and
 * an instance id, Release pairs a game description and server endpoint with a file list, and State
 * keeps only a release id and files.
 */
namespace Garlebex
{
    public class Settings
    {
        public string manifest_url = "publish/manifest.json";
        public string prism_path = "runtime/prism/prismlauncher.exe";
        public string instance_id = "cobblemon-garlebex";
    }

    public class Game
    {
        public string minecraft;
        public string loader;
        public string loader_version;
        public int java_major;
    }

    public class Server
    {
        public string host;
        public int port;
    }

    public class Entry
    {
        public string path;
        public string url;
        /// <summary>
        /// A long size lets one entry exceed int's limit of 2,147,483,647 bytes.
        /// </summary>
        public long size;
        public string sha256;
    }

    public class Release
    {
        public int schema_version;
        public string release_id;
        public Game game;
        public Server server;
        public Entry[] files;
    }

    public class State
    {
        public string release_id;
        public Entry[] files;
    }

    public class GateConfig
    {
        public string host;
        public int port;
        public string release;
    }
}
