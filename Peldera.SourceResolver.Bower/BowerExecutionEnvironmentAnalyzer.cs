/*
 * Reports whether the Bower execution environment is needed for a scan. It is needed, and logged,
 * when at least one relative path has the file name bower.json, compared with EqualsIgnoreCase.
 * Otherwise an empty sequence is returned, and both outcomes are already-completed tasks.
 */
#region

using System.IO.Abstractions;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Peldera.Infra;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.Logging.Abstractions.Interfaces;

#endregion

namespace Peldera.SourceResolver.Bower
{
	[ExcludeFromCodeCoverage]
	internal sealed class BowerExecutionEnvironmentAnalyzer : IExecutionEnvironmentAnalyzer
	{
		private readonly IFileSystem _fileSystem;
		private readonly IExtendedLogger _logger;

		public BowerExecutionEnvironmentAnalyzer(IFileSystem fileSystem, IExtendedLogger logger)
		{
			_fileSystem = fileSystem;
			_logger = logger;
		}

		/// <summary>
		/// Bower is returned at most once, however many manifests match, because the check only
		/// asks whether any exist.
		/// </summary>
		public Task<IEnumerable<ExecutionEnvironment>> GetExecutionEnvironment(IEnumerable<string> relativeFilePaths, string baseDirectory)
		{
			if (GetManifestFiles(relativeFilePaths).Any())
			{
				_logger.ExecutionEnvironmentAdded(ExecutionEnvironment.Bower);
				return Task.FromResult(ExecutionEnvironment.Bower.ToSingleItemArray().AsEnumerable());
			}

			return Enumerable.Empty<ExecutionEnvironment>().ToTask<IEnumerable<ExecutionEnvironment>>();
		}

		/// <summary>
		/// Only the file-name part is compared, so "web/lib/bower.json" counts but "bower.json.bak"
		/// does not.
		/// </summary>
		private IEnumerable<string> GetManifestFiles(IEnumerable<string> relativeFilePaths)
		  => relativeFilePaths.Where(filePath => _fileSystem.Path.GetFileName(filePath).EqualsIgnoreCase("bower.json"));
	}
}
