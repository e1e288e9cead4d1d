/*
 * Host object handed to the OpenBveApi parsers: problems and messages they report are printed as
 * yellow console warnings with a short tag, and every texture registration returns true with a new
 * Texture handle for the given path.
 */
using OpenBveApi;
using OpenBveApi.Hosts;
using OpenBveApi.Interface;
using OpenBveApi.Textures;

namespace HmmoConverter {
    class ConverterHostInterface : HostInterface {
        public ConverterHostInterface() : base(HostApplication.OpenBve) {
        }

        private static string[] problemTypeMap = {
            "File", "Dir ", "Path", "Dat ", "Opr ", "Err "
        };
        
        public override void ReportProblem(ProblemType type, string text) {
            // The type's integer value is shifted up by one before it indexes the six tags.
            Extension.Warning("[{0}] {1}", problemTypeMap[(int)type + 1], text);
        }

        private static string[] messageTypeMap = {
            "INFO", "WARN", "ERR ", "FATA"
        };
        
        public override void AddMessage(MessageType type, bool FileNotFound, string text) {
            Extension.Warning("[{0}] {1}", messageTypeMap[(int) type], text);
        }

        public override bool RegisterTexture(string path, TextureParameters parameters, out Texture handle) {
            handle = new Texture(path, parameters, this);
            return true;
        }
    }
}
