/*
 * Parses the text of a Bundler lock file into sources, top-level specs with their nested
 * dependencies, declared dependencies and platforms. ProcessFile reads line by line and uses
 * section headers and unindented lines to switch a state that sends indented lines to ParseSource,
 * ParseDependency or ParsePlatform. Inside a source section, option lines collect in _opts until
 * the specs line turns them into a source object, which is then attached to each spec that
 * follows. All results live in fields that are never cleared, so a second ProcessFile call adds to
 * the results of the first.
 */
namespace Peldera.SourceResolver.RubyGems.LockFileProcessor.Parser
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using BundlerSource;
    using DTO;
    using Logging.Abstractions.Interfaces;


    public sealed class RubyGemsLockFileParser : IRubyGemsLockFileParser
    {
        /// <summary>
        /// Specs under a source's specs list are indented 4 spaces and their own dependencies 6,
        /// e.g. "    rails (7.0.4)" followed by "      actionpack (= 7.0.4)".
        /// </summary>
        private const int DirectDependencyVersionPaddingLength = 4;
        private const int TransitiveDependencyVersionPaddingLength = 6;
        
        private readonly Regex _optionsPattern = new("^  ([a-z]+): (.*)$", RegexOptions.IgnoreCase);
        private readonly string[] _sourceTypes = { "GIT", "GEM", "PATH", "PLUGIN SOURCE" };

        /// <summary>
        /// Maps each source header to the factory that builds a source from the collected options;
        /// ProcessSpecsType looks up _type here.
        /// </summary>
        private readonly IDictionary<string, Func<IDictionary<string, IList<string>>, IBundlerSource>> _typeHandlers =
            new Dictionary<string, Func<IDictionary<string, IList<string>>, IBundlerSource>>
            {
                { "GIT", BundlerSourceGit.FromLock },
                { "GEM", BundlerSourceGem.FromLock },
                { "PATH", BundlerSourcePath.FromLock },
                { "PLUGIN SOURCE", BundlerPlugin.FromLock }
            };

        /// <summary>
        /// Header of the source section being read, set when the header is seen and used when its
        /// specs line arrives.
        /// </summary>
        private string? _type;
        private readonly IExtendedLogger _logger;

        public IList<GemDependency> Specs { get; private set; } = new List<GemDependency>();
        public readonly IList<IBundlerSource> Sources = new List<IBundlerSource>();
        /// <summary>
        /// Options of the current source section; replaced with a fresh dictionary at each source
        /// header, so keys do not carry over between sections.
        /// </summary>
        private IDictionary<string, IList<string>> _opts = new Dictionary<string, IList<string>>();

        /// <summary>
        /// Source built at the last specs line; attached to every 4-space spec until the next
        /// source header clears it.
        /// </summary>
        private IBundlerSource? _currentSource;
        /// <summary>
        /// Most recent 4-space spec; each 6-space line becomes one of its children.
        /// </summary>
        private GemDependency? _currentSpec;

        /// <summary>
        /// Any line starting with a non-whitespace character is a header; unknown headers drop the
        /// state to Default so their indented content is ignored.
        /// </summary>
        private readonly Regex _leftAlignedPattern = new(@"^[^\s]", RegexOptions.Compiled);
        private readonly Regex _pendingMergePattern = new(@"<<<<<<<|=======|>>>>>>>|\|\|\|\|\|\|\|", RegexOptions.Compiled);
        /// <summary>
        /// Captures indent, name, version before the first dash, the text after that dash, and a
        /// trailing "!", e.g. "  mygem (1.0-java)!" gives "  ", "mygem", "1.0", "java", "!";
        /// without parentheses the version group is empty.
        /// </summary>
        private readonly Regex _nameVersionPattern = new(@"^( {2}| {4}| {6})(?! )(.*?)(?: \(([^-]*)(?:-(.*))?\))?(!)?$", RegexOptions.Compiled);
        /// <summary>
        /// Any line with two leading spaces counts as a platform; its text is not kept.
        /// </summary>
        private readonly Regex _platformRegex = new("^  (.*)$");

        public IDictionary<string, GemDependency> Dependencies => _dependencies;
        public IList<GemPlatform> Platforms => _platforms;

        private readonly IDictionary<string, GemDependency> _dependencies = new Dictionary<string, GemDependency>();
        private readonly IList<GemPlatform> _platforms = new List<GemPlatform>();

        public RubyGemsLockFileParser(IExtendedLogger logger)
        {
            _logger = logger;
        }

        public void ProcessFile(string lockfileContents, string lockFilePath)
        {
            try
            {
                       if (string.IsNullOrWhiteSpace(lockfileContents))
                       {
                           _logger.Debug($"No content found on '{lockFilePath}'", null);
                           return;
                       }

                       var state = RubyGemsLockFileStatus.Default;

                       // A conflict marker anywhere in the text stops parsing before any line is
                       // read, leaving every result empty.
                       if (_pendingMergePattern.IsMatch(lockfileContents))
                       {
                           _logger.Info("LockfileError: contains merge conflicts.");
                           return;
                       }

                       using var sr = new StringReader(lockfileContents);
                       while (sr.ReadLine() is { } line)
                       {
                           if (string.IsNullOrWhiteSpace(line))
                           {
                               continue;
                           }

                           // Headers must match the whole line exactly; each one only switches the
                           // state and is not parsed further.
                           switch (line)
                           {
                               case "DEPENDENCIES":
                                   state = RubyGemsLockFileStatus.Dependency;
                                   continue;
                               case "PLATFORMS":
                                   state = RubyGemsLockFileStatus.Platform;
                                   continue;
                               case "RUBY VERSION":
                                   state = RubyGemsLockFileStatus.Ruby;
                                   continue;
                               case "BUNDLED WITH":
                                   state = RubyGemsLockFileStatus.BundledWith;
                                   continue;
                           }
                   
                           // A source header starts a new section: ParseSource resets _opts and
                           // _currentSource and records the header as _type.
                           if (_sourceTypes.Contains(line))
                           {
                               state = RubyGemsLockFileStatus.Source;
                               ParseSource(line);
                               continue;
                           }

                           if (_leftAlignedPattern.IsMatch(line))
                               state = RubyGemsLockFileStatus.Default;

                           ParseAccordingToState(state, line);
                       }

                       // Sorting waits until all lines are read, so ParseDependency's
                       // pinned-source lookup sees Specs in file order.
                       Specs = Specs.OrderBy(d => d.Identifier).ToList();
            }
            catch (Exception ex)
            {
                // The exception is logged and rethrown, so callers see the failure while the
                // fields keep whatever was parsed before it.
                _logger.Debug("Failed to parse lock file", ex);
                throw;
            }
        }

        /// <summary>
        /// The Ruby-version, Bundled-with and Default states have no case, so lines under those
        /// sections are dropped.
        /// </summary>
        private void ParseAccordingToState(RubyGemsLockFileStatus state, string line)
        {
            switch (state)
            {
                case RubyGemsLockFileStatus.Dependency:
                    ParseDependency(line);
                    break;
                case RubyGemsLockFileStatus.Platform:
                    ParsePlatform(line);
                    break;
                case RubyGemsLockFileStatus.Source:
                    ParseSource(line);
                    break;
            }
        }

        /// <summary>
        /// Checks the specs marker first, then option lines, then a source header, and hands
        /// anything else to ParseSpec, where 2-space lines that are not options are dropped.
        /// </summary>
        private void ParseSource(string line)
        {
            switch (line)
            {
                case "  specs:":
                    ProcessSpecsType();
                    return;
            }

            var match = _optionsPattern.Match(line);
            if (match is { Success: true })
            {
                var dataString = match.Groups[2].Value;
                var key = match.Groups[1].Value;
                if (_opts.ContainsKey(key))
                {
                    // A repeated key gets a copied list with the new value appended, e.g. two
                    // remote lines give remote = [first, second].
                    _opts[key] = new List<string>(_opts[key]);
                    _opts[key].Add(dataString);
                }
                else
                {
                    _opts[key] = new List<string> { dataString };
                }
            }
            else if (_sourceTypes.Contains(line.TrimStart()))
            {
                _currentSource = null;
                _opts = new Dictionary<string, IList<string>>();
                _type = line;
            }
            else
                ParseSpec(line);
        }

        /// <summary>
        /// Builds a source from the options collected since the header; if _type matches no case,
        /// nothing is built and _currentSource stays null from the header reset.
        /// </summary>
        private void ProcessSpecsType()
        {
            switch (_type)
            {
                case "PATH":
                {
                    _currentSource = _typeHandlers[_type]?.Invoke(_opts);
                    Sources.Add(_currentSource);
                    break;
                }
                // create a git source only if it doesn't already exist
                case "GIT":
                {
                    _currentSource = _typeHandlers[_type]?.Invoke(_opts);

                    if (Sources.Contains(_currentSource))
                        _currentSource = Sources.FirstOrDefault(s => s == _currentSource);
                    else
                        Sources.Add(_currentSource);

                    break;
                }
                case "GEM":
                {
                    // GEM sources get their remote list reversed under the key "remotes", e.g. [a,
                    // b] becomes [b, a].
                    _opts.Remove("remote", out var remotes);
                    if (remotes != null)
                        _opts["remotes"] = remotes.Reverse().ToList();

                    _currentSource = _typeHandlers[_type]?.Invoke(_opts);
                    Sources.Add(_currentSource);
                    break;
                }
                // create a Plugin source
                case "PLUGIN SOURCE":
                {
                    _currentSource = _typeHandlers[_type]?.Invoke(_opts);

                    Sources.Add(_currentSource);
                    break;
                }
            }
        }

        /// <summary>
        /// Only 2-space lines in the DEPENDENCIES section count; deeper-indented lines are skipped.
        /// </summary>
        private void ParseDependency(string line)
        {
            var match = _nameVersionPattern.Match(line);
            if (!match.Success) return;

            var padding = match.Groups[1].Value;
            if (padding.Length != 2)
                return;

            var name = match.Groups[2].Value;
            var versionString = match.Groups[3].Value;
            var pinnedSourceMarker = match.Groups[5]?.Value;
            if (!string.IsNullOrEmpty(versionString))
            {
                // Normalizes separators, e.g. "~> 7.0,>= 7.0.4" becomes "~> 7.0, >= 7.0.4".
                versionString = string.Join(", ", versionString.Split(',').Select(s => s.Trim()));
            }
            var dep = new GemDependency(name, new GemVersion(versionString));

            // Link this dependency to a source
            if (!string.IsNullOrEmpty(pinnedSourceMarker))
            {
                // Takes the source of the last spec with the same name parsed earlier; with no
                // match the dependency keeps no source.
                var sources = Specs.Where((v, _) => v.Name == dep.Name).ToList();

                if (sources.Count > 0)
                    dep.Source = sources[^1].Source;
            }

            //Explicit version specification.
            var versionSpecificationRegex = new Regex(@"^\s*=(.+)\s*$");

            // Only a single constraint can be an exact pin: "= 1.0, < 2" splits into two and is
            // skipped, and "" splits into one but fails the regex.
            switch (versionString.Split(',').Length)
            {
                case 1:
                {
                    var versionSpecMatch = versionSpecificationRegex.Match(versionString);
                    // Needs a named source, which only pinned dependencies get above; the shared
                    // source object is then renamed and re-versioned, and every spec pointing at
                    // it sees the change.
                    if (versionSpecMatch is { Success: true } && dep.Source?.Name != null)
                    {
                        dep.Source.Name = name;
                        dep.Source.Version = new GemVersion(versionSpecMatch.Groups[1].Value.Trim());
                    }

                    break;
                }
            }

            if (dep.Name != null)
            {
                // A later line for the same name replaces the earlier entry.
                Dependencies[dep.Name] = dep;
            }
        }

        private void ParseSpec(string line)
        {
            var match = _nameVersionPattern.Match(line);
            if (!match.Success) return;

            var padding = match.Groups[1].Value;
            var name = match.Groups[2].Value;
            // The version stops at the first dash, so "    nokogiri (1.13.10-x86_64-linux)" gives
            // version "1.13.10"; a spec without parentheses gets an empty version.
            var versionValue = new GemVersion(match.Groups[3].Value);

            switch (padding.Length)
            {
                case DirectDependencyVersionPaddingLength:
                {
                    _currentSpec = new GemDependency(name, versionValue, _currentSource);
                    // Avoid duplicate entries for this spec.
                    if (Specs.All(d => d.Identifier != _currentSpec.Identifier))
                        Specs.Add(_currentSpec);
                    break;
                }
                case TransitiveDependencyVersionPaddingLength: //transitive dependency
                {
                    // Nested dependencies carry no source of their own.
                    var dep = new GemDependency(name, versionValue);
                    _currentSpec.Dependencies.Add(dep);
                    break;
                }
            }
        }

        private void ParsePlatform(string line)
        {
            var match = _platformRegex.Match(line);

            if (!match.Success) return;

            // Only the number of platform lines is recorded.
            Platforms.Add(new());
        }
    }
}
