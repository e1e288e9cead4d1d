// Stand-in for the OpenBveApi library: the host, problem, message, encoding and texture types
// that HmmoConverter calls, and nothing more.
using System.IO;
using System.Text;
using OpenBveApi.Hosts;
using OpenBveApi.Interface;
using OpenBveApi.Textures;

namespace OpenBveApi {
    public static class TextEncoding {
        /// <summary>
        /// The encoding named by the file's byte-order mark, else the given one, else UTF-8.
        /// </summary>
        public static Encoding GetSystemEncodingFromFile(string file, Encoding systemEncoding) {
            Encoding fallback = systemEncoding ?? Encoding.UTF8;
            if (!File.Exists(file)) return fallback;
            byte[] bom = new byte[4];
            using (FileStream stream = File.OpenRead(file)) {
                stream.Read(bom, 0, 4);
            }
            // UTF-32 LE is checked before UTF-16 LE, whose mark it begins with.
            Encoding[] candidates = { new UTF32Encoding(false, true), new UTF32Encoding(true, true), Encoding.UTF8, Encoding.Unicode, Encoding.BigEndianUnicode };
            foreach (Encoding candidate in candidates) {
                byte[] preamble = candidate.GetPreamble();
                int i = 0;
                while (i < preamble.Length && preamble[i] == bom[i]) i++;
                if (i == preamble.Length) return candidate;
            }
            return fallback;
        }
    }
}

namespace OpenBveApi.Hosts {
    public enum HostApplication {
        OpenBve
    }

    /// <summary>
    /// Valued from -1, as ConverterHostInterface indexes its names by the value plus one.
    /// </summary>
    public enum ProblemType {
        FileNotFound = -1,
        DirectoryNotFound,
        PathNotFound,
        InvalidData,
        InvalidOperation,
        UnexpectedException
    }

    public abstract class HostInterface {
        protected HostInterface(HostApplication host) {
        }

        public abstract void ReportProblem(ProblemType type, string text);

        public abstract void AddMessage(MessageType type, bool FileNotFound, string text);

        public abstract bool RegisterTexture(string path, TextureParameters parameters, out Texture handle);
    }
}

namespace OpenBveApi.Interface {
    public enum MessageType {
        Information,
        Warning,
        Error,
        Critical
    }
}

namespace OpenBveApi.Textures {
    public class TextureParameters {
    }

    public abstract class TextureOrigin {
    }

    public class PathOrigin : TextureOrigin {
        public readonly string Path;

        public PathOrigin(string path) {
            Path = path;
        }
    }

    public class Texture {
        public readonly TextureOrigin Origin;

        public Texture(string path, TextureParameters parameters, HostInterface host) {
            Origin = new PathOrigin(path);
        }
    }
}
