namespace Garlebex
{
    // Preferencias de rendimiento y login que elige el jugador.
    public class PerfPrefs
    {
        /// <summary>
        /// Stays false until the player has saved these preferences; the field defaults below apply
        /// until then.
        /// </summary>
        public bool configured;

        /// <summary>
        /// Memory is in megabytes, so 8192 means 8 GB.
        /// </summary>
        public int memory_mb = 8192;
        public int render_distance = 12;
        public int max_fps = 120;
        public int gui_scale = 2;

        // rendimiento extra (activos por defecto)
        public bool distant_horizons = true;
        public bool shaders = true;
        public bool pokemon_textures = true;

        public bool fullscreen = false;
        public bool vsync = false;

        /// <summary>
        /// offline_name is only meaningful when offline_mode is true.
        /// </summary>
        public bool offline_mode = false;
        public string offline_name = "Entrenador";
    }
}
