/*
 * Replaces $NAME and ${NAME} placeholders in an image name with build argument values held by the
 * collector. CollectScanArguments must run first so the collector has data. ReplaceImageName then
 * asks the collector for the arguments that apply to the image's path and rebuilds the string
 * around each placeholder. Placeholders with no known value are left exactly as written.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace ImageResolver.BusinessLogic.BuildArguments
{
    public sealed class BuildArgumentReplacementService : IBuildArgumentReplacementService
    {
        private readonly IBuildArgumentsCollector _collector;

        /// <summary>
        /// Both alternatives capture into the same "label" group. A braced label may hold any
        /// character except '}', while a bare label stops at the first non-word character, so
        /// "repo/${APP}:$TAG" yields APP and TAG.
        /// </summary>
        private const string ReplacementPattern = @"\$({(?<label>[^}]+)}|(?<label>\w+))";

        private readonly Regex _placeholder;

        public BuildArgumentReplacementService(IBuildArgumentsCollector collector)
        {
            _placeholder = new Regex(ReplacementPattern, RegexOptions.Compiled);
            _collector = collector;
        }

        public void CollectScanArguments(string baseDirectory, IEnumerable<string> settingsFiles)
        {
            // A null list collects nothing and leaves the collector's state as it was.
            if (settingsFiles is null) return;

            _collector.CollectArguments(baseDirectory, settingsFiles.ToList());
        }
        
        public string ReplaceImageName(string imageName, string imagePath)
        {
            // A string with no placeholder is returned unchanged without querying the collector.
            if (!_placeholder.IsMatch(imageName)) return imageName;

            var imageArguments = _collector.GetBuildArguments(imagePath);

            return ReplaceBuildArguments(imageArguments, imageName);
        }

        private string ReplaceBuildArguments(IDictionary<string,string> args, string value)
        {
            var matches = _placeholder.Matches(value);

            StringBuilder builder = new StringBuilder();
            int lastIndexAdded = 0;

            // Matches come left to right, and text between them is copied verbatim. With value
            // "img:$TAG-x" and TAG=1.0, "img:" is copied, "1.0" is appended, and the tail "-x" is
            // appended after the loop, giving "img:1.0-x".
            foreach (Match match in matches)
            {
                var lastMatchPlaceHolder = match.Index;

                if (lastMatchPlaceHolder > lastIndexAdded)
                    builder.Append(value.AsSpan(lastIndexAdded,  lastMatchPlaceHolder - lastIndexAdded));

                var label = match.Groups["label"].Value;

                if (args.TryGetValue(label, out var replacement))
                {
                    builder.Append(replacement.AsSpan());
                }
                else
                {
                    // An unknown label keeps the whole original placeholder text, including "$"
                    // and any braces.
                    builder.Append(value.AsSpan(match.Index, match.Length));
                }

                lastIndexAdded = match.Index + match.Length;
            }

            if (lastIndexAdded < value.Length)
            {
                builder.Append(value.AsSpan(lastIndexAdded));
            }

            return builder.ToString();
        }
    }
}
